/*
 * Fills the side panel beside the graph canvas from the current document and its selection, and
 * holds the helpers for dragging variables and opening the palette. GraphSideNow clears the panel
 * and rebuilds it: a list of problems first, then one section chosen by what is selected, then the
 * variables. Edits typed into those sections go through SideEdit, which checks the document can be
 * edited, calls Mark before the change and Touch after it, then syncs the canvas. VarDrag turns
 * pointer events on a variable's grip into drops on the canvas. GraphPalette opens the palette at
 * a canvas point and places the chosen node there.
 */
using System;
using System.Collections.Generic;
using Modding.Bench.Flow;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    // The graph view's side panel: the picked node, wire or comment box, the graph itself, and the palette, which
    // is told what is being wired.
    public sealed partial class ModBench
    {
        private void GraphSideNow()
        {
            // The stale flag is cleared first, so it is reset even when the panel or document is
            // missing and nothing is drawn.
            _graphSideStale = false;
            if (_graphSide == null || _graph == null) return;
            _graphSide.Clear();
            var doc = _graph;
            var g = doc.Graph;

            if (doc.Problems.Count > 0)
            {
                var bad = BenchLook.Section(doc.Problems.Count == 1 ? "1 problem" : $"{doc.Problems.Count} problems");
                foreach (var pr in doc.Problems)
                {
                    // A problem with no node, or whose node is no longer in the graph, shows only
                    // its text and cannot be clicked.
                    var on = pr.Node != null ? g.Node(pr.Node) : null;
                    var row = BenchLook.Text(
                        (on != null ? NodeLayout.TitleOf(doc.DefOf(on), on.Node)
                            + (pr.Pin != null ? " › " + pr.Pin : "") + ": " : "") + pr.Text, "b-problem");
                    if (on != null)
                    {
                        row.tooltip = "Show it";
                        // Clicking selects that node alone, shows the selection on the canvas and
                        // centres the view on it.
                        row.RegisterCallback<ClickEvent>(_ => { doc.Selected.Only(on.Id); _graphCanvas.ShowPicked(); _graphCanvas.Centre(on); });
                    }
                    bad.Add(row);
                }
                _graphSide.Add(bad);
            }

            var s = doc.Selected;
            // The node section needs exactly one node and nothing else picked; if that node is
            // gone from the graph, no node section is added at all.
            if (s.Nodes.Count == 1 && s.Notes.Count == 0 && s.Wires.Count == 0)
            {
                foreach (var id in s.Nodes)
                {
                    var n = g.Node(id);
                    if (n == null) continue;
                    _graphSide.Add(NodeSection(doc, n));
                    _graphSide.Add(HelpSection(doc, n));
                }
            }
            else if (s.Wires.Count == 1 && s.Nodes.Count == 0 && s.Notes.Count == 0) foreach (var w in s.Wires) _graphSide.Add(WireSection(doc, w));
            else if (s.Notes.Count == 1 && s.Nodes.Count == 0 && s.Wires.Count == 0)
            {
                foreach (var n in s.Notes) _graphSide.Add(NoteSection(doc, n));
            }
            else if (!s.Empty) _graphSide.Add(ManySection(doc));
            else if (doc.Function != null) _graphSide.Add(FunctionSection(doc, doc.Function));
            else { _graphSide.Add(GraphSection(doc)); _graphSide.Add(FunctionsSection(doc)); }
            // The variables section is added whatever was picked.
            _graphSide.Add(VarsSection(doc));
            // Locking comes last so that it covers every section added above.
            if (doc.ReadOnly) LockSide(_graphSide);
        }

        // Edits the canvas has no rule for - the name, a node's input boxes - change the graph here, with what it
        // needs after.
        private void SideEdit(GraphDoc doc, Action change)
        {
            // A refused edit rebuilds the panel from the document, which throws away the typed
            // text.
            if (!Editable(doc, true)) { GraphSideNow(); return; }
            // Mark runs before the change and Touch after it, so each one sees the graph on its
            // own side of the edit.
            doc.Mark();
            change();
            doc.Touch();
            _graphCanvas.Sync();
        }

        // The graph itself: its name and the note that stands at the top of it - the two things a reader sees
        // before the nodes - and, where it has nodes but no event node, the warning that it never runs.
        private VisualElement GraphSection(GraphDoc doc)
        {
            var g = doc.Graph;
            var s = BenchLook.Section("Graph");
            s.Add(BenchLook.Prop("Name", BenchLook.Field(g.Title,
                    t => { SideEdit(doc, () => g.Title = t.Trim()); List(); }),
                "What the graph is called on the bench"));
            s.Add(BenchLook.Prop("Id", BenchLook.Field(g.Name,
                    t => SideEdit(doc, () => g.Name = GraphDoc.NameOf(t)), false, true),
                "Its name in the mod: letters, digits and _"));
            s.Add(BenchLook.Prop("Note", BenchLook.Field(g.Note,
                    t => SideEdit(doc, () => g.Note = t), true),
                "What it does, for whoever reads the mod"));
            var events = 0;
            // A node whose definition is not found never counts as an event.
            foreach (var n in g.Nodes) if (doc.DefOf(n)?.Role == NodeRole.Event) events++;
            if (g.Nodes.Count > 0 && events == 0)
                s.Add(BenchLook.Text("No event node: it never runs", "b-hint"));
            return s;
        }

        private VisualElement NodeSection(GraphDoc doc, GraphNode n)
        {
            var d = doc.DefOf(n);
            // The heading is the definition's category, or "Node" when it has none; a node with no
            // definition is headed "Unknown node".
            var s = BenchLook.Section(d != null ? Flow.Palette.Shown(d.Category ?? "Node") : "Unknown node");
            s.Add(BenchLook.Strong(NodeLayout.TitleOf(d, n.Node), "f-side-title"));
            if (d == null) s.Add(BenchLook.Text("Not in this game: " + n.Node, "b-hint"));
            else
            {
                if (!string.IsNullOrEmpty(d.Tip)) s.Add(BenchLook.Text(d.Tip, "b-hint", "f-side-tip"));
                s.Add(BenchLook.Text(NodeView.Where(d.Side), "b-hint"));
                foreach (var pin in d.Inputs)
                {
                    if (pin.IsExec) continue; // how it runs needs no doing
                    VisualElement field;
                    // A wired input shows where its value comes from instead of an input field.
                    if (doc.Wired(n.Id, pin.Name, false))
                    {
                        var from = "";
                        // If several wires feed the pin, the last one whose source node exists
                        // wins; if none does, the text is just "from ".
                        foreach (var w in doc.Graph.Into(n.Id, pin.Name))
                        {
                            var f = doc.Graph.Node(w.From);
                            if (f != null) from = NodeLayout.TitleOf(doc.DefOf(f), f.Node) + " › "
                                + (doc.PinOf(f.Id, w.Out, true)?.Shown ?? w.Out);
                        }
                        field = BenchLook.Text("from " + from, "dim");
                    }
                    else
                    {
                        var pin2 = pin;
                        field = FlowFields.Wide(_root, pin,
                            n.Values.TryGetValue(pin.Name, out var cur) ? cur : pin.Default,
                            t => SideEdit(doc, () => doc.SetValue(n, pin2.Name, t)), d);
                        field.AddToClassList("grow");
                    }
                    var prop = BenchLook.Prop(pin.Shown, field,
                        GraphFile.Kind(pin) + (string.IsNullOrEmpty(pin.Tip) ? "" : " - " + pin.Tip));
                    // "set" marks pins with a stored value, even when a wire now feeds them.
                    prop.EnableInClassList("set", n.Values.ContainsKey(pin.Name));
                    s.Add(prop);
                }
            }
            s.Add(BenchLook.Prop("Comment", BenchLook.Field(n.Comment ?? "", t => SideEdit(doc, () =>
                n.Comment = t.Trim().Length > 0 ? t.Trim() : null)), "A word over the node, for whoever reads the graph"));
            // The raw id, for whoever edits the file by hand.
            s.Add(BenchLook.Text(n.Id + "  ·  " + n.Node, "b-hint", "mono"));
            var actions = BenchLook.Box("row", "f-side-buttons");
            actions.Add(BenchLook.Btn("Duplicate", DuplicateGraph, "copy", "sm"));
            actions.Add(BenchLook.Btn("Delete", DeleteGraph, kinds: "sm danger"));
            s.Add(actions);
            return s;
        }

        private VisualElement WireSection(GraphDoc doc, Wire w)
        {
            var s = BenchLook.Section("Wire");
            var from = doc.Graph.Node(w.From); var to = doc.Graph.Node(w.To);
            // The last argument picks the side: true for the output pin, false for the input pin.
            var fp = doc.PinOf(w.From, w.Out, true); var tp = doc.PinOf(w.To, w.In, false);
            // A missing node or pin falls back to its raw id or pin name.
            s.Add(BenchLook.Prop("From", BenchLook.Text((from != null ? NodeLayout.TitleOf(doc.DefOf(from), from.Node) : w.From)
                + " › " + (fp?.Shown ?? w.Out))));
            s.Add(BenchLook.Prop("To", BenchLook.Text((to != null ? NodeLayout.TitleOf(doc.DefOf(to), to.Node) : w.To)
                + " › " + (tp?.Shown ?? w.In))));
            // The carried kind is shown only when the output pin resolves.
            if (fp != null) s.Add(BenchLook.Prop("Carries", BenchLook.Text(GraphFile.Kind(fp), "dim")));
            var actions = BenchLook.Box("row", "f-side-buttons");
            actions.Add(BenchLook.Btn("Take it off", () => SideEdit(doc, () => doc.Disconnect(w)), kinds: "sm danger"));
            s.Add(actions);
            return s;
        }

        private VisualElement NoteSection(GraphDoc doc, GraphNote note)
        {
            var s = BenchLook.Section("Comment box");
            s.Add(BenchLook.Prop("Words", BenchLook.Field(note.Text ?? "",
                    t => SideEdit(doc, () => note.Text = t), true)));
            var swatches = BenchLook.Box("row");
            foreach (var (name, col) in FlowLook.Notes)
            {
                var sw = BenchLook.Box("b-swatch", "f-note-swatch");
                sw.style.backgroundColor = col;
                // A null colour counts as yellow, and picking yellow stores null, so yellow is
                // never written out.
                sw.EnableInClassList("on", (note.Colour ?? "yellow") == name);
                // This capitalises the first letter, which takes every name in FlowLook.Notes to
                // be non-empty.
                sw.tooltip = char.ToUpperInvariant(name[0]) + name.Substring(1);
                var at = name;
                sw.RegisterCallback<ClickEvent>(_ =>
                {
                    SideEdit(doc, () => note.Colour = at == "yellow" ? null : at);
                    // The rebuild moves the "on" highlight to the swatch that was just picked.
                    GraphSideNow();
                });
                swatches.Add(sw);
            }
            s.Add(BenchLook.Prop("Colour", swatches));
            // What it points at, and a way to stop pointing.
            if (note.Node != null)
            {
                var n = doc.Graph.Node(note.Node);
                if (n != null)
                {
                    var row = BenchLook.Box("row", "grow");
                    row.Add(BenchLook.Text(NodeLayout.TitleOf(doc.DefOf(n), n.Node), "grow"));
                    // The rebuild removes the "Points at" row once the link is cleared.
                    row.Add(BenchLook.Btn("Stop", () => { SideEdit(doc, () => note.Node = null); GraphSideNow(); }, kinds: "sm ghost")
                        .Tip("It points at nothing"));
                    s.Add(BenchLook.Prop("Points at", row));
                }
            }
            var actions = BenchLook.Box("row", "f-side-buttons");
            actions.Add(BenchLook.Btn("Delete", DeleteGraph, kinds: "sm danger"));
            s.Add(actions);
            return s;
        }

        private VisualElement ManySection(GraphDoc doc)
        {
            var sel = doc.Selected;
            var bits = new List<string>();
            // Two nodes and one wire give the heading "2 nodes, 1 wire".
            if (sel.Nodes.Count > 0) bits.Add(sel.Nodes.Count == 1 ? "1 node" : $"{sel.Nodes.Count} nodes");
            if (sel.Notes.Count > 0) bits.Add(sel.Notes.Count == 1 ? "1 comment box" : $"{sel.Notes.Count} comment boxes");
            if (sel.Wires.Count > 0) bits.Add(sel.Wires.Count == 1 ? "1 wire" : $"{sel.Wires.Count} wires");
            var s = BenchLook.Section(string.Join(", ", bits));
            var actions = BenchLook.Box("row", "f-side-buttons");
            // These actions need at least one node; Delete is offered for any selection.
            if (sel.Nodes.Count > 0)
            {
                actions.Add(BenchLook.Btn("Comment box round", () => NoteGraph(true), kinds: "sm"));
                actions.Add(BenchLook.Btn("Duplicate", DuplicateGraph, "copy", "sm"));
                actions.Add(BenchLook.Btn("Make a function", MakeFunction, kinds: "sm")
                    .Tip("These nodes made into one node of the mod's own: what goes in and out of them its inputs and outputs"));
            }
            actions.Add(BenchLook.Btn("Delete", DeleteGraph, kinds: "sm danger"));
            s.Add(actions);
            return s;
        }

        private static string KindName(PinKind k)
        {
            // The label comes from the VarKinds pairs, falling back to the enum's own name.
            foreach (var (kind, name) in VarKinds) if (kind == k) return name;
            return k.ToString();
        }

        private static string DocName(string t) => GraphDoc.VarName(t);

        private static List<string> ObjectTypes()
        {
            // An ordinal sorted set drops duplicate type names and orders them for a stable list
            // of every object or list pin type in the catalog.
            var set = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var d in NodeCatalog.Nodes) foreach (var p in d.Pins)
                    if ((p.Kind == PinKind.Object || p.Kind == PinKind.List) && !string.IsNullOrEmpty(p.Type)) set.Add(p.Type);
            return new List<string>(set);
        }

        private void DropAtCentre(GraphVar v, bool set)
        {
            // The (-60, -20) offset is added in canvas space, before the point is turned into
            // world space.
            _graphCanvas.DropVar(v, set, _graphCanvas.LocalToWorld(_graphCanvas.contentRect.center + new Vector2(-60f, -20f)));
        }

        // Holding the grip picks the variable up; releasing over the view drops it there. Releasing anywhere else
        // - the side panel, the list - does nothing, which is how a drag is cancelled. Ctrl, where the variable can
        // be counted up, drops a "++" instead; Alt drops a "Set". The chip shows which while dragging, so it can be
        // seen before the letting go.
        private void VarDrag(VisualElement grip, GraphDoc doc, GraphVar v)
        {
            // The three handlers share chip and pointer; a pointer of -1 means no drag is under
            // way.
            Label chip = null; int pointer = -1;
            grip.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button starts a drag, and capturing the pointer makes moves and
                // the release reach the grip even off it.
                if (e.button != 0) return;
                pointer = e.pointerId;
                grip.CapturePointer(pointer);
                e.StopPropagation();
            });
            grip.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (e.pointerId != pointer) return;
                // Ctrl means increment only when the variable's kind offers "inc"; otherwise Alt
                // alone decides between get and Set.
                var increment = e.ctrlKey && Array.IndexOf(VarOps.For(v.Kind), "inc") >= 0;
                var label = increment ? v.Name + " ++" : (e.altKey ? "Set " : "") + v.Name;
                // The chip appears on the first move, so a press and release with no move counts
                // as a click and drops nothing.
                if (chip == null)
                {
                    chip = BenchLook.Text(label, "f-var-chip", "mono");
                    // Ignoring picking keeps the chip from catching the pointer events under it.
                    chip.pickingMode = PickingMode.Ignore;
                    _root.Add(chip);
                }
                var at = _root.WorldToLocal(e.position);
                // The chip sits 12 px right of and 8 px below the pointer.
                chip.style.left = at.x + 12; chip.style.top = at.y + 8;
                chip.text = label;
            });
            grip.RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.pointerId != pointer) return;
                grip.ReleasePointer(pointer); pointer = -1;
                // Whether a drag happened is read before the chip is cleared.
                chip?.RemoveFromHierarchy(); var dragging = chip != null; chip = null;
                if (!dragging || !_graphCanvas.worldBound.Contains(e.position)) return;
                // The graph's own variable of that name is used, and it is declared first if the
                // graph has none.
                var use = doc.Graph.Var(v.Name) ?? Declare(doc, v);
                // The increment check is repeated against the kind of the variable that will
                // actually be used.
                if (e.ctrlKey && Array.IndexOf(VarOps.For(use.Kind), "inc") >= 0)
                    _graphCanvas.DropVarOp(use, "inc", e.position);
                else _graphCanvas.DropVar(use, e.altKey, e.position);
            });
        }

        // The palette is opened by the view - a right-click, Space, or wiring off a pin - and asks where it opened
        // because that is where the node lands. What it joined, if anything, joins when it is picked.
        private void GraphPalette(Vector2 at, PinRef? from = null)
        {
            if (_graph == null) return;
            // With no starting pin the palette offers every node; otherwise the resolved pin is
            // handed to it.
            var pin = from == null ? null : _graph.PinOf(from.Value.Node, from.Value.Pin, from.Value.Out);
            PaletteView.Open(_root, _graphCanvas.LocalToWorld(at), _graph.Graph, pin,
                item => _graphCanvas.Place(item.Def, at, item.Joins), _graphCanvas.PaletteClosed);
        }
    }
}
