using System;
using System.Collections.Generic;
using UnityClock = UnityEngine.Time;

namespace Modding.Graphs;

/// <summary>
/// Something the world said. Listeners register interest; nothing happens for
/// an event nobody listens to.
/// </summary>
public class GraphEvent
{
	/// <summary>
	/// A pin a listener fixes, so it hears only the events sent with that key.
	/// </summary>
	public string KeyPin;

	public bool KeyIsNumber;

	/// <summary>
	/// The key includes which mod - the same key in two mods is not the
	/// same listener.
	/// </summary>
	public bool KeyPerMod;

	public readonly string Id;
	public readonly NodeSide Side;
	private readonly Action<bool> _hook;

	public GraphEvent(string id, NodeSide side, Action<bool> hook = null)
	{
		Id = id;
		Side = side;
		_hook = hook;
	}

	private bool _hooked;

	/// <summary>
	/// With KeyPerMod, mod "a" and name "x" give "a\nx". A null mod gives "\nx".
	/// </summary>
	public string KeyFor(Modding.Mods.Mod mod, string name) =>
		KeyPerMod ? ModKey(mod?.Id, name) : name;

	public static string ModKey(string mod, string name) => mod + "\n" + name;

	private readonly List<Listener> _listeners = new();

	private struct Listener
	{
		public LiveGraph Graph;
		public int Node;
		public string Key; // null when not pinned
	}

	/// <summary>True when the engine would run this event on this machine now.</summary>
	public bool Heard => _listeners.Count > 0 && GraphRunner.Allows(Side);

	public int Listeners => _listeners.Count;

	/// <summary>
	/// A buffer for the event's values, or null when nobody hears it.
	/// </summary>
	public Value[] Open() => Heard ? GraphEvents.Rent() : null;

	public void Fire(Value[] values, string key = null)
	{
		if (values == null)
		{
			return;
		}

		try
		{
			// The count is taken up front so that listeners added while firing don't hear this
			// event. The second bound guards against listeners removed mid-loop.
			var heard = _listeners.Count;
			for (var i = 0; i < heard && i < _listeners.Count; i++)
			{
				var listener = _listeners[i];
				// Unpinned events reach every listener. For pinned ones the match is ordinal, and
				// a null key only reaches listeners with a null key.
				if (KeyPin != null && !string.Equals(listener.Key, key, StringComparison.Ordinal))
				{
					continue;
				}

				listener.Graph.Fire(listener.Node, values, values.Length);
			}
		}
		finally
		{
			// Given back even if a graph throws. The caller must not touch values after Fire.
			GraphEvents.Give(values);
		}
	}

	/// <summary>True when anything is listening to this node with these words.</summary>
	public bool HeardFor(string key)
	{
		if (!Heard) return false;
		if (KeyPin == null) return true;
		foreach (var listener in _listeners)
		{
			if (string.Equals(listener.Key, key, StringComparison.Ordinal)) return true;
		}

		return false;
	}

	internal void Listen(LiveGraph graph, int node, string key)
	{
		_listeners.Add(new Listener { Graph = graph, Node = node, Key = key });
		Listened(graph, node, key);
		// Only the first listener hooks the event. If hooking fails, the listener stays registered
		// and the event counts as hooked.
		if (_hooked)
		{
			return;
		}

		_hooked = true;
		try
		{
			Hook(true);
		}
		catch (Exception ex)
		{
			graph.Problem(graph.Program.Nodes[node].Id, "\"" + Id + "\" can't be listened to - " + ex.Message);
		}
	}

	/// <summary>
	/// Removes every listener of this graph. The unhook happens only when the last listener goes,
	/// and errors from it are ignored.
	/// </summary>
	internal void Unlisten(LiveGraph graph)
	{
		for (var i = _listeners.Count - 1; i >= 0; i--)
		{
			if (_listeners[i].Graph == graph)
			{
				_listeners.RemoveAt(i);
			}
		}

		Unlistened(graph);
		if (_listeners.Count > 0 || !_hooked)
		{
			return;
		}

		_hooked = false;
		try
		{
			Hook(false);
		}
		catch (Exception)
		{
		}
	}

	protected virtual void Hook(bool on) => _hook?.Invoke(on);
	protected virtual void Listened(LiveGraph graph, int node, string key) { }
	protected virtual void Unlistened(LiveGraph graph) { }
}

/// <summary>
/// Every event there is, by id, and the buffers their values are sent in.
/// </summary>
public static class GraphEvents
{
	/// <summary>The most values any event sends.</summary>
	public const int MostValues = 16;

	private static readonly Dictionary<string, GraphEvent> ById = new(StringComparer.Ordinal);
	private static readonly Stack<Value[]> Buffers = new();

	public static void Register(GraphEvent e)
	{
		if (e != null && !string.IsNullOrEmpty(e.Id))
		{
			// A later event with the same id replaces the earlier one.
			ById[e.Id] = e;
		}
	}

	public static GraphEvent Find(string id) => id != null && ById.TryGetValue(id, out var e) ? e : null;

	public static IEnumerable<GraphEvent> All => ById.Values;

	internal static Value[] Rent() => Buffers.Count > 0 ? Buffers.Pop() : new Value[MostValues];

	/// <summary>
	/// Cleared so that no old values leak into the next event. At most 32 buffers are kept, and
	/// only full-size ones.
	/// </summary>
	internal static void Give(Value[] values)
	{
		Array.Clear(values, 0, values.Length);
		if (Buffers.Count < 32 && values.Length == MostValues)
		{
			Buffers.Push(values);
		}
	}
}
