using System.Collections.Generic;
using UnityClock = UnityEngine.Time;
using UnityEngine;

namespace Modding.Graphs;

/// <summary>
/// Things that exist many times - every NPC, every player - each with its own
/// handler, for events about one of them, tagged with which.
///
/// A scene is searched when it loads, and each body announces itself when it
/// wakes.
/// </summary>
public static class GraphInstances
{
	private static readonly List<IWatch> Watches = new();

	internal interface IWatch
	{
		void Seen(GameObject go);

		void Scan();

		void Prune();
	}

	internal static void Watch(IWatch w)
	{
		// Watching twice is a no-op. The first watch scans at once, so things that already exist
		// get handlers.
		if (Watches.Contains(w)) return;
		Watches.Add(w);
		w.Scan();
	}

	internal static void Unwatch(IWatch w) => Watches.Remove(w);
	internal static void Seen(Player.Character body)
	{
		if (body == null) return;
		for (var i = 0; i < Watches.Count; i++) Watches[i].Seen(body.gameObject);
	}

	internal static void SceneLoaded()
	{
		// Drop what the old scene destroyed, then pick up what the new one holds.
		for (var i = 0; i < Watches.Count; i++)
		{
			Watches[i].Prune();
			Watches[i].Scan();
		}
	}

	internal static void Forget() => Watches.Clear();
}

/// <summary>
/// An event about one of the same thing many times - an NPC's death says which
/// NPC it was - with a handler attached to each one that exists.
///
/// The handlers are attached once something listens, and taken off again when
/// nothing does.
/// </summary>
public sealed class InstanceEvent<T> : GraphEvent, GraphInstances.IWatch where T : UnityEngine.Component
{
	/// <summary>
	/// The delegate returned by attach is kept so that detach can remove that exact handler.
	/// </summary>
	private readonly System.Func<T, InstanceEvent<T>, System.Delegate> _attach;
	private readonly System.Action<T, System.Delegate> _detach;
	private readonly Dictionary<T, System.Delegate> _on = new();
	private readonly List<T> _gone = new();

	/// <param name="attach">Makes the handler for this one and adds it to the thing,
	/// returning it so it can be taken off later.</param>
	public InstanceEvent(
		string id,
		NodeSide side,
		System.Func<T, InstanceEvent<T>, System.Delegate> attach,
		System.Action<T, System.Delegate> detach
	)
		: base(id, side)
	{
		_attach = attach;
		_detach = detach;
	}

	protected override void Hook(bool on)
	{
		if (on)
		{
			GraphInstances.Watch(this);
			return;
		}

		GraphInstances.Unwatch(this);
		foreach (var kv in _on)
		{
			// The cast makes Unity's destroyed-object check apply. Destroyed things are not
			// detached, only dropped.
			if ((UnityEngine.Object)kv.Key != null) _detach(kv.Key, kv.Value);
		}

		_on.Clear();
	}

	private void Add(T one)
	{
		// Scan and Seen can both find the same component, but it gets a handler only once.
		if ((UnityEngine.Object)one == null || _on.ContainsKey(one)) return;
		_on[one] = _attach(one, this);
	}

	void GraphInstances.IWatch.Seen(GameObject go)
	{
		// Includes inactive children.
		foreach (var one in go.GetComponentsInChildren<T>(true))
		{
			Add(one);
		}
	}

	// Inactive ones too.
	void GraphInstances.IWatch.Scan()
	{
		foreach (var one in UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include))
		{
			Add(one);
		}
	}

	void GraphInstances.IWatch.Prune()
	{
		// Dead keys are collected first because the dictionary can't change while its keys are
		// enumerated.
		_gone.Clear();
		foreach (var one in _on.Keys)
		{
			if ((UnityEngine.Object)one == null) _gone.Add(one);
		}

		foreach (var one in _gone) _on.Remove(one);
		_gone.Clear();
	}
}
