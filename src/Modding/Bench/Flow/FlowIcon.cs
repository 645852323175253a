using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
public sealed class FlowIcon : VisualElement
{
	/// The toolbar's pictures, drawn as vectors in the element's own colour, so they come out
	/// the same weight at any size.

	readonly string _name;
	/// <summary>
	/// The side length in points. The marks below are written on a 16-unit grid and scaled to it.
	/// </summary>
	readonly float _size;

	public FlowIcon(string name, float size = 16f)
	{
		_name = name;
		_size = size;
		AddToClassList("b-icon");
		style.width = size;
		style.height = size;
		/// Let the pointer through - the tooltip belongs to the button this sits in, and
		/// swallowing the event here would mean the control under it never gets the hover.
		pickingMode = PickingMode.Ignore;
		generateVisualContent += Draw;
		/// Custom properties arrive a frame late, and a path drawn before then strokes black.
		RegisterCallback<CustomStyleResolvedEvent>(_ => MarkDirtyRepaint());
	}

	void Draw(MeshGenerationContext mgc)
	{
		Painter2D p = mgc.painter2D;
		// At size 12 k is 0.75, so a coordinate of 13.5 lands at 10.125.
		float k = _size / 16f;

		/// Every mark is drawn as its own polyline - one move then straight lines - which keeps
		/// the whole bar one style of mark at one weight.
		void Path(params float[] xy)
		{
			p.BeginPath();
			p.MoveTo(new Vector2(xy[0] * k, xy[1] * k));
			// Values are read as x,y pairs. An odd trailing value is ignored.
			for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(new Vector2(xy[i] * k, xy[i + 1] * k));
			p.Stroke();
		}
		void Closed(params float[] xy)
		{
			p.BeginPath();
			p.MoveTo(new Vector2(xy[0] * k, xy[1] * k));
			for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(new Vector2(xy[i] * k, xy[i + 1] * k));
			// The path is joined back to its start, so a box needs only its four corners.
			p.ClosePath();
			p.Stroke();
		}

		// The stroke takes the resolved text colour, so the icon follows whatever colour its class
		// gives it.
		p.strokeColor = resolvedStyle.color;
		p.fillColor = resolvedStyle.color;
		// The weight scales with k: 1.5 at size 16, 1.125 at size 12.
		p.lineWidth = 1.5f * k;
		p.lineCap = LineCap.Round;
		p.lineJoin = LineJoin.Round;

		// A name not listed here draws nothing.
		switch (_name)
		{
			case "fit":
				Path(2.5f, 6f, 2.5f, 2.5f, 6f, 2.5f);
				Path(10f, 2.5f, 13.5f, 2.5f, 13.5f, 6f);
				Path(13.5f, 10f, 13.5f, 13.5f, 10f, 13.5f);
				Path(6f, 13.5f, 2.5f, 13.5f, 2.5f, 10f);
				break;

			case "layout":
				/// A small diagram: a flow of boxes and the lines that join them.
				Closed(1.5f, 6f, 5.5f, 6f, 5.5f, 10f, 1.5f, 10f);
				Closed(10.5f, 2f, 14.5f, 2f, 14.5f, 6f, 10.5f, 6f);
				Closed(10.5f, 10f, 14.5f, 10f, 14.5f, 14f, 10.5f, 14f);
				Path(5.5f, 8f, 8f, 8f, 8f, 4f, 10.5f, 4f);
				Path(8f, 8f, 8f, 12f, 10.5f, 12f);
				break;

			case "note":
				/// A sheet with the corner turned over, so it reads as a note and not as a node.
				Path(2.5f, 2.5f, 13.5f, 2.5f, 13.5f, 9.5f, 9.5f, 13.5f, 2.5f, 13.5f, 2.5f, 2.5f);
				Path(13.5f, 9.5f, 9.5f, 9.5f, 9.5f, 13.5f);
				break;

			case "graph":
				Closed(1.5f, 3f, 6f, 3f, 6f, 7f, 1.5f, 7f);
				Closed(10f, 9f, 14.5f, 9f, 14.5f, 13f, 10f, 13f);
				Path(6f, 5f, 8f, 5f, 8f, 11f, 10f, 11f);
				break;

			case "var":
				/// A box with something inside it - that is what a variable is, a named place a
				/// value sits, not a thing a node does.
				Closed(2.5f, 4.5f, 13.5f, 4.5f, 13.5f, 11.5f, 2.5f, 11.5f);
				Path(5.5f, 8f, 10.5f, 8f);
				break;

			case "back":
				Path(10f, 3.5f, 5.5f, 8f, 10f, 12.5f);
				break;

			case "sharp":
				/// A wire with right-angled corners.
				Path(1.5f, 12f, 8f, 12f, 8f, 4f, 14.5f, 4f);
				break;

			case "gear":
				p.BeginPath();
				p.Arc(new Vector2(8f * k, 8f * k), 2.3f * k, 0.0f, 360f, ArcDirection.Clockwise);
				p.Stroke();
				p.BeginPath();
				p.Arc(new Vector2(8f * k, 8f * k), 5f * k, 0.0f, 360f, ArcDirection.Clockwise);
				p.Stroke();
				// Eight spokes at 45-degree steps run from the outer ring at radius 5 out to 7.2.
				for (int i = 0; i < 8; i++)
				{
					float a = i * Mathf.PI / 4f;
					Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
					Path(8f + d.x * 5f, 8f + d.y * 5f, 8f + d.x * 7.2f, 8f + d.y * 7.2f);
				}
				break;

			case "curved":
				p.BeginPath();
				p.MoveTo(new Vector2(1.5f * k, 12f * k));
				p.BezierCurveTo(new Vector2(9f * k, 12f * k), new Vector2(7f * k, 4f * k),
					new Vector2(14.5f * k, 4f * k));
				p.Stroke();
				break;

			case "trash":
				Path(2.5f, 4.5f, 13.5f, 4.5f);
				Path(6f, 4.5f, 6f, 2.5f, 10f, 2.5f, 10f, 4.5f);
				Path(4f, 4.5f, 4.8f, 13.5f, 11.2f, 13.5f, 12f, 4.5f);
				break;
		}
	}
}
}
