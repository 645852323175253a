using System;
using System.Collections.Generic;
using System.Globalization;
using Modding.Bench.Pick;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Bench.Flow
{
    /// <summary>One pin, where it sits on a node - the row it is drawn beside, and the spot a drag catches.</summary>
    public struct PinSpot
    {
        public PinDef Pin;
        public bool Out;
        public int Row;

        /// <summary>The centre of the pin's handle.</summary>
        public Vector2 Handle;

        /// <summary>The point a wire actually joins at - just outside the handle.</summary>
        public Vector2 Wire
        {
            get
            {
                // The wire's end sits half a mark outward from the handle: right of an output,
                // left of an input. With MarkSize 12 that is 6 pixels.
                return new Vector2(
                    Handle.x + (Out ? NodeLayout.MarkRadius : -NodeLayout.MarkRadius),
                    Handle.y);
            }
        }
    }


    /// <summary>
    /// Where everything on a node stands, in pixels, before anything is drawn: its size,
    /// its name and mark, and where each pin sits.
    /// </summary>
    public sealed class NodeShape
    {
        public float W;
        public float H;

        /// <summary>How many pin rows, the expression field's among them.</summary>
        public int Rows;

        /// <summary>The name shown on the node.</summary>
        public string Title;

        /// <summary>
        /// The short mark a small node shows, so the node is recognisable without reading
        /// its name. Null on the other shapes.
        /// </summary>
        public string Symbol;

        /// <summary>This node's pins, on whichever side they fell.</summary>
        public readonly List<PinSpot> Pins = new List<PinSpot>();

        /// <summary>Drawn as a pill - a variable read.</summary>
        public bool Pill;

        /// <summary>
        /// Reserve room for the bar that adds a pin - on a node that actually grows ones.
        /// </summary>
        public bool AddPin;


        /// <summary>
        /// Pixels between the top edge and the first row of pins - the header's height, or
        /// zero on a shape without one.
        /// </summary>
        public float Top = 30f;

        /// <summary>
        /// Where a small node's mark begins, past the widest value box on its left.
        /// </summary>
        public float SymbolLeft;

        /// <summary>
        /// Input pins given a value box on a small node.
        /// </summary>
        public readonly HashSet<string> Boxed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Drawn as a dot - a reroute.</summary>
        public bool Dot;

        /// <summary>The expression node, whose text field takes the first row.</summary>
        public bool Field;

        /// <summary>Where a named pin sits on the given side; false when there is none.</summary>
        public bool Find(string pin, bool output, out PinSpot spot)
        {
            foreach (PinSpot p in Pins)
            {
                // Side and name must both match, because an input and an output may share a name.
                // The first match wins.
                if (p.Out == output && p.Pin.Name == pin)
                {
                    spot = p;
                    return true;
                }
            }

            spot = default;
            return false;
        }
    }


    /// <summary>
    /// Sizes and positions of nodes, in pixels. Every shape is measured here before drawing.
    /// </summary>
    public static class NodeLayout
    {
        /// <summary>Height of the header that carries the name and the side chip.</summary>
        public const float Head = 30f;

        /// <summary>Height of one pin row.</summary>
        public const float Row = 24f;

        /// <summary>Space above and below the pin rows.</summary>
        public const float Pad = 4f;

        /// <summary>Size of a pin's handle, and of a colour value's swatch.</summary>
        public const float HandleSize = 18f;

        /// <summary>How far a pin's handle sits out past the node's edge.</summary>
        public const float HandleOut = 6f;

        /// <summary>Half the handle's size.</summary>
        public const float HandleRadius = 9f;

        /// <summary>The node's border.</summary>
        public const float Border = 1f;

        public const float NoteDotRadius = 5f;

        /// <summary>Narrowest a full size node is.</summary>
        public const float MinWidth = 140f;

        /// <summary>Widest a full size node grows to.</summary>
        public const float MaxWidth = 400f;

        /// <summary>The grid every width and every paste snaps to.</summary>
        public const float Grid = 10f;

        /// <summary>The font size of names and pin labels.</summary>
        public const float Font = 12f;

        /// <summary>
        /// Room between a pin's name and its value box.
        /// </summary>
        public const float LabelGap = 6f;

        public const float Gutter = 16f;

        /// <summary>
        /// Between the pins down the left and the pins down the right, on a row that has both.
        /// </summary>
        public const float Between = 20f;

        /// <summary>Width of a value that is picked from a list.</summary>
        public const float PickWidth = 120f;

        /// <summary>
        /// Half the mark's size - how far a wire's end sits out from a handle's centre.
        /// </summary>
        public static float MarkRadius { get { return MarkSize / 2; } }

        public const float PillMark = 16f;

        /// <summary>
        /// Height of a variable read's pill.
        /// </summary>
        public const float PillHeight = 26f;

        /// <summary>The least width a small node's mark takes.</summary>
        public const float SymbolWidth = 34;

        /// <summary>The least height of a small node.</summary>
        public const float LeastSmall = 48f;

        /// <summary>Padding inside a small node.</summary>
        public const float SmallPad = 10f;

        /// <summary>The font size of a small node's mark.</summary>
        public const float SymbolFont = 24f;

        public const float ValueHeight = 20f;

        /// <summary>
        /// The size of a reroute's dot.
        /// </summary>
        public const float DotSize = 16f;

        /// <summary>The expression node, whose text field takes a row of its own.</summary>
        public const string Expression = "math/Expression";

        /// <summary>Its text input, shown in that field rather than as a pin.</summary>
        public const string ExpressionPin = "expression";


        /// <summary>The size of a pin's mark.</summary>
        public static float MarkSize = 12f;

        /// <summary>Whether a node with a short mark is drawn small, showing the mark.</summary>
        public static bool Compact = true;


        /// <summary>The current look as a key: small nodes or not, and the mark size.</summary>
        public static string LookKey { get { return (Compact ? "c" : "h") + MarkSize.ToString(CultureInfo.InvariantCulture); } }


        private const string VarGet = "var/get/";
        private const string VarSet = "var/set/";
        private const string VarOp  = "var/op/";


        /// <summary>How wide the box for a pin's value is; zero for a pin that has none.</summary>
        public static float ValueWidth(PinDef p, NodeDef def = null)
        {
            // Widths in pixels. A text or object pin with a pick list gets PickWidth; an object
            // pin without one gets no box at all, and neither does an execution pin or an unknown
            // kind.
            switch (p.Kind)
            {
                case PinKind.Bool:
                    return 14f;
                case PinKind.Int:
                case PinKind.Float:
                    return 52f;
                case PinKind.Text:
                    return PinPicks.For(def, p) == null ? 96f : PickWidth;
                case PinKind.Object:
                    return PinPicks.For(def, p) == null ? 0f : PickWidth;
                case PinKind.Enum:
                    return 90f;
                case PinKind.Vector:
                    return 84f;
                case PinKind.Colour:
                    return HandleSize;
                case PinKind.Any:
                    return 80f;
                default:
                    return 0f;
            }
        }


        /// <summary>Whether a pin shows its name - all but the execution arrows "in" and "then".</summary>
        public static bool Named(PinDef p)
        {
            // && binds tighter than ||: a data pin always shows its name, and an execution pin
            // does unless it is "in" or "then".
            return !p.IsExec || p.Name != "in" && p.Name != "then";
        }


        /// <summary>The words beside a pin.</summary>
        public static string Label(PinDef p)
        {
            return Named(p) ? p.Shown : "";
        }


        /// <summary>A node's title, or the last part of its id where it has none.</summary>
        public static string TitleOf(NodeDef def, string id)
        {
            if (def != null && !string.IsNullOrEmpty(def.Title))
                return def.Title;

            // The fallback runs from the definition's id to the given id to "?". "math/Expression"
            // becomes "Expression", and a name with no slash is kept whole.
            string full = (def != null ? def.Id : null) ?? id ?? "?";
            int slash = full.LastIndexOf('/');
            return slash < 0 ? full : full.Substring(slash + 1);
        }


        /// <summary>Splits pins into inputs and outputs, the execution ones first on each side.</summary>
        public static void Sides(IEnumerable<PinDef> pins, List<PinDef> ins, List<PinDef> outs)
        {
            ins.Clear();
            outs.Clear();

            // Two passes put the execution pins first on each side, then the data pins, each group
            // in declaration order. The pins are enumerated twice.
            foreach (bool exec in new[] { true, false })
            {
                foreach (PinDef p in pins)
                {
                    if (p.IsExec == exec)
                        (p.Out ? outs : ins).Add(p);
                }
            }
        }


        /// <summary>A small node: its mark, value boxes for the inputs that are not wired, and its pins down either edge.</summary>
        private static NodeShape Small(NodeDef def, ICollection<string> wired)
        {
            // A small node has no header, so its rows start at the top edge.
            NodeShape s = new NodeShape
            {
                Title  = TitleOf(def, null),
                Symbol = def.Compact,
                Top    = 0f,
                AddPin = def.Grows != null
            };

            List<PinDef> ins = new List<PinDef>(), outs = new List<PinDef>();
            Sides(def.Pins, ins, outs);
            // A node with no pins still has one row.
            s.Rows = Math.Max(1, Math.Max(ins.Count, outs.Count));

            float box = 0f;
            foreach (PinDef p in ins)
            {
                // Only data inputs that are not wired get a box. The widest one sets how far the
                // mark is pushed right.
                float w = p.IsExec || wired != null && wired.Contains(p.Name) ? 0f : ValueWidth(p, def);
                if (w > 0f)
                {
                    box = Math.Max(box, w);
                    s.Boxed.Add(p.Name);
                }
            }

            // The mark is never narrower than SymbolWidth, 34, and otherwise is its text plus
            // padding on both sides.
            float mark = Math.Max(SymbolWidth, FlowText.Width(def.Compact, SymbolFont, FlowText.Face.Semi) + 2 * SmallPad);
            s.SymbolLeft = box > 0f ? SmallPad + box + LabelGap : SmallPad;
            // Example: widest box 52 and mark 34. SymbolLeft is 10 + 52 + 6 = 68, and 68 + 34 + 10
            // = 112 rounds up to 120. Nothing goes below 60.
            s.W = (float)Math.Ceiling(Math.Max(60f, s.SymbolLeft + mark + SmallPad) / Grid) * Grid;
            // Height follows the inputs. Three give 8 + 72 = 80; fewer than two give the least,
            // 48.
            s.H = Math.Max(LeastSmall, 8f + ins.Count * Row);

            // Each side is centred on its own. With H 48 and one input, inTop is 12 and the handle
            // sits at y 24.
            float inTop = (s.H - ins.Count * Row) / 2f;
            for (int i = 0; i < ins.Count; i++)
                s.Pins.Add(new PinSpot { Pin = ins[i], Out = false, Row = i, Handle = new Vector2(-HandleOut, inTop + i * Row + Row / 2f) });

            float outTop = (s.H - outs.Count * Row) / 2f;
            for (int i = 0; i < outs.Count; i++)
                s.Pins.Add(new PinSpot { Pin = outs[i], Out = true, Row = i, Handle = new Vector2(s.W + HandleOut, outTop + i * Row + Row / 2f) });

            return s;
        }


        /// <summary>A variable read: a pill with its name, pins at either end.</summary>
        private static NodeShape PillOf(NodeDef def)
        {
            NodeShape s = new NodeShape { Title = TitleOf(def, null), Pill = true, Top = 0f, Rows = 1 };
            // Room for the header height, the title and the pill's rounded end. A title 40 pixels
            // wide gives 30 + 40 + 26 = 96, which rounds up to 100; 80 is the least.
            s.W = (float)Math.Ceiling(Math.Max(80f, Head + FlowText.Width(s.Title, Font, FlowText.Face.Semi) + PillHeight) / Grid) * Grid;
            s.H = PillHeight;

            foreach (PinDef p in def.Pins)
                s.Pins.Add(new PinSpot { Pin = p, Out = p.Out, Row = 0, Handle = new Vector2(p.Out ? s.W : 0f, PillHeight / 2f) });

            return s;
        }


        /// <summary>A reroute: a dot, pins at either side.</summary>
        private static NodeShape DotOf(NodeDef def)
        {
            // A reroute is always 16 by 16, whatever its title.
            NodeShape s = new NodeShape { Title = TitleOf(def, null), Dot = true, Top = 0f, Rows = 1, W = DotSize, H = DotSize };

            foreach (PinDef p in def.Pins)
                s.Pins.Add(new PinSpot { Pin = p, Out = p.Out, Row = 0, Handle = new Vector2(p.Out ? DotSize : 0f, DotSize / 2f) });

            return s;
        }


        /// <summary>
        /// The shape of a node. A node whose definition is missing is drawn from the id and
        /// pins it was saved with; wired inputs get no value box on a small node.
        /// </summary>
        public static NodeShape Shape(NodeDef def, string missingId = null, IEnumerable<PinDef> missingPins = null, ICollection<string> wired = null)
        {
            // The order of checks decides the shape. A reroute is always a dot. A variable read
            // with a short mark is drawn small while Compact is on, and as a pill only when it is
            // off.
            if (def != null && def.Id == "flow/Reroute")
                return DotOf(def);
            if (Compact && def != null && !string.IsNullOrEmpty(def.Compact))
                return Small(def, wired);
            if (def != null && (def.Id ?? "").StartsWith(VarGet, StringComparison.Ordinal))
                return PillOf(def);

            string id = def != null ? def.Id : null;
            NodeShape s = new NodeShape
            {
                Title  = TitleOf(def, missingId),
                AddPin = def != null && def.Grows != null || id == "fn/in" || id == "fn/out"
            };

            List<PinDef> ins = new List<PinDef>(), outs = new List<PinDef>();
            // Without a definition, the saved pins are used, or none at all.
            IEnumerable<PinDef> pins = def != null ? def.Pins : missingPins ?? Array.Empty<PinDef>();
            Sides(pins, ins, outs);

            s.Field = id == Expression;
            int first = 0;
            if (s.Field)
            {
                // The expression's own text pin leaves the input list, and row 0 is kept for the
                // field, so the other inputs start at row 1.
                ins.RemoveAll(p => p.Name == ExpressionPin);
                first = 1;
            }
            s.Rows = first + Math.Max(ins.Count, outs.Count);

            // A set node is titled by its variable and operation, and this title is the one
            // measured below.
            if (def != null && IsSet(def.Id))
                s.Title = SetLabel(def.Id);

            // Header width: 10 pixels either side of the title, the side chip with its gap where
            // shown, then a handle's width.
            float head = 10f + FlowText.Width(s.Title, Font, FlowText.Face.Semi) + 10f;
            if (ShowsSide(def))
                head += LabelGap + Chip(def.Side);
            head += HandleSize;

            float body = 0f;
            for (int i = 0; i < s.Rows - first; i++)
            {
                // Example row: an input label of 30 and a number box of 52 give 32 + 30 + 6 + 52 =
                // 120. An output label of 20 and the 20 between make it 160.
                float w = 32f;
                if (i < ins.Count)
                {
                    PinDef p = ins[i];
                    w += FlowText.Width(Label(p), Font);
                    float value = p.IsExec ? 0f : ValueWidth(p, def);
                    if (value > 0f)
                        w += (Named(p) ? LabelGap : 0f) + value;
                }
                if (i < outs.Count)
                    w += FlowText.Width(Label(outs[i]), Font);
                if (i < ins.Count && i < outs.Count)
                    w += Between;

                body = Math.Max(body, w);
            }

            // The expression node is never under 300 wide, any other under 140. The width is
            // rounded up to the grid, then capped at 400.
            float widest = Math.Max(s.Field ? 300f : MinWidth, Math.Max(head, body));
            s.W = Math.Min(MaxWidth, (float)Math.Ceiling(widest / Grid) * Grid);
            // Example: three rows with the add bar give 30 + 4 + 72 + 4 + 24 = 134. With no rows,
            // the padding is left out too.
            s.H = Head + (s.Rows > 0 ? Pad + s.Rows * Row + Pad : 0f) + (s.AddPin ? Row : 0f);

            for (int i = 0; i < ins.Count; i++)
                s.Pins.Add(new PinSpot { Pin = ins[i], Out = false, Row = first + i, Handle = new Vector2(-HandleOut, RowMiddle(first + i)) });
            for (int i = 0; i < outs.Count; i++)
                s.Pins.Add(new PinSpot { Pin = outs[i], Out = true, Row = first + i, Handle = new Vector2(s.W + HandleOut, RowMiddle(first + i)) });

            return s;
        }


        /// <summary>The height of a row's middle on a full size node.</summary>
        public static float RowMiddle(int row)
        {
            // Row 0 has its middle at 30 + 4 + 12 = 46, the y every full size handle of that row
            // uses.
            return Head + Pad + row * Row + Row / 2f;
        }


        /// <summary>Whether a node sets a variable, plainly or with an operation.</summary>
        public static bool IsSet(string id)
        {
            // Operation nodes count as sets too.
            return id != null && (id.StartsWith(VarSet, StringComparison.Ordinal) || id.StartsWith(VarOp, StringComparison.Ordinal));
        }


        /// <summary>The variable a variable node is about, or null for any other node.</summary>
        public static string VarOf(string id)
        {
            if (id == null) return null;
            if (id.StartsWith(VarGet, StringComparison.Ordinal)) return id.Substring(VarGet.Length);
            if (id.StartsWith(VarSet, StringComparison.Ordinal)) return id.Substring(VarSet.Length);
            if (id.StartsWith(VarOp, StringComparison.Ordinal))
            {
                // The operation ends at the first slash after "var/op/", and the rest is the name.
                // "var/op/add/hp" gives "hp"; with no further slash the answer is null.
                int slash = id.IndexOf('/', VarOp.Length);
                return slash <= 0 ? null : id.Substring(slash + 1);
            }
            return null;
        }


        /// <summary>The operation a set node does - "set" unless it names another.</summary>
        public static string OpOf(string id)
        {
            if (id == null || !id.StartsWith(VarOp, StringComparison.Ordinal))
                return "set";

            int slash = id.IndexOf('/', VarOp.Length);
            // "var/op/add/hp" gives "add". Anything that is not an operation node, or has no slash
            // after the operation, is "set".
            return slash <= 0 ? "set" : id.Substring(VarOp.Length, slash - VarOp.Length);
        }


        /// <summary>A set node's title: the variable, then what is done to it.</summary>
        public static string SetLabel(string id)
        {
            return VarOf(id) + " " + VarOps.Label(OpOf(id));
        }


        /// <summary>A set node's title with the value typed into it, cut short where it is long.</summary>
        public static string SetWords(string id, JToken typed)
        {
            string op = OpOf(id);
            string words = SetLabel(id);
            // These operations take no typed value, so none is shown.
            bool bare = op == "inc" || op == "dec" || op == "toggle";

            if (bare || typed == null || typed.Type == JTokenType.Null)
                return words;

            // Text gets quotes; other values are written as compact JSON.
            string value = typed.Type == JTokenType.String
                ? "\"" + (string)typed + "\""
                : typed.ToString(Newtonsoft.Json.Formatting.None);

            // Past 14 characters the value is cut to 13 and "..." is added. A 20 character value
            // shows as 16.
            return words + " " + (value.Length > 14 ? value.Substring(0, 13) + "..." : value);
        }


        /// <summary>Whether a node's header shows the chip saying where it runs.</summary>
        public static bool ShowsSide(NodeDef def)
        {
            // The chip shows only on actions and events that name a side, never on variable nodes.
            return def != null
                && def.Side != NodeSide.None
                && (def.Role == NodeRole.Action || def.Role == NodeRole.Event)
                && !(def.Id ?? "").StartsWith("var/", StringComparison.Ordinal);
        }


        /// <summary>How wide the side chip is.</summary>
        public static float Chip(NodeSide side)
        {
            // The chip text is measured in mono at size 10. "local" gives 8 + 30 = 38, "all" 8 +
            // 18 = 26.
            return side != NodeSide.None ? 8f + FlowText.Width(ChipText(side), 10f, FlowText.Face.Mono) : 0f;
        }


        /// <summary>The words on the side chip.</summary>
        public static string ChipText(NodeSide side)
        {
            if (side == NodeSide.Local) return "local";
            if (side == NodeSide.Everywhere) return "all";
            return "";
        }


        /// <summary>
        /// The pins a node with no definition still has, read off its wires and its saved values.
        /// </summary>
        public static List<PinDef> PinsOfMissing(Graph g, GraphNode n)
        {
            List<PinDef> pins = new List<PinDef>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            void Add(string name, bool output)
            {
                // The key carries the side, so an input and an output with the same name are two
                // pins, while several wires to one pin add it only once.
                if (name != null && seen.Add((output ? ">" : "<") + name))
                {
                    pins.Add(new PinDef
                    {
                        Name = name,
                        Out  = output,
                        Kind = name == "in" || name == "then" ? PinKind.Exec : PinKind.Any
                    });
                }
            }

            foreach (Wire w in g.Wires)
            {
                if (w.To == n.Id) Add(w.In, false);
                if (w.From == n.Id) Add(w.Out, true);
            }
            // A saved value means an input pin, even with no wire on it.
            foreach (string key in n.Values.Keys)
                Add(key, false);

            return pins;
        }
    }
}
