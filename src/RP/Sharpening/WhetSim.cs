/*
 * Simulates sharpening a blade's edge pixels on a stone with timed strokes, each pixel carrying
 * its own sharpness in Keen. The constructor seeds Keen, then Cut sorts edge pixels into sides by
 * which quarter turn makes them face down, decides which ones the stone can reach, and has Slice
 * and Shape split each side into segments with target angles. A caller steers Tilt with AimAt,
 * advances time with Step, and reports presses with Stroke. Step emits count, beat and miss
 * events; Stroke grades timing and angle, changes Keen on the current segment, then moves on
 * through PickSegment, EdgeDone and Finish. In bench mode, Flip switches between the coarse and
 * fine faces, and Events and Marks build up for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RP.Sharpening
{
    public sealed class WhetSim
    {
        /// <summary>
        /// Seconds between beats. Interval uses FineBeat once the fine face is up or in whetstone
        /// mode, and CoarseBeat otherwise.
        /// </summary>
        public const float CoarseBeat = 0.68f;
        public const float FineBeat = 0.58f;
        /// <summary>
        /// Half-widths in seconds around a beat for Clean, Good and Rough, each scaled by Wide.
        /// TrueBand and CloseBand are degrees either side of Target. Several of these also size
        /// random spreads elsewhere, such as the initial Keen scatter and scratch placement.
        /// </summary>
        public const float CleanWindow = 0.075f;
        public const float GoodWindow = 0.15f;
        public const float RoughWindow = 0.25f;
        public const float TrueBand = 2.5f;
        public const float CloseBand = 5.0f;

        /// <summary>
        /// Aim is clamped to 0..MaxTilt. Follow sets the easing in Step: at dt = 1/60, Tilt closes
        /// 1 - exp(-16/60), about 23%, of the remaining gap each frame.
        /// </summary>
        public const float MaxTilt = 24.0f;
        public const float RestTilt = 3.0f;
        public const float Follow = 16.0f;

        /// <summary>
        /// CoarseLevel caps coarse work, and WhetstoneCeiling caps the fine top in whetstone mode.
        /// Gains are Keen added per full-strength stroke. Pixels below Nicked rise only by
        /// NickGain.
        /// </summary>
        public const float CoarseLevel = 0.72f;
        public const float WhetstoneCeiling = 0.85f;
        public const float CoarseGain = 0.36f;
        public const float FineGain = 0.16f;
        public const float WhetstoneGain = 0.075f;
        public const float NickGain = 0.03f;
        public const float Nicked = 0.58f;
        public const float SteepLoss = 0.035f;
        public const float SkidLoss = 0.02f;
        /// <summary>
        /// In whetstone mode a segment takes this many non-skid strokes (Honed) before Wants
        /// returns false.
        /// </summary>
        public const int WhetstoneStrokes = 2;
        /// <summary>
        /// Metal lost per burnt pixel cleared. Progress also uses it as a floor for divisors.
        /// </summary>
        public const float BurnCost = 0.01f;

        /// <summary>
        /// Seconds the Turning and Flipping phases last before Step calls Begin. A side is cut into
        /// segments of about SegmentLength laid-out pixels, at most MostSegments of them.
        /// </summary>
        public const float TurnSeconds = 0.6f;
        public const float FlipSeconds = 0.7f;
        public const float SegmentLength = 7.5f;
        public const int MostSegments = 4;
        public const float MinorEdge = 0.5f;

        /// <summary>
        /// Multipliers on FineTop that TopOf applies through a segment's Finish. A sloppier last
        /// fine stroke lowers the ceiling that segment can reach.
        /// </summary>
        public const float FinishClean = 1.0f;
        public const float FinishGood = 0.96f;
        public const float FinishFair = 0.93f;
        public const float FinishRough = 0.90f;

        /// <summary>
        /// Segment angles are base plus a lean term plus random wobble, clamped to
        /// LeastAngle..MostAngle.
        /// </summary>
        public const float CoarseBase = 10.0f;
        public const float FineBase = 13.0f;
        public const float LeastAngle = 6.0f;
        public const float MostAngle = 18.0f;
        public const float MostBack = 0.05f;
        public const float FinishLoss = 0.03f;

        public readonly EdgeShape Blade;
        public readonly WhetMode Mode;
        public readonly int Skill;
        public readonly float KeenCap;
        public readonly float FineTop;
        public readonly float CoarseTop;

        /// <summary>
        /// All parallel to Blade.Edge and Blade.Facing. Burnt pixels stay capped below Nicked until
        /// a coarse stroke clears them. Reach marks pixels the stone can touch. Lip marks pixels
        /// whose neighbour one step along their facing is opaque.
        /// </summary>
        public readonly float[] Keen;
        public readonly bool[] Burnt;
        public readonly bool[] Reach;
        public readonly bool[] Lip;
        public readonly List<WhetSegment> Segments = new List<WhetSegment>();
        public readonly List<WhetScratch> Marks = new List<WhetScratch>();

        /// <summary>
        /// Overall is the mean Keen over reachable pixels, recomputed after each stroke. Lag is
        /// subtracted from the clock only when Beats judges misses.
        /// </summary>
        public float Metal { get; private set; }
        public float Overall { get; private set; }
        public float StartOverall { get; private set; }
        public float Lag;

        public bool Worked { get { return Strokes > 0; } }

        public WhetStage Stage { get; private set; }
        public WhetPhase Phase { get; private set; }
        /// <summary>
        /// -1 means no segment is selected, in which case Target is NaN.
        /// </summary>
        public int Segment { get; private set; } = -1;
        public int Turn { get; private set; }
        public int Turns { get { return _turns.Count; } }
        public float Tilt { get; private set; } = RestTilt;
        public float Aim { get; private set; } = RestTilt;
        public bool FineUp { get; private set; }
        public double Clock { get; private set; }
        public float Target { get { return Segment < 0 ? float.NaN : AngleOf(Segments[Segment]); } }
        public float Interval { get { return FineUp || Mode == WhetMode.Whetstone ? FineBeat : CoarseBeat; } }
        public double PhaseAt { get; private set; }

        /// <summary>
        /// Bench EdgeDone checks this after the fine stage and waits for a flip back to coarse
        /// instead of finishing.
        /// </summary>
        public bool NicksLeft
        {
            get
            {
                for (int i = 0; i < Keen.Length; i++)
                    if (Reach[i] && (Keen[i] < Nicked || Burnt[i])) return true;
                return false;
            }
        }

        /// <summary>
        /// StrokeZero is the clock time of beat 0. LeadBeats count-in beats come before it.
        /// </summary>
        public double StrokeZero { get; private set; }
        public int LeadBeats { get; private set; }

        /// <summary>
        /// Next count to emit, next beat to emit, and next beat to judge for a miss.
        /// </summary>
        private int _beatsSeen, _countsSeen, _missedTo;
        /// <summary>
        /// _turns holds a quarter-turn number (0..3) per side, most-facing side first. _mirror is
        /// indexed by that turn number, not by side. _used holds beat indices already taken by a
        /// non-skid stroke.
        /// </summary>
        private readonly List<int> _turns = new List<int>();
        private readonly bool[] _mirror = new bool[4];
        private readonly HashSet<int> _used = new HashSet<int>();
        private Rng _rng;

        public int Strokes { get; private set; }
        public int Clean { get; private set; }
        public int Good { get; private set; }
        public int Rough { get; private set; }
        public int Skids { get; private set; }
        public int Missed { get; private set; }
        public int Steep { get; private set; }
        public int Flat { get; private set; }

        public readonly List<WhetEvent> Events = new List<WhetEvent>();

        /// <summary>
        /// Given arrays are only used when their length matches the edge; otherwise Keen is
        /// generated around sharpness and nothing starts burnt.
        /// </summary>
        public WhetSim(EdgeShape blade, float sharpness, float[] keen, bool[] burnt, int seed,
                       int quality = 100, int skill = 0, float metal = 1.0f, WhetMode mode = WhetMode.Bench)
        {
            Blade = blade ?? throw new ArgumentNullException("blade");
            Mode = mode;
            // Skill is clamped to 0..100, so Wide runs from 1 to 1.5.
            Skill = Math.Max(0, Math.Min(100, skill));
            KeenCap = Edge.KeenCap(quality);
            FineTop = mode == WhetMode.Whetstone ? Math.Min(WhetstoneCeiling, KeenCap) : KeenCap;
            CoarseTop = Math.Min(CoarseLevel, KeenCap);
            Metal = metal;
            // Own generator seeded from seed, so segment angles and scratch placement repeat for
            // the same seed.
            _rng = new Rng((ulong)seed * 11400714819323198485UL + 24225UL);

            int n = blade.Edge.Length;
            Keen = new float[n]; Burnt = new bool[n]; Reach = new bool[n]; Lip = new bool[n];
            System.Random g = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                if (keen != null && keen.Length == n) Keen[i] = Clamp01(keen[i]);
                else
                {
                    /* A blade stoned by hand rarely holds still across its length. */
                    float roll = g.NextDouble() < 0.12 ? 0.45f : 0f;
                    // Example: with sharpness 0.6 and no roll, Keen lands in 0.475..0.725; with
                    // the 0.45 roll it lands in 0.025..0.275.
                    Keen[i] = Clamp01(sharpness - roll + ((float)g.NextDouble() - 0.5f) * RoughWindow);
                }
                Burnt[i] = burnt != null && burnt.Length == n && burnt[i];
                Px e = blade.Edge[i], f = blade.Facing[i];
                // Shape later cuts one row deeper where this is set.
                Lip[i] = blade.AlphaAt(e.X + f.X, e.Y + f.Y) >= 40;
            }
            // Cut must run before the levelling below, because Mean counts only the Reach that Cut
            // fills in.
            Cut();
            /* A hand sharpening holds the whole edge where it was left. */
            if (keen == null || keen.Length != n)
                for (int pass = 0; pass < 6; pass++)
                {
                    // Shifts every reachable pixel by the gap to the target mean. Clamping at 0 or
                    // 1 can leave the mean off after one pass, hence up to six passes. Example:
                    // target 0.6 and mean 0.55 add 0.05 to each reachable pixel.
                    float gap = Clamp01(sharpness) - Mean();
                    if (Math.Abs(gap) < 1e-6f) break;
                    for (int i = 0; i < n; i++) if (Reach[i]) Keen[i] = Clamp01(Keen[i] + gap);
                }
            Overall = StartOverall = Mean();
            // Coarse is skipped when no segment needs it, so a blade already at CoarseTop starts
            // fine.
            FineUp = mode == WhetMode.Whetstone
                  || !Segments.Exists(delegate(WhetSegment s) { return Wants(s, WhetStage.Coarse); });
            Stage = FineUp ? WhetStage.Fine : WhetStage.Coarse;
            /* Start on a side that actually has work on it. */
            Turn = 0;
            // Falls back to side 0 when no side has work at this stage.
            for (int t = 0; t < _turns.Count; t++)
                if (Segments.Exists(delegate(WhetSegment s) { return s.Turn == t && Wants(s, Stage); }))
                { Turn = t; break; }
            // Begin(true) gives a three-beat lead-in, or goes straight to EdgeDone if nothing
            // wants work.
            Begin(true);
        }

        /// <summary>
        /// Rotates a pixel of a w-by-h image by quarter turns; odd turns produce an h-wide image.
        /// Example: w=10, h=4, turn 1 maps (2,1) to (2,2).
        /// </summary>
        public static Px Turned(int w, int h, int turn, int x, int y)
        {
            switch (turn & 3)
            {
                case 1: return new Px(h - 1 - y, x);
                case 2: return new Px(w - 1 - x, h - 1 - y);
                case 3: return new Px(y, w - 1 - x);
                default: return new Px(x, y);
            }
        }
        /// <summary>
        /// Rotates a direction in the same sense as the pixel overload. Example: facing (1,0) under
        /// turn 1 becomes (0,1), which is downward, the test Cut uses.
        /// </summary>
        public static Px Turned(Px f, int turn)
        {
            switch (turn & 3)
            {
                case 1: return new Px(-f.Y, f.X);
                case 2: return new Px(-f.X, -f.Y);
                case 3: return new Px(f.Y, -f.X);
                default: return f;
            }
        }

        public int TurnOf(int edge) { return _turns[edge]; }
        public bool MirrorOf(int edge) { return _mirror[_turns[edge] & 3]; }
        public int LaidW(int edge) { return (_turns[edge] & 1) == 1 ? Blade.H : Blade.W; }
        public int LaidH(int edge) { return (_turns[edge] & 1) == 1 ? Blade.W : Blade.H; }
        /// <summary>
        /// Rotates by the side's turn, then mirrors horizontally when that turn's mirror flag is
        /// set.
        /// </summary>
        public Px Laid(int edge, int x, int y) { return Laid(Blade, _turns[edge], _mirror[_turns[edge] & 3], x, y); }

        private static Px Laid(EdgeShape b, int turn, bool mirror, int x, int y)
        {
            Px p = Turned(b.W, b.H, turn, x, y);
            int w = (turn & 1) == 1 ? b.H : b.W;
            return mirror ? new Px(w - 1 - p.X, p.Y) : p;
        }

        /// <summary>A blade is sharpened where its edge is there to be reached.</summary>
        public static bool Grindable(EdgeShape blade)
        {
            // Builds a whole bench sim with seed 0 only to read Reach. Passes when at least max(3,
            // 30% of the edge) is reachable, so 40 edge pixels need 12.
            if (blade == null || blade.Edge.Length == 0) return false;
            WhetSim s = new WhetSim(blade, 1f, null, null, 0, 100, 0, 1f, WhetMode.Bench);
            int reach = 0;
            foreach (bool r in s.Reach) if (r) reach++;
            return reach >= Math.Max(3f, blade.Edge.Length * 0.3f);
        }

        void Cut()
        {
            int n = Keen.Length;
            // For each quarter turn, counts the pixels it makes face down (+Y).
            int[] count = new int[4];
            for (int t = 0; t < 4; t++)
                for (int i = 0; i < n; i++)
                    if (Turned(Blade.Facing[i], t).Y == 1) count[t]++;
            // A turn becomes a side when it faces down at least max(3, 12% of n) pixels, so 50
            // pixels need 6.
            for (int t = 0; t < 4; t++)
                if (count[t] >= Math.Max(3f, n * 0.12f)) _turns.Add(t);
            /* A knife drawn over the grid reads as one turn, not chance noise. */
            if (_turns.Count == 0) _turns.Add(1);
            // Most pixels first, ties by lower turn. Earlier sides claim shared pixels and are
            // worked first.
            _turns.Sort(delegate(int a, int b) { return count[b] != count[a] ? count[b].CompareTo(count[a]) : a.CompareTo(b); });

            // Side index that first claims pixel i, or -1.
            int[] own = new int[n];
            for (int i = 0; i < n; i++) own[i] = -1;

            for (int v = 0; v < _turns.Count; v++)
            {
                int turn = _turns[v];
                int w = (turn & 1) == 1 ? Blade.H : Blade.W, h = (turn & 1) == 1 ? Blade.W : Blade.H;
                // Opaque mask in the rotated frame, plus its horizontal extent.
                bool[] dab = new bool[w * h];
                int dx0 = w, dx1 = -1;
                for (int y = 0; y < Blade.H; y++)
                    for (int x = 0; x < Blade.W; x++)
                        if (Blade.AlphaAt(x, y) >= 40)
                        {
                            Px p = Turned(Blade.W, Blade.H, turn, x, y);
                            dab[p.Y * w + p.X] = true;
                            dx0 = Math.Min(dx0, p.X); dx1 = Math.Max(dx1, p.X);
                        }
                float lip = 0; int lipn = 0;
                for (int i = 0; i < n; i++)
                    if (Turned(Blade.Facing[i], turn).Y == 1)
                    {
                        Px p = Turned(Blade.W, Blade.H, turn, Blade.Edge[i].X, Blade.Edge[i].Y);
                        lip += p.X; lipn++;
                    }
                // Mean rotated X of the downward-facing pixels.
                float lipX = lipn > 0 ? lip / lipn : w / 2f;
                // Mirrors when more of the blade lies right of that mean than left, so the
                // laid-out blade has its longer part on the left.
                _mirror[turn & 3] = dx1 - lipX > lipX - dx0;

                for (int i = 0; i < n; i++)
                {
                    if (own[i] >= 0 || Turned(Blade.Facing[i], turn).Y != 1) continue;
                    own[i] = v;
                    Px p = Turned(Blade.W, Blade.H, turn, Blade.Edge[i].X, Blade.Edge[i].Y);
                    // Starts one row below the pixel, or two if that row is opaque. The pixel is
                    // reachable only if no opaque cell lies below in the column. Whetstone mode
                    // reaches regardless.
                    int y = p.Y + 1;
                    if (y < h && dab[y * w + p.X]) y++;
                    bool reach = true;
                    for (int t = y; t < h && reach; t++) reach = !dab[t * w + p.X];
                    Reach[i] = reach || Mode == WhetMode.Whetstone;
                }
            }

            /* A minor edge is left alone: one turn for a couple of stones is not sense. */
            int[] held = new int[_turns.Count];
            int biggest = 0;
            // Counts reachable pixels per side and tracks the largest count.
            for (int i = 0; i < n; i++) if (own[i] >= 0 && Reach[i]) biggest = Math.Max(biggest, ++held[own[i]]);
            // In bench mode, a side with fewer than max(3, half the largest) reachable pixels
            // loses all its reach. Example: largest 30 drops sides under 15.
            if (Mode == WhetMode.Bench)
                for (int v = _turns.Count - 1; v >= 0; v--)
                    if (held[v] < Math.Max(3f, biggest * MinorEdge))
                        for (int i = 0; i < n; i++) if (own[i] == v) Reach[i] = false;

            for (int v = 0; v < _turns.Count; v++) Slice(v);
            /* A side with no work on it will never be asked for. */
            for (int v = _turns.Count - 1; v >= 0; v--)
                if (!Segments.Exists(delegate(WhetSegment s) { return s.Turn == v; }))
                {
                    // Iterating downward keeps indices valid. Later segments' Turn is decremented
                    // to keep pointing at the same side. _mirror is keyed by turn number, so it
                    // needs no change.
                    _turns.RemoveAt(v);
                    foreach (WhetSegment s in Segments) if (s.Turn > v) s.Turn--;
                }
            if (_turns.Count == 0) _turns.Add(1);
            // Index is the position in Segments, which scratch marks and events refer to.
            for (int i = 0; i < Segments.Count; i++) Segments[i].Index = i;
        }

        void Slice(int edge)
        {
            int turn = _turns[edge];
            bool mirror = _mirror[turn & 3];
            List<int> mine = new List<int>();
            float lo = float.MaxValue, hi = float.MinValue;
            // Takes reachable pixels facing down at this turn whose first owning side is this one,
            // and records their laid-out X span.
            for (int i = 0; i < Keen.Length; i++)
                if (Reach[i] && Turned(Blade.Facing[i], turn).Y == 1 && Owned(i) is int o && (o < 0 || o == edge))
                {
                    Px p = Laid(Blade, turn, mirror, Blade.Edge[i].X, Blade.Edge[i].Y);
                    mine.Add(i); lo = Math.Min(lo, p.X); hi = Math.Max(hi, p.X + 1);
                }
            if (mine.Count == 0) return;

            // About one segment per SegmentLength, clamped to 1..4. Example: span 20 gives
            // round(2.67) = 3 segments of width 6.67; span 30 gives 4.
            int count = Math.Max(1, Math.Min(MostSegments, (int)Math.Round((hi - lo) / SegmentLength)));
            float width = (hi - lo) / count;
            for (int k = 0; k < count; k++)
            {
                float u0 = lo + k * width, u1 = lo + (k + 1) * width;
                List<int> px = new List<int>();
                foreach (int i in mine)
                {
                    Px p = Laid(Blade, turn, mirror, Blade.Edge[i].X, Blade.Edge[i].Y);
                    float u = p.X + 0.5f;
                    // A pixel's centre goes to the segment holding it in [u0, u1); the last
                    // segment also takes centres at or past u1. Empty bands are skipped, so a side
                    // can end up with fewer segments than count.
                    if (u < u0 || u >= u1 && k != count - 1) continue;
                    px.Add(i);
                }
                if (px.Count == 0) continue;
                WhetSegment s = new WhetSegment { Turn = edge, Pixels = px.ToArray(), U0 = u0, U1 = u1 };
                Shape(s, turn, mirror);
                Segments.Add(s);
            }
        }

        /// <summary>
        /// First side in _turns order whose turn makes the pixel face down, or -1.
        /// </summary>
        int Owned(int i)
        {
            for (int t = 0; t < _turns.Count; t++)
                if (Turned(Blade.Facing[i], _turns[t]).Y == 1) return t;
            return -1;
        }

        void Shape(WhetSegment s, int turn, bool mirror)
        {
            Dictionary<int, float> cut = new Dictionary<int, float>();
            foreach (int i in s.Pixels)
            {
                Px p = Laid(Blade, turn, mirror, Blade.Edge[i].X, Blade.Edge[i].Y);
                // Per laid column, keeps the deepest row below the edge, one further where Lip is
                // set.
                float to = p.Y + 1 + (Lip[i] ? 1 : 0);
                float cur;
                if (!cut.TryGetValue(p.X, out cur) || to > cur) cut[p.X] = to;
            }
            /* Least squares over the columns the stroke covers: one straight line
             * wants a single shape, not the ragged profile of where it sits. */
            float sx = 0, sy = 0, sxx = 0, sxy = 0; int n = 0;
            foreach (var kv in cut)
            {
                float x = kv.Key + 0.5f, y = kv.Value;
                sx += x; sy += y; sxx += x * x; sxy += x * y; n++;
            }
            // Slope of cut depth against column centre; zero for a single column or a degenerate
            // fit. Slice never passes an empty segment, so n is at least 1.
            float angle = n > 1 && Math.Abs(n * sxx - sx * sx) > 1e-4f ? (n * sxy - sx * sy) / (n * sxx - sx * sx) : 0f;
            s.U = sx / n;
            /* Where the blade comes to the line of its own stroke. */
            float at = float.MinValue;
            foreach (var kv in cut)
                if (Math.Abs(kv.Key + 0.5f - s.U) <= 2f) at = Math.Max(at, kv.Value);
            // Falls back to the mean depth when no column lies within 2 of U.
            s.V = at > float.MinValue ? at : sy / n;

            // Example: slope -0.5 gives lean 26.6 degrees and follow 0.45*lean clamped to 6.
            // Coarse is then 10+6+wobble (wobble within ±1.25), and fine 19+wobble is clamped to
            // 18.
            float lean = (float)(Math.Atan(-angle) * 180.0 / Math.PI);
            float wobble = ((float)_rng.NextDouble() - 0.5f) * TrueBand;
            float follow = Math.Max(-3f, Math.Min(6f, lean * 0.45f));
            s.CoarseAngle = Math.Max(LeastAngle, Math.Min(MostAngle, CoarseBase + follow + wobble));
            s.FineAngle = Math.Max(LeastAngle, Math.Min(MostAngle, FineBase + follow + wobble));
        }

        public float AngleOf(WhetSegment s) { return FineUp ? s.FineAngle : s.CoarseAngle; }

        /// <summary>Skill widens every timing window and angle band.</summary>
        float Wide { get { return 1f + Skill / 200f; } }

        /// <summary>
        /// Example: target 13, skill 0. Tilt 15 is True, 17 is Close, 19 is Steep, 7 is Flat. With
        /// no segment every tilt counts as True.
        /// </summary>
        public StrokeAngle AngleAt(float tilt)
        {
            float a = Target;
            if (float.IsNaN(a)) return StrokeAngle.True;
            float off = tilt - a;
            if (Math.Abs(off) <= TrueBand * Wide) return StrokeAngle.True;
            if (Math.Abs(off) <= CloseBand * Wide) return StrokeAngle.Close;
            return off > 0f ? StrokeAngle.Steep : StrokeAngle.Flat;
        }
        public float TrueWithin { get { return TrueBand * Wide; } }
        public float CloseWithin { get { return CloseBand * Wide; } }

        /// <summary>How finely a stroke leaves a section: timing first, the angle the shoulder.</summary>
        public static float FinishOf(StrokeTiming timing, StrokeAngle angle)
        {
            // Rough or skid timing gives FinishRough whatever the angle. Close drops Clean to Good
            // and Good to Fair.
            bool shoulder = angle == StrokeAngle.Close;
            switch (timing)
            {
                case StrokeTiming.Clean: return shoulder ? FinishGood : FinishClean;
                case StrokeTiming.Good: return shoulder ? FinishFair : FinishGood;
                default: return FinishRough;
            }
        }

        /// <summary>
        /// The outer Max keeps the top from falling below the lower of the coarse and fine tops.
        /// Example: CoarseTop 0.72, FineTop 0.95, Finish 0.93 gives max(0.72, 0.8835) = 0.8835.
        /// </summary>
        public float TopOf(WhetSegment s) { return Math.Max(Math.Min(CoarseTop, FineTop), FineTop * s.Finish); }

        float Mean()
        {
            float acc = 0; int n = 0;
            for (int i = 0; i < Keen.Length; i++) if (Reach[i]) { acc += Keen[i]; n++; }
            // Reachable pixels only; 0 when none are reachable.
            return n > 0 ? acc / n : 0f;
        }
        static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }

        public bool Wants(WhetSegment s, WhetStage stage)
        {
            if (stage == WhetStage.Done) return false;
            float top = TopOf(s);
            // Whetstone work ends once Honed hits the limit. Before that it continues while any
            // unnicked pixel sits more than SkidLoss below top, or a scratch remains.
            if (Mode == WhetMode.Whetstone)
            {
                if (s.Honed >= WhetstoneStrokes) return false;
                foreach (int i in s.Pixels) if (Keen[i] >= Nicked && Keen[i] < top - SkidLoss) return true;
                return s.Scratches > 0;
            }
            if (stage == WhetStage.Coarse)
            {
                // The SkidLoss margin treats a pixel within 0.02 of its cap as done, so one skid's
                // loss does not reopen work.
                foreach (int i in s.Pixels) if (Burnt[i] || Keen[i] < CoarseTop - SkidLoss) return true;
                return false;
            }
            /* Fine work goes on while a scratch is left or a section sits below its top. */
            if (s.Scratches > 0) return true;
            // Pixels below Nicked do not keep fine work going; only NicksLeft sends them back to
            // coarse.
            foreach (int i in s.Pixels) if (Keen[i] >= Nicked && Keen[i] < top - SkidLoss) return true;
            return false;
        }

        public float Progress(WhetSegment s)
        {
            float acc = 0;
            foreach (int i in s.Pixels)
            {
                float k = Keen[i];
                // Maps Keen up to CoarseTop onto 0..0.5, and CoarseTop..FineTop onto 0.5..1.
                // Example: tops 0.72 and 0.92 with k = 0.82 give 0.75. The BurnCost floor avoids
                // dividing by zero when the tops coincide.
                acc += k <= CoarseTop ? 0.5f * Clamp01(k / Math.Max(BurnCost, CoarseTop))
                                      : 0.5f + 0.5f * Clamp01((k - CoarseTop) / Math.Max(BurnCost, FineTop - CoarseTop));
            }
            return s.Pixels.Length == 0 ? 1f : acc / s.Pixels.Length;
        }

        public float KeenOf(WhetSegment s)
        {
            float acc = 0;
            foreach (int i in s.Pixels) acc += Keen[i];
            return s.Pixels.Length == 0 ? 0f : acc / s.Pixels.Length;
        }

        public bool NickedIn(WhetSegment s)
        {
            foreach (int i in s.Pixels) if (Keen[i] < Nicked) return true;
            return false;
        }

        /// <summary>Strokes to go at the current stage, across every section still on it.</summary>
        public int StrokesLeft()
        {
            if (Stage == WhetStage.Done) return 0;
            int n = 0;
            // Counts only segments on the side currently at the stone.
            foreach (WhetSegment s in Segments) if (s.Turn == Turn) n += StrokesFor(s);
            return n;
        }

        private int StrokesFor(WhetSegment s)
        {
            if (!Wants(s, Stage)) return 0;
            if (Mode == WhetMode.Whetstone) return WhetstoneStrokes - s.Honed;
            float drop = 0f; bool burnt = false;
            // Estimate: worst shortfall below cap, less SkidLoss, divided by the stage gain and
            // rounded up, at least 1. Example: coarse, CoarseTop 0.72, lowest pixel 0.2 gives
            // ceil(0.50/0.36) = 2. Fine also needs at least one stroke per scratch.
            foreach (int i in s.Pixels)
                if (Stage == WhetStage.Coarse) { burnt |= Burnt[i]; drop = Math.Max(drop, CoarseTop - Keen[i]); }
                else if (Keen[i] >= Nicked) drop = Math.Max(drop, TopOf(s) - Keen[i]);
            int n = (int)Math.Ceiling((drop - SkidLoss) / (Stage == WhetStage.Coarse ? CoarseGain : FineGain));
            if (Stage == WhetStage.Fine) n = Math.Max(n, s.Scratches);
            return Math.Max(burnt ? 1 : 0, Math.Max(1, n));
        }

        public double BeatTime(int k) { return StrokeZero + k * (double)Interval; }
        /// <summary>
        /// Count-ins end one beat before StrokeZero. Example: LeadBeats 3 and Interval 0.68 put
        /// counts at -2.04, -1.36 and -0.68 seconds.
        /// </summary>
        public double CountTime(int k) { return StrokeZero - (LeadBeats - k) * (double)Interval; }
        public bool Used(int k) { return _used.Contains(k); }
        public int NextBeat
        {
            get
            {
                if (Phase != WhetPhase.Strokes && Phase != WhetPhase.Lead) return -1;
                // First beat whose late rough edge has not passed, skipping claimed beats. Returns
                // -1 outside Lead and Strokes.
                int k = Math.Max(0, (int)Math.Ceiling((Clock - StrokeZero - RoughWindow * Wide) / Interval));
                while (_used.Contains(k)) k++;
                return k;
            }
        }

        void Begin(bool firstTime = false)
        {
            if (Stage == WhetStage.Done) { Finish(); return; }
            if (!PickSegment()) { EdgeDone(); return; }
            LeadBeats = firstTime ? 3 : 2;
            Enter(WhetPhase.Lead);
            // The first count lands 0.25 s after Begin. Example: a first coarse start puts beat 0
            // at 0.25 + 3*0.68 = 2.29 s ahead.
            StrokeZero = Clock + 0.25 + LeadBeats * Interval;
            _used.Clear();
            _beatsSeen = _missedTo = _countsSeen = 0;
        }

        void Enter(WhetPhase phase) { Phase = phase; PhaseAt = Clock; }

        /// <summary>Work on the side already to the stone first: turning is two stuttered
        /// places, so it never happens while a section still has use of the angle before it.</summary>
        bool PickSegment()
        {
            // Keeps the current segment when it is still on this side. It resumes at or after that
            // index and wraps to the first wanting segment only when nothing later wants work.
            int keep = Segment >= 0 && Segments[Segment].Turn == Turn ? Segment : -1;
            int first = -1;
            for (int i = 0; i < Segments.Count; i++)
            {
                WhetSegment s = Segments[i];
                if (s.Turn != Turn || !Wants(s, Stage)) continue;
                if (first < 0) first = i;
                if (i >= keep) { Segment = i; return true; }
            }
            Segment = first;
            return first >= 0;
        }

        void EdgeDone()
        {
            /* One side after another, so the turn is a second sweep, not a return journey. */
            for (int k = 1; k <= _turns.Count; k++)
            {
                // Walks the other sides in order after the current one and wraps. The first with
                // work starts a Turning phase, which Step ends with Begin after TurnSeconds.
                int edge = (Turn + k) % _turns.Count;
                if (edge == Turn) break;
                if (!Segments.Exists(delegate(WhetSegment s) { return s.Turn == edge && Wants(s, Stage); }))
                    continue;
                Turn = edge; Segment = -1; Enter(WhetPhase.Turning);
                Events.Add(new WhetEvent { Kind = WhetEventKind.Turned, A = edge, Segment = -1 });
                return;
            }
            Segment = -1;
            Events.Add(new WhetEvent { Kind = WhetEventKind.StageDone, A = (int)Stage, Segment = -1 });
            // Coarse always waits for a flip, and bench mode also waits when nicks or burns
            // remain. Step has no case for AwaitFlip, so nothing moves until Flip is called.
            if (Stage == WhetStage.Coarse || (Mode == WhetMode.Bench && NicksLeft)) { Enter(WhetPhase.AwaitFlip); return; }
            Finish();
        }

        void Finish()
        {
            // Finish can be reached twice through Begin, so the guard keeps a single Done event.
            if (Phase == WhetPhase.Done) return;
            Stage = WhetStage.Done; Segment = -1;
            Enter(WhetPhase.Done);
            Events.Add(new WhetEvent { Kind = WhetEventKind.Done, Segment = -1 });
        }

        public void AimAt(float degrees) { Aim = Math.Max(0f, Math.Min(MaxTilt, degrees)); }

        public void Step(float dt)
        {
            if (dt <= 0f) return;
            Clock += dt;
            // Exponential easing gives the same approach at any frame rate. A zero or negative dt
            // changes nothing.
            Tilt += (Aim - Tilt) * (1f - (float)Math.Exp(-Follow * dt));
            switch (Phase)
            {
                case WhetPhase.Lead:
                case WhetPhase.Strokes:
                    Beats();
                    break;
                case WhetPhase.Turning:
                    if (Clock - PhaseAt >= TurnSeconds) Begin();
                    break;
                case WhetPhase.Flipping:
                    if (Clock - PhaseAt >= FlipSeconds) { Events.Add(new WhetEvent { Kind = WhetEventKind.Flipped, A = FineUp ? 1 : 0, Segment = -1 }); Begin(); }
                    break;
            }
        }

        void Beats()
        {
            while (_countsSeen < LeadBeats && Clock >= CountTime(_countsSeen))
            { Events.Add(new WhetEvent { Kind = WhetEventKind.Count, A = _countsSeen, Segment = Segment }); _countsSeen++; }
            // Strokes open as soon as beat 0's rough window opens, so an early press on it still
            // counts.
            if (Phase == WhetPhase.Lead && Clock >= StrokeZero - RoughWindow * Wide) Enter(WhetPhase.Strokes);
            while (Clock >= BeatTime(_beatsSeen))
            { Events.Add(new WhetEvent { Kind = WhetEventKind.Beat, A = _beatsSeen, Segment = Segment }); _beatsSeen++; }
            /* Judged with the held reaction's allowance, so a slow input is not a miss. */
            while (Clock - Lag - 0.05f > BeatTime(_missedTo) + RoughWindow * Wide)
            {
                if (!_used.Contains(_missedTo)) { Missed++; Events.Add(new WhetEvent { Kind = WhetEventKind.Missed, A = _missedTo, Segment = Segment }); }
                _missedTo++;
            }
        }

        /// <summary><param name="back">How many seconds in the past the stroke was felt,
        /// when a held reaction says it was meant to have happened then.</param></summary>
        public bool Stroke(out WhetEvent judged, float back)
        {
            judged = default(WhetEvent);
            // Presses during the lead-in, turns and flips return false and change nothing.
            if (Phase != WhetPhase.Strokes || Segment < 0) return false;
            WhetSegment s = Segments[Segment];
            double at = Clock - Math.Max(0f, back);
            // Nearest beat, never below 0. Example: Interval 0.58 and at 1.25 s after StrokeZero
            // gives k = 2 at 1.16 s. The off of +0.09 is Good, not Clean, at Wide 1.
            int k = Math.Max(0, (int)Math.Round((at - StrokeZero) / Interval));
            float off = (float)(at - BeatTime(k));
            float gap = Math.Abs(off);
            float w = Wide;
            // A second press on an already claimed beat is a Skid. Only non-skid strokes claim a
            // beat.
            StrokeTiming timing = _used.Contains(k) ? StrokeTiming.Skid
                                : gap <= CleanWindow * w ? StrokeTiming.Clean
                                : gap <= GoodWindow * w ? StrokeTiming.Good
                                : gap <= RoughWindow * w ? StrokeTiming.Rough
                                : StrokeTiming.Skid;
            StrokeAngle aim = AngleAt(Tilt);
            if (timing != StrokeTiming.Skid) _used.Add(k);
            Strokes++;
            float before = KeenOf(s);
            // Skids cost Keen only on fine work; coarse skids leave just a deep scratch.
            bool fine = FineUp || Mode == WhetMode.Whetstone;

            switch (timing)
            {
                case StrokeTiming.Clean: Clean++; break;
                case StrokeTiming.Good: Good++; break;
                case StrokeTiming.Rough: Rough++; break;
                default: Skids++; break;
            }
            if (timing == StrokeTiming.Skid)
            {
                Scratch(s, true);
                if (fine) Lose(s, SkidLoss);
            }
            else if (aim == StrokeAngle.Steep)
            {
                /* The wrong side of true carries weight, so the blade pivots back onto
                 * its heel; only the moved section feels it. */
                Steep++;
                // Steep strokes give no gain and no finish change.
                Lose(s, SteepLoss);
            }
            else if (aim == StrokeAngle.Flat)
            {
                /* Flat turns onto the heel at the edge -- the scratch there is the blade
                 * landing point down, not the stone biting true. */
                Flat++;
                Scratch(s, false);
            }
            else
            {
                // Strength: Clean 1, Good 0.8, Rough 0.45, times 0.55 when Close. Example: Good
                // and Close give 0.44.
                float f = timing == StrokeTiming.Clean ? 1f : timing == StrokeTiming.Good ? 0.8f : 0.45f;
                f *= aim == StrokeAngle.True ? 1f : 0.55f;
                if (timing == StrokeTiming.Rough) Scratch(s, false);
                // Only fine strokes set Finish, so the last fine stroke decides the segment's top.
                if (fine) s.Finish = FinishOf(timing, aim);
                // Rough strokes scratch and cannot polish a scratch away.
                Bite(s, f, fine, timing != StrokeTiming.Rough);
            }
            // Steep and flat strokes also use up a whetstone segment's strokes.
            if (Mode == WhetMode.Whetstone && timing != StrokeTiming.Skid) s.Honed++;

            Overall = Mean();
            // Gain is the change in the segment's mean Keen and can be negative.
            judged = new WhetEvent { Kind = WhetEventKind.Stroke, Segment = Segment, Timing = timing, Angle = aim, Off = off, Gain = KeenOf(s) - before };
            Events.Add(judged);

            // When the segment is done, the next one on this side comes first; only when none
            // wants work does EdgeDone turn the blade or end the stage.
            if (!Wants(s, Stage))
            {
                Events.Add(new WhetEvent { Kind = WhetEventKind.SegmentDone, Segment = Segment });
                if (!PickSegment()) EdgeDone();
            }
            return true;
        }
        public bool Stroke(out WhetEvent judged) { return Stroke(out judged, 0f); }
        public bool Stroke() { WhetEvent unused; return Stroke(out unused, 0f); }

        void Bite(WhetSegment s, float f, bool fine, bool polish)
        {
            if (!fine)
            {
                int cleared = 0;
                foreach (int i in s.Pixels)
                {
                    // Burns clear only at strength 0.5 or more, which rules out Good+Close (0.44)
                    // and Rough. Each cleared pixel costs BurnCost of Metal.
                    if (Burnt[i] && f >= 0.5f) { Burnt[i] = false; Metal = Math.Max(0f, Metal - BurnCost); cleared++; }
                    float top = Burnt[i] ? Math.Min(Nicked - 0.03f, CoarseTop) : CoarseTop;
                    // Raises by up to CoarseGain*f to the cap but never lowers. Example: Keen 0.3
                    // at f 0.8 becomes 0.588.
                    Keen[i] = Math.Max(Keen[i], Math.Min(top, Keen[i] + CoarseGain * f));
                }
                if (cleared > 0) Events.Add(new WhetEvent { Kind = WhetEventKind.BurnCleared, Segment = s.Index, A = cleared });
            }
            else
            {
                if (polish && s.Scratches > 0) Polish(s);
                float gain = Mode == WhetMode.Whetstone ? WhetstoneGain : FineGain;
                float top = TopOf(s);
                foreach (int i in s.Pixels)
                {
                    float t = Burnt[i] ? Math.Min(Nicked - 0.03f, FineTop) : top;
                    // Nicked pixels creep up by NickGain*f. Pixels above the cap come down by
                    // NickGain to it, which is how a lowered Finish pulls Keen back. Example: Keen
                    // 0.9 with top 0.88 drops to 0.88. A burnt pixel above its cap is left as it
                    // is.
                    if (Keen[i] < Nicked) Keen[i] = Math.Min(Math.Max(Keen[i], t), Keen[i] + NickGain * f);
                    else if (Keen[i] < t) Keen[i] = Math.Min(t, Keen[i] + gain * f);
                    else if (!Burnt[i]) Keen[i] = Math.Max(t, Keen[i] - NickGain);
                }
            }
        }

        void Lose(WhetSegment s, float amount)
        {
            // Keen never goes below 0.
            foreach (int i in s.Pixels) Keen[i] = Math.Max(0f, Keen[i] - amount);
        }

        void Scratch(WhetSegment s, bool deep)
        {
            // Each segment holds at most six scratches, and further ones leave no mark.
            if (s.Scratches >= 6) return;
            s.Scratches++;
            Marks.Add(new WhetScratch
            {
                Segment = s.Index,
                Along = GoodWindow + (float)_rng.NextDouble() * FlipSeconds,
                Up = 1.5f + (float)_rng.NextDouble() * TrueBand,
                Length = deep ? 4.5f + (float)_rng.NextDouble() * 2f : 3f + (float)_rng.NextDouble() * 1.5f,
                Deep = deep,
                At = Clock
            });
        }

        void Polish(WhetSegment s)
        {
            int mark = -1;
            for (int i = 0; i < Marks.Count; i++)
                if (Marks[i].Segment == s.Index && (mark < 0 || (Marks[mark].Deep && !Marks[i].Deep))) mark = i;
            if (mark >= 0) Marks.RemoveAt(mark);
            s.Scratches = Math.Max(0, s.Scratches - 1);
        }

        /// <summary>Turns the stone to its other face; a whetstone has only the one.</summary>
        public bool Flip()
        {
            // Also accepted mid-stroke. Step emits Flipped after FlipSeconds and Begin restarts
            // with a two-beat lead-in.
            if (Mode == WhetMode.Whetstone || Phase == WhetPhase.Flipping || Phase == WhetPhase.Done) return false;
            FineUp = !FineUp;
            Stage = FineUp ? WhetStage.Fine : WhetStage.Coarse;
            Enter(WhetPhase.Flipping);
            return true;
        }

        public static bool Plausible(float before, float after, float seconds, float keenCap, out string why)
        {
            why = null;
            if (after > keenCap + 0.001f) why = "keener than the blade allows";
            else if (after - before > 0.12f * seconds + 0.08f) why = "too quick";
            return why == null;
        }
    }
}
