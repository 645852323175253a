/*
 * Builds the variables part of a graph's side panel and the menus, inline rename and expression
 * expansion that only a graph has. ModSection lists this graph's mod variables and then the ones
 * other open graphs hold, and VarRow lays out one variable's row with its settings below it. Most
 * edits run inside SideEdit and are followed by GraphSideNow, which rebuilds the side. Renames and
 * retypes first ask Reach for the graphs they touch. For a mod or thing variable, that is every
 * other editable graph with a variable of the same name, and each graph reached is marked and
 * touched in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modding.Bench.Flow;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    ////////////////////////////////////////////////////////////////////////
    //
    // THE GRAPH VIEW AND ITS SIDE
    //
    // The variables section of the side, and the menus that only a graph
    // has. Renaming a variable there renames it in every graph that holds
    // it, then and there.
    //
    ////////////////////////////////////////////////////////////////////////

    public sealed partial class ModBench
    {
        ////////////////////////////////////////////////////////////////////
        // THE VARIABLES SECTION

        /// <summary>
        ///   This graph's mod variables, plus the mod ones the other
        ///   graphs hold, each with a button that declares it here too.
        /// </summary>
        VisualElement ModSection(GraphDoc doc)
        {
            // ScopeSection supplies the heading and this graph's own mod rows; everything below
            // only appends rows to the element it returns.
            VisualElement part = ScopeSection(doc, "Mod", VarScope.Mod, null,
                                              doc.Graph.Vars.Where(v => v.Scope == VarScope.Mod));

            // Seeded with this graph's own mod names, so a variable already declared here is not
            // listed a second time as one from elsewhere. Ordinal means names match
            // case-sensitively, so hp and HP count as two variables.
            var seen = new HashSet<string>(doc.Graph.Vars.Where(v => v.Scope == VarScope.Mod)
                                                .Select(v => v.Name), StringComparer.Ordinal);

            // Once the hint has been taken out, the lookup for it stops.
            bool hintGone = false;
            foreach (var v in ModVarsElsewhere(doc))
            {
                // ModVarsElsewhere already gives each name once, so this only skips the names this
                // graph declares itself.
                if (!seen.Add(v.Name)) continue;

                if (!hintGone)
                {
                    // If the section's hint label still reads None, it is removed before the first
                    // row from elsewhere goes in, so the section never says None while it lists
                    // something.
                    var hint  = part.Q<Label>(null, "b-hint");
                    if (hint != null && hint.text == "None")
                    {
                        hint.RemoveFromHierarchy();
                        hintGone = true;
                    }
                }

                var row   = BenchLook.Box("f-var", "f-var-elsewhere");
                var grip  = BenchLook.Box("f-var-grip");
                // The grip takes the colour of the variable's kind, as the graph's own rows do.
                grip.style.backgroundColor = FlowLook.Kind(v.Kind);
                grip.tooltip = "Drag onto the canvas to use it here";
                VarDrag(grip, doc, v);
                row.Add(grip);

                row.Add(BenchLook.Text(v.Name, "mono", "grow"));
                row.Add(BenchLook.Text(KindName(v.Kind), "faint"));

                // Declares a copy here through Declare. After that, the name is in this graph's
                // mod variables, so the rebuilt section lists it among the own rows and no longer
                // down here.
                var use = BenchLook.Btn("use here", () =>
                                        {
                                            SideEdit(doc, () => Declare(doc, v));
                                            GraphSideNow();
                                        },
                                        null, "sm ghost");
                row.Add(use);

                part.Add(row);
            }

            return part;
        }

        /// <summary>The mod variables the other graphs hold, each name once.</summary>
        IEnumerable<GraphVar> ModVarsElsewhere(GraphDoc doc)
        {
            // When several graphs hold the same name, the first one met in _graphs wins, so its
            // kind and starting value are what the row shows.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var other in _graphs.Values)
            {
                // Compared by Top, so any graph whose top graph is this one's is skipped, not only
                // this document.
                if (ReferenceEquals(other.Top, doc.Top)) continue;
                // Only a graph's top-level variables count here.
                foreach (var v in other.Top.Vars)
                    if (v.Scope == VarScope.Mod && seen.Add(v.Name))
                        yield return v;
            }
        }

        /// <summary>Adds a mod variable of its shape to this graph, for the
        /// nodes here to use, and leaves what the other graphs say alone.</summary>
        static GraphVar Declare(GraphDoc doc, GraphVar v)
        {
            // Whatever this graph already has under the name is returned as it is, even if its
            // kind differs, so pressing use here twice adds nothing.
            if (doc.Graph.Var(v.Name) is { } have) return have;

            // The starting value is deep-cloned, so editing it here leaves the other graph's value
            // alone. Owner is not copied, and Scope is always Mod.
            var made = new GraphVar
            {
                Name = v.Name, Kind = v.Kind, Type = v.Type, Key = v.Key,
                Value = v.Value?.DeepClone(), Saved = v.Saved, Scope = VarScope.Mod
            };
            doc.Graph.Vars.Add(made);
            return made;
        }

        /// <summary>One variable's row, open: what it is called, what it
        /// holds, what it starts as, and one button to delete it.</summary>
        void VarRow(GraphDoc doc, VisualElement s, GraphVar v)
        {
            GraphVar at = v;

            VisualElement row = BenchLook.Box("f-var");
            VisualElement grip = BenchLook.Box("f-var-grip");
            grip.style.backgroundColor = FlowLook.Kind(v.Kind);
            grip.tooltip = "Drag onto the canvas: a node that gets it (Alt: sets it, Ctrl: ++)";
            VarDrag(grip, doc, at);
            row.Add(grip);

            // Each committed change to the field goes through RenameVarEverywhere, which can carry
            // it into other graphs.
            TextField name = BenchLook.Field(v.Name, t => RenameVarEverywhere(doc, at, t), false, true);
            name.AddToClassList("grow");
            row.Add(name);

            // What it holds.
            Button kind = null;
            // The menu's current entry is found by matching the variable's kind in VarKinds.
            kind = BenchLook.Btn(KindName(v.Kind),
                                 () => BenchMenu.Show(_root, kind, Array.ConvertAll(VarKinds, k => k.Item2),
                                                      Array.FindIndex(VarKinds, k => k.Item1 == at.Kind),
                                                      i =>
                                                      {
                                                          // A list keeps its current element type; a map
                                                          // starts as Text keys to Int values, since type is
                                                          // the value type and key the key type; every other
                                                          // kind clears both.
                                                          RetypeEverywhere(doc, at, VarKinds[i].Item1,
                                                              VarKinds[i].Item1 == PinKind.List ? at.Type
                                                            : VarKinds[i].Item1 == PinKind.Map  ? "Int" : null,
                                                              VarKinds[i].Item1 == PinKind.Map  ? "Text" : null);
                                                          GraphSideNow();
                                                      }),
                                 "chev", "sm drop f-var-kind");
            kind.tooltip = "What it holds";
            row.Add(kind);

            // A node that gets or sets it, dropped in the middle of the view.
            Button get = BenchLook.Btn("get", () => DropAtCentre(at, false), null, "sm ghost");
            get.tooltip = "A node that gets it, in the middle of the view";
            row.Add(get);
            Button set = BenchLook.Btn("set", () => DropAtCentre(at, true), null, "sm ghost");
            set.tooltip = "A node that sets it";
            row.Add(set);

            Button trash = BenchLook.Btn(null, () =>
            {
                // With no node using it, the variable goes at once and nothing is asked.
                int uses = doc.Uses(at);
                if (uses == 0)
                {
                    SideEdit(doc, () => doc.RemoveVar(at));
                    GraphSideNow();
                    return;
                }
                // Otherwise the question gives the count, in the singular for one node and the
                // plural for more.
                Ask($"Delete {at.Name}?",
                    uses + (uses == 1 ? " node uses it and goes too." : " nodes use it and go too."), "Delete",
                    () =>
                    {
                        SideEdit(doc, () => doc.RemoveVar(at));
                        GraphSideNow();
                    });
            }, "x", "sm ghost");
            trash.tooltip = "Delete it";
            row.Add(trash);

            s.Add(row);

            // A variable's own settings.
            VisualElement more = BenchLook.Box("f-var-more");
            // Inside a function, Local is not offered, and Graph is shown under the name Own.
            bool inFunction = doc.Function != null;
            VarScope[] scopes = inFunction
                ? new[] { VarScope.Graph, VarScope.Mod, VarScope.Thing }
                : new[] { VarScope.Local, VarScope.Graph, VarScope.Mod, VarScope.Thing };
            string[] names = scopes.Select(sc => sc == VarScope.Graph && inFunction ? "Own"
                                               : sc == VarScope.Thing              ? "On things" : sc.ToString()).ToArray();
            // A local variable in a function is shown as Graph (Own), which is index 0 there. A
            // scope not in the list gives −1, which Math.Max turns into the first entry.
            int now = Math.Max(0, Array.IndexOf(scopes, at.Scope == VarScope.Local && inFunction
                ? VarScope.Graph : at.Scope));

            Button scopeButton = null;
            scopeButton = BenchLook.Btn(names[now],
                                 () => BenchMenu.Show(_root, scopeButton, names, now,
                                                      i => SetScope(doc, at, scopes[i])),
                                 "chev", "sm drop");
            scopeButton.AddToClassList("grow");
            // The scope's own name from NodeView is passed as the hint of this setting.
            more.Add(BenchLook.Prop("Scope", scopeButton, NodeView.ScopeName(at.Scope)));

            // A map gets pickers for its key and value types, plus rows of starting pairs, instead
            // of one value field.
            if (at.Kind == PinKind.Map)
            {
                // Both pickers keep the kind as Map and change only one side, passing the other
                // side's current type back unchanged.
                more.Add(BenchLook.Prop("Keys",   TypeButton(at.Key, t => RetypeEverywhere(doc, at, PinKind.Map, at.Type, t)),
                                        "What it is looked up by"));
                more.Add(BenchLook.Prop("Values", TypeButton(at.Type, t => RetypeEverywhere(doc, at, PinKind.Map, t, at.Key)),
                                        "What it holds for each"));
                more.Add(BenchLook.Prop("Starts as", MapRows(doc, at), null));
            }
            else
            {
                // A throwaway pin lets FlowFields build the field that fits this kind and type for
                // the starting value.
                var pin = new PinDef { Name = "value", Kind = at.Kind, Type = at.Type };
                VisualElement value = FlowFields.Wide(_root, pin, at.Value,
                                                      t => SideEdit(doc, () => at.Value = t));
                value.AddToClassList("grow");
                more.Add(BenchLook.Prop("Starts as", value, "What it holds when the game starts"));
            }

            // Saved is offered only outside a function and for non-local variables. A Saved of
            // null counts as Yes, since only false shows No.
            if (at.Scope != VarScope.Local && !inFunction)
            {
                VisualElement seg = BenchLook.Seg(new[] { "No", "Yes" }, at.Saved != false ? 1 : 0,
                                                  i => SideEdit(doc, () => at.Saved = i == 1));
                more.Add(BenchLook.Prop("Saved", seg, "Kept in the save instead of starting again each time the game is loaded"));
            }

            // What it has to be to fit a pin that asks for it.
            if (at.Kind is PinKind.Object or PinKind.List)
            {
                Button type = null;
                // A null or empty type shows as anything. Picking entry 0, which is inserted at
                // the head of the list, stores null.
                type = BenchLook.Btn(string.IsNullOrEmpty(at.Type) ? "anything" : at.Type,
                                     () =>
                                     {
                                         var types = ObjectTypes();
                                         types.Insert(0, "anything");
                                         BenchMenu.Show(_root, type, types,
                                                        Math.Max(0, types.IndexOf(at.Type ?? "anything")),
                                                        i => { RetypeEverywhere(doc, at, at.Kind, i == 0 ? null : types[i]); GraphSideNow(); });
                                     }, "chev", "sm drop");
                type.AddToClassList("grow");
                more.Add(BenchLook.Prop("Of type", type, "Only pins asking for this kind take it"));
            }

            s.Add(more);
        }

        /// <summary>
        /// Plain value types come first, then the object types. The menu shows N but passes K to
        /// picked, so Whole number stores Int. A type not in the list selects the first entry,
        /// Text.
        /// </summary>
        VisualElement TypeButton(string now, Action<string> picked)
        {
            var kinds = new List<(string K, string N)>
            {
                ("Text", "Text"), ("Int", "Whole number"), ("Float", "Number"),
                ("Bool", "Yes or no"), ("Vector", "Position"), ("Colour", "Colour")
            };
            foreach (string type in ObjectTypes()) kinds.Add((type, type));

            int at = Math.Max(0, kinds.FindIndex(k => k.K == now));
            Button b = null;
            b = BenchLook.Btn(kinds[at].N,
                              () => BenchMenu.Show(_root, b, kinds.Select(k => k.N).ToList(), at,
                                                  i => { picked(kinds[i].K); GraphSideNow(); }),
                              "chev", "sm drop");
            b.AddToClassList("grow");
            return b;
        }

        /// <summary>A map's starting pairs, one row to a pair.</summary>
        VisualElement MapRows(GraphDoc doc, GraphVar v)
        {
            // A map's value is a JArray of two-item arrays, key first and value second. A value
            // that is not a JArray shows no pairs.
            VisualElement col = BenchLook.Box("f-map", "grow");
            var items = v.Value as JArray ?? new JArray();
            PinDef keyPin = NodeCatalog.PinOf(v.Key, "key");
            PinDef valuePin = NodeCatalog.PinOf(v.Type, "value");

            for (int at = 0; at < items.Count; at++)
            {
                // The copy gives each row's handlers its own index, not the loop variable.
                int index = at;
                // An item that is not an array, or that is too short, shows empty fields; Pair
                // makes it a proper pair on the first edit.
                JArray pair = items[at] as JArray;

                VisualElement row = BenchLook.Box("row", "f-map-row");
                VisualElement key = FlowFields.Wide(_root, keyPin, pair != null && pair.Count > 0 ? pair[0] : null,
                                                    t => SideEdit(doc, () => Pair(v, index, 0, t)));
                VisualElement value = FlowFields.Wide(_root, valuePin, pair != null && pair.Count > 1 ? pair[1] : null,
                                                      t => SideEdit(doc, () => Pair(v, index, 1, t)));
                key.AddToClassList("grow");
                value.AddToClassList("grow");
                row.Add(key);
                row.Add(BenchLook.Text("→", "faint", "f-map-arrow"));
                row.Add(value);

                Button del = BenchLook.Btn(null, () => SideEdit(doc, () => items.RemoveAt(index)),
                                          "x", "sm ghost");
                del.tooltip = "Take this pair out";
                row.Add(del);

                col.Add(row);
            }

            // Appends an empty pair [null, null], and first makes the value an array if it is not
            // one.
            col.Add(BenchLook.Btn("Row", () => SideEdit(doc, () =>
                                  {
                                      if (v.Value is not JArray list) v.Value = list = new JArray();
                                      list.Add(new JArray(null, null));
                                  }),
                                  "plus", "sm ghost f-map-add"));
            return col;
        }

        /// <summary>
        /// Writes one side of pair at: side 0 is the key and side 1 the value. An index past the
        /// end, or a value that is not an array, changes nothing. For example, if items[2] is "x",
        /// it becomes [null, null] and then gets t at p[side]. A null t is stored as a JSON null.
        /// </summary>
        static void Pair(GraphVar v, int at, int side, JToken t)
        {
            if (v.Value is not JArray items || at >= items.Count) return;
            if (items[at] is not JArray p) items[at] = p = new JArray(null, null);
            while (p.Count < 2) p.Add(JValue.CreateNull());
            p[side] = t ?? JValue.CreateNull();
        }

        ////////////////////////////////////////////////////////////////////
        // ONE PLACE IT HOLDS THINGS

        /// <summary>Moves a variable to another scope; a local one belongs
        /// to the picked event, so one has to be picked first.</summary>
        void SetScope(GraphDoc doc, GraphVar v, VarScope scope)
        {
            // Picking the scope it already has changes nothing and does not rebuild the side.
            if (scope == v.Scope) return;

            string owner = null;
            // Outside a function, a local variable needs an owning event node from the selection.
            // If several events are picked, the one met last in the loop becomes the owner.
            if (scope == VarScope.Local && doc.Function == null)
            {
                foreach (string id in doc.Selected.Nodes)
                {
                    GraphNode n = doc.Graph.Node(id);
                    if (n != null && doc.DefOf(n)?.Role == NodeRole.Event) owner = n.Id;
                }
                // With no event picked, nothing changes, and the side is rebuilt so the scope
                // button shows the old scope again.
                if (owner == null) { Toast("Pick its event first"); GraphSideNow(); return; }
            }
            SideEdit(doc, () =>
            {
                v.Scope = scope;
                v.Owner = owner;
                // A local variable is never saved. Owner is set to null for every other scope,
                // because owner is only filled in for Local.
                if (scope == VarScope.Local) v.Saved = false;
                doc.Touch();
            });
            GraphSideNow();
        }

        /// <summary>The graphs a variable's rename or retype reaches: this
        /// one, and for a mod or thing variable every other editable graph
        /// that holds one of that name.</summary>
        List<GraphDoc> Reach(GraphDoc doc, GraphVar v)
        {
            // This graph always comes first. Other graphs are matched by name alone in their top
            // graph, and read-only ones are left out.
            var reach = new List<GraphDoc> { doc };
            if (v.Scope is VarScope.Mod or VarScope.Thing)
            {
                foreach (var other in _graphs.Values)
                    if (!ReferenceEquals(other, doc) && !other.ReadOnly && other.Top.Var(v.Name) != null)
                        reach.Add(other);
            }
            return reach;
        }

        void RenameVarEverywhere(GraphDoc doc, GraphVar v, string wanted)
        {
            // The reach is found before the rename, because the other graphs still hold the old
            // name then.
            if (!Editable(doc, true)) return;
            string was = v.Name;
            List<GraphDoc> reach = Reach(doc, v);
            doc.Mark();
            // A name clash undoes the mark and rebuilds the side, so the field shows the old name
            // again.
            if (!doc.RenameVar(v, wanted)) { doc.Unmark(); Toast($"Another variable is called {GraphDoc.VarName(wanted)}"); GraphSideNow(); return; }
            // The name RenameVar settles on can equal the old one, for example when only spaces
            // differ. Then the mark is undone and nothing else runs.
            if (v.Name == was) { doc.Unmark(); return; }
            doc.Touch();
            foreach (var other in reach)
                if (!ReferenceEquals(other, doc)) { other.Mark(); other.Follow(was, v.Name); other.Touch(); }
            _graphCanvas.Sync();
            GraphSideNow();
            List();
        }

        /// <summary>Changes the kind (and the type/key) everywhere the
        /// variable is used, dropping the wires and values that no longer
        /// fit; how many that is is told about.</summary>
        void RetypeEverywhere(GraphDoc doc, GraphVar v, PinKind kind, string type = null, string key = null)
        {
            if (!Editable(doc, true)) return;

            var dropped = new List<string>();
            // A local or graph variable is retyped through the document's Retype. A mod or thing
            // variable is retyped in each graph's top through GraphFile.RetypeVar, where a map's
            // key type falls back to Text and any other kind gets no key.
            bool own = v.Scope is not (VarScope.Mod or VarScope.Thing);
            foreach (var other in Reach(doc, v))
            {
                other.Mark();
                VarEdit edit = own ? other.Retype(v.Name, v, kind, type, key, ModId)
                                   : GraphFile.RetypeVar(other.Top, v.Name, kind, type, kind == PinKind.Map ? key ?? "Text" : null, ModId);
                dropped.AddRange(edit.Removed);
                other.Touch();
            }
            // A single drop shows its own message; more than one show the count and the first
            // message.
            if (dropped.Count > 0)
                Toast(dropped.Count == 1 ? dropped[0] : $"{dropped.Count} wires and values no longer fitted: {dropped[0]}...");
            _graphCanvas.Sync();
        }

        ////////////////////////////////////////////////////////////////////
        // THE MENUS THAT ONLY A GRAPH HAS

        /// <summary>For a variable node: renaming, its uses, what it holds,
        /// deletion.</summary>
        bool VarNodeMenu(Vector2 panelAt, GraphDoc doc, GraphNode n)
        {
            // For a node that is not a variable node, or whose variable this graph lacks, nothing
            // is shown and false is returned.
            string name = NodeLayout.VarOf(n.Node);
            if (name == null || doc.Graph.Var(name) is not { } v) return false;
            // In a read-only graph, the entries that would change something are shown but turned
            // off.
            bool open = !doc.ReadOnly;
            var items = new List<FlowMenu.Item>
            {
                new() { Label = "Rename", Key = "dbl-click", Run = () => RenameVarInline(n), Off = !open },
                new() { Label = "Find uses", Run = () => FindUses(n.Node) },
                FlowMenu.Item.Gap
            };

            // One entry for each kind. The current kind is marked now and turned off, and a map
            // starts with Text keys and Int values.
            foreach (var (k, label) in VarKinds)
            {
                PinKind kind = k; string text = label;
                items.Add(new FlowMenu.Item
                {
                    Label = text, Key = v.Kind == kind ? "now" : null, Off = !open || v.Kind == kind,
                    Run = () => { RetypeEverywhere(doc, v, kind, kind == PinKind.Map ? "Int" : null,
                                                   kind == PinKind.Map ? "Text" : null); GraphSideNow(); }
                });
            }

            items.Add(FlowMenu.Item.Gap);
            items.Add(new() { Label = "Delete", Key = "Del", Danger = true, Run = DeleteGraph, Off = !open });

            // The node becomes the only pick unless it was already picked, so a larger selection
            // that includes it is kept.
            if (!doc.Selected.Nodes.Contains(n.Id)) { doc.Selected.Only(n.Id); _graphCanvas.ShowPicked(); }

            FlowMenu.Show(_root, panelAt, items, name);
            return true;
        }

        /// <summary>Renames the variable where it is clicked, in its own
        /// field laid over the node.</summary>
        void RenameVarInline(GraphNode n)
        {
            // The rename always works on the graph shown at the moment.
            GraphDoc doc = _graph;
            string name = NodeLayout.VarOf(n.Node);
            if (doc == null || name == null || doc.Graph.Var(name) is not { } v
                || !Editable(doc, true)) return;
            NodeView view = _graphCanvas.ViewOf(n.Id);
            if (view == null) return;

            // The field's own change handler does nothing, because the rename runs only when focus
            // leaves.
            TextField field = BenchLook.Field(v.Name, _ => { }, false, true);
            field.isDelayed = false;
            field.AddToClassList("f-rename");
            field.style.position = Position.Absolute;
            // The field sits over the node, 2 units up and to the left, and is at least 120 wide.
            Vector2 at = _root.WorldToLocal(view.worldBound.position);
            field.style.left = at.x - 2;
            field.style.top = at.y - 2;
            field.style.width = Mathf.Max(120, view.worldBound.width + 20);

            // Escape removes the field, which can also end its focus, and done makes that
            // focus-out do nothing. Enter only blurs the field, so the focus-out handler does the
            // rename.
            bool done = false;
            field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode is KeyCode.Return or KeyCode.KeypadEnter) { field.Blur(); }
                else if (e.keyCode == KeyCode.Escape) { done = true; field.RemoveFromHierarchy(); }
            });
            field.RegisterCallback<FocusOutEvent>(_ =>
            {
                if (done) return;
                done = true;
                field.RemoveFromHierarchy();
                // A null or unchanged name renames nothing.
                if (field.value is not { } t || t == v.Name) return;
                RenameVarEverywhere(doc, v, t);
            });
            _root.Add(field);
            // Focusing and selecting are delayed until the field has been added to the panel.
            field.schedule.Execute(() => { field.Focus(); field.SelectAll(); });
        }

        /// <summary>Replaces an expression node by the nodes it stands for,
        /// and picks them.</summary>
        void ExpandExpression(GraphNode n)
        {
            GraphDoc doc = _graph;
            // The node must still be in the graph, since the click that asked for it may be stale.
            if (doc == null || !Editable(doc, true) || doc.Graph.Node(n.Id) == null) return;
            doc.Mark();
            // On failure, Expand returns null along with an optional message, and the mark is
            // undone so no empty step is left.
            List<GraphNode> made = GraphExpression.Expand(doc.Graph, n, ModId, out string err);
            if (made == null) { doc.Unmark(); Toast(err ?? "It can't be shown as nodes"); return; }
            doc.Touch();
            // The picks are replaced by the new nodes, so the expanded part can be moved at once.
            doc.Selected.Clear();
            doc.Selected.Nodes.UnionWith(made.Select(m => m.Id));
            _graphCanvas.ShowPicked();
            GraphSideNow();
        }
    }
}
