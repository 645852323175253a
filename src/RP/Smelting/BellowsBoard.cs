/*
 * Runs a BellowsSim as a pixel game. Each Step reads input, turns presses into Pump calls and
 * advances the sim at its fixed tick rate. It then turns the sim's queued events into sound cues
 * and flashed captions. Paint draws from the sim's state plus the bellows phase kept here. Holding
 * stop ends the game as aborted; once the sim is over, any confirm, back or click closes it. Both
 * go through Close, which sets Done and raises Finished once; after that, Step does nothing.
 */
using System;
using Core;
using Games;
using RP.Boards;
using RP.Forging;
using UI.Pixel;
using UnityEngine;

namespace RP.Smelting
{
    /// <summary>
    /// The bloomery as a pixel game: each press is a stroke of the bellows, the heat gauge shows
    /// the band to hold, and the blooms of the charge fill their slabs as they are drawn.
    /// </summary>
    public sealed class BellowsBoard : IPixelGame
    {
        public const int W = BloomeryArt.W;
        public const int H = BloomeryArt.H;

        public const string PumpWord = "Pump";
        public const string StopWord = "Stop";
        public const string TakeWord = "Take them";

        public int Width { get { return W; } }
        public int Height { get { return H; } }
        public bool Done { get; private set; }
        /// <summary>True when the smelt was stopped before its last bloom.</summary>
        public bool Aborted { get; private set; }
        public bool UsesMouse { get { return true; } }
        public event Action<BellowsBoard> Finished;

        public readonly Cues Cues = new Cues();
        public Caps Caps = Caps.Keyboard;
        public Outside Outside = Outside.Evening;
        public Func<Caps> CapsFrom;
        public Func<Outside> OutsideFrom;             // read each step, like CapsFrom

        public BellowsSim Sim { get { return _sim; } }

        /// <summary>
        /// Any one of these keys pressed pumps.
        /// </summary>
        private const GameKey PumpKeys = GameKey.Space | GameKey.Interact | GameKey.Shift
                                       | GameKey.MouseRight | GameKey.PadSouth;

        private readonly BellowsSim _sim;
        private readonly FootHints _hints = new FootHints();
        private PixelPaint _paint;
        /// <summary>
        /// Fills while stop is held; when its Step returns true, the smelt closes as aborted.
        /// </summary>
        private BoardHold _leave = new BoardHold(0.8f);
        /// <summary>
        /// _doneT stays at -1 until the sim is over, then counts the seconds since; _flashT counts
        /// down how long the flash shows.
        /// </summary>
        private float _t, _acc, _doneT = -1f, _flashT;
        private float _pump = 1f, _air, _squeeze, _puff;      // the last stroke's phase 0..1 and its air
        private int _frames;
        private string _flash;

        public BellowsBoard(BellowsSim sim)
        {
            _sim = sim;
        }

        public void Step(float dt, in GameInput input)
        {
            if (Done) return;
            // Capping dt keeps one long frame from jumping the bellows phase or piling up ticks.
            dt = Mathf.Min(dt, 0.1f);
            if (CapsFrom != null) Caps = CapsFrom();
            if (OutsideFrom != null) Outside = OutsideFrom();
            _t += dt; _frames++; _flashT -= dt;
            _hints.Mouse = input.Mouse;
            Bellows(dt);

            if (_sim.Over)
            {
                // _doneT is 0 on the first step after the end and grows from there, so closing
                // needs input more than 0.3 s after the end.
                _doneT = _doneT < 0f ? 0f : _doneT + dt;
                if (_doneT > 0.3f && (input.Confirm || input.Back || input.Click)) Close(false);
                // Events are still read after the end, so the final ones, such as Done, are heard.
                Heard();
                Cues.Flush();
                return;
            }
            // The first frames' stale presses must not pump.
            if (_frames > 2)
            {
                // The hint under the mouse comes from the layout made in the last Footer call, so
                // it follows the last painted frame.
                string word = _hints.At(input.Mouse);
                // The hold fills from Escape held, or from the mouse held down on the Stop hint.
                if (_leave.Step(input.Held(GameKey.Escape) || input.MouseHeld && word == StopWord, dt)) { Close(true); return; }
                // A click anywhere but on Stop pumps; the stroke's air is what Pump returned, and
                // setting _pump to 0 restarts the phase.
                if (input.Pressed(PumpKeys) || input.Click && word != StopWord)
                {
                    _air = (float)_sim.Pump();
                    _pump = 0f;
                }
            }

            _acc += dt;
            float step = 1f / BellowsSim.TickRate;
            int n = 0;
            // Fixed-step ticks, at most eight per step and none once the sim is over.
            while (_acc >= step && n++ < 8 && !_sim.Over)
            {
                _acc -= step;
                _sim.Tick();
            }
            // Once eight ticks have run in one step, the leftover time is dropped, so the sim
            // never carries a backlog.
            if (n >= 8) _acc = 0f;
            Heard();
            Cues.Flush();
        }

        // The boards fold and open over one refill: the squeeze rises over the first 35% and the
        // puff at the tuyere is a half sine over the first half, as strong as the stroke's air.
        private void Bellows(float dt)
        {
            // The phase rises from 0 to 1 over one refill and then stays at 1 until the next
            // stroke.
            _pump = Mathf.Min(1f, _pump + dt / (float)BellowsSim.RefillSeconds);
            // The squeeze eases up until the phase is 0.35, then eases back over the remaining
            // 0.65.
            _squeeze = _pump < 0.35f ? Ease.Smooth(_pump / 0.35f) : 1f - Ease.Smooth((_pump - 0.35f) / 0.65f);
            // The puff peaks at phase 0.25 with the stroke's air and is 0 from 0.5 on.
            _puff = _pump < 0.5f ? Mathf.Sin(_pump / 0.5f * Mathf.PI) * _air : 0f;
        }

        private void Heard()
        {
            foreach (BellowsEvent e in _sim.Events)
            {
                switch (e.Kind)
                {
                    case BellowsEventKind.Stroke:
                        // Both numbers grow with e.A: an A of 100 gives 0.45 and 0.9, and an A of
                        // 0 gives 0.15 and 0.6.
                        Cues.Add("World/Torch/Light", 0.15f + 0.3f * e.A / 100f, 0.6f + 0.3f * e.A / 100f);
                        // Strokes with an A below 50 also flash a hint.
                        if (e.A < 50) Flash("Let the bellows fill between strokes");
                        break;
                    case BellowsEventKind.Zone:
                        // Only a zone event with an A of 3 warns; the other zone events make no
                        // sound or caption here.
                        if (e.A == 3)
                        {
                            Flash("Far too hot - the iron will run!");
                            Cues.Add("World/Torch/Out", 0.5f, 0.7f);
                        }
                        break;
                    case BellowsEventKind.Bloom:
                        // A holds a BloomOutcome; any outcome other than Good, Poor or Cast reads
                        // as slag.
                        BloomOutcome o = (BloomOutcome)e.A;
                        Flash(o == BloomOutcome.Good ? "A good bloom" : o == BloomOutcome.Poor ? "A poor, spongy bloom"
                            : o == BloomOutcome.Cast ? "It ran - cast iron" : "Only slag", 2.5f);
                        Cues.Add(o == BloomOutcome.Good ? "World/Work/Anvil" : "World/Drop/Stone", 0.6f, o == BloomOutcome.Good ? 1f : 0.8f);
                        break;
                    case BellowsEventKind.Done:
                        Cues.Add("World/Coins/Clink", 0.5f, 1f);
                        break;
                }
            }
            // Cleared after reading, so each event is handled once.
            _sim.Events.Clear();
        }

        private void Flash(string text, float seconds = 2f) { _flash = text; _flashT = seconds; }

        private void Close(bool aborted)
        {
            // The guard makes Finished fire only once, however Close is reached.
            if (Done) return;
            Done = true;
            Aborted = aborted;
            if (Finished != null) Finished(this);
        }

        public PixelPaint Paint()
        {
            PixelPaint p = PixelPaint.Fresh(ref _paint, W, H);
            BloomeryArt.Paint(p, _t, _sim.Heat, _puff, _squeeze, _sim.Grown, _sim.Lo, _sim.Hi, in Outside);
            BloomeryArt.Gauge(p, _sim.Heat, _sim.Lo, _sim.Hi, ForgeArt.Good, ForgeArt.Ink, _t);
            int now = _sim.Results.Count;
            // One slab per bloom, 16 pixels apart from x 126; finished blooms show their result,
            // the one at index now is marked current, and later ones are marked to come.
            for (int i = 0; i < BellowsSim.Blooms; i++)
                BloomeryArt.Bloom(p, 126 + i * 16, 16, i < now ? _sim.Results[i] : BloomOutcome.Slag,
                                  i == now, i > now, _sim.Grown, _sim.Heat);
            Caption(p);
            Footer(p);
            if (_sim.Over) Card(p);
            return p;
        }

        private void Caption(PixelPaint p)
        {
            string format, key = null;
            Color32 colour = ForgeArt.Ink;
            // Captions in order of priority: the stop hold, then a flash, then nothing once over,
            // then the hint for the current zone.
            if (_leave.T > 0f) { format = "Hold {0} to stop the smelt"; key = Caps.Back; }
            else if (_flashT > 0f && !string.IsNullOrEmpty(_flash)) { format = _flash; colour = ForgeArt.Warn; }
            else if (_sim.Over) format = null;
            else if (_sim.Zone == 0) { format = "Pump {0} - up to the bracket"; key = Caps.Bellows; }
            else if (_sim.Zone == 1) { format = "Hold it there - a steady beat"; colour = ForgeArt.Good; }
            else { format = "Too hot - ease off"; colour = ForgeArt.Warn; }
            FootHints.Caption(p, format, key, 6, 6, colour);
        }

        private void Footer(PixelPaint p)
        {
            _hints.Clear();
            // Rebuilt on every paint; Step reads these hints for mouse hits, so the layout drawn
            // here decides what a click means.
            if (_sim.Over) _hints.Add(Caps.Use, TakeWord);
            else
            {
                _hints.Left(Caps.Back, StopWord, true, _leave.Fill);
                _hints.Add(Caps.Bellows, PumpWord);
            }
            _hints.Draw(p, H - 20, W, ForgeArt.C(0x17110E), ForgeArt.C(0x4A3424));
        }

        // The card over the finished smelt: what the blooms came to and the score.
        private void Card(PixelPaint p)
        {
            int good = 0, cast = 0, slag = 0;
            // Poor blooms are not counted here; the card takes their number from _sim.PoorBlooms.
            foreach (BloomOutcome o in _sim.Results)
            {
                if (o == BloomOutcome.Good) good++;
                else if (o == BloomOutcome.Cast) cast++;
                else if (o == BloomOutcome.Slag) slag++;
            }
            var rect = new RectInt(40, 34, 120, 56);
            ForgeArt.Slip(p, rect.x, rect.y, rect.width, rect.height);
            int x = rect.x + 10, y = rect.y + 8;
            PixelText.Draw(p, "Smelt done", PixelArt.Caps, x, y, PixelUI.InkDark);
            PixelText.Draw(p, Loc.F("Good {0}  Poor {1}", good, _sim.PoorBlooms), PixelArt.Body, x, y + 16, PixelUI.InkDark);
            PixelText.Draw(p, Loc.F("Cast {0}  Slag {1}", cast, slag), PixelArt.Body, x, y + 26, PixelUI.InkDark);
            // Total is a fraction: 0.85 shows as "Score 85%".
            PixelText.Draw(p, Loc.F("Score {0}%", Mathf.RoundToInt((float)_sim.Total * 100f)), PixelArt.Body, x, y + 36, PixelUI.InkDark);
        }
    }
}
