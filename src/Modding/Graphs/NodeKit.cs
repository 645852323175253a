/*
 * Turns a mod's node graphs into runnable programs and keeps the registries they draw on. The two
 * attributes mark parts of a mod as nodes or keep them from being nodes. NodeKit appends node
 * definitions to a collection its creator owns, and stores each one's run or event alongside.
 * GraphTypes maps type names to types for pin compatibility checks. GraphProgram.Make first checks
 * the graph, then builds one CNode per graph node and hands out value slots for data outputs. A
 * second pass then wires exec pins and inputs, which needs every node's slots and exec entries
 * from the first pass, and finally rejects rings among pure nodes.
 */
using System;
using System.Collections.Generic;
using Net.Wire;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs
{
    /* Marks a part of a mod as a node. */
    [AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Method
        | System.AttributeTargets.Property | System.AttributeTargets.Event)]
    public sealed class ModNodeAttribute : System.Attribute
    {
        public bool Simple;

        /* Unset where the convention decides. */
        public readonly NodeSide? Side;
        public ModNodeAttribute() { }
        /// <summary>
        /// Side is readonly, so it can only be set here; the parameterless constructor leaves it
        /// null.
        /// </summary>
        public ModNodeAttribute(NodeSide side) { Side = side; }
    }

    /* Where the convention would make a part a node, and it should not be
     * one. */
    [AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Method
        | System.AttributeTargets.Property | System.AttributeTargets.Event | System.AttributeTargets.Interface)]
    public sealed class NoModNodeAttribute : System.Attribute { }

    /* Given in a node-source's run: adds the nodes a mod provides. */
    public sealed class NodeKit
    {
        /// <summary>
        /// The collection belongs to whoever builds the kit, so each Add goes straight into it.
        /// </summary>
        readonly ICollection<NodeDef> _made;
        internal NodeKit(ICollection<NodeDef> made) { _made = made; }

        /* Returns the def for the caller's convenience. */
        public NodeDef Add(NodeDef def, NodeRun run)
        {
            _made.Add(def);
            // The def and its run are tied only by the def's Id string.
            GraphNodes.Runs[def.Id] = run;
            return def;
        }

        /// <summary>
        /// Event nodes get no run of their own. The event object is registered instead, and Make
        /// reports an event node whose Id GraphEvents.Find cannot find.
        /// </summary>
        public NodeDef Add(NodeDef def, GraphEvent e)
        {
            _made.Add(def);
            GraphEvents.Register(e);
            return def;
        }
    }

    /* The types a graph's values may name, keyed by type name. */
    public static class GraphTypes
    {
        public static void Add(string name, Type type)
        {
            // A null or empty name, or a null type, is ignored without error. Adding a name again
            // replaces its type.
            if (!string.IsNullOrEmpty(name) && type != null) ByName[name] = type;
        }

        /// <summary>
        /// A null name returns null here rather than reaching TryGetValue, which throws on a null
        /// key.
        /// </summary>
        public static Type Of(string name) =>
            name != null && ByName.TryGetValue(name, out var t) ? t : null;

        /* The type by its short name: nothing where two different types
         * share that name. */
        public static Type Short(string name)
        {
            Type one = null;
            // Every entry is scanned. One type listed under several full names still counts as
            // one, but "A.Foo" and "B.Foo" holding different types give null. No match also gives
            // null.
            foreach (var p in ByName)
            {
                if (p.Value.Name != name) continue;
                if (one != null && one != p.Value) return null;
                one = p.Value;
            }
            return one;
        }

        public static IEnumerable<KeyValuePair<string, Type>> All => ByName;

        /* Whether a value of one type may go where another is wanted: no
         * type given, the same type, a subtype, or both things in the game
         * (a game object or a component). */
        public static bool Fits(string from, string to)
        {
            // An empty name on either side means untyped and fits anything. Equal names fit
            // without a lookup.
            if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(from) || from == to) return true;
            var a = Of(from); var b = Of(to);
            // A name that was never added fits nothing except itself.
            if (a == null || b == null) return false;
            // A subtype goes where its base is wanted, such as a Rigidbody where a Component is
            // wanted, but not the other way round.
            if (b.IsAssignableFrom(a)) return true;
            // This lets a GameObject go where a Transform is wanted, and the reverse, even though
            // neither type is assignable to the other.
            return OnObject(a) && OnObject(b);
        }

        static bool OnObject(Type t) =>
            t == typeof(UnityEngine.GameObject) || typeof(UnityEngine.Component).IsAssignableFrom(t);

        /// <summary>
        /// The Ordinal comparer makes type names case-sensitive.
        /// </summary>
        static readonly Dictionary<string, Type> ByName = new Dictionary<string, Type>(StringComparer.Ordinal);
    }

    /* A graph made ready to run: its nodes, their wires and the slots
     * their values are kept in. */
    public sealed class GraphProgram
    {
        /// <summary>
        /// Holds the indices in Nodes of event nodes that are switched on, in graph order.
        /// </summary>
        internal readonly List<int> Events = new List<int>();

        public Graph Graph { get; private set; }
        /// <summary>
        /// Nodes sits in the same order as Graph.Nodes, so node i of the program is node i of the
        /// graph.
        /// </summary>
        internal CNode[] Nodes;
        /// <summary>
        /// Counts the data outputs across all nodes. Every index in a CNode's Out is below this
        /// count.
        /// </summary>
        internal int SlotCount;

        public static GraphProgram Make(Graph g, List<string> problems)
            => Make(g, problems, null, null);

        /* Null where the graph has problems, which are added to the list -
         * prefixed with the function's name where a function is made. */
        public static GraphProgram Make(Graph g, List<string> problems, string mod, GraphFunction function)
        {
            GraphNodes.Ensure();
            // The list may already hold the caller's earlier problems, so only problems added
            // after this count make the build fail.
            int First = problems.Count;
            // For a function named "Jump" this gives "Jump/". It also goes into each CNode's Id,
            // so later problems carry the same prefix.
            var where = function != null ? function.Name + "/" : "";
            foreach (var problem in GraphFile.Check(g, mod))
                problems.Add(where + problem);
            if (problems.Count > First) return null;

            var p = new GraphProgram { Graph = g, Nodes = new CNode[g.Nodes.Count] };
            var slots = new Dictionary<string, int>();

            var defs = NodeCatalog.Shapes(g, mod, null);
            // Wires name nodes by Id, and this map turns an Id into its position in both arrays.
            for (int i = 0; i < g.Nodes.Count; i++) slots[g.Nodes[i].Id] = i;

            for (int i = 0; i < g.Nodes.Count; i++)
            {
                var gn = g.Nodes[i];
                var def = defs[gn.Id];
                var cn = new CNode
                {
                    Id = where + gn.Id,
                    Def = def,
                    Role = def.Role,
                    Side = def.Side,
                    Index = i
                };
                p.Nodes[i] = cn;

                /* A node that is off passes its values through; a
                 * function's entry and return and events are not cut
                 * short. */
                bool cutShort = gn.Off && def.Id != "fn/in" && def.Id != "fn/out" && def.Role != NodeRole.Event;
                // A switched-off node runs Skipped and may run on any side.
                if (cutShort) { cn.Run = Skipped(def); cn.Side = NodeSide.Everywhere; }
                else if (def.Id.StartsWith("var/get/", StringComparison.Ordinal)
                    || def.Id.StartsWith("var/set/", StringComparison.Ordinal)
                    || def.Id.StartsWith("var/op/", StringComparison.Ordinal))
                    VarNode(cn, def.Id, g, mod, function, problems);
                else if (def.Id == "fn/in") cn.Kind = NodeKind.Entry;
                else if (def.Id == "fn/out") { cn.Kind = NodeKind.Return; }
                else if (def.Id.StartsWith("fn/", StringComparison.Ordinal)) { cn.Kind = NodeKind.Call; }
                else if (def.Id == "math/Expression") { cn.Run = GraphExpression.Runner(g, gn, def, mod, problems, cn.Id); }
                else if (def.Role == NodeRole.Event)
                {
                    // An event inside a function is an error. In a graph, the event must be one
                    // that GraphEvents can find.
                    if (function != null)
                        problems.Add(cn.Id + ": events go in a graph, not in a function");
                    else if (GraphEvents.Find(def.Id) == null)
                        problems.Add(cn.Id + ": \"" + def.Title + "\" can't be heard in this game");
                }
                else
                {
                    cn.Run = GraphNodes.Run(def.Id);
                    if (cn.Run == null) problems.Add(cn.Id + ": \"" + def.Title + "\" can't be run in this game");
                }

                /* Output slots first: exec pins are wires, and a data pin is
                 * a value. */
                var outSlots = new List<int>();
                var outEntries = new List<int>();
                var inNames = new List<string>();
                foreach (var pin in def.Pins)
                {
                    // Slots are numbered across the whole program. For example, a first node with
                    // two data outputs takes 0 and 1, and the next node's first data output takes
                    // 2. An exec output starts as -1 in Next, meaning it is not wired.
                    if (pin.Out && !pin.IsExec) outSlots.Add(p.SlotCount++);
                    else if (pin.Out) outEntries.Add(-1);
                    else if (pin.IsExec) inNames.Add(pin.Name);
                }
                cn.Out = outSlots.ToArray();
                cn.Next = outEntries.ToArray();
                cn.NextEntry = new int[outEntries.Count];
                cn.ExecIns = inNames.ToArray();

                // An event node becomes a starting point only when it is on and its Kind is still
                // Exec.
                if (def.Role == NodeRole.Event && cn.Kind == NodeKind.Exec && !gn.Off)
                    p.Events.Add(i);
            }
            // The wiring below needs every node's slots and exec entries, so any problem found so
            // far ends the build here.
            if (problems.Count > First) return null;

            /* Now the wires: the execs and the inputs, in order. */
            for (int i = 0; i < p.Nodes.Length; i++)
            {
                var cn = p.Nodes[i];
                var gn = g.Nodes[i];
                var ins = new List<GraphInput>();
                int exec = 0;
                foreach (var pin in cn.Def.Pins)
                {
                    if (pin.Out && pin.IsExec)
                    {
                        // When several wires leave one exec pin, each overwrites Next[exec], so
                        // the last wire wins.
                        foreach (var w in g.OutOf(gn.Id, pin.Name))
                        {
                            var to = p.Nodes[slots[w.To]];
                            cn.Next[exec] = to.Index;
                            // An entry name the target does not have gives -1 from IndexOf, so the
                            // wire falls back to the target's first exec input.
                            cn.NextEntry[exec] = Math.Max(0, Array.IndexOf(to.ExecIns, w.In));
                        }
                        // This advances for every exec output, wired or not, to stay in step with
                        // Next from the first pass.
                        exec++;
                    }
                    else if (!pin.Out && !pin.IsExec)
                    {
                        // A Node of -1 marks an input that takes a constant instead of a wire.
                        var input = new GraphInput { Node = -1, Pin = pin };
                        foreach (var w in g.Into(gn.Id, pin.Name))
                        {
                            var from = p.Nodes[slots[w.From]];
                            int slot = DataOut(from, w.Out);
                            // Wires from pins that are not data outputs are skipped. Among the
                            // rest, the last wire wins.
                            if (slot >= 0) { input.Node = from.Index; input.Slot = slot; }
                        }
                        if (input.Node < 0)
                        {
                            JToken jv;
                            // Uses the node's saved value for the pin, or else the pin's default.
                            // Pins in a group are read as Any, and a value that does not read
                            // becomes a problem.
                            if (!Value.Read(
                                gn.Values.TryGetValue(pin.Name, out jv) ? jv : pin.Default, pin.Group != null ? PinKind.Any : pin.Kind, out input.Const))
                                problems.Add(cn.Id + "." + pin.Name + ": \"" + pin.Shown + "\" takes " + GraphFile.Kind(pin));
                        }
                        ins.Add(input);
                    }
                }
                // In holds only data inputs, in pin order.
                cn.In = ins.ToArray();
            }
            // Each node's state is 0 for unseen, 1 for on the current path and 2 for done. Only
            // rings through pure nodes count, since exec nodes may loop. The check stops at the
            // first ring.
            var state = new byte[p.Nodes.Length];
            foreach (var n in p.Nodes)
                if (n.Role == NodeRole.Pure && Loops(p, n, state))
                {
                    problems.Add(n.Id + ": its value goes round in a ring back into itself");
                    break;
                }

            return problems.Count > First ? null : p;
        }

        /* A node that is off: each value out takes the first value in of
         * the same kind, or nothing. */
        static NodeRun Skipped(NodeDef def)
        {
            var ins = new List<PinDef>();
            var outs = new List<PinDef>();
            foreach (var pin in def.Pins)
                if (!pin.IsExec) (pin.Out ? outs : ins).Add(pin);
            var from = new int[outs.Count];
            for (int i = 0; i < outs.Count; i++)
                from[i] = ins.FindIndex(p => p.Kind == outs[i].Kind || p.Kind == PinKind.Any || outs[i].Kind == PinKind.Any);
            return s => { for (int i = 0; i < from.Length; i++) s.Out(i, from[i] >= 0 ? s.In(from[i]) : Value.Nothing); return 0; };
        }

        static int DataOut(CNode n, string pin)
        {
            // Counts the data outputs ahead of the named pin to find its place in Out. An exec pin
            // or an unknown name gives -1.
            int slot = 0;
            foreach (var p in n.Def.Pins)
                if (p.Out && !p.IsExec)
                {
                    if (p.Name == pin) return n.Out[slot];
                    slot++;
                }
            return -1;
        }

        static bool Loops(GraphProgram p, CNode n, byte[] state)
        {
            if (state[n.Index] == 2) return false;
            if (state[n.Index] == 1) return true;
            state[n.Index] = 1;
            foreach (var input in n.In)
                if (input.Node >= 0 && p.Nodes[input.Node].Role == NodeRole.Pure && Loops(p, p.Nodes[input.Node], state)) return true;
            state[n.Index] = 2;
            return false;
        }

        static int GetVar(Step s) => -1;

        /* A variable node: get, set or an operation, on a variable of the
         * graph, the mod or a thing. */
        static void VarNode(CNode n, string id, Graph g, string mod, GraphFunction function,
            List<string> problems)
        {
            string name;
            string at = null;
            // "var/op/add/score" gives the op "add" and the variable name "score".
            if (id.StartsWith("var/get/", StringComparison.Ordinal)) { name = id.Substring("var/get/".Length); }
            else if (id.StartsWith("var/set/", StringComparison.Ordinal)) { name = id.Substring("var/set/".Length); at = "set"; }
            else { int cut = id.IndexOf('/', "var/op/".Length); at = id.Substring("var/op/".Length, cut - "var/op/".Length); name = id.Substring(cut + 1); }

            var v = g.Var(name);
            n.Kind = NodeKind.Var;
            n.VarOp = at;
            n.VarKind = v.Kind;
            // A get has no op. A set has the op "set". Both a set and an op run SetVar.
            n.Run = at == null ? new NodeRun(GetVar) : (NodeRun)(SetVar);
            // A graph variable used inside a function becomes Local. The switch below still goes
            // by the variable's own scope.
            n.Scope = function != null && v.Scope == VarScope.Graph ? VarScope.Local : v.Scope;
            string why = null;
            switch (v.Scope)
            {
                case VarScope.Mod:
                    n.VarMod = mod ?? "";
                    // Declare may fill in a reason, and that reason is reported below as a
                    // problem.
                    n.Var = ModVars.Declare(mod, v, out why);
                    break;
                case VarScope.Thing:
                    n.Var = ThingVars.Declare(mod, v, out why);
                    break;
                default:
                    n.Var = g.Vars.IndexOf(v);
                    break;
            }
            if (why != null) problems.Add(n.Id + ": " + why);
        }

        /* Sets the variable to the operation's result and gives it out. A
         * thing's variable takes the thing as its first input. */
        static int SetVar(Step s)
        {
            var n = s.Node;
            int first = 0;
            var owner = new Value();
            // For a thing's variable, input 0 is the thing, and the operation's own inputs start
            // at 1.
            if (n.Scope == VarScope.Thing)
            {
                owner = s.In(first++);
                // Without a thing, a problem is reported and nothing is read or written.
                if (owner.Object == null) { s.Problem("\"" + s.Def.Title + "\" was given nobody to keep it on"); return 0; }
            }
            string op = n.VarOp;
            var kind = n.VarKind;
            var current = s.ReadVar(owner);
            // Apply gets the input offset, so it reads the operation's inputs past the thing. The
            // result is both stored and given out on output 0.
            var next = VarOps.Apply(op, kind, current, s, first);
            s.WriteVar(owner, next);
            s.Out(0, next);
            return 0;
        }
    }
}
