using System.Collections.Generic;
using Core;
using static Modding.ModBodies;
using Player;
using UnityEngine;

namespace Audio
{
	/// <summary>Sharp efforts of the body — swinging a weapon, getting hurt. <see cref="Voices"/> is the
	/// speech you choose; this is the instinct under it.</summary>
	public static class Efforts
	{
		public const string Effort = "Effort";
		public const string Hurt = "Hurt";
		const float Range = 16f;
		const float Apart = 0.6f;

		/// <summary>
		/// The time of each character's last line, used to space lines apart. It is cleared on
		/// subsystem registration along with the hooks.
		/// </summary>
		static readonly Dictionary<Character, float> Last = new();

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Hook()
		{
			// Unsubscribing before subscribing keeps one handler per event after a repeated
			// registration.
			Last.Clear();
			Damagable.AnyDamaged -= Damaged;
			Damagable.AnyDamaged += Damaged;
			Damagable.AnyDied -= Died;
			Damagable.AnyDied += Died;
		}

		/// <summary>A grunt with a swing: now and then, more often with a two-handed weapon.</summary>
		public static void Swing(Character who, bool twoHanded)
		{
			// A two-handed swing grunts 70% of the time, a one-handed one 40%.
			if (who == null || Random.value > (twoHanded ? 0.7f : 0.4f))
				return;

			// Volume is drawn from 0.6 to 0.9.
			Say(who, Effort, Random.Range(Apart, 0.9f), Apart);
		}

		static void Died(Damagable health)
		{
			if (Headless.Active || health == null || health.Owner is not { } who)
				return;

			// A mod body with death lines calls one out as it goes down; others stay quiet.
			var body = BodyLook.ModBody(BodyLook.Of(who.gameObject).Item2);
			// Only a mod body with at least one death line speaks here.
			if (body is not { Death.Length: > 0 })
				return;

			// Stamping the time keeps any line in the next 0.6 s from talking over the death cry.
			Last[who] = Time.time;
			Voices.Say(who, body.Death[Random.Range(0, body.Death.Length)], 1f, Range,
				Random.Range(0.96f, 1.04f));
		}

		/// <summary>A living character hit for 3 or more cries out.</summary>
		static void Damaged(Damagable hit, Character by, float damage)
		{
			// Hits under 3 are silent. So are the dead and anything without a Character.
			if (hit == null || damage < 3f || !hit.TryGetComponent(out Character who) || !who.IsAlive)
				return;

			// Louder the harder the hit.
			Say(who, Hurt, Mathf.Lerp(Apart, 1f, Mathf.InverseLerp(3f, 30f, damage)));
		}

		/// <summary>One character's body calls out — <paramref name="line"/> names the line, <see cref="Hurt"/>
		/// or <see cref="Effort"/> — for all in hearing (a world sound, falling off with distance).
		/// At most one line per <paramref name="apart"/> seconds apiece, never closer than
		/// <see cref="Apart"/>.</summary>
		static void Say(Character who, string line, float volume, float apart = Apart)
		{
			if (Headless.Active || who == null)
				return;

			// A gap shorter than Apart is raised to Apart.
			if (Last.TryGetValue(who, out var at) && Time.time - at < Mathf.Max(apart, Apart))
				return;

			// A mod body only cries its own hurt lines; everyone else uses the voice they were given.
			AudioClip clip;
			var body = BodyLook.ModBody(BodyLook.Of(who.gameObject).Item2);
			// A mod body asked for an Effort line gets null and stays silent.
			clip = body != null
				? line == Hurt && body.Hurt.Length > 0
					? body.Hurt[Random.Range(0, body.Hurt.Length)]
					: null
				: Voices.Clip(line, Voices.VoiceOf(who));
			if (clip == null)
				return;

			// Stamped only once a clip is found, so a silent attempt never blocks the next line.
			Last[who] = Time.time;
			// A hair of pitch roll: the same swing a dozen times sounds like one recording played twelve.
			Voices.Say(who, clip, volume, Range, Random.Range(0.96f, 1.04f));
		}
	}
}
