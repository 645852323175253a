/*
 * Each LateUpdate, advances the combat runtime one frame while replication runs.
 */
using Net.Replication;
using UnityEngine;

namespace Net.Combat {
    [DefaultExecutionOrder(31450)]
    public sealed class CombatNetRunner : MonoBehaviour {
        void LateUpdate() { if (ReplicationRuntime.Running) CombatRuntime.Frame(); }
    }
}
