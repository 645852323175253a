using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs
{

/// <summary>
/// The node kits ModGraphs ships, and the way to add a kit: build the list, call
/// <see cref="Provide"/>, and the catalog holds these nodes.
/// </summary>
public static class GraphNodes
{
    /// <summary>What runs a node, by its id - read through <see cref="Run"/>.</summary>
    internal static readonly System.Collections.Generic.Dictionary<string, NodeRun> Runs
        = new System.Collections.Generic.Dictionary<string, NodeRun>(System.StringComparer.Ordinal);

    /// <summary>
    /// Set before any kit is provided, so an Ensure reached again while the kits are being added
    /// returns at once instead of adding them twice.
    /// </summary>
    private static bool _given;

    /// <summary>
    /// Adds a node kit to the catalog. The kit is handed the collection the catalog fills.
    /// </summary>
    public static void Provide(System.Action<NodeKit> fill)
    {
        // A null kit is ignored. Each call wraps the collection the catalog hands over in a new
        // NodeKit.
        if (fill != null) NodeCatalog.Provide(delegate(System.Collections.Generic.ICollection<NodeDef> made) { fill(new NodeKit(made)); });
    }

    /// <summary>The shipped kits, into the actual catalog; once.</summary>
    public static void Ensure()
    {
        if (_given) return;
        _given = true;
        Provide(BuiltInNodes.Flow);
        Provide(BuiltInNodes.Maths);
        Provide(BuiltInNodes.Texts);
        Provide(BuiltInNodes.Lists);
        Provide(BuiltInNodes.Maps);
        Provide(BuiltInNodes.Graphs);          // sub-graph + the call out to another mod
        Provide(GraphNet.Nodes);               // the call out to another machine
        Provide(GameNodes.Hand);
        Provide(GearNodes.Hand);
        Provide(IndoorNodes.Hand);
        Provide(Modding.Brains.BrainNodes.Hand);   // brain.* - drives a brain by graph
        // The generated kits are provided after every hand-written kit, in the order Generated
        // lists them.
        System.Collections.Generic.List<System.Action<NodeKit>> more = new System.Collections.Generic.List<System.Action<NodeKit>>();
        Generated(more);                       // the bridge to the game's own nodes
        foreach (System.Action<NodeKit> one in more) Provide(one);
        NodeCatalog.TypeFits = GraphTypes.Fits;
    }

    /// <summary>
    /// What runs the node with this id, or null if nothing is registered for it.
    /// </summary>
    public static NodeRun Run(string id)
    {
        Ensure();
        NodeCatalog.Find(id);
        NodeRun r;
        // TryGetValue throws on a null key, so a null id is answered with null here instead.
        return id != null && Runs.TryGetValue(id, out r) ? r : null;
    }

    /// <summary>
    /// The bridge to the game's own nodes: the generated binding kits, in order.
    /// </summary>
    private static void Generated(List<System.Action<NodeKit>> into)
    {
        into.Add(GameBindings.Types);
        into.Add(GameBindings.Events0);
        into.Add(GameBindings.Nodes0);
        into.Add(GameBindings.Nodes1);
        into.Add(GameBindings.Nodes2);
        into.Add(GameBindings.Nodes3);
        into.Add(GameBindings.Nodes4);
        into.Add(GameBindings.Nodes5);
        into.Add(GameBindings.Nodes6);
        into.Add(GameBindings.Nodes7);
        into.Add(GameBindings.Nodes8);
        into.Add(GameBindings.Nodes9);
        into.Add(GameBindings.Nodes10);
        into.Add(GameBindings.Nodes11);
        into.Add(GameBindings.Nodes12);
        into.Add(GameBindings.Nodes13);
        into.Add(GameBindings.Nodes14);
        into.Add(GameBindings.Nodes15);
        into.Add(GameBindings.Nodes16);
        into.Add(GameBindings.Nodes17);
        into.Add(GameBindings.Nodes18);
        into.Add(GameBindings.Nodes19);
        into.Add(GameBindings.Nodes20);
        into.Add(GameBindings.Nodes21);
        into.Add(GameBindings.Nodes22);
        into.Add(GameBindings.Nodes23);
        into.Add(GameBindings.Nodes24);
        into.Add(GameBindings.Nodes25);
        into.Add(GameBindings.Nodes26);
        into.Add(GameBindings.Nodes27);
        into.Add(GameBindings.Nodes28);
        into.Add(GameBindings.Nodes29);
        into.Add(GameBindings.Nodes30);
        into.Add(GameBindings.Nodes31);
    }

    // ===== building blocks (used by the modules) =====
    public static PinDef ExecIn(string name = "in", string title = null)  { return new PinDef { Name = name, Title = title, Kind = PinKind.Exec }; }
    public static PinDef ExecOut(string name = "then", string title = null) { return new PinDef { Name = name, Title = title, Kind = PinKind.Exec, Out = true }; }

    /// <param name="given">A float[] becomes a JArray, a JToken stays as it is, anything else becomes a JValue.</param>
    public static PinDef In(string name, PinKind kind, object given = null, string type = null, string tip = null, string title = null)
        => new PinDef { Name = name, Kind = kind, Type = type, Tip = tip, Title = title, Default = Given(given) };

    /// <summary>
    /// The float[] test comes first. A JToken, a JArray included, is returned as the same instance,
    /// not copied.
    /// </summary>
    private static JToken Given(object given)
    {
        if (given == null) return null;
        float[] v = given as float[];
        if (v != null) return new JArray(v);
        JToken t = given as JToken;
        return t != null ? t : new JValue(given);
    }
    public static PinDef Out(string name, PinKind kind, string type = null, string tip = null, string title = null)
        => new PinDef { Name = name, Kind = kind, Type = type, Tip = tip, Title = title, Out = true };
    public static PinDef Choice(string name, string[] choices, string given = null, string type = null, string tip = null)
        => new PinDef { Name = name, Kind = PinKind.Enum, Choices = choices, Type = type, Tip = tip, Default = given == null ? null : new JValue(given) };

    /// <summary>
    /// The pins array is kept, not copied. GraphBook.Put later writes book pins into its slots.
    /// </summary>
    public static NodeDef Def(string id, string title, string category, NodeRole role, NodeSide side, bool simple, string tip, params PinDef[] pins)
        => new NodeDef { Id = id, Title = title, Category = category, Role = role, Side = side, Simple = simple, Tip = tip, Pins = pins };

    /// <summary>Action node: exec-in first, then the pins, with exec-out right after the inputs.</summary>
    public static NodeDef Act(string id, string title, string category, NodeSide side, bool simple, string tip, params PinDef[] pins)
    {
        var all = new List<PinDef> { ExecIn() };
        all.AddRange(pins);
        // Exec-out goes at 1 + the number of inputs. That is right after the inputs only when
        // every input comes before every output in pins. Inputs a, b and output r give in, a, b,
        // then, r. Given r, a instead, the result is in, r, then, a.
        all.Insert(System.Math.Min(all.Count, 1 + CountIn(pins)), ExecOut());
        return Def(id, title, category, NodeRole.Action, side, simple, tip, all.ToArray());
    }
    /// <summary>
    /// No exec pins are added. The pins are used as given, and the node fits every side.
    /// </summary>
    public static NodeDef Pure(string id, string title, string category, bool simple, string tip, params PinDef[] pins)
        => Def(id, title, category, NodeRole.Pure, NodeSide.Everywhere, simple, tip, pins);
    public static NodeDef Event(string id, string title, string category, NodeSide side, bool simple, string tip, params PinDef[] pins)
    {   // the inputs, then exec-out, then the outputs at the end
        // There is no exec-in. Inputs and outputs each keep their own relative order, whatever
        // order they were given in.
        var all = new List<PinDef>();
        foreach (var p in pins) if (!p.Out) all.Add(p);
        all.Add(ExecOut());
        foreach (var p in pins) if (p.Out) all.Add(p);
        return Def(id, title, category, NodeRole.Event, side, simple, tip, all.ToArray());
    }
    private static int CountIn(PinDef[] pins) { int n = 0; foreach (var p in pins) if (!p.Out) n++; return n; }
}
}
