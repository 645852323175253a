/*
 * Turns a set of spawn records into a group stored as offsets from their average position, then
 * turns it back into spawn asks at any drop point and turn. Capture finds the centre and stores
 * each piece relative to it. Points and Place rotate those offsets by the same angle and add the
 * drop point. Write and Read carry a group to and from JSON; Read clamps or drops bad values
 * instead of failing. The class also holds the built-in groups and helpers for file names and
 * short summaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zenrilin
{
    /// <summary>A group of things laid out as one piece, each thing at an offset from the group's centre, so it can be brought down anywhere and at any turn.</summary>
    public static class ZenrilinCompose
    {
        /// <summary>
        /// Written into every saved object; Read does not look at it.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// Caps the pieces taken by Capture and the pieces kept by Read.
        /// </summary>
        public const int MostPieces = 48;
        /// <summary>
        /// Length cap for group names and for the side, faction, arms and kit strings that Read
        /// loads.
        /// </summary>
        public const int MostName = 40;

        /// <summary>
        /// Entry id of a campfire piece; Summary counts it apart from people, beasts and things.
        /// </summary>
        public const string Fire = "fire";
        /// <summary>
        /// Read drops any piece whose offset is longer than this, and clears any order whose point
        /// is more than twice this from the centre.
        /// </summary>
        public const float MostReach = 40f;

        public static ZenrilinComposition Capture(string name, IReadOnlyList<ZenrilinSpawn> records)
        {
            // The name is cleaned even when there are no records, so an empty group still gets a
            // trimmed name.
            var c = new ZenrilinComposition { Name = Clean(name) };
            if (records == null || records.Count == 0) return c;

            var center = Vector2.zero;
            // The centre is averaged over the same n records that are kept, so the offsets sum to
            // zero; records at (0,0) and (4,2) give centre (2,1) and offsets (-2,-1) and (2,1).
            int n = Mathf.Min(records.Count, MostPieces);
            for (int i = 0; i < n; i++) center += records[i].At;
            center /= n;

            for (int i = 0; i < n; i++)
            {
                var r = records[i];
                // Only these four orders are kept, and their point is stored relative to the same
                // centre; any other order becomes None with a zero point.
                bool plan = r.Order == ZenrilinOrder.Move || r.Order == ZenrilinOrder.Guard || r.Order == ZenrilinOrder.Hold || r.Order == ZenrilinOrder.Routine;
                c.Pieces.Add(new ZenrilinPiece
                {
                    Entry = r.Kind == "item" || r.Kind == "thing" ? r.Content ?? "" : r.Entry ?? "",
                    Side = r.Side ?? "",
                    Faction = r.Faction ?? "",
                    Arms = r.Arms ?? "",
                    Kit = r.Kit ?? "",
                    Tier = r.Tier,
                    Count = (byte)Mathf.Clamp(r.Kind == "item" ? r.Count : 1, 1, 12),
                    Offset = r.At - center,
                    Facing = r.Facing,
                    Order = plan ? r.Order : ZenrilinOrder.None,
                    OrderOffset = plan ? r.OrderAt - center : Vector2.zero,
                });
            }
            return c;
        }

        /// <summary>
        /// Turns v counterclockwise in x/y axes; (1,0) at 90 degrees gives about (0,1).
        /// </summary>
        public static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(r), sin = Mathf.Sin(r);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        /// <summary>
        /// The list is cleared first, so a caller can reuse it; a null group leaves it empty. The
        /// spots match the At values Place would give.
        /// </summary>
        public static void Points(ZenrilinComposition c, Vector2 at, float degrees, List<Vector2> into)
        {
            into.Clear();
            if (c == null) return;
            foreach (var piece in c.Pieces) into.Add(at + Rotate(piece.Offset, degrees));
        }

        /// <summary>
        /// Facing adds the turn and wraps into 0 to 360, so a piece facing 270 dropped at 120 faces
        /// 30. The order point turns about the same drop point, so a Move target keeps its place
        /// relative to the group.
        /// </summary>
        public static List<ZenrilinSpawnAsk> Place(ZenrilinComposition c, Vector2 at, float degrees)
        {
            var asks = new List<ZenrilinSpawnAsk>();
            if (c == null) return asks;
            foreach (var p in c.Pieces)
                asks.Add(new ZenrilinSpawnAsk
                {
                    Entry = p.Entry,
                    Side = p.Side,
                    Faction = p.Faction,
                    Arms = p.Arms,
                    Kit = p.Kit,
                    Tier = p.Tier,
                    Count = (byte)Mathf.Clamp(p.Count, 1, 12),
                    At = at + Rotate(p.Offset, degrees),
                    Facing = Mathf.Repeat(p.Facing + degrees, 360f),
                    Order = p.Order,
                    OrderAt = p.Order == ZenrilinOrder.None ? Vector2.zero : at + Rotate(p.OrderOffset, degrees),
                });
            return asks;
        }

        /// <summary>
        /// Ready marks the group as built in, which ZenrilinGroups.Forget refuses to delete.
        /// </summary>
        private static ZenrilinComposition Ready(string name, params ZenrilinPiece[] pieces)
        {
            var c = new ZenrilinComposition { Name = name, Ready = true };
            c.Pieces.AddRange(pieces);
            return c;
        }

        /// <summary>
        /// Facing defaults to 270. With an order and no ox, the order point is the piece's own
        /// offset, so Hold and Guard stay put. The patrol militia at (-0.6, 0.6) with oy 14.6 walks
        /// 14 units along +y before any turn.
        /// </summary>
        private static ZenrilinPiece P(string entry, float x, float y, float facing = 270f, ZenrilinOrder order = ZenrilinOrder.None, float ox = float.NaN, float oy = float.NaN, string side = "")
        {
            return new ZenrilinPiece
            {
                Entry = entry,
                Offset = new Vector2(x, y),
                Facing = facing,
                Order = order,
                Side = side,
                OrderOffset = order == ZenrilinOrder.None ? Vector2.zero : float.IsNaN(ox) ? new Vector2(x, y) : new Vector2(ox, oy),
            };
        }

        /// <summary>The groups the game carries.</summary>
        public static readonly ZenrilinComposition[] ReadyOnes = new ZenrilinComposition[]
        {
            Ready("Bandit camp",
                P(Fire, 0f, 0f),
                P("highwayman", -1.6f, 0.6f, 0f, ZenrilinOrder.Hold),
                P("brigand", 1.6f, 0.6f, 180f, ZenrilinOrder.Hold),
                P("bowman", 0f, 1.7f, order: ZenrilinOrder.Hold),
                P("highwayman", -1.1f, -1.4f, 60f, ZenrilinOrder.Hold),
                P("veteran", 1.2f, -1.4f, 120f, ZenrilinOrder.Hold)),
            Ready("Patrol of four",
                P("militia", -0.6f, 0.6f, order: ZenrilinOrder.Move, ox: -0.6f, oy: 14.6f),
                P("militia", 0.6f, 0.6f, order: ZenrilinOrder.Move, ox: 0.6f, oy: 14.6f),
                P("watchman", -0.6f, -0.6f, order: ZenrilinOrder.Move, ox: -0.6f, oy: 13.4f),
                P("crossbowman", 0.6f, -0.6f, order: ZenrilinOrder.Move, ox: 0.6f, oy: 13.4f)),
            Ready("Merchant caravan",
                P("peasant", 0f, 0f, order: ZenrilinOrder.Hold, side: "Civilian"),
                P("horse", 0f, 1.6f),
                P("watchman", -1.4f, -0.8f, order: ZenrilinOrder.Guard),
                P("watchman", 1.4f, -0.8f, order: ZenrilinOrder.Guard),
                P("crossbowman", 0f, 3.2f, order: ZenrilinOrder.Guard)),
            Ready("Knight's escort",
                P("knight", 0f, 0f, order: ZenrilinOrder.Guard),
                P("horse", 1.8f, 0.4f),
                P("guard", -1.2f, -1f, order: ZenrilinOrder.Guard),
                P("guard", 1.2f, -1f, order: ZenrilinOrder.Guard),
                P("soldier", -1.2f, 1.2f, order: ZenrilinOrder.Guard),
                P("crossbowman", 0f, 2.2f, order: ZenrilinOrder.Guard)),
            Ready("Peasant crowd",
                P("peasant", 0f, 0f, order: ZenrilinOrder.Routine),
                P("peasant", 1.1f, 0.4f, 200f, order: ZenrilinOrder.Routine),
                P("peasant", -1f, 0.7f, 330f, order: ZenrilinOrder.Routine),
                P("peasant", 0.4f, -1.2f, 90f, order: ZenrilinOrder.Routine),
                P("peasant", -0.9f, -0.9f, 45f, order: ZenrilinOrder.Routine),
                P("hunter", 1.6f, -0.8f, 150f, order: ZenrilinOrder.Routine),
                P("peasant", 2f, 1.3f, 220f, order: ZenrilinOrder.Routine),
                P("peasant", -1.9f, 1.5f, 300f, order: ZenrilinOrder.Routine)),
        };

        /// <summary>
        /// Trims before cutting, so only the first 40 characters of the trimmed text are kept; null
        /// becomes empty.
        /// </summary>
        private static string Clean(string name)
        {
            name = (name ?? "").Trim();
            return name.Length <= MostName ? name : name.Substring(0, MostName);
        }

        /// <summary>
        /// Cuts without trimming; null becomes empty.
        /// </summary>
        private static string Word(string s, int most)
        {
            s = s ?? "";
            return s.Length <= most ? s : s.Substring(0, most);
        }

        /// <summary>
        /// Anything but a JSON number, including the string "3" or null, reads as 0.
        /// </summary>
        private static float F(JToken t) { return t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer) ? 0f : t.Value<float>(); }

        /// <summary>
        /// Rounds to two decimals, with halves away from zero, so 0.125 is saved as 0.13.
        /// </summary>
        private static float R(float v) { return (float)Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// False if either part is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector2 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y); }

        /// <summary>
        /// Fields equal to the defaults Read falls back to are left out: empty strings, tier 0,
        /// count 1 and facing 270. ox and oy are written only with an order. c must not be null.
        /// </summary>
        public static JObject Write(ZenrilinComposition c)
        {
            var arr = new JArray();
            foreach (var p in c.Pieces)
            {
                var o = new JObject { ["entry"] = p.Entry, ["x"] = R(p.Offset.x), ["y"] = R(p.Offset.y) };
                if (!string.IsNullOrEmpty(p.Side)) o["side"] = p.Side;
                if (!string.IsNullOrEmpty(p.Faction)) o["faction"] = p.Faction;
                if (!string.IsNullOrEmpty(p.Arms)) o["arms"] = p.Arms;
                if (!string.IsNullOrEmpty(p.Kit)) o["kit"] = p.Kit;
                if (p.Tier != 0) o["tier"] = p.Tier;
                if (p.Count != 1) o["count"] = p.Count;
                if (!Mathf.Approximately(p.Facing, 270f)) o["facing"] = R(p.Facing);
                if (p.Order != ZenrilinOrder.None)
                {
                    o["order"] = p.Order.ToString();
                    o["ox"] = R(p.OrderOffset.x);
                    o["oy"] = R(p.OrderOffset.y);
                }
                arr.Add(o);
            }
            return new JObject { ["version"] = Version, ["name"] = c.Name, ["pieces"] = arr };
        }

        /// <summary>
        /// Returns null unless data is an object with a pieces array. A missing name becomes empty,
        /// and single bad pieces are skipped.
        /// </summary>
        public static ZenrilinComposition Read(JToken data)
        {
            var o = data as JObject;
            var arr = o == null ? null : o["pieces"] as JArray;
            if (arr == null) return null;

            var c = new ZenrilinComposition { Name = Clean((string)o["name"]) };
            foreach (var t in arr)
            {
                // The cap counts kept pieces, so skipped elements do not use it up.
                if (c.Pieces.Count >= MostPieces) break;
                if (!(t is JObject p)) continue;
                var entry = (string)p["entry"];
                if (string.IsNullOrEmpty(entry)) continue;

                var off = new Vector2(F(p["x"]), F(p["y"]));
                if (!Finite(off) || off.magnitude > MostReach) continue;

                // Order names match case-insensitively; when parsing fails, order is left at the
                // enum's default value.
                System.Enum.TryParse<ZenrilinOrder>((string)p["order"] ?? "", true, out var order);
                var at2 = new Vector2(F(p["ox"]), F(p["oy"]));
                // A non-finite order point, or one more than 80 from the centre, clears the order
                // but keeps the piece.
                if (!Finite(at2) || at2.magnitude > MostReach * 2f) { order = ZenrilinOrder.None; at2 = Vector2.zero; }

                c.Pieces.Add(new ZenrilinPiece
                {
                    Entry = Word(entry, 64),
                    Side = Word((string)p["side"], MostName),
                    Faction = Word((string)p["faction"], MostName),
                    Arms = Word((string)p["arms"], MostName),
                    Kit = Word((string)p["kit"], MostName),
                    Tier = (byte)Mathf.Clamp(p["tier"] != null && p["tier"].Type == JTokenType.Integer ? (int)p["tier"] : 0, 0, ZenrilinPalette.Tiers.Length - 1),
                    Count = (byte)Mathf.Clamp(p["count"] != null && p["count"].Type == JTokenType.Integer ? (int)p["count"] : 1, 1, 12),
                    Offset = off,
                    Facing = p["facing"] != null ? Mathf.Repeat(F(p["facing"]), 360f) : 270f,
                    Order = order == ZenrilinOrder.Attack || order == ZenrilinOrder.Follow ? ZenrilinOrder.None : order,
                    OrderOffset = order == ZenrilinOrder.None ? Vector2.zero : at2,
                });
            }
            return c;
        }

        /// <summary>
        /// ASCII letters and digits are lowercased and anything else becomes '_', then outer
        /// underscores are trimmed. "Bandit camp!" gives "bandit_camp.json", and a name left empty
        /// gives "group.json".
        /// </summary>
        public static string FileName(string name)
        {
            var sb = new StringBuilder();
            foreach (char ch in Clean(name)) sb.Append(char.IsLetterOrDigit(ch) && ch < 128 ? char.ToLowerInvariant(ch) : '_');
            string s = sb.ToString().Trim('_');
            return (s.Length == 0 ? "group" : s) + ".json";
        }

        /// <summary>
        /// Adds a 24-hour time, for example "2 people, 1 fire 14:05".
        /// </summary>
        public static string NameFor(ZenrilinComposition c, DateTime when) { return Summary(c) + " " + when.ToString("HH:mm", CultureInfo.InvariantCulture); }

        /// <summary>
        /// A piece counts as fire first, then as people or beasts by palette id, and otherwise as a
        /// thing. Parts keep that order, so two people and one fire give "2 people, 1 fire"; no
        /// pieces give "Nothing".
        /// </summary>
        public static string Summary(ZenrilinComposition c)
        {
            int people = 0, beasts = 0, fire = 0, thing = 0;
            foreach (var p in c.Pieces)
            {
                if (p.Entry == Fire) fire++;
                else if (Array.Exists(ZenrilinPalette.People, e => e.Id == p.Entry)) people++;
                else if (Array.Exists(ZenrilinPalette.Beasts, e => e.Id == p.Entry)) beasts++;
                else thing++;
            }
            var parts = new List<string>();
            if (people > 0) parts.Add(people + (people == 1 ? " person" : " people"));
            if (beasts > 0) parts.Add(beasts + (beasts == 1 ? " beast" : " beasts"));
            if (fire > 0) parts.Add(fire + (fire == 1 ? " fire" : " fires"));
            if (thing > 0) parts.Add(thing + (thing == 1 ? " thing" : " things"));
            return parts.Count > 0 ? string.Join(", ", parts) : "Nothing";
        }
    }
}
