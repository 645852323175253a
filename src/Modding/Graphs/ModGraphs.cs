/*
 * Builds and runs the graph machines a mod declares, and resets every graph-related registry when
 * they are forgotten. Load reads the manifest's "graphs" files and passes their texts to MakeAll.
 * MakeAll parses the texts, declares all graphs' functions, then builds the graphs in passes.
 * After each failed pass it withdraws the graphs that failed, until one pass succeeds; only then
 * are the emitted functions kept. Machines from Load are started and held in Live until Forget
 * stops them and clears the runner, library, function, media, save and variable stores. Catalog
 * and WriteCatalog export the node catalog as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static Modding.Mods;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs
{
    /// <summary>The machines every loaded mod has set on: built when the mod loads, all stopped when they are forgotten.</summary>
    public static class ModGraphs
    {
        public const string CatalogFile = "nodes.json";

        /// <summary>
        /// Only Load adds to Live; machines returned by Make or MakeAll are not tracked or started
        /// here.
        /// </summary>
        public static IReadOnlyList<LiveGraph> Loaded => Live;
        private static readonly List<LiveGraph> Live = new List<LiveGraph>();

        /// <summary>The manifest's "graphs" list: the files under the mod's folder of machines to build and start.</summary>
        public static void Load(Mod mod, JObject manifest)
        {
            // A missing manifest, a missing "graphs" key or a JSON null all mean the mod has no
            // graphs, and no problem is reported.
            JToken list = manifest?["graphs"];
            if (list == null || list.Type == JTokenType.Null) return;
            if (list is not JArray files)
            {
                mod.Problems.Add("\"graphs\" must be a list of files [ \"graphs/x.graph.json\" ]");

                return;
            }

            GraphLibrary.Ensure();
            List<(string file, string text)> texts = new List<(string, string)>();

            for (int i = 0; i < files.Count; i++)
            {
                // A non-string entry is reported by its 1-based position (the third entry gives
                // "graphs #3"), and the remaining entries are still read.
                if (files[i].Type != JTokenType.String)
                {
                    mod.Problems.Add($"graphs #{i + 1}: every entry of \"graphs\" is a file of the mod: \"graphs/x.graph.json\"");

                    continue;
                }

                // Backslashes become forward slashes, so paths written either way resolve the same
                // and appear the same in messages.
                string file = ((string)files[i]).Replace('\\', '/');
                // A file that cannot be read is reported and skipped. A ModProblem gives its
                // message alone, any other exception gives its type name too, and the other files
                // still load.
                try { texts.Add((file, File.ReadAllText(mod.File(file)))); }
                catch (ModProblem p) { mod.Problems.Add($"{file}: {p.Message}"); }
                catch (Exception e) { mod.Problems.Add($"{file}: {e.GetType().Name} {e.Message}"); }
            }

            // All files go through one MakeAll, so they share the withdrawal passes. Each built
            // machine is recorded in Live and then started, in the order returned.
            foreach (LiveGraph graph in MakeAll(mod, texts, (file, problem) => mod.Problems.Add($"{file}: {problem}")))
            {
                Live.Add(graph);
                graph.Start();
            }
        }

        /// <summary>One machine from a file's text; null when it cannot be built, its problems said.</summary>
        public static LiveGraph Make(Mod mod, string file, string text, List<string> problems)
        {
            // Problems go to the caller's list without the file name; with one input, the first
            // machine is the only one possible.
            List<LiveGraph> made = MakeAll(mod, new[] { (file, text) }, (_, p) => problems.Add(p));

            return made.Count > 0 ? made[0] : null;
        }

        /// <summary>Reads the files and builds the machines of those that read without a problem.</summary>
        public static List<LiveGraph> MakeAll(Mod mod, IList<(string file, string text)> files, Action<string, string> told)
        {
            List<(string file, Graph graph)> parsed = new List<(string, Graph)>();
            foreach ((string file, string text) in files)
            {
                List<string> problems = new List<string>();
                Graph graph = GraphFile.Read(text, problems);
                foreach (string p in problems) told(file, p);
                // A graph is dropped if Read reported any problem, even when it still returned a
                // graph.
                if (graph != null && problems.Count == 0) parsed.Add((file, graph));
            }

            return MakeAll(mod, mod?.Id, mod?.Title, parsed, told);
        }

        /// <summary>Builds the machines of the graphs.</summary>
        /// <remarks>Every graph's functions are declared first. A graph that fails to build is withdrawn from its library, its problems said, and the rest built again, until every graph left builds; then their functions are kept.</remarks>
        public static List<LiveGraph> MakeAll(Mod mod, string id, string title,
            IList<(string file, Graph graph)> graphs, Action<string, string> told)
        {
            // A copy, so removing failed graphs never changes the caller's list.
            List<(string file, Graph graph)> rest = new List<(string, Graph)>(graphs);
            foreach ((string _, Graph graph) in rest)
                GraphFunctions.Declare(id, title, graph);

            while (true)
            {
                List<LiveGraph> ok = new List<LiveGraph>();
                List<FunctionProgram> functions = new List<FunctionProgram>();
                List<(string file, Graph graph, List<string> problems)> lost =
                    new List<(string, Graph, List<string>)>();
                foreach ((string file, Graph graph) in rest)
                {
                    List<string> problems = new List<string>();
                    // The graph's functions are made first, and MakeOne runs only when that
                    // succeeds; emitted functions are collected only for graphs that also built.
                    LiveGraph made = GraphFunctions.Make(id, graph, problems, out List<FunctionProgram> emitted)
                        ? MakeOne(mod, file, graph, problems) : null;
                    if (made == null) lost.Add((file, graph, problems));
                    else
                    {
                        ok.Add(made);
                        functions.AddRange(emitted);
                    }
                }

                // Functions are kept only after a pass in which every remaining graph built, so a
                // withdrawn graph's functions are never kept. For example, with A, B and C, if B
                // fails, B's problems are told and B is withdrawn; if C now fails, a third pass
                // builds A alone. Each failed pass removes at least one graph, so the loop ends,
                // returning an empty list at worst.
                if (lost.Count == 0)
                {
                    GraphFunctions.Keep(functions);

                    return ok;
                }

                foreach ((string file, Graph graph, List<string> problems) in lost)
                {
                    foreach (string p in problems) told(file, p);
                    GraphFunctions.Withdraw(id, graph);
                    rest.RemoveAll(x => x.graph == graph);
                }
            }
        }

        private static LiveGraph MakeOne(Mod mod, string file, Graph graph, List<string> problems)
        {
            // Only problems added after this count mean failure; the list may already hold entries
            // from GraphFunctions.Make.
            int was = problems.Count;
            GraphProgram program = GraphProgram.Make(graph, problems, mod?.Id, null);
            if (program == null) return null;
            // The mod's files its nodes' values point at (in the graph and its functions) are loaded before
            // the machine is made; a file that won't load is the machine's problem.
            if (mod != null)
            {
                // The graph's own nodes get an empty prefix, and each function body's nodes get
                // the function name and a slash, so a failure reads "Name/node.key: why".
                List<(string prefix, Graph on)> places = new List<(string, Graph)> { ("", graph) };
                foreach (GraphFunction step in graph.Functions)
                    places.Add((step.Name + "/", step.Body));

                foreach ((string prefix, Graph on) in places)
                    foreach (GraphNode node in on.Nodes)
                        foreach (KeyValuePair<string, JToken> value in node.Values)
                            if (value.Value?.Type == JTokenType.String && GraphMedia.IsFile((string)value.Value)
                                && !GraphMedia.Load(mod, (string)value.Value, out string why))
                                problems.Add($"{prefix}{node.Id}.{value.Key}: {why}");
            }

            if (problems.Count > was) return null;
            LiveGraph made = new LiveGraph(mod, file, program, problems);
            // The LiveGraph constructor may add problems of its own; the machine is then
            // discarded.
            if (problems.Count > was) return null;
            // The machine's lookups go through GraphEngine, scoped to this mod.
            made.Find = addr => GraphEngine.Find(mod, addr);

            return made;
        }

        /// <summary>Every machine stopped, nothing left behind or ringing (game end, rebuild).</summary>
        public static void Forget()
        {
            // Machines are stopped before the stores they may use are cleared.
            foreach (LiveGraph graph in Live) graph.Stop();
            Live.Clear();
            GraphRunner.Forget();
            GraphInstances.Forget();
            GraphMedia.Forget();
            GraphSaves.Forget();
            GraphFunctions.Forget();
            GraphLibrary.Forget();
            GraphTrace.Forget();
            ModVars.Forget();
            ThingVars.Forget();
        }

        /// <summary>
        /// The game's node catalog in machine form: every node with its pins, sorted by id, the categories and
        /// the families with their variants.
        /// </summary>
        public static JObject Catalog()
        {
            // Node definitions and the library are readied first, so the catalog lists every node.
            GraphNodes.Ensure();
            GraphLibrary.Ensure();
            JArray nodes = new JArray();
            List<NodeDef> list = new List<NodeDef>(NodeCatalog.NodesFor(null));
            // Ordinal sorting by id makes the output order stable, whatever order nodes were
            // registered in.
            list.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));

            foreach (NodeDef def in list)
            {
                JArray pins = new JArray();
                foreach (PinDef p in def.Pins)
                {
                    // Optional fields are written only when set, so a missing key means unset; the
                    // default is copied with DeepClone rather than moved out of its definition.
                    JObject pj = new JObject { ["name"] = p.Name, ["kind"] = p.Kind.ToString(), ["out"] = p.Out };
                    if (!string.IsNullOrEmpty(p.Title)) pj["title"] = p.Title;
                    if (!string.IsNullOrEmpty(p.Type)) pj["type"] = p.Type;
                    if (p.Default != null) pj["default"] = p.Default.DeepClone();
                    if (p.Choices != null) pj["choices"] = new JArray(p.Choices);
                    if (!string.IsNullOrEmpty(p.Tip)) pj["tip"] = p.Tip;
                    if (p.Group != null) pj["group"] = p.Group;
                    pins.Add(pj);
                }

                // A null category is written as an empty string.
                JObject node = new JObject { ["id"] = def.Id, ["title"] = def.Title, ["category"] = def.Category ?? "",
                    ["role"] = def.Role.ToString(), ["side"] = def.Side.ToString(), ["simple"] = def.Simple };
                if (!string.IsNullOrEmpty(def.Tip)) node["tip"] = def.Tip;
                if (def.Keywords != null && def.Keywords.Length > 0) node["keywords"] = new JArray(def.Keywords);
                // Order is written only for nodes that are in the book.
                if (def.InBook) { node["book"] = true; node["order"] = def.Order; }
                if (def.Advanced) node["advanced"] = true;
                if (!string.IsNullOrEmpty(def.Example)) node["example"] = def.Example;
                if (def.Family != null) { node["family"] = def.Family; node["variant"] = def.Variant; }
                if (def.Grows != null) node["grows"] = def.Grows;
                if (def.Compact != null) node["compact"] = def.Compact;
                node["pins"] = pins;
                nodes.Add(node);
            }

            JArray categories = new JArray();
            foreach (NodeCategory c in NodeCatalog.Categories)
            {
                JObject cj = new JObject { ["path"] = c.Path, ["title"] = c.Title, ["order"] = c.Order };
                if (!string.IsNullOrEmpty(c.About)) cj["about"] = c.About;
                if (c.Advanced) cj["advanced"] = true;
                categories.Add(cj);
            }

            JArray families = new JArray();
            foreach (NodeFamily family in NodeCatalog.Families)
            {
                JArray variants = new JArray();
                foreach (NodeVariant v in family.Variants)
                    variants.Add(new JObject { ["id"] = v.Id, ["label"] = v.Label });
                families.Add(new JObject { ["key"] = family.Key, ["title"] = family.Title, ["category"] = family.Category ?? "",
                    ["about"] = family.About ?? "", ["variants"] = variants });
            }

            // count is the number of nodes written into the array.
            return new JObject { ["graph"] = 1, ["format"] = 4,
                ["count"] = nodes.Count, ["categories"] = categories, ["families"] = families, ["nodes"] = nodes };
        }

        /// <summary>Writes the catalog into a folder: <see cref="CatalogFile"/>, pretty-printed; the node count said.</summary>
        public static string WriteCatalog(string folder)
        {
            JObject catalog = Catalog();
            // The folder is created if missing, and an existing catalog file is overwritten.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, CatalogFile), catalog.ToString(Formatting.Indented));

            return $"{(int)catalog["count"]} graph nodes";
        }
    }
}
