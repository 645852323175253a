using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    // A small vector page icon, standing in for the art pass's.
    // Painted so it reads next to the emoji it replaces and takes the
    // button's own text colour.

    public sealed class DocsIcon : VisualElement
    {
        public DocsIcon(float size = 16f)
        {
            AddToClassList("b-icon");
            style.width = size;
            style.height = size;
            // Ignored for picking, so clicks and hover go to the button underneath.
            pickingMode = PickingMode.Ignore;

            generateVisualContent += mgc =>
            {
                var p = mgc.painter2D;
                // At size 24, k is 1.5 and the stroke is 2.25px wide.
                float k = size / 16f;

                // The drawing is laid out on a 16px grid and scaled to
                // the icon's size.
                Vector2 P(float x, float y)
                {
                    return new Vector2(x * k, y * k);
                }

                p.strokeColor = resolvedStyle.color;
                p.lineWidth = 1.5f * k;
                p.lineJoin = LineJoin.Round;
                p.lineCap = LineCap.Round;
                p.BeginPath();
                p.MoveTo(P(8, 4.2f));
                p.LineTo(P(8, 13.2f));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(P(8, 4.2f));
                p.BezierCurveTo(P(6.4f, 3f), P(4, 2.8f), P(2, 3.4f));
                p.LineTo(P(2, 12.4f));
                p.BezierCurveTo(P(4, 11.8f), P(6.4f, 12f), P(8, 13.2f));
                p.BezierCurveTo(P(9.6f, 12f), P(12, 11.8f), P(14, 12.4f));
                p.LineTo(P(14, 3.4f));
                p.BezierCurveTo(P(12, 2.8f), P(9.6f, 3f), P(8, 4.2f));
                p.Stroke();
            };
            // The stroke colour is read from resolvedStyle when painting, so the icon has to
            // repaint whenever styles resolve again, or it keeps the button's old text colour.
            RegisterCallback<CustomStyleResolvedEvent>(_ => MarkDirtyRepaint());
        }
    }
}
