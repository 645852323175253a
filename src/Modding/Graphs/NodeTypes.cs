using System.Collections.Generic;

namespace Modding.Graphs
{
    /// <summary>Where a node's action runs: on this machine's player, on the one that decides, or everywhere.</summary>
    public enum NodeSide
    {
        None,
        Local,
        Authority,
        Everywhere,
        Thing,
    }

    /// <summary>What a node is to the runner: where runs start, what they do, values worked on demand, and branches.</summary>
    public enum NodeRole
    {
        Entry,
        Event,
        Action,
        Pure,
        Flow,
    }

    /// <summary>Where a graph variable lives.</summary>
    public enum VarScope
    {
        Graph,
        Local,
        Mod,
        Save,
        Thing,
        World,
    }

    /// <summary>How the runner treats a compiled node: run it, read or write a variable, call a function, or a function's entry and return.</summary>
    public enum NodeKind
    {
        Exec,
        Var,
        Call,
        Return,
        Entry,
    }

    /// <summary>A node's work for one turn. It answers the exec out pin to leave by; outside the outs ends the path.</summary>
    public delegate int NodeRun(Step s);

    /// <summary>The pin a NodeRun leaves by.</summary>
    public static class Next
    {
        /// <summary>On by the first out.</summary>
        public const int Continue = 0;

        /// <summary>No way on: the path ends here (what a value node answers).</summary>
        public const int Back = -1;
    }

    /// <summary>One kind for all the given wires of a wildcard node, or why they can't go together (null when they can).</summary>
    public delegate string WildRule(List<PinDef> given, out PinKind kind, out string type);

    /// <summary>One data input of a compiled node: the node and slot it reads, or, with Node below 0, its constant.</summary>
    public struct GraphInput
    {
        public int Node;
        public int Slot;
        public PinDef Pin;
        public Value Const;
    }

    /// <summary>How a traced run stands.</summary>
    public enum RunState
    {
        Running,
        Waiting,
        Paused,
        Done,
        Failed,
    }

    /// <summary>What a debugger is told about.</summary>
    public enum TraceKind
    {
        Started,
        Enter,
        Exit,
        Value,
        Wrote,
        Waits,
        Paused,
        Changed,
        Failed,
        Ended,
    }

    /// <summary>One thing a debugger hears from GraphTrace.</summary>
    public struct TraceEvent
    {
        public int Run;
        public LiveGraph Graph;
        public TraceKind Kind;
        public string Pin;
        public Value Value;
        public string Text;
        public double Time;
        public int Steps;
        public string Mod;
        public string File;
        public string Function;
        public string Node;
    }
}
