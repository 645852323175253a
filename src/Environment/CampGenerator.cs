using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A place for people who are going somewhere else: no wall, what there is to come by has been gathered
    /// in, and the fire in the middle reads through the square because what can be seen in the dark is what
    /// is close and not what is far off.
    /// </summary>
    public class CampGenerator : PlaceGenerator
    {
        public CampSettings camp = new CampSettings();
        /// <summary>
        /// The plan is laid from these settings and the given roll.
        /// </summary>
        protected override void Lay(GenPlan into, GenRoll roll) { CampPlan.Lay(into, camp, roll); }
    }

    /// <summary>
    /// Serializable, so Unity can save it as a field of whatever holds it.
    /// </summary>
    [System.Serializable]
    public class CampSettings
    {
        public CampKind kind = CampKind.Woodcutters;
        /// <summary>
        /// Range limits hold only in the inspector; code can set values outside them.
        /// </summary>
        [Range(1, 24), Tooltip("How many sleep here.")] public int people = 4;
        [Range(0, 16), Tooltip("How many beasts are tied up: horses, oxen, packhorses.")] public int beasts = 2;
        [Range(0.0f, 1f), Tooltip("How long they have been here: 0 come tonight, 1 settled in for weeks.")] public float settled = 0.5f;
    }
}
