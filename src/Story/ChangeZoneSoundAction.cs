using Audio;
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Story {
    // What a zone plays - an ambience, the sound over a place - and when, by
    // a script that decided it did. By day or night differ is already the
    // zone's own business; this is for the rest.
    [Serializable]
    [StoryMenu("Audio/Change Zone Sound")]
    public class ChangeZoneSoundAction : InstantAction {
        public AudioZone zone;

        [Tooltip("What it plays from now on. Empty fades it to silence.")]
        public AudioResource sound;

        [Tooltip("Instead of a sound, go back to the zone's own sound for the time of day.")]
        public bool backToTimeOfDay;

        [Tooltip("Crossfade seconds. Below 0 uses the zone's own.")]
        public float fade = -1f;

        protected override void Do(StoryContext ctx) {
            // With no zone, the action does nothing.
            if (zone == null) {
                return;
            }
            // Going back to the time-of-day sound wins, and the sound field is then ignored.
            if (backToTimeOfDay) {
                zone.FollowTimeOfDay(fade);
            } else {
                // A fade below 0 is passed through unchanged, so the zone uses its own crossfade.
                zone.ChangeSound(sound, fade);
            }
        }

        public override string Describe() {
            var who = zone != null ? zone.name : "(no zone)";
            return backToTimeOfDay
                ? $"{who} back to its time of day sound"
                : $"{who} plays {(sound != null ? sound.name : "nothing")}";
        }

        public override void DrawGizmos(Vector3 owner) {
            Gizmos.color = new Color(0.4f, 0.7f, 1f);
            StoryTargets.GizmoLine(owner, zone);
        }
    }
}
