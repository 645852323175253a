using System;
using System.Globalization;
using UI.Pixel;
using UnityEngine;
using Games;
using RP.Boards;

namespace RP.Hunt
{
    /// <summary>Waterside fishing, drawn. A float sits on the water among weed, stones and reeds,
    /// and a bite dips it. Strike to hook the fish. Keep the line taut without parting it while the
    /// fish runs, lay the rod over when it runs for the weeds, and lift it in once it tires. The
    /// water's light follows the hour.</summary>
    public sealed class FishingBoard : IPixelGame
    {
        public const int W = 300;
        public const int H = 200;

        /// <summary>
        /// Top and WaterTop are both 24: the header strip ends where the water starts, and Top
        /// doubles as the near bank's height.
        /// </summary>
        private const int Top = 24;
        private const int WaterTop = 24;
        private const int BankY = 158;
        private const int FootY = 182;
        private const int FloatX = 150;
        private const int FloatY = 80;
        /// <summary>
        /// Across ±1 maps to x 150 ± 104, and the weed beds start about 8 px inside that.
        /// </summary>
        private const int WeedX = 104;
        private const int ButtX = 150;
        private const int ButtY = 208;

        private readonly FishFight _fight;
        PixelPaint _paint, _base;
        private float _t;
        private float _ring;        // the float's ripple, after a dip or a bite
        private float _splash;      // the jump, once
        private float _turnCue;     // the cue, once per turn
        private Vector2 _fishAt = new Vector2(150, 80), _fishDir = new Vector2(0, -1), _lastAt = new Vector2(150, 80);
        private bool _armed, _wasPressed;
        private Part[] _mask = new Part[0];
        private float[] _across = new float[0], _along = new float[0];

        public int Width => W;
        public int Height => H;
        public bool Done { get; private set; }
        public bool UsesMouse => true;

        public FishFight Fight => _fight;
        public event Action<FishingBoard> Finished;

        /// <summary>Whether the board was left before the fight was over.</summary>
        public bool Aborted { get; private set; }

        /// <summary>Where the stage takes its controls from each step, when set.</summary>
        public Func<Caps> CapsFrom;

        /// <summary>Asked each step while the fight is on; when it says yes, the board is given up.</summary>
        public Func<bool> BreaksOff;

        /// <summary>While set, nothing is answered and the fight plays itself; see <see cref="FishFight.Angler"/>.</summary>
        public bool Autopilot;
        /// <summary>
        /// The state seen on the last step, so the end cue fires on the change only.
        /// </summary>
        private Cast _was = Cast.Waiting;

        // ----- the host surface: the knobs the hub turns -----

        /// <summary>What is answered with: the keyboard when the stage is told nothing.</summary>
        public Caps Caps = Caps.Keyboard;

        /// <summary>Whether the water runs, as a stream, or stands still, as a pond.</summary>
        public bool Running = true;

        /// <summary>The hour of day (0-24). Drives the water's light: full day, dim at night, the
        /// dusk between.</summary>
        public float Hour = 9f;

        /// <summary>The name shown for the fish once it is landed.</summary>
        public string FishName = "";

        public const string LiftWord = "Lift";
        public const string StrikeWord = "Set the hook";
        public const string StopWord = "Stop";
        public const string LeanWord = "Lay the rod over";

        /// <summary>The hints along the foot, which the mouse can also press.</summary>
        private readonly FootHints _hints = new FootHints();

        /// <summary>Whether the mouse answers the rod. Off until the mouse moves or clicks.</summary>
        private bool _mouseMode;

        /// <summary>Frames stepped.</summary>
        private int _frames;

        /// <summary>The sounds asked for this step.</summary>
        public readonly Cues Cues = new Cues();

        /// <summary>How long the give-up key has been held.</summary>
        private BoardHold _leave = new BoardHold(0.8f);

        /// <summary>How long the fight has been over, once it is; -1 while it is still being fought.</summary>
        private float _doneT = -1f;

        /// <summary>Which base paint the water was made against: the light moves with the hour, so
        /// the base is remade when that moves. -1 before the water has been made once.</summary>
        private int _baseKey = -1;

        public FishingBoard(FishFight fight)
        {
            // Every step and every paint reads the fight, so one must be given.
            _fight = fight;
        }

        public void Step(float dt, in GameInput input)
        {
            if (Done) return;
            // A long frame advances the fight by at most a tenth of a second.
            dt = Mathf.Min(dt, 0.1f);
            if (CapsFrom != null) Caps = CapsFrom();
            // Asked before any time passes and never once the fight is over, so a finished fight
            // is never marked aborted from outside.
            if (!_fight.Over && BreaksOff != null && BreaksOff()) { Abort("hurt"); return; }
            _t += dt;
            _frames++;
            // The one-shot timers count down to zero and stay there. At zero a ring, splash or
            // turn cue may start again.
            _ring = Mathf.Max(0f, _ring - dt);
            _splash = Mathf.Max(0f, _splash - dt);
            _turnCue = Mathf.Max(0f, _turnCue - dt);
            _hints.Mouse = input.Mouse;

            if (_fight.Over)
            {
                // -1 marks the fight as still on. The first step after it ends sets 0, and later
                // steps add dt.
                _doneT = _doneT < 0f ? 0f : _doneT + dt;
                // The verdict waits a beat; on autopilot it then goes by itself, otherwise on a press.
                if (Autopilot ? _doneT > 1.5f
                              : _doneT > 0.5f && (input.Confirm || input.Back || input.Click))
                { Done = true; Finished?.Invoke(this); }
                Cues.Flush();
                return;
            }

            var word = input.MouseHeld ? _hints.At(input.Mouse) : null;
            // A mouse that moves or clicks takes the rod over; a key or the stick hands it back.
            if (input.Mouse.x >= 0 && (input.MouseMoved || input.Click))
                if (!Caps.Pad) _mouseMode = true;

            // Confirm or a steer past the dead zone hands the rod back to the keys, even in a step
            // where the mouse also moved.
            if (input.Confirm || Mathf.Abs(input.Steer) > 0.1f) _mouseMode = false;
            // No leave hold is counted in the first two steps, so Escape already down when the
            // board opens does not start the give-up timer. On autopilot it cannot be given up
            // this way at all.
            if (!Autopilot && _frames > 2)
            {
                if (_leave.Step(input.Held(GameKey.Escape) || word == StopWord, dt)) { Abort(); return; }
            }

            // Holding the mouse on the Stop hint is not a press on the rod, so giving up by mouse
            // never strikes.
            bool wants = input.Holding || (input.MouseHeld && word != StopWord);
            // _armed starts false and is never cleared, so a press already held when the board
            // opens does nothing until it has been let go once.
            if (!wants) _armed = true;
            bool strike, reset;
            float lean;
            if (Autopilot)
            {
                // Left alone, the fight plays itself.
                FishFight.Angler(_fight, out strike, out reset, out lean);
            }
            else
            {
                strike = _armed && wants;
                // The press itself, once per hold; the lean comes from the stick, or from where the
                // mouse sits across the water once it has the rod.
                reset = _armed && wants && !_wasPressed;
                // The stick wins past its 0.1 dead zone. Otherwise the mouse's x maps about the
                // board's centre, with 80 px to a full lean: x 230 gives 1, x 110 gives -0.5.
                lean = Mathf.Abs(input.Steer) > 0.1f ? input.Steer
                     : _mouseMode && input.Mouse.x >= 0 ? Mathf.Clamp((input.Mouse.x - 150) / 80f, -1f, 1f) : 0f;
            }
            // Kept on autopilot too, so a hold already down when the autopilot is switched off
            // does not count as a fresh press.
            _wasPressed = wants;

            // Taken before the fight steps, so each cue below fires on the step a flag or state
            // first turns on.
            var prev = _fight.State;
            bool wasDipping = _fight.Dipping, wasTurning = _fight.Turning;
            _fight.Step(dt, strike, reset, lean);
            if (_fight.Dipping && !wasDipping) { _ring = 0.5f; Cues.Add("Steps/Wade/Sneak", 0.25f, 1.3f); }
            if (_fight.State == Cast.Biting && prev != Cast.Biting) { _ring = 0.9f; Cues.Add("Steps/Wade/Land", 0.35f, 1.2f); }
            if (_fight.State == Cast.Fighting && prev != Cast.Fighting) Cues.Add("Steps/Wade/Land", 0.5f, 0.9f);
            // The turn and leap cues are also held off by their timers: at most one per 0.8 s and
            // one per 0.6 s.
            if (_fight.Turning && !wasTurning && _turnCue <= 0f) { _turnCue = 0.8f; Cues.Add("Steps/Wade/Sneak", 0.4f, 0.8f); }
            if (_fight.Leaping && _splash <= 0f) { _splash = 0.6f; Cues.Add("Steps/Wade/Land", 0.6f, 1.1f); }
            // Only reached on the step the fight ends, because later steps return early above, so
            // the landed or lost cue plays once.
            if (_fight.Over && _was != _fight.State)
                Cues.Add(_fight.State == Cast.Landed ? "Steps/Wade/Run" : "World/Bandage/Tear", 0.4f, _fight.State == Cast.Landed ? 0.8f : 1.6f);
            _was = _fight.State;
            Cues.Flush();
        }

        /// <summary>The board is given up from outside; the reason is not kept.</summary>
        public void Abort(string why) => Abort();

        public void Abort()
        {
            if (Done) return;
            // The Done check means Finished is raised once, however often Abort is called. Aborted
            // is true only if the fight was still on.
            Aborted = !_fight.Over; Done = true; Finished?.Invoke(this);
        }

        public PixelPaint Paint()
        {
            // Each frame starts from a copy of the cached base, so Base must keep _base at W by H.
            var img = PixelPaint.Fresh(ref _paint, W, H);
            float light = Light;
            Base(light);
            Array.Copy(_base.Px, img.Px, img.Px.Length);

            // The order matters: water features first, then the line, which the fish then covers,
            // then the rod over both, then the header, caption and hints on top.
            Weeds(img, light);
            Surface(img, light);
            Stones(img, light);
            Reeds(img, light);

            var tip = Tip();
            var at = Target();
            LineOut(img, tip, at);
            if (_fight.State == Cast.Landed) Landed(img);
            else if (_fight.State == Cast.Fighting) FishIn(img, at, light);
            else if (!_fight.Over) Float(img, at);
            else if (_fight.State == Cast.Slipped || _fight.State == Cast.Snapped) Gone(img, at);

            Rod(img, tip, at);
            Header(img);
            Words(img);
            Foot(img);
            return img;
        }

        // ================= the water =================

        /// <summary>How bright the water is: full day, dim at night, the dusk between.</summary>
        float Light
        {
            get
            {
                float h = Hour;
                // Full light from 7 to 17. It ramps from 0.45 at 5 up to 1 at 7, and back down by
                // 19.5: hour 6 gives 0.725, hour 18 gives 0.78. Every other hour, including values
                // outside 0–24, gets 0.45.
                if (h >= 7f && h < 17f) return 1f;
                if (h >= 5f && h < 7f) return Mathf.Lerp(0.45f, 1f, (h - 5f) / 2f);
                if (h >= 17f && h < 19.5f) return Mathf.Lerp(1f, 0.45f, (h - 17f) / 2.5f);
                return 0.45f;
            }
        }

        /// <summary>One colour dimmed by the light, the blue kept longer than the rest.</summary>
        static Color32 Dim(Color32 c, float light)
            => new Color32((byte)(c.r * light), (byte)(c.g * light), (byte)(c.b * Mathf.Lerp(1f, light, 0.7f)), 255);

        /// <summary>
        /// Both overloads scale blue by 1 - 0.7 × (1 - light). At light 0.45, red and green keep
        /// 45% while blue keeps 61.5%.
        /// </summary>
        static Color32 Dim(int rgb, float light) => Dim(BoardArt.C(rgb), light);

        static Color32 Mix(Color32 a, Color32 b, float t) => Color32.Lerp(a, b, t);

        /// <summary>How deep the water is at a point, 0 at the edge up to 1 at the deepest: one
        /// channel that wanders along the water, roughened a little.</summary>
        static float Depth(int x, int y)
        {
            // span is 134 rows. The channel's middle sits about 36% down, near y 72, and wanders
            // about ±12 px by the sine and about ±7 px by noise.
            float span = BankY - WaterTop;
            float mid = WaterTop + span * 0.36f
                      + Mathf.Sin(x / 70f + 0.6f) * 12f
                      + (GameArt.Smooth(x / 40f, 3.5f, 5) - 0.5f) * 14f;
            float reach = span * 0.6f
                        + (GameArt.Smooth(x / 30f, 8.5f, 9) - 0.5f) * 16f;
            // The 0.6 power widens the deep part. The noise term can push d past 0 or 1, hence the
            // clamp.
            float d = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(y - mid) / reach), 0.6f)
                    + (GameArt.Smooth(x / 16f, y / 10f, 7) - 0.5f) * 0.35f;
            return Mathf.Clamp01(d);
        }

        void Base(float light)
        {
            // The base is cached by light rounded to steps of 1/40, times two, plus one bit for
            // Running. Light 0.725 on running water gives 29 × 2 + 1 = 59. Anything else that
            // changes the base must go into this key, or the old base is kept.
            int key = Mathf.RoundToInt(light * 40f) * 2 + (Running ? 1 : 0);
            if (_base != null && key == _baseKey) return;
            _baseKey = key;
            _base = new PixelPaint(W, H);
            var img = _base;

            var palette = new Color32[5];
            for (int i = 0; i < 5; i++) palette[i] = Dim(Depths[i], light);
            var lines = new[] { Dim(0x22392C, light), Dim(0x2E4A34, light), Dim(0x3C5C3A, light), Dim(0x527444, light) };
            var weedLift = Dim(0x4A5A44, light);
            var curl = Dim(0x8A9A7A, light);

            for (int y = WaterTop; y < BankY; y++)
            for (int x = 0; x < W; x++)
            {
                // dv runs 0–4 over the five Depths colours, and its fraction dithers between one
                // shade and the next.
                float dv = Depth(x, y) * (palette.Length - 1);
                int step = Mathf.FloorToInt(dv);
                float mix = dv - step;
                var c = BoardArt.At(palette, GameArt.Dither(x, y, mix) ? step + 1 : step);
                // Only the shallows are speckled: about 7% of those pixels turn weed-coloured and
                // 3% are half mixed with curl.
                if (dv < 1.3f)
                {
                    float bits = PixelPaint.Hash(x, y, 41);
                    if (bits > 0.93f) c = weedLift;
                    else if (bits > 0.9f) c = Mix(c, curl, 0.5f);
                }

                // Weed beds towards both sides, leaving the middle of the water open.
                float f = Mathf.Abs(x - 150) - WeedX + 8
                        + (GameArt.Smooth(x / 12f, y / 22f, 13) - 0.5f) * 34f
                        + (GameArt.Smooth(x < 150 ? 1.5f : 7.5f, y / 26f, 29) - 0.5f) * 34f
                        + (GameArt.Smooth(x / 4f, y / 4f, 17) - 0.5f) * 8f;
                if (f > 0)
                {
                    // The bed darkens over its first 16 px.
                    float amt = Mathf.Clamp01(f / 16f);
                    float stem = GameArt.Smooth(x / 3f, y / 5f, 19) * 0.75f + PixelPaint.Hash(x, y, 23) * 0.25f;
                    c = GameArt.Dither(x, y, amt) ? lines[Mathf.Clamp((int)(stem * 4), 0, 3)] : Mix(c, lines[0], 0.35f);
                }

                img.Set(x, y, c);
            }

            // The near bank below the water, and grass hanging over its edge.
            Ground(img, light, BankY, Top, near: true);
            // dir -1 hangs the blades upward from the bank's first row into the water.
            Overhang(img, light, BankY, -1);
        }

        /// <summary>Grass cut off where the water takes it, a few blades hanging into it.</summary>
        static void Overhang(PixelPaint img, float light, int edge, int dir)
        {
            var gBlades = new[] { Dim(0x3A4422, light), Dim(0x4E5A2C, light), Dim(0x6A763A, light) };
            for (int x = 0; x < W; x++)
            {
                float bits = PixelPaint.Hash(x, edge, 35);
                if (bits < 0.55f) continue;
                // 45% of the columns get a blade, 1 to 5 pixels long. From its third pixel on, a
                // blade shifts one column to its lean side.
                int depth = 1 + (int)((bits - 0.55f) * 9f);
                int lean = PixelPaint.Hash(x, edge, 37) < 0.5f ? -1 : 1;
                for (int y = 0; y < depth; y++)
                    img.Set(x + (y > 1 ? lean : 0), edge + dir * y, gBlades[Mathf.Min(2, y)]);
            }
        }

        /// <summary>Ground along a line: patchy turf that darkens to soil towards the water's
        /// edge, with a few flecks of colour in it.</summary>
        static void Ground(PixelPaint img, float light, int y0, int h, bool near)
        {
            var grass = new[] { Dim(0x3A4422, light), Dim(0x4E5A2C, light), Dim(0x5E6A34, light), Dim(0x707A3E, light) };
            var soil = Dim(0x4A3A28, light);
            var shadow = Dim(0x2E2618, light);
            var stones = new[] { Dim(0xC8782A, light), Dim(0xD8A838, light), Dim(0xA84A24, light), Dim(0x8A5A2A, light) };
            for (int y = y0; y < y0 + h; y++)
            for (int x = 0; x < W; x++)
            {
                float g = GameArt.Smooth(x / 7f, y / 5f, near ? 3 : 5) * 0.7f + PixelPaint.Hash(x, y, 9) * 0.3f;
                var c = grass[Mathf.Clamp((int)(g * 4f), 0, 3)];
                // d counts rows away from the water: down from y0 on a near bank, up from the last
                // row on a far one. The first row is shadow, then soil dithers out over 2.5 to 5.5
                // rows.
                int d = near ? y - y0 : y0 + h - 1 - y;
                float through = 2.5f + GameArt.Smooth(x / 9f, 0.5f, near ? 21 : 23) * 3f;
                if (d < 1) c = shadow;
                else if (d < through) c = GameArt.Dither(x, y, (through - d) / through) ? soil : c;
                float sb = PixelPaint.Hash(x, y, near ? 61 : 63);
                // Flecks appear only past the soil, on about 1.5% of pixels. The mask keeps the
                // index within the four colours.
                if (d > through && sb > 0.985f) c = stones[(int)(PixelPaint.Hash(x, y, 67) * 4f) & 3];
                img.Set(x, y, c);
            }
        }

        /// <summary>Weed stems swaying in the water; on still water some of them lie as lily pads.</summary>
        void Weeds(PixelPaint img, float light)
        {
            var leaf = Dim(0x4A6A34, light);
            var topper = Dim(0x6A8A44, light);
            var pad = Dim(0x48763A, light);
            var padShade = Dim(0x6A9A4A, light);
            for (int k = 0; k < 72; k++)
            {
                bool east = k % 2 == 1;
                float a = PixelPaint.Hash(k, 1, 71), b = PixelPaint.Hash(k, 2, 71);
                // Odd stems go east at x 248–288 and even ones west at x 12–52, on rows 28–152,
                // each 9–20 pixels long.
                int bx = east ? 254 + (int)(a * 40f) - 6 : 46 - (int)(a * 40f) + 6;
                int by = 28 + (int)(b * 124f);
                int len = 9 + (int)(PixelPaint.Hash(k, 3, 71) * 12f);
                // On still water half the stems (k % 4 of 0 or 3) are drawn as pads instead.
                if (!Running && k % 4 != 1 && k % 4 != 2) { Pad(img, bx, by, 3 + (int)(a * 3f), pad, padShade, k); continue; }
                // On running water the lean is 0, so every stem lies along +x with the stream. On
                // still water each stem points its own way and sways slower and less.
                float lean = Running ? 0f : PixelPaint.Hash(k, 4, 71) * Mathf.PI * 2f;

                // The stem turned by its lean, the sway laid across it.
                float c = Mathf.Cos(lean), sn = Mathf.Sin(lean);
                for (int i = 0; i < len; i++)
                {
                    // The sway grows with i, so the root stays put and the tip swings.
                    float sway = Mathf.Sin(_t * (Running ? 3f : 0.8f) + k * 1.7f - i * 0.45f)
                               * i * (Running ? 0.18f : 0.08f);
                    float x = bx + c * i - sn * sway, y = by + sn * i + c * sway;
                    img.Set(Mathf.RoundToInt(x), Mathf.RoundToInt(y), i > len - 3 ? topper : leaf);
                }
            }
        }

        /// <summary>One lily pad: a disc with a notch cut out of it, its upper-left rim lit.</summary>
        static void Pad(PixelPaint img, int cx, int cy, int r, Color32 c, Color32 lit, int seed)
        {
            float ang = PixelPaint.Hash(seed, 9, 73) * Mathf.PI * 2f;
            for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                float rr = Mathf.Sqrt(dx * dx + dy * dy);
                if (rr > r + 0.3f) continue;
                // a is the angle from the notch's direction, wrapped into -π..π. The notch is a
                // 0.7 rad wedge that spares the centre pixel.
                float a = Mathf.Repeat(Mathf.Atan2(dy, dx) - ang + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                if (Mathf.Abs(a) < 0.35f && rr > 0.8f) continue;
                img.Set(cx + dx, cy + dy, rr > r - 0.9f && dx + dy < 0 ? lit : c);
            }
        }

        /// <summary>Glints on the water, sparkles in daylight, and small fish swimming.</summary>
        private void Surface(PixelPaint img, float light)
        {
            var glint = BoardArt.A(Dim(0xA8C8B8, light), 90);
            var bright = BoardArt.A(Dim(0xC8E0D4, light), 150);

            for (int k = 0; k < 64; k++)
            {
                float a = PixelPaint.Hash(k, 3, 17), b = PixelPaint.Hash(k, 5, 17), c = PixelPaint.Hash(k, 7, 17);
                int y = WaterTop + 3 + (int)(a * 126f);
                if (Running)
                {
                    float deep = Depth((int)(c * W), y);
                    float speed = 6f + deep * 16f + b * 6f;
                    int len = 4 + (int)(b * 12f * (0.4f + deep));
                    // x wraps over W + 40 and is shifted by -20, so the runs enter and leave off
                    // the sides. Deeper water carries them faster, from 6 to 28 px/s.
                    int x = (int)Mathf.Repeat(c * (W + 40f) + _t * speed, W + 40f) - 20;
                    Blended(img, x, y, len, k % 4 == 0 ? bright : glint);
                }
                else if (k < 24)
                {
                    // On still water the glints swell and shrink in place.
                    float az = Mathf.Repeat(_t * 0.25f + b, 1f);
                    int cx = (int)(c * W);
                    // Each still glint swells from 0 to 6 px and back every 4 s.
                    int r = Mathf.RoundToInt(Mathf.Sin(az * Mathf.PI) * 6f);
                    Blended(img, cx - r / 2, y, r, glint);
                }
            }

            // Sparkles show only in light above 0.7. t changes six times a second, so each sparkle
            // re-rolls its place and whether it shows; about 40% do.
            if (light > 0.7f)
                for (int k = 0; k < 40; k++)
            {
                int t = (int)(_t * 6f + PixelPaint.Hash(k, 2, 29) * 20f);
                if (PixelPaint.Hash(k, t, 31) < 0.6f) continue;
                int x = (int)Mathf.Repeat(PixelPaint.Hash(k, t, 37) * W + (Running ? _t * 14f : 0f), W);
                int y = 30 + (int)(PixelPaint.Hash(k, t, 43) * 120f);
                img.Blend(x, y, BoardArt.A(BoardArt.C(0xF0F4E8), H));
            }

            // Small fish, drifting with the stream or idling in still water.
            var fish = new[] { Dim(0xC8782A, light), Dim(0xD8A838, light), Dim(0xA84A24, light) };
            var shadow = BoardArt.A(Dim(0x1A2A28, light), 90);
            for (int k = 0; k < 7; k++)
            {
                float a = PixelPaint.Hash(k, 11, 53), b = PixelPaint.Hash(k, 13, 53);
                int y = 30 + (int)(a * 118f);
                // Running fish wrap over W + 60, entering and leaving 30 px off each side.
                int x = Mathf.RoundToInt(Running
                    ? Mathf.Repeat(b * (W + 60f) + _t * (10f + a * 8f), W + 60f) - 30f
                    : b * W + Mathf.Sin(_t * 0.3f + k) * 3f);
                int wob = Mathf.RoundToInt(Mathf.Sin(_t * 1.1f + k * 2f) * 1.0f);
                img.Blend(x + 1, y + wob + 1, shadow);
                img.Blend(x + 2, y + wob + 1, shadow);
                var c = fish[k % 3];
                img.Set(x, y + wob, c);
                img.Set(x + 1, y + wob, c);
                img.Set(x + (k % 2 == 0 ? 1 : 0), y + wob - 1, c);
                img.Set(x + (k % 2 == 0 ? 0 : 1), y + wob + 1, Mix(c, Color.black, 0.25f));
            }
        }

        /// <summary>A blended run along a row of the water, softer at its ends.</summary>
        static void Blended(PixelPaint img, int x, int y, int len, Color32 c)
        {
            // Rows outside the water draw nothing. Both end cells take half the colour's alpha, so
            // a run of one is a single half-alpha cell.
            if (y < WaterTop || y >= BankY) return;
            for (int i = 0; i < len; i++)
                img.Blend(x + i, y, i == 0 || i == len - 1 ? BoardArt.A(c, c.a / 2) : c);
        }

        void Stones(PixelPaint img, float light)
        {
            Stone(img, 64, 148, 6, light, 0);
            Stone(img, 238, 144, 5, light, 1);
            Stone(img, 92, 46, 4, light, 2);
            Stone(img, 214, 50, 3, light, 3);
        }

        void Stone(PixelPaint img, int cx, int cy, int r, float light, int seed)
        {
            var lit = Dim(0x4A4A42, light);
            var face = Dim(0x6E6C60, light);
            var hot = Dim(0x9A9686, light);
            var halo = BoardArt.A(Dim(0x1A2624, light), 110);
            var foam = BoardArt.A(BoardArt.C(0xE0ECE4), H);
            for (int dy = -r - 1; dy <= r + 1; dy++)
            for (int dx = -r - 2; dx <= r + 2; dx++)
            {
                // The outline is broken by the seed, so the stones are not all the same oval.
                float rr = r + (PixelPaint.Hash(dx, dy, 81 + seed) - 0.5f) * 0.8f;
                // x distances count at 0.7 when squared, so each stone is about 1.2 times wider
                // than tall, with a one-pixel halo around it.
                float er = Mathf.Sqrt(dx * dx * 0.7f + dy * dy);
                if (er > rr + 1f) continue; // the water's colour still
                if (er > rr) { img.Blend(cx + dx, cy + dy, halo); continue; }
                // Lit from the upper left.
                float shade = (float)(-dx - dy) / (r * 2f) + 0.5f;
                img.Set(cx + dx, cy + dy, shade > 0.75f ? hot : shade > 0.35f ? face : lit);
            }

            // Water piling up the stone's upstream face, and trailing past it, while the stream runs.
            if (!Running) return;
            for (int i = -r + 1; i < r; i++)
            {
                float a = PixelPaint.Hash(i, (int)(_t * 8f), 85 + seed);
                // The left edge of the ellipse at row i, 2 px out. The foam flickers 8 times a
                // second.
                var edge = cx - (int)Mathf.Sqrt(Mathf.Max(0f, r * r - i * i) / 0.7f) - 2;
                img.Blend(edge - (a > 0.5f ? 1 : 0), cy + i, foam);
            }
            for (int i = 0; i < 3; i++)
            {
                int len = 6 + (int)(PixelPaint.Hash(i, (int)(_t * 3f), 87 + seed) * 6f);
                Blended(img, cx + r + 2, cy - 1 + i, len, BoardArt.A(BoardArt.C(0xD0E0D8), 70));
            }
        }

        /// <summary>Clumps of reeds along the near bank, swaying a little, some with seed heads.</summary>
        void Reeds(PixelPaint img, float light)
        {
            var stem = Dim(0x5E6A2C, light);
            var tip = Dim(0x8A8A44, light);
            var head = Dim(0x6A3E20, light);
            var headLit = Dim(0x8A5A30, light);
            for (int k = 0; k < 10; k++)
            {
                float a = PixelPaint.Hash(k, 1, 5), b = PixelPaint.Hash(k, 2, 5);
                // Even clumps are on the left at x 8–99 and odd ones on the right at x 200–291,
                // all just below the water's edge.
                int x = k % 2 == 0 ? 8 + (int)(a * 92f) : 200 + (int)(a * 92f);
                int y = BankY + 1 + (int)(b * 3f);
                for (int s = 0; s < 7; s++)
                {
                    // Blades fan around straight up, up to 1.2 rad either way. The 0.7 squashes
                    // their height.
                    float ang = (PixelPaint.Hash(k, s, 7) - 0.5f) * 2.4f - Mathf.PI * 0.5f;
                    ang += Mathf.Sin(_t * 1.3f + k + s) * 0.08f;
                    int len = 4 + (int)(PixelPaint.Hash(k, s, 11) * 6f);
                    int off = (int)((PixelPaint.Hash(k, s, 13) - 0.5f) * 8f);
                    for (int i = 0; i < len; i++)
                        img.Set(x + off + Mathf.RoundToInt(Mathf.Cos(ang) * i),
                            y + Mathf.RoundToInt(Mathf.Sin(ang) * i * 0.7f), i > len - 2 ? tip : stem);
                    if (s % 3 == 0)
                    {
                        int hx = x + off + Mathf.RoundToInt(Mathf.Cos(ang) * len);
                        int hy = y + Mathf.RoundToInt(Mathf.Sin(ang) * len * 0.7f);
                        img.Set(hx, hy, head);
                        img.Set(hx + 1, hy, headLit);
                        img.Set(hx, hy + 1, head);
                    }
                }
            }
        }

        // ================= the arena and the fish =================

        /// <summary>Where the fish is this frame. While it is fought it follows the fight's distance
        /// and side, eased, and heads the way it last moved; otherwise it sits at the float.</summary>
        private Vector2 Target()
        {
            // Target moves the eased position and heading each time it is called, and Paint calls
            // it once, so the easing runs per painted frame, not per step. A second call in one
            // paint would ease twice and leave the step near zero. In Landed, Slipped and Snapped
            // it returns the last eased position, so the fading ring shows where the fish was
            // last.
            if (_fight.State == Cast.Waiting || _fight.State == Cast.Biting
                || _fight.State == Cast.Missed || _fight.State == Cast.Empty)
                return new Vector2(FloatX, FloatY);
            if (_fight.State == Cast.Fighting)
            {
                // Distance 0 puts the fish at y 148 by the near bank, and 1 at the float's row 80.
                // Across ±1 times WeedX puts it at x 46 or 254, the edge of the weed beds.
                float d = Mathf.Clamp(_fight.Distance, 0f, 1.15f);
                var spot = new Vector2(150 + _fight.Across * WeedX, Mathf.Lerp(148f, 80f, d));
                // A quarter of the remaining gap each paint: from 40 px away it moves 10 px, then
                // 7.5 px, and so on.
                _fishAt += (spot - _fishAt) * 0.25f;
                var step = _fishAt - _lastAt;
                _lastAt = _fishAt;
                // While it runs it heads the way it moves; otherwise it faces the rod.
                var heading = _fight.Running && step.sqrMagnitude > 0.01f ? step.normalized : (Tip() - _fishAt).normalized;
                _fishDir = Vector2.Lerp(_fishDir, heading, 0.12f).normalized;
            }
            return _fishAt;
        }

        void Float(PixelPaint img, Vector2 at)
        {
            int cx = Mathf.RoundToInt(at.x), cy = Mathf.RoundToInt(at.y);
            var ring = BoardArt.A(BoardArt.C(0xB8D8CC), 170);
            // A slow pulse always, and a bigger ring after a dip or a bite.
            float pulse = Mathf.Repeat(_t * 0.45f, 1f);
            Ring(img, cx, cy, 3f + pulse * 7f, BoardArt.A(ring, (int)(90 * (1 - pulse))));
            if (_ring > 0f)
            {
                // The ring's radius is (1 - _ring) × 11 + 3. A bite's 0.9 starts it at 4.1 px and
                // a dip's 0.5 starts it at 8.5 px; both reach 14 px as the timer runs out.
                float w = (1f - _ring) * 11f + 3f;
                Ring(img, cx, cy, w, ring);
                Ring(img, cx, cy, w * 0.55f, BoardArt.A(ring, 110));
            }

            // A bite, or the bait taken: only a churn of the water where the float was.
            if (_fight.State == Cast.Biting || (_fight.State == Cast.Missed && _fight.BaitTaken))
            {
                for (int k = 0; k < 4; k++)
                {
                    float a = _t * 3f + k * 1.6f;
                    img.Blend(cx + Mathf.RoundToInt(Mathf.Cos(a) * 2f), cy + Mathf.RoundToInt(Mathf.Sin(a) * 1.5f),
                        BoardArt.A(BoardArt.C(0xE8F4EC), H));
                }
                return;
            }

            // The float: a pale body with a red tip; dipped, only the tip shows.
            bool down = _fight.Dipping;
            Color32 lit = BoardArt.C(0xB07840), shade = BoardArt.C(0x7A4A24);
            Color32 hatch = BoardArt.C(0xD0402C), spar = BoardArt.C(0xF0ECE0);
            img.Blend(cx + 1, cy + 2, BoardArt.A(BoardArt.C(0x10201E), 120));
            img.Blend(cx + 2, cy + 1, BoardArt.A(BoardArt.C(0x10201E), 120));
            // The shadow is drawn first, so a dipped float shows its shadow and the red tip.
            if (down) { img.Set(cx, cy, hatch); return; }
            for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
            {
                int d2 = dx * dx + dy * dy;
                // d2 up to 5 gives a disc about 2 px out each way: a red centre, a pale ring, and
                // a rim lit on the upper left.
                if (d2 > 5) continue;
                img.Set(cx + dx, cy + dy, d2 >= 4 ? (dx + dy > 0 ? shade : lit)
                                       : d2 >= 1 ? spar : hatch);
            }
        }

        /// <summary>How long the fish is drawn, from its weight.</summary>
        int FishLength => Mathf.Clamp(Mathf.RoundToInt(10f + Mathf.Sqrt(Mathf.Max(0.05f, _fight.Catch.Weight)) * 12f), 10, 40);

        void FishIn(PixelPaint img, Vector2 at, float light)
        {
            bool leaping = _fight.Leaping;
            // FishLength: a weight below 0.05 counts as 0.05 and gives 13 px. 1 kg gives 22 px, 4
            // kg gives 34 px, and from about 6.3 kg the 40 cap holds.
            int len = FishLength;
            var look = LookOf(_fight.Catch.Id);

            var c = at;
            var dir = _fishDir;
            // FishShape takes the body's middle, so passing a point 0.45 lengths back puts the
            // snout just ahead of the target. With length 20, the snout is 1 px ahead.
            var tail = c - dir * len * 0.45f;
            var water = Dim(0x2E4C4C, light);

            // ----- the leap: the fish clears the water, its shadow and splashes below -----
            if (leaping)
            {
                // While _splash runs down from 0.6, the fish is raised by 10.6 px falling to 7 px,
                // drawn fully clear and 2 px longer. Its shadow lies 2 px below the tail point,
                // and the ring and spray widen as _splash falls.
                float up = 7f + _splash * 6f;
                FishShape(img, tail + new Vector2(0, 2f), dir, len, look, light, 0f, shadow: true);
                FishShape(img, tail - new Vector2(0, up), dir, len + 2, look, light, 1f, shadow: false);
                Ring(img, Mathf.RoundToInt(tail.x), Mathf.RoundToInt(tail.y), 4f + (0.6f - _splash) * 14f,
                    BoardArt.A(BoardArt.C(0xD8ECE4), H));
                for (int k = 0; k < 8; k++)
                {
                    float a = k * 0.8f + _t;
                    float r = 3f + (0.6f - _splash) * 16f;
                    img.Blend(Mathf.RoundToInt(tail.x + Mathf.Cos(a) * r), Mathf.RoundToInt(tail.y + Mathf.Sin(a) * r * 0.6f - up * 0.4f),
                        BoardArt.A(BoardArt.C(0xF0F8F4), 220));
                }
                return;
            }

            // Nearer fish show clearer: distance 0 draws at 0.92, distance 1 at 0.4, and beyond 1
            // it stays at 0.4.
            float clear = Mathf.Lerp(0.92f, 0.4f, Mathf.Clamp01(_fight.Distance));
            FishShape(img, tail, dir, len, look, light, clear, shadow: false, water: water);

            // ----- the disturbance the fish makes: a bow wave while it runs, a swirl where it turns -----
            if (_fight.Running)
            {
                var wake = BoardArt.A(BoardArt.C(0xC8E0D8), 140);
                var across = new Vector2(-dir.y, dir.x);
                // Two arms of a V behind the head, spreading 0.7 px per step and fading from alpha
                // 122 to 23.
                for (int k = 2; k < 14; k++)
                {
                    var spot = c - dir * (len * 0.3f + k * 1.6f);
                    img.Blend(Mathf.RoundToInt(spot.x + across.x * k * 0.7f), Mathf.RoundToInt(spot.y + across.y * k * 0.7f),
                        BoardArt.A(wake, 140 - k * 9));
                    img.Blend(Mathf.RoundToInt(spot.x - across.x * k * 0.7f), Mathf.RoundToInt(spot.y - across.y * k * 0.7f),
                        BoardArt.A(wake, 140 - k * 9));
                }
                Ring(img, Mathf.RoundToInt(c.x), Mathf.RoundToInt(c.y), 2.5f + Mathf.Repeat(_t * 3f, 1f) * 3f, BoardArt.A(wake, 120));
            }

            if (_fight.Turning)
                for (int k = 0; k < 5; k++)
                {
                    float a = _t * 9f + k * 1.3f;
                    img.Blend(Mathf.RoundToInt(c.x + Mathf.Cos(a) * 3f), Mathf.RoundToInt(c.y + Mathf.Sin(a) * 2f),
                        BoardArt.A(BoardArt.C(0xF0F8F4), H));
                }
        }

        /// <summary>The fish as seen from above: a tapered body swishing side to side as it swims,
        /// a forked tail, fins, an eye, and per-species markings. Drawn through the water by
        /// <paramref name="clear"/>, or as a flat shadow.</summary>
        void FishShape(PixelPaint img, Vector2 centre, Vector2 dir, int len, Look look,
            float light, float clear, bool shadow, Color32 water = default)
        {
            var crossDir = new Vector2(-dir.y, dir.x);
            float reach = len * 0.5f;
            float beam = Mathf.Max(1.8f, len * look.Slim);
            // The wag speed is 14 while running, 6 otherwise in the fight, and 3 in any other
            // state, the landed fish included.
            float wag = _fight.State == Cast.Fighting ? _fight.Running ? 14f : 6f : 3f;
            // The window covers half the length plus the full beam and 4 px spare, enough for the
            // swing.
            int pad = Mathf.CeilToInt(reach + beam + 4f);
            int size = pad * 2 + 1;
            int cx = Mathf.RoundToInt(centre.x), cy = Mathf.RoundToInt(centre.y);
            // The buffers only grow and are shared by every call. Each call clears its whole
            // window, so a shadow and a fish drawn back to back do not mix.
            if (_mask.Length < size * size)
            {
                _mask = new Part[size * size];
                _across = new float[size * size];
                _along = new float[size * size];
            }

            // ----- the outline -----
            for (int dy = -pad; dy <= pad; dy++)
            for (int dx = -pad; dx <= pad; dx++)
            {
                int slot = (dy + pad) * size + dx + pad;
                _mask[slot] = Part.None;
                var p = new Vector2(dx, dy);
                float u = (reach - Vector2.Dot(p, dir)) / len; // 0 at the snout, 1 at the tail
                if (u < -0.03f || u > 1.05f) continue;
                float sway = Mathf.Sin(_t * wag - u * 4f) * u * u * beam * 0.8f; // the body swings
                float off = Vector2.Dot(p, crossDir) - sway;
                float side = Mathf.Abs(off);
                // Across the body: a spindle, thick in the middle and tapering both ways, the head
                // kept round rather than pinched.
                float half = 0f;
                if (u < 0.86f)
                {
                    float t = Mathf.Clamp01(u / 0.86f);
                    // The body keeps at least 30% of the beam. The square-root term rounds the
                    // head and reaches full width by u 0.10.
                    half = beam * Mathf.Max(0.30f, Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.8f)), 0.55f))
                         * Mathf.Sqrt(Mathf.Clamp01((u + 0.02f) / 0.12f));
                }
                // The tail fork: two lobes at the very end, leaving a notch between them.
                float w2 = (u - 0.84f) / 0.2f;
                // The fork spans u 0.84 to 1.04. Past 60% of that span its middle is cut away,
                // which leaves the notch.
                bool forkOut = w2 > 0f && w2 <= 1f
                    && side <= 0.6f + w2 * beam * 1.05f && (w2 <= 0.6f || side >= (w2 - 0.6f) * beam * 1.6f);
                // A pair of fins near the head and a smaller pair further back.
                bool back = u > 0.2f && u < 0.3f && side > half && side < half + beam * 0.4f * (1f - (u - 0.2f) / 0.1f);
                bool pelvic = u > 0.52f && u < 0.58f && side > half && side < half + beam * 0.22f;
                // The eye band lies 35–70% of the way out on both sides, so two eyes show.
                if (side <= half) _mask[slot] = u > 0.08f && u < 0.13f && side > half * 0.35f && side < half * 0.7f ? Part.Eye : Part.Body;
                else if (forkOut || back || pelvic) _mask[slot] = Part.Fin;
                if (side > half) continue;
                // Signed position across the body, -1 to 1. The 0.5 floor keeps a thin section
                // from dividing by nearly zero. Only body cells are given one, and only they read
                // it.
                _across[slot] = side / Mathf.Max(0.5f, half) * Mathf.Sign(off);
                _along[slot] = u;
            }

            // ----- the shading: a darker back down the middle, the flanks lighter, a light band
            // along one side, per-species markings and a dark outline -----
            var back2 = Dim(look.Back, light);
            var flank = Dim(look.Flank, light);
            var underside = Dim(look.Fin, light);
            var spot = Dim(look.Spots, light);
            var shade = Mix(back2, BoardArt.C(0x0A0806), 0.55f);
            var white = Mix(flank, BoardArt.C(0xF0F0E0), 0.35f);
            var ground = BoardArt.A(BoardArt.C(0x0E1A18), 110);

            for (int dy = -pad; dy <= pad; dy++)
            for (int dx = -pad; dx <= pad; dx++)
            {
                Part what = _mask[(dy + pad) * size + dx + pad];
                if (what == Part.None) continue;
                if (shadow) { img.Blend(cx + dx, cy + dy, ground); continue; }
                // A cell is an edge when any neighbour is off the silhouette or off the window.
                bool edge = Outside(dx - 1, dy, pad, size) || Outside(dx + 1, dy, pad, size)
                         || Outside(dx, dy - 1, pad, size) || Outside(dx, dy + 1, pad, size);
                Color32 c;
                float via = clear;
                if (what == Part.Fin)
                {
                    c = edge ? Mix(underside, shade, 0.5f) : underside;
                    via *= 0.75f; // the fins show less through the water
                }
                else if (what == Part.Eye) c = BoardArt.C(0xD8C890);
                else
                {
                    float across = _across[(dy + pad) * size + dx + pad];
                    float along = _along[(dy + pad) * size + dx + pad];
                    float side = Mathf.Abs(across);
                    c = side < 0.30f ? back2 : side < 0.62f ? Mix(back2, flank, 0.5f) : flank;
                    // The belly light lies on the negative side only, so it shows along one flank.
                    if (across < -0.55f && across > -0.85f && along > 0.15f && along < 0.75f) c = Mix(c, white, 0.6f); // belly light
                    // Markings rank sail over bars over spots. A fish with both bars and spots
                    // gets its spots between the bars.
                    if (look.Sail && along > 0.26f && along < 0.62f && side < 0.22f) c = underside;
                    else if (look.Bars && Mathf.Repeat(along * 9f + side * 0.6f, 1f) < 0.28f && side > 0.30f) c = Mix(c, spot, 0.45f);
                    else if (look.Spots != 0 && side > 0.25f && PixelPaint.Hash(Mathf.RoundToInt(along * 36f), Mathf.RoundToInt(across * 4f), 91) > 0.80f) c = spot;
                    if (edge) c = shade;
                }
                // A clear of 0.99 or more draws solid, and below that the colour is mixed toward
                // the water. Shadow cells ignore clear.
                img.Set(cx + dx, cy + dy, via >= 0.99f ? c : Mix(water, c, via));
            }
        }

        /// <summary>Whether a cell is off the silhouette.</summary>
        private bool Outside(int x, int y, int reach, int size)
        {
            x += reach; y += reach;
            return x < 0 || y < 0 || x >= size || y >= size || _mask[y * size + x] == Part.None;
        }

        void Landed(PixelPaint img)
        {
            // The catch lying on the bank with its shadow, glinting, its weight above it.
            var p = new Vector2(214, BankY + 13);
            // On the bank the fish is 4 px longer and lies at (214, 171), head to the left and
            // tilted slightly down.
            int length = FishLength + 4;
            FishShape(img, p + new Vector2(1, 2), new Vector2(-1, 0.12f).normalized, length,
                LookOf(_fight.Catch.Id), 1f, 0f, shadow: true);
            FishShape(img, p, new Vector2(-1, 0.12f).normalized, length, LookOf(_fight.Catch.Id),
                Light, 1f, shadow: false);
            for (int i = 0; i < 3; i++)
            {
                if (PixelPaint.Hash(i, (int)(_t * 4f), 95) > 0.4f)
                    img.Set(Mathf.RoundToInt(p.x - length * 0.2f + i * length * 0.18f),
                        Mathf.RoundToInt(p.y - 1f), BoardArt.C(0xF4F8F0));
            }
            string weight = Weight(_fight.Catch.Weight);
            var at = new Vector2(p.x, p.y - 18);
            GameArt.Said(img, weight, PixelArt.Body, Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y), Ink, align: PixelText.Align.Middle);
        }

        /// <summary>Kilograms, with a decimal comma outside English.</summary>
        static string Weight(float kg)
        {
            // Under 1 kg it shows two decimals, otherwise one: 0.456 shows 0.46 and 2.34 shows
            // 2.3. Outside English the point becomes a comma.
            var s = kg.ToString(kg < 1f ? "0.00" : "0.0", CultureInfo.InvariantCulture);
            return (Core.Loc.IsEnglish ? s : s.Replace('.', ',')) + " kg";
        }

        void Gone(PixelPaint img, Vector2 at)
        {
            // A last ripple where it went, fading.
            float u = Mathf.Clamp01(_doneT / 1.2f);
            Ring(img, Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y), 3f + u * 12f,
                BoardArt.A(BoardArt.C(0xB8D8CC), (int)(180 * (1 - u))));
        }

        // ================= the angler's end =================

        /// <summary>Where the rod's tip is: the lean lays it to one side, and the bend under a fight
        /// brings it down.</summary>
        private Vector2 Tip()
        {
            // Bend 0 puts the tip at y 100 and bend 1 at y 122, while a bite dips it to about 103.
            // Lean ±1 moves it 64 px, to x 86 or 214, and lowers it by up to 8 px.
            float bend = _fight.State == Cast.Fighting ? _fight.Rod : _fight.State == Cast.Biting ? 0.15f : 0f;
            float lean = _fight.State == Cast.Fighting ? _fight.Lean : 0f;
            return new Vector2(150 + lean * 64f, Mathf.Lerp(100f, 122f, bend) + Mathf.Abs(lean) * 8f);
        }

        /// <summary>The rod's control point, pulled towards the fish by the tension.</summary>
        private Vector2 Bend(Vector2 tip, Vector2 at)
        {
            // ButtY 208 lies below the board's 200 rows, so the butt is always off the bottom.
            var ankle = new Vector2(ButtX + (_fight.State == Cast.Fighting ? _fight.Lean * 8f : 0f), ButtY);
            // Tension is clamped to 0..1.3, pulling the control point up to about 21 px toward the
            // fish. Outside the fight the pull is a slight 0.05.
            float pull = _fight.State == Cast.Fighting ? Mathf.Clamp(_fight.Tension, 0f, 1.3f) : 0.05f;
            // When the tip and the target coincide, the pull goes straight down instead of along a
            // zero vector.
            var toward = (at - tip).sqrMagnitude > 0.01f ? (at - tip).normalized : Vector2.down;
            return Vector2.Lerp(ankle, tip, 0.55f) + toward * pull * 16f;
        }

        /// <summary>A point on the rod at t from the butt, below the board's foot, to the tip.</summary>
        private Vector2 RodAt(float t, Vector2 tip, Vector2 at)
        {
            // Must match the butt in Bend, so the curve starts from the point its control was
            // measured from.
            var ankle = new Vector2(ButtX + (_fight.State == Cast.Fighting ? _fight.Lean * 8f : 0f), ButtY);
            var mid = Bend(tip, at);
            float u = 1f - t;
            // A quadratic Bézier from the butt, through the bent control point, to the tip.
            return u * u * ankle + 2f * u * t * mid + t * t * tip;
        }

        void Rod(PixelPaint img, Vector2 tip, Vector2 at)
        {
            var shaft = BoardArt.C(0x3E2A18);
            var spine = BoardArt.C(0x6A4A2A);
            var wrap = BoardArt.C(0x9A7444);
            for (int s = 0; s <= 140; s++)
            {
                float t = s / 140f;
                var p = RodAt(t, tip, at);
                int x = Mathf.RoundToInt(p.x), y = Mathf.RoundToInt(p.y);
                // The butt heaviest, the tip one pixel thin.
                int th = t < 0.35f ? 3 : t < 0.72f ? 2 : 1;
                if (th == 1) { img.Set(x, y, t > 0.97f ? wrap : spine); continue; }
                img.Set(x - 1, y, wrap); img.Set(x, y, spine);
                if (th == 3) img.Set(x + 1, y, shaft);
            }
        }

        void LineOut(PixelPaint img, Vector2 tip, Vector2 at)
        {
            // On the bank the line ends at the landed fish's x, its middle less half of FishLength
            // + 4.
            if (_fight.State == Cast.Landed) at = new Vector2(214 - FishLength * 0.5f - 2, BankY + 12);
            else if (_fight.State == Cast.Snapped || _fight.State == Cast.Slipped)
            {
                // The loose end trailing from the tip; nothing at the float.
                var seen = BoardArt.C(0xD8D0BC);
                for (int i = 0; i < 16; i++)
                    img.Set(Mathf.RoundToInt(tip.x + Mathf.Sin(i * 0.5f + _t * 4f) * 2f + i * 0.3f),
                        Mathf.RoundToInt(tip.y - i * 0.9f), seen);
                return;
            }

            bool playing = _fight.State == Cast.Fighting;
            // Slack line sags 12 px at tension 0 and not at all from 0.4 up. Outside the fight it
            // sags a steady 4 px.
            float sag = playing ? Mathf.Clamp01((0.4f - _fight.Tension) / 0.4f) * 12f : 4f;
            // The line warms as the strain grows and flashes when it is about to part.
            var colourOut = BoardArt.C(0xD8D0BC);
            // Past 1 the line flashes every three steps, counted in steps rather than paints. Past
            // 0.85 it warms.
            if (playing && _fight.Tension > 1f)
                colourOut = _frames / 3 % 2 == 0 ? Bad : BoardArt.C(0xF0E0C8);
            else if (playing && _fight.Tension > 0.85f) colourOut = BoardArt.C(0xF0D8A0);

            var across = new Vector2(-(at.y - tip.y), at.x - tip.x).normalized;
            // One dot per pixel of length. A zero-length line draws a single dot.
            int steps = Mathf.CeilToInt(Vector2.Distance(tip, at));
            for (int i = 0; i <= steps; i++)
            {
                float t = steps > 0 ? (float)i / steps : 0f;
                var p = Vector2.Lerp(tip, at, t) + across * Mathf.Sin(t * Mathf.PI) * sag;
                // The last fifth fades from full alpha to about 30%, except during a leap.
                int x = Mathf.RoundToInt(p.x), y = Mathf.RoundToInt(p.y);
                // Fading into the water close to the fish, rather than stopping at a point.
                if (playing && t > 0.8f && !_fight.Leaping)
                    img.Blend(x, y, BoardArt.A(colourOut, (int)(255 * (1 - (t - 0.8f) / 0.2f * 0.7f))));
                else img.Set(x, y, colourOut);
            }
        }

        // ================= caption and hints =================

        void Header(PixelPaint img)
        {
            img.Fill(0, 0, W, Top, Strip);
            img.HLine(0, Top - 1, W, Edge);
            GameArt.Said(img, "Fishing", PixelArt.Caps, 7, 2, GameArt.GoldLight, align: PixelText.Align.Left);
            GameArt.Said(img, Running ? "Running water" : "Still water", PixelArt.Body, 7, 13, BoardArt.C(0xB8AA8A), align: PixelText.Align.Left);

            // The line's strain, and the fish's strength while it is fought or once it is landed.
            bool live = _fight.State == Cast.Fighting;
            // The bar is full at tension 1.3. Bar marks the part past 1 as danger.
            Bar(img, 238, "Line", live ? _fight.Tension / 1.3f : 0f, strain: true);
            if (live || _fight.State == Cast.Landed) Bar(img, 168, "Its strength", live ? _fight.Wind : 0f, strain: false);
        }

        void Bar(PixelPaint img, int x, string label, float value, bool strain)
        {
            // A straining bar shakes when the line is past what it will take.
            int jitter = strain && _fight.State == Cast.Fighting && _fight.Tension > 1f
                ? Mathf.RoundToInt(Mathf.Sin(_t * 70f) * 1.5f) : 0;
            GameArt.Said(img, label, PixelArt.Body, x + jitter, 2, BoardArt.C(0xB8AA8A), align: PixelText.Align.Left);
            img.Fill(x - 1 + jitter, 13, 56, 7, PixelUI.Black);
            img.Fill(x + jitter, 14, 54, 5, BoardArt.C(0x2A1E18));
            if (strain)
            {
                // 54 × (1 - 1/1.3) gives about 12 px at the right, where the value passes tension
                // 1.
                int danger = Mathf.RoundToInt(54f * (1f - 1f / 1.3f)); // past where the line parts
                img.Fill(x + jitter + 54 - danger, 14, danger, 5, BoardArt.C(0x5A2018));
                // About 7 px at the left, below tension 0.18, the same mark the caption uses for
                // "Keep the line taut".
                img.Fill(x + jitter, 14, Mathf.RoundToInt(54f * 0.18f / 1.3f), 5, BoardArt.C(0x3A3424)); // slack
            }
            int w = Mathf.RoundToInt(Mathf.Clamp01(value) * 54f);
            // For the line: past 1 is bad, past 0.8 a warning, under 0.18 faint. For strength:
            // gold past 0.6, orange past 0.3.
            var c = strain ? _fight.Tension > 1f ? Bad : _fight.Tension > 0.8f ? Warn
                            : _fight.Tension < 0.18f ? Faint : Good
                   : value > 0.6f ? GameArt.Gold : value > 0.3f ? BoardArt.C(0xD88A3A) : Good;
            // An empty bar still shows its backdrop and zones.
            if (w <= 0) return;
            img.Fill(x + jitter, 14, w, 5, c);
            img.HLine(x + jitter, 14, w, Color32.Lerp(c, Color.white, 0.35f));
        }

        void Words(PixelPaint img)
        {
            // The one caption line, centred over the water.
            string cap = Caption(out Color32 colour, out string glyph);
            int w = FootHints.CaptionWidth(cap, glyph);
            // Centred, but never closer than 3 px to the left edge.
            FootHints.Caption(img, cap, glyph, Mathf.Max(3, (W - w) / 2), 142, colour);
        }

        /// <summary>The one line under the water for the state the fight is in, with the key to
        /// show in place of {0}, if any.</summary>
        string Caption(out Color32 colour, out string glyph)
        {
            colour = Ink; glyph = null;
            // Must match the press key in Foot, so that the caption and the hint name the same
            // control.
            string press = Caps.Pad ? Caps.Use : _mouseMode ? Caps.Click : Caps.HammerKey;
            // While the leave hold runs, the give-up prompt takes over whatever the state.
            if (_leave.T > 0f) { glyph = Caps.Back; return "Hold {0} to give up"; }
            switch (_fight.State)
            {
                case Cast.Waiting: return _fight.Dipping ? "Only a nibble - wait" : "Wait for the float to go under";
                case Cast.Biting: glyph = press; colour = Warn; return "Strike! {0}";
                case Cast.Fighting:
                    // Checked first, and below the bar's red line at 1, so the warning comes
                    // before the line parts.
                    if (_fight.Tension > 0.95f) { colour = Bad; return "Ease off - the line will part!"; }
                    if (_fight.Running && Mathf.Abs(_fight.Across) > 0.45f && !_fight.Turning)
                    {
                        colour = Warn;
                        // The key for leaning is shown unless the mouse has the rod.
                        glyph = Caps.Pad || !_mouseMode ? Caps.Move : null;
                        return glyph == null ? "It runs for the weeds - lay the rod over"
                            : "It runs for the weeds - lay the rod over {0}";
                    }
                    if (_fight.Turning) { colour = Good; return "Turned - it tires"; }
                    if (_fight.Tension < 0.18f) { colour = Warn; return "Keep the line taut"; }
                    glyph = press;
                    if (_fight.Running) return "It runs - give it the rod";
                    return "Hold {0} to lift and draw it in";
                case Cast.Landed: colour = Good; return string.IsNullOrEmpty(FishName) ? "Landed" : Core.Loc.F("Landed: {0}", FishName);
                case Cast.Snapped: colour = Bad; return _fight.Snagged ? "Into the weeds - the line parted" : "The line parted";
                case Cast.Slipped: colour = Bad; return "The hook came out - it is gone";
                case Cast.Empty: colour = Faint; return "Nothing is biting";
                // Every other state lands here. BaitTaken tells a late strike from an early one.
                default: colour = Faint; return _fight.BaitTaken ? "Too late - it took the bait" : "Struck too soon";
            }
        }

        void Foot(PixelPaint img)
        {
            _hints.Clear();
            if (_fight.Over) _hints.Add(Caps.Use, "Done", false, 0f);
            else
            {
                _hints.Left(Caps.Back, StopWord, true, _leave.Fill);
                string press = Caps.Pad ? Caps.Use : _mouseMode ? Caps.Click : Caps.HammerKey;
                // Step hit-tests these hints by their words, checking for StopWord, so the
                // constants must stay the same strings. The hints Step reads are the ones laid out
                // by the last Paint.
                _hints.Add(press, _fight.State == Cast.Fighting ? LiftWord : StrikeWord, _fight.State == Cast.Fighting, 0f);
                if (_fight.State == Cast.Fighting) _hints.Add(Caps.Move, LeanWord, false, 0f);
            }
            _hints.Draw(img, FootY, W, Strip, Edge);
        }

        static void Ring(PixelPaint img, int cx, int cy, float r, Color32 c)
        {
            // At least 12 points, about 6 per pixel of radius, drawn as an ellipse 0.75 times as
            // tall as it is wide.
            int n = Mathf.Max(12, Mathf.RoundToInt(r * 6f));
            for (int i = 0; i < n; i++)
            {
                float a = (float)i / n * Mathf.PI * 2f;
                img.Blend(cx + Mathf.RoundToInt(Mathf.Cos(a) * r), cy + Mathf.RoundToInt(Mathf.Sin(a) * r * 0.75f), c);
            }
        }

        static readonly Color32 Ink = BoardArt.C(0xE8DCC4), Faint = BoardArt.C(0x9A8C76),
                                Good = BoardArt.C(0x8AC070), Bad = BoardArt.C(0xD8503C), Warn = BoardArt.C(0xE8B84A),
                                Strip = BoardArt.C(0x17110E), Edge = BoardArt.C(0x4A3424);

        /// <summary>
        /// Shallow to deep, indexed by Depth × 4.
        /// </summary>
        static readonly int[] Depths = { 0x6E8A6C, 0x587C6C, 0x436C64, 0x345A56, 0x284A4A };

        // ----- the fish's body, seen from above -----

        struct Look
        {
            public int Back, Flank, Fin, Spots;
            /// <summary>
            /// Slim is the half-width as a fraction of the length, with a floor of 1.8 px. Spots of
            /// 0 means none.
            /// </summary>
            public float Slim;
            public bool Bars, Sail;
        }

        enum Part : byte { None, Body, Fin, Eye }

        /// <summary>How a species is marked when seen from above. Anything not named keeps a plain
        /// default.</summary>
        static Look LookOf(string id)
        {
            // The ids must match exactly, case included.
            switch (id)
            {
                case "Pike":         return new Look { Back = 0x34401E, Flank = 0x6F7A3A, Fin = 0x8A6A34, Spots = 0xB8B878, Slim = 0.15f, Bars = true };
                case "Barbel":       return new Look { Back = 0x4E4228, Flank = 0x9A8456, Fin = 0xA8603A, Slim = 0.19f };
                case "Grayling":     return new Look { Back = 0x404850, Flank = 0x8A9298, Fin = 0x6A4A6A, Slim = 0.18f, Sail = true, Spots = 0x2A2A30 };
                case "RoachOnWithy": return new Look { Back = 0x4E5A60, Flank = 0xC0C8C8, Fin = 0xC04A30, Slim = 0.25f };
                case "FreshFish":    return new Look { Back = 0x44442A, Flank = 0x9A8A5A, Fin = 0x8A7A50, Slim = 0.19f, Spots = 0xB8402C };
                case "PondCarp":     return new Look { Back = 0x4E3E1C, Flank = 0xB08A3A, Fin = 0x7A5A2A, Slim = 0.29f };
                case "Burbot":       return new Look { Back = 0x3E3420, Flank = 0x6A5A3A, Fin = 0x5A4A2E, Slim = 0.13f, Spots = 0x2A2214 };
                default:             return new Look { Back = 0x46504A, Flank = 0x8A948A, Fin = 0x6A6A5A, Slim = 0.20f };
            }
        }
    }
}
