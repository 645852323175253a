using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Maps
{
    // A drawn line in map space: its knots, whether it wraps (`closed`), and the
    // values kept per knot under a key (`data`).
    [Serializable]
    public sealed class MapLine
    {
        /// <summary>
        /// JsonUtility saves only public fields of [Serializable] types, so these fields are what a
        /// map file holds. Count is not saved.
        /// </summary>
        public List<MapKnot> knots = new List<MapKnot>();
        public bool closed;
        public List<MapData> data = new List<MapData>();

        public int Count { get { return knots.Count; } }

        public MapLine Copy()
        {
            MapLine copy = new MapLine { closed = closed };
            // Knots and data entries are copied as well, so the copy shares no lists with this
            // line.
            foreach (MapKnot knot in knots) copy.knots.Add(knot.Copy());
            foreach (MapData data in data) copy.data.Add(data.Copy());
            return copy;
        }

        public MapData Data(string key)
        {
            foreach (MapData data in data) if (data.key == key) return data;
            return null;
        }
        public float At(string key, int knot, float none)
        {
            MapData data = Data(key);
            if (data == null) return none;
            // Knot indices are matched with a small tolerance because `at` holds floats. The loop
            // stops at the shorter of the two lists. A missing key or knot gives `none`.
            for (int i = 0; i < data.at.Count && i < data.values.Count; i++)
                if (Math.Abs(data.at[i] - knot) < 0.0001f) return data.values[i];
            return none;
        }
        // NaN removes the knot's value; an entry left with no values is dropped.
        public void Keep(string key, int knot, float value)
        {
            MapData data = Data(key);
            // A NaN for a missing key changes nothing, so an empty entry is never added.
            if (data == null) { if (float.IsNaN(value)) return; this.data.Add(data = new MapData { key = key }); }
            for (int i = 0; i < data.at.Count; i++)
                if (Math.Abs(data.at[i] - knot) < 0.0001f)
                {
                    if (float.IsNaN(value)) { data.at.RemoveAt(i); data.values.RemoveAt(i); }
                    else data.values[i] = value;
                    // Only a removal can empty the entry, because an update leaves the count
                    // unchanged.
                    if (data.at.Count == 0) this.data.Remove(data);
                    return;
                }
            if (float.IsNaN(value)) return;
            // `at` stays sorted ascending because the new value goes before the first larger
            // index. Adding knot 2 to at [1, 3] gives [1, 2, 3], with `values` kept in step.
            int at = 0;
            while (at < data.at.Count && data.at[at] < knot) at++;
            data.at.Insert(at, knot);
            data.values.Insert(at, value);
        }

        // A knot inserted at `index` shifts the data after it. Removed drops the
        // knot's data and shifts the rest back.
        public void Inserted(int index)
        {
            // The value at `index` itself moves too, since it belongs to the knot that was there
            // and is now at index + 1. Values at 1 and 3 become 2 and 4 after Inserted(1).
            foreach (MapData data in data)
                for (int i = 0; i < data.at.Count; i++)
                    if (data.at[i] >= index - 0.0001f) data.at[i] += 1f;
        }
        /// <summary>
        /// Both loops run backwards so RemoveAt never skips the next entry. With values at knots 1,
        /// 3 and 4, Removed(3) drops the value at 3 and moves the one at 4 to 3. An entry emptied
        /// this way is dropped, as Keep does.
        /// </summary>
        public void Removed(int index)
        {
            for (int d = data.Count - 1; d >= 0; d--)
            {
                MapData data = this.data[d];
                for (int i = data.at.Count - 1; i >= 0; i--)
                {
                    if (Math.Abs(data.at[i] - index) < 0.0001f) { data.at.RemoveAt(i); data.values.RemoveAt(i); }
                    else if (data.at[i] > index) data.at[i] -= 1f;
                }
                if (data.at.Count == 0) this.data.RemoveAt(d);
            }
        }
    }

    // A knot's anchor and its two handles, with how the handles behave (`mode`).
    [Serializable]
    public sealed class MapKnot
    {
        public const string Auto = "auto", Line = "line", Mirror = "mirror", Free = "free";

        public float x, y;
        public float inX, inY, outX, outY;
        public string mode = "";

        public MapKnot Copy() { return new MapKnot { x = x, y = y, inX = inX, inY = inY, outX = outX, outY = outY, mode = mode }; }

        // "auto" and unset are the same.
        public bool IsAuto { get { return string.IsNullOrEmpty(mode) || mode == Auto; } }
        public bool IsLine { get { return mode == Line; } }
        // Handles set by hand, mirrored or free.
        public bool Handled { get { return mode == Mirror || mode == Free; } }
    }
    [Serializable]
    public sealed class MapData
    {
        public string key = "";
        /// <summary>
        /// at[i] is the knot index that values[i] belongs to, so both lists must change together.
        /// </summary>
        public List<float> at = new List<float>(), values = new List<float>();

        public MapData Copy()
        {
            // New lists are made, so edits to the copy never reach the original.
            return new MapData { key = key, at = new List<float>(at), values = new List<float>(values) };
        }
    }

    // One property set on a placed thing: its path and its value.
    [Serializable]
    public sealed class MapSet
    {
        public string path = "", value = "";

        public MapSet Copy() { return new MapSet { path = path, value = value }; }
    }

    // One thing you placed. `thing` is what it was placed from; `set` holds the
    // properties changed on it; `off` marks it as turned off.
    [Serializable]
    public sealed class MapThing
    {
        public string id = "", thing = "";
        public float x, y, turn;
        public int count = 1;
        public List<MapSet> set = new List<MapSet>();
        public bool off;

        public MapThing Copy()
        {
            MapThing thing = new MapThing
            {
                id = id, thing = this.thing, x = x, y = y, turn = turn, count = count, off = off
            };
            // Each override is copied, so property edits on the copy stay off the original.
            foreach (MapSet set in this.set) thing.set.Add(set.Copy());
            return thing;
        }
    }

    public static class MapIds
    {
        // An id from a name: lower case letters and digits, every other run of
        // characters becomes one underscore ("three_barrel_launcher" from "Three
        // Barrel Launcher"). Empty input gives "piece".
        public static string Stem(string word)
        {
            if (string.IsNullOrEmpty(word)) return "piece";
            System.Text.StringBuilder builder = new System.Text.StringBuilder(word.Length);
            bool bar = false;
            foreach (char raw in word)
            {
                char c = char.ToLowerInvariant(raw);
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { builder.Append(c); bar = false; }
                else if (builder.Length > 0 && !bar) { builder.Append('_'); bar = true; }
            }
            // Trim drops an underscore left by a leading or final separator. Letters outside a to
            // z, such as accented ones, count as separators.
            string stem = builder.ToString().Trim('_');
            // Trailing digits go, along with the underscore before them, unless the
            // stem is nothing but digits.
            int digits = stem.Length;
            while (digits > 0 && char.IsDigit(stem[digits - 1])) digits--;
            // "Tower 2" becomes "tower_2" and then "tower". "a1_2" keeps "a1", since only the last
            // run of digits goes. "123" stays "123".
            stem = digits > 0 ? stem.Substring(0, digits).TrimEnd('_') : stem;
            // A name with no letters or digits, such as "!!!", is empty here and gives "piece".
            return stem.Length > 0 ? stem : "piece";
        }

        /// <summary>
        /// Ids are 1 to 64 characters of a to z, 0 to 9 and underscore. Stem meets the character
        /// rule but not the length cap, so its output can still fail here.
        /// </summary>
        public static bool Valid(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char c in id)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }
    }

    // A kind of thing the editor can place: its prefab and component, the line it
    // takes (`Lines`), whether that line wraps (`Closed`) and how its corners curve
    // (`Mode`).
    public sealed class MapKind
    {
        public readonly string Id, Title, Group;
        public readonly string Prefab;
        public readonly string Component;
        public readonly MapLines Lines;
        public readonly bool Closed;
        public readonly MapKnotMode Mode;
        public readonly string[] Data;
        public readonly string[] Adds;

        public MapKind(string id, string title, string group, string prefab, string component,
            MapLines lines, bool closed = false, MapKnotMode mode = MapKnotMode.Auto, string[] data = null, params string[] adds)
        { Id = id; Title = title; Group = group; Prefab = prefab; Component = component; Lines = lines;
            // Data is never null, and Adds is empty when not given.
            Closed = closed; Mode = mode; Data = data ?? System.Array.Empty<string>(); Adds = adds; }
        // The per-knot data keys of a water line.
        public static readonly string[] WaterData = { "Width", "Depth", "Island" };
        public bool HasLine { get { return Lines != MapLines.None; } }
        // The fewest knots the kind needs: two for an open line, three for any
        // other line.
        public int Least
        {
            // This matches Starter, which closes every line that is not a spline.
            get { return !HasLine ? 0 : (Closed || Lines != MapLines.Spline) ? 3 : 2; }
        }

        // The size field the kind's component takes, or null.
        public string SizeField
        {
            get
            {
                switch (Component)
                {
                    case "GroundArea": return "GroundArea.size";
                    case "FoliageArea": return "FoliageArea.size";
                    case "Hill": return "Hill.size";
                    // A Building's size, points and shape live on its HeightVolume component.
                    case "Building": return "HeightVolume.size";
                    default: return null;
                }
            }
        }

        // The radius field the kind's component takes, or null.
        public string RadiusField
        {
            get { return Component == "Overgrowth" ? "Overgrowth.radius" : null; }
        }

        public string PointsField
        {
            get
            {
                switch (Component)
                {
                    case "Hill": return "Hill.points";
                    case "Building": return "HeightVolume.points";
                    default: return null;
                }
            }
        }
        public string PointsShape
        {
            get
            {
                switch (Component)
                {
                    case "Hill": return "Hill.shape";
                    case "Building": return "HeightVolume.shape";
                    default: return null;
                }
            }
        }
        /// <summary>
        /// This is the value paired with PointsShape for each component, and it is null wherever
        /// PointsShape is null.
        /// </summary>
        public string PointsShapeValue
        {
            get
            {
                switch (Component)
                {
                    case "Hill": return "Outline";
                    case "Building": return "Polygon";
                    default: return null;
                }
            }
        }
        // A closed rectangle of straight knots, centred on the origin.
        public static MapLine Footprint(UnityEngine.Vector2 size)
        {
            MapLine line = new MapLine { closed = true };
            UnityEngine.Vector2 half = size * 0.5f;
            // Corners run (-,-), (+,-), (+,+), (-,+). A 4 by 2.5 size gives corners at ±2 and
            // ±1.25.
            line.knots.Add(new MapKnot { x = -half.x, y = -half.y, mode = MapKnot.Line });
            line.knots.Add(new MapKnot { x = half.x, y = -half.y, mode = MapKnot.Line });
            line.knots.Add(new MapKnot { x = half.x, y = half.y, mode = MapKnot.Line });
            line.knots.Add(new MapKnot { x = -half.x, y = half.y, mode = MapKnot.Line });
            return line;
        }

        // A closed outline of straight knots through the given points.
        public static MapLine Footprint(System.Collections.Generic.IReadOnlyList<UnityEngine.Vector2> points)
        {
            MapLine line = new MapLine { closed = true };
            // Points keep their given order. An empty list gives a closed line with no knots.
            foreach (UnityEngine.Vector2 p in points) line.knots.Add(new MapKnot { x = p.x, y = p.y, mode = MapKnot.Line });
            return line;
        }

        // Kinds whose knots are straight corners.
        public bool Cornered { get { return Mode == MapKnotMode.Line || Lines == MapLines.Outline || Lines == MapLines.Footprint; } }

        // The line a new thing of this kind starts with; null for a point or a
        // footprint.
        public MapLine Starter()
        {
            if (Lines == MapLines.None || Lines == MapLines.Footprint) return null; // a point, or a footprint
            MapLine line = new MapLine { closed = Closed || Lines != MapLines.Spline }; // only a spline can stay open
            string mode = Cornered ? MapKnot.Line : MapKnot.Auto;
            if (!line.closed)
            {
                // An open line across the origin, sized to the component.
                float length = Component == "Bridge" ? 3.5f : Component == "WaterCrossing" ? 3f
                    : Component == "CastleWall" ? 8f : Component == "Walkway" ? 5f
                    : Component == "Fence" ? 4f : Component == "Ditch" ? 5f : Component == "Cliff" ? 4f : 6f;
                bool slab = Component == "Bridge" || Component == "WaterCrossing";
                int count = (slab || mode == MapKnot.Line) ? 2 : 3; // straight parts are two knots; the rest get a bent middle knot
                for (int i = 0; i < count; i++)
                {
                    // `length` is half the span, so knots run from -length to +length. The default
                    // 6 gives three knots at x -6, 0 and 6, with the middle one raised to y 1.5.
                    // Since count is at least 2, the divisor is never zero.
                    float x = -length + 2f * length * i / (count - 1);
                    line.knots.Add(new MapKnot { x = x, y = count == 3 && i == 1 ? length * 0.25f : 0f, mode = mode });
                }
                return line;
            }
            // Cliff has both a length and a size. Which one is used depends on whether its line is
            // open.
            Vector2 size = Component == "ForestArea" ? new Vector2(16, 11)
                : Component == "CastleArea" ? new Vector2(24, 16)
                : Component == "WaterArea" ? new Vector2(8, 5)
                : Component == "Cliff" ? new Vector2(7f, 4.5f)
                : Component == "FoliageArea" ? new Vector2(10, 7)
                : Component == "DirtArea" ? new Vector2(5f, 3.5f)
                : Component == "Hill" ? new Vector2(8f, 6f)
                : Component == "PrivateArea" ? new Vector2(10f, 7f)
                : Component == "MapArea" ? new Vector2(30f, 20f)
                : Component == "Building" ? new Vector2(4f, 2.5f)
                : new Vector2(6, 4);
            // Cornered kinds start as a rectangle, the rest as six knots on an ellipse.
            if (Lines == MapLines.Footprint || mode == MapKnot.Line)
            {
                line.knots.Add(new MapKnot { x = -size.x / 2f, y = -size.y / 2f, mode = mode });
                line.knots.Add(new MapKnot { x = size.x / 2f, y = -size.y / 2f, mode = mode });
                line.knots.Add(new MapKnot { x = size.x / 2f, y = size.y / 2f, mode = mode });
                line.knots.Add(new MapKnot { x = -size.x / 2f, y = size.y / 2f, mode = mode });
            }
            else
            {
                for (int i = 0; i < 6; i++)
                {
                    // Steps are 60 degrees, starting on the +x axis. The default 6 by 4 gives (3,
                    // 0) and then (1.5, 1.73).
                    float angle = Mathf.PI * 2f * i / 6;
                    line.knots.Add(new MapKnot { x = Mathf.Cos(angle) * size.x / 2f, y = Mathf.Sin(angle) * size.y / 2f, mode = mode });
                }
            }
            return line;
        }
    }
}
