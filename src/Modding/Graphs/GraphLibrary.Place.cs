using System;
using System.Collections.Generic;
using Modding.Bench.Flow;
using UnityEngine;

namespace Modding.Graphs
{
    /// <summary>
    /// The library's part that readies its graphs for the bench.
    /// </summary>
    public static partial class GraphLibrary
    {
        /// <summary>
        /// Readies a library graph opened on the bench: the doc gets a copy of its own, so what is
        /// edited there leaves the library as it was read, and a graph or function body whose file
        /// gave its nodes no places is laid out.
        /// </summary>
        public static void Place(GraphDoc doc)
        {
            if (doc == null) return;
            Graph copy = GraphFile.Read(GraphFile.Write(doc.Top));
            if (copy != null) doc.Replace(copy);
            LayOut(doc);
            foreach (GraphFunction f in doc.Top.Functions)
            {
                doc.Enter(f);
                LayOut(doc);
            }
            doc.Leave();
        }

        /// <summary>
        /// Lays out the open graph of a doc the way the bench's tidy does, when every node of it
        /// still stands at the origin: a file written by hand gives none of them a place.
        /// </summary>
        private static void LayOut(GraphDoc doc)
        {
            List<GraphNode> nodes = doc.Graph.Nodes;
            if (nodes.Count < 2) return;
            foreach (GraphNode n in nodes)
                if (n.X != 0 || n.Y != 0) return;
            var boxes = new List<Rect>(nodes.Count);
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (GraphNode n in nodes)
            {
                index[n.Id] = boxes.Count;
                boxes.Add(doc.BoxOf(n));
            }
            var wires = new List<(int, int)>();
            foreach (Wire w in doc.Graph.Wires)
                if (index.TryGetValue(w.From, out int a) && index.TryGetValue(w.To, out int b)) wires.Add((a, b));
            // The layout's places line up with the nodes by index, and snap to the bench's grid.
            Vector2[] at = Tidy.Layout(boxes, wires);
            for (int i = 0; i < nodes.Count; i++)
            {
                Vector2 p = XyFlow.Snap(at[i], 10f);
                nodes[i].X = p.x;
                nodes[i].Y = p.y;
            }
        }
    }
}
