using Net.Wire;

namespace Net.Sync
{
    /// Follows the host's clock for a world that runs its own: a pending restore or jump, the
    /// host's rate, and how far the world may run.
    public sealed class ClockFollowState
    {
        /// A restore or jump still to be applied by the next frame.
        public ClockStep Pending { get; private set; }
        /// What Pending restores to, or the jump's minutes.
        private double _minutes;
        /// The host's rate.
        public float Rate { get; private set; }
        /// How far the world may run; infinite when there is no limit.
        private double _ceiling = double.PositiveInfinity;
        public double Ceiling => _ceiling;

        /// Takes the host's latest step, rate and ceiling; a pending restore is never replaced
        /// by a jump, and an invalid step leaves what is pending.
        public void Follow(ClockStep step, double minutes, float rate, double ceiling)
        {
            // Any finite restore is taken, with negatives clamped to 0, and it replaces a pending
            // jump.
            if (step == ClockStep.Restore && !double.IsNaN(minutes) && !double.IsInfinity(minutes))
            {
                Pending = ClockStep.Restore;
                _minutes = System.Math.Max(0, minutes);
            }
            else if (step == ClockStep.Advance && minutes > 0 && !double.IsInfinity(minutes) && Pending != ClockStep.Restore)
            {
                Pending = ClockStep.Advance;
                _minutes = minutes;
            }
            // A zero, negative, NaN or infinite rate becomes 0, so the world stands still.
            Rate = rate > 0 && !float.IsInfinity(rate) ? rate : 0f;
            // A NaN ceiling means no limit.
            _ceiling = double.IsNaN(ceiling) ? double.PositiveInfinity : ceiling;
        }

        /// One frame: applies what is pending, then runs dt at the host's rate, never past the
        /// ceiling.
        public ClockFrame Frame(double minutes, double dt)
        {
            var f = new ClockFrame();
            if (Pending == ClockStep.Restore) { f.Restore = true; f.RestoreTo = _minutes; minutes = _minutes; }
            else if (Pending == ClockStep.Advance) { f.Jump = _minutes; minutes += _minutes; }
            // A pending step applies on one frame only.
            Pending = ClockStep.None;
            // The run stops at the ceiling and goes no lower than 0. For example, minutes 100, dt
            // 1, rate 2 and ceiling 101 give 1.
            double walk = dt <= 0 ? 0 : System.Math.Min(dt * Rate, _ceiling - minutes);
            f.Run = walk > 0 ? walk : 0;
            return f;
        }
    }
}
