/*
 * A pannable, zoomable map of boxes joined by wire bundles. Show builds one element per box inside
 * _content, and Place moves and scales that layer as a whole, while _ground draws the column
 * backdrops and wires itself, mapping them to screen each repaint. Hover, pick and live state feed
 * Refresh, which fades what lies outside the focus and recolours borders and rows, then asks the
 * wire layer to redraw. Show must run first: until Map is set, Fit, Refresh and Draw return
 * without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modding.Bench.Flow;
using static Modding.Brains.BrainMap;
using Modding.Graphs;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    /// <summary>
    /// Your brain. Bigger wires carry more. Gold means a switch of yours is bending it.
    /// What is away from the focus is faded, not hidden.
    /// </summary>
    public sealed class BrainMapView : VisualElement
    {
        private static readonly Color Box = FlowLook.C(0x22252a);
        private static readonly Color BoxHead = FlowLook.C(0x2a2e34);
        private static readonly Color ModGold = FlowLook.Gold;

        /// <summary>
        /// Drawn-by-hand layer for column backdrops and wires. It stays screen-sized and
        /// untransformed, so Draw converts every point through _view itself.
        /// </summary>
        private readonly VisualElement _ground;
        /// <summary>
        /// Holds the labels and boxes in map coordinates; Place pans and scales this one element
        /// instead of moving each child.
        /// </summary>
        private readonly VisualElement _content;
        private readonly Dictionary<string, VisualElement> _boxes = new Dictionary<string, VisualElement>();
        /// <summary>
        /// Bundle count labels, kept beside their bundle so Refresh can fade each one by whether
        /// its bundle touches the focus.
        /// </summary>
        private readonly List<(Label count, Bundle bundle)> _counts = new List<(Label, Bundle)>();
        private Viewport _view = Viewport.Identity;
        private string _hover;
        /// <summary>
        /// The id last passed to Live, which gets the green border.
        /// </summary>
        private string _lit;
        private bool _dragging;
        private Vector2 _dragFrom;
        private Vector2 _viewFrom;
        /// <summary>
        /// False until the view has been placed by Fit, a pan, a wheel zoom or the View setter.
        /// While it is false, a layout change refits the map.
        /// </summary>
        private bool _fitted;

        public Map Map { get; private set; }

        /// <summary>
        /// The thing the player looks at. Null while nothing is picked.
        /// </summary>
        public string PickedId { get; private set; }

        /// <summary>
        /// Raised when a box or row is picked, unless the pick was asked not to tell.
        /// </summary>
        public event Action<string> Picked;

        /// <summary>A box or row was double-clicked; carries where it opens to.</summary>
        public event Action<string> Opened;

        /// <summary>The map's pan and zoom as drawn.</summary>
        public Viewport View { get => _view; set { _view = value; _fitted = true; Place(); } }

        public BrainMapView()
        {
            style.flexGrow = 1;
            style.overflow = Overflow.Hidden;
            style.backgroundColor = FlowLook.Bg;
            focusable = true;

            // Added before _content, so the wires sit beneath the boxes. Ignoring picks lets
            // presses on empty space reach the view itself.
            _ground = new VisualElement { pickingMode = PickingMode.Ignore };
            _ground.style.position = Position.Absolute;
            _ground.style.left = _ground.style.top = _ground.style.right = _ground.style.bottom = 0;
            _ground.generateVisualContent += Draw;
            Add(_ground);

            _content = new VisualElement { pickingMode = PickingMode.Ignore };
            _content.style.position = Position.Absolute;
            _content.style.left = _content.style.top = 0;
            // A top-left origin makes screen = map × zoom + translate, the same mapping Draw gets
            // from _view.ToScreen.
            _content.style.transformOrigin = new TransformOrigin(0, 0);
            Add(_content);

            RegisterCallback<WheelEvent>(OnWheel);
            RegisterCallback<PointerDownEvent>(OnDown);
            RegisterCallback<PointerMoveEvent>(OnMove);
            RegisterCallback<PointerUpEvent>(OnUp);
            // Needs keyboard focus, which OnDown takes on every press.
            RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.F) Fit();
            });
            // Centred when there is somewhere to centre it in. Centred against a
            // five-pixel-wide rect means every box is hanging off it.
            RegisterCallback<GeometryChangedEvent>(_ =>
            {
                if (!_fitted && Map != null && layout.width > 10) Fit();
            });
        }

        /// <summary>
        /// True to keep wherever the player has panned to.
        /// </summary>
        public void Show(Map map, bool keepView)
        {
            // Rebuilds every child from scratch. The old elements are dropped, so the row tints
            // and count labels tracked for the previous map go with them.
            Map = map;
            _content.Clear();
            _boxes.Clear();
            _counts.Clear();

            // Each column's id is drawn upper-cased, 12 right of and 10 below its rect's corner.
            foreach (var (id, label) in map.Columns)
            {
                var l = new Label(id.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                l.style.position = Position.Absolute;
                l.style.left = label.x + 12;
                l.style.top = label.y + 10;
                l.style.fontSize = 11;
                l.style.color = FlowLook.Faint;
                l.style.letterSpacing = 1;
                _content.Add(l);
            }
            // Indexed by box id so Refresh can restyle the element for each map box.
            foreach (var box in map.Boxes) _content.Add(_boxes[box.Id] = BoxView(box));

            // Only when it says something.
            foreach (var b in map.Bundles)
                if (b.Look == Look.Runs && b.Carries.Count >= 2)
                {
                    // Placed 22 left of and 15 above the bundle's end point, in map coordinates,
                    // so it pans and zooms with the boxes.
                    var n = new Label(b.Carries.Count.ToString()) { pickingMode = PickingMode.Ignore };
                    n.style.position = Position.Absolute;
                    n.style.left = b.End.x - 22;
                    n.style.top = b.End.y - 15;
                    n.style.fontSize = 10;
                    n.style.color = FlowLook.Dim;
                    n.style.unityFontStyleAndWeight = FontStyle.Bold;
                    _content.Add(n);
                    _counts.Add((n, b));
                }

            // A pick the new map no longer has is cleared quietly; Picked is not raised.
            if (PickedId != null && map.Find(PickedId) == null) PickedId = null;
            // Net effect: keepView false always forces a refit, and keepView true keeps the
            // current pan and zoom only if one has already been set.
            if (!keepView || !_fitted) _fitted = false;
            // If the view is still too narrow, the GeometryChanged handler fits it once there is
            // room.
            if (!_fitted && layout.width > 10) Fit();
            else Place();

            Refresh();
        }

        public void Fit()
        {
            if (Map == null || layout.width < 10) return;
            var b = Map.Bounds;
            // The zoom that fits the bounds within a 30-pixel margin on each side, held between
            // 0.15 and 1.5. Example: view 860×660, bounds 1600×600 at the origin gives
            // min(800/1600, 600/600) = 0.5; offsets are (860 − 800)/2 = 30 and (660 − 300)/2 =
            // 180. Rounding keeps the offset on whole pixels.
            float z = Mathf.Clamp(Mathf.Min((layout.width - 60) / b.width, (layout.height - 60) / b.height), 0.15f, 1.5f);
            _view = new Viewport(
                Mathf.Round((layout.width - b.width * z) / 2 - b.x * z),
                Mathf.Round((layout.height - b.height * z) / 2 - b.y * z), z);
            _fitted = true;
            Place();
        }

        /// <summary>
        /// Picks a box or row. Everything away from it dims to leave it the room.
        /// </summary>
        public void Pick(string id, bool tell = true)
        {
            // The restyle happens before listeners hear of the pick, so they see it already drawn.
            PickedId = id; Refresh();
            if (tell) Picked?.Invoke(id);
        }

        /// <summary>Which box is doing a thing right now; it gets a green border.</summary>
        public void Live(string id)
        {
            // Repeated calls with the same id do no restyle work.
            if (id == _lit) return;
            _lit = id;
            Refresh();
        }

        /// <summary>
        /// One thing, said once: the head carries its title, and every row carries
        /// its text and value.
        /// </summary>
        private VisualElement BoxView(Box b)
        {
            // The element's name is the box id.
            var box = new VisualElement { name = b.Id, tooltip = b.Tip };
            box.style.position = Position.Absolute;
            box.style.left = b.At.x;
            box.style.top = b.At.y;
            box.style.width = b.At.width;
            box.style.height = b.At.height;
            box.style.backgroundColor = Box;
            box.style.borderTopLeftRadius = box.style.borderTopRightRadius =
                box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 4;
            // Boxes flagged Mods get a gold border; Refresh redraws this border on every change
            // anyway.
            Border(box, b.Mods ? ModGold : FlowLook.Line2, 1);

            var head = new VisualElement();
            head.style.height = 28;
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.paddingLeft = 10;
            head.style.paddingRight = 10;
            head.style.backgroundColor = BoxHead;
            head.style.borderTopLeftRadius = head.style.borderTopRightRadius = 3;
            var title = new Label(b.Title);
            title.style.fontSize = 13;
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.color = FlowLook.Text;
            title.style.flexGrow = 1;
            title.style.overflow = Overflow.Hidden;
            title.style.textOverflow = TextOverflow.Ellipsis;
            head.Add(title);
            box.Add(head);

            // The sub line is drawn as an extra gold row, second child after the head. RowAt and
            // Refresh both count it as 18 pixels and one child.
            if (!string.IsNullOrEmpty(b.Sub)) box.Add(RowView(new Row { Text = b.Sub }, ModGold));

            if (b.Wide)
            {
                var body = new VisualElement();
                body.style.flexDirection = FlexDirection.Row;
                // Rows are dealt into columns by blocks of Deep: column c takes rows c × Deep up
                // to (c + 1) × Deep − 1, cut short at the last row. With Across 3 and Deep 4, row
                // 5 lands in column 1, second slot.
                for (int c = 0; c < b.Across; c++)
                {
                    var col = new VisualElement();
                    col.style.width = new Length(100f / b.Across, LengthUnit.Percent);
                    for (int i = c * b.Deep; i < Math.Min(b.Rows.Count, (c + 1) * b.Deep); i++)
                        col.Add(RowView(b.Rows[i], FlowLook.Dim));
                    body.Add(col);
                }

                box.Add(body);
            }
            else
            {
                // Each row sits directly under the box, so Refresh can find row i at child index 1
                // + i, or 2 + i when there is a sub line.
                foreach (var r in b.Rows) box.Add(RowView(r, r.Mods ? ModGold : FlowLook.Dim));
            }

            // One press answers both questions: which thing, and what it is made of.
            // Looking is for finding your way; choosing is a click.
            box.pickingMode = PickingMode.Position;
            // Hover overrides the pick as the focus for dimming and for wire emphasis.
            box.RegisterCallback<PointerEnterEvent>(_ => { _hover = b.Id; Refresh(); });
            // Only clears the hover if it is still this box, so a leave arriving after another
            // box's enter does not wipe the newer hover.
            box.RegisterCallback<PointerLeaveEvent>(_ => { if (_hover == b.Id) { _hover = null; Refresh(); } });
            box.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button picks or opens.
                if (e.button != 0) return;
                // Local coordinates are relative to this box, which is what RowAt measures from.
                string row = RowAt(b, e.localPosition.x, e.localPosition.y);
                // A row with a null Id hits nothing here, and the click falls back to the box.
                var r = row == null ? null : b.Rows.FirstOrDefault(x => x.Id == row);
                // The first click of a double-click has already picked; the second only opens.
                if (e.clickCount >= 2)
                {
                    // A row's own place first, then the box's. Nothing opens until
                    // there is somewhere it opens to.
                    if ((r?.Opens ?? b.Opens) is { } to) Opened?.Invoke(to);
                }
                else Pick(row ?? b.Id);
                // Stops the press reaching the view's own handler, so clicking a box neither
                // starts a pan nor clears the pick.
                e.StopPropagation();
            });
            return box;
        }

        private static VisualElement RowView(Row r, Color text)
        {
            var row = new VisualElement { tooltip = r.Tip };
            row.style.height = 18;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = 12;
            row.style.paddingRight = 10;

            var l = new Label(r.Text);
            l.style.fontSize = 12;
            // Rows that open somewhere or can be picked use the full text colour, whatever colour
            // they were given.
            l.style.color = r.Opens != null || r.Id != null ? FlowLook.Text : text;
            l.style.flexGrow = 1;
            l.style.flexShrink = 1;
            l.style.overflow = Overflow.Hidden;
            l.style.textOverflow = TextOverflow.Ellipsis;
            row.Add(l);

            if (!string.IsNullOrEmpty(r.Value))
            {
                var v = new Label(r.Value);
                v.style.fontSize = 12;
                v.style.color = r.Mods ? ModGold : FlowLook.Dim;
                v.style.unityTextAlign = TextAnchor.MiddleRight;
                v.style.marginLeft = 8;
                row.Add(v);
            }

            return row;
        }

        /// <summary>
        /// Which row a Y is over. The head and the lede sit in the same packing the views use.
        /// </summary>
        private static string RowAt(Box b, float y)
        {
            float top = 28 + (string.IsNullOrEmpty(b.Sub) ? 0 : 18);
            // Example: with a sub line, top is 46, and y = 80 gives floor(34 / 18) = 1, the second
            // row.
            int i = Mathf.FloorToInt((y - top) / 18);
            // Above the first row, or below the last one, nothing is hit.
            return y >= top && i >= 0 && i < b.Rows.Count ? b.Rows[i].Id : null;
        }

        /// <summary>
        /// Which row a point is over. Wide boxes hold Deep rows to a column, Across columns side by side.
        /// </summary>
        private static string RowAt(Box b, float x, float y)
        {
            if (!b.Wide) return RowAt(b, y);
            float top = 28 + (string.IsNullOrEmpty(b.Sub) ? 0 : 18);
            // Column from x, clamped so a point on the right edge still lands in the last column.
            // Width 300 with Across 3 puts x = 150 in column 1.
            int c = Mathf.Clamp(Mathf.FloorToInt(x / (b.At.width / b.Across)), 0, b.Across - 1);
            int i = Mathf.FloorToInt((y - top) / 18);
            // Same dealing as BoxView: with Deep 4, column 1 slot 1 is row 5.
            int k = c * b.Deep + i;
            // A slot past the end of a short last column hits nothing.
            return y >= top && i >= 0 && i < b.Deep && k < b.Rows.Count ? b.Rows[k].Id : null;
        }

        private static void Border(VisualElement v, Color c, float w)
        {
            v.style.borderTopColor = v.style.borderBottomColor = v.style.borderLeftColor = v.style.borderRightColor = c;
            v.style.borderTopWidth = v.style.borderBottomWidth = v.style.borderLeftWidth = v.style.borderRightWidth = w;
        }

        /// <summary>
        /// Hover wins over the pick. A picked row resolves to the box that Map.Find returns for it,
        /// so the focus is always a box id or null.
        /// </summary>
        private string Looked => _hover ?? (PickedId != null ? Map?.Find(PickedId)?.Id : null);

        private void Refresh()
        {
            if (Map == null) return;
            string look = Looked;
            // The focus box plus whatever Map.Near reports for it. Everything else fades.
            var near = new HashSet<string>();
            if (look != null)
            {
                near.Add(look);
                near.UnionWith(Map.Near(look));
            }
            // The box holding the pick.
            string on = PickedId != null ? Map.Find(PickedId)?.Id : null;
            foreach (var b in Map.Boxes)
            {
                if (!_boxes.TryGetValue(b.Id, out var v)) continue;
                // With no focus, every box is fully shown; otherwise boxes outside the near set
                // drop to 0.35 opacity.
                v.style.opacity = look == null || near.Contains(b.Id) ? 1 : 0.35f;
                bool lit = b.Id == _lit;
                // Border precedence: the box holding the pick (Sel, 2 wide), then the live box
                // (green, 2 wide), then Mods (gold), then the plain line at width 1.
                Border(v, b.Id == on ? FlowLook.Sel : lit ? FlowLook.Green : b.Mods ? ModGold : FlowLook.Line2,
                    b.Id == on || lit ? 2 : 1);
                // The picked row is tinted; wide boxes are left as they are.
                int first = string.IsNullOrEmpty(b.Sub) ? 1 : 2;
                // Stops at the element's child count, so a box with fewer row children than rows
                // is never over-indexed.
                for (int i = 0; !b.Wide && i < b.Rows.Count && first + i < v.childCount; i++)
                    v[first + i].style.backgroundColor = b.Rows[i].Id != null && b.Rows[i].Id == PickedId
                        ? FlowLook.Hover : new StyleColor(Color.clear);
            }
            // Counts on bundles away from the focus fade.
            foreach (var (n, b) in _counts) n.style.opacity = look == null || b.Touches(look) ? 1f : 0.25f;
            // Wire emphasis depends on the focus, so the wire layer must redraw whenever Refresh
            // runs.
            _ground.MarkDirtyRepaint();
        }

        private void Place()
        {
            // Only the content layer is transformed; the wire layer has to be repainted to follow.
            _content.style.translate = new Translate(_view.X, _view.Y);
            _content.style.scale = new Scale(new Vector3(_view.Zoom, _view.Zoom, 1));
            _ground.MarkDirtyRepaint();
        }

        private void OnWheel(WheelEvent e)
        {
            const float kWheelDeltaFactor = 0.89285713f;
            // Wheel down shrinks by 0.89285713, and up grows by 1.12; one of each nets about 1.
            // The zoom range here reaches 2, above Fit's 1.5 cap.
            float z = Mathf.Clamp(_view.Zoom * (e.delta.y > 0 ? kWheelDeltaFactor : 1.12f), 0.15f, 2f);
            // ZoomAround keeps the point under the mouse still while the zoom changes.
            _view = _view.ZoomAround(e.localMousePosition, z, 0.15f, 2f);
            _fitted = true;
            Place();
            e.StopPropagation();
        }

        private void OnDown(PointerDownEvent e)
        {
            Focus();
            // Only a primary press on the bare background clears the pick; presses on boxes are
            // stopped before they get here.
            if (e.button == 0 && e.target == this && PickedId != null) Pick(null);
            _dragging = true;
            _dragFrom = e.position;
            _viewFrom = new Vector2(_view.X, _view.Y);
            // Capture keeps moves and the release coming even when the pointer leaves the view
            // mid-drag.
            this.CapturePointer(e.pointerId);
        }

        private void OnMove(PointerMoveEvent e)
        {
            if (!_dragging) return;
            // The pan follows the raw screen delta from the press, since translate is applied in
            // screen pixels, not scaled ones.
            var d = (Vector2)e.position - _dragFrom;
            _view = new Viewport(_viewFrom.x + d.x, _viewFrom.y + d.y, _view.Zoom);
            _fitted = true;
            Place();
        }

        private void OnUp(PointerUpEvent e)
        {
            _dragging = false;
            // Releases only what was captured, so an up without a matching down does no harm.
            if (this.HasPointerCapture(e.pointerId)) this.ReleasePointer(e.pointerId);
        }

        /// <summary>Column backgrounds, then every bundle's legs; those near the focus are drawn last.</summary>
        private void Draw(MeshGenerationContext mgc)
        {
            // Runs on each repaint, after Place or Refresh marks the layer dirty.
            if (Map == null) return;
            var p = mgc.painter2D;
            foreach (var (_, r) in Map.Columns)
            {
                var s = _view.ToScreen(r);
                p.fillColor = FlowLook.C(0x181a1e);
                p.BeginPath();
                p.MoveTo(new Vector2(s.xMin, s.yMin)); p.LineTo(new Vector2(s.xMax, s.yMin));
                p.LineTo(new Vector2(s.xMax, s.yMax)); p.LineTo(new Vector2(s.xMin, s.yMax));
                p.ClosePath();
                p.Fill();
            }

            string focus = Looked;
            // Two passes: the first draws bundles that do not touch the focus, and the second
            // draws those that do, so they land on top.
            foreach (bool dim in new[] { false, true })
            foreach (var b in Map.Bundles)
            {
                // With no focus, every bundle counts as near.
                bool near = focus == null || b.Touches(focus);
                if (near != dim && focus != null) continue;
                // With no focus, the first pass has already drawn everything at full strength.
                if (focus == null && dim) continue; // nothing is hovered: one pass, as drawn
                var col = Colour(b.Look);
                // Wires that touch the focus are mixed toward white to stand out.
                if (focus != null && near) col = FlowLook.Mix(col, 0.7f, Color.white);
                float a = focus == null || near ? 1 : 0.14f;
                // The stroke scales with zoom but never thins below one pixel. Width 4 at zoom 0.6
                // gives round(2.4) = 2.
                float wide = Mathf.Max(1, Mathf.Round(b.Width * _view.Zoom));
                foreach (var leg in b.Legs)
                {
                    // One leg of a bundle that is being looked at is drawn like one, not left to trail the
                    // three that aren't.
                    bool mine = focus == null || leg.From == focus || leg.To == focus ||
                        (b.Legs.Count > 1 && !b.Legs.Exists(o => o.From == focus || o.To == focus));
                    // Inside a touching bundle, legs that do not meet the focus drop to 0.35. When
                    // no leg meets it, as when the focus is reached through the bundle alone, all
                    // legs count as the focus's own.
                    float la = focus != null && near && !mine ? 0.35f : a;
                    // A background-coloured stroke two pixels wider goes down first, giving each
                    // wire an outline that separates it where it crosses another.
                    Line(p, leg.Route, FlowLook.Bg, wide + 2, la);
                    Line(p, leg.Route, col, wide, la);
                }
            }
        }

        private void Line(Painter2D p, List<Vector2> route, Color c, float width, float alpha)
        {
            // A route needs two points to make a line.
            if (route == null || route.Count < 2) return;
            p.strokeColor = new Color(c.r, c.g, c.b, alpha);
            // An odd width has to land in a pixel's middle, or it is drawn as two half-lit ones.
            p.lineWidth = width;
            p.lineJoin = LineJoin.Miter;
            p.lineCap = LineCap.Butt;
            p.BeginPath();
            // Snapping is done after ToScreen, in screen pixels; for width 3, a point at x 10.7
            // becomes 10.5.
            p.MoveTo(Snap(_view.ToScreen(route[0]), width));
            for (int i = 1; i < route.Count; i++) p.LineTo(Snap(_view.ToScreen(route[i]), width));
            p.Stroke();
        }

        /// <summary>
        /// Even widths snap to whole pixels, and odd widths snap half a pixel in.
        /// </summary>
        private static Vector2 Snap(Vector2 v, float width) =>
            new Vector2(Mathf.Floor(v.x) + (Mathf.RoundToInt(width) % 2 == 1 ? 0.5f : 0), Mathf.Floor(v.y) + (Mathf.RoundToInt(width) % 2 == 1 ? 0.5f : 0));

        /// <summary>
        /// Bundles of any look not named here are coloured as Runs.
        /// </summary>
        private static Color Colour(Look look) => look switch
        {
            Look.Reads => FlowLook.C(0x7f8ea3),
            Look.Wants => FlowLook.Kind(PinKind.Float),
            Look.Words => FlowLook.Kind(PinKind.Text),
            _ => FlowLook.Run,
        };
    }
}
