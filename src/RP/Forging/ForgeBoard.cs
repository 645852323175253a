/*
 * Runs one forging session on a 320x200 pixel screen and draws it. Step clamps the frame time,
 * takes input or autopilot commands, advances the ForgeSim in fixed ticks, then eases the hammer,
 * bellows, glow and spark effects. Paint reads that same state to draw the room, the work, the
 * hammer, the gauges, the captions, the footer hints and the result card. Fields written in Step
 * are read in Paint, so each frame's Step should run before its Paint. Close sets Done and raises
 * Finished at most once; after that Step does nothing.
 */
using System;
using System.Collections.Generic;
using Core;
using UI.Pixel;
using Games;
using RP.Boards;
using UnityEngine;

namespace RP.Forging
{

    public sealed partial class ForgeBoard : IPixelGame
    {
        /// <summary>
        /// The frame size. ShakeScene moves only the top 180 rows, and the footer is drawn from row
        /// 180.
        /// </summary>
        public const int W = 320;
        public const int H = 200;

        /// <summary>
        /// Words for the footer hints. AsideWord is also the heading of the result card when the
        /// piece was put aside.
        /// </summary>
        public const string StrikeWord = "Strike";
        public const string FireWord = "Fire";
        public const string OutWord = "Out";
        public const string BellowsWord = "Bellows";
        public const string DoneWord = "Done";
        public const string AsideWord = "Put aside";
        public const string WaterWord = "Water";
        public const string OilWord = "Oil";
        public const string PlungeWord = "Plunge";
        public const string TakeWord = "Take it";

        private const float Hover = 10f, Lift = 70f;              // angles of the hammer at rest and fully raised
        /// <summary>
        /// Seconds the hammer stays on the work after a blow, then seconds it takes to rebound.
        /// Swing, DrawHammer and Paint all treat _impactT &lt; ImpactHold as the moment of contact.
        /// </summary>
        private const float ImpactHold = 0.07f, Rebound = 0.10f;
        /// <summary>
        /// Smear also sets the slowest rate of a held aim key in Steer and adds to how long a dent
        /// stays lit in Paint.
        /// </summary>
        private const float Smear = 0.06f;                        // how long a blow's blur is drawn

        public int Width { get { return W; } }
        public int Height { get { return H; } }
        /// <summary>
        /// Set only by Close. Once it is true, Step returns at once.
        /// </summary>
        public bool Done { get; private set; }
        public event Action<ForgeBoard> Finished;

        /// <summary>
        /// Sound cues gathered during a Step and flushed at the end of it.
        /// </summary>
        public readonly Cues Cues = new Cues();

        /// <summary>
        /// Overwritten at the start of every Step when CapsFrom is set.
        /// </summary>
        public Caps Caps = Caps.Keyboard;
        public Outside Outside = Outside.Evening;

        /// <summary>
        /// When set, the hand input is skipped, ForgeAutopilot issues the commands each tick, and
        /// the Done stage closes by itself after 2.5 s.
        /// </summary>
        public bool Autopilot;
        /// <summary>
        /// Turns on the timed tutorial captions for the first 20 seconds of shaping.
        /// </summary>
        public bool FirstTime;
        /// <summary>
        /// Top shows this, or the template's Id when it is empty.
        /// </summary>
        public string Title = "";
        public Func<Caps> CapsFrom;
        public Func<Outside> OutsideFrom;             // read each step, like CapsFrom

        public bool UsesMouse { get { return true; } }

        public ForgeSim Sim { get { return _sim; } }
        public string CaptionFormat { get { return _capFormat; } }
        public FootHints Hints { get { return _hints; } }
        public float HammerAngle { get { return _theta + _tremble; } }

        public int ChargeMs
        {
            // Seconds held, rounded to milliseconds and capped at MaxChargeMs. For example, 0.4567
            // s gives 457. Returns -1 while nothing is held.
            get { return _charge < 0f ? -1 : Mathf.Min(_sim.Config.MaxChargeMs, Mathf.RoundToInt(_charge * 1000f)); }
        }
        public float Charge01
        {
            // The held milliseconds passed through the config's ChargePower and then Force01.
            // Returns 0 when not charging.
            get { return _charge < 0f ? 0f : (float)_sim.Config.Force01(_sim.Config.ChargePower(ChargeMs)); }
        }
        /// <summary>
        /// Both are false unless a blow is being held.
        /// </summary>
        public bool AtFull { get { return _charge >= 0f && ChargeMs >= _sim.Config.FullChargeMs; } }
        public bool GoingWild { get { return _charge >= 0f && _sim.Config.IsWild(ChargeMs); } }

        private readonly ForgeSim _sim;
        private readonly ForgeAutopilot _pilot = new ForgeAutopilot();
        private readonly List<ForgeCommand> _commands = new List<ForgeCommand>();
        private readonly FootHints _hints = new FootHints();

        private PixelPaint _paint;
        /// <summary>
        /// _acc holds frame time not yet spent on sim ticks; _t is the total seconds, used by the
        /// animations.
        /// </summary>
        private float _acc, _t;
        /// <summary>
        /// The last clamped frame time, which Steer uses for its held-key ramp.
        /// </summary>
        private float _dt = 1f / 30f;
        private float _charge = -1f;                              // seconds held; -1 = not
        private float _theta = Hover;                             // shown angle of the hammer
        /// <summary>
        /// _doneT stays -1 until the sim reaches Done and then counts seconds; _flashT is the time
        /// left on the flashed caption.
        /// </summary>
        private float _doneT = -1f, _flashT;
        /// <summary>
        /// Steps taken so far. The first two skip the hands and the autopilot.
        /// </summary>
        private int _frames;
        private int _column;                          // aim: which part of the surface you are hitting
        private float _keyColumn;                     // the key-held aim, a column at a time
        private float _steerHeld;                     // seconds an aim key has been held
        private float _gripX = -1f;                   // where the hammer's grip is, eased across the moves
        /// <summary>
        /// _impactT starts at 9 so that no blow is shown at the start; _shapeT counts only time
        /// spent in Shaping.
        /// </summary>
        private float _impactT = 9f, _shapeT;
        private int _impactCol = -1;                  // where the last blow landed
        private float _impactForce;                   // the harder blows dent longer and rebound higher
        private int _impactTilt = 0;                  // which way the last blow threw the face
        private bool _bellowsSent;
        private bool _armed;
        /// <summary>
        /// The first Step uses this to choose mouse mode, which is off for a pad.
        /// </summary>
        private bool _started;
        private string _flash;
        private string _capFormat;
        private string _capKey;               // the key the current format names, if any
        private bool _mouseMode = true;
        private Vector2Int _mouse = new Vector2Int(-1, -1);

        /// <summary>
        /// Seeded from the sim's seed.
        /// </summary>
        private Rng _fx;                              // random for the effects only
        private float _tremble, _glow = 0.4f, _impactFrom;
        /// <summary>
        /// These timers also start at 9, past their limits, so no steam and no shake show before
        /// the first event.
        /// </summary>
        private float _steamT = 9f, _shakeT = 9f, _flashCol;
        private Vector2Int _steamAt;
        private float _shake;
        /// <summary>
        /// The flash where the face meets the work: its age, centre x, half width and force. Sparks
        /// advances _contactT.
        /// </summary>
        private float _contactT = 9f, _contactX, _contactHalf, _contactForce;
        private float _pump, _squeeze, _blast;        // 0..1

        private const GameKey KeyKeys = GameKey.Space | GameKey.Enter | GameKey.Shift
                                      | GameKey.UseItem | GameKey.One | GameKey.Two | GameKey.F;
        /// <summary>
        /// How long the current shake runs. Paint shakes the frame while _shakeT is below it.
        /// </summary>
        private float _shakeFor;

        private readonly List<Spark> _sparks = new List<Spark>();
        /// <summary>
        /// Hot is 0 for the hottest iron, up to 2. Flakes fall faster and can settle on the bar.
        /// </summary>
        private struct Spark { public Vector2 At, V; public float Age, Life; public int Hot; public bool Flake; }

        /// <summary>
        /// Holds that fill while Done or Back is held. T &gt; 0 means a hold is under way, and Fill
        /// drives the footer's fill bar.
        /// </summary>
        private BoardHold _finish = new BoardHold(0.6f);
        private BoardHold _leave = new BoardHold(0.8f);
        private string _shapeText, _careText;
        private readonly string[] _cardLines = new string[5];
        /// <summary>
        /// The -1 values force the first rebuild of the cached side texts and card lines.
        /// </summary>
        private int _sideTick = -1, _shapePct = -1, _carePct = -1, _cardQ = -1;

        /// <summary>
        /// The aim starts at the middle column; with 40 columns that is column 20.
        /// </summary>
        public ForgeBoard(ForgeSim sim)
        {
            _sim = sim;
            _column = sim.H.Length / 2;
            _keyColumn = _column;
            _fx = new Rng(sim.Seed ^ 0xF0F0UL);
        }

        /// <summary>
        /// Commands go straight to the sim and take effect before its next Tick.
        /// </summary>
        private void Send(ForgeCommand c) { _sim.Apply(c); }

        public void Step(float dt, in GameInput input)
        {
            if (Done) return;
            // The 0.1 s cap keeps a stalled frame from moving the effects and the sim a long way
            // at once.
            dt = Mathf.Min(dt, 0.1f);
            _dt = dt;
            if (CapsFrom != null) Caps = CapsFrom();
            if (OutsideFrom != null) Outside = OutsideFrom();
            // Only the first Step picks the input mode.
            if (!_started) { _started = true; _mouseMode = !Caps.Pad; }
            _t += dt; _frames++; _flashT -= dt;
            Sparks(dt);
            Fire(dt);

            // Once the sim is Done it is no longer ticked; only the hammer, the sounds and the
            // close timer run. The autopilot closes after 2.5 s, and a player can close after 0.3
            // s with confirm, back or a click.
            if (_sim.Stage == ForgeStage.Done)
            {
                _doneT = _doneT < 0 ? 0f : _doneT + dt;
                if (Autopilot ? _doneT > 2.5f : _doneT > 0.3f && (input.Confirm || input.Back || input.Click))
                    Close();
                Swing(dt);
                Heard();
                Cues.Flush();
                return;
            }
            if (_frames > 2 && !Autopilot) Hands(in input);   // the first frame's stale Down must not strike
            if (Done) return;                                 // the hand was put aside
            if (_sim.Stage == ForgeStage.Shaping) _shapeT += dt;

            // Fixed-step loop. With TickRate 30 (step 0.033 s) and a clamped dt of 0.1 s, three
            // ticks run. After eight ticks in one frame any remainder is dropped at the reset
            // below.
            _acc += dt;
            float step = 1f / _sim.Config.TickRate;
            int n = 0;
            while (_acc >= step && n++ < 8 && _sim.Stage != ForgeStage.Done)
            {
                _acc -= step;
                // The autopilot decides once per tick. A Strike moves the aim to its column, and
                // the pilot's charge is copied into _charge so that the hammer lifts as it would
                // for a player.
                if (Autopilot && _frames > 2)
                {
                    _commands.Clear();
                    _pilot.Step(_sim, _commands);
                    foreach (ForgeCommand c in _commands)
                    {
                        if (c.Kind == ForgeCommandKind.Strike) _column = c.A;
                        Send(c);
                    }
                    _charge = _pilot.ChargeMs >= 0 ? _pilot.ChargeMs / 1000f : -1f;
                    if (_pilot.AimColumn >= 0) _column = _pilot.AimColumn;
                }
                _sim.Tick();
            }
            if (n >= 8) _acc = 0f;

            // Heard runs after the ticks so that it sees this frame's sim state, and Cues are
            // flushed last.
            Heard();
            Swing(dt);
            Cues.Flush();
        }

        /// <summary>
        /// While the bellows run, _pump loops every 0.7 s and plays a cue on the first frame and at
        /// each wrap. The squeeze rises over the first 35% of the cycle and falls over the rest;
        /// the blast is a sine over the first half, peaking at 1 when _pump is 0.25. Without
        /// bellows, both decay.
        /// </summary>
        private void Fire(float dt)
        {
            if (_sim.BellowsOn)
            {
                float was = _pump;
                _pump += dt / 0.7f;
                if (_pump >= 1f || was == 0f)
                {
                    _pump = Mathf.Repeat(_pump, 1f);
                    Cues.Add("World/Torch/Light", _sim.InFire ? 0.35f : 0.25f, 0.7f);
                }
                _squeeze = _pump < 0.35f ? Ease.Smooth(_pump / 0.35f)
                                         : 1f - Ease.Smooth((_pump - 0.35f) / 0.65f);
                _blast = _pump < 0.5f ? Mathf.Sin(_pump / 0.5f * Mathf.PI) : 0f;
            }
            else
            {
                _pump = 0f;
                _squeeze = Mathf.MoveTowards(_squeeze, 0f, dt * 2.5f);
                _blast = Mathf.MoveTowards(_blast, 0f, dt * 4f);
            }
            // The glow target is 0.38, plus 0.42 + 0.18 × blast with the bellows on, plus 0.04 in
            // the fire, so at most 1.02. The glow climbs toward it at 1.6 per second and falls at
            // 0.35.
            float target = 0.38f + (_sim.BellowsOn ? 0.42f + 0.18f * _blast : 0f)
                         + (_sim.InFire ? 0.04f : 0f);
            _glow = Mathf.MoveTowards(_glow, target, dt * (target > _glow ? 1.6f : 0.35f));
            _steamT += dt;
            _shakeT += dt;
        }

        private void Release()
        {
            // The charge is read before it is cleared. Letting go while the work is in the fire
            // drops the blow without sending anything.
            int ms = ChargeMs; _charge = -1f;
            if (ms >= 0 && !_sim.InFire)
                Send(ForgeCommand.Strike(_column, ms));
        }

        private void Steer(in GameInput input)
        {
            // A push counts as held only past 0.3. Releasing it resets the hold timer, so the next
            // push is a tap again.
            float h = Mathf.Abs(input.Steer);
            if (h > 0.3f) _steerHeld += _dt; else _steerHeld = 0f;
            // A tap moves one column; a held key ramps with how far it is pushed.
            if (_steerHeld < 0.3f)
            {
                if (input.Left) _keyColumn = Mathf.Round(_keyColumn) - 1f;
                if (input.Right) _keyColumn = Mathf.Round(_keyColumn) + 1f;
            }
            else
                _keyColumn += Mathf.Sign(input.Steer) * 40f * (Smear + (0.94f * Mathf.Pow(Mathf.Min(1f, (h - 0.2f) / 0.8f), 2.2f))) * _dt;
            // Clamped to the bar's columns before rounding, so _column is always a valid index.
            _keyColumn = Mathf.Clamp(_keyColumn, 0f, _sim.H.Length - 1);
            _column = Mathf.RoundToInt(_keyColumn);
        }

        /// <summary>
        /// Three phases. During the hold the hammer lies flat, or tilted for a tilted blow. During
        /// the rebound it rises from 0 to 12 + 14 × min(1.2, force) degrees; force 1 gives 26.
        /// After that it eases toward the hover angle, or toward the lift the charge asks for:
        /// Charge01 0.5 gives 10 + 60 × 0.5 = 40.
        /// </summary>
        private void Swing(float dt)
        {
            _impactT += dt;
            if (_impactT < ImpactHold)
                _theta = _impactTilt == 0 ? 0f : TiltAngle(_impactTilt);
            else if (_impactT < ImpactHold + Rebound)
                _theta = Mathf.Lerp(0f, 12f + 14f * Mathf.Min(1.2f, _impactForce), Ease.Out((_impactT - ImpactHold) / Rebound));
            else
            {
                float tgt = Hover;
                if (_charge >= 0f) tgt = Hover + (Lift - Hover) * Charge01;
                _theta += (tgt - _theta) * Mathf.Min(1f, dt * 14f);
            }
            _tremble = _impactT >= ImpactHold + Rebound && AtFull ? Tremble() : 0f;
            // The grip stays over where the blow landed until the rebound is over, and after that
            // it eases, so a change of column is a hand coming over rather than a jump.
            int col = _impactT < ImpactHold + Rebound && _impactCol >= 0 ? _impactCol : _column;
            float wantX = ForgeArt.ColumnX(_sim, Mathf.Clamp(col, 0, _sim.H.Length - 1));
            // The grip snaps into place on the first frame (_gripX is -1) and at every impact.
            // Otherwise it closes about 22 × dt of the gap each frame.
            _gripX = _gripX < 0f || _impactT < ImpactHold ? wantX
                   : _gripX + (wantX - _gripX) * Mathf.Min(1f, dt * 22f);
        }

        // Which way a tilted blow throws the head, read off the tool's own face.
        private static float TiltAngle(int tilt)
        {
            // The face's two edges are turned by 8 degrees about the grip; the lower one decides
            // the sign, giving ±8 degrees.
            ForgeTools.Tool t = ForgeTools.Hammer;
            Vector2 r = new Vector2(t.FaceHalf, 0f);
            bool claw = t.FromGrip(t.Face + r, 8f).y > t.FromGrip(t.Face - r, 8f).y;
            return claw != (tilt > 0) ? -8f : 8f;
        }

        // A held full swing trembles, more the longer it is held, and hard once it goes wild.
        private float Tremble()
        {
            ForgeConfig c = _sim.Config;
            // f is how far the hold has gone from full charge to wild. With full at 800 ms and
            // wild at 1400 ms, 1100 ms gives f = 0.5 and an amplitude of 1.4. The Max(1, …) keeps
            // the division from being by zero.
            float f = Mathf.Clamp01((ChargeMs - c.FullChargeMs) / (float)Mathf.Max(1, c.WildAfterMs - c.FullChargeMs));
            return (GoingWild ? 4.5f : 0.6f + 1.6f * f) * Mathf.Sin(_t * (GoingWild ? 47f : 31f));
        }
        private void Shake(float seconds, float amount)
        {
            // Restarts the shake, replacing any one already running.
            _shakeT = 0f; _shake = amount; _shakeFor = seconds;
        }

        // Sparks and scale flakes from a blow at (x, y): hotter iron and a harder blow throw more
        // sparks, cooler iron more flakes.
        private void Burst(int x, int y, float half, int heat, float force)
        {
            // pow runs from 0 to 3.12. At heat 900 and force 1, pow is 2.4, giving 21 sparks, 9
            // flakes and Hot 2. Below 760 a blow needs pow of at least 0.8 to throw any sparks.
            float pow = 2.4f * Mathf.Clamp(force, 0f, 1.3f);
            int hard = Mathf.RoundToInt(heat > 1000 ? 6f + pow * 9f
                                      : heat > 880 ? 4f + pow * 7f : heat > 760 ? 2f + pow * 4.5f
                                      : pow >= 0.8f ? pow * 1.5f : 0f);
            int flakes = Mathf.RoundToInt(heat > 950 ? 1f + pow : heat > 760 ? 2f + pow * 3f : 3f + pow * 5f);
            int hot = heat > 1080 ? 0 : heat > 940 ? 1 : 2;
            float speed = 55f + 40f * pow;
            // Sparks fly 12 to 67 degrees upward, alternating sides. The caps keep the list at
            // about 160 sparks and 170 entries in all.
            for (int i = 0; i < hard && _sparks.Count < 160; i++)
            {
                float side = (i & 1) == 0 ? -1f : 1f;        // alternate sides
                float a = (12f + (float)_fx.NextDouble() * 55f) * Mathf.Deg2Rad;
                float v = speed * (0.6f + (float)_fx.NextDouble() * 0.8f);
                _sparks.Add(new Spark
                {
                    At = new Vector2(x + side * (half + 1f), y - 1),
                    V = new Vector2(side * Mathf.Cos(a) * v, -Mathf.Sin(a) * v),
                    Life = 0.18f + (float)_fx.NextDouble() * (0.18f + pow * 0.08f), Hot = hot,
                });
            }
            for (int i = 0; i < flakes && _sparks.Count < 170; i++)
            {
                float side = (i & 1) == 0 ? -1f : 1f;
                _sparks.Add(new Spark
                {
                    At = new Vector2(x + side * (half + (float)_fx.NextDouble() * 2f), y - 1),
                    V = new Vector2(side * (15f + (float)_fx.NextDouble() * (25f + pow * 20f)),
                                    -25f - (float)_fx.NextDouble() * (25f + pow * 18f)),
                    Life = 0.6f + (float)_fx.NextDouble() * 0.35f, Flake = true,
                });
            }
        }
        private void Sparks(float dt)
        {
            _contactT += dt;
            // Walks backward so that RemoveAt does not skip entries. Flakes fall under 300 px/s²
            // and sparks under 200.
            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                Spark s = _sparks[i]; s.Age += dt;
                if (s.Age >= s.Life) { _sparks.RemoveAt(i); continue; }
                s.V.y += (s.Flake ? 300f : 200f) * dt; s.At += s.V * dt;
                // A flake that reaches the top of the bar rests there.
                if (s.Flake && !_sim.IsDish && s.At.y > 111f && s.At.x > 112f && s.At.x < 246f)
                { s.At.y = 111f; s.V = Vector2.zero; }
                // Spark is a struct, so the changed copy must be written back into the list.
                _sparks[i] = s;
            }
        }
        // Young sparks are drawn under the hammer, older ones over it.
        private void DrawSparks(PixelPaint p, bool young)
        {
            foreach (Spark s in _sparks)
            {
                // The young ones are the sparks less than 0.05 s old.
                if ((s.Age < 0.05f) != young) continue;
                float lt = s.Age / s.Life;
                if (s.Flake) ForgeArt.Flake(p, s.At, s.Age * 3f + s.Life, lt);
                else ForgeArt.Streak(p, s.At, s.V, s.Hot, lt);
            }
        }

        /// <summary>
        /// Caption shows the text while _flashT is above 0, and Top colours it as a warning while
        /// the current caption is that flash.
        /// </summary>
        private void Flash(string text, float seconds = 2f) { _flash = text; _flashT = seconds; }

        private void Close()
        {
            // Guards against a second Finished.
            if (Done) return;
            Done = true;
            if (Finished != null) Finished(this);
        }

        /// <summary>Leave without taking the piece.</summary>
        public void Abort(string why) { Abort(); }

        public void Abort()
        {
            if (Done) return;
            // The sim is told to abort only while it is still running.
            if (_sim.Stage != ForgeStage.Done)
                Send(ForgeCommand.Abort());
            Close();
        }

        public PixelPaint Paint()
        {
            // Layers in order: room, fire, bellows, the work, young sparks, hammer, old sparks,
            // contact flash, steam, shake, then the gauges, text and card on top.
            PixelPaint p = PixelPaint.Fresh(ref _paint, W, H);
            bool dish = _sim.IsDish;
            ForgeArt.Room(p, dish, _glow, _t, in Outside);
            ForgeArt.Fire(p, _t, _glow, _blast, _sim.InFire, _sim.Heat, dish);
            ForgeArt.Bellows(p, _squeeze);

            // How long a blow's dent stays lit; a harder blow longer.
            bool drawsBar = _sim.Stage == ForgeStage.Shaping;
            // The dent stays lit for 0.08 + 0.06 × min(1, force) seconds, 0.11 at force 0.5, and
            // fades linearly. impact is 2 for force of 0.55 or more during the hold, 1 for a
            // softer blow, and 0 otherwise.
            float dip = 0.08f + Smear * Mathf.Min(1f, _impactForce);
            int col = _impactT < dip ? _impactCol : -1;
            float hot = col >= 0 ? 1f - _impactT / dip : 0f;
            int impact = col >= 0 && _impactT < ImpactHold ? (_impactForce >= 0.55f ? 2 : 1) : 0;
            double lo, hi;
            // In the fire it is glowing and hidden - the heat bar in the panel is how you judge it.
            if (!_sim.InFire)
            {
                // Where the hammer is aimed, marked on the work while shaping.
                int charging = drawsBar && !Autopilot && _impactT > ImpactHold ? _column : -1;
                // The tempering view shows while tempering, and after Done for a hardened piece
                // that neither cracked nor was aborted. A cracked or aborted piece draws nothing.
                if (_sim.Stage == ForgeStage.Temper ||
                    (_sim.Stage == ForgeStage.Done && _sim.Result != null &&
                     !_sim.Result.Cracked && _sim.Template.Hardened && !_sim.Result.Aborted))
                {
                    if (dish) ForgeArt.Plate(p, _sim, -1, _t, -1, 0f, 0);
                    else ForgeArt.Tempering(p, _sim);
                }
                else if (_sim.Stage != ForgeStage.Done ||
                         (_sim.Result != null && !_sim.Result.Cracked && !_sim.Result.Aborted))
                    if (dish) ForgeArt.Plate(p, _sim, charging, _t, col, hot, impact);
                    else ForgeArt.Bar(p, _sim, charging, _t, col, hot, impact);
            }
            DrawSparks(p, young: true);
            // The hammer shows only while shaping and with the work out of the fire.
            if (drawsBar && !_sim.InFire) DrawHammer(p, impact);
            DrawSparks(p, young: false);
            // The flash where the face meets the work, for a hard enough blow.
            if (_contactT < 0.045f && _contactForce >= 0.5f && !_sim.InFire && _impactCol >= 0)
                ForgeArt.Contact(p, _contactX, ForgeArt.SurfaceAt(_sim, _impactCol) + 1 + impact, _contactHalf,
                                 _contactForce >= 0.95f ? 3 : 2);
            if (_steamT < 1.8f) ForgeArt.Steam(p, _steamAt.x, _steamAt.y, _steamT);
            // The shake is applied after the scene and before the gauges and panels, so those stay
            // still. Even frames shift down by ceil(_shake) and odd frames shift up by one.
            if (_shakeT < _shakeFor)
                ShakeScene(p, (_frames & 1) == 0 ? Mathf.CeilToInt(_shake) : -1);

            // The quench stage replaces the ideal range with its own. In Temper, lo and hi go
            // unused.
            _sim.IdealRange(out lo, out hi);
            if (_sim.Stage == ForgeStage.Temper)
                ForgeArt.TemperScale(p, _sim, _t);
            else
            {
                if (_sim.Stage == ForgeStage.Quench) _sim.Config.QuenchRange(_sim.Skill, out lo, out hi);
                ForgeArt.Gauge(p, _sim, lo, hi, BandName(_sim.Heat), _t);
            }
            Side(p);
            Vessels(p);
            Top(p);
            Footer(p);
            if (_sim.Stage == ForgeStage.Done && _sim.Result != null)
                Card(p, _sim.Result);
            return p;
        }

        // The hammer over the aimed column, lifted and drawn back as its angle rises, with the
        // charge meter beside it while a blow is held.
        private void DrawHammer(PixelPaint p, int dip)
        {
            ForgeTools.Tool t = ForgeTools.Hammer;
            // Uses the same column rule as Swing, so the head stays on the dent until the rebound
            // ends.
            int col = _impactT < ImpactHold + Rebound && _impactCol >= 0 ? _impactCol : _column;
            float surface = ForgeArt.SurfaceAt(_sim, col) + 1 + dip;
            Vector2 grip = t.FaceFromGrip(0f);
            Vector2 strike = _impactT < ImpactHold && _impactTilt != 0 ? t.FaceFromGrip(_theta) : grip;
            float th = _theta + _tremble;
            // At full lift the grip is drawn 6 px right and 12 px higher; Whoosh is given the same
            // offsets.
            float lt = Mathf.Clamp01(th / Lift);
            // For a tilted impact the face's position at that angle is used, so the tilted face
            // still sits on the surface.
            float gripX = _gripX - strike.x + lt * 6f;
            float gripY = surface - strike.y - lt * 12f;
            // The blur shows for a blow that started above 20 degrees and is less than Smear
            // seconds old.
            if (_impactT < Smear && _impactFrom > 20f) Whoosh(p, t, _impactFrom, surface, Lift, 6f, 12f);
            t.Draw(p, gripX, gripY, th);
            // The meter sits 15 px left of the grip and 13 px above the surface.
            if (_charge >= 0f) ForgeArt.ChargeMeter(p, Mathf.RoundToInt(_gripX) - 15, Mathf.RoundToInt(surface) - 13,
                                                   Charge01, AtFull, GoingWild, _t);
        }

        // Motion blur for a fast blow: the head's two edges printed along the arc it swung
        // through, thinning out with a dither toward the start of the swing.
        private void Whoosh(PixelPaint p, ForgeTools.Tool t, float from, float surface, float lift, float back, float up)
        {
            Vector2 grip = t.FaceFromGrip(0f);
            Vector2 edgeA = new Vector2(-t.FaceHalf, t.Peen.y + 3f);
            Vector2 edgeB = new Vector2(-t.FaceHalf, t.Face.y - 2f);
            Color32 faceCol = ForgeArt.C(0xC8C6C0), edgeCol = ForgeArt.C(0x8A8890);
            // The arc runs from 75% of the start angle down to 15% of it, but never below 4, in
            // half-degree steps. A blow from 60 degrees covers 45 down to 9.
            float start = Mathf.Max(4f, from * 0.15f), end = from * 0.75f;
            for (float th = end; th >= start; th -= 0.5f)
            {
                float lt = Mathf.Clamp01(th / lift);
                // a is 0 at the low end of the arc and 1 at the high end. The face edge is solid
                // below 0.5 and the other edge below 0.35. Above those, each pixel is drawn only
                // while its Bayer value is under a threshold that falls to 0 at a = 1.
                float a = (th - start) / Mathf.Max(1f, end - start);
                Vector2 o = new Vector2(_gripX - grip.x + lt * back, surface - grip.y - lt * up);
                Vector2 f = o + t.FromGrip(edgeA, th), g = o + t.FromGrip(edgeB, th);
                int fx = Mathf.RoundToInt(f.x), fy = Mathf.RoundToInt(f.y);
                int gx = Mathf.RoundToInt(g.x), gy = Mathf.RoundToInt(g.y);
                if (a < 0.5f || BoardArt.Bayer(fx, fy) < 16f * (1f - a) * 1.4f) p.Set(fx, fy, faceCol);
                if (a < 0.35f || BoardArt.Bayer(gx, gy) < 16f * (1f - a)) p.Set(gx, gy, edgeCol);
            }
        }

        // Shifts the room part of the frame down (dy > 0) or up (dy < 0) by dy rows.
        private static void ShakeScene(PixelPaint p, int dy)
        {
            // Array.Copy handles the overlap. The rows uncovered by the shift keep the pixels they
            // had: with dy = 2, rows 0 to 177 move to 2 to 179, and rows 0 and 1 stay as they
            // were.
            if (dy > 0) Array.Copy(p.Px, 0, p.Px, W * dy, W * (180 - dy));
            else if (dy < 0) Array.Copy(p.Px, W * -dy, p.Px, 0, W * (180 + dy));
        }
        private string BandName(double heat)
        {
            // Any band id not listed falls through to "White!".
            switch (_sim.Config.BandAt(heat).Id)
            {
                case "black": return "Black";
                case "dullRed": return "Dull red";
                case "cherry": return "Cherry";
                case "orange": return "Orange";
                case "yellow": return "Yellow";
                default: return "White!";
            }
        }

        /// <summary>
        /// Key names show only on a keyboard that is not in mouse mode; otherwise the generic caps
        /// show.
        /// </summary>
        private string HammerCap { get { return !Caps.Pad && !_mouseMode ? Caps.HammerKey : Caps.Hammer; } }
        private string BellowsCap { get { return !Caps.Pad && !_mouseMode ? Caps.BellowsKey : Caps.Bellows; } }

        private void Top(PixelPaint p)
        {
            string item = string.IsNullOrEmpty(Title) ? _sim.Template.Id : Title;
            // Caption is recomputed on every paint. Side runs before Top, so _shapePct is current
            // when Caption reads it.
            GameArt.Said(p, item, PixelArt.Body, 6, 4, ForgeArt.Brass);
            Caption();
            bool flash = _flashT > 0f && !string.IsNullOrEmpty(_flash) && _capFormat == _flash;
            FootHints.Caption(p, _capFormat, _capKey, 6, 18,
                              flash || GoingWild ? ForgeArt.Warn : ForgeArt.Ink);
        }

        // The side card: shape and heat care so far, and the flaws. The texts are rebuilt only
        // when a percentage changes.
        private void Side(PixelPaint p)
        {
            // Recomputed at most once per sim tick, even when several paints fall within one tick.
            if (_sideTick != _sim.Ticks)
            {
                _sideTick = _sim.Ticks;
                int sh = Mathf.RoundToInt((float)_sim.Shape() * 100f),
                    ca = Mathf.RoundToInt((float)_sim.HeatCare * 100f);
                if (sh != _shapePct) _shapeText = Loc.F("Shape {0}%", sh);
                if (ca != _carePct) _careText = Loc.F("At heat {0}%", ca);
                _shapePct = sh; _carePct = ca;
            }
            int x = 258, y = 122;
            // A share above 80% shows in the good colour.
            GameArt.Said(p, _shapeText, PixelArt.Body, x, y, _shapePct > 80 ? ForgeArt.Good : ForgeArt.Ink);
            GameArt.Said(p, _careText, PixelArt.Body, x, y + 11, _carePct > 80 ? ForgeArt.Good : ForgeArt.Ink);

            int cA = 0, cB = 0, cC = 0;
            // Cracks and thin spots are counted on their own; every other flaw kind falls into the
            // third group.
            foreach (Flaw f in _sim.Flaws)
            {
                if (f.Kind == FlawKind.Crack) cA++;
                else if (f.Kind == FlawKind.ThinSpot) cB++;
                else cC++;
            }
            int bx = x;
            Flaws(p, ref bx, y + 23, cA, 0);
            Flaws(p, ref bx, y + 23, cB, 1);
            Flaws(p, ref bx, y + 23, cC, 2);
            // A dish gets a warning once its blows since the last anneal reach WorkHardenAfter.
            if (_sim.IsDish && _sim.BlowsSinceAnneal >= _sim.Config.WorkHardenAfter)
                GameArt.Said(p, "Hard", PixelArt.Body, x, y + 34, ForgeArt.Warn);
        }

        private static void Flaws(PixelPaint p, ref int x, int y, int n, int kind)
        {
            // A zero count draws nothing and leaves x unchanged.
            if (n <= 0) return;
            Color32 edge = ForgeArt.C(0x140F12);
            Color32 hit = kind == 1 ? ForgeArt.Warn : ForgeArt.Bad;
            switch (kind)
            {
                case 0: // crack
                    for (int k = 0; k < 7; k++)
                    {
                        // The offset runs 0,1,1,0,0,1,1 down the seven rows, making a zigzag
                        // crack.
                        int step = (k & 2) == 0 ? (k & 1) : 1 - (k & 1);
                        p.Set(x + step + 2, y + k + 1, edge); p.Set(x + step + 1, y + k, hit);
                    }
                    break;
                case 1: // thin spot
                    p.Fill(x, y + 2, 7, 4, edge);
                    p.Fill(x, y + 1, 6, 4, hit); p.Fill(x + 2, y + 1, 2, 2, edge);
                    break;
                default: // sand pocket
                    p.Fill(x + 1, y + 3, 5, 4, edge);
                    p.Fill(x + 1, y + 2, 4, 4, hit); p.Set(x + 2, y + 1, hit);
                    p.Set(x + 3, y, ForgeArt.Warn); p.Set(x + 2, y + 4, ForgeArt.Warn);
                    break;
            }
            // Counts past nine show as 9+; the digit strings are shared.
            string n2 = Digits[Mathf.Min(n, 10)];
            GameArt.Said(p, n2, PixelArt.Body, x + 9, y, hit);
            // Moves x past the icon, the count and a 7 px gap, ready for the next kind.
            x += 9 + PixelText.Width(n2,  PixelArt.Body) + 7;
        }

        private static readonly string[] Digits = new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "9+" };

        // A button cap with its word to its right, centred on cx.
        private static void Tag(PixelPaint p, string cap, string word, int cx, int y)
        {
            // The cap, a 3 px gap and the word are measured as one width and centred on cx.
            int capW = ButtonCap.Width(cap, 15, 8);
            int w = capW + 3 + PixelText.Width(word, PixelArt.Body);
            int left = cx - w / 2;
            ButtonCap.Draw(p, left, y, capW, cap, 1, false);
            GameArt.Said(p, word, PixelArt.Body, left + capW + 3, y + 3, ForgeArt.Ink);
        }

        private void Footer(PixelPaint p)
        {
            // Rebuilt on every paint. The Strike hint fills with the charge as a share of
            // FullChargeMs.
            _hints.Clear();
            string fireWord = _sim.InFire ? OutWord : FireWord;
            _hints.Left(Caps.Back, AsideWord, true, _leave.Fill);
            switch (_sim.Stage)
            {
                case ForgeStage.Shaping:
                    _hints.Add(HammerCap, StrikeWord, true, _charge < 0 ? 0f : Mathf.Clamp01((float)ChargeMs / _sim.Config.FullChargeMs));
                    _hints.Add(Caps.Fire, fireWord);
                    _hints.Add(BellowsCap, BellowsWord);
                    _hints.Add(Caps.Done, DoneWord, true, _finish.Fill);
                    break;
                case ForgeStage.Quench:
                    _hints.Add(Caps.Water, WaterWord);
                    if (_sim.HasOil) _hints.Add(Caps.Oil, OilWord);
                    _hints.Add(Caps.Fire, fireWord);
                    _hints.Add(BellowsCap, BellowsWord);
                    break;
                case ForgeStage.Temper:
                    _hints.Add(Caps.Plunge, PlungeWord);
                    break;
                default:
                    // Clearing again also drops the put-aside hint, so only Take it remains once
                    // the sim is done.
                    _hints.Clear();
                    _hints.Add(Caps.Use, TakeWord);
                    break;
            }
            _hints.Draw(p, 180, W, ForgeArt.C(0x17110E), ForgeArt.C(0x4A3424));
        }

        private void Caption()
        {
            // Priority: the put-aside hold first, then a flash, then the stage's own advice.
            // _capKey is set only when the format has a {0} for it.
            _capKey = null;
            if (_leave.T > 0f) { _capFormat = "Hold {0} to put it aside - the iron goes back"; _capKey = Caps.Back; return; }
            if (_flashT > 0f && !string.IsNullOrEmpty(_flash)) { _capFormat = _flash; return; }

            switch (_sim.Stage)
            {
                case ForgeStage.Shaping:
                    // The tutorial steps every 4 seconds of shaping time and ends at 20.
                    if (FirstTime && !Autopilot && _shapeT < 20f)
                    {
                        if (_shapeT < 4f) { _capFormat = _mouseMode && !Caps.Pad ? "Point with the mouse where the hammer falls" : "{0} - where the hammer falls"; _capKey = Caps.Move; }
                        else if (_shapeT < 8f) { _capFormat = "Hold {0} longer for a harder blow"; _capKey = HammerCap; }
                        else _capFormat = _shapeT < 12f ? "Let go at the top - held too long, the blow goes wild"
                                        : _shapeT < 16f ? "Strike while the arrow is in the green bracket"
                                        : "Hammer the bar down to the dotted line";
                    }
                    else if (GoingWild) _capFormat = "Too long - it will go wild!";
                    else if (AtFull) _capFormat = "Full swing - let go!";
                    else if (_finish.T > 0f) { _capFormat = "Hold {0} - done shaping, off to the quench"; _capKey = Caps.Done; }
                    else if (_sim.InFire) _capFormat = _sim.InIdeal(_sim.Heat) ? "Hot enough - take it out"
                                                    : _sim.BellowsOn ? "Heating..." : "Heating... the bellows make it quicker";
                    else if (_sim.Heat < 560) _capFormat = "Cold - back into the fire";
                    else if (_shapePct >= 85) { _capFormat = "Close to the line - hold {0} when it is done"; _capKey = Caps.Done; }
                    else _capFormat = _sim.IsDish ? "Beat the sheet down to the dotted curve"
                                     : "Hammer it down to the dotted line";
                    break;
                case ForgeStage.Quench:
                    double a, b;
                    _sim.Config.QuenchRange(_sim.Skill, out a, out b);
                    // Below the bracket, above it, or inside it.
                    _capFormat = _sim.Heat < a ? "Heat it to the bracket for the quench"
                                : _sim.Heat > b ? "Too hot - let it cool a little" : "Now - quench it!";
                    break;
                case ForgeStage.Temper:
                    _capFormat = "Plunge it when the colour reaches the bracket"; break;
                default:
                    _capFormat = null; break;
            }
        }

        private void Card(PixelPaint p, ForgeResult r)
        {
            var rect = new RectInt(86, 30, 150, 70);
            ForgeArt.Slip(p, rect.x, rect.y, rect.width, rect.height);
            Color32 dark = PixelUI.InkDark, col = ForgeArt.C(0x8A1A10);
            int x = rect.x + 12, y = rect.y + 10;

            if (r.Cracked)
            {
                PixelText.Draw(p, "Cracked", PixelArt.Caps, x, y, col);
                PixelText.Draw(p, "Only good for scrap now", PixelArt.Body, x, y + 22, dark);
                return;
            }
            if (r.Aborted)
            {
                PixelText.Draw(p, AsideWord, PixelArt.Caps, x, y, dark);
                PixelText.Draw(p, "The iron goes back", PixelArt.Body, x, y + 22, dark);
                return;
            }

            // The lines are rebuilt only when the quality number changes.
            if (_cardQ != r.Q)
            {
                _cardQ = r.Q;
                _cardLines[0] = Loc.F("Quality {0}", r.Q);
                // This line shows only when the worked quality was higher than the capped one.
                _cardLines[1] = r.QRaw > r.Q ? Loc.F("(worked {0}, your skill caps it)", r.QRaw) : null;
                _cardLines[2] = Loc.F("Shape {0}%  At heat {1}%", Mathf.RoundToInt((float)r.Shape * 100f), Mathf.RoundToInt((float)r.HeatCare * 100f));
                _cardLines[3] = !_sim.Template.Hardened ? "Plate - no hardening"
                              : r.Soft ? "Soft - never hardened"
                              : r.Hardening >= 1 ? Loc.F("Hardened, tempered to {0}", ForgeArt.TemperName[(int)r.Temper].ToLowerInvariant())
                              : Loc.F("Tempered to {0} - off the mark", ForgeArt.TemperName[(int)r.Temper].ToLowerInvariant());
                _cardLines[4] = r.Flaws > 0 ? Loc.F("Flaws: {0}", r.Flaws) : null;
            }
            PixelText.Draw(p, _cardLines[0], PixelArt.Caps, x, y - 2, dark);
            if (_cardLines[1] != null) PixelText.Draw(p, _cardLines[1], PixelArt.Body, x, y + 12, PixelUI.Ink);
            PixelText.Draw(p, _cardLines[2], PixelArt.Body, x, y + 24, dark);
            PixelText.Draw(p, _cardLines[3], PixelArt.Body, x, y + 34, dark);
            if (_cardLines[4] != null) PixelText.Draw(p, _cardLines[4], PixelArt.Body, x, y + 44, col);
        }
    }
}
