/*
 * Holds the types a Building uses while it draws its outside and lays out its floors, plus the
 * outline geometry behind its roofs. Poly outlines can be grown outward, on every side or on
 * chosen sides, and tested for whether they touch. Field gathers several outlines into one roof.
 * Lay cuts their exposed edges into runs, fuses runs that lie on one line, links runs at inward
 * corners and marks gable ends. At then reads those runs to give the roof height at a point, so
 * Lay must come first. Picture keeps per-pixel arrays in which the first write wins; the remaining
 * types are records passed between the building steps.
 */
using System.Collections.Generic;
using Dialogue;
using UnityEngine;
using WorldLight;
namespace Environment
{
    public partial class Building
    {
        #region Picture

        /// <summary>What an outer face is, so it is coloured as what it is rather than as wall.</summary>
        private enum Is : byte { Nothing, Wall, Frame, Roof, Top, Face, Steps, Theirs, Hole, Parapet, Tower, Chimney, Thatch }

        /// <summary>What a floor is laid with.</summary>
        public enum Floor
        {
            Planks,
            [Tooltip("Trodden earth.")]
            Earth,
            Flagstones
        }

        private enum Kind { None, Roof, Floor, Parapet, Theirs, Open, Ridge, Valley }

        /// <summary>What sort of thing stands on the fabric.</summary>
        private enum Make { Dormer, Chimney, Hatch, Stairs, Pole }

        private sealed partial class Poly
        {
            /// <summary>
            /// The outline is closed by wrapping: the last point joins the first. Each edge's
            /// right-hand side, (dy, -dx), is taken as outward, which is outside when the points
            /// wind counter-clockwise with y up.
            /// </summary>
            public readonly List<Vector2> points = new List<Vector2>();
            public float[] run = new float[1];

            /// <summary>The outline pushed out by <paramref name="by"/>, only along the sides marked in
            /// <paramref name="sides"/>.</summary>
            public Poly Pushed(float by, bool[] sides)
            {
                // sides[i] stands for the edge from point i to point i + 1; when the array is
                // missing or the wrong length, the whole outline is pushed instead.
                int count = points.Count;
                if (sides == null || sides.Length != count) return Pushed(by);
                var pushed = new Poly { round = round };
                for (int i = 0; i < count; i++)
                {
                    Vector2 prev = points[(i + count - 1) % count], at = points[i], next = points[(i + 1) % count];
                    // outA is the outward unit normal of the edge coming into this point and outB
                    // that of the edge leaving it.
                    Vector2 outA = new Vector2(at.y - prev.y, prev.x - at.x).normalized;
                    Vector2 outB = new Vector2(next.y - at.y, at.x - next.x).normalized;
                    // before marks the incoming edge and after the outgoing one, matching outA and
                    // outB.
                    bool before = sides[(i + count - 1) % count], after = sides[i];
                    if (before && after)
                    {
                        // Dividing outA + outB by 1 + their dot product puts the point exactly by
                        // away from both edge lines. A square corner gives dot 0 and bend 1, so
                        // the point moves by (1, 1) * by; a straight run gives bend 2 and moves
                        // one normal's length. The .3 floor caps how far very sharp corners shoot
                        // out.
                        float bend = Mathf.Max(.3f, 1f + Vector2.Dot(outA, outB));
                        pushed.points.Add(at + (outA + outB) / bend * by);
                    }
                    else
                        pushed.points.Add(before ? at + outA * by : after ? at + outB * by : at);
                }
                pushed.Ready();
                return pushed;
            }

            /// <summary>The whole outline pushed out by <paramref name="by"/>.</summary>
            public Poly Pushed(float by)
            {
                // A push under .01 returns this very instance rather than a copy, and the sides
                // overload can reach this through its fallback. A negative by shrinks the outline.
                if (Mathf.Abs(by) < .01f) return this;
                var pushed = new Poly { round = round };
                int count = points.Count;
                for (int i = 0; i < count; i++)
                {
                    Vector2 prev = points[(i + count - 1) % count], at = points[i], next = points[(i + 1) % count];
                    Vector2 outA = new Vector2(at.y - prev.y, prev.x - at.x).normalized;
                    Vector2 outB = new Vector2(next.y - at.y, at.x - next.x).normalized;
                    float bend = Mathf.Max(.3f, 1f + Vector2.Dot(outA, outB));
                    pushed.points.Add(at + (outA + outB) / bend * by);
                }
                pushed.Ready();
                return pushed;
            }

            public bool Touches(Poly other)
            {
                // A cheap bounding-box rejection with a 2-unit margin. That is wider than the
                // 1-unit probe distance Reaches uses, so it never rejects a pair that Reaches
                // would accept.
                if (low.x > other.high.x + 2f || other.low.x > high.x + 2f ||
                    low.y > other.high.y + 2f || other.low.y > high.y + 2f)
                    return false;
                // Both directions are tried because a small outline can sit beside a long side of
                // the other one without any of its own probes landing inside it.
                return Reaches(other) || other.Reaches(this);
            }

            /// <summary>Whether a point just outside any side of this outline lies inside the other one.</summary>
            private bool Reaches(Poly other)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    Vector2 a = points[i], b = points[(i + 1) % points.Count];
                    float length = Vector2.Distance(a, b);
                    // n is the outward unit normal. A zero-length edge gets a zero normal, so its
                    // probes lie on the edge itself.
                    Vector2 n = length > .0001f ? new Vector2(b.y - a.y, a.x - b.x) / length : Vector2.zero;
                    // Probes are about 2 units apart and include both ends. For example, a 5-unit
                    // edge gets steps 3, with probes at t = 0, 1/3, 2/3 and 1.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(length / 2f));
                    for (int k = 0; k <= steps; k++)
                    {
                        // Each probe lies 1 unit outside the edge, so outlines less than a unit
                        // apart count as touching.
                        Vector2 p = Vector2.Lerp(a, b, (float)k / steps) + n;
                        if (other.Inside(p.x, p.y)) return true;
                    }
                }
                return false;
            }
        }

        private sealed class Shell
        {
            public Poly poly;
            public int v0, v1;
            public Wall wall;
            public Storey kind;
            public int push;
            public bool battered;
            public bool Last => v1 < 0;
            public readonly List<float> posts = new List<float>();
            public readonly List<float> corners = new List<float>();
            public readonly List<(Vector2, Vector2)> outer = new List<(Vector2, Vector2)>();
            public readonly List<(Vector2, Vector2)> quoined = new List<(Vector2, Vector2)>();
        }

        private sealed class Solid
        {
            public Make kind;
            public float cx, foot;
            public int yf, yb, wide;
            public int face;
            public bool glass;
            public int x0, x1, y0, y1;
            public float top;
            public Vector2 origin;
            public Vector2 outward, along;
            public float half;
            public float riser;
            public int steps;
            public int tread;
            public bool spike;
        }

        private sealed class Run
        {
            public Vector2 a, b, d, n;
            public float length, deep = -1f;
            /// <summary>
            /// extA and extB are how far past each end At extends a run before measuring to it. Lay
            /// sets them to eave + 2 where the run meets a gable end; left at zero, At treats that
            /// end as open.
            /// </summary>
            public float extA, extB;
            public bool end;
            /// <summary>
            /// freeA and freeB are set by Lay when the outline does not carry on beyond that end of
            /// the run.
            /// </summary>
            public bool freeA, freeB;
            public int owner;
            /// <summary>
            /// next and prev link runs that meet at a corner turning right, as set in Lay; At uses
            /// them to share out the corner between the two runs.
            /// </summary>
            public Run next, prev;
        }

        private sealed class Field
        {
            public readonly List<Poly> polys = new List<Poly>();
            public readonly List<Run> runs = new List<Run>();
            public float eave;

            public bool Inside(float x, float y)
            {
                foreach (var poly in polys)
                    if (poly.Inside(x, y)) return true;
                return false;
            }

            /// <summary>
            /// Picks out the runs of outline a roof slope is drawn against.
            /// </summary>
            public void Lay(bool hip, int axis, bool strict)
            {
                // Runs are rebuilt from nothing on each call, so every flag and link on them
                // starts fresh.
                runs.Clear();
                for (int p = 0; p < polys.Count; p++)
                {
                    var poly = polys[p];
                    for (int i = 0; i < poly.points.Count; i++)
                    {
                        Vector2 a = poly.points[i], b = poly.points[(i + 1) % poly.points.Count];
                        float length = Vector2.Distance(a, b);
                        // Edges shorter than half a unit give no run.
                        if (length < .5f) continue;
                        Vector2 d = (b - a) / length, n = new Vector2(d.y, -d.x);
                        // Probes fall about a unit apart; for example, a 3.7-unit edge gets steps
                        // 3.
                        int steps = Mathf.Max(1, (int)length);
                        float start = -1f;
                        for (int k = 0; k <= steps; k++)
                        {
                            float t = (float)k / steps;
                            Vector2 p2 = Vector2.Lerp(a, b, t) + n;
                            bool covered = false;
                            for (int j = 0; j < polys.Count && !covered; j++)
                                covered = j != p && polys[j].Inside(p2.x, p2.y);
                            // start holds the t where the current uncovered stretch began, or a
                            // negative value when no stretch is open.
                            if (!covered && start < 0) start = t;
                            if (covered || k == steps)
                            {
                                // A stretch closes at the first covered probe or at the last
                                // probe, and is kept only if it is at least 1 unit long. For
                                // example, on a 10-unit edge with probes 0 to 4 uncovered and
                                // probe 5 covered, the run spans t 0 to .5, which is 5 units.
                                if (start >= 0 && (t - start) * length >= 1f)
                                    runs.Add(new Run
                                    {
                                        a = Vector2.Lerp(a, b, start), b = Vector2.Lerp(a, b, t),
                                        d = d, n = n, length = Vector2.Distance(Vector2.Lerp(a, b, start), Vector2.Lerp(a, b, t)),
                                        owner = p,
                                    });
                                start = -1;
                            }
                        }
                    }
                }
                const float lineTol = 0.5f;
                bool fused = true;
                // Each merge restarts the scan, because removing a run shifts the indices. The
                // loop ends once a full pass fuses nothing.
                while (fused)
                {
                    fused = false;
                    for (int i = 0; i < runs.Count && !fused; i++)
                    {
                        var ar = runs[i];
                        for (int j = 0; j < runs.Count; j++)
                        {
                            if (j == i) continue;
                            var br = runs[j];
                            if (Vector2.Dot(ar.d, br.d) < .999f) continue;            // run along the eave
                            if (Mathf.Abs(Vector2.Dot(br.a - ar.a, ar.n)) > lineTol) continue; // on the same eaveline
                            // t and u are where the other run's ends fall along this run's line,
                            // measured from ar.a.
                            float t = Vector2.Dot(br.a - ar.a, ar.d);
                            float u = Vector2.Dot(br.b - ar.a, ar.d);
                            // Runs separated by a gap of more than 1 unit stay apart.
                            if (t > ar.length + 1f || u < -1f) continue;
                            // The merged run spans the union of both runs. For example, with ar of
                            // length 4 and br from 4.5 to 8, lo is 0 and hi is 8, giving a length
                            // of 8.
                            float lo = Mathf.Min(0f, t), hi = Mathf.Max(ar.length, u);
                            Vector2 p = ar.a + ar.d * lo, q = ar.a + ar.d * hi;
                            // The merged run keeps ar's owner, and br's owner is dropped. No flags
                            // are lost, since they are set only after fusing.
                            runs[i] = new Run { a = p, b = q, d = ar.d, n = ar.n, length = hi - lo, owner = ar.owner };
                            runs.RemoveAt(j);
                            fused = true;
                            break;
                        }
                    }
                }
                // A run is linked to one that starts within 1.5 of its end and turns to its right,
                // which gives a negative cross product; with right-hand outward normals, that is
                // an inward corner. If several runs qualify, the last one checked wins.
                foreach (var run in runs)
                    foreach (var other in runs)
                        if (other != run && (other.a - run.b).sqrMagnitude < 1.5f * 1.5f &&
                            run.d.x * other.d.y - run.d.y * other.d.x < -.001f)
                        {
                            run.next = other;
                            other.prev = run;
                        }
                // On a hipped roof no run is a gable end, so every run slopes.
                if (!hip)
                    foreach (var run in runs)
                    {
                        // Which runs are gable ends: by the axis asked for, or by how short they are
                        // against the depth of roof behind them.
                        bool lean = Mathf.Abs(run.n.x) > Mathf.Abs(run.n.y);
                        // axis 1 picks runs whose normal is mostly along x, and axis 2 picks those
                        // mostly along y; any other value picks neither.
                        bool wants = axis == 1 ? lean : axis == 2 && !lean;
                        if (strict) run.end = wants;
                        else
                        {
                            float deep = Depth(run);
                            // A run is an end when it is under 0.9 of the depth behind it, or
                            // under 1.1 of that depth and on the wanted axis. With a depth of 10,
                            // a run of 8 is an end, a run of 10.5 is an end only if wanted, and a
                            // run of 12 never is.
                            run.end = run.length < .9f * deep || (run.length < 1.1f * deep && wants);
                        }
                    }
                foreach (var run in runs)
                {
                    // Each test point sits 1.5 beyond the run's end along its line and 1 unit
                    // inward.
                    var out_ = run.a - run.d * 1.5f - run.n;
                    var back = run.b + run.d * 1.5f - run.n;
                    run.freeA = !Inside(out_.x, out_.y);
                    run.freeB = !Inside(back.x, back.y);
                }
                // A sloping run whose end lies within 1.5 of either end of a gable run is carried
                // past that end by eave + 2, so the slope continues under the gable.
                foreach (var a in runs)
                    if (!a.end) foreach (var b in runs)
                        if (b.end)
                        {
                            if ((b.a - a.a).sqrMagnitude < 1.5f * 1.5f || (b.b - a.a).sqrMagnitude < 1.5f * 1.5f)
                                a.extA = eave + 2f;
                            if ((b.a - a.b).sqrMagnitude < 1.5f * 1.5f || (b.b - a.b).sqrMagnitude < 1.5f * 1.5f)
                                a.extB = eave + 2f;
                        }
            }

            /// <summary>How deep the roof is behind the middle of a run.</summary>
            private float Depth(Run run)
            {
                Vector2 m = (run.a + run.b) * .5f;
                // The walk starts at .5 and steps inward a unit at a time, so a roof 6 units deep
                // from the middle returns 6.5. The 4000 cap bounds the loop.
                float deep = .5f;
                while (deep < 4000 && Inside(m.x - run.n.x * deep, m.y - run.n.y * deep)) deep += 1f;
                return deep;
            }

            /// <summary>
            /// How high the roof is at a point, measured from the nearest eave, and which run it is over.
            /// </summary>
            public bool At(float x, float y, out float h, out int which, out bool crest, out float hollow)
            {
                // hollow stays at 99 unless the nearest run is reached across a linked corner.
                h = 0; which = -1; crest = false; hollow = 99f;
                bool inside = Inside(x, y);
                float best = float.MaxValue, beside = float.MaxValue;
                float depth = 0;
                float corner = 99f;
                int owner = -1, otherOwner = -1;
                bool open_ = false, openOther = false;
                var q = new Vector2(x, y);
                // For each sloping run, this measures how far the point is in from that run's
                // eave. It keeps the nearest run in best and the next nearest in beside.
                for (int i = 0; i < runs.Count; i++)
                {
                    var run = runs[i];
                    if (run.end) continue;
                    Vector2 rel = q - run.a;
                    float t = Vector2.Dot(rel, run.d);
                    // joint is the linked run across the corner the point lies past: next beyond
                    // the end, prev before the start.
                    Run joint = t > run.length ? run.next : t < 0 ? run.prev : null;
                    float above;
                    float broad = 99f;
                    bool open;
                    int mine = i;
                    if (joint != null && !joint.end)
                    {
                        float s = Vector2.Dot(q - joint.a, joint.d);
                        // When the point also falls along the joint run's own span, that run
                        // measures it, so this one skips it.
                        if (t > run.length && s >= 0f || t < 0 && s <= joint.length) continue;   // this corner is the other facet's
                        float a = -Vector2.Dot(rel, run.n);
                        float b = -Vector2.Dot(q - joint.a, joint.n);
                        // In the corner, the height is the larger of the two perpendicular
                        // distances in from the eave lines. broad is zero on the diagonal where
                        // the two facets meet.
                        above = Mathf.Max(a, b);
                        broad = Mathf.Abs(a - b);   // how broad the corner is where they meet
                        open = true;
                        // The point is credited to whichever run it lies further in from.
                        if (b > a) mine = runs.IndexOf(joint);
                    }
                    else
                    {
                        open = t < 0 && run.extA <= 0 || t > run.length && run.extB <= 0;
                        // The nearest point on the run, extended by extA and extB, is measured in
                        // a straight line. For example, on a run with extA 0, a point 2 before the
                        // start and 3 in gets sqrt(4 + 9), about 3.6.
                        float u = Mathf.Clamp(t, -run.extA, run.length + run.extB);
                        above = (rel - run.d * u).magnitude;
                    }
                    float deeper = Mathf.Abs(Vector2.Dot(q - runs[mine].a, runs[mine].n));
                    // Near-ties within .01 go to the run whose line lies closer, square to it.
                    if (above < best - .01f || (Mathf.Abs(above - best) <= .01f && deeper < depth))
                    {
                        // The displaced nearest run becomes the second nearest, carrying along its
                        // owner and open flag.
                        beside = best; otherOwner = owner; openOther = open_;
                        best = above; owner = mine; open_ = open; depth = deeper; corner = broad;
                    }
                    else if (above < beside) { beside = above; otherOwner = mine; openOther = open; }
                }
                // With no sloping runs, there is no height to give.
                if (owner < 0) return false;
                // Outside the outline, the point is judged against the run it stands furthest out
                // from, within that run's span. At free ends the span stretches by eave + 1.
                if (!inside)
                {
                    float across = float.MinValue;
                    int standing = -1;
                    for (int i = 0; i < runs.Count; i++)
                    {
                        var run = runs[i];
                        float dx = x - run.a.x, dy = y - run.a.y;
                        float along = dx * run.d.x + dy * run.d.y;
                        if (along < (run.freeA ? -eave - 1f : 0) || along > run.length + (run.freeB ? eave + 1f : 0))
                            continue;
                        float uphill = dx * run.n.x + dy * run.n.y;
                        if (uphill <= across) continue;
                        across = uphill;
                        standing = i;
                    }
                    // Only points from 1 unit inside up to eave units out count, which covers the
                    // overhang.
                    if (standing < 0 || across > eave || across < -1) return false;
                    if (!runs[standing].end)
                    {
                        // The height is negative below the eave line; for example, a point 2 units
                        // out gives -2. A gable-end run falls through to the inside measure.
                        h = -across;
                        which = standing;
                        return true;
                    }
                }
                h = best;
                which = owner;
                hollow = corner;
                // A crest is where the two nearest runs are within a unit of each other, neither
                // reached round an open end or corner, and their normals more than about 72
                // degrees apart. That covers opposed slopes at a ridge, with dot -1, and square
                // ones at a hip, with dot 0.
                crest = inside && otherOwner >= 0 && beside - best < 1f && !open_ && !openOther
                        && Vector2.Dot(runs[owner].n, runs[otherOwner].n) < .3f;
                return true;
            }
        }

        #endregion

        #region The building

        /// <summary>
        /// Parallel per-pixel arrays over a w by h rectangle starting at x0, y0, each indexed by y
        /// * w + x in local coordinates.
        /// </summary>
        private sealed class Picture
        {
            public readonly Color32[] pixels;
            public readonly bool[] drawn;
            public readonly float[] depth;
            public readonly Is[] what;
            public readonly sbyte[] shell;
            public readonly float[] u;
            public readonly short[] v;
            public readonly int x0, y0, w, h;
            public readonly Color32[] glass;
            public readonly bool[] seam;
            public bool seaming;
            /// <summary>
            /// behind marks a Theirs pixel that something drawn later also tried to cover.
            /// </summary>
            public readonly bool[] behind;
            public bool glazed;

            /// <summary>Empties the picture rather than replacing it, so the same memory is drawn over the
            /// next time round.</summary>
            public Picture Cleared()
            {
                // The rectangle's size is fixed by the readonly fields, so a cleared picture can
                // only be reused for the same area.
                System.Array.Clear(pixels, 0, pixels.Length);
                System.Array.Clear(drawn, 0, drawn.Length);
                System.Array.Clear(depth, 0, depth.Length);
                System.Array.Clear(what, 0, what.Length);
                System.Array.Clear(shell, 0, shell.Length);
                System.Array.Clear(u, 0, u.Length);
                System.Array.Clear(v, 0, v.Length);
                System.Array.Clear(glass, 0, glass.Length);
                System.Array.Clear(seam, 0, seam.Length);
                System.Array.Clear(behind, 0, behind.Length);
                seaming = false;
                glazed = false;
                return this;
            }

            public Picture(int x0, int y0, int w, int h)
            {
                this.x0 = x0; this.y0 = y0; this.w = w; this.h = h;
                pixels = new Color32[w * h];
                drawn = new bool[w * h];
                depth = new float[w * h];
                what = new Is[w * h];
                shell = new sbyte[w * h];
                u = new float[w * h];
                v = new short[w * h];
                glass = new Color32[w * h];
                seam = new bool[w * h];
                behind = new bool[w * h];
            }

            /// <summary>Marks glass at a pixel nothing has been drawn on yet.</summary>
            public void Glaze(int x, int y, Vector2 pane)
            {
                // Points given in outer coordinates are made local, and points off the picture are
                // ignored.
                x -= x0; y -= y0;
                if (x < 0 || y < 0 || x >= w || y >= h) return;
                int i = y * w + x;
                // Glazing does not claim the pixel, so a later Put can still cover the glass.
                if (drawn[i]) return;
                // pane.x and pane.y are each scaled by 255 into red and green, mapping 0..1 onto a
                // byte; blue is zero.
                glass[i] = new Color32((byte)(pane.x * 255), (byte)(pane.y * 255), 0, 255);
                glazed = true;
            }

            /// <summary>Draws a pixel unless one is already drawn there; the first one drawn wins.</summary>
            public void Put(int x, int y, Color32 colour, float from,
                Is what = Is.Wall, int storey = -1, float along = 0, int up = 0)
            {
                x -= x0; y -= y0;
                // A fully transparent colour is dropped without claiming the pixel.
                if (x < 0 || y < 0 || x >= w || y >= h || colour.a == 0) return;
                int i = y * w + x;
                if (drawn[i])
                {
                    // A pixel already claimed keeps its first colour; only a claim by Theirs
                    // records that something lies behind it.
                    if (this.what[i] == Is.Theirs) behind[i] = true;
                    return;
                }
                pixels[i] = colour;
                drawn[i] = true;
                // seam records whatever seaming was set to when the pixel was drawn.
                seam[i] = seaming;
                depth[i] = from;
                this.what[i] = what;
                // storey is narrowed to sbyte, so -1 means no storey.
                shell[i] = (sbyte)storey;
                this.u[i] = along;
                this.v[i] = (short)up;
            }

            /// <summary>Claims a pixel without colouring it, so nothing drawn later shows there.</summary>
            public void Hole(int x, int y, float from, Is what = Is.Hole)
            {
                x -= x0; y -= y0;
                if (x < 0 || y < 0 || x >= w || y >= h) return;
                int i = y * w + x;
                // Like Put, Hole respects the first claim; shell, u and v stay at their cleared
                // zeros and the colour stays clear.
                if (drawn[i]) return;
                drawn[i] = true;
                depth[i] = from;
                this.what[i] = what;
            }
        }

        private sealed class Plan
        {
            public int level;
            public int up;
            public int far;
            public Floor floor;
            public int[] roomOf;
            public int rx0, ry0, rw, rh, roomCount;
            public Vector2[] middles;
            public List<Border>[] sides;
            public int[] nearest;
            public bool[][] bordering;
            public Chamber[] chambers;
            public bool[][] kept;
            public bool[][] keptLow;
            public int[] wells;
            public Platform platform;
            public Roomed roomed;
            public bool[] stood;
            public bool unmade;
            public ushort[] lowFirst, lowNext;
            public List<Partition> partitions = new List<Partition>();
            public List<HeightVolume.Opening> inner = new List<HeightVolume.Opening>();
            public List<RoomLook> looks = new List<RoomLook>();
            public readonly List<Vector2> wallA = new List<Vector2>();
            public readonly List<Vector2> wallB = new List<Vector2>();
            public readonly List<Hole> holes = new List<Hole>();
            public readonly Dictionary<int, SpriteRenderer> twos = new Dictionary<int, SpriteRenderer>();
            public readonly Dictionary<int, List<SwingingGate>> leaves = new Dictionary<int, List<SwingingGate>>();
            public readonly List<SpriteRenderer> shown = new List<SpriteRenderer>();
        }

        private sealed class Pictured
        {
            public List<Slice> slices;
            public bool kept;
            public Plan[] floors;
            public Dictionary<Stair, Vector2> offTo;
        }

        private sealed class Slice
        {
            public Part part;
            public Color32[] pixels;
            public Color32[] normals;
            public int w, h;
            public Vector2 at;
            public Vector2 pivot;
        }

        private sealed class Chamber
        {
            public SpriteRenderer floor;
            public SpriteRenderer low;
            public SpriteRenderer dark;
            public SpriteRenderer[] walls;
        }

        private sealed class Roomed
        {
            public Plan plan;
            public int far;
            public RectInt[] frames;
            public bool[][] volumes, lows;
            public List<(Color32[] pixels, int x0, int y0)> parts;
            public Color32[][] bumps;
            public ushort[] lowFirst, lowNext;
            public RectInt[] crops;
        }

        private sealed class Faded
        {
            public SpriteRenderer drawn;
            public Color32[] whole;
            public int x0, y0, step;
            public bool under;
        }

        private struct Border
        {
            public int hole;
            public Vector2 outward;
            public float deep;
            public int other;
        }

        public struct FloorWay { public Vector2 foot, head; public float half; public bool ladder; public int from; }

        public enum Gable
        {
            [Tooltip("The wall goes on up into the end of the roof.")]
            Wall,
            [Tooltip("The end of the roof boarded: a tie beam across its foot, planks up it and a post up to the ridge.")]
            Timber
        }

        private struct Hole
        {
            public Vector2 at;
            public Vector2 along;
            public Vector2 faces;
            public float wide;
            public float bottom;
            public float tall;
            public HeightVolume.Opening.Frame frame;
            public HeightVolume.Opening.Filling filling;
            public Fence.DoorStyle style;
            public bool arched;
            public bool locked;
            public Interaction.LockKind lockKind;
            public bool boarded;
            public bool boardsSealed;
            public DialogueScript boardsDialogue;
            public string boardsNode;
            public bool way;
            public int wall;
            public bool door;
            public bool tunnel;
            public int passage;
            public int end;
            public float inset;
        }

        private enum Mark { Piece, Patch, Crack, Streak }

        private struct Marking
        {
            public int shell;
            public float u, v;
            public float wide;
            public Mark kind;
            public Cut piece;
            public bool flipped;
            public bool mirrored;
            public float lit;
        }

        private enum Part : byte { Front, Wing, OverStub, Glass, Steps, Parapet, Eaves }

        public enum Roofing
        {
            Tiles,
            Slate,
            [Tooltip("Old tiles gone green.")]
            MossyTiles,
            [Tooltip("Dark wooden shingles.")]
            Shingles,
            Thatch,
            [Tooltip("Slabs of bark laid like shingles, grey and rough - a forest hut's.")]
            Bark
        }

        public struct SoundRoom
        {
            public float area;
            public float height;
            public float edge;
            public float wallAbsorb;
            public float floorAbsorb;
            public float wallPass;
        }

        public struct SoundWay
        {
            public int room;
            public int level;
            public Vector2 at;
            public float gain;
            public float cutoff;
        }

        private enum Storey { Foot, Lower, Upper, Hoard, Parapet, Plinth }

        #endregion
    }
}
