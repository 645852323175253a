using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Modding.Graphs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
    /// <summary>A node of the graph, drawn. A plain node is a box with a title bar and rows of pins
    /// and value boxes. A node with a symbol is compact, with its value boxes along its side. A
    /// variable is a pill, and a reroute is a dot. Every form carries its pin handles, a badge for
    /// its problems, a selection ring and its comment.</summary>
    public sealed class NodeView : VisualElement
    {
        /// <summary>The doc's node this is, the shape it was laid out in and its definition (null
        /// when the game has no such node).</summary>
        public readonly GraphNode Node;
        public readonly NodeShape Shape;
        public readonly NodeDef Def;

        /// <summary>The key a pin is filed under: its name, marked as input or output.</summary>
        private static string Key(string pin, bool output) => (output ? ">" : "<") + pin;

        private readonly GraphCanvas _canvas;

        /// <summary>Handles by pin and wire side, the little squares a wire drags from.</summary>
        private readonly Dictionary<string, VisualElement> _handles = new Dictionary<string, VisualElement>(System.StringComparer.Ordinal);

        /// <summary>The value boxes and pin labels by pin, the ring that lights the selection, the
        /// problems badge, the title and the comment under the node.</summary>
        private readonly Dictionary<string, VisualElement> _values = new Dictionary<string, VisualElement>(System.StringComparer.Ordinal);

        private readonly Dictionary<string, Label> _labels = new Dictionary<string, Label>(System.StringComparer.Ordinal);
        private VisualElement _ring, _badge;
        private Label _title;
        private Label _comment;

        /// <summary>The node's expression field, the mark under the spot a mistake points at, and
        /// the mistake's text.</summary>
        private TextField _expr;
        private VisualElement _exprMark;
        private Label _exprWrong;

        /// <summary>Each settable pin's value as last shown or typed, so the value widget is rebuilt
        /// only when the doc's value differs from it.</summary>
        private readonly Dictionary<string, JToken> _typed = new Dictionary<string, JToken>(System.StringComparer.Ordinal);

        public NodeView(GraphCanvas canvas, GraphNode node, NodeShape shape, NodeDef def)
        {
            _canvas = canvas;
            Node = node;
            Shape = shape;
            Def = def;
            AddToClassList("f-node");
            AddToClassList(def == null ? "f-missing" : "f-" + def.Role.ToString().ToLowerInvariant());
            style.width = shape.W;
            style.height = shape.H;
            // Symbol and pill are checked before dot, so a shape that is both a pill and a dot
            // takes the pill form.
            if (shape.Symbol != null || shape.Pill) { Small(shape, def); return; }
            if (shape.Dot) { Dot(shape, def); return; }

            // the title bar, tinted with the node's kind
            var head = BenchLook.Box("f-head");
            if (shape.Rows == 0) head.AddToClassList("f-only");
            if (def is not null)
            {
                // A node is an entry when its id is under "fn/" but is not the function's own
                // input or output node.
                var entry = def.Id.StartsWith("fn/", System.StringComparison.Ordinal) && def.Id != "fn/in" && def.Id != "fn/out";
                head.style.backgroundColor = FlowLook.Head(def.Role, entry, entry && !FlowLook.IsOwnFunction(def.Id));
                if (def.Role == NodeRole.Action)
                {
                    // This is only a mark in the title bar. With its handle class removed and
                    // picking ignored, it never starts a wire, and Wired = true draws it filled.
                    var run = new PinMark(new PinDef { Kind = PinKind.Exec }) { Wired = true };
                    run.RemoveFromClassList("f-handle");
                    run.AddToClassList("f-head-run");
                    run.pickingMode = PickingMode.Ignore;
                    head.Add(run);
                }
            }
            // A set node is tinted with the kind of its first data output, or dim when it has
            // none.
            if (def is not null && NodeLayout.IsSet(def.Id))
            {
                AddToClassList("f-setpill");
                var what = def.Pins.FirstOrDefault(p => p.Out && !p.IsExec);
                var c = what is null ? FlowLook.Dim : FlowLook.Kind(what.Kind, what.Type);
                head.style.backgroundColor = FlowLook.Mix(c, 0.32f, FlowLook.Panel);
                style.borderTopColor = style.borderBottomColor = style.borderLeftColor = style.borderRightColor = FlowLook.Mix(c, 0.55f, FlowLook.Panel);
            }
            if (def?.Family is not null)
            {
                var family = NodeCatalog.FamilyOf(def.Id, _canvas.Doc?.Graph);
                // The menu appears only when the family has another variant to switch to.
                if (family is not null && family.Variants.Length > 1)
                {
                    // one node of its family: its own title opens the menu of the others
                    var pick = BenchLook.Box("f-variant", "nodrag");
                    _title = BenchLook.Strong(shape.Title, "f-title");
                    pick.Add(_title);
                    pick.Add(new Icon("chev", 12));
                    pick.tooltip = $"One node of {family.Title.ToLowerInvariant()}: pick another";
                    // Both the click and the press are stopped, so the canvas neither drags nor
                    // selects the node.
                    pick.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _canvas.AskVariant(Node, pick); });
                    pick.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
                    head.Add(pick);
                }
                else { _title = BenchLook.Strong(shape.Title, "f-title"); head.Add(_title); }
            }
            else { _title = BenchLook.Strong(shape.Title, "f-title"); head.Add(_title); }
            head.Add(BenchLook.Box("sp"));
            if (shape.Field)
            {
                // The button is also shown when no doc is open. It is left out only for a
                // read-only doc.
                if (_canvas.Doc?.ReadOnly != true)
                {
                    var expand = BenchLook.Btn("As nodes", () => _canvas.AskExpand(Node), null, "sm ghost f-expand");
                    expand.AddToClassList("nodrag");
                    expand.tooltip = "Show as nodes";
                    head.Add(expand);
                }
            }
            if (NodeLayout.ShowsSide(def))
            {
                var chip = BenchLook.Text(NodeLayout.ChipText(def.Side), "f-chip", "mono");
                chip.tooltip = def.Side == NodeSide.Local
                    ? "Runs on the machine of the player it concerns"
                    : "Runs on every machine: looks and sounds";
                head.Add(chip);
            }
            _badge = BenchLook.Box("b-badge", "f-badge");
            _badge.style.display = DisplayStyle.None;
            head.Add(_badge);
            head.tooltip = def is null
                ? "This game has no node \"" + node.Node + "\": its wires are kept, it does nothing"
                : Help.Line(def, def.Family is null ? null : NodeCatalog.FamilyOf(def.Id, _canvas.Doc?.Graph))
                    + "\n" + Where(def.Side);
            Add(head);

            // the rows of pins and their value boxes
            if (shape.Rows > 0)
            {
                var body = BenchLook.Box("f-body");
                for (var r = 0; r < shape.Rows; r++)
                {
                    // When the node has an expression field, row 0 is the field alone. Any pin
                    // placed on row 0 gets a handle but no label or value box.
                    if (shape.Field && r == 0) { body.Add(ExpressionRow()); continue; }
                    var line = BenchLook.Box("f-row");
                    var left = BenchLook.Box("f-left");
                    var right = BenchLook.Box("f-right");
                    line.Add(left);
                    line.Add(BenchLook.Box("sp"));
                    line.Add(right);
                    foreach (var pin in shape.Pins)
                    {
                        if (pin.Row != r) continue;
                        var label = shape.Field && pin.Out ? "= " + KindWords(pin.Pin.Kind) : NodeLayout.Label(pin.Pin);
                        if (pin.Out)
                        {
                            // An output with no label still gets its handle from Handles.
                            if (label.Length == 0) continue;
                            var l = BenchLook.Text(label, "f-pin", "f-out");
                            l.tooltip = Help.Tip(Help.Pin(pin.Pin));
                            Renames(l, pin.Pin, def);
                            _labels[Key(pin.Pin.Name, true)] = l;
                            right.Add(l);
                            continue;
                        }
                        if (label.Length > 0)
                        {
                            var l = BenchLook.Text(label, "f-pin");
                            l.tooltip = Help.Tip(Help.Pin(pin.Pin));
                            Renames(l, pin.Pin, def);
                            _labels[Key(pin.Pin.Name, false)] = l;
                            left.Add(l);
                        }
                        // Exec pins never get a value box, and a width of 0 means the pin takes
                        // none.
                        var width = pin.Pin.IsExec ? 0 : NodeLayout.ValueWidth(pin.Pin, def);
                        // A node with no definition shows no value boxes.
                        if (width > 0 && def is not null)
                        {
                            var value = BenchLook.Box("f-value", "nodrag");
                            value.style.width = width;
                            if (label.Length > 0) value.style.marginLeft = 6;
                            // The slot has to be filed before Typing, which reads it back by name.
                            _values[pin.Pin.Name] = value;
                            Typing(pin.Pin);
                            left.Add(value);
                        }
                    }
                    body.Add(line);
                }
                // a button for one more input pin
                if (shape.AddPin) body.Add(AddPinRow());
                Add(body);
            }
            // Handles, then the breakpoint, ring and comment are added after the body, so they are
            // drawn over it.
            Handles(shape);
            Finish();
        }

        /// <summary>Double-clicking a pin label of a function's input or output node asks to rename
        /// it; caught on the way down so the node's drag does not take the click.</summary>
        private void Renames(Label l, PinDef pin, NodeDef def)
        {
            // Only data pins of a function's input or output node can be renamed.
            if (pin.IsExec || def == null || def.Id is not ("fn/in" or "fn/out")) return;
            l.AddToClassList("f-renames");
            l.tooltip += "\nDouble-click to rename it";
            // This runs on the way down, so it gets ahead of the node's own drag. Only a left
            // double-click renames.
            l.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.clickCount == 2 && e.button == 0) { e.StopPropagation(); _canvas.AskRename(Node, pin, l); }
            }, TrickleDown.TrickleDown);
        }

        private VisualElement AddPinRow()
        {
            var row = BenchLook.Box("f-row", "f-addpin-row");
            var b = BenchLook.Btn("Add pin", () => _canvas.AskAddPin(Node), "plus", "sm ghost f-addpin");
            b.AddToClassList("nodrag");
            b.tooltip = "One more input (right-click a pin to take it out)";
            // In a read-only doc the button is hidden rather than removed, so the row keeps its
            // height.
            if (_canvas.Doc?.ReadOnly ?? false) b.style.visibility = Visibility.Hidden;
            row.Add(b);
            return row;
        }

        /// <summary>A variable as a pill with its scope mark, or a compact node with its symbol and
        /// its value boxes set down along its side.</summary>
        private void Small(NodeShape shape, NodeDef def)
        {
            if (shape.Pill)
            {
                AddToClassList("f-pill");
                var outPin = shape.Pins.FirstOrDefault(p => p.Out).Pin;
                var c = outPin is null ? FlowLook.Dim : FlowLook.Kind(outPin.Kind, outPin.Type);
                style.backgroundColor = FlowLook.Mix(c, 0.22f, FlowLook.Panel);
                style.borderTopColor = style.borderBottomColor = style.borderLeftColor = style.borderRightColor =
                    FlowLook.Mix(c, 0.6f, FlowLook.Panel);
                // The scope falls back to Graph when there is no doc or no variable by that name.
                var scope = _canvas.Doc?.Graph.Var(NodeLayout.VarOf(Node.Node))?.Scope ?? VarScope.Graph;
                var mark = BenchLook.Text(ScopeMark(scope), "f-pill-mark", "mono");
                mark.tooltip = ScopeName(scope);
                Add(mark);
                var name = BenchLook.Strong(shape.Title, "f-pill-name");
                var help = Help.Tip(Help.Line(def, null));
                name.tooltip = help;
                Add(name);
                // The tip is asked for again on each hover, with the definition's help added below
                // it. If PillTip returns null, the last tip stays.
                RegisterCallback<PointerEnterEvent>(_ =>
                {
                    var tip = _canvas.PillTip?.Invoke(Node);
                    if (tip is not null) name.tooltip = tip + (string.IsNullOrEmpty(help) ? "" : "\n" + help);
                });
            }
            else
            {
                AddToClassList("f-compact");
                foreach (var pin in shape.Pins)
                {
                    // Only inputs listed in Boxed get a box beside the compact node.
                    if (pin.Out || !shape.Boxed.Contains(pin.Pin.Name) || def is null) continue;
                    var value = BenchLook.Box("f-value", "nodrag", "f-compact-value");
                    value.style.left = 9;
                    // For example, a handle at y 30 puts the box's top at 19.
                    value.style.top = pin.Handle.y - 10 - 1;
                    value.style.width = NodeLayout.ValueWidth(pin.Pin, def);
                    _values[pin.Pin.Name] = value;
                    Typing(pin.Pin);
                    Add(value);
                }
                // In a read-only doc the compact chip is left out entirely.
                if (shape.AddPin && _canvas.Doc?.ReadOnly != true)
                {
                    var chip = BenchLook.Btn("pin", () => _canvas.AskAddPin(Node), "plus", "sm f-addpin-chip");
                    chip.AddToClassList("nodrag");
                    chip.tooltip = "One more input (right-click a pin to take it out)";
                    Add(chip);
                }
                var symbol = BenchLook.Strong(shape.Symbol, "f-symbol");
                symbol.style.left = shape.SymbolLeft - 1;
                symbol.style.right = 9;
                symbol.tooltip = Help.Tip(Help.Line(def, def?.Family is null ? null : NodeCatalog.FamilyOf(def.Id)));
                if (def?.Family is not null)
                {
                    var family = NodeCatalog.FamilyOf(def.Id);
                    if (family is not null && family.Variants.Length > 1)
                    {
                        symbol.AddToClassList("f-symbol-pick");
                        symbol.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _canvas.AskVariant(Node, symbol); });
                        symbol.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
                    }
                }
                Add(symbol);
            }
            _badge = BenchLook.Box("b-badge", "f-badge", "f-badge-small");
            _badge.style.display = DisplayStyle.None;
            Add(_badge);
            Handles(shape);
            Finish();
        }

        /// <summary>A reroute dot: a disc in the colour of the wire it bends, and nothing else.</summary>
        private void Dot(NodeShape shape, NodeDef def)
        {
            AddToClassList("f-dot");
            // The dot takes its colour from its first pin, using the run colour for an exec wire.
            var i = shape.Pins.Count > 0 ? shape.Pins[0].Pin : null;
            var c = i is null ? FlowLook.Dim : i.IsExec ? FlowLook.Run : FlowLook.Kind(i.Kind, i.Type);
            var disc = BenchLook.Box("f-dot-disc");
            disc.style.backgroundColor = c;
            // The disc ignores picking, so presses go to the dot and its handles.
            disc.pickingMode = PickingMode.Ignore;
            Add(disc);
            tooltip = "A reroute dot: drag it to bend the wire, delete it and the wire runs straight again";
            _badge = BenchLook.Box("b-badge", "f-badge", "f-badge-small");
            _badge.style.display = DisplayStyle.None;
            Add(_badge);
            Handles(shape);
            Finish();
        }

        /// <summary>The scope a variable lives under, on its pill: its initial letter, and the name
        /// behind it for the hover.</summary>
        public static string ScopeMark(VarScope s) => s switch { VarScope.Local => "L", VarScope.Mod => "M", VarScope.Thing => "T", _ => "G" };

        public static string ScopeName(VarScope s) => s switch
        {
            VarScope.Local => "Local: its own in each run",
            VarScope.Mod => "Mod: shared by every graph of the mod",
            VarScope.Thing => "On things: one for each person or thing",
            _ => "Graph: kept between runs",
        };

        private VisualElement ExpressionRow()
        {
            var row = BenchLook.Box("f-row", "f-expr-row");
            // An expression that is missing or not a string shows as empty.
            var text = Node.Values.TryGetValue("expression", out var v) && v.Type == JTokenType.String
                ? (string)v! : "";
            // Because the field is not delayed, every keystroke is reported with the cursor
            // position.
            var field = new TextField { value = text, isDelayed = false };
            field.AddToClassList("b-input");
            field.AddToClassList("mono");
            field.AddToClassList("nodrag");
            field.AddToClassList("f-expr");
            field.isReadOnly = _canvas.Doc?.ReadOnly ?? false;
            field.RegisterValueChangedCallback(e => _canvas.ExpressionTyped(Node, e.newValue, field.cursorIndex));
            // Pressing in the field must not start a drag of the node.
            field.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            row.Add(field);
            _expr = field;
            _exprMark = BenchLook.Box("f-expr-mark");
            _exprMark.pickingMode = PickingMode.Ignore;
            _exprMark.style.display = DisplayStyle.None;
            row.Add(_exprMark);
            // If this node's expression had focus before the view was rebuilt, focus and the
            // cursor are restored on a later tick. The cursor is clamped, so a cursor of 12 in
            // "a+b" lands at 3.
            if (_canvas.ExprFocus == Node.Id)
            {
                field.schedule.Execute(() =>
                {
                    field.Focus();
                    var i = Mathf.Clamp(_canvas.ExprCursor, 0, field.value.Length);
                    field.SelectRange(i, i);
                });
            }
            return row;
        }

        /// <summary>The node's mistake, put where it is: under its expression, with a little mark at
        /// the spot in the text it reported.  The text carries the position as "at N", counted from
        /// one, and the mark is measured in the mono face so it sits under the character.</summary>
        private void Mistake(GraphDoc doc)
        {
            string msg = null;
            int at = -1;
            // Only this node's first problem with text is used. A position is read only when the
            // text starts with "at N". For example, "at 5" gives index 4, and "at 0" gives -1,
            // which hides the mark.
            foreach (var p in doc.Problems)
            {
                if (p.Node != Node.Id || p.Text is null) continue;
                msg = p.Text;
                var m = Regex.Match(p.Text, @"^at (\d+)");
                if (!m.Success) break;
                at = int.Parse(m.Groups[1].Value) - 1;
                break;
            }
            // The mistake label is made once, on the first call, and reused after that.
            if (_exprWrong is null)
            {
                _exprWrong = BenchLook.Text("", "f-expr-wrong");
                _exprWrong.pickingMode = PickingMode.Ignore;
                Add(_exprWrong);
            }
            _exprWrong.text = msg ?? "";
            _exprWrong.style.display = msg is null ? DisplayStyle.None : DisplayStyle.Flex;
            // A node without an expression row shows only the mistake's text, never the mark.
            if (_expr is null || _exprMark is null) return;
            var text = _expr.value ?? "";
            if (at < 0 || msg is null) { _exprMark.style.display = DisplayStyle.None; return; }
            // A position past the end is clamped to the text length. The mark then sits after the
            // last character with a width of 7.
            at = Mathf.Clamp(at, 0, text.Length);
            var x0 = FlowText.Width(text.Substring(0, at), 12, FlowText.Face.Mono);
            var w = at < text.Length ? FlowText.Width(text.Substring(at, 1), 12, FlowText.Face.Mono) : 7f;
            // For example, with at = 3 and the three characters before it measuring 21, the mark
            // starts at 44. Its width is never below 6.
            _exprMark.style.left = 23 + x0;
            _exprMark.style.width = Mathf.Max(6, w);
            _exprMark.style.display = DisplayStyle.Flex;
        }

        /// <summary>What a pin of this kind holds, in plain words.</summary>
        public static string KindWords(PinKind k) => k switch { PinKind.Int => "whole number", PinKind.Float => "number", PinKind.Bool => "yes or no", _ => k.ToString().ToLowerInvariant() };

        private void Handles(NodeShape shape)
        {
            foreach (var pin in shape.Pins)
            {
                var handle = new PinMark(pin.Pin);
                handle.AddToClassList(pin.Pin.IsExec ? "f-exec" : "f-data");
                // For example, a pin at (0, 30) puts its handle's top-left corner at (-10, 20).
                handle.style.left = pin.Handle.x - 9 - 1;
                handle.style.top = pin.Handle.y - 9 - 1;
                if (!pin.Pin.IsExec) handle.AddToClassList("f-k-" + pin.Pin.Kind.ToString().ToLowerInvariant());
                // The canvas reads this to know which node, pin and side a dragged wire starts
                // from.
                handle.userData = new PinRef { Node = Node.Id, Pin = pin.Pin.Name, Out = pin.Out };
                handle.tooltip = Help.Tip(Help.Pin(pin.Pin) + (pin.Out ? "" : "\nAlt-click takes its wire off"));
                // The key includes the side, so an input and an output with the same name get
                // separate handles.
                _handles[Key(pin.Pin.Name, pin.Out)] = handle;
                Add(handle);
            }
        }

        /// <summary>The breakpoint dot on actions and flow nodes, the selection ring and the comment
        /// label; then the node is put in its place.</summary>
        private void Finish()
        {
            // A breakpoint needs a canvas that reports breakpoints, a known definition and a node
            // that is not a dot. Only actions and flow nodes get one.
            if (_canvas.IsBreak != null && Def is not null && !Shape.Dot && Def.Role is NodeRole.Action or NodeRole.Flow)
            {
                var dot = BenchLook.Box("f-break", "nodrag");
                dot.EnableInClassList("on", _canvas.IsBreak(Node.Id));
                dot.tooltip = "A breakpoint: the run stops here";
                dot.RegisterCallback<PointerDownEvent>(e =>
                {
                    e.StopPropagation();
                    _canvas.ToggleBreak(Node.Id);
                    // After the toggle, the state is read back from the canvas rather than flipped
                    // here.
                    dot.EnableInClassList("on", _canvas.IsBreak(Node.Id));
                });
                Add(dot);
            }
            _ring = BenchLook.Box("f-ring");
            _ring.pickingMode = PickingMode.Ignore;
            Add(_ring);
            _comment = BenchLook.Text("", "f-comment");
            _comment.pickingMode = PickingMode.Ignore;
            Add(_comment);
            Place();
        }

        /// <summary>A settable pin's value: the same editor the inspector shows, in the box the
        /// pin reserved for it; rebuilt when the doc's value differs from the one shown.</summary>
        private void Typing(PinDef pin)
        {
            var slot = _values[pin.Name];
            slot.Clear();
            var token = Value(pin);
            // A deep copy is kept, so a later change to the doc's token cannot also change the
            // remembered value and hide the difference from Refresh.
            _typed[pin.Name] = token?.DeepClone();
            // The value is remembered before it goes to the canvas, so the next Refresh finds the
            // doc's value equal to it and does not rebuild the widget while it is being typed in.
            slot.Add(FlowFields.Inline(_canvas.Root, pin, token, v => { _typed[pin.Name] = v?.DeepClone(); _canvas.Typed(Node, pin.Name, v); }, Def));
        }

        /// <summary>Where the game makes the node happen, in words for its tooltip.</summary>
        public static string Where(NodeSide side) => side switch
        {
            NodeSide.Everywhere => "Runs on every machine",
            NodeSide.Local => "Runs on the machine of the player it concerns",
            _ => "Runs where the game is decided: single player, the host, the server",
        };

        /// <summary>
        /// The doc's value comes first, then the pin's default.
        /// </summary>
        private JToken Value(PinDef pin) => Node.Values.TryGetValue(pin.Name, out var v) ? v : pin.Default;

        public void Place()
        {
            style.left = Node.X;
            style.top = Node.Y;
        }

        /// <summary>Brings the view in step with the doc: its position, a set node's title, the
        /// expression and its mistake, whether it is off, which pins are wired, the typed values,
        /// its problems, its comment and whether it is selected.</summary>
        public void Refresh()
        {
            Place();
            var doc = _canvas.Doc;
            // a set node shows its value in the title, unless the value is wired
            if (_title is not null && Def is not null && NodeLayout.IsSet(Def.Id))
            {
                var wired = doc.Wired(Node.Id, "value", false);
                _title.text = NodeLayout.SetWords(Def.Id, wired
                    ? null
                    : Value(Def.Pins.FirstOrDefault(p => !p.Out && p.Name == "value") ?? new PinDef { Name = "value" }));
            }
            if (Shape.Field)
            {
                // The doc's text is not pushed into a field that has focus, so typing is not
                // overwritten. SetValueWithoutNotify keeps the change from coming back through
                // ExpressionTyped.
                if (_expr is not null && _expr.focusController?.focusedElement != _expr
                    && Node.Values.TryGetValue("expression", out var v)
                    && v.Type == JTokenType.String && (string)v != _expr.value)
                    _expr.SetValueWithoutNotify((string)v);
                Mistake(doc);
            }
            EnableInClassList("f-off", Node.Off);
            foreach (var pin in Shape.Pins)
            {
                var wired = doc.Wired(Node.Id, pin.Pin.Name, pin.Out);
                // Every pin in Shape.Pins got a handle in Handles, so this lookup always finds
                // one.
                _handles[Key(pin.Pin.Name, pin.Out)].EnableInClassList("on", wired);
                if (_handles[Key(pin.Pin.Name, pin.Out)] is PinMark mark) mark.Wired = wired;
                if (pin.Pin.IsExec)
                    _handles[Key(pin.Pin.Name, pin.Out)].EnableInClassList("f-wired", wired);
                if (!pin.Out && _values.TryGetValue(pin.Pin.Name, out var slot))
                {
                    // The box is hidden rather than removed, so the row keeps its layout.
                    slot.style.visibility = wired ? Visibility.Hidden : Visibility.Visible;
                    _typed.TryGetValue(pin.Pin.Name, out var shown);
                    // The widget is rebuilt only when the doc's value differs from the one last
                    // shown or typed, such as after an undo. This also runs while the box is
                    // hidden by a wire.
                    if (!JToken.DeepEquals(shown, Value(pin.Pin))) Typing(pin.Pin);
                }
            }
            var bad = new List<string>();
            // All bad marks are cleared first, so a pin whose problem has gone is shown plain
            // again.
            foreach (var label in _labels.Values) label.RemoveFromClassList("bad");
            foreach (var handle in _handles.Values)
            {
                handle.RemoveFromClassList("bad");
                if (handle is PinMark mark2) mark2.Bad = false;
            }
            foreach (var p in doc.Problems)
            {
                if (p.Node != Node.Id) continue;
                // Badge lines read "pin: text", or just the text when the problem is about the
                // whole node.
                bad.Add(p.Pin is null ? p.Text : p.Pin + ": " + p.Text);
                if (p.Pin is null) continue;
                // A problem names a pin without a side, so both the input and the output with that
                // name are marked.
                foreach (var out2 in new[] { false, true })
                {
                    if (_labels.TryGetValue(Key(p.Pin, out2), out var l)) l.AddToClassList("bad");
                    if (_handles.TryGetValue(Key(p.Pin, out2), out var h))
                    {
                        h.AddToClassList("bad");
                        if (h is PinMark mark) mark.Bad = true;
                    }
                }
            }
            _badge.style.display = bad.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _badge.tooltip = string.Join("\n", bad);
            EnableInClassList("bad", bad.Count > 0);
            _comment.text = Node.Comment ?? "";
            _comment.style.display = string.IsNullOrEmpty(Node.Comment) ? DisplayStyle.None : DisplayStyle.Flex;
            Lit(doc.Selected.Nodes.Contains(Node.Id));
        }

        public void Lit(bool on) => ((VisualElement)this).EnableInClassList("sel", on);

        public void Connecting(string pin, bool output, bool on)
        {
            // A null pin or one this view has no handle for is ignored.
            if (pin is not null && _handles.TryGetValue(Key(pin, output), out var h))
            {
                h.EnableInClassList("connecting", on);
                if (h is PinMark mark) mark.Lit = on;
            }
        }
    }
}
