using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Graphs;

internal sealed class Frame
{
    public GraphProgram Program;
    public Value[] Slots;
    public Value[] Scratch;
    public Value[] Vars;
    public Value[] Memory;
    // this run's local variables
    public Value[] Locals;
    // the node to run next; -1 ends this frame's path
    public int Cur = -1;
    public int Entry;
    // -1 for a fresh turn of the node; otherwise the count a pushed loop gives back to it
    public int Again = -1;
    // the loops pushed on this frame, taken up again when its path ends
    public int[] LoopNode = new int[8];
    public int[] LoopCount = new int[8];
    public int CallNode = -1; // when Function is set: the calling node's index in the caller's program - where the results go back
    public int LoopDepth;

    // A function's frame: Caller is the frame that called it, Function the program it runs
    public Frame Caller;
    public FunctionProgram Function;

    // reset this frame for a program: slots and scratch cleared, no loops, no caller
    public void Size(GraphProgram p)
    {
        Program = p;
        // Arrays whose length already fits are kept and cleared, so a reused frame allocates
        // nothing.
        if (Slots == null || Slots.Length != p.SlotCount) Slots = new Value[p.SlotCount];
        else Array.Clear(Slots, 0, Slots.Length);
        if (Scratch == null || Scratch.Length != p.Nodes.Length) Scratch = new Value[p.Nodes.Length];
        else Array.Clear(Scratch, 0, Scratch.Length);
        Cur = -1;
        Entry = 0;
        Again = -1;
        LoopDepth = 0;
        Caller = null;
        CallNode = -1;
        Function = null;
    }

    public void Push(int node, int count)
    {
        if (LoopDepth == LoopNode.Length)
        {
            // Each resize doubles the stack: 8, then 16, then 32 loops deep.
            Array.Resize(ref LoopNode, LoopDepth * 2);
            Array.Resize(ref LoopCount, LoopDepth * 2);
        }
        LoopNode[LoopDepth] = node;
        LoopCount[LoopDepth] = count;
        LoopDepth++;
    }
}

internal sealed class Run
{
    public readonly LiveGraph Graph;
    public readonly Frame Top = new(); // the graph's own frame - never made again, only reset
    public Frame At; // the function frame being run, or Top
    public int Steps;
    public double WakeAt;
    public int Id;
    public bool SkipBreak;
    public bool Stepping;
    public int Depth;      // how deep functions are called
    private int _pureDepth;
    private readonly List<Step> _steps = new();

    public Run(LiveGraph graph)
    {
        Graph = graph;
        Reset();
    }

    public void Reset()
    {
        // a run left inside a function's frames gives them back to their pool first
        for (var f = At; f != null && f != Top; f = f.Caller) f.Function?.Give(f);
        Top.Memory = Graph.Memory;
        Top.Size(Graph.Program);
        Top.Vars = Graph.Vars;
        At = Top;
        Steps = 0;
        Depth = 0;
        _pureDepth = 0;
    }

    // The step for pure work at this depth, made once and reused
    private Step StepAt(int depth)
    {
        while (_steps.Count <= depth) _steps.Add(new Step());
        return _steps[depth];
    }

    // Runs nodes until the run ends, waits, or spends its budget
    public void Go()
    {
        // Depth 0 is the flow node's step. Pure nodes worked while it runs take steps from depth 1
        // up, so they never overwrite the one in use.
        var step = StepAt(0);
        while (true)
        {
            var f = At;
            // the end of this frame's path: its pushed loop, the caller it returns to, or the end of the run
            if (f.Cur < 0)
            {
                // A pushed loop runs its node again with Again set to the pushed count and Entry
                // set to -1.
                if (f.LoopDepth > 0) { f.LoopDepth--; f.Cur = f.LoopNode[f.LoopDepth]; f.Again = f.LoopCount[f.LoopDepth]; f.Entry = -1; continue; }
                // A function path that ends without a return node gives nil for every result.
                if (f.Caller != null) { try { Return(f, null); continue; } catch (Exception e) { Fail(null, e); return; } }
                Graph.Give(this);
                return;
            }
            var n = f.Program.Nodes[f.Cur];
            if (GraphTrace.On && GraphTrace.Stops(this, f, n)) return;
            // Pure nodes count against the budget too (see Work), so it covers every node worked.
            if (++Steps > GraphRunner.Budget)
            {
                Graph.Problem(n.Id, "ran more than " + GraphRunner.Budget + " steps at once - a loop that never ends? (a Wait inside lets it go on)");
                Graph.Give(this);
                return;
            }
            int pin;
            try
            {
                if (GraphTrace.On) GraphTrace.Enter(this, f, n);
                if (n.Kind == NodeKind.Return) { Return(f, n); continue; }
                if (n.Kind == NodeKind.Call) { Call(f, n); continue; }
                step.Begin(this, f, n, f.Entry, f.Again);
                // Again applies to one turn only.
                f.Again = -1;
                // An action whose side doesn't run on this machine is skipped and leaves by its
                // first pin.
                pin = n.Role == NodeRole.Action && !GraphRunner.Allows(n.Side) ? 0 : n.Run(step);
                if (GraphTrace.On) GraphTrace.Exit(this, f, n);
            }
            catch (Exception e)
            {
                Fail(n, e);
                return;
            }
            // A stop ends the whole run, pushed loops and callers included.
            if (step.StopAsked) { Graph.Give(this); return; }
            // The node is pushed before moving on, so it runs again once the path it starts has
            // ended.
            if (step.LoopAsked >= 0) f.Push(f.Cur, step.LoopAsked);
            // A pin outside the node's outs, -1 included, ends this path.
            if (pin >= 0 && pin < n.Next.Length) { f.Cur = n.Next[pin]; f.Entry = n.NextEntry[pin]; }
            else { f.Cur = -1; f.Entry = 0; }
            // Cur is moved before waiting, so a resumed run starts at the node after the wait.
            if (step.WaitAsked >= 0)
            {
                WakeAt = GraphRunner.Time + step.WaitAsked;
                if (GraphTrace.On) GraphTrace.Waits(this, step.WaitAsked);
                GraphRunner.Wait(this);
                return;
            }
        }
    }

    private void Fail(CNode n, Exception e)
    {
        string text;
        if (e is BudgetSpent) text = "ran more than " + GraphRunner.Budget + " steps at once - a loop that never ends?";
        else if (e is CallsTooDeep) text = "functions called one another more than " + GraphRunner.MostCalls + " deep - one that calls itself without end?";
        else if (e is Graphs.GraphFail) text = e.Message;
        else text = "\"" + (n != null ? n.Def.Title : "the function") + "\" failed - " + e.Message;
        Graph.Problem(n?.Id, text);
        if (GraphTrace.On) GraphTrace.Failed(this, At, n, text);
        Graph.Give(this);
    }

    private void Call(Frame f, CNode n)
    {
        var fp = Callee(n);
        var g = Enter(f, n, fp);
        var e = fp.Program.Nodes[fp.Entry];
        g.Cur = e.Next.Length > 0 ? e.Next[0] : -1;
        g.Entry = e.Next.Length > 0 ? e.NextEntry[0] : 0;
        At = g;
    }

    // The pins are read in the caller; the function's frame is rented and its parameters set
    private Frame Enter(Frame f, CNode n, FunctionProgram fp)
    {
        // This is checked before renting, so nothing needs giving back. With MostCalls at 64, the
        // 65th nested call fails.
        if (Depth >= GraphRunner.MostCalls) throw new CallsTooDeep();
        var entry = fp.Program.Nodes[fp.Entry];
        var g = fp.Rent();
        try
        {
            // Arguments are pulled in the caller's frame. If one throws, the rented frame goes
            // back before the exception goes on.
            for (int i = 0; i < n.In.Length && i < entry.Out.Length; i++) g.Slots[entry.Out[i]] = Pull(f, ref n.In[i]);
        }
        catch
        {
            fp.Give(g);
            throw;
        }
        g.Caller = f;
        // Cur is the call node here, and Return reads its outs and its next pin from it.
        g.CallNode = f.Cur;
        Depth++;
        return g;
    }

    // The function's results go to the calling node's own out pins - nil where it gave fewer - its frame goes back to the pool, and the caller goes on after the call
    private void Return(Frame f, CNode ret)
    {
        var caller = f.Caller;
        var call = caller.Program.Nodes[f.CallNode];
        for (int i = 0; i < call.Out.Length; i++)
            caller.Slots[call.Out[i]] = ret != null && i < ret.In.Length ? Pull(f, ref ret.In[i]) : Value.Nothing;
        f.Function.Give(f);
        Depth--;
        At = caller;
        caller.Cur = call.Next.Length > 0 ? call.Next[0] : -1;
        caller.Entry = call.Next.Length > 0 ? call.NextEntry[0] : 0;
    }

    private static FunctionProgram Callee(CNode n)
    {
        // A found program is kept on the node, while a missing one is looked up again on every
        // call.
        return n.Callee ?? (n.Callee = GraphFunctions.Program(n.Def.Id))
            ?? throw new GraphFail("\"" + n.Def.Title + "\" is not loaded");
    }

    // a local is read from the frame's own variables in a function, from the run's locals otherwise (nil if it has none)
    internal Value ReadVar(Frame f, CNode n, in Value whose) => ReadVar(f, n.Scope, n.Var, n.VarMod, in whose);

    internal Value ReadVar(Frame f, VarScope scope, int index, string mod, in Value whose)
    {
        switch (scope)
        {
            case VarScope.Local: return f.Function != null ? f.Vars[index] : f.Locals != null && index < f.Locals.Length ? f.Locals[index] : Value.Nothing;
            case VarScope.Mod: return ModVars.Get(mod, index);
            case VarScope.Thing: return ThingVars.Get(index, whose.Object);
            default: return f.Vars[index];
        }
    }

    internal void WriteVar(Frame f, CNode n, in Value whose, in Value v)
    {
        switch (n.Scope)
        {
            case VarScope.Local: if (f.Function != null) f.Vars[n.Var] = v; else if (f.Locals != null && n.Var < f.Locals.Length) f.Locals[n.Var] = v; break;
            case VarScope.Mod: ModVars.Set(n.VarMod, n.Var, in v); break;
            case VarScope.Thing: ThingVars.Set(n.Var, whose.Object, in v); break;
            default: f.Vars[n.Var] = v; break;
        }
    }

    // The value in a pin: its constant - an address in it is found when it is read and kept found - or its carrier's slot, worked first if the carrier is pure
    public Value Pull(Frame f, ref GraphInput input)
    {
        // The found value replaces the constant on the node, so every later read of this pin gets
        // it already found.
        if (input.Node < 0) { var c = input.Const; if (c.Held == Held.Object || c.Held == Held.List) input.Const = Graph.Found(in c); return input.Const; }
        var carrier = f.Program.Nodes[input.Node];
        // A pure carrier is worked on every pull. Any other carrier's slot is read as its last
        // turn left it.
        if (carrier.Role == NodeRole.Pure) Work(f, carrier);
        return f.Slots[input.Slot];
    }

    private void Work(Frame f, CNode n)
    {
        // This throws rather than returns so it unwinds out of nested pulls to Go, which reports
        // it.
        if (++Steps > GraphRunner.Budget) throw new BudgetSpent();
        if (n.Kind == NodeKind.Var)
        {
            var whose = n.Scope == VarScope.Thing && n.In.Length > 0 ? Pull(f, ref n.In[0]) : default;
            var v = ReadVar(f, n, in whose);
            // an address stored there is found when it is read, and written back unless it is a thing's
            if (v.Held == Held.Object || v.Held == Held.List) { v = Graph.Found(in v); if (n.Scope != VarScope.Thing) WriteVar(f, n, in whose, in v); }
            f.Slots[n.Out[0]] = v;
            if (GraphTrace.On) GraphTrace.Worked(this, f, n);
            return;
        }
        if (n.Kind == NodeKind.Call) { PureCall(f, n); return; }
        if (n.Kind == NodeKind.Return) return; // a return makes no value
        // Each nested pure node gets its own step, so a pure input pulled mid-node leaves the
        // outer node's step intact.
        _pureDepth++;
        var step = StepAt(_pureDepth);
        try
        {
            step.Begin(this, f, n, 0, -1);
            n.Run(step);
            if (GraphTrace.On) GraphTrace.Worked(this, f, n);
        }
        finally { _pureDepth--; }
    }

    // A call read as a value: the results are read from the function's return node (nil if it has none)
    private void PureCall(Frame f, CNode n)
    {
        var fp = Callee(n);
        var g = Enter(f, n, fp);
        // Depth and the rented frame are put back even if a pull throws, undoing Enter.
        try
        {
            // With no return node, every result is nil.
            var ret = fp.Return >= 0 ? fp.Program.Nodes[fp.Return] : null;
            for (int i = 0; i < n.Out.Length; i++)
                f.Slots[n.Out[i]] = ret != null && i < ret.In.Length ? Pull(g, ref ret.In[i]) : Value.Nothing;
            if (GraphTrace.On) GraphTrace.Worked(this, f, n);
        }
        finally { Depth--; fp.Give(g); }
    }
}

internal sealed class BudgetSpent : Exception { }
internal sealed class CallsTooDeep : Exception { }
internal sealed class GraphFail : Exception { public GraphFail(string message) : base(message) { } }

// one node of a compiled graph, ready for the runner to give it a turn
internal sealed class CNode
{
    public string Id;
    public Graphs.NodeDef Def;
    public Graphs.NodeRun Run;
    public NodeRole Role;
    public NodeSide Side;
    public NodeKind Kind;
    public int Index;
    public int Var = -1;
    public VarScope Scope;
    public string VarOp;
    public string VarMod;
    public PinKind VarKind;
    public FunctionProgram Callee;
    public GraphInput[] In;
    public int[] Out;
    public int[] Next; // per out pin, the node it leads to (-1 for none)
    public int[] NextEntry; // per out pin, the entry of the node it leads to
    public string[] ExecIns;
}
