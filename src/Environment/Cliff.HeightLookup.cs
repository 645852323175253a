using UnityEngine;

namespace Environment
{
    public partial class Cliff : MonoBehaviour
    {
        /// <summary>A hash of the raw heights and where they stand, so a neighbour can tell a changed rock
        /// from the same one laid again. 0 with none.</summary>
        public int RawHash { get; private set; }

        /// <summary>The heights averaged over each 8-pixel cell of the chunk grid, times scale: 1 keeps
        /// them in pixels, Pixel gives world units.</summary>
        private float[] ByCell(float scale)
        {
            var grid = new float[_cw * _ch];
            for (int cy = 0; cy < _ch; cy++)
                for (int cx = 0; cx < _cw; cx++)
                {
                    int sum = 0, count = 0;
                    for (int y = cy * Cell; y < Mathf.Min(_h, (cy + 1) * Cell); y++)
                        for (int x = cx * Cell; x < Mathf.Min(_w, (cx + 1) * Cell); x++)
                        {
                            sum += _high[y * _w + x];
                            count++;
                        }
                    grid[cy * _cw + cx] = count > 0 ? sum * scale / count : 0f;
                }
            return grid;
        }

        /// <summary>A cell of a chunk grid; 0 outside it or with no grid.</summary>
        private float GridAt(float[] grid, int cx, int cy)
        {
            if (grid == null || cx < 0 || cy < 0 || cx >= _cw || cy >= _ch) return 0f;
            return grid[cy * _cw + cx];
        }

        /// <summary>A chunk grid read at a place in the world, blended between the middles of its cells.</summary>
        private float GridAt(float[] grid, Vector2 world)
        {
            if (grid == null) return 0f;
            Vector2 px = world / Pixel - _anchor;
            float fx = (px.x - _x0) / Cell - 0.5f, fy = (px.y - _y0) / Cell - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            float low = Mathf.Lerp(GridAt(grid, x0, y0), GridAt(grid, x0 + 1, y0), tx);
            float high = Mathf.Lerp(GridAt(grid, x0, y0 + 1), GridAt(grid, x0 + 1, y0 + 1), tx);
            return Mathf.Lerp(low, high, ty);
        }

        /// <summary>How high the rock stands at a place in the world, the highest of every cliff there; 0 off rock.</summary>
        public static float HeightAt(Vector2 world) => HeightAt(world, All);

        /// <summary>The same, among the cliffs given.</summary>
        public static float HeightAt(Vector2 world, System.Collections.Generic.IEnumerable<Cliff> cliffs)
        {
            float most = 0f;
            foreach (var c in cliffs)
            {
                if (c == null || c._walk == null || !c._bounds.Contains(world)) continue;
                most = Mathf.Max(most, c.GridAt(c._walk, world));
            }
            return most;
        }

        /// <summary>Fills a list with the cliffs that reach into a rectangle.</summary>
        public static void Among(Rect area, System.Collections.Generic.List<Cliff> into)
        {
            into.Clear();
            foreach (var c in All)
                if (c != null && c._bounds.Overlaps(area)) into.Add(c);
        }

        /// <summary>What the other rocks overlapping this one are, as one number: it changes when any of
        /// them is laid differently, comes or goes.</summary>
        private int Others()
        {
            int hash = 17;
            foreach (var c in All)
                if (c != null && c != this && c._raw != null && c._bounds.Overlaps(_bounds))
                    hash = hash * 31 + c.RawHash;
            return hash;
        }

        /// <summary>How high, in pixels, the other rocks stand at a place in the world, before they were
        /// joined to anything; 0 where none does.</summary>
        private float OthersAt(Vector2 world)
        {
            float most = 0f;
            foreach (var c in All)
            {
                if (c == null || c == this || c._raw == null || !c._bounds.Contains(world)) continue;
                most = Mathf.Max(most, c.GridAt(c._raw, world));
            }
            return most;
        }
    }
}
