/*
 * Runs the node-graph editor view. It keeps one view per node, note and wire of the open GraphDoc,
 * and moves and scales two content layers from a Viewport. The grid, shadows, wires, note pointers
 * and overlay are painted in screen space through mesh generation. Pointer input is a small
 * gesture state machine: Down picks a Gesture from what lies under the press and captures the
 * pointer, Move applies it once the drag passes a threshold, and Up or a lost capture ends it.
 * Edits go through Doc, with Doc.Mark before the change and Done after it, and Sync (subscribed to
 * Doc.Changed) brings the views back in line. A 16 ms timer hashes the layout, so wire routes are
 * fetched and repainted only after something moved or was rewired.
 */
namespace Modding.Bench.Flow;

using System;
using System.Collections.Generic;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static XyFlow;

/// <summary>
/// The node editor canvas. Layers, back to front: grid dots, notes, note pointers, wires,
/// node shadows, nodes, and the overlay (marquee, guides, the wire being dragged).
/// </summary>
public sealed class GraphCanvas : VisualElement
{
    /// <summary>
    /// Zoom is clamped to this range by SetView, and ZoomBy and the wheel pass the same range to
    /// ZoomAround; Fit passes MinZoom and 1 as the bounds to Viewport.ForBounds.
    /// </summary>
    public const float MinZoom = 0.2f;
    public const float MaxZoom = 2f;
    /// <summary>
    /// Flow-space distance within which a dragged wire end snaps to a compatible handle. Unlike
    /// Reach it does not scale with zoom, so at zoom 0.5 it covers only 14 screen pixels.
    /// </summary>
    public const float ConnectRadius = 28f;
    /// <summary>
    /// Screen-pixel distance for hitting a wire. WireAt multiplies the flow distance by the zoom
    /// before comparing, so the reach is the same at every zoom.
    /// </summary>
    public const float Reach = 7f;
    /// <summary>
    /// Screen-pixel radius around a wire's target end within which a press grabs that end. It is
    /// also the least content width before a fit is tried, and the value handed to Snap for node
    /// positions and note sizes.
    /// </summary>
    public const float EndReach = 10f;
    /// <summary>
    /// A press must travel this many screen pixels before Move treats it as a drag; below that, Up
    /// sees an unmoved click.
    /// </summary>
    public const float Threshold = 3f;
    /// <summary>
    /// Public statics are shared by every canvas. When this is set, the wheel delta is negated
    /// before it becomes a zoom factor.
    /// </summary>
    public static bool WheelInverted;
    /// <summary>
    /// Offset is the step-path offset for the dragged wire, and the corner radius for curved
    /// fallbacks when FlowLook.Corners is zero. Gap sets how far left of the drop point a placed
    /// node starts, and how far a fitted note reaches left of its nodes.
    /// </summary>
    public const float Radius = 2f, Offset = 18f, Gap = 20f;

    /// <summary>
    /// Zoom bands set classes in Place: zoom 0.7 gives f-far, 0.5 gives f-farther, and anything
    /// below this value (0.45 by default) gives f-lod alone.
    /// </summary>
    public static float Simple = 0.45f;
    /// <summary>
    /// Pan switches read by Down and Move. PanMiddle gates the middle button at press time,
    /// PanRight gates whether a right-drag actually moves the view, and PanSpace lets the left
    /// button pan while Space is held.
    /// </summary>
    public static bool PanMiddle = true;
    public static bool PanRight = true;
    public static bool PanSpace = true;
    public static bool GridOn = true;
    public static bool SnapOn = true;
    public static bool GuidesOn = true;
    public static float ZoomSpeed = 1f;
    /// <summary>
    /// Flow-space spacing of the grid dots; DrawDots doubles the on-screen gap until it is at least
    /// 9 pixels.
    /// </summary>
    public static float GridGap = 20f;

    public VisualElement Root;
    /// <summary>
    /// Paint layers from back to front. _back and _front hold the note and node views and are moved
    /// and scaled as a whole; the other layers draw themselves in screen space.
    /// </summary>
    private readonly VisualElement _dots, _back, _points, _wires, _shadows, _front, _over;
    private readonly MiniMap _map;
    private readonly VisualElement _controls;
    private readonly Label _hint, _why;

    /// <summary>
    /// The gesture running between a captured press and its release. Only one runs at a time, and
    /// Down ignores new presses until this is None again.
    /// </summary>
    private enum Gesture { None, Pan, Box, Nodes, Note, Size, Wire, Point }
    private Gesture _gesture;
    /// <summary>
    /// Records which button made the press, so Move can gate right-drag panning and Up can tell a
    /// right-click from other releases.
    /// </summary>
    private int _button;
    private int _pointer = -1;
    /// <summary>
    /// _down is the press in canvas-local screen space and _downFlow the same point in flow space;
    /// every drag delta is measured from these, not from the previous move.
    /// </summary>
    private Vector2 _down, _downFlow;
    private bool _moved;
    /// <summary>
    /// The view as it was at the press; panning adds the drag offset to this, so repeated moves
    /// never drift.
    /// </summary>
    private Viewport _viewAtDown;
    private Rect _box;
    private Vector2 _leadFrom;
    /// <summary>
    /// _lone is true when exactly one node and no note is dragged, which is the only case that
    /// lines up against guides; _alone records an Alt press that leaves a note's contents behind.
    /// </summary>
    private bool _lone, _alone;
    private LineUp.Guides _guides;
    private GraphNote _sized, _noteDown, _pointing;
    private Vector2 _sizeFrom;

    /// <summary>
    /// The pin the dragged wire is anchored at, with its definition. StartWire or StartMove sets
    /// both, and WireTo, DropWire, Unlight and DrawOver read them.
    /// </summary>
    private PinRef _fixed;
    private PinDef _fixedPin;
    /// <summary>
    /// A wire taken off the graph when a drag starts, kept so PutBack can restore it if the drag
    /// lands nowhere.
    /// </summary>
    private Wire _lifted;
    /// <summary>
    /// Flow-space position of the loose end while a wire or a note pointer is dragged.
    /// </summary>
    private Vector2 _end;
    private Wire _hovered, _grabbed;
    /// <summary>
    /// Index into _handles of the handle the wire has snapped to, or -1 for none; it stays valid
    /// because _handles is filled once when a drag starts.
    /// </summary>
    private int _snap = -1;
    /// <summary>
    /// Reusable list that Doc.Inside fills with the ids on a note during StartDrag.
    /// </summary>
    private readonly List<string> _scratch = new();

    /// <summary>
    /// Set once the first fit has run, so later geometry changes keep the current view instead of
    /// fitting again.
    /// </summary>
    private bool _fitted;
    public Func<GraphNode, string> PillTip;
    public string ExprFocus;
    public int ExprCursor;
    /// <summary>
    /// Debounce timer for expression typing; _exprMarked keeps one Doc.Mark for a whole burst of
    /// keystrokes.
    /// </summary>
    private IVisualElementScheduledItem _exprTouch;
    private bool _exprMarked;
    public Func<Wire, string> WireTip;
    /// <summary>
    /// Whether _why is showing a hover tip, so Move hides only a tip it showed itself.
    /// </summary>
    private bool _tipShown;
    public Func<string, bool> IsBreak;
    public bool SpaceDragged;

    public GraphDoc Doc { get; private set; }

    /// <summary>
    /// Each Ask method forwards to its event only when the document is editable, so handlers need
    /// not check ReadOnly.
    /// </summary>
    internal void AskExpand(GraphNode n) { if (!Doc.ReadOnly) ExpandAsked?.Invoke(n); }
    internal void ExpressionTyped(GraphNode n, string text, int cursor)
    {
        // Writes the text at once but batches the edit. The first keystroke marks the document,
        // each keystroke restarts a 350 ms timer, and Doc.Touch and Edited fire only when typing
        // pauses. Three characters typed 100 ms apart give one Mark and one Edited, 350 ms after
        // the last.
        if (Doc == null || Doc.ReadOnly) return;
        if (!_exprMarked) { Doc.Mark(); _exprMarked = true; }
        n.Values["expression"] = (JToken)text;
        // Exposes which node's expression was typed in and where the caret was; Down clears
        // ExprFocus on any canvas press.
        ExprFocus = n.Id; ExprCursor = cursor;
        // Pausing the previous item before scheduling a new one is what turns repeated typing into
        // a single delayed commit.
        _exprTouch?.Pause();
        _exprTouch = schedule.Execute(() => { _exprMarked = false; Doc.Touch(); Edited?.Invoke(); });
        _exprTouch.ExecuteLater(350);
    }

    public void DropVarOp(GraphVar v, string op, Vector2 panelPoint)
    {
        // The panel point is converted to canvas space, and a drop outside the content rect is
        // ignored.
        Vector2 local = this.WorldToLocal(panelPoint);
        if (!contentRect.Contains(local)) return;
        _pending = null; _pendingLifted = null;        // no PaletteClosed follows a drop here
        Place(NodeCatalog.ForVarOp(v, op), local, null);
    }

    public event Action<string> BreakToggled;
    internal void ToggleBreak(string node) => BreakToggled?.Invoke(node);

    /// <summary>Turns <paramref name="mark"/> on or off as a CSS class on the named node's card.</summary>
    public void Mark(string node, string mark, bool on)
    { if (node != null && _nodeViews.TryGetValue(node, out var v)) v.EnableInClassList(mark, on); }
    /// <summary>
    /// Clears the class from every node card at once, whereas Mark sets or clears it on a single
    /// card.
    /// </summary>
    public void Unmark(string mark)
    { foreach (var v in _nodeViews.Values) v.RemoveFromClassList(mark); }
    public event Action<GraphNode, VisualElement> VariantAsked;
    public event Action<GraphNode> AddPinAsked;
    /// <summary>A pin dropped on a function's in or out card.</summary>
    public event Action<GraphNode, PinRef> ShapeDropped;
    public event Action<GraphNode, PinDef, VisualElement> RenameAsked;

    internal void AskRename(GraphNode n, PinDef pin, VisualElement label)
    { if (!Doc.ReadOnly) RenameAsked?.Invoke(n, pin, label); }

    internal void AskVariant(GraphNode n, VisualElement under)
    { if (!Doc.ReadOnly) VariantAsked?.Invoke(n, under); }
    internal void AskAddPin(GraphNode n) { if (!Doc.ReadOnly) AddPinAsked?.Invoke(n); }

    /// <summary>
    /// Picked follows every ShowPicked, Edited follows every commit through Done, and Moved follows
    /// every view change in Place.
    /// </summary>
    public event Action Picked, Edited, Moved;
    public event Action<Vector2, PinRef?> PaletteAsked;
    public event Action<Vector2, string, Wire> MenuAsked;
    public event Action<Vector2, GraphNote> NoteMenuAsked;
    public event Action<string> NodeOpened;
    public event Action<Vector2, PinRef> PinMenuAsked;
    public event Action<Wire, Vector2> RerouteAsked;
    public event Action<GraphNode> ExpandAsked;

    public Viewport View { get; private set; } = Viewport.Identity;
    public Vector2 Pointer { get; private set; }
    public bool PointerIn { get; private set; }

    /// <summary>
    /// Views are keyed by node id (ordinal), by note object and by wire object; Sync keeps all
    /// three in step with Doc.Graph.
    /// </summary>
    private readonly Dictionary<string, NodeView> _nodeViews = new(StringComparer.Ordinal);
    private readonly Dictionary<GraphNote, NoteView> _noteViews = new();
    private readonly Dictionary<Wire, WireView> _wireViews = new();
    private readonly List<XyFlow.Handle> _handles = new();
    /// <summary>
    /// Reused buffer for the dragged wire's smooth-step path in Line.
    /// </summary>
    private readonly StepPath _path = new();
    /// <summary>
    /// _routes holds each wire's routed points from Doc.Routes and is replaced whole on every
    /// reroute; _nets groups the wires by net for drawing.
    /// </summary>
    private Dictionary<object, List<Vector2>> _routes = new();
    private readonly Dictionary<string, List<Wire>> _nets = new(StringComparer.Ordinal);
    /// <summary>
    /// The last layout and wiring hashes seen by Reroute; a different layout hash means the routes
    /// are fetched again.
    /// </summary>
    private int _routeStamp = int.MinValue, _netStamp = int.MinValue;
    /// <summary>
    /// Scratch bar list shared by shadows, dots, marquee and dashes; each painter clears it before
    /// use.
    /// </summary>
    private readonly List<Bar> _bars = new(1024);

    public GraphCanvas()
    {
        AddToClassList("f-canvas");
        // Focusable, so Down can give the canvas keyboard focus on each press.
        focusable = true;
        // Each screen-space layer draws through generateVisualContent and repaints only when it is
        // marked dirty.
        _dots = Layer(); _dots.generateVisualContent += DrawDots;
        _back = Content();
        _points = Layer(); _points.generateVisualContent += DrawPointers;
        _wires = Layer();
        _shadows = Layer(); _shadows.generateVisualContent += DrawShadows;
        _front = Content();
        _over = Layer(); _over.generateVisualContent += DrawOver;
        // Children are added in paint order, so later layers draw over earlier ones. The hint,
        // tip, minimap and controls are added after all layers and sit above them.
        Add(_dots); Add(_back); Add(_points); Add(_wires); Add(_shadows); Add(_front); Add(_over);

        _hint = BenchLook.Text("No nodes yet", "f-hint");
        // The hint and the tip ignore picking, so presses reach the canvas beneath them.
        _hint.pickingMode = PickingMode.Ignore;
        Add(_hint);
        _why = BenchLook.Text("", "f-why");
        _why.pickingMode = PickingMode.Ignore;
        _why.style.display = DisplayStyle.None;
        Add(_why);
        _map = new MiniMap(this);
        Add(_map);
        _controls = Controls();
        Add(_controls);

        // Every 16 ms the layout hash is checked; Reroute returns at once unless nodes, notes or
        // wires changed.
        schedule.Execute(() => Reroute()).Every(16);

        RegisterCallback<PointerDownEvent>(Down);
        RegisterCallback<PointerMoveEvent>(Move);
        RegisterCallback<PointerUpEvent>(Up);
        // A lost pointer capture ends the gesture through Cancel, which restores or commits its
        // partial work.
        RegisterCallback<PointerCaptureOutEvent>(_ => Cancel());
        RegisterCallback<WheelEvent>(Wheel);
        RegisterCallback<PointerLeaveEvent>(_ => { PointerIn = false; Hover(null); });
        RegisterCallback<GeometryChangedEvent>(_ =>
        {
            // The first fit waits until a document is open and the canvas is wider than EndReach,
            // because Fit returns early below that width. Later resizes re-apply the current view
            // so it snaps to the new pixel offset.
            if (!_fitted && Doc != null && contentRect.width > EndReach) { _fitted = true; Fit(false, MinZoom); }
            else SetView(View);
        });
    }

    private static VisualElement Layer()
    {
        // Layers ignore picking themselves, so a press on empty space targets the canvas; Down and
        // Move test for this as target == this.
        var l = new VisualElement { pickingMode = PickingMode.Ignore };
        l.AddToClassList("f-layer");
        return l;
    }

    private static VisualElement Content()
    {
        var c = new VisualElement { pickingMode = PickingMode.Ignore };
        c.AddToClassList("f-content");
        c.style.transformOrigin = new TransformOrigin(0, 0, 0);
        return c;
    }

    /// <summary>
    /// Device pixels per point, used to snap drawing to whole pixels; it is 1 while the canvas is
    /// not attached to a panel.
    /// </summary>
    private float Pixels => panel == null ? 1f : scaledPixelsPerPoint;

    // ---- data --------------------------------------------------------

    public void Open(GraphDoc doc, Viewport? view = null)
    {
        // Unsubscribes from the previous document first, so its changes no longer drive this
        // canvas.
        if (Doc != null) { Doc.Changed -= Sync; Doc.Reset -= Rebuild; }
        Doc = doc;
        Doc.Changed += Sync; Doc.Reset += Rebuild;
        Rebuild();
        // A given view is applied as it is and counts as fitted. Otherwise the fit runs now if the
        // canvas has width, or else waits for the first GeometryChanged.
        if (view != null) { _fitted = true; SetView(view.Value); }
        else
        {
            _fitted = false;
            if (contentRect.width > EndReach) { _fitted = true; Fit(false, MinZoom); }
        }
    }

    public void Rebuild()
    {
        // Drops every view so that Sync recreates them all; Open and Doc.Reset both come here.
        _back.Clear(); _front.Clear(); _wires.Clear();
        _nodeViews.Clear(); _noteViews.Clear(); _wireViews.Clear();
        Sync();
    }

    /// <summary>
    /// Reconciles views with the document. Picking goes through ShowPicked instead, which
    /// only relights what is there.
    /// </summary>
    public void Sync()
    {
        if (Doc == null) return;
        var g = Doc.Graph;

        // Collects the live node ids so that views of deleted nodes can be removed after the loop.
        var livePills = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in g.Nodes)
        {
            livePills.Add(n.Id);
            var shape = Doc.ShapeOf(n);
            // Rebuilt when the node or its shape object changed.
            if (!_nodeViews.TryGetValue(n.Id, out var v) || v.Node != n || v.Shape != shape)
            {
                v?.RemoveFromHierarchy();
                v = new NodeView(this, n, shape, Doc.DefOf(n));
                _nodeViews[n.Id] = v;
                _front.Add(v);
            }
            // Refresh runs for kept and new views alike, so data changes show without a rebuild.
            v.Refresh();
        }
        // The keys are copied to a list first because the dictionary is changed during the sweep;
        // the note and wire sweeps below do the same.
        foreach (var id in new List<string>(_nodeViews.Keys))
            if (!livePills.Contains(id)) { _nodeViews[id].RemoveFromHierarchy(); _nodeViews.Remove(id); }

        // Notes go in the back layer, under the nodes.
        var liveN = new HashSet<GraphNote>(g.Notes);
        foreach (var n in g.Notes)
        {
            if (!_noteViews.TryGetValue(n, out var v)) { v = new NoteView(this, n); _noteViews[n] = v; _back.Add(v); }
            v.Refresh();
        }
        foreach (var n in new List<GraphNote>(_noteViews.Keys))
            if (!liveN.Contains(n)) { _noteViews[n].RemoveFromHierarchy(); _noteViews.Remove(n); }

        var liveW = new HashSet<Wire>(g.Wires);
        foreach (var w in g.Wires)
        {
            if (!_wireViews.TryGetValue(w, out var v)) { v = new WireView(this, w); _wireViews[w] = v; _wires.Add(v); }
            // Wire views have no refresh; a repaint redraws them from the current routes.
            v.MarkDirtyRepaint();
        }
        foreach (var w in new List<Wire>(_wireViews.Keys))
            if (!liveW.Contains(w)) { _wireViews[w].RemoveFromHierarchy(); _wireViews.Remove(w); }

        // The empty-graph hint depends on nodes alone, so a graph with only notes still shows it.
        _hint.style.display = g.Nodes.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        _map.MarkDirtyRepaint();
        _points.MarkDirtyRepaint();
        _over.MarkDirtyRepaint();
    }

    public void ShowPicked()
    {
        // Only switches highlights on existing views and repaints the wires, whose colour depends
        // on the selection; no view is created or removed here.
        foreach (var v in _nodeViews.Values) v.Lit(Doc.Selected.Nodes.Contains(v.Node.Id));
        foreach (var v in _noteViews.Values) v.Lit(Doc.Selected.Notes.Contains(v.Note));
        foreach (var v in _wireViews.Values) v.MarkDirtyRepaint();
        _map.MarkDirtyRepaint();
        Picked?.Invoke();
    }

    /// <summary>
    /// Every committed edit ends here: Doc.Touch after the change, then Edited for listeners. It
    /// pairs with a Doc.Mark made before the change.
    /// </summary>
    private void Done() { Doc.Touch(); Edited?.Invoke(); }

    // ---- view --------------------------------------------------------

    public void SetView(Viewport v)
    {
        // X and Y are snapped to whole device pixels using the canvas's world offset, which keeps
        // dots and wire bars aligned to pixels; the zoom is clamped but not snapped.
        float ppp = Pixels;
        var wb = worldBound;
        // Position snaps to whole device pixels.
        View = new Viewport(
            Crisp.Pixel(v.X, wb.x, ppp),
            Crisp.Pixel(v.Y, wb.y, ppp),
            Mathf.Clamp(v.Zoom, MinZoom, MaxZoom));
        Place();
    }

    // The content layers translate and scale around their top-left origin.
    private void Place()
    {
        EnableInClassList("f-lod", View.Zoom < Simple);
        EnableInClassList("f-far", View.Zoom < 0.85f && View.Zoom >= 0.65f);
        EnableInClassList("f-farther", View.Zoom < 0.65f && View.Zoom >= Simple);
        foreach (var c in new VisualElement[] { _back, _front })
        {
            // Only the two content layers move. The screen-space layers are repainted instead,
            // because their drawing bakes in the view.
            c.style.translate = new Translate(new Length(View.X), new Length(View.Y));
            c.style.scale = new Scale(new Vector3(View.Zoom, View.Zoom, 1f));
        }
        _dots.MarkDirtyRepaint(); _points.MarkDirtyRepaint(); _shadows.MarkDirtyRepaint();
        foreach (var v in _wireViews.Values) v.MarkDirtyRepaint();
        _over.MarkDirtyRepaint();
        _map.MarkDirtyRepaint();
        Moved?.Invoke();
    }

    /// <summary>
    /// Fits the picked nodes when asked and some are picked, else all of them.
    /// </summary>
    public void Fit(bool picked, float padding = 0.15f)
    {
        // When Doc.Bounds gives nothing, the view uses zoom 1 with the flow origin centred across
        // and a third of the way down: an 800 by 600 canvas gives X 400, Y 200.
        if (Doc == null || contentRect.width < EndReach) return;
        var b = picked && !Doc.Selected.Empty ? Doc.Bounds(true) : Doc.Bounds(false);
        if (b == null) { SetView(new Viewport(Mathf.Round(contentRect.width / 2), Mathf.Round(contentRect.height / 3), 1f)); return; }
        SetView(Viewport.ForBounds(b.Value, contentRect.width, contentRect.height, MinZoom, 1f, padding));
    }

    public void ZoomBy(float factor)
    {
        // Zooms about the canvas centre. The buttons use 1.2 and its inverse, so two clicks from
        // zoom 1 give 1.44.
        var v = View;
        SetView(v.ZoomAround(contentRect.center, View.Zoom * factor, MinZoom, MaxZoom));
    }

    /// <summary>Flies the node into the middle, keeping the zoom.</summary>
    public void Centre(GraphNode n)
    {
        // Solves for the offset that puts the node box's centre at the canvas centre: width 800,
        // centre x 100 and zoom 2 give X = 400 - 200 = 200.
        var b = Doc.BoxOf(n);
        SetView(new Viewport(contentRect.width / 2 - b.center.x * View.Zoom,
            contentRect.height / 2 - b.center.y * View.Zoom, View.Zoom));
    }

    private void Wheel(WheelEvent e)
    {
        if (e.target is VisualElement te && te.GetFirstAncestorOfType<ScrollView>() != null
            && te.GetFirstAncestorOfType<MiniMap>() == null) return;   // a list scrolls
        var at = this.WorldToLocal(e.mousePosition);
        // Over the map, the zoom is centred rather than anchored to the pointer.
        if (_map.worldBound.Contains(e.mousePosition)) at = contentRect.center;
        // The wheel delta is scaled by ZoomSpeed and flipped when WheelInverted, then
        // Viewport.WheelFactor turns it into a multiplier. StopPropagation keeps the event from
        // ancestors.
        SetView(View.ZoomAround(at, View.Zoom * Viewport.WheelFactor(e.delta.y * ZoomSpeed * (WheelInverted ? -1 : 1)), MinZoom, MaxZoom));
        e.StopPropagation();
    }

    // ---- input -------------------------------------------------------

    private void Down(PointerDownEvent e)
    {
        // Presses are ignored while a gesture runs, so a second pointer cannot start another. The
        // checks below claim the press in priority order: pan, double-click, read-only, pin, note
        // part, node, wire, and finally the marquee.
        if (Doc == null || _gesture != Gesture.None) return;
        var target = e.target as VisualElement;
        if (IsInteractive(target)) return;

        Focus();
        ExprFocus = null;                                      // clicking away from a field loses it
        var local = this.WorldToLocal(e.position);
        _down = local; _downFlow = View.ToFlow(local);
        _moved = false; _button = e.button; _viewAtDown = View;

        // Shift, Ctrl or Command add to or toggle the selection instead of replacing it.
        bool addTo = e.shiftKey || e.ctrlKey || e.commandKey;

        // ---- pan ----
        // Right button always; middle button and space-drag when enabled.
        if ((e.button == 2 && PanMiddle) || e.button == 1 || (e.button == 0 && PanSpace && Input.GetKey(KeyCode.Space)))
        {
            if (e.button == 0) SpaceDragged = true;
            Begin(Gesture.Pan, e.pointerId);
            return;
        }
        // A middle press with PanMiddle off, and any other non-left button, does nothing.
        if (e.button != 0) return;

        // Double-click on a wire asks for a reroute point; on empty space, the palette.
        if (e.clickCount == 2 && (target == this || target is NoteView))
        {
            // A reroute needs an editable document and a wire within Reach of the press; otherwise
            // the palette opens at the press point.
            if (!Doc.ReadOnly && WireAt(local, out _) is { } wire) { RerouteAsked?.Invoke(wire, View.ToFlow(local)); return; }
            PaletteAsked?.Invoke(local, null);
            return;
        }
        // A double-click anywhere on a node card except a pin opens the node.
        if (e.clickCount == 2 && target != null && target.GetFirstOfType<NodeView>() is { } dnode && Handle(target) == null)
        { NodeOpened?.Invoke(dnode.Node.Id); return; }

        // Read-only: pins and notes only pan.
        if (Doc.ReadOnly && (Handle(target) != null || target?.GetFirstOfType<NoteView>() != null))
        { Begin(Gesture.Pan, e.pointerId); return; }

        // On a dot node, a pin pressed inside the node's bounds picks the node instead.
        if (Handle(target) is PinRef && !e.altKey && !e.ctrlKey
            && target.GetFirstOfType<NodeView>() is { Shape: { Dot: true } } dot
            && dot.worldBound.Contains(e.position)) target = dot;

        // ---- pin ----
        if (Handle(target) is PinRef pin)
        {
            // Alt on a wired pin breaks its wires in one marked step and starts no gesture; on an
            // unwired pin, Alt does nothing.
            if (e.altKey) { if (Doc.Wired(pin.Node, pin.Pin, pin.Out)) { Doc.Mark(); Doc.Break(pin.Node, pin.Pin, pin.Out); Done(); } return; }
            // Ctrl on a wired pin moves all of its wires together; otherwise a new wire.
            if (e.ctrlKey && Doc.Wired(pin.Node, pin.Pin, pin.Out)) StartMove(pin);
            else StartWire(pin, e.ctrlKey);
            Begin(Gesture.Wire, e.pointerId);
            return;
        }

        // ---- note ----
        var noteHit = target?.GetFirstOfType<NoteView>();
        // The note itself counts only when its own body was pressed; its parts act below.
        _noteDown = noteHit != null && target is NoteView ? noteHit.Note : null;
        // Parts of a note act as follows: the f-point part starts dragging a pointer, the f-size
        // part starts a resize from the current size, and anything else picks the note and drags
        // it.
        if (noteHit != null && !(target is NoteView))
        {
            if (target.ClassListContains("f-point")) { _pointing = noteHit.Note; _end = _downFlow; Begin(Gesture.Point, e.pointerId); return; }
            if (target.ClassListContains("f-size"))
            { _sized = noteHit.Note; _sizeFrom = new Vector2(noteHit.Note.W, noteHit.Note.H); Pick(noteHit.Note, addTo); Begin(Gesture.Size, e.pointerId); return; }
            Pick(noteHit.Note, addTo);
            // Alt moves the note without what sits on it.
            StartDrag(null, noteHit.Note, alone: e.altKey);
            Begin(Gesture.Note, e.pointerId);
            return;
        }

        // ---- node ----
        if (target?.GetFirstOfType<NodeView>() is { } node)
        {
            // A modifier toggles the node. A plain press keeps an existing multi-selection so it
            // can be dragged together, and Up collapses it only on an unmoved release.
            if (addTo) Doc.Selected.Toggle(node.Node.Id);
            else if (!Doc.Selected.Nodes.Contains(node.Node.Id)) Doc.Selected.Only(node.Node.Id);
            ShowPicked();
            // A press that toggled the node off, or any press on a read-only document, selects
            // without dragging.
            if (Doc.Selected.Nodes.Contains(node.Node.Id) && !Doc.ReadOnly)
            { StartDrag(node.Node, null, alone: e.altKey); Begin(Gesture.Nodes, e.pointerId); }
            return;
        }

        // ---- wire ----
        if (WireAt(local, out bool nearEnd) is { } hit)
        {
            // Near the target end, the wire is lifted and dragged from its source; _grabbed
            // remembers it so that an unmoved release can restore it and select it.
            if (nearEnd && !Doc.ReadOnly)
            {
                // Grab a wire's target end to move it.
                StartWire(new PinRef { Node = hit.To, Pin = hit.In, Out = false }, false, hit);
                _grabbed = hit;
                Begin(Gesture.Wire, e.pointerId);
                return;
            }
            // A press elsewhere on a wire toggles it in the selection, clearing the rest first
            // unless a modifier is held.
            if (!addTo) Doc.Selected.Clear();
            Doc.Selected.Toggle(hit);
            ShowPicked();
            return;
        }

        // ---- nothing: marquee ----
        // Adding keeps what is picked already.
        _boxBase.Clear();
        if (addTo) _boxBase.UnionWith(Doc.Selected.Nodes);
        else if (!Doc.Selected.Empty) { Doc.Selected.Clear(); ShowPicked(); }
        // The marquee starts as a zero-size rect at the press, in canvas screen space.
        _box = new Rect(local, Vector2.zero);
        Begin(Gesture.Box, e.pointerId);
    }

    private void Begin(Gesture g, int pointer)
    {
        // Capturing the pointer keeps Move and Up arriving even when the pointer leaves the
        // canvas.
        _gesture = g; _pointer = pointer;
        this.CapturePointer(pointer);
    }

    private void Move(PointerMoveEvent e)
    {
        // Pointer and PointerIn are updated on every move, whether a gesture is running or not.
        if (Doc == null) return;
        var local = this.WorldToLocal(e.position);
        Pointer = local; PointerIn = true;

        if (_gesture == Gesture.None)
        {
            // Hover lights the wire under the pointer.
            Hover(e.target == this || e.target is NoteView ? WireAt(local, out _) : null);
            // The hovered wire's tip, when there is one.
            if (WireTip != null && _hovered != null && WireTip(_hovered) is { } near)
            {
                _why.text = near;
                _why.style.left = local.x + 14; _why.style.top = local.y + 10;
                _why.style.display = DisplayStyle.Flex;
                _tipShown = true;
            }
            else if (_tipShown) { _why.style.display = DisplayStyle.None; _tipShown = false; }
            return;
        }
        // Moves from other pointers are ignored once a gesture has captured one.
        if (e.pointerId != _pointer) return;
        // Nothing happens until the press travels Threshold pixels; after that every move applies,
        // even one back inside the threshold.
        if (!_moved && Vector2.Distance(local, _down) < Threshold) return;
        // first lets Nodes, Note and Size mark the document on the first real movement, so a click
        // that never drags leaves no mark.
        bool first = !_moved;
        _moved = true;
        var flowNow = View.ToFlow(local);

        switch (_gesture)
        {
            // A 30-pixel drag to the right from a press at view X 100 gives X 130; the zoom keeps
            // its value from the press.
            case Gesture.Pan:
                // A right-drag pans only when that is enabled.
                if (_button != 1 || PanRight)
                    SetView(new Viewport(_viewAtDown.X + (local.x - _down.x), _viewAtDown.Y + (local.y - _down.y), _viewAtDown.Zoom));
                return;
            case Gesture.Box:
                _box = Span(_down, local);   // screen space, anchored at the press
                BoxPick(); _over.MarkDirtyRepaint();
                return;
            case Gesture.Nodes:
            case Gesture.Note:
                if (first) Doc.Mark();
                Drag(flowNow - _downFlow, e.altKey);
                return;
            case Gesture.Size:
                if (first) Doc.Mark();
                // The size grows by the flow-space drag from the starting size, is snapped when
                // SnapOn is set, and has a floor of 150 by 70.
                var size = SnapOn ? Snap(_sizeFrom + (flowNow - _downFlow), EndReach) : _sizeFrom + (flowNow - _downFlow);
                _sized.W = Math.Max(150, size.x); _sized.H = Math.Max(70, size.y);
                if (_noteViews.TryGetValue(_sized, out var s)) s.Place();
                _points.MarkDirtyRepaint(); _map.MarkDirtyRepaint();
                return;
            case Gesture.Wire:
                WireTo(local);
                return;
            case Gesture.Point:
                _end = flowNow; _over.MarkDirtyRepaint();
                return;
        }
    }

    private void Up(PointerUpEvent e)
    {
        // An Up from another pointer is ignored. End runs first, so the gesture is cleared and
        // capture released before the outcome is applied.
        if (e.pointerId != _pointer) return;
        var g = _gesture; End();
        var local = this.WorldToLocal(e.position);

        switch (g)
        {
            case Gesture.Pan:
                // An unmoved right-click opens a menu for what lies under it, in this order: a
                // pin, a note part outside any node, a node (selected first if it was not), a
                // wire, else the palette. A right-drag only panned.
                if (!_moved && _button == 1)
                {
                    var under = PickAt(e.position);
                    var nodeHit = under?.GetFirstOfType<NodeView>();
                    // A note body counts as empty space here, so it falls through to the wire and
                    // palette cases.
                    var noteHit = under is NoteView ? null : under?.GetFirstOfType<NoteView>();
                    if (Handle(under) is PinRef pr) PinMenuAsked?.Invoke(local, pr);
                    else if (noteHit != null && nodeHit == null) { Pick(noteHit.Note, false); NoteMenuAsked?.Invoke(local, noteHit.Note); }
                    else if (nodeHit != null)
                    {
                        if (!Doc.Selected.Nodes.Contains(nodeHit.Node.Id)) { Doc.Selected.Only(nodeHit.Node.Id); ShowPicked(); }
                        MenuAsked?.Invoke(local, nodeHit.Node.Id, null);
                    }
                    else if (WireAt(local, out bool nearEnd) is { } wh) MenuAsked?.Invoke(local, null, wh);
                    else PaletteAsked?.Invoke(local, null);
                }
                return;
            case Gesture.Box:
                // A click on a note body that did not drag picks the note, because in Down the
                // body starts a marquee.
                if (!_moved && _noteDown != null)
                    Pick(_noteDown, e.shiftKey || e.ctrlKey || e.commandKey);
                _over.MarkDirtyRepaint(); ShowPicked();
                return;
            case Gesture.Nodes:
            case Gesture.Note:
                _guides = default; _over.MarkDirtyRepaint();
                // Positions move freely during the drag and are rounded only here, so a node left
                // at 133.4, 47.6 lands at 133, 48.
                if (_moved)
                {
                    foreach (var (n, _) in _dragNodes) { n.X = Mathf.Round(n.X); n.Y = Mathf.Round(n.Y); }   // round on drop
                    foreach (var (n, _) in _dragNotes) { n.X = Mathf.Round(n.X); n.Y = Mathf.Round(n.Y); }
                    Done();
                }
                else if (g == Gesture.Nodes && !e.shiftKey && !e.ctrlKey && !e.commandKey && _dragNodes.Count > 1)
                    // A plain click collapses a multi-selection to the node that was clicked.
                    if (PickAt(e.position)?.GetFirstOfType<NodeView>() is { } n)
                    {
                        Doc.Selected.Only(n.Node.Id); ShowPicked();
                    }
                return;
            case Gesture.Size:
                if (_moved) Done();
                return;
            case Gesture.Point:
                _over.MarkDirtyRepaint();
                // The pointer is retargeted only when it is released on a node other than the one
                // it already names.
                if (_moved && PickAt(e.position)?.GetFirstOfType<NodeView>() is { } target && _pointing.Node != target.Node.Id)
                { Doc.Mark(); _pointing.Node = target.Node.Id; Done(); }
                _pointing = null;
                return;
            case Gesture.Wire:
                if (!_moved)
                {
                    // Nothing moved: put a grabbed end back and select its wire.
                    var lifted = _grabbed;
                    _why.style.display = DisplayStyle.None;
                    PutBack();
                    if (lifted != null)
                    {
                        if (!e.shiftKey && !e.ctrlKey && !e.commandKey) Doc.Selected.Clear();
                        Doc.Selected.Toggle(lifted);
                        ShowPicked();
                    }
                }
                else DropWire(local, e.position);
                _grabbed = null;
                return;
        }
    }

    private void End()
    {
        // The gesture is cleared before ReleasePointer, so any PointerCaptureOutEvent that follows
        // reaches Cancel with nothing to cancel.
        int p = _pointer; _pointer = -1; _gesture = Gesture.None;
        if (p >= 0 && this.HasPointerCapture(p)) this.ReleasePointer(p);
    }

    private void Cancel()
    {
        // A lost capture undoes a wire drag through PutBack, but keeps moved nodes, notes or sizes
        // and commits them with Done, without the rounding that Up applies.
        if (_gesture == Gesture.None) return;
        if (_gesture == Gesture.Wire) PutBack();
        else if (_gesture is Gesture.Nodes or Gesture.Note or Gesture.Size) { if (_moved) Done(); }
        // Resets the same state that End and Up would, without releasing a capture that is already
        // gone.
        _gesture = Gesture.None; _pointer = -1; _guides = default; _grabbed = null;
        _why.style.display = DisplayStyle.None;
        _over.MarkDirtyRepaint();
    }

    private UnityEngine.UIElements.VisualElement PickAt(Vector2 panelPoint)
    {
        // Hit-tests the whole panel at a panel-space point and returns the topmost element, or
        // null when the canvas is not attached.
        var panel = this.panel;
        if (panel == null) return null;
        return panel.Pick(panelPoint);
    }

    private static bool IsInteractive(VisualElement t)
    {
        // Text fields, buttons and nodrag elements claim the press. The walk stops with false at
        // the first node or note card or at the canvas, so only the elements between the target
        // and that point are checked.
        for (var e = t; e != null && e is not GraphCanvas; e = e.parent)
        {
            if (e is TextField || e is Button || e.ClassListContains("nodrag")) return true;
            if (e is NodeView || e is NoteView) return false;
        }
        return false;
    }

    private static PinRef? Handle(VisualElement t)
    {
        // A PinRef in userData marks a pin element; the search goes no higher than the enclosing
        // node card, and null means the target is not part of a pin.
        for (var e = t; e != null && e is not NodeView; e = e.parent)
            if (e.userData is PinRef p) return p;
        return null;
    }

    // ---- picking -----------------------------------------------------

    private void Pick(GraphNote note, bool add)
    {
        // A modifier toggles the note. A plain press replaces the selection with the note unless
        // it is already picked, which keeps a multi-selection intact for dragging.
        if (add) Doc.Selected.Toggle(note);
        else if (!Doc.Selected.Notes.Contains(note)) { Doc.Selected.Clear(); Doc.Selected.Notes.Add(note); }
        ShowPicked();
    }

    private void BoxPick()
    {
        // The screen-space marquee becomes a flow rect; Span normalises it because the drag may go
        // up or left.
        var flow = Span(View.ToFlow(_box.min), View.ToFlow(_box.max));
        // The selection is rebuilt on every move from the base plus whatever lies inside, so items
        // drop out again when the marquee shrinks, and notes are not kept from the base.
        // Highlights are set directly here; Picked fires only on release, through ShowPicked.
        Doc.Selected.Nodes.Clear(); Doc.Selected.Nodes.UnionWith(_boxBase); Doc.Selected.Notes.Clear();
        foreach (var n in Doc.Graph.Nodes) if (Inside(Doc.BoxOf(n), flow, false)) Doc.Selected.Nodes.Add(n.Id);
        foreach (var n in Doc.Graph.Notes) if (Inside(GraphDoc.NoteBox(n), flow, false)) Doc.Selected.Notes.Add(n);
        foreach (var v in _nodeViews.Values) v.Lit(Doc.Selected.Nodes.Contains(v.Node.Id));
        foreach (var v in _noteViews.Values) v.Lit(Doc.Selected.Notes.Contains(v.Note));
    }

    public void SelectAll()
    {
        Doc.Selected.Clear();
        foreach (var n in Doc.Graph.Nodes) Doc.Selected.Nodes.Add(n.Id);
        foreach (var n in Doc.Graph.Notes) Doc.Selected.Notes.Add(n);
        ShowPicked();
    }

    public bool Deselect()
    {
        // Returns whether anything was cleared; it also returns false when no document is open.
        if (Doc == null || Doc.Selected.Empty) return false;
        Doc.Selected.Clear();
        ShowPicked();
        return true;
    }

    // ---- dragging ----------------------------------------------------

    private readonly List<(GraphNode, Vector2)> _dragNodes = new();
    /// <summary>
    /// Each dragged item is paired with its start position. Drag sets positions from these plus one
    /// shared delta, so snapping errors never accumulate across moves.
    /// </summary>
    private readonly List<(GraphNote, Vector2)> _dragNotes = new();
    private readonly HashSet<string> _boxBase = new(StringComparer.Ordinal);

    private void StartDrag(GraphNode lead, GraphNote leadNote, bool alone)
    {
        // Carries the selected nodes and, unless alone is set, every node Doc.Inside reports on
        // each selected note; nodes are gathered in graph order from the carried ids.
        _dragNodes.Clear(); _dragNotes.Clear();
        var carried = new HashSet<string>(Doc.Selected.Nodes, StringComparer.Ordinal);
        // A note drags what is on it, unless it moves alone.
        foreach (var n in Doc.Selected.Notes)
        {
            _dragNotes.Add((n, new Vector2(n.X, n.Y)));
            if (!alone) { Doc.Inside(n, _scratch); carried.UnionWith(_scratch); }
        }
        foreach (var n in Doc.Graph.Nodes) if (carried.Contains(n.Id)) _dragNodes.Add((n, new Vector2(n.X, n.Y)));
        // The lead is the pressed node or note. Snapping and guides act on its start position, and
        // every other item follows its delta.
        _leadFrom = lead != null ? new Vector2(lead.X, lead.Y) : leadNote != null ? new Vector2(leadNote.X, leadNote.Y) : Vector2.zero;
        _lone = lead != null && _dragNodes.Count == 1 && _dragNotes.Count == 0;
        _alone = alone;
    }

    private void Drag(Vector2 by, bool alt)
    {
        // With Alt held or SnapOn off, the lead moves by the raw delta; otherwise the lead's
        // target is snapped before the shared delta is derived.
        var desired = alt || !SnapOn ? _leadFrom + by : Snap(_leadFrom + by, EndReach);

        _guides = default;
        // Guides align only a single dragged node, against every other node box and every note box
        // at the node's shape size. LineUp.Snap may shift the target and reports the guides to
        // draw.
        if (_lone && !alt && GuidesOn)
        {
            // Against the other boxes, at this node's own size.
            var def = _dragNodes[0].Item1;
            var shape = Doc.ShapeOf(def);
            var others = new List<Rect>(Doc.Graph.Nodes.Count + Doc.Graph.Notes.Count);
            foreach (var n in Doc.Graph.Nodes) if (!ReferenceEquals(n, def)) others.Add(Doc.BoxOf(n));
            foreach (var n in Doc.Graph.Notes) others.Add(GraphDoc.NoteBox(n));
            desired = LineUp.Snap(new Rect(desired, new Vector2(shape.W, shape.H)), others, View.Zoom, out _guides);
        }
        // With the lead starting at 100, 40 and an unsnapped drag of 33, 7, the delta is 33, 7,
        // and each item moves by it from its own start.
        var delta = desired - _leadFrom;

        // Only wires touching a moved node are repainted; note moves are shown by repainting the
        // pointer layer.
        var moved = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (n, from) in _dragNodes)
        {
            n.X = from.x + delta.x; n.Y = from.y + delta.y; moved.Add(n.Id);
            if (_nodeViews.TryGetValue(n.Id, out var v)) v.Place();
        }
        foreach (var (n, from) in _dragNotes)
        {
            n.X = from.x + delta.x; n.Y = from.y + delta.y;
            if (_noteViews.TryGetValue(n, out var v)) v.Place();
        }
        _points.MarkDirtyRepaint();   // note dots track their notes
        foreach (var (w, v) in _wireViews)
            if (moved.Contains(w.From) || moved.Contains(w.To)) v.MarkDirtyRepaint();
        _over.MarkDirtyRepaint(); _map.MarkDirtyRepaint();
    }

    // ---- wires -------------------------------------------------------

    // The wires being moved together off one pin, or null for a single wire.
    private List<Wire> _moving;

    /// <summary>
    /// Picks up every wire on a pin, to move them together to another pin of the same kind.
    /// </summary>
    private void StartMove(PinRef pin)
    {
        // Collects every wire on the pin: the wires leaving it when it is an output, or entering
        // it when it is an input. None are removed until the drop lands on a handle.
        _lifted = null;
        _moving = new List<Wire>();
        foreach (var w in Doc.Graph.Wires)
            if (pin.Out ? w.From == pin.Node && w.Out == pin.Pin : w.To == pin.Node && w.In == pin.Pin) _moving.Add(w);
        _fixed = pin;
        _fixedPin = Doc.PinOf(pin.Node, pin.Pin, pin.Out);
        _end = View.ToFlow(_down);
        _snap = -1;
        // Snapshots every handle at drag start; _snap indices refer into this list for the rest of
        // the drag.
        Doc.Handles(_handles);
        if (_nodeViews.TryGetValue(pin.Node, out var v)) v.Connecting(pin.Pin, pin.Out, true);
    }

    /// <summary>Whether the handle could take all of the moved wires.</summary>
    private bool MoveFits(XyFlow.Handle h, out string why)
    {
        // Every moved wire must connect to the handle. With an output fixed, the handle becomes
        // the new source of each wire; with an input fixed, the new target. The first refusal
        // returns with its reason.
        why = null;
        foreach (var w in _moving)
        {
            var ok = _fixed.Out
                ? Doc.CanConnect(h.Node, h.Pin, w.To, w.In, out why)
                : Doc.CanConnect(w.From, w.Out, h.Node, h.Pin, out why);
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Starts a wire from a pin. lift names the wire to take off; else a wired input
    /// gives up its first wire, which then drags from its output.
    /// </summary>
    private void StartWire(PinRef pin, bool fresh, Wire lift = null)
    {
        // Unless fresh is set, pressing a wired input lifts a wire (the given one, or else the
        // first into the pin), and the drag continues from that wire's output.
        _lifted = null;
        _moving = null;
        if (!pin.Out && !fresh)
        {
            Wire mine = lift;
            if (mine == null)
                foreach (var w in Doc.Graph.Into(pin.Node, pin.Pin)) { mine = w; break; }
            if (mine != null)
            {
                Doc.Mark();
                // The wire leaves the graph and the selection after one Mark; PutBack or
                // PaletteClosed adds it back and calls Unmark to withdraw that mark.
                Doc.Graph.Wires.Remove(mine); Doc.Selected.Wires.Remove(mine);
                _lifted = mine;   // until it lands, cancels or goes back
                if (_wireViews.TryGetValue(mine, out var removed)) { removed.RemoveFromHierarchy(); _wireViews.Remove(mine); }
                pin = new PinRef { Node = mine.From, Pin = mine.Out, Out = true };
            }
        }
        _fixed = pin;
        _fixedPin = Doc.PinOf(pin.Node, pin.Pin, pin.Out);
        _end = View.ToFlow(_down);
        _snap = -1;
        Doc.Handles(_handles);
        if (_nodeViews.TryGetValue(pin.Node, out var v)) v.Connecting(pin.Pin, pin.Out, true);
    }

    /// <summary>
    /// Follows the drag: snaps to the nearest compatible handle within the connect radius,
    /// or shows why a close one does not fit.
    /// </summary>
    private void WireTo(Vector2 p)
    {
        // Scans the handles captured at drag start. A new wire may reach only the opposite side on
        // another node; moved wires go to the same side, on any pin other than the fixed one.
        _end = View.ToFlow(p);
        int was = _snap; _snap = -1;
        string noTip = null;
        float best = ConnectRadius;   // flow px

        for (int i = 0; i < _handles.Count; i++)
        {
            var h = _handles[i];
            // Moved wires go to another pin of the same kind; a new wire to the other kind on another node.
            if (_moving != null)
            { if (h.Out != _fixed.Out || (h.Node == _fixed.Node && h.Pin == _fixed.Pin)) continue; }
            else if (h.Out == _fixed.Out || h.Node == _fixed.Node) continue;
            // Distances are in flow units, so ConnectRadius shrinks on screen as the view zooms
            // out.
            float dist = Vector2.Distance(h.Center, _end);
            if (dist > ConnectRadius) continue;

            string why;
            bool fits = _moving != null ? MoveFits(h, out why)
                : _fixed.Out ? Doc.CanConnect(_fixed.Node, _fixed.Pin, h.Node, h.Pin, out why)
                : Doc.CanConnect(h.Node, h.Pin, _fixed.Node, _fixed.Pin, out why);
            if (fits)
            {
                // Among fitting handles the nearest wins, with the later one winning a tie.
                if (dist <= best) { best = dist; _snap = i; }
            }
            else if (dist * View.Zoom < 9) noTip = why;   // only when close
        }

        // Highlights change only when the snap target changes: the old handle is switched off and
        // the new one on.
        if (was != _snap)
        {
            if (was >= 0 && _nodeViews.TryGetValue(_handles[was].Node, out var a)) a.Connecting(_handles[was].Pin, _handles[was].Out, false);
            if (_snap >= 0 && _nodeViews.TryGetValue(_handles[_snap].Node, out var b)) b.Connecting(_handles[_snap].Pin, _handles[_snap].Out, true);
        }

        // The refusal tip shows only when nothing snapped and an unfit handle lay within 9 screen
        // pixels. At zoom 1, a handle 6 flow units off shows it and one 20 off does not.
        if (_snap < 0 && noTip != null)
        {
            _why.text = noTip;
            _why.style.left = p.x + 14; _why.style.top = p.y + 10;
            _why.style.display = DisplayStyle.Flex;
        }
        else _why.style.display = DisplayStyle.None;
        _over.MarkDirtyRepaint();
    }

    private void DropWire(Vector2 p, Vector2 panelPoint)
    {
        // Highlights go off first. Then, in order: a moved group, a single snapped wire, a reshape
        // drop on a function card, a palette drop on empty space, or a put-back.
        _why.style.display = DisplayStyle.None;
        Unlight();

        if (_moving != null)
        {
            if (_snap >= 0)
            {
                var h = _handles[_snap];
                // Each moved wire comes off before its replacement connects.
                Doc.Mark();
                foreach (var w in _moving)
                {
                    Doc.Graph.Wires.Remove(w);
                    if (_fixed.Out) Doc.Connect(h.Node, h.Pin, w.To, w.In);
                    else Doc.Connect(w.From, w.Out, h.Node, h.Pin);
                }
                Done();
            }
            // A group released off any handle stays where it was, because its wires were never
            // removed.
            _moving = null; _snap = -1; _over.MarkDirtyRepaint(); return;
        }

        if (_snap >= 0)
        {
            var h = _handles[_snap];
            if (_lifted == null) Doc.Mark();   // one step, the wire it took off and the one it put on
            if (_fixed.Out) Doc.Connect(_fixed.Node, _fixed.Pin, h.Node, h.Pin);
            else Doc.Connect(h.Node, h.Pin, _fixed.Node, _fixed.Pin);
            _lifted = null;
            _snap = -1; _over.MarkDirtyRepaint();
            Done();
            return;
        }
        _over.MarkDirtyRepaint();

        // A data pin dropped on a function's in or out card reshapes it; nothing connects,
        // so a lifted wire goes back.
        var anchor = PickAt(panelPoint)?.GetFirstOfType<NodeView>();
        // Only a non-exec pin counts: an input dragged onto fn/in, or an output onto fn/out. The
        // lifted wire is restored before ShapeDropped fires.
        if (anchor != null && !Doc.ReadOnly &&
            ((anchor.Node.Node == "fn/in" && !_fixed.Out) || (anchor.Node.Node == "fn/out" && _fixed.Out)) &&
            _fixedPin != null && !_fixedPin.IsExec)
        { var pin = _fixed; PutBack(); ShapeDropped?.Invoke(anchor.Node, pin); return; }

        // Dropped on empty space: the palette opens, searching for compatible nodes.
        if (anchor == null && _moved)
        {
            // The fixed pin and the loose end are kept for Place and DrawOver. A lifted wire stays
            // out of the graph, and Done commits that while the palette is open.
            _pending = _fixed;
            _pendingEnd = _end;
            _pendingLifted = _lifted;
            _lifted = null;   // held as _pendingLifted while the palette decides
            if (_pendingLifted != null) Done();
            PaletteAsked?.Invoke(p, _fixed);
            return;
        }
        // A release on a node card without snapping, or an unmoved release, abandons the drag, and
        // any lifted wire returns.
        PutBack();
    }

    private void PutBack()
    {
        // Restores a lifted wire and withdraws the Mark taken when it was lifted, then Sync
        // recreates its view. With nothing lifted, this only clears highlights and the snap.
        Unlight();
        if (_lifted != null)
        {
            Doc.Graph.Wires.Add(_lifted);
            Doc.Unmark();   // same state again
            _lifted = null;
            Sync();
        }
        _snap = -1;
        _over.MarkDirtyRepaint();
    }

    private void Unlight()
    {
        // The snap index is checked against the handle list; when no pin is fixed, an empty id is
        // used so the lookup simply fails.
        if (_nodeViews.TryGetValue(_fixed.Node ?? "", out var v)) v.Connecting(_fixed.Pin, _fixed.Out, false);
        if (_snap >= 0 && _snap < _handles.Count && _nodeViews.TryGetValue(_handles[_snap].Node, out var t))
            t.Connecting(_handles[_snap].Pin, _handles[_snap].Out, false);
    }

    /// <summary>
    /// A wire dropped on empty space, waiting on the palette: placing a node connects it,
    /// closing the palette puts a lifted wire back.
    /// </summary>
    private PinRef? _pending;
    private Vector2 _pendingEnd;
    private Wire _pendingLifted;   // closing the palette puts this back

    public void PaletteClosed()
    {
        // When the palette closes, a wire lifted for the drop returns. Place clears both pending
        // fields, so a close after a placement finds nothing to restore.
        if (_pendingLifted != null) { Doc.Graph.Wires.Add(_pendingLifted); Doc.Unmark(); Done(); }
        _pending = null; _pendingLifted = null;
        _over.MarkDirtyRepaint();
    }

    public GraphNode Place(NodeDef def, Vector2 at, PinDef joins)
    {
        // Takes the pending wire, if any, before anything else. When a lifted wire is pending, the
        // earlier Mark already covers this step, so no new mark is made.
        var pending = _pending; bool reconnect = _pendingLifted != null;
        _pending = null; _pendingLifted = null;
        _over.MarkDirtyRepaint();
        if (!reconnect) Doc.Mark();   // already marked when a wire was lifted
        var flow = View.ToFlow(at);
        var shape = NodeLayout.Shape(def, null, null, null);
        // By default the node's top-left sits 20 left of and 15 above the drop point. When the
        // node joins a pending wire and its shape has the joining pin, that pin's handle offset is
        // subtracted instead, so the pin lands on the drop point.
        var bound = flow - new Vector2(Gap, 15);
        if (pending != null && joins != null && shape.Find(joins.Name, joins.Out, out var spot))
            bound = flow - spot.Handle;
        var n = Doc.Add(def, bound);
        // The joining pin connects to the pending pin on the matching side: a pending output
        // becomes the source.
        if (pending != null && joins != null)
        {
            var p = pending.Value;
            if (p.Out) Doc.Connect(p.Node, p.Pin, n.Id, joins.Name);
            else Doc.Connect(n.Id, joins.Name, p.Node, p.Pin);
        }
        // The placed node becomes the only selection and is returned.
        Doc.Selected.Only(n.Id);
        Done();
        ShowPicked();
        return n;
    }

    /// <summary>
    /// Drops a get or set node for a variable at the panel point, picked.
    /// </summary>
    public void DropVar(GraphVar v, bool set, Vector2 panelPoint)
    {
        // A drop outside the content rect does nothing. Inside it, a fresh get or set node is
        // placed and left unwired.
        Vector2 local = this.WorldToLocal(panelPoint);
        if (!contentRect.Contains(local)) return;   // released outside the canvas
        _pending = null; _pendingLifted = null;     // no PaletteClosed follows a drop here
        Place(NodeCatalog.ForVar(v, set), local, null);
    }

    // ---- wire hit testing --------------------------------------------

    /// <summary>
    /// nearEnd is true where the pointer is close to the wire's target end, so a press
    /// can grab that end to move it.
    /// </summary>
    public Wire WireAt(Vector2 p, out bool nearEnd)
    {
        // Measures each wire's path to the point in flow units, then scales by zoom to compare
        // against Reach in screen pixels. The nearest wire wins, with later ones winning ties, and
        // nearEnd is decided for the winner only. Wires whose ends cannot be found are skipped.
        nearEnd = false;
        Wire hit = null;
        float best = Reach;   // screen px
        foreach (var w in Doc.Graph.Wires)
        {
            if (!Doc.Ends(w, out var from, out var to)) continue;
            float dist = Router.DistanceTo(Way(w, from, to), View.ToFlow(p)) * View.Zoom;
            if (dist > best) continue;
            best = dist; hit = w;
            nearEnd = Vector2.Distance(View.ToScreen(to), p) <= EndReach;
        }
        return hit;
    }

    private void Hover(Wire w)
    {
        // Moves the end highlights from the old hovered wire to the new one, and repaints every
        // wire, since a hover dims all the others.
        if (ReferenceEquals(w, _hovered)) return;
        Ends(_hovered, false);
        _hovered = w;
        Ends(w, true);
        foreach (var v in _wireViews.Values) v.MarkDirtyRepaint();
    }

    private void Ends(Wire w, bool on)
    {
        // Switches the wire's source output and target input highlights on or off.
        if (w == null) return;
        if (_nodeViews.TryGetValue(w.From, out var f)) f.Connecting(w.Out, true, on);
        if (_nodeViews.TryGetValue(w.To, out var t)) t.Connecting(w.In, false, on);
    }

    // ---- repainting --------------------------------------------------

    private void Reroute() => Reroute(true);

    /// <summary>
    /// Fetches routes only when the layout hash changes. With mark false, as when called from
    /// inside a paint, repainting is deferred through the scheduler.
    /// </summary>
    private void Reroute(bool mark)
    {
        if (Doc == null) return;
        int stamp = RouteStamp(out int nets);
        if (stamp == _routeStamp) return;
        _routeStamp = stamp;
        bool markNets = !(nets == _netStamp);   // a changed wiring repaints every wire
        _netStamp = nets;
        // Wires grouped by net, for drawing.
        _nets.Clear();
        foreach (var w in Doc.Graph.Wires) { var n = GraphDoc.NetOf(w); if (!_nets.TryGetValue(n, out var l)) _nets[n] = l = new List<Wire>(2); l.Add(w); }
        var old = _routes;
        _routes = Doc.Routes();
        // Curve samples depend on the routes, so they are dropped along with them.
        _ways.Clear();
        if (!mark) { schedule.Execute(RepaintWires); return; }   // asked during a paint: repaint later
        _shadows.MarkDirtyRepaint();
        // Otherwise, only wires whose point list changed are repainted, plus the head of each such
        // wire's net, because the head draws the whole net.
        foreach (var (w, v) in _wireViews)
            if (markNets || !(old.TryGetValue(w, out var a) && _routes.TryGetValue(w, out var b) && Same(a, b)))
            { v.MarkDirtyRepaint(); if (_wireViews.TryGetValue(NetHead(w), out var h)) h.MarkDirtyRepaint(); }
    }

    /// <summary>
    /// A hash of what the router sees: node boxes, note rects and wires. nets hashes the
    /// wires alone.
    /// </summary>
    private int RouteStamp(out int nets)
    {
        // Folds node ids and boxes, note rects, and each wire's four endpoint strings into hashes
        // with multiplier 31. nets covers the wires only, so moving a node changes the result but
        // not nets.
        int h = 17;
        foreach (var n in Doc.Graph.Nodes)
        {
            var b = Doc.BoxOf(n);
            h = h * 31 + n.Id.GetHashCode(); h = h * 31 + b.GetHashCode();
        }
        foreach (var n in Doc.Graph.Notes) h = h * 31 + new Rect(n.X, n.Y, n.W, n.H).GetHashCode();
        nets = 23;
        foreach (var w in Doc.Graph.Wires)
            nets = nets * 31 + (w.From + ">" + w.Out + ">" + w.To + ">" + w.In).GetHashCode();
        return h * 31 + nets;
    }

    /// <summary>
    /// Repaints the shadows and every wire, scheduled when routes changed during a paint.
    /// </summary>
    private void RepaintWires()
    {
        _shadows.MarkDirtyRepaint();
        foreach (var v in _wireViews.Values) v.MarkDirtyRepaint();
    }

    /// <summary>
    /// Compares two routes point by point; routes of different lengths differ.
    /// </summary>
    private static bool Same(List<Vector2> a, List<Vector2> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// The first wire listed under the source pin's key heads the net; a wire not found there is
    /// its own head.
    /// </summary>
    private Wire NetHead(Wire w) => w != null && _nets.TryGetValue(w.From + ">" + w.Out, out var l) && l.Count > 0 ? l[0] : w;

    /// <summary>
    /// Curved wires' sampled paths, kept until the routes change.
    /// </summary>
    private readonly Dictionary<Wire, List<Vector2>> _ways = new();

    private IReadOnlyList<Vector2> Way(Wire w, Vector2 from, Vector2 to)
    {
        // Brings the routes up to date first, because hit testing can run between timer ticks; a
        // wire with no route falls back to a straight segment.
        Reroute(false);
        if (FlowLook.Curved) return CurvedWay(w, from, to);
        return _routes.TryGetValue(w, out var route) ? route : new[] { from, to };
    }

    private List<Vector2> CurvedWay(Wire w, Vector2 from, Vector2 to)
    {
        // Returns the cached sample list when there is one; the same list object is handed to
        // every caller.
        if (_ways.TryGetValue(w, out var cached)) return cached;
        var way = new List<Vector2>(32);
        Curve(from, to, way);
        // A backwards, far or node-crossing curve takes the rounded route instead.
        bool wrap = to.x - from.x < 32f;
        // wrap holds when the target is less than 32 units right of the source, for example from x
        // 100 to x 120. far holds past LongestCurveX across or LongestCurveY up or down.
        bool far = Mathf.Abs(to.x - from.x) > LongestCurveX || Mathf.Abs(to.y - from.y) > LongestCurveY;
        // Any of these cases swaps in the route, rounded at FlowLook.Corners (or Offset when that
        // is zero), but only when the route has more than two points; otherwise the bezier stays.
        if ((wrap || far || ThroughNode(way, w)) && _routes.TryGetValue(w, out var route) && route.Count > 2)
            Router.Rounded(route, way, FlowLook.Corners > 0 ? FlowLook.Corners : Offset, 6);
        _ways[w] = way;
        return way;
    }

    /// <summary>
    /// Whether the sampled line crosses the box of a node other than its own ends.
    /// </summary>
    private bool ThroughNode(List<Vector2> way, Wire w)
    {
        // Skips the wire's own end nodes and grows each other box by 4 on every side. A hit is
        // reported when a segment's bounding box overlaps the grown box.
        foreach (var n in Doc.Graph.Nodes)
        {
            if (n.Id == w.From || n.Id == w.To) continue;
            var b = Doc.BoxOf(n); b = new Rect(b.xMin - 4, b.yMin - 4, b.width + 8, b.height + 8);
            for (int i = 0; i + 1 < way.Count; i++)
            {
                var a = way[i]; var c = way[i + 1];
                if (Mathf.Max(a.x, c.x) > b.xMin && Mathf.Min(a.x, c.x) < b.xMax
                    && Mathf.Max(a.y, c.y) > b.yMin && Mathf.Min(a.y, c.y) < b.yMax) return true;
            }
        }
        return false;
    }

    /// <summary>Past these spans a curved wire takes the rounded route instead.</summary>
    public const float LongestCurveX = 900, LongestCurveY = 480;

    /// <summary>A cubic bezier with both ends pushed sideways, so the curve leaves and enters flat.</summary>
    public static void Curve(Vector2 from, Vector2 to, List<Vector2> into, int steps = 24)
    {
        into.Clear();
        float dx = to.x - from.x;
        // When the target is to the right, the control points pull out horizontally by half the
        // span, held to 30..200. Otherwise they pull by 80 minus a quarter of the span, held to
        // 80..260. A span of 100 gives 50; a span of -40 gives 90.
        float pull = dx > 0 ? Mathf.Clamp(dx * 0.5f, 30, 200) : Mathf.Clamp(80 - dx * 0.25f, 80, 260);
        var c1 = new Vector2(from.x + pull, from.y);
        var c2 = new Vector2(to.x - pull, to.y);
        // steps + 1 points are written, both ends included, so 24 steps give 25 points.
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (float)steps, u = 1 - t;
            into.Add(u * u * u * from + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * to);
        }
    }

    internal void DrawWire(MeshGenerationContext mgc, Wire w)
    {
        // Every wire view calls this, but only the head of each net draws, painting the whole net
        // in two passes.
        if (Doc == null) return;
        Reroute(false);
        if (NetHead(w) != w) return;            // drawn by its net's head, once
        if (!_nets.TryGetValue(w.From + ">" + w.Out, out var net)) return;
        // Every wire's halo before any core.
        for (int pass = 0; pass < 2; pass++)
            foreach (var wire in net) DrawOne(mgc, wire, pass == 0);
    }

    private void DrawOne(MeshGenerationContext mgc, Wire w, bool halo)
    {
        if (!Doc.Ends(w, out var from, out var to)) return;
        // The base colour and width follow the source pin's kind and type, with Any when the pin
        // is not found.
        var def = Doc.PinOf(w.From, w.Out, true);
        var kind = def?.Kind ?? PinKind.Any;
        // Hot means hovered or selected, and it overrides the problem colour.
        bool hot = ReferenceEquals(w, _hovered) || Doc.Selected.Wires.Contains(w);
        bool problem = false;
        // A problem reported on the wire's target input paints the wire in the danger colour.
        foreach (var p in Doc.Problems) if (p.Node == w.To && p.Pin == w.In) problem = true;
        bool tied = !hot && (Doc.Selected.Nodes.Contains(w.From) || Doc.Selected.Nodes.Contains(w.To));
        var colour = hot ? FlowLook.Sel : problem ? FlowLook.Danger : FlowLook.Wire(kind, def?.Type);
        // A wire touching a picked node, when it is neither hot nor a problem, is mixed with white
        // at 0.55.
        if (tied && !problem) colour = FlowLook.Mix(colour, 0.55f, Color.white);

        // While any wire is hovered, every wire that is not hot fades to 25% alpha.
        float alpha = _hovered != null && !hot ? 0.25f : 1f;
        float width = FlowLook.WireWidth(kind);
        // Halo and core share one path; the halo uses the background colour and is 2 device pixels
        // wider.
        if (FlowLook.Curved) { Stroke(mgc, CurvedWay(w, from, to), halo ? FlowLook.Bg : colour, width, halo, alpha); return; }
        if (!_routes.TryGetValue(w, out var route)) return;
        // Routes are rounded when FlowLook.Corners is positive and there is a corner to round;
        // otherwise they are drawn as pixel-snapped bars.
        if (FlowLook.Corners > 0 && route.Count > 2)
        { Router.Rounded(route, _curve, FlowLook.Corners, 6); Stroke(mgc, _curve, halo ? FlowLook.Bg : colour, width, halo, alpha); return; }
        Sharp(mgc, route, halo ? FlowLook.Bg : colour, width, halo, alpha);
    }

    /// <summary>
    /// Scratch lists reused across paints, for snapped points and for rounded or dragged curves.
    /// </summary>
    private readonly List<Vector2> _snapped = new(16);
    private readonly List<Vector2> _curve = new(32);
    /// <summary>
    /// A route of straight segments, drawn as pixel-snapped boxes.
    /// </summary>
    private readonly List<Bar> _wireBars = new(64);

    private void Sharp(MeshGenerationContext mgc, IReadOnlyList<Vector2> route, Color c, float stroke, bool halo, float alpha)
    {
        // The core width comes from Crisp.Core in whole device pixels, and the halo adds 2. Points
        // are snapped in screen space and then turned into bars.
        float ppp = Pixels;
        int core = Crisp.Core(stroke, View.Zoom, ppp);
        Crisp.Snapped(route, View, core, ppp, worldBound.position, _snapped);
        _wireBars.Clear();
        Crisp.Boxes(_snapped, halo ? core + 2 : core, ppp, _wireBars, alpha);
        Boxes(mgc, _wireBars, c);
    }

    /// <summary>A curve is stroked as it is, without pixel snapping.</summary>
    private void Stroke(MeshGenerationContext mgc, IReadOnlyList<Vector2> way, Color c, float stroke, bool halo, float alpha)
    {
        // Needs at least two points; each point is converted to screen space before it is stroked.
        if (way.Count < 2) return;
        float core = Crisp.Core(stroke, View.Zoom, Pixels);
        var p = mgc.painter2D;
        p.strokeColor = new Color(c.r, c.g, c.b, c.a * alpha);
        p.lineWidth = (halo ? core + 2 : core) / Pixels;   // whole device pixels
        p.lineJoin = LineJoin.Round; p.lineCap = LineCap.Butt;
        p.BeginPath();
        p.MoveTo(View.ToScreen(way[0]));
        for (int i = 1; i < way.Count; i++) p.LineTo(View.ToScreen(way[i]));
        p.Stroke();
    }

    /// <summary>
    /// Fills solid boxes, one quad per bar, with the bar's alpha on the colour.
    /// </summary>
    internal static void Boxes(MeshGenerationContext mgc, List<Bar> bars, Color c)
    {
        // Each bar adds 4 vertices and 6 indices, forming two triangles 0-1-2 and 0-2-3. Indices
        // are 16-bit, so one call fits at most 16384 bars.
        if (bars.Count == 0) return;
        var m = mgc.Allocate(bars.Count * 4, bars.Count * 6);
        for (int i = 0; i < bars.Count; i++)
        {
            var b = bars[i];
            var col = (Color32)new Color(c.r, c.g, c.b, c.a * b.Alpha);
            m.SetNextVertex(new Vertex { position = new Vector3(b.X0, b.Y0, Vertex.nearZ), tint = col });
            m.SetNextVertex(new Vertex { position = new Vector3(b.X1, b.Y0, Vertex.nearZ), tint = col });
            m.SetNextVertex(new Vertex { position = new Vector3(b.X1, b.Y1, Vertex.nearZ), tint = col });
            m.SetNextVertex(new Vertex { position = new Vector3(b.X0, b.Y1, Vertex.nearZ), tint = col });
            int v = i * 4;
            m.SetNextIndex((ushort)v); m.SetNextIndex((ushort)(v + 1)); m.SetNextIndex((ushort)(v + 2));
            m.SetNextIndex((ushort)v); m.SetNextIndex((ushort)(v + 2)); m.SetNextIndex((ushort)(v + 3));
        }
    }

    /// <summary>
    /// Soft shadows under the nodes: a few faint stacked bars stepping outward and down.
    /// </summary>
    private void DrawShadows(MeshGenerationContext mgc)
    {
        // Skips dot-shaped nodes and nodes without a view, and stops adding nodes once more than
        // 3000 bars are queued.
        if (Doc == null) return;
        float ppp = Pixels; var w = worldBound.position;
        _bars.Clear();
        foreach (var n in Doc.Graph.Nodes)
        {
            if (!_nodeViews.TryGetValue(n.Id, out var v) || v.Shape.Dot) continue;
            var r = Doc.BoxOf(n);
            var min = View.ToScreen(r.min); var max = View.ToScreen(r.max);
            for (int i = 1; i <= 3; i++)
            {
                // At zoom 1, the three rings grow by 2, 4 and 6 pixels and drop by 3. Zoom below
                // 0.5 counts as 0.5, so shadows keep a least size; at alpha 0.1 each, the
                // overlapping rings darken toward the node.
                float d = i * 2 * Mathf.Max(0.5f, View.Zoom), down = 3 * Mathf.Max(0.5f, View.Zoom);
                _bars.Add(new Bar { X0 = Crisp.Pixel(min.x - d + 1, w.x, ppp), X1 = Crisp.Pixel(max.x + d - 1, w.x, ppp),
                    Y0 = Crisp.Pixel(min.y - d + down + 1, w.y, ppp), Y1 = Crisp.Pixel(max.y + d + down, w.y, ppp),
                    Alpha = 0.1f });
            }
            if (_bars.Count > 3000) break;
        }
        Boxes(mgc, _bars, Color.black);
    }


    private void DrawDots(MeshGenerationContext mgc)
    {
        // Each dot is a single device-pixel square, placed at every grid crossing inside the
        // visible rect.
        var r = contentRect;
        if (!GridOn) return;
        // At zoom 0.2, a gap of 20 becomes 4 on screen and doubles to 8, then to 16.
        float gap = GridGap * View.Zoom;
        while (gap < 9) gap *= 2;   // keep dots from crowding when zoomed out
        float ppp = Pixels, s = 1f / ppp;
        var wb = worldBound.position;
        // The view offset modulo the gap aligns the dots with flow space. A negative remainder is
        // shifted into range, so X -35 with a gap of 20 starts at 5.
        float ox = View.X % gap, oy = View.Y % gap;
        _bars.Clear();
        // Dots are fainter when zoomed out: zoom 1 gives 0.55 and zoom 0.2 gives 0.3.
        float alpha = Mathf.Clamp(View.Zoom * 0.6f, 0.3f, 0.55f);
        for (float y = oy < 0 ? oy + gap : oy; y < r.height; y += gap)
            for (float x = ox < 0 ? ox + gap : ox; x < r.width; x += gap)
            {
                float px = Crisp.Pixel(x, wb.x, ppp), py = Crisp.Pixel(y, wb.y, ppp);
                _bars.Add(new Bar { X0 = px, Y0 = py, X1 = px + s, Y1 = py + s, Alpha = alpha });
                if (_bars.Count >= 16000) break;
            }
        Boxes(mgc, _bars, FlowLook.Line2);
    }

    private void DrawOver(MeshGenerationContext mgc)
    {
        // Draws, in order: the marquee fill and dashed edge, any alignment guides, a note pointer
        // being dragged, and the dragged or pending wire.
        float ppp = Pixels;
        var wb = worldBound.position;

        // The marquee is drawn only after the drag has passed the threshold.
        if (_gesture == Gesture.Box && _moved)
        {
            var b = _box;
            _bars.Clear();
            _bars.Add(new Bar { X0 = Crisp.Pixel(b.xMin, wb.x, ppp), Y0 = Crisp.Pixel(b.yMin, wb.y, ppp),
                X1 = Crisp.Pixel(b.xMax, wb.x, ppp), Y1 = Crisp.Pixel(b.yMax, wb.y, ppp), Alpha = 1f });
            Boxes(mgc, _bars, new Color(0.541f, 0.643f, 0.784f, 0.13f));
            Dashed(mgc, b, FlowLook.Sel, ppp, wb);
        }

        if (_guides.HasV)
            Guide(mgc, View.ToScreen(new Vector2(_guides.VX, _guides.VY0)), View.ToScreen(new Vector2(_guides.VX, _guides.VY1)), ppp, wb);
        if (_guides.HasH)
            Guide(mgc, View.ToScreen(new Vector2(_guides.HX0, _guides.HY)), View.ToScreen(new Vector2(_guides.HX1, _guides.HY)), ppp, wb);

        if (_gesture == Gesture.Point && _pointing != null && _moved)
            Arrowed(mgc, GraphDoc.NoteDot(_pointing), _end, FlowLook.NoteColour(_pointing.Colour), false);

        // The line ends on the snapped handle when there is one, else at the pointer, and turns
        // the danger colour while the refusal tip shows.
        if (_gesture == Gesture.Wire && _fixedPin != null)
            Line(mgc, _fixed, _snap >= 0 ? _handles[_snap].Center : _end, _snap < 0 ? null : _handles[_snap].Out,
                _why.style.display == DisplayStyle.Flex ? FlowLook.Danger : FlowLook.Sel);
        else if (_pending != null)
            Line(mgc, _pending.Value, _pendingEnd, null, FlowLook.Sel);   // palette open over it too
    }

    private void Line(MeshGenerationContext mgc, PinRef pin, Vector2 to, bool? toOut, Color c)
    {
        // Starts at the pin's handle on the node's current shape; a pin the shape cannot find
        // draws nothing.
        var node = Doc.Graph.Node(pin.Node);
        if (node == null || !Doc.ShapeOf(node).Find(pin.Pin, pin.Out, out var spot)) return;
        var from = pin.Out ? Side.Right : Side.Left;
        // The far side is the snapped handle's side, or the side opposite the start when the end
        // is free.
        var toSide = toOut.HasValue ? (toOut.Value ? Side.Right : Side.Left) : Opposite(from);
        var handle = Doc.HandleAt(node, spot);
        // Curved mode always draws from output to input, swapping the ends for an input pin.
        if (FlowLook.Curved) { if (pin.Out) Curve(handle, to, _curve); else Curve(to, handle, _curve); Stroke(mgc, _curve, c, 2f, false, 1f); return; }
        // The wire being dragged, as a smooth step path.
        SmoothStep(handle, from, to, toSide, _path, 2f, Offset, 0.5f, null, null);
        Sharp(mgc, _path.Points, c, 2f, false, 1f);
    }

    private void DrawPointers(MeshGenerationContext mgc)
    {
        // Draws a dashed arrow from each note's dot to its target, for every note where PointsAt
        // succeeds.
        if (Doc == null) return;
        foreach (var n in Doc.Graph.Notes)
            if (Doc.PointsAt(n, out var to)) Arrowed(mgc, GraphDoc.NoteDot(n), to, FlowLook.NoteColour(n.Colour));
    }

    private void Arrowed(MeshGenerationContext mgc, Vector2 fromFlow, Vector2 toFlow, Color c, bool arrow = true)
    {
        // A line shorter than one screen pixel draws nothing. Sizes scale with zoom: at zoom 1 the
        // head is 6 long and 9.6 wide, and dashes are 2 on and 4 off.
        var from = View.ToScreen(fromFlow);
        var to = View.ToScreen(toFlow);
        var d = to - from;
        float len = d.magnitude;
        if (len < 1) return;
        float zoom = View.Zoom;
        var dir = d / len;
        var n = new Vector2(-dir.y, dir.x);
        float head = arrow ? 6 * zoom : 0f;
        float half = 4.8f * zoom;
        var p = mgc.painter2D;
        p.strokeColor = c; p.lineWidth = 1.5f * zoom; p.lineCap = LineCap.Butt;
        p.SetDashPattern(2f * zoom, 4f * zoom);
        p.BeginPath();
        p.MoveTo(from);
        // The dashed line stops at the base of the head so it does not overlap the triangle.
        p.LineTo(to - dir * head);
        p.Stroke();
        // Resets the dash pattern so later strokes on this painter are solid.
        p.SetDashPattern(0, 0);
        if (!arrow) return;
        p.fillColor = c;
        p.BeginPath();
        p.MoveTo(to);
        p.LineTo(to - dir * head + n * half);
        p.LineTo(to - dir * head - n * half);
        p.ClosePath();
        p.Fill();
    }

    private void Guide(MeshGenerationContext mgc, Vector2 a, Vector2 b, float ppp, Vector2 o)
    {
        // Both endpoints are pixel-snapped in screen space before stroking.
        var p = mgc.painter2D;
        p.strokeColor = FlowLook.Sel; p.lineWidth = 1.5f;   // 1.5px dashed
        p.SetDashPattern(5, 4);
        p.BeginPath();
        p.MoveTo(new Vector2(Crisp.Pixel(a.x, o.x, ppp), Crisp.Pixel(a.y, o.y, ppp)));
        p.LineTo(new Vector2(Crisp.Pixel(b.x, o.x, ppp), Crisp.Pixel(b.y, o.y, ppp)));
        p.Stroke();
        p.SetDashPattern(0, 0);
    }

    private void Dashed(MeshGenerationContext mgc, Rect b, Color c, float ppp, Vector2 o)
    {
        const float dash = 7;       // 4px on, 3px off
        _bars.Clear();
        float s = 1f / ppp;
        // The edges are snapped to device pixels. Each dash is 4 device pixels long and 1 thick,
        // and is cut short at the far corner.
        float x0 = Crisp.Pixel(b.xMin, o.x, ppp), y0 = Crisp.Pixel(b.yMin, o.y, ppp);
        float x1 = Crisp.Pixel(b.xMax, o.x, ppp), y1 = Crisp.Pixel(b.yMax, o.y, ppp);
        for (float x = x0; x < x1; x += dash * s)
        { float xe = Math.Min(x + 4 * s, x1); _bars.Add(new Bar { X0 = x, X1 = xe, Y0 = y0, Y1 = y0 + s, Alpha = 1f }); _bars.Add(new Bar { X0 = x, X1 = xe, Y0 = y1 - s, Y1 = y1, Alpha = 1f }); }
        for (float y = y0; y < y1; y += dash * s)
        { float ye = Math.Min(y + 4 * s, y1); _bars.Add(new Bar { X0 = x0, X1 = x0 + s, Y0 = y, Y1 = ye, Alpha = 1f }); _bars.Add(new Bar { X0 = x1 - s, X1 = x1, Y0 = y, Y1 = ye, Alpha = 1f }); }
        Boxes(mgc, _bars, c);
    }

    // ---- controls ----------------------------------------------------

    public event Action TidyAsked;
    public event Action NoteAsked;
    private VisualElement Controls()
    {
        // Builds the floating strip of buttons: zoom in, zoom out, fit, tidy, note, and the
        // wire-style toggle.
        var c = BenchLook.Box("f-controls");
        void item(VisualElement icon, string tip, Action click)
        {
            var b = BenchLook.Box("f-control");
            b.Add(icon); b.tooltip = tip;
            b.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); click(); });
            // Stopping pointer-down keeps the canvas from starting a pan or marquee under a
            // button.
            b.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            c.Add(b);
        }
        item(new Icon("plus", 14f), "Zoom in (+)", () => ZoomBy(1.2f));
        item(new Icon("minus", 14f), "Zoom out (-)", () => ZoomBy(1f / 1.2f));
        item(new FlowIcon("fit", 14f), "Fit to screen (F) - the picked, when anything is", () => Fit(!Doc.Selected.Empty, 0.15f));
        item(new FlowIcon("layout", 14f), "Tidy up: lay the nodes out left to right", () => TidyAsked?.Invoke());
        item(new FlowIcon("note", 14f), "Comment box round what is picked (C), else here", () => NoteAsked?.Invoke());
        item(new FlowIcon(FlowLook.Curved ? "curved" : "sharp", 14f), "Wires: sharp or curved (a click switches)", () => { FlowLook.Curved = !FlowLook.Curved; Restyle(); });
        // The last button is the style toggle; Restyle swaps its icon.
        _style = c[c.childCount - 1];
        c[c.childCount - 1].AddToClassList("last");
        return c;
    }

    private VisualElement _style;
    public void Restyle()
    {
        // Swaps the toggle's icon, drops the cached curve samples, and repaints the wires and
        // overlay so the new style shows at once.
        if (_style != null)
        {
            _style.Clear();
            _style.Add(new FlowIcon(FlowLook.Curved ? "curved" : "sharp", 14f));
        }
        _ways.Clear();
        foreach (var v in _wireViews.Values) v.MarkDirtyRepaint();
        _over.MarkDirtyRepaint();
    }

    public void Write(GraphNote note)
    {
        // Sync runs first, so a note just added to the graph has a view to open for editing.
        Sync();
        if (_noteViews.TryGetValue(note, out var v)) v.Edit();
    }

    /// <summary>The node's view, once Sync has built it.</summary>
    internal NodeView ViewOf(string id) => _nodeViews.TryGetValue(id, out var v) ? v : null;

    /// <summary>Fits a note's rect to the nodes that sit inside it.</summary>
    internal void FitNote(GraphNote note)
    {
        // Held ids whose node is gone are ignored; with no node left, the note is unchanged.
        if (Doc.ReadOnly) return;
        var held = new List<string>();
        Doc.Inside(note, held);
        Rect? r = null;
        foreach (var id in held)
            if (Doc.Graph.Node(id) is { } n)
                r = r == null ? Doc.BoxOf(n) : Union(r.Value, Doc.BoxOf(n));
        if (r == null) return;
        Doc.Mark();
        // Pads 20 left and right, 42 above and 20 below the union, with floors of 150 by 70: nodes
        // spanning 100,200 to 280,260 give a note at 80,158 sized 220 by 122.
        note.X = r.Value.xMin - Gap; note.Y = r.Value.yMin - 42;
        note.W = Mathf.Max(150, r.Value.width + 40); note.H = Mathf.Max(70, r.Value.height + 62);
        Done(); Sync();
    }

    // ---- NodeView callbacks ------------------------------------------

    /// <summary>A control's value typed on a node, set as the pin's value.</summary>
    internal void Typed(GraphNode n, string pin, Newtonsoft.Json.Linq.JToken value)
    {
        // Each typed value is its own marked step.
        if (Doc.ReadOnly) return;
        Doc.Mark();
        Doc.SetValue(n, pin, value);
        Done();
    }
    internal void Worded(GraphNote note, string text)
    {
        // Unchanged text returns early, so committing a note without editing leaves the document
        // unmarked.
        if (note.Text == text) return;
        Doc.Mark();
        note.Text = text;
        Done();
    }
}
