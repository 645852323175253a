using Modes;
using Net.Wire;
using Saving;
using UnityEngine;

namespace Net.Session
{
    /// <summary>
    /// The facts the handshake compares, read from Unity: the game version, the content catalogue's ids in
    /// its own order followed by every loaded mod's thing ids and stamps, and the chosen mode.
    /// </summary>
    public static class ServerFactsUnity
    {
        static string[] _ids;

        /// <summary>Forgets the cached list, so a new play session recounts it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _ids = null; }

        public static void Forget()
        {
            ResetStatics();
        }

        public static System.Collections.Generic.IReadOnlyList<string> CatalogIds()
        {
            // Cached for the process: mods loaded after the first call are not counted until
            // Forget.
            if (_ids != null) return _ids;

            var catalog = Resources.Load<ContentCatalog>("ContentCatalog");

            if (catalog == null || catalog.entries == null)
            {
                // An empty list is cached too, so the warning is logged once per session.
                Debug.LogWarning("[net] Resources/ContentCatalog is missing: the handshake compares an empty catalog");
                _ids = new string[0];
                return _ids;
            }

            var ids = new System.Collections.Generic.List<string>(catalog.entries.Count);
            // A null id becomes empty so every entry keeps its position in the list.
            foreach (ContentCatalog.Entry entry in catalog.entries) ids.Add(entry.id ?? string.Empty);

            // after the catalogue: every loaded mod's thing ids, then the mods' stamps
            foreach (var thing in Modding.Mods.Things) ids.Add(thing.Item1);
            ids.AddRange(Modding.Mods.Stamps());

            _ids = ids.ToArray();

            return _ids;
        }

        /// <summary>This end's facts: the version, the catalogue ids, the mode's id, title and protocol when a mode is given, and the loaded mods.</summary>
        public static ServerFacts Mine(GameMode mode = null)
        {
            // With no mode, the id and title are null and the protocol is 0.
            var facts = ServerFacts.Of(Application.version, CatalogIds(), mode != null ? mode.Info.Id : null, mode != null ? mode.Info.Title : null, mode != null ? mode.Info.Protocol : (ushort)0);
            // the loaded mods and their names
            facts.Mods = Modding.Mods.Named();
            facts.ModNames = Modding.Mods.Names();
            return facts;
        }
    }
}
