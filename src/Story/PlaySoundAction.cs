/*
 * Plays a one-shot sound through AudioManager, from a transform's position or flat, and can hold
 * the story until it has played out. Run spawns it with SpawnSound when there is a place and
 * SpawnSound2D when there is not, then waits out the playback length AudioManager reports for the
 * source.
 */
using Audio;
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Story {
    // A one-shot sound - the door, the shout, the fanfare. From a place when
    // it has one, flat when it has not.
    [Serializable]
    [StoryMenu("Audio/Play Sound")]
    public class PlaySoundAction : StoryAction {
        public AudioResource sound;

        [Tooltip("Where it is heard from. Empty = flat, heard the same everywhere.")]
        public Transform at;

        [Range(0f, 1f)]
        public float volume = 1f;

        [Tooltip("How far it carries, when it comes from a place.")]
        [Min(0.1f)]
        public float range = 12f;

        public bool pitchVariation;

        [Tooltip("Where in the mix it goes.")]
        public AudioBus bus = AudioBus.World;

        [Tooltip("Wait for it to finish before going on.")]
        public bool waitForIt;

        /// <summary>
        /// No sound means no wait either, even with waitForIt set.
        /// </summary>
        public override IEnumerator Run(StoryContext ctx) {
            if (sound == null) {
                yield break;
            }

            AudioSource source;
            if (at != null) {
                // Only this call takes range; the flat one is heard the same everywhere.
                source = AudioManager.SpawnSound(sound, at.position,
                    true, range, volume, pitchVariation, 0.9f, 1.1f, 1f, false, true, null, 1f, bus, false);
            } else {
                source = AudioManager.SpawnSound2D(sound, volume, pitchVariation, 0.9f, 1.1f, 1f, false, bus);
            }

            // A spawn that returns no source ends the step instead of waiting.
            if (!waitForIt || source == null) {
                yield break;
            }
            var length = AudioManager.GetPlaybackLength(source);
            // A length of 0 or less is not waited on.
            if (length > 0f) {
                yield return new WaitForSeconds(length);
            }
        }

        public override string Describe() {
            return "Play " + (sound != null ? sound.name : "(nothing)")
                + (at != null ? " at " + at.name : "");
        }

        public override void DrawGizmos(Vector3 owner) {
            if (at == null) {
                return;
            }
            Gizmos.color = new Color(0.4f, 0.7f, 1f);
            // The sphere's radius is range, how far it carries.
            Gizmos.DrawWireSphere(at.position, range);
        }
    }
}
