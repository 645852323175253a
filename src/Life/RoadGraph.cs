using System.Collections.Generic;
using UnityEngine;

namespace Life
{
    /// <summary>
    /// How to walk from one building to another by the lanes, not in a straight line through the
    /// walls: points in, a route and a distance out.
    /// </summary>
    public sealed class RoadGraph
    {
        private readonly List<Vector2> _points = new List<Vector2>();
        private readonly List<List<(int to, float len)>> _links = new List<List<(int, float)>>();

        /// <param name="lanes">One polyline per lane, the points in walking order.</param>
        /// <param name="joinWithin">Points of two lanes are the same point when they are this close (the sheets' points are floats of a tile spacing, not equal).</param>
        public RoadGraph(IEnumerable<Vector2[]> lanes, float joinWithin = 6f)
        {
            // Each lane's points in order, each linked to the one before it.
            var laneOf = new List<int>();
            int lane = 0;
            foreach (var way in lanes ?? System.Array.Empty<Vector2[]>())
            {
                // A null or empty lane is skipped and uses up no lane number.
                if (way == null || way.Length == 0) continue;
                for (int i = 0; i < way.Length; i++)
                {
                    _points.Add(way[i]);
                    // Room for two lane neighbours and one join.
                    _links.Add(new List<(int, float)>(3));
                    laneOf.Add(lane);
                    if (i > 0) Link(_points.Count - 2, _points.Count - 1);
                }
                lane++;
            }

            // Walking between two lanes: points of different lanes this close to each other are joined.
            float joinSqr = Mathf.Max(1f, joinWithin);
            var grid = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < _points.Count; i++)
            {
                var cell = (Mathf.FloorToInt(_points[i].x / joinSqr), Mathf.FloorToInt(_points[i].y / joinSqr));
                if (!grid.TryGetValue(cell, out var list)) grid[cell] = list = new List<int>(2);
                list.Add(i);
            }
            // Compared squared, e.g. 6 tiles gives 36.
            float joinSqrF = joinWithin * joinWithin;
            for (int i = 0; i < _points.Count; i++)
            {
                int cx = Mathf.FloorToInt(_points[i].x / joinSqr), cy = Mathf.FloorToInt(_points[i].y / joinSqr);
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (!grid.TryGetValue((cx + dx, cy + dy), out var near)) continue;
                    foreach (var j in near)
                    {
                        // j > i links each pair once. Points of the same lane are linked only to
                        // the ones next to them.
                        if (j <= i || laneOf[j] == laneOf[i]) continue;
                        if ((_points[j] - _points[i]).sqrMagnitude > joinSqrF) continue;
                        Link(i, j);
                    }
                }
            }
        }

        private void Link(int a, int b)
        {
            float len = Vector2.Distance(_points[a], _points[b]);
            _links[a].Add((b, len));
            // Links go both ways, so a route can be walked in either direction.
            _links[b].Add((a, len));
        }

        public int Count => _points.Count;

        /// <summary>The node nearest to this point, and how far away it is.</summary>
        public int Nearest(Vector2 at, out float distance)
        {
            int best = -1;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < _points.Count; i++)
            {
                float sqr = (_points[i] - at).sqrMagnitude;
                // On a tie the earlier point wins.
                if (sqr >= bestSqr) continue;
                bestSqr = sqr; best = i;
            }
            // With no points at all, -1 is returned and the distance is infinite.
            distance = best >= 0 ? Mathf.Sqrt(bestSqr) : float.PositiveInfinity;
            return best;
        }

        /// <summary>
        /// The road from one point to another: from <paramref name="from"/> to the nearest lane,
        /// along it, and to <paramref name="to"/>. Just the two ends, a straight line, when either
        /// end is off the road (more than <paramref name="offRoad"/> from it) or there is no way.
        /// </summary>
        /// <param name="into">Cleared and filled with the points to stand on, in order, first and last included.</param>
        /// <returns>Whether the route follows the road rather than falling back to the straight line.</returns>
        public bool Route(Vector2 from, Vector2 to, List<Vector2> into, float offRoad = 60f)
        {
            into.Clear();
            int start = Nearest(from, out float toStart);
            int finish = Nearest(to, out float toFinish);
            if (start < 0 || finish < 0 || toStart > offRoad || toFinish > offRoad || !Shortest(start, finish, out var chain))
            {
                into.Add(from);
                into.Add(to);
                return false;
            }
            // The route always starts and ends at the asked points. When both are nearest the same
            // node, the chain is that single node.
            into.Add(from);
            foreach (int i in chain) into.Add(_points[i]);
            into.Add(to);
            return true;
        }

        private bool Shortest(int from, int goal, out List<int> chain)
        {
            chain = new List<int>();
            int n = _points.Count;
            var dist = new float[n];
            var came = new int[n];
            for (int i = 0; i < n; i++) { dist[i] = float.PositiveInfinity; came[i] = -1; }
            dist[from] = 0f;

            // A sorted set stands in for a priority queue: an entry is removed and added again when its distance drops.
            var open = new SortedSet<(float dist, int node)> { (0f, from) };
            while (open.Count > 0)
            {
                var (d, node) = open.Min;
                open.Remove((d, node));
                // The goal is final once it is taken off the set, so the search stops there.
                if (node == goal) break;
                // An entry whose distance has since dropped is passed over.
                if (d > dist[node]) continue;
                foreach (var (next, len) in _links[node])
                {
                    float through = d + len;
                    if (through >= dist[next]) continue;
                    // The set is ordered by (distance, node), so the old entry can only be removed
                    // by its exact old distance.
                    if (!float.IsPositiveInfinity(dist[next])) open.Remove((dist[next], next));
                    dist[next] = through;
                    came[next] = node;
                    open.Add((through, next));
                }
            }
            if (float.IsPositiveInfinity(dist[goal])) return false;
            // The start's came is -1, which ends the walk back.
            for (int at = goal; at >= 0; at = came[at]) chain.Add(at);
            chain.Reverse();
            return true;
        }

        /// <summary>The length of the polyline, in the same units as its points.</summary>
        public static float Length(IReadOnlyList<Vector2> way)
        {
            float length = 0f;
            for (int i = 1; i < way.Count; i++) length += Vector2.Distance(way[i - 1], way[i]);
            return length;
        }

        /// <summary>The point this far (as a fraction 0–1 of the polyline's length) along it, and the index of the leg it falls in.</summary>
        public static Vector2 Along(IReadOnlyList<Vector2> way, float fraction, out int next)
        {
            next = 0;
            if (way == null || way.Count == 0) return default;
            // At or before the start, next is 1, or 0 when there is a single point.
            if (way.Count == 1 || fraction <= 0f) { next = System.Math.Min(1, way.Count - 1); return way[0]; }

            float total = Length(way);
            // Fractions above 1 count as 1. Example: (0,0),(3,0),(3,4) is 7 long, so 0.5 is 3.5
            // in, giving (3,0.5) with next = 2.
            float left = Mathf.Clamp01(fraction) * total;
            for (int i = 1; i < way.Count; i++)
            {
                float leg = Vector2.Distance(way[i - 1], way[i]);
                if (left <= leg)
                {
                    next = i;
                    // A leg of no length gives its end point.
                    return leg > 0f ? Vector2.Lerp(way[i - 1], way[i], left / leg) : way[i];
                }
                left -= leg;
            }
            // Rounding can leave a little distance over after the last leg; that still counts as
            // the end.
            next = way.Count - 1;
            return way[way.Count - 1];
        }

        /// <summary>The same polyline cut so no two points are further apart than <paramref name="every"/>, the ends kept.</summary>
        public static List<Vector2> Thinned(IReadOnlyList<Vector2> way, float every)
        {
            var into = new List<Vector2>();
            if (way == null || way.Count == 0) return into;
            into.Add(way[0]);
            float run = 0f;
            // Inner points are dropped until the distance walked since the last kept one reaches
            // every. With points at x = 0,2,4,6,8,10 and every = 5, it keeps 0, 6 and 10.
            for (int i = 1; i < way.Count - 1; i++)
            {
                run += Vector2.Distance(way[i - 1], way[i]);
                if (run < every) continue;
                into.Add(way[i]);
                run = 0f;
            }
            // A single point is not added twice.
            if (way.Count > 1) into.Add(way[way.Count - 1]);
            return into;
        }
    }
}
