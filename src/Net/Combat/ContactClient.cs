using static Core.Enums;
using Net.Bodies;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;

namespace Net.Combat
{
    public static class ContactClient
    {
        /// <summary>Predicted results in flight, withdrawn when the server speaks.</summary>
        private static readonly System.Collections.Generic.List<Shown> Foreseen = new System.Collections.Generic.List<Shown>();
        private static readonly BitWriter Out = new BitWriter(96);
        private static readonly BitWriter Rider = new BitWriter(96);
        private static readonly System.Collections.Generic.List<ArmorPiece> Worn = new System.Collections.Generic.List<ArmorPiece>();

        private static bool _confirming;
        private static Shown _confirm;
        private static Character _confirmBody;
        private static Vector2 _confirmAt;

        /// <summary>The weapon behind the frame now running, and what the contact
        /// felt like.</summary>
        private static MeleeWeapon _from;
        private static ContactKind _fromKind;

        /// <summary>The shield is up pushing: the bash that will carry is foreseen
        /// under a press of its own, not the weapon's.</summary>
        private static bool _bashing;
        private static byte _bashSeq;

        /// <summary>How long a foreseen result is kept when no word arrives.</summary>
        private const float KeptFor = 1.5f;
        private const float Near = 3f;
        private const float Range = 10f;

        public static bool Predicting { get; private set; }
        public static event System.Action<VerdictWord, bool, MeleeWeapon, int, ContactKind> Answered;

        /// <summary>
        /// Runs before scenes load, so statics and event subscribers from a previous play session
        /// do not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Clear(); Answered = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Unsubscribing first keeps a second boot from adding the handlers twice.
            ReplicationRuntime.Started -= Clear; ReplicationRuntime.Started += Clear;
            ReplicationRuntime.Stopped -= Clear; ReplicationRuntime.Stopped += Clear;
            NetEvents.On(101, OnRefused);
            NetEvents.On(104, OnJudged);
        }

        private static void Clear()
        {
            Foreseen.Clear(); Worn.Clear();
            _confirming = false; _confirmBody = null; _from = null; _bashing = false;
            _boundAt = float.NegativeInfinity; Predicting = false;
        }

        /// <summary>Set the weapon and kind the frame now running came from; Dispose
        /// puts back what the frame found.</summary>
        public readonly struct Source : System.IDisposable
        {
            private readonly MeleeWeapon _was;
            private readonly ContactKind _wasKind;
            internal Source(MeleeWeapon was, ContactKind wasKind) { _was = was; _wasKind = wasKind; }
            public void Dispose() { ContactClient._from = _was; ContactClient._fromKind = _wasKind; }
        }
        /// <summary>
        /// Push and pop: use with using, so Dispose restores the outer frame's weapon and kind even
        /// when frames nest.
        /// </summary>
        public static Source From(MeleeWeapon weapon, ContactKind kind)
        {
            Source was = new Source(_from, _fromKind);
            _from = weapon; _fromKind = kind;
            return was;
        }

        // ---- what the attacker's machine reports, where it brought the contact home -

        /// <summary>A contact the attacker's machine touched: tell the server, and put
        /// the result in front of the player now rather than after the trip.
        /// Shared by a body and a whole NPC, since the victim is named as a body either
        /// way.</summary>
        /// <remarks><paramref name="lane"/> names where a shield is raised when THIS
        /// attack's shot is the one that hits.</remarks>
        public static void Touched(Character attacker, Character victim, MeleeWeapon weapon, ContactKind kind,
            Hurtbox part, Vector2 point, bool onShield, Vector2 direction, WoundKind wound, float force, int lane)
        {
            // Reports only in server-judged play, only for an attacker this machine moves, and
            // only against a living victim.
            if (!CombatNet.ServerJudged || !PlayerMovement.Mine(attacker)
                || victim == null || !victim.IsAlive) return;
            uint a = NpcNet.IdOfAny(attacker), v = NpcNet.IdOfAny(victim);
            // An id of zero means the body has no network id, so there is nothing to name on the
            // wire.
            if (a == 0 || v == 0) return;

            BlowHand hand = weapon == null ? BlowHand.Shield : weapon.InOffHand ? BlowHand.Off : BlowHand.Main;
            // The press number comes from the weapon when there is one. A shield bash uses the
            // number latched in Frame when the bash began, so every contact of one bash shares it.
            // Anything else draws a fresh press number.
            byte seq = weapon != null ? weapon.BlowSeq : _bashing ? _bashSeq : BlowLedger.PressNumber(attacker, false);

            // Only a client sends. The local feedback below runs either way.
            if (Authority.IsClient) Send(a, v, hand, seq, kind, victim, part, point, onShield, weapon);

            bool parry;
            // Read must run before Feel. Its parry flag picks the camera shake, and its result
            // decides whether the weapon counts the blow as landed.
            Felt foreseen = Read(attacker, victim, weapon, kind, onShield, lane, out parry);
            Feel(foreseen, parry, victim, weapon, part, point, onShield, direction, wound, Mathf.Clamp01(force));

            // A swing that found a person counts as landed for the weapon.
            if (foreseen != Felt.Clash && !onShield && weapon != null) weapon.Landed(weapon.AttackId);

            // Bounds the in-flight list by dropping the oldest entry. A late verdict for a dropped
            // entry then finds nothing and is reported as not foreseen.
            if (Foreseen.Count >= 16) Foreseen.RemoveAt(0);
            Foreseen.Add(new Shown
            {
                Victim = v, Hand = hand, Seq = seq,
                Weapon = weapon, AttackId = weapon != null ? weapon.AttackId : -1,
                Kind = kind, Felt = foreseen, At = Time.unscaledTime
            });
        }

        /// <summary>A bash the attacker's machine landed: the same feedback, from the
        /// weapon of the frame now running or as a shield bash.</summary>
        public static void Bashed(Character attacker, Character target, Hurtbox part, Vector2 along, WoundKind wound, float damage)
        {
            MeleeWeapon w = _from; ContactKind kind = w != null ? _fromKind : ContactKind.ShieldBash;
            // With no hurtbox, the point is taken half a unit above the target's origin.
            Vector2 point = part != null ? part.Center : (Vector2)target.transform.position + Vector2.up * 0.5f;
            // Damage is scaled to a 0–1 force. For example, 20 damage gives 0.5, and 60 gives 1.5,
            // which Touched clamps to 1.
            Touched(attacker, target, w, kind, part, point, false, along, wound, damage / 40f, int.MinValue);
        }

        private static void Send(uint a, uint v, BlowHand hand, byte seq, ContactKind kind, Character victim,
            Hurtbox part, Vector2 point, bool onShield, MeleeWeapon weapon)
        {
            // The point is sent in the local frame of what it landed on: the shield when on a
            // shield, else the hurtbox. With neither, zero is sent.
            Shield sh = onShield ? Player.Shield.On(victim) : null;
            Transform landedOn = sh != null ? sh.transform : part != null ? part.transform : null;

            // Both the server's present tick and the tick on screen are sent, so the contact can
            // be placed against what the player actually saw.
            double contactTick = ReplicationRuntime.ServerTickNow;
            ContactWord w = new ContactWord
            {
                Attacker = a, Victim = v, Hand = hand, Seq = seq, Kind = kind,
                Part = part != null ? part.name : "",
                Point = landedOn != null ? (Vector2)landedOn.InverseTransformPoint(point) : Vector2.zero,
                Shield = onShield,
                ContactTick = contactTick,
                ViewTick = ReplicationRuntime.Registry != null ? ReplicationRuntime.Registry.RenderTick : contactTick,
                Master = weapon != null && weapon.MasterStrike
            };
            // The blade's way and how far along it the contact lay, only for a blade
            // landing on a shield or a part, in that thing's own frame.
            bool blade = weapon != null && landedOn != null && kind == ContactKind.Blade;
            if (blade)
            {
                // Only a tip that sits apart from the weapon's position gives the blade a
                // direction. The dot product is the contact's distance along that line. For
                // example, a tip direction of (1,0) and a point offset of (0.5,0.1) give 0.5.
                Vector2 at = weapon.transform.position, tip = weapon.BladeTip - at;
                if (tip.sqrMagnitude > 1e-6f)
                { tip.Normalize(); w.Pose(landedOn.InverseTransformVector(tip).normalized,
                    Vector2.Dot(point - at, tip)); }
            }

            // The shared writers are reset before each use and are not safe to reuse while a send
            // is under way.
            Out.Reset();
            w.Write(Out);
            Requests.Send(RequestKind.Combat_Contact, Out);

            // The rider copy is prefixed with the request number 100 and stored under the verdict
            // key. A verdict for the same key withdraws it, and otherwise it lapses 0.25 s from
            // now.
            Rider.Reset();
            Rider.U8(RequestKind.Combat_Contact);
            w.Write(Rider);
            OwnerUplink.Ride(RiderKey(v, hand, seq), Rider, Time.unscaledTimeAsDouble + 0.25);
            double client = Time.unscaledTimeAsDouble;
            ArenaRuntime.Contacts.Claimed(v, hand, seq, client);
            ArenaRuntime.Contacts.Predict(v, client);
        }

        // ---- two stand-ups, locked together on the owner's screen ------------------

        private static uint _boundWith;
        private static float _boundAt = float.NegativeInfinity;
        private const float BoundKeptFor = 1f;

        /// <summary>Whether two stand-ups are locked together here: one of them mine
        /// and the other not.</summary>
        public static bool Binds(MeleeWeapon a, MeleeWeapon b)
        {
            // Only on a client, and only when exactly one of the two weapons belongs to this
            // machine.
            return CombatNet.ServerJudged && Authority.IsClient && a != null && b != null
                   && PlayerMovement.Mine(a.player) != PlayerMovement.Mine(b.player);
        }

        /// <summary>Tell the server that my weapon and another came together and
        /// stopped.</summary>
        public static void Bound(MeleeWeapon a, MeleeWeapon b, Vector2 point)
        {
            // Relies on Binds having held, so exactly one of the two is mine.
            MeleeWeapon mine = PlayerMovement.Mine(a.player) ? a : b;
            MeleeWeapon other = ReferenceEquals(mine, a) ? b : a;
            uint w = NpcNet.IdOfAny(mine.player), o = NpcNet.IdOfAny(other.player);
            if (w == 0 || o == 0) return;

            // Remembered so the server's echo of this bind within BoundKeptFor is recognised and
            // not shown again.
            _boundWith = o; _boundAt = Time.unscaledTime;
            double now = ReplicationRuntime.ServerTickNow;
            Out.Reset();
            new ClashWord
            {
                Attacker = w, Other = o,
                Hand = mine.InOffHand ? BlowHand.Off : BlowHand.Main,
                Seq = mine.BlowSeq, Point = point,
                ContactTick = now, ViewTick = ReplicationRuntime.Registry != null ? ReplicationRuntime.Registry.RenderTick : now
            }.Write(Out);
            Requests.Send(RequestKind.Combat_Bind, Out);
        }

        /// <summary>Our own bind coming back is not news.</summary>
        public static bool BindForetold(uint a, uint b)
        {
            if (Time.unscaledTime - _boundAt > BoundKeptFor || Roster.Local == null) return false;
            uint mine = Roster.Local.BodyId.Value;
            // Either order matches. A match is consumed, so a second echo counts as news.
            bool foreseen = (a == mine && b == _boundWith) || (b == mine && a == _boundWith);
            if (foreseen) _boundAt = float.NegativeInfinity;
            return foreseen;
        }

        // ---- what a contact is shown, by owner or not, predicted or not ------------

        /// <summary>What a contact would be shown on this machine, read from the state
        /// of the victim.</summary>
        /// <remarks><paramref name="lane"/> names where a shield is up when <em>this</em>
        /// attack's shot is the one that hits.</remarks>
        private static Felt Read(Character attacker, Character victim, MeleeWeapon weapon, ContactKind kind,
            bool onShield, int lane, out bool parry)
        {
            parry = false;
            // Order decides the outcome. A shield contact is a clash before anything else.
            // Invulnerability, a lightsaber ward and an open victim then come ahead of any guard.
            if (onShield) return Felt.Clash;
            // Invulnerable from a roll or a parry.
            if (victim.IsRollInvulnerable || victim.IsParryInvulnerable) return Felt.Dull;
            if (Lightsaber.Wards(victim, weapon != null ? weapon : ProceduralWeapon.Wielded(attacker)))
                return Felt.Clash;
            // A victim caught busy takes flesh even when facing the attacker with a guard up.
            if (Open(victim)) return Felt.Flesh;

            // A weapon that crushes what guards it parts the guard unless it is parried.
            bool crush = kind == ContactKind.Blade && weapon != null && (weapon.MasterStrike || weapon.Crushes(victim));

            if (victim.Guards((Vector2)attacker.transform.position, true))
            {
                // A crushing blow passes the guard unless the victim is parrying. Only the guard
                // branch can set parry.
                if (!crush || victim.IsParrying)
                {
                    // Raw block on a full block; otherwise the defended lane holds and
                    // a parried stand-up counts the same only with a buckler.
                    if (victim.FullBlock || kind != ContactKind.Blade || victim.Stance == lane
                        || (victim.IsParrying && Player.Shield.Buckler(victim) != null))
                    { parry = victim.IsParrying; return Felt.Clash; }
                }
            }

            // Not guarding and still recovering from an attack.
            if (!victim.IsGuarding && Recovering(victim)) return Felt.Flesh;

            // Guarding but not holding, or neither open nor recovering: a pulled blow.
            return Felt.Dull;
        }

        /// <summary>Caught with its arms empty: the stagger, the roll, the fall, or a
        /// weapon busy attacking or winding up.</summary>
        private static bool Open(Character c)
        {
            if (c.IsStaggered || c.IsRolling || c.IsDown) return true;
            CharacterInventory inv = CharacterInventory.Of(c);
            return Busy(ProceduralWeapon.Wielded(c) as MeleeWeapon)
                || inv != null && inv.OffHandHeld != null && Busy(inv.OffHandHeld.Weapon as MeleeWeapon);
        }
        /// <summary>
        /// A windup past 0.30 counts as busy even when the weapon no longer reports winding up.
        /// </summary>
        private static bool Busy(MeleeWeapon w) => w != null && (w.IsAttacking || w.IsWindingUp || w.Windup > 0.30f);

        /// <summary>Locked out after an attack, in either hand.</summary>
        private static bool Recovering(Character c)
        {
            CharacterInventory inv = CharacterInventory.Of(c);
            MeleeWeapon main = ProceduralWeapon.Wielded(c) as MeleeWeapon;
            return main != null && main.IsLockedOut
                || inv != null && inv.OffHandHeld != null && inv.OffHandHeld.Weapon is MeleeWeapon off && off.IsLockedOut;
        }

        // ---- what the contact feels like -------------------------------------------

        private enum Felt : byte { Dull, Flesh, Clash }

        private struct Shown
        {
            public uint Victim;
            public BlowHand Hand;
            public byte Seq;
            public MeleeWeapon Weapon;
            public int AttackId;
            public ContactKind Kind;
            public Felt Felt;
            public float At;
        }

        /// <summary>
        /// How a contact feels, whichever machine it happened on and whether or not it
        /// was foreseen. <paramref name="weapon"/> is the one that struck, never the
        /// victim's.
        /// </summary>
        private static void Feel(Felt felt, bool parry, Character victim, MeleeWeapon weapon, Hurtbox part,
            Vector2 point, bool onShield, Vector2 direction, WoundKind wound, float force)
        {
            // Predicting is true only while the predicted sounds and effects play, so their
            // listeners can tell prediction apart. The finally block clears it even if one of them
            // throws. The camera work below runs with it false.
            Predicting = true;
            try
            {
                switch (felt)
                {
                    case Felt.Flesh: Armour(victim, part, point, force);
                        CombatSounds.Hit(point, HitMaterial.Flesh, wound, weapon, null, false, force, Range);
                        // The flesh spark is played at 0.6 of the force, while a clash uses the
                        // full force, played against the blow's direction.
                        ImpactEffects.Hit(HitMaterial.Flesh, point, direction, force * 0.6f); break;
                    case Felt.Clash:
                        Shield onWhat = onShield ? Player.Shield.On(victim) : null;
                        // The Object cast uses Unity's null check, so a destroyed shield counts as
                        // none.
                        HitMaterial met = (Object)onWhat != null ? onWhat.material : ProceduralWeapon.Meets(weapon, ProceduralWeapon.Wielded(victim));
                        CombatSounds.Hit(point, met, wound, weapon, null, onWhat != null, force, Range);
                        ImpactEffects.Hit(met, point, -direction, force); break;
                    default:
                        Audio.SoundSets.Play("Combat/Hit/Dull/" + DullVoice(weapon), point,
                            Mathf.Lerp(0.5f, 0.8f, force), Range, bus: Audio.AudioBus.Combat); break;
                }
            }
            finally { Predicting = false; }

            if (felt == Felt.Clash) Camera.CameraShaker.Shake(parry ? Camera.CameraShaker.Kind.Parry : Camera.CameraShaker.Kind.Block, parry ? 1.2f : 0.8f);
            else
            {
                if (weapon != null) weapon.ContactBite(felt == Felt.Flesh ? 1f : 0.6f);

                // The body's own reaction, so the attacker feels the hit.
                Camera.CameraFeel feel = Camera.CameraFeel.Current;
                if (felt == Felt.Flesh && (Object)feel != null)
                    feel.Punch(feel.landedPunch * Mathf.Lerp(0.3f, 1f, force));
            }
        }

        /// <summary>
        /// The ring of hard armour under the blow: plate or mail covering the struck
        /// region adds its own sound.
        /// </summary>
        private static void Armour(Character victim, Hurtbox part, Vector2 point, float force)
        {
            Hurtbox.Region region = part != null ? part.region : Hurtbox.Region.Torso;
            // OnBody fills the shared Worn list. It is cleared after the scan so it keeps no
            // armour alive between calls.
            victim.OnBody<ArmorPiece>(false, Worn);
            bool plate = false, mail = false;
            foreach (ArmorPiece p in Worn)
            {
                // A piece counts only if it is hard and covers at least half of the struck region.
                // Plate takes precedence over mail.
                if (p == null || !p.Hard || p.Covers(region) < 0.5f) continue;
                plate |= p.material == ArmorPiece.Kind.Plate;
                mail |= p.material == ArmorPiece.Kind.Mail;
            }
            Worn.Clear();
            if (!plate && !mail) return; // the ring of a leather scrape needs no help

            Audio.SoundSets.Play(plate ? "Combat/Hit/Plate" : "Combat/Hit/Mail", point,
                Mathf.Lerp(0.7f, 1f, force) * 1f, Range, bus: Audio.AudioBus.Combat);
        }

        /// <summary>Landed, but pulled: the weapon's own voice, a thrust heard as a
        /// sword.</summary>
        private static string DullVoice(MeleeWeapon weapon)
        {
            string voice = CombatSounds.Voice(weapon);
            // A thrust has no dull set of its own, so it uses the sword's.
            return voice == "Thrust" ? "Sword" : voice;
        }

        // ---- finished notices --------------------------------------------------------

        private static bool Mine(uint attacker)
            => attacker != 0 && Roster.Local != null && Roster.Local.BodyId.Value == attacker;

        /// <summary>
        /// Packs the victim, the hand and the low 4 bits of the press number into one key, the same
        /// three things a verdict carries back. For example, victim 0x12, hand 1 and seq 0x1A give
        /// (0x12 &lt;&lt; 8) | (1 &lt;&lt; 4) | 0xA = 0x121A. Only 4 bits of seq are kept, so
        /// presses 16 apart share a key.
        /// </summary>
        private static ulong RiderKey(uint victim, BlowHand hand, byte seq)
            => ((ulong) victim << 8) | ((ulong) hand << 4) | (seq & 0xFu);

        private static void OnRefused(uint tick, ref BitReader r)
        {
            VerdictWord w = VerdictWord.Read(ref r);
            // Verdicts for other attackers are ignored. Refusals arrive on 101 and judgements on
            // 104, so the same Code reads as a refusal or as what was met.
            if (!Mine(w.Attacker)) return;
            OwnerUplink.Unride(RiderKey(w.Victim, w.Hand, w.Seq));

            ArenaRuntime.Contacts.Answer(in w, true, Time.unscaledTimeAsDouble);
            bool known = Take(w.Victim, w.Hand, w.Seq, out Shown shown);
            // An unforeseen verdict reports no weapon and attack id -1, and KindOf guesses the
            // kind from the hand.
            Answered?.Invoke(w, true, shown.Weapon, shown.Weapon != null ? shown.AttackId : -1, KindOf(in w, known, in shown));
        }

        private static void OnJudged(uint tick, ref BitReader r)
        {
            VerdictWord w = VerdictWord.Read(ref r);
            if (!Mine(w.Attacker)) return;
            OwnerUplink.Unride(RiderKey(w.Victim, w.Hand, w.Seq));

            ArenaRuntime.Contacts.Answer(in w, false, Time.unscaledTimeAsDouble);
            bool known = Take(w.Victim, w.Hand, w.Seq, out Shown shown);
            // The confirm state lives until the next Frame. The effects the verdict triggers in
            // this frame can ask Duplicate, Foretold and Confirmed about it.
            if (known) Confirm(in shown, NpcNet.CharacterOf(w.Victim));
            else _confirming = false;
            Answered?.Invoke(w, false, shown.Weapon, shown.Weapon != null ? shown.AttackId : -1, KindOf(in w, known, in shown));
        }

        /// <summary>The kind of a judged contact: what was heard where it was foreseen,
        /// what the wire can say where it was not.</summary>
        private static ContactKind KindOf(in VerdictWord w, bool known, in Shown shown)
            => known ? shown.Kind : w.Hand == BlowHand.Shield ? ContactKind.ShieldBash : ContactKind.Blade;

        private static bool Take(uint victim, BlowHand hand, byte seq, out Shown shown)
        {
            // A verdict carries only 4 bits of the press number, so the match is made on those
            // bits.
            byte key = (byte) (seq & 0xF);
            // Searches newest first, so a repeated key gives back the latest foreseen result. The
            // match is removed, so each foreseen result answers at most one verdict.
            for (int i = Foreseen.Count - 1; i >= 0; i--)
            {
                Shown s = Foreseen[i];
                if (s.Victim != victim || s.Hand != hand || (s.Seq & 0xF) != key) continue;
                Foreseen.RemoveAt(i);
                shown = s;
                return true;
            }
            shown = default;
            return false;
        }

        // ---- whether a foretold result is still expected when the effect runs ------

        private static void Confirm(in Shown shown, Character body)
        {
            _confirming = body != null;
            _confirm = shown; _confirmBody = body;
            _confirmAt = body != null ? (Vector2) body.transform.position : Vector2.zero;
        }
        public static void ConfirmHere(Character victim)
        {
            uint id = NpcNet.IdOfAny(victim);
            for (int i = Foreseen.Count - 1; i >= 0; i--)
            {
                if (Foreseen[i].Victim != id) continue;
                Shown s = Foreseen[i]; Foreseen.RemoveAt(i);
                Confirm(in s, victim);
                return;
            }
            _confirming = false;
        }
        public static void Confirmed() { _confirming = false; _confirmBody = null; }

        /// <summary>Whether a confirmed effect is the predicted one already played here,
        /// so the sound and the spark are not played a second time. Within a few metres
        /// only: a different body a different place is a different thing and is shown.</summary>
        public static bool Duplicate(string set, Vector2 at)
        {
            // Only within Near (3) of where the victim stood at confirm. Further off, the effect
            // is taken as a different contact and is shown.
            if (!_confirming || set == null || (at - _confirmAt).sqrMagnitude > Near * Near) return false;
            switch (_confirm.Felt)
            {
                case Felt.Flesh:
                    return set.StartsWith("Combat/Hit/Flesh/", System.StringComparison.Ordinal)
                        || set.StartsWith("Combat/Hit/Stab/", System.StringComparison.Ordinal)
                        || set.StartsWith("Combat/Hit/Dull/", System.StringComparison.Ordinal)
                        || set == "Combat/Hit/Plate" || set == "Combat/Hit/Mail";
                case Felt.Clash:
                    return set == "Combat/Hit/Clash" || set == "Combat/Hit/Wood"
                        || set == "Combat/Hit/ShieldMetal" || set == "Combat/Hit/ShieldWood";
                // A dull result has nothing predicted to suppress.
                default: return false;
            }
        }

        /// <summary>The damage form must not run a second prediction over a flash it
        /// has just played.</summary>
        public static bool Foretold(Character attacker, Character victim)
            => _confirming && _confirm.Felt == Felt.Flesh && victim != null && _confirmBody == victim
               && PlayerMovement.Mine(attacker);

        /// <summary>Whether a clash was foretold here.</summary>
        public static bool ForetoldClash => _confirming && _confirm.Felt == Felt.Clash;

        /// <summary>What the confirmed hit struck with, only on the inflicting
        /// player's machine.</summary>
        public static bool Confirmed(Character me, out MeleeWeapon weapon, out int attackId)
        {
            weapon = _confirming ? _confirm.Weapon : null;
            attackId = _confirm.AttackId;
            return weapon != null && me != null && ReferenceEquals(weapon.player, me);
        }

        /// <summary>Frame upkeep: the pending result is valid for this frame only,
        /// and anything still open afterwards has no judgement coming.</summary>
        internal static void Frame()
        {
            // A confirm lasts one frame only, however it was set.
            _confirming = false; _confirmBody = null;
            Character me = Roster.Local != null ? Roster.Local.Body : null;
            Shield shield = (Object) me != null ? Player.Shield.On(me) : null;

            // A bash starting takes a press number of its own.
            bool bashing = (Object) shield != null && shield.Bashing > 0f;
            // The bash number is drawn only on the frame the bash starts, so it holds for the
            // whole bash.
            if (bashing && !_bashing) _bashSeq = BlowLedger.PressNumber(me, false);
            _bashing = bashing;

            float now = Time.unscaledTime;
            // Entries older than KeptFor (1.5 s) are taken to have no verdict coming.
            for (int i = Foreseen.Count - 1; i >= 0; i--)
                if (now - Foreseen[i].At > KeptFor) Foreseen.RemoveAt(i);

            ArenaRuntime.Contacts.Forget(Time.unscaledTimeAsDouble);
        }
    }

    /// <summary>A contact, as sent.</summary>
    public struct ContactWord
    {
        public const int MostPart = 40;
        public uint Attacker, Victim;
        public BlowHand Hand;
        public byte Seq;
        public ContactKind Kind;
        /// <summary>The victim's hurtbox, where the contact landed on them.
        /// Empty where there is none.</summary>
        public string Part;
        public Vector2 Point;
        public bool Shield;
        /// <summary>When the attacker's machine swung it, against the server's clock.</summary>
        public double ContactTick;
        /// <summary>The tick the attacker's machine was showing when it struck.</summary>
        public double ViewTick;
        public bool Master;

        /// <summary>Whether the blade's way and position along it were sent.</summary>
        public bool Posed;
        public byte BladeWay;
        /// <summary>How far along the blade from the weapon's position the contact lay,
        /// in steps of 1/32; one byte.</summary>
        public byte HiltBack;
        public const float HiltBackStep = 1f / 32f;

        public Vector2 BladeLocal => Net.Wire.Quant.Angle8(BladeWay);
        public float HiltBackUnits => HiltBack * HiltBackStep;

        public void Pose(Vector2 localDir, float back)
        {
            // Not posed when the direction is degenerate or the distance is NaN, and then nothing
            // is written for it.
            Posed = localDir.sqrMagnitude > 1e-6f && !float.IsNaN(back);
            BladeWay = Posed ? Net.Wire.Quant.Angle8(localDir) : (byte) 0;
            // Clamped to 0–255 steps of 1/32, about 0 to 7.97 units. For example, 1.0 becomes 32,
            // and a negative distance becomes 0.
            HiltBack = Posed
                ? (byte) System.Math.Max(0, System.Math.Min(255, System.Math.Round(back / HiltBackStep))) : (byte) 0;
        }

        public void Write(BitWriter w)
        {
            w.U32(Attacker); w.U32(Victim);
            // Hand takes 2 bits, seq 4 bits and kind 3 bits, so seq goes out masked to 0–15.
            w.Bits((byte) Hand, 2); w.Bits(Seq & 0xFu, 4);
            w.Bits((byte) Kind, 3); w.Bool(Shield);
            w.Str8(Part ?? "", MostPart);
            CombatCodec.Small(w, Point);
            CombatCodec.Tick(w, ContactTick); CombatCodec.Tick(w, ViewTick);
            w.Bool(Posed);
            if (Posed) { w.U8(BladeWay); w.U8(HiltBack); }
            w.Bool(Master);
        }
        public static ContactWord Read(ref BitReader r)
        {
            ContactWord w = new ContactWord { Attacker = r.U32(), Victim = r.U32() };
            uint hand = r.Bits(2); w.Seq = (byte) r.Bits(4);
            uint kind = r.Bits(3);
            w.Shield = r.Bool();
            // Hand must be 0–2 and kind 0–4; anything outside throws.
            if (hand > 2 || kind > 4) throw new WireException("Bad contact hand or kind");
            w.Hand = (BlowHand) hand;
            w.Kind = (ContactKind) kind;
            w.Part = r.Str8(MostPart);
            w.Point = CombatCodec.Small(ref r);
            w.ContactTick = CombatCodec.Tick(ref r); w.ViewTick = CombatCodec.Tick(ref r);
            w.Posed = r.Bool();
            if (w.Posed) { w.BladeWay = r.U8(); w.HiltBack = r.U8(); }
            w.Master = r.Bool();
            // Both bodies must be named and distinct.
            if (w.Attacker == 0 || w.Victim == 0 || w.Attacker == w.Victim)
                throw new WireException("Bad contact bodies");
            // Written as a negated <=, so a NaN coordinate also fails the test. An out-of-range or
            // NaN point becomes zero, and the contact itself is still accepted.
            if (!(System.Math.Abs(w.Point.x) <= 4f && System.Math.Abs(w.Point.y) <= 4f))
                w.Point = Vector2.zero;
            return w;
        }
    }

    /// <summary>Two bodies whose weapons have come to a stop against one another.</summary>
    public struct ClashWord
    {
        public uint Attacker, Other;
        public BlowHand Hand;
        public byte Seq;
        public UnityEngine.Vector2 Point;
        public double ContactTick, ViewTick;

        public void Write(BitWriter w)
        {
            w.U32(Attacker); w.U32(Other);
            w.Bits((byte) Hand, 2); w.Bits(Seq & 0xFu, 4);
            CombatCodec.Place(w, Point);
            CombatCodec.Tick(w, ContactTick); CombatCodec.Tick(w, ViewTick);
        }
        public static ClashWord Read(ref BitReader r)
        {
            ClashWord w = new ClashWord { Attacker = r.U32(), Other = r.U32() };
            // Only main or off hand can clash; unlike a contact, the shield value is refused.
            uint hand = r.Bits(2); if (hand >= 2) throw new WireException("Bad clash hand");
            w.Hand = (BlowHand) hand; w.Seq = (byte) r.Bits(4);
            w.Point = CombatCodec.Place(ref r);
            w.ContactTick = CombatCodec.Tick(ref r); w.ViewTick = CombatCodec.Tick(ref r);
            // Both bodies must be named and distinct.
            if (w.Attacker == 0 || w.Other == 0 || w.Attacker == w.Other)
                throw new WireException("Bad clash bodies");
            return w;
        }
    }

    /// <summary>The server's answer to a contact, sent to the one who struck: a
    /// refusal or what the contact met.</summary>
    public struct VerdictWord
    {
        public uint Attacker, Victim;
        public BlowHand Hand;
        public byte Seq;
        public byte Code;
        /// <summary>How old the contact was when it was judged.</summary>
        public System.UInt16 ContactAgeMs, ViewAgeMs;
        /// <summary>How long the judging held it before the verdict could be given.</summary>
        public System.UInt16 WaitedMs;

        public ContactRefusal Refusal => (ContactRefusal) Code;
        public ContactMet Met => (ContactMet) Code;

        /// <summary>Ticks to whole milliseconds, clamped.</summary>
        public static System.UInt16 Ms(double ticks, float tickHz)
        {
            // A rate below 1 Hz is treated as 1 Hz. For example, 3 ticks at 60 Hz give 50 ms.
            double ms = ticks * 1000.0 / System.Math.Max(1f, tickHz);
            // NaN gives 0, and the result is clamped to 0–65535 ms.
            return (System.UInt16) (double.IsNaN(ms) ? 0 : System.Math.Max(0, System.Math.Min(65535, System.Math.Round(ms))));
        }

        public void Write(BitWriter w)
        {
            w.U32(Attacker); w.U32(Victim);
            w.Bits((byte) Hand, 2); w.Bits(Seq & 0xFu, 4); w.U8(Code);
            w.U16(ContactAgeMs); w.U16(ViewAgeMs); w.U16(WaitedMs);
        }
        public static VerdictWord Read(ref BitReader r)
        {
            VerdictWord w = new VerdictWord { Attacker = r.U32(), Victim = r.U32() };
            uint hand = r.Bits(2);
            // Unlike a contact, the bodies here are not checked.
            if (hand > 2) throw new WireException("Bad verdict hand");
            w.Hand = (BlowHand) hand;
            w.Seq = (byte) r.Bits(4);
            w.Code = r.U8();
            w.ContactAgeMs = r.U16(); w.ViewAgeMs = r.U16(); w.WaitedMs = r.U16();
            return w;
        }
    }
}
