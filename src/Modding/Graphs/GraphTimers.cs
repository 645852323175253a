using System;
using System.Collections.Generic;
using System.Globalization;

namespace Modding.Graphs;

/// <summary>
/// Fires periodically, every so many seconds as the listener names.
/// </summary>
public sealed class EveryEvent : GraphEvent
{
	/// <summary>The shortest interval allowed, in seconds.</summary>
	public const double Least = 0.05;

	public EveryEvent(string id)
		: base(id, NodeSide.Everywhere)
	{
		// The interval is decided before the clock is started, so it is a
		// word the Listen node is given and not a pulse.
		KeyPin = "seconds";
		KeyIsNumber = true;
	}

	protected override void Listened(LiveGraph graph, int node, string key)
	{
		var every =
			double.TryParse(key, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
				? seconds
				: 1d;
		GraphTimers.Add(graph, node, Math.Max(Least, every));
	}

	protected override void Unlistened(LiveGraph graph) => GraphTimers.Remove(graph);
}

/// <summary>
/// The timers of every listening periodic event, run from the one clock.
/// </summary>
public static class GraphTimers
{
	private sealed class Timer
	{
		public LiveGraph Graph;
		public int Node;
		public double Every;
		public double Next;
		public int Count;
	}

	private static readonly List<Timer> Timers = new();
	/// <summary>
	/// One buffer shared by every timer. It is never pooled and is overwritten on each fire.
	/// </summary>
	private static readonly Value[] One = new Value[1];

	/// <summary>How many clocks are running.</summary>
	public static int Count => Timers.Count;

	internal static void Add(LiveGraph graph, int node, double every)
	{
		// The clock is only started when the first timer is added.
		if (Timers.Count == 0)
		{
			GraphRunner.NeedClock?.Invoke();
		}

		// The first tick comes one interval after listening starts.
		Timers.Add(new Timer { Graph = graph, Node = node, Every = every, Next = GraphRunner.Time + every });
	}

	/// <summary>
	/// Removes every timer the graph had.
	/// </summary>
	internal static void Remove(LiveGraph graph) => Timers.RemoveAll(t => t.Graph == graph);

	internal static void Forget() => Timers.Clear();

	internal static void Tick(double now)
	{
		for (var i = 0; i < Timers.Count; i++)
		{
			var timer = Timers[i];
			if (timer.Next > now)
			{
				continue;
			}

			// A tick is kept when a frame is late, and dropped when it has
			// been missed by a great deal - no catch-up burst of ticks.
			timer.Next = timer.Next + timer.Every < now ? now + timer.Every : timer.Next + timer.Every;
			// Skipped where graphs don't run, or once the graph has stopped.
			if (!GraphRunner.Allows(NodeSide.Everywhere) || !timer.Graph.Live)
			{
				continue;
			}

			// Counts only ticks that actually fire, starting at 1.
			One[0] = Value.Of(++timer.Count);
			timer.Graph.Fire(timer.Node, One, 1);
		}
	}
}
