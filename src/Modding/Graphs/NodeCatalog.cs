using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Graphs
{
    /// What the builder lets a node BE. A node is not a string of code: it is this, and the code is made
    /// from the picture. Built-ins are nodes like any other.
    public static class NodeCatalog
    {

        // the old code's way out. A mod's node CAN say it sits in the game's code
        public const string GameCode = "Game code (advanced)"; public const string LibraryMod = "game";
        /// the categories the mod ships, in the order it ships them - plus the built-in ones the node
        /// list makes, which no mod asked for
        static List<NodeCategory> _categories;

        static readonly HashSet<string> Hidden = new HashSet<string>(StringComparer.Ordinal);
        /// a node the builder would have KEPT - one the mod once had - and no longer carries
        public static void Dropped(string id)
        {
            if (id != null) Hidden.Add(id);
        }
        /// a catalog node the mod once SHIPPED and no longer does: the builder will not keep it, and
        /// says why, instead of keeping something the mod never said it would
        public static bool WasHidden(string id) { Fill(); return id != null && Hidden.Contains(id); }
        /// <summary>
        /// Fill runs first because a refill clears _categories, so the tree is rebuilt whenever the
        /// node list has changed.
        /// </summary>
        public static IReadOnlyList<NodeCategory> Categories { get { Fill(); return _categories ?? (_categories = MakeCategories()); } }

        // every level of every path gets a category: the tree you see IS the sorting
        static List<NodeCategory> MakeCategories()
        {
            var byPath = new Dictionary<string, NodeCategory>(StringComparer.Ordinal);
            void Path(string path)
            {
                if (string.IsNullOrEmpty(path)) return;
                // Every prefix gets a category: "A/B/C" yields "A", "A/B" and "A/B/C". The turn
                // with no '/' left takes the whole path and stops.
                for (int cut = path.IndexOf('/'); ; cut = path.IndexOf('/', cut + 1))
                {
                    string p = cut < 0 ? path : path.Substring(0, cut);
                    if (!byPath.ContainsKey(p))
                    {
                        // Anything under the game-code path is marked advanced and given order
                        // 100000, after the 10000 the rest get, so it sorts last.
                        bool hard = p.StartsWith(GameCode, StringComparison.Ordinal);
                        byPath[p] = new NodeCategory
                        {
                            Path = p, Title = p.Substring(p.LastIndexOf('/') + 1),
                            Order = hard ? 100000 : 10000, Advanced = hard,
                            About = p == GameCode ? "Everything else in the game's code, by where it is in the game. Not checked by hand: read the tips." : "",
                        };
                    }
                    if (cut < 0) break;
                }
            }
            var book = GraphBook.Current;
            // The book's own categories go in first, so Path's ContainsKey check leaves their
            // title, about and order as the book wrote them.
            if (book != null) foreach (var c in book.Categories) byPath[c.Path] = new NodeCategory { Path = c.Path, Title = c.Title, About = c.About, Order = c.Order };
            foreach (var def in All) Path(def.Category);
            foreach (var fn in Functions.Values) Path(fn.Item2.Category);
            var list = new List<NodeCategory>(byPath.Values);
            list.Sort((a, b) => Compare(a.Path, b.Path, byPath));
            return list;
        }
        /// <summary>
        /// Compares paths segment by segment. At the first segment that differs, the Order of each
        /// side's category at that depth decides, then its Title ignoring case. For example, "A/x"
        /// against "A/y/z" is settled by the categories "A/x" and "A/y". A path that is a prefix of
        /// the other sorts first, so a parent comes before its children. A prefix with no category
        /// counts as order 10000.
        /// </summary>
        static int Compare(string a, string b, Dictionary<string, NodeCategory> byPath)
        {
            var A = a.Split('/'); var B = b.Split('/');
            for (int i = 0; i < Math.Min(A.Length, B.Length); i++)
            {
                if (A[i] == B[i]) continue;
                byPath.TryGetValue(string.Join("/", A, 0, i + 1), out var ca); byPath.TryGetValue(string.Join("/", B, 0, i + 1), out var cb);
                int oa = ca != null ? ca.Order : 10000, ob = cb != null ? cb.Order : 10000;
                if (oa != ob) return oa.CompareTo(ob);
                return string.Compare(ca?.Title ?? A[i], cb?.Title ?? B[i], StringComparison.OrdinalIgnoreCase);
            }
            return A.Length.CompareTo(B.Length);
        }
        static readonly List<Action<ICollection<NodeDef>>> Providers = new List<Action<ICollection<NodeDef>>>();
        public static void Provide(Action<ICollection<NodeDef>> provider)
        { if (provider != null && !Providers.Contains(provider)) { Providers.Add(provider); _filled = false; } }

        // mods only change at boot, and a catalog yanked or flipped between nodes cost more than it saved
        public static void Forget()
        { ById.Clear(); All.Clear(); _filled = false; Forgot(); }

        /// <summary>
        /// Providers, functions and aliases survive. Hidden is cleared, so ids passed to Dropped
        /// are lost on Forget.
        /// </summary>
        static void Forgot() { FamilyList.Clear(); FamilyById.Clear(); ForgetBook(); }
        static bool _filled;

        // what the mod's book says about the nodes: what to hide, how each one reads, which families they form
        static void Filled()
        {
            // rebuilt from the books: the sorting re-reads THEM
            _categories = null;
            var book = GraphBook.Current;
            if (book != null) foreach (var id in book.Hide)
                    if (ById.TryGetValue(id, out var hidden)) { ById.Remove(id); All.Remove(hidden); Hidden.Add(id); }
            foreach (var n in All)
                if (n.Category != null && n.Category.StartsWith(GameCode, StringComparison.Ordinal)) n.Advanced = true;
            if (book == null) return;
            foreach (var entry in book.Nodes) if (ById.TryGetValue(entry.Id, out var def)) GraphBook.Put(entry, def);
            foreach (var f in book.Families) AddFamily(new NodeFamily { Key = f.Key, Title = f.Title, Category = f.Category, About = f.About, Order = f.Order, Variants = f.Variants });
        }
        public static void Add(NodeDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.Id)) return;
            // The same id replaces the old def, and the new one goes to the end of All.
            if (ById.TryGetValue(def.Id, out var old)) All.Remove(old);
            ById[def.Id] = def; All.Add(def);
        }
        /// every node, once the providers have been asked
        public static IReadOnlyList<NodeDef> Nodes { get { Fill(); return All; } }

        public const string VarGet = "var/get/", VarSet = "var/set/", Fn = "fn/", FnIn = "fn/in", FnOut = "fn/out"; static readonly Dictionary<string, (string, NodeDef)> Functions = new Dictionary<string, (string, NodeDef)>(StringComparer.Ordinal);
        public const string VarOp = "var/op/", Reroute = "flow/Reroute";
        static readonly List<NodeFamily> FamilyList = new List<NodeFamily>();
        static readonly Dictionary<string, NodeFamily> FamilyById = new Dictionary<string, NodeFamily>(StringComparer.Ordinal);       // every node's family
        /// the nodes and the functions a mod may reach: its OWN, the libraries', and those Sees allows
        public static IEnumerable<NodeDef> NodesFor(string mod)
        {
            foreach (var n in Nodes) yield return n;
            foreach (var f in Functions.Values) if (mod == null || f.Item1 == LibraryMod || Sees(mod, f.Item1)) yield return f.Item2;
        }
        public static NodeDef Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Fill();
            return ById.TryGetValue(id, out var n) ? n : null;
        }

        /// whether a mod may use another mod's functions. Set before anything is loaded or checked.
        public static Func<string, string, bool> Sees = (mod, other) => string.Equals(mod, other, StringComparison.Ordinal);
        /// whether a typed pin's type fits the one it is wired to
        public static Func<string, string, bool> TypeFits = (from, to) => string.IsNullOrEmpty(to) || from == to;
        public static NodeDef Find(string id, Graph graph) => Find(id, graph, null);

        public static NodeDef Find(string id, Graph graph, string mod)
        {
            var n = Find(id);
            if (n != null || id == null) return n;
            if (Functions.TryGetValue(id, out var fn))
                return fn.Item1 != LibraryMod && mod != null && !Sees(mod, fn.Item1) ? null : fn.Item2;
            if (graph == null) return null;
            if (id.StartsWith(VarOp, StringComparison.Ordinal))
            { // set, add or remove on a variable the graph holds
                // For "var/op/add/score" the '/' after the prefix sits at 10, so op is "add" and
                // the variable is "score". Only that first '/' is cut; the rest is the name.
                int cut = id.IndexOf('/', VarOp.Length);
                var held = cut > 0 ? graph.Var(id.Substring(cut + 1)) : null;
                string op = cut > 0 ? id.Substring(VarOp.Length, cut - VarOp.Length) : null;
                return held != null && Array.IndexOf(VarOps.For(held.Kind), op) >= 0 ? ForVarOp(held, op) : null;
            }
            bool set = id.StartsWith(VarSet, StringComparison.Ordinal);
            if (set || id.StartsWith(VarGet, StringComparison.Ordinal))
            {
                var v = graph.Var(id.Substring(set ? VarSet.Length : VarGet.Length));
                return v == null ? null : ForVar(v, set);
            }
            if (!id.StartsWith(Fn, StringComparison.Ordinal)) return null;
            // start/return, only inside a function's own graph
            if (graph.Function != null) { if (id == FnIn || id == FnOut) return id == FnIn ? ForEntry(graph.Function) : ForReturn(graph.Function); }
            // Looked up on the graph's Top when set, else on the graph itself, and matched on the
            // id FunctionId builds. A null mod counts as "".
            foreach (var f in (graph.Top ?? graph).Functions) if (id == FunctionId(mod ?? "", f.Name)) return ForFunction(mod ?? "", f, null);
            return null;
        }
        /// the node you place is ALWAYS "fn/<mod>.<name>" - so Find, ModOf, FamilyOf and the
        /// authoring tool all agree on one id
        public static string FunctionId(string mod, string name) => ($"{Fn}{mod}.{name}");
        /// <summary>
        /// Keyed by the def's own id, not rebuilt from mod and name. A null mod is stored as "",
        /// and a second def with the same id replaces the first.
        /// </summary>
        public static void AddFunction(string mod, NodeDef def) { if (def != null && !string.IsNullOrEmpty(def.Id)) Functions[def.Id] = (mod ?? "", def); }
        public static void ForgetFunction(string id) { if (id != null) Functions.Remove(id); }
        public static void ForgetFunctions(string mod = null)    // all, when it holds none
        {
            if (mod == null) { Functions.Clear(); return; }
            var gone = new List<string>(); foreach (var kv in Functions) if (kv.Value.Item1 == mod) gone.Add(kv.Key);
            foreach (var id in gone) Functions.Remove(id);
        }
        /// which mod a function node belongs to - "game" for a library: handing one graph another's
        /// function is the same bug either way, and it reads "for another mod" instead of
        /// disappearing without a word. Null for what ISN'T a function.
        public static string ModOf(string functionId) => functionId != null && Functions.TryGetValue(functionId, out var f) ? f.Item1 : null;

        /// What one graph function becomes as a node you can place: the pins ARE the inputs and
        /// outputs it was written with. Its category is the mod's - so the builder's own tree sorts
        /// its functions under it with whatever they're meant for below that.
        public static NodeDef ForFunction(string mod, GraphFunction f, string modTitle)
        {
            var pins = new List<PinDef>();
            // Pin order is exec in, inputs, exec out, outputs. A pure function has no exec pins.
            if (!f.Pure) pins.Add(new PinDef { Name = "in", Kind = PinKind.Exec });
            foreach (var v in f.Inputs) pins.Add(new PinDef { Name = v.Name, Kind = v.Kind, Type = v.Type, Default = v.Value });
            if (!f.Pure) pins.Add(new PinDef { Name = "then", Kind = PinKind.Exec, Out = true });
            foreach (var v in f.Outputs) pins.Add(new PinDef { Name = v.Name, Kind = v.Kind, Type = v.Type, Out = true });
            string head = string.IsNullOrEmpty(modTitle) ? mod : modTitle;
            // the function's name is the header: the layout reads title off the def and falls back to the id
            return new NodeDef
            {
                Id = FunctionId(mod, f.Name), Title = string.IsNullOrEmpty(f.Title) ? ModRead.Spaced(f.Name) : f.Title,
                Category = string.IsNullOrEmpty(f.Category) ? head : head + "/" + f.Category, Tip = f.Note,
                Role = f.Pure ? NodeRole.Pure : NodeRole.Action, Side = NodeSide.Everywhere, Pins = pins.ToArray(),
            };
        }
        /// where a function BEGINS: the values the caller handed it. Its pins are its inputs, and it is
        /// one per function.
        public static NodeDef ForEntry(GraphFunction f)
        {
            var pins = new List<PinDef>();
            if (!f.Pure) pins.Add(new PinDef { Name = "then", Kind = PinKind.Exec, Out = true });
            // The function's inputs come out of Start as outputs. Its id is always "fn/in", so
            // there is one per function graph.
            foreach (var v in f.Inputs) pins.Add(new PinDef { Name = v.Name, Kind = v.Kind, Type = v.Type, Out = true });
            return new NodeDef { Id = FnIn, Title = "Start", Category = "Function",
                Role = NodeRole.Event, Side = NodeSide.Everywhere, Pins = pins.ToArray(), Tip = "Where the function starts: what it was given" };
        }
        /// ends it; its outputs are what the caller reads - a pure function ends with none, so no exec pins
        public static NodeDef ForReturn(GraphFunction f)
        {
            var pins = new List<PinDef>();
            if (!f.Pure) pins.Add(new PinDef { Name = "in", Kind = PinKind.Exec });
            // The outputs go into Return as inputs, carrying their defaults.
            foreach (var v in f.Outputs) pins.Add(new PinDef { Name = v.Name, Kind = v.Kind, Type = v.Type, Default = v.Value });
            return new NodeDef { Id = FnOut, Title = "Return", Category = "Function",
                Role = f.Pure ? NodeRole.Pure : NodeRole.Action, Side = NodeSide.Everywhere, Pins = pins.ToArray(), Tip = "The function ends here and gives these back" };
        }
        /// a variable as a node: read it, or set it
        public static NodeDef ForVar(GraphVar v, bool set) => set ? ForVarOp(v, "set") : VarGetOf(v);

        /// whether a wire may run from one pin to the other
        public static bool Fits(PinDef from, PinDef to)
        {
            if (from == null || to == null || !from.Out || to.Out) return false;
            if (from.IsExec || to.IsExec) return from.IsExec && to.IsExec;
            if (from.Kind == PinKind.Any || to.Kind == PinKind.Any) return true;
            // && binds tighter than ||, so this reads as (Int into Float) or (anything into Text).
            // Every non-exec value fits a Text input.
            if (from.Kind == PinKind.Int && to.Kind == PinKind.Float || to.Kind == PinKind.Text) return true;
            if (from.Kind != to.Kind) return false;
            var kind = from.Kind;
            // Only Object, Enum and List pins compare their Type through TypeFits. Every other
            // kind, Map included, fits on kind alone.
            if (kind != PinKind.Object && kind != PinKind.Enum && kind != PinKind.List) return true;
            return TypeFits(from.Type, to.Type);
        }
        static void Fill()
        {
            if (_filled) return;
            // Set before the providers run, so a provider that reads the catalog gets what is
            // there so far instead of re-entering Fill.
            _filled = true;
            // Copied so a provider that calls Provide mid-fill doesn't break the loop. That new
            // provider leaves the catalog unfilled, so it only runs on the next read.
            foreach (var provider in Providers.ToArray())
            {
                var made = new List<NodeDef>();
                try { provider(made); }
                catch (Exception e) { Debug.LogWarning("[Graphs] a node provider failed: " + e.Message); }
                // Whatever a failing provider added before it threw is still kept.
                foreach (var def in made) Add(def);
            }
            Filled();
        }
        /// the pin a variable shows: a map's type is "key|value"; only an input carries the default
        public static PinDef VarPin(GraphVar v, string name, bool output)
            => new PinDef { Name = name, Kind = v.Kind, Type = v.Kind == PinKind.Map ? v.Key + "|" + v.Type : v.Type, Out = output, Default = output ? null : v.Value };

        // one pin per kind a VALUE can hold, picked by name
        internal static PinDef PinOf(string kindOrType, string name)
        {
            // An empty name gives a wild pin. A PinKind name (case-sensitive) gives that kind.
            // Exec, Object and any other name give an Object pin typed with that name.
            if (string.IsNullOrEmpty(kindOrType)) return new PinDef { Name = name, Kind = PinKind.Any };
            if (!Enum.TryParse(kindOrType, false, out PinKind kind) || kind == PinKind.Exec || kind == PinKind.Object) return new PinDef { Name = name, Kind = PinKind.Object, Type = kindOrType };
            return new PinDef { Name = name, Kind = kind };
        }

        static PinDef Whose() => new PinDef { Name = "whose", Kind = PinKind.Object, Tip = "The person or thing it is kept on" };
        static NodeDef VarGetOf(GraphVar v)
        {
            // a thing's holder leads with whose
            var pins = new List<PinDef>();
            if (v.Scope == VarScope.Thing) pins.Add(Whose());
            pins.Add(VarPin(v, "value", true));
            return new NodeDef { Id = VarGet + v.Name, Title = v.Name, Category = "Variables", Role = NodeRole.Pure, Side = NodeSide.Everywhere, Pins = pins.ToArray() };
        }
        /// add/remove say the kind's op in their own title ("Add timer", "Remove dead"): add is a list's
        /// whole world, and list AND map both take remove - the id is the only thing two ops on one
        /// variable agree is distinct
        public static NodeDef ForVarOp(GraphVar v, string op)
        {
            var pins = new List<PinDef> { new PinDef { Name = "in", Kind = PinKind.Exec } };
            if (v.Scope == VarScope.Thing) pins.Add(Whose());
            switch (op)
            {
                case "set": pins.Add(VarPin(v, "value", false)); break;
                // one operand: the variable's own kind, or a whole or decimal number for numbers and scaling
                case "sub": case "add": case "mul": case "div":
                    // An Int variable with add or sub takes an Int. An Int with mul or div, or a
                    // Float with any op, takes a Float. Any other kind takes its own kind for add
                    // and sub, and a Float for mul and div.
                    pins.Add(new PinDef { Name = "value", Kind = v.Kind != PinKind.Int && v.Kind != PinKind.Float && op != "mul" && op != "div" ? v.Kind : v.Kind == PinKind.Int && op != "mul" && op != "div" ? PinKind.Int : PinKind.Float });
                    break;
                case "remove":
                    // A list removes by item; every other kind removes by key.
                    if (v.Kind == PinKind.List) pins.Add(PinOf(v.Type, "item"));   // take the thing placed
                    else pins.Add(PinOf(v.Key, "key"));
                    break;
                case "append": pins.Add(PinOf(v.Type, "item")); break;
                case "put": pins.Add(PinOf(v.Key, "key")); pins.Add(PinOf(v.Type, "value")); break;
            }
            pins.Add(new PinDef { Name = "then", Kind = PinKind.Exec, Out = true });
            pins.Add(VarPin(v, "value", true));
            string title = VarOps.Label(op);
            // These ids are what Find parses back, and Family is the same key FamilyOf builds.
            return new NodeDef { Id = op == "set" ? VarSet + v.Name : VarOp + op + "/" + v.Name,
                Title = op == "set" ? "Set " + v.Name : v.Name + " " + title, Category = "Variables", Role = NodeRole.Action,
                Side = v.Scope == VarScope.Thing ? NodeSide.Everywhere : NodeSide.Thing, Pins = pins.ToArray(),
                Family = "var/" + v.Name, Variant = title };
        }
        /// a family for a Var: set A, add/remove for a list and a dictionary. The variants ARE the
        /// node's op ids, so what the dropdown marks and what the node runs are one thing
        public static NodeFamily FamilyOf(string id, Graph graph)
        {
            // Only set and op ids get a family built from the graph's variable. Any other id, or a
            // missing graph, goes to the catalog's families.
            if (id == null || graph == null || (!id.StartsWith(VarSet, StringComparison.Ordinal) && !id.StartsWith(VarOp, StringComparison.Ordinal))) return FamilyOf(id);
            string held = id.StartsWith(VarSet, StringComparison.Ordinal) ? id.Substring(VarSet.Length) : id.Substring(id.IndexOf('/', VarOp.Length) + 1);
            var v = graph.Var(held); if (v == null) return null;
            var vs = new List<NodeVariant>();
            // Variant ids are built exactly as ForVarOp builds its ids, so each one finds its node
            // again through Find.
            foreach (var op in VarOps.For(v.Kind)) vs.Add(new NodeVariant { Id = op == "set" ? VarSet + v.Name : VarOp + op + "/" + v.Name, Label = VarOps.Label(op) });
            return new NodeFamily { Key = "var/" + v.Name, Title = "Set " + v.Name, Category = "Variables", About = "Changes " + v.Name + "; the dropdown picks how.", Variants = vs.ToArray() };
        }
        public static IReadOnlyList<NodeFamily> Families { get { Fill(); return FamilyList; } }
        public static NodeFamily FamilyOf(string id) { if (id == null) return null; Fill(); return FamilyById.TryGetValue(id, out var f) ? f : null; }
        public static void AddFamily(NodeFamily family)
        {
            if (family?.Variants == null || string.IsNullOrEmpty(family.Key)) return;
            // A family with the same key replaces the older one in the list.
            FamilyList.RemoveAll(f => f.Key == family.Key);
            foreach (var v in family.Variants)
            {
                // A variant claimed by another family is taken out of it. If that leaves fewer
                // than two variants, the old family is dropped and its remaining ids are unmapped.
                if (FamilyById.TryGetValue(v.Id, out var old) && old != family)
                { old.Variants = Array.FindAll(old.Variants, x => x.Id != v.Id); if (old.Variants.Length < 2) { FamilyList.Remove(old); foreach (var x in old.Variants) FamilyById.Remove(x.Id); } }
                FamilyById[v.Id] = family;
                // placed nodes read their own def, it says where the node goes when opened:
                // that's what folds a variant into its family once they moved as one
                if (ById.TryGetValue(v.Id, out var def)) { def.Family = family.Key; def.Variant = v.Label; }
            }
            FamilyList.Add(family);
        }
        public static void AddFamily(string key, string title, string about, params NodeDef[] variants)
        {
            var vs = new List<NodeVariant>();
            foreach (var d in variants) { d.Family = key; if (d.Variant == null) d.Variant = d.Title; vs.Add(new NodeVariant { Id = d.Id, Label = d.Variant }); }
            AddFamily(new NodeFamily { Key = key, Title = title, About = about, Category = variants.Length > 0 ? variants[0].Category : "", Variants = vs.ToArray() });
        }
        static void ForgetBook() { _categories = null; Hidden.Clear(); }    // see Fill

        // what a node's old name now reads as, with the pins it renames
        public static void Alias(string old, string now, params string[] pins)
        { if (!string.IsNullOrEmpty(old) && !string.IsNullOrEmpty(now)) Renames[old] = (now, pins != null && pins.Length > 1 ? pins : null); }
        public static bool Renamed(string id, out string now, out string[] pins)
        {
            now = null; pins = null;
            // Checked before Fill, so an id that was never aliased doesn't make the providers run.
            if (id == null || !Renames.ContainsKey(id)) return false;   // the common case
            Fill();
            // A rename is reported only while no node still carries the old id, so a provider that
            // brings the old id back wins over the alias. The tuple sets both outs and yields
            // true.
            return !ById.ContainsKey(id) && Renames.TryGetValue(id, out var to) ? (now = to.Item1, pins = to.Item2, true).Item3 : false;
        }
        private static readonly Dictionary<string, NodeDef> ById = new Dictionary<string, NodeDef>(StringComparer.Ordinal);
        private static readonly List<NodeDef> All = new List<NodeDef>();

        static readonly Dictionary<string, (string, string[])> Renames = new Dictionary<string, (string, string[])>(StringComparer.Ordinal) {
            ["math/AddWhole"] = ("math/Add", null), ["math/SubtractWhole"] = ("math/Subtract", null), ["math/MultiplyWhole"] = ("math/Multiply", null),
            ["math/VectorAdd"] = ("math/Add", null), ["math/VectorSubtract"] = ("math/Subtract", null), ["math/VectorScale"] = ("math/Multiply", new[] { "value", "a", "by", "b" }),
        };

        /// How many are to show for a node built BY HOW MANY: enough for what's already been done with
        /// it and whatever its wires carry, past a minimum and up to 16.
        public static int GrownCount(NodeDef def, GraphNode n, Graph g)
        {
            if (def?.Base.Grows == null || n == null) return 0;
            var accept = def.Base;      // a narrowed card still takes every INDEX its card defined
            int most = Math.Max(accept.LeastGrown, n.Pins);   // at least card-size; the cap keeps a hand-written giant index harmless
            // A stored value's index counts too: if GrowIndex gives 4 for a key, at least 5 are
            // shown.
            foreach (var key in n.Values.Keys) most = Math.Max(most, accept.GrowIndex(key) + 1);
            if (g != null) foreach (var w in g.Wires)    // a "term3.result"/"in4" wire out counts too: Apply's output follows it
                { if (w.To == n.Id) most = Math.Max(most, accept.GrowIndex(w.In) + 1); if (w.From == n.Id) most = Math.Max(most, accept.GrowIndex(w.Out) + 1); }
            // Capped at 16, however large an index a value or wire names.
            return Math.Min(most, 16);
        }

        /// THE pin list of every node in the graph - the node's own data unless something it is wired to
        /// says its pins are of another kind. Wires reach exactly as they always did; the author writes
        /// nothing; nothing crosses a mod's line. Passes repeat until every chain has settled.
        public static Dictionary<string, NodeDef> Shapes(Graph g, string mod, List<GraphProblem> problems = null)
        {
            var shapes = new Dictionary<string, NodeDef>(StringComparer.Ordinal);
            var grown = new List<GraphNode>();
            if (g == null) return shapes;
            foreach (var n in g.Nodes)
            { var def = Find(n.Node, g, mod); if (def != null && n.Id != null && !shapes.ContainsKey(n.Id)) { if (def.Grows != null) def = def.Grown(GrownCount(def, n, g));
                    shapes[n.Id] = def;
                    // Only nodes with a grouped pin can change with their wires, so only they are
                    // re-resolved.
                    foreach (var pin in def.Pins) if (pin.Group != null) { grown.Add(n); break; } } }   // a node whose CARD moves when wires land somewhere
            if (grown.Count == 0) return shapes;
            var quit = new HashSet<string>(StringComparer.Ordinal);     // one complaint per node, not one per pass
            // Shapes are updated in place, so each pass carries a kind at least one link further
            // along a chain. One pass per grown node, plus one, covers the longest chain, and the
            // bound ends the loop even if shapes keep changing.
            for (int pass = 0; pass <= grown.Count; pass++)     // settles every chain: same wires, same result
            {
                bool changed = false;
                foreach (var n in grown)
                {
                    var def = shapes[n.Id];
                    // Each pass re-resolves from the node's raw card, regrown to its current
                    // count, never from last pass's shape, so a kind that is no longer wired drops
                    // away instead of sticking.
                    var next = Resolve(g, n, def.Base.Grows != null ? def.Base.Grown(def.GrownCount) : def.Base, shapes, mod, out string wrong);
                    if (wrong != null && quit.Add(n.Id)) problems?.Add(new GraphProblem { Node = n.Id, Text = wrong });
                    // Only pin count and each position's kind and type are compared. A change in
                    // Choices alone is no change and starts no further pass.
                    if (!SameShape(def, next)) { shapes[n.Id] = next; changed = true; }
                }
                if (!changed) break;
            }
            return shapes;
        }

        /// THE pin set a node answers to - what Shapes settles, for where a wild pin resolves only when
        /// something is plugged in. What the box shows is what the node WILL run.
        public static PinDef[] PinsOf(Graph g, GraphNode n, string mod)
            => n != null && Shapes(g, mod).TryGetValue(n.Id, out var d) ? d.Pins : null;
        // A reroute carries either the run itself or a value. Its kind is the one the ends wired to it
        // agree on; a run and a value through one reroute is an error.
        static NodeDef Rerouted(Graph g, GraphNode n, NodeDef def, Dictionary<string, NodeDef> shapes, out string wrong)
        {
            wrong = null;
            var far = new List<PinDef>();
            foreach (var w in g.Wires)
            {
                PinDef end = null;
                // Only wires on the reroute's "in" and "out" pins count, read against the far
                // end's settled shape.
                if (w.To == n.Id && w.In == "in" && w.From != null && shapes.TryGetValue(w.From, out var src)) end = src.Pin(w.Out, true);
                else if (w.From == n.Id && w.Out == "out" && w.To != null && shapes.TryGetValue(w.To, out var dst)) end = dst.Pin(w.In, false);
                if (end != null && end.Kind != PinKind.Any) far.Add(end);
            }
            if (far.Count == 0) return def;     // nothing carried past it (or both ends still wild): nothing to settle yet
            int execs = System.Linq.Enumerable.Count(far, p => p.IsExec);
            // With some ends carrying the run and some a value, the card stays as it was.
            if (execs > 0 && execs < far.Count) { wrong = "the run and a value can't go through one reroute"; return def; }
            var use = PinKind.Exec; string typed = null;
            if (execs == 0)
            {
                var wild = far.Select(p => new PinDef { Name = p.Name, Kind = p.Kind, Type = p.Type, Choices = p.Choices, Out = true }).ToList();
                wrong = Wilds.Same(wild, out use, out typed);
                if (wrong != null) return def;
            }
            var shaped = def.Copy();
            for (int i = 0; i < shaped.Pins.Length; i++)
            {
                var p = shaped.Pins[i].Copy();
                p.Kind = use; p.Type = typed;
                shaped.Pins[i] = p;
            }
            if (use == PinKind.Exec) shaped.Role = NodeRole.Flow;   // a link's title/category say it's one; only its CARD was data
            return shaped;
        }

        // the map wired into the M pin fixes K and V at once on this node's own card
        static NodeDef Mapped(Graph g, GraphNode n, NodeDef def, Dictionary<string, NodeDef> shapes, out string wrong)
        {
            wrong = null;
            var M = Array.Find(def.Pins, p => p.Group == "M" && !p.Out);
            string shape = null;
            // Every wire into M is read. A later wire's map type replaces an earlier one's, and a
            // non-map sets the error without ending the loop.
            foreach (var w in g.Into(n.Id, M.Name))
                if (w.From != null && shapes.TryGetValue(w.From, out var src) && src.Pin(w.Out, true) is PinDef p)
                    if (p.Kind != PinKind.Map && p.Kind != PinKind.Any) wrong = GraphFile.Kind(p) + " is no map"; else shape = p.Type;
            // With no '|' in the type, because nothing is wired or the source is wild, the card
            // stays as it is.
            int bar = shape?.IndexOf('|') ?? -1;
            if (bar < 0) return def;
            // "Text|Int" gives a Text key pin and an Int value pin.
            var keyPin = PinOf(shape.Substring(0, bar), "key");
            var valPin = PinOf(shape.Substring(bar + 1), "value");
            var shaped = def.Copy();
            for (int i = 0; i < shaped.Pins.Length; i++)
            {
                var p = shaped.Pins[i];
                var use = p.Group == "K" ? keyPin : p.Group == "V" ? valPin : p.Group == "M" ? null : p;
                if (use == p) continue;
                var np = p.Copy();
                if (p.Group == "M") np.Type = shape;    // the whole map type
                else if (p.Kind == PinKind.List) np.Type = use.Kind == PinKind.Object ? use.Type : use.Kind == PinKind.Any ? null : use.Kind.ToString();  // a List PIN wants its element NAME - "Text", not the Text pin's button label "text"
                else { np.Kind = use.Kind; np.Type = use.Type; }    // the name stays: no key wired, the box IS the key
                shaped.Pins[i] = np;
            }
            return shaped;
        }

        static NodeDef Resolve(Graph g, GraphNode n, NodeDef def, Dictionary<string, NodeDef> shapes, string mod, out string wrong)
        {
            if (def.Id == Reroute) return Rerouted(g, n, def, shapes, out wrong);
            // The Expression: its card is its codes
            if (def.Id == "math/Expression") return GraphExpression.Shape(g, n, def, shapes, mod, out wrong);
            // a map input has its own matcher
            if (Array.Exists(def.Pins, p => p.Group == "M" && !p.Out)) return Mapped(g, n, def, shapes, out wrong);
            wrong = null; NodeDef shaped = def;
            var groups = new List<string>();
            foreach (var p in def.Pins) if (p.Group != null && !groups.Contains(p.Group)) groups.Add(p.Group);
            foreach (var grp in groups)
            {
                var near = new List<PinDef>();      // what each pin of this group carries NOW - a node must be able to say they differ
                var fromPin = new Dictionary<string, PinDef>(StringComparer.Ordinal);
                foreach (var p in def.Pins)
                {
                    if (p.Out || p.Group != grp) continue;
                    bool any = false;
                    foreach (var w in g.Into(n.Id, p.Name))
                    {
                        any = true;
                        if (w.From != null && shapes.TryGetValue(w.From, out var src) && src.Pin(w.Out, true) is PinDef o && !o.IsExec && o.Kind != PinKind.Any) { near.Add(o); fromPin[p.Name] = o; }
                    }
                    // an UNWIRED pin's stored value counts too
                    if (!any && n.Values.TryGetValue(p.Name, out var held) && held != null && held.Type != JTokenType.Null) { var spoke = Typed(held); near.Add(spoke); fromPin[p.Name] = spoke; }
                }
                if (near.Count == 0) continue;
                // the group's own rule: every wild pin agrees, or the node says it - never guess
                string bad = (def.Wild ?? new WildRule(Wilds.Same))(near, out var kind, out var param);
                // The first error is kept. A group that fails stays unresolved while the other
                // groups still go on.
                if (bad != null) { if (wrong == null) wrong = bad; continue; }
                // Copied on the first change only, so the card the catalog holds is never written
                // to.
                if (shaped == def) shaped = def.Copy();

                var parts = kind == PinKind.Enum ? near.Find(x => x.Kind == PinKind.Enum && x.Choices != null)?.Choices : null;
                for (int i = 0; i < shaped.Pins.Length; i++)
                {
                    var p = shaped.Pins[i];
                    if (p.Group != grp) continue;
                    var rp = p.Copy();
                    // A List pin wants an element name: the type for objects and enums, the kind's
                    // name otherwise.
                    if (p.Kind == PinKind.List) rp.Type = kind == PinKind.Object || kind == PinKind.Enum ? param : kind.ToString();
                    else if (!p.Out && fromPin.TryGetValue(p.Name, out var own)) { rp.Kind = own.Kind; rp.Type = own.Type; rp.Choices = own.Choices ?? rp.Choices; }
                    else { rp.Kind = kind; rp.Type = param; rp.Choices = parts ?? rp.Choices; }
                    shaped.Pins[i] = rp;
                }
            }
            return shaped;
        }
        static bool SameShape(NodeDef a, NodeDef b)
        {
            if (a.Pins.Length != b.Pins.Length) return false;
            for (int i = 0; i < a.Pins.Length; i++) if (a.Pins[i].Kind != b.Pins[i].Kind || a.Pins[i].Type != b.Pins[i].Type) return false;
            return true;
        }
        static PinDef Typed(JToken t)
        {
            // a string beginning with # is a colour, an address is a thing; any OTHER string is text
            var p = new PinDef { Name = "typed", Out = true };
            switch (t.Type)
            {
                case JTokenType.Boolean: p.Kind = PinKind.Bool; break;
                case JTokenType.Integer: p.Kind = PinKind.Int; break;
                case JTokenType.Float: p.Kind = PinKind.Float; break;
                case JTokenType.String: var s = (string)t; p.Kind = s.Length > 0 && s[0] == '#' ? PinKind.Colour : Address.Looks(s) ? PinKind.Object : PinKind.Text; break;
                // An array of 2 or 3 whose first element is a number is a vector, such as [1,
                // 2.5]. [1, 2, 3, 4] or ["a", "b"] is a list.
                case JTokenType.Array: p.Kind = t is JArray pair && (pair.Count == 2 || pair.Count == 3) && pair[0].Type is JTokenType.Integer or JTokenType.Float ? PinKind.Vector : PinKind.List; break;
                default: p.Kind = PinKind.Any; break;
            }
            return p;
        }
    }
}
