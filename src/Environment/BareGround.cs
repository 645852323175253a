using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A piece of ground with nothing growing on it - a yard, a lane, a worn bit - that does not
    /// want grass drawn while it is active. Systems that draw the grass ask <see cref="Skip"/>.
    /// </summary>
    public class BareGround : MonoBehaviour
    {
        /// <summary>
        /// Number of enabled BareGround components. Here turns true when it is above zero.
        /// </summary>
        private static int _count;

        /// <summary>Whether any bare ground is active right now.</summary>
        public static bool Here => _count > 0;

        private void OnEnable() => _count++;
        /// <summary>
        /// Clamped, so an extra disable cannot drive it negative.
        /// </summary>
        private void OnDisable() => _count = Mathf.Max(0, _count - 1);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _count = 0;

        /// <summary>
        /// A system that draws the grass asks this before writing: true while a <see
        /// cref="BareGround"/> is here. When that changes, the system's own renderers are turned
        /// off or back on to match.
        /// <example><code>if (BareGround.Skip(this, ref _bare)) return;</code></example>
        /// </summary>
        public static bool Skip(Component system, ref bool bare)
        {
            // Nothing has changed, so the renderers are left alone. They are only switched when
            // Here flips.
            if (Here == bare) return bare;
            bare = Here;
            // Inactive children are included, so renderers turned on later match too.
            foreach (Renderer r in system.GetComponentsInChildren<Renderer>(true)) r.enabled = !bare;
            return bare;
        }
    }
}
