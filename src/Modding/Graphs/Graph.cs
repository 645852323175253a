using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Graphs
{
    /// <summary>
    /// A graph as data: the nodes, the wires, and the graph's own variables, notes and
    /// functions.
    /// 
    /// This is the editable form; what runs is built from it (see
    /// <see cref="GraphProgram"/>).
    /// </summary>
    public sealed class Graph
    {
        /// <summary>The format a written graph carries.</summary>
        public const int Version = 1;

        /// <summary>What is being watched; not used by functions.</summary>
        public string Name = "";

        /// <summary>What the graph is called.</summary>
        public string Title = "";

        public string Note = "";

        public readonly List<GraphVar> Vars = new();
        public readonly List<GraphNode> Nodes = new();
        public readonly List<Wire> Wires = new();
        public readonly List<GraphNote> Notes = new();

        /// <summary>The functions the graph defines.</summary>
        public readonly List<GraphFunction> Functions = new();

        public Graph Top;

        public GraphFunction Function;

        /// <summary>This graph's variable with the name given, or null.</summary>
        public GraphVar Var(string name)
        {
            // Names are compared ordinally; with duplicates, the first in list order is returned.
            foreach (GraphVar v in Vars) if (v.Name == name) return v;
            return null;
        }

        /// <summary>This graph's node with the id given, or null.</summary>
        public GraphNode Node(string id)
        {
            // With duplicate ids, the first node in list order is returned.
            foreach (GraphNode n in Nodes) if (n.Id == id) return n;
            return null;
        }

        /// <summary>This graph's function with the name given, or null.</summary>
        public GraphFunction FunctionNamed(string name)
        {
            foreach (GraphFunction f in Functions) if (f.Name == name) return f;
            return null;
        }

        /// <summary>A node id not yet used in this graph: one past the highest <c>n</c>-numbered id.</summary>
        public string NewId()
        {
            int max = 0;
            foreach (GraphNode n in Nodes)
                if (n.Id != null && n.Id.Length > 1 && n.Id[0] == 'n'
                    && int.TryParse(n.Id.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int k))
                    max = System.Math.Max(max, k);
            return $"n{max + 1}";
        }

        /// <summary>The wires coming into a pin.</summary>
        public IEnumerable<Wire> Into(string node, string pin)
        {
            // Wires is walked afresh on each enumeration; changing it while iterating makes
            // List<T> throw.
            foreach (Wire w in Wires)
                if (w.To == node && w.In == pin) yield return w;
        }

        /// <summary>The wires leaving a pin.</summary>
        public IEnumerable<Wire> OutOf(string node, string pin)
        {
            foreach (Wire w in Wires)
                if (w.From == node && w.Out == pin) yield return w;
        }
    }

    /// <summary>A graph variable: a typed value under a name.</summary>
    public sealed class GraphVar
    {
        public string Name;
        /// <summary>
        /// A variable not given a kind is an Int.
        /// </summary>
        public PinKind Kind = PinKind.Int;

        public string Type;
        /// <summary>The starting value, as JSON.</summary>
        public JToken Value;

        public bool Saved;

        public VarScope Scope;

        public string Owner;

        public string Key;
    }

    /// <summary>A function a graph defines: its pins in and out, and the graph that is its body.</summary>
    public sealed class GraphFunction
    {
        public bool Pure;
        public string Name = "";
        public string Title = "";
        public string Note = "";
        public string Category = "";
        public readonly List<GraphVar> Inputs = new();
        public readonly List<GraphVar> Outputs = new();
        /// <summary>
        /// Each function starts with an empty body graph of its own.
        /// </summary>
        public Graph Body = new Graph();

        /// <summary>Whether one of its inputs or outputs is a run pin rather than a value.</summary>
        public static bool IsExec(GraphVar v) => v != null && v.Kind == PinKind.Exec;
    }

    /// <summary>
    /// A node in a graph: which description it is, where it sits, and the values its own
    /// pins hold.
    /// </summary>
    public sealed class GraphNode
    {
        /// <summary>Unique among the graph's nodes; wires refer to nodes by it.</summary>
        public string Id;

        /// <summary>The id of the node's description.</summary>
        public string Node;

        public string Comment;

        public float X, Y;

        /// <summary>How many pins of a growable family the node is showing.</summary>
        public int Pins;

        /// <summary>The node's own pin values, by pin name.</summary>
        public readonly Dictionary<string, JToken> Values = new();

        public bool Off;
    }

    /// <summary>A data wire: a value read from one node's pin, taken by one of another's.</summary>
    public sealed class Wire
    {
        public string From;     // node id
        public string Out;      // pin name

        public string To;
        public string In;
    }

    /// <summary>A note drawn in the editor: text in an area of the graph.</summary>
    public sealed class GraphNote
    {
        public string Text;
        public float X, Y, W, H;
        public string Node;
        public string Colour;
    }

    /// <summary>What is wrong with a graph, found while checking it, at the node and pin it concerns.</summary>
    public struct GraphProblem
    {
        public string Node;
        public string Pin;
        public string Text;

        /// <summary>
        /// Node "n3" with pin "x" gives "n3.x: text". A pin shows only alongside a node, and with
        /// no node only the text is given.
        /// </summary>
        public override string ToString()
            => (Node != null ? $"{Node}{(Pin != null ? "." + Pin : "")}: " : "") + Text;
    }
}
