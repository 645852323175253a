#nullable enable
using System;
using System.Collections.Generic;
using static Modding.Mods;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Graphs;

/// <summary>
/// What a node sees of the run it's in. It lives only for the node's own call: every field in here
/// means something else a little later, because the run has moved on under the node.
/// </summary>
public sealed class Step
{
	Run _run = null!;
	Frame _frame = null!;
	CNode _node = null!;

	/// <summary>
	/// Called before each node runs. It resets the asks, so a Loop, Wait or Stop from the node
	/// before never carries over. A value of -1 means not asked, which is not the same as Loop(0)
	/// or Wait(0).
	/// </summary>
	internal void Begin(Run run, Frame frame, CNode node, int entry, int again)
	{
		_run   = run;
		_frame = frame;
		_node  = node;
		Entry  = entry;
		Again  = again;

		LoopAsked = -1;
		WaitAsked = -1;
		StopAsked = false;
	}

	/// <summary>The wire the run arrived on — which input of this node was last pushed into.</summary>
	public int Entry { get; private set; }

	/// <summary>Which wire of this node's output the run is going into.</summary>
	public int Again { get; private set; }

	public string NodeId => _node.Id;

	internal int VarIndex => _node.Var;

	internal CNode Node => _node;

	internal  Value ReadVar(in Value whose)
	{
		return _run.ReadVar(_frame, _node, in whose);
	}

	internal Value ReadVar(VarScope scope, int index, string mod)
	{
		return _run.ReadVar(_frame, scope, index, mod, default(Value));
	}

	internal void WriteVar(in Value whose, in Value v)
	{
		_run.WriteVar(_frame, _node, in whose, in v);
	}

	internal Value[] Vars => _frame.Vars;

	/// <summary>What the node is.</summary>
	public NodeDef Def => _node.Def;

	// The mod the graph came from.
	public Mods.Mod? Mod => _run.Graph.Mod;

	/// <summary>
	/// The mod a run method resolves against: the mod the graph came from, or — inside a function
	/// — the mod the function is declared in, since the caller's graph says nothing about whose
	/// names a body is written with.
	/// </summary>
	public string? ModId => _frame.Function != null ? _frame.Function.Mod : _run.Graph.Mod?.Id;

	public LiveGraph Graph => _run.Graph;

  /// <summary>How many inputs this node has, whatever the picture shows.</summary>
  public int Inputs => _node.In.Length;

  /// <summary>How many ways this node's output goes.</summary>
  public int Ways => _node.Next.Length;

	public Value In(int i) => _run.Pull(_frame, ref _node.In[i]);

	/// <summary>The value of a declared input of the function this body is running for.</summary>
	public Value FunctionInput(int i)
	{
		var f = _frame.Function;

		if (f == null) return Value.Nothing;

		// A function's declared inputs are the outputs of its entry node, so input i is read from
		// the slot of that node's output i.
		var d = f.Program.Nodes[f.Entry];

		if (i < 0 || i >= d.Out.Length) return Value.Nothing;

		return _frame.Slots[d.Out[i]];
	}

	/// <summary>
	/// Whether anything is plugged into this input — for an input the node can read without one.
	/// </summary>
	public bool Wired(int i) => _node.In[i].Node >= 0;

	public bool Bool(int i)
	{
		return In(i).Bool;
	}

	public int Int(int i)
	{
		return In(i).Int;
	}

	public float Float(int i)
	{
		return In(i).Float;
	}

	public string? Text(int i)
	{
		return In(i).Text;
	}

	public Vector3 Vector(int i)
	{
		return In(i).Vector3;
	}

	public Vector2 Vector2(int i)
	{
		return In(i).Vector2;
	}

	public Color Colour(int i)
	{
		return In(i).Colour;
	}

	public List<Value> List(int i)
	{
		return In(i).List;
	}

	public T? Obj<T>(int i) where T : class
	{
		return In(i).As<T>();
	}

	public void Out(int i, in Value v)
	{
		// This only fills the frame's slot for the output. Nodes downstream see it when they pull
		// it.
		_frame.Slots[_node.Out[i]] = v;
	}

	/// <summary>What this one node remembers between one run and the next.</summary>
	public ref Value Scratch => ref _frame.Scratch[_node.Index];

	/// <summary>Remembered for the node's own sake, across the function it is in.</summary>
	public ref Value Memory => ref _frame.Memory[_node.Index];

	// What was asked, gathered after the node returns.
	internal int LoopAsked = -1;

	internal double WaitAsked = -1;

	/// <summary>Run this node's output again this many times before the wire's other end goes on.</summary>
	public void Loop(int count)
	{
		// A negative count becomes 0, so Loop(-3) is an ask for no repeats rather than leaving the
		// ask unset at -1.
		LoopAsked = Math.Max(0, count);
	}

	/// <summary>
	/// Hold the wire's other end for this long; anything not above zero counts as zero.
	/// </summary>
	public void Wait(double seconds)
	{
		// NaN and anything not above zero become 0. Larger values are capped, so Wait(1e300) holds
		// for 10,000,000 seconds.
		WaitAsked = seconds > 0 && !double.IsNaN(seconds) ? Math.Min(seconds, 10_000_000) : 0;
	}

	/// <summary>Stop this run where it is, without finishing what was still to be done.</summary>
	internal bool StopAsked;

	public void Stop()
	{
		StopAsked = true;
	}

	/// <summary>Say something went wrong with this node.</summary>
	public void Problem(string text)
	{
		_run.Graph.Problem(_node.Id, text);
	}

	/// <summary>Leave a trace of something that happened — does nothing unless one was asked for.</summary>
	public void Wrote(string text)
	{
		if (GraphTrace.On) GraphTrace.Wrote(_run, _frame, _node, text);
	}

	/// <summary>Charge a finite loop or an output that repeats, so neither runs on forever.</summary>
	public void Spend(int steps)
	{
		_run.Steps += steps;

		// The count belongs to the run and is shared by every node in it. For example, with 9995
		// already spent, Spend(10) throws.
		if (_run.Steps > 10000) throw new BudgetSpent();
	}
}
