using System;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// The works of a craft or a trade under the sky, and the yard round a working building - the
    /// piles, the troughs, the frames, the coppers, the benches.  Rows of them, laid straight,
    /// because that is how such a yard is kept.
    /// </summary>
    public class WorkyardGenerator : PlaceGenerator
    {
        public WorkyardSettings yard = new WorkyardSettings();

        /// <summary>
        /// The whole layout comes from WorkyardPlan with these settings.
        /// </summary>
        protected override void Lay(GenPlan into, GenRoll roll) => WorkyardPlan.Lay(into, yard, roll);
    }

    [Serializable]
    public class WorkyardSettings
    {
        public Workyard kind;

        [Tooltip("The heart of the work is in the building by the yard - the forge in the smithy, the stamps in the mill: only what is done outside laid here.")]
        public bool indoor;

        [Tooltip("The yard, world units: across and back. Its front, toward the road, is its near side.")]
        public Vector2 size = new Vector2(10f, 7f);

        /// <summary>
        /// Any integer is accepted here; the tooltip names only 1 and -1.
        /// </summary>
        [Tooltip("The side the water is on, for a tannery or a stamp mill: 1 right, -1 left.")]
        public int waterSide = 1;

        /// <summary>
        /// Range limits only the inspector slider, not values set from code.
        /// </summary>
        [Tooltip("How busy and how full: 1 a working day with everything out, low a quiet one.")]
        [UnityEngine.Range(0f, 1f)]
        public float busy = 0.7f;

        [Tooltip("A household lives here: their mark by the yard's back.")]
        public bool household = true;
    }
}
