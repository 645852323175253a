using System;
using System.Collections;
using System.Collections.Generic;
using Core;
using Modes;
using Net;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace World
{
    /// <summary>
    /// The world's clock. There is one for the scene, and other things read it rather
    /// than keep their own count.
    /// 
    /// It runs in game minutes: minutesPerSecond times SpeedMultiplier game minutes pass
    /// per real second, and Pause stops it.
    /// 
    /// The Instance is the live one; another copy switches itself off on waking.
    /// 
    /// Advanced(from, to) is raised after every step with the game minutes it covered;
    /// HourChanged, DayChanged and PeriodChanged announce the turns.
    /// 
    /// On a client the clock follows the world process's and refuses to be paused,
    /// hurried or set. Advance, SetTime and FastForward are refused as well where the
    /// game mode does not allow skipping time.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class WorldClock : MonoBehaviour
    {
        /// <summary>
        /// How a client's clock keeps pace with the world process's.
        /// </summary>
        private readonly Net.Sync.ClockFollowState _follow = new Net.Sync.ClockFollowState();

        /// <summary>
        /// 24 × 60.
        /// </summary>
        public const float MinutesPerDay = 1440f;

        /// <summary>
        /// Each refused action is logged once, until the statics are reset.
        /// </summary>
        private static readonly HashSet<string> Refusals = new HashSet<string>();

        /// <summary>
        /// A world whose clock is someone else's.
        /// </summary>
        public static bool Following => Authority.IsClient;
        public int Jumps { get; private set; }

        /// <summary>
        /// Game minutes per real second right now - the follower's rate on a client, the
        /// race's rate while one runs, 0 while paused.
        /// </summary>
        public float Rate
        {
            get
            {
                // Following comes before a race, and a race before pause. A race runs at its own
                // rate whatever the pause or speed.
                if (Following) return _follow.Rate;
                if (_fastForwardLeft > 0) return _fastForwardRate;
                return IsPaused ? 0f : minutesPerSecond * _speed;
            }
        }

        /// <summary>
        /// Game minutes left of a race run here; 0 on a client.
        /// </summary>
        public double RaceLeft => Following ? 0 : _fastForwardLeft;

        [Header("Start")]
        [Range(0, 23)] public int startHour = 8;
        [Range(0, 59)] public int startMinute;
        public bool startPaused;

        [Header("Speed")]
        [Tooltip("Game minutes per real second. 1 = a day lasts 24 real minutes, 2 = 12.")]
        [Min(0f)] public float minutesPerSecond = 1f;

        /// <summary>
        /// PeriodAt tests dawn, day and dusk in that order. Two neighbouring starts set equal make
        /// that range hold every hour, so it claims the whole day.
        /// </summary>
        [Header("Parts of the day (hours)")]
        [Range(0f, 24f)] public float dawnStart = 4.8f;
        [Range(0f, 24f)] public float dayStart = 7.2f;
        [Range(0f, 24f)] public float duskStart = 16.8f;
        [Range(0f, 24f)] public float nightStart = 19.2f;

        /// <summary>
        /// This only moves forward through Step. Only Awake, Restore and a follower's restore set
        /// it outright.
        /// </summary>
        private double _minutes;
        private double _fastForwardLeft;
        private float _fastForwardRate;
        private int _lastDay;
        private DayPeriod _lastPeriod;
        private bool _followRacing;

        public static WorldClock Instance { get; private set; }

        /// <summary>
        /// (from, to) - the game minutes between two updates.
        /// </summary>
        public static event Action<double, double> Advanced;

        public static event Action<int> HourChanged;
        public static event Action<int> DayChanged;
        public static event Action<DayPeriod> PeriodChanged;

        private const float MostOnlineFrame = 1f;

        /// <summary>
        /// The real seconds of a frame online, capped at one so a long stall does not
        /// jump the clock.
        /// </summary>
        private static float OnlineDelta => Mathf.Min(Time.unscaledDeltaTime, MostOnlineFrame);

        public bool IsPaused { get; private set; }

        private float _speed = 1f;
        /// <summary>
        /// How fast the clock runs. 0 stops it, 2 runs it twice as fast.
        /// </summary>
        public float SpeedMultiplier
        {
            get => _speed;
            set { if (Writable("SpeedMultiplier")) _speed = value; }
        }

        /// <summary>
        /// The game minutes the clock moved on this frame.
        /// </summary>
        public float DeltaMinutes { get; private set; }

        /// <summary>
        /// Game minutes since the clock began.
        /// </summary>
        public double TotalMinutes => _minutes;

        /// <summary>
        /// Days since the game began.
        /// </summary>
        public int Day => (int)(_minutes / MinutesPerDay);

        /// <summary>
        /// Which day of the week, the first day being weekday 0.
        /// </summary>
        public int Weekday => Day % 7;

        /// <summary>
        /// Weekday 6.
        /// </summary>
        public bool IsSunday => Weekday == 6;

        /// <summary>
        /// The minute through the day, 0..1439, pushed by ShownShift.
        /// </summary>
        public float MinuteOfDay
        {
            get
            {
                float day = (float)(_minutes % MinutesPerDay);
                // ShownShift changes only the reading. Day, HourChanged and MinutesUntil use the
                // raw minutes, while Period does not.
                return ShownShift != 0f ? Mathf.Repeat(day + ShownShift, MinutesPerDay) : day;
            }
        }
        public float Hours => MinuteOfDay / 60f;
        public int Hour => (int)Hours;
        /// <summary>
        /// For example, minute 615.5 reads as 10:15.
        /// </summary>
        public int Minute => (int)(MinuteOfDay % 60f);
        public float Day01 => MinuteOfDay / MinutesPerDay;

        /// <summary>
        /// Game minutes the reading of the time is pushed by. Hours, Day01, Night01 and
        /// Period all follow this one.
        /// </summary>
        public float ShownShift { get; set; }

        public DayPeriod Period => PeriodAt(Hours);

        /// <summary>
        /// 1 at full night, 0 at full day, sliding through dawn and dusk.
        /// </summary>
        public float Night01
        {
            get
            {
                float h = Hours;
                switch (PeriodAt(h))
                {
                    case DayPeriod.Night: return 1f;
                    case DayPeriod.Day: return 0f;
                    case DayPeriod.Dawn: return 1f - Fraction(h, dawnStart, dayStart);
                    default: return Fraction(h, duskStart, nightStart);
                }
            }
        }

        public string Clock => $"{Hour:00}:{Minute:00}";

        /// <summary>
        /// Runs before the scene loads on each play, so statics and handlers from the last session
        /// do not carry over when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            Refusals.Clear();
            Advanced = null;
            HourChanged = null;
            DayChanged = null;
            PeriodChanged = null;
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("Only one World Clock can run - this one is switched off.", this);
                // The duplicate stays in the scene, switched off.
                enabled = false;
                return;
            }
            Instance = this;
            _minutes = startHour * 60 + startMinute;
            IsPaused = startPaused;
            // Seeded, so the first Step does not announce the starting day or period.
            _lastDay = Day;
            _lastPeriod = Period;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// A client follows the world's clock; otherwise the clock runs a race, or its
        /// own time unless paused.
        /// </summary>
        private void Update()
        {
            // Cleared each frame. Step adds to it, so the jump and run of a follower's frame sum.
            DeltaMinutes = 0f;
            // Online, a frame counts for at most a second of real time.
            float delta = Authority.Online ? OnlineDelta : Time.deltaTime;
            if (Following)
            {
                FollowFrame(delta);
                return;
            }
            if (_fastForwardLeft > 0)
            {
                // The last step is clipped to what is left, so a race ends exactly on its target.
                double step = Math.Min(_fastForwardLeft, _fastForwardRate * delta);
                _fastForwardLeft -= step;
                Step(step);
                return;
            }
            if (IsPaused) return;
            Step(delta * minutesPerSecond * _speed);
        }

        public void Pause() { if (Writable("Pause")) IsPaused = true; }
        public void Resume() { if (Writable("Resume")) IsPaused = false; }

        public bool Race(double minutes, float seconds)
        {
            // Race and Jump check only that this is not a client, not the game mode.
            if (!Writable("Race") || minutes <= 0f) return false;
            if (seconds <= 0f) return Jump(minutes);
            _fastForwardLeft = minutes;
            // For example, 120 minutes over 4 seconds runs at 30 game minutes a second.
            _fastForwardRate = (float)(minutes / seconds);
            return true;
        }

        /// <summary>
        /// Moves the clock on at once; refused on a client.
        /// </summary>
        public bool Jump(double minutes)
        {
            if (!Writable("Jump")) return false;
            // Zero or negative minutes return true without moving the clock.
            if (minutes > 0f)
            {
                Step(minutes);
                Jumps++;
            }
            return true;
        }

        /// <summary>
        /// A race running here, or on a client the world's race it follows.
        /// </summary>
        public bool IsFastForwarding =>
            _fastForwardLeft > 0 || (_followRacing && Following);

        /// <summary>
        /// The world's pause, race and speed, copied onto a client's clock.
        /// </summary>
        public void Mirror(bool paused, bool racing, float speed, float perSecond)
        {
            if (!Following) return;
            IsPaused = paused;
            _followRacing = racing;
            _speed = speed;
            // Writes the fields directly, skipping the client refusal that the setters apply.
            minutesPerSecond = perSecond;
        }

        /// <summary>
        /// Hands a step of the world's clock to a client's follower.
        /// </summary>
        public void Follow(Net.Wire.ClockStep step, double minutes, float rate, double ceiling)
        {
            if (Following) _follow.Follow(step, minutes, rate, ceiling);
        }

        private void FollowFrame(float delta)
        {
            Net.Sync.ClockFrame frame = _follow.Frame(_minutes, delta);
            // The last day and period are reseeded, so the snap itself raises no day or period
            // events. Any race is dropped.
            if (frame.Restore)
            {
                _minutes = frame.RestoreTo;
                _fastForwardLeft = 0;
                _lastDay = Day;
                _lastPeriod = Period;
            }
            // The jump goes first, then the run. Both go through Step, so they raise the usual
            // events.
            Step(frame.Jump);
            Step(frame.Run);
        }

        /// <summary>
        /// Refused on a client - its clock is someone else's to stop or hurry.
        /// </summary>
        private bool Writable(string what)
        {
            if (!Following) return true;
            Refuse(what, "a client's clock follows the world process's");
            return false;
        }

        /// <summary>
        /// Refused as well where the game mode does not allow skipping time.
        /// </summary>
        private bool Skips(string what)
        {
            if (!Writable(what)) return false;
            if (GameModes.Allows(Feature.TimeSkip)) return true;
            Refuse(what, "this mode does not skip time (a GM winds the shared clock with 'time')");
            return false;
        }

        private void Refuse(string what, string why)
        {
            if (!Refusals.Add(what)) return;
            Debug.Log($"[WorldClock] {what} refused: {why}.", this);
        }

        /// <summary>
        /// The time, whether it is paused, and its speed.
        /// </summary>
        internal JToken Capture()
        {
            // An unfinished race is not saved, and Restore clears it.
            return new JObject
            {
                ["minutes"] = Math.Round(_minutes, 3),
                ["paused"] = IsPaused,
                ["speed"] = SpeedMultiplier,
            };
        }

        internal void Restore(JToken data)
        {
            // Missing keys keep the current time and pause. A missing speed goes back to 1.
            _minutes = (double?)data["minutes"] ?? _minutes;
            IsPaused = (bool?)data["paused"] ?? IsPaused;
            _speed = (float?)data["speed"] ?? 1f;
            _fastForwardLeft = 0;
            // Reseeded, so loading raises no day or period change. It counts as a jump.
            _lastDay = Day;
            _lastPeriod = Period;
            Jumps++;
        }

        public void Advance(double minutes)
        {
            // Returns before the refusal check, so nothing is logged for zero or negative minutes.
            if (minutes <= 0) return;
            if (Skips("Advance")) { Step(minutes); Jumps++; }
        }

        public void SetTime(int hour, int minute)
        {
            // Asking for the current minute advances a whole day, because MinutesUntil never
            // returns 0.
            Advance(MinutesUntil(hour, minute));
        }

        /// <summary>
        /// Runs the clock on to the given clock time over the given number of real
        /// seconds, ticking through the hours on the way. Returns an object to wait on,
        /// or null when there was nothing to wait for.
        /// </summary>
        public Coroutine FastForward(int hour, int minute, float seconds)
        {
            if (!Skips("FastForward")) return null;
            double minutes = MinutesUntil(hour, minute);
            if (seconds <= 0f || minutes <= 0f)
            {
                Advance(minutes);
                return null;
            }
            _fastForwardLeft = minutes;
            _fastForwardRate = (float)(minutes / seconds);
            return StartCoroutine(WaitForFastForward());
        }

        private IEnumerator WaitForFastForward()
        {
            while (_fastForwardLeft > 0) yield return null;
        }

        /// <summary>
        /// The game minutes until the next visit to the given clock time - tomorrow's if
        /// it has already come today.
        /// </summary>
        public double MinutesUntil(int hour, int minute)
        {
            // This reads the raw time, so the target ignores ShownShift.
            double target = Mathf.Clamp(hour, 0, 23) * 60 + Mathf.Clamp(minute, 0, 59);
            double today = _minutes % MinutesPerDay;
            double ahead = target - today;
            // For example, at 22:00 with a target of 06:00, 360 − 1320 = −960, plus 1440 gives
            // 480.
            return ahead > 0 ? ahead : ahead + MinutesPerDay;
        }

        private void Step(double minutes)
        {
            if (minutes <= 0) return;
            double before = _minutes;
            _minutes += minutes;
            // Advanced is raised before the hour, day and period events, with the new time already
            // set.
            DeltaMinutes += (float)minutes;
            Advanced?.Invoke(before, _minutes);

            int day = Day;
            // Counts the whole hours crossed. A step from 7:50 to 10:10 raises 8, 9 and 10. The
            // hours are raw, not shifted.
            int hours = (int)(Math.Floor(_minutes / 60.0) - Math.Floor(before / 60.0));
            for (int i = 1; i <= hours; i++)
            {
                int hour = (int)((Math.Floor(before / 60.0) + i) % 24);
                HourChanged?.Invoke(hour);
            }
            // A step across several days raises DayChanged once, with the last day.
            if (day != _lastDay)
            {
                _lastDay = day;
                DayChanged?.Invoke(day);
            }
            // Compared only at the end of a step, so a step through several periods raises only
            // the final one.
            DayPeriod period = Period;
            if (period != _lastPeriod)
            {
                _lastPeriod = period;
                PeriodChanged?.Invoke(period);
            }
        }

        public DayPeriod PeriodAt(float hour)
        {
            if (Between(hour, dawnStart, dayStart)) return DayPeriod.Dawn;
            if (Between(hour, dayStart, duskStart)) return DayPeriod.Day;
            if (Between(hour, duskStart, nightStart)) return DayPeriod.Dusk;
            return DayPeriod.Night;
        }

        /// <summary>
        /// Whether the hour lies inside the range, which may wrap past midnight; a range
        /// that starts where it ends holds every hour.
        /// </summary>
        public static bool Between(float hour, float from, float to)
        {
            if (Mathf.Approximately(from, to)) return true;
            // A range that wraps past midnight, such as 22 to 4, holds 23 but not 5.
            return from < to ? hour >= from && hour < to : hour >= from || hour < to;
        }

        /// <summary>
        /// 0..1 of the way through the part of the day running from `from` to `to`.
        /// </summary>
        private static float Fraction(float hour, float from, float to)
        {
            float span = Mathf.Repeat(to - from, 24f);
            // For example, with dawn from 4.8 to 7.2, the hour 6.0 gives 0.5, so Night01 is 0.5.
            return span <= 0f ? 1f : Mathf.Clamp01(Mathf.Repeat(hour - from, 24f) / span);
        }
    }
}
