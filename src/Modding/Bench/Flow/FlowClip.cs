using System;
using System.Collections.Generic;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// Copy and paste of nodes, between one graph and another.
    ///
    /// The clipboard is text, and it has to be, because that is the one thing both sides
    /// can read. So the selection goes over as the same JSON a mod keeps in its file, with
    /// a small tag saying where it came from.
    /// </summary>
    public static class FlowClip
    {
        /// <summary>The tag inside the copied text, and how we know a clipboard holds nodes.</summary>
        public const string Tag = "black-autumn-graph";


        /// <summary>
        /// Writes a selection out as text. A variable node goes with the variable it
        /// names, because a paste that brought one without the other would be a paste the
        /// reader could not make sense of.
        /// </summary>
        public static string Copy(Graph g, Selection sel)
        {
            // The part graph exists only to be written out. It holds the selected nodes, the wires
            // between them, the selected notes and the variables those nodes name.
            Graph part = new Graph();
            HashSet<string> vars = new HashSet<string>(StringComparer.Ordinal);

            // Walking the graph rather than the selection keeps the graph's order, and an id in
            // the selection with no node behind it is passed over.
            foreach (GraphNode n in g.Nodes)
            {
                if (!sel.Nodes.Contains(n.Id))
                    continue;

                part.Nodes.Add(n);

                // A get or set node brings its variable along, so that the paste can make the
                // variable too.
                string name = VarOf(n.Node);
                if (name != null) vars.Add(name);
            }
            foreach (Wire w in g.Wires)
            {
                // A wire goes only when both its ends go. One with an end left behind would have
                // nothing to join on the other side.
                if (sel.Nodes.Contains(w.From) && sel.Nodes.Contains(w.To))
                    part.Wires.Add(w);
            }
            foreach (GraphNote n in g.Notes)
            {
                if (sel.Notes.Contains(n))
                    part.Notes.Add(n);
            }
            foreach (GraphVar v in g.Vars)
            {
                // Each variable goes at most once, however many selected nodes name it.
                if (vars.Contains(v.Name))
                    part.Vars.Add(v);
            }
            // With neither nodes nor notes there is nothing to copy, and the answer is null rather
            // than text. Wires and variables alone never make a copy.
            if (part.Nodes.Count == 0 && part.Notes.Count == 0)
                return null;

            JObject j = GraphFile.Write(part);
            // Read checks only that this key is present, not its value.
            j[Tag] = 1;
            return j.ToString(Newtonsoft.Json.Formatting.Indented);
        }


        /// <summary>
        /// The JSON in a copied clipboard - or null if this is not one of ours at all.
        /// </summary>
        public static JObject Read(string text)
        {
            // The plain text search keeps ordinary clipboard text from being parsed at all.
            // Finding the tag somewhere in the text is not enough, though: it must also be a key
            // of the parsed object.
            if (string.IsNullOrEmpty(text) || text.IndexOf(Tag, StringComparison.Ordinal) < 0)
                return null;

            try
            {
                // Text that is not a JSON object, an array included, throws here and comes back as
                // null.
                JObject j = JObject.Parse(text);
                return j != null && j[Tag] != null ? j : null;
            }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }


        /// <summary>
        /// Brings a copied selection into a graph, where it lands is up to the caller.
        /// Variables come across so the nodes are not left naming one that is not there;
        /// one that already exists with the same kind and type is used as it is, one that
        /// clashes comes in under a free name.
        ///
        /// False when the text is not a selection at all.
        /// </summary>
        public static bool Paste(GraphDoc doc, string text, Vector2 at)
        {
            JObject j = Read(text);
            Graph part = j != null ? GraphFile.Read(j, null) : null;
            // && binds tighter than ||, so this is false for a missing part, and for a part with
            // neither nodes nor notes.
            if (part == null || part.Nodes.Count == 0 && part.Notes.Count == 0)
                return false;

            Graph g = doc.Graph;
            Dictionary<string, string> renamed =
                new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (GraphVar v in part.Vars)
            {
                GraphVar have = g.Var(v.Name);
                // Same name, kind and type: the existing variable serves, nothing is added, and
                // the nodes keep the name they came with.
                if (have != null && have.Kind == v.Kind && have.Type == v.Type)
                    continue;

                // A name not yet taken is kept as it is; a clash gets a free one. Either way the
                // choice goes into renamed, so the nodes below can look it up.
                string name = have == null ? v.Name : doc.FreeVar(v.Name);
                renamed[v.Name] = name;

                g.Vars.Add(new GraphVar
                {
                    Name  = name,
                    Kind  = v.Kind,
                    Type  = v.Type,
                    Value = v.Value == null ? null : v.Value.DeepClone()
                });
            }

            // the selection keeps its shape, its top left corner on the snapped point
            float minX = float.MaxValue, minY = float.MaxValue;
            // Nodes and notes together set the corner. The early return means at least one exists,
            // so neither minimum is left at MaxValue. Example: items at (200, 50) and (260, 120),
            // landing point (40, 30), end up at (40, 30) and (100, 100).
            foreach (GraphNode n in part.Nodes) { minX = Math.Min(minX, n.X); minY = Math.Min(minY, n.Y); }
            foreach (GraphNote n in part.Notes) { minX = Math.Min(minX, n.X); minY = Math.Min(minY, n.Y); }
            // The landing point is snapped to the ten pixel grid, and each item keeps its offset
            // from the corner.
            Vector2 lands = XyFlow.Snap(at, NodeLayout.Grid);

            Dictionary<string, string> ids = new Dictionary<string, string>(StringComparer.Ordinal);
            // After a paste, only the pasted items are selected.
            doc.Selected.Clear();

            foreach (GraphNode n in part.Nodes)
            {
                string node = n.Node, name = VarOf(node), now;
                // VarOf took the name from the end of the kind, so swapping that suffix renames
                // the node. Example: "var/set/hp", with hp brought in as hp2, becomes
                // "var/set/hp2".
                if (name != null && renamed.TryGetValue(name, out now))
                    node = node.Substring(0, node.Length - name.Length) + now;

                GraphNode copy = new GraphNode
                {
                    Id      = g.NewId(),
                    Node    = node,
                    Comment = n.Comment,
                    X       = lands.x + n.X - minX,
                    Y       = lands.y + n.Y - minY
                };
                // Values are deep copied, so the new node never shares a token with the parsed
                // part.
                foreach (KeyValuePair<string, JToken> v in n.Values)
                    copy.Values[v.Key] = v.Value == null ? null : v.Value.DeepClone();

                ids[n.Id] = copy.Id;
                g.Nodes.Add(copy);
                doc.Selected.Nodes.Add(copy.Id);
            }

            foreach (Wire w in part.Wires)
            {
                string from, to;
                // A wire whose ends did not both arrive is dropped rather than left pointing at an
                // id this graph may not have.
                if (ids.TryGetValue(w.From, out from) && ids.TryGetValue(w.To, out to))
                    g.Wires.Add(new Wire { From = from, Out = w.Out, To = to, In = w.In });
            }

            foreach (GraphNote n in part.Notes)
            {
                string attach;
                GraphNote copy = new GraphNote
                {
                    Text   = n.Text,
                    X      = lands.x + n.X - minX,
                    Y      = lands.y + n.Y - minY,
                    W      = n.W,
                    H      = n.H,
                    Colour = n.Colour,
                    Node   = n.Node != null && ids.TryGetValue(n.Node, out attach) ? attach : null
                };
                g.Notes.Add(copy);
                doc.Selected.Notes.Add(copy);
            }

            doc.Reshape();
            return true;
        }


        /// <summary>The variable a variable node is about, or null for any other node.</summary>
        private static string VarOf(string kind)
        {
            // Only get and set kinds are recognised here. "var/get/Score" gives "Score".
            if (kind == null) return null;
            if (kind.StartsWith("var/get/", StringComparison.Ordinal)) return kind.Substring("var/get/".Length);
            if (kind.StartsWith("var/set/", StringComparison.Ordinal)) return kind.Substring("var/set/".Length);
            return null;
        }
    }
}
