using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// Keeps bodies apart where the physics engine does not: shields against other bodies, and
    /// Players against each other in an online session. Also holds tied bodies together.
    [DefaultExecutionOrder(1000)]
    public class BodyPress : MonoBehaviour
    {
        /// <summary>
        /// Each Entry owns Shapes[from] to Shapes[from + count - 1]. Its reach is the radius around
        /// its position that covers all those shapes. Only entries with runHere are pushed by this
        /// machine; the others are still gathered so that bodies which are pushed can meet them.
        /// </summary>
        struct Entry { public Character body; public bool runHere, player; public int from, count; public Vector2 at; public float reach; }
        static readonly List<Entry> Entries = new List<Entry>();

        // Each body gets a circle at its pivot with its own radius; a shield adds a stadium across its
        // front. Shapes are stored in Entry order, each Entry pointing at its own run.
        struct Shape { public Vector2 a, b; public float r; public bool shield; }
        static readonly List<Shape> Shapes = new List<Shape>();
        // The normal of each contact the current body was pushed along, read back to damp its velocity.
        static readonly List<Vector2> Normals = new List<Vector2>();

        /// <summary>
        /// With Press at 0.3, a closing speed of -2 along a contact normal is damped to -0.6.
        /// </summary>
        private const float Press = 0.3f;      // share of the motion into a contact that is kept
        private const float SprintPress = 0.5f; // share of it kept while the body sprints
        private const float MostStep = 0.04f;  // deepest the correction moves a body in one tick

        static BodyPress _runner;
        static int _shielded, _players;

        // Bodies tied together with slack: each tick a tie pulls either body back toward the other
        // when they are farther apart than its length.
        struct Tied { public Character a, b; public float length, until; }
        static readonly List<Tied> Ties = new List<Tied>();
        // Slack added to a tie's length when it is made, world units.
        private const float TieSlack = 0.08f;

        /// Tie one body to another at its current distance plus TieSlack, for seconds.
        /// A new tie between the same pair replaces the old one, and a tie of a body to itself does nothing.
        public static void Tie(Character a, Character b, float seconds)
        {
            // A null body, a tie to itself, or a zero or negative duration adds nothing and leaves
            // any existing tie in place.
            if (a == null || b == null || a == b || seconds <= 0f) return;
            // Matches the pair in either order, so one pair never holds two ties.
            Ties.RemoveAll(t => (t.a == a && t.b == b) || (t.a == b && t.b == a));
            Ties.Add(new Tied { a = a, b = b, length = Vector2.Distance(a.transform.position, b.transform.position) + TieSlack, until = Time.time + seconds });
        }

        /// <summary>
        /// Builds the single runner before the first scene loads and keeps it across scene loads.
        /// The check on _runner stops a second one being made.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Make()
        {
            if (_runner != null) return;
            var go = new GameObject("Body Press");
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<BodyPress>();
        }

        /// <summary>
        /// DefaultExecutionOrder(1000) makes this FixedUpdate run after scripts with a lower order
        /// have moved their bodies this tick.
        /// </summary>
        void FixedUpdate() { using (Environment.BuildTimes.Time("Crowd press")) FixedUpdateTimed(); }
        void FixedUpdateTimed()
        {
            Gather();
            // The pass runs only while a shield is out or more than one Player is in an online session.
            if (AnyToKeepApart(_shielded, _players, Net.Authority.Online))
            {
                Bin();
                for (int i = 0; i < Entries.Count; i++)
                    if (Entries[i].runHere) Resolve(i);
            }
            // Ties are held every tick, even when the crowd pass is skipped.
            Hold();
        }

        /// Whether the crowd pass has anything to keep apart this tick.
        public static bool AnyToKeepApart(int shielded, int players, bool online)
        {
            return shielded > 0 || (players > 1 && online);
        }

        /// Whether a pair of bodies is checked at all: two Players online, or either body carrying more than its own circle.
        public static bool PairMatters(bool bothPlayersOnline, int shapesA, int shapesB)
        {
            return bothPlayersOnline || shapesA > 1 || shapesB > 1;
        }

        static void Hold()
        {
            // Walks backwards so that RemoveAt does not skip the next tie.
            for (int i = Ties.Count - 1; i >= 0; i--)
            {
                var tie = Ties[i];
                if (Time.time >= tie.until || tie.a == null || tie.b == null || !tie.a.IsAlive || !tie.b.IsAlive) { Ties.RemoveAt(i); continue; }
                // Both ends are pulled. Each closes half the excess, capped at MostStep: at
                // distance 1.2 with length 1.0, each moves 0.04 instead of 0.1.
                Pull(tie.a, tie.b, tie.length);
                Pull(tie.b, tie.a, tie.length);
            }
        }

        static void Pull(Character body, Character other, float length)
        {
            // Only a dynamic, unmounted body this machine moves itself is pulled; any velocity carrying
            // it further away from the other is removed.
            if (body.NetMode == Net.BodyMode.Puppet || body.rb == null || body.rb.bodyType != RigidbodyType2D.Dynamic || body.Mounted) return;
            var to = (Vector2)other.transform.position - body.rb.position;
            float dist = to.magnitude;
            // Inside the tie's length nothing happens. A near-zero distance is skipped so the
            // division below cannot blow up.
            if (dist <= length || dist < 0.0001f) return;
            var n = to / dist;
            body.rb.position += n * Mathf.Min((dist - length) * 0.5f, MostStep);
            float closing = Vector2.Dot(body.rb.linearVelocity, n);
            // n points toward the other body, so a negative dot product is motion away from it.
            // That component is removed entirely.
            if (closing < 0f) body.rb.linearVelocity -= n * closing;
        }

        static void Gather()
        {
            Entries.Clear(); Shapes.Clear(); _shielded = _players = 0;
            foreach (var b in Character.All)
            {
                // Dead, mounted, unsimulated or fallen bodies neither push nor get pushed.
                if (b == null || !b.isActiveAndEnabled || !b.IsAlive || b.Mounted || b.rb == null || !b.rb.simulated) continue;
                if (b.TryGetComponent<FallOver>(out var fall) && fall.IsDown) continue;
                var at = b.rb.position;
                var entry = new Entry { body = b, at = at, from = Shapes.Count, player = b is PlayerMovement, runHere = b.NetMode != Net.BodyMode.Puppet && b.rb.bodyType == RigidbodyType2D.Dynamic };
                Shapes.Add(new Shape { a = at, b = at, r = b.Radius });
                entry.reach = b.Radius;
                // A shield rides in front of the body, so the body's reach is padded out to cover it.
                var shield = Shield.On(b);
                if (shield != null && shield.front != null)
                {
                    // A near-zero Outward cannot be normalised, so the shield is then placed
                    // straight down.
                    var outward = shield.Outward.sqrMagnitude > 0.01f ? shield.Outward.normalized : Vector2.down;
                    var mid = at + outward * (shield.Raised ? shield.raisedOut : shield.carriedOut);
                    // The shield's half-width comes from the front's bounds extent times the world
                    // x scale, and lies at right angles to outward.
                    var arm = new Vector2(-outward.y, outward.x) * (shield.front.bounds.extents.x * Mathf.Abs(shield.transform.lossyScale.x));
                    Shapes.Add(new Shape { a = mid - arm, b = mid + arm, r = ShieldThick, shield = true });
                    // For example, a shield centre 0.4 out with a 0.3 arm gives a reach of 0.4 +
                    // 0.3 + 0.05 = 0.75, if that exceeds the body radius.
                    entry.reach = Mathf.Max(entry.reach, (mid - at).magnitude + arm.magnitude + ShieldThick);
                }
                entry.count = Shapes.Count - entry.from;
                _shielded += entry.count > 1 ? 1 : 0; _players += entry.player ? 1 : 0;
                Entries.Add(entry);
            }
        }

        /// Half a shield's thickness either side of its line, world units.
        const float ShieldThick = 0.05f;

        // A hash of cells holding Entry indices, rebuilt each tick, its cells twice the largest reach
        // so a body need only look in the cells around its own.
        static float _cell = 1f;
        static readonly Dictionary<long, int> CellHead = new Dictionary<long, int>();
        static readonly List<int> CellNext = new List<int>();
        /// <summary>
        /// Places x in the high 32 bits. y is cast to uint so that a negative y does not
        /// sign-extend over x.
        /// </summary>
        static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

        static void Bin()
        {
            CellHead.Clear(); CellNext.Clear();
            // Reach starts at 0.5, so a cell is never smaller than 1 unit.
            float reach = 0.5f;
            foreach (var e in Entries) reach = Mathf.Max(reach, e.reach);
            // Two entries can only interact within a.reach + b.reach, which is at most twice the
            // largest reach. That is one cell, so the 3×3 block around a body finds every
            // candidate.
            _cell = reach * 2f;
            for (int e = 0; e < Entries.Count; e++)
            {
                var p = Entries[e].at;
                long key = Key(Mathf.FloorToInt(p.x / _cell), Mathf.FloorToInt(p.y / _cell));
                // A linked list per cell: CellNext[e] holds the cell's previous head, and -1 ends
                // the chain.
                CellNext.Add(CellHead.TryGetValue(key, out int head) ? head : -1);
                CellHead[key] = e;
            }
        }

        static void Resolve(int index)
        {
            // Every overlapping contact adds half its overlap along its normal; the sum is capped at
            // MostStep, and the velocity into each contact is damped.
            var a = Entries[index];
            Vector2 push = Vector2.zero;
            Normals.Clear();
            int cx = Mathf.FloorToInt(a.at.x / _cell), cy = Mathf.FloorToInt(a.at.y / _cell);
            for (int gx = cx - 1; gx <= cx + 1; gx++)
                for (int gy = cy - 1; gy <= cy + 1; gy++)
                {
                    if (!CellHead.TryGetValue(Key(gx, gy), out int head)) continue;
                    for (int e = head; e >= 0; e = CellNext[e])
                    {
                        if (e == index) continue;
                        var b = Entries[e];
                        // This cheap reach test rejects distant pairs before any shapes are
                        // compared.
                        if ((b.at - a.at).sqrMagnitude > (a.reach + b.reach) * (a.reach + b.reach)) continue;
                        bool shared = a.player && b.player && Net.Authority.Online;
                        if (!PairMatters(shared, a.count, b.count)) continue;
                        if (Environment.Levels.Apart(a.body, b.body)) continue;
                        for (int i = a.from; i < a.from + a.count; i++)
                            for (int j = b.from; j < b.from + b.count; j++)
                        {
                            var pa = Shapes[i]; var pb = Shapes[j];
                            // Two plain circles meet only between Players online; a shield meets anything.
                            if (!(pa.shield || pb.shield || shared)) continue;
                            Closest(pa.a, pa.b, pb.a, pb.b, out var ca, out var cb);
                            var d = ca - cb;
                            float dist = d.magnitude;
                            float overlap = pa.r + pb.r - dist;
                            if (overlap <= 0f) continue;
                            // If the closest points coincide, the pushing direction comes from the
                            // body centres. If those also coincide, it falls back to +x.
                            var n = dist > 0.0001f ? d / dist
                                : (a.at - b.at).sqrMagnitude > 1e-8f ? (a.at - b.at).normalized : Vector2.right;
                            // Only half the overlap is taken, because the other body, when it runs
                            // here, pushes itself the other half.
                            push += n * (overlap * 0.5f);
                            Normals.Add(n);
                        }
                    }
                }
            if (Normals.Count == 0) return;
            var rb = a.body.rb;
            if (push.sqrMagnitude > MostStep * MostStep) push = push.normalized * MostStep;
            rb.position += push;
            float press = a.body.IsSprinting ? SprintPress : Press;
            var v = rb.linearVelocity;
            foreach (var n in Normals)
            {
                float closing = Vector2.Dot(v, n);
                // Only velocity into a contact is damped. Velocity sliding along it or moving away
                // is kept.
                if (closing < 0f) v -= n * (closing * (1f - press));
            }
            rb.linearVelocity = v;
        }

        /// Closest pair of points between two segments (Ericson), handling degenerate — i.e. point — segments.
        static void Closest(Vector2 p1, Vector2 q1, Vector2 p2, Vector2 q2, out Vector2 c1, out Vector2 c2)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
            float a = Vector2.Dot(d1, d1), e = Vector2.Dot(d2, d2), f = Vector2.Dot(d2, r);
            float s, t;
            // Both segments are points, so the points themselves are the answer.
            if (a <= 1e-8f && e <= 1e-8f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-8f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector2.Dot(d1, r);
                if (e <= 1e-8f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector2.Dot(d1, d2), denom = a * e - b * b;
                    // Near-parallel segments give a denominator near zero. s is then fixed at 0
                    // and t is found from it.
                    s = denom > 1e-8f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    // If t falls outside the segment, it is clamped and s is recomputed for that
                    // end.
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
    }
}
