using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WorldLight;

namespace Environment
{
    // How covered a place is - from 0 in the open to 1 under a roof.
    //
    // Two ways to ask:
    //   - At(at) looks at the height volumes near one place.
    //   - Field lays a whole area out once - which cells are inside a volume and how
    //     high the roof over each stands - and then answers with lookups.
    //
    // Both look the same way: eight directions around the spot, a few steps out on
    // each, and the nearest roof found in each direction counts towards the total.
    public static class Shelter
    {
        /// <summary>
        /// Kept just above the farthest step, 1.25, so the gathered volumes reach every point the
        /// walk below looks at.
        /// </summary>
        const float Reach = 1.3f;
        /// <summary>
        /// Shared scratch list refilled by every At and by Field.Building; what it holds only lasts
        /// until the next such call.
        /// </summary>
        static readonly List<HeightVolume> Near = new List<HeightVolume>();
        static readonly Vector2[] Round =
        {
            new Vector2( 1f, 0f), new Vector2( 0.71f,  0.71f), new Vector2(0f,  1f), new Vector2(-0.71f,  0.71f),
            new Vector2(-1f, 0f), new Vector2(-0.71f, -0.71f), new Vector2(0f, -1f), new Vector2( 0.71f, -0.71f),
        };
        /// <summary>
        /// Nearest first, because each direction stops at the first step that finds a roof. Their
        /// weights, 1 - step/1.4, come to about 0.86, 0.68, 0.43 and 0.11.
        /// </summary>
        static readonly float[] Steps = { 0.2f, 0.45f, 0.8f, 1.25f };

        // Standing inside a ground-level volume itself counts as open; otherwise the
        // roofs found around the point add up to how sheltered it is.
        public static float At(Vector2 at)
        {
            HeightVolume.Near(at, Reach, Near);
            if (Near.Count == 0) return 0f;

            // Inside a wall itself? Then it is not under a roof.
            for (int i = Near.Count - 1; i >= 0; i--)
            {
                HeightVolume v = Near[i];
                if (v == null || !v.isActiveAndEnabled || v.OnBody || v.ignoredByHits) continue;
                // Only ground-level volumes, with a base at or below 0.01, count here and in the
                // walk.
                if (v.baseHeight > 0.01f) continue;
                if (v.Contains(at)) return 0f;
            }

            float shelter = 0f;
            foreach (Vector2 round in Round)
            {
                float seen = 0f;
                // At the first step that hits, the best of all volumes there is kept and the
                // farther steps are never tried.
                for (int i = 0; i < Steps.Length && seen <= 0f; i++)
                {
                    // The vertical reach is 70% of the horizontal: straight up, the last step
                    // looks 0.875 out rather than 1.25.
                    Vector2 look = at + new Vector2(round.x, round.y * 0.7f) * Steps[i];
                    for (int v = 0; v < Near.Count; v++)
                    {
                        HeightVolume wall = Near[v];
                        if (wall == null || !wall.isActiveAndEnabled) continue;
                        if (wall.OnBody || wall.ignoredByHits) continue;
                        if (wall.baseHeight > 0.01f) continue;
                        if (wall.height < 0.3f) continue; // too low to say there's a roof
                        if (!wall.Contains(look)) continue;
                        float w = 1f - (Steps[i] / 1.4f);
                        // A 0.7-high roof at step 0.45 gives 0.68 × 0.5 = 0.34; roofs 1.4 or
                        // taller count in full.
                        seen = Mathf.Max(seen, w * Mathf.Clamp01(wall.height / 1.4f));
                    }
                }
                shelter += seen;
            }
            // One direction gives at most about 0.86, so cover is full once the directions add to
            // 3, e.g. four tall roofs right beside the spot.
            return Mathf.Clamp01(shelter / 3f);
        }

        // The same test laid out once over an area, so every question after it is a
        // lookup. The volumes that can never count are skipped once while the grid is
        // built, and every question after answers out of arrays.
        public sealed class Field
        {
            const float Size = 0.0625f;                      // one cell
            float[] _tall = new float[0];                     // one per cell: how high the roof over it stands, 0 none
            bool[] _inside = new bool[0];                    // one per cell: inside a volume's footprint
            Rect _area;
            Vector2 _origin;
            int _w, _h;
            readonly List<Vector3Int> _runs = new List<Vector3Int>();
            readonly List<HeightVolume> Taken = new List<HeightVolume>();
            readonly List<float> _spans = new List<float>();

            public void Build(Rect area)
            {
                // Each yield it meets is simply stepped past, so the whole map is laid out before
                // this returns.
                IEnumerator run = Building(area); // outside anything - it just runs start to end
                while (run.MoveNext()) { }
            }

            // The same map out of footprints already gathered; only those that shelter
            // take part.
            public void BuildFrom(Rect area, List<HeightVolume.Footprint> standing)
            {
                _area = area;
                // The same 1.5 margin on each side as Building, hence the +3; lookups rely on both
                // laying the grid out alike.
                _origin = area.min - Vector2.one * 1.5f;
                _w = Mathf.CeilToInt((area.width + 3f) / Size);
                _h = Mathf.CeilToInt((area.height + 3f) / Size);
                int cells = _w * _h;
                // The arrays only grow. When reused, only the first `cells` entries are cleared;
                // the rest lie beyond w × h, where Index never reaches.
                if (_tall.Length < cells) { _tall = new float[cells]; _inside = new bool[cells]; }
                else
                {
                    System.Array.Clear(_tall, 0, cells);
                    System.Array.Clear(_inside, 0, cells);
                }
                Vector2 step = new Vector2(Size, Size);
                foreach (HeightVolume.Footprint f in standing)
                {
                    // This one flag stands in for the per-volume checks Building makes.
                    if (!f.shelters) continue;
                    f.Runs(_origin, step, _w, _h, _runs, _spans);
                    // Too low to roof anything over, but its cells are still marked inside.
                    float up = f.height >= 0.3f ? f.height : 0f;
                    for (int r = 0; r < _runs.Count; r++)
                        for (int y = _runs[r].y; y <= _runs[r].z; y++)
                        {
                            // Each run is one column x, covering rows y through z inclusive; cells
                            // are stored row by row.
                            int i = y * _w + _runs[r].x;
                            _inside[i] = true;
                            // Where footprints overlap, the tallest roof is kept.
                            if (up > _tall[i]) _tall[i] = up;
                        }
                }
            }

            // The same map laid out from the volumes standing now, as a coroutine so
            // the work can be spread across frames.
            public IEnumerator Building(Rect area)
            {
                Slice.Start();
                _area = area;
                _origin = area.min - Vector2.one * 1.5f; // a little room beyond, so a question asked just outside still has a walk back in
                _w = Mathf.CeilToInt((area.width + 3f) / Size);
                _h = Mathf.CeilToInt((area.height + 3f) / Size);
                int cells = _w * _h;
                if (_tall.Length < cells) { _tall = new float[cells]; _inside = new bool[cells]; }
                else
                {
                    System.Array.Clear(_tall, 0, cells);
                    System.Array.Clear(_inside, 0, cells);
                }
                HeightVolume.Near(_origin, _origin + new Vector2(_w, _h) * Size, Shelter.Near);
                // Copying the list out first is what lets the walk be cut short and taken
                // up later: Near is shared and may be refilled in the meantime.
                Taken.Clear();
                Taken.AddRange(Shelter.Near);
                foreach (HeightVolume volume in Taken)
                {
                    // Checked between volumes only, so one footprint is never split across frames.
                    // Until the pass ends, lookups see only the volumes laid out so far.
                    if (Slice.Over) { yield return null; Slice.Start(); }
                    if (volume == null || !volume.isActiveAndEnabled) continue;
                    if (volume.OnBody || volume.ignoredByHits) continue;
                    if (volume.baseHeight > 0.01f) continue; // a raised deck - under it is open
                    volume.FootprintRuns(_origin, Size, _w, _h, _runs);
                    float up = volume.height >= 0.3f ? volume.height : 0f;
                    for (int r = 0; r < _runs.Count; r++)
                        for (int y = _runs[r].y; y <= _runs[r].z; y++)
                        {
                            int i = y * _w + _runs[r].x;
                            _inside[i] = true;
                            if (up > _tall[i]) _tall[i] = up;
                        }
                }
            }

            // Like At, but 0 for anything outside the laid-out area.
            public float Inside(Vector2 at)
            {
                if (!_area.Contains(at)) return 0f;
                return At(at);
            }

            public float At(Vector2 at)
            {
                // The live test also refills Shelter.Near.
                if (!_area.Contains(at)) return Shelter.At(at); // beyond what was laid out
                // Any footprint counts as inside here, whatever its height, as in Shelter.At.
                if (_inside[Index(at)]) return 0f;
                float shelter = 0f;
                foreach (Vector2 round in Shelter.Round)
                {
                    float seen = 0f;
                    for (int i = 0; i < Shelter.Steps.Length && seen <= 0f; i++)
                    {
                        Vector2 look = at + new Vector2(round.x, round.y * 0.7f) * Shelter.Steps[i];
                        // The 1.5 margin exceeds the farthest step, 1.25, so looks from inside the
                        // area never reach the clamped edge.
                        float tall = _tall[Index(look)];
                        if (tall <= 0f) continue;
                        float w = 1f - (Shelter.Steps[i] / 1.4f);
                        // Plain assignment is enough: each cell already holds the tallest roof
                        // over it.
                        seen = w * Mathf.Clamp01(tall / 1.4f);
                    }
                    shelter += seen;
                }
                return Mathf.Clamp01(shelter / 3f);
            }

            int Index(Vector2 at)
            {
                // The cast truncates, and the clamp pins anything beyond the grid to its edge
                // cell.
                int x = Mathf.Clamp((int)((at.x - _origin.x) / Size), 0, _w - 1);
                int y = Mathf.Clamp((int)((at.y - _origin.y) / Size), 0, _h - 1);
                return y * _w + x;
            }
        }
    }
}
