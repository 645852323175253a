#nullable enable
using System;
using System.Collections.Generic;
using Saving;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs;

/// <summary>
/// What graphs keep in a save, each by the mod it came from and its own file, never by the order
/// the mods were loaded in.
/// </summary>
public static class GraphSaves
{
	public const string Section = "graphs";
	public const string ModsKey = "@mods";
	public const string ThingsKey = "@things";

	// What was in a save for a mod that is not here now, kept to be in the next save the same way.
	// Removing the mod is not forgetting it; only a new game is.
	static readonly Dictionary<string, JToken> Kept = new (StringComparer.Ordinal);

	/// <summary>
	/// A graph with no mod gets "/" plus its file, because a null id concatenates as empty. For
	/// example, mod "a" and file "b" give "a/b".
	/// </summary>
	public static string KeyOf(LiveGraph g) => g.Mod?.Id + "/" + g.File;

	public sealed class Store : IStoreSection
	{
		public string Key => Section;

		public JToken? Capture() => GraphSaves.Capture();

		public void Restore(JToken? data, int phase)
		{
			// Only phase 0 reads the section. Every other phase does nothing here.
			if (phase == 0) GraphSaves.Restore(data);
		}
	}

	public static JToken? Capture() => Capture(ModGraphs.Loaded);
	public static void Restore(JToken? data) => Restore(data, ModGraphs.Loaded);

	/// <summary>
	/// What to keep from a slot: the kept sections of mods not in it, plus every loaded graph that
	/// asked to keep anything. Null when there is nothing worth a section.
	/// </summary>
	public static JToken? Capture(IEnumerable<LiveGraph> graphs)
	{
		var o = new JObject();

		// Kept sections go in first, so a loaded graph with the same key replaces its kept copy.
		// The cloning keeps the save from sharing tokens with Kept.
		foreach (var (key, v) in Kept) o[key] = v.DeepClone();

		foreach (var g in graphs)
		{
			var v = g.SavedVars();
			if (v != null) o[KeyOf(g)] = v;
		}

		var mods = ModVars.Capture(GraphNet.AddressOf);

		if (mods != null) o[ModsKey] = mods;

		var things = ThingVars.Capture(GraphNet.AddressOf);

		if (things != null) o[ThingsKey] = things;

		return o.Count > 0 ? o : null;
	}

	/// <summary>
	/// What a slot had kept about each graph, handed to those that are here — and every one that
	/// is not here now is kept the way it was, so the next save keeps it again. Reading a save
	/// throws nothing away; only a new game does.
	/// </summary>
	public static void Restore(JToken? data, IEnumerable<LiveGraph> graphs)
	{
		// Cleared first, so each restore replaces what an earlier load kept rather than adding to
		// it.
		Kept.Clear();

		var o = data as JObject;

		var here = new HashSet<string>(StringComparer.Ordinal);

		foreach (var g in graphs)
		{
			var key = KeyOf(g);
			here.Add(key);
			g.RestoreSaved(o?[key] as JObject);
		}

		ModVars.Restore(o?[ModsKey] as JObject);

		ThingVars.Restore(o?[ThingsKey] as JObject);

		// The graphs, ModVars and ThingVars have already been given null by this point, so they
		// are reset even when a save has no section.
		if (o == null) return;

		// The graph sections only: the section's other keys are its own, for the mod section to read.
		foreach (var p in o.Properties())
			if (!here.Contains(p.Name) && p.Name != ModsKey && p.Name != ThingsKey && p.Value is JObject j) Kept[p.Name] = j.DeepClone();
	}

	/// <summary>A new game: what was kept for a mod not loaded here goes too.</summary>
	public static void Forget() => Kept.Clear();
}
