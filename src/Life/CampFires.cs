using RP.Camp;
using UnityEngine;

namespace Life
{
    /// <summary>
    /// The owner's fire word, flipped by the camp glue on its bind: a night in
    /// a camp is then a night with a companion burning; null or answering false
    /// leaves no fires anywhere, behaving exactly as before the camp existed.
    /// </summary>
    public static class Fires
    {
        /// <summary>Any fire burning is a companion; null means no fires.</summary>
        public static IFireFinder Finder;

        /// <summary>Domain-reload statics must not outlive the isolated play.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Finder = null;

        /// <summary>True while any fire is burning.</summary>
        public static bool Any => Finder != null && Finder.Any;

        /// <summary>The nearest burning fire within reach of a point.</summary>
        public static bool Nearest(Vector2 at, float within, out Vector2 fire)
        {
            fire = default;
            return Finder != null && Finder.Nearest(at, within, out fire);
        }
    }

    /// <summary>
    /// The answer over RP.Camp.Campfires, pushed into the owner's seam at load
    /// when no other finder is set. A known fire's burning is arithmetic over
    /// now, so an abandoned fire goes out with no tick touching it at all.
    /// </summary>
    public sealed class CampFires : IFireFinder
    {
        /// <summary>
        /// Runs after the SubsystemRegistration reset, so each play starts with no finder and this
        /// one installs unless another was set before scenes load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() { if (Fires.Finder == null) Fires.Finder = new CampFires(); }

        float _anyAt = float.NegativeInfinity;
        bool _any;

        /// <summary>Whether any known fire is burning, re-read at most twice a
        /// second.</summary>
        public bool Any
        {
            get
            {
                float t = Time.unscaledTime;
                // Half-second cache on unscaled time, so it still refreshes while the game is
                // paused; the negative-infinity start forces a scan on the first read.
                if (t - _anyAt < 0.5f) return _any;
                // Cleared before the scan so an inactive camp caches false too.
                _anyAt = t; _any = false;
                if (!Campfires.Active) return false;
                double now = Campfires.Now;
                foreach (CampfireState f in Campfires.Known.Values)
                    if (f != null && f.Burning(now)) { _any = true; break; }
                return _any;
            }
        }

        /// <summary>The nearest burning fire within reach of one point.</summary>
        public bool Nearest(Vector2 at, float within, out Vector2 fire)
        {
            fire = default;
            // Gated on the cached Any, so a fire lit within the last half second may not be found
            // yet.
            if (!Any) return false;
            CampfireState f = Campfires.NearestLit(at, within);
            if (f == null) return false;
            fire = new Vector2(f.X, f.Y);
            return true;
        }
    }
}
