using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Modes.Brawl
{
    /// <summary>
    /// Which bodies have been kitted, and which accounts are still holding and until when.
    /// </summary>
    public sealed class KitBook<TBody> where TBody : class
    {
        public int Count => _kitted.Count;

        public bool Kitted(TBody body) => body != null && _kitted.Contains(body);

        /// <summary>Marks a body kitted. True the first time.</summary>
        public bool Kit(TBody body) => body != null && _kitted.Add(body);

        public void Gone(TBody body) { if (body != null) _kitted.Remove(body); }

        /// <summary>Drops the marks of bodies that no longer exist, returns how many.</summary>
        public int Prune(Func<TBody, bool> exists)
        {
            // A null test removes nothing.
            return exists == null ? 0 : _kitted.RemoveWhere(b => !exists(b));
        }

        /// <summary>
        /// Remembers that an account is holding, and until when.
        /// </summary>
        public void Hold(string account, float until) { _held[account ?? ""] = until; }

        public bool Holding(string account) { return _held.ContainsKey(account ?? ""); }

        public void Drop(string account) { _held.Remove(account ?? ""); }

        /// <summary>
        /// The holds that are done: either the time ran out, or the account is no
        /// longer asking. They are listed in <paramref name="into"/> and forgotten.
        /// </summary>
        public void Due(float now, Func<string, bool> asking, List<string> into)
        {
            // Keys are gathered first and removed afterwards, since the dictionary cannot change
            // while it is being enumerated. With no asking test, every hold is due.
            into.Clear();
            foreach (var e in _held)
                if (now >= e.Value || asking == null || !asking(e.Key)) into.Add(e.Key);
            foreach (var id in into) _held.Remove(id);
        }

        public void Clear()
        {
            _kitted.Clear();
            _held.Clear();
        }

        private sealed class ByReference : IEqualityComparer<TBody>
        {
            // Plain identity, never Unity's overloaded == on objects.
            public bool Equals(TBody a, TBody b) => ReferenceEquals(a, b);
            /// <summary>
            /// The identity hash matches ReferenceEquals, so a body's own Equals and GetHashCode
            /// are never used.
            /// </summary>
            public int GetHashCode(TBody body) => RuntimeHelpers.GetHashCode(body);
        }
        private readonly HashSet<TBody> _kitted = new HashSet<TBody>(new ByReference());
        /// <summary>
        /// Ordinal keys compare exactly, whatever the culture.
        /// </summary>
        private readonly Dictionary<string, float> _held =
            new Dictionary<string, float>(StringComparer.Ordinal);
    }
}
