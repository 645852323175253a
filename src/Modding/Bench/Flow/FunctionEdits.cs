/*
 * Turns a selection of graph nodes into a new function, and keeps functions and the nodes that
 * call them in step when they change. Make checks the picked nodes and sorts the graph's wires
 * into three groups: wires inside the selection, wires coming in and wires going out. The crossing
 * data wires become the function's input and output ports. The nodes move into the function body
 * between a start node and a return node, and one call node takes their place, wired to the same
 * outside pins. Rename, Remove, RenameFunction and SetPure change a function and then update its
 * call nodes in the top graph, in its function bodies and, for the first three, in other open docs
 * that are not read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modding.Graphs;
using UnityEngine;

namespace Modding.Bench.Flow
{
    // Pull-outs bring their wires.
    public static class FunctionEdits
    {
        /// <summary>
        /// StartX is used for both coordinates of the start node and as the y that the moved
        /// selection's top edge lands on. Gap is the space between the moved selection's right edge
        /// and the return node.
        /// </summary>
        public const float StartX = 40f, Gap = 80f;

        // -- make a function of a selection ---------------------------------------------------------------------------------
        public static GraphFunction Make(GraphDoc doc, string mod, out string why)
        {
            // Returns the new function, already added to top.Functions, or null with why set to
            // the reason. Every check that can return null runs before the first edit, so a
            // refused selection leaves the graph as it was.
            why = null;
            var graph = doc.Graph;
            var top = doc.Top;
            // Variable reads (var/get/ nodes) stay out of the selection and remain in the graph.
            // Their wires into picked nodes then cross the edge and become function inputs like
            // any other outside value.
            var picked = new HashSet<string>(StringComparer.Ordinal);
            foreach (var old in doc.Selected.Nodes)
            {
                var n = graph.Node(old);
                // Ids with no node in the graph are skipped.
                if (n != null && !n.Node.StartsWith("var/get/", StringComparison.Ordinal)) picked.Add(old);
            }
            if (picked.Count == 0) { why = "Pick the nodes to make a function of"; return null; }

            // -- can these go into a function, and do any of them run? ----------------------------------------------------
            var withExec = false;
            foreach (var id in picked)
            {
                var n = graph.Node(id);
                var def = doc.DefOf(n);
                if (def == null) { why = "a node this game doesn't have can't go into a function"; return null; }
                if (n.Node == "fn/in" || n.Node == "fn/out") { why = "a function's start and return stay where they are"; return null; }
                if (def.Role == NodeRole.Event) { why = "an event starts the graph: leave it outside, the function after it"; return null; }
                if (n.Node.StartsWith("var/set/", StringComparison.Ordinal)) { why = "setting the graph's variables stays outside: a function has variables of its own"; return null; }
                // withExec is true if any picked node's definition has an exec pin, in either
                // direction. It later sets Pure and decides whether a run start and end are looked
                // for.
                foreach (var p in def.Pins) withExec |= p.IsExec;
            }

            // Wires are sorted by their ends: both picked goes inside, only the target picked is a
            // way in, and only the source picked is a way out. Wires with neither end picked are
            // left alone.
            var inner = new List<Wire>();
            var wireIn = new List<Wire>();
            var wireOut = new List<Wire>();
            foreach (var w in graph.Wires)
            {
                var srcIn = picked.Contains(w.From);
                var dstIn = picked.Contains(w.To);
                if (srcIn && dstIn) inner.Add(w);
                else if (dstIn) wireIn.Add(w);
                else if (srcIn) wireOut.Add(w);
            }

            // At most one way in, one way out, and 'then' has to mean the same place they do.
            (string to, string pin)? exec = null;
            (string from, string pin)? after = null;
            foreach (var w in wireIn)
            {
                if (!IsExec(doc, w.To, w.In, false)) continue;
                // Several outside exec wires may come in, as long as they all land on the same
                // node and pin. For example, two branches that both run A's "in" pass, but one
                // running A and one running B fails.
                if (exec.HasValue && (exec.Value.to != w.To || exec.Value.pin != w.In)) { why = "a function has one way in: these nodes are run from more than one place"; return null; }
                exec = (w.To, w.In);
            }
            foreach (var w in wireOut)
            {
                if (!IsExec(doc, w.From, w.Out, true)) continue;
                // In the same way, many outside nodes may be run from one picked exec output, but
                // not from two different ones.
                if (after.HasValue && (after.Value.from != w.From || after.Value.pin != w.Out)) { why = "a function has one way out: these nodes go on at more than one place"; return null; }
                after = (w.From, w.Out);
            }

            // A run of nodes that nothing outside runs starts at the first of them that none of the others runs.
            if (withExec && !exec.HasValue)
                foreach (var id in picked)
                foreach (var s in doc.ShapeOf(graph.Node(id)).Pins)
                {
                    if (s.Out || !s.Pin.IsExec) continue;
                    if (inner.Exists(w => w.To == id && w.In == s.Pin.Name)) continue; // run by another of them
                    // With no exec wire from outside, the run starts at a picked node's exec input
                    // that no inner wire feeds. The first such pin in the set's enumeration order
                    // wins, and once exec is set, each later node breaks out at once.
                    if (exec.HasValue) break;
                    exec = (id, s.Pin.Name);
                    break;
                }

            // -- the shapes, in the order the wires are read in ---------------------------------------------------------------
            var fn = new GraphFunction
            {
                Name = FreeName(top, "NewFunction"),
                Title = "New function",
                Pure = !withExec,
            };
            var body = fn.Body;
            // The body is tied to its function and to top, and takes the function's name.
            body.Function = fn; body.Top = top; body.Name = fn.Name;

            // Inputs are keyed by the outside source pin rather than the target, so one outside
            // value feeding three picked pins becomes a single input port.
            var ins = new Dictionary<(string node, string pin), string>();
            foreach (var w in wireIn)
            {
                // Exec wires are not ports; they are rewired to the call's "in" further down.
                if (IsExec(doc, w.To, w.In, false)) continue;
                if (ins.ContainsKey((w.From, w.Out))) continue;
                var outPin = doc.PinOf(w.From, w.Out, true);
                var inPin = doc.PinOf(w.To, w.In, false);
                // The port's kind comes from the outside pin unless that pin is Any, in which case
                // the inside pin is used. With neither pin found, the kind falls back to Int. The
                // port's name comes from the inside pin, made unique by FreeShape.
                var pin = outPin != null && outPin.Kind != PinKind.Any ? outPin : inPin;
                var shapeName = FreeShape(fn.Inputs, inPin?.Name ?? w.In);
                fn.Inputs.Add(new GraphVar { Name = shapeName, Kind = pin?.Kind ?? PinKind.Int, Type = pin?.Type });
                ins[(w.From, w.Out)] = shapeName;
            }
            // Outputs are keyed by the picked source pin, so one inside value read by several
            // outside nodes becomes one output port.
            var outs = new Dictionary<(string node, string pin), string>();
            foreach (var w in wireOut)
            {
                if (IsExec(doc, w.From, w.Out, true)) continue;
                if (outs.ContainsKey((w.From, w.Out))) continue;
                var pin = doc.PinOf(w.From, w.Out, true);
                var shapeName = FreeShape(fn.Outputs, pin?.Name ?? w.Out);
                fn.Outputs.Add(new GraphVar { Name = shapeName, Kind = pin?.Kind ?? PinKind.Int, Type = pin?.Type });
                outs[(w.From, w.Out)] = shapeName;
            }

            // -- the inside, moved over so the selection's corner is where the ends sit --------------------------------------
            var box = Box(doc, picked);
            // Moves the selection so its top-left corner lands at (260, StartX), leaving room for
            // the start node. For example, a box from (500, 300) gives dx = -240 and dy = -260, so
            // a node at (520, 330) lands at (280, 70).
            var dx = 260f - box.xMin;
            var dy = StartX - box.yMin;
            foreach (var n in graph.Nodes)
            {
                if (!picked.Contains(n.Id)) continue;
                // Nodes keep their ids inside the body, so the copied inner wires and the exec and
                // after pairs still name them. Each value goes through DeepClone, and a null value
                // stays null.
                var c = new GraphNode { Id = n.Id, Node = n.Node, Comment = n.Comment, X = n.X + dx, Y = n.Y + dy };
                foreach (var kv in n.Values) c.Values[kv.Key] = kv.Value?.DeepClone();
                body.Nodes.Add(c);
            }
            foreach (var w in inner)
                body.Wires.Add(new Wire { From = w.From, Out = w.Out, To = w.To, In = w.In });

            var notes = new List<GraphNote>();
            foreach (var note in doc.Selected.Notes)
                if (box.Contains(new Vector2(note.X, note.Y)) || Covers(note, box)) notes.Add(note);
            foreach (var note in notes)
                body.Notes.Add(new GraphNote { Text = note.Text, X = note.X + dx, Y = note.Y + dy, W = note.W, H = note.H, Colour = note.Colour, Node = note.Node });

            // -- the ends and the wires through them --------------------------------------------------------------------------
            var end = new GraphNode { Id = body.NewId(), Node = "fn/in", X = StartX, Y = StartX };
            body.Nodes.Add(end);
            // box.width + dx + box.xMin is the moved right edge, 260 + width. The return node sits
            // Gap past that, snapped, so a 300-wide selection puts it at 640.
            var stop = new GraphNode { Id = body.NewId(), Node = "fn/out", X = Snap(box.width + dx + box.xMin + Gap), Y = StartX };
            body.Nodes.Add(stop);

            // The start node's "then" runs the way-in pin, whether it came from an outside wire or
            // from the search above.
            if (exec.HasValue) body.Wires.Add(new Wire { From = end.Id, Out = "then", To = exec.Value.to, In = exec.Value.pin });
            if (after.HasValue) body.Wires.Add(new Wire { From = after.Value.from, Out = after.Value.pin, To = stop.Id, In = "in" });
            else if (withExec)
                foreach (var n in body.Nodes)
                {
                    // With nodes that run but no exec wire going out, the return is fed from the
                    // first picked node, in body order, that has an exec output no inner wire
                    // leaves. Once after is set, later nodes are skipped, so only one wire is
                    // added.
                    if (!picked.Contains(n.Id) || after.HasValue) continue;
                    foreach (var s in doc.ShapeOf(graph.Node(n.Id)).Pins)
                    {
                        if (!s.Out || !s.Pin.IsExec) continue;
                        if (inner.Exists(w => w.From == n.Id && w.Out == s.Pin.Name)) continue; // it went somewhere: that's not the last of them
                        after = (n.Id, s.Pin.Name);
                        break;
                    }
                    if (after.HasValue) body.Wires.Add(new Wire { From = after.Value.from, Out = after.Value.pin, To = stop.Id, In = "in" });
                }

            foreach (var w in wireIn)
            {
                // Each incoming data wire is rebuilt from the start node's matching port, so two
                // picked pins fed by one outside pin both read it. Exec wires have no entry and
                // are skipped.
                if (!ins.TryGetValue((w.From, w.Out), out var input)) continue;
                body.Wires.Add(new Wire { From = end.Id, Out = input, To = w.To, In = w.In });
            }
            foreach (var kv in outs)
                body.Wires.Add(new Wire { From = kv.Key.node, Out = kv.Key.pin, To = stop.Id, In = kv.Value });

            // -- the doc, the picked nodes replaced by one call to the new function -------------------------------------------
            graph.Nodes.RemoveAll(n => picked.Contains(n.Id));
            // This drops every wire touching a picked node, the crossing ones included; wireIn and
            // wireOut still hold those for the rewiring below.
            graph.Wires.RemoveAll(w => picked.Contains(w.From) || picked.Contains(w.To));
            foreach (var note in notes) graph.Notes.Remove(note);
            // The call takes the selection's old corner, snapped, and its id is built from the mod
            // (empty when null) and the function name.
            var call = new GraphNode { Id = graph.NewId(), Node = NodeCatalog.FunctionId(mod ?? "", fn.Name), X = Snap(box.xMin), Y = Snap(box.yMin) };
            graph.Nodes.Add(call);

            foreach (var w in wireIn)
            {
                // Every outside exec wire into the way-in pin now runs the call's "in". A data
                // source is wired to its port only once, since several inner targets shared that
                // port.
                if (IsExecOf(exec, w)) graph.Wires.Add(new Wire { From = w.From, Out = w.Out, To = call.Id, In = "in" });
                else if (ins.TryGetValue((w.From, w.Out), out var input) && !graph.Wires.Exists(x => x.To == call.Id && x.In == input))
                    graph.Wires.Add(new Wire { From = w.From, Out = w.Out, To = call.Id, In = input });
            }
            foreach (var w in wireOut)
            {
                // Outside nodes run from the way-out pin are now run by the call's "then". Data
                // readers take the call's matching output port.
                if (after.HasValue && w.From == after.Value.from && w.Out == after.Value.pin) { graph.Wires.Add(new Wire { From = call.Id, Out = "then", To = w.To, In = w.In }); continue; }
                if (outs.TryGetValue((w.From, w.Out), out var output)) graph.Wires.Add(new Wire { From = call.Id, Out = output, To = w.To, In = w.In });
            }

            top.Functions.Add(fn);
            doc.Selected.Clear();
            // The selection ends as just the new call node.
            doc.Selected.Nodes.Add(call.Id);
            return fn;
        }

        static bool IsExecOf((string node, string pin)? entry, Wire w)
        {
            // A null entry matches no wire.
            return entry.HasValue && w.To == entry.Value.node && w.In == entry.Value.pin;
        }
        static bool IsExec(GraphDoc doc, string node, string pin, bool output)
        {
            // A pin that PinOf cannot find counts as not exec.
            return doc.PinOf(node, pin, output)?.IsExec == true;
        }
        static bool Covers(GraphNote note, Rect box)
        {
            // True when the note's rectangle contains the whole box, edges included.
            return note.X <= box.xMin && note.Y <= box.yMin && note.X + note.W >= box.xMax && note.Y + note.H >= box.yMax;
        }
        static Rect Box(GraphDoc doc, HashSet<string> ids)
        {
            // Unions the BoxOf rectangles of the given nodes; with none found, the result is an
            // empty rect at the origin.
            Rect? box = null;
            foreach (var n in doc.Graph.Nodes)
                if (ids.Contains(n.Id)) box = box == null ? doc.BoxOf(n) : XyFlow.Union(box.Value, doc.BoxOf(n));
            return box ?? new Rect(0, 0, 0, 0);
        }
        /// <summary>
        /// Rounds to the nearest 10. Mathf.Round sends halves to the even integer, so 245 gives 240
        /// and 255 gives 260.
        /// </summary>
        static float Snap(float v) => Mathf.Round(v / 10f) * 10f;

        public static string FreeName(Graph top, string wanted)
        {
            var name = GraphDoc.NameOf(wanted);
            int n = 2;
            // The cleaned name gets 2, 3 and so on appended until no function of top has it; a
            // taken "NewFunction" gives "NewFunction2".
            while (top.FunctionNamed(name) != null) { name = GraphDoc.NameOf(wanted) + n; n++; }
            return name;
        }
        public static string FreeShape(List<GraphVar> shapes, string wanted)
        {
            // A null or empty wanted becomes "value". Numbered suffixes go on the cleaned root
            // until no port in shapes has the name.
            var name = GraphDoc.VarName(string.IsNullOrEmpty(wanted) ? "value" : wanted);
            var root = name;
            int n = 2;
            while (shapes.Exists(v => v.Name == name)) { name = root + n; n++; }
            return name;
        }

        // Every node, in any graph, that calls the function -- with the graph it sits in.
        public static IEnumerable<(Graph graph, GraphNode node)> Calls(Graph top, string id)
        {
            // Looks at top's own nodes, then at each function body of top. Results are yielded
            // lazily, so node lists must not gain or lose nodes while this is enumerated, or List
            // enumeration throws.
            foreach (var n in top.Nodes)
                if (n.Node == id) yield return (top, n);
            foreach (var f in top.Functions)
                foreach (var n in f.Body.Nodes)
                    if (n.Node == id) yield return (f.Body, n);
        }

        // Puts a name on a port, in the function and in every node that calls it. An empty name, or one that is taken -- by another of its ports, or as 'in' or 'then' -- does nothing.
        public static bool Rename(Graph top, string mod, GraphFunction f, GraphVar shape, bool output, string wanted, System.Collections.Generic.IEnumerable<GraphDoc> others = null)
        {
            var list = output ? f.Outputs : f.Inputs;
            var name = GraphDoc.VarName(wanted);
            if (name == shape.Name) return true;
            // The clash check skips shape itself by reference, so only another port with the name
            // fails.
            if (name.Length == 0 || list.Exists(v => !ReferenceEquals(v, shape) && v.Name == name) || name == "in" || name == "then") return false;
            // The map is built before shape.Name changes, so it still holds the old name as its
            // key.
            var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal) { [shape.Name] = name };
            shape.Name = name;
            Follow(top, mod, f, output, map, others);
            return true;
        }
        // Takes a port off a function, in the function and in every node that calls it.
        public static int Remove(Graph top, string mod, GraphFunction f, GraphVar shape, bool output, System.Collections.Generic.IEnumerable<GraphDoc> others = null)
        {
            (output ? f.Outputs : f.Inputs).Remove(shape);
            // A null new name in the map marks the port as taken off; the result is Follow's
            // total.
            return Follow(top, mod, f, output, new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal) { [shape.Name] = null }, others);
        }

        static int Follow(Graph top, string mod, GraphFunction f, bool output, System.Collections.Generic.Dictionary<string, string> map, System.Collections.Generic.IEnumerable<GraphDoc> others)
        {
            // Only one of inside and outside is set: input ports pass the map as inside, and
            // output ports pass it as outside.
            var inside = output ? null : map;
            var outside = output ? map : null;
            var id = NodeCatalog.FunctionId(mod ?? "", f.Name);
            // The body and the top graph are updated first, then other docs; the counts the
            // GraphFile calls return are summed.
            var did = GraphFile.FollowBody(f, inside, outside) + GraphFile.Follow(top, id, inside, outside);
            if (others != null) foreach (var doc in others)
            {
                // A doc is skipped when it is null, shares this top, is read-only or holds no
                // call. Each doc that is updated is marked before its change and touched after it.
                if (doc == null || ReferenceEquals(doc.Top, top) || doc.ReadOnly || !Calls(doc.Top, id).Any()) continue;
                doc.Mark();
                did += GraphFile.Follow(doc.Top, id, inside, outside);
                doc.Touch();
            }
            return did;
        }

        // Renames the function everywhere it is called from.
        public static bool RenameFunction(Graph top, string mod, GraphFunction f, string wanted, System.Collections.Generic.IEnumerable<GraphDoc> others = null)
        {
            var name = GraphDoc.NameOf(wanted);
            if (name == f.Name) return true;
            // A name another function of top already has returns false and changes nothing.
            if (top.FunctionNamed(name) != null) return false;
            var oldId = NodeCatalog.FunctionId(mod ?? "", f.Name);
            var newId = NodeCatalog.FunctionId(mod ?? "", name);
            // The old id must be built before f.Name changes. Other open docs follow as in Follow.
            foreach (var (_, node) in Calls(top, oldId)) node.Node = newId;
            if (others != null) foreach (var doc in others)
            {
                if (doc == null || ReferenceEquals(doc.Top, top) || doc.ReadOnly || !Calls(doc.Top, oldId).Any()) continue;
                doc.Mark();
                foreach (var (_, node) in Calls(doc.Top, oldId)) node.Node = newId;
                doc.Touch();
            }
            // The function and its body take the new name only after every call node points at the
            // new id.
            f.Name = name;
            f.Body.Name = name;
            return true;
        }

        // Turning a function back into a run-anywhere one loses its run pins, so its wires and the calls' wires through them go too.
        public static void SetPure(Graph top, string mod, GraphFunction f, bool pure)
        {
            if (f.Pure == pure) return;
            f.Pure = pure;
            // Making a function not pure only sets the flag; no run wires are added back.
            if (!pure) return;
            var ends = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in f.Body.Nodes) if (n.Node == "fn/in" || n.Node == "fn/out") ends.Add(n.Id);
            // In the body, wires out of either end's "then" and into either end's "in" are
            // removed.
            f.Body.Wires.RemoveAll(w => (ends.Contains(w.From) && w.Out == "then") || (ends.Contains(w.To) && w.In == "in"));
            // The call id uses the current name. Each call in the top graph and in its function
            // bodies loses its "in" and "then" wires; other docs are not visited.
            foreach (var (g, call) in Calls(top, NodeCatalog.FunctionId(mod ?? "", f.Name)))
                g.Wires.RemoveAll(w => (w.To == call.Id && w.In == "in") || (w.From == call.Id && w.Out == "then"));
        }

        // Starts an empty function: its two ends, wired in order.
        public static GraphFunction New(Graph top, string wanted = "NewFunction")
        {
            // The title is made from wanted, not from the free name, so a second "NewFunction" is
            // named NewFunction2 but keeps the same title.
            var fn = new GraphFunction { Name = FreeName(top, wanted), Title = ModRead.Spaced(GraphDoc.NameOf(wanted)) };
            fn.Body.Function = fn; fn.Body.Top = top; fn.Body.Name = fn.Name;
            // Fixed ids n1 and n2 work because the body starts empty. The start's "then" runs the
            // return's "in".
            fn.Body.Nodes.Add(new GraphNode { Id = "n1", Node = "fn/in", X = StartX, Y = StartX });
            fn.Body.Nodes.Add(new GraphNode { Id = "n2", Node = "fn/out", X = 440, Y = StartX });
            fn.Body.Wires.Add(new Wire { From = "n1", Out = "then", To = "n2", In = "in" });
            top.Functions.Add(fn);
            return fn;
        }
    }
}
