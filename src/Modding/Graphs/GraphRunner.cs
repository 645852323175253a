using System;
using System.Collections.Generic;
using UnityEngine;

namespace Modding.Graphs;

// Starts runs, stops them, and lets a wait end
public static class GraphRunner
{
    public const int Budget = 10000; // a loop that never waits must not freeze the game: after this many nodes the run is given up and the graph logs why
    public const int MostNested = 16; // a graph that starts another that starts one back, without waiting, would run forever the same way a loop does
    public const int MostCalls = 64; // how deep functions may call one another
    // The clock, as last given to Tick
    public static double Clock { get; private set; }
    internal static double Time => Now != null ? Now() : Clock;

    // A clock of its own to read waits by; Clock when there is none
    public static Func<double> Now;
    public static Action NeedClock;

    // the runs that are waiting for their wait to end
    private static readonly List<Run> Waiting = new();
    private static int _nested;

    // how many runs are waiting
    public static int WaitingRuns => Waiting.Count;
    // the runs whose wait has ended, taken out of Waiting on a tick
    private static readonly List<Run> Due = new();

    // Whether a node's side runs here: the authority's only on the machine that decides the game; the local player's only on one with a local player
    public static bool Allows(NodeSide side) => side switch
    {
        NodeSide.Authority => Net.Authority.Decides,
        NodeSide.Local => Net.Authority.HasLocalPlayer,
        _ => true,
    };

    public static Action<string> Warn = text => Debug.LogWarning(text);

    public static void Tick(double now)
    {
        Clock = now;
        // the waits whose time has come, resumed in the order they were met
        if (Waiting.Count > 0)
        {
            Due.Clear();
            // Walking backward keeps RemoveAt from shifting runs not yet looked at. It also leaves
            // Due in reverse order, which the backward walk below turns back into the order the
            // runs waited in.
            for (int i = Waiting.Count - 1; i >= 0; i--)
                if (Waiting[i].WakeAt <= now) { Due.Add(Waiting[i]); Waiting.RemoveAt(i); }
            // A run of a graph that is no longer live is dropped here: it is out of Waiting and
            // not given back to the pool.
            for (int i = Due.Count - 1; i >= 0; i--) { var run = Due[i]; if (!run.Graph.Live) continue; try { Resume(run); } catch (Exception e) { Debug.LogException(e); } }
            Due.Clear();
        }
        GraphTimers.Tick(now);
    }

    // The world is done with: the runs still waiting and the timers are dropped
    public static void Forget()
    {
        Waiting.Clear();
        Due.Clear();
        _nested = 0;
        GraphTimers.Forget();
    }

    internal static void Wait(Run run)
    {
        Waiting.Add(run);
        // Only the first waiting run asks for a clock.
        if (Waiting.Count == 1) NeedClock?.Invoke();
    }

    internal static void Start(Run run)
    {
        // _nested counts runs started inside another run's turn. Past MostNested the new run is
        // reported and given back unrun.
        if (_nested >= MostNested)
        {
            run.Graph.Problem(null, "events started runs more than " + MostNested + " deep - one graph sets off another without end");
            run.Graph.Give(run);
            return;
        }
        _nested++;
        // The finally lowers the count even when Go throws, so later starts are not refused.
        try { run.Go(); }
        finally { _nested--; }
    }

    private static void Resume(Run run)
    {
        run.Steps = 0; // a run that waited starts its budget again
        if (GraphTrace.On) GraphTrace.Resumed(run);
        Start(run);
    }
}
