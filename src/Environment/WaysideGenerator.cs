using System;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// The small works by the road: a building the place is, not one in it.
    /// </summary>
    public class WaysideGenerator : PlaceGenerator
    {
        public WaysideSettings wayside = new WaysideSettings();

        /// <summary>
        /// All layout is handed to WaysidePlan with this generator's settings.
        /// </summary>
        protected override void Lay(GenPlan into, GenRoll roll)
        {
            WaysidePlan.Lay(into, wayside, roll);
        }
    }

    [Serializable]
    public class WaysideSettings
    {
        public WaysideKind kind;

        /// <summary>
        /// Range bounds only the inspector slider; a value set from code is not clamped.
        /// </summary>
        [UnityEngine.Tooltip("How much it is used: 0 nobody comes by, 1 the ground worn bare before it.")]
        [UnityEngine.Range(0f, 1f)]
        public float used = 0.5f;
    }
}
