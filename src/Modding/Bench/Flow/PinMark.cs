using Modding.Graphs;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// The small mark a socket is drawn with.
    /// </summary>
    /// The mark is the type's: execution is an arrow, a list is a grid, "any" is a diamond, and a plain value is
    /// a dot, each in its kind's colour. A pin with nothing wired to it shows a hole, which reads as an open
    /// socket. Lit or hovered it takes the selection colour; a rejected target takes the danger colour.
    public sealed class PinMark : VisualElement
    {
        /// <summary>
        /// Edge is the rim under every mark and the grid lines. Hole is the centre of an
        /// unconnected mark.
        /// </summary>
        private static readonly Color Edge = new Color(0.04f, 0.045f, 0.055f, 1f);
        private static readonly Color Hole = new Color(0.075f, 0.082f, 0.095f, 1f);

        /// <summary>The outline a mark takes.</summary>
        public enum Shapes { Circle, Arrow, Grid, Diamond }

        private Shapes _shape;
        private Color _colour;
        private bool _wired, _lit, _bad, _hover;

        public PinMark(PinDef pin)
        {
            AddToClassList("f-handle");
            AddToClassList("f-mark");
            Set(pin);
            // A pointer over it lights it, as a wire aimed at it does.
            generateVisualContent += Draw;
            // Hover repaints on every enter and leave, with no change check.
            RegisterCallback<PointerEnterEvent>(_ => Hover(true));
            RegisterCallback<PointerLeaveEvent>(_ => Hover(false));
        }

        /// <summary>Execution pins are arrows, lists grids, "any" a diamond, every other value a circle.</summary>
        public static Shapes ShapeOf(PinDef pin)
        {
            if (pin.IsExec) return Shapes.Arrow;
            if (pin.Kind == PinKind.List) return Shapes.Grid;
            if (pin.Kind == PinKind.Any) return Shapes.Diamond;
            return Shapes.Circle;
        }

        /// <summary>Re-aim the mark at another pin.</summary>
        public void Set(PinDef pin)
        {
            _shape = ShapeOf(pin);
            _colour = FlowLook.Kind(pin.Kind, pin.Type);
            MarkDirtyRepaint();
        }

        /// <summary>Some wire is attached to it: the mark is drawn without its hole.</summary>
        public bool Wired { set { if (_wired != value) { _wired = value; MarkDirtyRepaint(); } } }

        /// <summary>Drawn in the selection colour.</summary>
        public bool Lit { set { if (_lit != value) { _lit = value; MarkDirtyRepaint(); } } }

        /// <summary>A drag is over it and would not be accepted.</summary>
        public bool Bad { set { if (_bad != value) { _bad = value; MarkDirtyRepaint(); } } }

        private void Hover(bool on) { _hover = on; MarkDirtyRepaint(); }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Under 2 px there is no room for the 1.25 px rim.
            if (r.width < 2 || r.height < 2) return;
            // Lit / hovered is always the selection colour; a rejected target is danger.
            Color colour = _lit || _hover ? FlowLook.Sel : (_bad ? FlowLook.Danger : _colour);
            // Lit and hover also fill the hole, so a socket being aimed at reads as connected.
            bool empty = !(_wired || _lit || _hover);
            var p = mgc.painter2D;
            Vector2 m = r.center;
            // Capped so the radius plus the 1.25 rim stays 0.25 inside the box. A 12 px wide box
            // allows at most 4.5.
            float rd = Mathf.Min(NodeLayout.MarkRadius, r.width / 2f - 1.5f);

            if (_shape == Shapes.Grid)
            {
                // Rim first, fill over it, so only 1.25 px of Edge shows.
                Square(p, m, rd + 1.25f, Edge);
                Square(p, m, rd, colour);
                // Two 1 px lines each way at thirds make 3 × 3 cells. With rd 6, piece is 4 and
                // the lines centre 2 px either side of the middle.
                float piece = rd * 2f / 3f;
                for (int i = 1; i < 3; i++)
                {
                    Bar(p, new Rect(m.x - rd + piece * i - 0.5f, m.y - rd, 1f, rd * 2f), Edge);
                    Bar(p, new Rect(m.x - rd, m.y - rd + piece * i - 0.5f, rd * 2f, 1f), Edge);
                }
                // Only an unwired list gets a hole, in its middle cell.
                if (empty) Square(p, m, piece * 0.5f - 0.5f, Hole);
                return;
            }

            // Same rim-then-fill order. The hole sits 2 px inside the fill.
            Fill(p, m, rd + 1.25f, Edge);
            Fill(p, m, rd, colour);
            // A hole, which is what a disconnected mark is drawn as.
            if (empty) Fill(p, m, rd - 2f, Hole);
        }

        private void Fill(Painter2D p, Vector2 m, float r, Color c)
        {
            // This drops the hole whenever rd is 2.5 or less.
            if (r <= .5f) return;
            p.fillColor = c;
            switch (_shape)
            {
                case Shapes.Arrow:
                    // A wide, flat-backed arrowhead.
                    p.BeginPath();
                    // Back at −r, tip at +r, shoulders at 0.15 r, half-height 0.9 r.
                    p.MoveTo(new Vector2(m.x - r, m.y - r * .9f));
                    p.LineTo(new Vector2(m.x + r * .15f, m.y - r * .9f));
                    p.LineTo(new Vector2(m.x + r, m.y));
                    p.LineTo(new Vector2(m.x + r * .15f, m.y + r * .9f));
                    p.LineTo(new Vector2(m.x - r, m.y + r * .9f));
                    p.ClosePath();
                    p.Fill();
                    break;
                case Shapes.Diamond:
                    // The points reach 1.25 r, past the circle's radius. The rim's points scale
                    // the same way.
                    float d = r * 1.25f;
                    p.BeginPath();
                    p.MoveTo(new Vector2(m.x, m.y - d)); p.LineTo(new Vector2(m.x + d, m.y));
                    p.LineTo(new Vector2(m.x, m.y + d)); p.LineTo(new Vector2(m.x - d, m.y));
                    p.ClosePath();
                    p.Fill();
                    break;
                default:
                    p.BeginPath();
                    p.Arc(m, r, Angle.Degrees(0), Angle.Degrees(360));
                    p.ClosePath();
                    p.Fill();
                    break;
            }
        }

        /// <summary>A square with no rounding, so a list reads as a literal checkerboard when it is filled.</summary>
        private static void Square(Painter2D p, Vector2 m, float r, Color c) { Bar(p, new Rect(m.x - r, m.y - r, r * 2f, r * 2f), c); }

        private static void Bar(Painter2D p, Rect b, Color c)
        {
            p.fillColor = c;
            p.BeginPath();
            p.MoveTo(new Vector2(b.xMin, b.yMin)); p.LineTo(new Vector2(b.xMax, b.yMin));
            p.LineTo(new Vector2(b.xMax, b.yMax)); p.LineTo(new Vector2(b.xMin, b.yMax));
            p.ClosePath();
            p.Fill();
        }
    }
}
