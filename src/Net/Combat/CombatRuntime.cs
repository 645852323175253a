/*
 * Runs melee, bash, arrow and outcome networking for whichever role this process holds: single
 * player, deciding server or host, or client. On the deciding end, claims and contacts arrive as
 * requests and are checked for rate, age, reach and game-mode harm rules. Under server judging
 * they are queued in a pending-hit buffer, and Frame settles each one through Meet once the
 * victim's defence is known or the wait runs out. Meet routes each blow to Arrive, Bash, a blade's
 * Resolve or Plain. The outcomes are written into the shared Out writer and sent by Tell, which
 * holds them as reports while a blow is open, hands them to the firearm path, broadcasts them, or
 * requests them from the decider. Receiving ends replay or present those events; a client that
 * presents server verdicts holds each struck blow until its result arrives, and checks puppet
 * players' deaths against snapshots. All state is static and is cleared when replication starts or
 * stops.
 */
using System;
using System.Collections.Generic;
using static Core.Enums;
using Modes;
using Net.Bodies;
using Net.Npcs;
using Net.Replication;
using Net.Session;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// The one instance becomes CombatNet.Impl when replication starts. Its instance methods are
    /// the calls game code makes through ICombatNet. The request and event handlers registered at
    /// boot are static, so every table they share is static too.
    /// </summary>
    public sealed class CombatRuntime : ICombatNet
    {
        /// <summary>
        /// Installed as CombatNet.Impl by OnStarted and removed by OnStopped, but only while it is
        /// still the installed one.
        /// </summary>
        public static readonly CombatRuntime Instance = new CombatRuntime();

        /// <summary>
        /// Lane written into a bash claim whose current shove is a hook. Bash reads it back to tell
        /// a hook from a plain bash when the claim arrives without a known shove.
        /// </summary>
        const int   HookLane           = 1;
        /// <summary>
        /// The most frames BelieveLater keeps retrying a contact whose blow is not yet in the
        /// ledger. The count returns to zero whenever the held weapon confirms the throw, so the
        /// limit counts only frames without progress.
        /// </summary>
        const int   MostLaterFrames    = 8;
        /// <summary>
        /// Slack on both sides of a master grant's window in MasterGranted. At a tick rate of 60 Hz
        /// this is 9 ticks.
        /// </summary>
        const float MasterSlackSeconds = 0.15f;
        /// <summary>
        /// Seconds a blow that was already played stays in Blows, so that its result can still find
        /// its StruckWord.
        /// </summary>
        const float BlowKept           = 1f;
        /// <summary>
        /// Seconds a recorded corpse is watched for the server reporting that body alive again.
        /// </summary>
        const float CorpseWatched      = 10f;
        /// <summary>
        /// Seconds an arrow verdict that came before its arrow stays in Early to be matched.
        /// </summary>
        const float ArrowPatience      = 0.6f;
        /// <summary>
        /// Roster size above which vitals go out only through VitalsDue, instead of every tenth of
        /// a second for every body.
        /// </summary>
        const int   VitalsCrowdFrom    = 32;
        /// <summary>
        /// A crowded body's vitals are sent again after this many seconds even when nothing
        /// changed.
        /// </summary>
        const float VitalsRefresh      = 1f;
        /// <summary>
        /// In a crowd, a stamina change smaller than this does not by itself make vitals due.
        /// </summary>
        const float VitalsStaminaStep  = 1f;

        // Event codes of the combat outcomes. A client tells the world process of an outcome with
        // the request of the same code, and the world tells it on with the event. Codes 84-99 are
        // combat's in both spaces (tables hold 80-83); 100-110 are the contact and shot codes.
        const byte KindStruck         = 84;
        const byte KindBlocked        = 85;
        const byte KindShield         = 86;
        const byte KindFell           = 87;
        const byte KindDied           = 88;
        const byte KindMaster         = 89;
        const byte KindOpened         = 90;
        const byte KindRecoil         = 91;
        const byte KindArrow          = 92;
        const byte KindClinch         = 93;
        const byte KindBind           = 94;
        const byte KindClaim          = 95;
        const byte KindVitals         = 96;
        const byte KindSound          = 97;
        // The sound a guard or a gun sends on to those who hear it (DuelFidelity, FirearmNet).
        const byte KindSoundHeard     = 77;
        /// <summary>
        /// Carries a ResultWord. It is built by Landed once a blow's reports close, and heard by
        /// OnResultHeard.
        /// </summary>
        const byte KindBlowResult     = 98;
        /// <summary>
        /// Carries a HitWord, addressed by the shot key rather than only by the victim, so a client
        /// can find the exact arrow.
        /// </summary>
        const byte KindArrowHit       = 99;
        /// <summary>
        /// Sent only to the owner of the sender of a refused contact, through Answer.
        /// </summary>
        const byte KindContactRefused = 101;
        /// <summary>
        /// Sent to the contact's sender once SettleContact has judged the contact, with the
        /// ContactMet value as its code.
        /// </summary>
        const byte KindContactVerdict = 104;
        // Request codes: the contact a client sends (ContactClient), the tells that have no event.
        const byte KindContact        = RequestKind.Combat_Contact;
        const byte KindArrowTold      = KindArrow;
        const byte KindClinchTold     = KindClinch;
        /// <summary>
        /// Request code only. A client not under server judging sends its own health with it from
        /// Frame, and OnHealthTold stores it.
        /// </summary>
        const byte KindHealthToll     = 99;

        /// <summary>
        /// Shared writer for nearly every outgoing word. Each sender resets it, writes, and sends
        /// before anything else writes. Tell, HoldReport and ToOwnerOf all send whatever Out holds
        /// at the moment they are called.
        /// </summary>
        static readonly BitWriter                          Out        = new BitWriter(256);
        /// <summary>
        /// Kept apart from Out, so writing a sound never disturbs a word already waiting in Out.
        /// </summary>
        static readonly BitWriter                          SoundOut   = new BitWriter(160);
        /// <summary>
        /// Arrows waiting for a verdict, with the time each began to wait. Frame drops an entry
        /// after 1.2 s, or when its arrow is gone or no longer awaiting.
        /// </summary>
        static readonly List<Waiting>                      Arrows     = new List<Waiting>();
        /// <summary>
        /// Arrow verdicts that came before any arrow matched them, with their arrival time. Wait
        /// consumes a match; Frame drops entries older than ArrowPatience.
        /// </summary>
        static readonly List<(ArrowWord, float)>           Early      = new List<(ArrowWord, float)>();
        /// <summary>
        /// On a server-judged client, hit words heard while their arrow was still flying. Wait
        /// applies one when that arrow starts waiting on the same victim. ForgetSpent keeps the
        /// table under 64 entries.
        /// </summary>
        static readonly Dictionary<Arrow, ArrowWord>       Foretold   = new Dictionary<Arrow, ArrowWord>();
        /// <summary>
        /// Scratch list for ForgetSpent, because Foretold cannot be changed while it is being
        /// enumerated.
        /// </summary>
        static readonly List<Arrow>                        Spent      = new List<Arrow>();
        /// <summary>
        /// One rate gate per peer for claims that come over the wire: 8 per second, bursts of 8,
        /// remembering 64.
        /// </summary>
        static readonly Dictionary<ulong, ClaimGate>       Gates      = new Dictionary<ulong, ClaimGate>();
        /// <summary>
        /// One gate per peer for contacts and binds: 16 per second, bursts of 16. OnContact also
        /// uses it to drop repeats of the same hit.
        /// </summary>
        static readonly Dictionary<ulong, ClaimGate>       ContactGates = new Dictionary<ulong, ClaimGate>();
        /// <summary>
        /// For each victim id, the tick of the last settled contact that did damage. SettleContact
        /// uses it to refuse contacts that fall inside the victim's invulnerability time.
        /// </summary>
        static readonly Dictionary<uint, double>           LandedContact = new Dictionary<uint, double>();
        /// <summary>
        /// Smoothed ticks by which each body's render tick trails the server, fed by OnGuarded. It
        /// widens the claim age limit and the rewind used for contacts.
        /// </summary>
        static readonly Dictionary<Character, double>      Lag        = new Dictionary<Character, double>();
        /// <summary>
        /// Contacts whose blow was not yet in the ledger when they arrived. BelieveLater retries
        /// them each frame.
        /// </summary>
        static readonly List<Later>                        Laters     = new List<Later>();
        /// <summary>
        /// Writer used only for verdict words, so answering a contact never overwrites Out.
        /// </summary>
        static readonly BitWriter                          VerdictOut = new BitWriter(32);
        /// <summary>
        /// Master-strike grants by body. One grant is bound to the first blow that uses it.
        /// </summary>
        static readonly Dictionary<Character, MasterGrant> Masters    = new Dictionary<Character, MasterGrant>();
        /// <summary>
        /// Outcome words held while a blow is being decided, released in order when the blow's mark
        /// closes in Landed.
        /// </summary>
        static readonly HeldReports<Report>                Reports    = new HeldReports<Report>();
        /// <summary>
        /// Scratch list that receives released or drained reports. Each report's rented bytes are
        /// returned after use.
        /// </summary>
        static readonly List<Report>                       Released   = new List<Report>();
        /// <summary>
        /// Scratch list filled by _competitive.Release each frame on the deciding end, then settled
        /// one by one.
        /// </summary>
        static readonly List<PendingHits<PendingContact>.Released> Resolved = new List<PendingHits<PendingContact>.Released>();

        /// <summary>
        /// The strike set up by the current Shoving scope. Bashed uses it to mark hooks, and Judge
        /// copies it into queued bashes. A default value has Known false.
        /// </summary>
        static Shove     _shove;
        /// <summary>
        /// During SettleContact, the victim's health. OnAnyDamaged compares each damaged body
        /// against it.
        /// </summary>
        static Damagable _watched;
        /// <summary>
        /// Set by OnAnyDamaged when the watched health takes damage. SettleContact reads it after
        /// Meet to decide whether the contact landed.
        /// </summary>
        static bool      _watchedLanded;
        /// <summary>
        /// Created in OnStarted at the server tick rate. It holds contacts until the victim's
        /// defence is known, or until the wait cap of 0.16 s passes.
        /// </summary>
        static PendingHits<PendingContact> _competitive;

        /// <summary>
        /// An arrow waiting for its verdict, and the Time.time at which it began waiting.
        /// </summary>
        struct Waiting
        {
            public Arrow Arrow;
            public float Since;
        }
        /// <summary>
        /// A contact parked until its blow appears in the ledger. Arrived keeps the original server
        /// tick, so the contact's age is not reset by retries.
        /// </summary>
        struct Later
        {
            public PlayerSlot        Who;
            public ContactWord       Word;
            public double            Arrived;
            public int               Frames;
        }
        /// <summary>
        /// A master-strike grant, opened at a server tick for Window seconds.
        /// </summary>
        struct MasterGrant
        {
            /// <summary>
            /// Server tick at which the grant was opened.
            /// </summary>
            public double   Tick;
            /// <summary>
            /// Length of the grant in seconds. MasterGranted widens it by the sender's lateness and
            /// MasterSlackSeconds.
            /// </summary>
            public float    Window;
            public int      Blow;      // -1 while unclaimed
        }
        /// <summary>
        /// An outcome held until its blow closes.
        /// </summary>
        struct Report
        {
            public byte        Kind;
            public uint        Subject;
            /// <summary>
            /// Rented from BitWriter. Whoever releases or drains the report must return it.
            /// </summary>
            public BitWriter   Bytes;
            /// <summary>
            /// Set when the word was written while a firearm was resolving, so release hands it to
            /// FirearmNet.Effect instead of broadcasting it.
            /// </summary>
            public bool        Gun;
        }
        /// <summary>
        /// What a bash or hook is, fixed before the strike lands. Known tells a value that was set
        /// from the default one.
        /// </summary>
        internal struct Shove
        {
            public bool        Known;
            public Strike      Strike;
            public MeleeWeapon Weapon;
            public ComboRecipe Finish;
        }
        /// <summary>
        /// A contact the server has accepted and is holding until the victim's defence is known. It
        /// carries enough to place the blow on the victim and to answer the sender.
        /// </summary>
        struct PendingContact
        {
            /// <summary>
            /// The claim the contact is judged as. Its Tick is the contact tick, which Take and
            /// SettleContact use as the time of the blow.
            /// </summary>
            public ClaimWord    Word;
            public WeaponDamage Blade;
            public MeleeWeapon  Weapon;
            public int          AttackId;
            public PlayerSlot   From;
            public BlowHand     Hand;
            public byte         Seq;
            /// <summary>
            /// Hurtbox name. It is looked up again at settle time, because the victim may have
            /// changed in the meantime.
            /// </summary>
            public string       Part;
            public Vector2      Point;
            /// <summary>
            /// Whether Point is a real hit position local to the struck part or shield. A zero
            /// point counts as not placed.
            /// </summary>
            public bool         Placed;
            /// <summary>
            /// Whether BladeLocal and HiltBack describe the blade's pose, so a stuck blade can be
            /// placed from them.
            /// </summary>
            public bool         Posed;
            public Vector2      BladeLocal;
            public float        HiltBack;
            public ushort       ContactAgeMs;
            public ushort       ViewAgeMs;
            public Shove        Shove;
            public Vector2      FromDir;
            public int          Lane;
            /// <summary>
            /// Set for blades against a body with a buckler. A released defence that is neither a
            /// parry nor an evasion is then judged again on the victim's timeline.
            /// </summary>
            public bool         Rejudge;
        }

        /// <summary>The result of a shot, kept until its outcome arrives.</summary>
        struct Unsettled
        {
            /// <summary>
            /// The struck word as heard, replayed when it is played.
            /// </summary>
            public StruckWord Word;
            /// <summary>
            /// Whether the word has already been played, either by its result or by SettleBlow.
            /// </summary>
            public bool       Played;
            /// <summary>
            /// Time.unscaledTime when it was held. It is used to drop a played entry after
            /// BlowKept.
            /// </summary>
            public float      At;
        }
        /// <summary>
        /// Blows heard on a presenting client, keyed by body id. There is at most one per body, so
        /// HoldBlow plays any earlier one first.
        /// </summary>
        static readonly Dictionary<uint, Unsettled> Blows = new Dictionary<uint, Unsettled>();
        /// <summary>
        /// Snapshot of the keys of Blows. SettleBlows iterates the snapshot because SettleBlow
        /// writes into Blows.
        /// </summary>
        static readonly List<uint>                  BlowIds = new List<uint>();

        // ------------------------------ the arrows ---------------------------

        public static int HitsHeard { get; private set; }

        /// <summary>
        /// Runs once before the first scene loads. Each handler is removed before it is added, so
        /// booting twice never subscribes twice.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void BootArrows()
        {
            ReplicationRuntime.Started -= ClearArrows; ReplicationRuntime.Started += ClearArrows;
            ReplicationRuntime.Stopped -= ClearArrows; ReplicationRuntime.Stopped += ClearArrows;
            NetEvents.On(KindArrowHit, OnHitHeard);
        }

        /// <summary>
        /// Clears only the foretold hits and their counter. Arrows and Early are emptied by Clear,
        /// which also runs on start and stop through OnStarted and OnStopped.
        /// </summary>
        static void ClearArrows()
        {
            Foretold.Clear();
            Spent.Clear();
            HitsHeard = 0;
        }

        /// <summary>
        /// Both entry points treat an arrow the same way: it either takes a verdict already known
        /// or joins the waiting list.
        /// </summary>
        public void Awaiting(Arrow arrow) => Wait(arrow);

        public void Incoming(Arrow arrow) => Wait(arrow);

        /// <summary>
        /// Resolves an arrow against its victim here, with no defence supplied, so Arrive records
        /// one at the current server tick.
        /// </summary>
        public void MeetArrow(Arrow arrow, Character shooter, Character victim, HitClaim claim)
            => Arrive(in claim, shooter, victim);

        /// <summary>
        /// Only the deciding end announces where an arrow went. The word is addressed by victim id
        /// and goes out through Tell, so it can be held as a report.
        /// </summary>
        public void ArrowLanded(Character shooter, Character victim, ArrowFate fate, Hurtbox part, Vector2 point)
        {
            if (!Authority.Decides) return;

            ArrowWord w = Word(shooter, victim, fate, part, point);
            Out.Reset();
            w.Write(Out);
            Tell(KindArrow, w.Victim);
        }

        /// <summary>
        /// The same announcement addressed by the arrow's shot key through TellByShot. It is sent
        /// only when the arrow has a key and the victim has an id.
        /// </summary>
        internal static void Landed(Arrow arrow, ArrowFate fate, Character victim, Hurtbox part, Vector2 point)
        {
            if (!Authority.Decides || arrow == null) return;

            ShotKey key = arrow.Key;
            ArrowWord w = Word(arrow.Shooter, victim, fate, part, point);
            TellByShot(key, in w);
        }

        /// <summary>
        /// Builds the verdict word. The point is stored in the local space of the anchor chosen by
        /// Anchor, so each receiver can rebuild it on its own copy of the body. The shield is
        /// looked up only when the fate is Shield, and the fresh seed lets each receiver draw the
        /// same random values.
        /// </summary>
        static ArrowWord Word(Character shooter, Character victim, ArrowFate fate, Hurtbox part, Vector2 point)
        {
            var shield = fate == ArrowFate.Shield ? Player.Shield.On(victim) : null;
            Transform at = Anchor(victim, part, shield, fate);

            return new ArrowWord
            {
                Shooter = IdOf(shooter), Victim = IdOf(victim),
                Fate    = fate,
                Part    = part ? part.name : "",
                Point   = (Vector2)at.InverseTransformPoint(point),
                Seed    = NetRandom.Fresh(),
            };
        }

        /// <summary>Announces a decided path to the body the shot hit, addressed by the shot.</summary>
        static void TellByShot(ShotKey key, in ArrowWord w)
        {
            // An arrow without a shot key, or a victim without an id, cannot be matched on the
            // other end, so nothing is sent.
            if (key.IsNone || w.Victim == 0) return;

            Out.Reset();
            new HitWord { Key = key, Word = w }.Write(Out);
            NetEvents.ToInterest(new NetId(w.Victim), KindArrowHit, Out);
        }

        /// <summary>
        /// On a server-judged client, only verdicts foretold by the server are applied. Elsewhere,
        /// an early verdict is matched first, and the arrow waits only when none is found.
        /// </summary>
        static void Wait(Arrow arrow)
        {
            if (arrow == null) return;

            if (CombatNet.ServerJudged && Authority.IsClient)
            {
                // A foretold word for a different victim is left in place. The arrow may yet be
                // waiting on that body, and ForgetSpent removes the entry once the arrow stops
                // flying.
                if (Foretold.TryGetValue(arrow, out ArrowWord foretold) && IdOf(arrow.AwaitedBody) == foretold.Victim)
                {
                    Foretold.Remove(arrow);
                    Verdict(arrow, in foretold);
                }
                return;
            }

            for (int i = 0; i < Early.Count; i++)
            {
                // Stale early verdicts are skipped here but not removed. Frame prunes them.
                if (Time.time - Early[i].Item2 > ArrowPatience) continue;
                (ArrowWord word, float _) = Early[i];
                if (!Matches(arrow, in word)) continue;

                Early.RemoveAt(i);
                Verdict(arrow, in word);
                return;
            }

            // No verdict yet. TakeWaiting gives this arrow the first matching word that Told
            // receives.
            Arrows.Add(new Waiting { Arrow = arrow, Since = Time.time });
        }

        /// <summary>
        /// The victim must match exactly. A shooter id of 0 on either side counts as any shooter.
        /// For example, an arrow whose shooter body is gone has id 0, and it still takes a word for
        /// its victim from any shooter.
        /// </summary>
        static bool Matches(Arrow arrow, in ArrowWord w)
        {
            if (arrow == null || !arrow.Awaiting || IdOf(arrow.AwaitedBody) != w.Victim) return false;
            uint shooter = IdOf(arrow.Shooter);
            return shooter == 0 || w.Shooter == 0 || shooter == w.Shooter;
        }

        /// <summary>
        /// Hands the word to the first waiting arrow that matches it. If none matches, the word
        /// waits in Early for an arrow that starts waiting later.
        /// </summary>
        static void Told(in ArrowWord w)
        {
            Arrow arrow = TakeWaiting(in w);
            if (arrow != null)
            {
                Verdict(arrow, in w);
                return;
            }
            Early.Add((w, Time.time));
        }

        /// <summary>
        /// Takes the earliest-added matching arrow, so two arrows on the same victim receive
        /// verdicts in the order they started waiting.
        /// </summary>
        static Arrow TakeWaiting(in ArrowWord w)
        {
            for (int i = 0; i < Arrows.Count; i++)
            {
                if (!Matches(Arrows[i].Arrow, in w)) continue;
                Arrow arrow = Arrows[i].Arrow;
                Arrows.RemoveAt(i);
                return arrow;
            }
            return null;
        }

        /// <summary>
        /// If the victim is gone on this end, the arrow passes at its own position. The seed is
        /// still applied.
        /// </summary>
        static void Verdict(Arrow arrow, in ArrowWord w)
        {
            Character victim = Body(w.Victim);
            if (victim == null)
            {
                arrow.Verdict(ArrowFate.Passed, null, null, arrow.transform.position, w.Seed);
                return;
            }

            // The part may be missing here. Anchor then falls back to the shield or the body, in
            // the same order Word used, so the local point lands on the same anchor it was
            // measured from.
            Hurtbox part = Hurtbox.Find(victim, w.Part);
            Player.Shield shield = Player.Shield.On(victim);
            Transform anchor = Anchor(victim, part, shield, w.Fate);
            arrow.Verdict(w.Fate, part, shield, anchor.TransformPoint(w.Point), w.Seed);
        }

        /// <summary>
        /// Anchor order is part, then shield (only for a Shield fate), then body. Word and Verdict
        /// both use it, so a point measured on one end maps back on the other.
        /// </summary>
        static Transform Anchor(Character victim, Hurtbox part, Player.Shield shield, ArrowFate fate)
        {
            if (part != null) return part.transform;
            if (fate == ArrowFate.Shield && shield != null) return shield.transform;
            return victim.transform;
        }

        /// <summary>
        /// Judges an arrow where bodies are simulated. Sequence: locate the hit point, take a
        /// defence, pick a fate (dead, shield, evaded, caught, or damage), then tell the verdict. A
        /// defence passed in judged is used as given instead of being recorded again.
        /// </summary>
        static void Arrive(in HitClaim claim, Character shooter, Character me, Defence? judged = null)
        {
            if (me == null) return;

            Hurtbox part = Hurtbox.Find(me, claim.part);
            Player.Shield shield = claim.shield ? Player.Shield.On(me) : null;
            // Unlike Anchor, a shield claim places the point on the shield even when a part is
            // also named. With no anchor at all, the body's position is used.
            Transform anchor = shield != null ? shield.transform : part != null ? part.transform : null;
            Vector2 point = anchor != null ? (Vector2)anchor.TransformPoint(claim.point) : (Vector2)me.transform.position;
            // Arrows are never lane-checked (int.MinValue), and the defence is taken at the
            // current server tick.
            Defence defence = judged ?? StandRecorder.Defend(me, claim.from, int.MinValue, ReplicationRuntime.ServerTickNow, CombatNet.Window, Policy.RewindCap);

            ArrowFate fate;
            if (me.Health == null || me.Health.IsDead)
            {
                fate = ArrowFate.Passed;
            }
            else if (shield != null)
            {
                // A shield that can parry lets the arrow pass when the roll is above its catch
                // threshold: arrowCatch.y when guarding, arrowCatch.x otherwise. For example, with
                // x at 0.3 and an unguarded shield, a roll of 0.5 passes, while a roll of 0.2 is
                // taken.
                if (shield.canParry && UnityEngine.Random.value > (defence.guarded ? shield.arrowCatch.y : shield.arrowCatch.x))
                {
                    fate = ArrowFate.Passed;
                }
                else
                {
                    // The shield takes the whole damage. If that empties its health the fate
                    // becomes Glance instead of Shield.
                    shield.Take(claim.whole, point, claim.direction, WoundKind.Arrow, shooter, null, -1);
                    fate = shield.Health <= 0f ? ArrowFate.Glance : ArrowFate.Shield;
                }
            }
            else if (defence.evaded)
            {
                fate = ArrowFate.Passed;
            }
            else
            {
                ProceduralWeapon catcher = defence.guarded ? ProceduralWeapon.Wielded(me) : null;
                // A guarding wielded weapon catches the arrow with probability catchesArrows. A
                // caught arrow is a block pushed away from the shot's origin.
                if (catcher is not null && UnityEngine.Random.value < catcher.catchesArrows)
                {
                    me.Block(defence.parried, (Vector2)me.transform.position - claim.from, point, claim.whole, false, false);
                    fate = ArrowFate.Guarded;
                }
                else
                {
                    me.Health.Damage(claim.damage, claim.direction, claim.type, claim.poise, shooter, part, WoundKind.Arrow, claim.mix);
                    // A blow the health stopped or soaked reads as a glance; otherwise the arrow
                    // sticks.
                    fate = me.Health.LastBlowStopped || me.Health.LastBlowSoaked ? ArrowFate.Glance : ArrowFate.Stuck;
                    // The hit sound plays here only under server judging. Its strength is damage
                    // over 40, clamped to 0..1: 20 damage gives 0.5.
                    if (CombatNet.ServerJudged)
                        CombatSounds.Hit(point, me.Health.material, WoundKind.Arrow, ProceduralWeapon.Wielded(shooter), me.Health, false, Mathf.Clamp01(claim.damage / 40f), 10f);
                }
            }

            // When a shield took the arrow, the part name is dropped, so the verdict anchors on
            // the shield or on the body.
            Hurtbox struck = shield != null ? null : part;
            var word = new ArrowWord
            {
                Shooter = IdOf(shooter), Victim = IdOf(me),
                Fate    = fate,
                Part    = struck ? struck.name : "",
                Point   = (Vector2)Anchor(me, struck, shield, fate).InverseTransformPoint(point),
                Seed    = NetRandom.Fresh(),
            };

            // A server-judged decider settles its own waiting arrow directly and sends a HitWord
            // by shot key. When no arrow was waiting, the key is default, so TellByShot sends
            // nothing.
            if (CombatNet.ServerJudged && Authority.Decides)
            {
                Arrow waiting = TakeWaiting(in word);
                if (waiting != null) Verdict(waiting, in word);
                TellByShot(waiting != null ? waiting.Key : default, in word);
                return;
            }

            // Other ends apply the verdict locally through Told, then announce it by victim id
            // through Tell.
            Told(in word);
            Out.Reset();
            word.Write(Out);
            Tell(KindArrow, word.Victim);
        }

        /// <summary>
        /// Only the owner of the victim may tell an arrow's verdict. It is applied here and passed
        /// on to everyone interested in the victim.
        /// </summary>
        static Deny OnArrowTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            ArrowWord w = ArrowWord.Read(ref args);
            if (!Own(who, w.Victim, out _)) return Deny.NotYours;

            Told(in w);
            Out.Reset();
            w.Write(Out);
            NetEvents.ToInterest(new NetId(w.Victim), KindArrow, Out);
            return Deny.None;
        }

        static void OnArrowHeard(uint tick, ref BitReader r)
        {
            ArrowWord w = ArrowWord.Read(ref r);
            // Heard drops a verdict about a body this end owns and has already simulated.
            if (Heard(w.Victim) != null) Told(in w);
        }

        /// <summary>
        /// Counts every hit word a client hears, even one whose shot is no longer found. The word
        /// is read before the authority check.
        /// </summary>
        static void OnHitHeard(uint tick, ref BitReader r)
        {
            HitWord hit = HitWord.Read(ref r);
            if (!Authority.IsClient) return;
            HitsHeard++;

            Arrow arrow = Shots.Find(hit.Key);
            if (arrow == null) return;

            // If the arrow is waiting on this victim, the verdict applies now. If it is waiting on
            // another body, it is told to pass on, and the word can still be foretold below.
            if (arrow.Awaiting)
            {
                if (IdOf(arrow.AwaitedBody) == hit.Word.Victim)
                {
                    Verdict(arrow, in hit.Word);
                    return;
                }
                arrow.PassOn();
            }

            // Only a flying arrow is remembered. Wait applies the word when the arrow next waits
            // on the same body.
            if (arrow.Current != Arrow.State.Flying) return;
            if (Foretold.Count >= 64) ForgetSpent();
            Foretold[arrow] = hit.Word;
        }

        /// <summary>
        /// First drops entries whose arrow is destroyed or no longer flying. If 64 or more remain,
        /// the whole table is emptied.
        /// </summary>
        static void ForgetSpent()
        {
            Spent.Clear();
            foreach (KeyValuePair<Arrow, ArrowWord> kv in Foretold)
                if (kv.Key == null || kv.Key.Current != Arrow.State.Flying) Spent.Add(kv.Key);
            foreach (Arrow arrow in Spent) Foretold.Remove(arrow);
            if (Foretold.Count >= 64) Foretold.Clear();
            Spent.Clear();
        }

        // ------------------------------ the contacts -------------------------

        /// <summary>What a strike looks like, decided before the strike is delivered.</summary>
        public static ShoveScope Shoving(MeleeWeapon weapon, Strike strike, ComboRecipe finish)
        {
            Shove was = _shove;
            _shove = new Shove { Known = true, Strike = strike, Weapon = weapon, Finish = finish };
            return new ShoveScope(was);
        }

        /// <summary>Ends a bashing strike's standing when the caller is done with it.</summary>
        public readonly struct ShoveScope : IDisposable
        {
            readonly Shove _was;
            internal ShoveScope(Shove was) { _was = was; }
            public void Dispose() => _shove = _was;
        }

        /// <summary>How many contacts the server has let through to the simulation.</summary>
        public static int ContactsTaken { get; private set; }
        /// <summary>And how many it has turned away.</summary>
        public static int ContactsRefused { get; private set; }

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so counters and tables start empty
        /// even when the domain is not reloaded.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetContacts() { ClearContacts(); ContactsRefused = ContactsTaken = 0; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void BootContacts()
        {
            ReplicationRuntime.Started -= ClearContacts; ReplicationRuntime.Started += ClearContacts;
            ReplicationRuntime.Stopped -= ClearContacts; ReplicationRuntime.Stopped += ClearContacts;

            // Contacts and binds have their own handlers, not wrapped by Outcome. OnContact and
            // OnBind each check server judging and the deciding role themselves.
            Requests.Handle(RequestKind.Combat_Contact, OnContact);
            Requests.Handle(RequestKind.Combat_Bind,    OnBind);

            Net.Bodies.OwnerInbox.Rides(KindContact);

            // Watches every damage event so SettleContact can tell whether the contact it is
            // settling did damage.
            Damagable.AnyDamaged -= OnAnyDamaged;
            Damagable.AnyDamaged += OnAnyDamaged;
        }

        /// <summary>
        /// Clears the contact tables, master grants and the blow ledger. The claim gates, lag
        /// readings and pending hits are emptied by Clear.
        /// </summary>
        static void ClearContacts()
        {
            ContactGates.Clear(); LandedContact.Clear(); Laters.Clear(); Masters.Clear(); BlowLedger.Clear(); _watched = null; _watchedLanded = false;
        }

        /// <summary>
        /// Stamps the claim with the render tick, which is the time the attacker saw, so the judge
        /// can rewind to it.
        /// </summary>
        public void Claim(Character attacker, Character victim, HitClaim claim, BlowKind kind)
        {
            var word = new ClaimWord { Attacker = IdOf(attacker), Victim = IdOf(victim), Tick = RenderTick, Kind = kind, Blow = claim };
            SendClaim(in word);
        }

        /// <summary>
        /// Under server judging, a bash by this end's own body is sent as a contact through
        /// ContactClient. A pure client stops there; a host also judges it as a claim below.
        /// </summary>
        public void Bashed(Character attacker, Character target, float damage, float poise,
                           Vector2 along, float push, float guardCost, Hurtbox part, WoundKind wound, DamageMix mix, Vector2 from)
        {
            if (CombatNet.ServerJudged && PlayerMovement.Mine(attacker))
            {
                ContactClient.Bashed(attacker, target, part, along, wound, damage);
                if (Authority.IsClient) return;
            }

            var word = new ClaimWord
            {
                    Attacker  = IdOf(attacker),  Victim = IdOf(target), Tick = RenderTick, Kind = BlowKind.Bash,
                    Push      = push,            GuardCost = guardCost,
                    Blow      = new HitClaim
                    {
                            part = part ? part.name : "", damage = damage, whole = damage, poise = poise,
                            direction = along, from = from, wound = wound, mix = mix,
                            lane = _shove.Known && _shove.Strike == Strike.Hook ? HookLane : 0,
                    },
            };
            SendClaim(in word);
        }

        public void ArrowClaim(Character shooter, Character victim, HitClaim claim)
        {
            var word = new ClaimWord
            {
                    Attacker = IdOf(shooter), Victim = IdOf(victim), Tick = RenderTick,
                    Kind     = BlowKind.Arrow, Blow = claim,
            };
            SendClaim(in word);
        }

        /// <summary>Sends a body's claim against another, to be judged where bodies are simulated.</summary>
        static void SendClaim(in ClaimWord w)
        {
            if (w.Attacker == 0 || w.Victim == 0) return;

            if (CombatNet.ServerJudged && Authority.IsClient)
            {
                if (Roster.Local != null && w.Attacker == Roster.Local.BodyId.Value)
                    ArenaRuntime.Contacts.Predict(w.Victim, Time.unscaledTimeAsDouble);
                return;
            }

            if (Authority.Decides) { Judge(null, w); return; }

            Out.Reset();
            ClaimWord claim = w;
            claim.Write(Out);
            // Every claim kind goes out under Combat_ArrowClaim, whose handler is OnClaimed.
            Requests.Send(RequestKind.Combat_ArrowClaim, Out);
        }

        /// <summary>
        /// Refused under server judging, where contacts replace claims. Otherwise the attacker must
        /// be the sender's own body before Judge checks the claim.
        /// </summary>
        static Deny OnClaimed(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (CombatNet.ServerJudged) return Deny.NotAllowed;

            ClaimWord w = ClaimWord.Read(ref args);
            if (!Own(who, w.Attacker, out _)) return Deny.NotYours;

            return Judge(who, w);
        }

        /// <summary>
        /// Judges a claim. Bodies must exist and the victim must be alive. Claims from the wire are
        /// then rate, age and reach checked, and their numbers clamped, before the mode's harm rule
        /// is applied. The claim is then queued (server judging), forwarded to a puppet victim's
        /// owner, or applied here.
        /// </summary>
        static Deny Judge(PlayerSlot from, ClaimWord w)
        {
            Character attacker = Body(w.Attacker);
            Character victim   = Body(w.Victim);
            if (attacker == null || victim == null || !victim.IsAlive || victim.Health == null) return Deny.Gone;
            // A dead attacker's claim is accepted only when raised locally for an arrow or a
            // thrown weapon, which can land after the attacker dies.
            if (!attacker.IsAlive && (from != null || (w.Kind != BlowKind.Arrow && w.Kind != BlowKind.Thrown))) return Deny.Gone;

            // A claim that came over the wire is checked; one raised in this
            // process is not.
            if (from != null)
            {
                if (!Gates.TryGetValue(from.Peer, out ClaimGate gate))
                    Gates.Add(from.Peer, gate = new ClaimGate(perSecond: 8f, burst: 8f, remember: 64));

                // Checks run in order, and the first failure names the reason. Age in seconds is
                // (now - claim tick) / tick rate: at 60 Hz, now 1200 and tick 1188 give 0.2 s,
                // which Reaches clamps to 0..1.
                double now = ReplicationRuntime.ServerTickNow;
                Lag.TryGetValue(attacker, out double blown);
                string why = !gate.Allow(Time.unscaledTimeAsDouble)                                           ? "too many"
                           : !ClaimChecks.FreshForLag(now, w.Tick, blown, Policy.MaxClaimAge, ReplicationRuntime.TickHz) ? "too old"
                           : !Reaches(attacker, victim, in w, (float)((now - w.Tick) / ReplicationRuntime.TickHz))  ? "out of reach"
                           : null;
                if (why != null) { Refused++; UnityEngine.Debug.Log($"[Combat] claim of {attacker.name} on {victim.name} refused: {why}"); return Deny.Invalid; }

                // Each amount is clamped to 400 before it can harm anyone.
                w.Blow.damage = ClaimChecks.Clamp(w.Blow.damage, 400f);
                w.Blow.whole  = ClaimChecks.Clamp(w.Blow.whole, 400f);
                w.Blow.poise  = ClaimChecks.Clamp(w.Blow.poise, 400f);
            }
            if (!GameModes.Current.CanHarm(attacker, victim))
                return Deny.NotAllowed;

            if (CombatNet.ServerJudged)
            {
                // An attacker may have at most 32 contacts pending at once.
                if (_competitive.CountWhere(p => p.Word.Attacker == w.Attacker) >= 32) return Deny.TooSoon;

                double served = ReplicationRuntime.ServerTickNow;
                // The striking WeaponDamage is used only when this claim is a blade and that
                // damage belongs to this attacker.
                WeaponDamage blade = w.Kind == BlowKind.Blade && WeaponDamage.Striking != null
                                     && ReferenceEquals(WeaponDamage.Striking.Attacker, attacker) ? WeaponDamage.Striking : null;
                ProceduralWeapon strengthAt = blade != null ? blade.GetComponentInParent<ProceduralWeapon>()
                                            : w.Kind == BlowKind.Blade ? ProceduralWeapon.Wielded(attacker) : null;
                Vector2 fromDir = w.Blow.from - (Vector2)victim.transform.position;
                // Shield blows and non-blades carry no lane (int.MinValue), so the defence does
                // not check which lane was guarded.
                int     lane    = w.Blow.shield || w.Kind != BlowKind.Blade ? int.MinValue : w.Blow.lane;
                bool    rejudge = w.Kind == BlowKind.Blade && Player.Shield.Buckler(victim) != null;
                // The claim is judged at the served tick, not the tick it carried, and is queued
                // from that same tick.
                w.Tick = served;
                // The contact is held against the victim's defence from its direction. A rejudged
                // contact carries no lane, because the lane is checked later on the timeline. The
                // victim's one-way time sets how long a tie is waited for.
                _competitive.AddAt(new PendingContact
                {
                        Word = w, Blade = blade,
                        AttackId = strengthAt != null ? strengthAt.AttackId : -1,
                        Hand = strengthAt != null && strengthAt.InOffHand ? BlowHand.Off : BlowHand.Main,
                        Part = w.Blow.part,
                        Point = w.Blow.point, Placed = w.Kind == BlowKind.Blade && w.Blow.point != Vector2.zero,
                        Shove = w.Kind == BlowKind.Bash ? _shove : default,
                        FromDir = fromDir, Lane = w.Blow.lane,
                        Rejudge = rejudge,
                }, new NetId(w.Victim), fromDir, rejudge ? int.MinValue : lane, served,
                   0.02f, CompetitiveTiming.TieWaitSeconds(OneWayOf(Roster.ByBody(victim)), 0f), served);
                return Deny.None;
            }

            // A victim simulated by another player's process is judged there. The claim goes to
            // that owner as KindClaim, and OnClaimHeard applies it.
            if (Authority.IsPuppet(victim))
            {
                PlayerSlot owner = Roster.ByBody(victim);
                if (owner == null || owner.IsLocal) return Deny.Gone;

                Out.Reset();
                w.Write(Out);
                NetEvents.ToOwner(owner, KindClaim, Out);
                Forwarded++;
                return Deny.None;
            }

            Judged++;
            Meet(in w, attacker, victim);
            return Deny.None;
        }

        /// <summary>
        /// Half the round trip, in seconds. A local, missing, zero or NaN reading gives 0. For
        /// example, 120 ms gives 0.06 s.
        /// </summary>
        static float OneWayOf(PlayerSlot slot)
            => slot == null || slot.IsLocal || !(slot.RttMs > 0f) ? 0f : slot.RttMs / 2000f;

        /// <summary>
        /// Projectiles always reach. Melee uses the wielded weapon's reach, or 1.5 without one,
        /// plus both radii, and allows for the faster body's speed over the claim's age and the
        /// attacker's one-way time.
        /// </summary>
        static bool Reaches(Character attacker, Character victim, in ClaimWord w, float age)
        {
            if (w.Kind == BlowKind.Arrow || w.Kind == BlowKind.Thrown) return true;
            ProceduralWeapon weapon = ProceduralWeapon.Wielded(attacker);
            float reach  = weapon != null ? weapon.Reach : 1.5f;
            float moving = Mathf.Max(Speed(attacker), Speed(victim));
            return ClaimChecks.Reaches(attacker.transform.position, victim.transform.position,
                                       reach + attacker.Radius, victim.Radius, moving, Mathf.Clamp(age, 0f, 1f),
                                       OneWayOf(Roster.ByBody(attacker)));
        }

        static float Speed(Character c)
            => c.TryGetComponent(out Rigidbody2D body) ? body.linearVelocity.magnitude : 0f;

        /// <summary>
        /// Accepts a contact only on a server-judged decider, and only from the peer that throws
        /// the attacker's blows. It drops repeats, rate-limits, then believes, parks or refuses the
        /// contact.
        /// </summary>
        static Deny OnContact(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (!CombatNet.ServerJudged || !Authority.Decides) return Deny.NotAllowed;

            ContactWord c = ContactWord.Read(ref args);
            if (who == null || !BlowLedger.Throws(who, Body(c.Attacker))) return Deny.NotYours;

            if (!ContactGates.TryGetValue(who.Peer, out ClaimGate gate))
            {
                gate = new ClaimGate(16f, 16f, 64);
                ContactGates.Add(who.Peer, gate);
            }

            double clock = Time.unscaledTimeAsDouble;
            // The first-hit key packs hand into the high four bits and sequence into the low ones:
            // hand 1 with seq 3 gives 0x13. A repeat for the same victim within one second is
            // dropped with no answer.
            if (!gate.FirstHit(new NetId(c.Attacker), (byte)((byte)c.Hand << 4 | c.Seq), new NetId(c.Victim), clock, 1d)) return Deny.None;

            double now = ReplicationRuntime.ServerTickNow;
            // Rate-limited only after repeats are dropped, so resent copies do not use up the
            // sender's allowance.
            if (!gate.Allow(clock)) return Refuse(who, in c, ContactRefusal.TooMany, now, now);

            ContactRefusal why = Believe(who, in c, now, now, out PendingContact p, out double view);
            // The blow may still be on its way into the ledger. The weapon is asked to record the
            // throw, and the contact is retried each frame.
            if (why == ContactRefusal.NoSuchBlow)
            {
                BlowLedger.Held(Body(c.Attacker), c.Hand)?.ThrownThere(c.Seq, c.ContactTick);
                Laters.Add(new Later { Who = who, Word = c, Arrived = now });
                return Deny.None;
            }
            if (why != ContactRefusal.None) return Refuse(who, in c, why, now, view);

            return Take(in p, view, now);
        }

        /// <summary>
        /// Retries parked contacts against their original arrival tick, so waiting here does not
        /// make a contact look younger.
        /// </summary>
        static void BelieveLater()
        {
            if (Laters.Count == 0) return;

            double now = ReplicationRuntime.ServerTickNow;
            for (int i = 0; i < Laters.Count; i++)
            {
                Later later = Laters[i];
                ContactRefusal why = Believe(later.Who, in later.Word, later.Arrived, now, out PendingContact p, out double view);
                // Keeps the contact while the blow is still missing and fewer than MostLaterFrames
                // frames have passed without progress. Progress is counted when the held weapon
                // confirms the throw.
                if (why == ContactRefusal.NoSuchBlow && ++later.Frames < MostLaterFrames)
                {
                    MeleeWeapon held = BlowLedger.Held(Body(later.Word.Attacker), later.Word.Hand);
                    if (held != null && held.ThrownThere(later.Word.Seq, later.Word.ContactTick)) later.Frames = 0;
                    Laters[i] = later;
                    continue;
                }

                // The index steps back so the next entry is not skipped after removal.
                Laters.RemoveAt(i--);
                if (why == ContactRefusal.None) Take(in p, view, now);
                else Refuse(later.Who, in later.Word, why, later.Arrived, view);
            }
        }

        /// <summary>
        /// Checks one contact and, on success, builds the pending contact and the view tick to
        /// judge it at. The checks run in order: bodies, age, rewind, ledger, blow fit, master,
        /// harm, part, reach, arc, pending cap. The blow is marked landed only at the end.
        /// </summary>
        static ContactRefusal Believe(PlayerSlot who, in ContactWord c, double arrived, double now, out PendingContact p, out double view)
        {
            p = default;
            view = now;
            float hz = ReplicationRuntime.TickHz;

            Character attacker = Body(c.Attacker);
            Character victim   = Body(c.Victim);
            // A sender whose body is another living character may not report for this attacker.
            if (attacker == null || victim == null || !victim.IsAlive || victim.Health == null
                || (who.Body != null && who.Body != attacker && attacker.IsAlive)) return ContactRefusal.Gone;
            // A dead attacker's contact counts only if its contact tick is no more than half a
            // tick after the death recorded in the ledger.
            if (!attacker.IsAlive && !(c.ContactTick <= BlowLedger.DiedAt(attacker) + 0.5)) return ContactRefusal.Gone;

            // With no round-trip reading, one-way time is taken as 0.25 s. A follow driver's
            // jitter widens the age allowed.
            float oneWay = who.RttMs > 0f ? who.RttMs / 2000f : 0.25f;
            float jitter = attacker.Driver is FollowDriver follow ? (float)follow.Core.JitterSeconds : 0f;
            float maxAge = DuelRules.ContactAge(oneWay, jitter, 2f, hz, 0.25f);
            if (!ClaimChecks.ContactYoung(arrived, c.ContactTick, maxAge, 0f, 0d, hz)) return ContactRefusal.TooOld;

            // A contact tick from the future is clamped to now.
            double contactTick = Math.Min(c.ContactTick, now);
            // Rewind defaults to 0.25 s worth of ticks. Once the attacker's lag is known, it is
            // the fair rewind for that lag and round trip.
            double rewind = 0.25f * hz;
            if (Lag.TryGetValue(attacker, out double lag))
                rewind = CompetitiveTiming.FairRewindTicks(lag, who.RttMs > 0f ? who.RttMs / 2000f : 0f, 2f, hz);
            view = ClaimChecks.ViewTick(now, c.ViewTick, contactTick, rewind);

            ContactRefusal found = BlowLedger.Find(attacker, c.Hand, c.Seq, contactTick, out BlowBook<BlowFacts>.Blow blow, out int index);
            if (found != ContactRefusal.None) return found;
            // The contact must be the kind the recorded blow could make, per Fits. A mismatch is
            // treated as no such blow.
            if (!Fits(c.Kind, c.Hand, in blow.Facts)) return ContactRefusal.NoSuchBlow;

            // Master is granted only if the client asked for it and MasterGranted accepts this
            // blow.
            blow.Facts.Master = c.Master && MasterGranted(attacker, c.Hand, c.Seq, blow.Release, who);
            if (blow.Facts.Blade != null && blow.Facts.Blade.Spent) return ContactRefusal.NoSuchBlow;
            if (!GameModes.Current.CanHarm(attacker, victim) || WeaponDamage.Allied(attacker, victim)) return ContactRefusal.NotAllowed;

            Hurtbox part = Hurtbox.Find(victim, c.Part);
            // A blade contact needs a part found on the victim, unless it struck the shield.
            if (part == null && c.Kind == ContactKind.Blade && !c.Shield) return ContactRefusal.OutOfReach;

            // The attacker is placed where it was at its own contact tick, and the victim where it
            // was at the view tick.
            LagComp.AtOwnTime(attacker, contactTick, out Vector2 from);
            LagComp.At(victim, view, out Vector2 to, out Vector2 velocity);
            if (!ClaimChecks.ContactReaches(from, to, blow.Facts.Reach, attacker.Radius + victim.Radius, 0.25f, velocity.magnitude, hz))
                return ContactRefusal.OutOfReach;

            Vector2 gap = to - from;
            // Beyond touching distance plus 0.3, the victim must also lie within the blow's arc,
            // with 35 degrees of allowance.
            if (gap.magnitude > attacker.Radius + victim.Radius + 0.3f && !ClaimChecks.InArc(blow.Facts.Aim, gap, blow.Facts.HalfArc, 35f))
                return ContactRefusal.OutOfReach;

            // A sender may have at most 32 contacts pending at once.
            if (_competitive.CountWhere(h => ReferenceEquals(h.From, who)) >= 32) return ContactRefusal.TooMany;

            p = new PendingContact
            {
                Word = new ClaimWord
                {
                    Attacker  = c.Attacker, Victim = c.Victim, Tick = contactTick,
                    Kind      = blow.Facts.Edged ? BlowKind.Blade : BlowKind.Bash,
                    Blow      = WeaponDamage.Build(in blow.Facts, attacker, victim, part, c.Shield, from, to),
                    Push      = blow.Facts.Push, GuardCost = blow.Facts.GuardCost,
                },
                Blade        = blow.Facts.Blade,
                Weapon       = blow.Facts.Weapon,
                AttackId     = blow.AttackId,
                From         = who,
                Hand         = c.Hand,
                Seq          = c.Seq,
                Part         = c.Part,
                Point        = c.Point,
                Placed       = c.Point != Vector2.zero,
                Posed        = c.Posed,
                BladeLocal   = c.BladeLocal,
                HiltBack     = c.HiltBackUnits,
                ContactAgeMs = VerdictWord.Ms(arrived - c.ContactTick, hz),
                ViewAgeMs    = VerdictWord.Ms(now - view, hz),
                Shove        = new Shove { Known = true, Strike = blow.Facts.Strike, Weapon = blow.Facts.Weapon, Finish = blow.Facts.Finishing },
            };

            // Landing is recorded last, so only a contact that passed every check marks the blow.
            // A blow already landed on this victim is a repeat.
            if (!BlowLedger.Land(attacker, index, c.Victim)) return ContactRefusal.Repeat;
            return ContactRefusal.None;
        }

        /// <summary>
        /// Only a server-judged decider tracks grants. The table is emptied outright once it holds
        /// more than 64 bodies.
        /// </summary>
        internal static void GrantMaster(Character body, float window)
        {
            if (!CombatNet.ServerJudged || !Authority.Decides || body == null || window <= 0f) return;
            if (Masters.Count > 64) Masters.Clear();
            Masters[body] = new MasterGrant { Tick = ReplicationRuntime.ServerTickNow, Window = window, Blow = -1 };
        }

        /// <summary>
        /// The blow's release tick must fall within the grant's window. Example at 60 Hz, grant
        /// tick 1000, window 0.3 s, lateness 0.1 s: release is accepted from tick 991 to tick 1033.
        /// The first blow that fits claims the grant, and later blows must be that same blow.
        /// </summary>
        static bool MasterGranted(Character attacker, BlowHand hand, byte seq, double release, PlayerSlot who)
        {
            if (!Masters.TryGetValue(attacker, out MasterGrant grant)) return false;

            float hz = ReplicationRuntime.TickHz;
            // Lateness is the full round trip capped at 0.5 s, or 0.25 s when unknown.
            float late = who != null && who.RttMs > 0f ? Mathf.Min(who.RttMs / 1000f, 0.5f) : 0.25f;
            if (release < grant.Tick - MasterSlackSeconds * hz
                || release > grant.Tick + (grant.Window + late + MasterSlackSeconds) * hz) return false;

            // Hand in the high bits and the low four bits of the sequence, the same packing
            // OnContact uses.
            int blow = (byte)hand << 4 | seq & 15;
            if (grant.Blow >= 0) return grant.Blow == blow;

            grant.Blow = blow;
            Masters[attacker] = grant;
            return true;
        }

        /// <summary>
        /// A bind is a weapon clash. It is accepted from the attacker's own peer when the other
        /// body's weapon is swinging, or recently swung, within reach at the view tick. Both blows
        /// are then stopped and the clash is announced.
        /// </summary>
        static Deny OnBind(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            if (!CombatNet.ServerJudged || !Authority.Decides) return Deny.NotAllowed;

            ClashWord clash = ClashWord.Read(ref args);
            Character attacker = Body(clash.Attacker);
            Character other    = Body(clash.Other);
            if (who == null || attacker == null || !ReferenceEquals(who.Body, attacker)) return Deny.NotYours;
            if (other == null || !attacker.IsAlive || !other.IsAlive) return Deny.Gone;

            if (!ContactGates.TryGetValue(who.Peer, out ClaimGate gate))
            {
                gate = new ClaimGate(16f, 16f, 64);
                ContactGates.Add(who.Peer, gate);
            }
            if (!gate.Allow(Time.unscaledTimeAsDouble)) return Deny.TooSoon;
            // A bind is allowed if either body may harm the other.
            if (!GameModes.Current.CanHarm(attacker, other) && !GameModes.Current.CanHarm(other, attacker)) return Deny.NotAllowed;

            double now = ReplicationRuntime.ServerTickNow;
            float  hz  = ReplicationRuntime.TickHz;
            float oneWay = who.RttMs > 0f ? who.RttMs / 2000f : 0.25f;
            float jitter = attacker.Driver is FollowDriver follow ? (float)follow.Core.JitterSeconds : 0f;
            float maxAge = DuelRules.ContactAge(oneWay, jitter, 2f, hz, 0.25f);
            if (!ClaimChecks.ContactYoung(now, clash.ContactTick, maxAge, 0f, 0d, hz)) return Deny.Invalid;

            double contactTick = Math.Min(clash.ContactTick, now);
            double rewind = 0.25f * hz;
            if (Lag.TryGetValue(attacker, out double lag))
                rewind = CompetitiveTiming.FairRewindTicks(lag, who.RttMs > 0f ? who.RttMs / 2000f : 0f, 2f, hz);
            double view = ClaimChecks.ViewTick(now, clash.ViewTick, contactTick, rewind);

            if (BlowLedger.Find(attacker, clash.Hand, clash.Seq, contactTick, out BlowBook<BlowFacts>.Blow blow, out int _) != ContactRefusal.None
                || blow.Facts.Weapon == null) return Deny.Invalid;

            // A blow the other body is swinging at the view tick supplies the opposing weapon and
            // reach.
            bool swinging = BlowLedger.Swinging(other, view, out BlowBook<BlowFacts>.Blow theirs, out bool stopped);
            MeleeWeapon against;
            float reach;
            if (swinging)
            {
                against = theirs.Facts.Weapon;
                reach   = theirs.Facts.Reach;
            }
            else
            {
                // Without a swing, the wielded weapon counts only if the ledger shows no stopped
                // blow and the weapon is attacking or stopped less than 0.25 s ago.
                against = stopped ? null : ProceduralWeapon.Wielded(other) as MeleeWeapon;
                if (against != null && !against.IsAttacking && against.TimeSinceAttackEnded > 0.25f) against = null;
                reach = against != null ? against.Reach : 0f;
            }
            if (against == null || ReferenceEquals(against, blow.Facts.Weapon)) return Deny.Invalid;
            if (blow.Facts.Weapon.ClashCooling || against.ClashCooling) return Deny.TooSoon;

            LagComp.AtOwnTime(attacker, contactTick, out Vector2 from);
            LagComp.At(other, view, out Vector2 to, out Vector2 _);
            // The two bodies must be within both reaches, both radii and a 0.25 margin of each
            // other.
            if ((to - from).magnitude > blow.Facts.Reach + reach + attacker.Radius + other.Radius + 0.25f) return Deny.Invalid;

            // The bind is resolved here with a loser argument of -2. The returned loser is then
            // passed on through CombatNet.Clashed.
            int loser = MeleeWeapon.Bind(blow.Facts.Weapon, against, clash.Point, -2);
            BlowLedger.Stop(attacker, clash.Hand, blow.AttackId, contactTick, BlowEnd.Bound);
            // The other blow is stopped no earlier than its own release.
            if (swinging) BlowLedger.Stop(other, theirs.Hand, theirs.AttackId, Math.Max(view, theirs.Release), BlowEnd.Bound);
            CombatNet.Clashed(blow.Facts.Weapon, against, clash.Point, loser);
            return Deny.None;
        }

        /// <summary>
        /// Blades, bashes, butts and hooks must come from a hand other than the shield hand, and
        /// bashes, butts and hooks must match the recorded strike. Every other kind must come from
        /// the shield hand.
        /// </summary>
        static bool Fits(ContactKind kind, BlowHand hand, in BlowFacts f)
        {
            switch (kind)
            {
                case ContactKind.Blade:
                    return hand != BlowHand.Shield;
                case ContactKind.Bash:
                case ContactKind.Butt:
                    return hand != BlowHand.Shield && (f.Strike == Strike.Bash || f.Strike == Strike.Butt);
                case ContactKind.Hook:
                    return hand != BlowHand.Shield && f.Strike == Strike.Hook;
                default:
                    return hand == BlowHand.Shield;
            }
        }

        /// <summary>
        /// Queues a believed contact. The defence direction comes from where both bodies stood at
        /// the contact tick.
        /// </summary>
        static Deny Take(in PendingContact p, double view, double now)
        {
            Character attacker = Body(p.Word.Attacker);
            Character victim   = Body(p.Word.Victim);
            if (attacker == null || victim == null) return Deny.Gone;

            LagComp.AtOwnTime(attacker, p.Word.Tick, out Vector2 at);
            LagComp.AtOwnTime(victim, p.Word.Tick, out Vector2 stood);
            Vector2 fromDir = at - stood;
            int lane = p.Word.Blow.shield || p.Word.Kind != BlowKind.Blade ? int.MinValue : p.Word.Blow.lane;

            PendingContact held = p;
            held.FromDir = fromDir;
            held.Lane    = p.Word.Blow.lane;
            held.Rejudge = p.Word.Kind == BlowKind.Blade && Player.Shield.Buckler(victim) != null;

            // The contact is held for a time set by the sender's one-way delay. The tie wait adds
            // that hold to both sides' one-way times.
            float hold = CompetitiveTiming.HoldSeconds(OneWayOf(p.From));
            _competitive.AddAt(held, new NetId(p.Word.Victim), fromDir, held.Rejudge ? int.MinValue : lane,
                               p.Word.Tick + hold * ReplicationRuntime.TickHz, 0.02f,
                               hold + CompetitiveTiming.TieWaitSeconds(OneWayOf(Roster.ByBody(victim)), OneWayOf(p.From)), now);

            // The weapon learns at once that it landed when the blow is not a shield hit and is a
            // bash, or the recorded stand does not meet it. A master blow, or a weapon that
            // crushes the victim, counts as unmet.
            if (!p.Word.Blow.shield && p.Weapon != null
                && (p.Word.Kind == BlowKind.Bash
                    || !StandRecorder.Meets(victim, fromDir, lane, p.Word.Tick, p.Word.Blow.master || p.Weapon.Crushes(victim))))
                p.Weapon.Landed(p.AttackId);

            // A hook's haul cost is taken from the attacker's stamina as it stood at contact time.
            // The age comes from DuelRules.Age, given 0.25.
            if (p.Shove.Known && p.Shove.Strike == Strike.Hook && p.Shove.Weapon != null && attacker.Stamina != null)
            {
                float age = DuelRules.Age(now, p.Word.Tick, ReplicationRuntime.TickHz, 0.25f);
                using (Player.Stamina.Back(attacker.Stamina, age))
                    attacker.Stamina.Spend(p.Shove.Weapon.hookHaulCost);
            }

            ContactsTaken++;
            return Deny.None;
        }

        /// <summary>
        /// Counts, logs and answers a refused contact, then maps the refusal to the request's deny
        /// code.
        /// </summary>
        static Deny Refuse(PlayerSlot who, in ContactWord c, ContactRefusal why, double arrived, double view)
        {
            float  hz  = ReplicationRuntime.TickHz;
            double now = ReplicationRuntime.ServerTickNow;
            ushort contactMs = VerdictWord.Ms(arrived - c.ContactTick, hz);
            ushort viewMs    = VerdictWord.Ms(now - view, hz);
            ContactsRefused++;
            Refused++;

            // For a missing blow, the ledger's explanation is added to the log line.
            string more = why == ContactRefusal.NoSuchBlow ? " | " + BlowLedger.Explain(Body(c.Attacker), c.Hand, c.Seq, c.ContactTick) : "";
            UnityEngine.Debug.Log($"[Combat] contact of {c.Attacker} on {c.Victim} ({c.Hand} {c.Seq}) refused: {why}, contact {contactMs} ms, view {viewMs} ms{more}");

            Answer(who, KindContactRefused, new VerdictWord
            {
                Attacker = c.Attacker, Victim = c.Victim, Hand = c.Hand, Seq = c.Seq,
                Code = (byte)why, ContactAgeMs = contactMs, ViewAgeMs = viewMs,
            });

            switch (why)
            {
                case ContactRefusal.TooMany:    return Deny.TooSoon;
                case ContactRefusal.NotAllowed: return Deny.NotAllowed;
                default:                        return Deny.Invalid;
            }
        }

        /// <summary>
        /// Nothing is sent to a missing or local slot; the local end sees results directly.
        /// </summary>
        static void Answer(PlayerSlot to, byte kind, in VerdictWord word)
        {
            if (to == null || to.IsLocal) return;

            VerdictOut.Reset();
            VerdictWord w = word;
            w.Write(VerdictOut);
            NetEvents.ToOwner(to, kind, VerdictOut);
        }

        static VerdictWord VerdictOf(in PendingContact p, byte code, ushort waitedMs)
            => new VerdictWord
            {
                Attacker = p.Word.Attacker, Victim = p.Word.Victim, Hand = p.Hand, Seq = p.Seq, Code = code,
                ContactAgeMs = p.ContactAgeMs, ViewAgeMs = p.ViewAgeMs, WaitedMs = waitedMs,
            };

        /// <summary>
        /// The order decides ties. An evasion, or a perfect dodge against a blow that is not
        /// master, comes first. Then a shield hit that is not crushing, then a parry, which reads
        /// as Guarded when crushing. A master or crushing blow, an unguarded stand, or an unmet
        /// stand is Open. Anything else is Guarded.
        /// </summary>
        static ContactMet MetOf(in Defence d, in HitClaim claim, bool crushing)
        {
            if (d.evaded || (!claim.master && d.perfectDodge)) return ContactMet.Evaded;
            if (claim.shield && !crushing) return ContactMet.Shield;
            if (d.parried) return crushing ? ContactMet.Guarded : ContactMet.Parried;
            if (claim.master || crushing || !d.guarded || !d.met) return ContactMet.Open;
            return ContactMet.Guarded;
        }

        /// <summary>
        /// Settles one released contact. It answers the sender, places the blade, applies the blow
        /// through Meet while watching whether the victim took damage, then records the landing and
        /// stops a parried blow.
        /// </summary>
        static void SettleContact(in PendingHits<PendingContact>.Released hit, float hz)
        {
            PendingContact p = hit.Hit;
            Character victim   = Body(p.Word.Victim);
            Character attacker = Body(p.Word.Attacker);
            ushort waited = VerdictWord.Ms(hit.WaitedTicks, hz);

            // A victim gone or dead by release time is answered as a refusal, and nothing is
            // applied.
            if (victim == null || !victim.IsAlive || victim.Health == null)
            {
                Answer(p.From, KindContactRefused, VerdictOf(in p, 6, waited));
                return;
            }
            // Contacts other than arrows within the victim's invulnerability time of the last
            // landed contact are refused. At 60 Hz, 0.5 s of invulnerability spans 30 ticks on
            // either side.
            if (p.Word.Kind != BlowKind.Arrow && LandedContact.TryGetValue(p.Word.Victim, out double last)
                && Math.Abs(p.Word.Tick - last) < victim.Health.invulnerability * hz)
            {
                Answer(p.From, KindContactRefused, VerdictOf(in p, 9, waited));
                return;
            }

            Judged++;
            if (hit.TimedOut) DefenceTimeouts++;

            Defence defence = StandRecorder.Of(hit.Defence);
            // A rejudged contact checks the victim's timeline again at the contact tick. The lane
            // is used there, because it was withheld when the contact was queued.
            if (p.Rejudge && !defence.parried && !defence.evaded && !defence.perfectDodge)
            {
                DefenceTimeline timeline = StandRecorder.Timeline(victim);
                if (timeline != null && timeline.Count > 0)
                    defence = StandRecorder.Of(timeline.JudgeAt(p.FromDir, p.Lane, p.Word.Tick, 0.02f, out bool _));
            }

            ContactMet met = MetOf(in defence, in p.Word.Blow, p.Weapon != null && p.Weapon.Crushes(victim));
            // An otherwise open blow counts as guarded when Lightsaber.Wards says so for this
            // victim and weapon.
            if (met == ContactMet.Open && Lightsaber.Wards(victim, p.Weapon)) met = ContactMet.Guarded;
            Answer(p.From, KindContactVerdict, VerdictOf(in p, (byte)met, waited));

            // On the attacker's own end, ContactClient is told which victim is being confirmed for
            // the span of the settle.
            bool mine = PlayerMovement.Mine(attacker);
            if (mine) ContactClient.ConfirmHere(victim);

            Vector2? at = null;
            StuckBlade.Held held = default;
            // A placed point is rebuilt on the shield or the named part. A posed blade adds where
            // its hilt sits, HiltBack units back along the blade.
            if (p.Placed)
            {
                Player.Shield shield = p.Word.Blow.shield ? Player.Shield.On(victim) : null;
                Hurtbox part = shield == null ? Hurtbox.Find(victim, p.Part) : null;
                Transform anchor = shield != null ? shield.transform : part != null ? part.transform : null;
                if (anchor != null)
                {
                    at = (Vector2)anchor.TransformPoint(p.Point);
                    if (p.Posed)
                    {
                        Vector2 along = ((Vector2)anchor.TransformVector(p.BladeLocal)).normalized;
                        held = new StuckBlade.Held(at.Value - along * p.HiltBack, along);
                    }
                }
            }

            // Watching begins just before Meet and ends in the finally block, so damage from any
            // other source is not counted.
            _watched = victim.Health;
            _watchedLanded = false;
            Component weapon = p.Weapon != null ? (Component)p.Weapon
                             : p.Hand == BlowHand.Shield ? Player.Shield.On(attacker) : null;
            global::Reports.BalanceLog.Settling(attacker, weapon);
            try
            {
                CombatNet.Resolve(() => Meet(in p.Word, attacker, victim, defence, p.Blade, p.AttackId, at, p.Shove, held));
            }
            finally
            {
                _watched = null;
                if (mine) ContactClient.Confirmed();
            }
            global::Reports.BalanceLog.Settled(attacker, victim, met, _watchedLanded);

            // Only a contact that did damage starts the victim's invulnerability time and is
            // recorded as struck.
            if (_watchedLanded)
            {
                LandedContact[p.Word.Victim] = p.Word.Tick;
                MeleeWeapon.StruckAt(victim, p.Word.Tick);
            }
            // A parried blade from a remote sender ends the attacker's blow in the ledger, so it
            // cannot land again.
            if (p.From != null && p.Word.Kind == BlowKind.Blade && defence.parried)
                BlowLedger.Stop(attacker, p.Hand, p.AttackId, p.Word.Tick, BlowEnd.Parried);
        }

        static void OnAnyDamaged(Damagable body, Character attacker, float amount)
        {
            if (_watched != null && ReferenceEquals(body, _watched)) _watchedLanded = true;
        }

        /// <summary>
        /// Without server judging, a claim forwarded by the decider is applied by the victim's
        /// owner, and only while that victim lives.
        /// </summary>
        static void OnClaimHeard(uint tick, ref BitReader r)
        {
            if (CombatNet.ServerJudged) return;

            ClaimWord w = ClaimWord.Read(ref r);
            Character victim = Body(w.Victim);
            if (victim == null || !Authority.IsOwner(victim) || !victim.IsAlive) return;

            Meet(in w, Body(w.Attacker), victim);
        }

        /// <summary>
        /// Sends arrows to Arrive and bashes to Bash. Other kinds get a defence, which SkillArms
        /// may adjust for blades. They are then resolved by the blade's WeaponDamage when there is
        /// one, or by Plain otherwise.
        /// </summary>
        static void Meet(in ClaimWord w, Character attacker, Character victim, Defence? judged = null, WeaponDamage blade = null,
                         int blow = -1, Vector2? at = null, Shove shove = default, StuckBlade.Held held = default)
        {
            switch (w.Kind)
            {
                case BlowKind.Arrow:
                    Arrive(in w.Blow, attacker, victim, judged);
                    return;
                case BlowKind.Bash:
                    Bash(in w, attacker, victim, judged, shove);
                    return;
            }

            // Shield blows carry no lane; other blows are judged against the lane they carried.
            Defence defence = judged ?? StandRecorder.Defend(victim, w.Blow.from, w.Blow.shield ? int.MinValue : w.Blow.lane, w.Tick, CombatNet.Window, Policy.RewindCap);
            if (w.Kind == BlowKind.Blade) RP.Skills.Glue.SkillArms.Meet(victim, ref defence);

            // A dead or missing attacker's blade is dropped, so the blow falls through to Plain.
            if (attacker == null || !attacker.IsAlive) blade = null;
            else if (blade == null && w.Kind == BlowKind.Blade) blade = BladeOf(attacker);

            if (blade != null)
            {
                blade.Resolve(w.Blow, victim, attacker, defence, blow, at, held);
                return;
            }
            Plain(in w.Blow, victim, attacker, defence);
        }

        internal static WeaponDamage BladeOf(Character attacker)
        {
            ProceduralWeapon weapon = ProceduralWeapon.Wielded(attacker);
            return weapon != null ? weapon.GetComponentInChildren<WeaponDamage>(true) : null;
        }

        /// <summary>
        /// Applies a blow with no blade component. Sequence: skip if dead, evaded or perfectly
        /// dodged, then a shield that cannot parry soaks the whole blow, then a met guard blocks,
        /// and otherwise the body is damaged.
        /// </summary>
        static void Plain(in HitClaim claim, Character me, Character them, Defence defence)
        {
            if (me.Health == null || me.Health.IsDead || defence.evaded || (!claim.master && defence.perfectDodge)) return;

            bool crushes = WeaponDamage.Crushes(them, me);
            if (claim.shield && !crushes)
            {
                Player.Shield shield = Player.Shield.On(me);
                if (shield is not null && !shield.canParry)
                {
                    shield.Take(claim.whole, shield.transform.position, claim.direction, claim.wound, them, null, -1);
                    return;
                }
            }

            Vector2 push = (Vector2)me.transform.position - claim.from;
            // A met guard blocks an ordinary blow. A master or crushing blow is blocked only by a
            // parry, and a crushing blow never counts as parried.
            if (defence.guarded && defence.met && ((!claim.master && !crushes) || defence.parried))
            {
                me.Block(defence.parried && !crushes, push, me.transform.position, claim.whole, false, false);
                return;
            }

            me.Health.Damage(claim.damage, claim.direction, claim.type, claim.poise, them, Hurtbox.Find(me, claim.part), claim.wound, claim.mix);
            if (CombatNet.ServerJudged)
                CombatSounds.Hit(me.transform.position, me.Health.material, claim.wound, ProceduralWeapon.Wielded(them), me.Health, false, Mathf.Clamp01(claim.damage / 40f), 10f);
        }

        /// <summary>
        /// Applies a bash or hook. Sequence: a ward blocks it, a hook may grant its thrower a
        /// master window, a guard turns it into a block with pushback, guard break or shield
        /// wrench, and an open body may be disarmed or is damaged, knocked back and staggered.
        /// </summary>
        static void Bash(in ClaimWord w, Character them, Character me, Defence? judged = null, Shove shove = default)
        {
            if (me.Health == null || me.Health.IsDead) return;

            Defence defence = judged ?? StandRecorder.Defend(me, w.Blow.from, int.MinValue, w.Tick, CombatNet.Window, Policy.RewindCap);
            if (defence.evaded) return;

            // A known shove decides whether this is a hook; otherwise the lane carried in the
            // claim does.
            bool        hook   = shove.Known ? shove.Strike == Strike.Hook : w.Blow.lane == HookLane;
            MeleeWeapon weapon = shove.Known ? shove.Weapon : hook ? ProceduralWeapon.Wielded(them) as MeleeWeapon : null;
            ComboRecipe finish = shove.Finish;
            Vector2     along  = w.Blow.direction;
            Vector2     knock  = Vector2.zero;
            float       guardBreak = 0f;
            float       stun   = 0f;
            bool        wrenched = false;

            if (Lightsaber.Wards(me, weapon != null ? weapon : ProceduralWeapon.Wielded(them)))
            {
                me.Block(false, along * (hook ? w.Push * 0.5f : w.Push), (Vector2)me.transform.position + Vector2.up * 0.5f, 0f, false, false);
                return;
            }

            // A hook that was not parried opens a master window for its thrower, for as long as
            // the weapon's hookFollowWindow.
            if (hook && weapon != null && CombatNet.ClientRun(them) && (!defence.guarded || !defence.parried))
                GrantMaster(them, weapon.hookFollowWindow);

            if (defence.guarded)
            {
                // A parried hook is handed to MeleeWeapon.HookParried and does nothing else.
                if (hook && defence.parried)
                {
                    MeleeWeapon.HookParried(weapon, them, me, along);
                    return;
                }

                Player.Shield shield = hook ? Player.Shield.On(me) : null;
                if (shield != null && shield.Raised)
                {
                    me.Block(false, along * w.Push, shield.transform.position, w.GuardCost, true, false);
                    // Guard break is the weapon's hookGuardBreak, or 1.2 without a weapon, plus
                    // the finish amount when the finish breaks guards.
                    guardBreak = (weapon != null ? weapon.hookGuardBreak : 1.2f)
                               + (finish != null && finish.bonus == ComboBonus.GuardBreak ? finish.amount : 0f);
                    me.BreakGuard(guardBreak);
                    shield.Wrench(along);
                    NpcSquad.Hooked(me, them, guardBreak);
                    wrenched = true;
                    if (along.sqrMagnitude > 0.0001f) knock = along.normalized * me.blockPushback;
                }
                else
                {
                    // A hook against a guard without a raised shield may disarm. The odds come
                    // from DisarmOdds, and a successful disarm ends the bash.
                    if (hook && UnityEngine.Random.value < DisarmOdds(weapon, finish) && MeleeWeapon.Disarm(me))
                    {
                        NpcSquad.Hooked(me, them, 1f);
                        return;
                    }
                    if (hook) NpcSquad.Hooked(me, them, finish != null && finish.bonus == ComboBonus.GuardBreak ? finish.amount : 0.35f);

                    // A hook pushes and costs guard less than a plain bash: half the push and 60
                    // percent of the guard cost.
                    me.Block(false, along * (hook ? w.Push * 0.5f : w.Push), (Vector2)me.transform.position + Vector2.up * 0.5f,
                             hook ? w.GuardCost * 0.6f : w.GuardCost, false, false);
                    if (!hook)
                    {
                        knock = along * w.Push * 0.6f;
                        me.AddKnockback(knock);
                    }

                    if (finish != null && finish.bonus == ComboBonus.GuardBreak)
                    {
                        // A plain bash's guard break is at least 0.2. A hook's is exactly the
                        // finish amount.
                        guardBreak = hook ? finish.amount : Mathf.Max(0.2f, finish.amount);
                        me.BreakGuard(guardBreak);
                    }
                    else if (!hook)
                    {
                        MeleeWeapon.FinishMet(finish, me);
                    }
                }

                // Every guarded outcome that reaches here reports its knock, guard break and
                // wrench through DuelFidelity.
                DuelFidelity.Knock(me, knock, guardBreak, 0f, wrenched);
                return;
            }

            if (hook && UnityEngine.Random.value < DisarmOdds(weapon, finish) && MeleeWeapon.Disarm(me))
            {
                NpcSquad.Hooked(me, them, 1f);
                return;
            }

            MeleeWeapon.FinishArm(finish);
            me.Health.Damage(w.Blow.damage, along, DamageType.Physical, w.Blow.poise, them, Hurtbox.Find(me, w.Blow.part), w.Blow.wound, w.Blow.mix);
            // The pierce and bleed extras are cleared after the damage, so they do not carry into
            // the next blow.
            Damagable.PierceNext = 0f;
            Damagable.BleedNext  = 0f;
            knock = along * w.Push;
            me.AddKnockback(knock);

            // A hook without a knockdown finish staggers for the weapon's hookStun, or 0.5 without
            // a weapon. Anything else runs the finish's landed effect.
            if (hook && (finish == null || finish.bonus != ComboBonus.Knockdown))
            {
                stun = weapon != null ? weapon.hookStun : 0.5f;
                me.Stagger(stun, true);
                NpcSquad.Hooked(me, them, stun);
            }
            else
            {
                MeleeWeapon.FinishLanded(finish, me, along);
                if (hook) NpcSquad.Hooked(me, them, 1.5f);
            }

            DuelFidelity.Knock(me, knock, 0f, stun, false);
            if (CombatNet.ServerJudged)
                CombatSounds.Hit(me.transform.position, me.Health.material, w.Blow.wound, ProceduralWeapon.Wielded(them), me.Health, false, Mathf.Clamp01(w.Blow.damage / 40f), 10f);
            if (PlayerMovement.Mine(me))
                global::Camera.CameraShaker.Shake(global::Camera.CameraShaker.Kind.PlayerHurt, 0.8f);
        }

        /// <summary>
        /// The weapon's hookDisarm, or 0.2 without a weapon. A disarm finish can only raise it: 0.2
        /// with a finish amount of 0.5 gives 0.5.
        /// </summary>
        static float DisarmOdds(MeleeWeapon weapon, ComboRecipe finish)
        {
            float odds = weapon != null ? weapon.hookDisarm : 0.2f;
            if (finish == null || finish.bonus != ComboBonus.Disarm) return odds;
            return Mathf.Max(odds, finish.amount);
        }

        // ===================== what the other end heard =======================

        public static int ResultsSent { get; private set; }
        public static int ResultsHeard { get; private set; }

        /// <summary>Whether this process presents outcomes decided elsewhere.</summary>
        static bool Presents => CombatNet.ServerJudged && Authority.IsClient;

        /// <summary>
        /// Opens a report mark, so outcomes told while this blow is decided are held until Landed
        /// closes it.
        /// </summary>
        public void Deciding(BlowRecord blow) { blow.Mark = Reports.Open(); }

        /// <summary>Reports what a blow did, once everything it set off has settled.</summary>
        public void Landed(BlowRecord blow)
        {
            Report sent = default;
            bool   some = false;
            uint   id   = IdOf(blow.Who);

            if (id != 0 && blow.Body != null)
            {
                var w = BitWriter.Rent();
                ResultOf(blow, id).Write(w);
                sent = new Report { Kind = KindBlowResult, Subject = id, Bytes = w, Gun = Firearms.FirearmNet.Resolving };
                some = true;
                ResultsSent++;
            }

            Released.Clear();
            Reports.Close(blow.Mark, sent, some, Released);
            for (int i = 0; i < Released.Count; i++)
            {
                Report r = Released[i];
                try
                {
                    if (r.Gun) Firearms.FirearmNet.Effect(r.Kind, r.Subject, r.Bytes);
                    else NetEvents.ToInterest(new NetId(r.Subject), r.Kind, r.Bytes);
                }
                finally { r.Bytes.Return(); }
            }
            Released.Clear();
        }

        /// <summary>
        /// Copies the current contents of Out into a rented writer, because Out is reused by the
        /// next word.
        /// </summary>
        static void HoldReport(byte kind, uint subject)
        {
            var w = BitWriter.Rent();
            w.Bytes(Out.Buffer, 0, Out.ByteLength);
            Reports.Hold(new Report { Kind = kind, Subject = subject, Bytes = w, Gun = Firearms.FirearmNet.Resolving });
        }

        /// <summary>What the server says a swing did to a body, for the client that made it.</summary>
        static ResultWord ResultOf(BlowRecord blow, uint id)
        {
            Damagable h = blow.Body;
            var w = new ResultWord
            {
                    Body     = id,
                    After    = h.Health,
                    Wound    = blow.Wound,
                    Felt     = blow.Felt,
                    Stopped  = blow.Stopped,
                    Soaked   = blow.Soaked,
                    Wounded  = blow.Wounded,
                    OnArmour = blow.OnArmour,
                    Killed   = h.IsDead,
                    Vital    = blow.Vital,
                    Stagger  = blow.Stagger,
                    Rung     = blow.Rung,
                    Reel     = blow.Reel,
            };

            int n = Mathf.Min(blow.Cuts.Count, 4);
            if (n > 0)
            {
                w.Cuts = new ResultWord.Cut[n];
                for (int i = 0; i < n; i++)
                    w.Cuts[i] = new ResultWord.Cut { Part = blow.Cuts[i].Part, Crushed = blow.Cuts[i].Crushed };
            }

            int p = Mathf.Min(blow.Pieces.Count, 8);
            if (p > 0)
            {
                w.Pieces = new ResultWord.Piece[p];
                for (int i = 0; i < p; i++)
                {
                    ArmorPiece piece = blow.Pieces[i].Piece;
                    // A torn piece may already be gone; the flag says so.
                    bool gone = piece == null || piece.Ruined;
                    w.Pieces[i] = new ResultWord.Piece
                    {
                            Content   = blow.Pieces[i].Content.Value,
                            Nth       = blow.Pieces[i].Nth,
                            Condition = gone ? (byte)0 : ResultWord.ConditionByte(piece.Condition),
                            Ruined    = gone,
                    };
                }
            }

            return w;
        }

        /// <summary>
        /// Plays any earlier held blow for the same body first, so one body never has two unplayed
        /// words.
        /// </summary>
        static void HoldBlow(in StruckWord s)
        {
            // The same body may already have a blow held; it is announced before this one replaces it.
            SettleBlow(s.Body);
            Blows[s.Body] = new Unsettled { Word = s, At = Time.unscaledTime };
        }

        /// <summary>Announce a held blow now, whatever has or has not arrived.</summary>
        static void SettleBlow(uint id)
        {
            if (!Blows.TryGetValue(id, out Unsettled u) || u.Played) return;
            u.Played = true;
            Blows[id] = u;

            Character body = Heard(id);
            if (body != null) Struck(body, in u.Word, null);
        }

        /// <summary>
        /// Each frame on a presenting client, every unplayed blow is played. Played blows are
        /// forgotten after BlowKept seconds.
        /// </summary>
        static void SettleBlows()
        {
            if (Blows.Count == 0) return;

            BlowIds.Clear();
            BlowIds.AddRange(Blows.Keys);
            float now = Time.unscaledTime;
            foreach (uint id in BlowIds)
            {
                if (!Blows.TryGetValue(id, out Unsettled u)) continue;
                if (!u.Played) SettleBlow(id);
                else if (now - u.At > BlowKept) Blows.Remove(id);
            }
        }

        /// <summary>
        /// Counted on every end, but acted on only where server outcomes are presented. Any held
        /// blow for the body is removed whether or not the body is found.
        /// </summary>
        static void OnResultHeard(uint tick, ref BitReader r)
        {
            ResultWord w = ResultWord.Read(ref r);
            ResultsHeard++;
            if (!Presents) return;

            bool known = Blows.TryGetValue(w.Body, out Unsettled u);
            Blows.Remove(w.Body);

            Character body = Heard(w.Body);
            if (body == null) return;

            // An unplayed blow is played together with its result, and then its facts are applied
            // as already played.
            if (known && !u.Played)
            {
                Struck(body, in u.Word, w);
                Facts(body, w, u.Word, true);
                return;
            }
            Facts(body, w, known ? u.Word : (StruckWord?) null, false);
        }

        /// <summary>
        /// Applies the result's facts. Health is told unless the blow was already played or the
        /// body is dead, cut limbs are removed, and armour condition is set. Direction, attacker
        /// and part come from the held blow when there is one.
        /// </summary>
        static void Facts(Character body, ResultWord w, StruckWord? blow, bool played)
        {
            Damagable health = body.Health;
            if (health == null) return;

            Vector2    way      = blow != null ? blow.Value.Direction      : Vector2.zero;
            Character attacker  = blow != null ? Body(blow.Value.Attacker) : null;
            Hurtbox    part     = blow != null ? Hurtbox.Find(body, blow.Value.Part) : null;

            if (!played && !health.IsDead)
                CombatNet.Present(() => health.Told(w, way, part));

            if (w.Cuts != null)
                foreach (ResultWord.Cut c in w.Cuts)
                {
                    RagdollPart limb = PartNamed(body, c.Part);
                    bool        crushed = c.Crushed;
                    if (limb != null) CombatNet.Present(() => health.ChopOff(limb, crushed, way, attacker));
                }

            if (w.Pieces != null) Wear(body, w.Pieces);
        }

        /// <summary>
        /// Only limbs not yet severed match, so a repeated cut name finds the next limb with that
        /// name, or nothing.
        /// </summary>
        static RagdollPart PartNamed(Character body, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (RagdollPart r in body.GetComponentsInChildren<RagdollPart>(true))
                if (r.name == name && !r.IsSevered) return r;
            return null;
        }

        static readonly List<ArmorPiece> Worn = new List<ArmorPiece>();

        /// <summary>
        /// The Nth worn piece of matching content is the one updated. For example, Nth 1 picks the
        /// second matching piece. A piece not found is skipped.
        /// </summary>
        static void Wear(Character body, ResultWord.Piece[] pieces)
        {
            foreach (ResultWord.Piece p in pieces)
            {
                body.OnBody(false, Worn);
                ArmorPiece found = null;
                int match = 0;
                foreach (ArmorPiece piece in Worn)
                {
                    if (BodyContent.Of(piece.gameObject).Value != p.Content) continue;
                    if (match++ == p.Nth) { found = piece; break; }
                }
                Worn.Clear();

                if (found == null) continue;
                found.SetCondition(ResultWord.ConditionOf(p.Condition));
                if (p.Ruined) found.Ruin();
            }
        }

        // =============================== lives ================================

        static readonly Dictionary<Character, LifeWatch> Lives   = new Dictionary<Character, LifeWatch>();
        /// <summary>
        /// Dead puppet players whose looks were captured, kept so they can be made again if the
        /// server still has them alive.
        /// </summary>
        static readonly List<Corpse>                     Corpses = new List<Corpse>();
        static readonly List<Character>                  Watched = new List<Character>();
        static float                                     _nextSweep;
        public static int LivesEnded { get; private set; }
        public static int LivesMade  { get; private set; }

        struct Corpse
        {
            public Character Body;
            public NetId     Id;
            public byte[]    Looks;
            public LifeWatch Watch;
            public float     Since;
        }

        /// <summary>
        /// On a presenting client, records a puppet player's death here. Its life watch starts from
        /// the latest snapshot tick, and its looks are captured for a possible respawn.
        /// </summary>
        static void OnAnyDied(Damagable dead)
        {
            if (!Presents || dead == null) return;
            Character body = dead.Owner;
            var client = ReplicationRuntime.Client;
            NetBody net = NetBody.Of(body);
            if (!(body is PlayerMovement) || !Authority.IsPuppet(body) || net == null || net.Id.IsNone
                || client == null || !client.HasCore) return;

            Lives.Remove(body);

            var were = default(LifeWatch);
            bool known = client.Core.Latest(net.Id, out EntityState _, out ushort tick);
            were.Died(tick, known, UnityEngine.Time.time);

            try
            {
                var looks = new AppearanceData();
                Appearance.Capture(body, BodyNet.NameOf(body), looks);
                Corpses.Add(new Corpse { Body = body, Id = net.Id, Looks = AppearanceCodec.ToBytes(looks), Watch = were, Since = UnityEngine.Time.time });
            }
            catch (Exception e)
            {
                // This runs the dying frame, so a throw here would be paid by
                // the kill. Log it and lose the look.
                UnityEngine.Debug.LogException(e);
            }
        }

        /// <summary>
        /// Kills puppet players the snapshots say are dead, and remakes recorded corpses the
        /// snapshots say are alive. Either change must hold for the hold time before it acts.
        /// </summary>
        static void WatchLives(float now)
        {
            var client = ReplicationRuntime.Client;
            if (client == null || !client.HasCore) return;

            // One accepted snapshot away plus a margin, and never quicker than that.
            float hold = Mathf.Max(0.3f, 2f * CombatNet.OneWay + 0.1f);

            // Gathers living puppet players first, so PutDown can change Lives during the loop.
            Watched.Clear();
            foreach (Character c in Character.All)
                if (c is PlayerMovement && Authority.IsPuppet(c) && c.IsAlive) Watched.Add(c);

            foreach (Character body in Watched)
            {
                NetBody net = NetBody.Of(body);
                if (net == null || net.Id.IsNone) continue;
                if (!client.Core.Latest(net.Id, out EntityState s, out ushort _)) continue;

                Lives.TryGetValue(body, out LifeWatch w);
                bool down = (s.Flags & EntityFlags.Dead) != 0;
                // A snapshot counts as alive only when it is not flagged dead and its health is
                // not zero. The watch decides when a fall has held long enough.
                bool put  = w.Fall(down, !down && s.Health != 0, now, hold);
                Lives[body] = w;
                if (put) PutDown(body, in s);
            }

            for (int i = Corpses.Count - 1; i >= 0; i--)
            {
                Corpse c = Corpses[i];
                NetBody net = c.Body != null ? NetBody.Of(c.Body) : null;
                // A corpse stops being watched when its body is gone, its id has changed, it lives
                // again here, or CorpseWatched seconds have passed.
                if (net == null || net.Id != c.Id || c.Body.IsAlive || now - c.Since > CorpseWatched)
                {
                    Corpses.RemoveAt(i);
                    continue;
                }
                if (!client.Core.Latest(c.Id, out EntityState s, out ushort tick)) continue;
                // The server agrees the body is dead, so it no longer needs watching.
                if ((s.Flags & EntityFlags.Dead) != 0) { Corpses.RemoveAt(i); continue; }

                // A revival that has held long enough removes the corpse entry and remakes the
                // body from its captured looks.
                bool revived = c.Watch.Rise(s.Health != 0, tick, now, hold);
                Corpses[i] = c;
                if (revived) { Corpses.RemoveAt(i); MakeAgain(c, in s); }
            }

            // Entries whose body is gone or no longer alive are forgotten every two seconds.
            if (now >= _nextSweep)
            {
                _nextSweep = now + 2f;
                Watched.Clear();
                foreach (Character k in Lives.Keys)
                    if (k == null || !k.IsAlive) Watched.Add(k);
                foreach (Character k in Watched) Lives.Remove(k);
                Watched.Clear();
            }
        }

        /// <summary>
        /// Kills a puppet player the server reports dead. It falls along its velocity, or backwards
        /// from its facing, or downward when both are near zero.
        /// </summary>
        static void PutDown(Character body, in EntityState s)
        {
            Damagable h = body.Health;
            Lives.Remove(body);
            if (h == null || h.IsDead) return;

            PlayerPose pose = PlayerStates.Read(in s);
            Vector2 way = pose.Velocity.sqrMagnitude > 0.01f
                        ? pose.Velocity.normalized
                        : -body.FacingVector;
            if (way.sqrMagnitude < 0.0001f) way = Vector2.down;

            CombatNet.Replay(() => h.KillFrom(way, false));
            LivesEnded++;
        }

        /// <summary>
        /// Despawns the dead copy and spawns it again with the captured looks and the latest state.
        /// A failed spawn is logged, and either way a warning is written.
        /// </summary>
        static void MakeAgain(Corpse corpse, in EntityState s)
        {
            EntityRegistry registry = ReplicationRuntime.Registry;
            if (registry == null || corpse.Looks == null) return;

            registry.Despawn(corpse.Id, ReplicationRuntime.LingerCorpses);

            var r = new BitReader(corpse.Looks, 0, corpse.Looks.Length);
            bool returned;
            try
            {
                var binding = new Binding { Kind = BindingKind.Body };
                returned = registry.Spawn(corpse.Id, EntityKind.Player, in binding, ref r, in s);
            }
            catch (Exception e) { UnityEngine.Debug.LogException(e); returned = false; }
            if (returned) LivesMade++;

            UnityEngine.Debug.LogWarning($"[combat] {corpse.Id} was dead here while the server has it alive - "
                                       + (returned ? "made again" : "could not be made again"));
        }

        /// <summary>
        /// Drains held reports and returns their rented bytes before clearing the other outcome
        /// tables and counters.
        /// </summary>
        static void ClearOutcomes()
        {
            Released.Clear();
            Reports.Drain(Released);
            foreach (Report r in Released) r.Bytes.Return();
            Released.Clear();

            Blows.Clear();
            Lives.Clear();
            Corpses.Clear();
            Watched.Clear();
            _nextSweep       = 0f;
            LivesEnded       = LivesMade = ResultsHeard = ResultsSent = 0;
        }

        // ------------------------------ judging ------------------------------

        public static int Judged          { get; private set; }
        public static int Forwarded       { get; private set; }
        public static int Refused         { get; private set; }
        public static int Replayed        { get; private set; }
        public static int DefenceTimeouts { get; private set; }
        public static int Pending   => _competitive == null ? 0 : _competitive.Count;

        /// <summary>What was last told for each body, and when.</summary>
        static readonly Dictionary<uint, (float H, float S, float At)> VitalsSent = new Dictionary<uint, (float, float, float)>();
        /// <summary>
        /// Scratch list of body ids to remove from VitalsSent.
        /// </summary>
        static readonly List<uint>                                      VitalsGone = new List<uint>();
        static float _nextVitals, _nextVitalsPrune;
        static float _nextHealth;
        static float _toldHealth = -1f;

        /// <summary>
        /// Vitals are due unless all three hold: they were sent under VitalsRefresh seconds ago,
        /// health is exactly unchanged, and stamina moved less than VitalsStaminaStep. For example,
        /// a body told at 10.0 s with 50 health and 30 stamina is not due at 10.5 s with 50 and
        /// 30.4. A due send is recorded before returning.
        /// </summary>
        static bool VitalsDue(uint body, float health, float stamina, float clock)
        {
            if (VitalsSent.TryGetValue(body, out var was) && clock - was.At < VitalsRefresh
                && was.H == health && Mathf.Abs(was.S - stamina) < VitalsStaminaStep) return false;
            VitalsSent[body] = (health, stamina, clock);
            return true;
        }
        /// <summary>
        /// Every ten seconds, forgets bodies not told for five seconds.
        /// </summary>
        static void PruneVitals(float clock)
        {
            _nextVitalsPrune = clock + 10f;
            VitalsGone.Clear();
            foreach (var kv in VitalsSent) if (clock - kv.Value.At > 5f) VitalsGone.Add(kv.Key);
            foreach (uint id in VitalsGone) VitalsSent.Remove(id);
        }

        /// <summary>
        /// Wraps outcome handlers so they refuse under server judging, where outcomes come only
        /// from the server, and count the refusal.
        /// </summary>
        static RequestHandler Outcome(RequestHandler handler)
            => (PlayerSlot who, ref BitReader args, BitWriter reply) =>
            {
                if (CombatNet.ServerJudged) { Refused++; return Deny.NotAllowed; }
                return handler(who, ref args, reply);
            };

        // ================================ sounds ==============================

        public static int SoundsHeard { get; private set; }

        /// <summary>True while a heard sound is being played here.</summary>
        static bool _playingSound;

        /// <summary>
        /// Decides whether a sound should go over the network instead of only playing here. A
        /// qualifying sound returns true on every client. On the decider it is broadcast within its
        /// range, and true is returned only when headless or ContactClient reports a duplicate.
        /// </summary>
        public static bool InterceptSound(string set, Vector2 at, float volume, float range, float pitch)
        {
            if (ContactClient.Predicting) return false;

            bool shot = CombatNet.ServerJudged || Firearms.FirearmNet.Resolving || Firearms.FirearmNet.Applying
                      || (Authority.Online && set != null && set.StartsWith("Guns/Bullet/", System.StringComparison.Ordinal));
            // The flag keeps a sound being played from the network from being sent out again.
            if (!shot || _playingSound || !AuthoritativeSound(set)) return false;

            if (Authority.IsClient) return true;
            if (!Authority.Decides) return false;

            SoundOut.Reset();
            new SoundWord { Set = set, At = at, Volume = volume, Range = range, Pitch = pitch }.Write(SoundOut);
            NetEvents.ToRadius(at, range, KindSound, SoundOut);
            return Core.Headless.Active || ContactClient.Duplicate(set, at);
        }

        /// <summary>Whether <paramref name="set"/> is a sound the server sends, and so is the one to play.</summary>
        public static bool AuthoritativeSound(string set)
            => set != null && (set.StartsWith("Combat/Hit/", System.StringComparison.Ordinal)
                             || set.StartsWith("Combat/Gore/", System.StringComparison.Ordinal)
                             || set.StartsWith("Combat/Drop/", System.StringComparison.Ordinal)
                             || (set.StartsWith("Guns/Bullet/", System.StringComparison.Ordinal) && set != "Guns/Bullet/Flyby")
                             || (set.StartsWith("Combat/Arrow/", System.StringComparison.Ordinal) && set != "Combat/Arrow/Whizz"));

        /// <summary>
        /// Peeks at the leading string without consuming it. An empty one means a firearm payload,
        /// which is read from the start. Otherwise a sound word is read.
        /// </summary>
        static void OnSoundHeard(uint tick, ref BitReader r)
        {
            BitReader peek = r;
            if (peek.Str8(120).Length == 0)
            {
                r = peek;
                Firearms.FirearmNet.Read(tick, ref r);
                return;
            }

            SoundWord s = SoundWord.Read(ref r);
            if (!AuthoritativeSound(s.Set)) return;
            SoundsHeard++;
            // A sound this end already predicted at the same place is not played twice.
            if (ContactClient.Duplicate(s.Set, s.At)) return;

            _playingSound = true;
            try { global::Audio.SoundSets.Play(s.Set, s.At, s.Volume, s.Range, s.Pitch, global::Audio.AudioBus.Combat); }
            finally { _playingSound = false; }
        }

        /// <summary>
        /// Runs at subsystem registration, so counters and tables start empty even without a domain
        /// reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Clear();
            DefenceTimeouts = Replayed = Refused = Forwarded = Judged = 0;
        }

        /// <summary>
        /// Empties every static table this runtime keeps, except those that ClearArrows and
        /// ClearContacts clear on start and stop.
        /// </summary>
        static void Clear()
        {
            Arrows.Clear(); Early.Clear(); Gates.Clear(); Lag.Clear(); StandRecorder.Clear(); LagComp.Clear(); _competitive?.Clear();
            Resolved.Clear(); _playingSound = false; SoundsHeard = 0;
            _nextVitals = 0; VitalsSent.Clear(); _nextVitalsPrune = 0;
            _nextHealth = 0; _toldHealth = -1f;
            ClearOutcomes();
        }

        /// <summary>
        /// Registers outcome requests wrapped by Outcome, and the event handlers for every outcome
        /// kind. Each delegate is removed before it is added, so repeated boots do not double up.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            ReplicationRuntime.Started -= OnStarted;  ReplicationRuntime.Started += OnStarted;
            ReplicationRuntime.Stopped -= OnStopped;  ReplicationRuntime.Stopped += OnStopped;
            FollowDriver.Guarded -= OnGuarded;        FollowDriver.Guarded += OnGuarded;

            Requests.Handle(RequestKind.Combat_ArrowClaim,   Outcome(OnClaimed));
            Requests.Handle(RequestKind.Combat_Stuck,    Outcome(OnStruckTold));
            Requests.Handle(RequestKind.Combat_Blocked,  Outcome(OnBlockedTold));
            Requests.Handle(RequestKind.Combat_Shield,   Outcome(OnShieldTold));
            Requests.Handle(RequestKind.Combat_Fell,     Outcome(OnFellTold));
            Requests.Handle(RequestKind.Combat_Died,     Outcome(OnDiedTold));
            Requests.Handle(RequestKind.Combat_Unbraced, Outcome(OnMasterTold));
            Requests.Handle(RequestKind.Combat_Opened,   Outcome(OnOpenedTold));
            Requests.Handle(RequestKind.Combat_Recoil,   Outcome(OnRecoilTold));
            Requests.Handle(KindArrowTold,    Outcome(OnArrowTold));
            Requests.Handle(KindClinchTold,   Outcome(OnClinchTold));
            Requests.Handle(KindHealthToll,   Outcome(OnHealthTold));

            NetEvents.On(KindClaim,   OnClaimHeard);
            NetEvents.On(KindStruck,  OnStruckHeard);
            NetEvents.On(KindBlocked, OnBlockedHeard);
            NetEvents.On(KindShield,  OnShieldHeard);
            NetEvents.On(KindFell,    OnFellHeard);
            NetEvents.On(KindDied,    OnDiedHeard);
            NetEvents.On(KindMaster,  OnMasterHeard);
            NetEvents.On(KindOpened,  OnOpenedHeard);
            NetEvents.On(KindRecoil,  OnRecoilHeard);
            NetEvents.On(KindArrow,   OnArrowHeard);
            NetEvents.On(KindClinch,  OnClinchHeard);
            NetEvents.On(KindBind,    OnBindHeard);
            NetEvents.On(KindVitals,  OnVitalsHeard);
            NetEvents.On(KindSound,   OnSoundHeard);
            NetEvents.On(KindSoundHeard, OnSoundHeard);
            NetEvents.On(KindBlowResult, OnResultHeard);
            Damagable.AnyDied    -= OnAnyDied;
            Damagable.AnyDied    += OnAnyDied;
        }

        /// <summary>
        /// Clears state, installs the instance and builds the pending-hit buffer at the current
        /// tick rate. A runner component is added to the session once, to drive Frame.
        /// </summary>
        static void OnStarted()
        {
            Clear();
            CombatNet.Impl = Instance;
            // Held contacts are released as soon as their defence is known, with no grace. None
            // waits longer than 0.16 s.
            _competitive = new PendingHits<PendingContact>(ReplicationRuntime.TickHz) { ReleaseOnDefended = true, Grace = 0f, WaitCap = 0.16f };
            NetSession session = NetSession.Instance;
            if (session != null && !session.TryGetComponent<CombatNetRunner>(out _))
                session.gameObject.AddComponent<CombatNetRunner>();
        }
        static void OnStopped()
        {
            // Uninstalls only if this instance is still the installed one.
            if (ReferenceEquals(CombatNet.Impl, Instance)) CombatNet.Impl = null;
            Clear();
        }

        /// <summary>The server's smoothed reading of how far behind each body's render tick is.</summary>
        static void OnGuarded(Character body, double renderTick, GuardSample _)
        {
            // Only the server tracks lag.
            if (body == null || ReplicationRuntime.Server == null) return;
            double was = ReplicationRuntime.ServerTickNow - renderTick;
            // A negative or NaN lag is ignored.
            if (!(was >= 0)) return;
            // Exponential smoothing with weight 0.1. For example, an old value of 6 ticks and a
            // new reading of 10 give 6.4. The first reading is taken as is.
            Lag[body] = Lag.TryGetValue(body, out double old) ? old + (was - old) * 0.1 : was;
        }

        /// <summary>
        /// Per-frame work. Recorders first, then arrow pruning. Under server judging, the decider
        /// settles contacts and sends vitals, and the client settles blows and watches lives.
        /// Without it, a client reports its health.
        /// </summary>
        internal static void Frame() { StandRecorder.Record(); LagComp.Record();
            float now = Time.time;
            // Backwards, so removing an entry does not skip the next one.
            for (int i = Arrows.Count - 1; i >= 0; i--)
                if (Arrows[i].Arrow == null || !Arrows[i].Arrow.Awaiting || now - Arrows[i].Since > 1.2f)
                    Arrows.RemoveAt(i);
            for (int i = Early.Count - 1; i >= 0; i--)
                if (now - Early[i].Item2 > ArrowPatience) Early.RemoveAt(i);

            if (CombatNet.ServerJudged)
            {
                if (Authority.Decides)
                {
                    BlowLedger.Record();
                    // Parked contacts are retried before the buffer releases, so a contact
                    // believed this frame can join the same release.
                    BelieveLater();
                    Resolved.Clear();
                    _competitive.Release(ReplicationRuntime.ServerTickNow,
                                         id => StandRecorder.Timeline(Body(id.Value)), Resolved);
                    foreach (PendingHits<PendingContact>.Released r in Resolved) SettleContact(in r, ReplicationRuntime.TickHz);
                    // Vitals go out at most every 0.1 s of unscaled time.
                    if (UnityEngine.Time.unscaledTime >= _nextVitals)
                    {
                        _nextVitals = UnityEngine.Time.unscaledTime + 0.1f;
                        // In a crowd, a body's vitals go out only when they have changed or are due again.
                        bool crowded = ((System.Collections.Generic.IReadOnlyCollection<PlayerSlot>)Roster.All).Count > VitalsCrowdFrom;
                        // Each body's health and stamina go to everyone interested in that body.
                        float clock  = UnityEngine.Time.unscaledTime;
                        foreach (PlayerSlot other in (System.Collections.Generic.IEnumerable<PlayerSlot>)Roster.All)
                        {
                            Character c = other.Body;
                            if (c == null || c.Health == null) continue;
                            float health  = c.Health.Health;
                            float stamina = c.Stamina != null ? c.Stamina.Current : 0f;
                            if (crowded && !VitalsDue(other.BodyId.Value, health, stamina, clock)) continue;
                            Out.Reset();
                            Out.U32(IdOf(c)); Out.F32(health); Out.F32(stamina);
                            NetEvents.ToInterest(other.BodyId, KindVitals, Out);
                        }
                        if (crowded && clock >= _nextVitalsPrune) PruneVitals(clock);
                    }
                }
                else if (Authority.IsClient)
                {
                    SettleBlows();
                    WatchLives(now);
                }
                ContactClient.Frame();
                return;
            }

            // Without server judging, a client tells its own health twice a second when it has changed.
            if (!Authority.IsClient || now < _nextHealth) return;
            // At most twice a second, and only when health moved by 0.25 or more since last told.
            _nextHealth = now + 0.5f;

            Character me = Roster.Local != null ? Roster.Local.Body : null;
            if (me == null || !me.IsAlive || me.Health == null || Mathf.Abs(me.Health.Health - _toldHealth) < 0.25f) return;
            _toldHealth = me.Health.Health;
            Out.Reset();
            Out.F32(_toldHealth);
            Requests.Send(KindHealthToll, Out);
        }

        // ================================= helpers ============================

        static uint IdOf(Character c) => c != null ? NpcNet.IdOfAny(c) : 0;
        /// <summary>
        /// Resolves any body id, player or NPC, through NpcNet.
        /// </summary>
        static Character Body(uint id) => NpcNet.CharacterOf(id);
        /// <summary>
        /// The current mode's combat policy, or the standard one when the mode has none.
        /// </summary>
        static ICombatPolicy Policy => GameModes.Current.Combat ?? CombatPolicy.Standard;
        /// <summary>
        /// Before a registry exists, the server tick stands in for the render tick.
        /// </summary>
        static double RenderTick => ReplicationRuntime.Registry != null
            ? ReplicationRuntime.Registry.RenderTick : ReplicationRuntime.ServerTickNow;

        /// <summary>
        /// Sends what Out holds. A deciding end holds it as a report while a blow is open, hands it
        /// to the firearm path while one resolves, or broadcasts it. Any other end sends it as a
        /// request of the same code.
        /// </summary>
        static void Tell(byte kind, uint subject)
        {
            if (subject == 0) return;
            if (Authority.Decides && Reports.Holding) { HoldReport(kind, subject); return; }
            if (Authority.Decides && Firearms.FirearmNet.Resolving) { Firearms.FirearmNet.Effect(kind, subject, Out); return; }
            if (Authority.Decides)        NetEvents.ToInterest(new NetId(subject), kind, Out);
            else                          Requests.Send(kind, Out);
        }

        /// <summary>
        /// True only when the sender has a body and that body's id is the given nonzero id.
        /// </summary>
        static bool Own(PlayerSlot who, uint id, out Character body)
        {
            body = who != null ? who.Body : null;
            return body != null && id != 0 && IdOf(body) == id;
        }

        /// <summary>The body an event names, unless this end owns it and already simulated the event itself.</summary>
        static Character Heard(uint id)
        {
            // Without server judging, the owner already simulated its own body's event, so it gets
            // null unless a firearm effect is being applied.
            Character body = Body(id);
            if (body == null || (!CombatNet.ServerJudged && !Firearms.FirearmNet.Applying && Authority.IsOwner(body))) return null;
            return body;
        }

        // ============================== announcements =========================

        public void Damaged(Damagable body, int seed, float damage, Vector2 direction, DamageType type, float poise,
                            Character attacker, Hurtbox part, WoundKind? wound, DamageMix? mix)
        {
            // A body without an id is not announced.
            uint id = IdOf(body.Owner);
            if (id == 0) return;

            Out.Reset();
            new StruckWord
            {
                Body       = id,
                Attacker   = IdOf(attacker),
                Seed       = seed,
                Before     = body.Health,
                Damage     = damage,
                Direction  = direction,
                Type       = type,
                Poise      = poise,
                Part       = part ? part.name : "",
                Wound      = wound,
                Mix        = mix,
                PierceNext = Damagable.PierceNext,
                BleedNext  = Damagable.BleedNext,
            }.Write(Out);
            Tell(KindStruck, id);
        }

        public void Blocked(Character body, bool parried, Vector2 push, Vector2 point, float damage, bool quiet, bool muffled)
        {
            uint id = IdOf(body);
            Out.Reset();
            new BlockWord { Body = id, Parried = parried, Push = push, Point = point, Damage = damage, Quiet = quiet, Muffled = muffled }.Write(Out);
            Tell(KindBlocked, id);
        }

        public void ShieldStruck(Player.Shield shield, int seed, float damage, Vector2 at, Vector2 direction, WoundKind kind, Character attacker)
        {
            // A shield with no owner, such as a planted one, is addressed by its own entity id.
            uint id = shield.Owner != null ? IdOf(shield.Owner) : NetEntities.IdOf(shield.gameObject).Value;
            ShieldScar? scar = shield.Telling;
            Out.Reset();
            new ShieldWord
            {
                Body      = id,
                Attacker  = IdOf(attacker),
                Seed      = seed,
                Damage    = damage,
                At        = at,
                Direction = direction,
                Kind      = kind,
                Placed    = scar.HasValue,
                Index     = shield.TellingIndex < 0 ? (byte)255 : (byte)shield.TellingIndex,
                Scar      = scar.GetValueOrDefault(),
            }.Write(Out);
            Tell(KindShield, id);
        }

        public void Fell(Character body, Vector2 direction, float lying, float rising, bool onBack)
        {
            uint id = IdOf(body);
            Out.Reset();
            new FallWord { Body = id, Direction = direction, Lying = lying, Rising = rising, OnBack = onBack }.Write(Out);
            Tell(KindFell, id);
        }

        public void Died(Character body, Vector2 direction, bool chop)
        {
            uint id = IdOf(body);
            Out.Reset();
            new DeathWord { Body = id, Direction = direction, Chop = chop }.Write(Out);
            Tell(KindDied, id);
        }

        public void MasterReady(Character body)
        {
            uint id = IdOf(body);
            // Saying a master strike is ready also opens the server's grant for it.
            if (body != null) GrantMaster(body, body.masterWindow);
            Out.Reset();
            Out.U32(id);
            Tell(KindMaster, id);
        }

        public void Opened(Character victim, int seed, Hurtbox part, Vector2 through, Vector2 sweep, float force, bool cuts, bool burst, bool guts)
        {
            uint id = IdOf(victim);
            Out.Reset();
            new OpenWord
            {
                Body  = id,
                Part  = part.name,
                Local = part.transform.InverseTransformPoint(through),
                Sweep = sweep,
                Force = force,
                Cuts  = cuts,
                Burst = burst,
                Guts  = guts,
                Seed  = seed,
            }.Write(Out);
            Tell(KindOpened, id);
        }

        /// <summary>
        /// Sends recoil to the attacker's owner: the decider sends it straight to the owner, and
        /// other ends ask the decider.
        /// </summary>
        public void ToAttacker(Character attacker, float stagger, bool caught, bool parried, float spend, bool landed, float wet)
        {
            var w = new RecoilWord { Attacker = IdOf(attacker), Stagger = stagger, Caught = caught, Parried = parried, Spend = spend, Landed = landed, Wet = wet };
            if (w.Attacker == 0) return;

            Out.Reset();
            w.Write(Out);
            if (Authority.Decides) { ToOwnerOf(attacker, KindRecoil); return; }
            Requests.Send(KindRecoil, Out);
        }

        /// <summary>
        /// Sent only to a remote owner; a local owner has already acted.
        /// </summary>
        static void ToOwnerOf(Character body, byte kind)
        {
            PlayerSlot owner = Roster.ByBody(body);
            if (owner != null && !owner.IsLocal) NetEvents.ToOwner(owner, kind, Out);
        }

        /// <summary>
        /// Applies recoil to the attacker's weapon and body. Under server judging, the confirmed
        /// weapon stands in for the wielded one.
        /// </summary>
        static void Recoil(Character me, in RecoilWord w)
        {
            if (me == null || !me.IsAlive) return;

            ProceduralWeapon wielded = ProceduralWeapon.Wielded(me);
            if (CombatNet.ServerJudged && ContactClient.Confirmed(me, out MeleeWeapon confirmed, out int _)) wielded = confirmed;
            MeleeWeapon melee = wielded as MeleeWeapon;

            if (w.Caught && melee != null) melee.Caught(w.Parried, null);
            if (w.Stagger > 0f) me.Stagger(w.Stagger, false);
            // A parry, or a stagger that was neither caught nor landed, tells NpcBrain the
            // attacker was countered.
            if (w.Parried || (w.Stagger > 0f && !w.Caught && !w.Landed)) NpcBrain.Countered(me);
            if (w.Spend > 0f && me.Stamina != null) me.Stamina.Spend(w.Spend);

            if (w.Landed && melee != null)
            {
                if (!CombatNet.ServerJudged) melee.Landed();
                else if (ContactClient.Confirmed(me, out MeleeWeapon landed, out int attack)) landed.Landed(attack);
            }

            if (w.Wet > 0f && wielded != null) BloodyBlade.Wet(wielded, w.Wet);

            // The camera shakes only for this end's own body, and not when a clash was already
            // foretold.
            if (w.Caught && PlayerMovement.Mine(me) && !ContactClient.ForetoldClash)
                global::Camera.CameraShaker.Shake(w.Parried ? global::Camera.CameraShaker.Kind.Parry : global::Camera.CameraShaker.Kind.Block,
                                                  w.Parried ? 1.2f : 0.8f);
        }

        /// <summary>
        /// Plays firearm-carried outcomes through the same handlers as the events. An unknown kind
        /// throws.
        /// </summary>
        public static void PlayCanonical(byte kind, uint tick, ref BitReader r)
        {
            switch (kind)
            {
                case KindStruck:     OnStruckHeard(tick, ref r);  return;
                case KindBlocked:    OnBlockedHeard(tick, ref r); return;
                case KindShield:     OnShieldHeard(tick, ref r);  return;
                case KindDied:       OnDiedHeard(tick, ref r);    return;
                case KindFell:       OnFellHeard(tick, ref r);    return;
                case KindOpened:     OnOpenedHeard(tick, ref r);  return;
                case KindMaster:     OnMasterHeard(tick, ref r);  return;
                case KindBlowResult: OnResultHeard(tick, ref r);  return;
                default: throw new WireException("Unsupported firearm combat effect");
            }
        }

        /// <summary>
        /// Sets health to its value before the blow, then replays or presents the damage under the
        /// blow's seed, so random effects match the teller's.
        /// </summary>
        static void Struck(Character body, in StruckWord s, ResultWord? told = null)
        {
            Damagable health = body.Health;
            if (health == null || health.IsDead) return;

            bool present = Presents;
            CharacterStats stats = body.GetComponentInChildren<CharacterStats>(true);
            if (stats != null) stats.SetHealth(s.Before, present);

            Character attacker = Body(s.Attacker);
            Hurtbox   part     = Hurtbox.Find(body, s.Part);
            StruckWord w = s;
            Action hit = () =>
            {
                Damagable.PierceNext = w.PierceNext;
                Damagable.BleedNext  = w.BleedNext;
                health.Damage(w.Damage, w.Direction, w.Type, w.Poise, attacker, part, w.Wound, w.Mix);
            };

            using (NetRandom.Scope(w.Seed))
            {
                if (present) CombatNet.Present(hit, told);
                else CombatNet.Replay(hit);
            }
            // Cleared after the scope, so the extras never leak past this blow.
            Damagable.PierceNext = 0f;
            Damagable.BleedNext  = 0f;
            Replayed++;
        }

        /// <summary>
        /// Only the struck body's owner may tell its damage. It is applied here, then broadcast.
        /// </summary>
        static Deny OnStruckTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            StruckWord w = StruckWord.Read(ref args);
            if (!Own(who, w.Body, out Character body)) return Deny.NotYours;

            Struck(body, in w);
            Out.Reset();
            w.Write(Out);
            NetEvents.ToInterest(new NetId(w.Body), KindStruck, Out);
            return Deny.None;
        }

        static void OnStruckHeard(uint tick, ref BitReader r)
        {
            StruckWord w = StruckWord.Read(ref r);
            // The local attacker's contact is confirmed even when the body is not replayed here.
            if (Roster.Local != null && w.Attacker == Roster.Local.BodyId.Value)
                ArenaRuntime.Contacts.Confirm(w.Body, Time.unscaledTimeAsDouble);

            Character body = Heard(w.Body);
            if (body == null) return;

            // A presenting client holds the blow until its result or the next frame.
            if (Presents) { HoldBlow(in w); return; }
            Struck(body, in w);
        }

        static void Blocked(Character body, BlockWord w)
        {
            if (body.IsAlive)
                CombatNet.Replay(() => body.Block(w.Parried, w.Push, w.Point, w.Damage, w.Quiet, w.Muffled));
        }

        static Deny OnBlockedTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            BlockWord w = BlockWord.Read(ref args);
            if (!Own(who, w.Body, out Character body)) return Deny.NotYours;

            Blocked(body, w);
            Out.Reset();
            w.Write(Out);
            NetEvents.ToInterest(new NetId(w.Body), KindBlocked, Out);
            return Deny.None;
        }

        static void OnBlockedHeard(uint tick, ref BitReader r)
        {
            BlockWord w = BlockWord.Read(ref r);
            ArenaRuntime.Contacts.Confirm(w.Body, Time.unscaledTimeAsDouble);
            // A held blow is played before this outcome, so the body shows the damage before the
            // block, fall, death or other outcome that follows. The other outcome handlers do the
            // same.
            SettleBlow(w.Body);
            Character body = Heard(w.Body);
            if (body != null) Blocked(body, w);
        }

        static void ShieldStruck(Character body, ShieldWord w) => ShieldStruck(Player.Shield.On(body), w);

        static void ShieldStruck(Player.Shield shield, ShieldWord w)
        {
            if (shield == null) return;

            Character attacker = Body(w.Attacker);
            ShieldScar? scar = w.Placed ? w.Scar : (ShieldScar?)null;
            // An unplaced scar or the 255 marker gives index -1.
            int index = !w.Placed || w.Index == 255 ? -1 : w.Index;
            if (scar.HasValue)
            {
                ShieldScar placed = scar.Value;
                // The scar's time is reset to this end's clock.
                placed.At = Time.time;
                scar = placed;
            }

            using (NetRandom.Scope(w.Seed))
            {
                if (Presents) CombatNet.Present(() => shield.Take(w.Damage, w.At, w.Direction, w.Kind, attacker, scar, index));
                else CombatNet.Replay(() => shield.Take(w.Damage, w.At, w.Direction, w.Kind, attacker, scar, index));
            }
        }

        static Deny OnShieldTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            ShieldWord w = ShieldWord.Read(ref args);
            if (!Own(who, w.Body, out Character body)) return Deny.NotYours;

            ShieldStruck(body, w);
            Out.Reset();
            w.Write(Out);
            NetEvents.ToInterest(new NetId(w.Body), KindShield, Out);
            return Deny.None;
        }

        static void OnShieldHeard(uint tick, ref BitReader r)
        {
            ShieldWord w = ShieldWord.Read(ref r);
            SettleBlow(w.Body);
            Character body = Heard(w.Body);
            if (body != null)
            {
                ShieldStruck(body, w);
                return;
            }

            // No body here: the id may name a planted shield, which takes the hit only while
            // planted.
            GameObject planted = NetEntities.Find(new NetId(w.Body));
            if (planted is not null && planted.TryGetComponent(out Player.Shield shield) && shield.Planted)
                ShieldStruck(shield, w);
        }

        static void Fell(Character body, FallWord w)
        {
            if (body.TryGetComponent(out FallOver fall))
                CombatNet.Replay(() => fall.Fall(w.Direction, w.Lying, w.Rising, w.OnBack, null));
        }

        static Deny OnFellTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            FallWord w = FallWord.Read(ref args);
            if (!Own(who, w.Body, out Character body)) return Deny.NotYours;

            Fell(body, w);
            Out.Reset();
            w.Write(Out);
            NetEvents.ToInterest(new NetId(w.Body), KindFell, Out);
            return Deny.None;
        }

        static void OnFellHeard(uint tick, ref BitReader r)
        {
            FallWord w = FallWord.Read(ref r);
            SettleBlow(w.Body);
            Character body = Heard(w.Body);
            if (body != null) Fell(body, w);
        }

        static void Died(Character body, DeathWord w)
        {
            Damagable health = body.Health;
            // A chop kill is not replayed where server outcomes are presented.
            bool chop = w.Chop && !Presents;
            if (health != null && !health.IsDead)
                CombatNet.Replay(() => health.KillFrom(w.Direction, chop));
        }

        static Deny OnDiedTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            DeathWord w = DeathWord.Read(ref args);
            // Only the dying body's owner may tell its death.
            if (who == null || who.Body == null || IdOf(who.Body) != w.Body) return Deny.NotYours;

            Died(who.Body, w);
            Out.Reset();
            w.Write(Out);
            NetEvents.ToInterest(new NetId(w.Body), KindDied, Out);
            return Deny.None;
        }

        static void OnDiedHeard(uint tick, ref BitReader r)
        {
            DeathWord w = DeathWord.Read(ref r);
            SettleBlow(w.Body);
            Character body = Heard(w.Body);
            if (body != null) Died(body, w);
        }

        static Deny OnMasterTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            uint id = args.U32();
            if (!Own(who, id, out Character body)) return Deny.NotYours;

            // The master strike is readied with no window of its own (-1).
            if (body.IsAlive) body.ReadyMasterStrike(-1f);
            Out.Reset();
            Out.U32(id);
            NetEvents.ToInterest(new NetId(id), KindMaster, Out);
            return Deny.None;
        }

        static void OnMasterHeard(uint tick, ref BitReader r)
        {
            uint id = r.U32();
            SettleBlow(id);
            Character body = Heard(id);
            if (body != null && body.IsAlive) body.ReadyMasterStrike(-1f);
        }

        static void Opened(Character body, in OpenWord w)
        {
            Hurtbox part = Hurtbox.Find(body, w.Part);
            if (part == null) return;

            OpenWord o = w;
            Action open = () => WeaponDamage.Open(part, part.transform.TransformPoint(o.Local), o.Sweep, o.Force, o.Cuts, o.Burst, o.Guts);
            using (NetRandom.Scope(o.Seed))
            {
                if (Presents) CombatNet.Present(open);
                else open();
            }
        }

        static Deny OnOpenedTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            OpenWord w = OpenWord.Read(ref args);
            if (who == null || who.Body == null || IdOf(who.Body) != w.Body) return Deny.NotYours;

            Opened(who.Body, in w);
            Out.Reset();
            w.Write(Out);
            NetEvents.ToInterest(new NetId(w.Body), KindOpened, Out);
            return Deny.None;
        }

        static void OnOpenedHeard(uint tick, ref BitReader r)
        {
            OpenWord w = OpenWord.Read(ref r);
            SettleBlow(w.Body);
            Character body = Heard(w.Body);
            if (body != null) Opened(body, in w);
        }

        /// <summary>
        /// Recoil is told by the victim's owner about an attacker. It must be allowed to harm the
        /// victim and be within blade reach, given both sides' one-way delays as the age. It is
        /// then applied here or forwarded to the attacker's owner.
        /// </summary>
        static Deny OnRecoilTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            RecoilWord w = RecoilWord.Read(ref args);
            Character attacker = Body(w.Attacker);
            if (who == null || who.Body == null || attacker == null) return Deny.Gone;
            if (!GameModes.Current.CanHarm(attacker, who.Body)) return Deny.NotAllowed;
            var reach = new ClaimWord { Attacker = w.Attacker, Victim = IdOf(who.Body), Kind = BlowKind.Blade };
            if (!Reaches(attacker, who.Body, in reach, OneWayOf(who) + OneWayOf(Roster.ByBody(attacker)))) return Deny.Invalid;

            if (Authority.Simulates(attacker))
            {
                Recoil(attacker, in w);
                return Deny.None;
            }

            Out.Reset();
            w.Write(Out);
            ToOwnerOf(attacker, KindRecoil);
            return Deny.None;
        }

        static void OnRecoilHeard(uint tick, ref BitReader r)
        {
            RecoilWord w = RecoilWord.Read(ref r);
            Character attacker = Body(w.Attacker);
            if (attacker != null && Authority.IsOwner(attacker)) Recoil(attacker, in w);
        }

        /// <summary>
        /// Accepts a positive health from the sender's own living body, capped at its maximum.
        /// Every other case is ignored, and the request still succeeds.
        /// </summary>
        static Deny OnHealthTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            float health = args.F32();
            Character body = who != null ? who.Body : null;
            if (body == null || !body.IsAlive || body.Health == null || !(health > 0f)) return Deny.None;

            CharacterStats stats = body.GetComponentInChildren<CharacterStats>(true);
            if (stats != null) stats.SetHealth(Mathf.Min(health, body.Health.MaxHealth), false);
            return Deny.None;
        }

        /// <summary>
        /// All fields are read before the check, so the reader is consumed either way.
        /// </summary>
        static void OnVitalsHeard(uint tick, ref BitReader r)
        {
            uint  id      = r.U32();
            float health  = r.F32();
            float stamina = r.F32();
            if (!CombatNet.ServerJudged) return;

            SettleBlow(id);
            Character body = Body(id);
            if (body == null || body.Health == null || !body.IsAlive) return;

            // Health is set only when positive. Stamina is synced whenever the body lives.
            if (health > 0f)
                body.GetComponentInChildren<CharacterStats>(true)?.SetHealth(Mathf.Min(health, body.Health.MaxHealth), true);
            body.Stamina?.Sync(stamina);
        }

        public void Clinched(Character attacker, Character target, int seed)
        {
            uint id = IdOf(target);
            Out.Reset();
            new ClinchWord { Attacker = IdOf(attacker), Target = id, Seed = seed }.Write(Out);
            Tell(KindClinch, id);
        }

        /// <summary>
        /// Both bodies must have a Brawler. The clinch plays under the teller's seed.
        /// </summary>
        static void Clinch(in ClinchWord w)
        {
            Character attacker = Body(w.Attacker);
            Character target   = Body(w.Target);
            if (attacker == null || target == null
                || !attacker.TryGetComponent(out Brawler theirs) || !target.TryGetComponent(out Brawler other)) return;

            using (NetRandom.Scope(w.Seed))
                CombatNet.PlayClinch(() => theirs.Clinch(other));
        }

        static Deny OnClinchTold(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            ClinchWord w = ClinchWord.Read(ref args);
            if (!Own(who, w.Attacker, out _)) return Deny.NotYours;

            Clinch(in w);
            Out.Reset();
            w.Write(Out);
            NetEvents.ToInterest(new NetId(w.Target), KindClinch, Out);
            return Deny.None;
        }

        static void OnClinchHeard(uint tick, ref BitReader r)
        {
            ClinchWord w = ClinchWord.Read(ref r);
            // Played unless Heard filters out an attacker this end owns and has already simulated.
            if (Heard(w.Attacker) != null || Body(w.Attacker) == null) Clinch(in w);
        }

        public void Clashed(MeleeWeapon a, MeleeWeapon b, Vector2 point, int loser)
        {
            if (!Authority.Decides || a == null || b == null) return;

            uint id = IdOf(a.player);
            Out.Reset();
            // The loser is clamped to -1, 0 or 1 for the wire.
            new BindWord { A = id, B = IdOf(b.player), Point = point, Loser = (sbyte)Mathf.Clamp(loser, -1, 1) }.Write(Out);
            Tell(KindBind, id);
        }

        static void OnBindHeard(uint tick, ref BitReader r)
        {
            BindWord w = BindWord.Read(ref r);
            Character first  = Body(w.A);
            Character second = Body(w.B);

            // A bind this end already foretold plays only the loser's stagger. Loser 0 is the
            // first body, 1 the second, and anything else is neither.
            if (ContactClient.BindForetold(w.A, w.B))
            {
                Character loser = w.Loser == 0 ? first : w.Loser == 1 ? second : null;
                if (loser != null && loser.IsAlive) loser.Stagger(0.35f, false);
                return;
            }

            MeleeWeapon firstWeapon  = first  != null ? ProceduralWeapon.Wielded(first)  as MeleeWeapon : null;
            MeleeWeapon secondWeapon = second != null ? ProceduralWeapon.Wielded(second) as MeleeWeapon : null;
            if (firstWeapon != null && secondWeapon != null)
                MeleeWeapon.Bind(firstWeapon, secondWeapon, w.Point, w.Loser);
        }
    }
}
