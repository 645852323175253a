using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Modding.Graphs;

public static class GraphMedia
{
	/// <summary>
	/// Keyed by mod id, a newline and the path with forward slashes, e.g. mod "m" and "sfx\hit.wav"
	/// give "m\nsfx/hit.wav".
	/// </summary>
	private static readonly Dictionary<string, AudioClip> Clips = new(StringComparer.Ordinal);

	// Characters no file name may hold, on any platform.
	private static readonly char[] NotInPaths =
		Path.GetInvalidPathChars()
			.Concat(new[] { '|', '<', '>', '"', '*', '?' })
			.Distinct()
			.ToArray();

	/// <summary>A file rather than a sound the mod defines.</summary>
	public static bool IsFile(string text) =>
		!string.IsNullOrEmpty(text)
		&& text.IndexOfAny(NotInPaths) < 0
		&& ModSounds.IsSound(text);

	/// <summary>Reads the clip into the cache, naming what stopped it.</summary>
	public static bool Load(Modding.Mods.Mod mod, string file, out string problem)
	{
		problem = null;
		// A null mod, or a clip already cached, counts as loaded with no problem.
		if (mod == null || Clips.ContainsKey(Key(mod, file)))
		{
			return true;
		}

		try
		{
			// Only clips that read successfully are cached, so a failed file is tried again on the
			// next call.
			Clips[Key(mod, file)] = mod.Sound(file);
			return true;
		}
		catch (ModProblem ex)
		{
			problem = ex.Message;
		}
		catch (Exception ex)
		{
			// A ModProblem message is passed on as it is. Any other error is prefixed with the
			// file name.
			problem = "\"" + file + "\" can't be read - " + ex.Message;
		}

		return false;
	}

	public static AudioClip Clip(Modding.Mods.Mod mod, string file) =>
		Clip(mod?.Id, file);

	/// <summary>
	/// Builds the same key as Key. Null unless the text passes IsFile and the clip was loaded.
	/// </summary>
	public static AudioClip Clip(string mod, string file) =>
		mod != null && IsFile(file) && Clips.TryGetValue(mod + "\n" + file.Replace('\\', '/'), out var clip)
			? clip
			: null;

	/// <summary>Empties the cache.</summary>
	public static void Forget() => Clips.Clear();

	private static string Key(Modding.Mods.Mod mod, string file) =>
		mod.Id + "\n" + file.Replace('\\', '/');
}
