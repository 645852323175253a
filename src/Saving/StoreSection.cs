using System;
using Newtonsoft.Json.Linq;

namespace Saving
{
    /// <summary>
    /// Save sections made from a pair of methods, for owners that need no section class of their own.
    /// </summary>
    public static class StoreSection
    {
        /// <summary>
        /// A section under key that saves what capture gives and hands the saved data to restore in
        /// the one phase asked for (see <see cref="SectionPhase"/>); the other phases pass it by.
        /// </summary>
        public static IStoreSection InPhase(string key, int phase, Func<JToken> capture, Action<JToken> restore)
        {
            return new Phased(key, phase, capture, restore);
        }

        private sealed class Phased : IStoreSection
        {
            private readonly int _phase;
            private readonly Func<JToken> _capture;
            private readonly Action<JToken> _restore;

            public Phased(string key, int phase, Func<JToken> capture, Action<JToken> restore)
            {
                Key = key;
                _phase = phase;
                _capture = capture;
                _restore = restore;
            }

            public string Key { get; }

            public JToken Capture() => _capture();

            public void Restore(JToken data, int phase)
            {
                if (phase == _phase)
                {
                    _restore(data);
                }
            }
        }
    }
}
