/*
 * Measures how long each game frame takes and splits that time into fixed phase buckets and
 * free-form named sections, then reports the totals as text. Callers wrap work in the disposable
 * scope returned by Time or Named, between FrameBegin and FrameEnd. Each scope keeps a stack entry
 * while it is open so its children's time can be taken out of its own. FrameEnd adds each frame's
 * per-slot and per-name times to the running totals. After WindowSeconds it closes them into a
 * PerfWindow, which Line and Breakdown turn into log text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>Per-frame phase timer. Scopes are counted into fixed slots (nested time is taken out of the
    /// parent), named scopes are also summed by name, and every <see cref="WindowSeconds"/> the totals are
    /// closed into a <see cref="PerfWindow"/>. Default-off, so it is inert until a build or an operator turns it on.</summary>
    public static class PerfClock
    {
        /// <summary>
        /// Bucket indices; the byte value of each member indexes the slot arrays, and Short gives
        /// its label.
        /// </summary>
        public enum Slot : byte
        {
            Physics, Brains, Senses, Steer, Noise, Animals, Rig,
            NetRecv, NetCapture, NetEncode, Streaming, Store, Mode, Nav,
            Repl, Vitals, Village, Threats, Jobs,
            Update, Late, Fixed,
        }

        /// <summary>
        /// A frame longer than this, in milliseconds, makes FrameEnd build a hitch description.
        /// </summary>
        public const double HitchMs = 40d;
        public const double WindowSeconds = 10d;
        /// <summary>
        /// Caps how many named sections a closed window keeps in Work, heaviest first.
        /// </summary>
        public const int WorkMost = 10;
        /// <summary>
        /// How many nesting levels keep their own child-time and slot records; deeper scopes are
        /// still counted in _depth but get no entry.
        /// </summary>
        private const int Deepest = 32;

        /// <summary>
        /// Raw Clock ticks at FrameBegin; _windowStart is 0 until the first frame starts a window.
        /// </summary>
        private static long _frameStart;
        private static long _windowStart;
        private static bool _inFrame;
        private static int _depth;
        /// <summary>
        /// Milliseconds from scopes with no slot, for this frame and for the window; Close counts
        /// them as timed.
        /// </summary>
        private static double _loose;
        private static double _looseSum;

        /// <summary>
        /// Number of enum members, used to walk the per-slot arrays.
        /// </summary>
        private static readonly int Slots = Enum.GetValues(typeof(Slot)).Length;
        public static bool Enabled { get; set; }
        /// <summary>
        /// Swappable tick source and ticks-per-second; every tick-to-millisecond conversion divides
        /// by Frequency.
        /// </summary>
        public static Func<long> Clock = Stopwatch.GetTimestamp;
        public static double Frequency = Stopwatch.Frequency;

        /// <summary>The last finished window. Defaulted (FrameCount 0, no seen slots) until one window's length has passed.</summary>
        public static PerfWindow Last { get; private set; }
        /// <summary>The description of the last frame that ran longer than <see cref="HitchMs"/>.</summary>
        public static string LastHitch { get; private set; }
        /// <summary>The previous frame's complete wall time.</summary>
        public static double LastFrameMs { get; private set; }

        /// <summary>
        /// Carries what Leave needs. A default Scope has _start 0, so disposing the value returned
        /// while disabled does nothing.
        /// </summary>
        public struct Scope : IDisposable
        {
            private readonly long _start;
            private readonly int _slot;
            private readonly string _name;
            internal Scope(int slot, string name, long start) { _slot = slot; _name = name; _start = start; }
            public void Dispose()
            {
                if (_start != 0) Leave(_slot, _name, _start);
            }
        }

        /// <summary>A timed section that owns a frame-budget bucket. Nested scopes are subtracted from their
        /// parent by <see cref="Leave"/>, so the slot column cannot double-count when one bucket calls another.
        /// When disabled it returns before touching the clock.</summary>
        public static Scope Time(Slot slot) => Enabled ? Enter((byte)slot, null) : default;

        /// <summary>A timed section by its call-site string. A name with no slot of its own is counted in the
        /// slot of the enclosing scope, or as loose time when there is none.</summary>
        public static Scope Named(string name)
        {
            // Named inherits the enclosing scope's slot only when that scope's depth has a SlotAt
            // entry; above Deepest, or at top level, it gets -1 and goes to loose time.
            if (!Enabled || name == null) return default;
            int slot = SlotOf(name);
            return Enter(slot >= 0 ? slot : _depth > 0 && _depth <= Deepest ? SlotAt[_depth - 1] : -1, name);
        }

        /// <summary>
        /// Adds ticks straight to this frame's slot total, outside the scope stack, so no open
        /// scope's child-time changes; there is no frame check, so time added between frames is
        /// folded in at the next FrameEnd.
        /// </summary>
        public static void Add(Slot slot, long ticks)
        {
            if (!Enabled || ticks <= 0) return;
            SlotThisFrame[(byte)slot] += ticks * 1000d / Frequency;
        }

        /// <summary>
        /// Pushes one nesting level: the new level's child-time starts at zero and its slot is
        /// recorded for Named children to inherit.
        /// </summary>
        private static Scope Enter(int slot, string name)
        {
            if (_depth < Deepest)
            {
                Inner[_depth] = 0;
                SlotAt[_depth] = slot;
            }
            _depth++;
            // The start tick is kept at least 1 so a real scope is never mistaken for the default,
            // inert one.
            return new Scope(slot, name, Math.Max(1L, Clock()));
        }

        private static void Leave(int slot, string name, long start)
        {
            // Leave pops the level first, so _depth is now this scope's own index and _depth - 1
            // is its parent's.
            long elapsed = Clock() - start;
            _depth = Math.Max(0, _depth - 1);
            // Own time is elapsed minus what children reported. Example: a 10 ms parent with a 3
            // ms child has Inner 3, so the parent records 7 ms.
            long own = Math.Max(0L, elapsed - (_depth < Deepest ? Inner[_depth] : 0L));
            // The full elapsed time, children included, is reported to the parent so the parent's
            // own time excludes all of it.
            if (_depth > 0 && _depth <= Deepest) Inner[_depth - 1] += elapsed;
            // Zero own time is dropped, so a named entry is only created when it took measurable
            // time.
            if (own <= 0) return;
            double ms = own * 1000d / Frequency;
            if (slot >= 0) SlotThisFrame[slot] += ms;
            else _loose += ms;
            if (name != null)
            {
                // TryGetValue leaves sum at 0 for a new name, so this works as add-or-insert.
                NamedThisFrame.TryGetValue(name, out double sum);
                NamedThisFrame[name] = sum + ms;
            }
        }

        /// <summary>The slot a call-site name belongs to, or -1. Memoised per spelling.</summary>
        public static int SlotOf(string name)
        {
            // Results are cached per exact spelling, including -1, so each new name walks the
            // switch and prefix checks once.
            if (SlotByName.TryGetValue(name, out int known)) return known;
            int slot;
            switch (name)
            {
                case "NPC minds":
                    slot = (int)Slot.Brains; break;
                case "NPC senses":
                case "Watch":
                    slot = (int)Slot.Senses; break;
                case "Spot users":
                case "Lives":
                case "NPC days":
                case "Village book":
                    slot = (int)Slot.Village; break;
                case "Hands":
                case "Legs":
                case "Body language":
                case "Weapon":
                    slot = (int)Slot.Rig; break;
                case "Crowd press":
                    slot = (int)Slot.Steer; break;
                case "Fowl":
                    slot = (int)Slot.Animals; break;
                case "Build queue":
                    slot = (int)Slot.Streaming; break;
                default:
                    // Exact names are matched first; only unmatched names reach these prefix
                    // tests, which run in order, so the first matching prefix wins.
                    if (name.StartsWith("Ambient folk", StringComparison.Ordinal) || name.StartsWith("Folk ", StringComparison.Ordinal))
                        slot = (int)Slot.Village;
                    else if (name.StartsWith("NavGrid", StringComparison.Ordinal) || name.StartsWith("Nav ", StringComparison.Ordinal))
                        slot = (int)Slot.Nav;
                    else if (name.StartsWith("Threats", StringComparison.Ordinal))
                        slot = (int)Slot.Threats;
                    else if (name.StartsWith("Horse ", StringComparison.Ordinal))
                        slot = (int)Slot.Animals;
                    else if (name.StartsWith("Hunger", StringComparison.Ordinal) || name.StartsWith("Fresh", StringComparison.Ordinal) || name.StartsWith("Campfire", StringComparison.Ordinal))
                        slot = (int)Slot.Vitals;
                    else if (name.StartsWith("Job", StringComparison.Ordinal))
                        slot = (int)Slot.Jobs;
                    else
                        slot = -1;
                    break;
            }
            // SlotByName is never cleared, not even by Reset, so each distinct name string stays
            // cached for the process.
            SlotByName[name] = slot;
            return slot;
        }

        public static void FrameBegin()
        {
            if (!Enabled) return;
            // Depth is forced to 0 so a scope left open by the previous frame cannot shift this
            // frame's nesting.
            _depth = 0;
            _frameStart = Clock();
            _inFrame = true;
            // The first frame after start or Reset opens the window.
            if (_windowStart == 0) _windowStart = _frameStart;
        }

        /// <summary>Closes the frame. Returns the hitch text when the frame ran long, else null; sets
        /// <paramref name="window"/> when a window was closed into <see cref="Last"/>.</summary>
        public static string FrameEnd(out bool window)
        {
            window = false;
            // _inFrame makes a second FrameEnd without a FrameBegin return without counting a
            // frame.
            if (!Enabled || !_inFrame) return null;
            _inFrame = false;
            long now = Clock();
            double frameMs = (now - _frameStart) * 1000d / Frequency;
            LastFrameMs = frameMs;
            Frames.Add(frameMs);
            // The hitch text is built here because the loop below clears the per-frame values it
            // reads.
            string hitch = frameMs > HitchMs ? Hitch(frameMs) : null;
            for (int i = 0; i < Slots; i++)
            {
                // SlotSeen marks only slots that recorded time, so Line and Breakdown can leave
                // out slots that never ran.
                if (SlotThisFrame[i] > 0)
                {
                    SlotSum[i] += SlotThisFrame[i];
                    SlotSeen[i] = true;
                }
                SlotThisFrame[i] = 0;
            }
            foreach (var kv in NamedThisFrame)
            {
                NamedSum.TryGetValue(kv.Key, out double sum);
                NamedSum[kv.Key] = sum + kv.Value;
            }
            NamedThisFrame.Clear();
            _looseSum += _loose;
            _loose = 0;
            if (hitch != null) LastHitch = hitch;
            // The window closes on the first frame end at least WindowSeconds after it opened, so
            // its length is slightly over ten seconds and Close is given the measured value.
            if ((now - _windowStart) / Frequency >= WindowSeconds)
            {
                Last = Close((now - _windowStart) / Frequency);
                _windowStart = now;
                window = true;
            }
            return hitch;
        }

        private static string Hitch(double ms)
        {
            var s = new StringBuilder();
            // Example output: "52 ms (phys 12.3 brains 8.0; NPC minds 8.0, Watch 1.2)", slots
            // first, then the heaviest named sections.
            s.Append(ms.ToString("0", CultureInfo.InvariantCulture)).Append(" ms");
            bool open = false;
            for (int i = 0; i < Slots; i++)
            {
                // Slots under half a millisecond are left out to keep the line short.
                if (SlotThisFrame[i] < 0.5) continue;
                s.Append(open ? " " : " (").Append(Short((Slot)i)).Append(' ').Append(SlotThisFrame[i].ToString("0.0", CultureInfo.InvariantCulture));
                open = true;
            }
            int named = 0;
            foreach (var kv in NamedThisFrame)
                if (kv.Value >= 0.5) named++;
            if (named > 0)
            {
                var top = new List<KeyValuePair<string, double>>(NamedThisFrame);
                top.Sort((x, y) => y.Value.CompareTo(x.Value));
                s.Append(open ? "; " : " (");
                // At most four named sections, largest first, stopping at the first under half a
                // millisecond; the parenthesis is opened or continued with "; " depending on
                // whether slots were listed.
                for (int i = 0; i < top.Count && i < 4 && top[i].Value >= 0.5; i++)
                    s.Append(i > 0 ? ", " : "").Append(top[i].Key).Append(' ').Append(top[i].Value.ToString("0.0", CultureInfo.InvariantCulture));
                open = true;
            }
            if (open) s.Append(')');
            return s.ToString();
        }

        private static PerfWindow Close(double seconds)
        {
            // With no frames the window keeps zero timings, zeroed slot arrays and a null Work,
            // but the totals below are still cleared.
            var w = new PerfWindow { Seconds = seconds, FrameCount = Frames.Count, SlotAvgMs = new double[Slots], SlotSeen = new bool[Slots] };
            if (Frames.Count > 0)
            {
                double total = 0, max = 0;
                foreach (double f in Frames)
                {
                    total += f;
                    max = Math.Max(max, f);
                }
                Frames.Sort();
                w.AvgMs = total / Frames.Count;
                w.MaxMs = max;
                // P95 takes the ceil(n * 0.95)-th smallest frame. Example: 20 frames give index
                // 18, the second-longest; one frame gives index 0.
                w.P95Ms = Frames[Math.Min(Frames.Count - 1, (int)Math.Ceiling(Frames.Count * 0.95) - 1)];
                // Loose time counts as timed, so UntimedMs covers only frame time outside every
                // scope.
                double timed = _looseSum;
                for (int i = 0; i < Slots; i++)
                {
                    w.SlotAvgMs[i] = SlotSum[i] / Frames.Count;
                    w.SlotSeen[i] = SlotSeen[i];
                    timed += SlotSum[i];
                }
                var work = new List<KeyValuePair<string, double>>(NamedSum);
                work.Sort((x, y) => y.Value.CompareTo(x.Value));
                w.Work = new KeyValuePair<string, double>[Math.Min(WorkMost, work.Count)];
                for (int i = 0; i < w.Work.Length; i++)
                    w.Work[i] = new KeyValuePair<string, double>(work[i].Key, work[i].Value / Frames.Count);
                // Untimed is clamped at 0 because timed totals can exceed frame time, for example
                // from Add.
                w.UntimedMs = Math.Max(0, (total - timed) / Frames.Count);
            }
            NamedSum.Clear();
            _looseSum = 0;
            Frames.Clear();
            Array.Clear(SlotSum, 0, SlotSum.Length);
            Array.Clear(SlotSeen, 0, SlotSeen.Length);
            return w;
        }

        public static string Line(in PerfWindow w, in PerfCensus c)
        {
            var s = new StringBuilder(160);
            // Reads as average/P95 frame time, then max; the slot averages follow only for slots
            // seen in the window.
            s.Append("fps ").Append(w.Fps.ToString("0.0", CultureInfo.InvariantCulture))
             .Append(" | frame ").Append(w.AvgMs.ToString("0.0", CultureInfo.InvariantCulture))
             .Append('/').Append(w.P95Ms.ToString("0.0", CultureInfo.InvariantCulture))
             .Append(" ms (max ").Append(w.MaxMs.ToString("0", CultureInfo.InvariantCulture)).Append(')');
            if (w.SlotAvgMs != null)
            {
                bool any = false;
                for (int i = 0; i < w.SlotAvgMs.Length; i++)
                {
                    if (w.SlotSeen == null || !w.SlotSeen[i]) continue;
                    s.Append(any ? " " : " | ").Append(Short((Slot)i)).Append(' ').Append(w.SlotAvgMs[i].ToString("0.0", CultureInfo.InvariantCulture));
                    any = true;
                }
            }
            // NPC counts are shown as total, then active, near and dormant in the A, N and D
            // fields.
            s.Append(" | players ").Append(c.Players).Append('/').Append(c.MaxPlayers)
             .Append(" npcs ").Append(c.Npcs).Append(" (A").Append(c.NpcsActive).Append(" N").Append(c.NpcsNear).Append(" D").Append(c.NpcsDormant).Append(')')
             .Append(" animals ").Append(c.Animals);
            if (c.HasItems) s.Append(" items ").Append(c.Items);
            if (c.HasNet)
            {
                s.Append(" | out ").Append(Kb(c.BytesOutPerSecond)).Append(" KB/s in ").Append(Kb(c.BytesInPerSecond)).Append(" KB/s")
                 .Append(" | rtt avg ").Append(c.RttAvgMs).Append(" max ").Append(c.RttMaxMs);
            }
            // Memory is shown in gigabytes, 1073741824 bytes each; the managed heap in Objects
            // uses megabytes.
            s.Append(" | mem ").Append((c.MemoryBytes / 1073741824d).ToString("0.0", CultureInfo.InvariantCulture)).Append(" GB");
            if (c.HasObjects) s.Append(" | ").Append(Objects(in c));
            return s.ToString();
        }

        /// <summary>
        /// A negative lastAt means no census has run yet, so the first call is always due.
        /// </summary>
        public static bool CensusDue(double now, double lastAt, double every) =>
            lastAt < 0 || now - lastAt >= every;

        /// <summary>
        /// Copies the object and asset counts and their flag from an older census into a newer one.
        /// </summary>
        public static void CarryObjects(ref PerfCensus into, in PerfCensus from)
        {
            into.Objects = from.Objects; into.Bodies = from.Bodies; into.Arrows = from.Arrows;
            into.Debris = from.Debris;  into.Textures = from.Textures; into.Sprites = from.Sprites;
            into.HasObjects = from.HasObjects;
        }

        public static string Objects(in PerfCensus c) =>
            new StringBuilder(96).Append("objects ").Append(c.Objects).Append(" bodies ").Append(c.Bodies)
                .Append(" arrows ").Append(c.Arrows).Append(" debris ").Append(c.Debris)
                .Append(" textures ").Append(c.Textures).Append(" sprites ").Append(c.Sprites)
                .Append(" heap ").Append(c.ManagedBytes / 1048576L).Append(" MB").ToString();

        /// <summary>
        /// Whole kilobytes per second, 1024 bytes each; 2048 bytes gives "2".
        /// </summary>
        private static string Kb(long bytesPerSecond) =>
            (bytesPerSecond / 1024d).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Lists slot averages from largest to smallest to two decimals, skipping slots not seen or
        /// under 0.005 ms, then untimed time and the Work list.
        /// </summary>
        public static string Breakdown(in PerfWindow w)
        {
            var s = new StringBuilder(768);
            s.Append(w.AvgMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(" ms:");
            if (w.SlotAvgMs != null)
            {
                var slots = w.SlotAvgMs;
                var order = new List<int>();
                for (int i = 0; i < slots.Length; i++)
                    if (w.SlotSeen != null && w.SlotSeen[i] && slots[i] >= 0.005) order.Add(i);
                order.Sort((a, b) => slots[b].CompareTo(slots[a]));
                foreach (int i in order) s.Append(' ').Append(Short((Slot)i)).Append(' ').Append(slots[i].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            s.Append(" untimed ").Append(w.UntimedMs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            if (w.Work != null && w.Work.Length > 0)
            {
                s.Append(" | work");
                for (int i = 0; i < w.Work.Length; i++) s.Append(i > 0 ? ", " : " ").Append(w.Work[i].Key).Append(' ').Append(w.Work[i].Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            return s.ToString();
        }

        /// <summary>Short names for the log line and the overlay.</summary>
        public static string Short(Slot slot) => slot switch
        {
            Slot.Physics => "phys", Slot.NetRecv => "recv", Slot.NetCapture => "capture",
            Slot.NetEncode => "encode", Slot.Streaming => "stream",
            _ => slot.ToString().ToLowerInvariant(),
        };

        /// <summary>
        /// Clears all timing state and the last results but keeps Enabled, Clock, Frequency and the
        /// name-to-slot cache.
        /// </summary>
        public static void Reset()
        {
            _frameStart = _windowStart = 0; _inFrame = false;
            Frames.Clear();
            Array.Clear(SlotThisFrame, 0, SlotThisFrame.Length);
            Array.Clear(SlotSum, 0, SlotSum.Length);
            Array.Clear(SlotSeen, 0, SlotSeen.Length);
            NamedThisFrame.Clear();
            NamedSum.Clear();
            _loose = _looseSum = 0;
            _depth = 0;
            Last = default;
            LastHitch = null;
        }

        /// <summary>
        /// Unity calls this at subsystem registration, before the first scene loads, so each run
        /// starts disabled with the stopwatch clock and empty totals even if static values survived
        /// from an earlier run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Enabled = false;
            Clock = Stopwatch.GetTimestamp;
            Frequency = Stopwatch.Frequency;
            Reset();
        }

        /// <summary>
        /// Per-slot arrays indexed by the Slot byte value: the current frame's times, the window
        /// totals, and whether the slot recorded time this window.
        /// </summary>
        static readonly double[] SlotThisFrame = new double[Enum.GetValues(typeof(Slot)).Length];
        static readonly double[] SlotSum = new double[Enum.GetValues(typeof(Slot)).Length];
        static readonly bool[] SlotSeen = new bool[Enum.GetValues(typeof(Slot)).Length];
        /// <summary>
        /// Wall time of each frame in the window; Close sorts it for the percentile and then clears
        /// it.
        /// </summary>
        static readonly List<double> Frames = new List<double>(1024);
        /// <summary>
        /// One entry per nesting level up to Deepest: children's elapsed ticks and the slot
        /// inherited by Named.
        /// </summary>
        static readonly long[] Inner = new long[32];
        static readonly int[] SlotAt = new int[32];
        /// <summary>
        /// Ordinal comparers make names match by exact characters, as SlotOf's prefix checks do.
        /// </summary>
        static readonly Dictionary<string, double> NamedThisFrame = new Dictionary<string, double>(StringComparer.Ordinal);
        static readonly Dictionary<string, double> NamedSum = new Dictionary<string, double>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> SlotByName = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>One closed window of frame timings.</summary>
    public struct PerfWindow
    {
        /// <summary>
        /// Actual window length in seconds, which Fps divides by.
        /// </summary>
        public double Seconds;
        public double AvgMs, P95Ms, MaxMs;
        public int FrameCount;
        public double[] SlotAvgMs;
        public bool[] SlotSeen; // set only for slots that recorded time in the window
        /// <summary>
        /// Up to WorkMost named sections with their average milliseconds per frame, heaviest first.
        /// </summary>
        public KeyValuePair<string, double>[] Work;
        /// <summary>
        /// Average per-frame time not covered by any slot or loose scope, never below 0.
        /// </summary>
        public double UntimedMs;
        /// <summary>
        /// Example: 600 frames over 10 seconds gives 60; a default window gives 0 instead of
        /// dividing by zero.
        /// </summary>
        public double Fps => Seconds > 0 ? FrameCount / Seconds : 0;
    }
}
