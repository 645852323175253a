using System.Collections.Generic;

namespace Net.Items
{
    /// <summary>
    /// One client's claimed copies and whether each has been let go, with no transport and
    /// no Unity, so refused and granted outcomes are testable.
    /// </summary>
    public sealed class ClaimBook<T> where T : class
    {
        /// <summary>
        /// True means the copy has been let go. False means it is claimed and still in place.
        /// </summary>
        private readonly Dictionary<T, bool> _gone;

        public ClaimBook(IEqualityComparer<T> comparer = null)
        {
            _gone = new Dictionary<T, bool>(comparer ?? EqualityComparer<T>.Default);
        }

        public int Count => _gone.Count;

        public bool Claimed(T copy) => copy != null && _gone.ContainsKey(copy);

        public bool IsGone(T copy) => copy != null && _gone.TryGetValue(copy, out var gone) && gone;

        public void Claim(T copy)
        {
            // Claiming again resets a copy to not let go.
            if (copy != null) _gone[copy] = false;
        }

        /// <summary>
        /// Marks a claimed copy as gone; false when it was never claimed.
        /// </summary>
        public bool LetGo(T copy)
        {
            if (copy == null || !_gone.ContainsKey(copy)) return false;
            _gone[copy] = true;
            return true;
        }

        /// <summary>
        /// The claim was refused: a copy still in place is laid back, one already let go is
        /// done away with.
        /// </summary>
        public ClaimEnd Refused(T copy)
        {
            if (copy == null || !_gone.TryGetValue(copy, out var gone)) return ClaimEnd.None;

            // Either answer ends the claim.
            _gone.Remove(copy);
            return gone ? ClaimEnd.DoAway : ClaimEnd.LayBack;
        }

        /// <summary>
        /// The claim was granted: a copy a body holds is kept; one that is not held is done away
        /// with if it was let go.
        /// </summary>
        public ClaimEnd Granted(T copy, bool heldByBody)
        {
            // A copy that was never claimed is kept only when a body holds it. Otherwise nothing
            // is done.
            if (copy == null || !_gone.TryGetValue(copy, out var gone)) return heldByBody ? ClaimEnd.Keep : ClaimEnd.None;

            _gone.Remove(copy);
            // A held copy is kept even if it was let go.
            return heldByBody ? ClaimEnd.Keep : gone ? ClaimEnd.DoAway : ClaimEnd.None;
        }

        public void Clear() => _gone.Clear();
    }
}
