/*
 * Plays an audio resource through AudioManager.SpawnSound when a Player-tagged collider enters or
 * leaves this object's 2D trigger, or when Play is called or its inspector button pressed, with an
 * optional cooldown counted in Update.
 */
using System;
using UnityEngine.Audio;
using MyBox;
using UnityEngine;

namespace Audio
{
    public class AudioPlayer : MonoBehaviour
    {
        public AudioResource audioResource;

        [Separator("Triggers")]
        [Tooltip("Play when the player enters this object's 2D trigger.")]
        public bool onCollisionEnter;
        [Tooltip("Play when the player leaves this object's 2D trigger.")]
        public bool onCollisionExit;

        [Separator("Sound")]
        [Tooltip("Minimum seconds between plays. -1 disables the cooldown.")]
        public float timer = -1;
        [Tooltip("Above 0, the sound becomes 3D and fades out over this distance.")]
        public float spatialDistance;
        [Tooltip("Random pitch spread, so repeats do not sound identical. 0 disables it.")]
        [Range(0, 0.5f)]
        public float pitchVariation;
        [Tooltip("Where in the mix it goes.")]
        public AudioBus bus = AudioBus.World;

        private float _timer;

        private void Awake()
        {
            // Starting the count at the cooldown lets the first play through: with timer 2, _timer
            // is 2 and 2 < 2 is false.
            _timer = Mathf.Max(0f, timer);
        }

        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        public void Play()
        {
            if (timer > 0 && _timer < timer) return;
            // The cooldown restarts even when no resource is set.
            _timer = 0;
            if (!audioResource) return;

            // A pitchVariation of 0.2 draws pitch from 0.8 to 1.2; spatialDistance 0 makes the
            // sound 2D.
            AudioManager.SpawnSound(audioResource, transform.position, spatialDistance > 0, spatialDistance, 1f, pitchVariation > 0, 1f - pitchVariation, 1f + pitchVariation, bus: bus);
        }

        private void Update()
        {
            // Only counts while a cooldown is set.
            if (timer > 0)
                _timer += Time.deltaTime;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (onCollisionEnter && other.gameObject.CompareTag("Player"))
                Play();
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (onCollisionExit && other.gameObject.CompareTag("Player"))
                Play();
        }
    }
}
