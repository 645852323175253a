/*
 * Saves and restores the felling simulation's state under the trees key, fetching the simulation
 * through a factory on each capture or restore.
 */
using Newtonsoft.Json.Linq;
using Saving;

namespace RP.Woodcutting
{
    public sealed class TreesSection : IStoreSection
    {
        readonly System.Func<FellingSim> _sim;

        public System.Action Restored;

        public TreesSection(System.Func<FellingSim> sim)
        {
            _sim = sim;
        }

        public string Key { get { return "trees"; } }

        public JToken Capture()
        {
            var s = _sim?.Invoke();
            return s?.Snapshot();
        }

        public void Restore(JToken data, int phase)
        {
            // Only phase 0 restores anything, and Restored fires after the simulation has loaded
            // the data.
            if (phase != 0) return;
            var s = _sim?.Invoke();
            if (s == null) return;
            s.Restore(data);
            Restored?.Invoke();
        }
    }
}
