namespace Core
{
    /// <summary>A latch over a busy/still signal with a quiet floor and a hard ceiling,
    /// so a boolean that flaps for a few frames is not "done" yet.</summary>
    public sealed class SettleWatch
    {
        public readonly float Quiet;
        public readonly float Longest;

        private readonly float _began;
        private float _lastNow;
        private float _stillSince = -1f;

        public SettleWatch(float now, float quiet = 1f, float longest = 120f)
        {
            _began = now;
            // Negative values clamp to 0. With Quiet 0, the first still step settles at once.
            Quiet = quiet < 0 ? 0 : quiet;
            Longest = longest < 0 ? 0 : longest;
        }

        public SettleState State { get; private set; }
        public bool Done => State == SettleState.Settled || State == SettleState.TimedOut;
        public float Waited { get; private set; }

        /// <summary>0..1 through the still window, for a progress readout.</summary>
        public float QuietShare =>
            _stillSince < 0 ? 0 : Quiet > 0 ? Clamp01((_lastNow - _stillSince) / Quiet) : 1f;

        /// <summary>Feed the current <paramref name="busy"/> flag at <paramref name="now"/>
        /// (a Time.time-like seconds). Latches once Done.</summary>
        public SettleState Step(bool busy, float now)
        {
            if (Done) return State;
            _lastNow = now;
            Waited = now - _began;

            // Any busy step restarts the still window, so short still gaps between busy frames
            // never add up toward Quiet.
            if (busy) _stillSince = -1f;
            else if (_stillSince < 0) _stillSince = now;

            // Settled is checked before TimedOut, so a still window that completes on the ceiling
            // step counts as settled. Example: Quiet 1, Longest 120, still since 119 gives Settled
            // at 120.
            if (_stillSince >= 0 && now - _stillSince >= Quiet) State = SettleState.Settled;
            else if (Waited >= Longest) State = SettleState.TimedOut;
            else State = busy ? SettleState.Busy : SettleState.Still;
            return State;
        }

        private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }
}
