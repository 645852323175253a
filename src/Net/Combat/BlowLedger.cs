using System.Collections.Generic;
using static Core.Enums;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// Keeps, per player-driven body, the blows it has released: the hand, the press number, the
    /// tick it was released at and what it carries. An impact names its attacker, hand and press
    /// number, and this book finds the blow it claims to come from.
    /// </summary>
    public static class BlowLedger
    {
        /// <summary>
        /// Per-body state: open-swing flags and ids for each hand, the bash count, and the tick of
        /// death.
        /// </summary>
        sealed class Kept
        {
            public readonly BlowBook<BlowFacts> Book = new BlowBook<BlowFacts>(12);
            public MeleeWeapon Main;
            public MeleeWeapon Off;
            public bool MainOn;
            public bool OffOn;
            public bool Bashing;
            public int Bashes;
            /// <summary>
            /// -1 means no swing of this hand has been seen yet.
            /// </summary>
            public int MainId = -1;
            public int OffId = -1;
            /// <summary>
            /// NaN while the body lives. It is set once, by Died.
            /// </summary>
            public double DiedAt = double.NaN;
        }

        static readonly Dictionary<Character, Kept> Bodies = new Dictionary<Character, Kept>();
        /// <summary>
        /// Peer to the last player-driven body seen for it, so that Throws can still credit a body
        /// that has died.
        /// </summary>
        static readonly Dictionary<ulong, Character> Newest = new Dictionary<ulong, Character>();
        static readonly Dictionary<MeleeWeapon, WeaponDamage> Blades = new Dictionary<MeleeWeapon, WeaponDamage>();
        /// <summary>
        /// Reused lists hold removals until enumeration ends, since a Dictionary cannot be changed
        /// while it is enumerated, and they spare an allocation each tick.
        /// </summary>
        static readonly List<Character> Gone = new List<Character>();
        static readonly List<ulong> GonePeers = new List<ulong>();
        /// <summary>
        /// KeptDead is in seconds. BashArc and HookArc are the half-arcs given to bashes and hooks.
        /// </summary>
        const float KeptDead = 2f, BashArc = 72.5f, HookArc = 60f;

        /// <summary>
        /// SubsystemRegistration runs before any scene loads even when domain reload is off, so
        /// bodies from a previous play session are not carried over.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Clear(); }

        /// <summary>
        /// Unsubscribing first keeps the handler from being added twice when this runs again
        /// without a domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() { Damagable.AnyDied -= OnAnyDied; Damagable.AnyDied += OnAnyDied; }

        public static void Clear()
        {
            Bodies.Clear();
            Newest.Clear();
            Blades.Clear();
        }

        // A kept body that dies ends whatever blows it still had open.
        static void OnAnyDied(Damagable dead)
        {
            // The NaN check ends the open blows only once, whether this event or Record sees the
            // death first.
            if (dead != null && dead.Owner != null && Bodies.TryGetValue(dead.Owner, out Kept kept) && double.IsNaN(kept.DiedAt)) Died(kept, ReplicationRuntime.ServerTickNow);
        }

        // The press number a body has reached: its owner reads its uplink's counter, the deciding end
        // what it has acted on less what is still pending.
        public static byte PressNumber(Character body, bool off)
        {
            if (!Authority.Online || body == null) return 0;
            int hand = off ? 2 : 0;
            if (Authority.IsOwner(body)) return body.TryGetComponent(out OwnerUplink link) ? (byte)new PressCounters(link.Presses)[hand] : (byte)0;
            if (Authority.Decides && body.Driver is FollowDriver follow && follow.Core.Presses.Started)
            {
                PressReplay asked = follow.Core.Presses;
                // Press numbers wrap at 16. For example, 17 acted less 2 pending gives 15, and 18
                // acted less 0 pending gives 2.
                return (byte)((new PressCounters(asked.Acted)[hand] - asked.Pending(hand)) & 15);
            }
            return 0;
        }

        /// <summary>
        /// Once a server tick: notes the swings and bashes each player-driven body has started or
        /// ended since the last, and drops the bodies that are gone or have been dead too long.
        /// </summary>
        internal static void Record()
        {
            if (!CombatNet.ServerJudged || !Authority.Decides) return;
            double now = ReplicationRuntime.ServerTickNow;
            float hz = ReplicationRuntime.TickHz;
            // Written as !(now > 0) so that a NaN tick is also refused.
            if (!(now > 0d)) return;

            foreach (Character c in Character.All)
            {
                if (!(c is PlayerMovement)) continue;
                if (!(c.Driver is FollowDriver follow)) continue; // Not a player's body
                if (!Bodies.TryGetValue(c, out Kept k)) Bodies.Add(c, k = new Kept());
                // Overwritten every tick. If a peer drives several bodies, the last one in
                // Character.All wins.
                Newest[follow.Owner] = c;
                // A dead body's open blows are closed once, and its weapons are no longer watched.
                if (!c.IsAlive) { if (double.IsNaN(k.DiedAt)) Died(k, now); continue; }

                CharacterInventory inv = CharacterInventory.Of(c);
                MeleeWeapon main = (inv != null && inv.CurrentWeaponHeld != null ? inv.CurrentWeaponHeld.Weapon : ProceduralWeapon.Wielded(c)) as MeleeWeapon;
                MeleeWeapon off = inv != null && inv.OffHandHeld != null ? inv.OffHandHeld.Weapon as MeleeWeapon : null;
                if (off == main) off = null; // Carried in both hands but it is one weapon: one count of swings
                // Main is watched before off. When both hands hold one weapon, off is null here,
                // so any off blow still open is ended as Interrupted.
                Watch(c, k, BlowHand.Main, main, ref k.Main, ref k.MainId, ref k.MainOn, now, hz);
                Watch(c, k, BlowHand.Off, off, ref k.Off, ref k.OffId, ref k.OffOn, now, hz);
                WatchShield(c, k, follow, now, hz);
            }

            foreach (KeyValuePair<Character, Kept> kv in Bodies)
            {
                // Dropped once gone, no longer player-driven, or dead for longer than KeptDead seconds.
                if (kv.Key == null || !(kv.Key.Driver is FollowDriver) || (!double.IsNaN(kv.Value.DiedAt) && now - kv.Value.DiedAt > KeptDead * hz)) Gone.Add(kv.Key);
            }
            foreach (Character body in Gone) Bodies.Remove(body);
            Gone.Clear();
            // A peer whose newest body was just dropped or destroyed loses its entry.
            foreach (KeyValuePair<ulong, Character> kv in Newest) if (kv.Value == null || !Bodies.ContainsKey(kv.Value)) GonePeers.Add(kv.Key);
            foreach (ulong peer in GonePeers) Newest.Remove(peer);
            GonePeers.Clear();
            // The cache is cleared whole rather than trimmed. Facts refills it on the next swing.
            if (Blades.Count > 64) Blades.Clear(); // Keeps the per-weapon blade cache from growing without limit
        }

        // Follows one hand's weapon: ends the blow whose swing stopped and records the one that started.
        static void Watch(Character c, Kept k, BlowHand hand, MeleeWeapon weapon, ref MeleeWeapon was, ref int id, ref bool on, double now, float hz)
        {
            if (weapon != was)
            {
                // The weapon changed before the swing did: the old one's last blow still gets its end.
                if (on) k.Book.Ended(hand, id, now, BlowEnd.Interrupted);
                on = false;
                was = weapon;
                id = weapon != null && !weapon.IsAttacking ? weapon.AttackId : -1; // A weapon taken up mid-swing counts that swing as new
            }
            if (weapon == null) return;
            bool attacking = weapon.IsAttacking;

            // A swing ends when the weapon stops attacking or when its AttackId changes, meaning a
            // new swing replaced it between ticks.
            if (on && (!attacking || weapon.AttackId != id))
            {
                // The weapon's own reason comes first, then stagger. Anything else counts as an
                // interruption.
                BlowEnd why = weapon.EndedBy != BlowEnd.None ? weapon.EndedBy : c.IsStaggered ? BlowEnd.Staggered : BlowEnd.Interrupted;
                // A new swing started straight after the last one: that one finished.
                BlowEnd end = !(weapon.AttackId == id) && attacking ? BlowEnd.Finished : why;
                // The balance log only hears of ends that the book accepted.
                if (k.Book.Ended(hand, id, now, end)) Reports.BalanceLog.Ended(c, weapon, end);
                on = false;
            }
            // After an end, a swing with a new id falls through and is recorded in the same tick.
            if (!attacking || on || weapon.AttackId == id) return; // Not swinging, or this swing is already recorded

            id = weapon.AttackId;
            on = true;
            var f = Facts(weapon);
            // The release is backdated by how long the swing has already run. For example, 0.1 s
            // elapsed at 60 Hz puts it 6 ticks before now.
            k.Book.Released(hand, weapon.BlowSeq, id, now - weapon.NetSwingElapsed * hz, f);
            Reports.BalanceLog.Swung(c, weapon, f.Strike, f.Master, f.Riposte, f.Finishing != null);
        }

        // A shield bash is a blow of its own with no weapon behind it: recorded when the body starts
        // bashing, ended when it stops.
        static void WatchShield(Character c, Kept k, FollowDriver follow, double now, float hz)
        {
            Shield shield = Shield.On(c);
            bool bashing = shield != null && shield.Bashing > 0f;
            // Only the edges matter: the start and the end of a bash.
            if (bashing == k.Bashing) return;
            k.Bashing = bashing;
            // The bash count is the blow's id, so the end names the same id its start was given.
            if (!bashing) { k.Book.Ended(BlowHand.Shield, k.Bashes, now, BlowEnd.Finished); return; }

            // The attack press's own tick when it is recent enough, else now.
            double pressed = follow.AttackPressTick;
            // The press tick is used if it is no later than now and no more than 0.25 s old (15
            // ticks at 60 Hz). Otherwise, now is used.
            double at = !double.IsNaN(pressed) && pressed <= now && now - pressed <= 0.25f * hz ? pressed : now;
            Vector2 toward = c.GuardDirection.sqrMagnitude > 0.0001f ? c.GuardDirection.normalized : c.FacingVector;
            // A bash takes the main hand's press number, and its id is the incremented bash count.
            k.Book.Released(BlowHand.Shield, PressNumber(c, false), ++k.Bashes, at, new BlowFacts
            {
                Strike = Strike.Bash, Lane = int.MinValue, Aim = toward, HalfArc = BashArc, Reach = shield.bashReach,
                Whole = shield.bashDamage, Poise = shield.bashPoise, Push = shield.bashPush, GuardCost = shield.bashGuardCost,
                Type = DamageType.Physical, Wound = WoundKind.Blunt, Mix = new DamageMix(0f, 0f, 1f, 0f),
            });
            Reports.BalanceLog.Swung(c, shield, Strike.Bash, false, false, false);
        }

        // What a swing carries: a cut or thrust takes its numbers from the weapon's blade, a hook, bash
        // or butt from the weapon and its grip. The blade is looked up once per weapon.
        static BlowFacts Facts(MeleeWeapon weapon)
        {
            // A null entry is looked up again. Inactive children are searched too.
            if (!Blades.TryGetValue(weapon, out WeaponDamage blade) || blade == null) Blades[weapon] = blade = weapon.GetComponentInChildren<WeaponDamage>(true);
            Strike strike = weapon.Current;
            var f = new BlowFacts { Blade = blade, Weapon = weapon, Strike = strike, Lane = weapon.StrikeLane, Aim = weapon.AimDirection, Finishing = weapon.FinishingNow, Master = weapon.MasterStrike, Riposte = weapon.Riposting, Reach = weapon.Reach, Type = DamageType.Physical };
            if (strike == Strike.Cut || strike == Strike.Thrust)
            {
                // A thrust has no arc. Only a cut sweeps.
                f.HalfArc = strike == Strike.Cut ? weapon.cutArc : 0f;
                if (blade != null) blade.Fill(ref f);
                return f;
            }
            WeaponGrip grip = weapon.CurrentGrip;
            bool butt = strike == Strike.Butt;
            float whole, poise;
            if (strike == Strike.Hook)
            {
                whole = weapon.hookDamage * grip.damage;
                poise = weapon.hookPoise;
                f.Push = weapon.hookPull;
                f.GuardCost = weapon.bashGuardCost;
                f.HalfArc = HookArc;
                // A hook reaches past the weapon's own reach by hookPast plus 0.2.
                f.Reach = weapon.Reach + weapon.hookPast + 0.2f;
            }
            else
            {
                // A butt scales the bash numbers. For example, bashDamage 10, buttDamage 1.5 and
                // grip damage 0.8 give 12.
                whole = weapon.bashDamage * (butt ? weapon.buttDamage : 1f) * grip.damage;
                poise = weapon.bashPoise * (butt ? weapon.buttPoise : 1f);
                f.Push = weapon.bashPush * (butt ? 1.2f : 1f);
                f.GuardCost = weapon.bashGuardCost * (butt ? 1.3f : 1f);
                f.HalfArc = BashArc;
                f.Reach = weapon.closeGap + (butt ? weapon.buttReach : weapon.bashReach) + 0.15f;
            }
            // The finishing scale applies after the grip and butt factors, and only to damage and
            // poise.
            MeleeWeapon.FinishScale(f.Finishing, ref whole, ref poise);
            f.Whole = whole;
            f.Poise = poise;
            f.Wound = Wounds.KindFor(weapon.KindOf(grip, strike));
            f.Mix = weapon.MixOf(grip, strike);
            return f;
        }

        static void Died(Kept k, double now)
        {
            k.DiedAt = now;
            if (k.MainOn) k.Book.Ended(BlowHand.Main, k.MainId, now, BlowEnd.Interrupted);
            if (k.OffOn) k.Book.Ended(BlowHand.Off, k.OffId, now, BlowEnd.Interrupted);
            if (k.Bashing) k.Book.Ended(BlowHand.Shield, k.Bashes, now, BlowEnd.Interrupted);
            // Clearing the flags keeps any later path from ending these blows a second time.
            k.MainOn = k.OffOn = k.Bashing = false;
        }

        // Whether the slot threw blows as this attacker: its own body, or its newest body that has
        // since died but is still kept.
        public static bool Throws(PlayerSlot who, Character attacker) =>
            who != null && attacker != null && (ReferenceEquals(who.Body, attacker) || (Newest.TryGetValue(who.Peer, out Character newest) && ReferenceEquals(newest, attacker) && !attacker.IsAlive && Bodies.ContainsKey(attacker)));

        // The moment a body was told dead, or NaN while it still lives or is not kept.
        public static double DiedAt(Character body) => body != null && Bodies.TryGetValue(body, out Kept kept) ? kept.DiedAt : double.NaN;

        /// <summary>
        /// Matches an impact's hand, press number and contact tick to one of the attacker's kept blows.
        /// </summary>
        public static ContactRefusal Find(Character attacker, BlowHand hand, byte seq, double contactTick, out BlowBook<BlowFacts>.Blow blow, out int slot)
        {
            blow = default; slot = -1;
            if (attacker == null || !Bodies.TryGetValue(attacker, out Kept kept)) return ContactRefusal.NoSuchBlow;
            float hz = ReplicationRuntime.TickHz;
            // The tolerances are given in ticks, scaled by hz so they hold the same time at any
            // tick rate. At 30 Hz they are 10 and 9. The last value is not scaled.
            ContactRefusal why = kept.Book.Find(hand, seq, contactTick, 1f + 0.3f * hz, 0.3f * hz, 0.5, out slot);
            if (why == ContactRefusal.None) blow = kept.Book[slot];
            return why;
        }

        /// <summary>
        /// A weapon swing the body is throwing at this tick, if any; kept tells whether the body is
        /// kept here at all.
        /// </summary>
        public static bool Swinging(Character body, double tick, out BlowBook<BlowFacts>.Blow blow, out bool kept)
        {
            blow = default;
            kept = body != null && Bodies.TryGetValue(body, out Kept _);
            if (!kept) return false;
            float hz = ReplicationRuntime.TickHz;
            // A negative result means no kept blow covers this tick.
            int n = Bodies[body].Book.Under(tick, 1d + 0.1 * hz, 0.05 * hz, 0.5);
            if (n < 0) return false;
            blow = Bodies[body].Book[n];
            // A shield bash has no weapon, so it is reported as no swing.
            return blow.Facts.Weapon != null;
        }

        // A readable account of how a contact sits against the attacker's kept blows, and the state of
        // the weapon it holds in that hand now.
        public static string Explain(Character attacker, BlowHand hand, byte seq, double contactTick)
        {
            if (attacker == null || !Bodies.TryGetValue(attacker, out Kept kept)) return "no blows kept for the body";
            float hz = ReplicationRuntime.TickHz;
            BlowBook<BlowFacts> book = kept.Book;
            string found = null;
            // When several kept blows share this hand and press number, the last one in book order
            // gives the account.
            for (int i = 0; i < book.Count; i++)
            {
                BlowBook<BlowFacts>.Blow b = book.Nth(i);
                if (b.Hand != hand || b.Seq != seq) continue;
                // Ticks become milliseconds by dividing by hz and multiplying by 1000. Three ticks
                // at 60 Hz is 50 ms. after stays NaN while the blow is still open.
                double ahead = (contactTick - b.Release) / hz * 1000d, after = b.Why == BlowEnd.None ? double.NaN : (contactTick - b.End) / hz * 1000d;
                found = $"press {seq} {b.Facts.Strike}: contact {ahead:+0;-0} ms from its release" + (double.IsNaN(after) ? ", open" : $", {after:+0;-0} ms from its end ({b.Why})");
            }
            found ??= $"press {seq} not thrown here (last of {book.Count} kept)";
            MeleeWeapon now = Held(attacker, hand);
            return now == null ? found : found + " | copy " + now.NetState;
        }

        // The weapon the body holds in this hand right now, null for a shield bash.
        public static MeleeWeapon Held(Character body, BlowHand hand)
        {
            if (body == null || hand == BlowHand.Shield) return null;
            CharacterInventory inv = CharacterInventory.Of(body);
            return hand == BlowHand.Off
                ? (inv != null && inv.OffHandHeld != null ? inv.OffHandHeld.Weapon as MeleeWeapon : null)
                : (inv != null && inv.CurrentWeaponHeld != null ? inv.CurrentWeaponHeld.Weapon : ProceduralWeapon.Wielded(body)) as MeleeWeapon;
        }

        // Marks the matched blow as having landed on the victim. False when the blow is no longer kept.
        public static bool Land(Character attacker, int slot, uint victim) =>
            attacker != null && Bodies.TryGetValue(attacker, out Kept kept) && kept.Book.Land(slot, victim);

        public static void Stop(Character attacker, BlowHand hand, int attackId, double tick, BlowEnd why)
        {
            if (attacker != null && Bodies.TryGetValue(attacker, out Kept kept)) kept.Book.Stop(hand, attackId, tick, why);
        }
    }
}
