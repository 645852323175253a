using System;
using System.Collections.Generic;
using Modding.Graphs;
using Player;

namespace Modding.Brains
{
    /// <summary>
    /// One function from a mod, with the argument wiring an ask needs baked into
    /// a graph of its own, built once and fired again and again with the asker to hand.
    ///
    /// The wiring is <c>brain/host/Go -> the function -> brain/host/Done</c>. A pure
    /// function is not wired into the flow; only its data is.
    /// </summary>
    public sealed class BrainCall
    {
        /// <summary>
        /// The host graph starts at the Go node and ends at the Done node. Done reaching its end is
        /// what counts as an answer.
        /// </summary>
        public const string Go = "brain/host/Go"; public const string Done = "brain/host/Done";

        /// <summary>The most arguments an ask can carry.</summary>
        public const int Most = 4;

        public readonly string Function;
        public readonly FunctionProgram Program;
        private readonly LiveGraph _host;
        private readonly int _go;
        private readonly Value[] _args = new Value[Most];
        /// <summary>
        /// Shared by every call and cleared at each ask. The caller must read it straight after
        /// Call returns. Make rejects functions with more than four outputs, so wires r0 to r3
        /// always have a slot here.
        /// </summary>
        internal static readonly Value[] Results = new Value[4];

        /// <summary>
        /// Set when an ask came back, back into the call that fired it.
        /// </summary>
        internal static bool Finished;

        private BrainCall(string function, FunctionProgram program, LiveGraph host, int go)
        { Function = function; Program = program; _host = host; _go = go; }

        /// <summary>The host graph itself.</summary>
        public LiveGraph Host => _host;

        /// <summary>Asks taken.</summary>
        public int Calls;

        /// <summary>The asks the function said nothing to.</summary>
        public int Unfinished;

        /// <summary>
        /// Returns null, with why added to <paramref name="problems"/>, when the function is
        /// missing, takes fewer than <paramref name="inputs"/> or more than <see cref="Most"/>
        /// inputs, returns more than four outputs, or its host graph does not compile.
        /// </summary>
        public static BrainCall Make(Mods.Mod mod, string functionId, int inputs, List<string> problems)
        {
            FunctionProgram p = GraphFunctions.Program(functionId);
            if (p == null) { problems.Add($"no function \"{functionId}\" loaded"); return null; }
            GraphFunction f = p.Function;
            // The function must take at least the inputs the brain supplies and no more than Most.
            // Outputs are capped at the four Results slots.
            if (f.Inputs.Count < inputs || f.Inputs.Count > Most || f.Outputs.Count > 4)
            {
                problems.Add($"\"{functionId}\" takes {f.Inputs.Count} inputs, the brain gives {inputs}");
                return null;
            }
            Graph g = new Graph { Name = "brain host " + functionId };
            g.Nodes.Add(new GraphNode { Id = "go", Node = Go });
            g.Nodes.Add(new GraphNode { Id = "call", Node = functionId });
            g.Nodes.Add(new GraphNode { Id = "done", Node = Done });
            // A pure function has no flow pins. Go flows straight to Done, and the function's
            // outputs are still pulled through the data wires.
            if (f.Pure) g.Wires.Add(new Wire { From = "go", Out = "then", To = "done", In = "in" });
            else
            {
                g.Wires.Add(new Wire { From = "go", Out = "then", To = "call", In = "in" });
                g.Wires.Add(new Wire { From = "call", Out = "then", To = "done", In = "in" });
            }
            // Input i is fed from go's a{i}. a0 carries the asking mind and a1 the second
            // argument.
            for (int i = 0; i < f.Inputs.Count; i++)
                g.Wires.Add(new Wire { From = "go", Out = "a" + i, To = "call", In = f.Inputs[i].Name });
            for (int i = 0; i < f.Outputs.Count; i++)
                g.Wires.Add(new Wire { From = "call", Out = f.Outputs[i].Name, To = "done", In = "r" + i });

            List<string> compile = new List<string>();
            GraphProgram built = GraphProgram.Make(g, compile, null, null);
            if (built == null)
            {
                foreach (string m in compile) problems.Add($"{functionId}: {m}");
                return null;
            }
            LiveGraph host = new LiveGraph(mod, "brain:" + functionId, built, compile);
            host.Find = a => GraphEngine.Find(mod, a);
            host.Start();
            // The go node is the first one added, and 0 is the index passed to Fire.
            return new BrainCall(functionId, p, host, 0);
        }

        /// <summary>
        /// Takes the ask: shows the function who is deciding and what <paramref name="a1"/> is,
        /// fires the host, and reports whether an ask came back. The results are left where
        /// the caller reads them.
        /// </summary>
        public bool Call(INpcMind who, in Value a1, int count)
        {
            // Start comes first so that a nested ask fired from inside this one sees a depth above
            // 1 and is not timed twice.
            long budget = BrainCost.Start();
            _args[0] = Value.Obj(who);
            _args[1] = a1;
            Calls++;
            // A nested ask clears and sets Finished on its own. The outer value is saved and
            // restored so each call reports only its own Done.
            bool prev = Finished;
            Finished = false;
            // Cleared so that a call which never reaches Done reads Nothing, not the previous
            // ask's answers.
            for (int i = 0; i < Results.Length; i++) Results[i] = Value.Nothing;
            // Stop runs in finally so the timing depth stays balanced even if Fire throws.
            try { _host.Fire(_go, _args, count); }
            finally { BrainCost.Stop(who, budget); }
            bool asked = Finished;
            Finished = prev;
            if (!asked) Unfinished++;
            // The host's argument slots go back to nothing instead of holding this mind.
            _args[0] = _args[1] = Value.Nothing;
            return asked;
        }

        /// <summary>Asks with the doing flag. A score that did not answer is 0.</summary>
        public float Score(INpcMind who, bool running) { var f = Value.Of(running); return Call(who, f, 2) ? Number(Results[0]) : 0f; }

        /// <summary>Asks with nothing to say about itself. A want that did not answer is 0.</summary>
        public float Want(INpcMind who) { return Call(who, Value.Nothing, 1) ? Number(Results[0]) : 0f; }

        /// <summary>Asks with nothing to say about itself. One that did not answer is no.</summary>
        public bool Yes(INpcMind who) { return Call(who, Value.Nothing, 1) && Results[0].Bool; }

        /// <summary>Asks with nothing to say about itself. One that did not answer is 0.</summary>
        public int Whole(INpcMind who) { return Call(who, Value.Nothing, 1) ? Results[0].Int : 0; }

        /// <summary>Asks which block now is. One that did not answer, or did not answer with a block, is none.</summary>
        public int Block(INpcMind who, float hour)
        { Value f = Value.Of(hour); return Call(who, f, 2) && !Results[0].IsNothing ? Results[0].Int : -1; }

        /// <summary>Asks about a situation code. One that did not answer falls through; an empty answer is empty text.</summary>
        public string Words(INpcMind who, string situation)
        { Value f = Value.Of(situation); return Call(who, f, 2) ? (Results[0].IsNothing ? "" : Results[0].Text) : situation; }

        /// <summary>Says nothing and answers nothing: one fire and the way back. Whether an answer finished is counted.</summary>
        public void Run(INpcMind who) { Call(who, Value.Nothing, 1); }

        /// <summary>
        /// A NaN answer, for example 0/0 in a graph, becomes 0 so that scores still compare.
        /// </summary>
        private static float Number(in Value v) { float n = v.Float; return float.IsNaN(n) ? 0f : n; }
    }
}
