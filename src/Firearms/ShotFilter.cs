namespace Firearms
{
    /// <summary>
    /// The newest round seen from one gun, so a stale or repeated round is
    /// not counted again.
    /// </summary>
    /// <seealso cref="RoundBook" />
    public sealed class ShotFilter
    {
        private uint _token;
        private uint _sequence;
        private bool _any;

        /// <summary>Whether the round is newer than any seen from this gun; a new gun starts afresh.</summary>
        public bool Fresh(uint token, uint sequence)
        {
            // A first round, or one from another gun, is fresh whatever its number and resets the
            // mark.
            if (!_any || token != _token)
            {
                _any = true;
                _token = token;
                _sequence = sequence;
                return true;
            }
            // A repeat of the same number is stale, as is an older one.
            if (!RoundBook.Newer(sequence, _sequence))
                return false;
            _sequence = sequence;
            return true;
        }

        /// <summary>Notes a round as seen without asking whether it is fresh.</summary>
        public void Saw(uint token, uint sequence)
        {
            if (!_any || token != _token)
            {
                _any = true; _token = token; _sequence = sequence;
                return;
            }
            // Only moves the mark forward, so an older round leaves it unchanged.
            if (RoundBook.Newer(sequence, _sequence))
                _sequence = sequence;
        }
    }
}
