namespace Player
{
    /// <summary>Rules of the castle alarm: who counts toward the alert, which man stands nearer the pull, and when the alert stands down.</summary>
    public static class CastleAlarm
    {
        /// <summary>True when wall-duty man A is nearer the pull than B. Rank decides; where the rank is shared, how far out he walked decides.</summary>
        public static bool FirstIsInner(int heldA, int heldB, float fromOuterA, float fromOuterB)
        {
            // On an exact tie of rank and distance A counts as inner, so with a full tie the
            // result is true whichever man is passed first.
            return heldA == heldB ? fromOuterA >= fromOuterB : heldA > heldB;
        }

        /// <summary>A man counts toward the alert only if he stands on a wall-duty ward, didn't strike the blow himself, and isn't sparring.</summary>
        public static bool Counts(bool onGateMan, bool byOwnMan, bool sparring)
        {
            // All three must hold; a blow from one's own man never counts, even on a wall-duty
            // ward.
            return onGateMan && !byOwnMan && !sparring;
        }

        /// <summary>True once the alert has run its course with nothing struck.</summary>
        public static bool Over(bool alarmed, float now, float lastBlow, float quiet)
        {
            // Never over while not alarmed. The end is inclusive: with quiet 10 and the last blow
            // at 20, it stands down at 30.
            return alarmed && (now - lastBlow) >= quiet;
        }
    }
}
