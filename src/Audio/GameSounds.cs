using static Core.Enums;
using UnityEngine;

namespace Audio
{
	/// <summary>The game's own interface sounds, routed through <see cref="AudioBus"/>[Interface] so the
	/// Sound sliders own them. Play them through here, not through <see cref="AudioManager"/>.</summary>
	public static class GameSounds
	{
		/// <summary>Deliberate silence: while set, none of these sounds play.</summary>
		public static bool Silent { get; set; }

		/// <summary>A UI sound — clicks, confirms, opens — under the Interface bus, with a little pitch
		/// spread so it doesn't step on itself.</summary>
		public static void UI(string set, float volume = 1f, float pitch = 1f)
		{
			// Silent is checked on each call; sounds already playing are not stopped.
			if (!Silent)
				Play(set, volume, pitch);
		}

		static void Play(string set, float volume, float pitch)
		{
			// An unknown set plays nothing. Pitch is rolled ±3% on top of the given pitch.
			if (SoundSets.Pick(set) is { } clip)
				AudioManager.SpawnSound(clip, default, false, 15f, volume, false, 0.9f, 1.1f,
					pitch * Random.Range(0.97f, 1.03f), false, true, null, 1f, AudioBus.Interface);
		}

		/// <summary>A point sound in the world — forge sizzles, barrel clinks — with a reach of 8 when not
		/// given more.</summary>
		public static void At(string set, Vector2 at, float volume = 1f, float range = 8f,
			AudioBus bus = AudioBus.World)
		{
			// Without a given bus, this goes to World, not Interface.
			if (!Silent)
				SoundSets.Play(set, at, volume, range, 1f, bus);
		}
	}
}
