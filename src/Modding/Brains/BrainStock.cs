using System;
using System.Collections.Generic;
using System.IO;
using Modding.Graphs;

namespace Modding.Brains
{
    /// <summary>
    /// The stock brain graphs: the decision tree and the functions of the activities,
    /// shipped as files of their own (ModGraphs/Brains) and made into the functions
    /// of the "brain" mod.
    /// </summary>
    public static class BrainStock
    {
        /// <summary>The mod the stock functions belong to, its title, and the folder
        /// the files are read from.</summary>
        public const string Mod = "brain";
        public const string Title = "The brain";
        public const string Folder = "ModGraphs/Brains";

        /// <summary>
        /// Null until LoadFrom; Load then falls back to GraphLibrary.Reader.
        /// </summary>
        private static Func<string, IList<(string Name, string Text)>> _reader;
        private static readonly List<GraphLibrary.Entry> FileList = new List<GraphLibrary.Entry>();
        private static readonly List<string> ProblemList = new List<string>();

        /// <summary>The files read, and the problems met reading them, for the catalogue.</summary>
        public static IReadOnlyList<GraphLibrary.Entry> Files { get { Ensure(); return FileList; } }
        public static IReadOnlyList<string> Problems { get { Ensure(); return ProblemList; } }

        private static bool _loaded;

        /// <summary>Loads the stock graphs once, and again when their functions have gone
        /// since.</summary>
        public static void Ensure()
        {
            // A load that found no files is not retried until Forget or LoadFrom. One that did is
            // reloaded once Decide's function is gone.
            if (_loaded && (FileList.Count == 0 ||
                // the functions withdrawn since the files were read: load them again
                GraphFunctions.Program(NodeCatalog.FunctionId(Mod, "Decide")) != null))
                return;
            Load();
        }

        /// <summary>Forgets what was loaded, so the folder is read afresh next time.</summary>
        public static void Forget()
        {
            _loaded = false;
        }

        /// <summary>Reads the stock graphs from this folder on disk from now on, and
        /// loads them.</summary>
        public static void LoadFrom(string folder)
        {
            // The folder given to the reader is ignored: this folder is read instead. A missing
            // folder gives no files and no problem.
            _reader = _ =>
            {
                var files = new List<(string Name, string Text)>();
                if (Directory.Exists(folder))
                {
                    string[] paths = Directory.GetFiles(folder, "*.graph.json");
                    // Sorted ordinally, so files load in the same order on every file system.
                    Array.Sort(paths, StringComparer.Ordinal);
                    foreach (string path in paths)
                        files.Add((Path.GetFileName(path), File.ReadAllText(path)));
                }
                return files;
            };
            Load();
        }

        private static void Load()
        {
            // Set before anything can fail, so an unreadable folder or a missing reader still
            // counts as loaded and is not reread on every Ensure.
            _loaded = true;
            GraphNodes.Ensure();
            // What the last load made, out again.
            foreach (var previous in FileList)
                if (previous.Graph != null)
                    GraphFunctions.Withdraw(Mod, previous.Graph);
            // Cleared only after the old graphs are withdrawn, which needs the old entries.
            FileList.Clear();
            ProblemList.Clear();

            var read = _reader ?? GraphLibrary.Reader;
            // With no reader at all, nothing loads and no problem is recorded.
            if (read == null)
                return;
            // A folder that cannot be read says so.
            IList<(string Name, string Text)> files;
            try { files = read(Folder); }
            catch (Exception e)
            {
                ProblemList.Add($"{Folder}: {e.Message}");
                return;
            }

            var graphs = new List<(string File, Graph Graph)>();
            foreach (var (file, text) in files)
            {
                string name = Bare(file);
                var problems = new List<string>();
                var graph = GraphFile.Read(text ?? "", problems);
                foreach (string p in problems)
                    ProblemList.Add($"{name}: {p}");
                // An unreadable file leaves its problems listed but gets no entry. Because of
                // this, every entry's Graph is non-null, which Find relies on.
                if (graph == null)
                    continue;
                // Functions without a category are listed under the graph's title, or
                // the file's name.
                foreach (var function in graph.Functions)
                    if (string.IsNullOrEmpty(function.Category))
                        function.Category = string.IsNullOrEmpty(graph.Title) ? name : graph.Title;
                FileList.Add(new GraphLibrary.Entry
                {
                    Name = name, Area = name,
                    Title = string.IsNullOrEmpty(graph.Title) ? name : graph.Title,
                    Text = text,
                    Graph = graph,
                });
                // The name is always given the ".graph.json" suffix again, whatever the file had.
                // For example, "Decide.json" becomes "Decide.graph.json".
                graphs.Add((name + ".graph.json", graph));
            }

            // MakeAll's problems go into the same list, so the log loop below includes them.
            ModGraphs.MakeAll(null, Mod, Title, graphs,
                (file, problem) => ProblemList.Add($"{file}: {problem}"));
            // Seen in the log, not only the catalogue.
            foreach (var warning in ProblemList)
                GraphRunner.Warn?.Invoke($"[Brains] stock graphs: {warning}");
        }

        /// <summary>The file and the function with this id among the stock graphs, or
        /// nulls when it has none.</summary>
        public static (GraphLibrary.Entry File, GraphFunction Function) Find(string functionId)
        {
            Ensure();
            // Ids are compared ordinally and with case.
            foreach (var entry in FileList)
                foreach (var function in entry.Graph.Functions)
                    if (NodeCatalog.FunctionId(Mod, function.Name) == functionId)
                        return (entry, function);
            return (null, null);
        }

        /// <summary>The stock graph's home of a brain part's function: its
        /// StockId, by Find.</summary>
        public static (GraphLibrary.Entry File, GraphFunction Function) Of(BrainPart part)
        {
            return part == null ? (null, null) : Find(part.StockId);
        }

        /// <summary>The file name without the graph-file suffix.</summary>
        private static string Bare(string name)
        {
            // ".graph.json" must be tried before ".json". Otherwise "Decide.graph.json" would
            // become "Decide.graph".
            foreach (var suffix in new[] { ".graph.json", ".graph", ".json" })
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return name.Substring(0, name.Length - suffix.Length);
            return name;
        }
    }
}
