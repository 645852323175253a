using System.Collections.Generic;
using static Core.Enums;
using UnityEngine;
using UnityEngine.Splines;

namespace Player
{
    // A post guards keep: where they stand and which way they look, or the round they walk (its
    // children in order, else a spline on it), when they are on watch and how far they give chase.
    [DisallowMultipleComponent]
    public sealed class GuardPost : MonoBehaviour
    {
        [Tooltip("Stand at the post, or walk a round through its children in order (or along a spline on it).")]
        public Keep duty;

        [Tooltip("Day 6-20, night 20-6. Off watch they go in and rest (the castle's hall, else the nearest house).")]
        public Watch hours;

        [Tooltip("A round walked back the way it came instead of round to its first point again.")]
        public bool thereAndBack;

        [Tooltip("Keeps a gate.")]
        public bool gate;

        [Tooltip("Whose men they are, by the faction's short id. They wear its colours and take its members and "
          + "its allies for their own.")]
        public string faction = "sasov";

        [Tooltip("Who keeps it.")]
        public Tier tier = Tier.Guard;

        [Tooltip("How many men keep it: standing side by side, or spread along the round.")]
        [Range(1, 6)] public int count = 1;

        [Tooltip("Which way they look, standing.")]
        public Dir facing = Dir.Down;

        [Tooltip("How far from the post they go after anybody before they give it up and walk back.")]
        [Min(4)] public float range = 30;

        public static readonly List<GuardPost> All = new List<GuardPost>();
        public static int Version { get; private set; }

        /// <summary>
        /// Version changes on every enable and disable, so code caching All can tell when the set
        /// of posts has changed.
        /// </summary>
        void OnEnable()
        {
            All.Add(this);
            Version++;
        }

        void OnDisable()
        {
            All.Remove(this);
            Version++;
        }

        // Where the round is walked: the post's children in order; otherwise its SplineContainer's
        // own spline, read as points along its length. A round walked there and back comes back
        // through the same points.
        public List<Vector2> Round()
        {
            var round = new List<Vector2>();

            // Child positions are world positions taken each call, so moving a child moves the
            // round.
            for (var i = 0; i < transform.childCount; i++)
                round.Add(transform.GetChild(i).position);

            if (round.Count == 0 && TryGetComponent<SplineContainer>(out var spline)
                && spline.Splines.Count > 0 && spline.Spline.Count >= 2)
            {
                // The spline gets one point per 4 units of length, between 2 and 64. For example,
                // a 30-unit spline gives 8 points.
                var steps = Mathf.Clamp(Mathf.CeilToInt(spline.CalculateLength(0) / 4), 2, 64);
                var closed = spline.Spline.Closed;

                for (var i = 0; i < steps; i++)
                {
                    var p = spline.EvaluatePosition(0,
                        (float)i / (closed ? steps : steps - 1));

                    round.Add(new Vector2(p.x, p.y));
                }
            }

            // Only interior points are walked back, so A B C D becomes A B C D C B and then loops
            // to A. Two points already go back and forth.
            if (thereAndBack && round.Count > 2)
                for (var i = round.Count - 2; i > 0; i--) round.Add(round[i]);

            return round;
        }

        public Vector2 At => (Vector2)transform.position;

        public Vector2 Facing => facing switch
        {
            Dir.Up => Vector2.up,
            Dir.Left => Vector2.left,
            Dir.Right => Vector2.right,
            _ => Vector2.down
        };

        public Vector2 Hours => hours switch
        {
            Watch.Day => new Vector2(6, 20),
            Watch.Night => new Vector2(20, 6),
            _ => new Vector2(0, 24)
        };

        // Where one of them stands, shifting sideways so several do not share a spot
        public Vector2 StandAt(int man)
        {
            var across = new Vector2(-Facing.y, Facing.x);
            // Men 0, 1, 2, 3, 4 stand at 0, +1, -1, +2, -2 steps of 1.3 units, across the facing.
            var spread = ((man + 1) / 2) * (man % 2 == 0 ? -1 : 1);
            return At + across * (spread * 1.3f);
        }

        // How far from the post the guards reach - the furthest point of a patrol's round plus a
        // margin, and never short of `range`.
        public float Reach
        {
            get
            {
                var reach = 0f;
                if (duty == Keep.Patrol)
                    foreach (var point in Round()) reach = Mathf.Max(reach, Vector2.Distance(point, At));

                // Standing posts reach exactly range. Each read of a patrol post rebuilds the
                // round.
                return Mathf.Max(range, reach + 10);
            }
        }

        public enum Keep { Stand, Patrol }

        public enum Tier { Soldier, Guard, Knight }

        public enum Watch { Always, Day, Night }
    }
}
