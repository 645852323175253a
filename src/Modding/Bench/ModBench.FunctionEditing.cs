/*
 * Edits the functions kept in a mod's graphs from the bench. The side panel lists a graph's
 * functions and, for the shown one, its name, id, group, note, run mode and ordered inputs and
 * outputs. Most edits mark the GraphDoc first, change the function, then call FunctionsChanged,
 * mostly followed by _graphCanvas.Sync and GraphSideNow to redraw. Renames and removals go through
 * FunctionEdits, which is handed every graph in _graphs, and a refused rename is taken back with
 * Unmark. Functions of the game's library or of needed mods open as cached read-only docs that can
 * be copied into the mod. Open graphs and functions live in _tabs as (doc, function name) pairs
 * that Tabs prunes and redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Modding.Bench.Flow;
using Modding.Bench.Pick;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    /// <summary>
    /// The drafting bench.
    /// </summary>
    public sealed partial class ModBench : MonoBehaviour
    {
        /// <summary>An input or output of the shown function made of a wire dragged off it.</summary>
        void ShapeFromWire(GraphNode node, PinRef from)
        {
            var doc = _graph;
            var f = doc?.Function;
            // Nothing happens unless a function is shown and Editable allows it, so read-only
            // library views never gain shapes this way.
            if (f == null || !Editable(doc, true)) return;
            // The dragged wire's pin definition supplies the new shape's name, kind and type; an
            // unresolved pin stops here before anything is marked.
            var p = doc.PinOf(from.Node, from.Pin, from.Out);
            if (p == null) return;
            // The node the wire was dropped on decides the side: the function's out node takes a
            // new output, any other node here takes a new input.
            var output = node.Node == "fn/out";
            var shapes = output ? f.Outputs : f.Inputs;
            doc.Mark();
            // FreeShape starts from the dragged pin's name and is checked against the shapes
            // already on that side, so two inputs never share a name.
            var name = FunctionEdits.FreeShape(shapes, p.Name);
            // A shape can't carry the open Any kind, so an Any pin gives an Int shape, while a
            // Float pin gives a Float shape with the pin's Type kept.
            var kind = p.Kind == PinKind.Any ? PinKind.Int : p.Kind;
            var shape = new GraphVar { Name = name, Kind = kind, Type = p.Type };
            shapes.Add(shape);
            // The shape is added and the functions reported before the wire is made, and the wire
            // is connected by the shape's name as its pin name.
            FunctionsChanged(doc);
            // For an output the wire runs from the dragged pin into the out node's new pin; for an
            // input it runs from the in node's new pin to the dragged pin.
            if (output) doc.Connect(from.Node, from.Pin, node.Id, shape.Name);
            else doc.Connect(node.Id, shape.Name, from.Node, from.Pin);
            doc.Touch();
            _graphCanvas.Sync();
            GraphSideNow();
            Toast((output ? "An output " : "An input ") + name + " made of it");
        }

        /// <summary>
        /// Renames an input or output of the shown function in place, over its pin on the node.
        /// </summary>
        void RenameShape(GraphNode node, PinDef pin, VisualElement label)
        {
            var doc = _graph;
            var f = doc?.Function;
            if (f == null || !Editable(doc, true)) return;
            var output = node.Node == "fn/out";
            // An exec pin is matched by being an exec shape rather than by name, since its pin
            // name need not equal the shape's; other pins match by name.
            var shape = (output ? f.Outputs : f.Inputs).Find(v =>
                pin.Kind == PinKind.Exec ? GraphFunction.IsExec(v) : v.Name == pin.Name);
            if (shape == null) return;

            // The rename field is laid over the pin's label instead of living in the side panel,
            // so it is absolutely placed on _root.
            var field = BenchLook.Field(shape.Name, _ => { }, false, true);
            // Not delayed, so field.value already holds the typed text when Return or a focus loss
            // commits it.
            field.isDelayed = false;
            field.AddToClassList("f-rename");
            field.style.position = Position.Absolute;
            // The label's world position is turned into _root's local space and nudged 4 units up
            // and left so the field's text sits over the label.
            var at = _root.WorldToLocal(label.worldBound.position);
            field.style.left = at.x - 4;
            field.style.top = at.y - 4;
            // Width is the label's plus 40 but never under 110: a 50-wide label gets 110, a
            // 100-wide label gets 140.
            field.style.width = Mathf.Max(110, label.worldBound.width + 40);
            // done keeps the rename from being handled twice: Return commits and removes the
            // field, and that removal can raise a focus-out that must not commit again.
            var done = false;
            // Registered in the trickle-down phase so Return and Escape reach this handler before
            // the text field itself acts on them.
            field.RegisterCallback<KeyDownEvent>(k =>
            {
                if (k.keyCode == KeyCode.Return && !done)
                {
                    done = true;
                    Commit(true);
                }
                else if (k.keyCode == KeyCode.Escape)
                {
                    // Escape sets done before removing the field, so the focus-out that follows
                    // drops the edit instead of committing it.
                    done = true;
                    if (field.panel != null) _root.Remove(field);
                    GraphSideNow();
                }
            }, TrickleDown.TrickleDown);
            // Clicking elsewhere commits whatever was typed, unless Return or Escape already ended
            // the edit.
            field.RegisterCallback<FocusOutEvent>(_ => { if (!done) Commit(false); });
            _root.Add(field);
            // Focus and select-all are scheduled for later, after the field has been added to
            // _root, so that typing replaces the old name.
            field.schedule.Execute(() =>
            {
                field.Focus();
                field.SelectAll();
            });

            void Commit(bool keep)
            {
                // The field is removed only if it is still in a panel, since Escape or an earlier
                // commit may already have taken it away.
                if (field.panel != null) _root.Remove(field);
                doc.Mark();
                // FunctionEdits.Rename returns false when the name is refused; the mark taken just
                // before is then taken back so no empty step stays.
                if (FunctionEdits.Rename(doc.Top, ModId, f, shape, output, field.value, _graphs.Values))
                {
                    FunctionsChanged(doc);
                    _graphCanvas.Sync();
                }
                else
                {
                    doc.Unmark();
                    // The toast shows the name as GraphDoc.VarName renders it, which may differ
                    // from the raw text typed.
                    Toast("Another " + (output ? "output" : "input") + " is called " + GraphDoc.VarName(field.value));
                    GraphSideNow();
                }
            }
        }

        /// <summary>One shape of the shown function up or down one place: what it is giving or taking, in order.</summary>
        void MoveShape(GraphDoc doc, GraphFunction f, GraphVar shape, bool output, int by)
        {
            // by is the step: -1 moves the shape up, 1 moves it down.
            var list = output ? f.Outputs : f.Inputs;
            var from = list.IndexOf(shape);
            var to = from + by;
            // Moves off either end are ignored: the first shape moved by -1 gives to = -1, the
            // last moved by 1 gives to = Count; a shape not in the list gives from = -1.
            if (from < 0 || to < 0 || to >= list.Count) return;
            doc.Mark();
            // Removing then inserting at to gives the right place for a one-step move: in [a, b,
            // c], moving b down removes it to get [a, c], then inserting at 2 gives [a, c, b].
            list.RemoveAt(from);
            list.Insert(to, shape);
            FunctionsChanged(doc);
            _graphCanvas.Sync();
            GraphSideNow();
        }

        /// <summary>
        /// Builds the list of the graph's own functions; each row opens its function on click and
        /// has a button that deletes it after asking.
        /// </summary>
        VisualElement FunctionsSection(GraphDoc doc)
        {
            var plus = BenchLook.Btn(null, () => NewFunction(doc), "plus", "sm ghost");
            plus.tooltip = "A new function: nodes of its own, given inputs, giving outputs - a node for this mod's graphs, and for mods that need it";

            var list = BenchLook.Section("Functions", plus);
            if (doc.Top.Functions.Count == 0) list.Add(BenchLook.Text("None", "b-hint"));
            foreach (var f in doc.Top.Functions)
            {
                var row = BenchLook.Box("f-fn");
                row.Add(new FlowIcon("graph", 14));
                // A function without a title is shown by its Name.
                row.Add(BenchLook.Text(string.IsNullOrEmpty(f.Title) ? f.Name : f.Title, "grow"));
                row.Add(BenchLook.Text(Shape(f), "faint", "mono"));
                // The tooltip shows the id other graphs call it by, built from the mod id and the
                // function's Name.
                row.tooltip = "Open it\n" + NodeCatalog.FunctionId(ModId, f.Name);
                row.RegisterCallback<ClickEvent>(_ => OpenFunction(doc, f));
                // Delete is handed the removal as a callback, so the function leaves Top.Functions
                // only after the question is answered.
                var rm = BenchLook.Btn(null, () => Delete(doc, f, () => doc.Top.Functions.Remove(f)),
                    "x", "sm ghost");
                rm.tooltip = "Delete it";
                row.Add(rm);
                list.Add(row);
            }
            return list;
        }

        /// <summary>A function's inputs and what it gives back, as a coordinate: "my name, floor › damage, who".</summary>
        static string Shape(GraphFunction f)
        {
            // Inputs [floor, who] with outputs [damage] give "floor, who › damage"; with no
            // outputs the arrow and its part are left off, giving "floor, who".
            var ins = new List<string>();
            var outs = new List<string>();
            foreach (var i in f.Inputs) ins.Add(i.Name);
            foreach (var o in f.Outputs) outs.Add(o.Name);
            return string.Join(", ", ins) + (outs.Count > 0 ? " › " + string.Join(", ", outs) : "");
        }


        /// <summary>
        /// What the shown function is called, what it is about, what it takes, and what it gives
        /// </summary>
        VisualElement FunctionSection(GraphDoc doc, GraphFunction f)
        {
            // Heads the side panel while a function is open; Back leaves the function, and its
            // tooltip names the graph by its title or else its name.
            var back = BenchLook.Btn("Back", () => LeaveFunction(), null, "sm ghost");
            back.tooltip = "Back to " + (doc.Top.Title.Length > 0 ? doc.Top.Title : doc.Top.Name);
            var s = BenchLook.Section("Function", back);
            // Name edits only the Title, trimmed, and goes through SideEdit rather than the
            // mark-and-redraw steps the other fields use.
            s.Add(BenchLook.Prop("Name", BenchLook.Field(f.Title, t =>
                SideEdit(doc, () => f.Title = t.Trim()), false, false),
                "What its node is called"));
            // Id is the function's Name: FunctionEdits.RenameFunction is given every open graph
            // and returns false when another function of this graph has that name.
            s.Add(BenchLook.Prop("Id", BenchLook.Field(f.Name, t =>
            {
                doc.Mark();
                if (!FunctionEdits.RenameFunction(doc.Top, ModId, f, t, _graphs.Values))
                {
                    doc.Unmark();
                    Toast("Another function of this graph is called " + GraphDoc.NameOf(t));
                    GraphSideNow();
                    return;
                }
                // After a rename is accepted, the doc is told through Renamed before the functions
                // are reported as changed.
                doc.Renamed(f);
                FunctionsChanged(doc);
                _graphCanvas.Sync();
                GraphSideNow();
            }, false, true), "Its name in the mod: other graphs call it " + NodeCatalog.FunctionId(ModId, f.Name)));
            // Group is stored trimmed in Category; the note keeps its text as typed.
            s.Add(BenchLook.Prop("Group", BenchLook.Field(f.Category, t =>
            {
                doc.Mark();
                f.Category = t.Trim();
                FunctionsChanged(doc);
            }, false, false), "Listed under " + (_project?.Title ?? "the mod") + " in the palette, and under this group there"));
            s.Add(BenchLook.Prop("Note", BenchLook.Field(f.Note, t =>
            {
                doc.Mark();
                f.Note = t;
                FunctionsChanged(doc);
            }, true, false), "What it does: the tip of its node"));
            // Pure is a nullable flag: null and true both select "When asked" (segment 1), and
            // only an explicit false selects "In the run".
            s.Add(BenchLook.Prop("Runs", BenchLook.Seg(
                new[] { "In the run", "When asked" }, f.Pure != false ? 1 : 0, i =>
                {
                    doc.Mark();
                    // SetPure gets the graph top and mod id as well as the function, and the
                    // canvas is synced after it.
                    FunctionEdits.SetPure(doc.Top, ModId, f, i == 1);
                    FunctionsChanged(doc);
                    _graphCanvas.Sync();
                    GraphSideNow();
                }),
                "In the run: it has an in and a then, and may wait. When asked: a value worked out, like a maths node"));
            s.Add(Shapes(doc, f, false));
            s.Add(Shapes(doc, f, true));
            return s;
        }

        /// <summary>One of the shown function's inputs, or its outputs: what it takes and takes back</summary>
        VisualElement Shapes(GraphDoc doc, GraphFunction f, bool output)
        {
            // Builds one box for one side; FunctionSection calls it twice, inputs first, then
            // outputs.
            var list = output ? f.Outputs : f.Inputs;
            var box = BenchLook.Box("f-fn-shapes");
            var head = BenchLook.Box("row", "f-fn-head");
            head.Add(BenchLook.Text(output ? "Outputs" : "Inputs", "grow", "dim"));
            var plus = BenchLook.Btn(null, () =>
            {
                doc.Mark();
                // A new shape is an Int named from "result" for outputs or "value" for inputs,
                // made free against the names already on that side.
                var free = FunctionEdits.FreeShape(list, output ? "result" : "value");
                list.Add(new GraphVar { Name = free, Kind = PinKind.Int });
                FunctionsChanged(doc);
                _graphCanvas.Sync();
                GraphSideNow();
            }, "plus", "sm ghost");
            plus.tooltip = output ? "An output: what the function gives back" : "An input: what the function is given";
            head.Add(plus);
            box.Add(head);
            if (list.Count == 0) box.Add(BenchLook.Text("None", "b-hint"));
            foreach (var v in list)
            {
                var shape = v;
                var row = BenchLook.Box("f-var", "f-fn-shape");
                var grip = BenchLook.Box("f-var-grip");
                // The grip's colour comes from the shape's kind, so it matches the wires of that
                // kind.
                grip.style.backgroundColor = FlowLook.Kind(v.Kind);
                row.Add(grip);
                var name = BenchLook.Field(v.Name, t =>
                {
                    doc.Mark();
                    if (FunctionEdits.Rename(doc.Top, ModId, f, shape, output, t, _graphs.Values))
                    {
                        FunctionsChanged(doc);
                        _graphCanvas.Sync();
                    }
                    else
                    {
                        doc.Unmark();
                        Toast("Another " + (output ? "output" : "input") + " is called " + GraphDoc.VarName(t));
                        GraphSideNow();
                    }
                }, false, true);
                name.AddToClassList("grow");
                row.Add(name);
                Button kind = null;
                // kind is declared first and assigned after, so the click handler can pass the
                // button itself to BenchMenu.Show as the menu's anchor.
                kind = BenchLook.Btn(KindName(v.Kind), () =>
                {
                    BenchMenu.Show(_root, kind, Array.ConvertAll(VarKinds, k => k.Label),
                        Array.FindIndex(VarKinds, k => k.Kind == shape.Kind), i =>
                    {
                        doc.Mark();
                        // Changing the kind clears Type and Value, so an object type or value set
                        // for the old kind doesn't carry over to the new one.
                        shape.Kind = VarKinds[i].Kind;
                        shape.Type = null;
                        shape.Value = null;
                        FunctionsChanged(doc);
                        _graphCanvas.Sync();
                        GraphSideNow();
                    });
                }, "chev", "sm drop f-var-kind");
                kind.tooltip = "What it carries";
                row.Add(kind);
                var up = BenchLook.Btn(null, () => MoveShape(doc, f, shape, output, -1), "chev", "sm ghost f-up");
                up.tooltip = "Up";
                // Up is disabled on the first shape and Down on the last, matching the bounds
                // MoveShape checks.
                up.SetEnabled(list.IndexOf(v) > 0);
                row.Add(up);
                var down = BenchLook.Btn(null, () => MoveShape(doc, f, shape, output, 1), "chev", "sm ghost");
                down.tooltip = "Down";
                down.SetEnabled(list.IndexOf(v) < list.Count - 1);
                row.Add(down);
                var rm = BenchLook.Btn(null, () =>
                {
                    doc.Mark();
                    // Remove returns how many wires and values went with the shape; the toast
                    // tells 1 from more than 1, and says nothing when it is 0.
                    var gone = FunctionEdits.Remove(doc.Top, ModId, f, shape, output, _graphs.Values);
                    if (gone > 0)
                        Toast(gone == 1 ? "1 wire or value went with it" : gone + " wires and values went with it");
                    FunctionsChanged(doc);
                    _graphCanvas.Sync();
                    GraphSideNow();
                }, "x", "sm ghost");
                rm.tooltip = "Take it out, and its wires";
                row.Add(rm);
                box.Add(row);
                // Only Object and List shapes get an "Of type" picker; an empty Type shows as
                // "anything".
                if (v.Kind == PinKind.Object || v.Kind == PinKind.List)
                {
                    Button pick = null;
                    pick = BenchLook.Btn(string.IsNullOrEmpty(v.Type)
                        ? "anything" : PinPicks.Short(v.Type), () =>
                    {
                        var names = ObjectTypes();
                        // "anything" is put at index 0 and maps back to a null Type; a Type not in
                        // the list, or none at all, opens the menu on "anything".
                        names.Insert(0, "anything");
                        BenchMenu.Show(_root, pick, names, Math.Max(0, names.IndexOf(shape.Type ?? "anything")), i =>
                        {
                            doc.Mark();
                            shape.Type = i == 0 ? null : names[i];
                            FunctionsChanged(doc);
                            _graphCanvas.Sync();
                            GraphSideNow();
                        });
                    }, "chev", "sm drop");
                    pick.AddToClassList("grow");
                    var more = BenchLook.Box("f-var-more");
                    more.Add(BenchLook.Prop("Of type", pick, "The kind of thing it carries"));
                    box.Add(more);
                }
            }
            return box;
        }

        /// <summary>The definitions of the game's own library's functions, as palette nodes: their pins and their defaults.</summary>
        List<NodeDef> LibraryDefs()
        {
            var defs = new List<NodeDef>();
            try
            {
                // Collects a palette node for each function in the game library's files, skipping
                // any function whose id NodeCatalog can't find.
                foreach (var lib in GraphLibrary.Files)
                foreach (var f in lib.Graph.Functions)
                {
                    var def = NodeCatalog.Find(NodeCatalog.FunctionId("game", f.Name), null);
                    if (def != null) defs.Add(def);
                }
            }
            catch (Exception e)
            {
                // On an exception the warning is logged and the definitions gathered before it are
                // still returned.
                Debug.LogWarning("[Bench] the game's library can't be listed: " + e.Message);
            }
            return defs;
        }

        /// <summary>
        /// Open the library's function of that name without adopting the library: a read-only view of it.
        /// </summary>
        bool OpenForeign(string mod, string name)
        {
            GraphDoc doc = null;
            GraphFunction f = null;
            // A "game" function is found through GraphLibrary by its full id; any other mod's is
            // looked for in that mod's graph files among PickSources.Needed.
            if (mod == "game")
            {
                var (file, fn) = GraphLibrary.Find(NodeCatalog.FunctionId(mod, name));
                if (file == null) return false;
                // The key is "library:" plus the file name, so reopening the same file reuses the
                // doc already parsed.
                doc = ReadOnlyDoc("library:" + file.Name, file.Name, file.Text, "the game's library");
                f = doc?.Top.FunctionNamed(fn.Name);
            }
            else
            {
                foreach (var (source, whose, dir, text) in PickSources.Needed)
                    if (source == mod && text?[GraphsKey] is JArray files && dir != null)
                        foreach (var j in files)
                        {
                            var path = Path.Combine(dir, (string)j);
                            // Entries that aren't strings or whose file doesn't exist are skipped.
                            if (j.Type != JTokenType.String || !File.Exists(path)) continue;
                            var d = ReadOnlyDoc(mod + ":" + (string)j, (string)j, File.ReadAllText(path), whose);
                            var g = d?.Top.FunctionNamed(name);
                            // The first file holding a function of that name wins, and the search
                            // of that source's files stops there.
                            if (g != null)
                            {
                                doc = d;
                                f = g;
                                break;
                            }
                        }
            }
            // False when no source, file or function matched, or the library file failed to parse.
            if (doc == null || f == null) return false;
            OpenFunction(doc, f);
            return true;
        }

        /// <summary>The parsed copy of that graph, kept: each open switches back to it as it was left</summary>
        GraphDoc ReadOnlyDoc(string key, string file, string text, string whose)
        {
            // A cached doc is returned as it was left, read-only flag and all.
            if (_readOnly.TryGetValue(key, out var d)) return d;
            Graph g;
            try
            {
                g = GraphFile.Read(text);
            }
            catch (Exception)
            {
                // A failed parse returns null and is not cached, so the next open tries the text
                // again.
                return null;
            }
            // The doc is stored in the cache and returned in one step, marked read-only and
            // carrying whose it is for the tab tooltip.
            return _readOnly[key] = new GraphDoc(file, g) { ReadOnly = true, Whose = whose };
        }

        /// <summary>Make the shown function the mod's own: put a copy of it into one of the mod's graphs</summary>
        void CopyIntoMod()
        {
            // Works only while a read-only function is shown and a project is loaded.
            var doc = _graph;
            if (doc?.Function == null || !doc.ReadOnly || _project == null) return;
            // The target is the last editable doc shown, if _graphs still holds it; otherwise the
            // first of GraphFiles that opens, opening them in turn until one is in _graphs.
            var target = _lastOwn != null && _graphs.ContainsValue(_lastOwn) ? _lastOwn : null;
            if (target == null)
                foreach (var f in GraphFiles())
                {
                    if (!_graphs.ContainsKey(f)) OpenGraph(f);
                    if (_graphs.TryGetValue(f, out target)) break;
                }
            if (target == null)
            {
                // With no graph to use, a new unsaved graph named after the project plus "
                // functions" is made and adopted.
                var title = _project.Title + " functions";
                var file = GraphDoc.FileFor(GraphDoc.NameOf(title));
                target = new GraphDoc(file, new Graph { Name = GraphDoc.NameOf(title), Title = title }) { Unsaved = true };
                Adopt(target);
            }
            // A copy: the library keeps its own, the taken one changes as the mod likes
            var holder = new Graph { Functions = { doc.Function } };
            // Writing the holder out and reading it back gives a separate copy of the function;
            // the holder is emptied once the copy exists.
            var copy = GraphFile.Read(GraphFile.Write(holder));
            holder.Functions.Clear();
            var f2 = copy.Functions[0];
            // FreeName keeps the copy from clashing with a function the target already has, and
            // the body's name, owner and top are set to match its new place.
            var name = FunctionEdits.FreeName(target.Top, doc.Function.Name);
            f2.Name = name;
            f2.Body.Name = name;
            f2.Body.Function = f2;
            f2.Body.Top = target.Top;
            // The target, not the read-only doc, is marked, since the change lands in the mod's
            // graph.
            target.Mark();
            target.Top.Functions.Add(f2);
            FunctionsChanged(target);
            OpenFunction(target, f2);
            Toast((string.IsNullOrEmpty(f2.Title) ? f2.Name : f2.Title) + " is the mod's own now: change it as you like (its calls of the library stay the library's)");
        }

        /// <summary>Keeps the shown graph or function among the open tabs
        /// </summary>
        void Tabbed()
        {
            if (_graph == null) return;
            // Remembers the last editable doc shown, for CopyIntoMod to copy into.
            if (!_graph.ReadOnly) _lastOwn = _graph;
            // A tab is the doc and the function's name, with null for the graph itself; a pair
            // already open is not added again.
            var key = (_graph, _graph.Function?.Name);
            if (!_tabs.Exists(t => ReferenceEquals(t.Doc, key.Item1) && t.Function == key.Item2))
                _tabs.Add(key);
            Tabs();
        }

        /// <summary>The tab bar: one tab for each open graph or function.
        /// </summary>
        void Tabs()
        {
            // The bar is built once, on first use, and placed just before _graphBar in its parent.
            if (_tabBar == null)
            {
                _tabBar = BenchLook.Box("f-tabs");
                _graphBar.parent.Insert(_graphBar.parent.IndexOf(_graphBar), _tabBar);
            }
            _tabBar.Clear();
            // Drops tabs whose doc is gone, whose editable doc is no longer among _graphs, or
            // whose function the doc no longer has.
            _tabs.RemoveAll(t => t.Doc == null
                || (!t.Doc.ReadOnly && !_graphs.ContainsValue(t.Doc))
                || (t.Function != null && t.Doc.Top.FunctionNamed(t.Function) == null));
            // The bar is hidden while one tab or none is open.
            _tabBar.style.display = _tabs.Count > 1 ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var t in _tabs)
            {
                var (doc, fn) = t;
                // A tab is lit when both its doc and its function name match what is shown.
                var shown = ReferenceEquals(_graph, doc) && _graph.Function?.Name == fn;
                var graphName = doc.Top.Title.Length > 0 ? doc.Top.Title : doc.Top.Name;
                var f = fn == null ? null : doc.Top.FunctionNamed(fn);
                var tab = BenchLook.Box("f-tab");
                tab.EnableInClassList("on", shown);
                tab.EnableInClassList("locked", doc.ReadOnly);
                tab.Add(new FlowIcon("graph", 12));
                tab.Add(BenchLook.Text(f != null ? (string.IsNullOrEmpty(f.Title) ? f.Name : f.Title) : graphName, "f-tab-title"));
                // Only editable docs show the unsaved dot; read-only ones show whose they are in
                // the tooltip instead.
                if (doc.Unsaved && !doc.ReadOnly) tab.Add(BenchLook.Box("f-tab-dot"));
                tab.tooltip = (f != null ? graphName + " › " + (string.IsNullOrEmpty(f.Title) ? f.Name : f.Title) : graphName)
                    + (doc.ReadOnly ? "\nRead-only: " + doc.Whose : "") + "\nMiddle-click closes it";
                var close = BenchLook.Btn(null, () => CloseTab(doc, fn), "x", "sm ghost f-tab-x");
                tab.Add(close);
                tab.RegisterCallback<PointerDownEvent>(e =>
                {
                    // Button 2 is the middle button; it closes the tab and stops the event so the
                    // tab's click doesn't open it again.
                    if (e.button == 2) { CloseTab(doc, fn); e.StopPropagation(); }
                });
                tab.RegisterCallback<ClickEvent>(_ => ShowTab(doc, fn));
                _tabBar.Add(tab);
            }
        }

        /// <summary>Show an open tab
        /// </summary>
        void ShowTab(GraphDoc doc, string fn)
        {
            // Clicking the tab already shown does nothing.
            if (ReferenceEquals(_graph, doc) && _graph.Function?.Name == fn) return;
            var f = fn == null ? null : doc.Top.FunctionNamed(fn);
            if (f != null)
            {
                OpenFunction(doc, f);
                return;
            }
            // A read-only doc is only ever shown through one of its functions, so its graph tab is
            // not opened here.
            if (doc.ReadOnly) return;
            if (doc.Function != null) doc.Leave();
            OpenGraph(doc.File);
            // The graph's last viewport is restored when one was saved for its file.
            _graphCanvas.Open(doc, _graphViews.TryGetValue(doc.File, out var v) ? v : (Viewport?)null);
            GraphHead();
            GraphSideNow();
        }

        /// <summary>Asks, then takes the function out of its graph as one step to undo, and off the tabs.</summary>
        void Delete(GraphDoc doc, GraphFunction f, Action remove)
        {
            Ask("Delete " + (string.IsNullOrEmpty(f.Title) ? f.Name : f.Title) + "?",
                "The nodes that call it can't run without it.", "Delete", () =>
                {
                    // The tab is closed before the function is removed, while its name still finds
                    // the tab.
                    CloseTab(doc, f.Name);
                    doc.Mark();
                    remove();
                    FunctionsChanged(doc);
                    GraphSideNow();
                });
        }

        /// <summary>Take off an open function
        /// </summary>
        void CloseTab(GraphDoc doc, string fn)
        {
            // Does nothing when no tab matches the doc and function name.
            var i = _tabs.FindIndex(t => ReferenceEquals(t.Doc, doc) && t.Function == fn);
            if (i < 0) return;
            _tabs.RemoveAt(i);
            if (ReferenceEquals(_graph, doc) && _graph.Function?.Name == fn && _tabs.Count > 0)
            {
                // When the shown tab closes, the tab now at its place opens, or the last one if it
                // was last: closing B in [A, B, C] shows C, closing C shows B.
                var (d, thing) = _tabs[Math.Min(i, _tabs.Count - 1)];
                ShowTab(d, thing);
            }
            Tabs();
        }
    }
}
