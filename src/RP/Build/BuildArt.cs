using System.Collections.Generic;
using UnityEngine;

namespace RP.Build
{
    /// Build sprites, loaded by name through the mod resources once and kept.
    public static class BuildArt
    {
        static readonly Dictionary<string, Sprite> Loaded = new Dictionary<string, Sprite>();

        public static Sprite Of(string name)
        {
            // Whatever the load returns is cached, including null, so a missing sprite is
            // requested only once.
            if (!Loaded.TryGetValue(name, out Sprite s))
                Loaded[name] = s = Modding.ModResources.Load<Sprite>("Build/" + name);
            return s;
        }

        /// <summary>The sprite named after a kind.</summary>
        public static Sprite Of(BuildKind kind) { return Of(kind.ToString()); }
    }
}
