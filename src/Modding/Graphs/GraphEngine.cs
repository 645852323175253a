/*
 * Connects the graph system to the game at startup. Boot resets static state and fills the
 * delegate hooks that the runner, networking, variables, node book and library call back into,
 * then subscribes to scene loads and character wake-ups. Hook registers two network message
 * handlers and a save section with its store. A hidden persistent clock object is created only
 * when first needed, and each single scene load fires the Started event with the scene's name.
 * Find turns address text into a prefab, item, quest, resource or named ScriptableObject by its
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityClock = UnityEngine.Time;

namespace Modding.Graphs;

public static class GraphEngine
{
	private static Graphs.GraphClock _clock;
	private static Scene _started;

	/// <summary>
	/// Gives null rather than an empty string when the asset is missing.
	/// </summary>
	private static string Ours(string path)
	{
		var asset = ModResources.Ours<TextAsset>(path);
		return asset != null ? asset.text : null;
	}

	private static IList<(string, string)> OursIn(string folder)
	{
		var list = new List<(string, string)>();
		foreach (var asset in ModResources.OursAll<TextAsset>(folder))
		{
			list.Add((asset.name, asset.text));
		}

		// Sorting by name ordinally gives readers a fixed order whatever order the assets come
		// back in.
		list.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
		return list;
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void Boot()
	{
		// SubsystemRegistration runs before any scene loads, so cached objects and events from a
		// previous run are cleared before the hooks are set again.
		ModGraphs.Forget();
		_clock = null;
		_started = default;
		GraphRunner.Now = () => UnityClock.timeAsDouble;
		GraphRunner.NeedClock = EnsureClock;
		GraphRunner.Warn = text => Debug.LogWarning(text);
		BuiltInNodes.Say = text => Debug.Log(text);
		GraphNodes.Ensure();
		GraphNet.BodyId = o => Objects.As<Player.Character>(o) is { } c ? Net.Npcs.NpcNet.IdOfAny(c) : 0u;
		GraphNet.BodyOf = id => Net.Npcs.NpcNet.CharacterOf(id);
		GraphNet.AddressOf = GameNodes.AddressOf;
		GraphNet.Find = addr => Find(null, new Address(addr));
		GraphNet.Mine = () => Net.Roster.Local?.Body;
		GraphNet.Note = (text, line, style) =>
		{
			text = Core.Loc.T(text);
			line = string.IsNullOrEmpty(line) ? null : Core.Loc.T(line);
			if (style == 1) UI.Pixel.Popups.Area(text, line);
			else UI.Pixel.Popups.Passing(text, line);
		};
		GraphNet.Forget();
		NodeCatalog.Sees = (mod, other) => mod == other || Mods.Visible(mod, other);
		// Checks run in order: a non-empty save key wins as "#key", then an NPC key as "npc:key",
		// then a character. An offline local body is "player", a body with an account is
		// "player:account", and anything else gets null.
		ThingVars.KeyOf = o =>
		{
			if (o is not GameObject go) return null;
			if (go.TryGetComponent<Saving.SaveKey>(out var key) && !string.IsNullOrEmpty(key.key))
			{
				return "#" + key.key;
			}

			if (go.TryGetComponent<Player.NpcBrain>(out var brain) && Net.Npcs.NpcNet.KeyOf(brain) is { } npc)
			{
				return "npc:" + npc;
			}

			if (go.TryGetComponent<Player.Character>(out var body))
			{
				if (!Net.Authority.Online && Net.Roster.Local?.Body == body)
				{
					return "player";
				}

				if (Net.Roster.ByBody(body) is { Account.Length: > 0 } slot)
				{
					return "player:" + slot.Account;
				}
			}

			return null;
		};
		GraphBook.Forget();
		GraphBook.Source = () => Ours("ModGraphs/NodeBook");
		GraphLibrary.Reader = OursIn;
		// Removing before adding keeps a second Boot from subscribing the handler twice.
		SceneManager.sceneLoaded -= Loaded;
		SceneManager.sceneLoaded += Loaded;
		Player.Character.Woke -= Woke;
		Player.Character.Woke += Woke;
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	private static void Hook()
	{
		Net.NetEvents.On(216, GraphNet.OnHeard, true);
		Net.NetEvents.On(217, GraphNet.OnNote, true);
		Saving.Saves.Section(
			"graphs",
			GraphSaves.Capture,
			GraphSaves.Restore,
			Saving.SavePhase.Early
		);
		Saving.Stores.Register(new GraphSaves.Store());
	}

	private static void EnsureClock()
	{
		if (_clock != null)
		{
			return;
		}

		// The object survives scene changes, so timers keep ticking.
		var go = new GameObject("Graphs") { hideFlags = HideFlags.HideInHierarchy };
		UnityEngine.Object.DontDestroyOnLoad(go);
		_clock = go.AddComponent<Graphs.GraphClock>();
	}

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void First()
	{
		var scene = SceneManager.GetActiveScene();
		// Covers a scene that was already active before the sceneLoaded subscription could see it,
		// and skips it if Loaded already ran for that scene.
		if (scene.IsValid() && scene != _started)
		{
			Loaded(scene, LoadSceneMode.Single);
		}
	}

	private static void Loaded(Scene scene, LoadSceneMode mode)
	{
		// Instances are told about every load, including additive ones; only single loads go on to
		// fire Started.
		GraphInstances.SceneLoaded();
		if (mode != LoadSceneMode.Single)
		{
			return;
		}

		_started = scene;
		var values = BuiltInNodes.Started.Open();
		if (values == null)
		{
			return;
		}

		// Slot 0 carries the scene name, for example "Town".
		values[0] = Value.Of(scene.name);
		BuiltInNodes.Started.Fire(values, null);
	}

	private static void Woke(Player.Character body) => GraphInstances.Seen(body);

	/// <summary>Whatever a mod's address names, if anything at all.</summary>
	public static object Find(Mods.Mod mod, Address a)
	{
		var text = a.Text;
		if (text.StartsWith("thing/", StringComparison.Ordinal))
		{
			return Saving.Content.Prefab(text);
		}

		if (text.StartsWith("item/", StringComparison.Ordinal))
		{
			return Saving.Content.Item(text);
		}

		if (text.StartsWith("quest/", StringComparison.Ordinal))
		{
			return Saving.Content.Quest(text);
		}

		if (text.StartsWith("res/", StringComparison.Ordinal))
		{
			return ModResources.Load<UnityEngine.Object>(text.Substring("res/".Length));
		}

		if (text.StartsWith("asset/", StringComparison.Ordinal))
		{
			// Expects exactly "asset/Type/Name". For "asset/Foo/bar", Foo is looked up first as a
			// type name, then as a short name, and the first loaded object named "bar" is
			// returned.
			var parts = text.Split('/');
			var type = parts.Length == 3
				? GraphTypes.Of(parts[1]) ?? GraphTypes.Short(parts[1])
				: null;
			if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type))
			{
				return null;
			}

			foreach (var asset in Resources.FindObjectsOfTypeAll(type))
			{
				if (asset.name == parts[2])
				{
					return asset;
				}
			}
		}

		return null;
	}
}
