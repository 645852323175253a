/*
 * Turns a formula typed into one graph node into something the graph can use, in three ways.
 * Reader parses the text into a tree of Part values, within limits on length, part count and
 * nesting. Typed then walks that tree with a NameKind callback that decides each name's kind,
 * refuses yes-or-no where a number is wanted, and gathers input names in first-use order. Shape
 * uses that order to build the node's pins: the text pin, one pin per input, then "result". Runner
 * retypes the tree against those pins and returns a closure that evaluates it on each step, while
 * Expand replaces the node with ordinary math nodes wired the same way. Rename and Names work on
 * the parsed tree alone, and every problem travels as a Mistake that Parse and Type turn into a
 * message string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs
{
    /// <summary>A node that holds a whole formula in one text box. The names the text uses are its
    /// inputs, unless a graph variable has that name; the answer comes out of the "result" pin.</summary>
    public static class GraphExpression
    {
        public const string Id   = "math/Expression";
        /// <summary>
        /// TextPin names the pin that holds the formula; Shape puts it first, so input number i
        /// sits at pin 1 + i when Eval reads it.
        /// </summary>
        public const string TextPin = "expression";

        /// <summary>Limits on the length, size and nesting of an expression.</summary>
        public const int MostText   = 1000;
        /// <summary>
        /// MostText is checked on the raw text before any reading. MostParts counts every Part the
        /// Reader creates, numbers and names included. MostDepth counts only reads that go through
        /// Deeper: parentheses, unary signs, not, the right side of ^ and each function argument. A
        /// flat chain such as 1+1+1 therefore adds parts but no depth.
        /// </summary>
        public const int MostParts  = 400;
        public const int MostDepth  = 48;
        /// <summary>
        /// Only distinct input names count against MostInputs; graph variables read by name do not.
        /// </summary>
        public const int MostInputs = 16;

        /// <summary>The kinds a part of an expression can have.</summary>
        public enum Kind : byte { Int, Float, Bool }

        /// <summary>A problem found while reading or checking an expression.</summary>
        private sealed class Mistake : Exception
        {
            /// <summary>
            /// Thrown anywhere in reading or typing and caught only in Parse and Type, so its
            /// message is the reason callers see.
            /// </summary>
            public Mistake(string message) : base(message) { }
        }

        /// <summary>
        /// Number also covers true and false, stored as 1 or 0 with Truth set; Call carries its
        /// function name in Part.Name.
        /// </summary>
        internal enum Op : byte
        {
            Number, Name, Neg, Not,
            Add, Sub, Mul, Div, Rem, Pow,
            Eq, Ne, Lt, Le, Gt, Ge,
            And, Or, Call,
        }

        /// <summary>A reference to a graph variable: its scope, its index, the mod and its kind.</summary>
        internal sealed class VarRef
        {
            /// <summary>
            /// Scope can differ from the variable's own scope: inside a function graph, Ref turns
            /// the default scope into Local.
            /// </summary>
            public VarScope Scope;
            /// <summary>
            /// Ref first sets Index to the variable's position in g.Vars; for mod scope, Declare
            /// then overwrites it with the index that ModVars.Declare returns.
            /// </summary>
            public int      Index;
            /// <summary>
            /// The mod name passed in, or an empty string when that was null.
            /// </summary>
            public string   Mod;
            public PinKind  Kind;
        }

        /// <summary>Tells the kind of a name, whether it is a variable, or why it can't be used.</summary>
        internal delegate bool NameKind(string name, bool truthWanted, out Kind kind, out VarRef var, out string wrong);

        /// <summary>
        /// One node of the parsed tree. The Reader fills Op, At, Args and the literal or name
        /// fields, and Typed later fills Kind, Input and Var, so a tree must be typed before Eval
        /// or Make use it.
        /// </summary>
        internal sealed class Part
        {
            public Op Op;
            /// <summary>
            /// Number holds the literal value. Whole is set when the literal had no dot, and Truth
            /// when it came from true or false; Feed uses both to choose a bool, long or double
            /// value when unfolding.
            /// </summary>
            public double Number;
            public bool Whole, Truth;
            public string Name;
            /// <summary>
            /// Zero-based index in the text where the part begins. For names it is exactly the
            /// first letter, which Rename relies on; for binary operators it is the position before
            /// any space in front of the sign.
            /// </summary>
            public int At;
            /// <summary>
            /// Defaults to an empty array so that Places, Collect and the other walkers can loop
            /// over leaves without a null check.
            /// </summary>
            public Part[] Args = Array.Empty<Part>();

            /// <summary>On a name: which input it is, or -1.</summary>
            public int Input = -1;
            /// <summary>On a name: the variable it reads, or null for an input.</summary>
            public VarRef Var;

            /// <summary>
            /// Set by Typed; Eval reads it only for ^ and random, where an Int kind makes the
            /// result whole.
            /// </summary>
            public Kind Kind;
        }

        public static string Rename(string text, string old, string now)
        {
            // Unreadable text is returned exactly as it was.
            var root = Parse(text, out _);
            if (root == null) return text;
            var places = new List<int>();
            // Only Name parts match, and by exact ordinal comparison, so function calls and names
            // that differ in case are left alone.
            Places(root, old, places);
            // Positions are replaced from last to first, so each replacement leaves the earlier
            // positions valid even when the new name has a different length. Renaming a to bb in
            // "a + a*2" finds 0 and 4. It changes 4 first, giving "a + bb*2", then 0, giving "bb +
            // bb*2".
            places.Sort();
            var at = new StringBuilder(text);
            for (int i = places.Count - 1; i >= 0; i--) at.Remove(places[i], old.Length).Insert(places[i], now);
            return at.ToString();
        }

        private static void Places(Part p, string name, List<int> into)
        {
            // Calls are not matched here because their Op is Call, even though their Name is set
            // too.
            if (p.Op == Op.Name && p.Name == name) into.Add(p.At);
            foreach (var c in p.Args) Places(c, name, into);
        }

        /// <summary>The names the text uses.</summary>
        public static List<string> Names(string text)
        {
            var into = new List<string>();
            var root = Parse(text, out _);
            // Names come out once each, in the order a parent-first, left-to-right walk reaches
            // them. The text is not typed here, so graph variables are listed along with inputs.
            // Unreadable text gives an empty list.
            if (root != null) Collect(root, into);
            return into;
        }

        private static void Collect(Part p, List<string> into)
        {
            if (p.Op == Op.Name && !into.Contains(p.Name)) into.Add(p.Name);
            foreach (var c in p.Args) Collect(c, into);
        }

        internal static NodeDef Shape(Graph g, GraphNode n, NodeDef def, Dictionary<string, NodeDef> shapes, string mod, out string wrong)
        {
            // The formula is the node's own value when that is a JSON string; otherwise it is the
            // default of the definition's text pin.
            var text = n.Values.TryGetValue(TextPin, out var t) && t?.Type == JTokenType.String ? (string)t : (string)def.Pin(TextPin, false)?.Default;
            var root = Parse(text, out wrong);
            // On a reading or typing problem the caller gets the definition unchanged, with wrong
            // holding the reason.
            if (root == null) return def;

            var names = new List<string>();
            // Namer decides each name's kind from variables, wires, typed values and the place the
            // name is used. names receives the inputs in first-use order, and that order fixes the
            // pin order below.
            wrong = Type(root, Namer(g, n, shapes, mod), names);
            if (wrong != null) return def;

            var pins = new List<PinDef> { def.Pin(TextPin, false) };
            var kinds = new Dictionary<string, Kind>(StringComparer.Ordinal);
            // Kinds walks the whole tree, so a name used more than once keeps the kind of its last
            // occurrence in the walk.
            Kinds(root, kinds);
            // The text pin comes first, then the inputs in the order names lists them; Runner
            // depends on this when it reads input i from pin 1 + i.
            foreach (var name in names) pins.Add(new PinDef { Name = name, Kind = Pin(kinds[name]) });
            pins.Add(new PinDef { Name = "result", Kind = Pin(root.Kind), Out = true, Group = "X" });

            var shaped = def.Copy();
            shaped.Pins = pins.ToArray();
            return shaped;
        }

        /// <summary>The kind of every input name.</summary>
        private static void Kinds(Part p, Dictionary<string, Kind> into)
        {
            // Only inputs get pins, so parts that read a graph variable are skipped.
            if (p.Op == Op.Name && p.Var == null) into[p.Name] = p.Kind;
            foreach (var c in p.Args) Kinds(c, into);
        }

        /// <summary>Names while shaping: a graph variable, else the kind of what is wired in, else
        /// the kind of the value typed in, else what the place wants.</summary>
        private static NameKind Namer(Graph g, GraphNode n, Dictionary<string, NodeDef> shapes, string mod) =>
            (string name, bool truth, out Kind kind, out VarRef found, out string wrong) =>
            {
                // The lookup order matters: a graph variable with this name wins over a wire or a
                // typed value. Variables of Thing scope are passed over and treated like any other
                // name.
                wrong = null;
                found = null;
                var v = g.Var(name);
                if (v != null && v.Scope != VarScope.Thing)
                {
                    if (Numeric(v.Kind))
                    {
                        kind = Of(v.Kind);
                        found = Ref(g, v, mod);
                        return true;
                    }
                    kind = Kind.Float;
                    // A variable whose kind is not a number or a yes-or-no stops typing with this
                    // reason; the lookup does not go on to the wires.
                    wrong = "\"" + name + "\" is " + GraphFile.Kind(new PinDef { Kind = v.Kind }) + ": an expression takes numbers and yes-or-no";
                    return false;
                }

                // The first wire into this pin whose source shape has a pin of a definite kind
                // decides. Wires from nodes without a shape, and from Any pins, are passed over.
                foreach (var w in g.Into(n.Id, name))
                {
                    if (w.From != null && shapes.TryGetValue(w.From, out var source))
                    {
                        var pin = source.Pin(w.Out, true);
                        if (pin != null && pin.Kind != PinKind.Any)
                        {
                            if (Numeric(pin.Kind))
                            {
                                kind = Of(pin.Kind);
                                return true;
                            }
                            kind = Kind.Float;
                            wrong = "\"" + name + "\" is wired " + GraphFile.Kind(pin) + ": an expression takes numbers and yes-or-no";
                            return false;
                        }
                    }
                }

                // A typed value gives Bool for JSON true or false and Int for a JSON integer. Any
                // other value, a decimal included, falls through to the default below.
                if (n.Values.TryGetValue(name, out var value) && value != null)
                {
                    if (value.Type == JTokenType.Boolean) { kind = Kind.Bool; return true; }
                    if (value.Type == JTokenType.Integer) { kind = Kind.Int; return true; }
                }
                // With nothing else to go on, a name in a place that wants a yes-or-no becomes
                // Bool, and any other name becomes Float. Such places are after not, on either
                // side of and/or, or compared with a yes-or-no, so in "x and y" both names become
                // Bool pins.
                kind = truth ? Kind.Bool : Kind.Float;
                return true;
            };

        /// <summary>Names once the node is shaped: one of its input pins, else a number variable.</summary>
        private static NameKind KnownNamer(Graph g, NodeDef shaped, string mod) =>
            (string name, bool truth, out Kind kind, out VarRef found, out string wrong) =>
            {
                // The shaped pins are checked first, so an input keeps the kind it was given when
                // shaping. The text pin is excluded, so a name equal to TextPin can't read the
                // formula itself.
                wrong = null;
                found = null;
                var pin = shaped.Pin(name, false);
                if (pin != null && name != TextPin)
                {
                    kind = Of(pin.Kind);
                    return true;
                }

                // A name that is neither a pin nor a numeric variable outside Thing scope is
                // refused here, whereas Namer would have made it a new input.
                var v = g.Var(name);
                if (v != null && v.Scope != VarScope.Thing && Numeric(v.Kind))
                {
                    kind = Of(v.Kind);
                    found = Ref(g, v, mod);
                    return true;
                }
                kind = Kind.Float;
                wrong = "\"" + name + "\" is neither an input nor a number variable";
                return false;
            };

        /// <summary>
        /// Only these three pin kinds can enter an expression.
        /// </summary>
        private static bool Numeric(PinKind k) => k == PinKind.Int || k == PinKind.Float || k == PinKind.Bool;

        /// <summary>
        /// Int and Bool map across and every other kind, Any included, maps to Float.
        /// </summary>
        private static Kind Of(PinKind k) => k == PinKind.Int ? Kind.Int : k == PinKind.Bool ? Kind.Bool : Kind.Float;

        /// <summary>
        /// Inside a function graph, a variable whose scope is the enum's default value is read as
        /// Local. Index is the variable's position in g.Vars.
        /// </summary>
        private static VarRef Ref(Graph g, GraphVar v, string mod) => new VarRef
        {
            Scope = g.Function != null && v.Scope == default(VarScope) ? VarScope.Local : v.Scope,
            Index = g.Vars.IndexOf(v),
            Mod = mod ?? "",
            Kind = v.Kind,
        };

        /// <summary>
        /// The reverse of Of for the three expression kinds.
        /// </summary>
        private static PinKind Pin(Kind k) => k == Kind.Bool ? PinKind.Bool : k == Kind.Int ? PinKind.Int : PinKind.Float;

        /// <summary>What to run. A text that can't be read or checked is added to the problems and
        /// the node then does nothing.</summary>
        internal static NodeRun Runner(Graph g, GraphNode n, NodeDef shaped, string mod, List<string> problems, string id)
        {
            // The text is found the same way as in Shape: the node's string value, or else the
            // text pin's default.
            var text = n.Values.TryGetValue(TextPin, out var t) && t?.Type == JTokenType.String ? (string)t : (string)shaped.Pin(TextPin, false)?.Default;
            var root = Parse(text, out var wrong);
            if (root != null)
            {
                // Typing with a fresh input list visits names in the same order as Shape did, so
                // for the same text each input gets the Input index that Shape gave its pin.
                wrong = Type(root, KnownNamer(g, shaped, mod), new List<string>());
                // Mod variables are declared only after typing succeeds; a problem from declaring
                // is listed, but the node is still built.
                if (wrong == null) Declare(root, g, mod, problems, id);
            }
            if (root == null || wrong != null)
            {
                // A failing node still gets a runner, one that writes no output, and its problem
                // is listed under the given id.
                problems.Add(id + ": " + wrong);
                return new NodeRun(s => -1);
            }

            // The result pin kind is fixed once here, from the root's kind, outside the closure.
            var result = Pin(root.Kind);
            return new NodeRun(s =>
            {
                // The tree is walked again on every run, so inputs and variables are read fresh
                // each time.
                var value = Eval(root, s);
                // A NaN or infinite result becomes 0 first. Bool is any non-zero value, and Int is
                // floored and then clamped to the int range, so 2.7 gives 2, -2.7 gives -3 and
                // 1e12 gives int.MaxValue.
                if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
                if (result == PinKind.Bool) s.Out(0, Value.Of(value != 0));
                else if (result == PinKind.Int) s.Out(0, Value.Of((long)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Floor(value)))));
                else s.Out(0, Value.Of(value));
                return -1;
            });
        }

        private static void Declare(Part p, Graph g, string mod, List<string> problems, string id)
        {
            // Only mod-scope variables are declared; the index ModVars.Declare returns replaces
            // the one Ref took from g.Vars, and Eval reads the variable through it.
            if (p.Op == Op.Name && p.Var != null && p.Var.Scope == VarScope.Mod)
            {
                p.Var.Index = ModVars.Declare(mod, g.Var(p.Name), out var wrong);
                if (wrong != null) problems.Add(id + ": " + wrong);
            }
            foreach (var c in p.Args) Declare(c, g, mod, problems, id);
        }

        private static double Eval(Part p, Step s)
        {
            // Every kind travels as a double: a yes-or-no is 1 or 0, and any non-zero value counts
            // as yes wherever one is tested.
            switch (p.Op)
            {
                case Op.Number: return p.Number;
                case Op.Name:
                    // An input reads pin 1 + Input, skipping the text pin at 0; a variable is read
                    // through the step by scope, index and mod.
                    return p.Var == null ? s.In(1 + p.Input).Double : s.ReadVar(p.Var.Scope, p.Var.Index, p.Var.Mod).Double;
                case Op.Neg: return -Eval(p.Args[0], s);
                case Op.Not: return Eval(p.Args[0], s) == 0 ? 1 : 0;
                // And and Or use C#'s short-circuit operators, so the right side is not evaluated
                // when the left already decides, and any random call there is skipped too.
                case Op.And: return Eval(p.Args[0], s) == 0 || Eval(p.Args[1], s) == 0 ? 0 : 1;
                case Op.Or: return Eval(p.Args[0], s) == 0 && Eval(p.Args[1], s) == 0 ? 0 : 1;
                case Op.Eq: return Eval(p.Args[0], s) == Eval(p.Args[1], s) ? 1 : 0;
                case Op.Ne: return Eval(p.Args[0], s) != Eval(p.Args[1], s) ? 1 : 0;
                case Op.Lt: return Eval(p.Args[0], s) < Eval(p.Args[1], s) ? 1 : 0;
                case Op.Le: return Eval(p.Args[0], s) <= Eval(p.Args[1], s) ? 1 : 0;
                case Op.Gt: return Eval(p.Args[0], s) > Eval(p.Args[1], s) ? 1 : 0;
                case Op.Ge: return Eval(p.Args[0], s) >= Eval(p.Args[1], s) ? 1 : 0;
                case Op.Add: return Eval(p.Args[0], s) + Eval(p.Args[1], s);
                case Op.Sub: return Eval(p.Args[0], s) - Eval(p.Args[1], s);
                case Op.Mul: return Eval(p.Args[0], s) * Eval(p.Args[1], s);
                case Op.Div:
                {
                    // The divisor is evaluated first and the dividend only when the divisor is
                    // non-zero, so x / 0 gives 0 rather than infinity.
                    var under = Eval(p.Args[1], s);
                    return under != 0 ? Eval(p.Args[0], s) / under : 0;
                }
                case Op.Rem:
                {
                    // The remainder is floored against the divisor's absolute value, so it lies
                    // from 0 up to the divisor's size. -7 % 3 gives -7 - 3 * floor(-2.33) = 2, and
                    // 7 % -3 gives 7 - 3 * 2 = 1.
                    var over = Eval(p.Args[0], s);
                    var under = Math.Abs(Eval(p.Args[1], s));
                    return under != 0 ? over - under * Math.Floor(over / under) : 0;
                }
                case Op.Pow:
                {
                    // When both sides are whole the part is Int and the power is floored, so 2 ^
                    // -1 gives 0 and 2 ^ 3 gives 8; otherwise the Math.Pow value is kept.
                    var power = Math.Pow(Eval(p.Args[0], s), Eval(p.Args[1], s));
                    return p.Kind != Kind.Int ? power : Math.Floor(power);
                }
                default:
                    return Call(p, s);
            }
        }

        private static double Call(Part p, Step s)
        {
            switch (p.Name)
            {
                // Typing has already checked every argument count, so the fixed indexes here are
                // in range; min and max fold from left to right over 2 to 8 values.
                case "min":
                {
                    var least = Eval(p.Args[0], s);
                    for (int i = 1; i < p.Args.Length; i++) least = Math.Min(least, Eval(p.Args[i], s));
                    return least;
                }
                case "max":
                {
                    var most = Eval(p.Args[0], s);
                    for (int i = 1; i < p.Args.Length; i++) most = Math.Max(most, Eval(p.Args[i], s));
                    return most;
                }
                case "abs": return Math.Abs(Eval(p.Args[0], s));
                // Halves round away from zero: 2.5 gives 3 and -2.5 gives -3.
                case "round": return Math.Round(Eval(p.Args[0], s), MidpointRounding.AwayFromZero);
                case "floor": return Math.Floor(Eval(p.Args[0], s));
                case "ceil": return Math.Ceiling(Eval(p.Args[0], s));
                // clamp(value, least, most) first takes the smaller of value and most, then the
                // larger of that and least. When least is above most the answer is least, so
                // clamp(5, 10, 1) gives 10.
                case "clamp": return Math.Max(Eval(p.Args[1], s), Math.Min(Eval(p.Args[2], s), Eval(p.Args[0], s)));
                case "lerp":
                {
                    var from = Eval(p.Args[0], s);
                    // lerp(a, b, t) is a + (b - a) * t, with t not limited, so t = 2 lands past b.
                    return from + (Eval(p.Args[1], s) - from) * Eval(p.Args[2], s);
                }
                // A negative argument gives 0 instead of NaN.
                case "sqrt": return Math.Sqrt(Math.Max(0, Eval(p.Args[0], s)));
                // Angles are in degrees, so sin(90) gives 1.
                case "sin": return Math.Sin(Eval(p.Args[0], s) * Math.PI / 180);
                case "cos": return Math.Cos(Eval(p.Args[0], s) * Math.PI / 180);
                case "random":
                {
                    var least = Eval(p.Args[0], s);
                    var most = Eval(p.Args[1], s);
                    // With whole bounds both ends can come out: for a NextDouble value from 0 up
                    // to below 1, random(1, 6) gives 1 + floor(r * 6), from 1 to 6. If most is not
                    // above least the result is least. With any decimal bound the result runs from
                    // least up to most.
                    if (p.Kind == Kind.Int) return most <= least ? least : least + Math.Floor(BuiltInNodes.Dice.NextDouble() * (most - least + 1));
                    return least + BuiltInNodes.Dice.NextDouble() * (most - least);
                }
                default:
                    return 0;
            }
        }

        #region Unfolding into graph nodes

        /// <summary>Replaces the node with ordinary math nodes doing the same, wired in its place.
        /// Returns the nodes made, or null with the reason when the text can't be unfolded.</summary>
        public static List<GraphNode> Expand(Graph g, GraphNode n, string mod, out string wrong)
        {
            // Shapes are built for the whole graph before anything changes, and the node's own
            // shape gives the pins KnownNamer types against.
            var shaped = NodeCatalog.Shapes(g, mod, null).TryGetValue(n.Id, out var def) ? def : null;
            // Unlike Shape and Runner, only a string value on the node is read; without one, Parse
            // gets null and reports an empty expression.
            var root = Parse(n.Values.TryGetValue(TextPin, out var t) && t?.Type == JTokenType.String ? (string)t : null, out wrong);
            if (root == null || shaped == null) return null;

            wrong = Type(root, KnownNamer(g, shaped, mod), new List<string>());
            if (wrong != null) return null;

            var made = new List<GraphNode>();
            // feeds keeps the wires into the old node, so Feed can rewire each input to its
            // original source.
            var feeds = new List<Wire>();
            foreach (var w in g.Wires)
                if (w.To == n.Id) feeds.Add(w);

            // Building starts at depth 0 and row 0, which places the new nodes to the left of the
            // old one.
            var (node, pin) = Make(root, g, n, made, feeds, 0, 0);
            // Each wire that left the old node's result now leaves the top new node: from its
            // result pin, or from the reroute's out pin for a bare value or input.
            foreach (var w in g.Wires)
            {
                if (w.From == n.Id && w.Out == "result")
                {
                    w.From = node;
                    w.Out = pin;
                }
            }
            // Wires into the old node are removed only after Feed has copied their sources; then
            // the node itself goes.
            g.Wires.RemoveAll(w => w.To == n.Id);
            g.Nodes.Remove(n);
            return made;
        }

        private static (string node, string pin) Make(Part p, Graph g, GraphNode at, List<GraphNode> made, List<Wire> feeds, int depth, int row)
        {
            GraphNode New(string kind)
            {
                // Each new node sits 200 units further left per depth level and 90 units lower per
                // row, measured from the old node.
                var fresh = new GraphNode { Id = g.NewId(), Node = kind, X = at.X - 200 * (depth + 1), Y = at.Y + 90 * row };
                g.Nodes.Add(fresh);
                made.Add(fresh);
                return fresh;
            }

            // A root that is only a literal or an input still needs a node to carry the result, so
            // a reroute receives it on in and passes it on from out. Feed handles such leaves
            // itself, so this branch is reached only for the root.
            if (p.Op == Op.Number || p.Op == Op.Name && p.Var == null)
            {
                var reroute = New("flow/Reroute");
                Feed(p, g, at, reroute, "in", made, feeds, depth, row);
                return (reroute.Id, "out");
            }
            // A variable becomes a getter node named after it, giving its value on the value pin,
            // with nothing wired in.
            if (p.Op == Op.Name) return (New("var/get/" + p.Name).Id, "value");

            var (kindName, pins) = Node(p);
            var node = New(kindName);
            // Min and max nodes with more than two arguments get their pin count, so the pins from
            // c onward exist.
            if (pins.Length > 2 && (kindName == "math/Min" || kindName == "math/Max")) node.Pins = pins.Length;
            for (int i = 0; i < p.Args.Length && i < pins.Length; i++)
                Feed(p.Args[i], g, at, node, pins[i], made, feeds, depth + 1, row + i);
            return (node.Id, "result");
        }

        private static void Feed(Part p, Graph g, GraphNode at, GraphNode into, string pin, List<GraphNode> made, List<Wire> feeds, int depth, int row)
        {
            if (p.Op == Op.Number)
            {
                // A literal becomes a value on the pin: a bool for true or false, a long for a
                // whole number and a double otherwise, matching the kinds Typed gave.
                into.Values[pin] = p.Truth ? new JValue(p.Number != 0) : p.Whole ? new JValue((long)p.Number) : new JValue(p.Number);
                return;
            }

            if (p.Op == Op.Name && p.Var == null)
            {
                // An input that was wired on the old node is wired again from the same source; the
                // first matching wire is used.
                var feed = feeds.Find(w => w.In == p.Name);
                if (feed != null)
                {
                    g.Wires.Add(new Wire { From = feed.From, Out = feed.Out, To = into.Id, In = pin });
                    return;
                }
                // Otherwise the value typed on the old node is copied with DeepClone, so the two
                // nodes don't share one token; with no value the pin is left unset.
                if (at.Values.TryGetValue(p.Name, out var value)) into.Values[pin] = value?.DeepClone();
                return;
            }

            // Anything else becomes its own node, whose output is wired into this pin.
            var (node, output) = Make(p, g, at, made, feeds, depth, row);
            g.Wires.Add(new Wire { From = node, Out = output, To = into.Id, In = pin });
        }

        /// <summary>The math node for a part, and the pins its arguments go into.</summary>
        private static (string kind, string[] pins) Node(Part p)
        {
            var two = new[] { "a", "b" };
            var one = new[] { "value" };
            switch (p.Op)
            {
                case Op.Neg: return ("math/Negate", one);
                case Op.Not: return ("math/Not", one);
                case Op.Add: return ("math/Add", two);
                case Op.Sub: return ("math/Subtract", two);
                case Op.Mul: return ("math/Multiply", two);
                case Op.Div: return ("math/Divide", two);
                case Op.Rem: return ("math/Remainder", two);
                case Op.Pow: return ("math/Power", two);
                case Op.Eq: return ("math/Equals", two);
                case Op.Ne: return ("math/NotEquals", two);
                case Op.Lt: return ("math/Less", two);
                case Op.Le: return ("math/LessOrEqual", two);
                case Op.Gt: return ("math/Greater", two);
                case Op.Ge: return ("math/GreaterOrEqual", two);
                case Op.And: return ("math/And", two);
                case Op.Or: return ("math/Or", two);
            }

            // Any Op not matched above is a Call, chosen by its lower-cased function name.
            switch (p.Name)
            {
                case "min": case "max":
                {
                    var pins = new string[p.Args.Length];
                    // Pins are named a, b, c and so on, one per argument, up to h for eight.
                    for (int i = 0; i < pins.Length; i++) pins[i] = ((char)('a' + i)).ToString();
                    return (p.Name == "min" ? "math/Min" : "math/Max", pins);
                }
                case "abs": return ("math/Abs", one);
                case "sin": return ("math/Sin", one);
                case "cos": return ("math/Cos", one);
                case "round": return ("math/Round", one);
                case "floor": return ("math/Floor", one);
                case "ceil": return ("math/Ceil", one);
                case "sqrt": return ("math/Sqrt", one);
                case "clamp": return ("math/Clamp", new[] { "value", "least", "most" });
                case "lerp": return ("math/Lerp", new[] { "a", "b", "t" });
                // The default is reached only by random, and it picks the whole or the decimal
                // node according to the kind typing gave.
                default: return (p.Kind == Kind.Int ? "math/RandomWhole" : "math/RandomNumber", new[] { "least", "most" });
            }
        }

        #endregion

        /// <summary>The functions an expression can call.</summary>
        private static readonly string[] Functions = { "min", "max", "abs", "round", "floor", "ceil", "clamp", "lerp", "sqrt", "sin", "cos", "random" };

        #region The text read, and checked

        /// <summary>The text read into parts, or null with the reason.</summary>
        internal static Part Parse(string text, out string wrong)
        {
            wrong = null;
            // Blank text, and text longer than MostText, are refused before any reading.
            if (string.IsNullOrWhiteSpace(text)) { wrong = "an expression is empty"; return null; }
            if (text!.Length > MostText) { wrong = "an expression is at most " + MostText + " letters"; return null; }

            var read = new Reader(text);
            try
            {
                // Reading starts at Or, the lowest-precedence rule, which reaches every rule below
                // it.
                var root = read.Or();
                read.Space();
                // Anything left after one complete expression is an error at its first character,
                // so "1 2" stops at the 2.
                if (read.Pos < text.Length) throw read.Wrong("\"" + text[read.Pos] + "\" can't be in an expression here");
                return root;
            }
            catch (Mistake m)
            {
                wrong = m.Message;
                return null;
            }
        }

        /// <summary>Gives every part its kind; returns the problem, or null. The input names are
        /// gathered into inputs in the order they are first used.</summary>
        internal static string Type(Part p, NameKind names, List<string> inputs)
        {
            // Typed writes kinds, inputs and variables into the tree in place, so a tree typed
            // again with another namer is overwritten.
            try { Typed(p, names, inputs, false); return null; }
            catch (Mistake m) { return m.Message; }
        }

        /// <summary>
        /// Positions in messages count from 1.
        /// </summary>
        private static Mistake Wrong(Part p, string what) => new Mistake("at " + (p.At + 1).ToString() + ": " + what);

        /// <summary>The kind of a part; truth tells whether the place wants a yes-or-no.</summary>
        private static Kind Typed(Part p, NameKind names, List<string> inputs, bool truth)
        {
            switch (p.Op)
            {
                case Op.Number:
                    // true and false are Bool, numbers without a dot are Int, and numbers with a
                    // dot are Float, so 2 is Int and 2.0 is Float.
                    return p.Kind = p.Truth ? Kind.Bool : p.Whole ? Kind.Int : Kind.Float;

                case Op.Name:
                    // When the namer refuses a name, its reason is reported at the name's
                    // position.
                    if (!names(p.Name, truth, out var kind, out var var, out var reason)) throw Wrong(p, reason);
                    p.Var = var;
                    if (var == null)
                    {
                        // An input keeps the index of its first use, so a name used twice shares
                        // one pin; a new name beyond MostInputs stops typing.
                        p.Input = inputs.IndexOf(p.Name);
                        if (p.Input < 0)
                        {
                            if (inputs.Count >= MostInputs) throw Wrong(p, "an expression has at most " + MostInputs + " inputs");
                            inputs.Add(p.Name);
                            p.Input = inputs.Count - 1;
                        }
                    }
                    return p.Kind = kind;

                case Op.Neg:
                    // Negation keeps the kind of what it negates.
                    return p.Kind = Number(p.Args[0], names, inputs, "-");

                case Op.Not:
                    Truth(p.Args[0], names, inputs, "not");
                    return p.Kind = Kind.Bool;

                case Op.And: case Op.Or:
                    Truth(p.Args[0], names, inputs, p.Op == Op.And ? "and" : "or");
                    Truth(p.Args[1], names, inputs, p.Op == Op.And ? "and" : "or");
                    return p.Kind = Kind.Bool;

                case Op.Eq: case Op.Ne:
                {
                    // The right side wants a yes-or-no only when the left is Bool, so an otherwise
                    // unknown x becomes Bool in "flag = x" and Float in "n = x". Int and Float can
                    // be compared with each other.
                    var a = Typed(p.Args[0], names, inputs, false);
                    var b = Typed(p.Args[1], names, inputs, a == Kind.Bool);
                    if ((a == Kind.Bool) != (b == Kind.Bool)) throw Wrong(p, "a yes-or-no and a number can't be compared");
                    return p.Kind = Kind.Bool;
                }

                case Op.Lt: case Op.Le: case Op.Gt: case Op.Ge:
                    // Ordering comparisons take numbers only, so a < b < c fails: its left side a
                    // < b is Bool.
                    Number(p.Args[0], names, inputs, "comparing");
                    Number(p.Args[1], names, inputs, "comparing");
                    return p.Kind = Kind.Bool;

                case Op.Div:
                    Number(p.Args[0], names, inputs, "/");
                    Number(p.Args[1], names, inputs, "/");
                    // Division is always Float, even 4 / 2.
                    return p.Kind = Kind.Float;

                case Op.Add: case Op.Sub: case Op.Mul: case Op.Rem: case Op.Pow:
                {
                    var a = Number(p.Args[0], names, inputs, Symbol(p.Op));
                    var b = Number(p.Args[1], names, inputs, Symbol(p.Op));
                    // The part is Int only when both sides are Int: 3 * 2 and 7 % 2 are Int, and 3
                    // * 2.0 is Float.
                    return p.Kind = a == Kind.Int && b == Kind.Int ? Kind.Int : Kind.Float;
                }

                default:
                    return p.Kind = Called(p, names, inputs);
            }
        }

        private static string Symbol(Op op) => op == Op.Add ? "+" : op == Op.Sub ? "-" : op == Op.Mul ? "*" : op == Op.Rem ? "%" : "^";

        private static Kind Number(Part p, NameKind names, List<string> inputs, string what)
        {
            // The sign or function name in what goes into the message when a Bool turns up here.
            var kind = Typed(p, names, inputs, false);
            if (kind == Kind.Bool) throw Wrong(p, "a yes-or-no can't be used with " + what);
            return kind;
        }

        /// <summary>A place that wants a yes-or-no.</summary>
        private static void Truth(Part p, NameKind names, List<string> inputs, string what)
        {
            // The truth hint lets an unknown name become Bool here, but an Int or Float name is
            // still refused.
            if (Typed(p, names, inputs, true) != Kind.Bool) throw Wrong(p, what + " takes yes-or-no values (a comparison, true, false)");
        }

        private static Kind Called(Part p, NameKind names, List<string> inputs)
        {
            var n = p.Args.Length;
            // Count checks the number of arguments before any of them is typed, so the fixed
            // indexes below are in range.
            void Count(int least, int most) { if (n < least || n > most) throw Wrong(p, p.Name + " takes " + (least == most ? least.ToString() : least + " to " + most) + " values"); }

            switch (p.Name)
            {
                case "min": case "max":
                    // min and max are Int only when every argument is Int.
                    Count(2, 8);
                    bool ints = true;
                    foreach (var a in p.Args) ints &= Number(a, names, inputs, p.Name) == Kind.Int;
                    return ints ? Kind.Int : Kind.Float;

                case "abs":
                    Count(1, 1);
                    // abs keeps its argument's kind.
                    return Number(p.Args[0], names, inputs, p.Name);

                case "round": case "floor": case "ceil":
                    Count(1, 1);
                    Number(p.Args[0], names, inputs, p.Name);
                    // round, floor and ceil give Int whatever they are given.
                    return Kind.Int;

                case "clamp":
                    Count(3, 3);
                    bool whole = true;
                    foreach (var a in p.Args) whole &= Number(a, names, inputs, p.Name) == Kind.Int;
                    return whole ? Kind.Int : Kind.Float;

                case "random":
                    Count(2, 2);
                    // The non-short-circuit & makes sure both arguments are typed, so an input in
                    // the second is gathered and given a kind even when the first is Float.
                    return Number(p.Args[0], names, inputs, p.Name) == Kind.Int & Number(p.Args[1], names, inputs, p.Name) == Kind.Int ? Kind.Int : Kind.Float;

                case "lerp":
                    Count(3, 3);
                    foreach (var a in p.Args) Number(a, names, inputs, p.Name);
                    // lerp is Float even with whole arguments.
                    return Kind.Float;

                default:
                    // Only sqrt, sin and cos reach here, since the Reader refuses names outside
                    // Functions; each takes one number and gives Float.
                    Count(1, 1);
                    Number(p.Args[0], names, inputs, p.Name);
                    return Kind.Float;
            }
        }

        /// <summary>Reads the text: numbers, names, function calls, the arithmetic signs, the
        /// comparisons and and/or/not, with limits on size and nesting.</summary>
        private sealed class Reader
        {
            /// <summary>
            /// Pos is public because Parse checks, after reading, whether any text is left.
            /// </summary>
            private readonly string _s;
            public int Pos;
            /// <summary>
            /// _parts counts the parts made so far, and _depth the current nesting through Deeper.
            /// </summary>
            private int _parts, _depth;

            public Reader(string s) { _s = s; }

            public Mistake Wrong(string what) => new Mistake("at " + (Pos + 1) + ": " + what);

            private Part New(Op op, int at, params Part[] args)
            {
                if (++_parts > MostParts) throw Wrong("an expression has at most " + MostParts + " parts");
                return new Part { Op = op, At = at, Args = args };
            }

            /// <summary>
            /// Skips any character char.IsWhiteSpace accepts, not just spaces.
            /// </summary>
            public void Space() { while (Pos < _s.Length && char.IsWhiteSpace(_s[Pos])) Pos++; }

            /// <summary>Takes a sign or word if it is next; a word must not run on into a longer name.</summary>
            private bool Take(string what)
            {
                Space();
                // Signs match by ordinal comparison. A word matches only when no letter, digit or
                // underscore follows it, so "order" is read as one name and not as or followed by
                // der; "OR" is not a sign.
                if (string.Compare(_s, Pos, what, 0, what.Length, StringComparison.Ordinal) != 0) return false;
                if (char.IsLetter(what[0]) && Pos + what.Length < _s.Length && (char.IsLetterOrDigit(_s[Pos + what.Length]) || _s[Pos + what.Length] == '_')) return false;
                Pos += what.Length;
                return true;
            }

            // lowest precedence first

            public Part Or()
            {
                var left = And();
                // The loop makes chains left-associative: a or b or c becomes (a or b) or c, and
                // at records where the sign stood.
                for (int at; ;) { at = Pos; if (!Take("or") && !Take("||")) break; left = New(Op.Or, at, left, And()); }
                return left;
            }

            private Part And()
            {
                var left = Not();
                for (int at; ;) { at = Pos; if (!Take("and") && !Take("&&")) break; left = New(Op.And, at, left, Not()); }
                return left;
            }

            private Part Not()
            {
                var at = Pos;
                // not binds looser than comparisons, so "not a < b" means not (a < b). not and !
                // read another Not, so "not not x" is allowed. A ! followed by = is left for
                // Compare to read as !=.
                if (Take("not") || Peek('!') && !PeekAt(1, '=') && Take("!")) return New(Op.Not, at, Deeper(Not));
                return Compare();
            }

            private bool Peek(char c) { Space(); return Pos < _s.Length && _s[Pos] == c; }
            private bool PeekAt(int ahead, char c) => Pos + ahead < _s.Length && _s[Pos + ahead] == c;

            private Part Compare()
            {
                var left = Sum();
                for (int at; ;)
                {
                    at = Pos;
                    Op op;
                    // Longer signs are tried before their prefixes, so <= is never read as <
                    // followed by =. A single = also means equals, and ≠, <>, ≤ and ≥ are other
                    // spellings.
                    if (Take("==") || Take("=")) op = Op.Eq;
                    else if (Take("!=") || Take("≠") || Take("<>")) op = Op.Ne;
                    else if (Take("<=") || Take("≤")) op = Op.Le;
                    else if (Take(">=") || Take("≥")) op = Op.Ge;
                    else if (Take("<")) op = Op.Lt;
                    else if (Take(">")) op = Op.Gt;
                    else break;
                    // Comparisons chain from left to right as well, and typing later refuses
                    // ordering chains.
                    left = New(op, at, left, Sum());
                }
                return left;
            }

            private Part Sum()
            {
                var left = Product();
                for (int at; ;)
                {
                    at = Pos;
                    // Both the hyphen and the Unicode minus sign subtract, and Unary reads them
                    // the same way.
                    if (Take("+")) left = New(Op.Add, at, left, Product());
                    else if (Take("-") || Take("−")) left = New(Op.Sub, at, left, Product());
                    else break;
                }
                return left;
            }

            private Part Product()
            {
                var left = Unary();
                for (int at; ;)
                {
                    at = Pos;
                    // × and ÷ are read like * and /, and all three product signs bind tighter than
                    // + and -.
                    if (Take("*") || Take("×")) left = New(Op.Mul, at, left, Unary());
                    else if (Take("/") || Take("÷")) left = New(Op.Div, at, left, Unary());
                    else if (Take("%")) left = New(Op.Rem, at, left, Unary());
                    else break;
                }
                return left;
            }

            private Part Unary()
            {
                var at = Pos;
                // Unary minus binds looser than ^, because Power reads its operand: -2^2 is -(2^2)
                // = -4. A unary plus is dropped and adds no part.
                if (Take("-") || Take("−")) return New(Op.Neg, at, Deeper(Unary));
                if (Take("+")) return Deeper(Unary);
                return Power();
            }

            private Part Power()
            {
                var left = Atom();
                var at = Pos;
                // The right side of ^ is read through Unary, which makes ^ right-associative and
                // lets it carry a sign: 2^3^2 is 2^(3^2) = 512, and 2^-1 is allowed.
                return Take("^") ? New(Op.Pow, at, left, Deeper(Unary)) : left;
            }

            private Part Deeper(Func<Part> next)
            {
                // The depth is restored in finally, so it falls back after each nested read, even
                // when a Mistake passes through.
                if (++_depth > MostDepth) throw Wrong("an expression nests at most " + MostDepth + " deep");
                try { return next(); }
                finally { _depth--; }
            }

            private Part Atom()
            {
                Space();
                var at = Pos;
                if (Pos >= _s.Length) throw Wrong("the expression ends too soon");

                var c = _s[Pos];
                if (c == '(')
                {
                    Pos++;
                    var inside = Deeper(Or);
                    // An unclosed parenthesis is reported at the ( itself, not where the text
                    // ends.
                    if (!Take(")")) throw new Mistake("at " + (at + 1) + ": a ( is not closed");
                    return inside;
                }

                // A number starts with a digit, or with a dot followed by a digit, so .5 is read
                // but a lone dot is not.
                if (char.IsDigit(c) || c == '.' && Pos + 1 < _s.Length && char.IsDigit(_s[Pos + 1])) return NumberAt(at);

                if (char.IsLetter(c) || c == '_')
                {
                    while (Pos < _s.Length && (char.IsLetterOrDigit(_s[Pos]) || _s[Pos] == '_')) Pos++;
                    var word = _s.Substring(at, Pos - at);
                    // A name is letters, digits and underscores, starts with a letter or
                    // underscore, and is at most 64 long.
                    if (word.Length > 64) throw Wrong("a name is at most 64 letters");

                    // true and false are matched case-sensitively and become literal parts, not
                    // names.
                    if (word == "true" || word == "false") { var t = New(Op.Number, at); t.Truth = true; t.Number = word == "true" ? 1 : 0; return t; }
                    // The keywords can't stand as values, so a text such as "and b" stops here.
                    if (word == "and" || word == "or" || word == "not") throw new Mistake("at " + (at + 1) + ": \"" + word + "\" where a value should be");

                    // A name followed by (, even after spaces, is a call. The function name is
                    // lower-cased, so MIN(1, 2) calls min, while input names keep their case.
                    if (Peek('('))
                    {
                        var function = word.ToLowerInvariant();
                        if (Array.IndexOf(Functions, function) < 0) throw new Mistake("at " + (at + 1) + ": no function \"" + word + "\" (" + string.Join(", ", Functions) + ")");
                        // hole keeps the position of the ( for the message when the closing ) is
                        // missing.
                        var hole = Pos;
                        Pos++;
                        var args = new List<Part>();
                        // Empty parentheses give a call with no arguments, which typing then
                        // refuses by count.
                        if (!Take(")"))
                        {
                            // Each argument is a full expression, read one level deeper, with
                            // commas between arguments.
                            do { args.Add(Deeper(Or)); } while (Take(","));
                            if (!Take(")")) throw new Mistake("at " + (hole + 1) + ": a ( is not closed");
                        }
                        var call = New(Op.Call, at, args.ToArray());
                        call.Name = function;
                        return call;
                    }

                    var name = New(Op.Name, at);
                    name.Name = word;
                    return name;
                }

                throw Wrong("\"" + c + "\" can't be in an expression");
            }

            private Part NumberAt(int at)
            {
                bool dot = false;
                // Digits and at most one dot are taken, but no exponent, so reading 1e5 stops
                // before the e and Parse reports what is left.
                while (Pos < _s.Length && (char.IsDigit(_s[Pos]) || _s[Pos] == '.' && !dot)) { dot |= _s[Pos] == '.'; Pos++; }

                // The invariant culture makes the dot the decimal separator wherever the code
                // runs; a value too large to hold is refused.
                if (!double.TryParse(_s.Substring(at, Pos - at), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || double.IsInfinity(value))
                    throw new Mistake("at " + (at + 1) + ": not a number");

                var number = New(Op.Number, at);
                number.Number = value;
                // Whole is set only when no dot was read, so 2. and 2.0 are Float while 2 is Int.
                number.Whole = !dot;
                return number;
            }
        }
        #endregion
    }
}
