using UnityEngine;

namespace Net.Session
{
    /// <summary>The early driver of the session: runs
    /// <see cref="NetSession.EarlyTick"/> before every other Update.</summary>
    [DefaultExecutionOrder(-32000)]
    [DisallowMultipleComponent]
    public sealed class NetLoop : MonoBehaviour
    {
        internal NetSession Session;

        /// <summary>
        /// Execution order -32000 puts this before components with a higher order. Nothing runs
        /// until Session is set.
        /// </summary>
        private void Update()
        {
            if (Session != null) Session.EarlyTick();
        }
    }
}
