using UnityEngine;

namespace Saving
{
    /// <summary>
    /// A fixed id for one object the save has to keep track of. By default everything is named
    /// by where it sits — but that name moves if anything above it is added, removed or renamed
    /// in the scene.
    ///
    /// Giving an object a key pins it: the save says "#" + <see cref="key"/> and finds it again
    /// by scanning, so nothing else in the scene can change its id.
    /// </summary>
    [DisallowMultipleComponent]
    public class SaveKey : MonoBehaviour
    {
        /// <summary>
        /// The key is matched exactly after the "#", so letter case matters; with duplicates, Find
        /// returns whichever it meets first.
        /// </summary>
        [Tooltip("Unique in the whole game. Empty = named by where it sits, like everything else.")]
        public string key;
    }
}
