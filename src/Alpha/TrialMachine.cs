using System;

namespace Alpha
{
    /// <summary>How a trial ended.</summary>
    public enum TrialOutcome : byte
    {
        None = 0,
        Victory = 1,
        Defeat = 2,
    }

    /// <summary>Where a trial stands.</summary>
    public enum TrialStage : byte
    {
        Idle = 0,
        Entering = 1,
        Fighting = 2,
        Won = 3,
        Lost = 4,
        Resetting = 5,
    }

    /// <summary>
    /// Where one trial is. The machine is an object, not statics: each trial
    /// carries its own.
    ///
    ///   Idle -> Entering -> Fighting -> Won/Lost -> Resetting
    /// </summary>
    public sealed class TrialMachine
    {
        /// <summary>Seconds a won trial is held before it resets.</summary>
        public const float VictoryHold = 4f;

        /// <summary>Seconds a lost trial is held before it resets.</summary>
        public const float DeathHold = 4.5f;

        /// <summary>
        /// Seconds a fight waits with nobody ever seen standing before the
        /// trial resets without an outcome.
        /// </summary>
        public const float NobodyCame = 3f;

        /// <summary>Where the trial is now.</summary>
        public TrialStage Stage { get; private set; }

        /// <summary>How the trial ended, <see cref="TrialOutcome.None"/> while it runs.</summary>
        public TrialOutcome Outcome { get; private set; }

        /// <summary>The foes sent in, and so what a victory had to defeat.</summary>
        public int Sent { get; private set; }

        /// <summary>Seconds since the stage last changed.</summary>
        public float Clock { get; private set; }

        /// <summary>
        /// Set once Fighting sees a standing foe. Only Begin clears it.
        /// </summary>
        private bool _seenStanding;

        /// <summary>
        /// Start a trial. False when one is already running or there are no
        /// foes: pressing the key again must not stack a second field over the first.
        /// </summary>
        public bool Begin(int foes)
        {
            // Starts only from Idle; zero or negative foes are refused.
            if (Stage != TrialStage.Idle || foes <= 0) return false;
            Sent = foes;
            _seenStanding = false;
            Go(TrialStage.Entering);
            return true;
        }

        /// <summary>The new field has been built: fight.</summary>
        public void Arrived()
        {
            // Ignored in any stage but Entering.
            if (Stage == TrialStage.Entering) Go(TrialStage.Fighting);
        }

        /// <summary>
        /// The player died: the trial is lost at once. False when the verdict
        /// is already in or the trial is resetting.
        /// </summary>
        public bool PlayerDied()
        {
            // Any stage before a verdict, Entering included, turns into a loss; afterwards, a
            // death changes nothing.
            if (Stage == TrialStage.Won || Stage == TrialStage.Lost
                || Stage == TrialStage.Resetting) return false;

            Outcome = TrialOutcome.Defeat;
            Go(TrialStage.Lost);
            return true;
        }

        /// <summary>
        /// Advance by <paramref name="dt"/> seconds, given how many sent foes
        /// are still standing this frame, and return the stage now.
        ///
        /// Victory is standing everyone down - but only once at least one foe
        /// has been seen standing, so a trial that has not bodied its field
        /// yet cannot be over before it began.
        /// </summary>
        public TrialStage Step(float dt, int standing)
        {
            // A zero or negative dt leaves the clock alone. Go zeroes it, so every hold counts
            // from its own stage.
            if (dt > 0f) Clock += dt;

            switch (Stage)
            {
                case TrialStage.Fighting:
                {
                    // A single standing foe is enough to arm the victory check.
                    if (standing > 0)
                    {
                        _seenStanding = true;
                    }
                    else if (_seenStanding)
                    {
                        Outcome = TrialOutcome.Victory;
                        Go(TrialStage.Won);
                    }
                    else if (Clock >= NobodyCame)
                    {
                        Outcome = TrialOutcome.None;
                        Go(TrialStage.Resetting);
                    }
                    break;
                }
                case TrialStage.Won:
                    // The clock restarted at the win, so the trial resets 4 s after it; a loss
                    // waits 4.5 s.
                    if (Clock >= VictoryHold) Go(TrialStage.Resetting);
                    break;

                case TrialStage.Lost:
                    if (Clock >= DeathHold) Go(TrialStage.Resetting);
                    break;
            }
            // Entering and Resetting only advance the clock here; they are left by Arrived and by
            // calls made outside this class.
            return Stage;
        }

        /// <summary>Seconds left of the hold after a win or a loss, 0 otherwise.</summary>
        public float Left => Stage == TrialStage.Won ? Math.Max(0f, VictoryHold - Clock)
            : Stage == TrialStage.Lost ? Math.Max(0f, DeathHold - Clock) : 0f;

        /// <summary>
        /// Every change of stage zeroes the clock.
        /// </summary>
        private void Go(TrialStage stage)
        {
            Stage = stage;
            Clock = 0f;
        }
    }
}
