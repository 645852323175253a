/*
 * Fills the side panel of the bench's brain view and makes the brain-file changes asked for there.
 * BrainSide picks a panel from what is picked in the brain map: the kind's tuning settings, the
 * decider, an activity and its parts, an activity box's outgoing bundles, or the brain file
 * itself. Every change goes through FileHere, which finds or makes the mod's brain file for the
 * current kind, and is then reported with BrainChanged. Functions of the mod's own live in one
 * brains graph got from BrainGraphDoc. The rest covers the docs dialog and its shortcut, and the
 * maps group of the bench's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Modding.Bench.Flow;
using Modding.Bench.Changes;
using Modding.Brains;
using Modding.Docs;
using Modding.Graphs;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the panel from scratch each time. The checks run in order, so a settings box
        /// wins over a part and the decider wins over other parts. When none of them match, the
        /// brain file panel shows.
        /// </summary>
        void BrainSide()
        {
            // Nothing to fill before the panel element exists.
            if (_brainSide == null) return;
            _brainSide.Clear();
            string picked = _brainMap?.PickedId;
            var (part, item, fn) = PartAt(picked);                            // what's this a part of: the stock's, or the mod's own
            BrainMap.Box box = _brainMap?.Map?.Find(picked);
            if (box != null && box.Kind == BrainMap.Kind.Settings) { TuningSide(); return; }
            if (part != null && part.Id == "Decide") { DeciderSide(); return; }
            if (item != null || part != null) { ActivitySide(part, item); return; }
            if (box != null)                                                  // an activity's box: the bundles out of it
            {
                var side = BenchLook.Section(box.Title);
                side.Add(BenchLook.Text(box.Tip ?? "", "b-hint"));
                // Titles of the boxes the bundles lead to. A bundle whose target box isn't in the
                // map is left out.
                var outs = _brainMap.Map.Bundles.Where(x => x.From == box.Id)
                    .Select(x => _brainMap.Map.Find(x.To)?.Title).Where(t => t != null).ToList();
                if (outs.Count > 0) side.Add(BenchLook.Text("Goes to: " + string.Join(", ", outs), "b-hint"));
                _brainSide.Add(side);
                return;
            }
            BrainFileSide();
        }

        /// <summary>
        /// With make false this only looks and may return null. With make true a missing file is
        /// made, stored, picked as the one at hand and marked unsaved, so the caller can write into
        /// it straight away.
        /// </summary>
        Modding.Brains.BrainMods.File FileHere(bool make)
        {
            if (_brainFile != null && _brainFiles.TryGetValue(_brainFile, out var open)) return open;   // the one at hand, whatever its For
            foreach (var f in _brainFiles.Values)                              // else another of the mod's that fits this kind
                if (FactsOf(f.For).Equals(_brainFacts)) return f;
            if (!make) return null;
            // The kind's label without its "a " gives the file name; when that comes out empty,
            // "kind" is used instead.
            var word = GraphDoc.NameOf(KindLabel(_brainFacts).Replace("a ", ""));
            var path = "brains/" + (word.Length > 0 ? word : "kind") + ".brain.json";
            // Counts up from 2 until the path is taken by neither a loaded file nor a file on
            // disk. For example, if brains/guard.brain.json exists, the next tried is
            // brains/guard2.brain.json, then guard3.
            for (int n = 2; _brainFiles.ContainsKey(path) || File.Exists(Path.Combine(_project.Folder, path)); n++) path = "brains/" + word + n + ".brain.json";
            var made = new Modding.Brains.BrainMods.File { Mod = BrainMod(), Path = path, Title = "The brain of " + KindLabel(_brainFacts).Replace("a ", "") };
            // For is filled from the same kind facts that the lookup above compares against. A
            // Default tuning isn't listed.
            if (_brainFacts.Kit != null) made.For.Kits.Add(_brainFacts.Kit);
            if (_brainFacts.Side != null) made.For.Sides.Add(_brainFacts.Side);
            if (_brainFacts.Tuning != null && _brainFacts.Tuning != "Default") made.For.Tunings.Add(_brainFacts.Tuning);
            made.For.Roles = _brainFacts.Roles;
            _brainFiles[path] = made; _brainFile = path; _brainUnsaved.Add(path);
            List();                                                            // the file shows straight off in the list
            return made;
        }

        // an activity's part: its score, begin and end - the stock's, or the mod's own
        void ActivitySide(BrainPart part, BrainOverview.Item item)
        {
            // The caller only comes here with item or part set, so one of the two titles is always
            // there.
            string fn = item?.Title ?? part.Title;
            // "Of the mod's own" when the item has no stock part and the part, if any, belongs to
            // no activity. "Choice" when the part sits below an activity. Otherwise "Activity".
            var section = BenchLook.Section(item != null && (part == null || part.Activity == null) && item.Part == null ? "Activity of the mod's own"
                : part != null && part.Below ? "Choice" : "Activity");
            section.Add(BenchLook.Strong(fn));
            section.Add(BenchLook.Text(part?.Tip ?? item?.Title ?? "", "b-hint"));
            _brainSide.Add(section);
            var parts = BenchLook.Section("Its parts");
            // For a stock item: its activity's parts that aren't below it, then the choices under
            // it. For a bare part: just that part. Otherwise: nothing.
            var several = item != null && item.Part != null ? BrainParts.All.Where(p => p.Activity == item.Name && !p.Below)
                .Concat(BrainParts.All.Where(p => p.Under == item.Name)) : part != null ? (IEnumerable<BrainPart>)new[] { part } : Enumerable.Empty<BrainPart>();
            foreach (var p in several) parts.Add(PartRow(p));
            if (item != null && item.Part == null)                             // the mod's own function, open it to read and change it
                foreach (var piece in item.Parts)
                {
                    var row = BenchLook.Box("row");
                    row.Add(BenchLook.Text(piece.Key, "grow"));
                    // Each piece's value is the function the button opens and shows as its
                    // tooltip.
                    var at = piece.Value;
                    row.Add(BenchLook.Tip<Button>(BenchLook.Btn("Open", () => OpenBrainFunction(at), null, "sm"), at));
                    parts.Add(row);
                }
            _brainSide.Add(parts);
            if (item != null && item.Part != null && item.Part.Activity != null)   // a stock activity: off for these NPCs
            {
                var off = BenchLook.Section("For " + KindLabel(_brainFacts).Replace("a ", "these: "));
                // Makes the kind's brain file if there is none, then lists the activity's name as
                // switched off in it.
                off.Add(BenchLook.Tip<Button>(BenchLook.Btn("Switch off", () =>
                { var f = FileHere(true); f.Off.Add(item.Name); BrainChanged(f); }, null, "sm"), "These NPCs never take it up"));
                _brainSide.Add(off);
            }
            if (item != null && item.Part == null)                                  // one of the mod's own: take it out for this kind
            {
                // Only looks, so the button shows only when this kind's file already adds the
                // activity. Taking it out removes every entry of that name.
                var mine = FileHere(false);
                if (mine != null && mine.Add.Any(o => o.Name == item.Name))
                {
                    var off = BenchLook.Section("For this kind");
                    off.Add(BenchLook.Btn("Take it out", () =>
                    { mine.Add.RemoveAll(o => o.Name == item.Name); BrainChanged(mine); }, null, "sm danger"));
                    _brainSide.Add(off);
                }
            }
        }

        /// <summary>
        /// One row per part: whose function runs it here, an Open button for that function, and a
        /// button to swap between the game's function and a copy of the mod's own.
        /// </summary>
        VisualElement PartRow(BrainPart p)
        {
            string mine = Using(p);                                            // whether this NPC gets the mod's own here
            var row = BenchLook.Box("f-brain-part");
            row.style.marginBottom = 8;
            var head = BenchLook.Box("row");
            // what it is: the score, the "running" bonus, a choice below the activity, or another of its parts
            head.Add(BenchLook.Tip(BenchLook.Strong(p.Of == "Score" ? "Wants it" : p.Of == "Running" ? "Under way" : p.Below ? p.Title : p.Of), p.Tip));
            head.Add(BenchLook.Box("sp"));
            head.Add(BenchLook.Text(mine != null ? "the mod's" : "the game's", mine != null ? "gold" : "dim"));
            row.Add(head);
            var bar = BenchLook.Box("row");
            string fn = mine ?? p.StockId;                                     // the function behind it, the mod's when it has one here
            bar.Add(BenchLook.Tip<Button>(BenchLook.Btn("Open", () => OpenBrainFunction(fn), null, "sm"), fn));
            // With no function of the mod's own here, the button offers a copy; otherwise it
            // offers going back to the game's.
            if (mine == null) bar.Add(BenchLook.Tip<Button>(BenchLook.Btn("Use my own", () => UseMyOwn(p), "copy", "sm"),
                "A copy of the game's in the mod, for these NPCs: change it as you like"));
            else bar.Add(BenchLook.Tip<Button>(BenchLook.Btn("The game's", () => BackToOurs(p), null, "sm ghost"), "These NPCs use the game's own again (the mod's function stays)"));
            row.Add(bar);
            return row;
        }

        // the mod's own copy of one of the stock functions, so these NPCs use theirs
        void UseMyOwn(BrainPart p)
        {
            // Item2 is the stock function to copy. Without one, nothing happens.
            var stock = BrainStock.Of(p).Item2;
            if (stock == null) return;
            var doc = BrainGraphDoc();
            var copy = new Graph { Functions = { stock } };                     // a function brought into another graph: the file round trip takes it over
            var read = GraphFile.Read(GraphFile.Write(copy));
            // After the round trip, the temporary graph lets go of the stock function again.
            copy.Functions.Clear();
            var made = read.Functions[0];
            // The copy's name is made from p.Stock through FreeName on the brains graph's top.
            made.Name = FunctionEdits.FreeName(doc.Top, p.Stock);
            // The body came from another graph, so it is pointed at the copy and at the brains
            // graph's top before being added.
            made.Body.Name = made.Name;
            made.Body.Function = made;
            made.Body.Top = doc.Top;
            made.Category = "Brain";
            // Marked before the function goes in, the same way NewActivity does.
            doc.Mark();
            doc.Top.Functions.Add(made);
            FunctionsChanged(doc);
            var file = FileHere(true);
            // In this kind's file, the part's id now points to the copy's function id.
            file.Use[p.Id] = NodeCatalog.FunctionId(ModId, made.Name);
            BrainChanged(file);
            Toast(p.Title + " is the mod's own now for " + KindLabel(_brainFacts).Replace("a ", "") + ": change it as you like");
            OpenFunction(doc, made);
        }

        void BackToOurs(BrainPart p)
        {
            // Every file shown stops using the mod's function for this part. Only files that had
            // one are reported changed, and the function itself stays in the graph.
            foreach (var file in FilesShown().ToList())
                if (file.Use.Remove(p.Id)) BrainChanged(file);
        }

        // the mod's brains graph, created where it's asked for
        GraphDoc BrainGraphDoc()
        {
            // Registers the brains graph in the manifest under GraphsKey. If that entry is missing
            // or isn't an array, a new array takes its place.
            if (!GraphFiles().Contains(BrainGraph, StringComparer.OrdinalIgnoreCase))
            {
                if (!(_project.Manifest[GraphsKey] is JArray groups)) _project.Manifest[GraphsKey] = groups = new JArray();
                groups.Add(BrainGraph);                                         // the brains graph, kept with the mod's from the first
                _project.Changed();
            }
            // When the graph isn't open yet, it is read from disk, or else made new and marked
            // unsaved, and then adopted.
            if (!_graphs.TryGetValue(BrainGraph, out var doc))
            {
                doc = ReadGraph(BrainGraph) ?? new GraphDoc(BrainGraph, new Graph { Name = BrainsKey, Title = _project.Title + " brains" })
                { Unsaved = true };
                // A graph read from disk with an empty title gets the project's title plus "
                // brains".
                if (doc.Top.Title.Length == 0) doc.Top.Title = _project.Title + " brains";
                Adopt(doc);
            }
            return doc;
        }

        void DeciderSide()
        {
            var d = BrainParts.Find("Decide");
            var decider = BenchLook.Section("The decider");
            decider.Add(BenchLook.Text(d.Tip, "b-hint"));
            _brainSide.Add(decider);
            var side = BenchLook.Section("For " + KindLabel(_brainFacts).Replace("a ", "these: "));
            // Shows _brainShown's value and writes to the kind's file, making it if needed. Every
            // is clamped to 0.05–5 seconds: typing 0 stores 0.05, typing 10 stores 5.
            side.Add(BenchLook.Prop("Thinks every", Number(_brainShown.Every, v =>
            { var f = FileHere(true); f.Every = Mathf.Clamp(v, 0.05f, 5f); BrainChanged(f); }),
                "Seconds between one weighing up and the next (0.2): at once all the same when something happens"));
            // Stickiness is clamped to 0–1: 1.5 is stored as 1.
            side.Add(BenchLook.Prop("Stickiness", Number(_brainShown.Stickiness, v =>
            { var f = FileHere(true); f.Stickiness = Mathf.Clamp01(v); BrainChanged(f); }),
                "How much an activity under way has to be beaten by before it is dropped (0.05)"));
            _brainSide.Add(side);
            var graph = BenchLook.Section("Its graph");
            graph.Add(PartRow(d));
            _brainSide.Add(graph);
        }

        // the kind's numbers the brain reads from its tuning preset: a change is a change to that preset
        void TuningSide()
        {
            // A kind with no tuning reads the Default preset.
            var preset = _brainFacts.Tuning ?? "Default";
            var side = BenchLook.Section("Its kind's settings");
            side.Add(BenchLook.Text("The numbers the brain reads from its tuning preset, " + preset + " (NpcTuning): a change here is every NPC of the preset's, kept as a change of asset/NpcTuning/" + preset + ".", "b-hint"));
            _brainSide.Add(side);
            foreach (var (id, label) in BrainOverview.Tuned)
            {
                NodeDef tip = NodeCatalog.Find("brain/" + id);
                // A setting missing from what is shown starts at 0.
                var value = _brainShown.Settings.TryGetValue(label, out var v) ? v : 0f;
                var at = label;
                side.Add(BenchLook.Prop(tip?.Title ?? label,
                    Number(value, x =>
                    {
                        // If the preset's patch can't be had, the edit is dropped.
                        var patch = TuningPatch(preset, true);
                        if (patch.IsNull) return;
                        Book().Mark();
                        // maxCombo is stored as a whole number, rounded with Math.Round's default,
                        // so 2.6 gives 3 and 2.5 gives 2. Every other setting is stored as typed.
                        PatchBook.Set(patch, at, at == "maxCombo" ? new JValue((long)Math.Round(x)) : new JValue(x));
                        // After the patch is touched, the project is told it changed, and the
                        // state and brain view are rebuilt to show the new value.
                        PatchBook.Touch(patch);
                        _project.Changed();
                        State();
                        ShowBrain();
                    }), tip != null ? tip.Tip : null));
            }
        }

        /// <summary>
        /// With a file: its name (trimmed on edit), what it is for and its path, the parts it takes
        /// over, and its switched-off activities, each with a button to switch it back on. Without
        /// a file, only a hint shows. The new-activity button shows either way.
        /// </summary>
        void BrainFileSide()
        {
            var file = FileHere(false);
            var side = BenchLook.Section(file != null ? "Brain file" : "The brain of " + KindLabel(_brainFacts).Replace("a ", ""));
            if (file != null)
            {
                side.Add(BenchLook.Prop("Name", BenchLook.Field(file.Title, t => { file.Title = t.Trim(); BrainChanged(file); List(); })));
                side.Add(BenchLook.Text("For " + file.For.Describe() + " · " + file.Path, "b-hint"));
                if (file.Use.Count > 0) side.Add(BenchLook.Text("Its own: " + string.Join(", ", file.Use.Keys), "b-hint"));
                if (file.Off.Count > 0) side.Add(BenchLook.Text("Switched off: " + string.Join(", ", file.Off), "b-hint"));
                // Each button removes just its own name from Off.
                foreach (var off in file.Off.ToList())                          // a switched-off activity back on for this kind
                {
                    var o = off;
                    side.Add(BenchLook.Btn("Switch " + o + " on again", () => { file.Off.Remove(o); BrainChanged(file); }, null, "sm ghost"));
                }
            }
            else side.Add(BenchLook.Text("As the game has it. Pick a kind above; any change here makes a brain file of the mod for it.", "b-hint"));
            side.Add(BenchLook.Tip(BenchLook.Btn("An activity of its own", NewActivity, "plus", "sm"),
                "Something these NPCs do of the mod's own: how much they want it, how they go about it, how they let go of it"));
            _brainSide.Add(side);
        }

        // make an activity that's the mod's own: its functions made beside the brains graph (one to score how much an NPC
        // wants it now, one to begin it, one to end it), named after it (ModId.Name) for the brain file to add for the kind
        void NewActivity()
        {
            var dialog = new BenchModal(_root, "An activity of its own", 460f);
            var name = "";
            // With isDelayed off, the value changes on each keystroke, so Make it reads the latest
            // text without the field having to lose focus first.
            var field = BenchLook.Field("", s => name = s); field.isDelayed = false;
            dialog.Body.Add(BenchLook.Prop("Name", field, "\"Pray at Prime\", \"Loot the dead\": what they do"));
            dialog.Button("Cancel", dialog.Close, "ghost");
            dialog.Button("Make it", () =>
            {
                // An empty name, or one that NameOf turns into nothing, becomes "Errand".
                var bare = GraphDoc.NameOf(name.Trim().Length > 0 ? name : "Errand"); if (bare.Length == 0) bare = "Errand";
                // Upper-cases the first letter: a bare name of loot becomes Loot.
                bare = char.ToUpperInvariant(bare[0]) + bare.Substring(1);
                var doc = BrainGraphDoc();
                // Three names, each made free in the graph by FreeName, starting from, for
                // example, LootScore, LootBegin and LootEnd.
                var scoreName = FunctionEdits.FreeName(doc.Top, bare + "Score");
                var beginName = FunctionEdits.FreeName(doc.Top, bare + "Begin");
                var endName = FunctionEdits.FreeName(doc.Top, bare + "End");
                doc.Mark();
                doc.Top.Functions.Add(OwnFunction(doc.Top, scoreName, name.Trim() + ": how much it wants it", score: true));
                doc.Top.Functions.Add(OwnFunction(doc.Top, beginName, name.Trim() + ": begin", score: false));
                doc.Top.Functions.Add(OwnFunction(doc.Top, endName, name.Trim() + ": end", score: false));
                FunctionsChanged(doc);
                var file = FileHere(true);                                         // the mod's brain for this kind gets it
                // An earlier entry with the same name is replaced, so making the same activity
                // twice leaves one entry that points at the newest functions.
                file.Add.RemoveAll(o => o.Name == ModId + "." + bare);
                file.Add.Add(new Modding.Brains.BrainMods.Own
                {
                    Name = ModId + "." + bare, Title = name.Trim().Length > 0 ? name.Trim() : bare,
                    Score = NodeCatalog.FunctionId(ModId, scoreName), Begin = NodeCatalog.FunctionId(ModId, beginName), End = NodeCatalog.FunctionId(ModId, endName)
                });
                BrainChanged(file);
                dialog.Close();
                OpenFunction(doc, doc.Top.FunctionNamed(scoreName));               // scoring it comes first
            }, "primary");
            // Focus is scheduled, so it happens once the dialog is up.
            field.schedule.Execute(() => field.Focus());
        }

        // one of the three functions: its NPC and what it does next (a score shows how much, an end what it lets go of), ready to wire
        static GraphFunction OwnFunction(Graph top, string name, string title, bool score)
        {
            // Every one of the three takes the NPC's brain as who. Its body starts with the start
            // node wired to the output node, ready for nodes in between.
            var f = new GraphFunction { Name = name, Title = title, Category = "Brain" };
            f.Inputs.Add(new GraphVar { Name = "who", Kind = PinKind.Object, Type = "Player.NpcBrain" });
            f.Body.Name = name;
            f.Body.Function = f;
            f.Body.Top = top;
            f.Body.Nodes.Add(new GraphNode { Id = "start", Node = "fn/in", X = 40, Y = 120 });
            var out1 = new GraphNode { Id = "n1", Node = "fn/out", X = 400, Y = 120 };
            f.Body.Nodes.Add(out1);
            f.Body.Wires.Add(new Wire { From = "start", Out = "then", To = "n1", In = "in" });
            // The score function also takes running and returns a score that starts at 0.1, so a
            // new activity is wanted a little before anything is wired.
            if (score)
            {
                f.Inputs.Add(new GraphVar { Name = "running", Kind = PinKind.Bool });
                f.Outputs.Add(new GraphVar { Name = "score", Kind = PinKind.Float });
                out1.Values["score"] = 0.1;
                f.Body.Notes.Add(new GraphNote { Text = "How much it wants this now, 0 not at all to 1 nothing matters more. "
                    + "Its day wants 0.05, a fight 0.5 to 0.7, a fright 0.6 to 0.95. Running: how much it wants to go on with it.", X = 20, Y = 20, W = 600, H = 220, Colour = "grey" });
            }
            else f.Body.Notes.Add(new GraphNote { Text = "How it goes about it - People/Orders and Brain/What it sets going - and, for an end, "
                + "what it lets go of.", X = 20, Y = 20, W = 600, H = 220, Colour = "grey" });
            return f;
        }

        /// <summary>
        /// Shows up to three decimals in the invariant culture: 0.2 shows as "0.2", a third as
        /// "0.333". Text that doesn't parse as a number calls nothing.
        /// </summary>
        static TextField Number(float value, Action<float> done) => BenchLook.Field(
            value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            s => { if (float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) done(v); }, false, true);
        // the bench opened with the modding docs, on a page of them when one is given
        public static void OpenWithDocs(string page = null)
        {
            // If no bench is open after Open, the docs don't open.
            Open();
            if (_open != null) _open.OpenDocs(page);
        }

        // the Docs button, its tooltip naming the shortcut
        VisualElement DocsButton()
        {
            // The shortcut is registered first so the tooltip can name its key.
            DocsKey();
            DocLinks.Opener = page => _open?.OpenDocs(page);                   // links in the docs open other pages of them
            var wrap = BenchLook.Box("b-grp");
            var button = BenchLook.Btn("Docs", () => OpenDocs(null), null, "ghost");
            button.Insert(0, new DocsIcon(16f));
            button.tooltip = "The modding docs (" + BenchKeys.Name(KeyDocs) + ")";
            wrap.Add(button);
            return wrap;
        }
        // the docs shortcut, registered once
        static void DocsKey()
        {
            // The static flag registers the key once for all benches, with F1 as its default.
            if (_docsKeyMade) return;
            _docsKeyMade = true;
            BenchSettings.Current.Key("Bench", KeyDocs, "The modding docs", KeyBind.Of(KeyCode.F1));
        }

        /// <summary>
        /// Returns true when the docs key was handled. It closes the docs if they are open, and
        /// otherwise opens them at the page of the picked node.
        /// </summary>
        bool DocsKeys(bool ctrl)
        {
            DocsKey();
            if (!BenchKeys.Down(KeyDocs)) return false;
            if (_docsSheet != null && _docsSheet.Open) _docsSheet.Close();
            else OpenDocs(DocsPageOfPicked());
            return true;
        }

        // the docs as a dialog of their own, kept up while you read over the graph or the bench
        internal void OpenDocs(string page)
        {
            var book = DocBundle.Current;
            // With no docs bundle, only a toast shows.
            if (book == null) { Toast("The docs aren't in this build"); return; }
            // A null page keeps the last page read.
            if (page != null) _docsPage = page;
            // The sheet is built only when none is open, so asking again while reading just moves
            // the open one to the page.
            if (_docsSheet == null || !_docsSheet.Open)
            {
                _docsSheet = new BenchModal(_root, "Modding docs", 1280f);
                _docsSheet.Veil.Q<VisualElement>(null, "b-modal")?.AddToClassList("d-sheet");
                _docsSheet.Body.AddToClassList("d-body");
                _docs = new DocsView(book, _root);
                // Pages the reader goes to are remembered, so the next opening resumes there.
                _docs.Went += id => _docsPage = id;
                _docsSheet.Body.Add(_docs);
                _docsSheet.Foot.style.display = DisplayStyle.None;             // a view of the docs: no buttons of its own
            }
            // With no page remembered, starts at the first page of the first group.
            _docs.Go(_docsPage ?? book.Groups[0].Pages[0], true);
        }
        // the docs page of the one picked node, when only one is picked
        string DocsPageOfPicked()
        {
            // Gives a page only when exactly one node is picked in the graph shown. The loop
            // returns on that node.
            if (!GraphShown || _graph.Selected.Nodes.Count != 1) return null;
            foreach (var sel in _graph.Selected.Nodes)
                return DocLinks.PageOf(_graph.Graph.Node(sel)?.Node);           // this panel's graph: the node's own page, or none
            return null;
        }

        // the maps group: the mod's own maps, each laid over one of ours
        void MapsGroup(ScrollView scroll)
        {
            if (_project == null) return;
            // The map editor is registered before its maps are listed or opened.
            Modding.Bench.MapEdit.MapEditor.Register();
            // the mod's own maps: each a file of the mod, one over a map of ours, reopened from its list here
            var group = BenchLook.Box("b-group");
            group.Add(BenchLook.Text("Maps"));
            group.Add(BenchLook.Box("sp"));
            var plus = BenchLook.Btn(null, NewMap, "plus", "sm ghost");
            plus.tooltip = "A map of your own: roads, rivers, rock, walls, woods and buildings laid over one of ours, for the arena and the siege";
            group.Add(plus);
            scroll.Add(group);
            var made = Modding.Bench.MapEdit.MapSession.Listed(_project.Manifest);
            // Entries whose fourth value is empty are left out of the list.
            made.RemoveAll(m => string.IsNullOrEmpty(m.Item4));
            if (made.Count == 0) scroll.Add(BenchLook.Text("None yet: make one over a map of ours.", "b-empty"));
            foreach (var m in made)
            {
                // The card's click opens the map card for this path.
                var path = m.Item1;
                var item = BenchLook.Box("b-item");
                var thumb = BenchLook.Box("b-thumb");
                thumb.Add(new Icon("grid", 16f));
                item.Add(thumb);
                var texts = BenchLook.Box("grow");
                texts.Add(BenchLook.Text(m.Item2, "b-item-name"));
                // Shows the title of the map it lies over, or that map's raw id when it isn't one
                // of ours.
                texts.Add(BenchLook.Text("over " + (Modding.Bench.MapEdit.MapSession.Ours(m.Item3)?.Title ?? m.Item3), "b-item-sub"));
                item.Add(texts);
                item.RegisterCallback<ClickEvent>(_ => MapCard(path));
                scroll.Add(item);
            }
        }
    }
}
