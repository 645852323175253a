using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Bench.Flow
{
	/// <summary>One open .graph.json: its nodes, the things around them, and their history. The window reads from it.</summary>
	/// <remarks>
	/// The window asks the model, never the view: which node is where, whether a wire will go in, what a pin is.
	/// </remarks>
	public sealed class GraphDoc
	{
		/// <summary>How far back ctrl+Z goes.</summary>
		public const int MostUndo = 100;

		/// <summary>
		/// Extra checks a host can add (a callee's parameters against what's wired into its Call). Null if a host hasn't.
		/// Only run when the file's own check found nothing.
		/// </summary>
		public static Func<Graph, List<string>, bool> Deep;

		/// <summary>The open graph's file, as it is on disk ("graphs/MyGraph.graph.json").</summary>
		public string File;

		/// <summary>
		/// The graph being worked on: the top-level one, or a function's body. Never null. Top below is what's saved.
		/// </summary>
		public Graph Graph;

		/// <summary>The whole program this window is editing, with all its functions inside it: what gets saved.</summary>
		public Graph Top;

		/// <summary>How many problems the whole file has, as opposed to those shown for the open graph in {@see Problems}.</summary>
		public int ProblemsInFile;

		/// <summary>The graph can be looked at but not saved.</summary>
		public bool ReadOnly;

		/// <summary>Who is running this graph, as a name to show.</summary>
		public string Whose;

		/// <summary>The graph in the window differs from what was last saved. Set by edits, undo and redo.</summary>
		public bool Unsaved;

		/// <summary>What {@see File} holds, as text.</summary>
		public string SavedText;

		/// <summary>Which function's body the window is inside, by name: to reopen that one after an undo or a reload.</summary>
		private string _open;

		/// <summary>Each node's shape by id, with the key it was built for.</summary>
		private readonly Dictionary<string, (string, NodeShape)> _shapes = new(StringComparer.Ordinal);

		/// <summary>Each node's effective def by id, built by Check.</summary>
		private Dictionary<string, NodeDef> _resolved;

		/// <summary>An edit was made in place.</summary>
		public event Action Changed;

		/// <summary>The open graph changed wholesale: the window's picture of it is stale.</summary>
		public event Action Reset;
		/// <summary>What's picked.</summary>
		public readonly Selection Selected = new();
		/// <summary>The problems of the graph that's open.</summary>
		public List<GraphProblem> Problems = new();

		// The history: undo and redo hold whole graphs, written before a step and read back at a step.
		private readonly List<JObject> _undo = new();
		private readonly List<JObject> _redo = new();

		/// <summary>The function whose body is open, or null at the top level.</summary>
		public GraphFunction Function => Graph.Function;

		/// <summary>Opens a graph, or a brand-new one when none is given.</summary>
		public GraphDoc(string file, Graph graph)
		{
			File = file;
			Graph = Top = graph ?? new Graph();
			Check();
		}

		/// <summary>Opens a function's body in the window.</summary>
		public void Enter(GraphFunction f)
		{
			// Only functions of this program open; anything else is ignored.
			if (f == null || !Top.Functions.Contains(f)) return;
			Bind(f);
			Graph = f.Body;
			_open = f.Name;
			Shown();
		}

		/// <summary>Goes back out to the top-level graph.</summary>
		public void Leave()
		{
			// Already at the top level: no reset, and the selection stays.
			if (ReferenceEquals(Graph, Top)) return;
			Graph = Top; _open = null; Shown();
		}

		private void Bind(GraphFunction f)
		{
			// The back-links are set on every entry, since a program read back from JSON needs
			// them again. Function and Mine depend on them.
			f.Body.Function = f; f.Body.Top = Top; f.Body.Name = f.Name;
		}

		private void Shown()
		{
			// Shapes are cached by node id, and ids can repeat from one graph to another, so the
			// cache must not outlive a switch.
			_shapes.Clear();
			// A switch of what's open deselects, so nothing picked in one graph gets moved in another.
			Selected.Clear(); Check(); Reset?.Invoke();
		}

		/// <summary>A function was renamed: a body that's open keeps following it.</summary>
		public void Renamed(GraphFunction f)
		{
			// Replace reopens by this name, so a rename must update it, or the next undo would
			// land at the top level.
			if (ReferenceEquals(Graph, f.Body)) _open = f.Name;
		}

		// ---------------------------------------------------------------------------------------------------------------
		// Files

		/// <summary>The place for a graph by name.</summary>
		public static string FileFor(string name)
		{
			return "graphs/" + name + ".graph.json";
		}

		/// <summary>
		/// A graph's name made from a title: letters, digits and underscores only, each word capitalised; "Graph" when
		/// nothing's left, and a "G" in front when it would start with a digit.
		/// </summary>
		public static string NameOf(string title)
		{
			var s = new StringBuilder();
			bool up = true;
			// Only the first character of each word is raised, and the rest keep their case. "my
			// cool-graph 2" gives "MyCoolGraph2", and "3d" gives "G3d".
			foreach (char c in title ?? "")
				if (c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_') { s.Append(up ? char.ToUpperInvariant(c) : c); up = false; }
				else up = true;
			if (s.Length == 0) return "Graph";
			return char.IsDigit(s[0]) ? "G" + s : s.ToString();
		}

		// ---------------------------------------------------------------------------------------------------------------
		// History

		/// <summary>There's something for ctrl+Z to undo.</summary>
		public bool CanUndo => _undo.Count > 0;

		/// <summary>There's something for ctrl+Y to redo.</summary>
		public bool CanRedo => _redo.Count > 0;

		/// <summary>
		/// Before a change is made: a drag, a Delete, a palette node.
		/// </summary>
		public void Mark()
		{
			// The snapshot is the whole program, not just the open body, so a step also restores
			// the other functions. A new change starts a new line of history, so redo is emptied;
			// past 100 marks the oldest is dropped.
			_undo.Add(GraphFile.Write(Top));
			if (_undo.Count > MostUndo) _undo.RemoveAt(0);
			_redo.Clear();
		}

		/// <summary>
		/// Drops the last mark, when the change it was made for didn't happen after all.
		/// See also <seealso cref="Mark"/>.
		/// </summary>
		public void Unmark()
		{
			if (_undo.Count > 0) _undo.RemoveAt(_undo.Count - 1);
		}

		/// <summary>Replaces the graph with the previous one.</summary>
		public bool Undo() => Step(_undo, _redo);

		/// <summary>Replaces the graph with the next one.</summary>
		public bool Redo() => Step(_redo, _undo);

		private bool Step(List<JObject> from, List<JObject> to)
		{
			if (from.Count == 0) return false;
			// The current program goes onto the other list before the step, so an Undo followed by
			// a Redo returns to the same program. A step moves one snapshot across, so the two
			// lists together never hold more than Mark allowed.
			to.Add(GraphFile.Write(Top));
			var g = from[from.Count - 1]; from.RemoveAt(from.Count - 1);
			// The flag is set even when the step lands back on the saved program.
			Unsaved = true;
			Replace(GraphFile.Read(g));
			return true;
		}

		/// <summary>
		/// Puts another whole program in place of this one, reopening the same function's body if it's still there.
		/// </summary>
		public void Replace(Graph g)
		{
			Top = g ?? new Graph();
			// The function is found again by name, because the graph read back is made of new
			// objects. If the function no longer exists, the window falls back to the top level.
			var f = _open != null ? Top.FunctionNamed(_open) : null;
			if (f != null) Bind(f);
			else _open = null;
			Graph = f != null ? f.Body : Top;
			// Node objects are all new, so every cached shape is stale, even under ids that still
			// exist.
			_shapes.Clear(); Selected.Keep(Graph); Check(); Reset?.Invoke();
		}

		/// <summary>A change the window made in place: find out again what's wrong with the graph.</summary>
		public void Touch()
		{
			Unsaved = true;
			Check(); Changed?.Invoke();
		}

		// ---------------------------------------------------------------------------------------------------------------
		// Problems

		/// <summary>Checks the whole file, and keeps the problems that belong to the open graph.</summary>
		public void Check()
		{
			try
			{
				var all = GraphFile.Check(Top);
				// Deep's lines carry no node, so Mine can place them only by a "Function/node: "
				// prefix in their text.
				if (all.Count == 0 && Deep != null)
				{
					var log = new List<string>();
					Deep(Top, log);
					foreach (var s in log) all.Add(new GraphProblem { Text = s });
				}
				// This counts the whole file before Mine filters it. If checking throws, this
				// count and the resolved defs keep their previous values.
				ProblemsInFile = all.Count;

				Problems = Mine(all);
				_resolved = NodeCatalog.Shapes(Graph, null, null);
			}
			catch (Exception e) { Problems = new List<GraphProblem> { new() { Text = "the graph can't be checked: " + e.Message } }; }
		}

		/// <summary>
		/// A problem from text said "node.pin: reason", pointing at that node when the prefix names one in the graph.
		/// Otherwise the whole text is about the graph, with no node.
		/// </summary>
		public static GraphProblem Said(Graph g, string text)
		{
			// "n3.Speed: must be positive" gives node n3, pin Speed and text "must be positive";
			// "n3: loose" gives node n3 and no pin. A text starting with ": ", or naming an
			// unknown node, is kept whole.
			int colon = text.IndexOf(": ", StringComparison.Ordinal);
			if (colon > 0)
			{
				var head = text.Substring(0, colon); int dot = head.IndexOf('.');
				// Only the first dot splits, so a pin name may itself hold dots.
				string node = dot > 0 ? head.Substring(0, dot) : head;
				if (g.Node(node) != null) return new GraphProblem { Node = node, Pin = dot > 0 ? head.Substring(dot + 1) : null, Text = text.Substring(colon + 2) };
			}
			return new GraphProblem { Text = text };
		}

		private List<GraphProblem> Mine(List<GraphProblem> all)
		{
			var mine = new List<GraphProblem>();
			string inside = Function != null ? Function.Name + "/" : null;
			foreach (var p in all)
			{
				if (p.Node == null && p.Text != null)
				{
					// A problem given only as text may name its place in a "Function/node: " prefix.
					int colon = p.Text.IndexOf(": ", StringComparison.Ordinal);
					string head = colon > 0 ? p.Text.Substring(0, colon) : "";
					// A slash at the very start doesn't count as naming a function.
					bool named = head.IndexOf('/') > 0;
					// Text-only problems are placed by their prefix. Inside "Move", "Move/n2.X:
					// bad" has "Move/" cut off, then resolves to node n2, pin X. At the top level,
					// only texts whose prefix has no slash are resolved against the open graph;
					// those naming a function stay plain text. The slash in the prefix keeps
					// "MoveX/" from matching "Move/".
					if (inside != null ? head.StartsWith(inside, StringComparison.Ordinal) : !named)
						mine.Add(Said(Graph, inside != null ? p.Text.Substring(inside.Length) : p.Text));
					else if (inside == null && named) mine.Add(new GraphProblem { Text = p.Text });
				}
				else if (inside != null)
				{
					// Inside a function, its nodes are named "Function/id"; a problem naming the function itself is the graph's.
					if (p.Node != null && p.Node.StartsWith(inside, StringComparison.Ordinal))
						mine.Add(new GraphProblem { Node = p.Node.Substring(inside.Length), Pin = p.Pin, Text = p.Text });
					else if (p.Node == Function.Name) mine.Add(new GraphProblem { Text = p.Text });
				}
				// At the top level, a function's node problems are shown as text under the function's name.
				else if (p.Node == null || p.Node.IndexOf('/') < 0) mine.Add(p);
				else mine.Add(new GraphProblem
				{
					Text = p.Node.Substring(0, p.Node.IndexOf('/')) + ": " + p.Text,
				});
			}
			return mine;
		}


		/// <summary>The current program as text: what Save writes.</summary>
		public string Text() => GraphFile.Text(Top);

		/// <summary>The catalog's definition of a node.</summary>
		public NodeDef DefOf(GraphNode n)
		{
			return n == null ? null : NodeCatalog.Find(n.Node, Graph);
		}

		/// <summary>
		/// The def a node's drawn and wired from: the one Check resolved for it, as long as that was built from the same
		/// catalog def; otherwise the catalog's.
		/// </summary>
		public NodeDef Shown(GraphNode n)
		{
			if (n == null) return null;
			// The resolved def is used only if it was built from the node's current catalog def. A
			// node added since the last Check, or switched to another variant, gets the catalog's
			// def instead.
			if (_resolved != null && _resolved.TryGetValue(n.Id, out var r) && r != null && r.Base.Id == DefOf(n)?.Id) return r;
			return DefOf(n);
		}

		// ---------------------------------------------------------------------------------------------------------------
		// Shapes

		/// <summary>
		/// What decides a node's shape: its pins' names, kinds, types and directions. Kept per def.
		/// </summary>
		private static readonly ConditionalWeakTable<NodeDef, string> Signatures = new();
		private static string Signature(NodeDef def)
		{
			// The signature is computed once per def instance and dropped with it, so a def must
			// not change its pins after it is first shaped.
			if (Signatures.TryGetValue(def, out var s)) return s;
			var b = new StringBuilder(def.Id);
			foreach (var p in def.Pins) b.Append('|').Append(p.Out ? '>' : '<').Append(p.Name).Append(':').Append((int)p.Kind).Append(':').Append(p.Type);
			Signatures.AddOrUpdate(def, s = b.ToString());
			return s;
		}

		/// <summary>A node's laid-out shape, built again only when what it's built from changed.</summary>
		public NodeShape ShapeOf(GraphNode n)
		{
			var def = Shown(n);
			// A compact node's shape also depends on which of its inputs are wired.
			string base_ = (def != null ? Signature(def) : "?" + n.Node) + "|" + NodeLayout.LookKey;
			List<string> lo = null;
			if (NodeLayout.Compact && def != null && !string.IsNullOrEmpty(def.Compact) && def.Id != "flow/Reroute")
			{
				lo = new List<string>(2);
				// Each wired input counts once and the names are sorted, so neither duplicate
				// wires nor wire order change the key: inputs A and B give "|w:A,B".
				foreach (var w in Graph.Wires) if (w.To == n.Id && !lo.Contains(w.In)) lo.Add(w.In);
				lo.Sort(StringComparer.Ordinal);
				base_ += "|w:" + string.Join(",", lo);
			}

			if (_shapes.TryGetValue(n.Id, out var c) && c.Item1 == base_) return c.Item2;
			var s = def != null ? NodeLayout.Shape(def, null, null, lo) : NodeLayout.Shape(null, n.Node, NodeLayout.PinsOfMissing(Graph, n), null);
			_shapes[n.Id] = (base_, s);
			return s;
		}

		/// <summary>
		/// Switches a node to another variant. Wires that no longer fit are removed, and the pins they were on are
		/// returned; values for pins the new def doesn't have are dropped.
		/// </summary>
		public List<string> SwitchVariant(GraphNode n, string id)
		{
			var lost = new List<string>();
			if (n == null || string.IsNullOrEmpty(id) || n.Node == id) return lost;
			// The cached shape is dropped and Check runs again before the wires are tested, so
			// CanConnect sees the new variant's pins.
			n.Node = id; _shapes.Remove(n.Id);
			Check();
			foreach (var w in new List<Wire>(Graph.Wires))
				if (w.From == n.Id || w.To == n.Id)
				{
					// The name recorded is the pin on this node's side. A wire can't run from the
					// node to itself, because CanConnect refuses that.
					if (!CanConnect(w.From, w.Out, w.To, w.In, out _)) { Graph.Wires.Remove(w); lost.Add(w.To == n.Id ? w.In : w.Out); }
				}
			var d = Shown(n);
			// Only input pins keep typed-in values, so keys are tested as inputs. The keys are
			// copied because entries are removed during the loop.
			if (d != null) foreach (var v in new List<string>(n.Values.Keys)) if (d.Pin(v, false) == null) n.Values.Remove(v);
			return lost;
		}

		/// <summary>Adds a pin to a node that grows.</summary>
		public bool AddPin(GraphNode n)
		{
			var def = Shown(n);
			if (def?.Base.Grows == null) return false;
			int c = NodeCatalog.GrownCount(def, n, Graph);
			// A node grows to at most 16 pins.
			if (c >= 16) return false;
			n.Pins = c + 1;

			_shapes.Remove(n.Id);
			return true;
		}

		/// <summary>
		/// Removes one grown pin, with its wires and value; the pins after it move down one place.
		/// </summary>
		public bool RemovePin(GraphNode n, string pin, bool output)
		{
			var def = Shown(n); var t = def?.Base; if (t == null || t.Grows == null) return false;
			int i = t.GrowIndex(pin);
			int c = NodeCatalog.GrownCount(def, n, Graph);
			// At least LeastGrown pins always remain.
			if (i < 0 || c <= t.LeastGrown) return false;
			Graph.Wires.RemoveAll(w => output ? w.From == n.Id && w.Out == pin : w.To == n.Id && w.In == pin);
			n.Values.Remove(pin);
			// and what came after slides back: the name's all a pin is
			for (int k = i + 1; k < c; k++)
			{
				string from = t.GrowName(k), to = t.GrowName(k - 1);
				foreach (var w in Graph.Wires)
				{
					if (!output && w.To == n.Id && w.In == from) w.In = to;
					if (output && w.From == n.Id && w.Out == from) w.Out = to;
				}
				if (n.Values.TryGetValue(from, out var v)) { n.Values.Remove(from); n.Values[to] = v; }
			}

			n.Pins = c - 1;
			_shapes.Remove(n.Id);
			return true;
		}

		/// <summary>Forgets every node's shape, so each is laid out again when next asked.</summary>
		public void Reshape()
		{
			_shapes.Clear();
		}

		/// <summary>A node's box in model-world points.</summary>
		public Rect BoxOf(GraphNode n)
		{
			var s = ShapeOf(n);
			return new Rect(n.X, n.Y, s.W, s.H);
		}

		/// <summary>Where a wire starts and ends, in model-world points. False when either end can't be found.</summary>
		public bool Ends(Wire w, out Vector2 from, out Vector2 to)
		{
			to = from = default;
			var a = Graph.Node(w.From); var b = Graph.Node(w.To);
			// Either end can be missing: a node that's gone, or a pin the current shape lacks.
			if (a == null || b == null || !ShapeOf(a).Find(w.Out, true, out var p) || !ShapeOf(b).Find(w.In, false, out var q)) return false;
			from = new Vector2(a.X, a.Y) + p.Wire; to = new Vector2(b.X, b.Y) + q.Wire;
			return true;
		}

		/// <summary>Where a pin's handle sits in model-world points.</summary>
		public Vector2 HandleAt(GraphNode n, PinSpot spot)
		{
			var o = spot.Handle;
			return new Vector2(n.X, n.Y) + o;
		}

		/// <summary>The net a wire belongs to: its output pin.</summary>
		public static string NetOf(Wire w) => w.From + ">" + w.Out;

		/// <summary>
		/// Every wire that has Ends, routed at once around the nodes and notes: each wire's path, keyed by the wire.
		/// </summary>
		public Dictionary<object, List<Vector2>> Routes()
		{
			var nodes = new Dictionary<string, Rect>(StringComparer.Ordinal);
			var asks = new List<Router.Ask>(Graph.Wires.Count);
			foreach (var n in Graph.Nodes) nodes[n.Id] = BoxOf(n);
			foreach (var w in Graph.Wires)
			{
				// A wire without both ends is skipped, so it has no entry in the result.
				if (!Ends(w, out var a, out var b)) continue;
				asks.Add(new Router.Ask { Key = w, Net = NetOf(w), FromNode = w.From, ToNode = w.To, From = a, To = b });
			}

			// Notes are obstacles too.
			var boxes = new List<Rect>(Graph.Notes.Count);
			foreach (var n in Graph.Notes) boxes.Add(new Rect(n.X, n.Y, n.W, n.H));

			return Router.Route(asks, nodes, boxes);
		}

		/// <summary>Every pin of every node, where it is now, in model-world points.</summary>
		public void Handles(List<XyFlow.Handle> into)
		{
			into.Clear();
			foreach (var n in Graph.Nodes)
				foreach (var spot in ShapeOf(n).Pins)
					into.Add(new XyFlow.Handle { Node = n.Id, Pin = spot.Pin.Name, Out = spot.Out, Center = HandleAt(n, spot) });
		}

		/// <summary>One node's pin by name and direction, as the node is shown; null if there's none.</summary>
		public PinDef PinOf(string node, string pin, bool output)
		{
			var n = Graph.Node(node);
			return n != null && ShapeOf(n).Find(pin, output, out var s) ? s.Pin : null;
		}

		/// <summary>The bounds of every node and note, or of the selected ones only; null when there are none.</summary>
		public Rect? Bounds(bool selectedOnly = false)
		{
			Rect? all = null;
			foreach (var n in Graph.Nodes)
				if (!selectedOnly || Selected.Nodes.Contains(n.Id)) all = all.HasValue ? XyFlow.Union(all.Value, BoxOf(n)) : BoxOf(n);
			foreach (var n in Graph.Notes)
				if (!selectedOnly || Selected.Notes.Contains(n)) all = all.HasValue ? XyFlow.Union(all.Value, NoteBox(n)) : NoteBox(n);
			return all;
		}

		/// <summary>A note's rectangle, model-world.</summary>
		public static Rect NoteBox(GraphNote n)
		{
			return new Rect(n.X, n.Y, n.W, n.H);
		}

		/// <summary>A point just outside a note's top right corner.</summary>
		public static Vector2 NoteDot(GraphNote n)
		{
			// A note at (100,50) that is 200 wide gives (306,66).
			return new Vector2(n.X + n.W + 6f, n.Y + 16f);
		}

		/// <summary>Where a note's pointer ends: just left of the node it's about. False if it's about no node.</summary>
		public bool PointsAt(GraphNote n, out Vector2 at)
		{
			at = default;
			GraphNode t = n.Node != null ? Graph.Node(n.Node) : null;
			if (t == null) return false;
			at = new Vector2(t.X - 2f, t.Y + 15f);
			return true;
		}

		// ---------------------------------------------------------------------------------------------------------------
		// Nodes and wires

		/// <summary>Adds a node of the given def, snapped to the grid.</summary>
		public GraphNode Add(NodeDef def, Vector2 at)
		{
			Vector2 p = XyFlow.Snap(at, 10f);
			var n = new GraphNode { Id = Graph.NewId(), Node = def.Id, X = p.x, Y = p.y };
			Graph.Nodes.Add(n);
			return n;
		}

		/// <summary>Deletes what's selected: nodes with their wires, wires, and notes. False if nothing was.</summary>
		public bool RemoveSelected()
		{
			if (Selected.Empty) return false;
			foreach (var id in new List<string>(Selected.Nodes))
			{
				var n = Graph.Node(id);
				// Unroute runs while the reroute and its wires are still in the graph.
				if (n != null && n.Node == "flow/Reroute") Arrange.Unroute(this, n);
			}
			Graph.Nodes.RemoveAll(n => Selected.Nodes.Contains(n.Id));
			Graph.Wires.RemoveAll(w => Selected.Wires.Contains(w) || Selected.Nodes.Contains(w.From) || Selected.Nodes.Contains(w.To));
			Graph.Notes.RemoveAll(n => Selected.Notes.Contains(n));
			// Notes about a deleted node are about nothing now.
			foreach (var note in Graph.Notes)
				if (note.Node != null && Selected.Nodes.Contains(note.Node)) note.Node = null;
			// No stale shape stays under a deleted id.
			foreach (var id in Selected.Nodes) _shapes.Remove(id);
			Selected.Clear();
			return true;
		}

		/// <summary>Sets a pin's typed-in value; a null value, or the pin's default, clears it.</summary>
		public void SetValue(GraphNode n, string pin, JToken value)
		{
			var p = DefOf(n)?.Pin(pin, false);
			// A value equal to the catalog default is not stored, so the file holds only values
			// that differ from the default.
			if (value == null || value.Type == JTokenType.Null || p?.Default != null && JToken.DeepEquals(p.Default, value))
			{
				n.Values.Remove(pin);
				return;
			}
			n.Values[pin] = value;
		}

		/// <summary>Whether a wire between the two pins would go in, and if not, why.</summary>
		public bool CanConnect(string fromNode, string outPin, string toNode, string inPin, out string why)
		{
			why = null;
			var from = PinOf(fromNode, outPin, true);
			var to = PinOf(toNode, inPin, false);
			if (from == null || to == null) { why = "no such pin"; return false; }
			if (fromNode == toNode) { why = "a node can't be wired to itself"; return false; }
			if (DefOf(Graph.Node(toNode))?.Role == NodeRole.Event)
			{
				why = "an event's " + to.Shown.ToLowerInvariant() + " is typed in: nothing comes before an event";
				return false;
			}
			// A grouped pin's fit depends on the node's other wires, so the catalog's own check is
			// the test. The trial stands in for whatever already feeds that input, and the finally
			// puts those wires back even if Shapes throws. They return at the end of the list, so
			// wire order can shift.
			if (to.Group != null && !from.IsExec)
			{
				// A grouped pin's fit depends on the rest of the node: try the wire in place and see what the catalog says.
				var trial = new Wire { From = fromNode, Out = outPin, To = toNode, In = inPin };
				var held = Graph.Wires.FindAll(w => w.To == toNode && w.In == inPin);
				Graph.Wires.RemoveAll(w => w.To == toNode && w.In == inPin);
				Graph.Wires.Add(trial);
				var found = new List<GraphProblem>();
				try { NodeCatalog.Shapes(Graph, null, found); }
				finally { Graph.Wires.Remove(trial); Graph.Wires.AddRange(held); }
				foreach (var p in found)
					if (p.Node == toNode) { why = p.Text; return false; }
				return true;
			}
			if (!NodeCatalog.Fits(from, to))
			{
				why = GraphFile.Kind(from) + " can't go into " + GraphFile.Kind(to);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Wires two pins, replacing what an exec output or a value input already had. Returns the wire, or null if it
		/// can't go in.
		/// </summary>
		public Wire Connect(string fromNode, string outPin, string toNode, string inPin)
		{
			if (!CanConnect(fromNode, outPin, toNode, inPin, out _)) return null;
			var from = PinOf(fromNode, outPin, true);
			var to = PinOf(toNode, inPin, false);
			foreach (var w in Graph.Wires)
				if (w.From == fromNode && w.Out == outPin && w.To == toNode && w.In == inPin) return w;
			// An exec output drives one wire and a value input takes one wire, so the old ones go.
			// Exec inputs and value outputs may fan.
			if (from.IsExec) Graph.Wires.RemoveAll(w => w.From == fromNode && w.Out == outPin);
			if (!to.IsExec) Graph.Wires.RemoveAll(w => w.To == toNode && w.In == inPin);
			var wire = new Wire { From = fromNode, Out = outPin, To = toNode, In = inPin };
			Graph.Wires.Add(wire);
			return wire;
		}

		/// <summary>Removes one wire.</summary>
		public bool Disconnect(Wire w)
		{
			// The wire leaves the selection as well, so a later delete doesn't refer to it.
			Selected.Wires.Remove(w);
			return Graph.Wires.Remove(w);
		}

		/// <summary>Removes every wire on a pin. False if there were none.</summary>
		public bool Break(string node, string pin, bool output)
		{
			int before = Graph.Wires.Count;
			Graph.Wires.RemoveAll(w => output ? w.From == node && w.Out == pin : w.To == node && w.In == pin);
			return Graph.Wires.Count != before;
		}

		/// <summary>Whether a pin has a wire.</summary>
		public bool Wired(string node, string pin, bool output)
		{
			foreach (var w in Graph.Wires)
				if (output ? w.From == node && w.Out == pin : w.To == node && w.In == pin) return true;
			return false;
		}

		// ---------------------------------------------------------------------------------------------------------------
		// Variables

		/// <summary>Adds a variable of a kind, under a free name, holding that kind's zero.</summary>
		public GraphVar AddVar(PinKind kind, string wanted = "value")
		{
			var v = new GraphVar { Name = FreeVar(wanted), Kind = kind, Value = Zero(kind) };
			Graph.Vars.Add(v);
			Reshape();
			return v;
		}

		/// <summary>A variable name not yet taken in the open graph: the wanted one, or it with a number after it.</summary>
		public string FreeVar(string wanted)
		{
			string stem = VarName(wanted);
			string name = stem;
			int i = 2;
			// With "speed" taken, the next free names are "speed2", then "speed3".
			while (Graph.Var(name) != null)
			{
				name = stem + i.ToString(CultureInfo.InvariantCulture);
				i++;
			}
			return name;
		}

		/// <summary>
		/// A variable name made from what was typed: letters, digits and underscores only; "value" when nothing's left,
		/// and a "v" in front when it would start with a digit.
		/// </summary>
		public static string VarName(string wanted)
		{
			var s = new StringBuilder();
			foreach (char c in wanted ?? "")
				if (c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_') s.Append(c);
			if (s.Length == 0) return "value";
			return char.IsDigit(s[0]) ? "v" + s : s.ToString();
		}

		/// <summary>Renames a variable and what uses it. False if the rename was refused.</summary>
		public bool RenameVar(GraphVar v, string wanted)
		{
			string name = VarName(wanted);
			if (name == v.Name) return true;
			// Only the open graph is renamed here; Follow renames across the whole program.
			if (GraphFile.RenameVar(Graph, v.Name, name).Wrong != null) return false;
			Reshape();
			return true;
		}

		/// <summary>Follows a rename made elsewhere through the whole program.</summary>
		public VarEdit Follow(string was, string name)
		{
			var edit = GraphFile.RenameVar(Top, was, name);
			Reshape();
			return edit;
		}

		/// <summary>Whether a node reads or writes the variable.</summary>
		public static bool IsOf(GraphNode n, GraphVar v)
		{
			return NodeLayout.VarOf(n.Node) == v.Name;
		}

		/// <summary>Changes a variable's kind.</summary>
		public VarEdit SetVarKind(GraphVar v, PinKind kind, string type = null, string key = null, string mod = null)
		{
			return Retype(v.Name, v, kind, type, key, mod);
		}

		/// <summary>
		/// Changes a variable's kind by name. A map's key defaults to Text. A variable whose kind changed and that holds
		/// nothing gets the new kind's zero.
		/// </summary>
		public VarEdit Retype(string name, GraphVar v, PinKind kind, string type = null, string key = null, string mod = null)
		{
			// A variable that isn't given counts as changed.
			bool changed = v == null || v.Kind != kind;
			// Only a map has a key; every other kind passes none.
			var edit = GraphFile.RetypeVar(Graph, name, kind, type, kind == PinKind.Map ? key ?? "Text" : null, mod);
			// A value that is already set is kept even when the kind changes.
			if (v != null && changed && (v.Value == null || v.Value.Type == JTokenType.Null)) v.Value = Zero(kind);
			Reshape();
			return edit;
		}

		/// <summary>Removes a variable with every node that uses it and their wires.</summary>
		public void RemoveVar(GraphVar v)
		{
			var gone = new HashSet<string>(StringComparer.Ordinal);
			foreach (var n in Graph.Nodes)
				if (IsOf(n, v)) gone.Add(n.Id);
			Graph.Nodes.RemoveAll(n => gone.Contains(n.Id));
			Graph.Wires.RemoveAll(w => gone.Contains(w.From) || gone.Contains(w.To));
			Graph.Vars.Remove(v);
			foreach (var note in Graph.Notes)
				if (note.Node != null && gone.Contains(note.Node)) note.Node = null;
			Selected.Nodes.ExceptWith(gone);
			Reshape();
		}

		/// <summary>How many nodes use a variable.</summary>
		public int Uses(GraphVar v)
		{
			int count = 0;
			foreach (var n in Graph.Nodes)
				if (IsOf(n, v)) count++;
			return count;
		}

		/// <summary>A kind's empty value; null for kinds without one.</summary>
		public static JToken Zero(PinKind kind)
		{
			switch (kind)
			{
				case PinKind.Bool: return false;
				case PinKind.Int: return 0;
				case PinKind.Float: return 0d;
				case PinKind.Text: return "";
				case PinKind.Vector: return new JArray(0, 0);
				// A colour's empty value is white.
				case PinKind.Colour: return "#ffffff";
				case PinKind.List:
				case PinKind.Map: return new JArray();
				default: return null;
			}
		}

		// ---------------------------------------------------------------------------------------------------------------
		// Notes

		/// <summary>
		/// Adds a note over a box, rounded to whole points and no smaller than 150 by 70.
		/// </summary>
		public GraphNote AddNote(Rect box, string text = "")
		{
			var n = new GraphNote
			{
				Text = text,
				X = Mathf.Round(box.x), Y = Mathf.Round(box.y),
				W = Mathf.Round(Math.Max(box.width, 150f)), H = Mathf.Round(Math.Max(box.height, 70f)),
			};
			Graph.Notes.Add(n);
			return n;
		}

		/// <summary>
		/// A note around a group's nodes, larger by a fixed margin. Null if none of them is in the graph.
		/// </summary>
		public GraphNote NoteRound(IEnumerable<string> nodes)
		{
			Rect? all = null;
			foreach (var id in nodes)
			{
				var n = Graph.Node(id);
				if (n != null) all = all.HasValue ? XyFlow.Union(all.Value, BoxOf(n)) : BoxOf(n);
			}

			if (!(all is Rect r)) return null;
			// The top margin is 42 and the other sides 20. Nodes spanning (100,100) to (300,200)
			// give a note at (80,58), 240 by 140. AddNote then enforces its minimum size.
			return AddNote(Rect.MinMaxRect(r.xMin - 20, r.yMin - 42, r.xMax + 20, r.yMax + 20), "");
		}

		/// <summary>
		/// Every node whose box the note covers: what moves with the note when it's dragged.
		/// </summary>
		public void Inside(GraphNote note, List<string> into)
		{
			into.Clear();
			var a = NoteBox(note);
			foreach (var n in Graph.Nodes)
				if (XyFlow.Inside(BoxOf(n), a, false)) into.Add(n.Id);
		}
	}
}
