using Net.Wire;

namespace Net.Sync
{
    /// <summary>
    /// What a client has heard of the weather: tells a new turn from the same one told
    /// again, decides which wetness and blend progress to wear, holds a wetness for the
    /// next reader, and keeps a message whose blend runs on from when it was heard.
    /// </summary>
    public sealed class WeatherFollow
    {
        /// <summary>How far this seat's own wetness may differ from the world's before the world's is taken.</summary>
        public float WetSlack = 0.2f;

        /// <summary>How far this seat's own blend may lag the world's before the world's is taken.</summary>
        public float BlendSlack = 0.02f;

        private bool _has;
        private ushort _turn;

        // NaN while no wetness is held.
        private float _held = float.NaN;

        private bool _kept;
        private WeatherMsg _keptMsg;
        private double _keptAt = double.NaN;

        /// <summary>Whether a weather has been heard at all.</summary>
        public bool Heard => _has;

        public ushort Turn => _turn;

        /// <summary>Whether a wetness is being held for <see cref="Settle"/>.</summary>
        public bool Holds => !float.IsNaN(_held);

        /// <summary>Whether a message has been kept (<see cref="Keep"/>).</summary>
        public bool Kept => _kept;

        /// <summary>Whether the message is the first heard, the same turn again, or a new turn.</summary>
        public WeatherApply OnWeather(in WeatherMsg m)
        {
            // The first message counts as a join whatever its turn counter reads.
            if (!_has) { _has = true; _turn = m.Turn; return WeatherApply.Join; }
            // Turns are compared only for equality, so a counter that wraps after 65535 still
            // reads as a new turn.
            if (m.Turn == _turn) return WeatherApply.Same;
            _turn = m.Turn;
            return WeatherApply.Turn;
        }

        /// <summary>
        /// The wetness to wear. Where the world names none, this seat's own stays. Otherwise
        /// the world's is taken, and held for <see cref="Settle"/>, when this seat has none,
        /// the turn is not the same one, or the two differ by more than <see cref="WetSlack"/>.
        /// </summary>
        public float Wet(WeatherApply how, float here, float world)
        {
            if (float.IsNaN(world)) return here;

            // NaN here means this seat has no wetness of its own. With WetSlack 0.2, here 0.5
            // against world 0.75 takes the world's and holds it.
            if (float.IsNaN(here) || how != WeatherApply.Same || System.Math.Abs(here - world) > WetSlack) { _held = world; return world; }
            return here;
        }

        /// <summary>Hands out the held wetness once, or <paramref name="ticked"/> when none is held.</summary>
        public float Settle(float ticked)
        {
            // A held wetness is handed out once and then cleared.
            if (float.IsNaN(_held)) return ticked;
            var v = _held;
            _held = float.NaN;
            return v;
        }

        /// <summary>The blend progress to wear: the world's, clamped to 0..1, unless this seat's own is ahead of it or behind it by no more than <see cref="BlendSlack"/>.</summary>
        public float Progress(float here, float world)
        {
            if (float.IsNaN(world)) return here;
            world = System.Math.Max(0f, System.Math.Min(1f, world));
            // This seat's progress stays when it is ahead, or behind by up to BlendSlack. Here
            // 0.40 against world 0.41 stays 0.40; against 0.45 it becomes 0.45.
            if (!float.IsNaN(here) && world - here <= BlendSlack) return here;
            return world;
        }

        /// <summary>Keeps <paramref name="m"/>, heard at <paramref name="heardAt"/>, for <see cref="KeptAt"/>.</summary>
        public void Keep(in WeatherMsg m, double heardAt)
        {
            _kept = true;
            _keptMsg = m;
            _keptAt = heardAt;
        }

        /// <summary>The kept message with its blend run on by the time passed since it was heard, up to the blend's end.</summary>
        public WeatherMsg KeptAt(double now)
        {
            var m = _keptMsg;
            var dt = now - _keptAt;
            // Example: progress 0.2 with a blend of 10 and dt 4 gives 0.6, capped at 1. With
            // nothing kept, no blend, or a finished blend, the message comes back unchanged.
            if (_kept && m.BlendMinutes > 0 && m.Progress < 1 && dt > 0 && !double.IsInfinity(dt)) m.Progress = (float)System.Math.Min(1.0, m.Progress + dt / m.BlendMinutes);
            return m;
        }

        /// <summary>Forgets what it has heard, so the next message is taken as a join.</summary>
        public void Rejoin()
        {
            // Only the heard flag is cleared. The turn, the held wetness and the kept message
            // stay.
            _has = false;
        }
    }
}
