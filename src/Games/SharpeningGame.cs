/*
 * Runs a whetstone rhythm game on top of a WhetSim. Each Step takes hands from the autopilot or
 * from the player's input, pushes the aim into the sim and advances it. It then drains the sim's
 * event list in Heard, which turns events into sounds, flashes, motes and note-track marks, and
 * Animate moves the springs and particles. Paint reads that animated state, rebuilds the laid
 * blade and packs everything into one WhetArt.View for drawing. Heard clears the sim's events
 * every Step, so each event gets feedback exactly once, and Finish raises Finished at most once.
 */
using System;
using System.Collections.Generic;
using RP.Sharpening;
using static Games.WeaponEdges;

namespace Games
{
    /// <summary>
    /// A whetstone mini-game: after a counted lead-in the player holds the blade at the target tilt and
    /// strokes on each beat. Every stroke is graded on its timing and its angle, and the edge keens or
    /// scratches accordingly.
    /// </summary>
    public sealed class SharpeningGame : IPixelGame
    {
        /// <summary>When set, <see cref="Pilot"/> drives the tilt, the strokes, the flip and leaving.</summary>
        public bool Autopilot;

        /// <summary>The autopilot's hands, seeded from the game's seed.</summary>
        public readonly WhetAutopilot Pilot;

        /// <summary>Asked for the current input device's captions every paint; null keeps <see cref="Caps"/>.</summary>
        public Func<WhetCaps> CapsFrom;

        /// <summary>The heading shown over the stage.</summary>
        public string Title;

        /// <summary>
        /// Aim change per mouse-wheel notch, in the same 0 to 24 units that Hands clamps _aim to.
        /// </summary>
        private const float WheelStep = 0.75f;
        /// <summary>
        /// Seconds after the game starts during which the player's strokes and flips are ignored;
        /// also the ceiling Latency clamps the sim's lag to.
        /// </summary>
        private const float Deaf = 0.3f;
        /// <summary>
        /// Length of a stroke's forward shove in Paint, and how long a perfect stroke pauses at
        /// full shove.
        /// </summary>
        private const float ShoveSeconds = 0.07f;
        /// <summary>
        /// Seconds the blade takes to slide back after the shove.
        /// </summary>
        private const float BackSeconds = 0.26f;

        private readonly RP.Sharpening.WhetSim _sim;
        private readonly WeaponEdges.Blade _blade;
        private readonly System.Random _random;
        /// <summary>
        /// Overall sharpness at construction, reported as the "was" figure in Results.
        /// </summary>
        private readonly float _before;
        private readonly int _scale;
        /// <summary>
        /// Set when the blade name contains "axe" in any case or is exactly "Hatchet" or
        /// "Bardiche"; only handed on to the view.
        /// </summary>
        private readonly bool _axe;

        /// <summary>How many px the blade is raised off the stone when it is lifted.</summary>
        private readonly int _lift;

        /// <summary>
        /// Passed by reference to WhetArt.Paint every frame, so whatever that call keeps there
        /// survives between paints.
        /// </summary>
        private UI.Pixel.PixelPaint _kept;

        /// <summary>
        /// True after the pointer moves over the stage; any lift or steer input clears it, which
        /// returns aiming to the keys or pad and hides the pointer in the view.
        /// </summary>
        bool _mouse;
        /// <summary>
        /// Seconds the lift input has been held, used to ramp the tilt rate.
        /// </summary>
        float _held;
        /// <summary>
        /// Blade position in blade units (along, across) that Paint converts to pixels; _u is a
        /// spring with velocity _uSpeed, chasing the active segment.
        /// </summary>
        float _u, _v, _uSpeed;
        /// <summary>
        /// _strokeLen is how far the current stroke shoves the blade; _hold is the pause left at
        /// full shove.
        /// </summary>
        float _strokeLen, _hold;
        /// <summary>
        /// Vertical wobble spring kicked by perfect strokes and skids; Paint clamps it to two
        /// pixels either way.
        /// </summary>
        float _bounce, _bounceSpeed;
        /// <summary>
        /// Seconds since the game began, summed from the clamped dt; compared with Deaf.
        /// </summary>
        float _t;
        /// <summary>
        /// Beat flash, set to 1 on each count or beat and fading to 0 in 0.2 s.
        /// </summary>
        private float _pulse;
        /// <summary>
        /// Coarse-stone slurry from 0 to 1, raised by coarse strokes and cleared when the stone is
        /// flipped.
        /// </summary>
        float _muck;
        /// <summary>
        /// Stroke flash, set to 1 and fading in about 0.29 s.
        /// </summary>
        float _hit;
        /// <summary>
        /// The latency a stroke is backdated by: half a frame plus the sim's lag.
        /// </summary>
        float _back;
        UI.Pixel.WhetArt.Flash _hitKind;
        /// <summary>
        /// Count of consecutive perfect strokes; any other stroke or a missed beat resets it.
        /// </summary>
        int _streak;
        /// <summary>
        /// Live motes sit packed in _motes[0.._moteCount).
        /// </summary>
        int _moteCount;
        private string _edgeText, _streakText;
        private string _stage;
        /// <summary>
        /// Summary lines for the end screen, built once when the Done event arrives.
        /// </summary>
        private string[] _result;

        public readonly RP.Boards.Cues Cues = new RP.Boards.Cues();
        public RP.Sharpening.WhetCaps Caps = RP.Sharpening.WhetCaps.Keyboard;

        private readonly UI.Pixel.WhetArt.LaidBlade _laid = new UI.Pixel.WhetArt.LaidBlade();
        /// <summary>
        /// Tilt the player steers, kept within 0 to 24 by Hands and pushed to the sim each Step.
        /// </summary>
        float _aim = 3f;
        /// <summary>
        /// Last pointer position; (-1, -1) means the pointer is off the stage.
        /// </summary>
        UnityEngine.Vector2Int _pointer = new UnityEngine.Vector2Int(-1, -1);
        /// <summary>
        /// Seconds since the last stroke; starting at 9 is past ShoveSeconds plus BackSeconds, so
        /// no shove is drawn before the first stroke.
        /// </summary>
        float _strokeT = 9f;
        /// <summary>
        /// The edge being drawn, which trails the sim's turn by 0.3 s while the blade turns over.
        /// </summary>
        int _shownEdge = -1;
        /// <summary>
        /// Seconds since the game reached Done, -1 before that; Step refuses to leave until it
        /// passes 0.4.
        /// </summary>
        float _doneT = -1f;
        /// <summary>
        /// Glint timer and the segment span it sweeps; starting at 9 makes the glint strength 0
        /// until a fine stroke resets it.
        /// </summary>
        float _glintT = 9f, _glintU0, _glintU1;
        /// <summary>
        /// Index into _chips of the hovered chip, or -1.
        /// </summary>
        int _hover = -1;

        /// <summary>
        /// Chip hit rectangles, refilled by WhetArt.Lay in both Hands and Paint.
        /// </summary>
        private readonly List<(UnityEngine.RectInt, UI.Pixel.WhetArt.Chip)> _chips = new List<(UnityEngine.RectInt, UI.Pixel.WhetArt.Chip)>();
        /// <summary>
        /// Fixed pool of 160 motes; Burst and Splash stop adding once it is full instead of growing
        /// it.
        /// </summary>
        private readonly UI.Pixel.WhetArt.Mote[] _motes = new UI.Pixel.WhetArt.Mote[16 * 10];
        private readonly List<UI.Pixel.WhetArt.Pop> _pops = new List<UI.Pixel.WhetArt.Pop>();
        private readonly List<UI.Pixel.WhetArt.Note> _notes = new List<UI.Pixel.WhetArt.Note>();
        /// <summary>
        /// Note-track history as (sim clock, kind): kinds 2 to 5 grade strokes from clean to skid,
        /// and 6 marks a missed beat; entries are dropped 4 s later.
        /// </summary>
        private readonly List<(double, byte)> _gone = new List<(double, byte)>();

        /// <summary>
        /// Buffers reused by SegmentsShown and replaced only when the shown edge's segment count
        /// changes.
        /// </summary>
        private float[] _segDone = new float[0];
        private int[] _segMarks = new int[0];
        /// <summary>
        /// The values the cached edge and streak strings were built for; -1 forces the first build.
        /// </summary>
        private int _edgeShown = -1;
        private int _streakShown = -1;

        /// <summary>
        /// Boxed once, so the cache stores shared objects; the weak table lets an entry go when its
        /// blade is no longer referenced.
        /// </summary>
        static readonly object Yes = true, No = false;
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WeaponEdges.Blade, object> Grindables =
            new System.Runtime.CompilerServices.ConditionalWeakTable<WeaponEdges.Blade, object>();

        /// <summary>
        /// Stage size in pixels; the fixed coordinates below, such as centre x 160, edge line y 90
        /// and the click limit y 182, are in this space.
        /// </summary>
        public int Width => 320;
        public int Height => 200;

        public bool Done { get; private set; }

        public bool UsesMouse => true;

        /// <summary>The deaf window, in seconds, clamped to at most <see cref="Deaf"/>.</summary>
        public float Latency { get => _sim.Lag; set => _sim.Lag = UnityEngine.Mathf.Clamp(value, 0f, Deaf); }

        public float[] Keen => _sim.Keen;
        public bool[] Burnt => _sim.Burnt;
        public float Overall => _sim.Overall;

        public float Metal => _sim.Metal;

        public WeaponEdges.Blade Blade => _blade;

        public WhetSim Sim => _sim;

        public int Scale => _scale;

        /// <summary>The last stroke the edge met.</summary>
        public RP.Sharpening.WhetEvent LastStroke { get; private set; }

        /// <summary>Raised once when the game ends.</summary>
        public event Action<SharpeningGame> Finished;

        /// <summary>Whether the blade can be worked at all; cached per blade.</summary>
        public static bool Grindable(Blade blade)
        {
            // A null blade is reported as not grindable and is never cached.
            if (blade == null)
                return false;
            // The first query for a blade asks WhetSim.Grindable about its shape and stores the
            // answer; later queries for the same blade reuse it.
            if (!Grindables.TryGetValue(blade, out object grindable))
            {
                grindable = WhetSim.Grindable(blade.Shape) ? Yes : No;
                Grindables.Add(blade, grindable);
            }
            return (bool)grindable;
        }

        /// <summary>
        /// Builds the sim from the blade's shape and its stored edge state, then derives every
        /// other piece of state from that sim. The sim must exist before ScaleFor, Settle and the
        /// first Build, because all three read it.
        /// </summary>
        public SharpeningGame(Blade blade, float sharpness, float[] keen, bool[] burnt, int seed, int quality = 100,
            int skill = 0, float metal = 1f, WhetMode mode = WhetMode.Bench, string title = null)
        {
            _blade = blade;
            _sim = new WhetSim(blade.Shape, sharpness, keen, burnt, seed, quality, skill, metal, mode);
            // The sim, the mote and pitch Random, and the autopilot all come from one seed; this
            // one is XOR-mixed with a constant first.
            _random = new System.Random(seed ^ 24301);
            // In the default unchecked context a negative product sign-extends into a large ulong
            // rather than throwing.
            Pilot = new WhetAutopilot((ulong)(seed * 31 + 7));
            _before = _sim.Overall;
            // The drawn edge starts on the sim's current turn, so Settle and the first Build use
            // that edge.
            _shownEdge = _sim.Turn;
            Title = string.IsNullOrEmpty(title) ? Spaced(blade.Name) : title;
            string name = blade.Name ?? "";
            _axe = name.IndexOf("axe", StringComparison.OrdinalIgnoreCase) >= 0 || name == "Hatchet" || name == "Bardiche";
            // Also yields _lift, the height the blade is raised to when it comes off the stone.
            _scale = ScaleFor(blade, _sim, out _lift);
            // Puts _u and _v on their targets, so the springs start at rest instead of sliding in.
            Settle();
            _laid.Build(_blade, _sim, _shownEdge, _scale);
        }

        /// <summary>"LongSword" reads "Long sword".</summary>
        private static string Spaced(string name)
        {
            // A space goes in only where a capital follows a lower-case letter, so runs of
            // capitals stay joined: "ABCSword" reads "ABCSword", while "ShortBlade" reads "Short
            // blade".
            if (string.IsNullOrEmpty(name))
                return "";
            var text = new System.Text.StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (i > 0 && char.IsUpper(ch) && char.IsLower(name[i - 1]))
                    text.Append(' ').Append(char.ToLowerInvariant(ch));
                else
                    text.Append(ch);
            }
            return text.ToString();
        }

        /// <summary>The pixel scale the blade is laid at: 3 where every edge fits the stage, else 2.</summary>
        private static int ScaleFor(Blade blade, WhetSim sim, out int lift)
        {
            // Over every edge, measures the widest laid extent and how many rows the blade reaches
            // above and below each segment's edge row V. Scale 3 needs width within 280 px, above
            // within 48 px and below within 24 px. Lift is whatever headroom is left, capped at
            // 10. For example, above 14 at scale 3 uses 42 px and gives lift 6. Above 20 fails at
            // scale 3 (60 > 48), so scale 2 uses 40 px and gives lift 8.
            float[] shown = UI.Pixel.WhetArt.LaidBlade.Shown(blade, sim);
            int above = 1;
            int below = 0;
            int width = 1;
            for (int turn = 0; turn < sim.Turns; turn++)
            {
                UnityEngine.RectInt extent = UI.Pixel.WhetArt.LaidBlade.Extent(blade, sim, turn, shown);
                width = UnityEngine.Mathf.Max(width, extent.width);
                foreach (WhetSegment segment in sim.Segments)
                {
                    if (segment.Turn == turn)
                    {
                        // V minus the extent's top is how many rows the blade stands above this
                        // segment's edge line.
                        above = UnityEngine.Mathf.Max(above, UnityEngine.Mathf.CeilToInt(segment.V - extent.y));
                        below = UnityEngine.Mathf.Max(below, UnityEngine.Mathf.CeilToInt(extent.yMax - segment.V));
                    }
                }
            }
            const int headroom = 48;
            int scale = width * 3 <= 280 && above * 3 <= headroom && below * 3 <= 24 ? 3 : 2;
            lift = UnityEngine.Mathf.Clamp(headroom - above * scale, 0, 10);
            return scale;
        }

        /// <summary>
        /// Snaps the blade onto the active segment, or onto the middle of the shown edge when the
        /// sim reports no segment (-1).
        /// </summary>
        private void Settle()
        {
            if (_sim.Segment < 0)
            {
                Middle(out _u, out _v);
                return;
            }
            WhetSegment segment = _sim.Segments[_sim.Segment];
            _u = segment.U;
            _v = segment.V;
        }

        /// <summary>
        /// Order matters. Aim is set before the sim steps so this frame's tilt counts, events are
        /// heard after the step so this frame's strokes get feedback, and cues are flushed last so
        /// the sounds of the whole step go out together.
        /// </summary>
        public void Step(float dt, in GameInput input)
        {
            if (Done)
                return;
            // A stalled frame advances the sim and springs by at most 0.1 s.
            dt = UnityEngine.Mathf.Min(dt, 0.1f);
            _t += dt;
            bool stroke = false;
            bool flip = false;
            bool leave = false;
            if (Autopilot)
            {
                WhetHands hands = Pilot.Step(_sim, dt);
                _aim = hands.Aim;
                stroke = hands.Stroke;
                flip = hands.Flip;
                leave = hands.Leave;
            }
            else
            {
                Hands(dt, in input, ref stroke, ref flip, ref leave);
            }
            _sim.AimAt(_aim);
            _sim.Step(dt);
            // After Done, strokes and flips are swallowed and any action means leave. The player
            // can leave only once _doneT passes 0.4, so a stroke pressed on the final beat cannot
            // skip the results. The step in which Done is reached still has _doneT at -1, because
            // the Done event is heard later in this step.
            if (_sim.Phase == WhetPhase.Done)
            {
                if (stroke || leave || flip || !Autopilot && input.Confirm)
                    leave = _doneT > 0.4f || Autopilot;
                stroke = flip = false;
            }
            // The stroke is backdated by this much in the sim, and Stroked uses the same figure to
            // place its mark on the note track.
            _back = dt * 0.5f + _sim.Lag;
            // A refused stroke during the lead-in gets a hint; refusals at other times are silent.
            if (stroke && !_sim.Stroke(out _, _back) && _sim.Phase == WhetPhase.Lead)
                Say("Wait for the beat", UI.Pixel.WhetArt.Dim);
            // The flip sound plays only when the sim accepts the flip.
            if (flip && _sim.Flip())
                Cues.Add("World/Drop/Stone", 0.45f, 0.85f);
            Heard();
            Animate(dt);
            if (leave)
                Finish();
            Cues.Flush();
        }

        void IPixelGame.Step(float dt, in GameInput input) => Step(dt, in input);

        /// <summary>
        /// Reads aim, stroke, flip and leave from the player. Pointer motion sets the tilt directly
        /// from the pointer position. Lift input changes it at a rate that ramps up over time, and
        /// the wheel nudges it. Strokes and flips are muted during the first Deaf seconds, but
        /// leaving is not.
        /// </summary>
        private void Hands(float dt, in GameInput input, ref bool stroke, ref bool flip, ref bool leave)
        {
            // Motion counts only while the pointer is on the stage.
            bool moved = input.Mouse.x >= 0 && input.MouseMoved;
            if (moved)
                _mouse = true;
            if (UnityEngine.Mathf.Abs(input.Lift) > 0.01f || UnityEngine.Mathf.Abs(input.Steer) > 0.01f)
                _mouse = false;
            _pointer = input.Mouse;

            if (_mouse && moved)
            {
                _aim = UI.Pixel.WhetArt.AngleFromPointer(input.Mouse);
                _held = 0f;
            }
            else if (UnityEngine.Mathf.Abs(input.Lift) > 0.05f)
            {
                _held += dt;
                float ramp = UnityEngine.Mathf.Clamp01((_held - 0.18f) / 0.3f);
                float rate = (10f + 26f * ramp) * UnityEngine.Mathf.Pow(UnityEngine.Mathf.Abs(input.Lift), 1.4f);
                _aim = UnityEngine.Mathf.Clamp(_aim - UnityEngine.Mathf.Sign(input.Lift) * rate * dt, 0f, 24f);
            }
            else
            {
                _held = 0f;
            }
            if (input.Wheel != 0)
                _aim = UnityEngine.Mathf.Clamp(_aim + input.Wheel * WheelStep, 0f, 24f);

            bool bench = _sim.Mode == WhetMode.Bench;
            // Chips are laid before hit testing, so clicks are tested against the current layout.
            UI.Pixel.WhetArt.Lay(Caps, bench, _chips);
            UI.Pixel.WhetArt.Chip chip = input.Mouse.x >= 0 ? UI.Pixel.WhetArt.ChipAt(input.Mouse, _chips) : UI.Pixel.WhetArt.Chip.None;
            _hover = Hover(input.Mouse);

            bool deaf = _t < Deaf;
            // A click on the stage above y 182 that misses every chip also counts as a stroke.
            bool onStage = input.Click && chip == UI.Pixel.WhetArt.Chip.None && input.Mouse.y < 182;
            // Confirm strokes unless Enter is among the pressed keys; clicking the Stroke chip
            // strokes too.
            stroke = !deaf && (input.Confirm && !input.Pressed(GameKey.Enter) || onStage
                || input.Click && chip == UI.Pixel.WhetArt.Chip.Stroke);

            // Flip comes from Alt, the right mouse button, Tab unless PadNorth is also pressed, or
            // the Flip chip.
            bool flipped;
            if (deaf)
                flipped = false;
            else if (input.Alt || input.Pressed(GameKey.MouseRight))
                flipped = true;
            else if (input.Pressed(GameKey.Tab) && !input.Pressed(GameKey.PadNorth))
                flipped = true;
            else
                flipped = input.Click && chip == UI.Pixel.WhetArt.Chip.Flip;
            flip = flipped;

            leave = input.Back || input.Click && chip == UI.Pixel.WhetArt.Chip.Back;
        }

        /// <summary>
        /// Returns the first non-empty chip whose rectangle holds the pointer, in _chips order, or
        /// -1 when the pointer is off the stage.
        /// </summary>
        private int Hover(UnityEngine.Vector2Int mouse)
        {
            if (mouse.x < 0)
                return -1;
            for (int i = 0; i < _chips.Count; i++)
            {
                if (_chips[i].Item2 != UI.Pixel.WhetArt.Chip.None && _chips[i].Item1.Contains(mouse))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Turns each sim event into sound and feedback, then clears the list, so events are never
        /// handled twice.
        /// </summary>
        private void Heard()
        {
            foreach (WhetEvent ev in _sim.Events)
            {
                switch (ev.Kind)
                {
                    case WhetEventKind.Count:
                    {
                        // The final count-in beat sounds louder and higher than the rest.
                        bool last = ev.A == _sim.LeadBeats - 1;
                        _pulse = 1f;
                        Cues.Add("World/Drop/Wood", last ? 0.34f : 0.24f, last ? 1.95f : 1.7f);
                        break;
                    }
                    case WhetEventKind.Beat:
                        _pulse = 1f;
                        Cues.Add("World/Drop/Wood", 0.14f, 1.8f);
                        break;
                    case WhetEventKind.Missed:
                        // The miss is drawn at its beat's time with kind 6, and it breaks the
                        // streak.
                        _gone.Add((_sim.BeatTime(ev.A), 6));
                        _streak = 0;
                        break;
                    case WhetEventKind.Stroke:
                        Stroked(in ev);
                        break;
                    case WhetEventKind.SegmentDone:
                        Cues.Add("World/Coins/Clink", 0.22f, 1.7f);
                        break;
                    case WhetEventKind.Turned:
                        _pops.Clear();
                        Cues.Add("World/Weapon/Draw", 0.35f, 1.15f);
                        break;
                    case WhetEventKind.Flipped:
                        // ev.A equal to 1 picks the higher pitch; the flip also splashes the stone
                        // and washes off the slurry.
                        Cues.Add("World/Drop/Stone", 0.4f, ev.A == 1 ? 1.15f : 0.85f);
                        Splash();
                        _muck = 0f;
                        break;
                    case WhetEventKind.StageDone:
                        _pops.Clear();
                        Cues.Add("World/Coins/Clink", 0.3f, 1.25f);
                        break;
                    case WhetEventKind.Done:
                        _doneT = 0f;
                        _result = Results();
                        Cues.Add("World/Weapon/Draw", 0.6f, 1.3f);
                        break;
                    case WhetEventKind.BurnCleared:
                        Say("Burn out", UI.Pixel.WhetArt.Text);
                        break;
                }
            }
            _sim.Events.Clear();
        }

        /// <summary>
        /// Grades one stroke. It first places a mark on the note track, then plays either a skid,
        /// an off-angle response or a timing response, each with its own words, sounds and motes.
        /// </summary>
        private void Stroked(in WhetEvent e)
        {
            LastStroke = e;
            bool fine = _sim.FineUp || _sim.Mode == WhetMode.Whetstone;
            WhetSegment segment = _sim.Segments[e.Segment];
            bool offAngle = e.Angle == StrokeAngle.Steep || e.Angle == StrokeAngle.Flat;

            byte mark;
            // Timing picks the mark: Clean 2, Good 3, Rough 4, anything else 5. An off-angle
            // stroke that is not already 5 becomes 4, so a Clean but Steep stroke marks 4.
            switch (e.Timing)
            {
                case StrokeTiming.Clean: mark = 2; break;
                case StrokeTiming.Good: mark = 3; break;
                case StrokeTiming.Rough: mark = 4; break;
                default: mark = 5; break;
            }
            if (offAngle && mark < 5)
                mark = 4;
            _gone.Add((_sim.Clock - _back, mark));

            _strokeT = 0f;
            _hold = 0f;
            // The shove is 75% of the segment's span, or 30% for a skid; a span of 10 gives 7.5 or
            // 3.
            _strokeLen = (segment.U1 - segment.U0) * (e.Timing == StrokeTiming.Skid ? 0.3f : 0.75f);
            _hit = 1f;
            // Motes start here, the stage centre just above the edge line at y 90.
            var at = new UnityEngine.Vector2(160f, 89f);
            bool perfect = e.Timing == StrokeTiming.Clean && e.Angle == StrokeAngle.True;
            // Only clean timing at the true angle counts as perfect; anything else resets the
            // streak.
            _streak = perfect ? _streak + 1 : 0;

            // A skid returns before angle grading and knocks the bounce spring downward.
            if (e.Timing == StrokeTiming.Skid)
            {
                _hitKind = UI.Pixel.WhetArt.Flash.Skid;
                Say("Skid", UI.Pixel.WhetArt.Bad);
                Cues.Add("World/Drop/Metal", 0.32f, 1.35f);
                Cues.Add("World/Lock/Rough", 0.3f, 0.9f);
                _bounceSpeed -= 40f;
                Burst(at, 3, 7, 60f, -20f);
                return;
            }

            // Steep and Flat return here, before any timing words or shove pause; only True and
            // Close angles go on.
            switch (e.Angle)
            {
                case StrokeAngle.Steep:
                    _hitKind = UI.Pixel.WhetArt.Flash.Off;
                    Say("Too steep", UI.Pixel.WhetArt.Bad);
                    Cues.Add("World/Work/Stone", 0.3f, 1.6f);
                    Cues.Add("World/Lock/Rough", 0.22f, 1.2f);
                    Burst(at, 1, 5, 70f, -60f);
                    return;
                case StrokeAngle.Flat:
                    _hitKind = UI.Pixel.WhetArt.Flash.Off;
                    Say("Too flat", UI.Pixel.WhetArt.Bad);
                    Cues.Add("World/Work/Stone", 0.3f, 0.65f);
                    Burst(at + new UnityEngine.Vector2(-6f, -4f), 3, 5, 40f, -20f);
                    return;
            }

            _hitKind = e.Timing == StrokeTiming.Clean ? UI.Pixel.WhetArt.Flash.Clean
                : e.Timing == StrokeTiming.Good ? UI.Pixel.WhetArt.Flash.Good
                : UI.Pixel.WhetArt.Flash.Rough;
            string word;
            switch (e.Timing)
            {
                case StrokeTiming.Clean:
                    word = e.Angle == StrokeAngle.True ? "Clean" : "Clean - near";
                    break;
                case StrokeTiming.Good:
                    word = e.Angle == StrokeAngle.True ? "Good" : "Good - near";
                    break;
                default:
                    // Rough and any other timing read by the sign of Off: positive is late.
                    word = e.Off > 0f ? "Late" : "Early";
                    break;
            }
            Say(word, perfect ? UI.Pixel.WhetArt.Clean : e.Timing == StrokeTiming.Rough ? UI.Pixel.WhetArt.Ok : UI.Pixel.WhetArt.Good);

            // Fine strokes sound higher, and worse timing lowers the pitch: a fine Good stroke is
            // 1.4 × 0.93 = 1.302, plus up to 0.06 of random jitter.
            float pitch = (fine ? 1.4f : 0.95f)
                * (e.Timing == StrokeTiming.Clean ? 1f : e.Timing == StrokeTiming.Good ? 0.93f : 0.8f);
            // A perfect stroke pauses at full shove for ShoveSeconds and kicks the bounce upward.
            if (perfect)
            {
                _hold = ShoveSeconds;
                _bounceSpeed += 70f;
                Cues.Add("World/Lock/Pin", 0.22f, fine ? 1.5f : 1.2f);
            }
            if (e.Timing == StrokeTiming.Rough)
                Cues.Add("World/Lock/Rough", 0.18f, 1f);

            // Fine-side and whetstone strokes shed few motes and sweep a glint along the segment;
            // returning here means they never add slurry.
            if (fine)
            {
                Cues.Add("World/Work/Stone", 0.32f, pitch + (float)_random.NextDouble() * 0.06f);
                Burst(at, 2, perfect ? 10 : 6, 60f, -55f);
                _glintT = 0f;
                _glintU0 = segment.U0;
                _glintU1 = segment.U1;
                return;
            }
            Cues.Add("World/Work/Stone", 0.42f, pitch + (float)_random.NextDouble() * 0.06f);
            Burst(at, 0, 16, 85f, -60f);
            if (e.Timing != StrokeTiming.Rough)
                Burst(at, 1, perfect ? 9 : 3, 140f, -85f);
            // Each coarse stroke adds 0.08 of slurry, so thirteen strokes fill it (12 reach 0.96).
            _muck = UnityEngine.Mathf.Min(1f, _muck + 0.08f);
        }

        /// <summary>
        /// Only one popup is shown at a time; a new word replaces the old.
        /// </summary>
        private void Say(string text, UnityEngine.Color32 colour)
        {
            _pops.Clear();
            _pops.Add(new UI.Pixel.WhetArt.Pop { Text = text, Colour = colour });
        }

        private void Burst(UnityEngine.Vector2 at, byte kind, int count, float speed, float up)
        {
            // Adds up to count motes and stops early when the pool is full. Starts spread from
            // -5.4 to +12.6 px across. Kind 3 flies left or right at random. Kind 1 lives 0.22 to
            // 0.42 s, and other kinds 0.5 to 0.85 s.
            for (int i = 0; i < count && _moteCount < _motes.Length; i++)
            {
                float spread = (float)_random.NextDouble();
                float rise = (float)_random.NextDouble();
                _motes[_moteCount++] = new UI.Pixel.WhetArt.Mote
                {
                    At = at + new UnityEngine.Vector2((spread - 0.3f) * 18f, -1f - rise * 2f),
                    V = new UnityEngine.Vector2(
                        speed * (0.35f + spread * 0.8f) * (kind == 3 ? (rise > 0.5f ? 1f : -1f) : 1f),
                        up * (0.4f + rise)),
                    Life = kind == 1 ? 0.22f + rise * 0.2f : 0.5f + rise * 0.35f,
                    Kind = kind
                };
            }
        }

        private void Splash()
        {
            // Sprays 14 kind-2 motes evenly along the stone's span at y 90, rising at 30 to 80
            // px/s, with the stone edges chosen by the mode.
            bool field = _sim.Mode == WhetMode.Whetstone;
            for (int i = 0; i < 14 && _moteCount < _motes.Length; i++)
            {
                float across = (float)_random.NextDouble();
                float rise = (float)_random.NextDouble();
                float x0 = UI.Pixel.WhetArt.StoneX0(field);
                _motes[_moteCount++] = new UI.Pixel.WhetArt.Mote
                {
                    At = new UnityEngine.Vector2(x0 + across * (UI.Pixel.WhetArt.StoneX1(field) - x0), 90f),
                    V = new UnityEngine.Vector2((across - 0.5f) * 70f, -30f - rise * 50f),
                    Life = 0.5f + rise * 0.3f,
                    Kind = 2
                };
            }
        }

        /// <summary>
        /// Advances every timer and spring by dt, then ages and removes motes, popups and
        /// note-track history.
        /// </summary>
        private void Animate(float dt)
        {
            _pulse = UnityEngine.Mathf.Max(0f, _pulse - dt * 5f);
            _hit = UnityEngine.Mathf.Max(0f, _hit - dt * 3.5f);
            _glintT += dt;
            // _strokeT runs until the shove peaks, then stands still while _hold counts down,
            // which gives the pause; a non-perfect stroke has _hold 0 and passes straight through.
            if (_strokeT >= ShoveSeconds && _hold > 0f)
                _hold -= dt;
            else
                _strokeT += dt;
            if (_sim.Phase == WhetPhase.Done)
                _doneT += dt;
            // During the first 0.3 s of a turn, the old edge stays drawn while the blade rises.
            if (_sim.Phase != WhetPhase.Turning || _sim.Clock - _sim.PhaseAt >= 0.3f)
                _shownEdge = _sim.Turn;

            bool striking = _sim.Phase == WhetPhase.Lead || _sim.Phase == WhetPhase.Strokes;
            float u = _u;
            float v = _v;
            // While striking, the blade chases the active segment only if it lies on the drawn
            // edge; otherwise it keeps its place. Outside striking, it drifts to the edge's
            // middle.
            if (striking && _sim.Segment >= 0 && _sim.Segments[_sim.Segment].Turn == _shownEdge)
            {
                WhetSegment segment = _sim.Segments[_sim.Segment];
                u = segment.U;
                v = segment.V;
            }
            else if (!striking)
            {
                Middle(out u, out v);
            }

            float stiffness = 120f;
            // Damping of 2√k makes the _u spring critically damped, so it settles without
            // overshoot. Four substeps of dt/4 keep the explicit integration stable. The bounce
            // spring (k 420, c 22) is below critical damping, about 41, so it wobbles.
            float damping = 2f * UnityEngine.Mathf.Sqrt(stiffness);
            for (int i = 0; i < 4; i++)
            {
                float h = dt * 0.25f;
                _uSpeed += (stiffness * (u - _u) - damping * _uSpeed) * h;
                _u += _uSpeed * h;
                _bounceSpeed += (-420f * _bounce - 22f * _bounceSpeed) * h;
                _bounce += _bounceSpeed * h;
            }
            // _v closes 1 - e^(-14·dt) of its gap each frame, about 21% at 60 fps.
            _v += (v - _v) * (1f - UnityEngine.Mathf.Exp(-14f * dt));

            // Walking backward lets a dead mote be replaced by the last live one, which has
            // already been updated this pass.
            for (int i = _moteCount - 1; i >= 0; i--)
            {
                ref UI.Pixel.WhetArt.Mote mote = ref _motes[i];
                mote.Age += dt;
                if (mote.Age >= mote.Life)
                {
                    _motes[i] = _motes[--_moteCount];
                }
                else
                {
                    // Each kind falls with its own gravity, and kind 0 loses horizontal speed
                    // fastest.
                    mote.V.y += (mote.Kind == 1 ? 260f : mote.Kind == 3 ? 120f : 340f) * dt;
                    mote.V.x *= 1f - dt * (mote.Kind == 0 ? 1.5f : 0.6f);
                    mote.At += mote.V * dt;
                }
            }
            for (int i = _pops.Count - 1; i >= 0; i--)
            {
                // Pop is copied out, aged and written back; it expires after 0.9 s.
                UI.Pixel.WhetArt.Pop pop = _pops[i];
                pop.Age += dt;
                if (pop.Age > 0.9f)
                    _pops.RemoveAt(i);
                else
                    _pops[i] = pop;
            }
            for (int i = _gone.Count - 1; i >= 0; i--)
            {
                // History older than 4 s of sim clock leaves the note track.
                if (_sim.Clock - _gone[i].Item1 > 4.0)
                    _gone.RemoveAt(i);
            }
        }

        /// <summary>The middle of the shown edge's segments, or where the blade already is if it has none.</summary>
        private void Middle(out float u, out float v)
        {
            // u is the midpoint of the lowest U0 and highest U1; v is the mean V. For example,
            // segments 2..6 at V 3 and 6..12 at V 5 give u 7, v 4.
            float min = float.MaxValue;
            float max = float.MinValue;
            float sum = 0f;
            int count = 0;
            foreach (WhetSegment segment in _sim.Segments)
            {
                if (segment.Turn == _shownEdge)
                {
                    min = UnityEngine.Mathf.Min(min, segment.U0);
                    max = UnityEngine.Mathf.Max(max, segment.U1);
                    sum += segment.V;
                    count++;
                }
            }
            u = count > 0 ? (min + max) / 2f : _u;
            v = count > 0 ? sum / count : _v;
        }

        private void Finish()
        {
            // The guard keeps Finished from being raised more than once.
            if (Done)
                return;
            Done = true;
            Finished?.Invoke(this);
        }

        /// <summary>
        /// The reason is ignored.
        /// </summary>
        public void Abort(string why) => Abort();

        public void Abort()
        {
            if (!Done)
                Finish();
        }

        /// <summary>
        /// A null from CapsFrom keeps the current captions.
        /// </summary>
        public void DeviceChanged()
        {
            if (CapsFrom != null)
                Caps = CapsFrom() ?? Caps;
        }

        /// <summary>
        /// Refreshes captions, works out lift and squash from the phase's elapsed time, converts
        /// blade units to stage pixels and fills a View for WhetArt.Paint.
        /// </summary>
        public UI.Pixel.PixelPaint Paint()
        {
            DeviceChanged();
            WhetPhase phase = _sim.Phase;
            float since = (float)(_sim.Clock - _sim.PhaseAt);
            float lift = 0f;
            float squash = 1f;
            float stoneLift = 0f;
            float stoneSquash = 1f;
            switch (phase)
            {
                case WhetPhase.Turning:
                {
                    // Over 0.6 s the blade rises and falls on a sine arc, while squash goes 1 to 0
                    // to 1, turning edge-on halfway.
                    float turned = UnityEngine.Mathf.Clamp01(since / 0.6f);
                    lift = UnityEngine.Mathf.Sin(turned * UnityEngine.Mathf.PI) * _lift;
                    squash = UnityEngine.Mathf.Abs(UnityEngine.Mathf.Cos(turned * UnityEngine.Mathf.PI));
                    break;
                }
                case WhetPhase.Flipping:
                {
                    // Over 0.7 s the blade stays fully lifted, the stone hops up to 7 px, and
                    // stoneSquash runs from -1 through 0 to 1.
                    float flipped = UnityEngine.Mathf.Clamp01(since / 0.7f);
                    lift = _lift;
                    stoneLift = UnityEngine.Mathf.Sin(flipped * UnityEngine.Mathf.PI) * 7f;
                    stoneSquash = -UnityEngine.Mathf.Cos(flipped * UnityEngine.Mathf.PI);
                    break;
                }
                case WhetPhase.AwaitFlip:
                case WhetPhase.Done:
                    // The blade eases up to full lift over 0.35 s and stays there.
                    lift = Ease.Out(UnityEngine.Mathf.Clamp01(since / 0.35f)) * _lift;
                    break;
            }

            _laid.Build(_blade, _sim, _shownEdge, _scale);
            bool striking = phase == WhetPhase.Lead || phase == WhetPhase.Strokes;
            bool field = _sim.Mode == WhetMode.Whetstone;
            // The shove eases out to _strokeLen during ShoveSeconds, then slides back smoothly
            // over BackSeconds, and is 0 after that.
            float shove = _strokeT < ShoveSeconds
                ? Ease.Out(_strokeT / ShoveSeconds) * _strokeLen
                : _strokeT < ShoveSeconds + BackSeconds
                    ? (1f - Ease.Smooth((_strokeT - ShoveSeconds) / BackSeconds)) * _strokeLen
                    : 0f;
            // Blade unit u is placed at stage x 160, and the shove moves the blade right: u 10, no
            // shove, scale 3 gives x 130.
            int bladeX = UnityEngine.Mathf.RoundToInt(160f - (_u - shove) * _scale);
            // The edge row sits on y 90, offset by the bounce clamped to ±2 px.
            int bladeY = UnityEngine.Mathf.RoundToInt(90f - _v * _scale + UnityEngine.Mathf.Clamp(_bounce, -2f, 2f));
            float target = _sim.Target;
            WhetSegment segment = _sim.Segment >= 0 ? _sim.Segments[_sim.Segment] : null;
            UI.Pixel.WhetArt.Lay(Caps, !field, _chips);

            int on;
            var view = new UI.Pixel.WhetArt.View
            {
                Blade = _laid,
                Sim = _sim,
                Field = field,
                BladeX = bladeX,
                BladeY = bladeY,
                Lift = lift,
                Squash = squash,
                EdgeRow = UnityEngine.Mathf.RoundToInt(_v * _scale),
                Tilt = _sim.Tilt,
                Target = striking ? target : float.NaN,
                Band = _sim.AngleAt(_sim.Tilt),
                TrueWithin = _sim.TrueWithin,
                CloseWithin = _sim.CloseWithin,
                LensShown = striking ? UnityEngine.Mathf.Clamp01(since / 0.3f) : 0f,
                SingleEdge = _sim.Turns < 2,
                Axe = _axe,
                Pointer = _mouse && !Autopilot,
                Mouse = _pointer,
                ContactX0 = segment != null ? UnityEngine.Mathf.RoundToInt(160f - (segment.U - segment.U0) * _scale) : 0,
                ContactX1 = segment != null ? UnityEngine.Mathf.RoundToInt(160f + (segment.U1 - segment.U) * _scale) : 0,
                ContactShown = striking ? UnityEngine.Mathf.Clamp01(since / 0.25f) : 0f,
                FineUp = _sim.FineUp,
                StoneLift = stoneLift,
                StoneSquash = stoneSquash,
                Muck = _muck,
                T = _t,
                Pulse = _pulse,
                Clock = _sim.Clock,
                Hit = _hit,
                HitKind = _hitKind,
                Motes = _motes,
                MoteCount = _moteCount,
                Pops = _pops,
                Notes = Notes(),
                GlintX = bladeX + UnityEngine.Mathf.Lerp(_glintU0, _glintU1, UnityEngine.Mathf.Clamp01(_glintT / 0.32f)) * _scale,
                Glint = _glintT < 0.32f ? 1f : UnityEngine.Mathf.Clamp01(1f - (_glintT - 0.32f) / 0.15f),
                Name = Title ?? "",
                Stage = StageWords(field),
                Overall = _sim.Overall,
                Edge = EdgeWords(),
                Word = Word(_sim.Overall),
                SegmentDone = SegmentsShown(out on),
                SegmentMarks = _segMarks,
                SegmentOn = on,
                Streak = _streak,
                StreakText = StreakWords(),
                Caps = Caps,
                Chips = _chips,
                ChipHover = _hover,
                Done = phase == WhetPhase.Done,
                DoneT = _doneT,
                Result = _result,
                ResultTone = _sim.Overall >= 0.92f ? UI.Pixel.WhetArt.Clean : UI.Pixel.WhetArt.Text
            };
            // Caption fields are filled last, on the finished view.
            Captioned(ref view, phase);
            return UI.Pixel.WhetArt.Paint(in view, ref _kept);
        }

        private string StageWords(bool field)
        {
            // The cached string is replaced only when the wording changes.
            string words = field ? "Whetstone - honing" : _sim.FineUp ? "Fine side - honing" : "Coarse side - grinding";
            if (_stage != words)
                _stage = words;
            return _stage;
        }

        private string EdgeWords()
        {
            // The localized text is rebuilt only when the rounded percent changes; 0.876 shows as
            // 88%.
            int percent = UnityEngine.Mathf.RoundToInt(_sim.Overall * 100f);
            if (percent != _edgeShown)
            {
                _edgeShown = percent;
                _edgeText = Core.Loc.F("Edge {0}%", new object[] { percent });
            }
            return _edgeText;
        }

        private string StreakWords()
        {
            // No streak text is shown below two in a row.
            if (_streak < 2)
                return null;
            if (_streak != _streakShown)
            {
                _streakShown = _streak;
                _streakText = Core.Loc.F("{0} in a row", new object[] { _streak });
            }
            return _streakText;
        }

        private static string Word(float sharpness)
        {
            // Any word other than the three named ones reads "Razor".
            switch (RP.Sharpening.Edge.Word(sharpness))
            {
                case "dull": return "Dull";
                case "serviceable": return "Serviceable";
                case "sharp": return "Sharp";
                default: return "Razor";
            }
        }

        private string[] Results()
        {
            // The finish is averaged over all segments; with none it counts as 1, a clean finish.
            // In whetstone mode, remaining nicks take priority over the finish thresholds, so an
            // average of 0.97 would otherwise read as a good finish.
            float finish = 0f;
            int count = 0;
            foreach (WhetSegment segment in _sim.Segments)
            {
                finish += segment.Finish;
                count++;
            }
            finish = count > 0 ? finish / count : 1f;
            string verdict = _sim.Mode == WhetMode.Whetstone && _sim.NicksLeft ? "Nicks left - a grindstone takes them out"
                : finish >= 0.995f ? "A clean finish"
                : finish >= 0.95f ? "A good finish - cleaner last strokes hone it keener"
                : "A rough finish - clean last strokes hone it keener";
            return new[]
            {
                Word(_sim.Overall),
                Core.Loc.F("Edge {0}% (was {1}%)", new object[]
                {
                    UnityEngine.Mathf.RoundToInt(_sim.Overall * 100f),
                    UnityEngine.Mathf.RoundToInt(_before * 100f)
                }),
                verdict,
                Core.Loc.F("{0} clean  {1} good  {2} rough  {3} skids", new object[] { _sim.Clean, _sim.Good, _sim.Rough, _sim.Skids })
            };
        }

        /// <summary>Progress and scratch count of every segment on the shown edge; <paramref name="on"/> is the
        /// one being worked, or -1.</summary>
        private float[] SegmentsShown(out int on)
        {
            on = -1;
            // The first pass counts the drawn edge's segments so the buffers fit, and the second
            // fills them. on is a position within this edge's list, not a sim segment index.
            int count = 0;
            foreach (WhetSegment segment in _sim.Segments)
            {
                if (segment.Turn == _shownEdge)
                    count++;
            }
            if (_segDone.Length != count)
            {
                _segDone = new float[count];
                _segMarks = new int[count];
            }
            int i = 0;
            foreach (WhetSegment segment in _sim.Segments)
            {
                if (segment.Turn == _shownEdge)
                {
                    if (segment.Index == _sim.Segment)
                        on = i;
                    _segMarks[i] = segment.Scratches;
                    _segDone[i++] = _sim.Progress(segment);
                }
            }
            return _segDone;
        }

        private List<UI.Pixel.WhetArt.Note> Notes()
        {
            // Places notes in beats from now (time difference ÷ Interval). Count-in notes stay
            // until 0.6 s past. Up to eight upcoming beats appear, capped by the strokes left.
            // Then the graded history is added in any phase.
            _notes.Clear();
            WhetPhase phase = _sim.Phase;
            if (phase == WhetPhase.Lead || phase == WhetPhase.Strokes)
            {
                for (int i = 0; i < _sim.LeadBeats; i++)
                {
                    float until = (float)(_sim.CountTime(i) - _sim.Clock);
                    if (until > -0.6f)
                        _notes.Add(new UI.Pixel.WhetArt.Note { In = until / _sim.Interval, Kind = 0 });
                }
                int next = _sim.NextBeat;
                int ahead = UnityEngine.Mathf.Min(8, _sim.StrokesLeft());
                for (int beat = next; beat < next + ahead; beat++)
                    _notes.Add(new UI.Pixel.WhetArt.Note { In = (float)(_sim.BeatTime(beat) - _sim.Clock) / _sim.Interval, Kind = 1 });
            }
            foreach ((double at, byte kind) in _gone)
                _notes.Add(new UI.Pixel.WhetArt.Note { In = (float)(at - _sim.Clock) / _sim.Interval, Kind = kind });
            return _notes;
        }

        private bool Notched(WhetSegment segment)
        {
            // A segment counts as notched if any of its pixels has keenness below 0.2.
            foreach (int pixel in segment.Pixels)
            {
                if (_sim.Keen[pixel] < 0.2f)
                    return true;
            }
            return false;
        }

        private void Captioned(ref UI.Pixel.WhetArt.View view, WhetPhase phase)
        {
            // Captions containing {0} are always set together with CaptionCap. The default branch
            // checks in order: off angle, close angle, the first four strokes, a nick on the
            // coarse bench stone, then scratches on fine work. Otherwise no caption is shown, as
            // at Done.
            view.CaptionColour = UI.Pixel.WhetArt.Text;
            switch (phase)
            {
                case WhetPhase.AwaitFlip:
                    if (_sim.FineUp)
                    {
                        view.Caption = "Nicks left - {0} turn the stone coarse side up";
                        view.CaptionColour = UI.Pixel.WhetArt.Ok;
                    }
                    else
                    {
                        view.Caption = "Coarse work done - {0} turn the stone fine side up";
                        view.CaptionColour = UI.Pixel.WhetArt.Clean;
                    }
                    view.CaptionCap = Caps.Flip;
                    break;
                case WhetPhase.Flipping:
                    view.Caption = _sim.FineUp ? "Fine side up: hone it keen" : "Coarse side up";
                    break;
                case WhetPhase.Turning:
                    view.Caption = "Turned over: the other edge";
                    break;
                case WhetPhase.Done:
                    break;
                default:
                {
                    StrokeAngle angle = _sim.AngleAt(_sim.Tilt);
                    if (angle == StrokeAngle.Steep || angle == StrokeAngle.Flat)
                    {
                        view.Caption = angle == StrokeAngle.Steep ? "Too steep - lower it to the ghost" : "Too flat - raise it to the ghost";
                        // During the lead-in an off-angle caption uses plain text colour; once
                        // strokes count, it turns to the bad colour.
                        view.CaptionColour = phase == WhetPhase.Lead ? UI.Pixel.WhetArt.Text : UI.Pixel.WhetArt.Bad;
                    }
                    else if (angle == StrokeAngle.Close)
                    {
                        view.Caption = _sim.Tilt < _sim.Target ? "Nearly - a touch higher" : "Nearly - a touch lower";
                        view.CaptionColour = UI.Pixel.WhetArt.Ok;
                    }
                    else if (_sim.Strokes < 4)
                    {
                        view.Caption = phase == WhetPhase.Lead ? "Ready - {0} on the beat" : "{0} as each beat reaches the edge";
                        view.CaptionCap = Caps.Stroke;
                    }
                    else if (_sim.Mode == WhetMode.Bench && !_sim.FineUp && _sim.Segment >= 0 && Notched(_sim.Segments[_sim.Segment]))
                    {
                        view.Caption = "Grinding out a nick";
                    }
                    else if (_sim.Segment >= 0 && _sim.Segments[_sim.Segment].Scratches > 0
                        && (_sim.FineUp || _sim.Mode == WhetMode.Whetstone))
                    {
                        view.Caption = "Polishing out the scratches";
                    }
                    break;
                }
            }
        }
    }
}
