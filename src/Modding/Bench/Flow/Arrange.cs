using System;
using System.Collections.Generic;
using System.Text;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Bench.Flow
{
    /// <summary>How nodes get lined up, and how one is taken out without being taken out.</summary>
    public static class Arrange
    {
        /// <summary>
        /// Keeps the graph's node order, not the order of selection.
        /// </summary>
        private static List<GraphNode> Picked(GraphDoc doc)
        {
            List<GraphNode> picked = new List<GraphNode>();
            foreach (GraphNode n in doc.Graph.Nodes)
            {
                if (doc.Selected.Nodes.Contains(n.Id)) picked.Add(n);
            }
            return picked;
        }

        /// <summary>
        /// Lines up the edges of the selected nodes on the one that is already furthest that way,
        /// or their middles and centres on the average of them.
        /// </summary>
        public static bool Align(GraphDoc doc, Line line)
        {
            List<GraphNode> picked = Picked(doc);
            if (picked.Count < 2) return false;

            // at is the smallest edge, last the largest, and sum feeds the average.
            float at = float.MaxValue, last = float.MinValue, sum = 0;
            foreach (GraphNode n in picked)
            {
                Rect box = doc.BoxOf(n);
                float was = line switch
                {
                    Line.Top => box.yMin,
                    Line.Bottom => box.yMax,
                    Line.Middle => box.center.y,
                    Line.Left => box.xMin,
                    Line.Right => box.xMax,
                    _ => box.center.x,
                };
                at = Mathf.Min(at, was);
                last = Mathf.Max(last, was);
                sum += was;
            }
            // Top and Left go to the furthest-out node and Bottom and Right likewise. Middle and
            // Centre go to the mean: centres at 10, 20 and 60 go to 30.
            float wanted = line switch
            {
                Line.Top or Line.Left => at,
                Line.Bottom or Line.Right => last,
                _ => sum / picked.Count,
            };
            foreach (GraphNode n in picked)
            {
                Rect box = doc.BoxOf(n);
                switch (line)
                {
                    case Line.Top: n.Y = wanted; break;
                    // Takes off the height so the bottom edge, not the top, lands on the line.
                    case Line.Bottom: n.Y = wanted - box.height; break;
                    case Line.Middle: n.Y = wanted - box.height / 2; break;
                    case Line.Left: n.X = wanted; break;
                    case Line.Right: n.X = wanted - box.width; break;
                    default: n.X = wanted - box.width / 2; break;
                }
            }
            return true;
        }

        public static bool Distribute(GraphDoc doc, bool across)
        {
            List<GraphNode> picked = Picked(doc);
            // Needs three, since the first and last stay where they are.
            if (picked.Count < 3) return false;
            picked.Sort((a, b) => across ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));

            float start = across ? picked[0].X : picked[0].Y;
            // The last by starting position gives the far end, even if an earlier, bigger box
            // reaches further.
            Rect last = doc.BoxOf(picked[picked.Count - 1]);
            float end = across ? last.xMax : last.yMax;
            float total = 0;
            foreach (GraphNode n in picked) total += across ? doc.BoxOf(n).width : doc.BoxOf(n).height;

            // For example, a span from 0 to 300 holding three boxes of 50 gives a gap of
            // (300-150)/2 = 75, so the boxes start at 0, 125 and 250. Boxes wider than the span
            // give a negative gap and overlap evenly.
            float gap = (end - start - total) / (picked.Count - 1);
            float at = start;
            foreach (GraphNode n in picked)
            {
                Rect box = doc.BoxOf(n);
                if (across) n.X = at;
                else n.Y = at;
                at += (across ? box.width : box.height) + gap;
            }
            return true;
        }

        /// <summary>Brings the node at the output's end of a wire level with the one at its own end.</summary>
        public static bool Straighten(GraphDoc doc, Wire w)
        {
            if (w == null || !doc.Ends(w, out Vector2 a, out Vector2 b)) return false;
            GraphNode n = doc.Graph.Node(w.To);
            if (n == null) return false;
            // Only the node at the wire's To end moves. Ends under 0.01 apart count as level and
            // report no move.
            if (Mathf.Abs(a.y - b.y) < 0.01f) return false;
            n.Y += a.y - b.y;
            return true;
        }

        /// <summary>
        /// Makes every execution wire that runs between two of the selected nodes level, leftmost
        /// first. Only where there is already a wire, so nothing is decided that was not already decided.
        /// </summary>
        public static bool StraightenChain(GraphDoc doc)
        {
            List<GraphNode> picked = Picked(doc);
            if (picked.Count < 2) return false;
            HashSet<string> in_group = new HashSet<string>(StringComparer.Ordinal);
            foreach (GraphNode n in picked) in_group.Add(n.Id);
            // Leftmost first, so each node has settled before the ones it is wired to are moved to
            // match it.
            picked.Sort((a, b) => a.X.CompareTo(b.X));
            bool moved = false;
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            foreach (GraphNode n in picked)
            {
                foreach (Wire w in doc.Graph.Wires)
                {
                    if (w.From != n.Id || !in_group.Contains(w.To) || w.To == n.Id) continue;
                    PinDef pin = doc.PinOf(w.From, w.Out, true);
                    // Data wires are left alone; only execution wires straighten.
                    if (pin == null || !pin.IsExec) continue;
                    // Each target moves once, by the first execution wire reaching it; later wires
                    // into it are ignored so it is not pulled twice.
                    if (!done.Add(w.To)) continue;
                    moved |= Straighten(doc, w);
                }
            }
            return moved;
        }

        /// <summary>Takes one wire through a dot, so the connection is the same and the drawing is cleaned up.</summary>
        public static GraphNode Reroute(GraphDoc doc, Wire w, Vector2 at)
        {
            if (doc == null || w == null || !doc.Graph.Wires.Contains(w)) return null;
            NodeDef def = NodeCatalog.Find("flow/Reroute");
            if (def == null) return null;
            GraphNode dot = new GraphNode { Id = doc.Graph.NewId(), Node = def.Id, X = at.x - 8f, Y = at.y - 8f };
            Graph g = doc.Graph;
            g.Nodes.Add(dot);
            // The old wire goes before the two new ones, so the connection is never there both
            // directly and through the dot.
            g.Wires.Remove(w);
            g.Wires.Add(new Wire { From = w.From, Out = w.Out, To = dot.Id, In = "in" });
            g.Wires.Add(new Wire { From = dot.Id, Out = "out", To = w.To, In = w.In });
            return dot;
        }

        /// <summary>
        /// Takes the dot out and joins what its two wires joined, leaving nothing where it was.
        /// </summary>
        public static void Unroute(GraphDoc doc, GraphNode dot)
        {
            Graph g = doc.Graph;
            List<Wire> into = g.Wires.FindAll(w => w.To == dot.Id);
            List<Wire> onward = g.Wires.FindAll(w => w.From == dot.Id);
            // Every wire in is joined to every wire out: one in and three out make three wires.
            g.Wires.RemoveAll(w => w.To == dot.Id || w.From == dot.Id);
            g.Nodes.Remove(dot);
            foreach (Wire a in into)
            foreach (Wire b in onward)
            {
                // A wire that already exists directly is not added a second time.
                bool made = g.Wires.Exists(w => w.From == a.From && w.Out == a.Out && w.To == b.To && w.In == b.In);
                if (!made) g.Wires.Add(new Wire { From = a.From, Out = a.Out, To = b.To, In = b.In });
            }
        }

        /// <summary>
        /// The nodes a toggle of sleep would act on. The entry and the exit are left alone, since
        /// the first stops anything starting at all and the second stops anything going home.
        /// </summary>
        public static bool CanBeOff(GraphNode n) => n != null && n.Node != "fn/in" && n.Node != "fn/out";

        /// <summary>
        /// Puts every selected node to sleep, or wakes them all up if they are all asleep, so the
        /// same key does both and what it will do is never a surprise.
        /// </summary>
        public static bool ToggleOff(GraphDoc doc)
        {
            List<GraphNode> picked = new List<GraphNode>();
            foreach (string id in doc.Selected.Nodes)
            {
                GraphNode n = doc.Graph.Node(id);
                if (n != null && CanBeOff(n)) picked.Add(n);
            }
            if (picked.Count == 0) return false;
            // Wakes them only if every one is asleep. Two asleep and one awake puts all three to
            // sleep.
            bool sleep = !picked.TrueForAll(n => n.Off);
            foreach (GraphNode n in picked) n.Off = sleep;
            return true;
        }

        public enum Line { Top, Middle, Bottom, Left, Centre, Right }

        /// <summary>
        /// Where a search found something. A note is not a node, so the two answers are kept
        /// apart rather than faked into one id each tab would have to guess at.
        /// </summary>
        public readonly struct Hit
        {
            public readonly string Node;
            public readonly GraphNote Note;
            public Hit(string node, GraphNote note) { Node = node; Note = note; }
        }

        /// <summary>
        /// Finds words among the nodes and the notes.
        /// Every word has to be there, and the order of the results is the order to read them in.
        /// </summary>
        public static List<Hit> Find(GraphDoc doc, string query)
        {
            List<Hit> hits = new List<Hit>();
            string[] words = Palette.Words(query);
            bool Holds(string text)
            {
                text = text.ToLowerInvariant();
                foreach (string w in words) if (!text.Contains(w)) return false;
                return true;
            }
            // An empty query finds nothing rather than everything.
            if (words.Length == 0) return hits;

            List<GraphNode> nodes = new List<GraphNode>(doc.Graph.Nodes);
            // Reading order: nodes more than 40 apart in height go top to bottom, and closer ones
            // count as a row and go left to right.
            nodes.Sort((a, b) => Mathf.Abs(a.Y - b.Y) > 40 ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            foreach (GraphNode n in nodes)
            {
                // Off and changed are states, not things about the node, so neither turns up in
                // its search and they are left out of the text asked of it.
                StringBuilder text = new StringBuilder();
                text.Append(NodeLayout.TitleOf(doc.DefOf(n), n.Node)).Append(' ').Append(n.Comment).Append(' ').Append(n.Node);
                // Strings go in without JSON quotes so a value matches as typed.
                foreach (KeyValuePair<string, JToken> v in n.Values) text.Append(' ').Append(v.Value?.Type == JTokenType.String ? (string)v.Value : v.Value?.ToString());
                if (Holds(text.ToString())) hits.Add(new Hit(n.Id, null));
            }
            // Notes always come after every node.
            foreach (GraphNote note in doc.Graph.Notes)
                if (Holds(note.Text ?? "")) hits.Add(new Hit(null, note));
            return hits;
        }

        /// <summary>
        /// Every node that is one kind of thing, with the getters and setters of a variable
        /// counted together. Variables are only looked for in the top graph.
        /// </summary>
        public static List<(Graph graph, GraphNode node)> Uses(Graph top, string id)
        {
            bool Is(GraphNode n)
            {
                if (n.Node == id) return true;
                // Both prefixes are 8 characters, so "var/get/hp" also finds "var/set/hp" and the
                // other way round.
                return id.StartsWith("var/get/", StringComparison.Ordinal) && n.Node == "var/set/" + id.Substring(8)
                    || id.StartsWith("var/set/", StringComparison.Ordinal) && n.Node == "var/get/" + id.Substring(8);
            }
            var hits = new List<(Graph, GraphNode)>();
            foreach (GraphNode n in top.Nodes) if (Is(n)) hits.Add((top, n));
            // A variable's uses are not looked for inside function bodies.
            if (id.StartsWith("var/get/", StringComparison.Ordinal) || id.StartsWith("var/set/", StringComparison.Ordinal)) return hits;
            foreach (GraphFunction fn in top.Functions)
                foreach (GraphNode n in fn.Body.Nodes) if (Is(n)) hits.Add((fn.Body, n));
            return hits;
        }

        /// <summary>
        /// Turns a pin into a variable of its own kind, wired to a getter for an input or a
        /// setter for an output.
        /// </summary>
        public static GraphVar Promote(GraphDoc doc, GraphNode n, PinDef pin)
        {
            // Exec pins and pins of any kind cannot become a variable.
            if (n == null || pin == null || pin.IsExec || pin.Kind == PinKind.Any) return null;
            GraphVar variable = doc.AddVar(pin.Kind, pin.Name);
            variable.Type = pin.Type;
            // An input's literal becomes the starting value, cloned so the variable and the node
            // do not share one token.
            if (!pin.Out && n.Values.TryGetValue(pin.Name, out JToken was)) variable.Value = was?.DeepClone();
            doc.Reshape();
            Rect box = doc.BoxOf(n);
            if (!pin.Out)
            {
                // Wires into the input go, since the getter now feeds it. An output keeps its
                // wires and gains the setter.
                doc.Graph.Wires.RemoveAll(w => w.To == n.Id && w.In == pin.Name);
                NodeDef getter = NodeCatalog.ForVar(variable, false);
                // The getter goes 200 left of the node (140 plus a 60 gap) and 40 down.
                GraphNode node = doc.Add(getter, new Vector2(box.xMin - 140f - 60, box.yMin + 40));
                doc.Graph.Wires.Add(new Wire { From = node.Id, Out = "value", To = n.Id, In = pin.Name });
            }
            else
            {
                NodeDef setter = NodeCatalog.ForVar(variable, true);
                GraphNode node = doc.Add(setter, new Vector2(box.xMax + 60, box.yMin + 40));
                doc.Graph.Wires.Add(new Wire { From = n.Id, Out = pin.Name, To = node.Id, In = "value" });
            }
            return variable;
        }

        /// <summary>
        /// Takes a vector pin apart into its two numbers, or puts two numbers together into one,
        /// joining the new node up where the old one was.
        /// </summary>
        public static GraphNode Split(GraphDoc doc, GraphNode n, PinDef pin)
        {
            if (n == null || pin == null || pin.Kind != PinKind.Vector) return null;
            NodeDef def = NodeCatalog.Find(pin.Out ? "math/BreakVector" : "math/MakeVector");
            if (def == null) return null;
            Rect box = doc.BoxOf(n);
            GraphNode node = doc.Add(def, pin.Out ? new Vector2(box.xMax + 60, box.yMin) : new Vector2(box.xMin - 140f - 60, box.yMin));
            PinDef theirs = null;
            // The last vector pin on the opposite side is the one wired.
            foreach (PinDef p in def.Pins) if (p.Out != pin.Out && p.Kind == PinKind.Vector) theirs = p;
            // Without one the node is added but left unwired.
            if (theirs == null) return node;
            if (pin.Out) doc.Graph.Wires.Add(new Wire { From = n.Id, Out = pin.Name, To = node.Id, In = theirs.Name });
            else
            {
                // A literal vector of at least two items is carried over into the first two number
                // inputs.
                if (n.Values.TryGetValue(pin.Name, out JToken was) && was is JArray items && items.Count >= 2)
                {
                    int index = 0;
                    foreach (PinDef p in def.Pins) if (!p.Out && p.Kind is PinKind.Float or PinKind.Int && index < 2) node.Values[p.Name] = items[index++];
                }
                // Wires already into the pin go, since the new node now feeds it.
                doc.Graph.Wires.RemoveAll(w => w.To == n.Id && w.In == pin.Name);
                doc.Graph.Wires.Add(new Wire { From = node.Id, Out = theirs.Name, To = n.Id, In = pin.Name });
            }
            return node;
        }
    }
}
