using System.Collections.Generic;
using Story;
using UnityEngine;

namespace World
{
    //A named place on the world map - a village, a town, a castle, a church, a mill, a farm, an inn, a ruin, a bridge, a landmark. Its position is its transform's. Known from the start, when its zone is discovered, or once revealed.
    public class MapMarker : MonoBehaviour
    {
        public enum Kind { Village, Town, Castle, Church, Mill, Farm, Inn, Ruin, Camp, Bridge, Landmark, Forest, Mountain }
        public Kind kind;
        [Tooltip("The name shown on the map. Empty = this object's name.")]
        public string displayName;
        [Tooltip("On the map from the start - somewhere everybody knows of.")]
        public bool knownFromStart = false;
        [Tooltip("A forest or a range: how far round its middle the trees or peaks are drawn.")]
        [Min(0)] public float area = 0;
        [Tooltip("Goes on the map when this zone is discovered. Empty: only by coming near.")]
        public MapZone zone;
        [Tooltip("How close the map has to be before it shows: 0 from furthest out, 1 nearer, 2 close up.")]
        [Range(0, 2)] public int showFrom = 0;
        [Tooltip("The closest it still shows at: 2 always, lower to give way to what is drawn closer in.")]
        [Range(0, 2)] public int showUntil = 2;

        [Tooltip("How near the player has to come for it to go on the map.")]
        [Min(0)] public float revealWithin = 24;

        /// <summary>
        /// Only enabled markers are listed.
        /// </summary>
        private static readonly List<MapMarker> Registered = new List<MapMarker>();
        public static IReadOnlyList<MapMarker> All => Registered;

        public string Name => string.IsNullOrEmpty(displayName) ? name : displayName;
        /// <summary>
        /// The story flag is keyed on the shown name, so renaming a marker loses whether it was
        /// revealed.
        /// </summary>
        private string Flag => "mapped " + Name;
        /// <summary>
        /// Any one of the three is enough: known from the start, revealed, or its zone discovered.
        /// </summary>
        public bool Known => knownFromStart || StoryFlags.Is(Flag) || (zone != null && zone.Discovered);

        public void Reveal()
        {
            // Already known, whichever way, sets no flag.
            if (Known) return;
            StoryFlags.Set(Flag, 1);
        }

        private void OnEnable() => Registered.Add(this);
        private void OnDisable() => Registered.Remove(this);

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.55f, 0.35f, 0.2f, 0.9f);
            Gizmos.DrawWireCube(transform.position, Vector3.one * 0.6f);   // a little box where the place is
            if (area > 0) Gizmos.DrawWireSphere(transform.position, area);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.55f, 0.35f, 0.2f, 0.3f);
            Gizmos.DrawWireSphere(transform.position, revealWithin);
        }
    }
}
