/*
 * Builds the right-click menus for wires, nodes and comment boxes of the open graph, and runs the
 * commands behind them and behind the graph keys: copy, paste, duplicate, delete, undo, comment
 * boxes, tidy, align, spread and straighten. The editing commands work on _graph, the open
 * document, and its selection. Most check Editable, call Mark before changing anything, call
 * Unmark on paths that turn out to change nothing, and call Touch after. They then refresh the
 * canvas with ShowPicked or Sync and the side panel with GraphSideNow. GraphKeys routes a frame's
 * keys to these commands, GraphFoot fills the status line, and SaveGraphs and GraphOnDisk keep the
 * documents in _graphs in step with their files and the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UIElements.Image;
using Toggle = UnityEngine.UIElements.Toggle;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        // The menu of a wire, or of a node and what is picked with it.
        void GraphMenu(Vector2 at, string node, Wire wire)
        {
            // The menu is placed in world space, but the reroute item below still uses the local
            // point at, turned into flow space.
            var me = _graphCanvas.LocalToWorld(at);
            var doc = _graph;

            if (wire != null)
            {
                // Either end may not be found; its go-to item then reads "its end" or "its start"
                // and does nothing.
                var from = doc.Graph.Node(wire.From);
                var to = doc.Graph.Node(wire.To);
                Flow.FlowMenu.Show(_root, me, new[]
                {
                    new Flow.FlowMenu.Item { Label = "Go to " + (to != null ? Flow.NodeLayout.TitleOf(doc.DefOf(to), to.Node) : "its end"), Run = () => { if (to != null) _graphCanvas.Centre(to); } },
                    new Flow.FlowMenu.Item { Label = "Go to " + (from != null ? Flow.NodeLayout.TitleOf(doc.DefOf(from), from.Node) : "its start"), Run = () => { if (from != null) _graphCanvas.Centre(from); } },
                    new Flow.FlowMenu.Item { Label = "A reroute dot here", Key = "Double-click", Off = doc.ReadOnly, Run = () => RerouteWire(wire, _graphCanvas.View.ToFlow(at)) },
                    Flow.FlowMenu.Item.Gap,
                    new Flow.FlowMenu.Item { Label = "Take it off", Danger = true, Run = () => SideEdit(doc, () => doc.Disconnect(wire)) }
                }, null);
                // A wire's menu stands alone, so the node menu is not built as well.
                return;
            }

            // picked counts only the selected nodes, while here is the node under the pointer.
            // Comment and the menu title use here, but Delete and "Take its wires off" act on the
            // selection.
            int picked = doc.Selected.Nodes.Count;
            var here = doc.Graph.Node(node);

            // A variable may get its own panel instead of this menu.
            if (picked <= 1 && here != null && VarNodeMenu(me, doc, here)) return;

            // On a read-only graph the editing items are still listed but switched off through
            // Off; Copy and Find uses stay on.
            bool editable = !doc.ReadOnly;
            var items = new List<Flow.FlowMenu.Item>
            {
                new Flow.FlowMenu.Item { Label = "Copy", Key = "Ctrl+C", Run = CopyGraph },
                new Flow.FlowMenu.Item { Label = "Duplicate", Key = "Ctrl+D", Run = DuplicateGraph, Off = !editable },
                new Flow.FlowMenu.Item { Label = "Comment", Run = () => CommentNode(here), Off = !editable || picked > 1 },
                new Flow.FlowMenu.Item { Label = "Comment box round", Key = "C", Run = () => NoteGraph(true), Off = !editable },
                new Flow.FlowMenu.Item { Label = "Make a function", Run = MakeFunction, Off = !editable },
                new Flow.FlowMenu.Item { Label = AllOff(doc) ? "Switch on" : "Switch off", Run = SwitchOff,
                                         Off = !editable || !AnyCanBeOff(doc) },
            };

            // An expression is one box holding its own sub-graph, so it gets one more way in.
            if (here?.Node == "math/Expression")
                items.Insert(0, new Flow.FlowMenu.Item { Label = "Show as nodes", Run = () => ExpandExpression(here), Off = !editable });

            // A function or a variable: where else it is used, and a function can be opened.
            if (here != null && ((here.Node.StartsWith("fn/", StringComparison.Ordinal) && here.Node != "fn/in" && here.Node != "fn/out")
                             || here.Node.StartsWith("var/get/", StringComparison.Ordinal) || here.Node.StartsWith("var/set/", StringComparison.Ordinal)))
            {
                // Only the node type is kept for Find uses, but "Open it" goes by the node's own
                // Id. fn/in and fn/out are left out of both items by the test above.
                string id = here.Node;
                items.Add(new Flow.FlowMenu.Item { Label = "Find uses", Run = () => FindUses(id) });
                if (id.StartsWith("fn/", StringComparison.Ordinal))
                    items.Add(new Flow.FlowMenu.Item { Label = "Open it", Run = () => NodeOpened(here.Id) });
            }

            // The arrange items only make sense with several nodes, so one picked node gets none
            // of them.
            if (picked > 1 && editable)
            {
                items.Add(Flow.FlowMenu.Item.Gap);
                items.AddRange(ArrangeItems());
            }

            items.Add(Flow.FlowMenu.Item.Gap);
            // Wires going out of or into each selected node are removed inside SideEdit; with
            // nothing selected nothing is removed, even when the menu was opened on a node.
            items.Add(new Flow.FlowMenu.Item { Label = "Take its wires off", Off = !editable, Run = () => SideEdit(doc, () =>
            {
                foreach (string id in doc.Selected.Nodes) doc.Graph.Wires.RemoveAll(w => w.From == id || w.To == id);
            }) });
            // With 3 nodes picked this reads "Delete 3 nodes"; with one or none it reads just
            // "Delete".
            items.Add(new Flow.FlowMenu.Item { Label = picked > 1 ? "Delete " + picked + " nodes" : "Delete", Key = "Del", Danger = true,
                                               Run = DeleteGraph, Off = !editable });
            // The title is the node count when several are picked, else the pointed node's title,
            // else no title.
            Flow.FlowMenu.Show(_root, me, items, picked > 1 ? picked + " nodes" : here != null ? Flow.NodeLayout.TitleOf(doc.DefOf(here), here.Node) : null);
        }

        // A comment box's own menu; its colours are the ones in FlowLook.Notes.
        void NoteMenu(Vector2 at, GraphNote note)
        {
            // Each colour in FlowLook.Notes becomes an item. A box with no colour counts as
            // yellow, and picking yellow stores null, so yellow is the colour kept as nothing.
            var doc = _graph;
            var items = new List<Flow.FlowMenu.Item>();
            foreach (var (name, _) in Flow.FlowLook.Notes)
            {
                string n = name;
                // The label only capitalises the first letter, so "blue" shows as "Blue"; the
                // current colour is marked "now".
                items.Add(new Flow.FlowMenu.Item
                {
                    Label = char.ToUpperInvariant(name[0]) + name.Substring(1),
                    Key = ((note.Colour ?? "yellow") == name ? "now" : null),
                    Run = () => { SideEdit(doc, () => note.Colour = n == "yellow" ? null : n); GraphSideNow(); }
                });
            }
            items.Add(Flow.FlowMenu.Item.Gap);
            items.Add(new Flow.FlowMenu.Item { Label = "Write in it", Run = () => _graphCanvas.Write(note) });
            // Only a box tied to a node gets "Stop pointing", which clears that tie.
            if (note.Node != null)
                items.Add(new Flow.FlowMenu.Item { Label = "Stop pointing", Run = () => { SideEdit(doc, () => note.Node = null); GraphSideNow(); } });
            items.Add(Flow.FlowMenu.Item.Gap);
            // This runs DeleteGraph, so it deletes the whole selection, not just this box by
            // itself.
            items.Add(new Flow.FlowMenu.Item { Label = "Delete the box", Key = "Del", Danger = true, Run = DeleteGraph });
            Flow.FlowMenu.Show(_root, _graphCanvas.LocalToWorld(at), items, "Comment box");
        }

        void CopyGraph()
        {
            // A null from Copy means nothing could be copied; then both the bench's copy and the
            // pasteboard are left as they were.
            string text = Flow.FlowClip.Copy(_graph.Graph, _graph.Selected);
            if (text == null) return;
            // The text is kept in two places so PasteGraph can fall back on the bench's own copy
            // when the pasteboard holds something else.
            _graphClip = text;
            GUIUtility.systemCopyBuffer = text;
            // The toast counts selected nodes only.
            int n = _graph.Selected.Nodes.Count;
            Toast(n == 1 ? "Copied 1 node - paste it in any graph" : "Copied " + n + " nodes - paste them in any graph");
        }

        void PasteGraph()
        {
            if (!Editable(_graph, true)) return;
            // The pasteboard, else what the bench copied - so "Copy" works between two graphs.
            string text = GUIUtility.systemCopyBuffer;
            // Read returning null means the text is not a graph clip, so the bench's copy is tried
            // next.
            if (Flow.FlowClip.Read(text) == null) text = _graphClip;
            if (Flow.FlowClip.Read(text) == null) { Toast("Nothing copied yet"); return; }

            // Where the pointer is, else the middle of the view.
            Vector2 at = _graphCanvas.View.ToFlow(_graphCanvas.PointerIn ? _graphCanvas.Pointer : _graphCanvas.contentRect.center);
            _graph.Mark();
            // A failed paste changes nothing, so the mark is taken back and no Touch follows.
            if (!Flow.FlowClip.Paste(_graph, text, at)) { _graph.Unmark(); return; }
            _graph.Touch();
            _graphCanvas.ShowPicked();
            GraphSideNow();
        }

        void DuplicateGraph()
        {
            if (!Editable(_graph, true)) return;
            string text = Flow.FlowClip.Copy(_graph.Graph, _graph.Selected);
            // The copy lands relative to the selection's box, so without one there is nowhere to
            // put it.
            if (text == null || !_graph.Bounds(true).HasValue) return;
            _graph.Mark();
            // The copy goes 40 down and right of the box's corner: a box at (100, 200) gives
            // copies placed from (140, 240). Paste's result is not checked here.
            Flow.FlowClip.Paste(_graph, text, _graph.Bounds(true).Value.position + new Vector2(40, 40));
            _graph.Touch();
            _graphCanvas.ShowPicked();
            GraphSideNow();
        }

        void DeleteGraph()
        {
            if (!Editable(_graph, true)) return;
            if (_graph.Selected.Empty) return;
            // With confirmation on, the first call only asks. Its answer sets _deleteAsked, calls
            // DeleteGraph again so this check is passed, then clears the flag for next time.
            if (Settings.Bool("editor.confirmDelete") && !_deleteAsked)
            {
                var s = _graph.Selected;
                // The question counts every kind picked: 2 nodes and 1 wire give "Delete these
                // 3?".
                int n = s.Nodes.Count + s.Notes.Count + s.Wires.Count;
                Ask(n == 1 ? "Delete it?" : "Delete these " + n + "?", "", "Delete",
                    () => { _deleteAsked = true; DeleteGraph(); _deleteAsked = false; }, null);
                return;
            }
            _graph.Mark();
            _graph.RemoveSelected();
            _graph.Touch();
            _graphCanvas.ShowPicked();
            GraphSideNow();
        }

        void GraphStep(bool back)
        {
            // Undo or Redo returning false means there was nothing to step, and then nothing is
            // refreshed.
            if (_graph == null || !(back ? _graph.Undo() : _graph.Redo())) return;
            _graphCanvas.ShowPicked();
            GraphSideNow();
        }

        // A comment box round the picked nodes; with none, and unless it has to go round something,
        // a fresh one in the middle of the view. Either way it is opened for writing in.
        void NoteGraph(bool round)
        {
            if (!Editable(_graph, true)) return;
            var doc = _graph;
            GraphNote note = null;
            doc.Mark();
            // NoteRound may give no box. From the menu (round is true) that ends the command, and
            // the mark is taken back.
            if (doc.Selected.Nodes.Count > 0) note = doc.NoteRound(doc.Selected.Nodes);
            if (note == null)
            {
                if (round) { doc.Unmark(); return; }
                var at = _graphCanvas.View.ToFlow(_graphCanvas.contentRect.center);
                // A 300 by 200 box centred on the view's middle: a centre of (500, 400) gives a
                // box from (350, 300).
                note = doc.AddNote(new Rect(at.x - 150, at.y - 100, 300, 200), "");
            }
            // The selection becomes just the new box, so the canvas shows it picked while it is
            // being written in.
            doc.Selected.Clear();
            doc.Selected.Notes.Add(note);
            doc.Touch();
            _graphCanvas.ShowPicked();
            _graphCanvas.Write(note);
        }

        // Lays out the picked nodes, or all of them; a tidy of everything also fits each comment box
        // round what it held.
        void TidyGraph()
        {
            if (!Editable(_graph, true)) return;
            var doc = _graph;
            var graph = doc.Graph;
            var nodes = new List<GraphNode>();
            // With fewer than two nodes picked, every node is laid out; otherwise only the picked
            // ones are.
            foreach (var n in graph.Nodes)
                if (doc.Selected.Nodes.Count < 2 || doc.Selected.Nodes.Contains(n.Id)) nodes.Add(n);
            // all is also true when the picked nodes are every node in the graph.
            bool all = nodes.Count == graph.Nodes.Count;             // everything, or just the picked
            if (nodes.Count < 2) return;

            var boxes = new List<Rect>(nodes.Count);
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            var was = new Vector2(float.MaxValue, float.MaxValue);
            // index maps a node's id to its place in boxes. was takes the smallest X and the
            // smallest Y over the set, which need not be one node's corner.
            foreach (var n in nodes) { index[n.Id] = boxes.Count; boxes.Add(doc.BoxOf(n)); was = Vector2.Min(was, new Vector2(n.X, n.Y)); }
            var wires = new List<(int, int)>();
            foreach (var w in graph.Wires)
                if (index.TryGetValue(w.From, out int a) && index.TryGetValue(w.To, out int b)) wires.Add((a, b));

            var groups = new List<(GraphNote, List<string>)>();
            // Which nodes each box holds is found before anything moves, so it goes by the old
            // places.
            if (all) foreach (var note in graph.Notes) { var kids = new List<string>(); doc.Inside(note, kids); groups.Add((note, kids)); }

            // The layout gives one new position per box, in the same order, with 12 as the gap.
            var to = Flow.Tidy.Layout(boxes, wires, 12);
            doc.Mark();
            var low = new Vector2(float.MaxValue, float.MaxValue);   // the corner of the new layout
            foreach (var v in to) low = Vector2.Min(low, v);
            // A part keeps its old corner, so a tidy does not march over the page.
            for (int i = 0; i < nodes.Count; i++)
            {
                // A partial tidy moves the new layout so its corner lands on was. With was (400,
                // 300), low (0, 0) and a node at (120, 60), the node goes to (520, 360). Every
                // position is then snapped to 10.
                var at = Flow.XyFlow.Snap(!all ? to[i] - low + was : to[i], 10f);
                nodes[i].X = at.x; nodes[i].Y = at.y;
            }
            // Every comment box is fitted round what was in it, in the new places.
            foreach (var (note, kids) in groups)
            {
                Rect? in_ = null;
                foreach (string id in kids)
                {
                    var n = graph.Node(id);
                    // Only the held nodes that still exist count, and each is measured at its new
                    // place.
                    if (n != null) in_ = in_ == null ? doc.BoxOf(n) : Flow.XyFlow.Union(in_.Value, doc.BoxOf(n));
                }
                if (in_ == null) continue;
                var u = in_.Value;
                // The box gets 20 spare on the sides and below and 42 above, never less than 150
                // by 70. Nodes spanning (100, 100) with size 200 by 80 give a box at (80, 58), 240
                // by 142.
                note.X = u.xMin - 20; note.Y = u.yMin - 42;
                note.W = Math.Max(150, u.width + 40);
                note.H = Math.Max(70, u.height + 62);
            }
            doc.Touch();
            _graphCanvas.Sync();
            // Only a whole tidy refits the view, since a partial one keeps its old corner.
            if (all) _graphCanvas.Fit(false, 0.15f);
        }

        bool GraphKeys(bool ctrl)
        {
            // The changes and files views, when on, take the keys in place of the graph.
            if (_changesOn) return ChangesKeys(ctrl);

            if (_filesOn) return FilesKeys(ctrl);
            if (!GraphShown) return false;

            // A side panel that fell behind is brought up to date first.
            if (_graphSideStale) GraphSideNow();
            // The back key closes an open pop-up or veil first. Otherwise it drops the selection,
            // then leaves a function, and only then closes the bench.
            if (BenchKeys.Down("bench.back"))
            {
                // An open box is closed, then the page.
                var box = _root.Q(null, "b-pop") ?? _root.Q(null, "b-veil");
                if (box != null) box.RemoveFromHierarchy();
                else if (!_graphCanvas.Deselect())              // a selection is dropped first
                {
                    if (_graph?.Function != null) LeaveFunction();  // out of a function is back up a level
                    else Close();
                }
                return true;
            }
            // While a pop-up or veil is open, every other key is swallowed here.
            if (_root.Q(null, "b-veil") != null || _root.Q(null, "b-pop") != null) return true;

            // Letting go of the palette key opens the palette at the pointer, unless the key was held
            // for a drag meanwhile.
            if (BenchKeys.Down("graph.palette")) { _spaceDown = true; _graphCanvas.SpaceDragged = false; }
            else if (BenchKeys.Up("graph.palette") && _spaceDown)
            {
                _spaceDown = false;
                if (!_graphCanvas.SpaceDragged && _graphCanvas.PointerIn) GraphPalette(_graphCanvas.Pointer, null);
            }

            bool hovering = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Find, alignment and straighten keys are tried first. After that, the else-if chain
            // runs at most one command a frame.
            if (GraphEditKeys(ctrl, hovering)) return true;
            if (BenchKeys.Down("bench.save")) Save();
            else if (BenchKeys.Down("bench.copy")) CopyGraph();
            else if (BenchKeys.Down("bench.cut")) { CopyGraph(); DeleteGraph(); }
            else if (BenchKeys.Down("bench.paste")) PasteGraph();
            else if (BenchKeys.Down("graph.duplicate")) DuplicateGraph();
            else if (BenchKeys.Down("bench.all")) _graphCanvas.SelectAll();
            else if (BenchKeys.Down("bench.undo")) GraphStep(true);
            else if (BenchKeys.Down("bench.redo")) GraphStep(false);
            else if (BenchKeys.Down("bench.delete")) DeleteGraph();
            else if (BenchKeys.Down("bench.fit")) _graphCanvas.Fit(!_graph.Selected.Empty, 0.15f);
            else if (BenchKeys.Down("graph.comment")) NoteGraph(false);
            else if (BenchKeys.Down("bench.zoomIn")) _graphCanvas.ZoomBy(1.2f);
            else if (BenchKeys.Down("bench.zoomOut")) _graphCanvas.ZoomBy(1f / 1.2f);
            // Whenever the graph is shown, true is returned whether or not any key matched.
            return true;
        }

        // Save: every graph that has changed back to its own file, and a new file added to the manifest.
        void SaveGraphs()
        {
            if (_project == null) return;
            // Picked sources, changes and files are saved before the graphs.
            Modding.Bench.Pick.PickSources.Touched();
            SaveChanges();
            SaveFiles();
            var arr = _project.Manifest[GraphsKey] as JArray;
            foreach (var doc in _graphs.Values)
            {
                // A graph is written when it has unsaved edits or was never saved. SavedText is
                // set to exactly what was written, so GraphOnDisk can tell this write from someone
                // else's.
                if (doc.Unsaved || doc.SavedText == null)
                {
                    string text = doc.Text();
                    string path = Path.Combine(_project.Folder, doc.File);
                    // A path with no directory part falls back on the project folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _project.Folder);
                    File.WriteAllText(path, text);
                    doc.SavedText = text;
                    doc.Unsaved = false;
                }
                bool listed = false;
                // Only string entries count. Backslashes become slashes and case is ignored, so
                // "mods\a.graph.json" matches "mods/a.graph.json".
                if (arr != null) foreach (var t in arr)
                        if (t.Type == JTokenType.String && string.Equals(((string)t).Replace('\\', '/'), doc.File, StringComparison.OrdinalIgnoreCase)) listed = true;
                if (!listed)
                {
                    // The manifest gets a graphs array if it had none, and the file is added as
                    // written in doc.File.
                    if (arr == null) _project.Manifest[GraphsKey] = arr = new JArray();
                    arr.Add(doc.File);
                }
            }
            GraphHead();
        }

        // A graph or file changed on disk, seen when the bench next looks: quiet when it is already in
        // step with what was saved here (our own SaveGraphs), otherwise taken in - or said about, if
        // this end has unsaved work that must not be thrown away.
        bool GraphOnDisk(string file)
        {
            // The changes and files views get first say; true means the file was dealt with here.
            if (ChangesOnDisk(file) || FilesOnDisk(file)) return true;
            if (!file.EndsWith(".graph.json", StringComparison.OrdinalIgnoreCase)) return false;

            if (!_graphs.TryGetValue(file, out var doc))
            {
                // One that is not open yet - fresh, or there already and only now read.
                if (GraphFiles().Exists(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase))) List();
                return true;
            }
            string text;
            try { text = File.ReadAllText(Path.Combine(_project.Folder, file)); }
            catch (Exception) { return true; }                          // not readable just now
            // Same text as last saved or read here means there is nothing new to take in.
            if (text == doc.SavedText) return true;                   // this end's own save, already in step

            // Unsaved work here wins: the file on disk is left unread and only a toast is shown.
            if (doc.Unsaved)
            {
                Toast(file + " changed on disk - yours here is not saved, so it is kept");
                return true;
            }
            var problems = new List<string>();
            var graph = Modding.Graphs.GraphFile.Read(text, problems);
            // An unreadable file is only reported, with its first problem, and the open graph
            // stays as it was.
            if (graph == null) { Toast(file + " changed on disk but can't be read: " + (problems.Count > 0 ? problems[0] : "?")); return true; }
            doc.SavedText = text;
            // Marking before Replace lets the change from disk be undone like any edit.
            doc.Mark();                                                 // so it can be undone, from here too
            doc.Replace(graph);
            doc.Unsaved = false;
            Toast(file + " changed on disk: taken in");
            // The head and side panel are only refreshed when the changed graph is the one on
            // show.
            if (doc == _graph) { GraphHead(); GraphSideNow(); }
            List();
            return true;
        }

        // The foot: how big the graph is, what is picked, the zoom and the problems.
        bool GraphFoot()
        {
            if (_changesOn) return ChangesFoot();
            if (_filesOn) return FilesFoot();
            if (!GraphShown) return false;
            var g = _graph.Graph;
            int picked = _graph.Selected.Count;
            // Reads like "3 nodes, 1 wire   2 picked"; the picked part is left off when nothing is
            // picked.
            _footPixel.text = g.Nodes.Count + (g.Nodes.Count == 1 ? " node" : " nodes") + ", " + g.Wires.Count
                              + (g.Wires.Count == 1 ? " wire" : " wires") + (picked > 0 ? "   " + picked + " picked" : "");
            // The size field stays empty in the graph view.
            _footSize.text = "";
            // A zoom of 1.25 shows as "125%".
            _footZoom.text = Mathf.RoundToInt(_graphCanvas.View.Zoom * 100) + "%";
            int faults = _graph.Problems.Count;
            _footProblems.text = faults == 1 ? "1 problem" : faults > 1 ? faults + " problems" : "";
            return true;
        }

        bool GraphEditKeys(bool ctrl, bool shift)
        {
            if (_graph == null) return false;
            // Find is checked before the alignment keys and wins when both are down.
            if (BenchKeys.Down("bench.find")) { FindInGraph(); return true; }
            // The alignment keys; the same is in the menu.
            Flow.Arrange.Line? line =
                BenchKeys.Down("graph.alignTop") ? Flow.Arrange.Line.Top :
                BenchKeys.Down("graph.alignBottom") ? Flow.Arrange.Line.Bottom :
                BenchKeys.Down("graph.alignLeft") ? Flow.Arrange.Line.Left :
                BenchKeys.Down("graph.alignRight") ? Flow.Arrange.Line.Right : (Flow.Arrange.Line?)null;
            // GraphEditKeys only has keys for four of the lines; middles and centres come only
            // from the menu.
            if (line != null) { AlignGraph(line.Value); return true; }

            if (BenchKeys.Down("graph.straighten")) { StraightenGraph(); return true; }
            // False lets GraphKeys go on to its own keys.
            return false;
        }

        void AlignGraph(Flow.Arrange.Line line)
        {
            var doc = _graph;
            if (!Editable(doc, true)) return;
            doc.Mark();
            // Align gives false with fewer than two nodes picked; then the mark is taken back and
            // the toast says why.
            if (!Flow.Arrange.Align(doc, line)) { doc.Unmark(); Toast("Pick two nodes or more to line them up"); return; }
            doc.Touch();
            _graphCanvas.Sync();
        }

        void SpreadGraph(bool across)
        {
            var doc = _graph;
            if (!Editable(doc, true)) return;
            doc.Mark();
            // Spreading needs three nodes or more; with fewer, the mark is taken back the same
            // way.
            if (!Flow.Arrange.Distribute(doc, across)) { doc.Unmark(); Toast("Pick three nodes or more to spread them"); return; }
            doc.Touch();
            _graphCanvas.Sync();
        }

        // The picked wires; with none straightened, the chain of picked nodes; with one picked node,
        // the wires into its "in" pin.
        void StraightenGraph()
        {
            var doc = _graph;
            if (!Editable(doc, true)) return;
            doc.Mark();
            bool any = false;
            // The |= lets every picked wire be tried, not just the ones up to the first that
            // moves.
            foreach (var w in doc.Selected.Wires) any |= Flow.Arrange.Straighten(doc, w);
            // The chain and single-node tries only run when no picked wire was straightened.
            if (!any && doc.Selected.Nodes.Count > 1) any = Flow.Arrange.StraightenChain(doc);
            if (!any && doc.Selected.Nodes.Count == 1)
                foreach (string id in doc.Selected.Nodes)
                    foreach (var w in doc.Graph.Into(id, "in")) any |= Flow.Arrange.Straighten(doc, w);
            // With nothing straightened, the mark is taken back and the canvas is left alone.
            if (!any) { doc.Unmark(); return; }
            doc.Touch();
            _graphCanvas.Sync();
        }

        IEnumerable<Flow.FlowMenu.Item> ArrangeItems()
        {
            // GraphMenu reads these with AddRange when several nodes are picked. The Key texts are
            // only shown in the menu.
            yield return new Flow.FlowMenu.Item { Label = "Line up tops", Key = "Shift+W", Run = () => AlignGraph(Flow.Arrange.Line.Top) };
            yield return new Flow.FlowMenu.Item { Label = "Line up middles", Run = () => AlignGraph(Flow.Arrange.Line.Middle) };
            yield return new Flow.FlowMenu.Item { Label = "Line up bottoms", Key = "Shift+S", Run = () => AlignGraph(Flow.Arrange.Line.Bottom) };
            yield return new Flow.FlowMenu.Item { Label = "Line up left sides", Key = "Shift+A", Run = () => AlignGraph(Flow.Arrange.Line.Left) };
            yield return new Flow.FlowMenu.Item { Label = "Line up centres", Run = () => AlignGraph(Flow.Arrange.Line.Centre) };
            yield return new Flow.FlowMenu.Item { Label = "Line up right sides", Key = "Shift+D", Run = () => AlignGraph(Flow.Arrange.Line.Right) };
            yield return new Flow.FlowMenu.Item { Label = "Spread across", Run = () => SpreadGraph(true) };
            yield return new Flow.FlowMenu.Item { Label = "Spread down", Run = () => SpreadGraph(false) };
            yield return new Flow.FlowMenu.Item { Label = "Straighten the runs", Key = "Q", Run = StraightenGraph };
        }
    }
}
