using System;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// Four bits per press kind carried on the snapshot bus. These are totals since the player
    /// spawned, not per-frame flags: the owner sends one state ten times a second, so a flag would
    /// be clobbered by whichever frame went out last, and the fallback poll would pick up holds
    /// for a backlog. The total crosses every send, clone, and join, and writing one nibble
    /// recovers the whole history the wire held.
    /// </summary>
    public struct PressCounters
    {
        public uint Value;

        public PressCounters(uint value) => Value = value;

        public int this[int kind]
        {
            // Each kind owns four bits: kind 3 reads bits 12 to 15.
            get => (int)(Value >> (4 * Check(kind))) & 0xF;
        }

        public void Count(int kind)
        {
            int shift = 4 * Check(kind);
            // Fifteen plus one wraps to zero inside the nibble.
            uint next = ((Value >> shift) + 1) & 0xFu;
            // Clears only this kind's nibble before inserting, so the other seven counters are
            // untouched.
            Value = (Value & ~(0xFu << shift)) | (next << shift);
        }

        /// <summary>Folds one rendered frame's edges into the totals.</summary>
        public void CountFrame(bool attackDown, bool attackUp, bool offDown, bool secondary,
            bool special, bool feint, bool roll, bool gripSwitch)
        {
            if (attackDown) Count(0);
            if (attackUp) Count(1);
            if (offDown) Count(2);
            if (secondary) Count(3);
            if (special) Count(4);
            if (feint) Count(5);
            if (roll) Count(6);
            if (gripSwitch) Count(7);
        }

        /// <summary>
        /// How many new edges `now` carries over `then` for a kind. Unsigned inside the nibble, so
        /// fifteen to one is two new - a backward delta would swing a man's arm both ways.
        /// Wrapping past fifteen between snapshots reads as fifteen; that margin is the design.
        /// </summary>
        public static int Since(uint now, uint then, int kind)
        {
            int shift = 4 * Check(kind);
            // Bits above the nibble cancel out of the mask, so only this kind's difference
            // survives. For example, now 1 and then 15 gives (1 - 15) & 15 = 2.
            return ((int)(now >> shift) - (int)(then >> shift)) & 0xF;
        }

        private static int Check(int kind)
        {
            // The unsigned cast turns negative kinds into large values, so one test rejects both
            // ends.
            if ((uint)kind > 7) throw new ArgumentOutOfRangeException(nameof(kind), "0 to 7");
            return kind;
        }
    }

    /// <summary>
    /// What the body does in one local frame. Edges are bits, not a sample: a feint pressed and
    /// released inside two ticks still swings, because the fold cannot lose an edge the way music
    /// could lose a sample. The button words answer "is this press down" in one read.
    /// </summary>
    public struct PressFrame
    {
        public byte Edges;
        public byte Button;
        public double PressedTick, ReleasedTick, OffPressedTick;

        /// <summary>
        /// Zero is the default, so a fresh frame defers to the live sample unless the replay sets a
        /// word.
        /// </summary>
        public const byte ButtonSampled = 0;
        public const byte ButtonDown = 1;
        public const byte ButtonUp = 2;

        public bool this[int kind] => (Edges & (1 << kind)) != 0;

        public bool Any => Edges != 0;
        public bool AttackPressed => this[0];
        public bool AttackReleased => this[1];
        public bool OffPressed => this[2];
        public bool Secondary => this[3];
        public bool Special => this[4];
        public bool Feint => this[5];
        public bool Roll => this[6];
        public bool GripSwitch => this[7];

        /// <summary>
        /// The attack button's state this frame. `sampledHeld` is the live device, used only when
        /// the replay has not decided the button word: a release that already came back must
        /// not keep a heavy arming, and a press this frame is down even while a release is queued.
        /// </summary>
        public bool AttackHeld(bool sampledHeld)
        {
            if (Button == ButtonDown) return true;
            if (Button == ButtonUp) return false;
            // Falls back to the live device, or to a press placed this frame with no release
            // beside it.
            return sampledHeld || (AttackPressed && !AttackReleased);
        }

        /// <summary>Whether the off button is down: the live sample or a press this frame.</summary>
        public bool OffHeld(bool sampledHeld) => sampledHeld || OffPressed;
    }

    /// <summary>
    /// Feeds observed press counters to the simulation one local frame at a time. Edges that bunch
    /// up off one snapshot line go out one per frame instead: an overlap resolves to nothing
    /// (RequestAble rejects a second press while one is open, and post-attack recovery drops it),
    /// and a lost press was worse than the blow it would have copied.
    /// </summary>
    public sealed class PressReplay
    {
        /// <summary>
        /// A drain and a release held for four ticks and still landed. A bunched-up blow replayed
        /// that late is no swing at all, so once an edge is queued it may ride a line only until
        /// its own time is this long gone - and `now` then stamps it, so RequestAble judges the
        /// attack on when the hand actually moved, not when the line finally reached us.
        /// </summary>
        public const double MostHoldSeconds = 0.1;

        private struct Edge
        {
            public byte Kind;
            public double Tick;
            public double Fed;
        }

        private const int MostEdges = 128;
        private readonly Edge[] _queue = new Edge[MostEdges];
        private int _count;
        private uint _acted;
        private bool _started;
        private readonly double _tickHz;

        /// <summary>
        /// What queued drains say the button is, as Feed folds them in, rather than what the line
        /// samples. The sample only shows the last instant of a drain queue, so the moment the
        /// final up shows the sample, the heavy building from the drains still ahead of it would
        /// be torn off. RequestAble demands the press still be down.
        /// </summary>
        private bool _down;

        /// <summary>
        /// Whether the last edge queued is a press with no release behind it.
        /// </summary>
        private bool _tailDown;

        /// <summary>
        /// Whether an edge has been placed by its tick; the tick and the local time of that
        /// placement anchor where later timed edges fall due.
        /// </summary>
        private bool _paced;
        private double _pacedTick, _pacedAt;

        // Per-kind count of queued edges, and per-kind count of edges on the current line that
        // carried no tick of their own. `_batch` holds the line's timed edges while they are
        // sorted into the order the hand made them.
        private readonly byte[] _pending = new byte[8];
        private readonly byte[] _untimed = new byte[8];
        private readonly Edge[] _batch = new Edge[MostEdges];

        /// <param name="tickHz">Placement tick rate (25 Hz send ticks); a rate that is not
        /// positive falls back to 25 Hz.</param>
        public PressReplay(double tickHz = 25.0) => _tickHz = tickHz > 0.0 ? tickHz : 25.0;

        public bool Started => _started;
        /// <summary>
        /// The counters seen: every edge `Feed` has claimed on since the last `Reset`.
        /// </summary>
        public uint Acted => _acted;

        /// <summary>Forgets queued presses without setting a watermark: used when a new spawn begins.</summary>
        public void Reset()
        {
            _started = false;
            _acted = 0;
            _count = 0;
            // `_untimed` and `_batch` are left alone because Feed rewrites them before every use.
            _down = _tailDown = false;
            _paced = false;
            Array.Clear(_pending, 0, _pending.Length);
        }

        /// <summary>
        /// Add newly observed counters. Edges inside the bunch carry the tick the sender drew
        /// each push from, spread along video frames; an edge with no tick falls back to taking
        /// the bunch in kind order one a frame.
        /// </summary>
        public void Feed(uint counters) => Feed(counters, null, double.NaN);

        /// <summary>
        /// Same, with the receipt tick of each edge. `now` is a video-frame time, the video
        /// frames since the newest snapshot arrived, so an edge that rode later is due later.
        /// `ticks[kind]` is the NEWEST tick among edges of that kind arriving on this line, NaN
        /// where none carried one.
        /// </summary>
        public void Feed(uint counters, double[] ticks, double now)
        {
            // The first line only sets the watermark, so edges counted before it are never
            // replayed.
            if (!_started)
            {
                _acted = counters;
                _started = true;
                return;
            }

            int n = 0;
            Array.Clear(_untimed, 0, _untimed.Length);
            for (int k = 0; k < 8; k++)
            {
                int gap = PressCounters.Since(counters, _acted, k);
                // A gap above 7 is skipped, and `_acted` keeps its old nibble for that kind.
                if (gap == 0 || gap > 7) continue;
                int shift = 4 * k;
                // `<<` binds tighter than `&`, so only this kind's nibble is taken from
                // `counters`.
                _acted = (_acted & ~(0xFu << shift)) | (counters & 0xFu << shift);
                double tick = ticks != null && ticks.Length > k ? ticks[k] : double.NaN;
                // The newest tick on the line stands for one edge of the kind; the rest of
                // the bunch goes out untimed.
                if (!double.IsNaN(tick))
                {
                    // At most one timed edge per kind per line; `_batch` therefore never holds
                    // more than eight.
                    _batch[n++] = new Edge { Kind = (byte)k, Tick = tick, Fed = now };
                    gap--;
                }
                _untimed[k] = (byte)gap;
            }

            // A release and drains may share a line; `Attack` reads drains first, so the release
            // sits at its end, never ahead of drains that went out before it.
            int ups = _untimed[1];
            int downs = _untimed[0];
            while (downs > 0 || ups > 0)
            {
                // A release follows only a press that was claimed down even though its own edge
                // is still behind the bunching. The up must not overtake the presses queued with
                // it: gated on what has placed, it sails out before held pushes still in line.
                bool up = downs == 0 || (ups > 0 && _tailDown);
                Queue(new Edge { Kind = (byte)(up ? 1 : 0), Tick = double.NaN, Fed = now });
                if (up) ups--; else downs--;
            }
            // Everything else may take any order, spread in kind order as before. A kind with no
            // time to carry is assumed sudden.
            for (int k = 2; k < 8; k++)
                for (int c = 0; c < _untimed[k]; c++)
                    Queue(new Edge { Kind = (byte)k, Tick = double.NaN, Fed = now });

            // Together the line's edges go out in the order the hand made them, so a release that
            // rode a line of pushes replays behind them, whatever order the line carried them in.
            for (int i = 1; i < n; i++)
            {
                var e = _batch[i];
                int j = i - 1;
                // Insertion sort by tick, ties broken by kind, so equal ticks replay in a fixed
                // order.
                for (; j >= 0 && (_batch[j].Tick > e.Tick
                                  || (_batch[j].Tick == e.Tick && _batch[j].Kind > e.Kind)); j--)
                    _batch[j + 1] = _batch[j];
                _batch[j + 1] = e;
            }
            // The timed edges of a line always queue behind that line's untimed edges.
            for (int i = 0; i < n; i++) Queue(_batch[i]);
        }

        private void Queue(in Edge e)
        {
            // When full, the oldest edge is dropped along with its pending count, so the newest
            // evidence is kept.
            if (_count >= MostEdges)
            {
                var shed = _queue[0].Kind;
                Array.Copy(_queue, 1, _queue, 0, _count - 1);
                _count--;
                _pending[shed] = (byte)Math.Max(0, _pending[shed] - 1);
            }

            _queue[_count++] = e;
            // The pending count is a byte, so it saturates at 255 rather than wrapping.
            _pending[e.Kind] = (byte)Math.Min(255, _pending[e.Kind] + 1);
            if (e.Kind == 0) { _tailDown = true; }
            else if (e.Kind == 1) { _tailDown = false; }
        }

        /// <summary>
        /// Release one frame of recorded evidence, at most one edge per kind, and only once
        /// everything the tick estimate says is due by `now` has come due. An edge those ticks
        /// could not place (`Feed` without ticks) is assumed sudden: the local hand came after its
        /// predecessor and the COUNTERS still crossed every packet, so waiting for a place that can
        /// never come would hold the flick behind it for the rest of the day.
        /// </summary>
        public bool Take(out PressFrame frame) => Take(double.NaN, out frame);

        /// <summary>Same, judged against the local renderer's clock.</summary>
        public bool Take(double now, out PressFrame frame)
        {
            frame = new PressFrame { PressedTick = double.NaN, ReleasedTick = double.NaN, OffPressedTick = double.NaN };
            int k = 0;
            for (; k < _count; k++)
            {
                var e = _queue[k];

                // Placement is anchored where it last was kept: when several presses arrive
                // together the ones after the first follow it where the tick spread said they
                // happened. `Fed`, stamped at arrival, caps how long an edge may wait, and
                // judging by the tick alone keeps working where nothing stamps anything (NaN).
                if (_paced && !double.IsNaN(now) && !double.IsNaN(e.Tick))
                {
                    // Due time follows the tick spread from the last placed edge. An anchor at
                    // tick 10, placed at time 100, makes an edge with tick 12 due at 102; `Fed`
                    // caps that at Fed + 2.5 at 25 Hz.
                    double due = _pacedAt + Math.Max(0.0, e.Tick - _pacedTick);
                    if (!double.IsNaN(e.Fed))
                        due = Math.Min(due, e.Fed + MostHoldSeconds * _tickHz);
                    // The small tolerance keeps an edge that is due exactly now from slipping a
                    // frame on rounding.
                    if (now < due - 1e-9) break;
                }

                // Break, not skip: queue order is kept, so a conflicting edge holds back
                // everything behind it.
                if (Conflicts(in frame, e.Kind)) break;

                frame.Edges |= (byte)(1 << e.Kind);
                if (e.Kind == 0) { _down = true; frame.PressedTick = e.Tick; }
                else if (e.Kind == 1) { _down = false; frame.ReleasedTick = e.Tick; }
                else if (e.Kind == 2) frame.OffPressedTick = e.Tick;

                // Untimed edges never move the anchor.
                if (!double.IsNaN(now) && !double.IsNaN(e.Tick))
                {
                    _paced = true;
                    _pacedTick = e.Tick;
                    _pacedAt = now;
                }
                _pending[e.Kind] = (byte)Math.Max(0, _pending[e.Kind] - 1);
            }

            // Only the consumed prefix is removed; the edges left keep their order.
            if (k > 0)
            {
                Array.Copy(_queue, k, _queue, 0, _count - k);
                _count -= k;
            }
            // Conflicts never lets a press and a release share a frame, so at most one of the
            // first two branches applies.
            if (frame.AttackPressed)
                frame.Button = PressFrame.ButtonDown;
            else if (frame.AttackReleased)
                frame.Button = PressFrame.ButtonUp;
            else if (_pending[0] > 0 || _pending[1] > 0)
                // A drain or an up has not placed yet, so the body keeps the press its simulation
                // rode in on: the video frame a button asserts in falls between sim ticks, and the
                // button going up at all is about to be the question. The drains left ahead are
                // the distance.
                frame.Button = _down ? PressFrame.ButtonDown : PressFrame.ButtonUp;

            // Returns false on an empty queue, or when the first queued edge is not yet due.
            return frame.Any;
        }

        /// <summary>
        /// Whether an edge of this kind must wait for a later frame: one of the same kind is
        /// already in this frame, an attack edge meets another attack edge, or an attack press,
        /// off press or secondary meets a feint already decided this frame.
        /// </summary>
        private static bool Conflicts(in PressFrame frame, int kind)
        {
            if (frame[kind]) return true;
            // Press and release of the attack never share a frame, so each gets its own frame in
            // queue order.
            if ((kind == 0 || kind == 1) && (frame.AttackPressed || frame.AttackReleased))
                return true;
            return kind switch
            {
                0 => frame.Feint,
                2 => frame.Feint,
                3 => frame.Feint,
                _ => false,
            };
        }

        /// <summary>Edges still bunched up on a line, not yet placed - a test reads the pile-up here.</summary>
        public int Pending(int kind) => _pending[kind];
        public int Waiting => _count;
    }
}
