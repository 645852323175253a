using System;
using UnityEngine;

namespace Modding.Bench.Flow {
  /// <summary>Where the graph is looked at from: a translation in screen pixels and a zoom factor.
  ///   Flow space is what nodes are laid out in; <see cref="ToScreen(Vector2)"/> puts it on screen.</summary>
  public struct Viewport {
    /// <summary>
    /// Zoom must be nonzero, because ToFlow and Seen divide by it.
    /// </summary>
    public float X, Y, Zoom;

    public Viewport(float x, float y, float zoom) { X = x; Y = y; Zoom = zoom; }

    public static Viewport Identity => new Viewport(0f, 0f, 1f);

    /// <summary>
    /// This is the inverse of ToScreen. Example: X 100, Zoom 2, screen x 300 gives flow x 100.
    /// </summary>
    public Vector2 ToFlow(Vector2 screen)  => new Vector2((screen.x - X) / Zoom, (screen.y - Y) / Zoom);
    public Vector2 ToScreen(Vector2 flow)  => new Vector2(flow.x * Zoom + X, flow.y * Zoom + Y);
    public Rect    ToScreen(Rect flow)     => new Rect(flow.x * Zoom + X, flow.y * Zoom + Y, flow.width * Zoom, flow.height * Zoom);

    /// <summary>The part of flow space a <paramref name="width"/> x <paramref name="height"/> view shows.</summary>
    public Rect Seen(float width, float height) =>
      new Rect(-X / Zoom, -Y / Zoom, width / Zoom, height / Zoom);

    /// <summary>Zooms to <paramref name="zoom"/> about a screen point, clamped to <paramref name="min"/>..<paramref name="max"/>,
    ///   keeping the flow point under that screen point put.</summary>
    public Viewport ZoomAround(Vector2 screen, float zoom, float min, float max) {
      // flow is taken under the old zoom and re-placed under the clamped one, so that point keeps
      // its screen position.
      float clamped = Mathf.Clamp(zoom, min, max);
      Vector2 flow  = ToFlow(screen);
      return new Viewport(screen.x - flow.x * clamped, screen.y - flow.y * clamped, clamped);
    }

    /// <summary>The zoom factor for a wheel delta: two to the power of -0.2 times the delta clamped to -1..1.</summary>
    public static float WheelFactor(float delta) => (float)Math.Pow(2d, -0.2d * Mathf.Clamp(delta, -1f, 1f));

    /// <summary>The margin <paramref name="padding"/> of a view <paramref name="view"/> pixels wide
    ///   takes for itself, rounded down so it lands on whole pixels.</summary>
    public static float Padding(float padding, float view) =>
      (float)Math.Floor((view - view / (1f + padding)) * 0.5f);

    /// <summary>The viewport showing <paramref name="bounds"/> fit in a
    ///   <paramref name="width"/> x <paramref name="height"/> view, zoom clamped to
    ///   <paramref name="min"/>..<paramref name="max"/> and content kept inside a
    ///   <paramref name="padding"/> margin while it fits.</summary>
    public static Viewport ForBounds(Rect bounds, float width, float height,
                                     float min, float max, float padding) {
      // padding is a fraction of the view. Example: width 800, padding 0.1 gives floor((800 -
      // 727.27) * 0.5) = 36.
      float paddingX  = Padding(padding, width);
      float paddingY  = Padding(padding, height);
      // The 0.001 floor keeps empty or flat bounds from dividing by zero.
      float fitWidth  = (width  - paddingX * 2f) / Math.Max(bounds.width,  0.001f);
      float fitHeight = (height - paddingY * 2f) / Math.Max(bounds.height, 0.001f);
      // The clamp comes after fitting, so a large min can leave the bounds bigger than the view.
      float zoom      = Mathf.Clamp(Math.Min(fitWidth, fitHeight), min, max);

      // This translation puts the bounds' centre at the view's centre.
      float x = width  / 2f - bounds.center.x * zoom;
      float y = height / 2f - bounds.center.y * zoom;

      // These are screen-pixel gaps between the bounds and each view edge. A gap is negative when
      // the bounds overflow that edge.
      float left   = (float)Math.Floor(bounds.x       * zoom + x);
      float top    = (float)Math.Floor(bounds.y       * zoom + y);
      float right  = (float)Math.Floor(width  - (bounds.xMax * zoom + x));
      float bottom = (float)Math.Floor(height - (bounds.yMax * zoom + y));

      // Each correction is zero unless the content reaches into that side's margin. Then it shifts
      // the content back by the shortfall.
      float fixX = Math.Min(left  - paddingX, 0f);
      float fixY = Math.Min(top   - paddingY, 0f);
      float cpX  = Math.Min(right - paddingX, 0f);
      float cpY  = Math.Min(bottom - paddingY, 0f);

      return new Viewport(x - fixX + cpX, y - fixY + cpY, zoom);
    }
  }

  /// <summary>The miniature a host draws in one of its corners: <see cref="Shown"/> is the part of the
  ///   graph it shows, <see cref="ToMap(Vector2)"/> where a flow point lands on the map.</summary>
  public struct MiniFrame {
    public Rect    Shown;     // flow space
    public float   ViewScale; // what one map pixel is worth in flow space
    public float   Scale;     // map pixels per flow unit, what ToMap maps points with
    /// <summary>
    /// Offset is added after scaling, in map pixels.
    /// </summary>
    public Vector2 Offset;

    // Default map size in pixels.
    public const float DefaultWidth  = 200f;
    public const float DefaultHeight = 150f;

    /// <param name="nodes">The bounds of the laid out nodes in flow space, or <c>null</c> when there are none.</param>
    /// <param name="seen">What part of flow space is visible, as from <see cref="Viewport.Seen"/>.</param>
    public static MiniFrame For(Rect? nodes, Rect seen,
                                float width = DefaultWidth, float height = DefaultHeight,
                                float offsetScale = 5f) {
      // The shown area covers both the nodes and the visible part, so the view rect always lands
      // on the map.
      Rect   shown      = nodes.HasValue ? XyFlow.Union(nodes.Value, seen) : seen;

      // Flow units per map pixel needed to fit the shown area, then a margin around it.
      float viewScale   = Math.Max(shown.width / width, shown.height / height);
      // Example: shown 400x150 on a 200x150 map gives viewScale 2, so the frame is 400x300 flow
      // units before the margin.
      float fwidth      = viewScale * width;
      float fheight     = viewScale * height;
      // The margin is offsetScale map pixels, converted to flow units: 5 * 2 = 10.
      float frameOffset = offsetScale * viewScale;

      // This centres the shown area in the frame along the axis that had room to spare.
      float x = shown.x - (fwidth  - shown.width ) / 2f - frameOffset;
      float y = shown.y - (fheight - shown.height) / 2f - frameOffset;
      Rect  frame = new Rect(x, y, fwidth + frameOffset * 2f, fheight + frameOffset * 2f);

      // The margin makes this slightly below 1/viewScale. Example: frame 420x320 gives
      // min(200/420, 150/320) ≈ 0.469.
      float scale = Math.Min(width / frame.width, height / frame.height);

      // Offset centres the scaled frame within the map.
      return new MiniFrame {
        Shown     = frame,
        ViewScale = viewScale,
        Scale     = scale,
        Offset    = new Vector2(
          (width  - frame.width  * scale) / 2f - frame.x * scale,
          (height - frame.height * scale) / 2f - frame.y * scale)
      };
    }

    public Vector2 ToMap(Vector2 flow) => flow * Scale + Offset;

    public Rect ToMap(Rect flow) => new Rect(
      flow.x * Scale + Offset.x, flow.y * Scale + Offset.y, flow.width * Scale, flow.height * Scale);

    public Vector2 ToFlow(Vector2 map) => (map - Offset) / Scale;

    /// <summary>The viewport after a drag across this map: the content follows the cursor.</summary>
    public Viewport Dragged(Viewport view, Vector2 mapDelta) => new Viewport(
      view.X - mapDelta.x * ViewScale * view.Zoom,
      view.Y - mapDelta.y * ViewScale * view.Zoom,
      view.Zoom);

    /// <summary>The viewport after a click on this map: centred on the clicked point.</summary>
    public Viewport CentredAt(Viewport view, Vector2 map, float width, float height) {
      // Only the translation changes. The zoom is kept.
      Vector2 flow = ToFlow(map);
      return new Viewport(
        width  / 2f - flow.x * view.Zoom,
        height / 2f - flow.y * view.Zoom,
        view.Zoom);
    }
  }
}
