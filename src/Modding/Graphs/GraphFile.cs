/*
 * Turns a .graph.json text or JSON object into a Graph and back, checks a Graph for mistakes that
 * need no loaded mod, and edits one in place when a variable is renamed or retyped, a function's
 * shape changes, or an old node name is replaced. Reading collects problems as text and goes on
 * past bad entries. Function bodies are read, written and checked through the same code as the top
 * graph, with their problems prefixed by the function's name. Read links each body to its function
 * and to the top graph; Check and CheckScopes rely on those links to tell a file's top from a
 * body. Scope checking first walks each event's run forwards along exec wires, then asks which
 * events reach each node that uses a local.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs
{
    /// <summary>Reading a .graph.json into a Graph: checked as it goes, and collected (lenient, like meta.json), so
    /// one mistake does not throw the rest away.</summary>
    public static class GraphFile
    {
        public const string Extension = ".graph.json";

        /// <summary>
        /// Only a JSON syntax error is caught here; it is reported by line and column and the
        /// result is null. Any other exception is left to the caller.
        /// </summary>
        public static Graph Read(string text, List<string> problems = null)
        {
            try { return Read(JObject.Parse(text), problems); }
            catch (JsonReaderException e) { problems?.Add($"the graph has a mistake on line {e.LineNumber}, near column {e.LinePosition}"); return null; }
        }

        public static Graph Read(JObject o, List<string> problems = null)
        {
            // A format number of 1 or less is accepted, and so is a missing or non-integer
            // "graph". Anything newer is refused whole, because the rest of the file may not mean
            // the same thing.
            if (o == null) return null;
            if (o["graph"] is JValue fmt && fmt.Type == JTokenType.Integer && (int)fmt > 1) { problems?.Add("made with newer modding tools than this game has"); return null; }

            Graph g = new Graph { Name = ModRead.Text(o, "name") ?? "", Title = ModRead.Text(o, "title") ?? "", Note = ModRead.Text(o, "note") ?? "" };

            // A list that is missing or is not an array reads as no entries. Each bad entry adds
            // one problem and is skipped, so the entries after it still load.
            if (o["vars"] is JArray vs) foreach (JToken t in vs)
            {
                if (!(t is JObject wo) || ModRead.Text(wo, "name") is not string name) { problems?.Add("every variable needs a \"name\""); continue; }
                // Saved is true only for a literal JSON true; a string "true" or the number 1
                // leaves it false.
                GraphVar v = new GraphVar { Name = name, Type = ModRead.Text(wo, "type"), Value = wo["value"], Saved = wo["saved"]?.Type == JTokenType.Boolean && (bool)wo["saved"],
                    Owner = ModRead.Text(wo, "owner"), Key = ModRead.Text(wo, "key") };
                // Scope and kind keep the GraphVar defaults when absent. Matching ignores case, so
                // "LOCAL" is read the same as "local".
                if (ModRead.Text(wo, "scope") is string scope)
                    if (Enum.TryParse(scope, true, out VarScope sc)) v.Scope = sc; else problems?.Add($"variable \"{name}\": no scope \"{scope}\" (graph, local, mod, thing)");
                // Exec is refused as a variable kind because a variable holds a value, not the
                // run.
                if (ModRead.Text(wo, "kind") is string kind)
                    if (Enum.TryParse(kind, true, out PinKind pk) && pk != PinKind.Exec) v.Kind = pk; else problems?.Add($"variable \"{name}\": no kind \"{kind}\"");
                g.Vars.Add(v);
            }

            if (o["nodes"] is JArray ns) foreach (JToken t in ns)
            {
                if (!(t is JObject no) || ModRead.Text(no, "id") is not string id || ModRead.Text(no, "node") is not string node) { problems?.Add("every node needs an \"id\" and a \"node\""); continue; }
                // The pin count is clamped to 0..16 and then truncated: 20 gives 16, -3 gives 0,
                // 3.7 gives 3. A missing or non-numeric x or y gives 0.
                GraphNode n = new GraphNode { Id = id, Node = node, Comment = ModRead.Text(no, "comment"), X = (float)(Num(no, "x") ?? 0), Y = (float)(Num(no, "y") ?? 0),
                    Pins = (int)Math.Max(0, Math.Min(16, Num(no, "pins") ?? 0)), Off = no["off"]?.Type == JTokenType.Boolean && (bool)no["off"] };
                if (no["values"] is JObject vo) foreach (JProperty p in vo.Properties()) n.Values[p.Name] = p.Value;
                g.Nodes.Add(n);
            }
            if (o["wires"] is JArray ws) foreach (JToken t in ws)
            {
                // All four ends must be present as text. A wire to an unknown node is kept here
                // and reported later by Check.
                if (!(t is JObject wo) || ModRead.Text(wo, "from") == null || ModRead.Text(wo, "out") == null || ModRead.Text(wo, "to") == null || ModRead.Text(wo, "in") == null)
                { problems?.Add("every wire is { \"from\", \"out\", \"to\", \"in\" }"); continue; }
                g.Wires.Add(new Wire { From = (string)wo["from"], Out = (string)wo["out"], To = (string)wo["to"], In = (string)wo["in"] });
            }
            Renames(g);
            // A note that is not an object is dropped without a problem. A missing size defaults
            // to 300 by 200.
            if (o["notes"] is JArray ns2) foreach (JToken t in ns2)
                if (t is JObject no) g.Notes.Add(new GraphNote { Text = ModRead.Text(no, "text") ?? "", X = (float)(Num(no, "x") ?? 0), Y = (float)(Num(no, "y") ?? 0), W = (float)(Num(no, "w") ?? 300), H = (float)(Num(no, "h") ?? 200), Node = ModRead.Text(no, "node"), Colour = ModRead.Text(no, "colour") });
            if (o["functions"] is JArray fs) foreach (JToken t in fs)
            {
                if (!(t is JObject fo) || ModRead.Text(fo, "name") is not string fname) { problems?.Add("every function needs a \"name\""); continue; }
                List<string> inner = new List<string>();
                // The body is read from a fresh object that holds only the four lists. There is no
                // "graph" number, so the version check cannot fire, and there are no "functions",
                // so a body never holds functions of its own. The object is never null, so Read
                // always returns a Graph here.
                Graph body = Read(new JObject { ["vars"] = fo["vars"], ["nodes"] = fo["nodes"], ["wires"] = fo["wires"], ["notes"] = fo["notes"] }, inner);
                // Body problems are prefixed with the function name, for example "Heal/every node
                // needs an \"id\" and a \"node\"".
                foreach (string s in inner) problems?.Add($"{fname}/{s}");
                GraphFunction f = new GraphFunction { Name = fname, Title = ModRead.Text(fo, "title") ?? "", Note = ModRead.Text(fo, "note") ?? "", Category = ModRead.Text(fo, "category") ?? "", Pure = fo["pure"]?.Type == JTokenType.Boolean && (bool)fo["pure"], Body = body ?? new Graph() };
                // These links matter later. Top makes Check treat the body as a body, Function
                // tells CheckScopes it is not a file's top, and the body's Name is the function's
                // name.
                f.Body.Name = fname; f.Body.Function = f; f.Body.Top = g;
                Shapes(fo["inputs"], f.Inputs, fname, "input", problems);
                Shapes(fo["outputs"], f.Outputs, fname, "output", problems);
                g.Functions.Add(f);
            }
            return g;
        }

        /// <summary>
        /// Inputs and outputs are read like variables but keep only name, type, value and kind.
        /// Scope, owner, key and saved do not apply to a function's shape.
        /// </summary>
        private static void Shapes(JToken given, List<GraphVar> into, string function, string what, List<string> problems)
        {
            if (!(given is JArray a)) return;
            foreach (JToken t in a)
            {
                if (!(t is JObject o) || ModRead.Text(o, "name") is not string name)
                { problems?.Add($"{function}: every {what} needs a \"name\""); continue; }
                GraphVar v = new GraphVar { Name = name, Type = ModRead.Text(o, "type"), Value = o["value"] };
                if (ModRead.Text(o, "kind") is string kind)
                    if (Enum.TryParse(kind, true, out PinKind pk) && pk != PinKind.Exec) v.Kind = pk; else problems?.Add($"{function}: {what} \"{name}\": no kind \"{kind}\"");
                into.Add(v);
            }
        }
        private static JArray WriteShapes(List<GraphVar> shapes)
        {
            JArray a = new JArray();
            foreach (GraphVar v in shapes)
            {
                // Kind is always written, even at its default, so Read never has to guess it.
                JObject o = new JObject { ["name"] = v.Name, ["kind"] = v.Kind.ToString() };
                if (!string.IsNullOrEmpty(v.Type)) o["type"] = v.Type;
                // The value is deep-cloned so the written JSON and the Graph do not share tokens.
                // Editing one then cannot change the other.
                if (v.Value != null) o["value"] = v.Value.DeepClone();
                a.Add(o);
            }
            return a;
        }

        public static JObject Write(Graph g)
        {
            JObject o = new JObject { ["graph"] = 1, ["name"] = g.Name ?? "" };
            if (!string.IsNullOrEmpty(g.Title)) o["title"] = g.Title;
            if (!string.IsNullOrEmpty(g.Note)) o["note"] = g.Note;
            JArray vs = new JArray();
            foreach (GraphVar v in g.Vars)
            {
                JObject wo = new JObject { ["name"] = v.Name, ["kind"] = v.Kind.ToString() };
                if (!string.IsNullOrEmpty(v.Type)) wo["type"] = v.Type;
                if (v.Value != null) wo["value"] = v.Value.DeepClone();
                if (v.Saved) wo["saved"] = true;
                // Graph scope is the default and is left out. Other scopes are written in lower
                // case, which Read parses without regard to case.
                if (v.Scope != VarScope.Graph) wo["scope"] = v.Scope.ToString().ToLowerInvariant();
                if (!string.IsNullOrEmpty(v.Owner)) wo["owner"] = v.Owner;
                if (!string.IsNullOrEmpty(v.Key)) wo["key"] = v.Key;
                vs.Add(wo);
            }
            // Vars appear only when there are some. Nodes and wires are always written, even when
            // empty.
            if (vs.Count > 0) o["vars"] = vs;
            JArray ns = new JArray();
            foreach (GraphNode n in g.Nodes)
            {
                // Positions are rounded to whole numbers with Math.Round's default to-even rule,
                // so 12.5 becomes 12 and 13.5 becomes 14.
                JObject no = new JObject { ["id"] = n.Id, ["node"] = n.Node, ["x"] = Math.Round(n.X), ["y"] = Math.Round(n.Y) };
                if (n.Values.Count > 0) { JObject vo = new JObject(); foreach (var p in n.Values) vo[p.Key] = p.Value?.DeepClone(); no["values"] = vo; }
                if (!string.IsNullOrEmpty(n.Comment)) no["comment"] = n.Comment;
                if (n.Pins > 0) no["pins"] = n.Pins;
                if (n.Off) no["off"] = true;
                ns.Add(no);
            }
            o["nodes"] = ns;
            JArray wsOut = new JArray();
            foreach (Wire w in g.Wires) wsOut.Add(new JObject { ["from"] = w.From, ["out"] = w.Out, ["to"] = w.To, ["in"] = w.In });
            o["wires"] = wsOut;
            if (g.Notes.Count > 0)
            {
                JArray na = new JArray();
                foreach (GraphNote n in g.Notes)
                {
                    JObject no = new JObject { ["text"] = n.Text ?? "", ["x"] = Math.Round(n.X), ["y"] = Math.Round(n.Y), ["w"] = Math.Round(n.W), ["h"] = Math.Round(n.H) };
                    if (n.Node != null) no["node"] = n.Node;
                    if (n.Colour != null) no["colour"] = n.Colour;
                    na.Add(no);
                }
                o["notes"] = na;
            }
            if (g.Functions.Count > 0)
            {
                JArray fa = new JArray();
                foreach (GraphFunction f in g.Functions)
                {
                    JObject fo = new JObject { ["name"] = f.Name };
                    if (!string.IsNullOrEmpty(f.Title)) fo["title"] = f.Title;
                    if (!string.IsNullOrEmpty(f.Note)) fo["note"] = f.Note;
                    if (!string.IsNullOrEmpty(f.Category)) fo["category"] = f.Category;
                    fo["pure"] = f.Pure;
                    fo["inputs"] = WriteShapes(f.Inputs);
                    fo["outputs"] = WriteShapes(f.Outputs);
                    foreach (JProperty p in Write(f.Body ?? new Graph()).Properties())
                        if (p.Name is "vars" or "nodes" or "wires" or "notes") fo[p.Name] = p.Value;
                    fa.Add(fo);
                }
                o["functions"] = fa;
            }
            return o;
        }

        /// <summary>
        /// The indented JSON text that Read(string) parses back.
        /// </summary>
        public static string Text(Graph g) => Write(g).ToString(Formatting.Indented);

        /// <summary>Every mistake the game can work out from the graph alone (the ones that need the mod loaded are
        /// done where it loads): a node that isn't there, a pin that isn't on it, a value or a wire that is not the
        /// kind the pin takes, and a pin the shape forbids - what would otherwise not run at all.</summary>
        public static List<GraphProblem> Check(Graph g) => Check(g, null);
        public static List<GraphProblem> Check(Graph g, string mod)
        {
            // Every graph, top or body, gets the per-graph checks. The per-function checks below
            // run only at the top.
            List<GraphProblem> problems = CheckOne(g, mod);
            // A body has Top set, so checking it alone stops here. A check that starts at the top
            // already covers every body once through the loop below.
            if (g.Top != null) return problems;                    // looked at up top: one pass covers every body
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (GraphFunction f in g.Functions)
            {
                string at = f.Name;
                // Plain returns true for an empty name, so the empty case is tested separately. A
                // name like "Heal_2" passes; "heal.now" fails.
                if (string.IsNullOrEmpty(f.Name) || !Plain(f.Name))    // the name is where it is listed and remembered (layout)
                    problems.Add(new GraphProblem { Node = at, Text = "a function's name is letters, digits and _ only" });
                else if (!names.Add(f.Name))                           // and it is what a node's "node" calls it
                    problems.Add(new GraphProblem { Node = at, Text = "another function has the same name" });
                Shapes(f.Inputs, "input", at, problems);
                Shapes(f.Outputs, "output", at, problems);
                int starts = 0, returns = 0;
                // The function must have exactly one fn/in. A pure function must also have exactly
                // one fn/out. Any number of fn/out is allowed in a function that is not pure.
                foreach (GraphNode n in f.Body.Nodes)
                {
                    if (n.Node == "fn/in") starts++;
                    else if (n.Node == "fn/out") returns++;
                }
                if (starts != 1) problems.Add(new GraphProblem { Node = at, Text = "a function has one Start (fn/in)" });
                if (f.Pure && returns != 1) problems.Add(new GraphProblem { Node = at, Text = "a pure function has one Return (fn/out)" });
                foreach (GraphProblem p in CheckOne(f.Body, mod))   // and its own body, dotted to tell where
                    problems.Add(new GraphProblem { Node = at + "/" + p.Node, Pin = p.Pin, Text = p.Text });
            }
            return problems;
        }
        private static bool Plain(string name)                     // A-Za-z0-9_, no dot - the way it is reached from outside
        {
            // Only ASCII letters and digits pass, so accented letters fail as well as dots and
            // spaces.
            foreach (char c in name)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }
        private static void Shapes(List<GraphVar> shapes, string what, string at, List<GraphProblem> problems)
        {
            // Inputs and outputs are checked against separate name sets, so an input and an output
            // may share a name. Only two inputs, or two outputs, with the same name are reported.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (GraphVar s in shapes)
            {
                if (string.IsNullOrEmpty(s.Name) || s.Name == "in" || s.Name == "then")   // then is the run's own pin
                    problems.Add(new GraphProblem { Node = at, Text = $"an {what} can't be called \"{s.Name}\"" });
                else if (!names.Add(s.Name))
                    problems.Add(new GraphProblem { Node = at, Text = $"two {what}s are called \"{s.Name}\"" });
            }
        }
        private static List<GraphProblem> CheckOne(Graph g, string mod)
        {
            List<GraphProblem> problems = new List<GraphProblem>();
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // defs holds only nodes whose id is new and whose kind the catalog knows. The wire
            // checks below therefore see only nodes that can be resolved.
            Dictionary<string, NodeDef> defs = new Dictionary<string, NodeDef>(StringComparer.Ordinal);
            // Shapes are keyed by the node's id, not by its node name. Any problems the catalog
            // finds while building them go into the same list.
            Dictionary<string, NodeDef> shapes = NodeCatalog.Shapes(g, mod, problems);
            foreach (GraphVar v in g.Vars) if (string.IsNullOrEmpty(v.Name)) problems.Add(new GraphProblem { Text = "a variable has no name" });
            foreach (GraphNode n in g.Nodes)
            {
                // The second node with an id is reported and then skipped entirely. Its values are
                // not checked, and wires that name that id resolve to the first node.
                if (!ids.Add(n.Id)) { problems.Add(new GraphProblem { Node = n.Id, Text = "another node has the same id" }); continue; }
                if (!shapes.TryGetValue(n.Id, out NodeDef def)) { problems.Add(new GraphProblem { Node = n.Id, Text = $"no node \"{n.Node}\" in this game" }); continue; }
                defs[n.Id] = def;
                foreach (KeyValuePair<string, JToken> kv in n.Values)
                {
                    PinDef pin = def.Pin(kv.Key);
                    // A value on an exec pin, or on a pin the node doesn't have, is a mistake. A
                    // value on a grouped pin is not checked against a kind.
                    if (pin == null || pin.IsExec) { problems.Add(new GraphProblem { Node = n.Id, Pin = kv.Key, Text = $"\"{def.Title}\" has no input \"{kv.Key}\"" }); continue; }
                    if (pin.Group == null && !Holds(pin, kv.Value))
                        problems.Add(new GraphProblem { Node = n.Id, Pin = kv.Key, Text = $"\"{pin.Shown}\" takes {Kind(pin)}" });
                }
            }
            // Keys join node id and pin with a newline, for example "n2\nthen". A plain join like
            // "a"+"bc" and "ab"+"c" would give the same key.
            HashSet<string> exec = new HashSet<string>(StringComparer.Ordinal), filled = new HashSet<string>(StringComparer.Ordinal);
            foreach (Wire w in g.Wires)
            {
                // Null ends are replaced by "" because Dictionary.TryGetValue throws on a null
                // key. The problem names the From end when that one is unknown, and the To end
                // otherwise.
                if (!defs.TryGetValue(w.From ?? "", out NodeDef from) || !defs.TryGetValue(w.To ?? "", out NodeDef to))
                { problems.Add(new GraphProblem { Node = defs.ContainsKey(w.From ?? "") ? w.To : w.From, Text = "a wire to a node that isn't there" }); continue; }
                PinDef from1 = from.Pin(w.Out, true), to1 = to.Pin(w.In, false);
                if (from1 == null || to1 == null) { problems.Add(new GraphProblem { Node = from1 == null ? w.From : w.To, Pin = from1 == null ? w.Out : w.In, Text = "a wire to a pin that isn't there" }); continue; }
                // A kind mismatch is reported but does not skip the fan-out checks below, so one
                // wire can add two problems.
                if (!NodeCatalog.Fits(from1, to1)) problems.Add(new GraphProblem { Node = w.To, Pin = w.In, Text = $"{Kind(from1)} can't go into {Kind(to1)}" });
                // An exec output may feed only one wire, while an exec input may take any number.
                // A data output may fan out freely, while a data input takes at most one wire.
                if (from1.IsExec && !exec.Add(w.From + "\n" + w.Out)) problems.Add(new GraphProblem { Node = w.From, Pin = w.Out, Text = "goes on to two places: use a Sequence" });
                if (!to1.IsExec && !filled.Add(w.To + "\n" + w.In)) problems.Add(new GraphProblem { Node = w.To, Pin = w.In, Text = "two wires into one input" });
            }
            CheckScopes(g, defs, problems);
            return problems;
        }

        /// <summary>What a pin takes, in the game's own words.</summary>
        public static string Kind(PinDef pin)
        {
            // Returns the words used in problem text. For an Enum with choices Low and High it
            // reads "one of Low, High".
            switch (pin.Kind)
            {
                case PinKind.Exec: return "the run";
                case PinKind.Bool: return "yes or no";
                case PinKind.Int: return "a whole number";
                case PinKind.Float: return "a number";
                case PinKind.Text: return "text";
                case PinKind.Vector: return "a position";
                case PinKind.Colour: return "a colour";
                case PinKind.Enum: return pin.Choices == null || pin.Choices.Length == 0 ? "a choice" : "one of " + string.Join(", ", pin.Choices);
                case PinKind.List: return "a list";
                case PinKind.Any: return "anything";
                // Kinds not listed here, such as Object and Map, are named from their type. Short
                // drops everything up to the last dot, so "A.B.Door" becomes "Door" before spacing
                // and lower-casing.
                default: return string.IsNullOrEmpty(pin.Type) ? "a thing" : "a " + ModRead.Spaced(Short(pin.Type)).ToLowerInvariant();
            }
        }

        /// <summary>Whether a value fits the pin.</summary>
        private static bool Holds(PinDef pin, JToken v)
        {
            // A null value always fits, since it leaves the pin without a value.
            if (v == null || v.Type == JTokenType.Null) return true;
            switch (pin.Kind)
            {
                case PinKind.Bool: return v.Type == JTokenType.Boolean;
                case PinKind.Int: return v.Type == JTokenType.Integer;
                // A whole number is accepted where a number is taken, so 3 fits a Float pin.
                case PinKind.Float: return v.Type == JTokenType.Integer || v.Type == JTokenType.Float;
                case PinKind.Text: return v.Type == JTokenType.String;
                // Only the element count is checked. [1,2] and [1,2,3] fit, but the elements
                // themselves may be of any type.
                case PinKind.Vector: { int c = v is JArray va ? va.Count : -1; return c is 2 or 3; }
                case PinKind.Colour: return v.Type == JTokenType.String;
                // An Enum pin with no choices list accepts any string.
                case PinKind.Enum: return v.Type == JTokenType.String && (pin.Choices == null || Array.IndexOf(pin.Choices, (string)v) >= 0);
                case PinKind.List: return v is JArray;
                case PinKind.Object: return v.Type == JTokenType.String;   // the name (or the thing's key) - what a node returns and takes back
                default: return true;                                       // a type the catalog doesn't name yet: don't second-guess it
            }
        }
        private static string Short(string type) { int dot = type.LastIndexOf('.'); return dot < 0 ? type : type.Substring(dot + 1); }

        private static double? Num(JObject o, string key)
        {
            // Only numeric tokens count. A string like "12" yields null, so the caller's default
            // is used. Invariant culture keeps the conversion independent of the machine's locale.
            if (o[key] is not JValue v || (v.Type != JTokenType.Integer && v.Type != JTokenType.Float)) return null;
            return Convert.ToDouble(v.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>Rename a variable everywhere it is spoken of: its own slot, the nodes that get/set it,
        /// and the expressions that spell its name - its bodies' too where a body's own copy shares it.</summary>
        public static VarEdit RenameVar(Graph g, string old, string now)
        {
            VarEdit edit = new VarEdit();
            if (g == null || string.IsNullOrEmpty(old) || string.IsNullOrEmpty(now) || old == now) { edit.Wrong = "no new name"; return edit; }
            GraphVar own = g.Var(old);
            if (g.Var(now) != null) { edit.Wrong = $"\"{now}\" is already a variable here"; return edit; }
            // With no variable here, the nodes that name it are still renamed. Bodies are visited
            // only when the name is undeclared here or is a Local or Thing.
            bool shared = own == null || own.Scope == VarScope.Local || own.Scope == VarScope.Thing;   // a run's copy, or a thing's own: the bodies this graph holds
            Rename(g, old, now, edit);
            if (shared)
                foreach (GraphFunction f in g.Functions)
                {
                    GraphVar h = f.Body.Var(old);
                    // A body is renamed only if it declares its own Local or Thing of that name. A
                    // Graph- or Mod-scoped copy in a body is left as it is.
                    if (h != null && (h.Scope == VarScope.Local || h.Scope == VarScope.Thing) && f.Body.Var(now) == null) Rename(f.Body, old, now, edit);
                }
            // Not finding the name is reported only when nothing anywhere was changed.
            if (own == null && edit.Changed == 0) edit.Wrong = $"no variable \"{old}\" here";
            return edit;
        }
        private static void Rename(Graph g, string old, string now, VarEdit edit)
        {
            GraphVar own = g.Var(old);
            // Every rename counts one in Changed: the declaration, each get, set or op node, and
            // each expression whose text actually changed.
            if (own != null) { own.Name = now; edit.Changed++; }
            foreach (GraphNode n in g.Nodes)
            {
                if (Renamed(n.Node, old, now) is string fresh) { n.Node = fresh; edit.Changed++; continue; }   // a get/set is named for its variable (layout)
                // GraphExpression.Rename decides how a name is found in the text. The node is
                // counted only when its result differs from the old text.
                if (n.Node == "math/Expression" && n.Values.TryGetValue("expression", out JToken e) && e != null && e.Type == JTokenType.String
                    && GraphExpression.Rename((string)e, old, now) is var renamed && renamed != (string)e)
                { n.Values["expression"] = renamed; edit.Changed++; }
            }
        }
        /// <summary>A get/set node named for the variable: var/get/&lt;v&gt; becomes var/get/&lt;now&gt;.</summary>
        private static string Renamed(string id, string old, string now)
        {
            if (id == "var/get/" + old) return "var/get/" + now;
            if (id == "var/set/" + old) return "var/set/" + now;
            // For "var/op/add/hp" with old "hp", the first slash after the prefix comes just
            // before "hp", so the result is "var/op/add/life". In "var/op/add/x/hp" the part after
            // that slash is "x/hp", so the node is left alone.
            if (id.StartsWith("var/op/", StringComparison.Ordinal) && id.EndsWith("/" + old, StringComparison.Ordinal))
            {
                int dot = id.IndexOf('/', "var/op/".Length);
                if (dot > 0 && id.Substring(dot + 1) == old) return id.Substring(0, dot + 1) + now;
            }
            return null;
        }

        /// <summary>Change a variable's type: what it holds now is another thing, so the places that
        /// spoke of the old type clear themselves - the start value that no longer fits, the wires that no longer
        /// meet, the variable operations not made for the new kind - each on the page, so nothing goes quietly.</summary>
        public static VarEdit RetypeVar(Graph g, string name, PinKind kind, string type = null, string key = null, string mod = null)
        {
            VarEdit edit = new VarEdit();
            GraphVar v = g?.Var(name);
            if (v == null) { edit.Wrong = $"no variable \"{name}\" here"; return edit; }
            // Exec is refused before anything is changed, so a refused retype leaves the graph
            // untouched.
            if (kind == PinKind.Exec) { edit.Wrong = "a variable holds a value, not the run"; return edit; }
            Retype(g, v, kind, type, key, mod, edit);
            // Body copies are retyped only when their scope equals this one. A body's Graph-scoped
            // variable of the same name is separate and is kept.
            if (v.Scope is VarScope.Local or VarScope.Thing)
                foreach (GraphFunction f in g.Functions)
                {
                    GraphVar h = f.Body.Var(name);
                    if (h != null && h.Scope == v.Scope) Retype(f.Body, h, kind, type, key, mod, edit);
                }
            return edit;
        }
        private static void Retype(Graph g, GraphVar v, PinKind kind, string type, string key, string mod, VarEdit edit)
        {
            // Wire fit is recorded before the change and checked again afterwards with fresh
            // shapes. Only wires that fitted before and no longer fit are removed; wires that were
            // already broken stay for Check to report.
            Dictionary<string, NodeDef> shapes = NodeCatalog.Shapes(g, mod);
            HashSet<Wire> was = new HashSet<Wire>();
            foreach (Wire w in g.Wires) if (Fit(shapes, w)) was.Add(w);
            // Key is kept only for Map and cleared for every other kind. The change counts once
            // even when nothing else moves.
            v.Kind = kind; v.Type = type; v.Key = kind == PinKind.Map ? key : null; edit.Changed++;
            if (v.Value != null && v.Value.Type != JTokenType.Null && !Value.Read(v.Value, kind, out _))
            { edit.Removed.Add($"\"{v.Name}\"'s start value {v.Value.ToString(Formatting.None)} isn't {Kind(new PinDef { Kind = kind })}: cleared"); v.Value = null; }
            string[] ops = VarOps.For(kind);
            foreach (GraphNode n in g.Nodes)
            {
                if (n.Node.StartsWith("var/op/", StringComparison.Ordinal) && n.Node.EndsWith("/" + v.Name, StringComparison.Ordinal))
                {
                    // Takes the op name between "var/op/" and the next slash, so "var/op/add/hp"
                    // gives "add". An op the new kind has no use for becomes a plain set, and the
                    // change is listed.
                    string kept = n.Node.Substring("var/op/".Length, n.Node.IndexOf('/', "var/op/".Length) - "var/op/".Length);
                    if (Array.IndexOf(ops, kept) < 0)
                    { n.Node = "var/set/" + v.Name; edit.Changed++; edit.Removed.Add($"{n.Id}: {VarOps.Label(kept)} is not for {Kind(new PinDef { Kind = kind })}: it is = now"); }
                }
                if (n.Node == "var/set/" + v.Name || n.Node.EndsWith("/" + v.Name, StringComparison.Ordinal))
                    foreach (string f in new List<string>(n.Values.Keys))
                        if (NodeCatalog.Find(n.Node, g)?.Pin(f) is PinDef pin && pin.Group == null && pin.Kind != PinKind.Any && !Value.Read(n.Values[f], pin.Kind, out _))
                        { edit.Removed.Add($"{n.Id}.{f}: {n.Values[f]?.ToString(Formatting.None)} isn't {Kind(pin)}: cleared"); n.Values.Remove(f); }
            }
            Dictionary<string, NodeDef> now = NodeCatalog.Shapes(g, mod);
            // Walks backwards so RemoveAt does not skip the wire that moves into the freed index.
            for (int i = g.Wires.Count - 1; i >= 0; i--)
            {
                Wire w = g.Wires[i];
                if (!was.Contains(w) || Fit(now, w)) continue;
                PinDef from = now.TryGetValue(w.From, out NodeDef d) ? d.Pin(w.Out, true) : null;
                PinDef to = now.TryGetValue(w.To, out NodeDef t) ? t.Pin(w.In) : null;
                edit.Removed.Add($"{w.From}.{w.Out} → {w.To}.{w.In}: {(from != null && to != null ? $"{Kind(from)} can't go into {Kind(to)}" : "no such pin any more")}");
                g.Wires.RemoveAt(i);
            }
        }
        /// <summary>
        /// A wire fits only when both nodes and both pins resolve and the catalog lets the output
        /// feed the input.
        /// </summary>
        private static bool Fit(Dictionary<string, NodeDef> shapes, Wire w)
        { return w.From != null && w.To != null && shapes.TryGetValue(w.From, out NodeDef a) && shapes.TryGetValue(w.To, out NodeDef b) && a.Pin(w.Out, true) is PinDef from && b.Pin(w.In) is PinDef to && NodeCatalog.Fits(from, to); }

        /// <summary>What the shape of the graph allows with a variable. A local lasts one run, so it can't be saved;
        /// at the top of a file it names the event whose runs have it, and it is used only in runs of that event -
        /// a pure node counts as used in the runs that ask it. An expression is typed on its node, never wired.</summary>
        private static void CheckScopes(Graph g, Dictionary<string, NodeDef> defs, List<GraphProblem> problems)
        {
            // Inside a body, Function is set.
            bool file = g.Function == null;                 // the top of a file, not a function's body
            Dictionary<string, GraphVar> locals = new Dictionary<string, GraphVar>(StringComparer.Ordinal);
            foreach (GraphVar v in g.Vars)
                if (v.Scope == VarScope.Local)
                {
                    if (v.Saved) problems.Add(new GraphProblem { Text = $"local \"{v.Name}\" lasts one run: it can't be saved" });
                    if (file)                              // inside a body there is no event to be named: the run is the body's own
                    {
                        if (string.IsNullOrEmpty(v.Owner)) problems.Add(new GraphProblem { Text = $"local \"{v.Name}\" needs the event whose runs have it (\"owner\")" });
                        else if (!defs.TryGetValue(v.Owner, out NodeDef e) || e.Role != NodeRole.Event) problems.Add(new GraphProblem { Text = $"local \"{v.Name}\": \"{v.Owner}\" is no event of this graph" });
                        else locals[v.Name] = v;
                    }
                }
            // This check runs in bodies too. The remainder returns early in a body, because locals
            // stays empty there.
            foreach (Wire w in g.Wires)                    // an expression is typed on the node: a wire there is read as nothing
                if (w.In == "expression" && w.To != null && defs.TryGetValue(w.To, out NodeDef node) && node.Id == "math/Expression")
                    problems.Add(new GraphProblem { Node = w.To, Pin = w.In, Text = "an expression is typed on the node, not wired" });
            if (locals.Count == 0) return;
            Dictionary<string, HashSet<string>> reach = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (GraphNode n in g.Nodes)
                if (defs.TryGetValue(n.Id, out NodeDef d) && d.Role == NodeRole.Event) Walk(g, defs, n.Id, reach);
            Dictionary<string, HashSet<string>> worked = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (GraphNode n in g.Nodes)
            {
                if (!defs.TryGetValue(n.Id, out NodeDef d)) continue;
                foreach (string name in LocalsUsed(n, d, locals))
                {
                    GraphVar v = locals[name];
                    // A pure node is not on a run, so its events come from the nodes that ask for
                    // its value. Any other node uses its reach entry; a node no event reaches is
                    // skipped.
                    HashSet<string> here = d.Role == NodeRole.Pure ? AskedIn(g, defs, n.Id, reach, worked, new HashSet<string>(StringComparer.Ordinal)) : (reach.TryGetValue(n.Id, out HashSet<string> up) ? up : null);
                    if (here is null) continue;
                    // One problem is reported per node and local, naming the first foreign event.
                    // Example: local "t" owned by event e1, read by a get node reached by e1 and
                    // e2, gives a problem naming e2's title.
                    foreach (string r in here) if (r != v.Owner)
                        { problems.Add(new GraphProblem { Node = n.Id, Text = $"\"{v.Name}\" is \"{Title(defs, v.Owner)}\"'s own: it can't be used in a run of \"{Title(defs, r)}\"" }); break; }
                }
            }
        }
        /// <summary>
        /// Falls back to the raw id when the node is unknown, so the message still names something.
        /// </summary>
        private static string Title(Dictionary<string, NodeDef> defs, string id) => defs.TryGetValue(id, out NodeDef d) ? d.Title : id;
        /// <summary>The events a node may run within: those that get there by their own run - forwards along the
        /// run's wires.</summary>
        private static void Walk(Graph g, Dictionary<string, NodeDef> defs, string ev, Dictionary<string, HashSet<string>> reach)
        {
            Queue<string> q = new Queue<string>();
            // Breadth-first search along exec outputs only. Data wires do not carry a run, so they
            // are not followed.
            q.Enqueue(ev);
            if (!reach.TryGetValue(ev, out HashSet<string> into)) reach[ev] = into = new HashSet<string>(StringComparer.Ordinal);
            into.Add(ev);
            while (q.Count > 0)
            {
                string n = q.Dequeue();
                if (!defs.TryGetValue(n, out NodeDef d)) continue;
                foreach (PinDef p in d.Pins)
                    if (p.Out && p.IsExec)
                        foreach (Wire o in g.OutOf(n, p.Name))
                        {
                            if (o.To == null) continue;
                            if (!reach.TryGetValue(o.To, out HashSet<string> got)) reach[o.To] = got = new HashSet<string>(StringComparer.Ordinal);
                            // Add returns false when this event already reached the node. That
                            // stops a loop of exec wires from being walked forever.
                            if (got.Add(ev)) q.Enqueue(o.To);
                        }
            }
        }
        /// <summary>Which runs' events read this pure node - those that ask it down a data wire, transitively.
        /// A cycle of pure asks is no rule at all: none.</summary>
        private static HashSet<string> AskedIn(Graph g, Dictionary<string, NodeDef> defs, string node, Dictionary<string, HashSet<string>> reach, Dictionary<string, HashSet<string>> worked, HashSet<string> visiting)
        {
            // worked is shared across every call from CheckScopes, so each pure node's answer is
            // computed once. visiting is new for each top-level ask.
            if (worked.TryGetValue(node, out HashSet<string> done)) return done;
            HashSet<string> into = new HashSet<string>(StringComparer.Ordinal);
            // Re-entering a node that is still being asked gives an empty set. This breaks a cycle
            // of pure nodes.
            if (!visiting.Add(node)) return into;
            foreach (Wire w in g.Wires)
                if (w.From == node && w.To != null && defs.TryGetValue(w.To, out NodeDef to) && to.Pin(w.In) is PinDef pin && !pin.IsExec) {
                    if (to.Role == NodeRole.Pure) into.UnionWith(AskedIn(g, defs, w.To, reach, worked, visiting));
                    else if (reach.TryGetValue(w.To, out HashSet<string> up)) into.UnionWith(up);
                }
            worked[node] = into;
            return into;
        }
        /// <summary>The local variables a node touches by its name (a get/set, a varOp) or by an expression.</summary>
        private static IEnumerable<string> LocalsUsed(GraphNode n, NodeDef d, Dictionary<string, GraphVar> locals)
        {
            string id = n.Node;
            string name = null;
            if (id.StartsWith("var/get/", StringComparison.Ordinal)) name = id.Substring("var/get/".Length);
            else if (id.StartsWith("var/set/", StringComparison.Ordinal)) name = id.Substring("var/set/".Length);
            else if (id.StartsWith("var/op/", StringComparison.Ordinal)) { int dot = id.IndexOf('/', "var/op/".Length); if (dot > 0) name = id.Substring(dot + 1); }
            if (name != null && locals.ContainsKey(name)) yield return name;
            // GraphExpression.Names supplies the names in the text. Only those that are tracked
            // locals are yielded.
            if (d.Id == "math/Expression" && n.Values.TryGetValue("expression", out JToken e) && e != null && e.Type == JTokenType.String)
                foreach (string t in GraphExpression.Names((string)e))
                    if (locals.ContainsKey(t)) yield return t;
        }

        /// <summary>Keep the nodes that call one function matching its shape, across every place it is drawn - the top
        /// of this graph and the bodies of the functions kept with it. inputs and outputs map old name to new, null for
        /// one the shape no longer has. The value and the wire move with whichever they were plugged to; a pin the
        /// shape dropped takes its wires with it.</summary>
        public static int Follow(Graph g, string functionId, IReadOnlyDictionary<string, string> inputs, IReadOnlyDictionary<string, string> outputs)
        {
            if (g == null || string.IsNullOrEmpty(functionId)) return 0;
            int moved = 0;
            // Only nodes whose node name equals functionId are repinned. The recursion then covers
            // each function body held here.
            foreach (GraphNode n in g.Nodes) if (n.Node == functionId) moved += Repin(g, n, inputs, outputs);
            foreach (GraphFunction f in g.Functions) moved += Follow(f.Body, functionId, inputs, outputs);
            return moved;
        }
        /// <summary>A body's own fn/in and fn/out - its shape, read there as what it asks and what it answers. The
        /// nodes are addressed by their names, which are built in.</summary>
        public static int FollowBody(GraphFunction f, IReadOnlyDictionary<string, string> inputs, IReadOnlyDictionary<string, string> outputs)
        {
            if (f?.Body == null) return 0;
            int moved = 0;
            foreach (GraphNode n in f.Body.Nodes)
                if (n.Node == "fn/in") moved += Repin(f.Body, n, null, inputs);
                else if (n.Node == "fn/out") moved += Repin(f.Body, n, outputs, null);
            return moved;
        }
        private static int Repin(Graph g, GraphNode n, IReadOnlyDictionary<string, string> inputs, IReadOnlyDictionary<string, string> outputs)
        {
            int n1 = 0;
            if (inputs != null)
                {
                    // A pin mapped to its own name is left alone.
                    // The value moves to the new name, or is dropped when the pin is gone; either
                    // counts as one change.
                    Dictionary<string, JToken> taken = new Dictionary<string, JToken>(StringComparer.Ordinal);
                    // Values are taken out in a first pass and placed in a second, which makes
                    // swaps work. With {a→b, b→a} and values a=1, b=2, the result is b=1, a=2; a
                    // single pass would lose one value.
                    foreach (KeyValuePair<string, string> r in inputs)
                        if (r.Key != r.Value && n.Values.TryGetValue(r.Key, out JToken v)) { n.Values.Remove(r.Key); taken[r.Key] = v; n1++; }
                    foreach (KeyValuePair<string, string> r in inputs)
                        if (r.Value != null && taken.TryGetValue(r.Key, out JToken v2)) n.Values[r.Value] = v2;
                    // Wires into a dropped pin are removed, and each removed wire counts one. The
                    // next loop then moves wires into renamed pins, visiting each wire once so a
                    // swap is not undone.
                    n1 += g.Wires.RemoveAll(w => w.To == n.Id && w.In != null && inputs.TryGetValue(w.In, out string gone) && gone == null);   // a member the shape dropped takes its wire with it
                    foreach (Wire w in g.Wires) if (w.To == n.Id && w.In != null && inputs.TryGetValue(w.In, out string to) && to != null && to != w.In) { w.In = to; n1++; }
                }
            if (outputs != null)
                {
                    // The same for wires leaving this node. Values are not touched on this side,
                    // since an output holds none.
                    n1 += g.Wires.RemoveAll(w => w.From == n.Id && w.Out != null && outputs.TryGetValue(w.Out, out string gone) && gone == null);
                    foreach (Wire w in g.Wires) if (w.From == n.Id && w.Out != null && outputs.TryGetValue(w.Out, out string to) && to != null && to != w.Out) { w.Out = to; n1++; }
                }
            return n1;
        }

        /// <summary>Replace an old node name with a new one everywhere a graph spoke it, moving the values and wires
        /// of renamed pins along with it.</summary>
        private static void Renames(Graph g)
        {
            foreach (GraphNode n in g.Nodes)
                if (NodeCatalog.Renamed(n.Node, out string to, out string[] pins))
                {
                    n.Node = to;
                    if (pins != null) for (int i = 0; i + 1 < pins.Length; i += 2)
                    { string from = pins[i], pin = pins[i + 1];
                        if (n.Values.TryGetValue(from, out JToken v)) { n.Values.Remove(from); n.Values[pin] = v; }
                        // Moves both ends: wires into the renamed pin and wires out of it on this
                        // node.
                        foreach (Wire w in g.Wires) { if (w.To == n.Id && w.In == from) w.In = pin; if (w.From == n.Id && w.Out == from) w.Out = pin; }
                    }
                }
        }
    }
}
