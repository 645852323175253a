using UnityEngine;
 using UnityEngine.Splines;
using Modding;

namespace Environment
{
    public partial class Cliff : MonoBehaviour
    {
        /// <summary>
        /// What a cliff with a <see cref="Stone"/> is made of.
        /// Sandstone is the pack's banded column (Side 3), Limestone its pale one (Side 4),
        /// Granite the speckled blocks (Side 1) and Andesite the rough knobbled crags full of pits and
        /// hollows (Side 6/5).
        /// </summary>
        public enum Stone
        {
            /// <summary>
            /// Unity stores an enum field by its number, so adding a kind anywhere but the end, or
            /// reordering them, changes what saved cliffs hold.
            /// </summary>
            [Tooltip("Grey jointed columns, as the pack's mountains are drawn.")]
            Columns,
            [Tooltip("Pale grey limestone: smooth rounded crags, bedded in layers, streaked where the rain runs down.")]
            Limestone,
            [Tooltip("Warm banded sandstone: rounded towers and pillars, as a rock town stands.")]
            Sandstone,
            [Tooltip("Speckled granite: rounded blocks piled one on another, as a tor on a hill.")]
            Granite,
            [Tooltip("Pale weathered andesite: rough knobbly crags full of pits and hollows, cracked deep down its face, as the castle rocks over the Hron stand.")]
            Andesite,
            [Tooltip("No stone of its own: its heights are left as laid, unrounded and unshaded.")]
            None,
        }

        /// <summary>What an explicit cliff has on top of itself.</summary>
        public enum Top
        {
            /// <summary>
            /// These are saved by number as well, so new tops go at the end.
            /// </summary>
            [Tooltip("Mossy grass over its top.")]
            Moss,
            [Tooltip("Bare cracked earth over its top.")]
            Earth,
            [Tooltip("No top to it: columns all over, highest in the middle - a tor, a heap of rock.")]
            Rock,
            [Tooltip("Grass as the meadow round it grows - the ground's own grass, running on up onto it.")]
            Grass,
            [Tooltip("Dirt as the ground's own - a trodden top, a path up onto it.")]
            Dirt,
        }

        /// <summary>One stretch of wall: the line standing on its footing, and what meets it at each end.</summary>
        struct WallLine
        {
            public Vector2[] points;       // footing, in order along the wall; same count as each stone's crown
            public Vector2 before, after;  // where the wall before and after stand on it - ends, where there is one
            /// <summary>
            /// When a flag is false there is no wall on that side, and the matching point holds
            /// nothing to join to.
            /// </summary>
            public bool hasBefore, hasAfter;
        }
    }
}
