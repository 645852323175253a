using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Modding.Graphs;

namespace Modding.Bench.Flow
{
    /// <summary>
    /// The things you can add to a graph: every node, every pin on the graph's
    /// variables, and the function the graph is writing.
    /// </summary>
    public static class Palette
    {
        // These categories lead the list, in this order.
        private static readonly string[] First = { "Events", "Flow", "Variables" };
        /// <summary>
        /// Categories whose folder matches here, in any case, rank with the mod's own at 10: after
        /// Variables (8), before every tree category (12 and on).
        /// </summary>
        public static readonly HashSet<string> Early =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Compared by reference: the rank table is rebuilt only when NodeCatalog.Categories hands
        /// back a different list.
        /// </summary>
        private static IReadOnlyList<NodeCategory> _treeOf;
        private static Dictionary<string, int> _rank;

        /// <summary>
        /// When false, nodes that are not simple are left out altogether.
        /// </summary>
        public static bool GameCode = true;

        /// <summary>
        /// Above this many unsearched items, Rows folds them under one head per folder. At or under
        /// it, the list is flat.
        /// </summary>
        public const int Folds = 40;

        public static bool HasBook(IReadOnlyList<NodeDef> catalog)
        {
            if (catalog != null) foreach (NodeDef c in catalog) if (c.InBook) return true;
            return false;
        }

        // fn/ and var/ nodes count as simple, so they stay beside what the book teaches.
        private static bool Friendly(NodeDef def, bool book)
        {
            // Once any catalog node is in the book, being in the book replaces Simple as the test.
            // The prefixes are ordinal, so "Fn/" does not count.
            return (book ? def.InBook : def.Simple) || def.Id.StartsWith("fn/", StringComparison.Ordinal) || def.Id.StartsWith("var/", StringComparison.Ordinal);
        }

        /// <summary>
        /// The graph's variables, then the catalog, filtered by the search words and by the pin a wire is
        /// dragged from.
        /// </summary>
        /// Search: every word has to match somewhere; results are sorted by score, and cut at most.
        /// Without words the list is sorted by category.
        public static PaletteFound Find(IReadOnlyList<NodeDef> catalog, Graph graph, string query, bool all, PinDef from,
            int most = 300)
        {
            var found = new PaletteFound();
            string[] words = Words(query);
            // The first offer of an id wins. Variables are offered first, so a variable node beats
            // a catalog entry with the same id.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // One entry per family: the one that fits, whatever it is called.
            var families = new Dictionary<string, PaletteItem>(StringComparer.Ordinal);
            bool book = HasBook(catalog);
            void Offer(NodeDef def, bool simple)
            {
                if (def == null || string.IsNullOrEmpty(def.Id) || !seen.Add(def.Id)) return;
                // These are dropped before the count, so MoreUnderAll never includes them.
                if (!simple && !GameCode) return;
                // Given a pin, what fits is what the pin calls for.
                PinDef joins = null;
                if (from != null)
                    if ((joins = Joining(def, from)) == null) return;
                int score = words.Length == 0 ? 0 : Score(def, words);
                if (words.Length != 0 && score <= 0) return;
                // The count is taken only after the pin and word filters, so it is what "all"
                // would actually add.
                if (!all && !simple) { found.MoreUnderAll++; return; }

                // How well it joins the pin, then simple nodes, then what the book teaches.
                score += (joins != null ? FitScore(from, joins) : 0)
                      + (simple != false ? 1 : 0)
                      + (book && def.InBook ? 1000 : 0);
                // Fit (5 to 30) and simple (1) only break ties between word scores, which run in
                // the tens and hundreds. A book node's 1000 puts it above every non-book match.
                NodeFamily family = def.Family != null ? NodeCatalog.FamilyOf(def.Id) : null;
                PaletteItem open;
                // A family keeps one item. Its first member fixes title and category. A later
                // member replaces Def, Joins and Score only on a strictly higher score, so ties
                // keep the earlier one.
                if (family != null && families.TryGetValue(family.Key, out open))
                    { if (score > open.Score) { open.Def = def; open.Joins = joins;
                        open.Score = score; }
                      return; }
                var item = new PaletteItem { Def = def,
                    Title = family != null ? family.Title : NodeLayout.TitleOf(def, def.Id),
                    Category = string.IsNullOrEmpty(family?.Category)
                        ? (string.IsNullOrEmpty(def.Category) ? "Other" : def.Category) : family.Category,
                    Joins = joins, Score = score, Family = family };
                found.Items.Add(item);
                if (family != null) families[family.Key] = item;
            }
            if (graph != null)
                foreach (GraphVar gv in graph.Vars)
                {
                    if (string.IsNullOrEmpty(gv.Name)) continue;
                    // Every named variable offers two nodes, both simple, ahead of the catalog.
                    Offer(NodeCatalog.ForVar(gv, false), true);
                    Offer(NodeCatalog.ForVar(gv, true), true);
                }
            if (catalog != null)
                foreach (NodeDef def in catalog)
                    if (!def.Advanced || all || words.Length != 0) Offer(def, Friendly(def, book));
            if (words.Length != 0)
                found.Items.Sort((a, b) =>
                {
                    // Highest score first. Equal scores go by title, ignoring case.
                    int by = b.Score.CompareTo(a.Score);
                    return by != 0 ? by : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                });
            else
                found.Items.Sort((a, b) =>
                {
                    // Rank, then category name to split equal ranks (every early one shares 10,
                    // every unknown one int.MaxValue / 2), then the def's Order, then title.
                    int c = CategoryOrder(a.Category).CompareTo(CategoryOrder(b.Category));
                    if (c == 0) c = string.Compare(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);
                    if (c == 0) c = a.Def.Order.CompareTo(b.Def.Order);
                    if (c == 0) return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                    return c;
                });
            // Only a search is cut to most. The browsed list keeps everything.
            if (words.Length != 0 && found.Items.Count > most) found.Items.RemoveRange(most, found.Items.Count - most);
            return found;
        }

        /// <summary>
        /// Where a category sits.
        /// </summary>
        /// Events, Flow, Variables: the shape of a graph. What it watches, what runs it, where its data is kept. In
        /// that order, whatever the catalog calls them.
        ///
        /// Then the early ones and the mod's own, its required mods and the library.
        ///
        /// Then the rest, in the category tree's order.
        private static int CategoryOrder(string category)
        {
            string top = Top(category);
            for (int i = 0; i < First.Length; i++)
                if (string.Equals(top, First[i], StringComparison.OrdinalIgnoreCase)) return i * 4;
            if (Early.Contains(top) || top == "This mod" || top == "Required mods" || top == "Library") return First.Length * 4 - 2;
            IReadOnlyList<NodeCategory> tree = NodeCatalog.Categories;
            if (tree != _treeOf || _rank == null)
            {
                _treeOf = tree;
                _rank = new Dictionary<string, int>(StringComparer.Ordinal);
                // Tree entries start at 12, past the fixed bands. A path listed twice keeps its
                // later index.
                for (int i = 0; i < tree.Count; i++) _rank[tree[i].Path] = i + First.Length * 4;
            }
            // The full path is tried first, so a listed sub-category keeps its own place;
            // otherwise it takes its folder's. The lookup here is ordinal, unlike the case-free
            // checks above.
            if (_rank.TryGetValue(category, out int at)) return at;
            if (_rank.TryGetValue(top, out int under)) return under;
            return int.MaxValue / 2; // Not in the tree: at the end.
        }

        /// <summary>
        /// "Math/Vector" shows as "Math › Vector". Null gives "".
        /// </summary>
        public static string Shown(string category) => (category ?? "").Replace("/", " › ");

        /// <summary>A category's folder: the first of its names.</summary>
        public static string Top(string category)
        {
            // "Math/Vector/Ops" gives "Math". With no slash it gives the whole string, and null
            // gives "".
            int cut = (category ?? "").IndexOf('/');
            return cut < 0 ? (category ?? "") : category.Substring(0, cut);
        }

        /// <summary>Whatever sits under the folder, drawn the way its word is. Null for a leaf.</summary>
        public static string Under(string category)
        {
            int cut = (category ?? "").IndexOf('/');
            // "Math/Vector/Ops" gives "Vector › Ops".
            return cut < 0 ? null : Shown(category.Substring(cut + 1));
        }

        public static List<PaletteRow> Rows(PaletteFound found, bool searching, ICollection<string> opened)
        {
            var rows = new List<PaletteRow>(Math.Min(found.Items.Count, 400) + 32);
            // Search results are one flat run in score order, with no strips.
            if (searching)
            {
                foreach (PaletteItem item in found.Items) rows.Add(new PaletteRow { Kind = PaletteRow.Kinds.Node, Item = item });
                return rows;
            }
            bool folded = found.Items.Count > Folds;
            var sizes = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts cover every item in a folder, including the ones a closed head hides.
            if (folded) foreach (PaletteItem item in found.Items)
            {
                string top = Top(item.Category);
                sizes[top] = sizes.TryGetValue(top, out int n) ? n + 1 : 1;
            }
            string head = null, sub = null;
            foreach (PaletteItem item in found.Items)
                if (!folded)
                {
                    // Flat: a strip over the nodes that follow it.
                    if (item.Category != sub) { sub = item.Category; rows.Add(new PaletteRow { Kind = PaletteRow.Kinds.Group, Text = Shown(sub) }); }
                    rows.Add(new PaletteRow { Kind = PaletteRow.Kinds.Node, Item = item });
                }
                else
                {
                    string top = Top(item.Category);
                    bool open = opened != null && opened.Contains(top);
                    // A head is added whenever the folder differs from the previous item's, so
                    // grouping follows the order Find sorted into.
                    if (top != head)
                    {
                        head = top;
                        // Cleared so the first open item under a new head always gets its strip.
                        sub = null;
                        rows.Add(new PaletteRow { Kind = PaletteRow.Kinds.Head, Text = top, Key = top, Count = sizes[top], Open = open });
                    }
                    // A closed folder shows only its head.
                    if (!open) continue;
                    if (item.Category != sub)
                    {
                        // What the node was filed under, after the first — which IS the head.
                        sub = item.Category;
                        string under = Under(sub);
                        // A category with no "/" is the head itself and gets no strip.
                        if (under != null) rows.Add(new PaletteRow { Kind = PaletteRow.Kinds.Group, Text = under, Inside = true });
                    }
                    rows.Add(new PaletteRow { Kind = PaletteRow.Kinds.Node, Item = item, Inside = true });
                }
            return rows;
        }

        // ---- scoring ----------------------------------------------

        public static string[] Words(string query)
        {
            // "  Add\tInt " gives ["add", "int"]. Null or blank gives no words, which Find treats
            // as browsing.
            return string.IsNullOrWhiteSpace(query) ? Array.Empty<string>() : query.Trim().ToLowerInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // A node's lower-cased search text, cached per node so it is not rebuilt on every keystroke.
        private static Lower Of(NodeDef def)
        {
            if (Lowered.TryGetValue(def, out Lower hit)) return hit;
            hit = new Lower
            {
                Title = NodeLayout.TitleOf(def, def.Id).ToLowerInvariant(),
                Category = (def.Category ?? "").ToLowerInvariant(),
                Id = (def.Id ?? "").ToLowerInvariant(),
                About = (def.Tip ?? "").ToLowerInvariant(),
                Keywords = KeywordsOf(def),
            };
            Lowered.AddOrUpdate(def, hit);
            return hit;
        }

        // Keywords plus the family's title and the variant's own word.
        private static string[] KeywordsOf(NodeDef def)
        {
            var keywords = new List<string>();
            foreach (string k in def.Keywords ?? Array.Empty<string>()) if (!string.IsNullOrEmpty(k)) keywords.Add(k.ToLowerInvariant());
            if (def.Family != null)
            {
                NodeFamily family = NodeCatalog.FamilyOf(def.Id);
                if (family != null) keywords.Add((family.Title ?? "").ToLowerInvariant());
            }
            if (!string.IsNullOrEmpty(def.Variant)) keywords.Add(def.Variant.ToLowerInvariant());
            return keywords.ToArray();
        }

        /// <summary>
        /// A node's search text, lower-cased.
        /// </summary>
        private sealed class Lower
        {
            public string Title, Category, Id, About;
            public string[] Keywords;
        }

        private static readonly ConditionalWeakTable<NodeDef, Lower> Lowered = new ConditionalWeakTable<NodeDef, Lower>();

        /// <summary>
        /// Scores a node against search words. Positive, higher is better; zero when any word matches nothing.
        ///
        /// A node whose own name carries the word beats one that merely lists it under keywords. A word starting
        /// a word of the title beats one starting any other word. That is all a little fuzziness needs, without
        /// making "add" find an "Add" node named something else.
        /// </summary>
        public static int Score(NodeDef def, string[] words)
        {
            Lower s = Of(def);
            string title = s.Title;
            string category = s.Category;
            string id = s.Id;
            int score = 0;
            // For words ["add"], a title "add" scores 200 + 80 − 3 / 4 = 280, and "add int" scores
            // 120 + 80 − 7 / 4 = 199.
            if (title == string.Join(" ", words)) score += 200;
            else if (title.StartsWith(string.Join(" ", words), StringComparison.Ordinal)) score += 120;
            foreach (string w in words)
            {
                int best = 0;
                if (title.StartsWith(w, StringComparison.Ordinal)) best = 80;
                else if (WordStart(title, w)) best = 60;
                else if (title.Contains(w)) best = 40;
                // A keyword only raises best; it never lowers a title match.
                foreach (string k in s.Keywords)
                    if (k.StartsWith(w, StringComparison.Ordinal)) best = Math.Max(best, 30);
                    else if (k.Contains(w)) best = Math.Max(best, 15);
                // Category, id and tip count only when nothing in the name matched, and least of all.
                if (best == 0 && (WordStart(category, w) || category.StartsWith(w, StringComparison.Ordinal))) best = 20;
                if (best == 0 && id.Contains(w)) best = 10;
                if (best == 0 && s.About.Length > 0 && (WordStart(s.About, w) || s.About.StartsWith(w, StringComparison.Ordinal))) best = 8;
                // One unmatched word sinks the node. The length penalty is up to 10, so a lone
                // word found only in the tip (8) scores 0 or less on a title of 32+ characters,
                // and Find drops it.
                if (best == 0) return 0;
                score += best;
            }
            // Among equals, the shorter name is the more exact one.
            return score - Math.Min(title.Length, 40) / 4;
        }

        private static bool WordStart(string text, string w)
        {
            // The loop starts at 1 because a match at position 0 is left to the StartsWith checks.
            // A boundary is any char that is not a letter or digit.
            for (int i = 1; i < text.Length; i++) if (!char.IsLetterOrDigit(text[i - 1]) && string.CompareOrdinal(text, i, w, 0, w.Length) == 0) return true;
            return false;
        }

        // ---- what joins what --------------------------------------

        /// <summary>
        /// The pin of a node that a wire from the given pin would join: the best fitting one, or null when none
        /// fits. An output never joins an entry node.
        /// </summary>
        public static PinDef Joining(NodeDef def, PinDef from)
        {
            PinDef found = null;
            int by = -1;
            if (from.Out && def.Role == NodeRole.Entry) return null;
            // Only pins facing the other way are tried. Fits always gets the output pin first.
            foreach (PinDef p in def.Pins)
                if (p.Out == from.Out) continue;
                else if (from.Out ? NodeCatalog.Fits(from, p) : NodeCatalog.Fits(p, from))
                {
                    int score = FitScore(from, p);
                    // Strictly greater, so among equal fits the first pin listed wins.
                    if (score > by) { found = p; by = score; }
                }
            return found;
        }

        private static int FitScore(PinDef from, PinDef to)
        {
            // Same kind scores 30 when the types match or either is untyped, else 25. Int with
            // Float scores 20, either Any 10, and any other pair Fits allowed 5.
            if (from.Kind == to.Kind)
                return from.Type == to.Type || string.IsNullOrEmpty(to.Type) || string.IsNullOrEmpty(from.Type) ? 30 : 25;
            if ((from.Kind == PinKind.Int && to.Kind == PinKind.Float) || (from.Kind == PinKind.Float && to.Kind == PinKind.Int)) return 20;
            return to.Kind == PinKind.Any || from.Kind == PinKind.Any ? 10 : 5;
        }
    }
}
