using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Modding.Brains;
using Modding.Graphs;
using Modes.Brawl;
using Net.Replication;
using Net.Session;
using Net.Wire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Modding
{
	using Environment = System.Environment;
	// Mods: a folder called Mods, each with a mod.json.
	//
	// A mod's weapons and armour come out as runtime objects, named into the game's own catalogue
	// (Saving.Content).
	public static class Mods
	{
		public const string Manifest = "mod.json";
		public const string Folder = "Mods";
		/// <summary>
		/// This is the newest manifest format the game reads. A manifest with a higher "format"
		/// gets a problem.
		/// </summary>
		public const int Format = 4;
		public const string ThumbFile = "thumb.png";
		public const int MostPoints = 100;

		// A loaded mod and what it made.
		public sealed class Mod
		{
			public string Id;
			public string Title;
			public string Version;
			public string Author;
			public string Path;
			public string Hash;
			public ulong Workshop;
			// The mod's own pictures, as the game loads them, by path relative to the mod's folder,
			// forward slashes.
			public Dictionary<string, Texture2D> Live;

			public readonly List<string> Weapons = new List<string>();
			public readonly List<string> Pieces = new List<string>();
			public readonly List<string> Changes = new List<string>();
			public readonly List<string> Problems = new List<string>();

			public string Text => string.IsNullOrEmpty(Version) ? Title : Title + " " + Version;

			// One of the mod's own files, the way a mod.json names it: relative to the mod's folder,
			// forward slashes. Never out of the folder, ModProblem when there isn't such a file.
			public string File(string relative)
			{
				if (string.IsNullOrEmpty(relative)) throw new ModProblem("a file name is empty");
				var folder = System.IO.Path.GetFullPath(Path);
				var whole = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, relative));
				// GetFullPath resolves "..", so a name like "../x.png" is compared after resolving
				// and refused.
				if (!whole.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new ModProblem("\"" + relative + "\" is outside the mod's folder");
				if (!System.IO.File.Exists(whole)) throw new ModProblem("no file \"" + relative + "\"");
				return whole;
			}
			public Texture2D Picture(string relative)
			{
				// Backslashes are turned into forward slashes to match Live's keys. A null picture
				// in Live falls back to loading the file.
				if (Live != null && relative != null && Live.TryGetValue(relative.Replace('\\', '/'), out var made) && made != null) return made;
				return ModPictures.Load(File(relative));
			}
			public AudioClip Sound(string relative) => ModSounds.Load(File(relative));
		}

		// A mod as found on disk, loaded or not.
		public sealed class Found
		{
			public string Id;
			public string Title;
			public string Version;
			public string Author;
			public string Path;
			public string Problem;
			public ulong Workshop;
			public bool On;
			public JObject Manifest;
			string _hash;
			public string Unmet;
			public List<ModNeeds.Need> Needs = new List<ModNeeds.Need>();

			public string Text => string.IsNullOrEmpty(Version) ? Title : Title + " " + Version;
			public string Thumb => Path == null || !System.IO.File.Exists(System.IO.Path.Combine(Path, ThumbFile)) ? null : System.IO.Path.Combine(Path, ThumbFile);
			/// <summary>
			/// The first ask reads every file of the mod. The result is kept for the life of this
			/// Found.
			/// </summary>
			public string Hash => _hash ??= Mods.HashOf(Path);
		}

		// Every mod, made only when asked.
		static List<Found> _found;
		static List<Mod> _mods;
		static Transform _holder;
		static readonly Dictionary<string, List<string>> Below = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		static List<string> _order = new List<string>();
		static readonly List<string> WeaponNames = new List<string>();
		static readonly List<string> PieceNames = new List<string>();
		static readonly Dictionary<string, string> BaseOfName = new Dictionary<string, string>(StringComparer.Ordinal);
		static readonly Dictionary<string, int> PointsOfName = new Dictionary<string, int>(StringComparer.Ordinal);
		static readonly List<(string, Object)> Made = new List<(string, Object)>();
		static readonly Dictionary<string, (Mod mod, JObject entry, bool weapon)> Changes = new Dictionary<string, (Mod, JObject, bool)>(StringComparer.Ordinal);
		static readonly Dictionary<string, Object> ChangedCopies = new Dictionary<string, Object>(StringComparer.Ordinal);
		static readonly Dictionary<string, Object> Originals = new Dictionary<string, Object>(StringComparer.Ordinal);
		public const string OnFile = "mods-on.json";
		public const string MineFile = "mods-mine.json";
		/// <summary>
		/// This caches whether mods-mine.json exists. Null means it hasn't been checked yet.
		/// </summary>
		static bool? _serversOn;

		/// <summary>
		/// This returns the oldest format that covers what the manifest uses, checking the newest
		/// features first. Any non-empty patches/graphs/texts/maps/requires gives 4.
		/// Bodies/sets/sieges, or weapon fields like points, magazine, heat, shot.lightStrength or
		/// the extra sound slots, give 3. Anything else gives 2.
		/// </summary>
		public static int FormatOf(JObject manifest)
		{
			foreach (var extra in new[] { "patches", "graphs", "texts", "maps", "requires" })
			{
				var list = manifest?[extra];
				if (list is { Type: not JTokenType.Null } && list.HasValues) return Format;
			}
			foreach (var extra in new[] { "bodies", "sets", "sieges" })
			{
				if (manifest?[extra] is JArray list && list.Count > 0) return 3;
			}
			foreach (var key in new[] { "weapons", "armour", "armor" })
			{
				if (!(manifest?[key] is JArray list)) continue;
				foreach (var entry in list)
				{
					if (!(entry is JObject x)) continue;
					if (x["points"] != null || x["magazine"] != null || x["heat"] != null || (x["shot"] as JObject)?["lightStrength"] != null) return 3;
					if (x["sounds"] is JObject sound)
						foreach (var slot in sound.Properties())
							if (slot.Name == "flyby" || slot.Name == "vent" || Array.IndexOf(WeaponSounds.SaberSlots, slot.Name) >= 0) return 3;
				}
			}
			return 2;
		}

		/// <summary>
		/// SubsystemRegistration runs before BeforeSceneLoad, so these statics are cleared before
		/// Boot loads. Statics can outlive a play session when the editor doesn't reload the
		/// domain.
		/// </summary>
		[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			_found = null;
			_mods = null;
			_serversOn = null;
			Below.Clear();
			_order = new List<string>();
			WeaponNames.Clear();
			PieceNames.Clear();
			BaseOfName.Clear();
			PointsOfName.Clear();
			Made.Clear();
			Changes.Clear();
			ChangedCopies.Clear();
			Originals.Clear();
			_holder = null;
		}

		// Made at once when the app's started.
		[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
		static void Boot() => Ensure();

		// Take the mods that are loaded out: their things out of the catalogue, the runtime objects
		// from last time destroyed, everything back, and start searching again.
		public static void Reload()
		{
			if (_holder != null) Object.Destroy(_holder.gameObject);
			foreach (var (id, _) in Made)
			{
				Saving.Content.Remove(id);
			}
			// The game's own things replaced by Change go back under their ids. This must happen
			// before ResetStatics clears Originals.
			foreach (var pair in Originals) Saving.Content.Add(pair.Key, pair.Value);
			ModGraphs.Forget();
			BrainMods.Forget();
			ModPatches.Forget();
			ModResources.Forget();
			// ResetStatics sets _mods to null, so the Ensure at the end searches and loads again.
			ResetStatics();
			ModBodies.Forget();
			Blasts.Forget();
			BrawlKit.Forget();
			Modes.Brawl.Points.Forget();
			Loadouts.Forget();
			NetContent.Forget();
			ServerFactsUnity.Forget();
			Ensure();
			// The console's words the mods now on bring.
			Net.Admin.DevCommands.Register();
		}

		public static IReadOnlyDictionary<string, Object> Changed { get { Ensure(); return ChangedCopies; } }
		public static GameObject OriginalOf(string name)
		{
			Ensure();
			var id = "thing/" + name;
			// While a mod's copy stands in the catalogue, this still gives the game's own thing.
			if (!Originals.TryGetValue(id, out var prior)) return Saving.Content.Prefab(id);
			return prior as GameObject;
		}

		// A thing of ours made at runtime gets the mods' changes once. Whatever's changed is
		// marked, so it isn't changed again.
		public static void Restyle(GameObject go)
		{
			if (go == null || !Application.isPlaying) return;
			Ensure();
			// A thing is marked Restyled before its change runs. A change that throws is therefore
			// not tried again on the same object.
			if (Changes.Count == 0 && !ModPatches.ChangesThings) return;
			if (go.TryGetComponent<Restyled>(out _)) return;
			var name = Saving.Content.Bare(go.name);
			var made = Changes.TryGetValue(name, out var set);
			if (!made && !ModPatches.Changes(name)) return;
			go.AddComponent<Restyled>();
			if (made) try
			{
				if (set.weapon) ModWeapons.Change(set.mod, set.entry, go);
				else ModArmour.Change(set.mod, set.entry, go);
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogWarning($"[Mods] {set.mod.Id} could not change {go.name}: {e.Message}");
			}
			ModPatches.Restyle(go, name);
		}

		// A runtime object a mod made, put into the catalogue and taken out again on Reload.
		internal static void Listed(string id, Object made)
		{
			Saving.Content.Add(id, made);
			Made.Add((id, made));
		}

		// Looked for without making anything: every mod found, loaded or not.
		public static IReadOnlyList<Found> Installed { get { Ensure(); return _found; } }
		// Which mods are on.
		public static bool IsOn(string id) => ReadOn().Contains(id);
		public static void Switch(string id, bool on, bool now = true) => SwitchWith(id, on, now);
		// Switching takes the other mods with it: turning one on switches the ones it needs on
		// too, turning one off switches off the ones that count on it. What switched besides is
		// returned, for the screen to say so.
		public static List<string> SwitchWith(string id, bool on, bool now = true)
		{
			var set = ReadOn();
			// `moved` is true only if the id's state actually changed.
			var moved = on ? set.Add(id) : set.Remove(id);
			var other = new List<string>();
			List<ModNeeds.Entry> entries = NeedEntries();
			// what it needs, when it's turned on, or what needs it, when it's turned off
			foreach (var need in on ? ModNeeds.Below(id, entries) : ModNeeds.Above(id, entries))
			{
				// a reference to something that isn't there is no mod to switch on or off
				if (!entries.Exists(e => e.Id == need)) continue;
				if ((on ? set.Add(need) : set.Remove(need)))
				{
					other.Add(need);
					moved = true;
				}
			}
			// Nothing is written or reloaded when no switch changed.
			if (!moved) return other;
			WriteOn(set);
			if (now) Reload();
			return other;
		}
		// What a mod needs, whether it's loaded or not.
		public static IReadOnlyList<string> Requirements(string mod)
		{
			Ensure();
			if (string.IsNullOrEmpty(mod) || _found == null || !_found.Exists(f => f.Id == mod)) return Array.Empty<string>();
			if (Below.TryGetValue(mod, out var known)) return known;
			// The result is kept until Reload clears Below.
			return Below[mod] = InLoadOrder(ModNeeds.Below(mod, NeedEntries()));
		}
		public static string NameFor(string mod, string name, Func<string, bool> has)
			=> string.IsNullOrEmpty(name) || has == null ? null : ModNeeds.NameFor(mod, name, Requirements(mod), has);

		public static string ThingFor(string mod, string name)
		{
			var thing = NameFor(mod, name, n => Saving.Content.Prefab("thing/" + n) != null);
			return thing == null ? null : "thing/" + thing;
		}
		// An id isn't an address: letters, digits and '-', '_', lower case; anything else in it is
		// left out.
		static string IdOf(string text)
		{
			var sb = new StringBuilder();
			foreach (var c in (text ?? "").ToLowerInvariant())
				if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-') sb.Append(c);
			return sb.ToString();
		}
		// What a manifest's mod needs among the installed ones, transitively, in loading order.
		public static List<string> RequirementsOf(JObject manifest)
		{
			Ensure();
			var entries = NeedEntries();
			var self = ModNeeds.Clean(manifest?.Value<string>("id"));
			// IdOf keeps only a-z, 0-9, '_' and '-', so no found mod can have this id. The
			// manifest being read goes in under it and cannot clash with an installed mod.
			var mine = new ModNeeds.Entry { Id = "\x01open" };
			mine.Needs.AddRange(ModNeeds.Read(manifest, null));
			// An installed copy of the same mod is taken out, so its old needs don't count
			// alongside the manifest's.
			entries.RemoveAll(e => e.Id == self);
			entries.Add(mine);
			var ids = ModNeeds.Below("\x01open", entries);
			// Only installed mods come back, never the manifest's own id or the entry added here.
			ids.RemoveAll(id => id == self || !entries.Exists(e => e.Id == id && e.Id != "\x01open"));
			return InLoadOrder(ids);
		}
		// In load order; ids that aren't in it come last, in the order given.
		static List<string> InLoadOrder(List<string> ids)
		{
			var pairs = new List<(int rank, int was, string mod)>();
			for (var i = 0; i < ids.Count; i++) pairs.Add((At(ids[i]), i, ids[i]));
			// List.Sort isn't stable, so ties are broken by the given index. With load order [b,
			// a] and ids [x, a, b], the result is [b, a, x].
			pairs.Sort((a, b) => a.rank != b.rank ? a.rank.CompareTo(b.rank) : a.was.CompareTo(b.was));
			return pairs.ConvertAll(p => p.mod);
		}
		static int At(string id)
		{
			var at = _order.IndexOf(id);
			return at < 0 ? int.MaxValue : at;
		}
		// Whether `other`'s things may show where `mod`'s came from: its own are, and `other`'s
		// are when `mod` needs it.
		public static bool Visible(string mod, string other)
		{
			if (string.IsNullOrEmpty(mod) || string.IsNullOrEmpty(other)) return false;
			// Reading Installed runs Ensure, so _found is filled here when mods are loaded.
			if (mod == other) return Installed != null && _found.Exists(f => f.Id == mod);
			foreach (var id in Requirements(mod)) if (id == other) return true;
			return false;
		}
		static List<ModNeeds.Entry> NeedEntries()
		{
			var entries = new List<ModNeeds.Entry>();
			if (_found == null) return entries;
			foreach (var f in _found)
			{
				var entry = new ModNeeds.Entry { Id = f.Id, Title = f.Title, Version = f.Version, Problem = f.Problem, On = f.On };
				entry.Needs.AddRange(f.Needs);
				entries.Add(entry);
			}
			return entries;
		}
		// A join's mods: the player's own switches are kept aside the first time (Mine), then
		// these are the ones on.
		public static void Use(IEnumerable<string> ids)
		{
			var wanted = new HashSet<string>(ids, StringComparer.Ordinal);
			var current = ReadOn();
			if (!current.SetEquals(wanted))
			{
				// The player's own switches are saved only when no mods-mine.json exists yet. A
				// second join therefore doesn't overwrite them with an earlier server's set.
				if (!File.Exists(MinePath)) try
				{
					var mine = new List<string>(current);
					mine.Sort(StringComparer.Ordinal);
					File.WriteAllText(MinePath, new JObject { ["on"] = new JArray(mine.ToArray()) }.ToString());
					// This is set only when the write succeeded. A failed write leaves ServersOn
					// reading the file on its next ask.
					_serversOn = true;
				}
				catch (Exception e)
				{
					UnityEngine.Debug.LogWarning("[Mods] mods-mine.json can't be written - " + e.Message);
				}
				WriteOn(wanted);
			}
			// Reload runs even when the sets already match, so the mods come up fresh for the
			// join.
			Reload();
		}
		// The player's own switches, kept aside while a server's mods are on. Leaving puts them
		// back (PutMineBack).
		static string MinePath => Path.Combine(Application.persistentDataPath, MineFile);
		public static bool ServersOn => _serversOn ??= File.Exists(MinePath);
		public static List<string> Mine()
		{
			var ids = new List<string>();
			try
			{
				if (!File.Exists(MinePath)) return ids;
				if (JObject.Parse(File.ReadAllText(MinePath))["on"] is JArray from) foreach (var v in from)
					if (v.Type == JTokenType.String) ids.Add((string)v);
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogWarning("[Mods] mods-mine.json can't be read - " + e.Message);
			}
			return ids;
		}
		public static void PutMineBack()
		{
			// Mine is read before KeepThese deletes the file it comes from.
			var theirs = Mine();
			KeepThese();
			WriteOn(new HashSet<string>(theirs, StringComparer.Ordinal));
			Reload();
		}
		public static void KeepThese()
		{
			try { if (File.Exists(MinePath)) File.Delete(MinePath); _serversOn = false; }
			catch (Exception e) { UnityEngine.Debug.LogWarning("[Mods] mods-mine.json can't be removed - " + e.Message); }
		}
		static string OnPath => Path.Combine(Application.persistentDataPath, OnFile);
		static HashSet<string> ReadOn()
		{
			var set = new HashSet<string>(StringComparer.Ordinal);
			try
			{
				if (File.Exists(OnPath))
				{
					var on = JObject.Parse(File.ReadAllText(OnPath))["on"] as JArray;
					// whatever isn't a string is left out
					if (on != null) foreach (var v in on) if (v.Type == JTokenType.String) set.Add((string)v);
				}
			}
			catch (Exception e)
			{
				// a file that can't be read is no file, the same as when there isn't one
				UnityEngine.Debug.LogWarning("[Mods] mods-on.json can't be read - " + e.Message);
			}
			// a launch option can name a mod too: -mods Name1,Name2
			var launch = Environment.GetCommandLineArgs();
			var mods = Array.IndexOf(launch, "-mods");
			if (mods >= 0 && mods + 1 < launch.Length)
				foreach (var modName in launch[mods + 1].Split(','))
					if (modName.Trim().Length > 0) set.Add(modName.Trim());
			return set;
		}
		static void WriteOn(HashSet<string> set)
		{
			var list = new List<string>(set);
			list.Sort(StringComparer.Ordinal);
			// The ids are sorted, so the same set always writes the same file.
			File.WriteAllText(OnPath, new JObject { ["on"] = new JArray(list.ToArray()) }.ToString());
		}
		// A mod's weapon or piece made outside the catalogue: a new one, or a copy of one of ours
		// changed. Problems go into `problems`, and then it's null.
		public static GameObject MakeLoose(Mod mod, JObject e, bool weapon, Transform holder, List<string> problems)
		{
			try
			{
				var changed = ModRead.Text(e, "changes");
				if (changed != null)
				{
					var of = OriginalOf(changed); if (of == null) throw new ModProblem($"\"{changed}\" is not one of ours");
					var copy = Object.Instantiate(of, holder);
					copy.name = changed;
					copy.AddComponent<Restyled>();
					if (weapon) ModWeapons.Change(mod, e, copy); else ModArmour.Change(mod, e, copy);
					return copy;
				}
				return weapon ? ModWeapons.Make(mod, e, holder, out _) : ModArmour.Make(mod, e, holder, out _);
			}
			catch (ModProblem p) { problems.Add(p.Message); return null; }
			catch (Exception x) { problems.Add($"{x.GetType().Name} {x.Message}"); return null; }
		}
		public static IReadOnlyList<Mod> Loaded { get { Ensure(); return _mods; } }
		public static bool Any => Loaded.Count > 0;
		public static IEnumerable<string> Stamps()
		{
			Ensure();
			foreach (var mod in _mods) yield return $"mod/{mod.Id}@{mod.Hash}";
		}

		// Every mod as its id, its hash, its Workshop id (0 if not one) and its text, escaped.
		public static string Names()
		{
			Ensure();
			var parts = new List<string>();
			// Ids hold no '@' or space. EscapeDataString turns both into %-codes in the title, so
			// FromRefusal can split on them.
			foreach (var mod in _mods) parts.Add($"{mod.Id}@{mod.Hash}@{mod.Workshop}@{Uri.EscapeDataString(mod.Text)}");
			return string.Join(" ", parts);
		}
		public struct ServerMod { public string Id; public string Hash; public string Title; public ulong Workshop; }
		// The mods a server named when refusing a join: the reason's text before a
		// "\n#mods id@hash@workshop@escaped title" line, and the mods that line lists.
		public static bool FromRefusal(string reason, out string words, out List<ServerMod> server)
		{
			words = reason;
			server = null;
			if (string.IsNullOrEmpty(reason)) return false;
			var at = reason.IndexOf("\n#mods ", StringComparison.Ordinal);
			// With no mods line, a reason starting "Your game files" still counts as a mod
			// refusal, with an empty server list.
			if (at < 0)
				if (!reason.StartsWith("Your game files", StringComparison.Ordinal)) return false;
				else
				{
					server = new List<ServerMod>();
					return true;
				}
			words = reason.Substring(0, at);
			server = new List<ServerMod>();
			foreach (var part in reason.Substring(at + "\n#mods ".Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var bits = part.Split('@');
				// A part with fewer than two fields is skipped. A missing Workshop id gives 0, and
				// a missing title gives the id.
				if (bits.Length < 2) continue;
				server.Add(new ServerMod { Id = bits[0], Hash = bits[1], Workshop = bits.Length > 2 && ulong.TryParse(bits[2], out var wshop) ? wshop : 0, Title = bits.Length > 3 ? Uri.UnescapeDataString(bits[3]) : bits[0] });
			}
			return true;
		}
		// A server's mods against the ones found here: those both have alike, and the rest.
		public static (List<Found> same, List<ServerMod> that) Against(List<ServerMod> server)
		{
			Ensure();
			var same = new List<Found>();
			var that = new List<ServerMod>();
			foreach (var other in server)
			{
				var ours = _found?.Find(f => f.Id == other.Id);
				// A match needs the same id, no problem and the same hash. Reading Hash here reads
				// every file of that mod.
				if (ours != null && ours.Problem == null && ours.Hash == other.Hash) same.Add(ours); else that.Add(other);
			}
			return (same, that);
		}
		// Whether the mods loaded are these ones, by id.
		public static bool Running(List<Found> these)
		{
			Ensure();
			// Ids in _mods are unique, so equal counts with every id present mean the same set.
			if (these.Count != _mods.Count) return false;
			foreach (var f in these) if (!_mods.Exists(m => m.Id == f.Id)) return false;
			return true;
		}
		// The mods' titles with any version of their own, for error messages and the mod list.
		public static string Named()
		{
			Ensure();
			var parts = new List<string>();
			foreach (var mod in _mods) parts.Add(mod.Text);
			return string.Join(", ", parts);
		}
		// Where mods are looked for: beside the game and in its data folder.
		public static IEnumerable<string> Roots()
		{
			yield return Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", Folder);
			yield return Path.Combine(Application.persistentDataPath, Folder);
		}

		static void Ensure()
		{
			// _mods is set before any loading, so Ensure called from inside a load returns at
			// once. When not playing, or with -nomods, _found stays null and Loaded stays empty.
			if (_mods != null) { return; }
			_mods = new List<Mod>();
			if (!Application.isPlaying) { return; }
			if (Array.IndexOf(Environment.GetCommandLineArgs(), "-nomods") >= 0) { UnityEngine.Debug.Log("[Mods] -nomods: none loaded"); return; }
			Core.Steam.Wake();

			var seen = new Dictionary<string, Found>(StringComparer.Ordinal);
			foreach (var root in Roots())
			{
				if (!Directory.Exists(root)) continue;
				// folders starting with '_' or '.' are not mods
				foreach (var path in Directory.GetDirectories(root))
				{
					var name = Path.GetFileName(path);
					if (name.StartsWith("_") || name.StartsWith(".")) continue;
					Consider(path, 0, seen);
				}
			}
			// A subscribed mod's folder is named by its Workshop id.
			foreach (var path in Workshop.Installed())
				Consider(
					path,
					ulong.TryParse(Path.GetFileName(path.TrimEnd('/', '\\')), out var workshop) ? workshop : 1UL,
					seen);

			_found = new List<Found>(seen.Values);
			// Ids are unique here because the first folder found with an id wins. Folders beside
			// the game come first, then the data folder, then Workshop items.
			_found.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
			var on = ReadOn();
			var nomods = Array.IndexOf(Environment.GetCommandLineArgs(), "-nomods") >= 0;
			if (nomods) UnityEngine.Debug.Log("[Mods] -nomods: none loaded");
			foreach (var f in _found) f.On = on.Contains(f.Id);
			// the mods a -mods option names turn on what they need too
			var option = Array.IndexOf(Environment.GetCommandLineArgs(), "-mods");
			if (option >= 0 && option + 1 < Environment.GetCommandLineArgs().Length)
				foreach (var put in Environment.GetCommandLineArgs()[option + 1].Split(','))
				{
					var asked = put.Trim();
					foreach (var need in ModNeeds.Below(asked, NeedEntries()))
					{
						var needed = _found.Find(x => x.Id == need);
						if (needed != null) needed.On = true;
					}
				}
			var asking = new Dictionary<string, string>(StringComparer.Ordinal);
			// Order writes into `asking` why a mod is left out. Only the ids it returns are
			// loaded, in that order.
			_order = ModNeeds.Order(NeedEntries(), asking);
			foreach (var f in _found)
			{
				f.Unmet = asking.TryGetValue(f.Id, out var why) ? why : null;
				if (f.Unmet != null && !nomods) UnityEngine.Debug.LogWarning($"[Mods] {f.Id} is not loaded: it {f.Unmet}");
			}
			if (!nomods) foreach (var id in _order)
				Load(_found.Find(x => x.Id == id));
			if (Workshop.Waiting > 0) UnityEngine.Debug.Log($"[Mods] {Workshop.Waiting} Workshop items are still downloading: they come in next time");
		}

		// One folder: a folder with no mod.json in it isn't a mod, a mod.json that can't be read
		// makes a mod with a problem, and one that can be read is still to be loaded.
		static void Consider(string dir, ulong workshop, Dictionary<string, Found> seen)
		{
			var file = Path.Combine(dir, Manifest);
			if (!File.Exists(file)) { return; }

			var f = new Found { Path = dir, Workshop = workshop };
			try { f.Manifest = JObject.Parse(File.ReadAllText(file)); }
			catch (JsonReaderException ex) { f.Problem = $"mod.json has a mistake on line {ex.LineNumber}, near column {ex.LinePosition}."; }
			catch (Exception e) { f.Problem = $"mod.json can't be read - {e.Message}"; }
			// Without a readable manifest, the id comes from the folder name, lower-cased and
			// stripped by IdOf.
			f.Id = IdOf(f.Manifest?.Value<string>("id") ?? Path.GetFileName(dir));
			f.Title = f.Manifest?.Value<string>("title") ?? f.Id;
			f.Version = f.Manifest?.Value<string>("version") ?? "";
			f.Author = f.Manifest?.Value<string>("author") ?? "";
			if (workshop == 0 && ulong.TryParse(f.Manifest?.Value<string>("workshop"), out var mine)) f.Workshop = mine;
			// A format newer than Format only marks a problem. The mod is still listed in
			// Installed.
			if (f.Problem == null && f.Manifest?["format"] is { } made && made.Type == JTokenType.Integer && (int)made > Format)
				f.Problem = "Made with newer modding tools than this game has - update the game to load it.";
			// An empty id, e.g. from a folder called "!!!", leaves the folder out of every list.
			if (f.Id.Length == 0) { UnityEngine.Debug.LogWarning($"[Mods] {dir}: the id must have letters or digits"); return; }
			if (seen.TryGetValue(f.Id, out var had)) { UnityEngine.Debug.LogWarning($"[Mods] {dir}: another mod is already called \"{f.Id}\" ({had.Path}) - left out"); return; }
			f.Needs = ModNeeds.Read(f.Manifest, null);
			seen[f.Id] = f;
		}

		// A mod's identity: every file's relative path and content hash, the thumbnail left out.
		static string HashOf(string path)
		{
			// Sorted, so the hash doesn't depend on the order the file system lists files in.
			var files = new List<string>(Directory.GetFiles(path, "*", SearchOption.AllDirectories));
			files.Sort(StringComparer.Ordinal);
			var sb = new StringBuilder();
			foreach (var file in files)
			{
				// Paths use forward slashes, so the same files hash alike on every platform. Each
				// line looks like "guns/a.png:" plus 16 hex digits.
				var relative = file.Substring(path.Length).Replace('\\', '/').TrimStart('/');
				// A new thumbnail doesn't change the mod's identity.
				if (relative.Equals(ThumbFile, StringComparison.OrdinalIgnoreCase)) continue;
				var bytes = File.ReadAllBytes(file);
				sb.Append(relative).Append(':').Append(Fnv.Hash64(bytes, 0, bytes.Length).ToString("x16", CultureInfo.InvariantCulture)).Append('\n');
			}
			return Fnv.Hash64(sb.ToString()).ToString("x16", CultureInfo.InvariantCulture);
		}

		static void Load(Found f)
		{
			var stopwatch = Stopwatch.StartNew();
			var manifest = f.Manifest;
			var dir = f.Path;
			var mod = new Mod { Id = f.Id, Path = dir, Title = f.Title, Version = f.Version, Author = f.Author, Workshop = f.Workshop, Hash = f.Hash };
			// The mod is in Loaded even when all its things fail. Its failures go into Problems.
			_mods.Add(mod);
			var sampled = stopwatch.ElapsedMilliseconds;
			// The needs are read again with the problem list, so faults in them are reported for
			// this mod.
			ModNeeds.Read(manifest, mod.Problems);
			// The mod's own files before its things.
			ModResources.Load(mod, manifest);
			var resourced = stopwatch.ElapsedMilliseconds;

			// The mod's weapons and armour.
			foreach (var entry in Entries(manifest, "weapons", mod)) Make(mod, entry, weapon: true);
			foreach (var entry in Entries(manifest, "armour", mod)) Make(mod, entry, weapon: false);
			foreach (var entry in Entries(manifest, "armor", mod)) Make(mod, entry, weapon: false);
			// The extra bodies, after the guns and pieces they may wear.
			var withBodies = ModBodies.Count;
			ModBodies.Load(mod, manifest);
			withBodies = ModBodies.Count - withBodies;
			var made = stopwatch.ElapsedMilliseconds;

			ModPatches.Load(mod, manifest);
			var patched = stopwatch.ElapsedMilliseconds;
			ModGraphs.Load(mod, manifest);
			BrainMods.Load(mod, manifest);
			var channelled = stopwatch.ElapsedMilliseconds;
			foreach (var p in mod.Problems) UnityEngine.Debug.LogWarning($"[Mods] {mod.Id}: {p}");
			var held = ModHolds.Of(dir, manifest);
			UnityEngine.Debug.Log($"[Mods] {mod.Text} ({mod.Id}, {mod.Hash[..8]}): {mod.Weapons.Count} weapons, {mod.Pieces.Count} pieces, {mod.Changes.Count} of ours changed"
				+ (withBodies > 0 ? $", {withBodies} bodies" : "") + (held.Arenas > 0 ? $", {held.Arenas} arena maps" : "")
				+ (held.Patches > 0 ? $", {held.Patches} patches" : "") + (held.Maps > 0 ? $", {held.Maps} map changes" : "") + (held.Graphs > 0 ? $", {held.Graphs} graphs" : "")
				+ (held.Files > 0 ? $", {held.Files} resource files" : "")
				+ (held.Languages.Count > 0 ? ", words in " + string.Join(", ", held.Languages) : "")
				+ (mod.Problems.Count > 0 ? $", {mod.Problems.Count} problems" : "") + $", in {stopwatch.ElapsedMilliseconds} ms"
				+ (stopwatch.ElapsedMilliseconds > 250 ? $" (stamp {sampled}, files {resourced - sampled}, things {made - resourced}, patches {patched - made}, graphs {channelled - patched})" : "")
				+ $" - {dir}");
		}

		// `m`'s list under `key`: a missing one is nothing, anything that isn't a json list, or an
		// entry that isn't an object, is a problem.
		static IEnumerable<JObject> Entries(JObject m, string key, Mod mod)
		{
			var list = m[key];
			if (list == null) yield break; // no guns or no pieces in it is a fine mod
			if (list is not JArray arr) { mod.Problems.Add($"\"{key}\" must be a list [ ... ]"); yield break; }
			foreach (var e in arr)
				if (e is JObject o) yield return o; else mod.Problems.Add($"every entry of \"{key}\" must be {{ ... }}");
		}

		// One weapon or piece of a mod, made and put into the catalogue.
		static void Make(Mod mod, JObject e, bool weapon)
		{
			var name = e.Value<string>("name") ?? e.Value<string>("changes") ?? "(no name)";
			try
			{
				// An entry that changes one of our game's things, rather than making a new one
				var changed = ModRead.Text(e, "changes");
				if (changed != null)
				{
					Change(mod, e, changed, weapon);
					return;
				}
				var points = Points(e);
				var thing = weapon ? ModWeapons.Make(mod, e, Holder(), out var based) : ModArmour.Make(mod, e, Holder(), out based);
				var n = thing.name;
				// A name already made by this or an earlier mod is refused, and the new object is
				// destroyed.
				if (BaseOfName.ContainsKey(n)) { Object.Destroy(thing); throw new ModProblem("another thing of this mod has the same name"); }
				if (points != null) PointsOfName[n] = points.Value;
				var key = "thing/" + n;
				Saving.Content.Add(key, thing);
				Made.Add((key, (Object)thing));
				BaseOfName[n] = based;
				// "offered" defaults to true. When false, the thing stays in the catalogue but not
				// in Weapons or Pieces.
				if (ModRead.Flag(e, "offered") ?? true) (weapon ? WeaponNames : PieceNames).Add(n);
				(weapon ? mod.Weapons : mod.Pieces).Add(n);
			}
			catch (ModProblem p) { mod.Problems.Add($"{name}: {p.Message}"); }
			catch (Exception x) { mod.Problems.Add($"{name}: {x.GetType().Name} {x.Message}"); UnityEngine.Debug.LogException(x); }
		}

		// One of our game's own weapons or pieces, changed rather than made new: a copy of the
		// original is changed and takes its place in the catalogue, under the same name. A copy
		// an earlier mod changed goes away.
		static void Change(Mod mod, JObject e, string ours, bool weapon)
		{
			var id = "thing/" + ours;
			var prior = OriginalOf(ours);
			// The check runs on the game's own thing, not on a copy, so every change starts from
			// the original.
			if (prior == null || (weapon ? prior.GetComponentInChildren<WeaponPickup>(true) == null : prior.GetComponentInChildren<ArmorPiece>(true) == null))
				throw new ModProblem($"\"{ours}\" is not one of our {(weapon ? "weapons" : "pieces")} (the ModKit lists them)");
			var points = Points(e);
			var thing = Object.Instantiate(prior, Holder());
			thing.name = ours;
			thing.AddComponent<Restyled>();
			// A failing change destroys its copy and leaves the catalogue as it was.
			try { if (weapon) ModWeapons.Change(mod, e, thing); else ModArmour.Change(mod, e, thing); }
			catch { Object.Destroy(thing); throw; }
			// another mod's own change of the same thing is thrown away, one changed thing is enough
			if (ChangedCopies.TryGetValue(id, out var before)) Object.Destroy(before);
			// TryAdd keeps the first original, so Reload restores the game's own thing, not an
			// earlier copy.
			Originals.TryAdd(id, prior);
			Saving.Content.Add(id, thing);
			ChangedCopies[id] = thing;
			Changes[ours] = (mod, e, weapon);
			mod.Changes.Add(ours);
			// A change with no points removes any price an earlier mod gave.
			if (points != null) PointsOfName[ours] = points.Value;
			else PointsOfName.Remove(ours);
		}

		// Made things live here, so they outlive a scene.
		internal static Transform Holder()
		{
			if (_holder != null) return _holder;
			var g = new GameObject(Folder);
			// Copies made under an inactive parent are inactive in the hierarchy.
			// DontDestroyOnLoad keeps them across scene loads.
			g.SetActive(false); // a weapon's GameObject is a prefab source, not something to show
			Object.DontDestroyOnLoad(g);
			return _holder = g.transform;
		}
		public static IReadOnlyList<string> Weapons { get { Ensure(); return WeaponNames; } }
		public static IReadOnlyList<string> Pieces { get { Ensure(); return PieceNames; } }
		public static IReadOnlyList<(string name, Object thing)> Things { get { Ensure(); return Made; } }
		// The game's weapon or piece a mod's one is based on. Null when not one a mod's made.
		public static string BaseOf(string name)
		{
			Ensure();
			return name != null && BaseOfName.TryGetValue(name, out var of) ? of : null;
		}
		// A mod's own price for a thing (its points entry), null when it gives none.
		public static int? PointsOf(string name)
		{
			Ensure();
			return name != null && PointsOfName.TryGetValue(name, out var points) ? points : null;
		}

		static int? Points(JObject e)
		{
			// Points are limited to 0–100 and rounded, e.g. 12.6 becomes 13.
			var points = ModRead.Number(e, "points", 0, MostPoints);
			return points == null ? null : Mathf.RoundToInt(points.Value);
		}
	}
}
