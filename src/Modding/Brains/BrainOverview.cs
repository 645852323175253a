/*
 * Builds a picture of one NPC kind's brain. Of starts from the game's stock activities (Ours,
 * Stock) and lays each fitting mod file over them, in the order given. Draw turns the resulting
 * Brain into a graph of seven columns: senses, beliefs, choices, wants, the decider, what each
 * activity sets going, and the body. Draw learns what to show by opening each function's body
 * (Body, through Resolve, BrainStock or a loaded program) and scanning its nodes with Readings,
 * Doings and Calls. Every node definition it makes is added to NodeCatalog before Arrange runs,
 * and Arrange places each node by the column prefix its id starts with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;

namespace Modding.Brains
{
    // The brain of one kind of NPC, wired up: every sense, what it makes of them, which ways of acting it has and which of them
    // wins, what each one sets going, and the body that carries it out.
    //
    // The truth is the running graph: the stock functions (Ours, per kind - BrainStock) and any mod's file (BrainMods).
    public static class BrainOverview
    {
        /// <summary>
        /// Prefix of every node definition id this view makes; Readings skips nodes under it, so
        /// the view never lists its own nodes as something a function reads.
        /// </summary>
        public const string View = "brain/view/";
        public const string Category = "Game code (advanced)/Brain/Overview";
        private const string All = "all";
        private const float Within = 70f; // inside a column
        /// <summary>
        /// Gap is the vertical space after each node in Arrange and the padding in every height
        /// guess; Across is the x space after a column's last piece, where Within is used between
        /// its pieces.
        /// </summary>
        private const float Gap = 40f;
        private const float Across = 140f;

        // Finds a function by its id before the stock ones and the loaded programs are asked; unset, only those are asked.
        public static Func<string, GraphFunction> Resolve;

        // One way of acting: its parts as the game stands.
        public sealed class Item
        {
            public string Name; // activity name (Idle, Chase, Resupply) or choice part id
            public string Title;
            public BrainPart Part; // null = a mod's own activity
            /// <summary>
            /// Stock activities key their parts by full part id ("Chase.Begin"), a mod's own
            /// activity by bare names ("Score", "Begin"); Draw looks for both forms.
            /// </summary>
            public readonly Dictionary<string, string> Parts = new(StringComparer.OrdinalIgnoreCase); // part id -> function id
            public string Function; // what it wants: the Score part's function
            /// <summary>
            /// Null while the game's own function stands; an empty string when the file that set it
            /// has no mod.
            /// </summary>
            public string Mod; // the mod behind Function
        }

        // The brain of one kind, as the game stands.
        public sealed class Brain
        {
            /// <summary>
            /// Source is the names of the files that fitted, joined with commas, or "the game's
            /// own" when none did; only Of sets it.
            /// </summary>
            public string Kind = "", Source = "";
            /// <summary>
            /// DeciderMod stays null until a file sets Decide; Draw then shows it in the decider's
            /// title.
            /// </summary>
            public string Decider, DeciderMod;
            public readonly List<Item> Activities = new();
            /// <summary>
            /// Defaults kept when no file sets them; Draw makes them the defaults of the decide
            /// node's "every" and "stickiness" pins.
            /// </summary>
            public float Every = 0.2f, Stickiness = 0.05f;
            /// <summary>
            /// Part id of a choice -&gt; the function a mod put there and that mod; a part missing
            /// here uses its stock function (Choice).
            /// </summary>
            public readonly Dictionary<string, (string Function, string Mod)> Choices = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keyed by the NpcTuning field name (Tuned's second entry); each settings pin takes
            /// its default from here, 0 when missing.
            /// </summary>
            public readonly Dictionary<string, float> Settings = new(StringComparer.Ordinal); // kind settings the brain reads
        }

        // The game's own brain: its decider and its activities in their own order.
        public static Brain Ours()
        {
            // Kind is "ours" here; Of renames it for the kind it builds.
            Brain brain = new() { Kind = "ours", Decider = BrainParts.Find("Decide").StockId };
            // Activities keep NpcMinds.Ours order, which is also the order of the w. and b. pins
            // on the decide node.
            foreach (string name in NpcMinds.Ours) brain.Activities.Add(Stock(name));
            return brain;
        }

        // One of the game's activities as it stands - its Score part's function, each of its parts' stock one.
        public static Item Stock(string name)
        {
            // An activity's Score part is named "<activity>.Score", e.g. "Chase.Score"; its stock
            // function is what the item wants.
            BrainPart score = BrainParts.Find(name + ".Score");
            Item item = new() { Name = name, Title = BrainParts.Activity(name)?.Item1 ?? name, Part = score, Function = score.StockId };
            // Every part whose Activity is this one, Score included, is keyed by its full id, e.g.
            // "Chase.Begin".
            foreach (BrainPart p in BrainParts.All) if (p.Activity == name) item.Parts[p.Id] = p.StockId;
            return item;
        }

        // A mind's brain, mods over the stock: each that fits the facts adds its changes in load order (BrainMods), and later
        // ones can change an activity someone else added.
        public static Brain Of(IEnumerable<BrainMods.File> files, in BrainKind.Facts facts, string kind)
        {
            // A fresh stock brain each call, so nothing carries over from one kind to the next.
            Brain brain = Ours();
            brain.Kind = kind;
            List<string> sources = new();
            // A file whose For does not fit the facts adds nothing, not even a source name.
            foreach (BrainMods.File f in files) if (f.For.Fits(facts))
            {
                string mod = f.Mod?.Id ?? "";
                sources.Add(string.IsNullOrEmpty(f.Title) ? f.Path : f.Title);
                // A file leaving Every or Stickiness null keeps what the defaults or earlier files
                // set; the last file that sets one wins.
                brain.Every = f.Every ?? brain.Every; brain.Stickiness = f.Stickiness ?? brain.Stickiness;
                // Only items whose Part belongs to an activity can be switched off; a mod's own
                // activity (Part null) stays even if Off names it.
                brain.Activities.RemoveAll(a => a.Part != null && a.Part.Activity != null && f.Off.Contains(a.Name)); // left out here
                foreach (KeyValuePair<string, string> use in f.Use)
                {
                    BrainPart part = BrainParts.Find(use.Key);
                    // "Decide" takes the decider; a Below part is a choice and goes to Choices;
                    // any other part belongs to an activity.
                    if (part.Id == "Decide") { brain.Decider = use.Value; brain.DeciderMod = mod; }
                    else if (part.Below) brain.Choices[part.Id] = (use.Value, mod);
                    else
                    {
                        // If that activity was switched off or never added, the change is dropped;
                        // a Score part also moves Function and Mod, so Draw reads the mod's wants.
                        Item item = brain.Activities.FirstOrDefault(x => x.Name == part.Activity);
                        if (item != null) { item.Parts[part.Id] = use.Value; if (part.Of == "Score") { item.Function = use.Value; item.Mod = mod; } }
                    }
                }
                foreach (BrainMods.Own own in f.Add)
                {
                    // The name match here is case-sensitive, while Before below is matched
                    // ignoring case.
                    brain.Activities.RemoveAll(x => x.Name == own.Name); // an own activity can replace one the game (or another mod) added
                    Item item = new() { Name = own.Name, Title = own.Title, Function = own.Score, Mod = mod };
                    // Bare keys, unlike the stock "<name>.Score" ones; Draw and the Begin lookup
                    // allow for both.
                    item.Parts["Score"] = own.Score;
                    if (own.Running != null) item.Parts["Running"] = own.Running;
                    if (own.Begin != null) item.Parts["Begin"] = own.Begin;
                    if (own.End != null) item.Parts["End"] = own.End;
                    // A Before that matches nothing, or is missing, puts the new activity last;
                    // with Idle, Chase, a Before of "idle" inserts at 0.
                    int before = brain.Activities.FindIndex(x => string.Equals(x.Name, own.Before, StringComparison.OrdinalIgnoreCase));
                    brain.Activities.Insert(before >= 0 ? before : brain.Activities.Count, item);
                }
            }
            // The file titles (or paths when untitled) that took part.
            brain.Source = sources.Count > 0 ? string.Join(", ", sources) : "the game's own";
            return brain;
        }

        // The brain's whole wiring standing: what it knows of (sense), what it makes of that (beliefs), the choices under them, each
        // want (act), what is decided (decide), each way of acting with what it sets going (does), and the body that is told (motor).
        public static Graph Draw(Brain b)
        {
            // Called before any function body is opened or NodeCatalog is looked up below.
            GraphNodes.Ensure();
            BrainStock.Ensure();
            Graph graph = new() { Name = "brain", Title = "The brain of " + b.Kind, Note = b.Source };
            Dictionary<string, NodeDef> defs = new();
            // reads: each activity or choice item -> the pure nodes its function reads; performs:
            // each activity -> what its Begin function sets going.
            Dictionary<Item, List<NodeDef>> reads = new(), performs = new();
            // under: the choices an activity's Score function calls, drawn as inputs on its node.
            Dictionary<Item, List<Item>> under = new();
            List<Item> choices = new();
            foreach (Item a in b.Activities)
            {
                reads[a] = Readings(a.Function);
                // Prefers the stock key "<name>.Begin", then a mod's own "Begin"; with neither,
                // Doings gets null and returns an empty list, so the activity only "Goes on".
                performs[a] = Doings(a.Parts.TryGetValue(a.Name + ".Begin", out string begun) ? begun : a.Parts.TryGetValue("Begin", out string shared) ? shared : null);
                under[a] = new();
                foreach (BrainPart part in Calls(a.Function))
                {
                    // A choice called by several activities is made once and shared, so its node
                    // is wired into each of them.
                    Item u = choices.FirstOrDefault(x => x.Name == part.Id);
                    if (u == null)
                    {
                        u = Choice(b, part);
                        reads[u] = Readings(u.Function);
                        choices.Add(u);
                    }
                    under[a].Add(u);
                }
            }
            List<(Item, string)> actives = new(); // every choice that answers what is happening right now, and where it goes
            foreach (BrainPart part in BrainParts.All)
            {
                // Only choices (Below parts) are taken; those under "Care" are left out here, and
                // so is one whose activity this brain lacks.
                if (!part.Below || part.Under == "Care") continue;
                if (part.Under != null && !b.Activities.Any(x => x.Name == part.Under)) continue; // its activity is not in this brain
                Item u = Choice(b, part);
                reads[u] = Readings(u.Function);
                choices.Add(u);
                // A choice under an activity feeds that activity's does node, "Bark" feeds the
                // body, and any other feeds the "Who is about" beliefs node.
                actives.Add((u, part.Under != null ? "does." + Safe(part.Under) : part.Id == "Bark" ? "motor" : "beliefs." + Short("Brain/Who is about")));
            }

            Dictionary<string, List<NodeDef>> by = new(); // category -> the read nodes, each one drawn once
            // Categories and their nodes come in the order first met across all items.
            foreach (List<NodeDef> list in reads.Values) foreach (NodeDef d in list)
                {
                    if (!by.TryGetValue(d.Category, out List<NodeDef> l)) by[d.Category] = l = new List<NodeDef>();
                    if (!l.Contains(d)) l.Add(d);
                }

            // The sense column: y steps by pin count, e.g. Eyes with 3 pins moves y by 40 + 90 +
            // 60 = 190.
            float y = 0;
            foreach (var (name, title, tip, pins) in Senses)
            {
                NodeDef def = Def(defs, View + "Sense." + name, title, NodeRole.Pure, tip,
                    pins.Select(o => new PinDef { Name = o.Name, Title = o.Title, Kind = o.Kind, Type = o.Type, Out = true }).ToArray());
                Put(graph, "sense." + name, def, 0, y);
                y += Gap + 30 * pins.Length + 60;
            }
            y = 0;
            // Belief categories in drawing order; one that nothing reads is skipped and gets no
            // beliefs node.
            foreach (string cat in new[] { "Brain/What it is doing", "Brain/Itself", "Brain/Who is about", "Brain/Whom it deals with", "Brain/Weapons", "Brain/Wounds and care", "Brain/How it fights", "Brain/Its day", "Brain/Its kind's settings" })
            {
                if (!by.TryGetValue(cat, out List<NodeDef> list)) continue;
                // "Brain/Who is about" gives "Who is about", used unchanged in the node id
                // "beliefs.Who is about" that PutItem and the actives wire to.
                string belief = cat[(cat.LastIndexOf('/') + 1)..];
                List<PinDef> pins = new();
                // The settings node takes one input per setting read, e.g. "set.DangerRange" with
                // its default from Settings["dangerRange"]; 0 when unset or when Tuned has no
                // field for it.
                if (cat == "Brain/Its kind's settings")
                {
                    foreach (NodeDef d in list)
                    {
                        string field = Field(d.Id);
                        pins.Add(new PinDef { Name = "set." + Bare(d.Id), Title = d.Title, Kind = PinKind.Float, Tip = d.Tip + (field != null ? " NpcTuning." + field : ""), Default = new JValue(field != null && b.Settings.TryGetValue(field, out float setting) ? setting : 0f) });
                    }
                }
                else if (Feeds.TryGetValue(cat, out string[] feeds))
                {
                    // One input per sense that feeds the belief, its dot turned to an underscore
                    // ("Eyes.people" -> "Eyes_people") so the wires below can name it.
                    foreach (string feed in feeds)
                    {
                        PinKind kind = SenseKind(feed, out string type);
                        pins.Add(new PinDef { Name = feed.Replace('.', '_'), Title = SenseTitle(feed), Kind = kind, Type = type });
                    }
                }
                // The one output every item reading this belief is wired from (PutItem).
                pins.Add(new PinDef { Name = All, Title = "All of it", Kind = PinKind.Any, Out = true, Tip = "Wired to everything that reads any of this" });
                // Only the "Who is about" node gets an input for each choice that reports to it.
                if (cat == "Brain/Who is about")
                    foreach (var (choice, to) in actives)
                        if (to == "beliefs." + belief) pins.Add(new PinDef { Name = "c." + Safe(choice.Name), Title = choice.Title, Kind = PinKind.Object, Type = "Player.Character" });
                foreach (NodeDef d in list)
                {
                    // Each read node becomes an output pin of the same kind and type as its first
                    // non-exec output.
                    PinDef output = d.Outputs.First(p => !p.IsExec);
                    pins.Add(new PinDef { Name = Bare(d.Id), Title = d.Title, Kind = output.Kind, Type = output.Type, Choices = output.Choices, Out = true, Tip = d.Tip });
                }
                NodeDef def = Def(defs, View + "Beliefs." + belief, belief == "Its kind's settings" ? "Its kind's settings" : "Knows: " + belief.ToLowerInvariant(), NodeRole.Pure,
                    cat == "Brain/Its kind's settings" ? "Its kind's settings the brain reads (NpcTuning): change one here for every NPC of the preset." : "What it makes of what it senses.",
                    pins.ToArray());
                string id = "beliefs." + belief;
                Put(graph, id, def, 360, y);
                if (cat != "Brain/Its kind's settings" && Feeds.TryGetValue(cat, out string[] wired))
                    foreach (string feed in wired)
                    {
                        string[] at = feed.Split('.');
                        // A feed "Body.health" runs from node "sense.Body", pin "health", into the
                        // input "Body_health".
                        graph.Wires.Add(new Wire { From = "sense." + at[0], Out = at[1], To = id, In = feed.Replace('.', '_') });
                    }
                // E.g. 8 pins move y by 40 + 192 + 50 = 282.
                y += Gap + 24 * pins.Count + 50;
            }
            y = 0;
            // Choices go above the activities on one running y, whose final value also centres the
            // decide node.
            foreach (Item c in choices) PutItem(graph, defs, c, reads[c], null, 800, ref y, true);
            foreach (Item a in b.Activities) PutItem(graph, defs, a, reads[a], under[a], 800, ref y, false);

            // What is decided: what each of them is worth (w.), how it weighs, what the brain takes up (b.).
            List<PinDef> weighs = new();
            // w. inputs come in activity order, so they pair one to one with the b. outputs below.
            foreach (Item a in b.Activities) weighs.Add(new PinDef { Name = "w." + Safe(a.Name), Title = a.Title, Kind = PinKind.Float, Tip = "What " + a.Title.ToLowerInvariant() + " is worth now" });
            weighs.Add(new PinDef { Name = "stickiness", Title = "Stickiness", Kind = PinKind.Float, Default = new JValue(b.Stickiness), Tip = "How much an activity under way has to be beaten by before it is dropped" });
            weighs.Add(new PinDef { Name = "every", Title = "Thinks every", Kind = PinKind.Float, Default = new JValue(b.Every), Tip = "Seconds between one weighing up and the next" });
            foreach (Item a in b.Activities) weighs.Add(new PinDef { Name = "b." + Safe(a.Name), Title = a.Title, Kind = PinKind.Exec, Out = true, Tip = "Takes up " + a.Title.ToLowerInvariant() });
            string decider = b.DeciderMod != null ? "Decide (" + b.DeciderMod + ")" : "Decide";
            // The decider's def id carries a hash of the activity names, so brains with different
            // activity lists get different decide definitions rather than one replacing another's
            // pins.
            int hash = string.Join(",", b.Activities.Select(a => Safe(a.Name))).GetHashCode();
            NodeDef decide = Def(defs, View + "Decide." + hash.ToString("x8"), decider, NodeRole.Flow, BrainParts.Find("Decide").Tip, weighs.ToArray());
            // Centred against the choice and activity column: with y at 1000 and 10 pins, (1000 -
            // 300) / 2 = 350; never above 0.
            Put(graph, "decide", decide, 1260, Math.Max(0f, (y - (60f + weighs.Count * 24f)) / 2f));
            foreach (Item a in b.Activities)
                graph.Wires.Add(new Wire { From = "act." + Safe(a.Name), Out = "score", To = "decide", In = "w." + Safe(a.Name) });

            float down = 0;
            List<string> thens = new();
            foreach (Item a in b.Activities)
            {
                List<NodeDef> begin = performs[a];
                List<PinDef> of = new() { new PinDef { Name = "in", Kind = PinKind.Exec } };
                // A choice under this activity that answers with a value gets an input here; one
                // that answers by setting things going goes into "in" instead (see the actives'
                // wires below).
                foreach (var (choice, to) in actives)
                    if (to == "does." + Safe(a.Name) && OutOf(choice).Kind != PinKind.Exec) of.Add(new PinDef { Name = "c." + Safe(choice.Name), Title = choice.Title, Kind = OutOf(choice).Kind });
                // Only "then" is wired on to the body; each doing gets its own exec output as
                // well, for show.
                of.Add(new PinDef { Name = "then", Title = begin.Count == 0 ? "Goes on" : "Sets going", Kind = PinKind.Exec, Out = true, Tip = begin.Count == 0 ? null : "It may: " + string.Join(", ", begin.Select(d => d.Title)) });
                foreach (NodeDef d in begin) of.Add(new PinDef { Name = Bare(d.Id), Title = d.Title, Kind = PinKind.Exec, Out = true, Tip = d.Tip });
                NodeDef def = Def(defs, View + "Does." + Safe(a.Name), a.Title + ": does", NodeRole.Action,
                    "What " + a.Title.ToLowerInvariant() + " sets going as it begins" + (a.Parts.ContainsKey(a.Name + ".Begin") || a.Parts.ContainsKey("Begin") ? "" : " (nothing of its own)"),
                    of.ToArray());
                string id = "does." + Safe(a.Name);
                Put(graph, id, def, 1640, down);
                graph.Wires.Add(new Wire { From = "decide", Out = "b." + Safe(a.Name), To = id, In = "in" });
                // Kept as "does.X:then" and split at ':' when the body's wires are made.
                thens.Add(id + ":then");
                down += Gap + 24 * of.Count + 36;
            }

            // The body's "c.Bark" input is where the Bark choice's "said" output arrives.
            NodeDef motor = Def(defs, View + "Motor", "Its body", NodeRole.Action, "What carries it out, frame by frame: the states (chase, circle, strike, flee, care...), the legs and steering, the hands and the weapon, the voice. The game's code.",
                new PinDef { Name = "in", Kind = PinKind.Exec },
                new PinDef { Name = "c.Bark", Title = "What it says", Kind = PinKind.Text },
                new PinDef { Name = "legs", Title = "Legs and steering", Kind = PinKind.Vector, Out = true },
                new PinDef { Name = "hands", Title = "Hands and weapon", Kind = PinKind.Object, Type = "Player.CharacterInventory", Out = true },
                new PinDef { Name = "eyes", Title = "Where it looks", Kind = PinKind.Vector, Out = true },
                new PinDef { Name = "voice", Title = "What it says", Kind = PinKind.Text, Out = true });
            Put(graph, "motor", motor, 2020, Math.Max(0f, down / 2f - 100f));
            foreach (string then in thens)
            {
                string[] at = then.Split(':');
                graph.Wires.Add(new Wire { From = at[0], Out = at[1], To = "motor", In = "in" });
            }
            // Exec answers enter the target's "in"; value answers enter the "c." pin made for them
            // above.
            foreach (var (choice, to) in actives)
            {
                PinDef output = OutOf(choice);
                graph.Wires.Add(new Wire { From = "choice." + Safe(choice.Name), Out = output.Name, To = to, In = output.Kind == PinKind.Exec ? "in" : "c." + Safe(choice.Name) });
            }
            // Must come before Arrange, whose default size looks each node's definition up in
            // NodeCatalog to count its pins.
            foreach (NodeDef def in defs.Values) NodeCatalog.Add(def);
            // Every node id here starts with one of Columns' prefixes, so Arrange gives each node
            // a new place; the coordinates given to Put above hold only until then.
            Arrange(graph, null);
            return graph;
        }

        /// <summary>
        /// A choice item with the function a mod set for its part, or the part's stock one with Mod
        /// left null.
        /// </summary>
        private static Item Choice(Brain brain, BrainPart part)
            => brain.Choices.TryGetValue(part.Id, out var set)
                ? new Item { Name = part.Id, Title = part.Title, Part = part, Function = set.Function, Mod = set.Mod }
                : new Item { Name = part.Id, Title = part.Title, Part = part, Function = part.StockId };

        // What a choice answers with: a worth, yes or no, how many, what it says - or whom, or what it sets going.
        private static PinDef OutOf(Item item)
        {
            BrainPart part = item.Part;
            // A mod's own activity (Part null) and any Score part answer with a float "score", the
            // pin decide and PutItem wire from.
            if (part == null || part.Of == "Score")
                return new PinDef { Name = "score", Title = "Wants it", Kind = PinKind.Float, Out = true };
            switch (part.Gives)
            {
                case PinKind.Float:
                    return new PinDef { Name = "score", Title = "Worth", Kind = PinKind.Float, Out = true };
                case PinKind.Bool:
                    return new PinDef { Name = "yes", Title = "Yes or no", Kind = PinKind.Bool, Out = true };
                case PinKind.Int:
                    // "Day" answers with a block rather than a count, under the same pin name
                    // "value".
                    return new PinDef { Name = "value", Title = part.Id == "Day" ? "Block" : "How many", Kind = PinKind.Int, Out = true };
                case PinKind.Text:
                    return new PinDef { Name = "said", Title = "Says", Kind = PinKind.Text, Out = true };
                default:
                    // Any other kind: "Whom" answers with a character, every other part with an
                    // exec "then".
                    if (part.Id != "Whom") return new PinDef { Name = "then", Title = "Sets going", Kind = PinKind.Exec, Out = true };
                    return new PinDef { Name = "whom", Title = "Whom", Kind = PinKind.Object, Type = "Player.Character", Out = true };
            }
        }

        /// <summary>
        /// "Brain/Weapons" -&gt; "Weapons"; a name without '/' comes back whole.
        /// </summary>
        private static string Short(string cat) => cat.Substring(cat.LastIndexOf('/') + 1);

        // Lays the nodes out column by column (Columns), wrapping a long column into several, with a note over each.
        public static void Arrange(Graph g, Func<GraphNode, Vector2> size)
        {
            // Default size: 260 wide and Gap + 24 per pin tall, e.g. 5 pins -> 160; a node with no
            // known definition counts as one pin.
            size ??= n =>
            {
                NodeDef def = NodeCatalog.Find(n.Node);
                return new Vector2(260f, Gap + 24f * (def != null ? def.Pins.Length : 1));
            };
            // Cleared first, so arranging again does not stack a second set of notes.
            g.Notes.Clear();
            List<List<GraphNode>> columns = new();
            float total = 0;
            foreach (var (prefix, _) in Columns)
            {
                // A node joins the first column whose prefix it starts with; within a column nodes
                // keep their order in g.Nodes.
                List<GraphNode> nodes = g.Nodes.Where(n => n.Id.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                columns.Add(nodes);
                foreach (GraphNode n in nodes) total += size(n).y + Gap;
            }
            float tallest = 0;
            // Indexes 3 and 5 are "act." and "does." in Columns; tallest is at least their height,
            // so they never wrap, and reordering Columns changes which columns this holds for.
            foreach (int q in new[] { 3, 5 }) tallest = Math.Max(tallest, columns[q].Sum(n => size(n).y + Gap)); // the wants and what they set going stay whole
            // A floor from the whole height: total 4000 gives sqrt(3,600,000), about 1897.
            tallest = Math.Max(tallest, (float)Math.Sqrt(total * 900f));

            List<List<List<GraphNode>>> wrapped = new();
            foreach (List<GraphNode> column in columns)
            {
                List<List<GraphNode>> parts = new() { new List<GraphNode>() };
                float filled = 0;
                float height = column.Sum(n => size(n).y + Gap);
                // E.g. height 5000 with tallest 3000 gives 2 pieces of about 2500 each.
                int count = Math.Max(1, (int)Math.Ceiling(height / tallest));
                float each = height / count;
                foreach (GraphNode n in column)
                {
                    float h = size(n).y + Gap;
                    // A new piece starts when the current one holds something and the next node's
                    // middle would pass the share; there are never more than count pieces, and the
                    // last takes what is left.
                    if (filled > 0 && filled + h / 2 > each && parts.Count < count)
                    {
                        parts.Add(new List<GraphNode>());
                        filled = 0;
                    }
                    parts[parts.Count - 1].Add(n);
                    filled += h;
                }
                wrapped.Add(parts);
            }

            // high is the tallest piece without its trailing gap; every piece is centred against
            // it.
            float high = 0;
            foreach (List<List<GraphNode>> parts in wrapped)
                foreach (List<GraphNode> part in parts)
                    high = Math.Max(high, Math.Max(0f, part.Sum(n => size(n).y + Gap) - Gap));

            float x = 0;
            for (int i = 0; i < wrapped.Count; i++)
            {
                // An empty column takes no room and gets no note.
                if (columns[i].Count == 0) continue;
                float start = x;
                foreach (List<GraphNode> part in wrapped[i])
                {
                    float length = Math.Max(0f, part.Sum(n => size(n).y + Gap) - Gap);
                    float wide = part.Count > 0 ? part.Max(n => size(n).x) : 0f;
                    // Centred and rounded to 10: high 1000 and length 600 give a top of 200.
                    float top = (float)Math.Round((high - length) / 2f / 10f) * 10f;
                    foreach (GraphNode n in part)
                    {
                        n.X = x;
                        n.Y = top;
                        // Steps rounded up to 10: a node 135 tall moves the next down by 180.
                        top += (float)Math.Ceiling((size(n).y + Gap) / 10f) * 10f;
                    }
                    // The last piece is found by reference; only after it does x take Across
                    // instead of Within.
                    x += (float)Math.Ceiling((wide + (part == wrapped[i][wrapped[i].Count - 1] ? Across : Within)) / 10f) * 10f;
                }
                // The note runs from 60 above the top to 40 below the tallest piece, and about 20
                // past the column on each side.
                g.Notes.Add(new GraphNote { Text = Columns[i].Item2, X = start - 20f, Y = -60f, W = x - start - Across + Gap, H = high + 100f, Colour = "grey" });
            }
        }

        // One activity (or choice): the choices it weighs, what it reads grouped by belief, and what it answers with.
        private static void PutItem(Graph g, Dictionary<string, NodeDef> defs, Item a, List<NodeDef> read, List<Item> subs, float x, ref float y, bool under)
        {
            List<PinDef> pins = new();
            // Choices are drawn with subs null, so they get no c. inputs.
            if (subs != null)
                foreach (Item c in subs) pins.Add(new PinDef { Name = "c." + Safe(c.Name), Title = c.Title, Kind = PinKind.Float });
            // Reads grouped by short category in the order first met; one "g." input per group,
            // whose tip lists what it reads.
            List<(string Cat, List<NodeDef> Defs)> groups = new();
            foreach (NodeDef d in read)
            {
                string cat = Short(d.Category);
                int at = groups.FindIndex(u => u.Cat == cat);
                if (at < 0) groups.Add((cat, new List<NodeDef> { d }));
                else groups[at].Defs.Add(d);
            }
            foreach (var (cat, list) in groups)
                pins.Add(new PinDef { Name = "g." + Safe(cat), Title = cat + ": " + list.Count, Kind = PinKind.Any, Tip = "It reads: " + string.Join(", ", list.Select(d => d.Title)) });
            pins.Add(OutOf(a));
            string mod = a.Mod != null ? " (" + a.Mod + ")" : "";
            string tip = a.Part?.Tip ?? a.Title + ": a mod's own activity.";
            // The def id gains "@mod" when a mod supplies the function, so a mod's version and the
            // stock one are separate definitions, while the node id stays one per item.
            NodeDef def = Def(defs, View + (under ? "Choice." : "Act.") + Safe(a.Name) + (a.Mod != null ? "@" + a.Mod : ""), a.Title + mod, NodeRole.Pure, tip + " Double-click to open: " + a.Function, pins.ToArray());
            string id = (under ? "choice." : "act.") + Safe(a.Name);
            Put(g, id, def, x, y);
            // Each group is wired from the matching beliefs node's "all" output; its id uses the
            // category unchanged, as Draw builds it.
            foreach (var (cat, _) in groups)
                g.Wires.Add(new Wire { From = "beliefs." + cat, Out = All, To = id, In = "g." + Safe(cat) });
            if (subs != null)
                foreach (Item c in subs)
                    g.Wires.Add(new Wire { From = "choice." + Safe(c.Name), Out = "score", To = id, In = "c." + Safe(c.Name) });
            // E.g. 6 pins move y by 40 + 144 + 40 = 224.
            y += Gap + 24f * pins.Count + Gap;
        }

        private static GraphNode Put(Graph g, string id, NodeDef def, float x, float y)
        {
            // y is rounded to the nearest 10; x is kept as given.
            GraphNode node = new() { Id = id, Node = def.Id, X = x, Y = (float)Math.Round(y / 10f) * 10f };
            g.Nodes.Add(node);
            return node;
        }

        private static void Note(Graph g, string text, float x, float y, float w, float h)
        {
            g.Notes.Add(new GraphNote { Text = text, X = x, Y = y, W = w, H = h, Colour = "grey" });
        }

        private static NodeDef Def(Dictionary<string, NodeDef> defs, string id, string title, NodeRole role, string tip, params PinDef[] pins)
        {
            // Every definition goes in this view's Category, marked Advanced; a later one with the
            // same id replaces the earlier one in defs.
            NodeDef def = new() { Id = id, Title = title, Category = Category, Role = role, Side = NodeSide.Everywhere, Tip = tip, Pins = pins, Advanced = true };
            defs[id] = def;
            return def;
        }

        // The brain's pure nodes a function reads (not its parts, the stock ones, the deciders or this view's own).
        public static List<NodeDef> Readings(string function)
        {
            List<NodeDef> found = new();
            foreach (GraphNode n in Body(function)?.Nodes ?? Enumerable.Empty<GraphNode>())
            {
                // Skips anything outside "brain/" and the parts, stock, decider, this view's own
                // and "brain/Counted" nodes.
                if (!n.Node.StartsWith("brain/", StringComparison.Ordinal) || n.Node.StartsWith("brain/part/", StringComparison.Ordinal) || n.Node.StartsWith("brain/ours/", StringComparison.Ordinal)
                    || n.Node.StartsWith("brain/decide/", StringComparison.Ordinal) || n.Node.StartsWith(View, StringComparison.Ordinal) || n.Node == "brain/Counted") continue;
                NodeDef def = NodeCatalog.Find(n.Node);
                // Only pure nodes are kept, each once, in order of first appearance.
                if (def != null && def.Role == NodeRole.Pure && !found.Contains(def)) found.Add(def);
            }
            return found;
        }

        // What a function sets going.
        public static List<NodeDef> Doings(string function)
        {
            List<NodeDef> found = new();
            foreach (GraphNode n in Body(function)?.Nodes ?? Enumerable.Empty<GraphNode>())
            {
                if (!n.Node.StartsWith("brain/", StringComparison.Ordinal) || n.Node.StartsWith("brain/decide/", StringComparison.Ordinal)) continue;
                NodeDef def = NodeCatalog.Find(n.Node);
                // Only actions in "Brain/What it sets going" count; each once, in order of first
                // appearance.
                if (def != null && def.Role == NodeRole.Action && def.Category == "Brain/What it sets going" && !found.Contains(def)) found.Add(def);
            }
            return found;
        }

        // The brain's parts a function calls.
        public static List<BrainPart> Calls(string function)
        {
            List<BrainPart> found = new();
            foreach (GraphNode n in Body(function)?.Nodes ?? Enumerable.Empty<GraphNode>())
            {
                if (!n.Node.StartsWith("brain/part/", StringComparison.Ordinal)) continue;
                // The part id is what follows "brain/part/", e.g. "brain/part/Bark" -> "Bark".
                BrainPart part = BrainParts.Find(n.Node.Substring("brain/part/".Length));
                if (part != null && !found.Contains(part)) found.Add(part);
            }
            return found;
        }

        public static Graph Body(string function)
        {
            // Null for no function; otherwise Resolve is asked first, then the stock functions,
            // then a loaded program, and null comes back when none has it.
            if (function == null) return null;
            if (Resolve != null)
            {
                GraphFunction resolved = Resolve(function);
                if (resolved != null) return resolved.Body;
            }
            Graph body = BrainStock.Find(function).Item2?.Body;
            if (body == null)
            {
                FunctionProgram program = GraphFunctions.Program(function);
                if (program == null) return null;
                body = program.Function.Body;
            }
            return body;
        }

        /// <summary>
        /// Text after the last '/', e.g. "a/b/DangerRange" -&gt; "DangerRange"; whole when there is
        /// none.
        /// </summary>
        private static string Bare(string id) => id.Substring(id.LastIndexOf('/') + 1);

        /// <summary>
        /// "Who is about" -&gt; "Who_is_about"; used in node ids and pin names.
        /// </summary>
        private static string Safe(string name) => name.Replace('/', '_').Replace(' ', '_');

        // The kind's setting (NpcTuning) a belief reads, if any.
        internal static string Field(string belief)
        {
            // A belief id ending in "DangerRange" gives "dangerRange"; one not in Tuned gives
            // null.
            string bare = Bare(belief);
            foreach (var (name, field) in Tuned)
                if (name == bare) return field;
            return null;
        }

        internal static string SenseTitle(string f)
        {
            // "Eyes.people" -> "People seen"; a feed naming no known sense pin comes back as it
            // was.
            string[] at = f.Split('.');
            foreach (var (name, _, _, pins) in Senses)
                if (name == at[0])
                    foreach (var pin in pins)
                        if (pin.Name == at[1]) return pin.Title;
            return f;
        }

        /// <summary>
        /// "Body.health" -&gt; Float with a null type; an unknown feed gives Any.
        /// </summary>
        private static PinKind SenseKind(string f, out string type)
        {
            string[] at = f.Split('.');
            type = null;
            foreach (var (name, _, _, pins) in Senses)
                if (name == at[0])
                    foreach (var pin in pins)
                        if (pin.Name == at[1])
                        {
                            type = pin.Type;
                            return pin.Kind;
                        }
            return PinKind.Any;
        }

        /// <summary>
        /// Each sense: its name (the first half of a feed and of its "sense." node id), title, tip,
        /// and its output pins.
        /// </summary>
        internal static readonly (string Name, string Title, string Tip, (string Name, string Title, PinKind Kind, string Type)[] Pins)[] Senses =
        {
            ("Eyes", "Eyes", "What it sees: people, weapons lying, bodies - in its sight, by day or by night, crouched or still (NpcSenses).", new (string, string, PinKind, string)[]
            {
                ("people", "People seen", PinKind.List, "Player.Character"),
                ("weapons", "Weapons lying", PinKind.List, "Player.WeaponPickup"),
                ("bodies", "Bodies", PinKind.List, "Player.Character"),
            }),
            ("Ears", "Ears", "What it hears: blows, screams, steel, arrows past, its friends' shouts (NpcBrain.Perception).", new (string, string, PinKind, string)[]
            {
                ("noises", "Noises", PinKind.List, "Environment.Noise"),
                ("shouts", "Shouts", PinKind.List, "Player.Character"),
            }),
            ("Body", "Its body", "What it feels: its wounds and blood, its health, its hands and what is in them, its nerve.", new (string, string, PinKind, string)[]
            {
                ("wounds", "Wounds", PinKind.Object, "Player.Wounds"),
                ("health", "Health", PinKind.Float, null),
                ("hands", "Hands", PinKind.Object, "Player.CharacterInventory"),
            }),
            ("Word", "Word and orders", "What it is told: its band's orders, the law's business, the hour, a friend calling it over.", new (string, string, PinKind, string)[]
            {
                ("orders", "Band orders", PinKind.Enum, "Player.NpcBand.Order"),
                ("law", "The law", PinKind.Object, "Law.Justice"),
                ("hour", "The hour", PinKind.Float, null),
            }),
        };

        // Which senses feed each belief.
        internal static readonly Dictionary<string, string[]> Feeds = new()
        {
            ["Brain/What it is doing"] = new[] { "Body.wounds", "Word.orders" },
            ["Brain/Itself"] = new[] { "Body.health", "Body.hands" },
            ["Brain/Who is about"] = new[] { "Eyes.people", "Ears.noises", "Ears.shouts", "Word.orders", "Word.law" },
            ["Brain/Weapons"] = new[] { "Eyes.weapons", "Body.hands" },
            ["Brain/Wounds and care"] = new[] { "Body.wounds", "Body.health", "Eyes.bodies" },
        };

        // Belief -> the kind's setting (NpcTuning) it reads.
        public static readonly (string, string)[] Tuned =
        {
            ("CorneredDistance", "corneredDistance"),
            ("CareBreaksAt", "careBreaksAt"),
            ("DangerRange", "dangerRange"),
            ("PatchUpBleeding", "patchUpBleeding"),
            ("HelpCourage", "helpCourage"),
            ("ComboChance", "comboChance"),
            ("ArcherPress", "archerPress"),
            ("PressTired", "pressTired"),
            ("MaxCombo", "maxCombo"),
        };

        // The columns, left to right: node id prefix, title.
        private static readonly (string, string)[] Columns =
        {
            ("sense.", "What it senses"),
            ("beliefs.", "What it makes of it"),
            ("choice.", "The choices under them"),
            ("act.", "What it wants"),
            ("decide", "Which wins"),
            ("does.", "What it sets going"),
            ("motor", "Its body"),
        };
    }
}
