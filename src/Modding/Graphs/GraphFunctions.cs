using System.Collections.Generic;
using System.Linq;
using MyBox;

namespace Modding.Graphs
{
    /// <summary>
    /// The functions the game and its mods have made available to graphs.
    /// 
    /// A function's node is put on the palette, keyed by its id, and its program is made
    /// and checked before anything tries to call one, so a mistake in a file surfaces at
    /// load rather than in play.
    /// </summary>
    public static class GraphFunctions
    {

        /// <summary>
        /// Ordinal keys: ids match only when equal character for character, case included.
        /// </summary>
        private static readonly Dictionary<string, FunctionProgram> Made = new(System.StringComparer.Ordinal);

        /// <summary>The program a function id stands for, if one exists; edits replace programs.</summary>
        public static FunctionProgram Program(string id) => id != null && Made.TryGetValue(id, out var p) ? p : null;

        /// <summary>How many functions are available; mods adding some move it.</summary>
        public static int Count => Made.Count;

        /// <summary>Puts a graph's functions on the palette, keyed by the mod that has them.</summary>
        public static void Declare(string mod, string modTitle, Graph g)
        {
            // A null mod counts as the empty one here, as in Withdraw and Make, so the ids all
            // three build agree.
            foreach (GraphFunction f in g.Functions)
                NodeCatalog.AddFunction(mod ?? "", NodeCatalog.ForFunction(mod ?? "", f, modTitle));
        }

        /// <summary>Takes a graph's functions off the palette and forgets their programs.</summary>
        public static void Withdraw(string mod, Graph g)
        {
            foreach (GraphFunction f in g.Functions)
            {
                string id = NodeCatalog.FunctionId(mod ?? "", f.Name);
                NodeCatalog.ForgetFunction(id);
                // From here on Program returns null for this id.
                Made.Remove(id);
            }
        }

        /// <summary>
        /// Makes each function's program, reporting what will not make rather than
        /// letting it fail later.
        /// </summary>
        public static bool Make(string mod, Graph g, List<string> problems, out List<FunctionProgram> made)
        {
            made = new();
            // Success means this call added no problems; ones already in the list don't count
            // against it.
            int before = problems.Count;
            foreach (GraphFunction f in g.Functions)
            {
                var program = GraphProgram.Make(f.Body, problems, mod, f);
                // A function whose program can't be made is left out of made.
                if (program == null) continue;
                var start = new Value[f.Body.Vars.Count];
                for (int i = 0; i < start.Length; i++)
                    if (!Value.Start(f.Body.Vars[i].Value, f.Body.Vars[i].Kind, out start[i]))
                        problems.Add($"{f.Name}: variable \"{f.Body.Vars[i].Name}\" can't start as {f.Body.Vars[i].Value}");
                // Added even when a variable failed to start; only the false result reports that.
                made.Add(new FunctionProgram(mod ?? "", f, program, start));
            }
            return problems.Count == before;
        }

        /// <summary>Stands the functions made; calls from now on run them.</summary>
        public static void Keep(IEnumerable<FunctionProgram> made)
        {
            // A program whose id is already kept replaces the older one.
            foreach (FunctionProgram p in made) Made[p.Id] = p;
        }

        /// <summary>
        /// Forgets every function that has been made, so a clean boot starts from the
        /// sources alone rather than from whatever a previous boot made.
        /// </summary>
        public static void Forget()
        {
            Made.Clear();
            NodeCatalog.ForgetFunctions(null);
        }
    }
}
