/*
 * Calls ArenaRuntime.Tick once per frame, late in each frame's Update order.
 */
using UnityEngine;

namespace Net.Combat
{
    [DefaultExecutionOrder(31550)]
    public sealed class ArenaStatsRunner : MonoBehaviour
    {
        void Update() { ArenaRuntime.Tick(); }
    }
}
