/*
 * Turns one brain's overview into a picture: boxes in six columns for what it senses, what it
 * believes, its activities and their choices, the decider, what each activity sets going, and its
 * body, joined by bundles of legs that name what flows along them. Of builds the boxes and links
 * from the brain's activities, choices and the nodes their functions read. Lay then sizes each box
 * from its text, stacks and centres each column, and Route fixes where each leg leaves and arrives
 * before handing every leg to the shared router. Box ids are the glue: links, choice placement and
 * leg ends all find boxes by the id strings built here, so those formats must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modding.Graphs;
using Flow = Modding.Bench.Flow;

namespace Modding.Brains
{
    public static class BrainMap
    {
        // ----- the pictures, as they are built in code -----

        public const float Head = 28f;
        /// <summary>
        /// Sizes in canvas units: Head is the title band above the rows, Pad the space under the
        /// last row, and Gap both the space between stacked boxes and the margin added to every
        /// measured text width.
        /// </summary>
        public const float RowHeight = 18f;
        public const float Pad = 8f;
        public const float Gap = 24f;
        /// <summary>
        /// Between is the gap after a column's last run, Within the gap between runs inside one
        /// column; Least and Most clamp a box's width, with Most counting once per column of rows
        /// in a wide box.
        /// </summary>
        public const float Between = 120f;
        public const float Within = 100f;
        public const float Least = 170f;
        public const float Most = 280f;

        // A list spreads over two columns, and past this height over three, rather than reaching down the canvas.
        public const int TwoColumnsPast = 8;
        /// <summary>
        /// These count rows, not heights: a belief box with 9 to 24 rows takes two columns, and one
        /// with 25 or more takes three; see Box.Across.
        /// </summary>
        public const int ThreeColumnsPast = 24;

        /// <summary>
        /// Font sizes handed to the text measurer, one for titles and one for subtitles and rows.
        /// </summary>
        public const float TitleSize = 13f;
        public const float RowSize = 12f;

        /// <summary>
        /// Gives the id fragment for a name, so "Take Cover" becomes "Take_Cover" and its boxes
        /// "act.Take_Cover" and "does.Take_Cover"; every id built from an activity name goes
        /// through it, or links will not find their ends.
        /// </summary>
        public static string Safe(string name) => name.Replace('/', '_').Replace(' ', '_');

        // A category, shown without what is above it.
        private static string Short(string cat) => cat.Substring(cat.LastIndexOf('/') + 1);

        // The categories of belief, in the order they are shown.
        private static readonly string[] BeliefOrder =
        {
            "Brain/What it is doing",
            "Brain/Itself",
            "Brain/Who is about",
            "Brain/Whom it deals with",
            "Brain/Weapons",
            "Brain/Wounds and care",
            "Brain/How it fights",
            "Brain/Its day",
        };

        // Every group of choices: its id, its title, the parts it holds, what it feeds and the activity it is drawn under.
        private static readonly (string Id, string Sub, string[] What, string Into, string By)[] ChoiceGroups =
        {
            ("choices.Care", "Its care choices", new[] { "Care.Withdraw", "Care.Self", "Care.Help" }, "act.Care", "act.Care"),
            ("choices.Fight", "As it fights", new[] { "Whom", "FallBack", "Blows", "AfterBlow", "Guard" }, "does.Engage", "act.Engage"),
            ("choices.Day", "Choosing its day", new[] { "Day" }, "does.Routine", "act.Routine"),
            ("choices.Bark", "What it says", new[] { "Bark" }, "body", null),
        };

        /// <summary>
        /// Column headings, indexed by Box.Column; their count also sets how many columns Lay
        /// walks.
        /// </summary>
        private static readonly string[] Columns =
        {
            "What it senses", "What it makes of it", "What it wants, and the choices under it",
            "Which wins", "What it sets going", "Its body",
        };

        /// <summary>Builds the picture of a brain: what it senses, believes, wants, decides, sets going and carries out, laid out in columns.</summary>
        public static Map Of(BrainOverview.Brain b)
        {
            GraphNodes.Ensure();
            BrainStock.Ensure();

            var map = new Map { Title = "The brain of " + b.Kind, Source = b.Source };

            // Every box goes through this helper, so map.Boxes keeps the order boxes are made in,
            // which Ordered and the stacking in Lay depend on.
            Box Add(string id, string title, Kind kind, int column, string tip)
            {
                var box = new Box { Id = id, Title = title, Kind = kind, Column = column, Tip = tip };
                map.Boxes.Add(box);
                return box;
            }

            // What each box reads, and the belief box each read belongs under.
            var feeds = new Dictionary<string, List<NodeDef>>();             // a box's id -> the nodes it reads
            var beliefOf = new Dictionary<NodeDef, string>();                // a node -> the belief it belongs under

            // The groups of choices, each kept only where what it feeds is there, and the activity each is drawn under.
            var groups = new List<(string Id, string Sub, List<(BrainPart Part, string Chosen, string Mod)> Choices, string Into)>();
            var choiceUnder = new Dictionary<string, string>();            // a group's id -> the activity it is drawn under

            foreach (var (id, sub, what, into, by) in ChoiceGroups)
            {
                // A group is kept only when some activity has the box it feeds, as act.Name or
                // does.Name; a group feeding "body" is always kept, since the body box is always
                // made.
                if (!b.Activities.Any(a => "act." + Safe(a.Name) == into || "does." + Safe(a.Name) == into) && into != "body") continue;

                var chosen = new List<(BrainPart Part, string Chosen, string Mod)>();
                foreach (var w in what)
                {
                    var part = BrainParts.Find(w);
                    // A part the brain has no choice for falls back to the part's stock function
                    // with no mod name, so every part in the group still gets a row.
                    if (!b.Choices.TryGetValue(w, out var pick)) { chosen.Add((part, part.StockId, null)); continue; }
                    chosen.Add((part, pick.Item1, pick.Item2));
                }

                groups.Add((id, sub, chosen, into));
                // The group reads every node read by any of its chosen functions, each node once.
                feeds[id] = chosen.SelectMany(x => BrainOverview.Readings(x.Chosen)).Distinct().ToList();
                // Only when that activity is present is the group drawn under it; otherwise it has
                // no entry here and Ordered places it after the column's other boxes.
                if (by != null && b.Activities.Any(a => "act." + Safe(a.Name) == by)) choiceUnder[id] = by;
            }

            // Each activity's reads come from its own function, keyed by its box id.
            foreach (var a in b.Activities) feeds["act." + Safe(a.Name)] = BrainOverview.Readings(a.Function);

            // What it senses.
            var senses = Add("senses", "What it senses", Kind.Senses, 0, "What it sees, hears, feels and is told: the game's code, every frame.");
            // Each sense row shows its outputs lowercased and joined, so outputs "Enemy" and
            // "Noise" read "enemy, noise".
            foreach (var (_, text, tip, outs) in BrainOverview.Senses)
                senses.Rows.Add(new Row { Text = text, Value = string.Join(", ", outs.Select(o => o.Item2.ToLowerInvariant())), Tip = tip });

            // The beliefs, and its own kind's settings.
            foreach (var cat in BeliefOrder.Concat(new[] { "Brain/Its kind's settings" }))
            {
                // Gathers, across every box's reads, the nodes of this category, each once; a
                // category nothing reads gets no box at all.
                var items = new List<NodeDef>();
                foreach (var list in feeds.Values)
                    foreach (var d in list) if (d.Category == cat && !items.Contains(d)) items.Add(d);
                if (items.Count == 0) continue;

                bool settings = cat == "Brain/Its kind's settings";
                // For example, "Brain/Wounds and care" gives the id "beliefs.Wounds and care" and
                // the title "Knows: wounds and care".
                string id = "beliefs." + Short(cat);
                var box = Add(id, settings ? "Its kind's settings" : "Knows: " + Short(cat).ToLowerInvariant(),
                    settings ? Kind.Settings : Kind.Beliefs, 1, settings
                        ? "Its kind's settings the brain reads (NpcTuning): pick it to change one for every NPC of the preset."
                        : "What it makes of what it senses.");

                foreach (var d in items)
                {
                    // Remembered so the links below can tell which belief box each read node comes
                    // from.
                    beliefOf[d] = id;
                    string field = BrainOverview.Field(d.Id);
                    // Only settings rows show a value, the brain's own setting for the node's
                    // field, with at most two decimals in invariant culture: 1.5 shows "1.5",
                    // 0.333 shows "0.33", 2 shows "2".
                    box.Rows.Add(new Row
                    {
                        Text = d.Title, Tip = d.Tip,
                        Value = settings && field != null && b.Settings.TryGetValue(field, out float v) ? v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : null,
                    });
                }
            }

            // The choices, made, under the activity whose mind they turn.
            foreach (var (id, sub, chosen, into) in groups)
            {
                var box = Add(id, sub, Kind.Choices, 2, "Choices made under the activities: double-click one to open it.");
                box.Under = choiceUnder.TryGetValue(id, out var act) ? act : null;
                // A row's value is the mod that supplied the choice, empty for stock; its id,
                // "choice." plus the part id, lets Map.Find reach this box from the row.
                foreach (var (part, chosenFn, mod) in chosen)
                    box.Rows.Add(new Row { Text = part.Title, Value = mod, Id = "choice." + part.Id, Opens = chosenFn, Tip = part.Tip, Mods = mod != null });

                box.Mods = chosen.Any(x => x.Mod != null);
                box.Reads.AddRange(feeds[id].Select(d => d.Title));
            }

            // Each activity's own function, between the whole of the mind and everything it can carry out.
            foreach (var a in b.Activities)
            {
                string id = "act." + Safe(a.Name);
                var act = Add(id, a.Title, Kind.Activity, 2, (a.Part?.Tip ?? a.Title + ": a mod's own activity.") + " Double-click to open its want.");
                act.Sub = a.Mod;
                // Marked as modded when the activity comes from a mod or any of its parts is a
                // function outside the "fn/brain." prefix.
                act.Mods = a.Mod != null || a.Parts.Values.Any(v => v != null && !v.StartsWith("fn/brain.", StringComparison.Ordinal));
                act.Opens = a.Function;
                act.Reads.AddRange(feeds[id].Select(d => d.Title));

                // A row for each of its parts: how much it wants it, while it runs, how it begins and how it ends.
                foreach (var (slot, word) in new[] { ("Score", "how much it wants it"), ("Running", "under way"), ("Begin", "begins"), ("End", "ends") })
                {
                    // When the activity's part names an activity, slots are keyed under the
                    // activity's name, as "Engage.Score"; otherwise by the bare slot name.
                    string key = a.Part?.Activity != null ? a.Name + "." + slot : slot;
                    // Missing and null slots get no row, so an activity shows anywhere from none
                    // to four rows.
                    if (!a.Parts.TryGetValue(key, out string item) || item == null) continue;
                    bool mod = !item.StartsWith("fn/brain.", StringComparison.Ordinal);
                    act.Rows.Add(new Row { Text = word, Id = id + "." + slot, Opens = item, Mods = mod,
                        Value = mod ? "a mod's" : null });
                }
            }

            // The list that has the choice between the activities, and what each does when it is chosen.
            var decide = Add("decide", b.DeciderMod != null ? "Decide (" + b.DeciderMod + ")" : "Decide", Kind.Decide, 3, BrainParts.Find("Decide").Tip);
            decide.Opens = b.Decider;
            decide.Mods = b.DeciderMod != null;
            foreach (var a in b.Activities) decide.Rows.Add(new Row { Text = a.Title });
            // Both values are printed with at most two decimals, so an interval of 0.25 reads
            // "0.25 s".
            decide.Rows.Add(new Row { Text = "Thinks every", Value = b.Every.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s" });
            decide.Rows.Add(new Row { Text = "Stickiness", Value = b.Stickiness.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) });

            foreach (var a in b.Activities)
            {
                // What it does when it begins: the activity's own function, or the shared one.
                string begin = a.Parts.TryGetValue(a.Name + ".Begin", out var own) ? own : a.Parts.TryGetValue("Begin", out var shared) ? shared : null;

                var does = BrainOverview.Doings(begin);
                // The title must end in ": does", because Route matches the decider's rows to
                // these boxes by adding that suffix to the row text.
                var act = Add("does." + Safe(a.Name), a.Title + ": does", Kind.Does, 4, "What " + a.Title.ToLowerInvariant() + " sets going as it begins. Double-click to open how it begins.");
                act.Opens = begin;
                foreach (var d in does) act.Rows.Add(new Row { Text = d.Title, Tip = d.Tip });
                // A placeholder row keeps the box from having no rows to size and draw.
                if (does.Count == 0) act.Rows.Add(new Row { Text = "nothing of its own" });
            }

            var body = Add("body", "Its body", Kind.Body, 5, "What carries it out, frame by frame: the states (chase, circle, strike, flee, care...), the legs and steering, the hands and the weapon, the voice. The game's code.");
            foreach (var id in new[] { "Legs and steering", "Hands and weapon", "Where it looks", "What it says" })
                body.Rows.Add(new Row { Text = id });

            // What it senses, wired to the beliefs made of it.
            foreach (var box in map.Boxes.Where(x => x.Kind == Kind.Beliefs))
            {
                // Turns the box id back into its category by rebuilding each id; the settings box
                // is of kind Settings, so it gets no link from the senses.
                string category = BeliefOrder.FirstOrDefault(c => "beliefs." + Short(c) == box.Id);
                if (category != null && BrainOverview.Feeds.TryGetValue(category, out var fields))
                    Link(map, "senses", box.Id, Look.Reads, fields.Select(BrainOverview.SenseTitle));
            }

            // Gathers reads by the box that shows them: a choice group drawn under an activity
            // hands its reads to that activity, so the link from a belief goes to the activity
            // box, not the group.
            var carried = new Dictionary<string, List<NodeDef>>();
            foreach (var kv in feeds)
            {
                string group = choiceUnder.TryGetValue(kv.Key, out var into) ? into : kv.Key;
                if (!carried.TryGetValue(group, out var list)) carried[group] = list = new List<NodeDef>();
                foreach (var d in kv.Value) if (!list.Contains(d)) list.Add(d);
            }

            foreach (var box in map.Boxes.Where(x => x.Kind == Kind.Beliefs || x.Kind == Kind.Settings).ToList())
                foreach (var b2 in map.Boxes.Where(x => carried.ContainsKey(x.Id)).ToList())
                {
                    var from = carried[b2.Id].Where(d => beliefOf.TryGetValue(d, out var belief) && belief == box.Id).ToList();
                    if (from.Count > 0) Link(map, box.Id, b2.Id, Look.Reads, from.Select(d => d.Title));
                }

            // The look follows what the group feeds: the body gets Words, an activity gets Wants,
            // and a does box gets Runs.
            foreach (var (id, _, chosen, into) in groups)
                Link(map, id, into, into == "body" ? Look.Words : into.StartsWith("act.", StringComparison.Ordinal) ? Look.Wants : Look.Runs, chosen.Select(p => p.Part.Title));
            // Each activity sends its own title, the text Route looks for among the decider's
            // rows.
            foreach (var a in b.Activities) Link(map, "act." + Safe(a.Name), "decide", Look.Wants, new[] { a.Title });
            // One bundle fans from the decider to every does box and another gathers every does
            // box into the body, each carrying all activity titles.
            Fan(map, b.Activities.Select(a => ("decide", "does." + Safe(a.Name))), Look.Runs, b.Activities.Select(a => a.Title));
            Fan(map, b.Activities.Select(a => ("does." + Safe(a.Name), "body")), Look.Runs, b.Activities.Select(a => a.Title));

            Lay(map);
            return map;
        }

        // ----- placing -----

        private static void Link(Map map, string from, string to, Look look, IEnumerable<string> carries) => Fan(map, new[] { (from, to) }, look, carries);

        /// <summary>
        /// A leg is kept only if both ends are found, by box id or row id; a bundle left with no
        /// legs is not added, which Bundle.From, To and End rely on, as they read the first leg.
        /// </summary>
        private static void Fan(Map map, IEnumerable<(string, string)> legs, Look look, IEnumerable<string> carries)
        {
            var bundle = new Bundle { Look = look };
            foreach (var (f, t) in legs)
                if (map.Find(f) != null && map.Find(t) != null)
                    bundle.Legs.Add(new Leg { From = f, To = t });

            if (bundle.Legs.Count == 0) return;
            bundle.Carries.AddRange(carries);
            map.Bundles.Add(bundle);
        }

        /// <summary>How large a box is, from the text it must hold.</summary>
        public static UnityEngine.Vector2 SizeOf(Box b)
        {
            // Width is the widest of the title, the subtitle and each row, each with Gap added; a
            // row with a value adds 14 plus the value's width in the mono face.
            float title = Flow.FlowText.Width(b.Title, TitleSize, Flow.FlowText.Face.Semi) + Gap;
            if (!string.IsNullOrEmpty(b.Sub)) title = Math.Max(title, Flow.FlowText.Width(b.Sub, RowSize, Flow.FlowText.Face.Regular) + Gap);

            float rows = 0f;
            foreach (var row in b.Rows)
                rows = Math.Max(rows, Flow.FlowText.Width(row.Text, RowSize, Flow.FlowText.Face.Regular)
                    + (string.IsNullOrEmpty(row.Value) ? 0 : 14 + Flow.FlowText.Width(row.Value, RowSize, Flow.FlowText.Face.Mono)) + Gap);

            float most = Most;
            // A wide box caps one column of rows at Most and multiplies by Across: a two-across
            // belief box whose widest row needs 300 becomes 280 × 2 = 560, and its cap grows to
            // 560 too.
            if (b.Wide) { rows = Math.Min(Most, rows) * b.Across; most = Most * b.Across; }
            float width = Math.Max(title, rows);

            // Height is the title band, one row for a subtitle if any, one row per line of rows
            // (Deep), and Pad: three rows with no subtitle give 28 + 54 + 8 = 90.
            float height = Head + (string.IsNullOrEmpty(b.Sub) ? 0 : RowHeight) + b.Deep * RowHeight + Pad;
            // Width is clamped between Least and the cap and rounded up to tens, height up to
            // even: a needed width of 203 becomes 210, and 150 becomes 170.
            return new UnityEngine.Vector2(
                (float)Math.Ceiling(Math.Max(Least, Math.Min(most, width)) / 10) * 10,
                (float)Math.Ceiling(height / 2) * 2);
        }

        private static void Lay(Map map)
        {
            var sizes = map.Boxes.ToDictionary(b => b, SizeOf);

            // Stacked height of boxes with a Gap between each; for no boxes it gives -Gap, which
            // is why empty runs are treated apart below.
            float R(IEnumerable<Box> boxes) => boxes.Sum(b => sizes[b].y + Gap) - Gap;

            // Down each column, the boxes in the order they are written, kept in one run.
            var runs = new List<List<Box>>[Columns.Length];
            for (int c = 0; c < Columns.Length; c++)
            {
                var col = Ordered(map.Boxes.Where(b => b.Column == c).ToList());
                var keep = new List<List<Box>> { new List<Box>() };
                float gives = R(col), taken = 0f;
                int want = 1;
                // A new run starts only while fewer than want runs exist, so with want at 1 every
                // column stays a single run.
                float cap = gives / want;

                foreach (var b in col)
                {
                    // When a split is allowed, a run breaks before a box whose middle would pass
                    // the cap, never before a run's first box.
                    if (taken > 0 && taken + sizes[b].y / 2 > cap && keep.Count < want) { keep.Add(new List<Box>()); taken = 0; }
                    keep[keep.Count - 1].Add(b);
                    taken += sizes[b].y + Gap;
                }

                runs[c] = keep;
            }

            // The tallest stacked run across all columns; every run is centred against it.
            float width = runs.SelectMany(p => p).Max(p => p.Count == 0 ? 0 : R(p));

            float at = 0;
            for (int c = 0; c < Columns.Length; c++)
            {
                // Empty columns take no space and get no heading rectangle.
                if (runs[c].All(p => p.Count == 0)) continue;

                float from = at;
                for (int r = 0; r < runs[c].Count; r++)
                {
                    var sub = runs[c][r];
                    float deep = sub.Count > 0 ? sub.Max(b => sizes[b].x) : 0;
                    // Centres the run vertically, rounded to tens: a run 300 tall against a
                    // tallest of 500 starts at 100.
                    float y = (float)Math.Round((width - R(sub)) / 2 / 10) * 10;
                    foreach (var b in sub)
                    {
                        b.At = new UnityEngine.Rect(at, y, sizes[b].x, sizes[b].y);
                        // Each step is rounded up to even, matching the even heights SizeOf
                        // returns.
                        y += (float)Math.Ceiling((sizes[b].y + Gap) / 2) * 2;
                    }
                    // The column advances by its widest box, then by Between after its last run or
                    // by Within between runs.
                    at += deep + (r == runs[c].Count - 1 ? Between : Within);
                }

                // The heading rectangle spans the column's runs with 16 on each side, leaving out
                // the trailing Between, and reaches from 50 above the top to 30 below the tallest
                // run.
                map.Columns.Add((Columns[c], new UnityEngine.Rect(from - 16, -50, at - from - Between + 32, width + 80)));
            }

            // Routing comes only after every box has its place, since leg ends are read from box
            // rectangles.
            Route(map);
            // Bounds start from the first column's rectangle and grow by union with each; with no
            // columns they stay the default rectangle.
            map.Bounds = map.Columns.Count > 0 ? map.Columns[0].Item2 : default;
            foreach (var (_, colr) in map.Columns) map.Bounds = Flow.XyFlow.Union(map.Bounds, colr);
        }

        /// <summary>A column's boxes, with each group of choices straight after the activity it is drawn under.</summary>
        private static List<Box> Ordered(List<Box> col)
        {
            var list = new List<Box>();
            // Choice groups were made before the activities, so without this they would sit above
            // them; each other box is followed by the groups under it, and any group left over
            // goes to the end.
            foreach (var b in col.Where(x => x.Kind != Kind.Choices)) { list.Add(b); list.AddRange(col.Where(x => x.Kind == Kind.Choices && x.Under == b.Id)); }
            list.AddRange(col.Where(x => !list.Contains(x)));
            return list;
        }

        /// <summary>Every leg's ends, and its path by the router the flows use.</summary>
        private static void Route(Map map)
        {
            // Pairs each leg with its bundle, so the net name below can tell lone legs from fans.
            var links = map.Bundles.SelectMany(x => x.Legs.Select(l => (x, l))).ToList();

            foreach (var (_, l) in links)
            {
                var a = map.Find(l.From);
                // Legs leave from the right edge, 14 below the top, except from the decider, which
                // leaves at the row whose text plus ": does" matches the target's title; with no
                // match FindIndex gives -1 and RowY uses the first row.
                l.Start = new UnityEngine.Vector2(a.At.xMax,
                    a.Kind == Kind.Decide ? RowY(a, a.Rows.FindIndex(r => r.Text + ": does" == TitleOf(map, l.To))) : a.At.y + 14);
            }

            foreach (var box in map.Boxes)
            {
                // Incoming legs are ordered by where they start, top first, so their ends stack in
                // the same order.
                var ins = links.Select(x => x.l).Where(l => l.To == box.Id).OrderBy(l => l.Start.y).ThenBy(l => l.Start.x).ToList();
                for (int i = 0; i < ins.Count; i++)
                {
                    // The decider takes each leg at its source's row, the body takes every does
                    // leg at one point, and other boxes step ends down by 14 or less: a 54-high
                    // box with four legs steps by (54 - 14 - 8) / 4 = 8, giving 14, 22, 30 and 38
                    // below its top.
                    float at;
                    if (box.Kind == Kind.Decide) at = RowY(box, box.Rows.FindIndex(r => r.Text == TitleOf(map, ins[i].From)));
                    else if (box.Kind == Kind.Body && ins[i].From.StartsWith("does.", StringComparison.Ordinal)) at = box.At.y + 14;
                    else at = box.At.y + 14 + i * Math.Min(14, (box.At.height - 14 - Pad) / Math.Max(1, ins.Count));
                    // Rounded to whole units.
                    ins[i].End = new UnityEngine.Vector2(box.At.xMin, (float)Math.Round(at));
                }
            }

            // The legs of one fan share the net name "bundle" plus its index; a lone leg's net is
            // its source box id.
            var asks = new List<Flow.Router.Ask>();
            foreach (var (b, l) in links)
                asks.Add(new Flow.Router.Ask { Key = l, Net = b.Legs.Count <= 1 ? l.From : "bundle" + map.Bundles.IndexOf(b), FromNode = l.From, ToNode = l.To, From = l.Start, To = l.End });

            var rects = map.Boxes.ToDictionary(x => x.Id, x => x.At);
            var routed = Flow.Router.Route(asks, rects);
            // A leg the router returns no path for is drawn straight from its start to its end.
            foreach (var (_, l) in links) l.Route = routed.TryGetValue(l, out var r) ? r : new List<UnityEngine.Vector2> { l.Start, l.End };
        }

        /// <summary>
        /// Null when no box has the id, which then matches no row.
        /// </summary>
        static string TitleOf(Map map, string box) => map.Boxes.FirstOrDefault(x => x.Id == box)?.Title;

        /// <summary>
        /// The middle of a row, laid out as SizeOf counts it: with no subtitle, row 2 sits at top +
        /// 28 + 36 + 9 = top + 73; a negative row counts as row 0.
        /// </summary>
        public static float RowY(Box b, int row) => b.At.y + Head + (string.IsNullOrEmpty(b.Sub) ? 0 : RowHeight) + Math.Max(0, row) * RowHeight + RowHeight / 2;

        // ----- what is drawn, and so what it is laid in -----

        public enum Kind { Senses, Beliefs, Settings, Choices, Activity, Decide, Does, Body }
        /// <summary>
        /// How a bundle is drawn; Bundle.Width takes its thickness from it.
        /// </summary>
        public enum Look { Reads, Wants, Runs, Words }

        public sealed class Row
        {
            public string Text;
            public string Value;
            public string Tip;
            public string Id;                 // a row's own id, by which its box can be found
            /// <summary>
            /// The name of the function behind the row, from the chosen or slot function.
            /// </summary>
            public string Opens;
            /// <summary>
            /// Set when the row's choice named a mod or its slot function lies outside "fn/brain.".
            /// </summary>
            public bool Mods;
        }

        public sealed class Box
        {
            public string Id;
            public string Title;
            public string Sub;
            public string Tip;
            public Kind Kind;
            public int Column;
            public UnityEngine.Rect At;
            public string Opens;
            public bool Mods;
            public string Under;              // a group of choices: the activity it is drawn under

            /// <summary>Whether its rows are spread over more than one column.</summary>
            public bool Wide => Across > 1;

            /// <summary>
            /// Only belief boxes spread: 9 to 24 rows give 2 across, 25 or more give 3.
            /// </summary>
            public int Across => Kind == Kind.Beliefs && Rows.Count > TwoColumnsPast
                ? (Rows.Count > ThreeColumnsPast ? 3 : 2) : 1;
            /// <summary>
            /// Lines of rows, rounded up: 25 rows three across make 9 lines; no rows make 0.
            /// </summary>
            public int Deep => (Rows.Count + Across - 1) / Across;

            public readonly List<Row> Rows = new List<Row>();
            /// <summary>
            /// Titles of the nodes the box reads, filled for choice and activity boxes.
            /// </summary>
            public readonly List<string> Reads = new List<string>();
        }

        /// <summary>One path a link takes, and the points where it leaves and arrives at its ends.</summary>
        public sealed class Leg
        {
            public string From;
            public string To;
            public UnityEngine.Vector2 Start;
            public UnityEngine.Vector2 End;
            public List<UnityEngine.Vector2> Route;
        }

        /// <summary>Legs drawn as one, and what they carry.</summary>
        public sealed class Bundle
        {
            public Look Look;
            /// <summary>
            /// These read the first leg and so need at least one, which Fan ensures.
            /// </summary>
            public string From => Legs[0].From;
            public string To => Legs[0].To;
            public UnityEngine.Vector2 End => Legs[0].End;
            public bool Touches(string box) => box != null && Legs.Exists(l => l.From == box || l.To == box);

            public readonly List<string> Carries = new List<string>();
            public readonly List<Leg> Legs = new List<Leg>();

            /// <summary>
            /// At least 1, even when nothing is carried.
            /// </summary>
            public int Count => Math.Max(1, Carries.Count);
            /// <summary>
            /// Read links thicken with what they carry, 1.5 plus 0.4 each up to 6: five items give
            /// 3.5 and twelve hit the cap; Runs draw at 2.5, the rest at 2.
            /// </summary>
            public float Width => Look == Look.Reads ? Math.Min(6, 1.5f + Carries.Count * 0.4f) : Look == Look.Runs ? 2.5f : 2;
        }

        public sealed class Map
        {
            public string Title;
            public string Source;
            public UnityEngine.Rect Bounds;
            public readonly List<Box> Boxes = new List<Box>();
            public readonly List<Bundle> Bundles = new List<Bundle>();
            /// <summary>
            /// Each shown column's heading and rectangle, in column order, with empty columns left
            /// out.
            /// </summary>
            public readonly List<(string, UnityEngine.Rect)> Columns = new List<(string, UnityEngine.Rect)>();

            /// <summary>
            /// Matches a box by its own id or by any of its rows' ids, so a row id leads to the box
            /// holding it; a null id finds nothing.
            /// </summary>
            public Box Find(string id) => id == null ? null : Boxes.FirstOrDefault(b => b.Id == id || b.Rows.Any(r => r.Id == id));
            public IEnumerable<Bundle> Of(string box) => Bundles.Where(x => x.Touches(box));
            /// <summary>
            /// The ids at both ends of each leg touching the box, the box itself included and
            /// repeats kept.
            /// </summary>
            public IEnumerable<string> Near(string box) => Bundles.SelectMany(x => x.Legs).Where(l => l.From == box || l.To == box).SelectMany(l => new[] { l.From, l.To });
        }
    }
}
