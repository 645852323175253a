using System.Collections.Generic;

namespace Firearms
{
    /// <summary>
    /// The rounds a shooter has sent and which of them the server has handled.
    /// Round numbers wrap, so they are compared by how far apart they are.
    /// </summary>
    public sealed class RoundBook
    {
        /// <summary>How many waiting rounds are kept at most; the oldest goes first.</summary>
        private const int Most = 128;

        private readonly List<uint> _rounds = new List<uint>();
        /// <summary>
        /// Kept in step with the rounds, since every add and remove touches both lists at the same
        /// index.
        /// </summary>
        private readonly List<double> _at = new List<double>();

        /// <summary>The last number handed out, the newest handled, and the newest recorded.</summary>
        private uint _last;
        private uint _handled;
        private uint _top;

        /// <summary>Whether any round has been recorded.</summary>
        private bool _anyRound;

        /// <summary>The round at the last reload.</summary>
        private uint _reload;

        /// <summary>Whether any reload has been recorded.</summary>
        private bool _anyReload;

        /// <summary>How many sent rounds are still waiting for an answer.</summary>
        public int Pending => _rounds.Count;
        /// <summary>
        /// Starts at negative infinity so Settled holds before any number is handed out.
        /// </summary>
        private double _lastAt = double.NegativeInfinity;

        /// <summary>The last number handed out.</summary>
        public uint Last => _last;

        /// <summary>Hands out the next round number, skipping zero.</summary>
        public uint Next(double now)
        {
            _last++;
            // Zero is skipped because Confirmed treats zero as no round.
            if (_last == 0) _last = 1;
            _lastAt = now;
            return _last;
        }

        public uint Handled => _handled;

        /// <summary>Records a round sent at the given time.</summary>
        public void Round(uint n, double now)
        {
            _rounds.Add(n);
            _at.Add(now);
            // The newest recorded is simply the last recorded, whatever its number.
            _top = n;
            _anyRound = true;
            // Past 128 the oldest waiting round is dropped unanswered.
            if (_rounds.Count > Most)
            {
                _rounds.RemoveAt(0);
                _at.RemoveAt(0);
            }
        }

        /// <summary>Records the round at which a reload happened.</summary>
        public void Reload(uint n) { _reload = n; _anyReload = true; }

        /// <summary>Everything up to the given round has been handled; those rounds stop waiting.</summary>
        public void Answered(uint handled)
        {
            // The handled mark only moves forward, yet an older or repeated answer still clears
            // the rounds the mark covers.
            if (Newer(handled, _handled))
                _handled = handled;
            for (var i = _rounds.Count - 1; i >= 0; i--)
                if (!Newer(_rounds[i], _handled))
                {
                    _rounds.RemoveAt(i);
                    _at.RemoveAt(i);
                }
        }

        /// <summary>Whether the round is accounted for: waiting and now taken off, or no newer than the newest recorded.</summary>
        public bool Confirmed(uint n)
        {
            if (n == 0)
                return false;
            var at = _rounds.IndexOf(n);
            // A waiting round is confirmed once and then removed, so asking again falls to the
            // newest-recorded test.
            if (at >= 0)
            {
                _rounds.RemoveAt(at);
                _at.RemoveAt(at);
                return true;
            }
            return _anyRound && !Newer(n, _top);
        }

        /// <summary>Whether every number handed out was handled, or the last was handed out long enough ago.</summary>
        public bool Settled(double now, double patience) => !Newer(_last, _handled) || now - _lastAt >= patience;

        /// <summary>Whether a reload was recorded after the given round.</summary>
        public bool ReloadedSince(uint n) => _anyReload && Newer(_reload, n);

        /// <summary>Drops rounds that have waited longer than the given seconds.</summary>
        public void Expire(double now, double after)
        {
            // Only the front is checked, so this relies on rounds being recorded in order of time.
            while (_rounds.Count > 0 && now - _at[0] > after)
            {
                _rounds.RemoveAt(0);
                _at.RemoveAt(0);
            }
        }

        /// <summary>Whether a comes after b, allowing for wrapping.</summary>
        public static bool Newer(uint a, uint b) => (int)(a - b) > 0;
    }
}
