using JetBrains.Annotations;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Holds one Unity reference, so that VillageLayout.Written can see how
    /// JsonUtility writes it.
    /// </summary>
    public sealed class VillageRef : ScriptableObject
    {
        /// <summary>
        /// The only field, so that JsonUtility's write of it is just this reference.
        /// </summary>
        [CanBeNull] public Object to;
    }
}
