using System.Collections.Generic;
using static Core.Enums;
using Net.Bodies;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// Combat effects that travel alongside the contact judgment: knockback, voided blows, shield
    /// bashes, stamina, sounds, and what the defender was shown ahead of the judgment.
    /// </summary>
    public static class DuelFidelity
    {
        /// <summary>
        /// Event codes registered in Boot and used by the sends below. Sender and receiver must use
        /// the same numbers.
        /// </summary>
        private const int SoundHeard = 77;
        private const int BodyKnocked = 105;
        private const int WeaponVoided = 106;
        private const int ShieldBashed = 107;
        private const int Breathed = 108;

        /// <summary>How long a sight waits for its judgment, in seconds.</summary>
        private const float MaxFlinchAge = 0.6f;

        /// <summary>
        /// Shared by every send except sound and reset before each write. Sound has its own larger
        /// writer because one write goes out to many peers.
        /// </summary>
        private static readonly BitWriter Out = new BitWriter(64);
        private static readonly BitWriter SoundOut = new BitWriter(160);

        /// <summary>When each peer is next due a breath, keyed by peer.</summary>
        private static readonly Dictionary<ulong, float> NextBreath = new Dictionary<ulong, float>();

        /// <summary>
        /// Guards and blows shown on this client's body ahead of their judgment, the newest eight,
        /// each stamped with when it was shown.
        /// </summary>
        private static readonly List<Sight> Shown = new List<Sight>();
        private enum Seen : byte
        {
            Block, Parry, Blow,
        }
        private struct Sight
        {
            public Player.Character Attacker;
            public Seen Seen;
            public float At;
        }

        /// <summary>
        /// True only between FidelityReceive and FidelityReceived in a frame. Receiving also
        /// requires a client.
        /// </summary>
        private static bool _receiving;
        public static bool Receiving => _receiving && Authority.IsClient;

        public static int KnocksSent { get; private set; }
        public static int VoidsSent { get; private set; }
        public static int BreathsSent { get; private set; }
        public static int BreathsHeard { get; private set; }
        public static int Foreseen { get; private set; }
        public static int ForeseenWrong { get; private set; }

        // Statics survive when domain reload is disabled, so they are reset here.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clear resets the collections and the flag, while the counters are zeroed here only.
            Clear();
            KnocksSent = 0;
            VoidsSent = 0;
            BreathsSent = 0;
            BreathsHeard = 0;
            Foreseen = 0;
            ForeseenWrong = 0;
        }

        /// <summary>
        /// Register every handler before the transport connects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Removing before adding keeps a second Boot from subscribing twice.
            ReplicationRuntime.Started -= OnStarted;
            ReplicationRuntime.Started += OnStarted;
            ReplicationRuntime.Stopped -= Clear;
            ReplicationRuntime.Stopped += Clear;

            NetEvents.On(BodyKnocked, OnKnock, false);
            NetEvents.On(WeaponVoided, OnVoid, false);
            NetEvents.On(ShieldBashed, OnBash, false);
            NetEvents.On(Breathed, OnBreath, false);
            ContactClient.Answered -= OnAnswered;
            ContactClient.Answered += OnAnswered;
            Damagable.AnyDamaged -= OnAnyDamaged;
            Damagable.AnyDamaged += OnAnyDamaged;
        }

        private static void Clear()
        {
            NextBreath.Clear();
            Shown.Clear();
            _receiving = false;
        }

        private static void OnStarted()
        {
            // Called on every start. The TryGetComponent checks keep a restart from adding a
            // second copy of each runner to the session object.
            Clear();
            Net.Session.NetSession s = Net.Session.NetSession.Instance;
            if (s == null) return;
            if (!s.TryGetComponent<FidelityRunner>(out _))
                s.gameObject.AddComponent<FidelityRunner>();
            if (!s.TryGetComponent<FidelityReceive>(out _))
                s.gameObject.AddComponent<FidelityReceive>();
            if (!s.TryGetComponent<FidelityReceived>(out _))
                s.gameObject.AddComponent<FidelityReceived>();
        }

        /// <summary>
        /// Marks the span of the frame in which replicated events are received.
        /// </summary>
        internal static void ReceiveBegins() => _receiving = true;

        internal static void ReceiveEnds() => _receiving = false;

        private static uint IdOf(Character c)
        {
            // Zero is the "no id" value, and every sender returns on it.
            return c == null ? 0u : NpcNet.IdOfAny(c);
        }

        private static MeleeWeapon Hand(Character body, BlowHand hand)
        {
            // The off hand's weapon, or the one currently held, else the procedural weapon wielded.
            CharacterInventory inv = CharacterInventory.Of(body);
            // The off hand never falls back to the procedural weapon. A held item that is not
            // melee yields null.
            if (hand == BlowHand.Off)
                return inv != null && inv.OffHandHeld != null ? inv.OffHandHeld.Weapon as MeleeWeapon : null;
            return (inv != null && inv.CurrentWeaponHeld != null
                ? inv.CurrentWeaponHeld.Weapon
                : ProceduralWeapon.Wielded(body)) as MeleeWeapon;
        }

        // ---- The breath -----------------------------------------------------

        internal static void Frame()
        {
            if (!CombatNet.ServerJudged) return;
            double nowTick = ReplicationRuntime.ServerTickNow;
            // The negated test also rejects NaN, not just zero or a negative tick.
            if (!(nowTick > 0.0)) return;

            // The deciding side reports stamina for the others and does nothing else here.
            if (Authority.Decides)
            {
                Breathe(nowTick);
                return;
            }
            if (!Authority.IsClient) return;

            // The owner notes its own stamina on the same clock and retires stale sights.
            Character me = Roster.Local != null ? Roster.Local.Body : null;
            if (me != null && me.Stamina != null && Authority.IsOwner(me))
                me.Stamina.Note(nowTick);
            // This runs even without a local body. Sights still expire then, but no guard is taken
            // back.
            Expire(me);
        }

        private static void Breathe(double nowTick)
        {
            IReadOnlyList<PlayerSlot> all = Roster.All;
            for (int p = 0; p < all.Count; p++)
            {
                PlayerSlot slot = all[p];
                Character body = slot.Body;
                // The local slot is skipped, and so is any body not driven by a FollowDriver.
                if (body == null || slot.IsLocal) continue;
                if (!(body.Driver is Net.Bodies.FollowDriver d)) continue;
                if (body.Stamina == null) continue;

                // Stamina is noted for dead bodies as well, but a breath is sent only for living
                // ones.
                body.Stamina.Note(nowTick);
                if (!body.IsAlive) continue;

                // At most ten times a second per peer.
                float due = NextBreath.TryGetValue(slot.Peer, out float next) ? next : 0f;
                if (Time.unscaledTime < due) continue;
                // The next slot is stamped before the id and booking checks, so a skipped peer
                // still waits 0.1 s.
                NextBreath[slot.Peer] = Time.unscaledTime + 0.1f;

                // The owner's own tick from the driver, so the owner compares against its own
                // moment.
                double at = d.OwnerTick;
                uint id = IdOf(body);
                if (id == 0u || double.IsNaN(at)) continue;
                if (!body.Stamina.Booked(at, out float value, out bool winded)) continue;

                Out.Reset();
                var w = new BreathWord { Body = id, Tick = at, Value = value, Winded = winded };
                w.Write(Out);
                NetEvents.ToOwner(slot, Breathed, Out);
                BreathsSent++;
            }
        }

        // ---- The knock, the void and the bash -------------------------------

        /// <summary>
        /// Displacement and the guard's consequences, told to everyone looking at the struck body.
        /// </summary>
        public static void Knock(
            Character body, Vector2 push, float guardBreak, float stun, bool wrench)
        {
            // Only the deciding side sends, and only for player bodies.
            if (!CombatNet.ServerJudged || !Authority.Decides || !(body is PlayerMovement))
                return;
            // A push under 0.01 in length with no other effect is not worth sending.
            if (push.sqrMagnitude < 0.0001f && guardBreak <= 0f && stun <= 0f && !wrench) return;
            uint id = IdOf(body);
            if (id == 0u) return;

            Out.Reset();
            var w = new KnockWord
            {
                Body = id, Push = push, GuardBreak = guardBreak, Stun = stun, Wrench = wrench,
            };
            w.Write(Out);
            NetEvents.ToInterest(new Net.Wire.NetId(id), BodyKnocked, Out);
            KnocksSent++;
        }

        private static void OnKnock(uint tick, ref BitReader r)
        {
            KnockWord w = KnockWord.Read(ref r);
            Character body = NpcNet.CharacterOf(w.Body);
            if (!CombatNet.ServerJudged || body == null || !body.IsAlive) return;
            CombatNet.Replay(() => Knocked(body, w));
        }

        private static void Knocked(Character body, KnockWord w)
        {
            // Knockback is applied only where the body's motion is owned.
            if (Authority.IsOwner(body) && w.Push.sqrMagnitude > 0.0001f)
                body.AddKnockback(w.Push);
            if (w.Stun > 0f) body.Stagger(w.Stun, true);
            if (w.GuardBreak > 0f) body.BreakGuard(w.GuardBreak);
            if (w.Wrench)
            {
                Shield s = Shield.On(body);
                if (s != null)
                    s.Wrench(w.Push.sqrMagnitude > 0.0001f ? w.Push : -body.FacingVector);
            }
        }

        /// <summary>
        /// Tells the owner of a client-run body that its weapon's blow was voided.
        /// </summary>
        public static void Void(Character body, MeleeWeapon weapon, byte seq, VoidWhy why)
        {
            if (weapon == null || !CombatNet.ClientRun(body)) return;
            PlayerSlot slot = Roster.ByBody(body);
            uint id = IdOf(body);
            // The host's own slot is never told, and neither is a body without an id.
            if (slot == null || slot.IsLocal || id == 0u) return;

            Out.Reset();
            var w = new VoidWord
            {
                Body = id,
                Hand = weapon.InOffHand ? BlowHand.Off : BlowHand.Main,
                Seq = seq,
                Why = why,
            };
            w.Write(Out);
            NetEvents.ToOwner(slot, WeaponVoided, Out);
            VoidsSent++;
        }

        private static void OnVoid(uint tick, ref BitReader r)
        {
            VoidWord w = VoidWord.Read(ref r);
            Character body = NpcNet.CharacterOf(w.Body);
            if (!CombatNet.ServerJudged || body == null || !Authority.IsOwner(body) || !body.IsAlive)
                return;
            MeleeWeapon m = Hand(body, w.Hand);
            // Predictions are cleared only when the weapon accepts the void.
            if (m != null && m.Voided(w.Seq)) ArenaRuntime.Contacts.NewAttack();
        }

        /// <summary>Tells everyone watching a body that its shield bashed, and how long ago.</summary>
        public static void Bashed(Character body, float age)
        {
            if (!CombatNet.ServerJudged || !Authority.Decides || body == null) return;
            uint id = IdOf(body);
            if (id == 0u) return;
            Out.Reset();
            var w = new BashWord { Body = id, AgeMs = BashWord.Ms(age) };
            w.Write(Out);
            NetEvents.ToInterest(new Net.Wire.NetId(id), ShieldBashed, Out);
        }

        private static void OnBash(uint tick, ref BitReader r)
        {
            BashWord w = BashWord.Read(ref r);
            Character body = NpcNet.CharacterOf(w.Body);
            // Only onlookers replay the bash. The body's owner ignores it.
            if (!CombatNet.ServerJudged || body == null || !body.IsAlive || Authority.IsOwner(body))
                return;
            Shield s = Shield.On(body);
            // The age grows by the one-way latency, so 50 ms sent with 0.04 s one-way gives 0.09
            // s.
            if (s != null) s.NetworkBash(w.AgeMs / 1000f + CombatNet.OneWay);
        }

        // ---- The breath -----------------------------------------------------

        private static void OnBreath(uint tick, ref BitReader r)
        {
            BreathWord w = BreathWord.Read(ref r);
            Character body = NpcNet.CharacterOf(w.Body);
            if (!CombatNet.ServerJudged || body == null || !Authority.IsOwner(body) || !body.IsAlive
                || body.Stamina == null)
                return;
            BreathsHeard++;
            body.Stamina.Told(w.Tick, w.Value, w.Winded);
        }

        // ---- Sound, at its source -------------------------------------------

        /// <summary>
        /// A guard rang out on a client-run body. Only the deciding side sends it: to every other
        /// player in range, and it is played here too.
        /// </summary>
        public static bool Clash(Character guard, string set, Vector2 at, float volume, float range,
            float pitch)
        {
            // False means nothing was sent or played.
            if (!CombatNet.ServerJudged || !Authority.Decides || !CombatNet.ClientRun(guard)
                || string.IsNullOrEmpty(set))
                return false;
            PlayerSlot owner = Roster.ByBody(guard);

            SoundOut.Reset();
            var w = new SoundWord { Set = set, At = at, Volume = volume, Range = range, Pitch = pitch };
            w.Write(SoundOut);
            IReadOnlyList<PlayerSlot> all = Roster.All;
            for (int p = 0; p < all.Count; p++)
            {
                PlayerSlot slot = all[p];
                // Skips the guard's own player, this side's local slot and bodiless slots. This
                // side plays it below through Hear.
                if (ReferenceEquals(slot, owner) || slot.IsLocal || slot.Body == null) continue;
                // Only to those within range of the sound.
                Vector2 pos = slot.Body.transform.position;
                // Squared compare: a range of 10 admits squared distances up to 100.
                if ((pos - at).sqrMagnitude > range * range) continue;
                NetEvents.ToOwner(slot, SoundHeard, SoundOut);
            }
            Hear(set, at, volume, range, pitch);
            return true;
        }

        /// <summary>
        /// Play a sound set locally, if it can be heard from here.
        /// </summary>
        public static void Hear(string set, Vector2 at, float volume, float range, float pitch = 1f)
        {
            // Nothing plays headless, at volume 0.01 or lower, or out of earshot.
            if (Core.Headless.Active || string.IsNullOrEmpty(set)
                || volume <= 0.01f || !Audio.SoundSets.Heard(at, range))
                return;
            AudioClip clip = Audio.SoundSets.Pick(set);
            if (clip == null) return;

            // A small random spread around the requested pitch.
            Audio.AudioManager.SpawnSound(
                clip,
                at,
                true,
                range,
                volume,
                false,
                0.9f,
                1.1f,
                pitch * UnityEngine.Random.Range(0.96f, 1.04f),
                false,
                true,
                null,
                1f,
                Audio.AudioBus.Combat,
                false,
                false);
        }

        // ---- What the touch showed ------------------------------------------

        /// <summary>A blow foreseen on this client's body: flinch, sound and shake are shown
        /// before the judgment, and the sight is noted.</summary>
        public static void ForeseeBlow(
            Character me, MeleeWeapon weapon, Character attacker, Hurtbox part, Vector2 point, Vector2 direction, bool muffled)
        {
            if (me == null) return;

            ActiveRagdoll ragdoll = me.GetComponentInChildren<ActiveRagdoll>(true);
            if (ragdoll != null)
                ragdoll.Flinch(direction, muffled ? 0.2f : 0.35f,
                    part != null ? part.region : Hurtbox.Region.Torso, 0f);

            if (muffled)
                Hear("Combat/Hit/Clash", point, 0.45f, 6f, 0.83f);
            else
                Hear("Combat/Hit/Dull/" + DullVoice(weapon),
                    point, 0.7f, 10f);

            // A small shake for the victim.
            Camera.CameraShaker.Shake(Camera.CameraShaker.Kind.PlayerHurt, 0.35f);

            Note(attacker, Seen.Blow);
        }

        // A thrust is voiced as a sword.
        private static string DullVoice(MeleeWeapon weapon)
        {
            string voice = CombatSounds.Voice(weapon);
            return voice == "Thrust" ? "Sword" : voice;
        }

        public static void ForeseeBlock(
            Character me, Character attacker, bool parried, Vector2 point, Shield shield)
        {
            if (me == null) return;
            me.ForeseeBlock(parried, point);

            string set = shield != null
                ? (shield.material == HitMaterial.Metal ? "Combat/Hit/ShieldMetal" : "Combat/Hit/ShieldWood")
                : (ProceduralWeapon.Wielded(me) is ProceduralWeapon held && held.madeOf == HitMaterial.Wood
                    ? "Combat/Hit/Wood" : "Combat/Hit/Clash");
            // Only a parry without a shield is pitched up.
            Hear(set, point, 1f, 10f, parried && shield == null ? 1.08f : 1f);

            Note(attacker, parried ? Seen.Parry : Seen.Block);
        }

        private static void Note(Character attacker, Seen seen)
        {
            // At most eight, with the oldest dropped first.
            if (Shown.Count >= 8) Shown.RemoveAt(0);
            // Stamped with scaled time, and every window check also uses Time.time.
            Shown.Add(new Sight { Attacker = attacker, Seen = seen, At = Time.time });
            Foreseen++;
        }

        /// <summary>
        /// Whether a seen guard is pending on this client's own body and still inside its window -
        /// and consumes it, so the same sight is not counted twice.
        /// </summary>
        public static bool BlockShown(Character me)
        {
            int i = ShownBlock(me);
            if (i < 0) return false;
            Shown.RemoveAt(i);
            return true;
        }

        /// <summary>
        /// Whether a seen guard is pending, without consuming it.
        /// </summary>
        public static bool BlockSeen(Character me) => ShownBlock(me) >= 0;

        private static int ShownBlock(Character me)
        {
            // Only the owning client of the body ever finds a pending guard.
            if (!CombatNet.ServerJudged || !Authority.IsClient || me == null || !Authority.IsOwner(me))
                return -1;
            for (int i = 0; i < Shown.Count; i++)
            {
                // Blows never count here. Of several guards the oldest one inside 0.6 s is found.
                if (Shown[i].Seen != Seen.Blow && Time.time - Shown[i].At <= MaxFlinchAge)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Damage replayed on this client's own body consumes the matching sight from the same
        /// attacker; a guard that was shown for it is taken back.
        /// </summary>
        private static void OnAnyDamaged(Damagable body, Character attacker, float amount)
        {
            // Acts only on damage replayed on a client.
            if (!CombatNet.ServerJudged || !Authority.IsClient || !CombatNet.Replaying || body == null || attacker == null)
                return;
            Character me = body.Owner;
            if (me == null || !Authority.IsOwner(me)) return;
            // The oldest in-window sight from this attacker is consumed, at most one per damage.
            // Damage after a shown guard means the guard was wrong.
            for (int i = 0; i < Shown.Count; i++)
            {
                if (!ReferenceEquals(Shown[i].Attacker, attacker)) continue;
                // Stale sights are left for Expire to take back.
                if (Time.time - Shown[i].At > MaxFlinchAge) continue;
                Seen seen = Shown[i].Seen;
                Shown.RemoveAt(i);
                if (seen != Seen.Blow)
                    Unforesee(me);
                return;
            }
        }

        /// <summary>Sights older than their window expire; an expired guard is taken back.</summary>
        private static void Expire(Character me)
        {
            // Walks backwards so a removal does not skip the next entry.
            for (int i = Shown.Count - 1; i >= 0; i--)
            {
                if (Time.time - Shown[i].At <= MaxFlinchAge) continue;
                Seen seen = Shown[i].Seen;
                Shown.RemoveAt(i);
                // Blows expire silently, while guards are taken back.
                if (seen != Seen.Blow && me != null)
                    Unforesee(me);
            }
        }

        private static void Unforesee(Character me)
        {
            // Counted even when there was nothing to take back.
            ForeseenWrong++;
            if (!me.Unforesee()) return;
            // Both hands drop their riposte.
            CharacterInventory inv = CharacterInventory.Of(me);
            if (inv != null && inv.CurrentWeaponHeld != null)
                if (inv.CurrentWeaponHeld.Weapon is MeleeWeapon w) w.Unriposte();
            if (inv != null && inv.OffHandHeld != null)
                if (inv.OffHandHeld.Weapon is MeleeWeapon w) w.Unriposte();
        }

        /// <summary>
        /// The judge's answer to this client's own claim. A refusal takes the landing back and
        /// settles a parried or stuffed blow; an accepted contact lands, or is settled by how it
        /// was met.
        /// </summary>
        private static void OnAnswered(
            VerdictWord w, bool refused, MeleeWeapon weapon, int attackId, ContactKind kind)
        {
            Character body = Roster.Local != null ? Roster.Local.Body : null;
            if (!CombatNet.ServerJudged || body == null) return;
            // Shield hands and shield bashes are not settled here.
            if (w.Hand == BlowHand.Shield || kind == ContactKind.ShieldBash) return;
            if (weapon == null)
            {
                // Without a weapon, both the weapon and the blow are recovered from the hand and
                // sequence.
                weapon = Hand(body, w.Hand);
                attackId = weapon != null ? weapon.BlowOf(w.Seq) : -1;
            }
            // Only a blow from a weapon on this client's own body is settled.
            if (weapon == null || attackId < 0 || !ReferenceEquals(weapon.player, body)) return;

            if (refused)
            {
                // Every refusal takes the landing back before any settling.
                weapon.Unlanded(attackId);
                switch (w.Refusal)
                {
                    case ContactRefusal.Parried:
                        weapon.Settle(attackId, stopped: true, caught: true, parried: true);
                        break;
                    case ContactRefusal.Stuffed:
                        weapon.Settle(attackId, stopped: true, caught: true, parried: false);
                        break;
                    case ContactRefusal.NoSuchBlow:
                        if (weapon.Voided(w.Seq))
                            ArenaRuntime.Contacts.NewAttack();
                        break;
                }
                return;
            }
            // A non-default kind lands whatever Met says.
            if (kind != default(ContactKind))
            {
                weapon.LandedThere(attackId);
                return;
            }
            switch (w.Met)
            {
                case ContactMet.Open:
                    weapon.LandedThere(attackId);
                    break;
                case ContactMet.Parried:
                    weapon.Unlanded(attackId);
                    weapon.Settle(attackId, stopped: true, caught: true, parried: true);
                    break;
                case ContactMet.Guarded:
                    weapon.Unlanded(attackId);
                    weapon.Settle(attackId, stopped: false, caught: true, parried: false);
                    break;
                // Evaded and shielded blows are only taken back, never settled.
                case ContactMet.Evaded:
                case ContactMet.Shield:
                    weapon.Unlanded(attackId);
                    break;
            }
        }
    }

    /// <summary>Opens the receive span early in Update.</summary>
    [UnityEngine.DefaultExecutionOrder(-32010)]
    public sealed class FidelityReceive : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Scripts ordered between -32010 and -31990 run with Receiving set.
        /// </summary>
        private void Update() => DuelFidelity.ReceiveBegins();
    }

    /// <summary>Closes the receive span shortly after it opened.</summary>
    [UnityEngine.DefaultExecutionOrder(-31990)]
    public sealed class FidelityReceived : UnityEngine.MonoBehaviour
    {
        private void Update() => DuelFidelity.ReceiveEnds();
    }

    /// <summary>Runs the per-frame bookkeeping late in the frame while replication runs.</summary>
    [UnityEngine.DefaultExecutionOrder(31460)]
    public sealed class FidelityRunner : UnityEngine.MonoBehaviour
    {
        private void LateUpdate()
        {
            // Nothing runs while replication is stopped.
            if (ReplicationRuntime.Running) DuelFidelity.Frame();
        }
    }
}
