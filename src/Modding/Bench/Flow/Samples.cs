/*
 * Builds one fixed sample graph: seven variables, one per pin kind, thirteen nodes placed by x and
 * y, and nine wires. The two helpers only append to the graph's node and wire lists, so the ids
 * given to Node must match the ids that Wire names.
 */
using Modding.Graphs;
using Newtonsoft.Json.Linq;

namespace Modding.Bench.Flow;

/// <summary>
/// A sample graph that puts every kind of pin on screen at once.
/// </summary>
public static class Samples
{
    /// <summary>
    /// A graph with a variable of every pin kind, a chain of calls and value wires between nodes.
    /// </summary>
    public static Graph EveryKind()
    {
        var g = new Graph { Name = "Sample", Title = "Sample" };
        g.Vars.Add(new GraphVar { Name = "alive", Kind = PinKind.Bool, Value = true });
        g.Vars.Add(new GraphVar { Name = "count", Kind = PinKind.Int, Value = 3 });
        g.Vars.Add(new GraphVar { Name = "speed", Kind = PinKind.Float, Value = 1.5 });
        g.Vars.Add(new GraphVar { Name = "word", Kind = PinKind.Text, Value = "Halt!" });
        // "where" and "tint" are given no Value here, unlike the first four variables.
        g.Vars.Add(new GraphVar { Name = "where", Kind = PinKind.Vector });
        g.Vars.Add(new GraphVar { Name = "tint", Kind = PinKind.Colour });
        // Only this Object variable also sets a Type string.
        g.Vars.Add(new GraphVar { Name = "carter", Kind = PinKind.Object, Type = "Player.Character" });
        // n1 to n3 sit on one row at y = 0 and are chained by their "then" to "in" wires below;
        // the other nodes feed values into them or into the math nodes.
        Node("n1", "event/Graph.Every"                             , 0   , 0, ref g);
        Node("n2", "call/Game.Say"                                 , 300 , 0, ref g);
        Node("n3", "call/Game.PlaySound"                           , 600 , 0, ref g);

        Node("n4", "var/get/carter", 120, 150, ref g);
        Node("n5", "var/get/word"  , 120, 200, ref g);
        Node("n6", "var/get/where" , 420, 200, ref g);
        Node("n7", "var/get/count", 0  , 290, ref g);
        Node("n8", "math/Add"     , 160, 270, ref g);
        Node("n9", "var/get/speed", 0  , 350, ref g);
        Node("n10", "math/Multiply" , 160, 350, ref g);
        Node("n11", "var/get/alive", 380, 290, ref g);
        Node("n12", "var/get/tint" , 380, 340, ref g);
        Node("n13", "math/Select"    , 560, 280, ref g);
        Wire("n1", "then", "n2", "in", ref g);
        Wire("n2", "then", "n3", "in", ref g);
        Wire("n4", "value", "n2", "who", ref g);
        Wire("n5", "value", "n2", "text", ref g);
        Wire("n6", "value", "n3", "at", ref g);
        // n8 and n10 each get only their "a" input wired.
        Wire("n7", "value", "n8", "a", ref g);
        Wire("n9", "value", "n10", "a", ref g);
        Wire("n11", "value", "n13", "condition", ref g);
        Wire("n12", "value", "n13", "a", ref g);
        return g;
    }

    private static void Node(string id, string kind, float x, float y, ref Graph g) =>
        g.Nodes.Add(new GraphNode { Id = id, Node = kind, X = x, Y = y });

    /// <summary>
    /// The arguments are source node, output pin, target node, input pin, in that order.
    /// </summary>
    private static void Wire(string from, string o, string to, string i, ref Graph g) =>
        g.Wires.Add(new Wire { From = from, Out = o, To = to, In = i });
}
