using System;
using System.Collections.Generic;
using System.IO;

namespace Modding.Graphs
{
    /// <summary>
    /// The game's own library of graph scripts and file templates, read through a reader
    /// the host provides.
    /// </summary>
    public static partial class GraphLibrary
    {
        /// <summary>The game's name, for what it counts as its own.</summary>
        public const string Mod = "game";

        /// <summary>The folder the library's script files are loaded from.</summary>
        public const string Folder = "ModGraphs/Library";

        /// <summary>The folder the templates are loaded from.</summary>
        public const string TemplateFolder = "ModGraphs/Templates";

        private static readonly List<Entry> FileList = new();
        private static readonly List<Entry> TemplateList = new();
        private static readonly List<string> ProblemList = new();

        /// <summary>A file's place in the library: its name without its extension, and its text.</summary>
        public sealed class Entry
        {
            /// <summary>The file's name without its extension.</summary>
            public string Name;
            /// <summary>
            /// What the library is offered under: the file's own title when it has one,
            /// its name when it has not.
            /// </summary>
            public string Title;
            /// <summary>The category the file's functions are put under when they name none: the file name as a title.</summary>
            public string Area;
            /// <summary>The file's text.</summary>
            public string Text;
            /// <summary>The graph the text decodes to.</summary>
            public Graph Graph;
            /// <summary>What the graph says of itself: its note, or nothing.</summary>
            public string Summary => Graph?.Note ?? "";
        }

        /// <summary>The library's files loaded.</summary>
        public static IReadOnlyList<Entry> Files { get { Ensure(); return FileList; } }

        /// <summary>The templates loaded.</summary>
        public static IReadOnlyList<Entry> Templates { get { Ensure(); return TemplateList; } }

        /// <summary>What each file could not be made of.</summary>
        public static IReadOnlyList<string> Problems { get { Ensure(); return ProblemList; } }

        /// <summary>
        /// How the files are read: given a folder, the scripts found there, by name and text.
        /// </summary>
        public static Func<string, IList<(string Name, string Text)>> Reader;

        private static bool _loaded;

        /// <summary>Loads the files if they have not been.</summary>
        public static void Ensure() { if (!_loaded) Load(); }

        /// <summary>
        /// Reads the library's files and templates, makes the functions in the files, and
        /// refreshes the game's function nodes in the current book.
        /// </summary>
        public static void Load()
        {
            // Set before any work, so an Ensure reached while loading does not start a second
            // load, and a load that ends early still counts as done.
            _loaded = true;
            // takes the game's functions that the last Load declared off the palette
            foreach (var last in FileList)
                if (last.Graph != null) GraphFunctions.Withdraw(Mod, last.Graph);
            // Cleared only after the withdrawal above, which needs the last load's graphs.
            FileList.Clear();
            TemplateList.Clear();
            ProblemList.Clear();
            // With no reader the library stays empty, and the last load's functions are already
            // withdrawn.
            if (Reader == null) return;
            var parsed = new List<(string Title, Graph Graph)>();
            foreach (var entry in Read(Folder, ProblemList))
            {
                foreach (GraphFunction f in entry.Graph.Functions)
                    if (string.IsNullOrEmpty(f.Category)) f.Category = entry.Area;
                FileList.Add(entry);
                // Reported under name plus ".graph.json" whatever extension the file had, so
                // "spawn.json" shows as "spawn.graph.json".
                parsed.Add((entry.Name + ".graph.json", entry.Graph));
            }
            ModGraphs.MakeAll(null, Mod, "Library", parsed, (file, p) => ProblemList.Add($"{file}: {p}"));
            GraphBook.Book book = GraphBook.Current;
            if (book != null)
                foreach (GraphBook.Entry node in book.Nodes)
                    if (node.Id.StartsWith("fn/game.", StringComparison.Ordinal))
                    {
                        // Book entries with these ids are put again with the fresh description;
                        // one whose id no longer finds a description is left as it was.
                        NodeDef d = NodeCatalog.Find(node.Id, null, null);
                        if (d != null) GraphBook.Put(node, d);
                    }
            // Templates are read and decoded but never made into functions or declared.
            TemplateList.AddRange(Read(TemplateFolder, ProblemList));
            // Problems stay in Problems whether or not a Warn handler is set.
            foreach (string p in ProblemList) GraphRunner.Warn?.Invoke("[Graphs] library: " + p);
        }

        /// <summary>
        /// Forgets that the library has been read, so <see cref="Ensure"/> reads it again
        /// when it is next needed.
        /// </summary>
        public static void Forget() => _loaded = false;

        /// <summary>
        /// Testing: read the library from a folder rather than through the host, the
        /// files in ordinal name order.
        /// </summary>
        public static void LoadFrom(string folder)
        {
            Reader = sub =>
            {
                var found = new List<(string Name, string Text)>();
                // The first path segment is dropped, so "ModGraphs/Library" reads the Library
                // folder under folder. A name with no '/' is used whole, since IndexOf gives -1.
                string dir = Path.Combine(folder, sub.Substring(sub.IndexOf('/') + 1));
                if (Directory.Exists(dir))
                {
                    // Only .graph.json files are found here, though Bare also strips .graph and
                    // .json.
                    string[] files = Directory.GetFiles(dir, "*.graph.json");
                    Array.Sort(files, StringComparer.Ordinal);
                    // Names keep their extension; Read strips it.
                    foreach (string p in files) found.Add((Path.GetFileName(p), File.ReadAllText(p)));
                }
                return found;
            };
            Load();
        }

        /// <summary>
        /// The library file and function a function id stands for; nulls when the id has
        /// no library file behind it.
        /// </summary>
        public static (Entry File, GraphFunction Function) Find(string functionId)
        {
            Ensure();
            // When two files define the same function name, the first in file order wins.
            foreach (var e in FileList)
                foreach (GraphFunction f in e.Graph.Functions)
                    if (NodeCatalog.FunctionId(Mod, f.Name) == functionId)
                        return (e, f);
            return (null, null);
        }

        /// <summary>
        /// One folder's scripts, read and decoded; what could not be read is added to the
        /// problems and left out.
        /// </summary>
        private static List<Entry> Read(string folder, List<string> problems)
        {
            var entries = new List<Entry>();
            IList<(string Name, string Text)> scripts;
            // A reader that throws costs this folder one problem and no entries; the other folder
            // is still read.
            try { scripts = Reader(folder); }
            catch (Exception e) { problems.Add($"{folder}: {e.Message}"); return entries; }
            foreach ((string file, string text) in scripts)
            {
                string name = Bare(file);
                var old = new List<string>();
                // Null text is read as empty. What the read reports is kept, prefixed with the
                // file name, even for a file that decodes.
                Graph g = GraphFile.Read(text ?? "", old);
                foreach (string p in old) problems.Add($"{name}: {p}");
                // A file that decodes to nothing is left out, but its problems are kept.
                if (g == null) continue;

                entries.Add(new Entry { Name = name, Area = Titled(name), Title = TitleOf(g, name), Text = text, Graph = g });
            }
            return entries;
        }

        /// <summary>A file's name without its extension.</summary>
        private static string Bare(string name)
        {
            // ".graph.json" is tried before ".graph" and ".json", so "a.graph.json" becomes "a"
            // rather than "a.graph". Case is ignored.
            foreach (string ext in new[] { ".graph.json", ".graph", ".json" })
                if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return name.Substring(0, name.Length - ext.Length);
            return name;
        }

        /// <summary>A file name as a title, for a file that has no note saying what it is.</summary>
        private static string Titled(string name)
        {
            string spaced = ModRead.Spaced(name.Replace('_', ' ').Replace('-', ' ')).Trim();
            // The first character is made upper case and the rest lower, in the invariant culture.
            // A name that trims to nothing is returned as it was.
            return spaced.Length == 0 ? name : char.ToUpperInvariant(spaced[0]) + spaced.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// What the library offers a file under: the file's own title when its graph says
        /// one, the first line of its topmost note when it has one, and the file name made
        /// presentable otherwise.
        /// </summary>
        private static string TitleOf(Graph g, string name)
        {
            if (!string.IsNullOrEmpty(g.Title)) return g.Title;
            GraphNote first = null;
            // Topmost means the smallest Y; on a tie the earlier note in the list stays.
            foreach (GraphNote n in g.Notes) if (first == null || n.Y < first.Y) first = n;
            if (first != null && !string.IsNullOrWhiteSpace(first.Text))
            {
                string text = first.Text.Trim();
                // Only '\n' ends the line; a '\r' before it is removed by the Trim below.
                int end = text.IndexOf('\n');
                return (end < 0 ? text : text.Substring(0, end)).Trim();
            }
            return Titled(name);
        }
    }
}
