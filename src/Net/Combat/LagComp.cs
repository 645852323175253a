/*
 * Moves bodies back to where they stood at an earlier server tick so a hit can be judged against
 * them, then puts them back. Record, on the deciding machine, appends each tracked body's position
 * and velocity to its own LagHistory and drops the histories of bodies that are gone. At and
 * AtOwnTime sample those histories. Rewind moves bodies, optionally only those near a corridor, to
 * their sampled spots and keeps each in Moved until the returned Scope is disposed and Restore
 * returns them. Only one rewind can be open at a time, tracked by _rewound.
 */
using System;
using System.Collections.Generic;
using Net.Bodies;
using Net.Replication;
using Player;
using UnityEngine;

namespace Net.Combat
{
    public static class LagComp
    {
        private static readonly Dictionary<Character, LagHistory> Histories = new Dictionary<Character, LagHistory>();
        private static readonly List<Character> Gone = new List<Character>();
        /// <summary>
        /// Each moved body's transform, its position before the rewind, its Rigidbody2D if any, and
        /// that body's position, so Restore can put both back.
        /// </summary>
        private static readonly List<(Transform, Vector3, Rigidbody2D, Vector2)> Moved = new List<(Transform, Vector3, Rigidbody2D, Vector2)>();
        private static bool _rewound;
        private const float BodyReach = 1.5f;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Clear();

        public static void Clear()
        {
            Histories.Clear();
            Moved.Clear();
            _rewound = false;
        }

        internal static void Record()
        {
            if (!Authority.Decides || ReplicationRuntime.Server == null) return;
            double tick = ReplicationRuntime.ServerTickNow;
            if (!(tick > 0)) return;
            bool sword = CombatNet.ServerJudged;
            foreach (Character body in Character.All)
            {
                // All living bodies are tracked when CombatNet.ServerJudged is set; otherwise only
                // those driven by a FollowDriver.
                if (body == null || !body.IsAlive || !sword && !(body.Driver is FollowDriver)) continue;
                if (!Histories.TryGetValue(body, out LagHistory history))
                    Histories.Add(body, history = new LagHistory(192, ReplicationRuntime.TickHz));
                // A FollowDriver body is stored at the server tick of its newest snapshot rather
                // than now; others are stored at the current tick from their Rigidbody2D, or from
                // the transform with no velocity.
                if (body.Driver is FollowDriver fd && fd.HasNewest)
                    history.Add(fd.NewestServerTick, fd.Newest.Position, fd.Newest.Velocity);
                else if (body.TryGetComponent(out Rigidbody2D body2))
                    history.Add(tick, body2.position, body2.linearVelocity);
                else
                    history.Add(tick, body.transform.position, Vector2.zero);
            }
            // A history is dropped when its body is destroyed, or when it has nothing newer than
            // TickHz ticks (one second) back and the body is dead or not on a FollowDriver.
            // Removal waits for Gone because a Dictionary cannot be changed while it is
            // enumerated.
            double gone = tick - ReplicationRuntime.TickHz;
            foreach ((Character body, LagHistory history) in Histories)
                if (body == null || !(history.Newest > gone) && (!body.IsAlive || !(body.Driver is FollowDriver))) Gone.Add(body);
            foreach (Character body in Gone) Histories.Remove(body);
            Gone.Clear();
        }

        public static bool At(Character body, double tick, out Vector2 at) => At(body, tick, out at, out _);

        public static bool At(Character body, double tick, out Vector2 at, out Vector2 velocity)
        {
            // On false, at still holds the body's current position (zero for null) and velocity is
            // zero.
            at = body != null ? (Vector2)body.transform.position : Vector2.zero;
            velocity = Vector2.zero;
            if (body == null || !Histories.TryGetValue(body, out LagHistory history) || !history.Sample(tick, out Vector2 sampled, out Vector2 moving)) return false;
            at = sampled;
            velocity = moving;
            return true;
        }

        public static bool AtOwnTime(Character body, double ownerTick, out Vector2 at)
        {
            double spoken = 0;
            if (body != null && body.Driver is FollowDriver)
            {
                PlayerSlot who = Roster.ByBody(body);
                // The owner's tick is moved forward by half the round trip, capped at 0.25 s, then
                // turned into ticks: RttMs 200 at 60 Hz gives 0.1 × 60 = 6 ticks.
                spoken = (who != null && who.RttMs > 0 ? Mathf.Min(who.RttMs / 2000f, 0.25f) : 0f) * ReplicationRuntime.TickHz;
            }
            return At(body, ownerTick + spoken, out at, out _);
        }

        public static double Clamp(double tick)
        {
            // Limits a tick to the last quarter second. With now at 1000 and 60 Hz, old is 985, so
            // 990 stays, 900 becomes 985, 1010 becomes 1000, and NaN becomes now.
            double now = ReplicationRuntime.ServerTickNow, old = now - 0.25f * ReplicationRuntime.TickHz;
            return double.IsNaN(tick) ? now : Math.Max(old, Math.Min(now, tick));
        }

        public static Scope Rewind(double tick, Character keep) => Rewind(tick, keep, false, default, default, 0f);

        /// <summary>Same, but only the bodies the effect can reach: within the corridor reach plus the body radius of it, at the tick and now.</summary>
        public static Scope Rewind(double tick, Character keep, Vector2 from, Vector2 to, float reach) => Rewind(tick, keep, true, from, to, reach);

        public static bool Near(Vector2 p, Vector2 from, Vector2 to, float reach)
        {
            Vector2 d = to - from;
            float len = d.sqrMagnitude;
            // t is p projected onto the segment and clamped to its ends, so this measures the
            // distance to the segment itself; a zero-length segment measures the distance to from.
            float t = len > 1e-9f ? Mathf.Clamp01(Vector2.Dot(p - from, d) / len) : 0f;
            return (from + d * t - p).sqrMagnitude <= reach * reach;
        }

        private static Scope Rewind(double tick, Character keep, bool near, Vector2 from, Vector2 to, float reach)
        {
            // A second rewind while one is open, or any rewind on a machine that does not decide,
            // gets a default Scope whose Dispose does nothing.
            if (_rewound || !Authority.Decides) return default;
            _rewound = true;
            tick = Clamp(tick);
            // BodyReach widens the corridor by a body's own radius.
            reach = Mathf.Max(0f, reach) + BodyReach;
            foreach ((Character body, LagHistory history) in Histories)
            {
                if (body == null || body == keep || !body.IsAlive || !history.Sample(tick, out Vector2 at)) continue;
                Transform t = body.transform;
                Vector3 now = t.position;
                // Bodies whose sampled spot is under a hundredth of a unit from now stay put. In
                // corridor mode, so do bodies far from it both at the tick and now.
                if (((Vector2)now - at).sqrMagnitude < 0.0001f || near && !Near(at, from, to, reach) && !Near(now, from, to, reach)) continue;
                Rigidbody2D body2 = body.TryGetComponent(out Rigidbody2D z) ? z : null;
                Moved.Add((t, now, body2, body2 != null ? body2.position : (Vector2)now));
                t.position = new Vector3(at.x, at.y, now.z);
            }
            // Pushes the new transforms into the physics world so queries inside the scope see the
            // rewound positions.
            if (Moved.Count > 0) Physics2D.SyncTransforms();
            // The Scope is active even when nothing moved, so disposing it still clears _rewound.
            return new Scope(true);
        }

        public readonly struct Scope : System.IDisposable
        {
            private readonly bool _active;
            public Scope(bool active) { _active = active; }
            public void Dispose() { if (_active) Restore(); }
        }

        private static void Restore()
        {
            if (!_rewound) return;
            // Transforms are restored in reverse order and synced, then each Rigidbody2D is given
            // its remembered position.
            for (int i = Moved.Count - 1; i >= 0; i--) if (Moved[i].Item1 != null) Moved[i].Item1.position = Moved[i].Item2;
            if (Moved.Count > 0) Physics2D.SyncTransforms();
            foreach ((Transform t, _, Rigidbody2D body, Vector2 home) in Moved) if (t != null && body != null) body.position = home;
            Moved.Clear();
            _rewound = false;
        }
    }
}
