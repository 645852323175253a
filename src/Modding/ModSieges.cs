/*
 * Reads the "sieges" array in a mod manifest into Siege records, which are kept in a static list
 * shared across mods. Load reads each entry on its own, so a bad entry adds a problem line to the
 * mod and the others still load. Read builds one siege in stages: settings, then attackers, lines,
 * ways, cover, ranks and kits. Each nested list goes through Objects, Words and Spot, which throw
 * ModProblem on the wrong shape. Forget empties the list, so calling it before loading again
 * avoids doubles.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding
{
    /// <summary>
    /// The game modes mods make from the siege: a manifest's "sieges". Each is offered as rules of
    /// the arena, with its own map, attackers, lines, ways in, cover, ranks and kits.
    /// </summary>
    public static class ModSieges
    {
        /// <summary>
        /// Filled only by Load and emptied only by Forget; Sieges gives callers a read-only view.
        /// </summary>
        private static readonly List<Siege> All = new List<Siege>();

        public static IReadOnlyList<Siege> Sieges => All;

        public sealed class Siege
        {
            public string Id, Title, Note;

            /// <summary>The arena map it is played on, by id; null for the one chosen.</summary>
            public string Map;

            public int StartLine;

            /// <summary>Seconds of rest before the first wave, and between waves; below zero for the siege's own.</summary>
            public float Grace = -1f, Rest = -1f;

            /// <summary>How many attackers, against the siege's own numbers.</summary>
            public float Numbers = 1f;

            public readonly List<Attacker> Attackers = new List<Attacker>();
            public readonly List<Line> Lines = new List<Line>();
            public readonly List<Way> Ways = new List<Way>();
            public readonly List<CoverAt> Cover = new List<CoverAt>();
            public readonly List<Rank> Ranks = new List<Rank>();
            public readonly List<Kit> Kits = new List<Kit>();
        }

        /// <summary>One kind of attacker, and the share of a wave it makes from its first wave on.</summary>
        public sealed class Attacker
        {
            /// <summary>
            /// Weapon and OffHand default to "" rather than null, while Shape stays null when not
            /// given.
            /// </summary>
            public string Name, Weapon = "", OffHand = "", Shape;
            public readonly List<string> Clothes = new List<string>();
            public readonly List<string> Carried = new List<string>();
            /// <summary>
            /// Without "company" a band is 3 to 6; Skin comes from the manifest's "body" key, where
            /// -1 is both the default and the lowest value allowed.
            /// </summary>
            public int From, CompanyMin = 3, CompanyMax = 6, Bounty, Paint, Skin = -1;
            public float Share = 1f, Skill = 0.02f, Learns = 1f, Notice = 16f;
            public bool Reckless;
        }

        /// <summary>A line the defenders hold, from the map's centre, with where they come back.</summary>
        public sealed class Line
        {
            public string Title;
            public Vector2 At;
            public float Radius = 4f, TakeFor = 20f;
            public readonly List<Vector2> Spawns = new List<Vector2>();
        }

        /// <summary>A way in for the attackers, from the map's centre, and the lines it serves.</summary>
        public sealed class Way
        {
            public Vector2 At;
            /// <summary>
            /// Until defaults to int.MaxValue, so leaving out "until" sets no upper limit.
            /// </summary>
            public int From, Until = int.MaxValue;
            public float Weight = 1f;
        }

        /// <summary>A piece of cover the siege puts up: its pictures, one for each heading, how it sways and its size (width, depth, height).</summary>
        public sealed class CoverPiece
        {
            public string Name;
            /// <summary>
            /// One sprite per entry of "pictures", in manifest order.
            /// </summary>
            public Sprite[] Headings;
            public float Sway;
            public Vector3 Size;
            /// <summary>What the piece is made of, for hits on it; wood unless the manifest says.</summary>
            public Core.Enums.HitMaterial Material = Core.Enums.HitMaterial.Wood;
        }

        /// <summary>One piece of cover put up, from the map's centre.</summary>
        public sealed class CoverAt
        {
            public CoverPiece Piece;
            public Vector2 At;
            /// <summary>
            /// Kept as read, from -360 to 360; it is not wrapped or matched against Headings here.
            /// </summary>
            public int Heading;
        }

        /// <summary>What a defender is made at so many kills: the title, and the gear worn.</summary>
        public class Rank
        {
            public int Kills;
            public string Title, Weapon;
            public readonly List<string> Carried = new List<string>();
            public readonly List<string> Pieces = new List<string>();
        }

        /// <summary>Gear a defender buys with the bounty earned.</summary>
        public sealed class Kit : Rank
        {
            public int Cost;
            public string Note;

            /// <summary>Each item carried, with how many of it: a name listed twice is two.</summary>
            public IEnumerable<(string id, uint each)> Items
            {
                get
                {
                    // Counts by exact name and keeps first-seen order: ["arrow", "bow", "arrow"]
                    // yields (arrow, 2) then (bow, 1).
                    var counts = new Dictionary<string, uint>(StringComparer.Ordinal);
                    var order = new List<string>();
                    foreach (string id in Carried)
                    {
                        if (!counts.ContainsKey(id))
                        {
                            counts[id] = 0;
                            order.Add(id);
                        }
                        counts[id]++;
                    }
                    foreach (string id in order)
                        yield return (id, counts[id]);
                }
            }
        }

        public static void Forget() => All.Clear();

        public static void Load(Mods.Mod mod, JObject manifest)
        {
            // A null manifest, or one with no "sieges" array, adds nothing and reports no problem.
            if (manifest?["sieges"] is not JArray sieges) return;
            foreach (JToken t in sieges)
            {
                // The name is read before the try so the problem line can cite it; it is "?" for a
                // non-object or an unnamed entry.
                string named = t is JObject o0 ? ModRead.Text(o0, "name") ?? "?" : "?";
                // Only ModProblem is caught; the siege is dropped, a line is added to
                // mod.Problems, and the loop goes on to the next entry.
                try
                {
                    if (t is not JObject o) throw new ModProblem("is { \"name\": ..., \"attackers\": [...] }");
                    All.Add(Read(mod, o));
                }
                catch (ModProblem e) { mod.Problems.Add("siege \"" + named + "\": " + e.Message); }
            }
        }

        private static Siege Read(Mods.Mod mod, JObject o)
        {
            string name = ModRead.Name(o);
            // Id joins the mod id and the siege name, so the same name in two mods gives two ids;
            // an absent "grace" or "rest" leaves -1.
            var s = new Siege
            {
                Id = mod.Id + "/" + name,
                Title = ModRead.Text(o, "title") ?? ModRead.Spaced(name),
                Note = ModRead.Text(o, "note") ?? "",
                Map = ModRead.Text(o, "map"),
                StartLine = (int)(ModRead.Number(o, "startLine", 0, 64) ?? 0),
                Grace = ModRead.Number(o, "grace", 0, 3600) ?? -1f,
                Rest = ModRead.Number(o, "rest", 0, 3600) ?? -1f,
                Numbers = ModRead.Number(o, "numbers", 0.1f, 10f) ?? 1f,
            };
            // Attackers keep manifest order.
            foreach (JObject a in Objects(o, "attackers"))
            {
                var at = new Attacker
                {
                    Name = ModRead.Text(a, "name") ?? "Attackers",
                    Weapon = ModRead.Text(a, "weapon") ?? "",
                    OffHand = ModRead.Text(a, "offHand") ?? "",
                    Shape = ModRead.Text(a, "shape"),
                    From = (int)(ModRead.Number(a, "from", 0, 1000) ?? 0),
                    Share = ModRead.Number(a, "share", 0, 1000) ?? 1f,
                    Skill = ModRead.Number(a, "skill", 0, 0.9f) ?? 0.02f,
                    Learns = ModRead.Number(a, "learns", 0, 10) ?? 1f,
                    Notice = ModRead.Number(a, "notice", 0, 100) ?? 16f,
                    Bounty = (int)(ModRead.Number(a, "bounty", 0, 100000) ?? 0),
                    Paint = (int)(ModRead.Number(a, "paint", 0, 255) ?? 0),
                    Skin = (int)(ModRead.Number(a, "body", -1, 255) ?? -1),
                    Reckless = ModRead.Flag(a, "reckless") ?? false,
                };
                Words(a, "clothes", at.Clothes);
                Words(a, "carried", at.Carried);
                // "company": a number, or [least, most].
                if (a["company"] is JArray c && c.Count == 2 && c[0].Type == JTokenType.Integer && c[1].Type == JTokenType.Integer)
                {
                    at.CompanyMin = Math.Max(1, (int)c[0]);
                    at.CompanyMax = Math.Max(at.CompanyMin, (int)c[1]);
                }
                else if (ModRead.Number(a, "company", 1, 64) is float n) at.CompanyMin = at.CompanyMax = (int)n;
                s.Attackers.Add(at);
            }
            // A missing or empty "attackers" fails the whole siege.
            if (s.Attackers.Count == 0) throw new ModProblem("needs \"attackers\": at least one");
            foreach (JObject l in Objects(o, "lines"))
            {
                var line = new Line
                {
                    Title = ModRead.Text(l, "title") ?? "Line " + (s.Lines.Count + 1),
                    At = Spot(l, "at"),
                    Radius = ModRead.Number(l, "radius", 0.5f, 50) ?? 4f,
                    TakeFor = ModRead.Number(l, "takeFor", 0, 600) ?? 20f,
                };
                if (l["spawns"] is JArray spawns)
                    foreach (JToken p in spawns) line.Spawns.Add(Spot(new JObject { ["at"] = p }, "at"));
                s.Lines.Add(line);
            }
            foreach (JObject w in Objects(o, "ways"))
                s.Ways.Add(new Way
                {
                    At = Spot(w, "at"),
                    From = (int)(ModRead.Number(w, "from", 0, 64) ?? 0),
                    Until = (int)(ModRead.Number(w, "until", 0, 64) ?? int.MaxValue),
                    Weight = ModRead.Number(w, "weight", 0, 100) ?? 1f,
                });
            // Cover entries with the same name share one CoverPiece, built from the first such
            // entry, so pictures, size or material on later entries are not read.
            var pieces = new Dictionary<string, CoverPiece>(StringComparer.Ordinal);
            foreach (JObject c in Objects(o, "cover"))
            {
                string piece = ModRead.Text(c, "name") ?? throw new ModProblem("every \"cover\" has a \"name\"");
                if (!pieces.TryGetValue(piece, out CoverPiece made))
                    pieces[piece] = made = Piece(mod, piece, c);
                s.Cover.Add(new CoverAt { Piece = made, At = Spot(c, "at"), Heading = (int)(ModRead.Number(c, "heading", -360, 360) ?? 0) });
            }
            foreach (JObject r in Objects(o, "ranks"))
            {
                var rank = new Rank();
                Gear(r, rank);
                rank.Kills = (int)(ModRead.Number(r, "kills", 0, 100000) ?? 0);
                s.Ranks.Add(rank);
            }
            // Ranks run from fewest kills up, whatever their order in the manifest.
            s.Ranks.Sort((a, b) => a.Kills.CompareTo(b.Kills));
            // Kits keep manifest order and are not sorted.
            foreach (JObject k in Objects(o, "kits"))
            {
                var kit = new Kit();
                Gear(k, kit);
                kit.Cost = (int)(ModRead.Number(k, "cost", 0, 100000) ?? 0);
                kit.Note = ModRead.Text(k, "note") ?? "";
                s.Kits.Add(kit);
            }
            return s;
        }

        private static void Gear(JObject o, Rank into)
        {
            // Title falls back to "", but Weapon stays null when absent.
            into.Title = ModRead.Text(o, "title") ?? "";
            into.Weapon = ModRead.Text(o, "weapon");
            Words(o, "carried", into.Carried);
            Words(o, "pieces", into.Pieces);
        }

        private static CoverPiece Piece(Mods.Mod mod, string name, JObject o)
        {
            var pictures = new List<string>();
            Words(o, "pictures", pictures);
            // The single "picture" is read only when "pictures" gave nothing.
            if (pictures.Count == 0 && ModRead.Text(o, "picture") is string one) pictures.Add(one);
            if (pictures.Count == 0) throw new ModProblem("cover \"" + name + "\" needs \"pictures\": one for each heading");
            float ppu = ModRead.Number(o, "ppu", 1, 2048) ?? 32f;
            var headings = new Sprite[pictures.Count];
            for (int i = 0; i < headings.Length; i++)
            {
                Texture2D t = mod.Picture(pictures[i]);
                if (t == null) throw new ModProblem("cover \"" + name + "\": \"" + pictures[i] + "\" is not a PNG");
                // Pivot at bottom centre; with the default of 32 pixels per unit, a picture 64
                // pixels wide is 2 units wide.
                headings[i] = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0f), ppu);
                headings[i].name = name;
            }
            Vector3 size = default;
            // Two entries leave the third part at 0, and any other count leaves the whole size at
            // zero.
            if (o["size"] is JArray a && (a.Count == 2 || a.Count == 3))
                size = new Vector3((float)a[0], (float)a[1], a.Count > 2 ? (float)a[2] : 0f);
            var material = Core.Enums.HitMaterial.Wood;
            // Case is ignored, so "wood" matches Wood; a name that does not parse throws with the
            // list of allowed names.
            if (ModRead.Text(o, "material") is string made && !Enum.TryParse(made, true, out material))
                throw new ModProblem("cover \"" + name + "\": \"material\" is one of " + string.Join(", ", Enum.GetNames(typeof(Core.Enums.HitMaterial))));
            return new CoverPiece { Name = name, Headings = headings, Sway = ModRead.Number(o, "sway", 0, 2) ?? 0f, Size = size, Material = material };
        }

        private static IEnumerable<JObject> Objects(JObject o, string key)
        {
            // A missing or null key yields nothing, so every list in a siege is optional except
            // attackers, which Read checks on its own.
            if (o[key] == null || o[key].Type == JTokenType.Null) yield break;
            if (o[key] is not JArray list) throw new ModProblem("\"" + key + "\" is a list");
            foreach (JToken t in list)
            {
                // As an iterator, these checks run while the caller loops, so a bad entry throws
                // after earlier entries were handled; Read then throws and the whole siege is
                // dropped.
                if (t is not JObject e) throw new ModProblem("every one of \"" + key + "\" is { ... }");
                yield return e;
            }
        }

        private static void Words(JObject o, string key, List<string> into)
        {
            if (o[key] == null || o[key].Type == JTokenType.Null) return;
            if (o[key] is not JArray list) throw new ModProblem("\"" + key + "\" is a list of names");
            foreach (JToken t in list)
                if (t.Type == JTokenType.String) into.Add((string)t);
                else throw new ModProblem("\"" + key + "\" is a list of names");
        }

        private static Vector2 Spot(JObject o, string key)
        {
            // Integers and floats are both accepted, as [x, y] from the map's centre.
            if (o[key] is JArray a && a.Count == 2 && a[0].Type is JTokenType.Integer or JTokenType.Float && a[1].Type is JTokenType.Integer or JTokenType.Float)
                return new Vector2((float)a[0], (float)a[1]);
            // A missing or null place is the map's centre.
            if (o[key] == null || o[key].Type == JTokenType.Null) return Vector2.zero;
            throw new ModProblem("\"" + key + "\" is a place: [x, y] from the map's centre");
        }
    }
}
