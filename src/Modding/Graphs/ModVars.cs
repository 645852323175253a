#nullable enable
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs;

/// <summary>
/// Variables shared by all graphs of one mod, each in a numbered slot, and what a save kept for them.
/// </summary>
public static class ModVars
{
	sealed class Store
	{
		public readonly Dictionary<string, int> Slots = new (StringComparer.Ordinal);

		public readonly List<GraphVar> Vars = new ();

		public readonly List<Value> Values = new ();
	}

	static readonly Dictionary<string, Store> ByMod = new (StringComparer.Ordinal);

	// What a save had for each mod, kept whether or not the mod is here.
	static readonly Dictionary<string, JObject> Kept = new (StringComparer.Ordinal);

	public static int Declare(string mod, GraphVar v, out string? wrong)
	{
		wrong = null;

		// A null mod is stored under "", the same key Get, Set and Of use for null.
		if (mod == null)
			mod = "";

		if (!ByMod.TryGetValue(mod, out var store)) ByMod[mod] = store = new Store();

		if (store.Slots.TryGetValue(v.Name, out var s))
		{
			var had = store.Vars[s];

			// Another graph of the same mod declared it as a different kind, and its value is left alone.
			if (had.Kind != v.Kind || (had.Type ?? "") != (v.Type ?? "") || (had.Key ?? "") != (v.Key ?? ""))
			{
				wrong = $"another graph of the mod has \"{v.Name}\" as {had.Kind}";
				return -1;
			}

			// Marked as saved by any of them is kept.
			had.Saved |= v.Saved;
			return s;
		}

		Value.Start(v.Value, v.Kind, out var value);

		// A value kept in a save for this mod replaces the declared start value, but only when it
		// starts as the declared kind. This is how a mod declared after a restore still gets its
		// saved values.
		if (Kept.TryGetValue(mod, out var kept) && kept.TryGetValue(v.Name, out var k) && Value.Start(k, v.Kind, out var kv)) value = kv;

		// The slot is the shared index into Vars and Values, which are only ever appended to
		// together.
		s = store.Vars.Count;
		store.Slots[v.Name] = s;
		store.Vars.Add(v);
		store.Values.Add(value);
		return s;
	}

	public static Value Get(string mod, int slot)
	{
		return ByMod.TryGetValue(mod ?? "", out var s) && slot >= 0 && slot < s.Values.Count
			? s.Values[slot]
			: Value.Nothing;
	}

	public static void Set(string mod, int slot, in Value v)
	{
		if (ByMod.TryGetValue(mod ?? "", out var s) && slot >= 0 && slot < s.Values.Count) s.Values[slot] = v;
	}

	public static IReadOnlyDictionary<string, Value> Of(string mod)
	{
		var o = new Dictionary<string, Value>(StringComparer.Ordinal);

		if (ByMod.TryGetValue(mod ?? "", out var s))
			for (var i = 0; i < s.Vars.Count; i++) o[s.Vars[i].Name] = s.Values[i];

		return o;
	}

	/// <summary>
	/// What the mods' saved variables hold now, to go in a save beside what the graphs themselves
	/// keep, or null when nothing of any of them is kept. A mod that is not loaded keeps what it
	/// had all the same.
	/// </summary>
	public static JObject? Capture(Func<object, string> address)
	{
		var o = new JObject();

		// Kept entries go first. A loaded mod with any saved variable replaces its whole kept
		// object. A loaded mod with none leaves the kept copy to be saved again.
		foreach (var (mod, v) in Kept) o[mod] = v.DeepClone();

		foreach (var (mod, store) in ByMod)
		{
			JObject? m = null;

			for (var i = 0; i < store.Vars.Count; i++)
				if (store.Vars[i].Saved) (m ??= new JObject())[store.Vars[i].Name] = Value.ToJson(store.Values[i], address);

			if (m != null) o[mod] = m;
		}

		return o.Count > 0 ? o : null;
	}

	/// <summary>
	/// What was kept, to fill the variables as the mod declares them. Everything read is kept for
	/// the next save, also what no loaded mod declares.
	/// </summary>
	public static void Restore(JObject? data)
	{
		// Cleared even when data is null, so a save without this part keeps nothing from an
		// earlier one.
		Kept.Clear();

		if (data == null) return;

		// Every mod's kept values are kept whether or not that mod is here now; a mod already declared
		// takes its saved values at once.
		foreach (var prop in data.Properties())
		{
			if (prop.Value is not JObject o) continue;

			Kept[prop.Name] = (JObject)o.DeepClone();

			if (!ByMod.TryGetValue(prop.Name, out var store)) continue;

			for (var i = 0; i < store.Vars.Count; i++)
				if (store.Vars[i].Saved && o.TryGetValue(store.Vars[i].Name, out var j) && Value.Start(j, store.Vars[i].Kind, out var v)) store.Values[i] = v;
		}
	}

	/// <summary>Forget every declaration and what was kept.</summary>
	public static void Forget()
	{
		ByMod.Clear();

		Kept.Clear();
	}
}
