using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs;

public sealed class LiveGraph
{
    public readonly Mods.Mod Mod;
    public readonly string File;
    public readonly GraphProgram Program;
    internal readonly Value[] Vars;
    internal readonly Value[] Memory;
    public bool Live { get; private set; }
    public const int MostProblems = 20;
    public Func<Address, object> Find;
    internal int Logged;
    private readonly List<Run> _free = new();
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);
    public readonly List<string> Problems = new();
    private int _sent;
    /// <summary>
    /// This starts at negative infinity so that the first call always opens a window.
    /// </summary>
    private double _sendFrom = double.NegativeInfinity;
    internal bool MaySend(double now)
    {
        // A window of one second: the first MostProblems calls in it return true and the rest
        // return false. A clock that went back opens a new window. With MostProblems at 20, a 21st
        // call at 0.4 is refused, and a call at 1.0 starts the count again.
        if (now - _sendFrom >= 1 || now < _sendFrom) { _sendFrom = now; _sent = 0; }
        return ++_sent <= MostProblems;
    }

    public LiveGraph(Mods.Mod mod, string file, GraphProgram program, List<string> problems)
    {
        Mod = mod;
        File = file;
        Program = program;
        var graph = program.Graph;
        Vars = new Value[graph.Vars.Count];
        Memory = new Value[program.Nodes.Length];
        for (int i = 0; i < graph.Vars.Count; i++)
        {
            var v = graph.Vars[i];
            // The problems list may be null, in which case nothing is reported.
            if (!Value.Start(v.Value, v.Kind, out Vars[i])) problems?.Add($"variable \"{v.Name}\" can't start as {v.Value}");
        }
        FindLocals();
    }

    public string Name => !string.IsNullOrEmpty(Program.Graph.Name) ? Program.Graph.Name : File;

    // the indices of the variables that are local, and the standing values each run's locals start at
    private int[] _locals = System.Array.Empty<int>();
    private Value[] _localStart = System.Array.Empty<Value>();

    private void FindLocals()
    {
        var kept = new List<int>();
        var list = Program.Graph.Vars;
        _localStart = new Value[list.Count];
        for (int i = 0; i < list.Count; i++) if (list[i].Scope == VarScope.Local)
        {
            kept.Add(i);
            Value.Start(list[i].Value, list[i].Kind, out _localStart[i]);
        }
        _locals = kept.ToArray();
    }

    // a fresh run's own locals: the standing values again, each list and map a new one, so two runs never write one through the other; the frame's array is reused when it has the right length
    private void StartLocals(Frame top)
    {
        int n = Program.Graph.Vars.Count;
        if (top.Locals == null || top.Locals.Length != n) top.Locals = new Value[n];
        foreach (int i in _locals)
        {
            Value v = _localStart[i];
            top.Locals[i] =
                v.Held == Held.List ? Value.Of(new List<Value>(v.List)) :
                v.Held == Held.Map ? Value.Of(v.Map.Copy()) : v;
        }
    }

    // an address stored in a value is found when it is read; in a list, each address in it is found and written back into the list
    internal Value Found(in Value v)
    {
        if (v.Held == Held.Object)
        {
            if (!(v.Ref is Address)) return v;
            return v.Found(Find);
        }
        if (v.Held != Held.List) return v;
        var list = v.List;
        // The found values are written into the list itself, so every holder of that list sees
        // them found.
        for (int i = 0; i < list.Count; i++) if (list[i].Held == Held.Object && list[i].Ref is Address) list[i] = list[i].Found(Find);
        return v;
    }

    public void Start()
    {
        if (Live) return;
        Live = true;
        foreach (var slot in Program.Events)
        {
            var node = Program.Nodes[slot];
            var ev = GraphEvents.Find(node.Def.Id);
            string key = null;
            if (ev.KeyPin != null)
            {
                for (int i = 0; i < node.In.Length; i++)
                    if (node.In[i].Pin.Name == ev.KeyPin) { var c = node.In[i].Const; key = ev.KeyIsNumber ? c.Double.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : c.Text; }
            }
            ev.Listen(this, slot, ev.KeyPin != null ? ev.KeyFor(Mod, key) : null);
        }
    }

    public void Stop()
    {
        if (!Live) return;
        Live = false;
        foreach (var slot in Program.Events) GraphEvents.Find(Program.Nodes[slot].Def.Id)?.Unlisten(this);
    }

    // the saved variables of the graph's own scope, by name; null if there are none
    public JObject SavedVars()
    {
        JObject j = null;
        var vars = Program.Graph.Vars;
        for (int i = 0; i < vars.Count; i++) if (vars[i].Saved && vars[i].Scope == VarScope.Graph)
        {
            // The object is made on the first saved variable only, so a graph without one gives null
            // rather than an empty object.
            j ??= new JObject();
            j[vars[i].Name] = Value.ToJson(in Vars[i], GraphNet.AddressOf);
        }
        return j;
    }

    // put the saved values back over the standing values
    public void RestoreSaved(JObject data)
    {
        var vars = Program.Graph.Vars;
        for (int i = 0; i < vars.Count; i++)
        {
            var v = vars[i];
            if (v.Saved && v.Scope == VarScope.Graph)
            {
                if (data != null && data.TryGetValue(v.Name, out var t) && Value.Read(t, v.Kind, out var x))
                {
                    Vars[i] = x;
                    continue;
                }
                // none saved for it: the standing value it has always started at
                if (Value.Start(v.Value, v.Kind, out var start)) Vars[i] = start;
            }
        }
    }

    // A variable, by its name, put to a value; false if there is no such one
    public bool SetVar(string name, in Value v)
    {
        var list = Program.Graph.Vars;
        int index = list.IndexOf(Program.Graph.Var(name));
        if (index < 0) return false;
        Vars[index] = v;
        return true;
    }

    // One of its variables, by its name; Nothing if it has no such one
    public Value Var(string name)
    {
        var list = Program.Graph.Vars;
        int index = list.IndexOf(Program.Graph.Var(name));
        return index < 0 ? Value.Nothing : Vars[index];
    }

    internal void Fire(int node, Value[] args, int count)
    {
        if (!Live) return;
        var n = Program.Nodes[node];
        var r = Rent();
        r.Id = ++GraphTrace.LastId;
        if (_locals.Length > 0) StartLocals(r.Top);
        // Only the first count values are set. Out pins beyond them keep the cleared slots of a
        // reset run.
        for (int i = 0; i < n.Out.Length && i < count; i++) r.Top.Slots[n.Out[i]] = args[i];
        if (GraphTrace.On) GraphTrace.Started(r, n);
        // An event with nothing after it ends its run at once and gives it back.
        if (n.Next.Length == 0 || n.Next[0] < 0) { Give(r); return; }
        r.Top.Cur = n.Next[0];
        r.Top.Entry = n.NextEntry[0];
        GraphRunner.Start(r);
    }

    private Run Rent() => _free.Count > 0 ? Pull(_free) : new Run(this);
    private static Run Pull(List<Run> list) { var r = list[^1]; list.RemoveAt(list.Count - 1); return r; }
    /// <summary>
    /// At most eight runs are pooled, and a run given back beyond that is left for the garbage
    /// collector. Reset comes first, so a pooled run holds nothing of its last one.
    /// </summary>
    internal void Give(Run r) { if (GraphTrace.On) GraphTrace.Ended(r); r.Reset(); if (_free.Count < 8) _free.Add(r); }

    // Problems: to the mod's log and to its panel, each line once and at most MostProblems of them
    public void Problem(string node, string text)
    {
        string line = (node != null ? node + ": " : "") + text;
        // Once MostProblems lines are kept, every further one is dropped, new or not. A repeat of
        // a kept line is dropped by its exact text.
        if (Problems.Count >= MostProblems || !_told.Add(line)) return;
        Problems.Add(line);
        string id = (Mod != null ? Mod.Id + " " : "") + File;
        Mod?.Problems.Add(File + " " + line);
        GraphRunner.Warn?.Invoke("[Graphs] " + id + " " + line);
    }
}
