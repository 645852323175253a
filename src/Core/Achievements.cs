using System;
using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;

namespace Core
{
	/// <summary>
	/// The game's achievements, kept in a <c>Resources/Achievements</c> asset and won on Steam by their API name,
	/// e.g. <c>Achievements.Unlock(&quot;The City&quot;)</c>.
	///
	/// Nothing is counted unless the game mode allows achievements and no mods are loaded.
	/// </summary>
	public class Achievements : ScriptableObject
	{
		[Serializable]
		public class Entry
		{
			public string api;
			public string name;
			[TextArea] public string description;
			public bool hidden;
			public Sprite icon;
			public Sprite locked;
			public string stat;
			public int max;
			public string Name { get { return Loc.T(name); } }
			public string Description { get { return Loc.T(description); } }
		}

		public IReadOnlyList<Entry> All { get { return entries; }
		}

		static Achievements _catalog;
		static Dictionary<string, Entry> _byApi;

		[SerializeField] List<Entry> entries = new List<Entry>();

		/// <summary>
		/// Clears the caches at each play start, so a catalog loaded in an earlier session without
		/// a domain reload is not reused.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			_catalog = null;
			_byApi = null;
		}

		/// <summary>The catalog in <c>Resources/Achievements</c>; <c>null</c> when there is none.</summary>
		public static Achievements Catalog
		{
			// Only a found catalog is cached, so a missing one is looked for again on every call.
			get { return _catalog = _catalog != null ? _catalog : Resources.Load<Achievements>("Achievements"); }
		}

		/// <summary>The entry the catalog gives this Api string, and <c>null</c> when it does not.</summary>
		public static Entry Find(string api)
		{
			Entry entry;
			// Built once, so entries added to the catalog later are not seen until the statics are
			// reset.
			if (_byApi == null)
			{
				_byApi = new Dictionary<string, Entry>(StringComparer.Ordinal);
				// Entries with no Api name are skipped, and a repeated name keeps the later entry.
				if (Catalog != null) foreach (var e in Catalog.entries) if (!string.IsNullOrEmpty(e.api)) _byApi[e.api] = e;
			}
			// A null name becomes "", which is never a key, so it finds nothing.
			return _byApi.TryGetValue(api ?? "", out entry) ? entry : null;
		}

		/// <summary>
		/// Are achievements counted in this run - allowed by the game mode, with no mods loaded?
		/// </summary>
		public static bool Counting
		{
			get { return Modes.GameModes.Allows(Modes.Feature.Achievements) && !Modding.Mods.Any; }
		}

		/// <summary>
		/// Wins one by its Api name.
		/// </summary>
		/// <remarks>A name missing from the catalog is warned about but still sent to Steam.</remarks>
		public static void Unlock(string api)
		{
			if (!Counting) return;
			if (Find(api) == null)
				Debug.LogWarning("Achievements: there is no " + api + " - make it in the studio and Sync");
			Steam.Unlock(api);
		}

		/// <summary>Adds to a progress achievement's stat in Steam.</summary>
		public static void Add(string api, int by = 1)
		{
			if (!Counting) return;
			var entry = Find(api);
			if (entry == null || string.IsNullOrEmpty(entry.stat))
				Debug.LogWarning("Achievements: " + api + " has no progress stat - set one in the studio and Sync");
			else
				Progress(api, Steam.StatOf(entry.stat) + by);
		}

		/// <summary>Sets a progress achievement's stat to this number, capped at its maximum, and wins it on reaching that.</summary>
		public static void Progress(string api, int value)
		{
			if (!Counting) return;
			var entry = Find(api);
			if (entry == null || string.IsNullOrEmpty(entry.stat))
			{
				Debug.LogWarning("Achievements: " + api + " has no progress stat - set one in the studio and Sync");
				return;
			}
			// With max 10, a value of 12 stores 10 and wins it. Max 0 or less means no cap and no
			// win from here.
			Steam.Stat(entry.stat, Mathf.Min(value, entry.max > 0 ? entry.max : value));
			if (entry.max > 0 && value >= entry.max) Steam.Unlock(api);
		}
	}
}
