using System.Collections.Generic;
using Modding.Graphs;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// The board's multi-selection: any number of nodes, free notes and wires at once.
    /// Mutated in place (the sets are readonly) so an observer holding a reference sees it empty out.
    /// </summary>
    public sealed class Selection
    {
        /// <summary>
        /// Ids compare by exact characters.
        /// </summary>
        public readonly HashSet<string> Nodes = new(System.StringComparer.Ordinal);
        public readonly HashSet<GraphNote> Notes = new();
        public readonly HashSet<Wire> Wires = new();

        public int Count => Nodes.Count + Notes.Count + Wires.Count;
        public bool Empty => Count == 0;

        public void Clear() { Nodes.Clear(); Notes.Clear(); Wires.Clear(); }
        public void Only(string node) { Clear(); Nodes.Add(node); }

        /// <summary>
        /// Remove returns false when absent, so one call either drops or adds the item.
        /// </summary>
        public void Toggle(string node) { if (!Nodes.Remove(node)) Nodes.Add(node); }
        public void Toggle(GraphNote note) { if (!Notes.Remove(note)) Notes.Add(note); }
        public void Toggle(Wire wire) { if (!Wires.Remove(wire)) Wires.Add(wire); }

        /// <summary>Drops references a graph swap left behind (deleted nodes).</summary>
        public void Keep(Graph g)
        {
            // Only node ids that no longer resolve are dropped; notes and wires are cleared
            // outright, even if still present.
            Nodes.RemoveWhere(id => g.Node(id) == null);
            Notes.Clear();
            Wires.Clear();
        }
    }
}
