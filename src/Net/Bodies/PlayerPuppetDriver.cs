/*
 * Drives a remote player's body from its replicated state. Intent turns a PlayerPose into a
 * BodyIntent on each step, with button edges passed through PressReplay. Under server-judged
 * combat, it clears the attack inputs and instead has one SwingClock per arm schedule main-hand
 * and off-hand melee swings from the weapon word and that word's tick. SwingWord packs a five-bit
 * tick code into a weapon word. SwingClock decodes that code near the word's tick to decide
 * whether to hold, start, catch up or cancel a swing. PlayerSwingReplay counts fresh swings.
 */
using System;
using Net.Combat;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    public sealed class PlayerSwingReplay
    {
        /// <summary>
        /// Bit 30 of a weapon word. Bit 31 is SwingWord.Winding, and bits 26–29 and bit 15 hold the
        /// timing code.
        /// </summary>
        public const uint Active = 0x40000000u;

        private int _sequence = -1;
        private object _weapon;
        private bool _active;

        public int Swings { get; private set; }

        public bool Next(uint word, object weapon)
        {
            // A null weapon returns false and leaves the remembered state unchanged.
            if (weapon == null) return false;

            int sequence = (int)(word & 0x7Fu);
            bool active = (word & Active) != 0;
            // A swing is fresh when the Active bit turns on, or when the sequence or the weapon
            // object changes while it is active. Active words with sequences 5, 5, 6 return true,
            // false, true.
            bool fresh = active && (!_active || sequence != _sequence || !ReferenceEquals(weapon, _weapon));
            _sequence = sequence;
            _weapon = weapon;
            _active = active;
            if (fresh) Swings++;
            return fresh;
        }
    }

    // The body of a player, run the way every other client sees it: from its
    // stream, through the movement it was already written to take.
    public class PlayerPuppetDriver : PuppetDriver
    {
        private readonly SwingClock _swings = new SwingClock();
        private readonly SwingClock _offSwings = new SwingClock();
        private readonly PressReplay _presses = new PressReplay(25d);
        private readonly PlayerFollow _follow = new PlayerFollow();
        private NetId _aimId;
        private NetId _lockId;
        private Character _aimAt;
        private Character _lockOn;
        /// <summary>
        /// Holds the last judged value, so Steer settings are swapped only when it changes.
        /// </summary>
        private bool _snappy;

        public int Swings => _swings.Swings + _offSwings.Swings;

        public PlayerPuppetDriver(NetId id = default) : base(id) { }

        protected override void Intent(Character body, bool fresh, ref BodyIntent intent)
        {
            bool judged = CombatNet.ServerJudged;
            if (judged != _snappy)
            {
                _snappy = judged;
                Steer.Settings = judged ? SteerSettings.Snappy : SteerSettings.Default;
            }

            EntityState basis = Sample.Discrete;
            uint poseTick = Sample.Tick;
            ClientReplication client = ReplicationRuntime.Client;
            // Under server-judged combat, the latest live state and its tick replace the
            // interpolated sample.
            if (judged && client != null && !Id.IsNone && client.Core.Latest(Id, out EntityState live, out _, out uint liveTick))
            {
                basis = live;
                poseTick = liveTick;
            }

            PlayerPose o = PlayerStates.Read(in basis);
            intent.Move = o.Move;
            intent.Sprint = o.Sprint;
            intent.Crouch = o.Crouch;
            intent.Block = o.Block;
            // Shifts the replicated aim offset so it starts from where this body stands now.
            intent.AimPoint = (Vector2)body.transform.position + (o.AimPoint - o.Position);
            intent.AimTarget = Body(o.AimTarget, ref _aimId, ref _aimAt);
            intent.FaceLock = Body(o.FaceLock, ref _lockId, ref _lockOn);
            intent.Stance = o.Lane;
            intent.CombatMode = o.Combat;
            intent.Alt = o.AltHeld;

            // Outside server-judged play, presses are fed only from a fresh sample.
            if (judged || fresh)
                _presses.Feed(o.Presses);
            _presses.Take(out PressFrame presses);
            intent.AttackPressed = presses.AttackPressed;
            intent.AttackReleased = presses.AttackReleased;
            intent.AttackHeld = presses.AttackHeld(o.AttackHeld);
            intent.OffPressed = presses.OffPressed;
            intent.OffHeld = presses.OffHeld(o.OffHeld);
            intent.Secondary = presses.Secondary;
            intent.Feint = presses.Feint;
            intent.Special = presses.Special;

            CharacterInventory kit = CharacterInventory.Of(body);
            ProceduralWeapon main = kit?.CurrentWeaponHeld?.Weapon ?? ProceduralWeapon.Wielded(body);
            // A weapon held in both hands is driven only by the off-hand branch below.
            if (ReferenceEquals(main, kit?.OffHandHeld?.Weapon)) main = null;

            double now = client != null ? client.ServerTickNow : double.NaN;
            // The melee swing comes only from the SwingClock, with catch-up capped at 0.08 s. Grip
            // and drawn come from the weapon word, so PlayerFollow applies the same state.
            if (judged && main is MeleeWeapon melee && melee)
            {
                intent.AttackPressed = intent.AttackReleased = intent.AttackHeld = false;
                intent.Feint = false;
                NpcWeapon held = NpcWeapon.Unpack(basis.Weapon);
                SwingPlan plan = _swings.Step(basis.Weapon, poseTick, now, ReplicationRuntime.TickHz,
                    melee.NetWindupSeconds(held.Strike), 0.08f, melee);
                melee.NetworkPose(held, in plan);
                o.Grip = held.Grip;
                o.Drawn = held.Drawn;
                if (plan.Start) body.CatchUp(plan.CatchUp);
            }

            // The off-hand word is rebuilt from the Brain and Aux halves that
            // PlayerStates.WriteOffWeapon stored.
            if (judged && CharacterInventory.Of(body)?.OffHandHeld?.Weapon is MeleeWeapon offArm && offArm && !ReferenceEquals(offArm, main))
            {
                intent.OffPressed = intent.OffHeld = false;
                intent.Feint = false;
                uint offWord = PlayerStates.OffWeapon(in basis);
                NpcWeapon held = NpcWeapon.Unpack(offWord);
                SwingPlan plan = _offSwings.Step(offWord, poseTick, now, ReplicationRuntime.TickHz,
                    offArm.NetWindupSeconds(held.Strike), 0.08f, offArm);
                offArm.NetworkPose(held, in plan);
                if (plan.Start) body.CatchUp(plan.CatchUp);
            }

            if (presses.Roll)
            {
                // A roll goes the replicated roll way, or else along the velocity, or else the way
                // the body faces.
                Vector2 way = o.RollWay.sqrMagnitude > 0.01f ? o.RollWay
                    : o.Velocity.sqrMagnitude > 0.01f ? o.Velocity.normalized
                    : body.FacingVector;
                body.Roll(way, told: true);
            }
            _follow.Apply(body, in o);
            body.TellHeight(o.StandingHeight);
            if (body.Vault != null) body.Vault.Told(o.Vaulting, o.VaultWay);
            if (body.Carrying != null) body.Carrying.Told(o.Carried);

            // Stamina is synced only while health is nonzero.
            if (body.Stamina != null && basis.Health != 0)
                body.Stamina.Sync(Quant.Unit(basis.Stamina) * body.Stamina.Max);
        }

        /// <summary>
        /// Resolves an id to a living Character, caching the lookup. An id of 0 clears the cache,
        /// and a dead target returns null but stays cached.
        /// </summary>
        private static Character Body(uint id, ref NetId cachedId, ref Character cached)
        {
            if (id == 0)
            {
                cachedId = NetId.None;
                cached = null;
                return null;
            }
            if (cachedId.Value != id || cached == null)
            {
                cachedId = new NetId(id);
                GameObject go = NetEntities.Find(cachedId);
                cached = go != null ? go.GetComponentInParent<Character>() : null;
            }
            return cached != null && cached.IsAlive ? cached : null;
        }
    }

    // The swing timing a weapon word carries: five bits of the tick, four of them
    // in the high nibble below the top two bits and one at bit 15.
    public static class SwingWord
    {
        public const uint Winding = 0x80000000u;
        /// <summary>
        /// A code range of 32 ticks, five bits.
        /// </summary>
        public const int Span = 32;
        private const uint LowMask = 0x3C000000u;
        private const uint HighBit = 0x8000u;

        public static uint WithTiming(uint word, double tick)
        {
            // The tick is rounded and reduced mod 32. For 1000.4 the code is 1000 & 31 = 8, which
            // puts 8 in bits 26–29 and 0 in bit 15.
            uint code = (uint)((long)Math.Floor(tick + 0.5) & (Span - 1));
            return (word & ~(LowMask | HighBit)) | ((code & 15u) << 26) | ((code >> 4) << 15);
        }

        public static int Timing(uint word) => (int)(((word >> 26) & 15u) | (((word >> 15) & 1u) << 4));

        /// <summary>
        /// Returns the tick with this code that lies nearest to near, offset by −16 to +15. For
        /// code 8 near 1010: (8 − 1010) % 32 = −10, then (−10 + 48) % 32 − 16 = −10, giving 1000.
        /// </summary>
        public static double Near(int code, double near)
        {
            long at = (long)Math.Floor(near + 0.5);
            long off = ((code - at) % Span + Span + Span / 2) % Span - Span / 2;
            return at + off;
        }
    }

    public sealed class SwingClock
    {
        /// <summary>
        /// The landing tick is decoded around the word's tick minus 8, so it can fall from 24 ticks
        /// before that tick to 7 after it.
        /// </summary>
        private const int Span4 = 8;

        private readonly PlayerSwingReplay _replay = new PlayerSwingReplay();
        private bool _thrown;
        private int _thrownFrom;
        private double _setsOff;
        private bool _held;
        private double _heldUntil;
        private int _heldSeq;

        public int Swings { get; private set; }

        public SwingPlan Step(uint word, uint wordTick, double now, float tickHz, float windupSeconds,
            float capSeconds, object weapon)
        {
            SwingPlan plan = new SwingPlan();
            if (weapon == null) return plan;

            NpcWeapon w = NpcWeapon.Unpack(word);
            int seq = w.AttackSeq;
            bool attacking = (word & PlayerSwingReplay.Active) != 0;
            bool windingUp = !attacking && (word & SwingWord.Winding) != 0;
            bool fresh = _replay.Next(word, weapon);
            // Falls back to 25 Hz when no tick rate is set.
            double hz = tickHz > 0f ? tickHz : 25f;

            // The play catches up to a swing it has held on after its own time
            // ran out, so the blow lands where it was swung when that time was.
            if (_held)
            {
                // While a held swing's start time has not yet arrived and the same sequence is
                // still attacking, the swing shows a full windup.
                if (now < _heldUntil && attacking && seq == _heldSeq)
                {
                    plan.Windup = 1f;
                    return plan;
                }
                _held = false;
                plan.Start = true;
                plan.Swinging = true;
                plan.CatchUp = Clamp((now - _heldUntil) / hz, capSeconds);
                Swings++;
                return plan;
            }

            if (attacking)
            {
                plan.Swinging = true;
                // An attack word with the sequence after one that was thrown from windup continues
                // that swing rather than starting it again; the sequence wraps at 7 bits.
                if (_thrown && seq == ((_thrownFrom + 1) & 0x7F))
                {
                    _thrown = false;
                    return plan;
                }
                _thrown = false;
                if (fresh)
                {
                    double landAt = SwingWord.Near(SwingWord.Timing(word), wordTick - Span4);
                    if (now < landAt)
                    {
                        // Still running its own clock: show the wind it has left
                        // and land in step with it.
                        plan.Swinging = false;
                        plan.Windup = 1f;
                        _held = true;
                        _heldUntil = landAt;
                        _heldSeq = seq;
                        return plan;
                    }
                    plan.Start = true;
                    plan.CatchUp = Clamp((now - landAt) / hz, capSeconds);
                    Swings++;
                }
                return plan;
            }

            if (_thrown)
            {
                // A new sequence drops the thrown swing quietly. The same sequence still winding
                // up within one tick of the predicted set-off keeps swinging, and anything else
                // cancels it.
                if (seq != _thrownFrom)
                    _thrown = false;
                else if (windingUp && wordTick <= _setsOff + 1d)
                {
                    plan.Swinging = true;
                    return plan;
                }
                else
                {
                    _thrown = false;
                    plan.Cancel = true;
                }
            }

            if (!windingUp)
            {
                plan.Windup = w.Windup;
                return plan;
            }

            // Set-off is the word tick plus the remaining windup in ticks, snapped to the word's
            // code. Word tick 500, windup 0.25, 0.4 s and 25 Hz give 500 + 0.75·0.4·25 = 507.5.
            double setsOff = wordTick + (1d - w.Windup) * Mathf.Max(0f, windupSeconds) * hz;
            _setsOff = SwingWord.Near(SwingWord.Timing(word), setsOff);
            if (now >= _setsOff)
            {
                _thrown = true;
                _thrownFrom = seq;
                plan.Start = true;
                plan.Swinging = true;
                plan.FromWindup = true;
                plan.CatchUp = Clamp((now - _setsOff) / hz, capSeconds);
                Swings++;
                return plan;
            }

            double total = _setsOff - wordTick;
            double elapsed = now - wordTick;
            // Windup eases from the sent fraction to 1 over the ticks until set-off. With a total
            // of 7.5 and 3 elapsed, it is 0.25 + 0.75·0.4 = 0.55.
            plan.Windup = total > 0d && elapsed > 0d
                ? Mathf.Min(1f, w.Windup + (1f - w.Windup) * (float)Math.Min(1d, elapsed / total))
                : w.Windup;
            return plan;
        }

        /// <summary>
        /// Limits catch-up to between zero and the cap.
        /// </summary>
        private static float Clamp(double seconds, float cap) => (float)Math.Max(0d, Math.Min(Mathf.Max(0f, cap), seconds));
    }
}
