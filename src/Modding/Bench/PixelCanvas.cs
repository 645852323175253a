/*
 * Shows a texture as a zoomable, pannable pixel sheet in UI Toolkit and edits it through a layered
 * PixelDoc. Down, Move and Up route each gesture by Current tool to painting helpers that write
 * the active layer's pixel array (_px). Commit then composites every layer into _flat and uploads
 * it to the shown texture. Snapshot has to run before any edit so the previous pixel array is kept
 * for undo. Selections, a lifted floating block, a clipboard shared by all instances and reference
 * images are kept as canvas state, and DrawMarks paints the grid, cells, previews and handles on
 * an overlay at each repaint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    public sealed class PixelCanvas : VisualElement
    {
        /// <summary>
        /// DrawMarks gives no brush hover box to any tool from Grip onward, so that test depends on
        /// Grip, OffGrip, Edge and Ref staying at the end of this list.
        /// </summary>
        public enum Tool { Pen, Erase, Fill, Pick, Line, Box, Select, Shade, Dither, Grip, OffGrip, Edge, Ref }

        /// <summary>
        /// Which part of the picked reference a left-button drag changes: its position, its scale
        /// from a corner handle, or its rotation from the knob above it.
        /// </summary>
        enum RefGrab { None, Move, Size, Turn }

        /// <summary>
        /// One undo or redo entry: the layer objects in order, the pixel array each layer held when
        /// captured, and the active index. Layer opacity and visibility are not stored.
        /// </summary>
        sealed class Step
        {
            public PixelLayer[] Layers;
            public Color32[][] Px;
            public int Active;
        }

        /// <summary>
        /// Document being edited; null while no picture is shown.
        /// </summary>
        private PixelDoc _doc;
        /// <summary>
        /// Composite of all layers, in texture row order (bottom row first); Commit uploads it to
        /// _picture, and At and Palette read from it.
        /// </summary>
        UnityEngine.Color32[] _flat;
        /// <summary>
        /// Reference chosen by the Ref tool; RefsShown sets it to null when it is no longer in the
        /// document.
        /// </summary>
        public PixelRef PickedRef;
        RefGrab _grab;
        /// <summary>
        /// Pointer position in sheet space and the reference's position, scale and rotation at the
        /// start of a ref drag. RefMove measures every move from these values, so a long drag does
        /// not accumulate drift.
        /// </summary>
        Vector2 _grabFrom, _grabAt; float _grabScale, _grabTurn;
        /// <summary>
        /// Undo history cap: Snapshot drops the oldest step once there are more than this many.
        /// </summary>
        const int MostUndo = 120;
        /// <summary>
        /// _checker is the backdrop behind transparent pixels and is rebuilt only when the picture
        /// size changes.
        /// </summary>
        Texture2D _picture, _checker;
        /// <summary>
        /// Pixels of the active layer. This is the same array as _doc.Layer.Px, so writes land in
        /// the document directly, and it must be repointed whenever the active layer or its array
        /// changes.
        /// </summary>
        UnityEngine.Color32[] _px;
        int _w, _h;
        /// <summary>
        /// Children of _sheet, drawn in the order the constructor adds them.
        /// </summary>
        readonly VisualElement _sheet, _back, _guide, _onion, _under, _image, _above, _over, _labels;
        public Tool Current = Tool.Pen;
        public bool Mirror;
        bool _showOnion;
        Vector2 _pan;
        /// <summary>
        /// _placed means the view has been fitted or positioned for the current picture. _byHand is
        /// set by a user pan or zoom and stops resizes from refitting; _room keeps the last layout
        /// size so a resize can be detected.
        /// </summary>
        bool _placed;
        bool _byHand;
        Vector2 _room;
        /// <summary>
        /// Marker pixels drawn by DrawMarks. The canvas only shows them; the Grip and OffGrip tools
        /// report clicks through Pointed.
        /// </summary>
        public Vector2Int? Grip, Off;
        /// <summary>
        /// Start and end pixel of a band that DrawMarks draws EdgeWidth wide.
        /// </summary>
        public (Vector2Int From, Vector2Int To)? Edge;
        /// <summary>
        /// _from is where a Line, Box, Edge or selection drag started, and _last is the latest
        /// pixel under the pointer; freehand tools join each move to _last.
        /// </summary>
        Vector2Int _from, _last;
        /// <summary>
        /// _rub marks a stroke that erases (or, for Shade, lightens) because the right button or
        /// the Erase tool started it.
        /// </summary>
        bool _rub, _dragging, _panning;
        Vector2 _panFrom, _panStart;
        /// <summary>
        /// Pixel under the pointer; null outside the image and after the pointer leaves.
        /// </summary>
        public System.Nullable<Vector2Int> Hover { get; private set; }
        /// <summary>
        /// Static, so it applies to every canvas at once.
        /// </summary>
        public static bool WheelInverted;
        Vector2Int _onionAt;
        public int Width => _w;
        public int Height => _h;
        public Texture2D Picture => _picture;
        public event Action Painted, StrokeDone;
        /// <summary>
        /// Selection in image pixels with y growing downward, the same space as Hover.
        /// </summary>
        System.Nullable<RectInt> _sel;
        /// <summary>
        /// Pixels lifted by a Select drag. While non-null they are drawn at _floatAt on the overlay
        /// and are not part of the layer until Drop.
        /// </summary>
        Color32[] _float;
        Vector2Int _floatSize, _floatAt;
        Vector2Int _moveFrom;
        bool _moving, _selecting;
        /// <summary>
        /// Clipboard is static, so a Copy in one canvas can be pasted into another.
        /// </summary>
        static Color32[] _clip; static Vector2Int _clipSize;
        /// <summary>
        /// Raised with the tool and two pixels: for Grip and OffGrip clicks both are the clicked
        /// pixel; when an Edge drag ends they are its start and end.
        /// </summary>
        public event Action<Tool, Vector2Int, Vector2Int> Pointed;
        public event Action<Color32> Picked;
        public event Action Moved;
        public event Action LayersChanged;
        public event Action RefsChanged;
        /// <summary>
        /// Raised when a painting tool is used on a hidden active layer; nothing is drawn.
        /// </summary>
        public event Action Blocked;

        /// <summary>
        /// View element for each reference; RefsShown rebuilds it and PlaceRefs positions the
        /// views.
        /// </summary>
        readonly Dictionary<PixelRef, VisualElement> _refViews = new Dictionary<PixelRef, VisualElement>();
        public Color32 Ink = new Color32(139, 106, 62, 255);
        bool _grid = true;
        bool _showGuide = true;
        /// <summary>
        /// Brush width and height in image pixels for Dab, ShadeDab and the hover box.
        /// </summary>
        public int Size = 1;
        /// <summary>
        /// Screen pixels per image pixel; Fit and ZoomBy keep it between 1 and 48.
        /// </summary>
        public float Zoom { get; private set; } = 8f;
        /// <summary>
        /// Named rectangles inside the image. They bound fills, mirroring, flips and Fit; SetCells
        /// merges entries with identical rectangles.
        /// </summary>
        public readonly List<(RectInt, string)> Cells = new List<(RectInt, string)>();
        /// <summary>
        /// Width in image pixels of the band drawn around Edge.
        /// </summary>
        public float EdgeWidth = 12f;
        readonly List<Step> _undo = new List<Step>();
        readonly List<Step> _redo = new List<Step>();
        /// <summary>
        /// Id of the captured pointer, or -1 when none; Up ignores every other pointer.
        /// </summary>
        int _pointer = -1;
        /// <summary>
        /// Indices shaded during the current Shade stroke. It is cleared on pointer down, so each
        /// pixel changes at most once per stroke however often the brush passes over it.
        /// </summary>
        readonly HashSet<int> _shaded = new HashSet<int>();
        /// <summary>
        /// Corner signs in the order top-left, top-right, bottom-right, bottom-left; RefMarks
        /// relies on the first two forming the top edge.
        /// </summary>
        static readonly (int, int)[] Corners = { (-1, -1), (1, -1), (1, 1), (-1, 1) };
        public static bool PanMiddle = true;
        public static bool PanSpace = true;

        public PixelDoc Doc => _doc;

        /// <summary>
        /// Stacks the layers inside _sheet: checker, guide, onion skin, references under the image,
        /// the image, references above it, the marks overlay and cell labels. Each ignores picking
        /// so pointer events reach this element.
        /// </summary>
        public PixelCanvas()
        {
            AddToClassList("b-stage");
            focusable = true;
            _sheet = BenchLook.Box(new[] { "b-sheet" });
            _back = new VisualElement { pickingMode = PickingMode.Ignore };
            _guide = new VisualElement { pickingMode = PickingMode.Ignore };
            _guide.style.opacity = 0.32f;
            _onion = new VisualElement { pickingMode = PickingMode.Ignore };
            _onion.style.opacity = 0.3f;
            _under = new VisualElement { pickingMode = PickingMode.Ignore };
            _image = new VisualElement { pickingMode = PickingMode.Ignore };
            _above = new VisualElement { pickingMode = PickingMode.Ignore };
            _over = new VisualElement { pickingMode = PickingMode.Ignore };
            _over.generateVisualContent += DrawMarks;
            _labels = new VisualElement { pickingMode = PickingMode.Ignore };
            _sheet.pickingMode = PickingMode.Ignore;
            _sheet.Add(_back);
            _sheet.Add(_guide);
            _sheet.Add(_onion);
            _sheet.Add(_under);
            _sheet.Add(_image);
            _sheet.Add(_above);
            _sheet.Add(_over);
            _sheet.Add(_labels);
            Add(_sheet);
            RegisterCallback<PointerDownEvent>(Down);
            RegisterCallback<PointerMoveEvent>(Move);
            RegisterCallback<PointerUpEvent>(Up);
            RegisterCallback<PointerLeaveEvent>(_ =>
            {
                Hover = null;
                _over.MarkDirtyRepaint();
                Moved?.Invoke();
            });
            RegisterCallback<WheelEvent>(Wheel);
            // Refits when the element first gets a usable width (more than 10), or when it is
            // resized and the view has not been panned or zoomed by hand.
            RegisterCallback<GeometryChangedEvent>(_ =>
            {
                var room = layout.size;
                if (_picture != null && room.x > 10f && (!_placed || !_byHand && room != _room))
                    Fit();
                _room = room;
            });
        }

        /// <summary>
        /// Binds the canvas to doc, or to a new document, for a _w by _h picture. If the document
        /// does not match the picture's pixels it is reset from them, and marked unsaved when that
        /// discarded extra layers. _flat is then composited from the layers.
        /// </summary>
        void Open(PixelDoc doc, Color32[] picture)
        {
            _doc = doc ?? new PixelDoc();
            if (!_doc.Matches(picture, _w, _h))
            {
                bool hadLayers = _doc.Layers.Count > 1;
                _doc.Reset(picture, _w, _h);
                _doc.Unsaved |= hadLayers;
            }
            _px = _doc.Layer.Px;
            _flat = new Color32[_w * _h];
            _doc.Flatten(_flat);
            RefsShown();
        }

        /// <summary>
        /// Records the layer list and the arrays the layers hold now, not copies of them. This is
        /// enough because the edits here either run Snapshot first, which clones the active array
        /// before writing, or assign new arrays to layers.
        /// </summary>
        Step Capture()
        {
            var step = new Step { Layers = _doc.Layers.ToArray(), Px = new Color32[_doc.Layers.Count][], Active = _doc.Active };
            for (int i = 0; i < step.Layers.Length; i++)
                step.Px[i] = step.Layers[i].Px;
            return step;
        }

        /// <summary>
        /// Puts back the layer order, each layer's pixel array and the active index, then repoints
        /// _px. The caller must Commit to refresh the composite.
        /// </summary>
        void Restore(Step s)
        {
            _doc.Layers.Clear();
            for (int i = 0; i < s.Layers.Length; i++)
            {
                s.Layers[i].Px = s.Px[i];
                _doc.Layers.Add(s.Layers[i]);
            }
            _doc.Active = s.Active;
            _px = _doc.Layer.Px;
        }

        /// <summary>
        /// Shared tail of the layer operations: repoint _px at the active layer, recomposite and
        /// notify.
        /// </summary>
        void Layered()
        {
            _px = _doc.Layer.Px;
            Commit();
            LayersChanged?.Invoke();
            StrokeDone?.Invoke();
        }

        /// <summary>
        /// Out-of-range or unchanged indices are ignored; switching layers takes no undo step.
        /// </summary>
        public void SetActive(int layer)
        {
            if (_doc == null || layer < 0 || layer >= _doc.Layers.Count || layer == _doc.Active) return;
            _doc.Active = layer;
            _px = _doc.Layer.Px;
            LayersChanged?.Invoke();
        }

        /// <summary>
        /// Inserts an empty, fully transparent layer just above the active one and makes it active.
        /// </summary>
        public void AddLayer()
        {
            if (_picture == null) return;
            Snapshot();
            _doc.Layers.Insert(_doc.Active + 1, new PixelLayer { Name = _doc.NewName(), Px = new Color32[_w * _h] });
            _doc.Active++;
            Layered();
        }

        /// <summary>
        /// The copy gets a clone of the pixels so later edits to either layer stay independent; it
        /// is placed above the source and becomes active.
        /// </summary>
        public void DuplicateLayer(int layer)
        {
            if (_picture == null || layer < 0 || layer >= _doc.Layers.Count) return;
            Snapshot();
            var source = _doc.Layers[layer];
            _doc.Layers.Insert(layer + 1, new PixelLayer
            {
                Name = source.Name + " copy",
                Px = (Color32[])source.Px.Clone(),
                Opacity = source.Opacity,
                Hidden = source.Hidden
            });
            _doc.Active = layer + 1;
            Layered();
        }

        /// <summary>
        /// At least one layer is always kept. If the active layer was at or above the removed index
        /// it moves down one, clamped at 0: with active 2 and layer 1 deleted, active becomes 1 and
        /// still names the same layer.
        /// </summary>
        public void DeleteLayer(int layer)
        {
            if (_picture == null || _doc.Layers.Count < 2 || layer < 0 || layer >= _doc.Layers.Count) return;
            Snapshot();
            _doc.Layers.RemoveAt(layer);
            if (_doc.Active >= layer)
                _doc.Active = Mathf.Max(0, _doc.Active - 1);
            Layered();
        }

        /// <summary>
        /// Swaps a layer with the one `by` places away; the active index follows whichever of the
        /// two layers it named.
        /// </summary>
        public void MoveLayer(int layer, int by)
        {
            int to = layer + by;
            if (_picture == null || layer < 0 || layer >= _doc.Layers.Count || to < 0 || to >= _doc.Layers.Count) return;
            Snapshot();
            (_doc.Layers[layer], _doc.Layers[to]) = (_doc.Layers[to], _doc.Layers[layer]);
            if (_doc.Active == layer) _doc.Active = to;
            else if (_doc.Active == to) _doc.Active = layer;
            Layered();
        }

        /// <summary>
        /// Composites the layer onto the one below through a temporary two-layer PixelDoc, so the
        /// result uses the same blending as the main composite. The lower layer keeps the result
        /// with opacity 1 because both opacities are already baked in, and becomes active.
        /// </summary>
        public void MergeDown(int layer)
        {
            if (_picture == null || layer < 1 || layer >= _doc.Layers.Count) return;
            Snapshot();
            var top = _doc.Layers[layer];
            var below = _doc.Layers[layer - 1];
            var pair = new PixelDoc { W = _w, H = _h };
            pair.Layers.Add(new PixelLayer { Px = below.Px, Opacity = below.Opacity });
            pair.Layers.Add(new PixelLayer { Px = top.Px, Opacity = top.Opacity });
            var merged = new Color32[_w * _h];
            pair.Flatten(merged);
            below.Px = merged;
            below.Opacity = 1f;
            _doc.Layers.RemoveAt(layer);
            _doc.Active = layer - 1;
            Layered();
        }

        /// <summary>
        /// Changes only visibility and opacity, clamped to 0..1, and recomposites; no undo step is
        /// taken.
        /// </summary>
        public void LayerLook(int layer, bool hidden, float opacity)
        {
            if (_picture == null || layer < 0 || layer >= _doc.Layers.Count) return;
            _doc.Layers[layer].Hidden = hidden;
            _doc.Layers[layer].Opacity = Mathf.Clamp01(opacity);
            Commit();
        }

        /// <summary>
        /// Rebuilds one view per reference: references flagged Under go into _under below the
        /// image, the rest into _above over it.
        /// </summary>
        public void RefsShown()
        {
            _under.Clear();
            _above.Clear();
            _refViews.Clear();
            if (_doc == null || !_doc.Refs.Contains(PickedRef)) PickedRef = null;
            if (_doc == null) return;
            foreach (var r in _doc.Refs)
            {
                var view = new VisualElement { pickingMode = PickingMode.Ignore };
                view.style.position = Position.Absolute;
                view.style.backgroundImage = new StyleBackground(Background.FromTexture2D(r.Picture));
                (r.Under ? _under : _above).Add(view);
                _refViews[r] = view;
            }
            PlaceRefs();
        }

        /// <summary>
        /// Marks the document unsaved and repositions views after a reference's fields have been
        /// changed.
        /// </summary>
        public void RefChanged()
        {
            if (_doc == null) return;
            _doc.Unsaved = true;
            PlaceRefs();
        }

        /// <summary>
        /// Sizes each view to r.Size at the current zoom and centres it on r.At. Filtering switches
        /// to point when one source pixel covers at least two screen pixels, for example Scale 0.25
        /// at Zoom 8 gives 2, and to bilinear below that.
        /// </summary>
        void PlaceRefs()
        {
            foreach (var pair in _refViews)
            {
                var r = pair.Key;
                var view = pair.Value;
                var size = r.Size * Zoom;
                view.style.display = r.Hidden ? DisplayStyle.None : DisplayStyle.Flex;
                view.style.opacity = r.Opacity;
                view.style.left = r.At.x * Zoom - size.x * 0.5f;
                view.style.top = r.At.y * Zoom - size.y * 0.5f;
                view.style.width = size.x;
                view.style.height = size.y;
                view.style.rotate = new Rotate(r.Turn);
                view.style.scale = new Scale(new Vector3(r.Flip ? -1f : 1f, 1f, 1f));
                r.Picture.filterMode = r.Scale * Zoom >= 2f ? FilterMode.Point : FilterMode.Bilinear;
            }
            _over.MarkDirtyRepaint();
        }

        /// <summary>
        /// Returns null when no picture is shown or the document cannot add the reference; a new
        /// reference becomes the picked one.
        /// </summary>
        public PixelRef AddRef(string path, string keepIn)
        {
            if (_picture == null) return null;
            var r = _doc.AddRef(path, keepIn);
            if (r != null)
            {
                PickedRef = r;
                RefsShown();
            }
            return r;
        }

        /// <summary>
        /// Does nothing unless the reference was in the document; its texture is destroyed with it.
        /// </summary>
        public void RemoveRef(PixelRef r)
        {
            if (_doc == null || !_doc.Refs.Remove(r)) return;
            if (r.Picture != null) UnityEngine.Object.Destroy(r.Picture);
            _doc.Unsaved = true;
            RefsShown();
        }

        /// <summary>
        /// Centres the reference on the image, clears its rotation and picks the largest scale that
        /// fits it inside, keeping its aspect: a 256 by 256 picture on a 64 by 32 image gives
        /// min(0.25, 0.125) = 0.125.
        /// </summary>
        public void FitRef(PixelRef r)
        {
            r.At = new Vector2(_w * 0.5f, _h * 0.5f);
            r.Scale = Mathf.Min((float)_w / r.Picture.width, (float)_h / r.Picture.height);
            r.Turn = 0f;
            RefChanged();
        }

        /// <summary>
        /// Bakes the reference into a new layer above the active one, using the pixels
        /// PixelDoc.Stamp returns, as one undo step.
        /// </summary>
        public void StampRef(PixelRef r)
        {
            if (_picture == null || r?.Picture == null) return;
            Snapshot();
            _doc.Layers.Insert(_doc.Active + 1, new PixelLayer { Name = r.Name, Px = _doc.Stamp(r) });
            _doc.Active++;
            Layered();
        }

        /// <summary>
        /// Rotates a vector by degrees; with y pointing down on screen, positive angles turn
        /// clockwise.
        /// </summary>
        static Vector2 Turned(Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        /// <summary>
        /// Reference centre in sheet space (screen pixels from the image's top-left corner).
        /// </summary>
        Vector2 RefMid(PixelRef r) => r.At * Zoom;

        /// <summary>
        /// sx and sy are ±1 and select one corner of the turned rectangle.
        /// </summary>
        Vector2 RefCorner(PixelRef r, int sx, int sy)
        {
            var half = r.Size * Zoom * 0.5f;
            return RefMid(r) + Turned(new Vector2(sx * half.x, sy * half.y), r.Turn);
        }

        /// <summary>
        /// Rotation handle, 22 screen pixels beyond the middle of the top edge and turned with the
        /// reference.
        /// </summary>
        Vector2 RefKnob(PixelRef r) =>
            RefMid(r) + Turned(new Vector2(0f, -(r.Size.y * Zoom * 0.5f + 22f)), r.Turn);

        /// <summary>
        /// Hit test that rotates the point back into the reference's unturned frame and compares it
        /// with half its on-screen size.
        /// </summary>
        bool RefHolds(PixelRef r, Vector2 sheet)
        {
            var local = Turned(sheet - RefMid(r), -r.Turn);
            var half = r.Size * Zoom * 0.5f;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y;
        }

        /// <summary>
        /// Handles on the picked reference take priority: within 9 pixels of the knob starts a
        /// turn, within 9 of a corner a resize. Otherwise the click picks the topmost visible
        /// reference under it, searching those above the image before those under it and later list
        /// entries first. Clicking empty space clears the pick and starts no drag.
        /// </summary>
        void RefDown(PointerDownEvent e)
        {
            if (e.button != 0 || _doc == null) return;
            Vector2 at = (Vector2)e.localPosition - _pan;
            _grab = RefGrab.None;
            var picked = PickedRef;
            if (picked != null && !picked.Hidden)
            {
                if ((at - RefKnob(picked)).magnitude <= 9f)
                    _grab = RefGrab.Turn;
                else
                    foreach (var (sx, sy) in Corners)
                        if ((at - RefCorner(picked, sx, sy)).magnitude <= 9f)
                            _grab = RefGrab.Size;
            }
            if (_grab == RefGrab.None)
            {
                PixelRef hit = null;
                foreach (bool under in new[] { false, true })
                    for (int i = _doc.Refs.Count - 1; i >= 0 && hit == null; i--)
                    {
                        var r = _doc.Refs[i];
                        if (r.Under == under && !r.Hidden && RefHolds(r, at)) hit = r;
                    }
                if (!ReferenceEquals(hit, PickedRef))
                {
                    PickedRef = hit;
                    RefsChanged?.Invoke();
                }
                _over.MarkDirtyRepaint();
                if (hit == null) return;
                _grab = RefGrab.Move;
            }
            // Starting values for RefMove; the pointer is captured so moves and the release still
            // arrive outside the element.
            _grabFrom = at;
            _grabAt = PickedRef.At;
            _grabScale = PickedRef.Scale;
            _grabTurn = PickedRef.Turn;
            Capture(e.pointerId);
        }

        /// <summary>
        /// Updates the picked reference from the pointer according to the grab started in RefDown.
        /// </summary>
        void RefMove(PointerMoveEvent e)
        {
            var r = PickedRef;
            if (r == null) return;
            Vector2 at = (Vector2)e.localPosition - _pan;
            var mid = RefMid(r);
            switch (_grab)
            {
                // Pointer travel is divided by Zoom to turn screen pixels into image pixels.
                case RefGrab.Move:
                    r.At = _grabAt + (at - _grabFrom) / Zoom;
                    break;
                // Scales by the ratio of the pointer's current to starting distance from the
                // centre: grabbing 100 pixels out and dragging to 150 multiplies the starting
                // scale by 1.5. Starts within 1 pixel of the centre are skipped to avoid dividing
                // by almost zero.
                case RefGrab.Size:
                    float was = (_grabFrom - mid).magnitude;
                    if (was > 1f)
                        r.Scale = Mathf.Max(0.001f, _grabScale * (at - mid).magnitude / was);
                    break;
                // Adds the change in pointer angle around the centre. Shift snaps to 15 degree
                // steps, and the result is wrapped into -180..180, so 190 becomes -170.
                case RefGrab.Turn:
                    var from = _grabFrom - mid;
                    var to = at - mid;
                    float turn = _grabTurn + (Mathf.Atan2(to.y, to.x) - Mathf.Atan2(from.y, from.x)) * Mathf.Rad2Deg;
                    if (e.shiftKey) turn = Mathf.Round(turn / 15f) * 15f;
                    r.Turn = Mathf.Repeat(turn + 180f, 360f) - 180f;
                    break;
            }
            _doc.Unsaved = true;
            PlaceRefs();
            RefsChanged?.Invoke();
        }

        /// <summary>
        /// Draws the picked reference's frame, corner handles and knob, only while the Ref tool is
        /// current. Each line is stroked dark and wide, then light and thin, so it stays visible on
        /// any background.
        /// </summary>
        void RefMarks(Painter2D p, float z)
        {
            var r = PickedRef;
            if (Current != Tool.Ref || r == null || r.Hidden) return;
            var corners = new Vector2[4];
            for (int i = 0; i < 4; i++)
                corners[i] = RefCorner(r, Corners[i].Item1, Corners[i].Item2);
            var knob = RefKnob(r);
            var top = (corners[0] + corners[1]) * 0.5f;
            foreach (var (colour, width) in new[] { (new Color(0.06f, 0.07f, 0.08f, 0.9f), 3f), (new Color(0.9f, 0.91f, 0.93f, 0.95f), 1f) })
            {
                p.strokeColor = colour;
                p.lineWidth = width;
                p.BeginPath();
                p.MoveTo(corners[0]);
                p.LineTo(corners[1]);
                p.LineTo(corners[2]);
                p.LineTo(corners[3]);
                p.ClosePath();
                p.MoveTo(top);
                p.LineTo(knob);
                p.Stroke();
            }
            p.fillColor = new Color(0.9f, 0.91f, 0.93f, 1f);
            p.strokeColor = new Color(0.06f, 0.07f, 0.08f, 0.9f);
            p.lineWidth = 1f;
            foreach (var c in corners)
            {
                p.BeginPath();
                Rect(p, c.x - 4f, c.y - 4f, c.x + 4f, c.y + 4f);
                p.Fill(FillRule.NonZero);
                p.Stroke();
            }
            p.BeginPath();
            p.Arc(knob, 5f, 0f, 360f, ArcDirection.Clockwise);
            p.Fill(FillRule.NonZero);
            p.Stroke();
        }

        public float OnionOpacity
        {
            get => _onion.resolvedStyle.opacity;
            set => _onion.style.opacity = value;
        }

        public bool Grid
        {
            get => _grid;
            set
            {
                _grid = value;
                _over.MarkDirtyRepaint();
            }
        }

        public bool ShowGuide
        {
            get => _showGuide;
            set
            {
                _showGuide = value;
                _guide.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// Replaces the shown picture and resets per-picture state: history, markers, cells,
        /// selection, floating block and onion skin. A null picture hides the sheet and drops the
        /// document. keepView keeps the current zoom and pan only when the new picture has the same
        /// size; otherwise the view is refitted once the element has a width.
        /// </summary>
        public void Show(Texture2D picture, Texture2D guide = null, bool keepView = false, PixelDoc doc = null)
        {
            // Computed before _picture, _w and _h are overwritten with the new picture.
            bool sameSize = picture != null && _picture != null && picture.width == _w && picture.height == _h;
            _picture = picture;
            _undo.Clear();
            _redo.Clear();
            Edge = null;
            Grip = Off = null;
            Cells.Clear();
            _labels.Clear();
            _sel = null;
            _float = null;
            SetOnion(null, Vector2Int.zero);
            if (picture == null)
            {
                _sheet.style.display = DisplayStyle.None;
                _doc = null;
                RefsShown();
                return;
            }
            _sheet.style.display = DisplayStyle.Flex;
            _w = picture.width;
            _h = picture.height;
            Open(doc, picture.GetPixels32());
            _image.style.backgroundImage = new StyleBackground(Background.FromTexture2D(picture));
            Checker();
            SetGuide(guide);
            if (!(keepView && sameSize))
            {
                _placed = false;
                _byHand = false;
            }
            if (layout.width > 10f && !_placed)
            {
                Fit();
                return;
            }
            Place();
        }

        /// <summary>
        /// The guide's size is kept in userData so Place can scale it independently of the picture.
        /// </summary>
        public void SetGuide(Texture2D guide)
        {
            HasGuide = guide != null;
            if (guide != null)
            {
                _guide.style.backgroundImage = new StyleBackground(Background.FromTexture2D(guide));
                _guide.userData = new Vector2Int(guide.width, guide.height);
            }
            else
            {
                _guide.style.backgroundImage = StyleKeyword.None;
                _guide.userData = null;
            }
            Place();
        }

        public bool HasGuide { get; private set; }

        /// <summary>
        /// at is the onion skin's top-left offset in image pixels; it is shown only while both
        /// HasOnion and ShowOnion hold.
        /// </summary>
        public void SetOnion(Texture2D picture, Vector2Int at)
        {
            HasOnion = picture != null;
            _onionAt = at;
            _onion.style.backgroundImage = picture != null ? new StyleBackground(Background.FromTexture2D(picture)) : StyleKeyword.None;
            _onion.userData = picture != null ? (object)new Vector2Int(picture.width, picture.height) : null;
            _onion.style.display = HasOnion && _showOnion ? DisplayStyle.Flex : DisplayStyle.None;
            Place();
        }

        public bool HasOnion { get; private set; }

        public bool ShowOnion
        {
            get => _showOnion;
            set
            {
                _showOnion = value;
                _onion.style.display = HasOnion && value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// Rebinds the current document to the texture's present pixels, resetting it only if its
        /// layers no longer match. History is cleared first because stored steps hold arrays from
        /// before.
        /// </summary>
        public void Reread()
        {
            if (_picture == null) return;
            _undo.Clear();
            _redo.Clear();
            Open(_doc, _picture.GetPixels32());
            _image.MarkDirtyRepaint();
            LayersChanged?.Invoke();
        }

        /// <summary>
        /// Cells with identical rectangles become one entry whose names are joined with " · ", for
        /// example "walk · idle". Each label keeps (cell, name) in userData so Place can position
        /// and shorten it.
        /// </summary>
        public void SetCells(IEnumerable<(RectInt, string)> cells)
        {
            Cells.Clear();
            foreach (var (cell, name) in cells)
            {
                int at = Cells.FindIndex(c => c.Item1.Equals(cell));
                if (at >= 0)
                    Cells[at] = (cell, Cells[at].Item2 + " · " + name);
                else
                    Cells.Add((cell, name));
            }
            _labels.Clear();
            foreach (var (cell, name) in Cells)
            {
                var label = BenchLook.Text(name, new[] { "b-cell-label", "mono" });
                label.style.position = Position.Absolute;
                label.userData = (cell, name);
                label.pickingMode = PickingMode.Ignore;
                _labels.Add(label);
            }
            if (layout.width > 10f && !_byHand)
            {
                Fit();
                return;
            }
            Place();
        }

        /// <summary>
        /// Returns the first cell in list order that contains the pixel, or null.
        /// </summary>
        public string CellName(Vector2Int p)
        {
            foreach (var (cell, name) in Cells)
                if (cell.Contains(p)) return name;
            return null;
        }

        /// <summary>
        /// Copies a cell's pixels on the active layer into another cell of the same size, mirrored
        /// left to right when flip is set. The source is read into a buffer first so overlapping
        /// rectangles copy correctly. A size mismatch or identical rectangles return false without
        /// taking an undo step.
        /// </summary>
        public bool CopyCell(RectInt from, RectInt to, bool flip)
        {
            if (_picture == null || from.size != to.size || from.Equals(to)) return false;
            Snapshot();
            var copy = new Color32[from.width * from.height];
            for (int y = 0; y < from.height; y++)
                for (int x = 0; x < from.width; x++)
                    copy[y * from.width + x] = _px[Index(from.x + x, from.y + y)];
            for (int y = 0; y < to.height; y++)
                for (int x = 0; x < to.width; x++)
                    _px[Index(to.x + x, to.y + y)] = copy[y * from.width + (flip ? from.width - 1 - x : x)];
            Commit();
            StrokeDone?.Invoke();
            return true;
        }

        /// <summary>
        /// Reads the composite, not the active layer; null when nothing is hovered.
        /// </summary>
        public Color32? HoverColour => Hover is Vector2Int h && _px != null ? At(h) : (Color32?)null;

        public void Marks() => _over.MarkDirtyRepaint();

        /// <summary>
        /// Rebuilds the backdrop only when the picture size has changed. Each image pixel gets one
        /// of two dark greys in a chessboard pattern, point filtered so each stays a sharp square
        /// at any zoom.
        /// </summary>
        void Checker()
        {
            if (_checker != null && (_checker.width != _w || _checker.height != _h))
            {
                UnityEngine.Object.Destroy(_checker);
                _checker = null;
            }
            if (_checker == null)
            {
                _checker = new Texture2D(_w, _h, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                var px = new Color32[_w * _h];
                var dark = new Color32(29, 32, 36, 255);
                var light = new Color32(34, 37, 42, 255);
                for (int y = 0; y < _h; y++)
                    for (int x = 0; x < _w; x++)
                        px[y * _w + x] = ((x + y) & 1) == 0 ? dark : light;
                _checker.SetPixels32(px);
                _checker.Apply(false);
            }
            _back.style.backgroundImage = new StyleBackground(Background.FromTexture2D(_checker));
        }

        /// <summary>
        /// Picks the largest whole zoom, 1 to 48, that fits the view with 32 pixels of margin on
        /// each side, and centres it. The view is the whole image, or with cells the union of all
        /// cells padded by 2 and clipped to the image; cells also reserve 24 pixels for labels,
        /// shifting the image down by 12. A 600 by 400 element and a 32 by 32 image give
        /// floor(min(16.75, 10.5)) = 10 and pan (140, 40).
        /// </summary>
        public void Fit()
        {
            if (_picture == null || layout.width < 10f) return;
            _byHand = false;
            var view = new RectInt(0, 0, _w, _h);
            if (Cells.Count > 0)
            {
                view = Cells[0].Item1;
                foreach (var (cell, _) in Cells)
                {
                    int x0 = Mathf.Min(view.xMin, cell.xMin);
                    int y0 = Mathf.Min(view.yMin, cell.yMin);
                    int x1 = Mathf.Max(view.xMax, cell.xMax);
                    int y1 = Mathf.Max(view.yMax, cell.yMax);
                    view = new RectInt(x0, y0, x1 - x0, y1 - y0);
                }
                const int pad = 2;
                // Setting xMax and yMax after the clamped origin makes the width and height reach
                // the padded far edges.
                view = new RectInt(Mathf.Max(0, view.x - pad), Mathf.Max(0, view.y - pad), 0, 0)
                {
                    xMax = Mathf.Min(_w, view.xMax + pad),
                    yMax = Mathf.Min(_h, view.yMax + pad)
                };
            }
            float labelRoom = Cells.Count > 0 ? 24f : 0f;
            Zoom = Mathf.Clamp(Mathf.Floor(Mathf.Min((layout.width - 64f) / view.width, (layout.height - 64f - labelRoom) / view.height)), 1f, 48f);
            _pan = new Vector2(
                Mathf.Round((layout.width - view.width * Zoom) * 0.5f - view.x * Zoom),
                Mathf.Round((layout.height + labelRoom - view.height * Zoom) * 0.5f - view.y * Zoom));
            _placed = true;
            Place();
            Moved?.Invoke();
        }

        /// <summary>
        /// Steps zoom by 1, or by 2 from 16 upward, within 1 to 48, and moves the pan so the point
        /// under `around` (the element centre by default) stays put: going from 16 to 18 with
        /// centre 300 and pan 100 gives 300 - 200 × 1.125 = 75. The view then counts as placed by
        /// hand, so resizes no longer refit it.
        /// </summary>
        public void ZoomBy(int steps, Vector2? around = null)
        {
            if (_picture == null) return;
            var centre = around ?? new Vector2(layout.width * 0.5f, layout.height * 0.5f);
            float was = Zoom;
            Zoom = Mathf.Clamp(Zoom + steps * (Zoom >= 16f ? 2f : 1f), 1f, 48f);
            _byHand = true;
            _pan = centre - (centre - _pan) * (Zoom / was);
            // Rounding keeps the sheet's edges on whole screen pixels.
            _pan = new Vector2(Mathf.Round(_pan.x), Mathf.Round(_pan.y));
            _placed = true;
            Place();
            Moved?.Invoke();
        }

        /// <summary>
        /// Applies zoom and pan to every layer. The guide is scaled by its own size with its bottom
        /// edge on the sheet's bottom edge; the onion skin sits at _onionAt. A label shows its full
        /// name only when the cell is at least 6.5 screen pixels per character plus 4 wide,
        /// otherwise initials, and sits 15 pixels above its cell.
        /// </summary>
        void Place()
        {
            if (_picture == null) return;
            _sheet.style.left = _pan.x;
            _sheet.style.top = _pan.y;
            _sheet.style.width = _w * Zoom;
            _sheet.style.height = _h * Zoom;
            if (_guide.userData is Vector2Int guideSize)
            {
                _guide.style.right = StyleKeyword.Auto;
                _guide.style.bottom = StyleKeyword.Auto;
                _guide.style.width = guideSize.x * Zoom;
                _guide.style.height = guideSize.y * Zoom;
                _guide.style.top = (_h - guideSize.y) * Zoom;
            }
            if (_onion.userData is Vector2Int onionSize)
            {
                _onion.style.right = StyleKeyword.Auto;
                _onion.style.bottom = StyleKeyword.Auto;
                _onion.style.left = _onionAt.x * Zoom;
                _onion.style.top = _onionAt.y * Zoom;
                _onion.style.width = onionSize.x * Zoom;
                _onion.style.height = onionSize.y * Zoom;
            }
            foreach (var child in _labels.Children())
            {
                if (child is Label label && child.userData is (RectInt cell, string name))
                {
                    bool fits = cell.width * Zoom >= name.Length * 6.5f + 4f;
                    label.text = fits ? name : Initials(name);
                    child.style.left = cell.x * Zoom;
                    child.style.top = cell.y * Zoom - 15f;
                }
            }
            PlaceRefs();
            _over.MarkDirtyRepaint();
        }

        /// <summary>
        /// Pixel under a local pointer position, or null outside the image.
        /// </summary>
        Vector2Int? PixelAt(Vector2 local)
        {
            if (_picture == null) return null;
            int x = Mathf.FloorToInt((local.x - _pan.x) / Zoom);
            int y = Mathf.FloorToInt((local.y - _pan.y) / Zoom);
            if (x < 0 || y < 0 || x >= _w || y >= _h) return null;
            return new Vector2Int(x, y);
        }

        /// <summary>
        /// Like PixelAt but clamps to the nearest edge pixel, for gestures that may continue off
        /// the image.
        /// </summary>
        Vector2Int Clamped(Vector2 local) => new Vector2Int(
            Mathf.Clamp(Mathf.FloorToInt((local.x - _pan.x) / Zoom), 0, _w - 1),
            Mathf.Clamp(Mathf.FloorToInt((local.y - _pan.y) / Zoom), 0, _h - 1));

        /// <summary>
        /// Maps canvas coordinates, y down from the top, to the pixel arrays, which like Texture2D
        /// store the bottom row first: on a 16 by 16 image (3, 0) is 15 × 16 + 3 = 243. There is no
        /// bounds check, so callers must pass pixels inside the image.
        /// </summary>
        int Index(int x, int y) => (_h - 1 - y) * _w + x;

        public Color32 At(Vector2Int p) => _flat[Index(p.x, p.y)];

        /// <summary>
        /// First cell containing the pixel, or the whole image; this bounds fills, mirroring and
        /// replacement.
        /// </summary>
        RectInt CellOf(int x, int y)
        {
            foreach (var (cell, _) in Cells)
                if (cell.Contains(new Vector2Int(x, y))) return cell;
            return new RectInt(0, 0, _w, _h);
        }

        /// <summary>
        /// Writes one pixel of the active layer and ignores points off the image. With Mirror on it
        /// also writes the horizontally reflected pixel within the same cell: in a cell at x 0 and
        /// 16 wide, x 3 reflects to 12.
        /// </summary>
        void Put(int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= _w || y >= _h) return;
            _px[Index(x, y)] = c;
            if (!Mirror) return;
            var cell = CellOf(x, y);
            int mx = cell.x + cell.width - 1 - (x - cell.x);
            if (mx >= 0 && mx < _w) _px[Index(mx, y)] = c;
        }

        /// <summary>
        /// Bresenham line that calls put for every pixel, both ends included; the guard ends the
        /// loop after 100000 pixels.
        /// </summary>
        static void Line(Vector2Int a, Vector2Int b, Action<int, int> put)
        {
            int x = a.x, y = a.y, x1 = b.x, y1 = b.y;
            int dx = Mathf.Abs(x1 - x);
            int dy = -Mathf.Abs(y1 - y);
            int sx = x < x1 ? 1 : -1;
            int sy = y < y1 ? 1 : -1;
            int err = dx + dy;
            for (int guard = 0; guard < 100000; guard++)
            {
                put(x, y);
                if (x == x1 && y == y1) return;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
            }
        }

        /// <summary>
        /// Rectangle outline only, corners inclusive; corner pixels are visited twice.
        /// </summary>
        static void Box(Vector2Int a, Vector2Int b, Action<int, int> put)
        {
            int x0 = Mathf.Min(a.x, b.x), x1 = Mathf.Max(a.x, b.x);
            int y0 = Mathf.Min(a.y, b.y), y1 = Mathf.Max(a.y, b.y);
            for (int x = x0; x <= x1; x++) { put(x, y0); put(x, y1); }
            for (int y = y0; y <= y1; y++) { put(x0, y); put(x1, y); }
        }

        /// <summary>
        /// Four-way flood fill with an explicit stack, bounded by the cell holding the start pixel
        /// and by pixels matching its colour under Same. The early return when the start already
        /// matches the new colour is needed: otherwise painted pixels would still match the target
        /// and be pushed again without end.
        /// </summary>
        void Fill(int x, int y, Color32 c)
        {
            var cell = CellOf(x, y);
            var target = _px[Index(x, y)];
            if (Same(target, c)) return;
            var stack = new Stack<Vector2Int>();
            stack.Push(new Vector2Int(x, y));
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                if (!cell.Contains(p) || !Same(_px[Index(p.x, p.y)], target)) continue;
                _px[Index(p.x, p.y)] = c;
                stack.Push(new Vector2Int(p.x + 1, p.y));
                stack.Push(new Vector2Int(p.x - 1, p.y));
                stack.Push(new Vector2Int(p.x, p.y + 1));
                stack.Push(new Vector2Int(p.x, p.y - 1));
            }
        }

        /// <summary>
        /// Any two fully transparent pixels match whatever their RGB; all other pixels must match
        /// exactly.
        /// </summary>
        static bool Same(Color32 a, Color32 b) =>
            a.a == 0 && b.a == 0 || a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;

        /// <summary>
        /// Recomposites all layers, uploads them to the texture without mipmaps and repaints;
        /// Painted follows every change.
        /// </summary>
        void Commit()
        {
            _doc.Flatten(_flat);
            _picture.SetPixels32(_flat);
            _picture.Apply(false);
            _image.MarkDirtyRepaint();
            Painted?.Invoke();
        }

        /// <summary>
        /// Must run before the active layer is edited. It stores the current arrays for undo, drops
        /// the oldest step beyond 120, clears redo, then gives the active layer a fresh clone so
        /// the stored array keeps the old pixels.
        /// </summary>
        void Snapshot()
        {
            _undo.Add(Capture());
            if (_undo.Count > MostUndo) _undo.RemoveAt(0);
            _redo.Clear();
            _px = (Color32[])_px.Clone();
            _doc.Layer.Px = _px;
        }

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        public void Undo() => Swap(_undo, _redo);
        public void Redo() => Swap(_redo, _undo);

        /// <summary>
        /// Undo and redo mirror each other: the current state goes onto the opposite list, the
        /// newest entry of the source list is restored and removed, and the view refreshes. An
        /// empty list or no picture does nothing.
        /// </summary>
        void Swap(List<Step> from, List<Step> to)
        {
            if (from.Count == 0 || _picture == null) return;
            to.Add(Capture());
            Restore(from[from.Count - 1]);
            from.RemoveAt(from.Count - 1);
            Commit();
            LayersChanged?.Invoke();
            StrokeDone?.Invoke();
        }

        /// <summary>
        /// Paints a Size by Size square offset so odd sizes centre on the pixel and even sizes
        /// reach one further right and down: Size 4 covers offsets -1 to 2. Dither paints only
        /// pixels whose x + y is even, giving a chessboard.
        /// </summary>
        void Dab(int x, int y, Color32 c)
        {
            int o = -(Size - 1) / 2;
            for (int dy = o; dy < o + Size; dy++)
                for (int dx = o; dx < o + Size; dx++)
                {
                    int px = x + dx, py = y + dy;
                    if (Current != Tool.Dither || ((px + py) & 1) == 0)
                        Put(px, py, c);
                }
        }

        /// <summary>
        /// way -1 darkens and +1 lightens each pixel under the brush. For the mirror the lookup
        /// pixel is clamped so brush squares hanging off the image still find a cell.
        /// </summary>
        void ShadeDab(int x, int y, int way)
        {
            int o = -(Size - 1) / 2;
            for (int dy = o; dy < o + Size; dy++)
                for (int dx = o; dx < o + Size; dx++)
                {
                    int px = x + dx, py = y + dy;
                    ShadeOne(px, py, way);
                    if (Mirror)
                    {
                        var cell = CellOf(Mathf.Clamp(px, 0, _w - 1), Mathf.Clamp(py, 0, _h - 1));
                        ShadeOne(cell.x + cell.width - 1 - (px - cell.x), py, way);
                    }
                }
        }

        /// <summary>
        /// Transparent pixels and pixels already shaded in this stroke are skipped.
        /// </summary>
        void ShadeOne(int x, int y, int way)
        {
            if (x < 0 || y < 0 || x >= _w || y >= _h) return;
            int i = Index(x, y);
            if (_px[i].a == 0 || !_shaded.Add(i)) return;
            _px[i] = Shade(_px[i], way);
        }

        /// <summary>
        /// Moves a colour one step in HSV: way -1 lowers value by 0.08, adds 0.03 saturation and
        /// nudges hue up 0.01; way +1 raises value by 0.08, removes 0.03 saturation and nudges hue
        /// down 0.008. Value and saturation clamp to 0..1, hue wraps around, alpha is kept.
        /// </summary>
        public static Color32 Shade(Color32 c, int way)
        {
            Color.RGBToHSV(c, out float hue, out float sat, out float val);
            val = Mathf.Clamp01(val + way * 0.08f);
            sat = Mathf.Clamp01(sat + (way < 0 ? 0.03f : -0.03f));
            hue = Mathf.Repeat(hue + (way < 0 ? 0.01f : -0.008f), 1f);
            var rgb = Color.HSVToRGB(hue, sat, val);
            return new Color32(
                (byte)Mathf.RoundToInt(rgb.r * 255f),
                (byte)Mathf.RoundToInt(rgb.g * 255f),
                (byte)Mathf.RoundToInt(rgb.b * 255f),
                c.a);
        }

        /// <summary>
        /// Shift-fill recolours every pixel matching the clicked one, connected or not, inside the
        /// selection when the click is in it, otherwise inside the clicked pixel's cell.
        /// </summary>
        void Replace(Vector2Int p, Color32 @with)
        {
            var was = _px[Index(p.x, p.y)];
            var area = _sel is RectInt sel && sel.Contains(p) ? sel : CellOf(p.x, p.y);
            for (int y = area.y; y < area.yMax; y++)
                for (int x = area.x; x < area.xMax; x++)
                    if (Same(_px[Index(x, y)], was))
                        _px[Index(x, y)] = @with;
        }

        /// <summary>
        /// Adds a one-pixel Ink border: each transparent pixel in the area with an opaque four-way
        /// neighbour inside the area is painted. Neighbours are read from a copy taken before
        /// painting, so new border pixels do not spread the outline further. The area is the
        /// selection, else the hovered cell, else the whole image.
        /// </summary>
        public void Outline()
        {
            if (_picture == null) return;
            var area = _sel ?? (Hover is Vector2Int h ? CellOf(h.x, h.y) : new RectInt(0, 0, _w, _h));
            Snapshot();
            var was = (Color32[])_px.Clone();
            bool Filled(int x, int y) => area.Contains(new Vector2Int(x, y)) && was[Index(x, y)].a > 0;
            for (int y = area.y; y < area.yMax; y++)
                for (int x = area.x; x < area.xMax; x++)
                    if (was[Index(x, y)].a == 0 && (Filled(x - 1, y) || Filled(x + 1, y) || Filled(x, y - 1) || Filled(x, y + 1)))
                        _px[Index(x, y)] = Ink;
            Commit();
            StrokeDone?.Invoke();
        }

        public bool HasSelection => _sel.HasValue;

        /// <summary>
        /// Unclamped pixel coordinates, so selection hit tests and move offsets still work off the
        /// image.
        /// </summary>
        Vector2Int Raw(Vector2 local) => new Vector2Int(
            Mathf.FloorToInt((local.x - _pan.x) / Zoom),
            Mathf.FloorToInt((local.y - _pan.y) / Zoom));

        /// <summary>
        /// Inclusive rectangle between two pixels in any order: (2, 3) and (5, 1) give x 2, y 1, 4
        /// wide and 3 high.
        /// </summary>
        static RectInt Span(Vector2Int a, Vector2Int b) => new RectInt(
            Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
            Mathf.Abs(a.x - b.x) + 1, Mathf.Abs(a.y - b.y) + 1);

        /// <summary>
        /// Returns the rectangle's active-layer pixels with the top row first, the order Lay and
        /// the clipboard expect.
        /// </summary>
        Color32[] Read(RectInt r)
        {
            var px = new Color32[r.width * r.height];
            for (int y = 0; y < r.height; y++)
                for (int x = 0; x < r.width; x++)
                    px[y * r.width + x] = _px[Index(r.x + x, r.y + y)];
            return px;
        }

        /// <summary>
        /// Fills _float from the rectangle; with cut set the source pixels become fully
        /// transparent.
        /// </summary>
        void Lift(RectInt r, bool cut)
        {
            _float = Read(r);
            _floatSize = r.size;
            if (!cut) return;
            for (int y = r.y; y < r.yMax; y++)
                for (int x = r.x; x < r.xMax; x++)
                    _px[Index(x, y)] = default;
        }

        /// <summary>
        /// Transparent source pixels and positions off the image are skipped, so laying a block
        /// never erases what lies under its empty parts.
        /// </summary>
        void Lay(Color32[] px, Vector2Int size, Vector2Int at)
        {
            for (int y = 0; y < size.y; y++)
                for (int x = 0; x < size.x; x++)
                {
                    int tx = at.x + x, ty = at.y + y;
                    var c = px[y * size.x + x];
                    if (c.a > 0 && tx >= 0 && ty >= 0 && tx < _w && ty < _h)
                        _px[Index(tx, ty)] = c;
                }
        }

        /// <summary>
        /// Writes the floating block into the layer and selects where it landed, clipped to the
        /// image, or nothing if it lies wholly off the image.
        /// </summary>
        void Drop()
        {
            if (_float == null) return;
            Lay(_float, _floatSize, _floatAt);
            _sel = Clip(new RectInt(_floatAt, _floatSize));
            _float = null;
            Commit();
            _over.MarkDirtyRepaint();
            StrokeDone?.Invoke();
        }

        /// <summary>
        /// Intersection of the rectangle with the image, or null when they do not overlap.
        /// </summary>
        RectInt? Clip(RectInt r)
        {
            int x0 = Mathf.Max(0, r.xMin);
            int y0 = Mathf.Max(0, r.yMin);
            int x1 = Mathf.Min(_w, r.xMax);
            int y1 = Mathf.Min(_h, r.yMax);
            if (x1 <= x0 || y1 <= y0) return null;
            return new RectInt(x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>
        /// Selects the hovered cell when cells exist and a pixel is hovered, otherwise the whole
        /// image.
        /// </summary>
        public void SelectAll()
        {
            if (_picture == null) return;
            _sel = Hover is Vector2Int h && Cells.Count > 0 ? CellOf(h.x, h.y) : new RectInt(0, 0, _w, _h);
            _over.MarkDirtyRepaint();
        }

        /// <summary>
        /// Drops any floating block before clearing the selection; returns false when there was
        /// neither.
        /// </summary>
        public bool Deselect()
        {
            if (!_sel.HasValue && _float == null) return false;
            Drop();
            _sel = null;
            _over.MarkDirtyRepaint();
            return true;
        }

        /// <summary>
        /// Copies the active layer's pixels, not the composite, and takes no undo step.
        /// </summary>
        public bool Copy()
        {
            if (!(_sel is RectInt sel)) return false;
            _clip = Read(sel);
            _clipSize = sel.size;
            return true;
        }

        /// <summary>
        /// RubOut runs only when Copy succeeded.
        /// </summary>
        public bool Cut() => Copy() && RubOut();

        public bool RubOut()
        {
            if (!(_sel is RectInt sel)) return false;
            Snapshot();
            for (int y = sel.y; y < sel.yMax; y++)
                for (int x = sel.x; x < sel.xMax; x++)
                    _px[Index(x, y)] = default;
            Commit();
            StrokeDone?.Invoke();
            return true;
        }

        /// <summary>
        /// Places the clipboard at the hovered pixel, else at the selection's corner, else at the
        /// origin, and selects the pasted area clipped to the image. Transparent clipboard pixels
        /// leave the layer as it was.
        /// </summary>
        public bool Paste()
        {
            if (_clip == null || _picture == null) return false;
            var at = Hover ?? _sel?.position ?? Vector2Int.zero;
            Snapshot();
            Lay(_clip, _clipSize, at);
            _sel = Clip(new RectInt(at, _clipSize));
            Commit();
            StrokeDone?.Invoke();
            return true;
        }

        /// <summary>
        /// Mirrors the area left to right by swapping pixel pairs across its centre; with an odd
        /// width the middle column stays put. The area is chosen as in Outline.
        /// </summary>
        public void Flip()
        {
            if (_picture == null) return;
            Snapshot();
            var area = _sel ?? (Hover is Vector2Int h ? CellOf(h.x, h.y) : new RectInt(0, 0, _w, _h));
            for (int y = area.y; y < area.yMax; y++)
                for (int x = 0; x < area.width / 2; x++)
                {
                    int left = Index(area.x + x, y);
                    int right = Index(area.xMax - 1 - x, y);
                    (_px[left], _px[right]) = (_px[right], _px[left]);
                }
            Commit();
            StrokeDone?.Invoke();
        }

        /// <summary>
        /// Counts colours of the composite with any non-zero alpha, keyed by RGB packed into one
        /// int, and returns up to `most` of them, most used first, as fully opaque colours. Ties
        /// have no set order because List.Sort is unstable.
        /// </summary>
        public List<Color32> Palette(int most = 32)
        {
            var counts = new Dictionary<int, int>();
            if (_flat != null)
                foreach (var c in _flat)
                {
                    if (c.a == 0) continue;
                    int key = c.r << 16 | c.g << 8 | c.b;
                    counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            var sorted = new List<KeyValuePair<int, int>>(counts);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var colours = new List<Color32>();
            for (int i = 0; i < sorted.Count && i < most; i++)
                colours.Add(new Color32((byte)(sorted[i].Key >> 16), (byte)(sorted[i].Key >> 8), (byte)sorted[i].Key, 255));
            return colours;
        }

        /// <summary>
        /// Chooses the gesture in priority order: pan (middle button, or left with Space held), the
        /// Ref tool, Select, colour pick (Alt or the Pick tool), then the current tool. The right
        /// button erases for brush, Line and Box tools, fills with transparency for Fill, and
        /// lightens for Shade.
        /// </summary>
        void Down(PointerDownEvent e)
        {
            Focus();
            if (_picture == null) return;
            if (e.button == 2 && PanMiddle || e.button == 0 && PanSpace && Input.GetKey(KeyCode.Space))
            {
                _panning = true;
                _panFrom = e.localPosition;
                _panStart = _pan;
                Capture(e.pointerId);
                return;
            }
            if (Current == Tool.Ref)
            {
                RefDown(e);
                return;
            }
            var hit = PixelAt(e.localPosition);
            // A left press inside the selection takes an undo step and lifts it into _float (Alt
            // copies, otherwise the source is cleared), then starts moving it. Elsewhere it clears
            // the selection and starts a new rectangle from the clamped pixel.
            if (Current == Tool.Select && e.button == 0)
            {
                var raw = Raw(e.localPosition);
                if (_sel is RectInt sel && sel.Contains(raw))
                {
                    Snapshot();
                    Lift(sel, !e.altKey);
                    _floatAt = sel.position;
                    _moveFrom = raw;
                    _moving = true;
                    Commit();
                }
                else
                {
                    _sel = null;
                    _from = _last = Clamped(e.localPosition);
                    _selecting = true;
                }
                _dragging = true;
                Capture(e.pointerId);
                _over.MarkDirtyRepaint();
                return;
            }
            // Only the Edge tool may start outside the image; its point is clamped to the nearest
            // edge pixel.
            if (!hit.HasValue && Current != Tool.Edge) return;
            var p = hit ?? Clamped(e.localPosition);
            // Picks from the composite; fully transparent pixels leave Ink unchanged.
            if (e.altKey || Current == Tool.Pick)
            {
                var picked = At(p);
                if (picked.a > 0)
                {
                    Ink = picked;
                    Picked?.Invoke(picked);
                }
                return;
            }
            // Marker tools do not draw, so they still work on a hidden layer.
            bool marksOnly = Current == Tool.Select || Current == Tool.Grip || Current == Tool.OffGrip || Current == Tool.Edge;
            if (!marksOnly && _doc.Layer.Hidden)
            {
                Blocked?.Invoke();
                return;
            }
            switch (Current)
            {
                case Tool.Select:
                    return;
                case Tool.Grip:
                case Tool.OffGrip:
                    Pointed?.Invoke(Current, p, p);
                    return;
                case Tool.Line:
                case Tool.Box:
                case Tool.Edge:
                    _from = _last = p;
                    _dragging = true;
                    _rub = e.button == 1;
                    Capture(e.pointerId);
                    _over.MarkDirtyRepaint();
                    return;
                case Tool.Fill:
                    Snapshot();
                    var fill = e.button == 1 ? default(Color32) : Ink;
                    if (e.shiftKey)
                        Replace(p, fill);
                    else
                    {
                        Fill(p.x, p.y, fill);
                        // The mirrored fill is a separate flood from the reflected pixel, so it
                        // follows that side's own shape.
                        if (Mirror)
                        {
                            var cell = CellOf(p.x, p.y);
                            Fill(cell.x + cell.width - 1 - (p.x - cell.x), p.y, fill);
                        }
                    }
                    Commit();
                    StrokeDone?.Invoke();
                    return;
                case Tool.Shade:
                    Snapshot();
                    // _shaded is cleared so the new stroke may shade every pixel once.
                    _shaded.Clear();
                    _rub = e.button == 1;
                    ShadeDab(p.x, p.y, _rub ? 1 : -1);
                    _last = p;
                    _dragging = true;
                    Capture(e.pointerId);
                    Commit();
                    return;
                // Pen, Erase and Dither: the first dab is drawn at once and later moves join up in
                // Move.
                default:
                    _rub = e.button == 1 || Current == Tool.Erase;
                    Snapshot();
                    Dab(p.x, p.y, _rub ? default(Color32) : Ink);
                    _last = p;
                    _dragging = true;
                    Capture(e.pointerId);
                    Commit();
                    return;
            }
        }

        /// <summary>
        /// Handles moves in order: panning, reference dragging, hover tracking (which also runs
        /// with no button held), moving a float, previews for Line, Box, Edge and selections, then
        /// freehand painting.
        /// </summary>
        void Move(PointerMoveEvent e)
        {
            if (_panning)
            {
                _byHand = true;
                _pan = _panStart + ((Vector2)e.localPosition - _panFrom);
                _pan = new Vector2(Mathf.Round(_pan.x), Mathf.Round(_pan.y));
                Place();
                return;
            }
            if (_grab != RefGrab.None)
            {
                RefMove(e);
                return;
            }
            var hit = PixelAt(e.localPosition);
            if (hit != Hover)
            {
                Hover = hit;
                _over.MarkDirtyRepaint();
                Moved?.Invoke();
            }
            if (!_dragging) return;
            if (_moving)
            {
                // New corner is the selection's corner plus the pointer's travel since the press,
                // unclamped so the block can hang off the image.
                var at = _sel.Value.position + (Raw(e.localPosition) - _moveFrom);
                if (at != _floatAt)
                {
                    _floatAt = at;
                    _over.MarkDirtyRepaint();
                }
                return;
            }
            var p = hit ?? Clamped(e.localPosition);
            if (_selecting || Current == Tool.Line || Current == Tool.Box || Current == Tool.Edge)
            {
                _last = p;
                _over.MarkDirtyRepaint();
                return;
            }
            // Joins the last painted pixel to the current one with Line so fast moves leave no
            // gaps. While the pointer is off the image painting pauses, and on return it joins
            // again from the last pixel inside.
            if (!hit.HasValue || p == _last) return;
            if (Current == Tool.Shade)
            {
                int way = _rub ? 1 : -1;
                Line(_last, p, (x, y) => ShadeDab(x, y, way));
            }
            else
            {
                var c = _rub ? default(Color32) : Ink;
                Line(_last, p, (x, y) => Dab(x, y, c));
            }
            _last = p;
            Commit();
        }

        /// <summary>
        /// Ends a gesture only for the captured pointer. Pans and reference drags just stop; a
        /// moved block is dropped; a selection drag that never left its start pixel clears the
        /// selection; Line and Box are applied as one undo step; an Edge drag reports its ends
        /// through Pointed.
        /// </summary>
        void Up(PointerUpEvent e)
        {
            if (_pointer != e.pointerId) return;
            this.ReleasePointer(_pointer);
            _pointer = -1;
            if (_panning)
            {
                _panning = false;
                return;
            }
            if (_grab != RefGrab.None)
            {
                _grab = RefGrab.None;
                return;
            }
            if (!_dragging) return;
            _dragging = false;
            if (_moving)
            {
                _moving = false;
                Drop();
                return;
            }
            if (_selecting)
            {
                _selecting = false;
                _sel = _from != _last ? Span(_from, _last) : (RectInt?)null;
                _over.MarkDirtyRepaint();
                Moved?.Invoke();
                return;
            }
            if (Current == Tool.Line || Current == Tool.Box)
            {
                Snapshot();
                var c = _rub ? default(Color32) : Ink;
                if (Current == Tool.Line)
                    Line(_from, _last, (x, y) => Dab(x, y, c));
                else
                    Box(_from, _last, (x, y) => Dab(x, y, c));
                Commit();
            }
            else if (Current == Tool.Edge)
            {
                Pointed?.Invoke(Tool.Edge, _from, _last);
            }
            _over.MarkDirtyRepaint();
            StrokeDone?.Invoke();
        }

        /// <summary>
        /// Pointer capture, separate from the undo Capture(): moves and the release keep coming
        /// here even outside the element.
        /// </summary>
        void Capture(int pointer)
        {
            _pointer = pointer;
            this.CapturePointer(pointer);
        }

        /// <summary>
        /// Scrolling up (negative y delta) zooms in unless WheelInverted is set; != acts as
        /// exclusive or. Zoom is centred on the pointer and the event stops here.
        /// </summary>
        void Wheel(WheelEvent e)
        {
            ZoomBy(e.delta.y < 0f != WheelInverted ? 1 : -1, e.localMousePosition);
            e.StopPropagation();
        }

        /// <summary>
        /// Paints every overlay on _over in sheet space, Zoom screen pixels per image pixel; later
        /// marks sit on top of earlier ones.
        /// </summary>
        void DrawMarks(MeshGenerationContext mgc)
        {
            if (_picture == null) return;
            var p = mgc.painter2D;
            float z = Zoom;
            float wide = _w * z;
            float high = _h * z;

            // Grid lines are drawn only from zoom 6 up.
            if (_grid && z >= 6f)
            {
                p.strokeColor = new Color(0.55f, 0.58f, 0.62f, 0.16f);
                p.lineWidth = 1f;
                p.BeginPath();
                for (int x = 1; x < _w; x++)
                {
                    p.MoveTo(new Vector2(x * z, 0f));
                    p.LineTo(new Vector2(x * z, high));
                }
                for (int y = 1; y < _h; y++)
                {
                    p.MoveTo(new Vector2(0f, y * z));
                    p.LineTo(new Vector2(wide, y * z));
                }
                p.Stroke();
            }

            // Dims everything outside the cells: the whole sheet and each cell are subpaths filled
            // even-odd, so an area covered by one cell becomes a hole.
            if (Cells.Count > 0)
            {
                p.fillColor = new Color(0.06f, 0.07f, 0.08f, 0.6f);
                p.BeginPath();
                Rect(p, 0f, 0f, wide, high);
                foreach (var (cell, _) in Cells)
                    Rect(p, cell.x * z, cell.y * z, cell.xMax * z, cell.yMax * z);
                p.Fill(FillRule.OddEven);
            }

            p.strokeColor = new Color(0.55f, 0.61f, 0.69f, 0.55f);
            p.lineWidth = 1f;
            foreach (var (cell, _) in Cells)
            {
                p.BeginPath();
                Rect(p, cell.x * z, cell.y * z, cell.xMax * z, cell.yMax * z);
                p.Stroke();
            }

            // Dashed mirror axis at the middle of each cell, 4 pixels drawn in every 8.
            if (Mirror)
            {
                p.strokeColor = new Color(0.55f, 0.61f, 0.69f, 0.8f);
                p.BeginPath();
                IEnumerable<RectInt> areas = Cells.Count > 0 ? CellsOnly() : new[] { new RectInt(0, 0, _w, _h) };
                foreach (var r in areas)
                {
                    float mid = (r.x + r.width * 0.5f) * z;
                    for (float y = r.y * z; y < r.yMax * z; y += 8f)
                    {
                        p.MoveTo(new Vector2(mid, y));
                        p.LineTo(new Vector2(mid, Mathf.Min(y + 4f, r.yMax * z)));
                    }
                }
                p.Stroke();
            }

            // The preview runs the same Line and Box routines as Up, one square per pixel.
            if (_dragging && (Current == Tool.Line || Current == Tool.Box))
            {
                p.fillColor = _rub ? new Color(0.08f, 0.09f, 0.1f, 0.85f) : (Color)Ink;
                var cells = new List<Vector2Int>();
                Action<int, int> add = (x, y) => cells.Add(new Vector2Int(x, y));
                if (Current == Tool.Line)
                    Line(_from, _last, add);
                else
                    Box(_from, _last, add);
                foreach (var c in cells)
                    Square(p, c, z);
            }

            // Dashes 4 pixels on, 4 off along a segment; step is a unit vector along it.
            void Dashes(Vector2 a, Vector2 b)
            {
                float length = Vector2.Distance(a, b);
                var step = (b - a) / Mathf.Max(1f, length);
                for (float d = 0f; d < length; d += 8f)
                {
                    p.MoveTo(a + step * d);
                    p.LineTo(a + step * Mathf.Min(d + 4f, length));
                }
            }

            var gold = new Color(0.71f, 0.64f, 0.49f, 1f);
            // Shows the drag while an Edge drag is running, else the stored Edge. The band is
            // offset half of EdgeWidth image pixels to each side; when both ends are one pixel it
            // shrinks to a horizontal line through it.
            if (Edge.HasValue || _dragging && Current == Tool.Edge)
            {
                var (start, end) = _dragging && Current == Tool.Edge ? (_from, _last) : Edge.Value;
                var a = Middle(start, z);
                var b = Middle(end, z);
                p.strokeColor = new Color(gold.r, gold.g, gold.b, 0.9f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.MoveTo(a);
                p.LineTo(b);
                p.Stroke();
                var along = b - a;
                var side = along.sqrMagnitude > 0.01f
                    ? new Vector2(-along.y, along.x).normalized * EdgeWidth * 0.5f * z
                    : new Vector2(EdgeWidth * 0.5f * z, 0f);
                p.strokeColor = new Color(gold.r, gold.g, gold.b, 0.45f);
                p.lineWidth = 1f;
                p.BeginPath();
                p.MoveTo(a + side);
                p.LineTo(b + side);
                p.LineTo(b - side);
                p.LineTo(a - side);
                p.ClosePath();
                p.Stroke();
            }

            // Ring radius is at least 5 screen pixels so it stays visible at low zoom.
            if (Off is Vector2Int off)
            {
                p.strokeColor = new Color(gold.r, gold.g, gold.b, 0.6f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.Arc(Middle(off, z), Mathf.Max(5f, z * 0.9f), 0f, 360f, ArcDirection.Clockwise);
                p.Stroke();
            }

            // Ring with four short ticks crossing it on each axis.
            if (Grip is Vector2Int grip)
            {
                var centre = Middle(grip, z);
                float radius = Mathf.Max(6f, z * 1.1f);
                p.strokeColor = gold;
                p.lineWidth = 2f;
                p.BeginPath();
                p.Arc(centre, radius, 0f, 360f, ArcDirection.Clockwise);
                p.Stroke();
                p.lineWidth = 1f;
                p.BeginPath();
                p.MoveTo(centre + Vector2.left * (radius + 6f));
                p.LineTo(centre + Vector2.left * (radius - 2f));
                p.MoveTo(centre + Vector2.right * (radius - 2f));
                p.LineTo(centre + Vector2.right * (radius + 6f));
                p.MoveTo(centre + Vector2.up * (radius - 2f));
                p.LineTo(centre + Vector2.up * (radius + 6f));
                p.MoveTo(centre + Vector2.down * (radius + 6f));
                p.LineTo(centre + Vector2.down * (radius - 2f));
                p.Stroke();
            }

            // The floating block is drawn pixel by pixel, skipping transparent ones, since it is
            // not in the texture yet.
            if (_float != null)
            {
                for (int y = 0; y < _floatSize.y; y++)
                    for (int x = 0; x < _floatSize.x; x++)
                    {
                        var c = _float[y * _floatSize.x + x];
                        if (c.a == 0) continue;
                        p.fillColor = c;
                        Square(p, new Vector2Int(_floatAt.x + x, _floatAt.y + y), z);
                    }
            }

            // A floating block's rectangle wins over an in-progress selection, which wins over the
            // stored selection.
            RectInt? box = _float != null ? new RectInt(_floatAt, _floatSize) : _selecting ? Span(_from, _last) : _sel;
            if (box is RectInt shown)
            {
                float x0 = shown.x * z;
                float y0 = shown.y * z;
                float x1 = shown.xMax * z;
                float y1 = shown.yMax * z;
                p.lineWidth = 1f;
                p.strokeColor = new Color(0.06f, 0.07f, 0.08f, 0.9f);
                p.BeginPath();
                Rect(p, x0, y0, x1, y1);
                p.Stroke();
                p.strokeColor = new Color(0.9f, 0.91f, 0.93f, 0.95f);
                p.BeginPath();
                Dashes(new Vector2(x0, y0), new Vector2(x1, y0));
                Dashes(new Vector2(x1, y0), new Vector2(x1, y1));
                Dashes(new Vector2(x1, y1), new Vector2(x0, y1));
                Dashes(new Vector2(x0, y1), new Vector2(x0, y0));
                p.Stroke();
            }

            // Brush-sized box under the pointer. The mirrored box covers the reflected columns:
            // with Size 3 at x 3 in a 16-wide cell, the brush covers 2..4 and the mirror box
            // 11..13.
            if (Hover is Vector2Int at && !(Current == Tool.Select || Current >= Tool.Grip))
            {
                p.strokeColor = new Color(0.84f, 0.85f, 0.87f, 0.9f);
                p.lineWidth = 1f;
                bool brush = Current == Tool.Pen || Current == Tool.Erase || Current == Tool.Line
                    || Current == Tool.Box || Current == Tool.Shade || Current == Tool.Dither;
                int n = brush ? Size : 1;
                int o = -(n - 1) / 2;
                p.BeginPath();
                Rect(p, (at.x + o) * z + 0.5f, (at.y + o) * z + 0.5f, (at.x + o + n) * z - 0.5f, (at.y + o + n) * z - 0.5f);
                p.Stroke();
                if (Mirror)
                {
                    var cell = CellOf(at.x, at.y);
                    int mx = cell.x + cell.width - 1 - (at.x - cell.x);
                    p.BeginPath();
                    Rect(p, (mx - o - n + 1) * z + 0.5f, (at.y + o) * z + 0.5f, (mx - o + 1) * z - 0.5f, (at.y + o + n) * z - 0.5f);
                    p.Stroke();
                }
            }

            RefMarks(p, z);
        }

        IEnumerable<RectInt> CellsOnly()
        {
            foreach (var (cell, _) in Cells)
                yield return cell;
        }

        /// <summary>
        /// Centre of an image pixel in sheet space.
        /// </summary>
        static Vector2 Middle(Vector2Int p, float z) => new Vector2((p.x + 0.5f) * z, (p.y + 0.5f) * z);

        static void Rect(Painter2D p, float x0, float y0, float x1, float y1)
        {
            p.MoveTo(new Vector2(x0, y0));
            p.LineTo(new Vector2(x1, y0));
            p.LineTo(new Vector2(x1, y1));
            p.LineTo(new Vector2(x0, y1));
            p.ClosePath();
        }

        /// <summary>
        /// First letter of each " · "-joined name, upper-cased: "walk · run" gives "W · R".
        /// </summary>
        static string Initials(string names)
        {
            var parts = names.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = parts[i].Length > 0 ? char.ToUpperInvariant(parts[i][0]).ToString() : "";
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Fills one image pixel's square at zoom z.
        /// </summary>
        static void Square(Painter2D p, Vector2Int c, float z)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(c.x * z, c.y * z));
            p.LineTo(new Vector2((c.x + 1) * z, c.y * z));
            p.LineTo(new Vector2((c.x + 1) * z, (c.y + 1) * z));
            p.LineTo(new Vector2(c.x * z, (c.y + 1) * z));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }

        static void Outline(Painter2D p, Vector2Int c, float z)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(c.x * z + 0.5f, c.y * z + 0.5f));
            p.LineTo(new Vector2((c.x + 1) * z - 0.5f, c.y * z + 0.5f));
            p.LineTo(new Vector2((c.x + 1) * z - 0.5f, (c.y + 1) * z - 0.5f));
            p.LineTo(new Vector2(c.x * z + 0.5f, (c.y + 1) * z - 0.5f));
            p.ClosePath();
            p.Stroke();
        }
    }
}
