using Player;
using UnityEngine;

namespace Audio
{
	/// <summary>The breath and the heart at the character's own ear. The breath comes in as stamina runs
	/// low and is full when winded; the heart beats faster and harder the more blood the character has
	/// lost, and stops when the loss is small.</summary>
	public class BodyCues : MonoBehaviour
	{
		const float BreathFrom = 0.4f;
		const float BreathFull = 0.08f;
		const float BreathVolume = 0.5f;
		const float BreathFade = 0.6f;  // seconds from silent to full
		static readonly Vector2 HeartGap = new(1.15f, 0.5f);  // seconds between beats, calm → dying
		static readonly Vector2 HeartVolume = new(0.3f, 0.85f);
		const float HeartFrom = 0.3f;   // the first beat shows at 30% blood lost
		AudioSource _breath, _heart;
		AudioClip _beat;
		float _nextBeat;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		static void Install()
		{
			if (Application.isBatchMode)
				return;

			var host = new GameObject("Body cues");
			DontDestroyOnLoad(host);
			host.AddComponent<BodyCues>();
		}

		void Awake()
		{
			_breath = gameObject.AddComponent<AudioSource>();
			_breath.clip = Modding.ModResources.Load<AudioClip>("Body/Breath");
			_breath.loop = true;
			_breath.playOnAwake = false;
			_breath.spatialBlend = 0f;
			_breath.volume = 0f;
			AudioMix.Route(_breath, AudioBus.World);

			_heart = gameObject.AddComponent<AudioSource>();
			_heart.playOnAwake = false;
			_heart.spatialBlend = 0f;
			AudioMix.Route(_heart, AudioBus.World);
			_beat = Modding.ModResources.Load<AudioClip>("Body/Heartbeat");
		}

		void Update()
		{
			var player = PlayerMovement.Find();
			var alive = player != null && player.Health != null && player.Health.Health > 0f;

			// With infinite stamina the breath fades out as though rested.
			Breathe(alive && player.Stamina != null && !player.Stamina.infinite ? player.Stamina : null);
			Beat(alive && player.Wounds != null ? player.Wounds.BloodLost : 0f);
		}

		void Breathe(Stamina stamina)
		{
			if (_breath.clip == null)
				return;

			var target = 0f;
			if (stamina != null)
			{
				// Winded breathes at full.
				target = (stamina.Winded ? 1f
					: Mathf.SmoothStep(0f, 1f,
						Mathf.InverseLerp(BreathFrom, BreathFull, stamina.Fraction))) * BreathVolume;
			}

			// It moves 0.5 / 0.6 ≈ 0.83 a second, so silent to full takes 0.6 s.
			_breath.volume = Mathf.MoveTowards(_breath.volume, target, BreathVolume / BreathFade * Time.deltaTime);
			// Stopping under 0.001 frees the looping source once it has faded out.
			if (_breath.volume > 0.001f && !_breath.isPlaying)
			{
				// Each bout starts at a random point in the first 90% of the clip, so bouts don't
				// all open on the same breath.
				_breath.time = Random.Range(0f, _breath.clip.length * 0.9f);
				_breath.Play();
			}
			else if (_breath.volume <= 0.001f && _breath.isPlaying)
				_breath.Stop();
		}

		void Beat(float bled)
		{
			if (_beat == null || bled < HeartFrom)
			{
				// Clearing this makes the next time past the threshold wait 0.2 s again.
				_nextBeat = 0f;
				return;
			}
			// For example, 65% blood lost gives amount 0.5: a beat every 0.825 s at volume 0.575
			// and pitch 1.03.
			var amount = Mathf.InverseLerp(HeartFrom, 1f, bled);

			if (_nextBeat <= 0f)
				_nextBeat = Time.time + 0.2f;   // the first beat a moment later
			if (Time.time < _nextBeat)
				return;

			_heart.pitch = Mathf.Lerp(1f, 1.06f, amount);
			_heart.PlayOneShot(_beat, Mathf.Lerp(HeartVolume.x, HeartVolume.y, amount));
			_nextBeat = Time.time + Mathf.Lerp(HeartGap.x, HeartGap.y, amount);
		}
	}
}
