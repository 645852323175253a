using UnityEngine;

namespace Net.Session
{
    /// <summary>The late driver of the session: runs
    /// <see cref="NetSession.LateTick"/> after every other LateUpdate.</summary>
    [DefaultExecutionOrder(32000)]
    [DisallowMultipleComponent]
    public sealed class NetFlush : MonoBehaviour
    {
        internal NetSession Session;

        /// <summary>
        /// Execution order 32000 puts this after components with a lower order. Nothing runs until
        /// Session is set.
        /// </summary>
        private void LateUpdate()
        {
            if (Session != null) Session.LateTick();
        }
    }
}
