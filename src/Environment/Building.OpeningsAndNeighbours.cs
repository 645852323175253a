using System.Collections.Generic;
using MyBox;
using UnityEngine;
using WorldLight;
using Opening = WorldLight.HeightVolume.Opening;

namespace Environment {
public partial class Building : MonoBehaviour {

  private void Holes() {
    _holes.Clear();
    int up = _plan.up; int above = int.MaxValue;
    foreach (var o in _plans) { if (o.level == _plan.level + 1) above = o.up; }
    foreach (var o in _volume.openings) {
      // On an upper floor, only the openings that sit within this floor's own
      // height band belong to it.
      float sill = Mathf.Round(o.bottom * _scale);
      if (!(_plan.level > 0 && (sill < up - 2 || sill >= above - 2))) {
        var at = (Vector2)World(o.center) / Pixel;
        float best = float.MaxValue; Vector2 on = at, ahead = Vector2.right;
        for (int k = 0; k < _points.Count; k++) {
          var a = _points[k]; var seg = _points[(k + 1) % _points.Count] - a;
          float sq = seg.sqrMagnitude;
          if (sq < 1e-6f) continue;
          var q = a + seg * Mathf.Clamp01(Vector2.Dot(at - a, seg) / sq);
          var off = at - q; float d = off.sqrMagnitude;
          if (d < best) { best = d; on = q; ahead = seg / Mathf.Sqrt(sq); }
        }
        var size = o.size * _scale;
        var hole = new Hole{
          at = on, along = ahead, faces = new Vector2(ahead.y, -ahead.x),
          wide = Mathf.Round(Mathf.Abs(ahead.x) >= Mathf.Abs(ahead.y) ? size.x : size.y),
          bottom = sill - up, tall = Mathf.Round((o.top - o.bottom) * _scale),
          frame = o.frame, filling = o.filling, style = o.door,
          arched = o.arched,
          locked = o.locked, lockKind = o.lockKind,
          boarded = o.boarded, boardsSealed = o.boardsSealed,
          boardsDialogue = o.boardsDialogue, boardsNode = o.boardsNode,
          wall = -1,
        };
        Opened(hole);
      }
    }
    // The body's doorways: tunnelled through the wall along their own line,
    // wherever the wall's course crosses it.
    if (Passaged && _plan.level == 0) for (int i = 0; i < passages.Count; i++) {
      var p = passages[i];
      if (!Course(p, out var mid, out var through, out var squeeze)) continue;
      var outA = (Vector2)World(p.a) / Pixel;
      var outB = (Vector2)World(p.b) / Pixel;
      for (int k = 0; k < _points.Count; k++) {
        // Where the line through the door's middle crosses this wall course.
        var a0 = _points[k]; var ab = _points[(k + 1) % _points.Count] - a0;
        float den = through.x * ab.y - through.y * ab.x;
        // A door line parallel to the course never crosses it.
        if (Mathf.Abs(den) < 1e-4f) continue;
        var ap = a0 - mid;
        float at = (ap.x * through.y - ap.y * through.x) / den;
        // The half-open range counts a crossing at a shared vertex on one course only.
        if (at < 0f || at >= 1f) continue;
        var wallDir = ab.normalized; var face = new Vector2(wallDir.y, -wallDir.x);
        var on = a0 + ab * at;
        // How far the line runs into the wall itself, steeper for a corner face.
        float across = Mathf.Max(0.35f, Mathf.Abs(Vector2.Dot(through, face)));
        var end = Vector2.Distance(on, outA) <= Vector2.Distance(on, outB) ? 0 : 1;
        bool barred = end == 0 ? p.barsA : p.barsB;
        // If Opened rejects the hole as too small, the count is unchanged and the walkway check
        // below is skipped.
        var was = _holes.Count;
        Opened(new Hole{
          at = on, along = wallDir, faces = face,
          wide = Mathf.Round(p.width * _scale / across),
          bottom = 0f, tall = Mathf.Round(p.top * _scale),
          frame = p.frame,
          filling = barred ? Opening.Filling.Bars
            : p.doorsAt == end ? Opening.Filling.Door : Opening.Filling.Open,
          style = p.doorStyle,
          arched = p.arched,
          wall = -1, tunnel = true, passage = i, end = end,
        });
        // A passage too low to stand in is no walkway.
        if (_holes.Count > was && TopOf(p) < StandTall) { var hole = _holes[was]; hole.way = false; _holes[was] = hole; }
      }
    }
    // Insets come from the outer wall only; internal doorways are added after this and get none
    // here.
    for (int i = 0; i < _holes.Count; i++) { var hole = _holes[i]; hole.inset = Inset(hole); _holes[i] = hole; }
    // Internal doorways cut the partition wall nearest to them.
    foreach (var o in _plan.inner) {
      var on = (Vector2)World(o.center) / Pixel;
      float gap = ToPartition(on, out int part, out _);
      if (part < 0 || gap > 16f) continue;
      var f = _wallA[part]; var t = _wallB[part];
      var along = (t - f).normalized;
      Opened(new Hole{
        at = f + along * Mathf.Clamp(Vector2.Dot(on - f, along), 0f, Vector2.Distance(f, t)),
        along = along, faces = new Vector2(along.y, -along.x),
        wide = Mathf.Round(o.size.x * _scale),
        bottom = Mathf.Round(o.bottom * _scale), tall = Mathf.Round((o.top - o.bottom) * _scale),
        frame = o.frame, filling = o.filling, style = o.door,
        arched = o.arched,
        locked = o.locked, lockKind = o.lockKind,
        boarded = o.boarded, boardsSealed = o.boardsSealed,
        boardsDialogue = o.boardsDialogue, boardsNode = o.boardsNode,
        wall = part,
      });
    }
  }

  // How far a hole's two ends stand outside the wall, capped.
  private float Inset(in Hole hole) {
    float worst = 0f;
    for (int end = -1; end <= 1; end += 2) {
      var c = hole.at + hole.along * (end * hole.wide * 0.5f);
      if (!Inside(c.x, c.y)) { Nearest(c.x, c.y, out float gap, out _, out _); worst = Mathf.Max(worst, gap); }
    }
    return Mathf.Min(worst, 12f, hole.wide * 0.15f);
  }

  private void Opened(Hole hole) {
    // Holes under 3 px wide or tall are dropped, so callers cannot assume every opening adds one.
    if (hole.wide < 3f || hole.tall < 3f) return;
    // Relies on the filling order: only fillings after Open, up to and including Door, count as
    // passable.
    bool passable = hole.filling > Opening.Filling.Open && hole.filling <= Opening.Filling.Door;
    bool low = hole.bottom <= 2f;
    hole.door  = passable && low;
    // A low hole is a walkway when open, or when it holds a passable filling and doors are not
    // barred.
    hole.way   = low
      && (hole.filling == Opening.Filling.Open || passable && !doorsBarred);
    _holes.Add(hole);
  }

  /// Whether a point falls into an opening's arch.
  private bool HoleAt(in Hole hole, float along, float up, Wall kind,
                      out Color32 colour, out bool glazed, out Vector2 pane) {
    colour = default; glazed = false; pane = default;
    float wide = hole.wide, height = hole.tall;
    // The arch's spring line: a semicircular head has it half the hole's
    // width below the top.
    float r = wide * 0.5f;
    // With a 10 px wide, 16 px tall hole, r is 5 and the spring sits at 11; a hole shorter than
    // its half-width springs from 0.
    float spring = hole.arched ? Mathf.Max(0f, height - r) : height;
    bool stone = hole.frame == WorldLight.HeightVolume.Opening.Frame.Stone;
    int band = hole.frame == WorldLight.HeightVolume.Opening.Frame.None ? 0 : stone ? 4 : 3;
    if (along >= 0 && along < wide && up >= 0 && up < height) {
      // Below the spring line or inside the arch's curve: the opening itself.
      if (up < spring || (along + .5f - r) * (along + .5f - r) + (up + .5f - spring) * (up + .5f - spring) <= r * r) {
        colour = Filled(hole, along, up, out glazed, out pane);
        return true;
      }
    }
    if (band == 0) return false;
    var hue = Average(kind);
    var lit = Shade(hue, 1.16f); var dim = Shade(hue, .72f); var flat = Shade(hue, .98f);
    var mortar = Take(BuildingArt.Beam);
    if (hole.arched && up >= spring) {
      // Past the curve: the voussoirs' band round it, wedged radially about
      // the spring's centre.
      float radius = Mathf.Sqrt((along + .5f - r) * (along + .5f - r) + (up + .5f - spring) * (up + .5f - spring)) - r;
      if (radius <= 0 || radius > band + 1) return false;
      // Scaling the angle by the radius plus 2 turns it into roughly a pixel distance round the
      // arch, so every seventh unit darkens one wedge. The angle is never negative here, since up
      // is at or above the spring.
      float angle = Mathf.Atan2(up + .5f - spring, along + .5f - r) * (r + 2f);
      colour = !stone ? Tile(mortar, angle, radius, false) :
        Mathf.FloorToInt(angle) % 7 == 0 ? dim : radius > band ? flat : lit;
      return true;
    }
    int left = Mathf.FloorToInt(along), below = Mathf.FloorToInt(up);
    if (up < 0) {                         // The threshold ledge under the sill.
      // Only a raised sill gets a ledge: three rows, overhanging 2 px each side.
      if (hole.bottom <= 2f || below < -3 || along < -2f || along >= wide + 2f) return false;
      colour = !stone ? Tile(mortar, along, up + 3f, false) :
        below == -1 ? lit : below == -2 ? flat : dim;
      return true;
    }
    if (up >= height) {
      int over = below - Mathf.FloorToInt(height) + 1;
      if (over > band + 1 || along < -3f || along >= wide + 3f) return false;
      colour = !stone ? Tile(mortar, along, over, false) :
        (left + 300) % 9 == 0 ? dim : over == band + 1 ? flat : lit;
      return true;
    }
    // Reach counts columns out from the jamb, starting at 1; zero means inside the hole's width.
    int reach = along < 0 ? -left : along >= wide ? left - Mathf.FloorToInt(wide) + 1 : 0;
    if (reach <= 0) return false;
    // Stone jambs alternate depth every 6 rows to stagger the quoins.
    int deep = stone ? (below / 6 % 2 == 0 ? band + 1 : band - 1) : band;
    if (reach > deep) return false;
    colour = !stone ? Tile(mortar, up, reach, false) :
      below % 6 == 0 ? dim : reach == deep ? flat : lit;
    return true;
  }

  /// What fills the opening, per the wall's own filling. `pane` is a glazed
  /// cell's place in it, and `glazed` names one.
  private Color32 Filled(in Hole hole, float along, float up, out bool glazed, out Vector2 pane) {
    glazed = false; pane = default;
    Color32 behind;
    // Interior openings on the lowest floor, tunnels and roofless shells show nothing behind, a
    // fully transparent colour.
    if (!(interior && hole.bottom < _firstUp - 2) && !hole.tunnel && !roofless)
      behind = Shade(Within, 1f + up / hole.tall * .35f);
    else behind = default;
    // An open door is a hole you walk through: below the leaf, nothing shows.
    if (hole.door) return up < LeafTall(hole) ? default : behind;
    if (hole.filling == Opening.Filling.Open) {
      // Only an outer ground-level opening becomes the adit's mouth or the windlass.
      if (hole.wall < 0 && hole.bottom <= 2f) {
        if (adit || haspel) return adit ? Tunnel(hole, along, up)
          : Windlass(hole, along, up);
      }
      return behind;
    }
    int cols = Mathf.FloorToInt(along), rows = Mathf.FloorToInt(up);
    var wide = Mathf.FloorToInt(hole.wide); var high = Mathf.FloorToInt(hole.tall);
    if (hole.filling == Opening.Filling.Bars) {
      // A grille with a crossbar, open behind.
      if (cols % 4 != 1 && rows != high / 2) return behind;
      return Iron;
    }
    if (hole.filling == Opening.Filling.Glass) {
      // Small panes in a latticed frame.
      int cx = Mathf.Max(1, Mathf.RoundToInt(hole.wide / 7f));
      int cy = Mathf.Max(1, Mathf.RoundToInt(hole.tall / 8f));
      float u = along * cx / hole.wide, v = up * cy / hole.tall;
      // A muntin falls on the hole's edge columns, its bottom row, and wherever stepping back one
      // pixel enters another pane.
      if (cols == 0 || rows == 0 || cols == wide - 1 || Mathf.FloorToInt((along - 1f) * cx / hole.wide) != Mathf.FloorToInt(u)
        || Mathf.FloorToInt((up - 1f) * cy / hole.tall) != Mathf.FloorToInt(v)) return Muntin;
      glazed = true; pane = new Vector2(u - Mathf.Floor(u), v - Mathf.Floor(v));
      return behind;
    }
    // Boarded up: a frame and a spar down the middle, with two darker
    // cross planks near the top and the bottom.
    if (cols == 0 || cols == wide - 1 || rows == 0 || cols == wide / 2) return Gap;
    var plank = Shade(Tile(Take(BuildingArt.Planks), along, up, true), .95f);
    // Cross planks run on rows 2–3 and on the fourth and third rows from the top.
    if (rows == 2 || rows == 3 || rows == high - 4 || rows == high - 3) return Shade(plank, .72f);
    return plank;
  }

  /// The building's placing, measured on the main thread and kept for
  /// builder threads.
  private void Placing() {
    // The thread id is static, so it is shared by every building.
    _mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    _toLocal = transform.worldToLocalMatrix;
    _toWorld = transform.localToWorldMatrix;
    _position = transform.position;
    _lossy = transform.lossyScale;
    _footBounds = _volume.LocalBounds();
  }
  /// <summary>
  /// Until some building has been placed, every thread counts as main and reads the transform
  /// directly.
  /// </summary>
  private static bool OnMain =>
    _mainThread < 0
    || System.Threading.Thread.CurrentThread.ManagedThreadId == _mainThread;
  /// <summary>
  /// Off the main thread, the matrices cached by Placing stand in for the transform.
  /// </summary>
  private Vector3 World(Vector3 local) => OnMain
    ? transform.TransformPoint(local) : _toWorld.MultiplyPoint3x4(local);
  private Vector3 LocalOf(Vector3 world) => OnMain
    ? transform.InverseTransformPoint(world) : _toLocal.MultiplyPoint3x4(world);
  private Vector3 Position => OnMain ? transform.position : _position;
  private Vector3 Lossy => OnMain ? transform.lossyScale : _lossy;
  /// <summary>
  /// Always uses the cached matrix, so Placing must run first; the grid point is scaled by Pixel
  /// into world units.
  /// </summary>
  private Vector2 Local(float x, float y)
    => _toLocal.MultiplyPoint3x4(new Vector3(x * Pixel, y * Pixel, 0));

  /// The eaves under a grid point: the building's own height, raised and
  /// tilted, whether or not that point is inside the footprint.
  private float EavesAt(float px, float py)
    => _raise + _hoard + _volume.WallTopAt(Local(px, py)) * _scale;

  /// The roof's height at a grid cell, and what kind of surface it is there.
  private bool Top(int x, int y, out float high, out Kind kind, out int run, out byte flags) {
    high = 0f; kind = Kind.None; run = -1; flags = 0;
    float px = x + .5f, py = y + .5f;
    if (_field != null) {
      // A floor that climbs or falls inside itself: the field answers per point.
      if (!FieldAt(x, y, out float h, out run, out flags)) return false;
      high = EavesAt(px, py) + _slope * h;
      if (_top.Inside(px, py)) { kind = Kind.Roof; return true; }
      bool beside = false; _top.Nearest(px, py, out float dist, out _, out _);
      // The first poly is skipped; a point nearer to any other poly, or inside one, counts as
      // beside it.
      for (int k = 1; k < _field.polys.Count && !beside; k++) {
        _field.polys[k].Nearest(px, py, out float d, out _, out _);
        beside = d < dist - .01f || _field.polys[k].Inside(px, py);
      }
      kind = beside ? Kind.Parapet : Kind.Floor;
      return true;
    }
    if (_over.Count > 0 && Excluded(px, py)) return false;
    bool inside = _top.Inside(px, py);
    _top.Nearest(px, py, out float away, out float along, out var faces, out int edge);
    // Walked-on walls measure course position along their own line, so merlons stay in step across
    // segments.
    if (walkedOn) along = Along(px, py, faces);
    // Reset on every call; only a parapet cell sets it.
    _front = false;
    if (_roofed) {
      // A roof overhangs the footprint up to the eave distance.
      if (!inside && away > _eave) return false;
      high = _raise + _volume.TopAt(Local(px, py), _footBounds) * _scale;
      kind = Kind.Roof; return true;
    }
    if (!inside) return false;
    high = EavesAt(px, py);
    if (roofless) {
      // Within the rim the wall top stands broken; further in, the floor drops to the raise.
      if (away < RimOf) { high -= Broken(along); kind = Kind.Floor; }
      else { high = _raise; kind = Kind.Open; }
      return true;
    }
    if (battlements && away < 8f && Parapeted(edge, px, py, away, faces) && !Bared(along)) {
      // With the default 32 px period, the first 20 px are merlons and the remaining 12 are
      // crenels.
      high += Mathf.Repeat(along, merlonPeriod > 1 ? merlonPeriod : 32f) < 20f ? Merlon : 12;
      kind = Kind.Parapet; _front = faces.y < -.25f;
    } else kind = Kind.Floor;
    return true;
  }

  /// The course position of a point along the wall line.
  private float Along(float px, float py, Vector2 faces) {
    if (line == null || lineRun == null || line.Length < 2)
      return px * faces.y - py * faces.x;
    // Start from the segment the last point agreed with, and walk while a
    // neighbouring segment is nearer.
    var at = new Vector2(px, py) * Pixel;
    int segments = line.Length - 1;
    // This walks from the last segment to a local nearest one only, and stores it as the next
    // call's starting point.
    int i = Mathf.Clamp(_alongHint, 0, segments - 1);
    float d = ToSegment(at, i, out _);
    while (i + 1 < segments && ToSegment(at, i + 1, out _) < d) d = ToSegment(at, ++i, out _);
    while (i > 0 && ToSegment(at, i - 1, out _) < d) d = ToSegment(at, --i, out _);
    _alongHint = i;
    ToSegment(at, i, out float t);
    // Along the run, by length.
    var dir = line[i + 1] - line[i];
    var faceOfRun = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector2.right;
    float course = Mathf.Lerp(lineRun[i], lineRun[i + 1], t);
    // When the edge runs across the line rather than along it, plain projection along the edge is
    // used instead.
    if (Mathf.Abs(Vector2.Dot(faces, faceOfRun)) > .7f) return px * faces.y - py * faces.x;
    return course / Pixel;
  }

  /// How far a point sits off segment i of the course, squared, together with
  /// the parameter along it.
  private float ToSegment(Vector2 at, int i, out float t) {
    var a = line[i]; var seg = line[i + 1] - a; float sq = seg.sqrMagnitude;
    t = sq > 1e-8f ? Mathf.Clamp01(Vector2.Dot(at - a, seg) / sq) : 0f;
    return (at - (a + seg * t)).sqrMagnitude;
  }

  /// Whether any point round a cell lies against another building's wall.
  private bool Seam(float px, float py) {
    if (_neighbours.Count == 0) return false;
    foreach (var step in Round)
      if (Against(new Vector2(px + step.x, py + step.y))) return true;
    return false;
  }

  /// Whether a point's course position lies in one of this parapet's bared runs.
  private bool Bared(float along) {
    if (bare == null || !walkedOn) return false;
    foreach (var span in bare)
      if (along >= span.x && along <= span.y) return true;
    return false;
  }

  /// Whether the wall caps its own rim at this edge, rather than running on
  /// against a neighbour.
  private bool Parapeted(int edge, float px, float py, float away, Vector2 faces) {
    if (_parapet != null && edge >= 0 && edge < _parapet.Length && !_parapet[edge]) return false;
    return !Against(new Vector2(px, py) + faces * (away + 2f));
  }

  /// Records which neighbours reach this building, which stand over it and
  /// which stand under it.
  private void Neighbours() {
    _neighbours.Clear(); _over.Clear(); _under.Clear();
    float mine = _lift / Pixel + _wallTop;
    foreach (var theirs in Neighbouring()) {
      if (theirs == this || theirs == null || theirs._base == null || !theirs._standsIn.Overlaps(_standsIn) || theirs._absorbedBy != null || _merged.Contains(theirs)) continue;
      if (!theirs.isActiveAndEnabled && !Primed.Contains(theirs)) continue;
      float theirTop = theirs._lift / Pixel + theirs._wallTop + (theirs._roofed ? theirs._volume.roofRise * theirs._scale : 0f);
      // A building more than 4 px lower is never a neighbour; it is only kept when this building
      // takes it in.
      if (theirTop < mine - 4f) { if (TakesIn(theirs)) _under.Add(theirs); continue; }
      _neighbours.Add(theirs);
      // The higher one, or on a tie the one ordered first, flows over.
      if ((theirTop > mine + 4f || (theirs.walkedOn == walkedOn ? (theirs._middle.x < _middle.x
        || (theirs._middle.x == _middle.x && theirs._middle.y < _middle.y))
          : walkedOn)) && !_volume.HasRoof) _over.Add(theirs);
    }
  }

  private bool TakesIn(Building wall) {
    float mine = _lift / Pixel + _wallTop;
    // A lower, roofless, walked-on wall touching this unwalked building's reach is taken in.
    return wall._lift / Pixel + wall._wallTop + (wall._roofed ? wall._volume.roofRise * wall._scale : 0f) < mine - 4f
      && !wall._roofed && wall.walkedOn && !walkedOn && wall._base.Touches(Reach);
  }

  /// <summary>
  /// Falls back to the base when the top is missing or has fewer than 3 points.
  /// </summary>
  private Poly Reach => _top == null || _top.points.Count < 3 ? _base : _top;

  private static IEnumerable<Building> Neighbouring() {
    foreach (var o in All) yield return o;
    // Primed buildings not yet in All still count, so neighbours resolve before they are enabled.
    foreach (var o in Primed) if (!All.Contains(o)) yield return o;
  }

  /// Settles the building's placing, lift and height ahead of its neighbours,
  /// and registers it as primed.
  public void Prime() {
    // Skipped while drawing, so the fields a build is reading stay unchanged.
    if (_drawing) return;
    _volume = GetComponent<HeightVolume>();
    if (_volume == null || !Shaped()) return;
    _scale = Mathf.Abs(Lossy.y) / Pixel;
    Placing();
    _middle = (_low + _high) * .5f;
    _lift = Cliff.HeightAt(_middle * Pixel);
    _standsIn = Rect.MinMaxRect(_low.x * Pixel - 3, _low.y * Pixel - 3,
      _high.x * Pixel + 3, _high.y * Pixel + 3);
    // Bumping the counter marks the stand rectangle as changed.
    _standsChanges++;
    Storeys(Mathf.RoundToInt(_volume.height * _scale));
    _roofed = _volume.HasRoof || _hoard > 0;
    _shape = ShapeSignature();
    if (!Primed.Contains(this)) Primed.Add(this);
  }

  /// The neighbours' map over the shared bounds: bit 1 where a neighbour's
  /// reach lies, bit 2 where it stands over this building, bit 4 where its
  /// footprint lies.
  private void Mapped(int x0, int y0, int x1, int y1) {
    _others = null; if (_neighbours.Count == 0) return;
    // The grid is padded by 6 cells on every side.
    _othersAt = new RectInt(x0 - 6, y0 - 6, x1 - x0 + 12, y1 - y0 + 12);
    _others = new byte[_othersAt.width * _othersAt.height];
    var crossings = new List<float>();
    foreach (var other in _neighbours) if (other != null && other._base != null) {
      // When the other building takes this one in, only its footprint excludes, matching the
      // fallback in Excluded.
      var seat = _over.Contains(other) && other.TakesIn(this);
      Filled(other.Reach.points, (byte)(_over.Contains(other) && !seat ? 3 : 1), crossings);
      Filled(other._base.points, (byte)(seat ? 6 : 4), crossings);
    }
  }

  private void Filled(List<Vector2> points, byte bit, List<float> crossings) {
    for (int py = 0; py < _othersAt.height; py++) {
      float cy = _othersAt.y + py + .5f; crossings.Clear();
      for (int i = 0, j = points.Count - 1; i < points.Count; j = i++) {
        var a = points[i]; var b = points[j];
        // Comparing sides skips horizontal edges, so the division never sees equal y values.
        if (a.y > cy != b.y > cy) crossings.Add((b.x - a.x) * (cy - a.y) / (b.y - a.y) + a.x);
      }
      crossings.Sort();
      for (int k = 0; k + 1 < crossings.Count; k += 2) {
        // A cell is filled when its centre lies between a pair of crossings.
        int from = Mathf.Max(0, Mathf.CeilToInt(crossings[k] - .5f) - _othersAt.x);
        int to = Mathf.Min(_othersAt.width - 1, Mathf.FloorToInt(crossings[k + 1] - .5f) - _othersAt.x);
        for (int px = from; px <= to; px++) _others[py * _othersAt.width + px] |= bit;
      }
    }
  }

  /// Whether a point falls on a neighbour's footprint.
  private bool OnTheirs(Vector2 at) {
    int i = OthersAt(at.x, at.y); if (i >= 0) return (i & 4) != 0;
    foreach (var other in _neighbours) if (other != null && other._base != null && other._base.Inside(at.x, at.y)) return true;
    return false;
  }

  private int OthersAt(float px, float py) {
    // Returns -1 with no grid or outside it, so callers fall back to the polygons.
    if (_others == null) { return -1; }
    int x = Mathf.FloorToInt(px) - _othersAt.x, y = Mathf.FloorToInt(py) - _othersAt.y;
    return x >= 0 && y >= 0 && x < _othersAt.width && y < _othersAt.height ? _others[y * _othersAt.width + x] : -1;
  }

  /// Whether a point falls on a neighbour's wall.
  private bool Against(Vector2 at) {
    int i = OthersAt(at.x, at.y); if (i >= 0) return (i & 1) != 0;
    foreach (var other in _neighbours) if (other != null && other._base != null && other.Reach.Inside(at.x, at.y)) return true;
    return false;
  }

  /// Whether a point falls under another building that stands over this one.
  private bool Excluded(float px, float py) {
    int i = OthersAt(px, py); if (i >= 0) return (i & 2) != 0;
    foreach (var other in _over) if (other != null && other._base != null
      && (other.TakesIn(this) ? other._base : other.Reach).Inside(px, py)) return true;
    return false;
  }

  /// A grid point's roof height, float.MinValue outside the building.
  private float TopHigh(int x, int y) => Top(x, y, out float high, out _, out _, out _) ? high : float.MinValue;

  /// The colour of a wall pixel in a shell, at course position `u` and height `v`.
  private Color32 WallAt(Shell shell, float u, int v, Vector2 faces, int high, float damp, bool corbelled = true) {
    var kind = shell.wall;
    int up = v - shell.v0;
    int tall = (shell.Last ? high : shell.v1) - shell.v0;
    Color32 colour;
    if (shell.kind is Storey.Foot or Storey.Plinth)
      colour = Shade(v < 19 ? Tile(Take(BuildingArt.Plinth), u, v, false) : Tile(Of(Wall.RoughStone), u, v, true), .94f);
    else if (kind == Wall.Gallery)
      colour = Gallery(shell, u, up, tall);
    else {
      int sunk = v + _sunk - _raise;
      if (kind == Wall.RoughStone && shell.kind == Storey.Lower && sunk < 19)
        colour = Tile(Take(BuildingArt.Plinth), u, sunk, false);
      else if (kind == Wall.RoughStone && !_roofed && corbelled && (shell.Last || shell.v1 == _parapetAt) && v >= high - Inner)
        colour = Tile(Take(BuildingArt.Corbel), u, v - (high - Inner), false);
      else if (kind == Wall.RoughStone)
        colour = Tile(Of(kind), u + v / MostWalkBands * 37, v, true);
      else colour = Tile(Of(kind), u, v, true);
      if (shell.kind == Storey.Upper && up < 5)
        colour = Tile(Take(BuildingArt.Beam), u, up + 1, false);
      else if (Timbered(shell))
        colour = Timber(shell, u, up, tall, colour);
    }
    // The colour before render and grime, for Detailed.
    var raw = colour;
    if (render > .001f && Stone(kind) && shell.kind is Storey.Lower or Storey.Upper)
      colour = Rendered(colour, u, v - shell.v0);
    if (grime > .001f && shell.kind is Storey.Foot or Storey.Lower or Storey.Upper)
      colour = Grimed(colour, u, v, high);
    if (Stone(kind) && shell.kind is Storey.Lower or Storey.Upper)
      colour = Detailed(shell, colour, raw, u, v, high, corbelled);
    // A wall facing +x darkens by up to 22%, and one facing -x brightens by up to 10%: (1,0) gives
    // .78 and (-1,0) gives 1.1.
    colour = Shade(colour, 1f - faces.x * (faces.x < 0f ? .1f : .22f));
    // Returns unmossed when both moss and lush are off, or on an upper storey or plinth.
    if (moss <= 0f && _lush <= 0f || shell.kind is Storey.Upper or Storey.Plinth) return colour;
    return Mossy(colour, u, v, high, damp, kind);
  }

  /// Collects a shell's corners by course position, and its outward corners
  /// with their incoming direction.
  private static void Cornered(Shell shell) {
    shell.corners.Clear(); shell.outer.Clear();
    var points = shell.poly.points; int count = points.Count;
    if (count < 3 || shell.poly.round) return;
    for (int i = 0; i < count; i++) {
      var before = (points[i] - points[(i + count - 1) % count]).normalized;
      var after = (points[(i + 1) % count] - points[i]).normalized;
      // A turn sharper than about 26 degrees counts as a corner.
      if (Vector2.Dot(before, after) < .9f) shell.corners.Add(shell.poly.run[i]);
      // A positive cross product marks a left turn.
      if (Vector2.Dot(before, after) < .9f && before.x * after.y - before.y * after.x > 0f)
        shell.outer.Add((points[i], before));
    }
  }

  /// How far a course position lies from the shell's nearest corner, round
  /// the perimeter either way.
  private static float FromCorner(Shell shell, float u) {
    float best = float.MaxValue;
    float perimeter = shell.poly.Perimeter;
    foreach (var corner in shell.corners) {
      float d = Mathf.Abs(u - corner);
      // Distances wrap round the perimeter; with no corners the result stays float.MaxValue.
      best = Mathf.Min(best, Mathf.Min(d, perimeter - d));
    }
    return best;
  }

  private bool Topped(Shell shell, bool corbelled)
    => battlements && !_roofed && _hoard == 0 && corbelled && (shell.Last || shell.v1 == _parapetAt);
}
}
