using Player;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// Ticks the client's loadout sync for its own inventory at the end of every frame.
    /// </summary>
    [DefaultExecutionOrder(31400)]
    public sealed class ItemsClientRunner : MonoBehaviour
    {
        /// <summary>
        /// The high execution order runs this after default-order LateUpdates. Without an own
        /// inventory, nothing ticks.
        /// </summary>
        private void LateUpdate()
        {
            var inv = BagNet.Own;
            if (inv != null) LoadoutNet.ClientTick(inv);
        }
    }
}
