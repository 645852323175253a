using UnityEngine;

namespace Animals
{
    /// <summary>
    /// What an animal is doing for someone: come here, stay here a while, walk
    /// behind them.
    ///
    /// One record, read by whichever driver the animal has. Wanting it, the goal it
    /// gives, and deciding it is done are this.
    /// </summary>
    public struct AnimalErrand
    {
        public enum Kind : byte
        {
            None,
            /// <summary>Walk to the ground point, settle there, and be done.</summary>
            Visit,
            /// <summary>Stand still where it is, and be done.</summary>
            Hold,
            /// <summary>Walk behind <see cref="Leader"/>, and keep doing it.</summary>
            Follow
        }

        /// <summary>What the driver does with it from now.</summary>
        public enum Step : byte
        {
            /// <summary>It is done - the driver drops it and carries on as it was;</summary>
            Over,
            /// <summary>Walk towards the goal the driver was given;</summary>
            Go,
            /// <summary>Walk, and let whoever it is following know it is falling behind;</summary>
            Hurry,
            /// <summary>Stand still - beside the leader, or where it is;</summary>
            Stand,
            /// <summary>Forage where it stands, for the rest of the errand;</summary>
            Eat,
            /// <summary>Sit, for the rest of the errand.</summary>
            Sit
        }

        /// <summary>
        /// A default record is None: it is not Busy, and Next answers Over.
        /// </summary>
        public Kind What;

        /// <summary>Where a Visit is walked to.</summary>
        public Vector2 At;

        /// <summary>How long a Visit settles once there.</summary>
        public float Stay;

        /// <summary>When a Visit or a Hold is over.</summary>
        public float Until;

        /// <summary>Who a Follow is behind. A null leader is a stopped follow.</summary>
        public Transform Leader;

        /// <summary>A Visit's settle spent sitting rather than foraging.</summary>
        public bool Sit;

        /// <summary>Whether a Visit has reached the point - it is over when the
        /// settle is.</summary>
        public bool Arrived;

        /// <summary>True while something for someone is in hand.</summary>
        public bool Busy => What != Kind.None;

        /// <summary>Whether a Follow has someone to keep - a nil leader is a
        /// follow nobody is doing, and a driver should not act on it.</summary>
        public bool Led => What == Kind.Follow && Leader != null;

        /// <summary>
        /// An errand to walk to a ground point and then be done - it settles there
        /// for the stay it was given. Sit keeps it seated there rather than foraging.
        /// </summary>
        public static AnimalErrand VisitTo(Vector2 ground, float stay, bool sit = false)
            => new()
            {
                What = Kind.Visit, At = ground, Stay = Mathf.Max(0.5f, stay),
                Until = Time.time + Mathf.Max(0.5f, stay) + 25f, Sit = sit
            };

        /// <summary>An errand to stand still for a while.</summary>
        public static AnimalErrand HoldFor(float seconds)
            => new() { What = Kind.Hold, Until = Time.time + Mathf.Max(0.2f, seconds) };

        /// <summary>An errand to walk behind someone - and keep doing it.</summary>
        public static AnimalErrand FollowBehind(Transform leader)
            => new() { What = Kind.Follow, Leader = leader, Until = float.MaxValue };

        /// <summary>
        /// What to do about it this frame - stand, walk there, wait, walk behind
        /// someone. Goal only matters while the answer is to go.
        /// </summary>
        public Step Next(Vector2 at, float radius, out Vector2 goal)
        {
            // The goal defaults to the animal's own position, so any step other than Go or Hurry
            // hands back where it stands.
            goal = at;
            switch (What)
            {
                case Kind.Hold:
                    return Time.time >= Until ? Step.Over : Step.Stand;

                case Kind.Follow:
                    if (Leader == null)
                        return Step.Over;
                    Vector2 app = Fowl.Ground(Leader.position);
                    Vector2 off = at - app;
                    float far = off.magnitude;
                    // This check changes the struct itself. Call Next on the stored field, not on
                    // a copy, or Arrived and Until are lost.
                    if (far <= 1.1f + radius)
                        return Step.Stand;
                    // The stand distance (1.1 + radius) is larger than the goal distance (0.75 +
                    // radius). For radius 0.4 it stands within 1.5 and is sent to 1.15, on its own
                    // side of the leader. If it sits exactly on the leader, it goes below instead
                    // of dividing by zero.
                    goal = app + (far > 0.0001f ? off / far : Vector2.down) * (0.75f + radius);
                    // The hurry threshold of 2.5 is a fixed distance and does not grow with
                    // radius.
                    return far > 2.5f ? Step.Hurry : Step.Go;

                case Kind.Visit:
                    // Before arrival, Until is the deadline set by VisitTo: the stay (at least
                    // 0.5) plus 25 s. For example, a stay of 3 starting at time 100 must arrive by
                    // 128.
                    if (!Arrived)
                    {
                        // A visit that runs out of time before it arrives is dropped.
                        if (Time.time >= Until)
                            return Step.Over;
                        // The arrival tolerance is 0.2 + 0.6 × radius. For radius 0.5 that is 0.5.
                        if (Vector2.Distance(at, At) <= 0.2f + radius * 0.6f)
                        {
                            Arrived = true;
                            // Until is re-based here, so the stay counts from arrival rather than
                            // from when the errand was given.
                            Until = Time.time + Stay;
                            return Sit ? Step.Sit : Step.Eat;
                        }
                        goal = At;
                        return Step.Go;
                    }
                    // And one that has arrived is dropped the moment its time is up.
                    if (Time.time >= Until)
                        return Step.Over;
                    return Sit ? Step.Sit : Step.Eat;

                default:
                    return Step.Over;
            }
        }
    }
}
