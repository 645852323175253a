using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    /// <summary>A slider of any reach. The track marks the game's base
    /// value and carries ticks for the values given as ours.</summary>
    public sealed class BenchSlider : VisualElement
    {
        readonly float _least, _most;
        readonly double _step;
        readonly bool _whole;
        readonly float[] _ours;
        readonly float? _base;
        float _value;
        readonly bool _meter;
        int _pointer = -1;
        const float Pad = 7f;

        /// <summary>A display-only gauge: the track a little wider than the
        /// range, the pointer ignored and a smaller dot.</summary>
        public static BenchSlider Meter(float least, float most, float value,
            float? basic, IReadOnlyList<float> ours)
        {
            // Widens the range by 4% on each side, at least 0.001, so a value at either end still
            // draws inside the track. For a range of 0 to 50 the pad is 2 and the track spans -2
            // to 52.
            float pad = Mathf.Max((most - least) * 0.04f, 0.001f);
            // A gauge has a step of 1, is not whole-valued and is not interactive, so no pointer
            // or wheel handler is registered.
            var s = new BenchSlider(least - pad, most + pad, value, basic, ours, 1, false, false);
            s.AddToClassList("b-meter");
            s.pickingMode = PickingMode.Ignore;
            return s;
        }

        public BenchSlider(float least, float most, float value, float? basic,
            IReadOnlyList<float> ours, double step, bool whole, bool interactive = true)
        {
            AddToClassList("b-slider");
            // Keeps the top at least 0.0001 above the bottom so InverseLerp and Lerp never work on
            // a zero-width range. A reversed range collapses to least..least+0.0001.
            _least = least; _most = Mathf.Max(most, least + 0.0001f);
            _step = step; _whole = whole; _value = value; _base = basic;
            // Copies the tick values so later changes to the caller's list are not drawn; null
            // gives no ticks.
            _ours = ours != null ? new List<float>(ours).ToArray() : new float[0];
            _meter = !interactive;
            focusable = false;
            generateVisualContent += Draw;
            if (!interactive) return;

            // Shared by the press and release handlers. It is reset on each press, so Set compares
            // with the value at the press, not at construction.
            float started = value;
            RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button starts a drag.
                if (e.button != 0) return;
                _pointer = e.pointerId;
                started = _value;
                // Capturing keeps moves and the release coming here after the pointer leaves the
                // slider.
                this.CapturePointer(_pointer);
                To(e.localPosition.x);
                e.StopPropagation();
            });
            RegisterCallback<PointerMoveEvent>(e =>
            {
                if (_pointer == e.pointerId) To(e.localPosition.x);
            });
            // Set only when the value moved: a bare press on the track
            // changes nothing.
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (_pointer != e.pointerId) return;
                this.ReleasePointer(_pointer);
                _pointer = -1;
                if (Mathf.Abs(_value - started) > 0.0000001f) Set?.Invoke(_value);
            });
            RegisterCallback<WheelEvent>(e =>
            {
                var was = _value;
                // Wheel up (negative delta.y) raises the value by one step and wheel down lowers
                // it, clamped and snapped. There is no drag, so Moving and Set both fire at once,
                // and neither fires at the end of the range.
                _value = Snap(_value + (e.delta.y < 0 ? 1 : -1) * (float)_step);
                MarkDirtyRepaint();
                if (Mathf.Abs(_value - was) > 0.0000001f) { Moving?.Invoke(_value); Set?.Invoke(_value); }
                e.StopPropagation();
            });
        }

        public float Value
        {
            get => _value;
            // Setting from code neither snaps nor clamps and raises neither Moving nor Set.
            set { _value = value; MarkDirtyRepaint(); }
        }

        /// <summary>Raised on every step of a drag; Set once the drag is
        /// released.</summary>
        public event Action<double> Moving;
        public event Action<double> Set;

        float Snap(float v)
        {
            v = Mathf.Clamp(v, _least, _most);
            if (_whole) return Mathf.Round(v);
            // Rounds to the step's number of decimals to drop float noise. A step of 0.05 gives
            // floor(-1.30) = -2, so 2 decimals. Any step of 1 or more gives 0.
            int decimals = Mathf.Max(0, (int)-System.Math.Floor(System.Math.Log10(_step)));
            return (float)System.Math.Round(System.Math.Round(v / _step) * _step, decimals);
        }

        /// <summary>
        /// Keeps Pad pixels free at both ends so the thumb (radius 5) stays inside. At width 114, a
        /// value halfway maps to 7 + 0.5 × 100 = 57.
        /// </summary>
        float X(float v, float width) =>
            Pad + Mathf.InverseLerp(_least, _most, v) * (width - Pad * 2);

        void To(float x)
        {
            float width = contentRect.width;
            // The inverse of X. Max(1, …) avoids dividing by zero or a negative width before
            // layout.
            float f = Mathf.Clamp01((x - Pad) / Mathf.Max(1f, width - Pad * 2));
            float v = Snap(Mathf.Lerp(_least, _most, f));
            // Moving within one snapped step raises nothing.
            if (Mathf.Abs(v - _value) < 0.0000001f) return;
            _value = v; MarkDirtyRepaint();
            Moving?.Invoke(_value);
        }

        void Draw(MeshGenerationContext mgc)
        {
            var ink = mgc.painter2D;
            var r = contentRect;
            // Centres strokes on a half pixel so the track lines up with the pixel grid.
            float y = Mathf.Round(r.height * 0.5f) + 0.5f;

            ink.lineCap = LineCap.Butt;
            ink.lineWidth = 2;
            ink.strokeColor = new Color(0.22f, 0.24f, 0.27f);
            ink.BeginPath(); ink.MoveTo(new Vector2(Pad, y));
            ink.LineTo(new Vector2(r.width - Pad, y)); ink.Stroke();

            float x = X(_value, r.width);
            ink.strokeColor = new Color(0.55f, 0.61f, 0.69f, 0.8f);
            ink.BeginPath(); ink.MoveTo(new Vector2(Pad, y)); ink.LineTo(new Vector2(x, y)); ink.Stroke();

            ink.fillColor = new Color(0.55f, 0.58f, 0.62f, 0.45f);
            foreach (float v in _ours)
            {
                // Ticks outside the range are skipped, with a small tolerance so ticks at the very
                // ends still show.
                if (v < _least - 0.0001f || v > _most + 0.0001f) continue;
                float tx = X(v, r.width);
                // Ticks sit 3 to 6 px above the track and the base mark 3 to 7 px below, so the
                // two never overlap.
                ink.BeginPath(); ink.MoveTo(new Vector2(tx - 0.75f, y - 6));
                ink.LineTo(new Vector2(tx + 0.75f, y - 6)); ink.LineTo(new Vector2(tx + 0.75f, y - 3));
                ink.LineTo(new Vector2(tx - 0.75f, y - 3)); ink.ClosePath(); ink.Fill();
            }
            if (_base is float b)
            {
                float bx = X(b, r.width);
                ink.lineWidth = 1.5f;
                ink.strokeColor = new Color(0.71f, 0.64f, 0.49f, 0.9f);
                ink.BeginPath(); ink.MoveTo(new Vector2(bx, y + 3)); ink.LineTo(new Vector2(bx, y + 7)); ink.Stroke();
            }
            // The thumb: a filled dot with a dark outline.
            float dot = _meter ? 3.5f : 5;
            ink.fillColor = new Color(0.84f, 0.85f, 0.87f);
            // Fill first, then stroke the same circle, so the outline draws over the fill.
            ink.BeginPath(); ink.Arc(new Vector2(x, y), dot, Angle.Degrees(0), Angle.Degrees(360)); ink.Fill();
            ink.lineWidth = 1; ink.strokeColor = new Color(0.08f, 0.09f, 0.1f);
            ink.BeginPath(); ink.Arc(new Vector2(x, y), dot, Angle.Degrees(0), Angle.Degrees(360)); ink.Stroke();
        }

        /// <summary>
        /// A value as words, with as many places as the step has: step 1 gives "3", 0.1 gives
        /// "0.3", 0.05 gives "0.05".
        /// </summary>
        public static string Shown(double value, double step)
        {
            int places = 0;
            for (double s = Math.Abs(step); places < 4 && s > 0 && Math.Abs(s - Math.Round(s)) > 1e-6; s *= 10) places++;
            return Math.Round(value, places).ToString("F" + places, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Our tooltip: the element's tooltip text in a label of our
    /// own, shown after a short wait and hidden as soon as the pointer
    /// leaves, presses or scrolls.</summary>
    public sealed class BenchTip
    {
        const long Wait = 450;  // Milliseconds before the box comes.
        readonly VisualElement _root;
        readonly Label _box;
        readonly IVisualElementScheduledItem _show;
        VisualElement _over;
        Vector2 _at;

        /// <summary>Hooks a panel of ours to show tooltips.</summary>
        public static void Hook(VisualElement root) => new BenchTip(root);

        BenchTip(VisualElement root)
        {
            _root = root;
            // Ignoring the pointer keeps the box from ever being the target under it. Otherwise
            // Tipped would find nothing and hide the box.
            _box = new Label { pickingMode = PickingMode.Ignore };
            _box.AddToClassList("b-tip");
            _box.style.display = DisplayStyle.None;
            root.Add(_box);
            // The box's size is known only after layout, so it is placed
            // again whenever its geometry changes.
            _box.RegisterCallback<GeometryChangedEvent>(_ => Place());
            // Created paused; ExecuteLater arms it for each new element.
            _show = root.schedule.Execute(Show);
            _show.Pause();
            // TrickleDown lets the root see moves, presses and wheels before a child can stop
            // them.
            root.RegisterCallback<PointerMoveEvent>(Moved, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerDownEvent>(_ => Hide(true), TrickleDown.TrickleDown);
            root.RegisterCallback<WheelEvent>(_ => Hide(true), TrickleDown.TrickleDown);
            root.RegisterCallback<PointerLeaveEvent>(_ => Hide(true));
        }

        void Moved(PointerMoveEvent e)
        {
            _at = e.position;
            var e1 = Tipped(e.target as VisualElement);
            if (ReferenceEquals(e1, _over))
            {
                // Still on the same element: the box follows the pointer
                // and its text is kept current.
                if (Shown)
                {
                    if (_box.text != e1?.tooltip) _box.text = e1?.tooltip;
                    Place();
                }
                return;
            }

            // Moving to another element hides the box and restarts the wait.
            Hide(false);
            _over = e1;
            if (e1 != null) _show.ExecuteLater(Wait);
        }

        /// <summary>The element to tip for: the first one, from the leaf
        /// under the pointer upwards, that carries a tooltip.</summary>
        static VisualElement Tipped(VisualElement e)
        {
            // An empty tooltip counts as none, so the search goes on to the parent.
            for (; e != null; e = e.parent) if (!string.IsNullOrEmpty(e.tooltip)) return e;
            return null;
        }

        bool Shown => _box.style.display == DisplayStyle.Flex;

        void Show()
        {
            _show.Pause();
            // The element may have left the panel or lost its tooltip during the wait.
            if (_over == null || _over.panel == null || string.IsNullOrEmpty(_over.tooltip)) return;
            _box.text = _over.tooltip;
            _box.style.display = DisplayStyle.Flex;
            _box.BringToFront();
            Place();
        }

        void Hide(bool forget)
        {
            _show.Pause();
            _box.style.display = DisplayStyle.None;
            if (forget) _over = null;
        }

        void Place()
        {
            if (!Shown) return;
            // The pointer position is in panel space; left and top are set in the root's space.
            var at = _root.WorldToLocal(_at);
            var w = _box.resolvedStyle.width;
            var h = _box.resolvedStyle.height;
            var area = _root.contentRect;
            float x = at.x + 14, y = at.y + 20;
            // Flips to the other side of the pointer when the box would come within 4 px of an
            // edge; NaN before the first layout skips this. With a root 800 wide, the pointer at
            // 700 and a box 120 wide: 714 + 120 > 796, so x = 700 − 120 − 6 = 574.
            if (!float.IsNaN(w) && x + w > area.width - 4) x = Mathf.Max(4, at.x - w - 6);
            if (!float.IsNaN(h) && y + h > area.height - 4) y = Mathf.Max(4, at.y - h - 8);
            _box.style.left = x;
            _box.style.top = y;
        }
    }
}
