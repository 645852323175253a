#nullable enable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Graphs;

/// <summary>
/// Variables a mod keeps on things: each thing holds its own value per variable, and a thing that
/// is destroyed loses what it held.
/// </summary>
public static class ThingVars
{
	public const int MostThings = 10_000;

	// One of a mod's variables kept on things, and what each thing holds in it, keyed by the thing itself.
	sealed class Slot
	{
		public string Mod = "";

		public GraphVar Var = null!;

		// What a save kept for this variable, by each thing's key, until the thing is first asked for it.
		public Dictionary<string, JToken?>? Kept;

		// How many times a value was set; every 256th clears out destroyed things.
		public int Sets;

		// Keyed by reference; destroyed things are cleared out now and then.
		public readonly Dictionary<object, Value> Values = new ();
	}

	static readonly List<Slot> Slots = new();

	// What a save had kept about each variable of a mod that is not loaded, kept to be put back into
	// the save that follows. Removing the mod is not forgetting it; only a new game is.
	static readonly Dictionary<string, JObject> KeptAll = new (StringComparer.Ordinal);

	/// <summary>The one string for one thing, kept with the value and put back in another run of the game.</summary>
	public static Func<object, string?> KeyOf = _ => null;

	static string Name(string mod, string name) => mod + "/" + name;

	/// <summary>The slot of a mod's variable kept on things, or -1 when another graph of the mod declared it as another kind.</summary>
	public static int Declare(string mod, GraphVar v, out string? wrong)
	{
		wrong = null;

		// This is a linear search over every slot, with a null mod compared as "".
		for (var i = 0; i < Slots.Count; i++) if (Slots[i].Mod == (mod ?? "") && Slots[i].Var.Name == v.Name)
		{
			if (Slots[i].Var.Kind != v.Kind)
			{
				wrong = $"another graph of the mod keeps \"{v.Name}\" on things as {Slots[i].Var.Kind}";

				return -1;
			}

			// Marked as saved by any of them means saved for all of them.
			Slots[i].Var.Saved |= v.Saved;
			return i;
		}

		var s = new Slot { Mod = mod ?? "", Var = v };

		// A null mod makes "/" plus the name, the same as "", matching how Slots stores it.
		if (KeptAll.TryGetValue(Name(mod, v.Name), out var o))
		{
			s.Kept = new Dictionary<string, JToken?>(StringComparer.Ordinal);
			foreach (var p in o.Properties()) s.Kept[p.Name] = p.Value;
		}

		Slots.Add(s);
		return Slots.Count - 1;
	}

	/// <summary>
	/// Turns what is asked about into the key a value is held under. An Address holds nothing.
	/// Objects that are not Unity objects are their own key. A character is keyed by its
	/// gameObject, and any other Unity object by what Objects.As&lt;GameObject&gt; gives for it.
	/// </summary>
	static object? On(object? whose) => whose switch
	{
		null => null,
		Address => null,
		not UnityEngine.Object => whose,
		// A destroyed thing is the same as none at all.
		UnityEngine.Object o when o == null => null,
		// A character keeps on its game object; what no longer stands keeps nothing.
		UnityEngine.Object o when (Objects.As<Player.Character>(o) is { } p ? p.gameObject : Objects.As<GameObject>(o)) is { } g && g != null => (object)g,
		_ => null,
	};

	/// <summary>Nothing where nothing was kept, which is what setting nothing back leaves.</summary>
	public static Value Get(int slot, object? whose)
	{
		var k = On(whose);

		if (k == null || slot < 0 || slot >= Slots.Count) return Value.Nothing;

		var s = Slots[slot];

		if (s.Values.TryGetValue(k, out var v)) return v;

		// What a save kept for this thing is taken once, the first time it is asked for.
		if (s.Kept != null && KeyOf(k) is { } key && s.Kept.TryGetValue(key, out var j) && Value.Start(j, s.Var.Kind, out var x))
		{
			// The saved value is handed over once and then lives in Values. If it does not start
			// as the variable's kind, it stays in Kept and the start value is returned instead.
			s.Kept.Remove(key);

			return s.Values[k] = x;
		}

		// The start value is not stored, so merely reading a thing never adds it to Values.
		Value.Start(s.Var.Value, s.Var.Kind, out var y);

		return y;
	}

	public static void Set(int slot, object? whose, in Value v)
	{
		var k = On(whose);

		if (k == null || slot < 0 || slot >= Slots.Count) return;

		var s = Slots[slot];

		// Destroyed things are cleared out every so often.
		if (++s.Sets % 256 == 0) Prune(s);

		// At MostThings distinct things, a new thing's value is silently dropped. Things already
		// held still update.
		if (s.Values.Count >= MostThings && !s.Values.ContainsKey(k)) return;

		s.Values[k] = v;
	}

	static void Prune(Slot s)
	{
		var gone = new List<object>();

		foreach (var (k, _) in s.Values) if (k is UnityEngine.Object o && o == null) gone.Add(k);

		foreach (var k in gone) s.Values.Remove(k);
	}

	/// <summary>What a thing holds in each variable, by mod and name.</summary>
	public static IReadOnlyDictionary<string, Value> KeptOn(object? whose)
	{
		var o = new Dictionary<string, Value>(StringComparer.Ordinal);

		if (On(whose) is { } k)
			foreach (var s in Slots)
				if (s.Values.TryGetValue(k, out var v)) o[Name(s.Mod, s.Var.Name)] = v;

		return o;
	}

	/// <summary>
	/// What to keep from a slot about the saved variables on things, plus what those of mods that
	/// are not loaded kept, or null when there is nothing.
	/// </summary>
	public static JObject? Capture(Func<object, string?> address)
	{
		var o = new JObject();

		// KeptAll goes first, so a variable whose mod is not loaded, or that is not marked saved,
		// is saved again as it was read.
		foreach (var (key, v) in KeptAll) o[key] = v.DeepClone();

		foreach (var s in Slots)
		{
			if (!s.Var.Saved) continue;

			var m = new JObject();

			// Saved values of things never asked about are written back. A value held now
			// overwrites the same key.
			if (s.Kept != null) foreach (var (key, v) in s.Kept) m[key] = v.DeepClone();

			foreach (var (k, v) in s.Values)
			{
				// A destroyed thing is not saved, nor one without a key.
				if (k == null || (k is UnityEngine.Object x && x == null)) continue;

				if (KeyOf(k) is { } key) m[key] = Value.ToJson(v, address);
			}

			if (m.Count > 0) o[Name(s.Mod, s.Var.Name)] = m;
		}

		return o.Count > 0 ? o : null;
	}

	/// <summary>Clears what every thing holds and takes what a save kept, handed out as each thing is first asked for.</summary>
	public static void Restore(JObject? data)
	{
		KeptAll.Clear();

		// A restore drops every value held on things, as well as each slot's kept values.
		foreach (var s in Slots)
		{
			s.Values.Clear();
			s.Kept = null;
		}

		if (data == null) return;

		// Everything is kept for the next save; variables declared now take theirs.
		foreach (var p in data.Properties())
		{
			if (p.Value is not JObject o) continue;

			KeptAll[p.Name] = (JObject)o.DeepClone();

			foreach (var s in Slots) if (Name(s.Mod, s.Var.Name) == p.Name)
			{
				s.Kept = new Dictionary<string, JToken?>(StringComparer.Ordinal);
				foreach (var q in o.Properties()) s.Kept[q.Name] = q.Value;
			}
		}
	}

	/// <summary>Forgets every declaration and what was kept.</summary>
	public static void Forget()
	{
		Slots.Clear();
		KeptAll.Clear();
	}
}

/// <summary>What an edit of variables changed and removed, and what went wrong.</summary>
public sealed class VarEdit
{
	public int Changed;

	public readonly List<string> Removed = new ();

	public string? Wrong;
}
