/*
 * Reads, checks and writes map files. Serializing goes through the ToJson and FromJson delegates,
 * which must be set before Write or Read is used. Read deserializes the text, Tidy replaces every
 * missing string and list with an empty one, and Check adds a readable message for each rule
 * broken; the map is returned only if Check added none. Write clears negative zeros from places
 * and handles before serializing. The constants at the top hold the limits that Check enforces.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Modding.Maps
{
    public static class MapText
    {
        /// <summary>
        /// FileOf adds this folder and ending, and NameOf strips them off again.
        /// </summary>
        public const string Folder = "maps";
        public const string Ending = ".map.json";

        /// <summary>
        /// These are upper bounds on pieces and things per map, knots per line and settings per
        /// piece or thing; Reach bounds each coordinate of places and knots in both directions from
        /// the middle.
        /// </summary>
        public const int MostPieces = 2000;
        public const int MostThings = 4000;
        public const int MostKnots = 2048;
        public const int MostSets = 64;
        public const float Reach = 6000f;

        /// <summary>
        /// These must be set elsewhere before any Write or Read; while either is null, Json or
        /// Object throws InvalidOperationException.
        /// </summary>
        public static Func<object, string> ToJson;
        public static Func<string, Type, object> FromJson;

        /// <summary>
        /// A thing name must start with one of these prefixes and have at least one more character
        /// after it.
        /// </summary>
        public static readonly string[] ThingKinds = { "prop/", "thing/", "item/", "beast/", "person/" };

        public static string Json(object o) => (ToJson ?? throw new InvalidOperationException(
            "map files are JsonUtility's: MapJson.Use() first")).Invoke(o);
        public static object Object(string text, Type type) => (FromJson ?? throw new InvalidOperationException(
            "map files are JsonUtility's: MapJson.Use() first")).Invoke(text, type);
        public static string FileOf(string name) => Folder + "/" + name + Ending;

        /// <summary>
        /// Either slash works, so "maps\\ring.map.json" gives "ring". The ending is matched
        /// ignoring case, and a name without it, such as "a/b.txt", comes back as "b.txt".
        /// </summary>
        public static string NameOf(string file)
        {
            if (string.IsNullOrEmpty(file)) return "";
            string name = file.Replace('\\', '/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            return name.EndsWith(Ending, StringComparison.OrdinalIgnoreCase)
                 ? name.Substring(0, name.Length - Ending.Length) : name;
        }

        public static string Write(MapFile map)
        {
            Unsigned(map);
            return Json(map);
        }

        /// <summary>
        /// Adding zero to a float turns negative zero into positive zero and leaves every other
        /// value as it is, so a place or handle of -0 is written as 0.
        /// </summary>
        static void Unsigned(MapFile map)
        {
            foreach (MapPiece p in map.pieces)
            {
                p.x += 0;
                p.y += 0;
                p.turn += 0;
                foreach (MapLine line in p.lines)
                    foreach (MapKnot k in line.knots)
                    {
                        k.x += 0; k.y += 0;
                        k.inX += 0; k.inY += 0;
                        k.outX += 0; k.outY += 0;
                    }
            }
            foreach (MapThing t in map.things)
            {
                t.x += 0;
                t.y += 0;
                t.turn += 0;
            }
        }

        /// <summary>
        /// Text that is null or white space counts as empty without calling the reader, and an
        /// exception from the reader becomes a single problem.
        /// </summary>
        public static MapFile Read(string text, string label, List<string> problems)
        {
            MapFile map;
            try { map = string.IsNullOrWhiteSpace(text) ? null : (MapFile)Object(text, typeof(MapFile)); }
            catch (Exception e) { problems.Add(label + ": not a map file (" + e.Message + ")"); return null; }
            if (map == null) { problems.Add(label + ": empty"); return null; }
            Tidy(map);
            // Success is judged only by the problems Check adds here, so the list may already hold
            // entries from other files.
            int before = problems.Count;
            Check(map, label, problems);
            return problems.Count == before ? map : null;
        }

        /// <summary>
        /// Nulls are filled in so that Check can read Length and Count without guards. Null items
        /// inside the lists are left in place so that Check can report them as empty.
        /// </summary>
        public static void Tidy(MapFile map)
        {
            map.name = map.name ?? "";
            map.title = map.title ?? "";
            map.note = map.note ?? "";
            map.scene = map.scene ?? "";
            map.pieces = map.pieces ?? new List<MapPiece>();
            map.things = map.things ?? new List<MapThing>();
            foreach (MapPiece p in map.pieces)
            {
                if (p == null) continue;
                p.id = p.id ?? "";
                p.kind = p.kind ?? "";
                p.label = p.label ?? "";
                p.lines = p.lines ?? new List<MapLine>();
                p.set = p.set ?? new List<MapSet>();
                foreach (MapLine line in p.lines)
                {
                    if (line == null) continue;
                    line.knots = line.knots ?? new List<MapKnot>();
                    line.data = line.data ?? new List<MapData>();
                    foreach (MapKnot k in line.knots)
                        if (k != null) k.mode = k.mode ?? "";
                    foreach (MapData d in line.data)
                    {
                        if (d == null) continue;
                        d.key = d.key ?? "";
                        d.at = d.at ?? new List<float>();
                        d.values = d.values ?? new List<float>();
                    }
                }
            }
            foreach (MapThing t in map.things)
            {
                if (t == null) continue;
                t.id = t.id ?? "";
                t.thing = t.thing ?? "";
                t.set = t.set ?? new List<MapSet>();
            }
        }

        public static void Check(MapFile map, string label, List<string> problems)
        {
            // Only format 1 is accepted.
            if (map.map < 1 || map.map > 1)
                problems.Add(string.Format("{0}: \"map\" is {1} (this game reads maps of format 1 to {2})",
                    label, map.map, 1));
            if (string.IsNullOrWhiteSpace(map.scene))
                problems.Add(label + ": \"scene\" says which of our arena maps it is built over (\"ring\", \"ford\"...)");
            // Half sizes from 0 to 400 are accepted, and the same test also requires the map's x
            // and y to be finite.
            if (map.halfW < 0 || map.halfH < 0 || map.halfW > 400 || map.halfH > 400 || !Finite(map.x) || !Finite(map.y))
                problems.Add(label + ": the ground (halfW, halfH) is 0 (the base's own) or up to 400 each way");

            if (map.pieces.Count > MostPieces) problems.Add(string.Format("{0}: {1} pieces; at most {2}", label, map.pieces.Count, MostPieces));
            if (map.things.Count > MostThings) problems.Add(string.Format("{0}: {1} things; at most {2}", label, map.things.Count, MostThings));

            // One id set covers pieces and things together, so a piece and a thing may not share
            // an id.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            for (int p = 0; p < map.pieces.Count; p++)
            {
                MapPiece piece = map.pieces[p];
                if (piece == null) { problems.Add(string.Format("{0} piece #{1}: empty", label, p + 1)); continue; }
                // Messages name an item by its id, or by its 1-based place in the list when the id
                // is empty.
                string where = label + " piece \"" + (piece.id.Length > 0 ? piece.id : "#" + (p + 1)) + "\"";
                Id(piece.id, ids, where, problems);

                MapKind kind = MapKinds.Find(piece.kind);
                if (kind == null)
                {
                    string near = MapKinds.Near(piece.kind);
                    problems.Add(where + ": no kind \"" + piece.kind + "\"" + (near != null ? " - did you mean \"" + near + "\"?" : ""));
                    // With no kind, the rest of this piece's checks are skipped, since they all
                    // depend on the kind.
                    continue;
                }
                if (!Finite(piece.x) || !Finite(piece.y) || !Finite(piece.turn) || Math.Abs(piece.x) > Reach || Math.Abs(piece.y) > Reach)
                    problems.Add(string.Format("{0}: its place is a number within {1} of the middle", where, Reach));
                if (!Finite(piece.scale) || piece.scale < 0.05f || piece.scale > 20f)
                    problems.Add(where + ": scale is 0.05 to 20");
                // The line rules depend on the kind: a kind without a line must have none, a
                // non-spline kind has at most one outline, and a spline needs at least one line.
                if (!kind.HasLine && piece.lines.Count > 0)
                    problems.Add(where + ": a " + kind.Title.ToLowerInvariant() + " has no line; it stands where it is put");
                if (kind.Lines != MapLines.Spline && piece.lines.Count > 1)
                    problems.Add(where + ": a " + kind.Title.ToLowerInvariant() + " has one outline");
                if (kind.Lines == MapLines.Spline && piece.lines.Count == 0)
                    problems.Add(where + ": a " + kind.Title.ToLowerInvariant() + " is drawn by a line; it has none");
                for (int l = 0; l < piece.lines.Count; l++)
                    Line(piece.lines[l], kind, string.Format("{0} line {1}", where, l + 1), problems);
                Sets(piece.set, where, problems);
            }

            for (int t = 0; t < map.things.Count; t++)
            {
                MapThing thing = map.things[t];
                if (thing == null) { problems.Add(string.Format("{0} thing #{1}: empty", label, t + 1)); continue; }
                string where = label + " thing \"" + (thing.id.Length > 0 ? thing.id : "#" + (t + 1)) + "\"";
                Id(thing.id, ids, where, problems);
                if (!Known(thing.thing))
                    problems.Add(where + ": \"" + thing.thing + "\" is prop/<name>, thing/<name>, item/<id>, beast/<name> or person/<kit>");
                if (!Finite(thing.x) || !Finite(thing.y) || !Finite(thing.turn) || Math.Abs(thing.x) > Reach || Math.Abs(thing.y) > Reach)
                    problems.Add(string.Format("{0}: its place is a number within {1} of the middle", where, Reach));
                // The file allows up to 999, but MapLiving's Make spawns at most 12 for a living
                // thing.
                if (thing.count < 1 || thing.count > 999)
                    problems.Add(where + ": count is 1 to 999");
                Sets(thing.set, where, problems);
            }
        }

        public static bool Known(string thing)
        {
            if (string.IsNullOrEmpty(thing)) return false;
            foreach (string kind in ThingKinds)
                if (thing.StartsWith(kind, StringComparison.Ordinal) && thing.Length > kind.Length) return true;
            return false;
        }

        static void Id(string id, HashSet<string> ids, string where, List<string> problems)
        {
            // An invalid id is reported and not added to the set, so it never also counts as a
            // duplicate.
            if (!MapIds.Valid(id)) { problems.Add(where + ": an id is lower-case letters, digits and _ (up to 64)"); return; }
            if (!ids.Add(id)) problems.Add(where + ": another piece or thing has the id \"" + id + "\"");
        }

        static void Line(MapLine line, MapKind kind, string where, List<string> problems)
        {
            if (line == null) { problems.Add(where + ": empty"); return; }
            // The lower bound is the kind's own minimum, while the upper bound is the same for
            // every kind.
            if (line.Count < kind.Least) problems.Add(string.Format("{0}: {1} knots; a {2} needs at least {3}", where, line.Count, kind.Title.ToLowerInvariant(), kind.Least));
            if (line.Count > MostKnots) problems.Add(string.Format("{0}: {1} knots; at most {2}", where, line.Count, MostKnots));
            // Any kind that is not a spline is an outline and must be closed.
            if (kind.Lines != MapLines.Spline && !line.closed) problems.Add(where + ": an outline is closed");
            for (int k = 0; k < line.Count; k++)
            {
                MapKnot knot = line.knots[k];
                if (knot == null) { problems.Add(string.Format("{0} knot {1}: empty", where, k + 1)); continue; }
                // Handles only need to be finite, but the knot's own place is also bounded by
                // Reach.
                if (!Finite(knot.x) || !Finite(knot.y) || !Finite(knot.inX) || !Finite(knot.inY) || !Finite(knot.outX) || !Finite(knot.outY)
                    || Math.Abs(knot.x) > Reach || Math.Abs(knot.y) > Reach)
                    problems.Add(string.Format("{0} knot {1}: its numbers are within {2}", where, k + 1, Reach));
                if (!knot.IsAuto && !knot.IsLine && !knot.Handled)
                    problems.Add(string.Format("{0} knot {1}: \"mode\" is auto, line, mirror or free, not \"{2}\"", where, k + 1, knot.mode));
            }
            foreach (MapData data in line.data)
            {
                if (data == null) continue;
                // Each data key must be one that the piece's kind keeps along its lines; the
                // message lists those keys, or says the kind keeps none.
                if (Array.IndexOf(kind.Data, data.key) < 0)
                {
                    problems.Add(kind.Data.Length == 0
                        ? where + ": a " + kind.Title.ToLowerInvariant() + " keeps no numbers along its line (\"" + data.key + "\")"
                        : where + ": \"" + data.key + "\" is not kept along it (" + string.Join(", ", kind.Data) + ")");
                    continue;
                }
                // After this, pairs are checked only up to the length of the shorter list.
                if (data.at.Count != data.values.Count) problems.Add(where + " " + data.key + ": as many places (at) as values");
                for (int i = 0; i < data.at.Count && i < data.values.Count; i++)
                {
                    // A place runs from 0 to the number of segments, so an open line of 5 knots
                    // allows 0 to 4 and a closed one allows 0 to 5.
                    if (!Finite(data.at[i]) || data.at[i] < 0 || data.at[i] > Math.Max(0, line.Count - (line.closed ? 0 : 1)))
                        problems.Add(string.Format("{0} {1}: place {2} is not on the line (0 to {3})", where, data.key, data.at[i], line.Count - (line.closed ? 0 : 1)));
                    // Values are multipliers of the piece's own amount, from 0 to 20.
                    if (!Finite(data.values[i]) || data.values[i] < 0 || data.values[i] > 20)
                        problems.Add(string.Format("{0} {1}: {2} is 0 to 20 (times the piece's own)", where, data.key, data.values[i]));
                }
            }
        }

        static void Sets(List<MapSet> set, string where, List<string> problems)
        {
            if (set.Count > MostSets) problems.Add(string.Format("{0}: {1} settings; at most {2}", where, set.Count, MostSets));
            HashSet<string> paths = new HashSet<string>(StringComparer.Ordinal);
            foreach (MapSet pair in set)
            {
                // Paths are compared ordinally, so "Kit" and "kit" count as different settings.
                if (pair == null || string.IsNullOrWhiteSpace(pair.path)) { problems.Add(where + ": a setting without its path"); continue; }
                if (!paths.Add(pair.path)) problems.Add(where + ": \"" + pair.path + "\" is set twice");
            }
        }

        static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
    }
}
