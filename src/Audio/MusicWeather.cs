/*
 * Weather choice for music. Any is zero, so it is the default.
 */
using UnityEngine;

namespace Audio
{
    public enum MusicWeather
    {
        Any = 0,
        [Tooltip("Only while it is not raining.")]
        Dry = 1,
        [Tooltip("Only while it rains.")]
        Wet = 2,
    }
}
