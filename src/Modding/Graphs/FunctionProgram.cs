using System.Collections.Generic;

namespace Modding.Graphs
{
    /// <summary>
    /// One function's program: its own nodes, and a memory of one frame's worth standing
    /// ready for the next call.
    /// 
    /// Frames are rented for a call and given back afterwards; each rented frame starts
    /// from the function's variables at their starting values.
    /// </summary>
    public sealed class FunctionProgram
    {

        public readonly string Id;
        public readonly string Mod;
        public readonly GraphFunction Function;
        internal readonly GraphProgram Program;
        internal readonly int Entry;
        /// <summary>What the program's nodes remember about a call, one slot per node.</summary>
        internal readonly Value[] Memory;
        /// <summary>
        /// Starting values of the function's variables, indexed like a frame's Vars; lists and maps
        /// here are never handed to a frame directly.
        /// </summary>
        private readonly Value[] _start;

        internal FunctionProgram(string mod, GraphFunction f, GraphProgram program, Value[] start)
        {
            Mod = mod;
            Id = NodeCatalog.FunctionId(mod, f.Name);
            Function = f;
            Program = program;
            _start = start;
            Memory = new Value[program.Nodes.Length];
            foreach (CNode n in program.Nodes)
            {
                // Entry ends up as the last Entry node found and stays 0 when there is none.
                if (n.Kind == NodeKind.Entry) Entry = n.Index;
                else if (n.Kind == NodeKind.Return && Return < 0) Return = n.Index;
            }
        }

        /// <summary>
        /// -1 when the function has no Return node. The initializer runs before the constructor
        /// body, so the constructor's Return &lt; 0 test sees -1 and keeps the first Return node
        /// found.
        /// </summary>
        internal readonly int Return = -1;

        /// <summary>Retired frames, reused between calls rather than allocated per call.</summary>
        private readonly Stack<Frame> _free = new();

        /// <summary>
        /// A frame, from the retired set or made, made ready to run from its start: its
        /// variables at their settings and its node memory swapped in.
        /// </summary>
        internal Frame Rent()
        {
            Frame f = _free.Count > 0 ? _free.Pop() : new Frame();
            f.Size(Program);
            // Each rented frame has its own node memory, cleared for this call.
            if (f.Memory == null || f.Memory == Memory || f.Memory.Length != Memory.Length) f.Memory = new Value[Memory.Length];
            else System.Array.Clear(f.Memory, 0, f.Memory.Length);
            f.Function = this;
            // The Vars array is reused when its length still matches.
            if (f.Vars == null || f.Vars.Length != _start.Length) f.Vars = new Value[_start.Length];
            for (int v = 0; v < _start.Length; v++)
            {
                // Lists and maps are copied so a call's changes never reach _start or the next
                // call; other values are assigned as they are.
                f.Vars[v] = _start[v].Held == Held.List
                    ? Value.Of(new List<Value>(_start[v].List))
                    : _start[v].Held == Held.Map
                        ? Value.Of(_start[v].Map.Copy())
                        : _start[v];
            }
            return f;
        }

        /// <summary>Retires a frame for the next call, cleared so a stale reference cannot hold a call's values.</summary>
        internal void Give(Frame f)
        {
            // Cleared so a retired frame keeps neither its caller nor this program reachable.
            f.Caller = null;
            f.Function = null;
            // At most 16 frames are kept; a frame given back beyond that is dropped.
            if (_free.Count < 16) _free.Push(f);
        }
    }
}
