/*
 * Runs one player's side of a mine run on a MineSim. Each frame, Step turns keyboard and mouse
 * input, or the autopilot's choices, into MineCommands sent through Send. When this board owns the
 * sim it advances it in fixed ticks, and it turns the sim's event list into sound cues, caption
 * flashes and particles. Paint then draws a 320×200 frame in layers: lamp light per miner, the
 * cells this actor remembers, overlays, miners, particles, the HUD strip and the footer. A
 * non-owning board never ticks or clears events and reads only new ones; once the miner leaves,
 * Finished is raised after half a second.
 */
using System;
using System.Collections.Generic;
using Core;
using Games;
using UI.Pixel;
using UnityEngine;

namespace RP.Mining
{
    /// <summary>
    /// A mine run as a pixel game: one miner per player on a shared sim. A board
    /// that does not own the sim only watches and listens.
    /// </summary>
    public sealed class MineBoard : IPixelGame
    {
        /// <summary>
        /// The frame is split top to bottom into the Hud strip (12 px), the mine view ViewH (168
        /// px) and the footer Foot (20 px), so 12 + 168 + 20 = H; with 8 px cells the view spans 40
        /// columns and 21 rows.
        /// </summary>
        public const int W = 320;
        public const int H = 200;
        public const int Hud = 12;
        public const int Foot = 20;
        public const int ViewH = 168;

        const int Tile = 8;                     // screen px per cell
        const int SubPx = 16;                   // sim units per px
        const int CellUnits = Tile * SubPx;     // sim units per cell
        /// <summary>
        /// Flag bits on a raw cell byte, tested with &amp; and only counted where Cell.Open says
        /// the cell is open; CollapsedBit is read only from the actor's remembered view in the Alt
        /// overlay.
        /// </summary>
        const int PropBit = 16;
        const int LadderBit = 32;
        const int CollapsedBit = 64;
        /// <summary>
        /// ViewCell returns this for a cell the actor has never seen; Cells and the Alt overlay
        /// skip such cells, so they stay black.
        /// </summary>
        const byte Unknown = 255;

        readonly MineSim _sim;
        readonly int _actor;
        /// <summary>
        /// True when this board advances the sim and clears its event list; with owns false the
        /// board only reads events and renders.
        /// </summary>
        readonly bool _owns;
        /// <summary>
        /// Built for the same actor and consulted only while Autopilot is set, once per sim tick
        /// inside Step.
        /// </summary>
        readonly MineAutopilot _pilot;
        public readonly Boards.Cues Cues = new Boards.Cues();
        public bool Autopilot;
        /// <summary>
        /// Every command this board issues goes through Send; by default it applies straight to the
        /// local sim, so replacing it redirects input, autopilot and Abort commands alike.
        /// </summary>
        public Action<MineCommand> Send;
        /// <summary>
        /// Raised once, either by Finish after the exit delay or by Abort, with Exit as it stands
        /// then; it is null when Abort runs before the miner has left.
        /// </summary>
        public event Action<MineBoard, MineExit> Finished;
        /// <summary>How the run ended; null until the miner has left.</summary>
        public MineExit Exit { get; private set; }
        public int Width  { get { return W; } }
        public int Height { get { return H; } }
        public bool Done { get; private set; }
        public bool UsesMouse { get { return true; } }
        public MineSim Sim { get { return _sim; } }
        public int Actor { get { return _actor; } }
        public MineAutopilot Pilot { get { return _pilot; } }
        public Boards.Caps Caps = Boards.Caps.Keyboard;

        /// <summary>
        /// Scratch list the autopilot fills each tick; it is cleared before every use, and cleared
        /// each frame while autoplayed so nothing stale remains.
        /// </summary>
        readonly List<MineCommand> _commands = new List<MineCommand>();
        /// <summary>
        /// Negative until the exit is taken; then counts seconds, and past 0.5 s the run finishes.
        /// </summary>
        float _doneT = -1f;
        PixelPaint _paint;
        /// <summary>
        /// Unspent real time in seconds, carried between frames for the fixed-rate ticks.
        /// </summary>
        float _acc;
        float _t;
        /// <summary>
        /// Shake strength, set to 1 by a collapse and drained at 6 per second, so it lasts about a
        /// sixth of a second.
        /// </summary>
        float _shake;
        float _captionT;
        float _swing;
        int _frames;
        float _camX, _camY;   // world px of the viewport's top-left
        bool _camSet;
        /// <summary>
        /// Last dig target sent, as a cell index, or -1 for none; Dig or StopDig goes out only when
        /// the target differs, so holding a key does not resend every frame.
        /// </summary>
        int _sentDig = -1;
        /// <summary>
        /// Last movement direction sent on each axis, each -1, 0 or 1.
        /// </summary>
        int _sentX, _sentY;
        /// <summary>
        /// Set when the mouse moves inside the frame; it decides whether digging, placing and the
        /// prop outline aim at the hovered cell or at cells around the feet.
        /// </summary>
        bool _mouseMode;
        bool _overlay;
        Vector2Int _mouse = new Vector2Int(-1, -1);
        /// <summary>
        /// The item placement uses, flipped by input.Alt; it starts from the miner's own Hand and
        /// is then kept on the board.
        /// </summary>
        HandItem _hand;
        string _caption;
        string _flash;
        float _flashT;
        readonly List<int> _ghost = new List<int>();  // the chalked outline; redrawn only when it changes
        /// <summary>
        /// Cell the outline was computed for; together with the change count below it decides when
        /// PreviewProp must run again.
        /// </summary>
        int _ghostCell = -1;
        int _ghostChanges = -1;
        /// <summary>
        /// Whether the outlined cell is open and PreviewProp accepted it; when false the outline
        /// list is empty.
        /// </summary>
        bool _ghostOk;
        /// <summary>
        /// Seconds Back has been held, or -1 when not calling for help.
        /// </summary>
        float _backT = -1f;
        /// <summary>
        /// Camera of the current cell pass, kept so LightAt can map screen pixels back to world
        /// cells.
        /// </summary>
        int _cellCamX, _cellCamY;
        /// <summary>
        /// True from the first remembered cell drawn in a Cells pass until that pass ends; while
        /// set, LightAt never returns less than 0.28, and outside the pass the floor is 0.
        /// </summary>
        bool _cellSeen;

        /// <summary>
        /// One particle in world pixels: velocity in px per second, gravity in px per second
        /// squared added to Vy, removed once Age reaches Life. It is a struct, so each update must
        /// be written back into the list.
        /// </summary>
        struct Bit
        {
            public float X, Y, Vx, Vy, Age, Life, Gravity;
            public Color32 C;
            public int Size;
        }
        readonly List<Bit> _bits = new List<Bit>();
        /// <summary>
        /// Per-actor swing phase, reset to 0 on each dig strike and advanced 2.6 per second; Miners
        /// wraps it to 0–1, so one swing lasts about 0.38 s.
        /// </summary>
        readonly Dictionary<int, float> _swings = new Dictionary<int, float>();
        /// <summary>
        /// Copy of the swing keys, so values can be updated while iterating this list rather than
        /// the dictionary's own key collection.
        /// </summary>
        readonly List<int> _swingKeys = new List<int>();
        /// <summary>
        /// One byte array per miner marking the cells that miner's lamp reaches; arrays are reused
        /// across frames by slot index.
        /// </summary>
        readonly List<byte[]> _lamps = new List<byte[]>();
        /// <summary>
        /// For each lamp slot: screen x and y of the flame, and its radius in px as z, in the same
        /// order as _lamps.
        /// </summary>
        readonly List<Vector3> _sources = new List<Vector3>();
        /// <summary>
        /// Randomness for particles and cue pitch only; the sim itself never draws from it.
        /// </summary>
        Rng _fx;
        /// <summary>
        /// LightAt captured once, so passing it to every Cell8 call does not create a new delegate
        /// each time.
        /// </summary>
        readonly Func<int, int, float> _lightOf;
        /// <summary>
        /// How many slots of _lamps and _sources are valid this frame.
        /// </summary>
        int _litCount;

        public MineBoard(MineSim sim, int actor, bool owns = true)
        {
            _sim = sim;
            _actor = actor;
            _owns = owns;
            _pilot = new MineAutopilot(actor);
            Send = c => _sim.Apply(c);
            // Seeding from the actor and the sim's seed gives each actor's board its own particle
            // stream, repeated for the same seed.
            _fx = new Rng((ulong)actor * 7919UL + sim.Seed);
            _lightOf = LightAt;

            // If the actor has no miner yet, the hand stays at the enum's default value.
            var m = sim.Get(actor);
            if (m != null) _hand = m.Hand;
            _caption = null;
        }

        /// <summary>How long Back is held to call for help.</summary>
        public const float CallOutSeconds = 3f;

        /// <summary>Events before this index are already dealt with.</summary>
        int _heard;
        /// <summary>
        /// Looked up on every access; null once the miner has left the sim, which Step uses to
        /// detect the exit.
        /// </summary>
        MineSim.Miner Me { get { return _sim.Get(_actor); } }

        // ----- Stepping -----------------------------------------------------------

        public void Step(float dt, in GameInput input)
        {
            // Once Done, no input, ticks or events are handled any more, and no cues are flushed.
            if (Done) return;
            // Capping dt at 0.1 s keeps one long frame from feeding more than a tenth of a second
            // into the tick accumulator, the particles and the camera.
            dt = Mathf.Min(dt, 0.1f);
            // Saved for Time(), which the call-out timer in Hands reads.
            _frameDt = dt;
            _t += dt;
            _frames++;
            _flashT -= dt;
            _captionT -= dt;
            _shake = Mathf.Max(0f, _shake - dt * 6f);

            var me = Me;
            // After the exit is taken only particles and cues keep running: no input, no ticks, no
            // events.
            if (_doneT >= 0f)
            {
                // Out of the mine: a beat to show it, then the run ends.
                _doneT += dt;
                Bits(dt);
                if (_doneT > 0.5f) Finish();
                Cues.Flush();
                return;
            }

            // Input and the autopilot wait until the third frame, and nothing is sent without a
            // miner.
            if (me != null && _frames > 2)
            {
                // An autoplayed miner gets its commands in the tick loop.
                if (Autopilot) _commands.Clear();
                else Hands(me, in input);
            }

            if (_owns)
            {
                _acc += dt;
                // Example: a TickRate of 20 gives tick = 0.05 s, so a 0.1 s frame, the dt cap,
                // runs two ticks.
                float tick = 1f / _sim.Config.TickRate;
                int ticks = 0;
                // At most eight ticks run per frame; autopilot commands for a tick are sent before
                // that tick runs, and events are read after every tick so the owner handles each
                // batch before the next tick adds more.
                while (_acc >= tick && ticks++ < 8)
                {
                    _acc -= tick;
                    if (Autopilot && _frames > 2)
                    {
                        _commands.Clear();
                        _pilot.Step(_sim, _commands);
                        foreach (var c in _commands) Send(c);
                    }
                    _sim.Tick();
                    Heard();
                }
                // ticks reaches 8 only when eight ticks ran; then all leftover time is discarded
                // rather than caught up on later frames.
                if (ticks >= 8) _acc = 0f;  // too far behind: drop the rest
            }
            else Heard();  // shadows still get the sounds

            Bits(dt);
            Camera(dt);

            // The miner vanishing from the sim marks the exit: its reason is taken once, and
            // _doneT starts the half second before Finish.
            if (Me == null && Exit == null)
            {
                Exit = _sim.TakeExit(_actor);
                _doneT = 0f;
            }
            // Cues gathered from input and events this frame go out together here.
            Cues.Flush();
        }

        // ===================================================================
        // input
        // ===================================================================

        void Hands(MineSim.Miner me, in GameInput input)
        {
            // Moving the mouse inside the frame switches to mouse mode.
            if (input.Mouse.x >= 0 && input.MouseMoved) _mouseMode = true;
            // Steering past 0.3 keeps mouse mode only while the mouse is inside the frame and a
            // mouse button is held; otherwise keys take over the aiming.
            if (Mathf.Abs(input.Steer) > 0.3f || Mathf.Abs(input.Lift) > 0.3f)
                _mouseMode = input.Mouse.x >= 0 && _mouseMode && (input.MouseHeld || input.Held(GameKey.MouseRight));
            _mouse = input.Mouse;
            _overlay = input.Held(GameKey.AltKey);

            // Movement is sent on change only.
            int mx = input.Steer > 0.3f ? 1 : input.Steer < -0.3f ? -1 : 0;
            int my = input.Lift > 0.3f ? 1 : input.Lift < -0.3f ? -1 : 0;
            // Both axes use a 0.3 dead zone; for example Steer 0.5 with Lift 0.1 gives (1, 0),
            // which is compared with the pair last sent.
            if (mx != _sentX || my != _sentY)
            { _sentX = mx; _sentY = my; Send(MineCommand.Move(_actor, mx, my)); }

            // Read before any command goes out this frame.
            bool atMouth = _sim.AtMouth(me);
            // Jump sends on every press - it has no state of its own to repeat.
            if (input.Pressed(GameKey.Space) || input.Up && !me.OnLadder && !LadderHere(me) && !input.MouseHeld
                && !input.Held(GameKey.Interact))
                Send(MineCommand.Jump(_actor));

            // Alt swaps the hand; anything other than a ladder becomes a ladder.
            if (input.Alt)
            {
                _hand = _hand == HandItem.Ladder ? HandItem.Prop : HandItem.Ladder;
                Cues.Add("World/Item/Pick", 0.4f, 1.3f);
            }

            // At the mouth, Use or Back climbs out.
            if (atMouth && (input.Pressed(GameKey.Interact) || input.Back))
            { Send(MineCommand.Leave(_actor)); return; }
            // Hold Back to call for help; letting go cancels it.
            if (input.Back) _backT = 0f;
            // The timer grows by the frame time only while Escape stays held and resets otherwise;
            // at CallOutSeconds it sends CallOut. A Back press at the mouth never reaches this,
            // since Leave returns first.
            if (_backT >= 0f)
            {
                if (input.Held(GameKey.Escape)) _backT += Time();
                else _backT = -1f;
                if (_backT >= CallOutSeconds) { _backT = -1f; Send(MineCommand.CallOut(_actor)); return; }
            }
            // Each Back press away from the mouth also flashes how to get out.
            if (input.Back) Flash(Loc.F("Climb out at the mouth - or hold {0} to call for help", Caps.Back), 2.5f);

            // F, or Use over a heap, picks the heap up.
            if (input.Pressed(GameKey.F) || input.Pressed(GameKey.Interact) && HeapHere(me))
                Send(MineCommand.TakeHeap(_actor));

            // Computed once and shared by placing, the outline and digging.
            int hover = HoverCell();
            if (input.Pressed(GameKey.MouseRight) || input.Pressed(GameKey.R))
            {
                // Places what is in hand - at the hovered cell, or by the feet.
                int at = _mouseMode && hover >= 0 ? hover : PlaceTarget(me);
                // A negative target sends nothing.
                if (at >= 0) Send(MineCommand.Place(_actor, at, _hand));
            }

            // Props are chalked where one would go - at the hover, or by the feet.
            int ghost = _hand == HandItem.Prop && (_overlay || _mouseMode)
                ? _mouseMode && hover >= 0 ? hover : PlaceTarget(me)
                : -1;
            // The outline is rebuilt only when the aimed cell changes or the sim's change count
            // moves, so PreviewProp does not run every frame.
            if (ghost != _ghostCell || _sim.Changes != _ghostChanges)
            {
                _ghostCell = ghost;
                _ghostChanges = _sim.Changes;
                // PreviewProp fills _ghost with the cells the prop would brace; a negative or
                // solid cell short-circuits before it runs.
                _ghostOk = _ghostCell >= 0 && Cell.Open(_sim.RawCell(_ghostCell)) && _sim.PreviewProp(_ghostCell, _ghost);
                if (!_ghostOk) _ghost.Clear();
            }

            // Dig: the hovered cell with the mouse, otherwise the key target.
            bool digging = input.MouseHeld || input.Held(GameKey.Interact) && !HeapHere(me);
            // Holding Use counts as digging only without a heap underfoot; the hover cell is used
            // only while the mouse button itself is held in mouse mode, so Use alone still aims
            // through KeyTarget.
            int target = digging
                ? _mouseMode && input.MouseHeld && hover >= 0 ? hover
                : KeyTarget(me, my)
                : -1;
            // Out of reach: with the mouse, fall back to the key target; otherwise stop.
            if (target >= 0 && !_sim.InReach(me, target % _sim.Width, target / _sim.Width, IsProp(target)))
                target = digging && _mouseMode ? KeyTarget(me, my) : -1;
            // A new cell sends Dig and -1 sends StopDig; an unchanged target sends nothing.
            if (target != _sentDig)
            {
                _sentDig = target;
                Send(target >= 0 ? MineCommand.Dig(_actor, target) : MineCommand.StopDig(_actor));
            }
        }

        bool IsProp(int i)
        {
            // A prop cell is open ground carrying the prop flag; KeyTarget uses this so digs can
            // aim at props as well as solid cells.
            return Cell.Open(_sim.RawCell(i)) && (_sim.RawCell(i) & PropBit) != 0;
        }

        /// <summary>Seconds this frame.</summary>
        float _frameDt = 1f / 30f;

        /// <summary>
        /// The frame time saved by Step; the call-out timer adds it once per frame.
        /// </summary>
        float Time() { return _frameDt; }

        /// <summary>
        /// Checks only the column under the miner's centre, from the box's top row to one row below
        /// the feet, so a ladder just beneath the feet counts.
        /// </summary>
        bool LadderHere(MineSim.Miner m)
        {
            int l, t, r, b;
            _sim.Box(m.X, m.Y, out l, out t, out r, out b);
            int cx = Mathf.FloorToInt(m.X / (float)CellUnits);
            for (int cy = t; cy <= b + 1; cy++)
                if (_sim.In(cx, cy) && (_sim.RawCell(cx, cy) & LadderBit) != 0) return true;
            return false;
        }

        /// <summary>Whether a heap lies within the miner's box.</summary>
        bool HeapHere(MineSim.Miner m)
        {
            int l, t, r, b;
            _sim.Box(m.X, m.Y, out l, out t, out r, out b);
            // Unlike LadderHere, every column of the box is checked.
            for (int cy = t; cy <= b; cy++)
                for (int cx = l; cx <= r; cx++)
                    if (_sim.In(cx, cy) && _sim.HeapAt(_sim.Index(cx, cy)) != null) return true;
            return false;
        }

        /// <summary>The cell under the cursor, or -1 outside the viewport.</summary>
        int HoverCell()
        {
            // A negative x means no mouse; rows in the HUD strip or footer are outside the view.
            if (_mouse.x < 0 || _mouse.y < Hud || _mouse.y >= Hud + ViewH) return -1;
            // Example: mouse (100, 50) with the camera at (240, 80) is world (340, 118), column
            // 42, row 14. The rounded camera is used without shake.
            int wx = _mouse.x + Mathf.RoundToInt(_camX);
            int wy = _mouse.y - Hud + Mathf.RoundToInt(_camY);
            int cx = Mathf.FloorToInt(wx / (float)Tile);
            int cy = Mathf.FloorToInt(wy / (float)Tile);
            // Points off the mine's grid also give -1.
            if (!_sim.In(cx, cy)) return -1;
            return _sim.Index(cx, cy);
        }

        /// <summary>
        /// Keyboard target: the cell above or below when steering up or down,
        /// otherwise the wall ahead, from the feet up.
        /// </summary>
        int KeyTarget(MineSim.Miner m, int my)
        {
            int l, t, r, b;
            _sim.Box(m.X, m.Y, out l, out t, out r, out b);
            int cx = Mathf.FloorToInt(m.X / (float)CellUnits);

            // Steering up or down off a ladder aims at the cell above the box's top row or below
            // its feet, and only if that cell is diggable; on a ladder the wall ahead is used
            // instead.
            if (my < 0 && !m.OnLadder) return Solid(cx, t - 1) ? _sim.Index(cx, t - 1) : -1;
            if (my > 0 && !m.OnLadder) return Solid(cx, b + 1) ? _sim.Index(cx, b + 1) : -1;

            // Facing picks the column beside the box; rows are scanned from the feet up, so the
            // lowest diggable cell or prop is returned first.
            int wallX = m.Facing > 0 ? r + 1 : l - 1;
            for (int cy = b; cy >= t; cy--)
                if (Solid(wallX, cy) || _sim.In(wallX, cy) && IsProp(_sim.Index(wallX, cy)))
                    return _sim.Index(wallX, cy);
            return -1;
        }

        bool Solid(int x, int y)
        {
            // Cells off the grid count as not solid.
            return _sim.In(x, y) && Cell.Diggable(Cell.Kind(_sim.RawCell(x, y)));
        }

        int PlaceTarget(MineSim.Miner m)
        {
            int l, t, r, b;
            _sim.Box(m.X, m.Y, out l, out t, out r, out b);
            int cx = Mathf.FloorToInt(m.X / (float)CellUnits);
            // Example: with the cell below the feet open and free of ladders, a ladder goes there,
            // so ladders can be set downward; otherwise it goes on the feet row, where props
            // always go.
            if (_hand == HandItem.Ladder)
            {
                // Below the feet where open and free of ladders, else at the feet.
                if (_sim.In(cx, b + 1) && Cell.Open(_sim.RawCell(cx, b + 1)) && (_sim.RawCell(cx, b + 1) & LadderBit) == 0)
                    return _sim.Index(cx, b + 1);
                return _sim.Index(cx, b);
            }
            return _sim.Index(cx, b);  // props go at the feet
        }

        // ===================================================================
        // events -> the ears
        // ===================================================================

        /// <summary>
        /// Turns the sim's events into cues, flashes and particles. The owner
        /// reads them all and clears the list; a shadow reads only what is new
        /// since its own count.
        /// </summary>
        void Heard()
        {
            var me = Me;
            // View centre in cells: half of the 40 visible columns is 20, and 10 rows is about
            // half of the 21 visible rows.
            int camCx = Mathf.RoundToInt(_camX / Tile) + W / Tile / 2;
            int camCy = Mathf.RoundToInt(_camY / Tile) + 10;
            // If the list was cleared elsewhere, reading restarts at its first event.
            if (_sim.Events.Count < _heard) _heard = 0;  // cleared without us
            // The owner reads from 0 because it cleared the list after its last pass; a shadow
            // starts where it last stopped.
            for (int k = _owns ? 0 : _heard; k < _sim.Events.Count; k++)
            {
                var e = _sim.Events[k];
                bool mine = e.Actor == _actor;
                // Events tied to a cell get a loudness from its distance to the view centre;
                // others count as 1 for your own miner and 0.3 for anyone else's.
                float near = e.Cell >= 0 ? Near(e.Cell, camCx, camCy) : mine ? 1f : 0.3f;

                switch (e.Kind)
                {
                    case MineEventKind.DigStrike:
                        if (near > 0f)
                        {
                            // Strikes with A of 3 or more sound like stone; the pitch varies
                            // randomly from 0.90 to 1.09.
                            Cues.Add(e.A >= 3 ? "World/Work/Stone" : "World/Work/Dig",
                                     0.55f * near, 0.9f + _fx.Next(20) / 100f);
                            Chips(e.Cell, 3);
                        }
                        // Every strike restarts that miner's swing at 0, even when it is out of
                        // earshot.
                        _swings[e.Actor] = 0f;
                        break;
                    case MineEventKind.Dug:
                        if (near > 0f)
                        {
                            Cues.Add("World/Drop/Stone", 0.6f * near, 0.8f);
                            Chips(e.Cell, 8);
                        }
                        break;
                    case MineEventKind.Ore:
                        if (mine)
                        {
                            Cues.Add("World/Item/Pick", 0.7f, 1.1f);
                            Flash(Loc.F("+{0} {1}", e.A, ItemName(e.Item)), 1.6f);
                        }
                        break;
                    case MineEventKind.Heap:
                        if (near > 0f) Cues.Add("World/Drop/Stone", 0.5f * near, 1.2f);
                        // The flash shows when a heap lands on the cell at your feet, whoever
                        // caused it.
                        if (me != null && e.Cell == _sim.FeetCell(me))
                            Flash("Too heavy - it falls at your feet");
                        break;
                    case MineEventKind.HeapTaken:
                        if (mine) Cues.Add("World/Item/Pick", 0.7f, 1.0f);
                        break;
                    case MineEventKind.Prop:
                        if (near > 0f) Cues.Add("World/Work/Nail", 0.8f * near, 0.8f);
                        break;
                    case MineEventKind.Ladder:
                        if (near > 0f) Cues.Add("World/Drop/Wood", 0.7f * near, 1f);
                        break;
                    case MineEventKind.PropOut:
                        if (near > 0f) Cues.Add(e.A == 0 ? "World/Wood/Break" : "World/Drop/Wood", 0.8f * near, 1f);
                        break;
                    case MineEventKind.Creak:
                        if (near > 0f)
                        {
                            // Louder and lower as A grows, and once audible never below 0.4 of its
                            // volume; e.g. A = 5 at full nearness gives volume 0.55 and pitch
                            // 0.50.
                            Cues.Add("World/Wood/Crack", (0.35f + e.A * 0.04f) * Mathf.Max(0.4f, near), 0.55f - e.A * 0.01f);
                            Flash("The roof creaks - set a prop!", 2.5f);
                        }
                        break;
                    case MineEventKind.Dust:
                        // Example: A = 9 gives 4 + 3 = 7 motes, by integer division.
                        Dusts(e.Cell, 4 + e.A / 3);
                        break;
                    case MineEventKind.Pebbles:
                        if (near > 0f) Cues.Add("World/Drop/Stone", 0.8f * near, 1.4f);
                        Pebbles(e.Cell, 6);
                        break;
                    case MineEventKind.Collapse:
                        // A collapse is always heard at 0.35 volume or more, however far, and
                        // always shakes the view.
                        Cues.Add("World/Wood/Fall", Mathf.Max(0.35f, near), 0.6f);
                        Cues.Add("World/Work/Stone", Mathf.Max(0.35f, near), 0.5f);
                        Chunks(e.Cell, 30);
                        _shake = 1f;
                        break;
                    case MineEventKind.Relieved:
                        if (near > 0f) Flash("The creaking stops", 1.5f);
                        break;
                    case MineEventKind.Hurt:
                        if (mine) Flash(Loc.F("Hurt - {0}", e.A), 1.6f);
                        break;
                    case MineEventKind.Trapped:
                        if (mine) Cues.Add("World/Wood/Crack", 0.9f, 0.4f);
                        break;
                    case MineEventKind.Freed:
                        if (mine) Flash("Air! You are dug out");
                        break;
                    case MineEventKind.Tallow:
                        if (mine) Cues.Add("World/Torch/Light", 0.6f, 1f);
                        break;
                    case MineEventKind.LampOut:
                        if (mine)
                        {
                            Cues.Add("World/Torch/Out", 0.8f, 1f);
                            Flash("Your lamp is out", 3f);
                        }
                        break;
                    case MineEventKind.Landed:
                        // Only landings with A above 1 make a sound.
                        if (mine && e.A > 1) Cues.Add("World/Drop/Soft", 0.6f, 0.8f);
                        break;
                    case MineEventKind.Assault:
                        if (mine) Flash("That was not your prop");
                        break;
                    case MineEventKind.Denied:
                        // Only your own refusal is news.
                        if (mine) Denied((DenyReason)e.A);
                        break;
                }
            }
            // Only the owner clears; each board remembers how far it has read.
            if (_owns) _sim.Events.Clear();
            // The owner's count ends at 0 after clearing; a shadow's equals the list length, so
            // its next pass starts at the first event added after this one.
            _heard = _sim.Events.Count;
        }

        /// <summary>
        /// Maps a refusal to a flash; reasons not listed leave reason null and show nothing. The
        /// NoneLeft text follows what is in hand now, not what the refused command carried.
        /// </summary>
        void Denied(DenyReason why)
        {
            string reason = null;
            switch (why)
            {
                case DenyReason.NeedsTool: reason = "Your hands won't move rock - a pick or a gad"; break;
                case DenyReason.Undiggable: reason = "Nothing gets through that"; break;
                case DenyReason.NoRoof: reason = "A prop needs a roof over it"; break;
                case DenyReason.NoFloor: reason = "A prop needs firm ground under it"; break;
                case DenyReason.TooTall: reason = "Too high for one post"; break;
                case DenyReason.NoneLeft: reason = _hand == HandItem.Ladder ? "No ladders left" : "No props left"; break;
                case DenyReason.AlreadyThere: reason = "Something stands there already"; break;
            }
            // OutOfReach and NotSolid stay silent - aiming is not failing at it.
            if (reason != null) Flash(reason);
        }

        /// <summary>
        /// Unknown item ids are shown as they stand.
        /// </summary>
        static string ItemName(string item)
        {
            switch (item)
            {
                case "IronOre": return "iron ore";
                case "CopperOre": return "copper ore";
                case "SilverOre": return "silver ore";
                case "LeadOre": return "lead ore";
                case "GoldOre": return "gold ore";
                case "NativeSilver": return "native silver";
                case "Pyrite": return "pyrite";
                case "Amethyst": return "amethyst";
                case "PottersClay": return "potter's clay";
                case "Stone": return "stone";
                case "Firewood": return "firewood";
                default: return item;
            }
        }

        /// <summary>How near a cell is to the middle of the view, 1 (close) down to 0 (gone).</summary>
        float Near(int cell, int camCx, int camCy)
        {
            // Distance is the larger of columns over 22 and rows over 13, subtracted from 1.4 and
            // clamped. Example: 11 columns off gives 0.9, 22 gives 0.4, and from about 31 columns
            // the sound is gone.
            int dx = Mathf.Abs(cell % _sim.Width - camCx);
            int dy = Mathf.Abs(cell / _sim.Width - camCy);
            float d = Mathf.Max(dx / 22f, dy / 13f);
            return Mathf.Clamp01(1.4f - d);
        }

        /// <summary>
        /// A later flash replaces an earlier one; Caption shows it while time is left, below the
        /// call-out, trapped and stunned captions.
        /// </summary>
        void Flash(string text, float seconds = 2f)
        {
            _flash = text;
            _flashT = seconds;
        }

        /// <summary>
        /// Top-left corner of a cell, in world pixels.
        /// </summary>
        Vector2 CellPx(int cell)
        {
            return new Vector2(cell % _sim.Width * Tile, cell / _sim.Width * Tile);
        }

        /// <summary>
        /// 0 to 0.999 in steps of 0.001.
        /// </summary>
        float R() { return _fx.Next(1000) / 1000f; }

        void Chips(int cell, int n)
        {
            var at = CellPx(cell) + new Vector2(Tile / 2f, Tile / 2f);
            // Soil chips take the Firewood chip colour, every other kind the Stone one.
            Color32 c = MineArt.Chip(Cell.Kind(_sim.MaskedCell(cell)) == CellKind.Soil ? "Firewood" : "Stone");
            // Every spawner stops at 300 live bits in total, so a burst of events is trimmed
            // rather than grown without bound.
            for (int i = 0; i < n && _bits.Count < 300; i++)
                _bits.Add(new Bit { X = at.x, Y = at.y, Vx = (R() - 0.5f) * 60f, Vy = -R() * 50f,
                                    Life = 0.3f + R() * 0.3f, Gravity = 260f, C = c, Size = 1 });
        }

        void Dusts(int roofCell, int n)
        {
            // Dust sifts from the roof's underside.
            var at = CellPx(roofCell) + new Vector2(0f, Tile);
            // Dust falls slowly with almost no gravity and lives 1.2 to 2.2 s.
            for (int i = 0; i < n && _bits.Count < 300; i++)
                _bits.Add(new Bit { X = at.x + R() * Tile, Y = at.y, Vx = (R() - 0.5f) * 3f,
                                    Vy = 6f + R() * 10f, Life = 1.2f + R(), Gravity = 4f,
                                    C = MineArt.Dust, Size = 1 });
        }

        void Pebbles(int roofCell, int n)
        {
            var at = CellPx(roofCell) + new Vector2(0f, Tile);
            // About 40 % of pebbles are 2 px instead of 1.
            for (int i = 0; i < n && _bits.Count < 300; i++)
                _bits.Add(new Bit { X = at.x + R() * Tile, Y = at.y, Vx = (R() - 0.5f) * 10f,
                                    Vy = R() * 10f, Life = 0.8f, Gravity = 300f,
                                    C = MineArt.C(0x6A6670), Size = 1 + (R() > 0.6f ? 1 : 0) });
        }

        void Chunks(int cell, int n)
        {
            var at = CellPx(cell);
            // Chunks spread over 40 px across and up to 16 px above the cell, in two colours, all
            // 2 px.
            for (int i = 0; i < n && _bits.Count < 300; i++)
                _bits.Add(new Bit { X = at.x + (R() - 0.5f) * 40f, Y = at.y - R() * 16f,
                                    Vx = (R() - 0.5f) * 30f, Vy = R() * 20f,
                                    Life = 0.9f + R() * 0.4f, Gravity = 320f,
                                    C = R() > 0.5f ? MineArt.C(0x4A4650) : MineArt.C(0x5A4030), Size = 2 });
        }

        void Bits(float dt)
        {
            // Walking backwards lets RemoveAt drop expired bits without skipping the next one.
            for (int i = _bits.Count - 1; i >= 0; i--)
            {
                var b = _bits[i];
                b.Age += dt;
                if (b.Age >= b.Life) { _bits.RemoveAt(i); continue; }
                b.Vy += b.Gravity * dt;
                b.X += b.Vx * dt;
                b.Y += b.Vy * dt;
                // The modified struct copy is written back, or the move would be lost.
                _bits[i] = b;
            }
            _swingKeys.Clear();
            _swingKeys.AddRange(_swings.Keys);
            foreach (int a in _swingKeys) _swings[a] += dt * 2.6f;
        }

        // ===================================================================
        // camera
        // ===================================================================

        void Camera(float dt)
        {
            // Without a miner the camera stays where it was.
            var m = Me;
            if (m == null) return;
            // Follow your miner, eased, clamped to the mine.
            float tx = m.X / (float)SubPx - W / 2f;
            // The target keeps the miner centred across and a point 6 px above its feet centred
            // down the view.
            float ty = m.Y / (float)SubPx - 6f - ViewH / 2f;
            // Clamped so the view never shows past the mine's edges; Max(0, …) pins a mine
            // narrower or shorter than the view at 0.
            tx = Mathf.Clamp(tx, 0f, Mathf.Max(0f, _sim.Width * Tile - W));
            ty = Mathf.Clamp(ty, 0f, Mathf.Max(0f, _sim.Height * Tile - ViewH));
            // The first placement snaps instead of easing in.
            if (!_camSet) { _camX = tx; _camY = ty; _camSet = true; }
            // Frame-rate independent easing: at 30 fps a is about 0.23, so about 23 % of the
            // remaining gap closes each frame.
            float a = 1f - Mathf.Exp(-dt * 8f);
            _camX += (tx - _camX) * a;
            _camY += (ty - _camY) * a;
        }

        /// <summary>
        /// Done keeps Finished from firing twice and makes Step return at once from then on.
        /// </summary>
        void Finish()
        {
            if (Done) return;
            Done = true;
            Finished?.Invoke(this, Exit);
        }

        public void Abort(string why)
        {
            Abort();
        }

        /// <summary>
        /// Ends the run at once: any dig is stopped, and Finished fires with Exit as it stands,
        /// possibly null.
        /// </summary>
        public void Abort()
        {
            if (Done) return;
            Send(MineCommand.StopDig(_actor));
            Done = true;
            Finished?.Invoke(this, Exit);
        }

        // ===================================================================
        // rendering
        // ===================================================================

        public PixelPaint Paint()
        {
            // The buffer in _paint is reused between frames; the black fill clears the last frame,
            // and never-seen cells stay black because Cells skips them.
            var p = PixelPaint.Fresh(ref _paint, W, H);
            p.Fill(0, 0, W, H, MineArt.Black);

            var me = Me;
            // A paint before any Step has placed the camera snaps it to the miner.
            if (!_camSet && me != null) Camera(1f);

            // Shake moves only x, by up to 2 px scaled by _shake; hover and input mapping use the
            // unshaken camera.
            int shX = _shake > 0 ? Mathf.RoundToInt(Mathf.Sin(_t * 70f) * 2f * _shake) : 0;
            int camX = Mathf.RoundToInt(_camX) + shX;
            int camY = Mathf.RoundToInt(_camY);

            // Lamps must run first, since it fills the light data LightAt reads during Cells and
            // Miners; each later layer draws over the earlier ones.
            Lamps(camX, camY);
            Cells(p, camX, camY, me);
            Overlays(p, camX, camY, me);
            Miners(p, camX, camY);
            DrawBits(p, camX, camY);
            HudStrip(p, me);
            Footer(p, me);
            return p;
        }

        /// <summary>
        /// World px to screen px; ScreenY adds Hud because the view starts below the HUD strip.
        /// </summary>
        int ScreenX(float worldPx, int camX) { return Mathf.RoundToInt(worldPx) - camX; }
        int ScreenY(float worldPx, int camY) { return Mathf.RoundToInt(worldPx) - camY + Hud; }

        // ---------------------------------------------------------------- light

        void Lamps(int camX, int camY)
        {
            // Every miner in the sim, not only this actor's, gets a light slot.
            _litCount = 0;
            _sources.Clear();
            foreach (var m in _sim.Miners)
            {
                // Slots grow when more miners are present; an array is replaced when the cell
                // count differs, otherwise cleared and reused.
                if (_litCount >= _lamps.Count) _lamps.Add(new byte[_sim.CellCount]);
                var seen = _lamps[_litCount];
                if (seen.Length != _sim.CellCount) _lamps[_litCount] = seen = new byte[_sim.CellCount];
                else Array.Clear(seen, 0, seen.Length);
                // LightFrom marks the cells this miner's lamp reaches; LightAt lights only cells
                // so marked.
                _sim.LightFrom(m, seen);
                // Two sine waves, offset by actor, change the radius by at most 5.5 %.
                float flick = 1f + 0.035f * Mathf.Sin(_t * 13f + m.Actor * 1.7f)
                            + 0.020f * Mathf.Sin(_t * 31f + m.Actor);
                // RadiusOf is in thousandths of a cell; example: 5000 is 5 cells, 40 px at Tile 8,
                // before flicker.
                float r = _sim.RadiusOf(m) / 1000f * Tile * flick;
                // The flame sits at the lamp, on chest height.
                _sources.Add(new Vector3(m.X / (float)SubPx - camX,
                                         (m.Y - _sim.Config.BodyHeight / 2) / (float)SubPx - camY + Hud, r));
                _litCount++;
            }
        }

        float LightAt(int px, int py)
        {
            // Cells sets the camera before it reads light.
            int wx = px + _cellCamX;
            int wy = py - Hud + _cellCamY;
            // Shifting by 3 divides by 8, so this matches Tile only while Tile is 8.
            int cx = wx >> 3;
            int cy = wy >> 3;
            // Pixels off the grid get no light.
            if (cx < 0 || cy < 0 || cx >= _sim.Width || cy >= _sim.Height) return 0f;
            int cell = cy * _sim.Width + cx;

            float best = 0f;
            for (int i = 0; i < _litCount; i++)
            {
                var bits = _lamps[i];
                if (bits[cell] == 0) continue;
                var s = _sources[i];
                float dx = px + 0.5f - s.x, dy = py + 0.5f - s.y;
                // Linear falloff over the radius plus half a tile; example: radius 40 px and a
                // pixel 22 px away give 1 − 22/44 = 0.5. Any marked cell gets at least 0.12.
                float v = 1f - Mathf.Sqrt(dx * dx + dy * dy) / Mathf.Max(1f, s.z + Tile * 0.5f);
                best = Mathf.Max(best, Mathf.Max(0.12f, v));
            }
            // The brightest lamp wins; MineArt.Step then shapes the value per pixel, and during
            // the cell pass remembered cells keep a floor of 0.28.
            return Mathf.Max(MineArt.Step(best, px, py), _cellSeen ? 0.28f : 0f);
        }

        // ----------------------------------------------------------------- cells

        void Cells(PixelPaint p, int camX, int camY, MineSim.Miner me)
        {
            // Stored for LightAt, which Cell8 calls back through _lightOf.
            _cellCamX = camX;
            _cellCamY = camY;
            int c0x = Mathf.FloorToInt(camX / (float)Tile);
            int c0y = Mathf.FloorToInt(camY / (float)Tile);
            int c1x = c0x + W / Tile + 1;
            // One cell past each edge covers partly visible cells; 21 rows is ViewH / Tile.
            int c1y = c0y + 21 + 1;

            int rock = _sim.Config.SurfaceRows;
            for (int cy = Mathf.Max(0, c0y); cy <= Mathf.Min(_sim.Height - 1, c1y); cy++)
            for (int cx = Mathf.Max(0, c0x); cx <= Mathf.Min(_sim.Width - 1, c1x); cx++)
            {
                int i = cy * _sim.Width + cx;
                int x = cx * Tile - camX;
                int y = cy * Tile - camY + Hud;
                // Cells lying wholly above or below the view strip are skipped.
                if (y >= Hud + ViewH || y + Tile <= Hud) continue;

                // Rows above SurfaceRows are drawn as mouth or sky whatever the actor has seen,
                // and without lamp light.
                if (cy < rock)
                {
                    // Above the rock: the mouth, or sky.
                    if (_sim.IsMouth(cx, cy)) MineArt.Mouth(p, x, y, cy == _sim.MouthTop);
                    else MineArt.Sky(p, x, y, cy, i);
                    continue;
                }

                // What you have never seen stays black.
                byte m = _sim.ViewCell(_actor, i);
                if (m == Unknown) continue;

                // From here to the end of the pass LightAt floors its result at 0.28.
                _cellSeen = true;
                // The ground look is chosen by row.
                var g = _sim.Config.GroundAt(cy);
                // The cell itself is the remembered byte, but neighbour openness is read from the
                // live sim.
                MineArt.Cell8(p, x, y, m, g, i,
                              Open(cx - 1, cy), Open(cx + 1, cy), Open(cx, cy - 1), Open(cx, cy + 1),
                              _lightOf, _t);

                // Light at the cell's centre shades the grass, ladder, prop and heap drawn over
                // it.
                float here = LightAt(x + Tile / 2, y + Tile / 2);
                // Grass on the first row of rock.
                if (cy == rock && !Cell.Open(m))
                    MineArt.Grass(p, x, y, i, Mathf.Max(0.55f, here));

                if (Cell.Open(m))
                {
                    if ((m & LadderBit) != 0)
                        MineArt.LadderCell(p, x, y, here);
                    if ((m & PropBit) != 0)
                    {
                        // A prop is capped at the top of its run.
                        bool capped = !Open(cx, cy - 1) || (_sim.RawCell(cx, cy - 1) & PropBit) == 0;
                        MineArt.PropCell(p, x, y, capped, here, false);
                    }
                    // A heap shows its first item, never dimmer than 0.35.
                    var heap = _sim.HeapAt(i);
                    if (heap != null && heap.Items.Count > 0)
                        MineArt.Heap(p, x, y, heap.Items[0], Mathf.Max(0.35f, here));
                }

                // Any visible cell with dig progress shows cracks.
                int prog = _sim.DigProgress(i);
                if (prog > 0) MineArt.Crack(p, x, y, prog);
            }
            // Reset so LightAt calls outside this pass, such as in Miners, get no floor.
            _cellSeen = false;
        }

        /// <summary>
        /// Cells off the grid count as closed.
        /// </summary>
        bool Open(int x, int y)
        {
            return _sim.In(x, y) && Cell.Open(_sim.RawCell(x, y));
        }

        // --------------------------------------------------------------- overlays

        void Overlays(PixelPaint p, int camX, int camY, MineSim.Miner me)
        {
            // Cracks along the roof of an area that is about to go.
            foreach (var a in _sim.Areas)
            {
                int sec = _sim.SecondsOf(a);
                // Cracks begin four seconds before the area reaches PebblesAt.
                if (sec < _sim.Config.PebblesAt - 4) continue;
                foreach (int i in a.Cells)
                {
                    int cx = i % _sim.Width, cy = i / _sim.Width;
                    // Only cells under a solid roof get the crack line.
                    if (Open(cx, cy - 1)) continue;
                    int x = cx * Tile - camX;
                    int y = cy * Tile - camY + Hud;
                    for (int k = 0; k < Tile; k++)
                    {
                        // Each pixel of the line sits on the cell's top row or one below, hashed
                        // from cell, pixel and second, so the pattern jumps once a second.
                        int dy = PixelPaint.Hash(i * 8 + k, sec, 3) > 0.5f ? 1 : 0;
                        // + binds before &, so the colours alternate by the parity of k + sec and
                        // swap every second.
                        p.Set(x + k, y + dy, (k + sec & 1) == 0 ? MineArt.CrackRed : MineArt.CrackDark);
                    }
                }
            }

            // The Alt overlay walks all cells, culling each one to the view, and tints only
            // remembered open cells.
            if (_overlay)
            {
                // Alt: remembered open ground - collapses red, props green.
                for (int i = 0; i < _sim.CellCount; i++)
                {
                    byte m = _sim.ViewCell(_actor, i);
                    if (m == Unknown || !Cell.Open(m)) continue;
                    int x = i % _sim.Width * Tile - camX;
                    int y = i / _sim.Width * Tile - camY + Hud;
                    if (x < -Tile || x > W || y < Hud - Tile || y > Hud + ViewH) continue;
                    // Collapsed wins over prop when both flags are set; plain open cells get no
                    // tint.
                    Color32 c = (m & CollapsedBit) != 0 ? new Color32(220, 40, 30, 110)
                              : (m & PropBit) != 0      ? new Color32(90, 200, 90, 90)
                              : new Color32(0, 0, 0, 0);
                    if (c.a == 0) continue;
                    for (int dy = 0; dy < Tile; dy++)
                    for (int dx = 0; dx < Tile; dx++)
                        if (y + dy >= Hud && y + dy < Hud + ViewH) p.Blend(x + dx, y + dy, c);
                }
            }

            // The outline shows only with a prop in hand and either Alt held or mouse mode on.
            if (me != null && _hand == HandItem.Prop && _ghostCell >= 0 && (_overlay || _mouseMode))
            {
                if (_ghostOk)
                {
                    // Green hatching where the prop would brace, then the prop itself.
                    foreach (int i in _ghost)
                    {
                        int x = i % _sim.Width * Tile - camX;
                        int y = i / _sim.Width * Tile - camY + Hud;
                        // Odd rows only, with the start column shifting by one every other hatched
                        // row (rows 1 and 5 start at 0, rows 3 and 7 at 1), giving a diagonal
                        // hatch.
                        for (int dy = 1; dy < Tile; dy += 2)
                        for (int dx = dy >> 1 & 1; dx < Tile; dx += 2)
                            if (y + dy >= Hud && y + dy < Hud + ViewH)
                                p.Blend(x + dx, y + dy, new Color32(120, 220, 120, 70));
                    }

                    int top, bottom;
                    DenyReason why;
                    // PropRun gives the rows the prop would span in that column; the run is drawn
                    // top to bottom with only the top capped.
                    _sim.PropRun(_ghostCell, out top, out bottom, out why);
                    int gx = _ghostCell % _sim.Width;
                    for (int cy = top; cy <= bottom; cy++)
                        MineArt.PropCell(p, gx * Tile - camX, cy * Tile - camY + Hud, cy == top, 1f, true);
                }
            }

            // The hovered cell - bright when in reach.
            int hover = HoverCell();
            if (_mouseMode && hover >= 0 && me != null)
            {
                int hx = hover % _sim.Width, hy = hover / _sim.Width;
                Color32 c = _sim.InReach(me, hx, hy, IsProp(hover))
                    ? new Color32(240, 220, 160, 160) : new Color32(160, 160, 160, 60);
                int x = hx * Tile - camX, y = hy * Tile - camY + Hud;
                // Only odd k are drawn, so the outline is dashed; its colour is bright when
                // InReach allows the cell and dim otherwise.
                for (int k = 0; k < Tile; k++)
                {
                    if ((k & 1) == 0) continue;
                    p.Blend(x + k, y, c);
                    p.Blend(x + k, y + Tile - 1, c);
                    p.Blend(x, y + k, c);
                    p.Blend(x + Tile - 1, y + k, c);
                }
            }
        }

        // ---------------------------------------------------------------- miners

        void Miners(PixelPaint p, int camX, int camY)
        {
            foreach (var m in _sim.Miners)
            {
                int sx = ScreenX(m.X / (float)SubPx, camX);
                int sy = ScreenY(m.Y / (float)SubPx, camY);
                // Miners well outside the view are skipped, with 10 px of slack so sprites at the
                // edge still draw.
                if (sx < -10 || sx > W + 10 || sy < Hud || sy > Hud + ViewH + 10) continue;

                // A lit lamp draws its carrier at full brightness; otherwise the light at head
                // height is used, at least 0.25, from a point clamped into the frame.
                float lum = m.LampLit ? 1f : Mathf.Max(0.25f, LightAt(Mathf.Clamp(sx, 0, W - 1), Mathf.Clamp(sy - 5, 0, H - 1)));
                // Swing and step are render-only.
                int step = m.Vx != 0 && m.Grounded || (m.OnLadder && m.Vy != 0) ? (int)(_t * 8f) % 2 : 0;
                float swing = -1f;
                Vector2 aim = Vector2.zero;
                // Swing and aim apply only while a dig cell is set; a swing of -1 means not
                // swinging.
                if (m.DigCell >= 0)
                {
                    float s;
                    // A miner with no strike heard yet swings from phase 0.
                    swing = _swings.TryGetValue(m.Actor, out s) ? Mathf.Repeat(s, 1f) : 0f;
                    // Aim from the body to the face being dug, in world px.
                    aim = new Vector2(m.DigCell % _sim.Width * Tile + Tile / 2f,
                                      m.DigCell / _sim.Width * Tile + Tile / 2f)
                        - new Vector2(m.X / (float)SubPx, m.Y / (float)SubPx - 5f);
                }
                // Each miner her own hood; yours is always the first.
                Color32 hood = Hoods[Mathf.Abs(m.Actor) % Hoods.Length];
                // This board's own miner always gets MineArt.Hood; the others pick by actor modulo
                // the five colours.
                if (m.Actor == _actor) hood = MineArt.Hood;
                MineArt.Miner(p, sx, sy, m.Facing, step, lum, hood, m.LampLit, swing, aim,
                              m.StunTicks > 0);

                if (m.LampLit)
                {
                    // A soft circle around the head - where your light reaches.
                    for (int yy = -2; yy <= 2; yy++) for (int xx = -2; xx <= 2; xx++)
                    {
                        // A 5×5 square minus its corners and centre: 20 pixels, shifted one pixel
                        // behind the facing.
                        if (xx * xx + yy * yy > 5 || (xx == 0 && yy == 0)) continue;
                        p.Blend(sx - m.Facing + xx, sy - 4 + yy, new Color32(240, 200, 80, 40));
                    }
                }

                // Another miner's name, when you point at her.
                if (m.Actor != _actor && !string.IsNullOrEmpty(m.Name)
                    && _mouse.x >= 0 && Mathf.Abs(_mouse.x - sx) < Tile + 2
                    && Mathf.Abs(_mouse.y - (sy - 5)) < Hud)
                {
                    // Shown within 10 px across and 12 px up or down of the head, only for other
                    // miners that have a name.
                    int lw = PixelText.Width(m.Name, PixelArt.Body);
                    GameArt.Said(p, m.Name, PixelArt.Body, sx - lw / 2, sy - 22,
                                 PixelUI.PaperLight);
                }
            }
        }

        void DrawBits(PixelPaint p, int camX, int camY)
        {
            foreach (var b in _bits)
            {
                int sx = ScreenX(b.X, camX);
                int sy = ScreenY(b.Y, camY);
                // Only rows outside the view strip are culled here.
                if (sy < Hud || sy >= Hud + ViewH) continue;
                var c = b.C;
                // Alpha stays 255 until 40 % of the life, then falls linearly to about 102 at
                // Life, when the bit is removed.
                c.a = (byte)(255f * Mathf.Clamp01(1.4f - b.Age / b.Life));  // last drops thin out
                for (int dy = 0; dy < b.Size; dy++)
                for (int dx = 0; dx < b.Size; dx++)
                    p.Blend(sx + dx, sy + dy, c);
            }
        }

        // ------------------------------------------------------------------- HUD

        void HudStrip(PixelPaint p, MineSim.Miner me)
        {
            // The strip is drawn even without a miner; everything else needs one.
            p.Fill(0, 0, W, Hud, Strip);
            p.HLine(0, Hud - 1, W, StripEdge);
            if (me == null) return;

            // tx is the running x; each item adds its width plus a gap.
            int tx = 4;

            // The lamp - lit warm, or cold.
            Color32 lc = me.LampLit ? MineArt.LampGlow : Faint;
            p.Set(tx + 1, 3, lc);
            p.Fill(tx, 4, 3, 3, lc);
            p.Fill(tx, 7, 3, 2, MineArt.C(0x6A5A40));
            tx += 5;

            // The fuel bar - what is left of the lamp's burn time.
            int burn = me.Lamp == MineLamp.Torch ? _sim.Config.TorchSeconds : _sim.Config.TallowSeconds;
            // 16 px for a full burn; example: a 600 s burn at 20 ticks per second with 6000 ticks
            // left draws 8 px. An unlit lamp shows an empty bar.
            int bar = me.LampLit
                ? Mathf.Clamp(me.FuelTicks * 16 / Mathf.Max(1, burn * _sim.Config.TickRate), 0, 16)
                : 0;
            p.Fill(tx, 5, 16, 3, MineArt.C(0x2A221A));
            // At 4 px or less the bar turns from the warning to the bad colour.
            p.Fill(tx, 5, bar, 3, bar > 4 ? Warn : Bad);
            tx += 18;

            tx += Text(p, "x" + me.Tallow, tx, Faint) + 8;

            // The load: kilograms carried, out of the limit.
            int kg = me.Load.Grams / 1000;
            int lim = _sim.LoadLimit(me) / 1000;
            // The warning colour starts at 90 % of the limit, compared in grams: Grams × 10 ≥
            // limit × 9.
            tx += Text(p, Loc.F("{0}/{1} kg", kg, lim), tx,
                me.Load.Grams * 10 >= _sim.LoadLimit(me) * 9 ? Warn : Ink) + 8;

            // What is in hand, and how many are left.
            string inHand = _hand == HandItem.Ladder
                ? Loc.F("Ladders {0}", me.Ladders) : Loc.F("Props {0}", me.Props);
            tx += Text(p, inHand, tx, Ink) + 8;

            // The ore: what you took, each in its own colour.
            for (int i = 0; i < me.Load.Items.Count && tx < 250; i++)
            {
                // Ore entries stop once tx reaches 250, leaving room for the right-hand block.
                p.Fill(tx, 4, 4, 4, MineArt.Chip(me.Load.Items[i]));
                tx += 5;
                tx += Text(p, me.Load.Counts[i].ToString(), tx, Ink) + 4;
            }

            // The roof over your head: how far it holds, and how far the nearest support is.
            int feet = _sim.FeetCell(me);
            int hold = _sim.RoofHolds(feet);
            int gap = _sim.SupportDistance(feet);
            // Good when the nearest support is closer than the roof holds, warning at exactly that
            // distance, bad beyond; e.g. with hold 4, gap 3 is good, 4 warning, 5 bad.
            Color32 rc = gap <= hold - 1 ? Good : gap <= hold ? Warn : Bad;
            string dist = gap == int.MaxValue ? "-" : gap.ToString();
            // A hold of 99 or more has no limit to show: "S -" in the good colour and no distance.
            string shelter = hold >= 99 ? "S -" : "S " + hold;
            if (hold >= 99) { rc = Good; dist = ""; }

            int sw = PixelText.Width(shelter, PixelArt.Body);
            int hw = PixelText.Width("HP " + me.Hp, PixelArt.Body);
            // HP is right-aligned 4 px from the edge and turns bad under 30.
            Text(p, "HP " + me.Hp, W - 4 - hw, me.Hp < 30 ? Bad : Ink);

            // Stamina under the HP.
            int bw = Mathf.Clamp(me.StaminaPoints * hw / Mathf.Max(1, _sim.Config.StaminaMax), 0, hw);
            p.Fill(W - 4 - hw, 9, hw, 1, MineArt.C(0x2A221A));
            // Stamina is a 1 px bar as wide as the HP text, in the bad colour while winded.
            p.Fill(W - 4 - hw, 9, bw, 1, me.Winded ? Bad : Good);

            // The shelter block sits left of the HP text with fixed gaps: its text, a 4 px colour
            // square, then the distance.
            int rx = W - 4 - hw - 10 - sw - 14;
            Text(p, shelter, rx, Ink);
            p.Fill(rx + sw + 3, 4, 4, 4, rc);
            Text(p, dist, rx + sw + 9, rc);
        }

        /// <summary>
        /// Draws on the HUD text row at y = 2 and returns the width so callers can advance tx.
        /// </summary>
        static int Text(PixelPaint p, string text, int x, Color32 c)
        {
            PixelText.Draw(p, text, PixelArt.Body, x, 2, c);
            return PixelText.Width(text, PixelArt.Body);
        }

        void Footer(PixelPaint p, MineSim.Miner me)
        {
            int y = Hud + ViewH;
            p.Fill(0, y, W, Foot, Strip);
            p.HLine(0, y, W, StripEdge);

            string caption = Caption(me);
            // Being trapped turns the caption to the bad colour.
            Color32 col = me != null && me.Trapped ? Bad : Ink;

            // The key hints depend on where the miner is: none once gone, Use and Dig at the
            // mouth, otherwise the four work keys, with the item key labelled by the item you
            // would switch to.
            if (me == null)
                Boards.BoardFoot.Draw(p, y, W, caption, col);
            else if (_sim.AtMouth(me))
                Boards.BoardFoot.Draw(p, y, W, caption, col,
                    Caps.Use, "Climb out", Caps.Hammer, "Dig");
            else
                // Down in the mine: the work keys.
                Boards.BoardFoot.Draw(p, y, W, caption, col,
                    Caps.Hammer, "Dig", Caps.Place, "Set", Caps.Item,
                    _hand == HandItem.Prop ? "Ladder" : "Prop", Caps.Look, "Roof");

            if (me != null && me.Trapped)
            {
                // The air left, as a bar.
                int total = _sim.Config.BreathSeconds * _sim.Config.TickRate;
                // 60 px for a full breath; example: 30 s at 20 ticks per second is 600 ticks, so
                // 150 left draws 15 px.
                int f = Mathf.Clamp(me.BreathTicks * 60 / Mathf.Max(1, total), 0, 60);
                p.Fill(6, y + Foot - 5, 62, 3, MineArt.C(0x2A1A14));
                p.Fill(7, y + Foot - 4, f, 1, Bad);
            }
        }

        string Caption(MineSim.Miner me)
        {
            // Once the miner is gone, the caption reports the exit reason.
            if (me == null)
                return Exit != null && Exit.Reason == ExitReason.Blackout
                    ? "You wake at the mouth..."
                    : Exit != null && Exit.Reason == ExitReason.CalledOut
                        ? "Hauled out - the ore stays below"
                        : "Out in the daylight";

            // Captions are ranked and the first that applies wins. The call-out countdown shows
            // after 0.2 s of holding; e.g. at 1.3 s it reads 2.
            if (_backT > 0.2f) return Loc.F("Calling for help... {0}", Mathf.CeilToInt(CallOutSeconds - _backT));
            // Air is shown in whole seconds, rounded down.
            if (me.Trapped) return Loc.F("Buried! Dig out - {0} s of air", me.BreathTicks / _sim.Config.TickRate);
            if (me.StunTicks > 0) return "Knocked down...";
            if (_flashT > 0f && !string.IsNullOrEmpty(_flash)) return _flash;

            // A roof about to give outranks the good news - it is about what comes next.
            int roof = CreakingNear(me);
            if (roof >= 0) return Loc.F("The roof creaks! {0} s - set a prop", roof);

            // The first seconds show the keys.
            if (_t < 6f && !Autopilot) return Loc.F("{0} walk, {1} ladders, {2} jump", Caps.Move, Caps.Climb, Caps.Jump);

            if (me.Winded) return "Out of breath - rest the pick a moment";
            if (_sim.AtMouth(me)) return "The mouth of the adit";
            // The heap hint names F directly rather than through Caps.
            if (HeapHere(me)) return Loc.F("Ore on the floor - {0} to pick up", "F");

            // Otherwise: which band of rock, and how deep.
            if (!me.LampLit) return "Dark - your lamp is out";
            // Depth is the feet row minus SurfaceRows, never below 0; example: Y 3200 at 128 units
            // per cell is row 25, so with 5 surface rows it reads 20 fathoms. The band comes from
            // the row above the feet.
            int foot = me.Y / CellUnits - _sim.Config.SurfaceRows;
            string band = Band(_sim.Config.StratumAt(me.Y / CellUnits - 1));
            return Loc.F("{0} - {1} fathoms down", band, Mathf.Max(0, foot));
        }

        /// <summary>
        /// Returns the fewest seconds to collapse among areas with any cell within 12 columns and 8
        /// rows of the miner, or -1 when none is that close; each area is judged once, at its first
        /// cell in range, after which the inner loop breaks.
        /// </summary>
        int CreakingNear(MineSim.Miner me)
        {
            int best = -1;
            int mx = me.X / CellUnits, my = me.Y / CellUnits;
            foreach (var a in _sim.Areas)
                foreach (int i in a.Cells)
                    if (Math.Abs(i % _sim.Width - mx) <= 12 && Math.Abs(i / _sim.Width - my) <= 8)
                    {
                        // Seconds left never go below 0.
                        int left = Math.Max(0, _sim.Config.CollapseAt - _sim.SecondsOf(a));
                        if (best >= 0 && left >= best) break;
                        best = left;
                        break;
                    }
            return best;
        }

        /// <summary>
        /// A null stratum means the surface; any ground kind other than the three listed reads as
        /// gold quartz.
        /// </summary>
        string Band(MineConfig.Stratum s)
        {
            if (s == null) return "The surface";
            switch (s.Ground)
            {
                case CellKind.Soil: return "The iron hat";
                case CellKind.Rock: return "The copper vein";
                case CellKind.HardRock: return "The silver vein";
                default: return "The gold quartz";
            }
        }

        /// <summary>
        /// Palette for the HUD strip, the footer and their text.
        /// </summary>
        static readonly Color32 Strip = MineArt.C(0x1E1712);
        static readonly Color32 StripEdge = MineArt.C(0x3E2C1E);
        static readonly Color32 Ink = MineArt.C(0xD8CCB4);
        static readonly Color32 Faint = MineArt.C(0x8A7C68);
        static readonly Color32 Good = MineArt.C(0x8AC070);
        static readonly Color32 Warn = MineArt.C(0xE0B040);
        static readonly Color32 Bad = MineArt.C(0xD04030);

        /// <summary>
        /// Hood colours for miners, chosen by actor.
        /// </summary>
        static readonly Color32[] Hoods =
        {
            MineArt.Hood,
            MineArt.C(0xD8D0B8), MineArt.C(0xC8CCD4), MineArt.C(0xE0D4C0), MineArt.C(0xD4C8B0),
        };

        /// <summary>
        /// The interface's Step forwards to the public one, so both run the same frame logic.
        /// </summary>
        void IPixelGame.Step(float dt, in GameInput input)
        {
            Step(dt, in input);
        }
    }
}
