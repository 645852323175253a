using System;
using System.Collections.Generic;
using System.IO;
using Modding.Bench.Flow;
using Modding.Bench.Pick;
using Modding.Docs;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
	public sealed partial class ModBench
	{
		/// <summary>A find bar over the graph canvas.</summary>
		void FindInGraph()
		{
			// Built once; later calls only show it again and search.
			if (_findBar == null)
			{
				_findBar = BenchLook.Box("f-findbar");
				_findBar.Add(new Icon("search"));
				_findField = BenchLook.Field("", _ => { }, false);
				_findField.isDelayed = false;
				_findField.AddToClassList("grow");
				_findField.textEdition.placeholder = "Find in the graph: a node, a comment, a value";
				_findField.RegisterValueChangedCallback(_ => FindNow(0));
				// Registered on the trickle-down phase, so these keys are handled on the way down.
				// StopPropagation keeps Enter and Escape from travelling any further.
				_findField.RegisterCallback<KeyDownEvent>(e =>
				{
					if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
					{
						FindNow(e.shiftKey ? -1 : 1);
						e.StopPropagation();
					}
					else if (e.keyCode == KeyCode.Escape)
					{
						CloseFind();
						e.StopPropagation();
					}
				}, TrickleDown.TrickleDown);
				_findBar.Add(_findField);
				_findCount = BenchLook.Text("", "faint", "mono");
				_findBar.Add(_findCount);
				_findBar.Add(BenchLook.Tip(BenchLook.Btn(null, () => FindNow(-1), "undo", "sm ghost"), "The one before (Shift+Enter)"));
				_findBar.Add(BenchLook.Tip(BenchLook.Btn(null, () => FindNow(1), "redo", "sm ghost"), "The next (Enter)"));
				_findBar.Add(BenchLook.Tip(BenchLook.Btn(null, CloseFind, "x", "sm ghost"), "Close (Escape)"));
				// Placed just before the canvas in the canvas's parent.
				_graphCanvas.parent.Insert(_graphCanvas.parent.IndexOf(_graphCanvas), _findBar);
			}
			_findBar.style.display = DisplayStyle.Flex;
			// Focus and select-all run on a later scheduler tick, after the display change above.
			_findField.schedule.Execute(() => { _findField.Focus(); _findField.SelectAll(); });
			FindNow(0);
		}

		void CloseFind()
		{
			if (_findBar != null) _findBar.style.display = DisplayStyle.None;
		}

		void FindNow(int step)
		{
			if (_graph == null || _findField == null) return;
			// The search runs again on every call, so hits follow edits made since the last one.
			// _hitAt then indexes this new list, and the wrap below keeps it in range if the list
			// shrank.
			_hits = Arrange.Find(_graph, _findField.value);
			if (_hits.Count == 0)
			{
				_hitAt = -1;
				// A blank or all-space query shows no "none".
				_findCount.text = _findField.value.Trim().Length > 0 ? "none" : "";
				return;
			}
			// Wraps the index both ways, so a negative step stays in range: at 0 with 5 hits,
			// Shift+Enter gives ((0 - 1) % 5 + 5) % 5 = 4. A step of 0 always restarts at the
			// first hit, and a step of 1 from -1 gives 0.
			_hitAt = step == 0 ? 0 : ((_hitAt + step) % _hits.Count + _hits.Count) % _hits.Count;
			_findCount.text = (_hitAt + 1) + " of " + _hits.Count;
			Arrange.Hit h = _hits[_hitAt];
			_graph.Selected.Clear();
			// A hit whose node no longer resolves falls through to its note, if it has one.
			var n = h.Node != null ? _graph.Graph.Node(h.Node) : null;
			if (n != null)
			{
				_graph.Selected.Nodes.Add(n.Id);
				_graphCanvas.ShowPicked();
				_graphCanvas.Centre(n);
			}
			else if (h.Note != null)
			{
				_graph.Selected.Notes.Add(h.Note);
				_graphCanvas.ShowPicked();
				_graphCanvas.Fit(true);
			}
			GraphSideNow();
		}

		/// <summary>Everything the picked function is used by, across the file's graphs: here is selected, the rest counted.</summary>
		void FindUses(string id)
		{
			var doc = _graph;
			var uses = Arrange.Uses(doc.Top, id);
			doc.Selected.Clear();
			int here = 0, away = 0;
			foreach (var (g, node) in uses)
			{
				// Only uses in the graph now shown can be selected; the rest are only counted.
				if (g == doc.Graph) { doc.Selected.Nodes.Add(node.Id); here++; }
				else away++;
			}
			_graphCanvas.ShowPicked();
			if (here > 0) _graphCanvas.Fit(true);
			GraphSideNow();
			Toast((here == 1 ? "1 use here" : here + " uses here")
				+ (away > 0 ? ", " + away + " in the file's other graphs" : ""));
		}

		/// <summary>What a pin can do: become a variable, split, go, or lose its wires.</summary>
		void PinMenu(Vector2 at, PinRef pin)
		{
			var doc = _graph;
			var node = doc?.Graph.Node(pin.Node);
			var def = node != null ? doc.PinOf(pin.Node, pin.Pin, pin.Out) : null;
			if (def == null) return;
			var items = new List<FlowMenu.Item>();
			// No toast while the menu is built; the items show as off instead.
			bool writable = Editable(doc, false);
			// Exec pins and pins of kind Any are never offered for promotion.
			if (!def.IsExec && def.Kind != PinKind.Any)
			{
				items.Add(new FlowMenu.Item
				{
					Label = "Promote to variable",
					Off = !writable,
					Run = () =>
					{
						// Mark comes before every edit. Unmark drops it when the edit did nothing,
						// and Touch follows only an edit that happened.
						doc.Mark();
						var made = Arrange.Promote(doc, node, def);
						if (made == null) { doc.Unmark(); return; }
						doc.Touch();
						_graphCanvas.Sync();
						GraphSideNow();
						Toast("A variable " + made.Name + " made of it");
					},
				});
			}
			if (def.Kind == PinKind.Vector)
			{
				items.Add(new FlowMenu.Item
				{
					Label = "Split into x and y",
					Off = !writable,
					Run = () =>
					{
						doc.Mark();
						if (Arrange.Split(doc, node, def) == null) { doc.Unmark(); return; }
						doc.Touch();
						_graphCanvas.Sync();
					},
				});
			}
			var shown = doc.Shown(node);
			// Only a grown pin is offered for removal, and only while the grown count is above
			// LeastGrown.
			if (shown?.Base.Grows != null && shown.Base.GrowIndex(pin.Pin) >= 0
				&& NodeCatalog.GrownCount(shown, node, doc.Graph) > shown.Base.LeastGrown)
			{
				items.Add(new FlowMenu.Item
				{
					Label = "Remove this pin",
					Off = !writable,
					Run = () =>
					{
						doc.Mark();
						if (!doc.RemovePin(node, pin.Pin, pin.Out)) { doc.Unmark(); return; }
						doc.Touch();
						_graphCanvas.Sync();
					},
				});
			}
			if (doc.Wired(pin.Node, pin.Pin, pin.Out))
			{
				items.Add(new FlowMenu.Item
				{
					Label = "Take its wires off", Key = "Alt+click", Off = !writable, Danger = true,
					Run = () =>
					{
						doc.Mark();
						doc.Break(pin.Node, pin.Pin, pin.Out);
						doc.Touch();
						_graphCanvas.Sync();
					},
				});
			}
			// No menu is shown when nothing applies to the pin.
			if (items.Count == 0) return;
			FlowMenu.Show(_root, _graphCanvas.LocalToWorld(at), items, def.Shown + " · " + GraphFile.Kind(def));
		}

		/// <summary>The menu of what a chooser node can be; picking one keeps the wires that still fit.</summary>
		void VariantMenu(GraphNode n, VisualElement under)
		{
			var doc = _graph;
			var family = doc != null ? NodeCatalog.FamilyOf(n.Node, doc.Graph) : null;
			if (family == null || !Editable(doc)) return;
			var labels = System.Array.ConvertAll(family.Variants, v => v.Label);
			int at = System.Array.FindIndex(family.Variants, v => v.Id == n.Node);
			BenchMenu.Show(_root, under, labels, at, i =>
			{
				var to = family.Variants[i].Id;
				// Picking the current variant leaves the graph untouched, with no mark taken.
				if (to == n.Node) return;
				doc.Mark();
				var lost = doc.SwitchVariant(n, to);
				doc.Touch();
				_graphCanvas.Sync();
				GraphSideNow();
				if (lost.Count > 0)
				{
					Toast((lost.Count == 1 ? "A wire came off: " : lost.Count + " wires came off: ")
						+ string.Join(", ", lost) + " no longer fit");
				}
			});
		}

		void AddPinTo(GraphNode n)
		{
			var doc = _graph;
			if (!Editable(doc)) return;
			// On a function's entry or return node the pin belongs to the function.
			// FunctionsChanged then does the Touch and reshapes every graph that calls it.
			if ((n.Node == "fn/in" || n.Node == "fn/out") && doc.Function != null)
			{
				// Here the new pin is the function's own: a value it takes or gives back.
				bool want = n.Node == "fn/out";
				var list = want ? doc.Function.Outputs : doc.Function.Inputs;
				doc.Mark();
				// A new pin is an Int, named freely from "result" or "value".
				list.Add(new GraphVar { Name = FunctionEdits.FreeShape(list, want ? "result" : "value"), Kind = PinKind.Int });
				FunctionsChanged(doc);
				_graphCanvas.Sync();
				GraphSideNow();
				return;
			}
			doc.Mark();
			if (!doc.AddPin(n))
			{
				doc.Unmark();
				Toast("It takes no more than " + 16);
				return;
			}
			doc.Touch();
			_graphCanvas.Sync();
			GraphSideNow();
		}

		/// <summary>A word over a node: a comment to whoever reads the graph, not what it does.</summary>
		void CommentNode(GraphNode n)
		{
			var doc = _graph;
			if (n == null || !Editable(doc)) return;
			var modal = new BenchModal(_root, "Comment", 420);
			var field = BenchLook.Field(n.Comment ?? "", _ => { }, false);
			field.isDelayed = false;
			field.textEdition.placeholder = "A word over the node, for whoever reads the graph";
			modal.Body.Add(field);
			modal.Button("Cancel", modal.Close, "ghost");
			modal.Button("Write", () =>
			{
				modal.Close();
				var text = field.value.Trim();
				doc.Mark();
				// A blank comment clears to null rather than keeping an empty string.
				n.Comment = text.Length > 0 ? text : null;
				doc.Touch();
				_graphCanvas.Sync();
				GraphSideNow();
			}, "primary");
			field.schedule.Execute(() => field.Focus());
		}

		/// <summary>What a node is: its summary, its pins each said and how it types, an example, and the docs for fuller.</summary>
		VisualElement HelpSection(GraphDoc doc, GraphNode n)
		{
			var def = doc.DefOf(n);
			var sec = BenchLook.Section("Help", null);
			if (def == null) return sec;
			var about = BenchLook.Text(Help.About(def), "f-help-about");
			// Dimmed when the def has no tip of its own.
			about.EnableInClassList("faint", string.IsNullOrEmpty(def.Tip));
			sec.Add(about);
			if (DocLinks.Has(def.Id))
			{
				sec.Add(BenchLook.Btn("More", () => DocLinks.OpenNode(def.Id), null, "sm ghost"));
			}
			if (def.Family != null)
			{
				var family = NodeCatalog.FamilyOf(def.Id, doc.Graph);
				if (family != null && family.Variants.Length > 1)
				{
					var names = new List<string>();
					foreach (var v in family.Variants) names.Add(v.Label);
					sec.Add(BenchLook.Text("Choices: " + string.Join(", ", names), "b-hint"));
				}
			}
			var pins = new List<PinDef>();
			// Pins come from the node's present shape, not only from its def.
			foreach (var p in doc.ShapeOf(n).Pins) pins.Add(p.Pin);
			var pinHelp = Help.Pins(pins.ToArray());
			if (pinHelp.Count > 0)
			{
				var list = BenchLook.Box("f-help-pins");
				foreach (var (name, type, about2, isOut) in pinHelp)
				{
					var row = BenchLook.Box("f-help-pin");
					var head = BenchLook.Box("row");
					head.Add(BenchLook.Text(isOut ? "out" : "in", "faint", "mono", "f-help-side"));
					head.Add(BenchLook.Strong(name, "f-help-name"));
					head.Add(BenchLook.Box("sp"));
					head.Add(BenchLook.Text(type, "faint", "mono"));
					row.Add(head);
					if (!string.IsNullOrEmpty(about2)) row.Add(BenchLook.Text(about2, "b-hint"));
					list.Add(row);
				}
				sec.Add(list);
			}
			if (!string.IsNullOrEmpty(def.Example))
			{
				sec.Add(BenchLook.Text("Example", "f-help-head"));
				sec.Add(BenchLook.Text(def.Example, "b-hint"));
			}
			return sec;
		}

		/// <summary>A reroute node dropped on a wire, picked alone.</summary>
		void RerouteWire(Wire w, Vector2 at)
		{
			var doc = _graph;
			if (doc == null || !Editable(doc)) return;
			doc.Mark();
			var node = Arrange.Reroute(doc, w, at);
			if (node == null) { doc.Unmark(); return; }
			doc.Touch();
			doc.Selected.Only(node.Id);
			_graphCanvas.ShowPicked();
			GraphSideNow();
		}

		/// <summary>The picked nodes switched off, or back on.</summary>
		void SwitchOff()
		{
			var doc = _graph;
			if (doc == null || !Editable(doc)) return;
			doc.Mark();
			if (!Arrange.ToggleOff(doc)) { doc.Unmark(); return; }
			doc.Touch();
			GraphSideNow();
		}

		static bool AnyCanBeOff(GraphDoc doc)
		{
			foreach (var id in doc.Selected.Nodes)
			{
				if (Arrange.CanBeOff(doc.Graph.Node(id))) return true;
			}
			return false;
		}

		/// <summary>
		/// True only when at least one picked node can be off and every such node is off; an empty
		/// pick gives false.
		/// </summary>
		static bool AllOff(GraphDoc doc)
		{
			bool any = false;
			foreach (var id in doc.Selected.Nodes)
			{
				var node = doc.Graph.Node(id);
				if (node != null && Arrange.CanBeOff(node))
				{
					if (!node.Off) return false;
					any = true;
				}
			}
			return any;
		}

		/// <summary>Whether a graph may be changed; a read-only one says so when asked to.</summary>
		bool Editable(GraphDoc doc, bool say = true)
		{
			if (doc == null) return false;
			if (!doc.ReadOnly) return true;
			if (say) Toast("This is read-only: Copy into my mod to change it");
			return false;
		}

		/// <summary>The open mod's id, empty with none open.</summary>
		string ModId => _project?.Id ?? "";

		/// <summary>Tell the catalog — and the palette behind it, the graph wired and the graphs not yet opened — the functions the shown mods declare.</summary>
		void DeclareFunctions(bool needed)
		{
			// Catalog entries are forgotten before their id lists are cleared, since the lists are
			// the only record of what to forget.
			foreach (var id in _ownFns) NodeCatalog.ForgetFunction(id);
			_ownFns.Clear();
			_ownDefs.Clear();
			if (needed)
			{
				foreach (var id in _neededFns) NodeCatalog.ForgetFunction(id);
				_neededFns.Clear();
				_neededDefs.Clear();
				// The disk cache is cleared only on a needed pass. A call with needed false reuses
				// what was read before for files that are not open.
				_fnsOnDisk.Clear();
				Flow.Palette.Early.Clear();
			}
			PaletteView.Catalog = Offered;
			// This mod's functions have ids starting "fn/<ModId>."; with ModId "m", "fn/m.Run" is
			// its own.
			FlowLook.IsOwnFunction = id => id.StartsWith("fn/" + ModId + ".", StringComparison.Ordinal);
			if (needed)
			{
				// Null makes Offered rebuild the library defs on its next call.
				_libraryDefs = null;
			}
			if (_project == null) return;
			Flow.Palette.Early.Add(_project.Title);
			foreach (var file in GraphFiles())
			{
				Graph top;
				// An open graph is used over its file, so functions not yet saved are declared
				// too.
				top = _graphs.TryGetValue(file, out var open) ? open.Top : OnDisk(file, Path.Combine(_project.Folder, file));
				if (top == null) continue;
				foreach (var f in top.Functions) Declare(ModId, _project.Title, f, _ownFns, _ownDefs);
			}
			if (!needed) return;
			foreach (var (mod, title, folder, json) in PickSources.Needed)
			{
				// A needed mod without a graphs array or a folder is skipped, and so is any entry
				// that is not a string.
				if (json?[GraphsKey] is not JArray list || folder == null) continue;
				Flow.Palette.Early.Add(title);
				foreach (var name in list)
				{
					if (name.Type != JTokenType.String) continue;
					// Needed mods' files are cached under "mod:file" and this mod's files under
					// the bare file name, so equal file names in two mods do not share an entry.
					var top = OnDisk(mod + ":" + (string)name, Path.Combine(folder, (string)name));
					if (top == null) continue;
					foreach (var f in top.Functions) Declare(mod, title, f, _neededFns, _neededDefs);
				}
			}
		}

		/// <summary>A graph read off the disk, once per key.</summary>
		Graph OnDisk(string key, string path)
		{
			// Misses are cached too: a missing or unreadable file stays null until the needed pass
			// clears the cache.
			if (_fnsOnDisk.TryGetValue(key, out var done)) return done;
			Graph top = null;
			try
			{
				if (File.Exists(path)) top = GraphFile.Read(File.ReadAllText(path), null);
			}
			catch (Exception)
			{
			}
			_fnsOnDisk[key] = top;
			return top;
		}

		/// <summary>One function: in the catalog, and in the set the graph can be wired against.</summary>
		static void Declare(string mod, string title, GraphFunction f, List<string> ids, List<NodeDef> defs)
		{
			// A function with no name is never declared.
			if (string.IsNullOrEmpty(f.Name)) return;
			var def = NodeCatalog.ForFunction(mod, f, title);
			def.Simple = true;
			NodeCatalog.AddFunction(mod, def);
			ids.Add(def.Id);
			defs.Add(def);
		}

		IReadOnlyList<NodeDef> Offered(Graph g)
		{
			// A capacity guess; the 64 leaves room for the library defs and the return and entry.
			var list = new List<NodeDef>(_ownDefs.Count + _neededDefs.Count + NodeCatalog.Nodes.Count + 64);
			list.AddRange(_ownDefs);
			list.AddRange(_neededDefs);
			list.AddRange(_libraryDefs ??= LibraryDefs());
			if (g?.Function != null)
			{
				var ret = NodeCatalog.ForReturn(g.Function);
				ret.Simple = true;
				list.Add(ret);
				// Inside a function: its return, and its entry while the graph has none.
				if (!g.Nodes.Exists(n => n.Node == "fn/in"))
				{
					var entry = NodeCatalog.ForEntry(g.Function);
					entry.Simple = true;
					list.Add(entry);
				}
			}
			// Order offered: own functions, needed mods' functions, library, this function's
			// return and entry, then the catalog's nodes.
			list.AddRange(NodeCatalog.Nodes);
			return list;
		}

		/// <summary>A change at a function changes every spot it is used in, and reshapes the graphs that show those spots.</summary>
		void FunctionsChanged(GraphDoc doc)
		{
			DeclareFunctions(false);
			// Every open graph reshapes; those not being edited are checked again.
			foreach (var d in _graphs.Values)
			{
				d.Reshape();
				// The graph being edited is not checked again here.
				if (d != doc) d.Check();
			}

			doc.Touch();
			GraphHead();
			List();
		}

		/// <summary>Look inside a function, by its node or sheet: the function's own graph, not wherever it is used.</summary>
		void OpenFunction(GraphDoc doc, GraphFunction f)
		{
			if (doc == null || f == null) return;
			if (_graph != doc)
			{
				if (doc.ReadOnly)
				{
					// A shared graph is not edited, so looking into its function is just reading it.
					GraphPage();
					// The current view is saved before another graph takes its place.
					if (_graph != null && _graphOn) _graphViews[ViewKey(_graph)] = _graphCanvas.View;
					_graph = doc;
					if (!_graphOn)
					{
						ShowPage(_graphPage, GraphKeysText);
						_graphOn = true;
					}
				}
				else OpenGraph(doc.File);
			}

			// The view is saved under the key from before Enter and read back under the key after
			// it. Entering "F" in "a.graph" moves from "a.graph" to "a.graph#F".
			_graphViews[ViewKey(doc)] = _graphCanvas.View;
			doc.Enter(f);
			_graphCanvas.Open(doc, _graphViews.TryGetValue(ViewKey(doc), out var v) ? v : null);
			GraphHead();
			GraphSideNow();
			GraphFoot();
		}

		/// <summary>Back out of a function.</summary>
		void LeaveFunction()
		{
			if (_graph == null || _graph.Function == null) return;
			if (_graph.ReadOnly)
			{
				// A shared function is read where it is, not opened where it is made: back means back to the graph that shows it.
				if (_lastOwn != null && _graphs.ContainsValue(_lastOwn)) ShowTab(_lastOwn, _lastOwn.Function?.Name);
				return;
			}

			_graphViews[ViewKey(_graph)] = _graphCanvas.View;
			_graph.Leave();
			_graphCanvas.Open(_graph, _graphViews.TryGetValue(ViewKey(_graph), out var v) ? v : null);
			GraphHead();
			GraphSideNow();
			GraphFoot();
		}

		/// <summary>The key a graph's view is kept under: its file, and the function open in it.</summary>
		static string ViewKey(GraphDoc doc) => doc.File + (doc.Function != null ? "#" + doc.Function.Name : "");

		/// <summary>A node on the open graph opened: a variable is renamed inline, a function's node opens that function.</summary>
		void NodeOpened(string id)
		{
			if (BrainPartOpened(id)) return;
			var node = _graph?.Graph.Node(id);
			if (node != null && NodeLayout.VarOf(node.Node) != null)
			{
				RenameVarInline(node);
				return;
			}
			var n = _graph?.Graph.Node(id);
			if (n == null || !n.Node.StartsWith("fn/", StringComparison.Ordinal)
				|| n.Node == "fn/in" || n.Node == "fn/out")
			{
				return;
			}
			// Splits "fn/mod.name" at the last dot: "fn/a.b.Run" gives mod "a.b" and name "Run".
			// With no dot the mod is empty and the whole rest is the name.
			var rest = n.Node.Substring("fn/".Length);
			int dot = rest.LastIndexOf('.');
			var mod = dot > 0 ? rest.Substring(0, dot) : "";
			var name = dot >= 0 ? rest.Substring(dot + 1) : rest;
			if (mod != ModId)
			{
				// Another mod's function: to its own graph if that mod's source is among them, and even then read there, never edited here.
				if (OpenForeign(mod, name)) return;
				var owner = mod;
				// A needed mod's title replaces the id in the message; the last match wins, and
				// the id stays when none matches.
				foreach (var (m, t, _, _) in PickSources.Needed)
				{
					if (m == mod) owner = t;
				}

				Toast(NodeLayout.TitleOf(_graph.DefOf(n), n.Node) + " is " + owner + "'s: it is changed in that mod");
				return;
			}

			// This mod's: to its own graph if it is open, read off the disk if not.
			foreach (var file in GraphFiles())
			{
				GraphDoc d;
				Graph top;
				top = _graphs.TryGetValue(file, out d) ? d.Top : null;
				// The open graph is preferred over its file; d stays null when the file is not
				// open.
				top ??= OnDisk(file, Path.Combine(_project.Folder, file));
				var f = top?.FunctionNamed(name);
				if (f != null)
				{
					if (d == null)
					{
						OpenGraph(file);
						d = _graph;
					}

					// After OpenGraph the function is looked up again in the doc now open, not in
					// the copy read off the disk.
					OpenFunction(d, d != null ? d.Top.FunctionNamed(name) : null);
					return;
				}
			}
			Toast("No graph of the mod has " + name + " any more");
		}

		/// <summary>Lift the selected part of a graph into a function of its own.</summary>
		void MakeFunction()
		{
			var doc = _graph;
			if (doc == null) return;
			doc.Mark();
			var f = FunctionEdits.Make(doc, ModId, out var warning);
			if (f == null)
			{
				doc.Unmark();
				Toast(warning);
				return;
			}

			FunctionsChanged(doc);
			_graphCanvas.Sync();
			GraphSideNow();
			Toast((string.IsNullOrEmpty(f.Title) ? f.Name : f.Title) + " made: double-click it to open it");
		}

		/// <summary>A new, empty function of the file, opened at once.</summary>
		void NewFunction(GraphDoc doc)
		{
			doc.Mark();
			var f = FunctionEdits.New(doc.Top, "NewFunction");
			FunctionsChanged(doc);
			OpenFunction(doc, f);
		}
	}
}
