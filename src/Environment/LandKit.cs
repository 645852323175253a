using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A kit: a named set of objects a brush can lay.
    /// </summary>
    public class LandKit : ScriptableObject
    {
        /// <summary>
        /// Empty rather than null, so it can be iterated without a check.
        /// </summary>
        public GameObject[] things = System.Array.Empty<GameObject>();
    }
}
