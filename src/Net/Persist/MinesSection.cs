using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using RP.Mining;
using Saving;
using UnityEngine;

namespace Net.Persist
{
    /// <summary>
    /// The world store's "mines": every kept mine's state, by its key, and the urburer's tally.
    /// A mine goes as its snapshot in base64 and comes back through keep, under the rules the
    /// config gives at load; its miners are not kept.
    /// </summary>
    public sealed class MinesSection : IStoreSection
    {
        public const string SectionKey = "mines";

        private readonly Func<IEnumerable<KeyValuePair<string, MineSim>>> _kept;
        private readonly Action<string, MineSim> _keep;
        private readonly Func<MineConfig> _config;
        private readonly IDictionary<string, int> _tally;

        public MinesSection(Func<IEnumerable<KeyValuePair<string, MineSim>>> kept, Action<string, MineSim> keep,
            Func<MineConfig> config, IDictionary<string, int> tally)
        {
            _kept = kept ?? throw new ArgumentNullException(nameof(kept));
            _keep = keep ?? throw new ArgumentNullException(nameof(keep));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _tally = tally;
        }

        public string Key => SectionKey;

        /// <summary>{ mines: { key: base64 snapshot }, tally: { item: count } }; a replica is
        /// never kept.</summary>
        public JToken Capture()
        {
            var mines = new JObject();
            foreach (var kv in _kept())
            {
                if (string.IsNullOrEmpty(kv.Key) || kv.Value == null || kv.Value.IsReplica) continue;
                mines[kv.Key] = Convert.ToBase64String(kv.Value.Snapshot());
            }
            var tally = new JObject();
            if (_tally != null)
                foreach (var kv in _tally) tally[kv.Key] = kv.Value;
            return new JObject { ["mines"] = mines, ["tally"] = tally };
        }

        public void Restore(JToken data, int phase)
        {
            // Only phase 0 restores, so one load keeps each mine once.
            if (phase != 0 || !(data is JObject o)) return;
            if (o["mines"] is JObject mines)
            {
                foreach (var p in mines.Properties())
                {
                    try
                    {
                        _keep(p.Name, MineSim.FromSnapshot(Convert.FromBase64String((string)p.Value ?? ""), _config()));
                    }
                    catch (Exception e) when (e is InvalidDataException || e is FormatException || e is ArgumentException)
                    {
                        Debug.LogWarning($"[save] the mine \"{p.Name}\" did not come back: {e.Message}");
                    }
                }
            }
            if (_tally != null && o["tally"] is JObject tally)
            {
                _tally.Clear();
                foreach (var p in tally.Properties())
                    if (p.Value.Type == JTokenType.Integer) _tally[p.Name] = (int)p.Value;
            }
        }
    }
}
