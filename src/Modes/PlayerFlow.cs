using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Net;
using UnityEngine;

namespace Modes
{
    /// <summary>
    /// How a world owns its players - which body a slot is playing, what is told when, and what
    /// is left behind when someone stops.
    /// </summary>
    public sealed class PlayerFlow<TBody> where TBody : class
    {
        /// <summary>
        /// Pruning starts only once this many bodies are remembered. Below that, stale entries stay
        /// until a respawn, a linger's end or Reset removes them.
        /// </summary>
        private const int FoughtPrunedFrom = 64;

        private readonly IPlayerWorld<TBody> _world;
        /// <summary>
        /// Each slot maps to a token for the routine now running for it. A routine whose token has
        /// been replaced or removed stops at its next check.
        /// </summary>
        private readonly Dictionary<PlayerSlot, object> _arriving = new Dictionary<PlayerSlot, object>();
        private readonly List<Lingerer> _lingering = new List<Lingerer>();
        /// <summary>
        /// Keyed by account, ignoring case. It holds only the latest lingerer per account.
        /// </summary>
        private readonly Dictionary<string, Lingerer> _lingeringFor = new Dictionary<string, Lingerer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by reference, so a destroyed Unity object still finds and removes its own entry.
        /// </summary>
        private readonly Dictionary<TBody, float> _fought = new Dictionary<TBody, float>(new ByReference());

        /// <param name="world">
        /// Everything the mode decides - whether a fight counts, when the body exists, what is
        /// saved. Supplied rather than found, so this class does not know about any mode by
        /// name.
        /// </param>
        public PlayerFlow(IPlayerWorld<TBody> world)
        {
            if (world == null) throw new ArgumentNullException("world");
            _world = world;
        }

        /// <summary>Asked on every spawn and respawn whether the body's phases run in one frame
        /// instead of a frame apart. null for a world that always waits.</summary>
        public static Func<PlayerSlot, SpawnCause, bool> AtOnce { get; set; }

        /// <summary>How many bodies are left standing by a player and not yet removed.</summary>
        public int Lingering { get { return _lingering.Count; } }

        /// <summary>How many bodies have a fight remembered for them.</summary>
        public int FightsRemembered { get { return _fought.Count; } }

        /// <summary>Whether a slot is in the middle of one of the routines below.</summary>
        public bool Arriving(PlayerSlot slot)
        {
            return slot != null && _arriving.ContainsKey(slot);
        }

        /// <summary>A player starting to play - taking back a body it left standing, or getting
        /// a new one.</summary>
        public IEnumerator Join(PlayerSlot slot)
        {
            // A second Join or Respawn while one is running returns null and starts nothing.
            if (slot == null || _arriving.ContainsKey(slot)) return null;
            var token = new object();
            // Arriving reports true from this call on, before the routine takes its first step.
            _arriving[slot] = token;
            return Joining(slot, token);
        }

        /// <summary>
        /// A player who is still present coming back in a new body - the old one is removed
        /// first.
        /// </summary>
        public IEnumerator Respawn(PlayerSlot slot, SpawnCause why)
        {
            if (slot == null || _arriving.ContainsKey(slot) || !_world.Present(slot)) return null;
            var token = new object();
            _arriving[slot] = token;
            return Respawning(slot, why, token);
        }

        private IEnumerator Joining(PlayerSlot slot, object token)
        {
            try
            {
                // The world hears of the join before the check, even if the slot is gone by the
                // time Joined returns.
                _world.Joined(slot);
                if (!Still(slot, token))
                {
                    yield break;
                }

                var body = TakeBack(slot);
                if (body != null)
                {
                    // A taken-back body is rebound and announced at once. It never goes through
                    // the Restoring phases.
                    _world.Bind(slot, body);
                    _world.Rebind(slot, body);
                    _world.Spawned(slot, body, SpawnCause.Join);
                    yield break;
                }

                var arrive = Arrive(slot, SpawnCause.Join, token);
                while (arrive.MoveNext())
                {
                    yield return arrive.Current;
                }
            }
            finally
            {
                Done(slot, token);
            }
        }

        private IEnumerator Respawning(PlayerSlot slot, SpawnCause why, object token)
        {
            try
            {
                var spent = _world.BodyOf(slot);
                // Unbound before the old body is unmade, so the slot never points at a body being
                // removed.
                _world.Bind(slot, null);
                if (spent != null)
                {
                    // A new body starts with no remembered fight.
                    _fought.Remove(spent);
                    if (_world.Exists(spent))
                    {
                        _world.Unmake(slot, spent);
                    }
                }

                // There is always one frame between removing the old body and making the new one,
                // even when AtOnce is set.
                yield return null;
                if (!Still(slot, token))
                {
                    yield break;
                }

                var arrive = Arrive(slot, why, token);
                while (arrive.MoveNext())
                {
                    yield return arrive.Current;
                }
            }
            finally
            {
                Done(slot, token);
            }
        }

        /// <summary>
        /// How many phases a freshly made body is restored in, a frame apart unless AtOnce says
        /// otherwise.
        /// </summary>
        private const int FreshlyMadeBody = 3;

        /// <summary>
        /// Makes and binds a body, restores it phase by phase and announces it, stopping as soon
        /// as the slot, the routine or the body is no longer the current one.
        /// </summary>
        private IEnumerator Arrive(PlayerSlot slot, SpawnCause why, object token)
        {
            var body = _world.Make(slot, why);
            // When Make gives null, nothing is bound and Spawned is never told.
            if (body == null) yield break;
            // Bound before phase 0, so the BodyOf check between phases compares against this body.
            _world.Bind(slot, body);
            var atOnce = AtOnce != null && AtOnce(slot, why);
            // Phase 0 runs straight after Make. Phases 1 and 2 each wait a frame unless atOnce is
            // set, but the checks still run between them.
            for (var phase = 0; phase < FreshlyMadeBody; phase++)
            {
                if (phase > 0)
                {
                    if (!atOnce) yield return null;
                    // The routine stops once another routine owns the slot, the slot has gone, the
                    // body no longer exists or the slot was bound elsewhere.
                    if (!Still(slot, token) || !_world.Exists(body) || _world.BodyOf(slot) != body)
                    {
                        yield break;
                    }
                }
                _world.Restoring(slot, body, why, phase);
            }
            _world.Spawned(slot, body, why);
        }

        /// <summary>
        /// A body to play on with: the slot's own when it is still alive, otherwise one a leave
        /// left standing for the same account, or null when there is none alive.
        ///
        /// Matching hangs on the account name, compared without regard to case.
        /// </summary>
        private TBody TakeBack(PlayerSlot slot)
        {
            Lingerer left = null;
            if (!string.IsNullOrEmpty(slot.Account))
            {
                _lingeringFor.TryGetValue(slot.Account, out left);
            }

            var mine = _world.BodyOf(slot);
            // A live own body wins over a lingering one. When both are the same body, it is
            // released so its timer will not unmake it.
            if (mine != null && _world.Alive(mine))
            {
                if (left != null && left.Body == mine)
                {
                    Release(left);
                }
                return mine;
            }
            // A dead lingering body is not released, so its timer still unmakes it when time is
            // up.
            if (left == null || !_world.Alive(left.Body))
            {
                return null;
            }
            // Releasing sets Over, so the linger routine ends without unmaking the body being
            // handed back.
            Release(left);
            return left.Body;
        }

        /// <summary>
        /// Whether the routine holding the token is still the slot's current one and the slot
        /// is still present.
        /// </summary>
        private bool Still(PlayerSlot slot, object token)
        {
            object current;
            // Tokens are compared by reference. Each routine's token is a fresh object.
            return _arriving.TryGetValue(slot, out current) && current == token && _world.Present(slot);
        }

        private void Done(PlayerSlot slot, object token)
        {
            object current;
            if (_arriving.TryGetValue(slot, out current) && current == token)
            {
                _arriving.Remove(slot);
            }
        }

        /// <summary>
        /// A slot stopping playing - removed, not told, because it cannot read any of it. Where
        /// its body still stands, it stays there for a while.
        /// </summary>
        public IEnumerator Left(PlayerSlot slot)
        {
            if (slot == null) return null;
            // Removing the entry cancels any running routine, since its next Still check fails.
            var wasArriving = _arriving.Remove(slot);
            var body = _world.BodyOf(slot);
            // A local slot's body is neither lingered nor unmade. It is left as it is.
            if (body == null || !_world.Exists(body) || slot.IsLocal)
            {
                return null;
            }
            // A slot that leaves mid-arrival has its half-made body removed at once.
            if (wasArriving)
            {
                // Never spawned, so there is nothing of theirs to leave standing.
                _fought.Remove(body);
                _world.Unmake(slot, body);
                return null;
            }

            var lingerer = new Lingerer
            {
                Slot = slot,
                Body = body,
                Until = _world.Now + ModeRules.Linger(slot, Fighting(body)),
            };
            _lingering.Add(lingerer);
            if (!string.IsNullOrEmpty(slot.Account))
            {
                // A later leave by the same account replaces only this index entry. The earlier
                // lingerer stays listed and its timer still runs.
                _lingeringFor[slot.Account] = lingerer;
            }
            // The returned routine must be run. It alone unmakes the body when the time is up.
            return Linger(lingerer);
        }

        private IEnumerator Linger(Lingerer lingerer)
        {
            // Polled once a frame. Over, set by Release or Reset, ends it without unmaking the
            // body.
            while (!lingerer.Over && _world.Now < lingerer.Until)
            {
                yield return null;
            }
            if (lingerer.Over)
            {
                yield break;
            }

            Release(lingerer);
            _fought.Remove(lingerer.Body);
            // The body may already have been destroyed elsewhere while it lingered.
            if (_world.Exists(lingerer.Body))
            {
                _world.Unmake(lingerer.Slot, lingerer.Body);
            }
        }

        private void Release(Lingerer lingerer)
        {
            lingerer.Over = true;
            _lingering.Remove(lingerer);
            var account = lingerer.Slot.Account;
            Lingerer current;
            if (!string.IsNullOrEmpty(account) &&
                _lingeringFor.TryGetValue(account, out current) && current == lingerer)
            {
                _lingeringFor.Remove(account);
            }
        }

        /// <summary>
        /// Who a body belongs with - the slot holding it, else the one that left it standing,
        /// else null.
        /// </summary>
        public PlayerSlot Whose(TBody body)
        {
            if (body == null) return null;
            // A slot now holding the body wins over whoever left it standing.
            var holding = _world.Holding(body);
            if (holding != null)
            {
                return holding;
            }
            foreach (var lingerer in _lingering)
            {
                if (lingerer.Body == body)
                {
                    return lingerer.Slot;
                }
            }
            return null;
        }

        /// <summary>
        /// Who a death was of, for recording it - null when there is no one or the body
        /// announced its own death already.
        /// </summary>
        public PlayerSlot UntoldDeath(TBody body, bool toldItself)
        {
            return toldItself ? null : Whose(body);
        }

        /// <summary>
        /// A body someone fought, remembered with the time it happened.
        /// </summary>
        public void Fought(TBody body)
        {
            if (body == null) return;
            var now = _world.Now;
            // Pruning runs before the insert. A body already remembered simply gets the new time.
            if (_fought.Count >= FoughtPrunedFrom) PruneFights(now);
            _fought[body] = now;
        }

        /// <summary>
        /// Whether a living body is in a fight now or fought lately enough to count.
        /// </summary>
        public bool Fighting(TBody body)
        {
            // A dead body never counts as fighting, whatever is remembered for it.
            if (body == null || !_world.Alive(body)) return false;
            if (_world.InFight(body)) return true;
            float at;
            return _fought.TryGetValue(body, out at) && ModeRules.FoughtLately(at, _world.Now);
        }

        private void PruneFights(float now)
        {
            // Stale keys are collected first, because the dictionary cannot change while it is
            // being enumerated.
            List<TBody> stale = null;
            foreach (var entry in _fought)
            {
                if (!ModeRules.FoughtLately(entry.Value, now))
                {
                    (stale ?? (stale = new List<TBody>())).Add(entry.Key);
                }
            }
            if (stale == null) return;
            foreach (var body in stale)
            {
                _fought.Remove(body);
            }
        }

        /// <summary>Called when the scene is left - a routine crossing the boundary would
        /// otherwise go on to act on bodies it no longer knows anything about.</summary>
        public void Reset()
        {
            // Clearing tokens makes every running routine stop at its next check. Over ends linger
            // routines without unmaking their bodies.
            _arriving.Clear();
            foreach (var lingerer in _lingering)
            {
                lingerer.Over = true;
            }
            _lingering.Clear();
            _lingeringFor.Clear();
            _fought.Clear();
        }

        private sealed class Lingerer
        {
            public PlayerSlot Slot;
            public TBody Body;
            public float Until;
            public bool Over;
        }

        /// <summary>Compares bodies by reference, since Unity overrides equality for its objects.</summary>
        private sealed class ByReference : IEqualityComparer<TBody>
        {
            public bool Equals(TBody a, TBody b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// Identity hash ignoring any override, matching ReferenceEquals above.
            /// </summary>
            public int GetHashCode(TBody body) { return RuntimeHelpers.GetHashCode(body); }
        }
    }
}
