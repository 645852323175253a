/*
 * Serializable settings that describe one churchyard: the yard's size, the church inside it, where
 * the gate is, how old and how well off the place is, and whether it has a bone house and a cross.
 */
using UnityEngine;

namespace Environment
{
    [System.Serializable]
    public class ChurchyardSettings
    {
        /// <summary>
        /// The wall's own settings, left for the serializer to fill, as it has no initializer here.
        /// </summary>
        public ChurchyardWall wall;

        [Tooltip("The yard inside its wall, world units: west to east (x) and south to north (y).")]
        public Vector2 size = new Vector2(24f, 16f);

        /// <summary>
        /// A Rect is built from its corner, so this default church spans x -5 to 5 and y -1.5 to
        /// 2.5, with its middle at (0, 0.5).
        /// </summary>
        [Tooltip("The church in it, round the yard's middle: its middle and its size. Width 0: no church - a cemetery on its own.")]
        public Rect church = new Rect(-5f, -1.5f, 10f, 4f);

        /// <summary>
        /// Side numbers: 0 west, 1 south, 2 east, 3 north.
        /// </summary>
        [Tooltip("The side the gate is on: 0 west (before the church door), 1 south, 2 east, 3 north.")]
        [Range(0, 3)] public int gateSide = 1;

        /// <summary>
        /// The range stops at 0.45 on each side, short of the 0.5 corners, so the gate never lands
        /// in a corner.
        /// </summary>
        [Tooltip("Where along its side the gate is, from the middle: -0.5 one corner, 0.5 the other.")]
        [Range(-0.45f, 0.45f)] public float gateAlong = -0.2f;

        [Tooltip("How long it has been buried in: 0 a new churchyard, a few graves; 1 full, the old dug over, bones to the bone house.")]
        [Range(0f, 1f)] public float age = 0.6f;

        [Tooltip("How well off the parish: stones and slabs by the chancel, a tomb or two.")]
        [Range(0f, 1f)] public float wealth = 0.4f;

        [Tooltip("A bone house (karner): a round chapel over the ossuary the old bones go to.")]
        public bool boneHouse = true;

        [Tooltip("The churchyard cross, and the lantern of the dead.")]
        public bool cross = true;
    }
}
