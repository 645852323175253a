/*
 * Registers the game's built-in graph nodes into a NodeKit: flow control, maths and comparison,
 * logic, chance, positions and colours, text, lists, maps, and the graph's own events, signals,
 * log lines and checks. Each node is a definition paired with a run over a Step, which reads
 * inputs, writes outputs with Out and returns the exec way to go on by, or -1 for none; every pure
 * node returns -1. Loop nodes keep their progress through Again, Loop and Scratch, fixing their
 * bounds or items on the first entry, while Do once, Gate and Flip flop keep state between entries
 * in Memory. The maths nodes fold any number of inputs through Apply, Number and Whole, which turn
 * NaN and infinity into 0 and clamp whole results to the int range; Arith2 offers the same rules
 * to other code. The public statics Dice, Say and Checked can be replaced from outside, and the
 * Started, Signalled and Timer objects back the event nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Random = System.Random;

namespace Modding.Graphs
{
    /// <summary>
    /// The nodes the game gives every graph: flow, maths, logic, texts,
    /// lists, maps and the graph's own events.
    /// </summary>
    public static partial class BuiltInNodes
    {
        /// <summary>
        /// Category names passed to each node definition; the map nodes pass theirs, "Maps", as a
        /// literal.
        /// </summary>
        private const string FlowCat = "Flow";
        private const string MathsCat = "Maths";
        private const string LogicCat = "Logic";
        private const string RandomCat = "Random";
        private const string VectorCat = "Positions";
        private const string TextCat = "Text";
        private const string ListCat = "Lists";
        private const string GraphCat = "Graph";
        /// <summary>
        /// Shorthand for NodeSide.Everywhere, the side given to each flow, action and event node
        /// here.
        /// </summary>
        private const NodeSide Every = NodeSide.Everywhere;
        public const int SequenceWays = 5;
        /// <summary>
        /// Count of numbered Switch ways, is0 to is4; the Other way follows them at index
        /// SwitchWays, so Switch returns 5 for any value outside 0 to 4.
        /// </summary>
        public const int SwitchWays = 5;
        /// <summary>
        /// Cap on list length enforced by Add to list, and the key count named in Put in map's
        /// problem when the map's Set refuses a key.
        /// </summary>
        public const int MostItems = 100000;
        /// <summary>
        /// Cap on log lines per graph, counted in the graph's Logged: the call that reaches it
        /// reports a problem instead of writing, and later calls are dropped.
        /// </summary>
        public const int MostLines = 1000;

        /// <summary>
        /// Called by every Check that run, pass or fail, with the graph, the what text and whether
        /// the condition held; when null, no one is told.
        /// </summary>
        public static Action<LiveGraph, string, bool> Checked;
        #region catalogue

        /// <summary>
        /// Registers the flow nodes. Each run returns the index among the node's exec outputs to go
        /// on by, counted apart from data outputs, or -1 to go on by none; s.Out indexes count data
        /// outputs only.
        /// </summary>
        public static void Flow(NodeKit kit)
        {
            // A true condition takes way 0 (true), a false one way 1 (false).
            kit.Add(GraphNodes.Def("flow/Branch", "Branch", FlowCat,
                NodeRole.Flow, Every, true, "Goes on one way or the other",
                GraphNodes.ExecIn(), GraphNodes.In("condition", PinKind.Bool),
                GraphNodes.ExecOut("true"), GraphNodes.ExecOut("false")), s => s.Bool(0) ? 0 : 1);
            // A pure pass-through with one wild input and one wild output, shown in short as a
            // dot.
            var bend = GraphNodes.Def("flow/Reroute", "Reroute", FlowCat,
                NodeRole.Pure, Every, false, "A bend in a wire: what goes in comes out",
                Wild("in"), Wild("out", true));
            bend.Compact = "•";
            kit.Add(bend, s =>
            {
                // With no input counted, output 0 is left unwritten; either way the node picks no
                // exec way.
                if (s.Inputs > 0)
                {
                    s.Out(0, s.In(0));
                }

                return 0;
            });
            // Starts with two then ways; Grows "then" lets it gain more, and Sequence reads the
            // count through s.Ways.
            var sequence = GraphNodes.Def("flow/Sequence", "Sequence", FlowCat, NodeRole.Flow, Every,
                true, "Does each way in turn, the next when the one before is done",
                GraphNodes.ExecIn(),
                GraphNodes.ExecOut("then1", "1"), GraphNodes.ExecOut("then2", "2"));
            sequence.Grows = "then";
            kit.Add(sequence, Sequence);
            // Exec outputs are body (0) and done (1); data outputs are item (0) and index (1),
            // which ForEach writes by those indexes.
            kit.Add(GraphNodes.Def("flow/ForEach", "For each", FlowCat, NodeRole.Flow, Every, true,
                "Does the body once for every item of a list",
                GraphNodes.ExecIn(), GraphNodes.In("list", PinKind.List),
                GraphNodes.ExecOut("body", "Loop body"), GraphNodes.Out("item", PinKind.Any),
                GraphNodes.Out("index", PinKind.Int), GraphNodes.ExecOut("done", "Done")), ForEach);
            // first and last are both inclusive, so the defaults 0 and 9 run the body ten times.
            kit.Add(GraphNodes.Def("flow/For", "For", FlowCat, NodeRole.Flow, Every, true,
                "Does the body once for every whole number from first to last",
                GraphNodes.ExecIn(), GraphNodes.In("first", PinKind.Int, 0),
                GraphNodes.In("last", PinKind.Int, 9),
                GraphNodes.ExecOut("body", "Loop body"), GraphNodes.Out("index", PinKind.Int),
                GraphNodes.ExecOut("done", "Done")), For);
            // The condition is read again on every entry, so something the body does must change
            // it for the loop to end.
            kit.Add(GraphNodes.Def("flow/While", "While", FlowCat, NodeRole.Flow, Every, false,
                "Does the body again and again while the condition holds",
                GraphNodes.ExecIn(), GraphNodes.In("condition", PinKind.Bool),
                GraphNodes.ExecOut("body", "Loop body"), GraphNodes.ExecOut("done", "Done")), While);
            // Hands the seconds to s.Wait and returns way 0, the then way.
            kit.Add(GraphNodes.Def("flow/Wait", "Wait", FlowCat, NodeRole.Flow, Every, true,
                "Waits so many seconds of the game's time, then goes on",
                GraphNodes.ExecIn(), GraphNodes.In("seconds", PinKind.Float, 1f), GraphNodes.ExecOut("then")), s =>
            {
                s.Wait(s.Float(0));
                return 0;
            });
            // Exec input 0 is the main entry and input 1 is Reset; DoOnce tells them apart by
            // s.Entry.
            kit.Add(GraphNodes.Def("flow/DoOnce", "Do once", FlowCat, NodeRole.Flow, Every, true,
                "Goes on the first time only, until reset",
                GraphNodes.ExecIn(), GraphNodes.ExecIn("reset", "Reset"), GraphNodes.ExecOut("then")), DoOnce);
            // Exec inputs in order are enter (0), open (1), close (2) and toggle (3); Gate
            // switches on that index.
            kit.Add(GraphNodes.Def("flow/Gate", "Gate", FlowCat, NodeRole.Flow, Every, false,
                "Lets the run through while open",
                GraphNodes.ExecIn("enter", "Enter"), GraphNodes.ExecIn("open", "Open"),
                GraphNodes.ExecIn("close", "Close"), GraphNodes.ExecIn("toggle", "Toggle"),
                GraphNodes.In("startClosed", PinKind.Bool, false), GraphNodes.ExecOut("exit", "Exit")), Gate);
            // isA is written on every entry with the way taken: true with A, false with B.
            kit.Add(GraphNodes.Def("flow/FlipFlop", "Flip flop", FlowCat, NodeRole.Flow, Every, false,
                "Goes one way, then the other, by turns",
                GraphNodes.ExecIn(), GraphNodes.ExecOut("a", "A"), GraphNodes.ExecOut("b", "B"),
                GraphNodes.Out("isA", PinKind.Bool, null, null, "Is A")), FlipFlop);
            // NextDouble gives 0 up to but not including 1, scaled by 100: with percent 50 the yes
            // way is taken when the roll is under 50, percent 0 never takes it and 100 or more
            // always does.
            kit.Add(GraphNodes.Def("flow/Chance", "Chance", FlowCat, NodeRole.Flow, Every, true,
                "Goes the first way so many times in a hundred",
                GraphNodes.ExecIn(), GraphNodes.In("percent", PinKind.Float, 50f),
                GraphNodes.ExecOut("yes", "Yes"), GraphNodes.ExecOut("no", "No")),
                s => Dice.NextDouble() * 100 < s.Float(0) ? 0 : 1);
            // Builds the Switch pins: exec in, the value, then is0 to is4 labelled 0 to 4, then
            // Other, so Other is exec way 5.
            var ways = new List<PinDef> { GraphNodes.ExecIn(), GraphNodes.In("value", PinKind.Int) };
            for (var i = 0; i < SwitchWays; i++)
            {
                ways.Add(GraphNodes.ExecOut("is" + i, i.ToString(CultureInfo.InvariantCulture)));
            }
            ways.Add(GraphNodes.ExecOut("other", "Other"));
            kit.Add(GraphNodes.Def("flow/Switch", "Switch", FlowCat, NodeRole.Flow, Every,
                false, "Goes the way of the number, else Other", ways.ToArray()), s =>
            {
                // A value of 3 goes by way 3; -1 or 7 go by way SwitchWays, the Other way.
                var way = s.Int(0);
                return way < 0 || way >= SwitchWays ? SwitchWays : way;
            });
            // Calls s.Stop and returns -1, so no exec output follows.
            kit.Add(GraphNodes.Def("flow/Stop", "Stop", FlowCat, NodeRole.Flow, Every, false,
                "Ends the run here, loops and sequences too", GraphNodes.ExecIn()), s =>
            {
                s.Stop();
                return -1;
            });
        }

        /// Goes each way in turn, looping back until the last one.
        private static int Sequence(Step s)
        {
            // Again is below 0 on first entry, else the turn last passed to Loop, so has is the
            // way to take now: with three ways, successive entries take 0, 1 and 2.
            var has = s.Again < 0 ? 0 : s.Again + 1;
            // Reached when there are no ways at all; the node then goes on by none.
            if (has >= s.Ways)
            {
                return -1;
            }

            // Every way but the last asks to come back; the last never calls Loop, so the node is
            // finished once that way has run.
            if (has < s.Ways - 1)
            {
                s.Loop(has);
            }

            return has;
        }

        /// Walks the list as it was when it began, one item a turn.
        private static int ForEach(Step s)
        {
            // The items are copied into Scratch on first entry, so a body that changes the list
            // does not change the walk.
            if (s.Again < 0)
            {
                // A missing list is walked as an empty one and goes straight to done.
                var start = s.In(0).List;
                s.Scratch = Value.Of(start == null ? new List<Value>() : new List<Value>(start));
            }
            // The turn passed to Loop is the index just visited, so the next index is one more.
            var at = s.Again < 0 ? 0 : s.Again + 1;
            var items = s.Scratch.List;
            // Done is exec way 1, reached at once for an empty list.
            if (items == null || at >= items.Count)
            {
                return 1;
            }

            // item is data output 0 and index is data output 1.
            s.Out(0, items[at]);
            s.Out(1, Value.Of(at));
            // Loop(at) brings the node back, with Again equal to at, once the body has finished.
            s.Loop(at);
            return 0;
        }

        /// Counts from first to last, both read once when it begins.
        private static int For(Step s)
        {
            // Loop takes no negative count, so the turn is counted from first rather than passed
            // as the number itself.
            if (s.Again < 0)
            {
                // Scratch holds [first, last], read once, so whatever feeds the pins during the
                // body cannot move the bounds.
                s.Scratch = Value.Of(new List<Value> { Value.Of(s.Int(0)), Value.Of(s.Int(1)) });
            }
            var ends = s.Scratch.List;
            var turn = s.Again < 0 ? 0 : s.Again + 1;
            // Computed as a long. With first 3 and last 5, turns 0, 1 and 2 give 3, 4 and 5, and
            // turn 3 gives 6, which is past last and goes to done; if first is above last the body
            // never runs.
            long index = (long)ends[0].Int + turn;
            if (index > ends[1].Int)
            {
                return 1;
            }

            s.Out(0, Value.Of(index));
            s.Loop(turn);
            return 0;
        }

        /// Goes on the first time only; the reset way lets it through again.
        private static int DoOnce(Step s)
        {
            // Entry 1 is Reset: it clears the memory and goes on by no way.
            if (s.Entry == 1)
            {
                s.Memory = Value.False;
                return -1;
            }

            // A Memory never set must read false here so the very first entry passes.
            if (s.Memory.Bool)
            {
                return -1;
            }

            // Marks it used; later entries return -1 until a Reset.
            s.Memory = Value.True;
            return 0;
        }

        /// Enter goes through while open; open, close and toggle only set it.
        private static int Gate(Step s)
        {
            // Until first set, the gate is as the start pin says.
            var open = s.Memory.IsNothing ? !s.Bool(0) : s.Memory.Bool;
            // Entries 1 to 3 only change the state and go on by no way; entry 0, enter, falls to
            // the default arm.
            switch (s.Entry)
            {
                case 1: open = true; break;
                case 2: open = false; break;
                case 3: open = !open; break;
                default:
                    // Enter stores the state too, so after the first enter the start pin is no
                    // longer read even if what feeds it changes.
                    s.Memory = Value.Of(open);
                    return open ? 0 : -1;
            }

            s.Memory = Value.Of(open);
            return -1;
        }

        /// A the first time, then B, then A again.
        private static int FlipFlop(Step s)
        {
            // An unset Memory reads false, so the first entry gives true: way A (0) first, then B
            // (1), alternating from there.
            var a = !s.Memory.Bool;
            s.Memory = Value.Of(a);
            s.Out(0, Value.Of(a));
            return a ? 0 : 1;
        }

        /// <summary>
        /// Body is way 0 and done way 1; Loop(0) brings the node back after the body to read the
        /// condition again, and the turn number itself is not used.
        /// </summary>
        private static int While(Step s)
        {
            if (!s.Bool(0))
            {
                return 1;
            }

            s.Loop(0);
            return 0;
        }
        #endregion
        #region maps

        /// A map pin, in the map group.
        private static PinDef MapPin(string name = "map", bool output = false)
        {
            // Group "M" marks the map pins; key and value pins take K and V through Of, and wild
            // pins take T.
            var pin = output ? GraphNodes.Out(name, PinKind.Map) : GraphNodes.In(name, PinKind.Map);
            pin.Group = "M";
            return pin;
        }

        /// A key or value pin, in the given group.
        private static PinDef Of(string group, string name, bool output, PinKind kind = PinKind.Any)
        {
            var pin = output ? GraphNodes.Out(name, kind) : GraphNodes.In(name, kind);
            pin.Group = group;
            return pin;
        }

        /// <summary>
        /// Registers the map nodes. A missing map input reads as an empty map for every node here
        /// except Put in map, which reports a problem.
        /// </summary>
        public static void Maps(NodeKit kit)
        {
            kit.Add(GraphNodes.Pure("map/Get", "Get from map", "Maps", true,
                "The value kept under a key, and whether there is one",
                MapPin(), Of("K", "key", false), Of("V", "value", true),
                GraphNodes.Out("found", PinKind.Bool)),
                s =>
                {
                    // With no map, value stays Nothing and found is false.
                    var map = s.In(0).Map;
                    var value = Value.Nothing;
                    var found = map != null && map.TryGet(s.In(1), out value);
                    s.Out(0, value);
                    s.Out(1, Value.Of(found));
                    return -1;
                });
            kit.Add(GraphNodes.Pure("map/Has", "Map has", "Maps", false,
                "Whether the map keeps something under the key",
                MapPin(), Of("K", "key", false), GraphNodes.Out("has", PinKind.Bool)),
                s =>
                {
                    var map = s.In(0).Map;
                    return ResBool(s, map != null && map.Has(s.In(1)));
                });
            kit.Add(GraphNodes.Pure("map/Count", "Map count", "Maps", false, "How many keys the map has",
                MapPin(), GraphNodes.Out("count", PinKind.Int)),
                s => ResInt(s, s.In(0).Map?.Count ?? 0));
            kit.Add(GraphNodes.Pure("map/Keys", "Map keys", "Maps", false,
                "Its keys, as a list, in the order they were first put",
                MapPin(), Of("K", "keys", true, PinKind.List)),
                s =>
                {
                    var map = s.In(0).Map;
                    // The keys go into a new list, so changing the map later leaves this output as
                    // it was.
                    s.Out(0, Value.Of(map != null ? new List<Value>(map.Keys) : new List<Value>()));
                    return -1;
                });
            kit.Add(GraphNodes.Pure("map/Values", "Map values", "Maps", false,
                "Its values, as a list, in the keys' order",
                MapPin(), Of("V", "values", true, PinKind.List)),
                s =>
                {
                    var map = s.In(0).Map;
                    s.Out(0, Value.Of(map != null ? new List<Value>(map.Values) : new List<Value>()));
                    return -1;
                });
            kit.Add(GraphNodes.Act("map/Set", "Put in map", "Maps", Every, true,
                "Keeps a value under a key, replacing what was there",
                MapPin(), Of("K", "key", false), Of("V", "value", false)),
                s =>
                {
                    // A false from map.Set is taken as the map being full. In both problem cases
                    // the node still returns 0 and the run goes on.
                    var map = s.In(0).Map;
                    if (map == null)
                    {
                        s.Problem("\"Put in map\" was given no map");
                    }
                    else if (!map.Set(s.In(1), s.In(2)))
                    {
                        s.Problem("a map holds at most " + MostItems + " keys");
                    }

                    return 0;
                });
            kit.Add(GraphNodes.Act("map/Remove", "Remove from map", "Maps", Every, false,
                "Takes a key and its value out, if it is there",
                MapPin(), Of("K", "key", false), GraphNodes.Out("removed", PinKind.Bool)),
                s =>
                {
                    var map = s.In(0).Map;
                    // removed is false both when the key was not there and when there was no map.
                    var removed = map != null && map.Remove(s.In(1));
                    s.Out(0, Value.Of(removed));
                    return 0;
                });
            kit.Add(GraphNodes.Act("map/Clear", "Clear map", "Maps", Every, false, "Takes every key out",
                MapPin()),
                s =>
                {
                    s.In(0).Map?.Clear();
                    return 0;
                });
            // Exec outputs are body (0) and done (1); data outputs are key (0) and value (1).
            kit.Add(GraphNodes.Def("flow/ForEachPair", "For each in map", FlowCat, NodeRole.Flow, Every, true,
                "Does the body once for every key of a map, with its value (the keys as they were when it began)",
                GraphNodes.ExecIn(), MapPin(), GraphNodes.ExecOut("body", "Loop body"),
                Of("K", "key", true), Of("V", "value", true), GraphNodes.ExecOut("done", "Done")), ForEachPair);
        }

        /// Walks the keys taken when it began, passing over those since removed.
        private static int ForEachPair(Step s)
        {
            int at;
            // On first entry the keys are copied into Scratch, so keys put in during the walk are
            // not visited.
            if (s.Again < 0)
            {
                var start = s.In(0).Map;
                s.Scratch = Value.Of(start == null ? new List<Value>() : new List<Value>(start.Keys));
                at = 0;
            }
            else
            {
                // Again is the index of the key last visited.
                at = s.Again + 1;
            }

            var keys = s.Scratch.List;
            // The map itself is read again each turn, so values the body sets are the ones handed
            // out.
            var map = s.In(0).Map;
            // Skips keys the body has removed: with keys a, b, c and the body removing b while at
            // a, the next turn starts at 1, finds b gone and visits c.
            while (keys != null && at < keys.Count && (map == null || !map.Has(keys[at])))
            {
                at++;
            }

            // Done is way 1, also taken if the map input has turned null since the walk began.
            if (keys == null || at >= keys.Count || map == null)
            {
                return 1;
            }

            map.TryGet(keys[at], out var value);
            s.Out(0, keys[at]);
            s.Out(1, value);
            // Passes the index just visited, so the next turn starts right after it.
            s.Loop(at);
            return 0;
        }
        #endregion
        #region maths

        /// <summary>
        /// Builds a pure node with inputs a and b of one kind and one result of another; it is
        /// simple unless told otherwise.
        /// </summary>
        private static NodeDef Two(string id, string title, string category, PinKind kind, PinKind result,
            string tip, bool simple = true)
        {
            return GraphNodes.Pure(id, title, category, simple, tip, GraphNodes.In("a", kind),
                GraphNodes.In("b", kind), GraphNodes.Out("result", result));
        }

        /// <summary>
        /// Builds a pure node with a single input, value, and one result; simple is false unless
        /// asked for.
        /// </summary>
        private static NodeDef One(string id, string title, string category, PinKind kind, PinKind result,
            string tip, bool simple = false)
        {
            return GraphNodes.Pure(id, title, category, simple, tip, GraphNodes.In("value", kind),
                GraphNodes.Out("result", result));
        }

        /// <summary>
        /// An Any-kind pin in group T; Op, Compare, Pick, Reroute and Make list use these for their
        /// inputs and result.
        /// </summary>
        private static PinDef Wild(string name, bool output = false)
        {
            var pin = output ? GraphNodes.Out(name, PinKind.Any) : GraphNodes.In(name, PinKind.Any);
            pin.Group = "T";
            return pin;
        }

        /// Works out one step of a sum the way the nodes do; a whole divide
        /// rounds down.
        public static Value Arith2(ArithOp op, in Value a, in Value b)
        {
            // A whole divide of two ints floors the true quotient: -7 and 2 give -4, not the -3
            // that C#'s integer / gives. If either is not an int, the double quotient is floored
            // instead; dividing by 0 gives 0 both ways.
            if (op == ArithOp.WholeDivide)
            {
                if (a.Held != Held.Int || b.Held != Held.Int)
                {
                    return Value.Of(Math.Floor(Number(Arith.Divide, a.Double, b.Double)));
                }

                return Value.Of(Whole(Arith.Divide, (long)a.Number, (long)b.Number));
            }

            // The cast relies on ArithOp's first four members lining up with Arith's Add,
            // Subtract, Multiply and Divide.
            return Apply((Arith)op, a, b);
        }

        /// <summary>
        /// Builds a wild two-input Maths node, sets its wild rule, dropdown label (Variant) and
        /// short symbol (Compact), and registers Fold with the given operation as its run.
        /// </summary>
        private static NodeDef Op(NodeKit kit, string id, string title, string label, string symbol,
            WildRule rule, Arith op, bool grows, string tip, bool simple)
        {
            var node = GraphNodes.Pure(id, title, MathsCat, simple, tip, Wild("a"), Wild("b"), Wild("result", true));
            // Grows "" lets more inputs be added; false leaves it null, as Remainder and Power
            // use.
            node.Grows = grows ? "" : null;
            node.Wild = rule;
            node.Variant = label;
            node.Compact = symbol;
            // The lambda captures op, so each node folds by its own operation.
            kit.Add(node, s => Fold(s, op));
            return node;
        }

        /// <summary>
        /// Like Op, but filed under Logic with a bool result, and the symbol serves as both Variant
        /// and Compact.
        /// </summary>
        private static NodeDef Compare(NodeKit kit, string id, string title, string symbol, WildRule rule,
            Order order, string tip, bool simple)
        {
            var node = GraphNodes.Pure(id, title, LogicCat, simple, tip, Wild("a"), Wild("b"),
                GraphNodes.Out("result", PinKind.Bool));
            node.Wild = rule;
            node.Variant = symbol;
            node.Compact = symbol;
            kit.Add(node, s => ResBool(s, Holds(order, s.In(0), s.In(1))));
            return node;
        }

        /// <summary>
        /// Registers the number, logic, chance, position and colour nodes, and puts related ones
        /// into dropdown families through NodeCatalog.AddFamily.
        /// </summary>
        public static void Maths(NodeKit kit)
        {
            var add = Op(kit, "math/Add", "Add", "+", "+", new WildRule(Wilds.Sum), Arith.Add, true,
                "Adds them up: whole numbers, numbers, positions, colours. Given text, joins them as text.", true);
            var subtract = Op(kit, "math/Subtract", "Subtract", "−", "−", new WildRule(Wilds.Arith),
                Arith.Subtract, true, "The first less the others. Positions: the way from b to a.",
                true);
            var multiply = Op(kit, "math/Multiply", "Multiply", "×", "×", new WildRule(Wilds.Arith),
                Arith.Multiply, true,
                "Multiplies them. A position or a colour times a number is made bigger or smaller.",
                true);
            var divide = Op(kit, "math/Divide", "Divide", "÷", "÷", new WildRule(Wilds.Divide),
                Arith.Divide, true,
                "The first divided by the others (0 when dividing by 0): 7 ÷ 2 is 3.5. Positions and colours by a number are made smaller.",
                true);
            // Built by hand with Int pins instead of through Op, so it takes exactly two inputs
            // and runs Whole directly: 7 and 2 give 3, -7 and 2 give -4, and b of 0 gives 0.
            var divideWhole = GraphNodes.Pure("math/DivideWhole", "Divide whole", MathsCat, false,
                "a divided by b, rounded down to a whole number (0 when b is 0)",
                GraphNodes.In("a", PinKind.Int), GraphNodes.In("b", PinKind.Int),
                GraphNodes.Out("result", PinKind.Int));
            divideWhole.Variant = "whole ÷";
            divideWhole.Compact = "÷";
            kit.Add(divideWhole, s => ResInt(s, Whole(Arith.Divide, s.Int(0), s.Int(1))));
            var remainder = Op(kit, "math/Remainder", "Remainder", "remainder", "%", new WildRule(Wilds.Numbers),
                Arith.Remainder, false,
                "What is left of a after taking b as many times as it goes (never less than 0)",
                false);
            var least = Op(kit, "math/Min", "Smaller", "smaller", "MIN", new WildRule(Wilds.MinMax),
                Arith.Min, true, "The smallest of them", false);
            var most = Op(kit, "math/Max", "Bigger", "bigger", "MAX", new WildRule(Wilds.MinMax),
                Arith.Max, true, "The biggest of them", false);
            var power = Op(kit, "math/Power", "Power", "power", "^", new WildRule(Wilds.Numbers),
                Arith.Power, false, "a to the power b", false);
            // The nine arithmetic nodes form one family; each shows by the Variant set on it.
            NodeCatalog.AddFamily("maths", MathsCat, "Adds, subtracts, multiplies or divides whatever it is given; the dropdown picks which.", add, subtract, multiply, divide, divideWhole, remainder, least, most, power);

            var words = GraphNodes.Pure("math/Expression", "Expression", MathsCat, true,
                "Works out what is typed: numbers, + - * / % ^, = != < <= > >=, and or not, ( )," +
                " min max abs round floor ceil clamp lerp sqrt sin cos random(a, b)." +
                " Each other name is an input, or a number or yes-or-no variable of the graph, the mod" +
                " or the run.", GraphNodes.In("expression", PinKind.Text, "a + b", null,
                "What to work out: (health - damage) * 0.5"), Wild("result", true));
            // Pins[1] is the result pin, after the expression text at 0; it is moved into group X
            // from Wild's T.
            words.Pins[1].Group = "X";
            kit.Add(words, _ => -1);
            var round = One("math/Round", "Round", MathsCat, PinKind.Float, PinKind.Int,
                "The nearest whole number", true);
            var down = One("math/Floor", "Round down", MathsCat, PinKind.Float, PinKind.Int,
                "The whole number at or under it");
            var up = One("math/Ceil", "Round up", MathsCat, PinKind.Float, PinKind.Int,
                "The whole number at or over it");
            round.Variant = "nearest";
            down.Variant = "down";
            up.Variant = "up";
            // AwayFromZero sends halves outward: 2.5 gives 3 and -2.5 gives -3, where banker's
            // rounding would give 2 and -2. ResInt then clamps to the int range.
            kit.Add(round, s => ResInt(s, (long)Math.Round(s.In(0).Double, MidpointRounding.AwayFromZero)));
            // Floor and Ceiling differ on negatives: -1.5 gives -2 going down and -1 going up.
            kit.Add(down, s => ResInt(s, (long)Math.Floor(s.In(0).Double)));
            kit.Add(up, s => ResInt(s, (long)Math.Ceiling(s.In(0).Double)));
            NodeCatalog.AddFamily("round", "Round", "A whole number from a number: the nearest, down or up.", round, down, up);
            kit.Add(One("math/Abs", "Without sign", MathsCat, PinKind.Float, PinKind.Float,
                "How big, whether more or less than nothing"), s => Res(s, Math.Abs(s.In(0).Double)));
            kit.Add(One("math/Negate", "Negate", MathsCat, PinKind.Float, PinKind.Float, "-value"), s => Res(s, -s.In(0).Double));
            kit.Add(One("math/Sqrt", "Square root", MathsCat, PinKind.Float, PinKind.Float, "The square root"),
                s => Res(s, Math.Sqrt(Math.Max(0, s.In(0).Double))));
            kit.Add(One("math/Sin", "Sine", MathsCat, PinKind.Float, PinKind.Float, "Sine of an angle in degrees"),
                s => Res(s, Math.Sin(s.In(0).Double * Math.PI / 180)));
            kit.Add(One("math/Cos", "Cosine", MathsCat, PinKind.Float, PinKind.Float, "Cosine of an angle in degrees"),
                s => Res(s, Math.Cos(s.In(0).Double * Math.PI / 180)));
            // Min against most comes first, then Max against least, so when least is above most
            // the result is least: value 5, least 3, most 1 gives 3.
            kit.Add(GraphNodes.Pure("math/Clamp", "Clamp", MathsCat, false,
                "The value kept from least to most", GraphNodes.In("value", PinKind.Float),
                GraphNodes.In("least", PinKind.Float, 0f), GraphNodes.In("most", PinKind.Float, 1f),
                GraphNodes.Out("result", PinKind.Float)),
                s => Res(s, Math.Max(s.In(1).Double, Math.Min(s.In(2).Double, s.In(0).Double))));
            // t is not held to 0 to 1: a 0, b 10, t 2 gives 20, and t -1 gives -10.
            kit.Add(GraphNodes.Pure("math/Lerp", "Blend", MathsCat, false, "From a to b by t (0 a, 1 b)",
                GraphNodes.In("a", PinKind.Float), GraphNodes.In("b", PinKind.Float),
                GraphNodes.In("t", PinKind.Float, 0.5f), GraphNodes.Out("result", PinKind.Float)),
                s => { var x = s.In(0).Double; return Res(s, x + (s.In(1).Double - x) * s.In(2).Double); });
            // Equals and Not equal go by Value.Same; the four ordered compares go by Holds'
            // ordering.
            var equals = Compare(kit, "math/Equals", "Equals", "=", new WildRule(Wilds.Same),
                Order.Same, "Whether a and b are the same (a thing and its address too)", true);
            var notEquals = Compare(kit, "math/NotEquals", "Not equal", "≠", new WildRule(Wilds.Same),
                Order.Differ, "Whether a and b differ", false);
            var less = Compare(kit, "math/Less", "Less", "<", new WildRule(Wilds.Ordered), Order.Less,
                "Whether a is less than b (texts: before it in the alphabet)", true);
            var lessOrEqual = Compare(kit, "math/LessOrEqual", "Less or equal", "≤",
                new WildRule(Wilds.Ordered), Order.LessOrSame, "Whether a is at most b", false);
            var greater = Compare(kit, "math/Greater", "Greater", ">", new WildRule(Wilds.Ordered),
                Order.More, "Whether a is more than b", true);
            var greaterOrEqual = Compare(kit, "math/GreaterOrEqual", "Greater or equal", "≥",
                new WildRule(Wilds.Ordered), Order.MoreOrSame, "Whether a is at least b", false);
            NodeCatalog.AddFamily("compare", "Compare", "Whether two values are the same, or which is more; the dropdown picks which.", equals, notEquals, less, lessOrEqual, greater, greaterOrEqual);

            // And, Or and One or the other are built by hand with Bool pins and made growable in
            // the loop below, so their runs loop over s.Inputs.
            var and = GraphNodes.Pure("math/And", "And", LogicCat, true, "Yes when all of them are",
                GraphNodes.In("a", PinKind.Bool), GraphNodes.In("b", PinKind.Bool),
                GraphNodes.Out("result", PinKind.Bool));
            var or = GraphNodes.Pure("math/Or", "Or", LogicCat, true, "Yes when any of them is",
                GraphNodes.In("a", PinKind.Bool), GraphNodes.In("b", PinKind.Bool),
                GraphNodes.Out("result", PinKind.Bool));
            var xor = GraphNodes.Pure("math/Xor", "One or the other", LogicCat, false,
                "Yes when an odd number of them are (of two: one but not both)",
                GraphNodes.In("a", PinKind.Bool), GraphNodes.In("b", PinKind.Bool),
                GraphNodes.Out("result", PinKind.Bool));
            foreach (var (node, forms) in new[]
                     {
                         (and, "and"), (or, "or"), (xor, "one or the other")
                     })
            {
                node.Grows = "";
                node.Variant = forms;
                // Compact is chosen by comparing node references, not labels.
                node.Compact = node == and ? "AND" : node == or ? "OR" : "XOR";
            }
            kit.Add(and, s =>
            {
                // Stops at the first false input; with no inputs at all it gives true.
                for (var i = 0; i < s.Inputs; i++)
                {
                    if (!s.Bool(i))
                    {
                        return ResBool(s, false);
                    }
                }

                return ResBool(s, true);
            });
            kit.Add(or, s =>
            {
                // Stops at the first true input; with no inputs it gives false.
                for (var i = 0; i < s.Inputs; i++)
                {
                    if (s.Bool(i))
                    {
                        return ResBool(s, true);
                    }
                }

                return ResBool(s, false);
            });
            kit.Add(xor, s =>
            {
                var odd = false;
                // The parity of the trues: true, true, true gives true, while true, true gives
                // false.
                for (var i = 0; i < s.Inputs; i++)
                {
                    odd ^= s.Bool(i);
                }

                return ResBool(s, odd);
            });
            NodeCatalog.AddFamily("logic", "And / or", "Puts yes-or-no values together; the dropdown picks how.", and, or, xor);
            var not = One("math/Not", "Not", LogicCat, PinKind.Bool, PinKind.Bool,
                "The other way round", true);
            not.Compact = "NOT";
            kit.Add(not, s => ResBool(s, !s.Bool(0)));
            // Only the chosen input is read, since the conditional operator evaluates one branch.
            kit.Add(GraphNodes.Pure("math/Select", "Pick", LogicCat, false,
                "a when the condition holds, else b", GraphNodes.In("condition", PinKind.Bool), Wild("a"),
                Wild("b"), Wild("result", true)),
                s => { s.Out(0, s.Bool(0) ? s.In(1) : s.In(2)); return -1; });
            kit.Add(One("math/IsNothing", "Is nothing", LogicCat, PinKind.Any, PinKind.Bool,
                "Whether it holds nothing (a thing gone, an empty slot)"), s => ResBool(s, s.In(0).IsNothing));
            // least plus a fraction of the span: 0 and 1 give 0 up to but not including 1. When
            // most is below least the result still lies between them, counted down from least.
            kit.Add(GraphNodes.Pure("math/RandomNumber", "Random number", RandomCat, true,
                "A number from least to most", GraphNodes.In("least", PinKind.Float, 0f),
                GraphNodes.In("most", PinKind.Float, 1f), GraphNodes.Out("result", PinKind.Float)),
                s => { var lo = s.In(0).Double; return Res(s, lo + Dice.NextDouble() * (s.In(1).Double - lo)); });
            kit.Add(GraphNodes.Pure("math/RandomWhole", "Random whole number", RandomCat, true,
                "A whole number from least to most, both may come", GraphNodes.In("least", PinKind.Int, 1),
                GraphNodes.In("most", PinKind.Int, 6), GraphNodes.Out("result", PinKind.Int)),
                s =>
                {
                    var lo = s.Int(0);
                    var hi = s.Int(1);
                    // The span is worked in long so hi - lo + 1 cannot overflow: least 1, most 6
                    // gives floor(r * 6), 0 to 5, so 1 to 6. A most at or below least gives least.
                    return ResInt(s, hi <= lo ? lo : lo + (long)Math.Floor(Dice.NextDouble() * (hi - (long)lo + 1)));
                });
            kit.Add(GraphNodes.Pure("math/RandomChance", "Random chance", RandomCat, false,
                "Yes so many times in a hundred", GraphNodes.In("percent", PinKind.Float, 50f),
                GraphNodes.Out("result", PinKind.Bool)),
                s => ResBool(s, Dice.NextDouble() * 100 < s.In(0).Double));
            // z is set to 0, so the positions made here are flat.
            kit.Add(GraphNodes.Pure("math/MakeVector", "Make position", VectorCat, true,
                "A position (or a way) from x and y", GraphNodes.In("x", PinKind.Float), GraphNodes.In("y", PinKind.Float),
                GraphNodes.Out("result", PinKind.Vector)), s => { s.Out(0, Value.Vector(s.Float(0), s.Float(1), 0f)); return -1; });
            kit.Add(GraphNodes.Pure("math/BreakVector", "Break position", VectorCat, false,
                "A position's x and y", GraphNodes.In("value", PinKind.Vector), GraphNodes.Out("x", PinKind.Float),
                GraphNodes.Out("y", PinKind.Float)), s =>
            {
                var v = s.Vector(0);
                s.Out(0, Value.Of(v.x));
                s.Out(1, Value.Of(v.y));
                return -1;
            });
            // Vector3.Distance counts z as well, though Make position sets it to 0.
            kit.Add(Two("math/Distance", "Distance", VectorCat, PinKind.Vector, PinKind.Float,
                "How far apart, in metres of the world's units", true), s => Res(s, Vector3.Distance(s.Vector(0), s.Vector(1))));
            // Unit gives the zero vector when from and to are within 1E-06 of each other, instead
            // of dividing by a near-zero length.
            kit.Add(GraphNodes.Pure("math/Direction", "Direction", VectorCat, false,
                "The way from one place to another, one long", GraphNodes.In("from", PinKind.Vector),
                GraphNodes.In("to", PinKind.Vector), GraphNodes.Out("result", PinKind.Vector)),
                s => ResVec(s, Unit(s.Vector(1) - s.Vector(0))));
            kit.Add(One("math/Length", "Length", VectorCat, PinKind.Vector, PinKind.Float, "How long a way is"),
                s => Res(s, s.Vector(0).magnitude));
            kit.Add(GraphNodes.Pure("math/MakeColour", "Make colour", VectorCat, false,
                "A colour from red, green, blue and see-through (0 to 1)",
                GraphNodes.In("red", PinKind.Float, 1f), GraphNodes.In("green", PinKind.Float, 1f),
                GraphNodes.In("blue", PinKind.Float, 1f), GraphNodes.In("alpha", PinKind.Float, 1f),
                GraphNodes.Out("result", PinKind.Colour)),
                s =>
                {
                    s.Out(0, Value.Of(new Color(s.Float(0), s.Float(1), s.Float(2), s.Float(3))));
                    return -1;
                });
        }

        /// Empty inputs and lists are passed over; with nothing to take the
        /// result is a whole 0.
        private static int Fold(Step s, Arith op)
        {
            // Folds left to right: subtract with 10, 3 and 2 gives (10 - 3) - 2 = 5. has is the
            // running result, and taken says whether any input has been used yet.
            var has = Value.Nothing;
            var taken = false;
            for (var i = 0; i < s.Inputs; i++)
            {
                var value = s.In(i);
                // Nothing and lists are skipped, not counted as 0: add with 4, an empty pin and 5
                // gives 9.
                if (value.Held == Held.Nothing || value.Held == Held.List)
                {
                    continue;
                }

                // An object has no numbers; its position stands in for it.
                if (value.Held == Held.Object)
                {
                    value = Value.Of(value.Vector3);
                }
                else if (value.Held == Held.Bool)
                {
                    // A bool counts as 1 or 0, so add with true, true and 5 gives 7.
                    value = Value.Of(value.Bool ? 1 : 0);
                }

                // The first usable input becomes the result as it is, so a single input comes out
                // alone: add with only 4.5 gives 4.5.
                if (!taken)
                {
                    has = value;
                    taken = true;
                }
                else
                {
                    has = Apply(op, has, value);
                }
            }

            // With no usable input at all, the output is a whole 0.
            s.Out(0, taken ? has : Value.Of(0));
            return -1;
        }

        /// <summary>
        /// Chooses the result's kind in this order: text (add only), then colour, then position,
        /// then whole number, then number.
        /// </summary>
        private static Value Apply(Arith op, in Value a, in Value b)
        {
            // One text is enough to make it text, and add writes them one
            // after the other.
            if (op == Arith.Add && (a.Held == Held.Text || b.Held == Held.Text))
            {
                return Value.Of(a.Text + b.Text);
            }

            // A number with a colour works on red, green and blue and keeps the colour's alpha:
            // (1, 0.5, 0, 1) times 2 gives (2, 1, 0, 1). Two colours work on all four channels.
            if (a.Held == Held.Colour || b.Held == Held.Colour)
            {
                if (a.Held != Held.Colour)
                {
                    var n = a.Float;
                    var c = b.Colour;
                    return Value.Of(new Color(F(op, n, c.r), F(op, n, c.g), F(op, n, c.b), c.a));
                }

                var c1 = a.Colour;
                if (b.Held != Held.Colour)
                {
                    var n = b.Float;
                    return Value.Of(new Color(F(op, c1.r, n), F(op, c1.g, n), F(op, c1.b, n), c1.a));
                }

                var c2 = b.Colour;
                return Value.Of(new Color(F(op, c1.r, c2.r), F(op, c1.g, c2.g), F(op, c1.b, c2.b),
                    F(op, c1.a, c2.a)));
            }

            // A number with a position works on x and y and keeps the position's z; two positions
            // work on all three.
            if (a.Held == Held.Vector || b.Held == Held.Vector)
            {
                if (a.Held != Held.Vector)
                {
                    var n = a.Float;
                    var v = b.Vector3;
                    return Value.Of(new Vector3(F(op, n, v.x), F(op, n, v.y), v.z));
                }

                var v1 = a.Vector3;
                if (b.Held != Held.Vector)
                {
                    var n = b.Float;
                    return Value.Of(new Vector3(F(op, v1.x, n), F(op, v1.y, n), v1.z));
                }

                var v2 = b.Vector3;
                return Value.Of(new Vector3(F(op, v1.x, v2.x), F(op, v1.y, v2.y), F(op, v1.z, v2.z)));
            }

            // Whole numbers stay whole unless the divide is a real one - 5 / 2
            // is 2.5 on this node, the whole of it is the Divide whole node.
            if (a.Held == Held.Int && b.Held == Held.Int && op != Arith.Divide)
            {
                // Int with int stays whole: 7 - 10 gives -3, clamped by Whole to the int range.
                return Value.Of(Whole(op, (long)a.Number, (long)b.Number));
            }

            // Any other mix is worked in doubles, with NaN or infinity turned into 0.
            var number = Number(op, a.Double, b.Double);
            return Value.Of(double.IsNaN(number) || double.IsInfinity(number) ? 0 : (double)number);
        }

        /// <summary>
        /// The float form used for colour and position channels, with the same rule that NaN and
        /// infinity become 0.
        /// </summary>
        private static float F(Arith op, float a, float b)
        {
            var value = Number(op, a, b);
            return double.IsNaN(value) || double.IsInfinity(value) ? 0 : (float)value;
        }

        /// <summary>
        /// Divide and Remainder by 0 give 0. Remainder floors by |b|, so it lies from 0 up to |b|:
        /// -7 and 3 give 2, and 7 and -3 give 1. Any operation not listed is Power.
        /// </summary>
        private static double Number(Arith op, double a, double b) => op switch
        {
            Arith.Add => a + b,
            Arith.Subtract => a - b,
            Arith.Multiply => a * b,
            Arith.Divide => b == 0 ? 0 : a / b,
            Arith.Remainder => b == 0 ? 0 : a - Math.Abs(b) * Math.Floor(a / Math.Abs(b)),
            Arith.Min => Math.Min(a, b),
            Arith.Max => Math.Max(a, b),
            _ => Math.Pow(a, b)
        };

        /// <summary>
        /// Works in long, then clamps the result to the int range.
        /// </summary>
        private static int Whole(Arith op, long a, long b)
        {
            long value;
            switch (op)
            {
                case Arith.Add:
                    value = a + b;
                    break;
                case Arith.Subtract:
                    value = a - b;
                    break;
                case Arith.Multiply:
                    value = a * b;
                    break;
                case Arith.Divide:
                    // Floors through double, unlike C#'s truncating /: -7 and 2 give -4.
                    value = b == 0 ? 0 : (long)Math.Floor((double)a / b);
                    break;
                case Arith.Remainder:
                    if (b == 0)
                    {
                        return 0;
                    }

                    value = a % b;
                    // C#'s remainder keeps a's sign; this one is never less than 0.
                    if (value < 0)
                    {
                        // -7 % 3 is -1, plus 3 gives 2; 7 % -3 is 1 and is kept.
                        value += Math.Abs(b);
                    }

                    break;
                case Arith.Min:
                    value = Math.Min(a, b);
                    break;
                case Arith.Max:
                    value = Math.Max(a, b);
                    break;
                default:
                    {
                        // 2 and 10 give 1024; 2 and 40 are clamped to int.MaxValue; 2 and -1 give
                        // 0.5, which the long cast cuts to 0.
                        var p = Math.Pow(a, b);
                        value = double.IsNaN(p) ? 0 : (long)Math.Max(int.MinValue, Math.Min(int.MaxValue, p));
                        break;
                    }
            }

            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value));
        }

        /// Two texts order by the alphabet; everything else by its number.
        private static bool Holds(Order order, in Value a, in Value b)
        {
            // Same and Differ go by Value.Same, so they work on any two kinds.
            if (order == Order.Same)
            {
                return Value.Same(a, b);
            }

            if (order == Order.Differ)
            {
                return !Value.Same(a, b);
            }

            // Two texts compare by ordinal character code, so "Zebra" comes before "apple" since
            // capitals sort first. Any other pair, a text and a number included, compares by each
            // side's Double.
            var later = a.Held == Held.Text && b.Held == Held.Text
                ? Math.Sign(string.CompareOrdinal(a.Text, b.Text))
                : a.Double.CompareTo(b.Double);
            // The default arm covers MoreOrSame.
            return order switch
            {
                Order.Less => later < 0,
                Order.LessOrSame => later <= 0,
                Order.More => later > 0,
                _ => later >= 0
            };
        }

        private static Vector3 Unit(Vector3 v)
        {
            float m = v.magnitude;
            return m > 1E-06F ? v / m : Vector3.zero;
        }

        /// <summary>
        /// Each single-output node here writes through one of these helpers into output 0 and
        /// returns -1; Res turns NaN and infinity into 0.
        /// </summary>
        private static int Res(Step s, double v)
        {
            s.Out(0, Value.Of(double.IsNaN(v) || double.IsInfinity(v) ? 0d : v));
            return -1;
        }

        private static int ResInt(Step s, long v)
        {
            // Clamps to the int range: 3,000,000,000 comes out as int.MaxValue.
            s.Out(0, Value.Of(Math.Max(int.MinValue, Math.Min(int.MaxValue, v))));
            return -1;
        }

        private static int ResBool(Step s, bool v)
        {
            s.Out(0, Value.Of(v));
            return -1;
        }

        private static int ResVec(Step s, Vector3 v)
        {
            s.Out(0, Value.Of(v));
            return -1;
        }

        private static int ResText(Step s, string v)
        {
            // A null text is written as empty text.
            s.Out(0, Value.Of(v ?? ""));
            return -1;
        }

        #endregion
        #region texts

        /// <summary>
        /// Registers the text nodes. Their runs call Length, IndexOf and Replace straight on what
        /// s.Text returns, so they rely on it never being null.
        /// </summary>
        public static void Texts(NodeKit kit)
        {
            var join = GraphNodes.Pure("text/Join", "Join text", TextCat, true,
                "The texts written one after the other (numbers and things as text)",
                GraphNodes.In("a", PinKind.Text), GraphNodes.In("b", PinKind.Text), GraphNodes.Out("result", PinKind.Text));
            join.Grows = "";
            kit.Add(join, s =>
            {
                // Two inputs, the usual case, are joined without a StringBuilder.
                if (s.Inputs == 2)
                {
                    return ResText(s, s.Text(0) + s.Text(1));
                }

                var sb = new StringBuilder();
                for (var i = 0; i < s.Inputs; i++)
                {
                    sb.Append(s.Text(i));
                }

                return ResText(s, sb.ToString());
            });
            // text is input 0 and v0 to v3 are inputs 1 to 4, which is why Format reads s.Text(1 +
            // digit).
            kit.Add(GraphNodes.Pure("text/Format", "Format text", TextCat, true,
                "The text with {0}, {1}, {2}, {3} written in from the values",
                GraphNodes.In("text", PinKind.Text, "{0}"), GraphNodes.In("v0", PinKind.Any, null, null, null, "{0}"),
                GraphNodes.In("v1", PinKind.Any, null, null, null, "{1}"), GraphNodes.In("v2", PinKind.Any, null, null, null, "{2}"),
                GraphNodes.In("v3", PinKind.Any, null, null, null, "{3}"), GraphNodes.Out("result", PinKind.Text)),
                s => ResText(s, Format(s.Text(0), s)));
            // Counts UTF-16 chars, so a character outside the Basic Multilingual Plane counts as
            // two.
            kit.Add(GraphNodes.Pure("text/Length", "Text length", TextCat, false, "How many letters", GraphNodes.In("text", PinKind.Text),
                GraphNodes.Out("result", PinKind.Int)), s => ResInt(s, s.Text(0).Length));
            // An empty part is found at index 0, so it gives true; ignoreCase defaults to true.
            kit.Add(GraphNodes.Pure("text/Contains", "Text contains", TextCat, false,
                "Whether the text has the part in it", GraphNodes.In("text", PinKind.Text),
                GraphNodes.In("part", PinKind.Text), GraphNodes.In("ignoreCase", PinKind.Bool, true),
                GraphNodes.Out("result", PinKind.Bool)),
                s => ResBool(s, s.Text(0).IndexOf(s.Text(1), s.Bool(2) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0));
            kit.Add(GraphNodes.Pure("text/Equals", "Text equals", TextCat, false, "Whether two texts are the same",
                GraphNodes.In("a", PinKind.Text), GraphNodes.In("b", PinKind.Text), GraphNodes.In("ignoreCase", PinKind.Bool, true),
                GraphNodes.Out("result", PinKind.Bool)),
                s => ResBool(s, string.Equals(s.Text(0), s.Text(1), s.Bool(2)
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)));
            // Invariant casing, so the result does not change with the machine's culture.
            kit.Add(GraphNodes.Pure("text/Upper", "Upper case", TextCat, false, "THE TEXT IN CAPITALS", GraphNodes.In("text", PinKind.Text),
                GraphNodes.Out("result", PinKind.Text)), s => ResText(s, s.Text(0).ToUpperInvariant()));
            kit.Add(GraphNodes.Pure("text/Lower", "Lower case", TextCat, false, "the text in small letters", GraphNodes.In("text", PinKind.Text),
                GraphNodes.Out("result", PinKind.Text)), s => ResText(s, s.Text(0).ToLowerInvariant()));
            kit.Add(GraphNodes.Pure("text/Replace", "Replace in text", TextCat, false,
                "Every from in the text made to", GraphNodes.In("text", PinKind.Text),
                GraphNodes.In("from", PinKind.Text), GraphNodes.In("to", PinKind.Text),
                GraphNodes.Out("result", PinKind.Text)),
                s =>
                {
                    // An empty from returns the text as it is, since string.Replace throws on an
                    // empty old value.
                    var from = s.Text(1);
                    return ResText(s, from.Length == 0 ? s.Text(0) : s.Text(0).Replace(from, s.Text(2)));
                });
            kit.Add(GraphNodes.Pure("text/Trim", "Trim text", TextCat, false,
                "Without spaces at either end", GraphNodes.In("text", PinKind.Text), GraphNodes.Out("result", PinKind.Text)),
                s => ResText(s, s.Text(0).Trim()));
            kit.Add(GraphNodes.Pure("text/Part", "Part of text", TextCat, false,
                "So many letters from a place (the first is 0)", GraphNodes.In("text", PinKind.Text),
                GraphNodes.In("start", PinKind.Int, 0), GraphNodes.In("length", PinKind.Int, 1),
                GraphNodes.Out("result", PinKind.Text)),
                s =>
                {
                    var text = s.Text(0);
                    // start is held to 0 through the text's length, and length to what remains:
                    // "hello" with start 3, length 10 gives "lo", and start -2 reads from 0.
                    var start = Math.Max(0, Math.Min(text.Length, s.Int(1)));
                    var length = Math.Max(0, Math.Min(text.Length - start, s.Int(2)));
                    return ResText(s, text.Substring(start, length));
                });
            kit.Add(GraphNodes.Pure("text/Split", "Split text", TextCat, false,
                "The text cut where the separator is, as a list", GraphNodes.In("text", PinKind.Text),
                GraphNodes.In("by", PinKind.Text, ","), GraphNodes.Out("result", PinKind.List, TextCat)),
                s =>
                {
                    var by = s.Text(1);
                    // An empty separator gives a one-item list of the whole text, because Split
                    // given only empty separators would cut at white space.
                    // StringSplitOptions.None keeps empty parts: "a,,b" gives a, an empty text and
                    // b.
                    var parts = by.Length == 0 ? new[] { s.Text(0) } : s.Text(0).Split(new[] { by }, StringSplitOptions.None);
                    var list = new List<Value>(parts.Length);
                    foreach (var part in parts)
                    {
                        list.Add(Value.Of(part));
                    }

                    s.Out(0, Value.Of(list));
                    return -1;
                });
            kit.Add(GraphNodes.Pure("text/FromNumber", "Number as text", TextCat, false,
                "A number written with so many places after the point", GraphNodes.In("number", PinKind.Float),
                GraphNodes.In("places", PinKind.Int, 0), GraphNodes.Out("result", PinKind.Text)),
                s =>
                {
                    // places is held to 0 through 6, and the F format uses the invariant culture:
                    // 3.14159 with 2 gives "3.14", and with 9 gives six places.
                    var places = Math.Max(0, Math.Min(6, s.Int(1)));
                    return ResText(s, s.In(0).Double.ToString("F" + places.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                });
            kit.Add(GraphNodes.Pure("text/ToNumber", "Text as number", TextCat, false,
                "The number the text writes, and whether it was one", GraphNodes.In("text", PinKind.Text),
                GraphNodes.Out("result", PinKind.Float), GraphNodes.Out("ok", PinKind.Bool)),
                s =>
                {
                    // Parsed after trimming, with NumberStyles.Float in the invariant culture:
                    // "1.5e3" gives 1500, while "1,5" fails and gives 0 with ok false.
                    var ok = double.TryParse(s.Text(0).Trim(),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var number);
                    s.Out(0, Value.Of(ok ? number : 0));
                    s.Out(1, Value.Of(ok));
                    return -1;
                });
            // Only a text with no characters counts; a text of spaces is not empty.
            kit.Add(GraphNodes.Pure("text/IsEmpty", "Text is empty", TextCat, false, "Whether there is nothing written",
                GraphNodes.In("text", PinKind.Text), GraphNodes.Out("result", PinKind.Bool)),
                s => ResBool(s, string.IsNullOrEmpty(s.Text(0))));
        }

        /// {0} to {3} written in from the inputs as text; any other mark is
        /// left as it is.
        private static string Format(string text, Step s)
        {
            // A text without '{' is returned as it is, skipping the builder.
            if (text.IndexOf('{') < 0)
            {
                return text;
            }

            var sb = new StringBuilder(text.Length + 16);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Matches exactly '{', a digit 0 to 3, '}'; others such as "{4}", "{10}" or "{ 0}"
                // are copied as they stand: with v1 set to 7, "Score {1}/{4}" gives "Score 7/{4}".
                if (c == '{' && i + 2 < text.Length && text[i + 2] == '}' &&
                    text[i + 1] >= '0' && text[i + 1] <= '3')
                {
                    sb.Append(s.Text(1 + (text[i + 1] - '0')));
                    // Skips the digit and the closing brace.
                    i += 2;
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }
        #endregion
        #region lists

        /// <summary>
        /// Registers the list nodes. The action nodes change the list s.List returns in place; a
        /// missing list reads as empty everywhere except Add to list, which reports a problem.
        /// </summary>
        public static void Lists(NodeKit kit)
        {
            var make = GraphNodes.Pure("list/Make", "Make list", ListCat, true,
                "A new list of the values given (empty ones left out)",
                Wild("a"), Wild("b"), Wild("result", true));
            // Pin 2, the result, is changed from Wild's Any to List after building and keeps group
            // T.
            make.Pins[2].Kind = PinKind.List;
            make.Grows = "";
            kit.Add(make, s =>
            {
                var list = new List<Value>(s.Inputs);
                for (var i = 0; i < s.Inputs; i++)
                {
                    var value = s.In(i);
                    // Nothing inputs are left out: a, nothing, b gives a two-item list.
                    if (!value.IsNothing)
                    {
                        list.Add(value);
                    }
                }

                s.Out(0, Value.Of(list));
                return -1;
            });
            kit.Add(GraphNodes.Pure("list/Count", "Count", ListCat, true, "How many are in the list",
                GraphNodes.In("list", PinKind.List), GraphNodes.Out("result", PinKind.Int)),
                s => ResInt(s, s.List(0)?.Count ?? 0));
            kit.Add(GraphNodes.Pure("list/Get", "Get", ListCat, true,
                "The item at a place in the list (the first is 0); nothing past its end",
                GraphNodes.In("list", PinKind.List), GraphNodes.In("index", PinKind.Int, 0), GraphNodes.Out("item", PinKind.Any)),
                s =>
                {
                    var list = s.List(0);
                    var index = s.Int(1);
                    // A negative or past-the-end index gives Nothing rather than failing.
                    s.Out(0, list != null && index >= 0 && index < list.Count ? list[index] : Value.Nothing);
                    return -1;
                });
            kit.Add(GraphNodes.Pure("list/Last", "Last", ListCat, false,
                "The last item; nothing for an empty list", GraphNodes.In("list", PinKind.List),
                GraphNodes.Out("item", PinKind.Any)),
                s =>
                {
                    var list = s.List(0);
                    s.Out(0, list is { Count: > 0 } ? list[list.Count - 1] : Value.Nothing);
                    return -1;
                });
            kit.Add(GraphNodes.Pure("list/Contains", "Contains", ListCat, false, "Whether the item is in the list",
                GraphNodes.In("list", PinKind.List), GraphNodes.In("item", PinKind.Any),
                GraphNodes.Out("result", PinKind.Bool)),
                s => ResBool(s, IndexOf(s, s.List(0), s.In(1)) >= 0));
            kit.Add(GraphNodes.Pure("list/IndexOf", "Find", ListCat, false,
                "Where the item first is in the list; -1 when it isn't", GraphNodes.In("list", PinKind.List),
                GraphNodes.In("item", PinKind.Any), GraphNodes.Out("result", PinKind.Int)),
                s => ResInt(s, IndexOf(s, s.List(0), s.In(1))));
            kit.Add(GraphNodes.Pure("list/Random", "Random item", ListCat, true,
                "One item of the list by chance; nothing for an empty list", GraphNodes.In("list", PinKind.List),
                GraphNodes.Out("item", PinKind.Any)),
                s =>
                {
                    var list = s.List(0);
                    // Dice.Next(Count) picks an index from 0 to Count - 1, each equally likely.
                    s.Out(0, list != null && list.Count > 0 ? list[Dice.Next(list.Count)] : Value.Nothing);
                    return -1;
                });
            kit.Add(GraphNodes.Pure("list/Copy", "Copy list", ListCat, false,
                "A new list with the same items", GraphNodes.In("list", PinKind.List), GraphNodes.Out("result", PinKind.List)),
                s =>
                {
                    var list = s.List(0);
                    // A new list holding the same items, so a later add or remove on one leaves
                    // the other as it was.
                    s.Out(0, Value.Of(list != null ? new List<Value>(list) : new List<Value>()));
                    return -1;
                });
            kit.Add(GraphNodes.Act("list/Add", "Add to list", ListCat, Every, true,
                "Puts the item at the end of the list", GraphNodes.In("list", PinKind.List), GraphNodes.In("item", PinKind.Any)),
                s =>
                {
                    var list = s.List(0);
                    if (list == null)
                    {
                        s.Problem("\"Add to list\" was given no list");
                        return 0;
                    }

                    // At MostItems items the add is refused with a problem; in both refusals the
                    // node still returns 0 and the run goes on.
                    if (list.Count >= MostItems)
                    {
                        s.Problem("a list can hold at most " + MostItems + " items");
                        return 0;
                    }

                    list.Add(s.In(1));
                    return 0;
                });
            kit.Add(GraphNodes.Act("list/Remove", "Remove from list", ListCat, Every, false,
                "Takes the item out of the list where it first is", GraphNodes.In("list", PinKind.List),
                GraphNodes.In("item", PinKind.Any), GraphNodes.Out("removed", PinKind.Bool)),
                s =>
                {
                    var list = s.List(0);
                    // IndexOf gives -1 for a null list, so RemoveAt is reached only with a real
                    // list and a found index.
                    var at = IndexOf(s, list, s.In(1));
                    if (at >= 0)
                    {
                        list.RemoveAt(at);
                    }

                    s.Out(0, Value.Of(at >= 0));
                    return 0;
                });
            kit.Add(GraphNodes.Act("list/RemoveAt", "Remove at", ListCat, Every, false,
                "Takes out the item at a place in the list", GraphNodes.In("list", PinKind.List),
                GraphNodes.In("index", PinKind.Int, 0)),
                s =>
                {
                    var list = s.List(0);
                    var at = s.Int(1);
                    // With an index out of range or no list, nothing happens and no problem is
                    // reported.
                    if (list != null && at >= 0 && at < list.Count)
                    {
                        list.RemoveAt(at);
                    }

                    return 0;
                });
            kit.Add(GraphNodes.Act("list/Clear", "Clear list", ListCat, Every, false,
                "Takes everything out of the list", GraphNodes.In("list", PinKind.List)),
                s =>
                {
                    s.List(0)?.Clear();
                    return 0;
                });
        }

        /// Where the item first is in the list, by Value.Same; costs one step
        /// for every 16 items.
        private static int IndexOf(Step s, List<Value> list, in Value item)
        {
            if (list == null)
            {
                return -1;
            }

            // The whole length is charged up front, even when the item turns up early: a list of
            // 40 costs 2 steps, and a list of 15 costs none.
            s.Spend(list.Count / 16);
            for (var i = 0; i < list.Count; i++)
            {
                var candidate = list[i];
                // The same test, Value.Same, that the Equals node uses.
                if (Value.Same(candidate, item))
                {
                    return i;
                }
            }

            return -1;
        }
        #endregion
        #region the graph itself

        /// <summary>
        /// Registers the graph's own event and action nodes; the event nodes go with the static
        /// Started, Timer and Signalled objects declared below.
        /// </summary>
        public static void Graphs(NodeKit kit)
        {
            kit.Add(GraphNodes.Event("event/Graph.Started", "Scene started", GraphCat, Every, true,
                "A scene has loaded: the menu, the valley, an arena",
                GraphNodes.Out("scene", PinKind.Text)), Started);
            kit.Add(GraphNodes.Event("event/Graph.Every", "Every so often", GraphCat, Every, true,
                "Again and again, so many seconds of the game's time apart",
                GraphNodes.In("seconds", PinKind.Float, 5f), GraphNodes.Out("count", PinKind.Int)), Timer);
            // Signalled's KeyPin is "name", the pin this event node declares.
            kit.Add(GraphNodes.Event("event/Graph.Signal", "When signalled", GraphCat, Every, true,
                "Another graph (of any mod) sent this name with Signal", GraphNodes.In("name", PinKind.Text, "go"),
                GraphNodes.Out("value", PinKind.Any)), Signalled);
            kit.Add(GraphNodes.Act("call/Graph.Signal", "Signal", GraphCat, Every, true,
                "Runs every When signalled node of this name, in every graph loaded, before going on",
                GraphNodes.In("name", PinKind.Text, "go"), GraphNodes.In("value", PinKind.Any)), s =>
            {
                var name = s.Text(0);
                if (!Signalled.HeardFor(name))
                {
                    // Nobody listening: nothing to copy or send.
                    return 0;
                }

                // When Open gives nothing, no signal is sent; otherwise slot 0 takes the value and
                // Fire is called with it and the name.
                var mail = Signalled.Open();
                if (mail == null)
                {
                    return 0;
                }

                mail[0] = s.In(1);
                Signalled.Fire(mail, name);
                return 0;
            });
            kit.Add(GraphNodes.Act("call/Graph.Log", "Write to log", GraphCat, Every, false,
                "Writes a line into the game's log (Player.log), named by the mod and graph, and into the F7 debugger's run log",
                GraphNodes.In("text", PinKind.Text)), s =>
            {
                s.Graph.Logged++;
                if (s.Graph.Logged == MostLines)
                {
                    s.Problem("wrote " + MostLines + " lines into the log - no more this time");
                }
                else if (s.Graph.Logged < MostLines)
                {
                    // Prefixed with the mod's id when there is a mod, then the graph's name; a
                    // null Say skips the game's log, but s.Wrote still records the text.
                    Say?.Invoke("[Graphs] " + (s.Mod != null ? s.Mod.Id + " " : "") + s.Graph.Name + ": " + s.Text(0));
                    s.Wrote(s.Text(0));
                }

                return 0;
            });
            kit.Add(GraphNodes.Act("call/Graph.Check", "Check that", GraphCat, Every, false,
                "Tells it as a problem of the graph when the condition doesn't hold: a check of the mod's own (and the game's smoke test)",
                GraphNodes.In("condition", PinKind.Bool), GraphNodes.In("what", PinKind.Text, "it holds")), s =>
            {
                // A failed condition reports "check failed: " with the what text; either way the
                // node returns 0 and the run goes on.
                var ok = s.Bool(0);
                var what = s.Text(1);
                if (!ok)
                {
                    s.Problem("check failed: " + what);
                }

                Checked?.Invoke(s.Graph, what, ok);
                return 0;
            });
        }
        #endregion

        /// <summary>
        /// The one random source for Chance, the random nodes and Random item; being a public
        /// field, it can be replaced, for instance by a seeded Random for repeatable rolls.
        /// </summary>
        public static Random Dice = new Random();

        /// <summary>
        /// The event objects behind Scene started, When signalled and Every so often; their ids
        /// match the ones given to GraphNodes.Event.
        /// </summary>
        public static readonly GraphEvent Started = new GraphEvent("event/Graph.Started", Every);

        /// <summary>
        /// KeyPin names the When signalled node's name pin.
        /// </summary>
        public static readonly GraphEvent Signalled = new GraphEvent("event/Graph.Signal", Every) { KeyPin = "name" };

        public static readonly EveryEvent Timer = new EveryEvent("event/Graph.Every");

        /// Where the log node's lines go: the game's log.
        public static Action<string> Say = text => Debug.Log(text);

        /// <summary>
        /// The operations Fold, Apply, Number and Whole work with; Power is the default arm in
        /// Number and Whole, so any member added without its own case would be worked as a power.
        /// </summary>
        private enum Arith : byte
        {
            Add,
            Subtract,
            Multiply,
            Divide,
            Remainder,
            Min,
            Max,
            Power
        }

        /// <summary>
        /// The six tests of Holds; MoreOrSame is its default arm.
        /// </summary>
        private enum Order : byte
        {
            Same,
            Differ,
            Less,
            LessOrSame,
            More,
            MoreOrSame
        }

        /// <summary>
        /// The operations Arith2 accepts. The first four must stay in the same order as Arith's
        /// first four because Arith2 casts between them; WholeDivide is handled before the cast.
        /// </summary>
        public enum ArithOp : byte
        {
            Add,
            Subtract,
            Multiply,
            Divide,
            WholeDivide
        }
    }
}
