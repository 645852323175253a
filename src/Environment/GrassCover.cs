using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WorldLight;

namespace Environment
{
    /// <summary>
    /// The tops of the standing sheets, one running height per column, and a clipped copy of it.
    ///
    /// <para>The cover holds, for every cell, the highest top reached in the rows below it in
    /// its column. The clipped copy holds the same, but a building's stub holds each top to
    /// the stub's height.</para>
    /// </summary>
    public static class GrassCover
    {
        /// <summary>
        /// Scratch for Bounds, refilled on each call so no list is allocated per volume.
        /// </summary>
        private static readonly List<Vector2> Corners = new List<Vector2>();
        /// <summary>
        /// Filled by FootprintRuns for one volume at a time. Each entry is a column in x and an
        /// inclusive row range from y to z.
        /// </summary>
        private static readonly List<Vector3Int> Runs = new List<Vector3Int>();
        /// <summary>
        /// Per cell, the tallest top any volume reaches there, before the column pass turns it into
        /// cover. Zero means nothing stands on the cell.
        /// </summary>
        private static float[] _tall = new float[0];
        private static float[] _tallCut = new float[0];

        /// <summary>
        /// Column width and row depth of the grid, in world units.
        /// </summary>
        private const float Across = 0.03125f, Back = 0.0625f;

        /// <summary>
        /// How far, in world units, the grid reaches below the origin, so sheets standing just
        /// below the level still cover the cells above them. At 16 rows per unit this adds 3 × 16 =
        /// 48 rows.
        /// </summary>
        private const float Reach = 3;

        /// <summary>One pixel of the camera's orthographic size.</summary>
        private const float Pixel = 0.03125f;

        /// <summary>
        /// Kept between incremental builds and reused while the grid's size is unchanged.
        /// </summary>
        private static Map _map;

        public sealed class Map
        {
            public readonly float[] cover;
            public readonly float[] cut;
            Vector2 _origin;

            /// <summary>
            /// _front is the count of rows lying below the origin's row.
            /// </summary>
            readonly int _columns, _rows, _front;

            public Map(Vector2 origin, int columns, int rows, int front)
            {
                _origin = origin;
                _columns = columns;
                _rows = rows;
                _front = front;
                cover = new float[columns * rows];
                cut = new float[columns * rows];
            }

            internal bool Fits(int columns, int rows, int front)
                => columns == _columns && rows == _rows && front == _front;

            /// <summary>
            /// Moves the map without clearing it, because the build's column pass rewrites every
            /// cell.
            /// </summary>
            internal Map At(Vector2 origin)
            {
                _origin = origin;
                return this;
            }

            /// <summary>
            /// World point to cell, offset by the rows below the origin. A root 1 unit below
            /// origin.y lands in row -16 + 48 = 32. Off the grid it returns float.MinValue, the
            /// same value as a cell that nothing covers.
            /// </summary>
            public float Over(Vector2 root)
            {
                var column = Mathf.FloorToInt((root.x - _origin.x) / Across);
                var row = Mathf.FloorToInt((root.y - _origin.y) / Back) + _front;

                return column < 0 || column >= _columns || row < 0 || row >= _rows ? float.MinValue : cover[row * _columns + column];
            }

            /// <summary>
            /// The clipped grass cover under this root: as <see cref="Over"/>, with the stubs'
            /// tops held to their stub height.
            /// </summary>
            public float OverCut(Vector2 root)
            {
                var column = Mathf.FloorToInt((root.x - _origin.x) / Across);
                var row = Mathf.FloorToInt((root.y - _origin.y) / Back) + _front;

                return column < 0 || column >= _columns || row < 0 || row >= _rows ? float.MinValue : cut[row * _columns + column];
            }
        }

        /// <summary>
        /// Set only when a build finishes, so during a spread build it still answers from the
        /// previous one.
        /// </summary>
        public static Map Built { get; private set; }

        /// <summary>
        /// Runs <see cref="Building"/> to its end in one go and returns the built map.
        /// </summary>
        public static Map Build(Vector2 origin, float size, IReadOnlyList<HeightVolume> standing)
        {
            // Driving the enumerator by hand runs every slice back to back within this frame.
            var build = Building(origin, size, standing);
            while (build.MoveNext()) { }
            return Built;
        }

        // --- incremental build ---------------------------------------------------- ---

        /// <summary>
        /// Builds the map over several frames: walks the volumes in the list's order, yields
        /// whenever the time slice has run over, and sets <see cref="Built"/> at the end.
        /// </summary>
        public static IEnumerator Building(Vector2 origin, float size, IReadOnlyList<HeightVolume> standing)
        {
            // Counts the cells sampled since the clock was last checked. The clock is checked once
            // per 64 cells, not per cell.
            var done = 0;

            Slice.Start();

            // For a 10-unit level this gives 320 columns and 160 + 48 = 208 rows.
            var columns = Mathf.RoundToInt(size / Across);
            var front = Mathf.RoundToInt(Reach * 16);
            var rows = Mathf.RoundToInt(size / Back) + front;

            // A map of another size replaces the kept one.
            var map = _map is { } reused && reused.Fits(columns, rows, front) ? reused : _map = new Map(origin, columns, rows, front);

            // The arrays stand while their size does, zeroed before each build - and a
            // level's allocation is never dropped, only outgrown.
            if (_tall.Length < columns * rows)
            {
                _tall = new float[columns * rows];
                _tallCut = new float[columns * rows];
            }
            else
            {
                System.Array.Clear(_tall, 0, columns * rows);
                System.Array.Clear(_tallCut, 0, columns * rows);
            }

            var tall = _tall;
            var tallCut = _tallCut;

            // The grid's row 0 starts Reach below the origin.
            var bottom = origin.y - Reach;
            var grid = new Vector2(origin.x, bottom);
            var cell = new Vector2(Across, Back);

            for (var i = 0; i < standing.Count; i++)
            {
                var volume = standing[i];

                if (volume == null)
                    continue;

                volume.FootprintRuns(grid, cell, columns, rows, Runs);

                // A volume with no runs still lets the slice yield, so a long list of empty
                // volumes cannot hold the frame.
                if (Runs.Count == 0)
                {
                    if (Slice.Over)
                    {
                        yield return null;
                        Slice.Start();
                    }

                    continue;
                }

                // Read once per volume rather than per column. Only a building's stub clips
                // the cut map.
                var toLocal = volume.transform.worldToLocalMatrix;
                var stub = volume.GetComponent<Building>();
                // stub counts in units of one Across, so a stub of 8 holds tops to 0.25. A
                // negative stub, or no Building at all, leaves float.MaxValue, which Min never
                // picks.
                var stubTop = stub != null && stub.stub >= 0 ? stub.stub * Across : float.MaxValue;

                // A snapshot of the runs, as the shared list may change while the build yields.
                foreach (var run in Runs.ToArray())
                {
                    var column = run.x;
                    var x = origin.x + (column + 0.5f) * Across;

                    for (var row = run.y; row <= run.z; row++)
                    {
                        // Sampled at the cell's centre, after carrying the point into the volume's
                        // own space.
                        var top = volume.TopAt(toLocal.MultiplyPoint3x4(new Vector2(x, bottom + (row + 0.5f) * Back)));
                        var at = row * columns + column;

                        // When several volumes share a cell, the tallest wins. Tops at or below
                        // zero never register, as the arrays start at zero.
                        if (top > tall[at])
                            tall[at] = top;

                        // The cut map holds each top up to the stub's height.
                        var part = Mathf.Min(top, stubTop);

                        if (part > tallCut[at])
                            tallCut[at] = part;
                    }

                    done += run.z - run.y + 1;

                    if (done >= 64)
                    {
                        done = 0;

                        if (Slice.Over)
                        {
                            yield return null;
                            Slice.Start();

                            // If the volume was destroyed while the build waited, its remaining
                            // runs are dropped.
                            if (volume == null)
                                break;
                        }
                    }
                }
            }

            // Each cell gets the highest top reached in the rows below it in its column.
            for (var column = 0; column < columns; column++)
            {
                // float.MinValue marks no cover, the same value Over returns off the grid.
                var high = float.MinValue;
                var cut2 = float.MinValue;

                for (var row = 0; row < rows; row++)
                {
                    var at = row * columns + column;

                    // Written before this row's own top is added, so a sheet covers only the rows
                    // above its base, never its own cell. A sheet on row 10 with top 0.5 gives
                    // rows 11 onward bottom + 0.65625 + 0.5, unless something taller stands below.
                    map.cover[at] = high;
                    map.cut[at] = cut2;

                    if (tall[at] > 0)
                        high = Mathf.Max(high, bottom + (row + 0.5f) * Back + tall[at]);

                    if (tallCut[at] > 0)
                        cut2 = Mathf.Max(cut2, bottom + (row + 0.5f) * Back + tallCut[at]);
                }
            }

            // Published only after the column pass, which runs without yielding.
            Built = map.At(origin);
        }

        /// <summary>
        /// The local rectangle's corners carried into world and spanned. False when the span
        /// came back empty.
        /// </summary>
        internal static bool Bounds(HeightVolume volume, out Vector2 min, out Vector2 max)
        {
            var box = volume.LocalBounds();

            // Start inverted so the first corner sets both ends.
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);

            Corners.Clear();
            Corners.Add(new Vector2(box.xMin, box.yMin));
            Corners.Add(new Vector2(box.xMax, box.yMin));
            Corners.Add(new Vector2(box.xMin, box.yMax));
            Corners.Add(new Vector2(box.xMax, box.yMax));

            foreach (var corner in Corners)
            {
                // Rotation and scale are applied, so a turned rectangle yields the axis-aligned
                // box around it.
                var into = volume.transform.TransformPoint(corner);

                min = Vector2.Min(min, into);
                max = Vector2.Max(max, into);
            }

            return max.x >= min.x && max.y >= min.y;
        }

        /// <summary>
        /// The same build in place from footprints: <paramref name="map"/> and the two tops maps
        /// reused while their size holds, replaced when a level's extent outgrows them.
        /// </summary>
        public static Map BuildFrom(Vector2 origin, float size, List<HeightVolume.Footprint> standing, ref Map map, ref float[] tall, ref float[] tallCut, List<Vector3Int> runs, List<float> spans)
        {
            // --- the map -----------------------------------------------------------

            var columns = Mathf.RoundToInt(size / Across);
            var front = Mathf.RoundToInt(Reach * 16);
            var rows = Mathf.RoundToInt(size / Back) + front;

            // Through the ref, the caller keeps the reused or new map for the next build.
            map = map != null && map.Fits(columns, rows, front) ? map.At(origin) : new Map(origin, columns, rows, front);

            // --- the tops ----------------------------------------------------------

            // Standing while their size does, zeroed before each build - and a level's
            // allocation is never dropped, only outgrown.
            if (tall == null || tall.Length < columns * rows)
            {
                tall = new float[columns * rows];
                tallCut = new float[columns * rows];
            }
            else
            {
                System.Array.Clear(tall, 0, columns * rows);
                System.Array.Clear(tallCut, 0, columns * rows);
            }

            var bottom = origin.y - Reach;
            var grid = new Vector2(origin.x, bottom);
            var cell = new Vector2(Across, Back);

            foreach (var volume in standing)
            {
                // Here the top is read at the world point itself, with no carry into a local
                // space.
                volume.Runs(grid, cell, columns, rows, runs, spans);

                // Used as the cut's cap as it stands, in the same units as the tops.
                var stubTop = volume.extra;

                // Per column, the run's every cell read at its own height.
                foreach (var run in runs)
                {
                    var column = run.x;
                    var x = origin.x + (column + 0.5f) * Across;

                    for (var row = run.y; row <= run.z; row++)
                    {
                        // The footprint's top at the cell's centre.
                        var top = volume.TopAt(new Vector2(x, bottom + (row + 0.5f) * Back));
                        var at = row * columns + column;

                        if (top > tall[at])
                            tall[at] = top;

                        // As in the incremental build: the cut held to the stub's top.
                        var part = Mathf.Min(top, stubTop);

                        if (part > tallCut[at])
                            tallCut[at] = part;
                    }
                }
            }

            // Each cell gets the highest top reached in the rows below it in its column.
            for (var column = 0; column < columns; column++)
            {
                var high = float.MinValue;
                var cut = float.MinValue;

                for (var row = 0; row < rows; row++)
                {
                    var at = row * columns + column;

                    map.cover[at] = high;
                    map.cut[at] = cut;

                    if (tall[at] > 0)
                        high = Mathf.Max(high, bottom + (row + 0.5f) * Back + tall[at]);

                    if (tallCut[at] > 0)
                        cut = Mathf.Max(cut, bottom + (row + 0.5f) * Back + tallCut[at]);
                }
            }

            return map;
        }
    }
}
