/*
 * Holds three plain settings for a URP 2D light: height, whether it casts shadows, and flame size.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace WorldLight
{
    /// <summary>
    /// Unity adds a Light2D when this component is added, and won't remove that light while this
    /// component stays.
    /// </summary>
    [RequireComponent(typeof(Light2D))]
    public class LightHeight : MonoBehaviour
    {
        [Tooltip("Height of the flame above the ground under it, the way the art draws it.")]
        [Min(0f)] public float height = 1f;
        [Tooltip("Blocked by the Height Volumes, so walls and trunks throw shadows from it.")]
        public bool castShadows = true;
        [Tooltip("How big the flame is - bigger makes softer shadows.")]
        [Min(0f)] public float size = 0.3f;
    }
}
