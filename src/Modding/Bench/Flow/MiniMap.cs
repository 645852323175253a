using System.Collections.Generic;
using Modding.Graphs;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
public sealed class MiniMap : VisualElement
{
	/// The whole graph in the corner at a glance. Drawn as a mesh of plain quads in whole
	/// pixels, in one generateVisualContent pass.

	readonly GraphCanvas _canvas;
	/// The fit as of the last paint - what a click down here is measured against.
	MiniFrame _frame;

	/// <summary>
	/// Set once the pointer passes the slop, which turns the press from a click into a drag.
	/// </summary>
	bool _moved;
	Vector2 _last;
	/// The press position in the card's own pixels, for the slop check below.
	Vector2 _at;

	/// Rebuilt in place every paint rather than reallocated - the list's own backing array is
	/// kept, so a repaint costs what filling it costs and nothing for storage.
	readonly List<Bar> _bars = new List<Bar>(256);

	/// <summary>
	/// -1 means no press is being followed. Move and up events from any other pointer are ignored.
	/// </summary>
	int _pointer = -1;

	public MiniMap(GraphCanvas canvas)
	{
		_canvas = canvas;
		AddToClassList("f-minimap");
		style.width = 200;
		style.height = 150;

		generateVisualContent += Draw;

		RegisterCallback<PointerDownEvent>(e =>
		{
			/// The click is the map's own - the viewport under it would otherwise take a press
			/// aimed here and go and drag the canvas instead.
			e.StopPropagation();
			if (e.button != 0) return;
			_pointer = e.pointerId;
			_moved = false;
			_last = _at = this.WorldToLocal(e.position);
			PointerCaptureHelper.CapturePointer(this, e.pointerId);
		});

		/// A drag moves the view by the motion since the last move.
		RegisterCallback<PointerMoveEvent>(e =>
		{
			if (e.pointerId != _pointer) return;
			Vector2 p = this.WorldToLocal(e.position);
			// A press that wanders less than 2 pixels still counts as a click, and the release
			// centres the view instead of dragging it.
			if (!_moved && Vector2.Distance(p, _at) < 2f) return;
			_moved = true;
			_canvas.SetView(_frame.Dragged(_canvas.View, p - _last));
			_last = p;
			e.StopPropagation();
		});

		RegisterCallback<PointerUpEvent>(e =>
		{
			if (e.pointerId != _pointer) return;
			PointerCaptureHelper.ReleasePointer(this, _pointer);
			_pointer = -1;
			// A plain click centres the view on the clicked point, measured against the frame from
			// the last paint.
			if (!_moved) _canvas.SetView(_frame.CentredAt(_canvas.View, this.WorldToLocal(e.position),
				_canvas.contentRect.width, _canvas.contentRect.height));
			e.StopPropagation();
		});
	}

	void Draw(MeshGenerationContext mgc)
	{
		GraphDoc d = _canvas.Doc;
		// Without a document nothing is drawn and the previous frame is kept.
		if (d == null) return;
		Rect r = contentRect;

		Rect seen = _canvas.View.Seen(_canvas.contentRect.width, _canvas.contentRect.height);
		_frame = MiniFrame.For(d.Bounds(false), seen, r.width, r.height, 5f);

		float ppp = panel != null ? scaledPixelsPerPoint : 1f;
		Vector2 at = worldBound.position;

		/// The comment shells go down first, faint and behind the nodes.
		foreach (GraphNote o in d.Graph.Notes)
		{
			// Each comment is cleared and drawn on its own because each has its own colour.
			_bars.Clear();
			Add(_frame.ToMap(GraphDoc.NoteBox(o)), ppp, at);
			Color c = FlowLook.NoteColour(o.Colour);
			GraphCanvas.Boxes(mgc, _bars, new Color(c.r, c.g, c.b, 0.25f));
		}

		_bars.Clear();
		List<Bar> evs = new List<Bar>();
		foreach (GraphNode n in d.Graph.Nodes)
		{
			bool ev = d.DefOf(n) is NodeDef df && df.Role == NodeRole.Event;
			int from = _bars.Count;
			Add(_frame.ToMap(d.BoxOf(n)), ppp, at);
			// A box that Add dropped for having no size is not there to move, hence the count
			// check. Event nodes are drawn after the rest in the selection colour.
			if (ev && _bars.Count > from) { evs.Add(_bars[_bars.Count - 1]); _bars.RemoveAt(_bars.Count - 1); }
		}
		GraphCanvas.Boxes(mgc, _bars, FlowLook.Line2);
		GraphCanvas.Boxes(mgc, evs, FlowLook.Sel);

		/// Outside the view, masked.
		Rect vp = _frame.ToMap(seen);
		// With a 200x150 card and the view at x 50..120, y 30..90, the bands are y 0..30 and
		// 90..150 across the full width, then x 0..50 and 120..200 between them. None of them
		// overlap.
		float l = Mathf.Clamp(vp.xMin, 0, r.width), rt = Mathf.Clamp(vp.xMax, 0, r.width);
		float t = Mathf.Clamp(vp.yMin, 0, r.height), b = Mathf.Clamp(vp.yMax, 0, r.height);
		_bars.Clear();
		Add(Rect.MinMaxRect(0, 0, r.width, t), ppp, at);
		Add(Rect.MinMaxRect(0, b, r.width, r.height), ppp, at);
		Add(Rect.MinMaxRect(0, t, l, b), ppp, at);
		Add(Rect.MinMaxRect(rt, t, r.width, b), ppp, at);
		GraphCanvas.Boxes(mgc, _bars, FlowLook.Mask);
	}

	void Add(Rect r, float ppp, Vector2 o)
	{
		// Rects with no width or height are dropped entirely.
		if (r.width <= 0 || r.height <= 0) return;
		float x0 = Crisp.Pixel(r.xMin, o.x, ppp), x1 = Crisp.Pixel(r.xMax, o.x, ppp);
		float y0 = Crisp.Pixel(r.yMin, o.y, ppp), y1 = Crisp.Pixel(r.yMax, o.y, ppp);
		/// A rule that rounds down to nothing still keeps one pixel.
		if (x1 <= x0) x1 = x0 + 1f / ppp;
		if (y1 <= y0) y1 = y0 + 1f / ppp;
		_bars.Add(new Bar { X0 = x0, X1 = x1, Y0 = y0, Y1 = y1, Alpha = 1f });
	}
}
}
