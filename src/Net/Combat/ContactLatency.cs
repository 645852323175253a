/*
 * Times the gap between a locally predicted hit on a victim and its confirmation, keeping the last
 * value and a smoothed average in milliseconds, both -1 until one confirmation succeeds.
 */
using System.Collections.Generic;

namespace Net.Combat
{
    /// <summary>Optimistic feedback, then precision measurement after authority confirms the early hit.</summary>
    public sealed class ContactLatency
    {
        private readonly Dictionary<uint, double> _predicted = new Dictionary<uint, double>();
        public float LastMs { get; private set; } = -1f;
        public float AverageMs { get; private set; } = -1f;

        public void NewAttack() { _predicted.Clear(); }
        /// <summary>
        /// Past 32 pending victims all predictions are dropped; predicting the same victim again
        /// overwrites its time.
        /// </summary>
        public void Predict(uint victim, double now) { if (_predicted.Count >= 32) _predicted.Clear(); _predicted[victim] = now; }
        public bool Confirm(uint victim, double now)
        {
            if (!_predicted.TryGetValue(victim, out double when)) return false;
            _predicted.Remove(victim);
            // The entry is removed even when rejected; a confirmation before the prediction or
            // more than 2 seconds after it is not measured.
            if (now < when || now - when > 2.0) return false;
            // Smoothing weight is 0.2: average 100 and last 150 give 110.
            LastMs = (float)((now - when) * 1000.0); AverageMs = AverageMs < 0f ? LastMs : AverageMs + (LastMs - AverageMs) * 0.20f;
            return true;
        }
    }
}
