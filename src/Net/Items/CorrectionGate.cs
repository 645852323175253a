/*
 * Holds at most one pending correction. Arrived sends it at once when not busy, or holds it. Due
 * releases a held one exactly once, on the first later call that is not busy. Clear discards it.
 */
using UnityEngine;

namespace Net.Items
{
    // Holds back a correction while something is busy, until it no longer is.
    public sealed class CorrectionGate
    {
        public bool Pending { get; private set; }

        // A correction arrived: true to send it at once, false to hold it until Due.
        public bool Arrived(bool busy)
        {
            // A later arrival overwrites the flag, so several held corrections collapse into one.
            Pending = busy;
            return !busy;
        }

        // True once a held correction is no longer busy.
        public bool Due(bool busy)
        {
            if (!Pending || busy)
            {
                return false;
            }
            Pending = false;
            return true;
        }

        public void Clear()
        {
            Pending = false;
        }
    }
}
