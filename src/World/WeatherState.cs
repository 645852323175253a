/*
 * Holds the serialized settings for one kind of weather: its name, a relative chance and a
 * duration range, the look values for rain, snow, fog, daylight, tint, wind and lightning, and the
 * outdoor and indoor ambience clips with their volumes.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace World
{
    /// <summary>
    /// One kind of weather - how it looks, what it sounds like, and how likely it is.
    /// </summary>
    [Serializable]
    public class WeatherState
    {
        /// <summary>
        /// The name is also the folder in the Resources/Weather/&lt;name&gt;/Outside and Inside
        /// paths the tooltips below describe, so renaming a state changes which clips are looked up
        /// there.
        /// </summary>
        public string name = "Clear";

        [Tooltip("How likely it is to come next, against the others.")]
        [Min(0f)]
        public float chance = 1f;

        [Tooltip("How long it lasts, in game hours, picked between these.")]
        public Vector2 lastsHours = new Vector2(3f, 8f);

        [Header("Look")]
        [Range(0f, 1f)] public float rain;

        [Tooltip("How hard it snows. It settles on the ground and the roofs while it does, and melts after.")]
        [Range(0f, 1f)] public float snow;

        [Range(0f, 1f)] public float fog;

        [Tooltip("Daylight is multiplied by this - clouds dim the day.")]
        [Range(0f, 1f)] public float light = 1f;

        [Tooltip("Tints the daylight.")]
        public Color tint = Color.white;

        [Tooltip("Slants the rain and pushes it sideways.")]
        [Range(0f, 1f)] public float wind;

        [Tooltip("Chance of a lightning flash each game minute.")]
        [Range(0f, 1f)] public float lightning;

        [Header("Sound")]
        [Tooltip("Rain on the roof, wind in the trees - plays flat, all around. " +
                 "Resources/Weather/<name>/Outside plays instead when there is one.")]
        public AudioResource ambience;

        [Range(0f, 1f)] public float ambienceVolume = 0.6f;

        [Tooltip("Plays instead while the player is inside an Interior Zone - rain drumming " +
                 "on the roof. Empty = the ambience, muffled. Resources/Weather/<name>/Inside " +
                 "plays instead when there is one.")]
        public AudioResource insideAmbience;

        [Range(0f, 1f)] public float insideVolume = 0.6f;
    }
}
