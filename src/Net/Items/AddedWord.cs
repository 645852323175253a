using System.Collections.Generic;

namespace Net.Items
{
    /// <summary>
    /// What each grant is still counting down, keyed by what it was granted
    /// to.  Each grant is shown once with its amount; as totals rise the
    /// grants spend what they were created with, oldest first.
    /// Nothing here is a line, a word or a position: those stay with the view.
    /// </summary>
    /// <typeparam name="TKey">The key's type, compared with its own Equals.</typeparam>
    public sealed class AddedWord<TKey> where TKey : System.IEquatable<TKey>
    {
        /// <summary>What is still counting down.</summary>
        public int Count => _shown.Count;

        /// <summary>
        /// A grant, with no time limit until Linger sets one. A grant of
        /// nothing counts for nothing and is not added.
        /// </summary>
        public void Show(ushort token, TKey key, uint amount)
        {
            // A grant of 0 is never added, so no zero entry can linger.
            if (amount == 0) return;
            // An infinite limit means Came never drops it for age.
            _shown.Add(new Shown { Token = token, Key = key, Left = amount, Until = double.PositiveInfinity });
        }

        /// <summary>
        /// Lets the grants of a token count only until the given time
        /// (never later than a limit they already have).
        /// </summary>
        public void Linger(ushort token, double until)
        {
            for (int i = 0; i < _shown.Count; i++)
                if (_shown[i].Token == token)
                {
                    var shown = _shown[i];
                    // Min only tightens: a limit of 10 stays 10 when 12 is asked.
                    shown.Until = System.Math.Min(shown.Until, until);
                    _shown[i] = shown;
                }
        }

        /// <summary>
        /// Drops the grants of a token without their amount arriving.
        /// </summary>
        public void Settle(ushort token)
        {
            // Backwards, so RemoveAt does not skip the next entry.
            for (int i = _shown.Count - 1; i >= 0; i--)
                if (_shown[i].Token == token)
                    _shown.RemoveAt(i);
        }

        /// <summary>
        /// A total rose from <paramref name="was"/> to <paramref name="now"/>.
        /// Grants that expired by <paramref name="at"/> are dropped first;
        /// then each grant for the key spends what it has left, oldest first,
        /// for as long as the rise lasts.
        /// </summary>
        /// <returns>What no grant accounted for.</returns>
        public uint Came(TKey key, uint was, uint now, bool loud, double at = double.NegativeInfinity)
        {
            // Expiry runs on every call, quiet ones too; with the default at, only a grant whose
            // limit is negative infinity is dropped.
            for (int i = _shown.Count - 1; i >= 0; i--)
                if (_shown[i].Until <= at)
                    _shown.RemoveAt(i);
            // A quiet change, a fall or no change spends nothing and reports 0.
            if (!loud || now <= was) return 0;

            // For example, 3 to 10 gives 7; grants of 5 then 4 spend 5 and 2, the first is
            // removed, the second keeps 2, and 0 is returned.
            uint left = now - was;
            for (int i = 0; i < _shown.Count && left > 0; i++)
            {
                var shown = _shown[i];
                if (!shown.Key.Equals(key))
                    continue;
                uint spent = System.Math.Min(shown.Left, left);
                left -= spent;
                shown.Left -= spent;
                // i-- so the entry that moves into this slot is looked at next.
                if (shown.Left == 0)
                    _shown.RemoveAt(i--);
                else
                    _shown[i] = shown;
            }
            return left;
        }

        public void Clear() => _shown.Clear();

        /// <summary>
        /// One grant still counting down.
        /// </summary>
        private struct Shown
        {
            public ushort Token;
            public TKey Key;
            public uint Left;   // not yet on the screen
            public double Until; // when the word stops being allowed to count it
        }

        // In arrival order.
        private readonly List<Shown> _shown = new();
    }
}
