/*
 * Builds a DocBook of modding documentation from markdown chapters under the source folder and
 * from the game's node catalog, function library and graph templates. Make reads toc.json and
 * turns each group into pages according to its reference kind. A second pass then gathers every
 * page's heading anchors, fills @list placeholders, resolves links and checks picture, node and
 * graph references, and a last pass hides drafts. The private maps of anchors, category pages and
 * taken ids are shared by these passes and are cleared at the start of each Make, so one DocMaker
 * can build again, for example after Lang changes. Missing files, duplicate page ids and dead
 * links are recorded as text in Problems while the build goes on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Modding.Graphs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Docs
{
    public sealed partial class DocMaker
    {
        /// <summary>Relative to the project: where the modding docs' sources live. Not in Assets, so the game skips it.</summary>
        public const string SourceFolder = "ArtTools/moddocs";

        /// <summary>
        /// Project folder that every source path, example graph path and the paths reported through
        /// Rel are taken from.
        /// </summary>
        public readonly string Root;
        /// <summary>
        /// Copied into each book Make produces; nothing else here reads it.
        /// </summary>
        public int Format;

        /// <summary>
        /// Decides what Hide rewrites or removes; Hide does nothing unless Drafts.Known is true and
        /// Drafts.Ids is non-empty.
        /// </summary>
        public DocDrafts Drafts = DocDrafts.None("");

        /// <summary>
        /// Human-readable messages about missing files, duplicate ids, dead links and unknown
        /// references, each prefixed with a file path or page id. Cleared by Make.
        /// </summary>
        public readonly List<string> Problems = new List<string>();
        public readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Picks the chapter folder under chapters/, with a fallback to "en" per chapter, and is
        /// stamped on the book.
        /// </summary>
        public string Lang = "en";

        /// <summary>
        /// The book under construction; replaced by a fresh DocBook at each Make, and every builder
        /// method below adds to it.
        /// </summary>
        DocBook _book;
        /// <summary>
        /// Page id to the set of anchors of that page's top-level blocks, filled by Anchors before
        /// any link is resolved, so Resolve can check a "#heading" part.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> _anchors = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Category path to the id of the listing page made for it, filled in NodeBook and read by
        /// NodeBlocks' "Listed under" link and by cat: links.
        /// </summary>
        readonly Dictionary<string, string> _categoryPage = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of the pages already in the book; Add refuses a second page with the same id, and
        /// Unique consults it to pick a free one.
        /// </summary>
        readonly HashSet<string> _taken = new HashSet<string>(StringComparer.Ordinal);

        public DocMaker(string root) { Root = root; }

        /// <summary>
        /// The docs' source folder under Root; toc.json, chapters/ and pictures/ are read from
        /// here.
        /// </summary>
        public string Source => Path.Combine(Root, SourceFolder);

        /// <summary>
        /// Prepares the static node catalog and library that the nodes, library and templates
        /// groups read. NodeBook.json is loaded only when no book is current and the file exists;
        /// the library is loaded from the same Resources folder the first time and only ensured
        /// after that.
        /// </summary>
        public static void Ready(string root)
        {
            GraphNodes.Ensure();
            var resources = Path.Combine(root, "Assets", "Resources", "ModGraphs");
            if (GraphBook.Current == null && File.Exists(Path.Combine(resources, "NodeBook.json")))
                GraphBook.Use(File.ReadAllText(Path.Combine(resources, "NodeBook.json")));
            if (GraphLibrary.Reader == null) GraphLibrary.LoadFrom(resources);
            else GraphLibrary.Ensure();
        }

        /// <summary>
        /// Order matters: pages of every group are made first, then all anchors are gathered before
        /// any page is finished, because a link may point at a page later in the book. Hide runs
        /// last, so link and node lookups in Finish see the original text.
        /// </summary>
        public DocBook Make()
        {
            // Reset everything a previous build left, so a second Make does not report old
            // problems or see old page ids as taken.
            Problems.Clear();
            Notes.Clear();
            _anchors.Clear();
            _categoryPage.Clear();
            _taken.Clear();
            // The stamp is today's UTC date as year-month-day, formatted with the invariant
            // culture so it reads the same on every machine.
            _book = new DocBook { Lang = Lang, Made = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Format = Format };
            var toc = ReadJson(Path.Combine(Source, "toc.json"));
            // Without a readable toc the book stays empty; ReadJson has already put the reason in
            // Problems.
            if (toc == null) return _book;
            _book.Title = (string)toc["title"] ?? "Modding";
            // Pictures are read before any page is built, and Walk later checks each "pic" block
            // against this list.
            Pictures();
            // A group with a "reference" gets generated pages, and its "chapters" list is then not
            // read; any other group lists chapter ids read from markdown.
            foreach (JObject spec in toc["groups"] as JArray ?? new JArray())
            {
                var group = new DocGroup { Id = (string)spec["id"], Title = (string)spec["title"] };
                _book.Groups.Add(group);
                switch ((string)spec["reference"])
                {
                    case "nodes": NodeBook(group, (string)spec["skip"]); break;
                    case "library": Library(group); break;
                    case "templates": Templates(group); break;
                    // The Brain group is built from the node book too, but only from the
                    // sub-categories under "Brain", each getting its own top-level page.
                    case "brain": NodeBook(group, null, only: "Brain"); break;
                    default:
                        foreach (var id in spec["chapters"] as JArray ?? new JArray()) Chapter(group, (string)id);
                        break;
                }
            }
            // A group whose chapters were all missing or duplicates is dropped from the contents;
            // pages added without a group listing stay in the book.
            _book.Groups.RemoveAll(g => g.Pages.Count == 0);
            foreach (var page in _book.Pages) Anchors(page);
            foreach (var page in _book.Pages) Finish(page);
            Hide();
            return _book;
        }

        /// <summary>
        /// Returns null, after recording why, when the file is missing or is not a valid JSON
        /// object; callers treat null as "skip this part".
        /// </summary>
        JObject ReadJson(string file)
        {
            if (!File.Exists(file)) { Problems.Add(Rel(file) + " isn't there"); return null; }
            try { return JObject.Parse(File.ReadAllText(file)); }
            catch (Exception e) { Problems.Add(Rel(file) + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Shortens a path for messages: under Root it loses the Root prefix and leading separators
        /// and uses forward slashes, for example Root "/p" and "/p/ArtTools/moddocs/toc.json" give
        /// "ArtTools/moddocs/toc.json". A path outside Root is returned unchanged.
        /// </summary>
        string Rel(string file)
        {
            if (!file.StartsWith(Root, StringComparison.Ordinal)) return file;
            return file.Substring(Root.Length).TrimStart('/', '\\').Replace('\\', '/');
        }

        /// <summary>Another language falls back to English chapter by chapter.</summary>
        void Chapter(DocGroup group, string id)
        {
            // chapters/<Lang>/<id>.md first; with Lang "de" and no German file the English one
            // under chapters/en is used instead.
            var source = Path.Combine(Source, "chapters", Lang, id + ".md");
            if (!File.Exists(source) && Lang != "en") source = Path.Combine(Source, "chapters", "en", id + ".md");
            // A chapter named in toc.json with no file in either language is a problem, and the
            // group simply gets no page for it.
            if (!File.Exists(source)) { Problems.Add("toc.json names a chapter \"" + id + "\" with no " + Rel(source)); return; }
            // Markdown problems are tagged with the relative path and passed on into this build's
            // Problems.
            var parsed = DocMarkdown.Parse(File.ReadAllText(source), Rel(source));
            Problems.AddRange(parsed.Problems);
            // The title comes from front matter first, then from the markdown's own title, then
            // falls back to the chapter id; "about" is null when front matter has none.
            var page = new DocPage
            {
                Id = id,
                Title = parsed.Front.TryGetValue("title", out var t) ? t : parsed.Title ?? id,
                Kind = "chapter",
                Group = group.Id,
                About = parsed.Front.TryGetValue("about", out var a) ? a : null,
            };
            // A comma list such as "nodes, pins,wires" becomes the three trimmed keywords "nodes",
            // "pins" and "wires".
            if (parsed.Front.TryGetValue("keywords", out var k))
                page.Keywords = k.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).ToArray();
            page.Blocks.AddRange(parsed.Blocks);
            Add(group, page);
        }

        /// <param name="top">Shown at the top of its group, rather than as one of a page's own pages.</param>
        void Add(DocGroup group, DocPage page, bool top = true)
        {
            // The first page with an id wins; a later one with the same id is reported and not
            // added at all, not even to the book's page list.
            if (!_taken.Add(page.Id)) { Problems.Add("two pages are called \"" + page.Id + "\""); return; }
            _book.Pages.Add(page);
            // Only a top page is listed in its group; node, family, function and template pages
            // are reachable through their Up page and listing rows instead.
            if (top) group.Pages.Add(page.Id);
        }

        /// <summary>
        /// Reads the optional pictures/index.json into the book's picture list: a missing file is
        /// silently fine, a broken one is reported by ReadJson. Absent w and h become 0, full
        /// becomes false and shows becomes an empty array.
        /// </summary>
        void Pictures()
        {
            var index = Path.Combine(Source, "pictures", "index.json");
            if (!File.Exists(index)) return;
            var json = ReadJson(index);
            if (json == null) return;
            foreach (JObject p in json["pictures"] as JArray ?? new JArray())
                _book.Pictures.Add(new DocPicture
                {
                    Id = (string)p["id"],
                    File = (string)p["file"],
                    W = (int?)p["w"] ?? 0,
                    H = (int?)p["h"] ?? 0,
                    Caption = (string)p["caption"],
                    Full = (bool?)p["full"] ?? false,
                    Shows = p["shows"] is JArray a ? a.ToObject<string[]>() : Array.Empty<string>(),
                });
        }

        /// <summary>
        /// True when a block, or any item nested in it, mentions a draft in its plain span text,
        /// its caption or any table cell; rows and pins are not looked at.
        /// </summary>
        bool Named(DocBlock b) =>
            Drafts.Mentions(DocBook.Plain(b.Spans)) || Drafts.Mentions(b.Caption) ||
            ((b.Table ?? new List<List<List<DocSpan>>>()).Any(row => row.Any(cell => Drafts.Mentions(DocBook.Plain(cell))))) ||
            (b.Items ?? new List<DocBlock>()).Any(Named);

        /// <summary>Drops the blocks showing a picture that is gone, at any depth.</summary>
        static void Unpicture(List<DocBlock> blocks, HashSet<string> gone)
        {
            // Removes matching "pic" blocks from this list first, then recurses into the items of
            // the blocks that remain.
            if (gone.Count == 0) return;
            blocks.RemoveAll(p => p.Kind == "pic" && gone.Contains(p.Ref));
            foreach (var b in blocks)
                if (b.Items != null) Unpicture(b.Items, gone);
        }

        /// <summary>
        /// What the studio has not approved stays out of the book: a picture that shows a draft
        /// goes, with the blocks showing it, and a draft named in the words gives way to its
        /// stand-in.
        /// </summary>
        void Hide()
        {
            // With no draft ids known there is nothing to hide, and the book is left exactly as
            // Finish made it.
            if (!Drafts.Known || Drafts.Ids.Count == 0) return;
            var gone = new HashSet<string>(StringComparer.Ordinal);
            // A picture goes as soon as any one of the ids it shows is a draft; its id goes into
            // gone so blocks showing it can be dropped on every page.
            foreach (var p in _book.Pictures)
                if (p.Shows.Any(id => Drafts.Ids.Contains(id))) gone.Add(p.Id);
            _book.Pictures.RemoveAll(p => gone.Contains(p.Id));
            foreach (var page in _book.Pages)
            {
                Unpicture(page.Blocks, gone);
                foreach (var b in page.Blocks) Hide(b);
            }
        }

        /// <summary>
        /// Rewrites every text of one block in place through the Drafts filters and returns whether
        /// any of them matched. Code goes through InCode, prose through InWords; rows, pins and
        /// table cells are included, and nested items are handled recursively.
        /// </summary>
        bool Hide(DocBlock b)
        {
            bool changed = false;
            // Local helpers that pass text through the filter and record in changed whether
            // anything was hit.
            string Words(string s) { var r = Drafts.InWords(s, out bool hit); changed |= hit; return r; }
            string Code(string s) { var r = Drafts.InCode(s, out bool hit); changed |= hit; return r; }
            void Text(List<DocSpan> spans)
            {
                // A span keeps its kind: a code span is filtered as code, any other span as words.
                foreach (var s in spans ?? new List<DocSpan>()) s.Text = s.Code ? Code(s.Text) : Words(s.Text);
            }
            Text(b.Spans);
            // Only a "code" block's Text is filtered here; for other kinds Text is left as it is.
            if (b.Kind == "code") b.Text = Code(b.Text);
            b.Caption = Words(b.Caption);
            foreach (var row in b.Table ?? new List<List<List<DocSpan>>>()) foreach (var cell in row) Text(cell);
            foreach (var r in b.Rows ?? new List<DocRow>()) { r.Title = Words(r.Title); r.About = Words(r.About); r.Tag = Code(r.Tag); }
            foreach (var p in b.Pins ?? new List<DocPin>()) { p.Default = Code(p.Default); p.Tip = Words(p.Tip); }
            foreach (var item in b.Items ?? new List<DocBlock>()) changed |= Hide(item);
            return changed;
        }

        /// <summary>
        /// Page ids for a node and for a family, built with Slug so page and link agree; for
        /// example "flow/Branch" gives "node/flow-branch".
        /// </summary>
        public static string NodePage(string nodeId) => "node/" + Slug(nodeId);
        public static string FamilyPage(string key) => "node/family-" + Slug(key);

        /// <summary>Lowercase words with dashes, spaces and accents folded away. Stable, so a page and the link to it agree.</summary>
        public static string Slug(string s)
        {
            // Traced on "Café Menu/Sub": FormD splits é into e plus a combining mark, the mark is
            // skipped, letters are lowercased, and the space and slash each set dash, which adds
            // one "-" before the next kept character, giving "cafe-menu-sub". Dots are kept; a run
            // of other characters becomes one dash, and leading or trailing ones vanish. A null
            // input gives "".
            var sb = new StringBuilder();
            bool dash = false;
            foreach (var ch in (s ?? "").Normalize(NormalizationForm.FormD))
            {
                if (char.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                char c = char.ToLowerInvariant(ch);
                // Only ASCII letters, digits and dots survive; any other character, including
                // non-ASCII letters that do not decompose, only acts as a separator.
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.')
                { if (dash && sb.Length > 0) sb.Append('-'); sb.Append(c); dash = false; }
                else dash = true;
            }
            return sb.ToString();
        }

        /// <summary>Variants like run and cost variables get one page each; a node inside a function isn't listed here.</summary>
        void NodeBook(DocGroup group, string skip, string only = null)
        {
            // Advanced nodes and nodes without a category never get pages here.
            var nodes = NodeCatalog.NodesFor(null).Where(d => !d.Advanced && d.Category != null).ToList();
            var cats = NodeCatalog.Categories;
            // Any top category the catalog fails to list still gets its page, after the listed ones.
            var tops = new List<NodeCategory>();
            // Only non-advanced categories without a slash count as top categories, in the
            // catalog's order.
            foreach (var c in cats) if (!c.Advanced && !c.Path.Contains('/')) tops.Add(c);
            foreach (var d in nodes)
            {
                var head = Top(d.Category);
                // A missing head is added with its path as its title.
                if (!tops.Exists(c => c.Path == head)) tops.Add(new NodeCategory { Path = head, Title = head, Order = int.MaxValue });
            }

            // The full node book first adds the "nodes" overview page, so it leads the group; its
            // blocks are filled at the end, once its sibling pages exist.
            if (only == null)
            {
                var page = new DocPage { Id = "nodes", Title = group.Title, Kind = "list", Group = group.Id };
                Add(group, page);
            }
            else foreach (var sub in cats)
            {
                if (!sub.Path.StartsWith(only + "/", StringComparison.Ordinal)) continue;
                var here = nodes.Where(d => d.Category == sub.Path).ToList();
                if (here.Count == 0) continue;
                var page = new DocPage { Id = "nodes/" + Slug(sub.Path), Title = sub.Title, Kind = "list", Group = group.Id, About = sub.About };
                // Each such sub-category is recorded, so a "Listed under" or cat: link finds it
                // directly.
                _categoryPage[sub.Path] = page.Id;
                Add(group, page);
                CategoryPages(group, page, sub, here, cats);
            }
            if (only != null) return;
            foreach (var top in tops)
            {
                // Library and Brain have groups of their own.
                bool library = top.Path == "Library";
                bool brain = top.Path == "Brain";
                // Here only is null, so the test skips Library, Brain and the category the group's
                // "skip" names.
                if (only != null ? top.Path != only : library || brain || top.Path == skip) continue;
                // Library functions are left out of the node book; they get their pages in the
                // library group.
                var here = nodes
                    .Where(d => Top(d.Category) == top.Path && !d.Id.StartsWith("fn/game.", StringComparison.Ordinal))
                    .ToList();
                if (here.Count == 0) continue;
                var id = "nodes/" + Slug(top.Path);
                var page = new DocPage { Id = id, Title = top.Title, Kind = "list", Group = group.Id, About = top.About };
                // Only the top category gets an entry here, so links to its sub-categories go
                // through Sub to a heading on this page.
                _categoryPage[top.Path] = id;
                Add(group, page);
                CategoryPages(group, page, top, here, cats);
            }

            // The overview page, filled now that group.Pages holds every category page.
            var spec = _book.Page("nodes");
            if (spec != null && only == null)
            {
                spec.About = "Every node a graph is built from, outside game code: the node book's, in its order.";
                var rows = new List<DocRow>();
                foreach (var cid in group.Pages)
                {
                    if (cid == "nodes") continue;
                    var child = _book.Page(cid);
                    if (child == null) continue;
                    // The tag counts the pages _book.Under returns for that category page.
                    rows.Add(new DocRow { Page = child.Id, Title = child.Title, About = child.About, Tag = _book.Under(child.Id).Count + " pages" });
                }
                spec.Blocks.Add(DocBlock.Plain("p", "The node book is what the bench's node list offers first. Each node has a page: what it does, where it runs, its pins with their tips, and an example where one helps. Nodes that differ by one choice share a page, as they share one node with a dropdown on the bench."));
                spec.Blocks.Add(new DocBlock { Kind = "rows", Rows = rows });
            }
        }

        /// <summary>
        /// The part of a category path before the first slash: "Actions/Sound" gives "Actions", and
        /// "Actions" stays "Actions".
        /// </summary>
        static string Top(string category) { int i = category.IndexOf('/'); return i < 0 ? category : category.Substring(0, i); }

        /// <summary>
        /// Fills one listing page: nodes are sorted by their category's place in the catalog, then
        /// by Order, then by title, and a heading with a fresh rows block starts wherever the
        /// category changes. Each plain node gets a page of its own, and a family gets one shared
        /// page.
        /// </summary>
        void CategoryPages(DocGroup group, DocPage page, NodeCategory top, List<NodeDef> here, IReadOnlyList<NodeCategory> categories)
        {
            var place = new Dictionary<string, int>(StringComparer.Ordinal);
            // Catalog position of each category path; a category missing from the catalog sorts
            // after all listed ones.
            for (int i = 0; i < categories.Count; i++) place[categories[i].Path] = i;
            here.Sort((a, b) =>
            {
                int c = (place.TryGetValue(a.Category, out int p) ? p : int.MaxValue).CompareTo(place.TryGetValue(b.Category, out int q) ? q : int.MaxValue);
                // Equal Order falls back to an ordinal title compare, so the sort result does not
                // depend on the catalog's input order.
                return c != 0 ? c : a.Order == b.Order ? string.Compare(a.Title, b.Title, StringComparison.Ordinal) : a.Order.CompareTo(b.Order);
            });

            if (!string.IsNullOrEmpty(top.About)) page.Blocks.Add(DocBlock.Plain("p", top.About));
            string at = null;
            List<DocRow> rows = null;
            var families = new HashSet<string>(StringComparer.Ordinal);
            foreach (var d in here)
            {
                // A node under a folder of its own gets a heading, so a sub-category reads apart from the one above it.
                if (d.Category != at)
                {
                    at = d.Category;
                    if (at != top.Path)
                    {
                        var sub = categories.FirstOrDefault(c => c.Path == at);
                        // The heading uses the catalog title, or the last path part when the
                        // category is not listed: "Actions/Sound" gives "Sound".
                        var word = sub?.Title ?? at.Substring(at.LastIndexOf('/') + 1);
                        page.Blocks.Add(new DocBlock { Kind = "h2", Spans = new List<DocSpan> { new DocSpan { Text = word } }, Anchor = DocMarkdown.Anchor(word) });
                        if (!string.IsNullOrEmpty(sub?.About)) page.Blocks.Add(DocBlock.Plain("p", sub.About));
                    }
                    rows = new List<DocRow>();
                    page.Blocks.Add(new DocBlock { Kind = "rows", Rows = rows });
                }
                var family = NodeCatalog.FamilyOf(d.Id);
                // A family with a single variant is treated as a plain node, with a node page of
                // its own.
                if (family != null && family.Variants.Length > 1)
                {
                    // Only the first variant reached creates the family's page and row; the
                    // family's later variants add nothing here.
                    if (families.Add(family.Key))
                    {
                        var fp = FamilyPageOf(group, page, family);
                        // The row's About uses the family's about when set, else the family
                        // page's, and its tag joins every variant's label with " · ".
                        rows.Add(new DocRow { Page = fp.Id, Title = family.Title, About = First(family.About ?? fp.About),
                            Tag = string.Join(" · ", family.Variants.Select(v => Label(v))) });
                    }
                }
                else
                {
                    var child = NodePageOf(group, page, d);
                    rows.Add(new DocRow { Page = child.Id, Title = d.Title, About = First(d.Tip), Tag = d.Id });
                }
            }
        }

        /// <summary>Its compact name on the node where there is one, else its label.</summary>
        static string Label(NodeVariant v)
        {
            // A variant not found in the catalog falls back to its label.
            var node = NodeCatalog.Find(v.Id);
            return string.IsNullOrEmpty(node?.Compact) ? v.Label : node.Compact;
        }

        /// <summary>The first sentence of a tip, to stand in a listing: up to the first full stop or colon followed by a space. A break in <c>e.g.</c> doesn't count, and neither does one within the first few characters.</summary>
        public static string First(string about)
        {
            // Null or empty gives null, which listing rows show as no description.
            if (string.IsNullOrEmpty(about)) return null;
            about = about.Replace('\n', ' ').Trim();
            // Traced on "Plays a sound. Then waits.": the dot at index 13 is past 12 and followed
            // by a space, so the result is "Plays a sound.". For "Adds two numbers: a and b" the
            // colon at index 16 is cut off, giving "Adds two numbers". The last dot of "e.g."
            // never counts, and text with no such break comes back whole, trimmed, with newlines
            // turned into spaces.
            for (int i = 0; i < about.Length - 1; i++)
                if ((about[i] == '.' || about[i] == ':') && about[i + 1] == ' ' && i > 12 &&
                    !(i >= 3 && about.Substring(i - 3, 4) == "e.g."))
                    return about.Substring(0, about[i] == ':' ? i : i + 1).Trim();
            return about;
        }

        /// <summary>A node's own page, under its category's page.</summary>
        DocPage NodePageOf(DocGroup group, DocPage up, NodeDef d)
        {
            // The id is made unique here, because Add would drop a page whose id is already taken.
            var page = new DocPage
            {
                Id = Unique(NodePage(d.Id)),
                Title = d.Title,
                Kind = "node",
                Group = group.Id,
                Up = up.Id,
                NodeId = d.Id,
                About = First(d.Tip),
                Keywords = d.Keywords ?? Array.Empty<string>(),
            };
            // whole: true gives the full page, with a "Listed under" row and headed Pins and
            // Example sections.
            NodeBlocks(page.Blocks, d, whole: true);
            Add(group, page, top: false);
            // Registers the page as this node's home; PageOfNode, node: links and code spans
            // naming the node reach it through this entry.
            _book.Nodes[d.Id] = page.Id;
            return page;
        }

        /// <summary>One page for a switch node whose drop-down turns it into several: its choices side by side, each keeping its own pins and example.</summary>
        DocPage FamilyPageOf(DocGroup group, DocPage up, NodeFamily family)
        {
            // The family page is a "node" page with no NodeId; each variant points at its own
            // section instead.
            var page = new DocPage { Id = Unique(FamilyPage(family.Key)), Title = family.Title, Kind = "node", Group = group.Id, Up = up.Id, About = First(family.About) };
            var keywords = new List<string>();
            if (!string.IsNullOrEmpty(family.About)) page.Blocks.Add(DocBlock.Plain("p", family.About));
            page.Blocks.Add(DocBlock.Plain("p", "One node on the bench: its dropdown switches between the choices below, keeping the wires that still fit. In a file each choice has its own id."));

            var labels = new List<List<List<DocSpan>>> { Row("Choice", "Id", "What it does") };
            var anchors = new Dictionary<string, (string title, string anchor)>(StringComparer.Ordinal);
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // First pass: settle each variant's section title and anchor, so the table built next
            // can link to sections that are only added afterwards.
            foreach (var v in family.Variants)
            {
                var def = NodeCatalog.Find(v.Id);
                if (def == null) continue;
                // A label with no letter, such as "2", is completed with the node's title, so it
                // reads like "2 Split".
                var title = v.Label.Any(char.IsLetter) ? v.Label : v.Label + " " + def.Title;
                var anchor = DocMarkdown.Anchor(title);
                // An empty or repeated anchor is replaced by the anchor of the node id, which
                // differs per variant.
                if (anchor.Length == 0 || !taken.Add(anchor)) { anchor = DocMarkdown.Anchor(def.Id); taken.Add(anchor); }
                anchors[v.Id] = (title, anchor);
            }
            // Variants missing from the catalog are skipped in every pass, so the table, the
            // anchors and the sections agree.
            foreach (var v in family.Variants)
            {
                var def = NodeCatalog.Find(v.Id);
                if (def == null) continue;
                labels.Add(new List<List<DocSpan>>
                {
                    new List<DocSpan> { new DocSpan { Text = anchors[v.Id].title, Link = "#" + anchors[v.Id].anchor } },
                    new List<DocSpan> { new DocSpan { Text = def.Id, Code = true } },
                    new List<DocSpan> { new DocSpan { Text = First(def.Tip) ?? "" } },
                });
            }
            page.Blocks.Add(new DocBlock { Kind = "table", Table = labels });

            // whole: false leaves out the Pins and Example headings and the "Listed under" row, so
            // each variant's section stays under its own h2.
            foreach (var v in family.Variants)
            {
                var def = NodeCatalog.Find(v.Id);
                if (def == null) continue;
                page.Blocks.Add(new DocBlock { Kind = "h2", Spans = new List<DocSpan> { new DocSpan { Text = anchors[v.Id].title } }, Anchor = anchors[v.Id].anchor });
                NodeBlocks(page.Blocks, def, whole: false);
                keywords.AddRange(def.Keywords ?? Array.Empty<string>());
                keywords.Add(v.Label);
                keywords.Add(def.Title);
                // A wire to this choice lands here on its section, which the search finds and opens.
                _book.Nodes[def.Id] = page.Id + "#" + anchors[v.Id].anchor;
            }
            // Keywords from every variant, with their labels and titles, keep the first spelling
            // of each case-insensitive duplicate.
            page.Keywords = keywords.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            Add(group, page, top: false);
            return page;
        }

        /// <summary>
        /// Returns id itself if free, else the first free of id-2, id-3 and so on: with "node/x"
        /// and "node/x-2" taken it returns "node/x-3". It does not reserve the id; Add does that.
        /// </summary>
        string Unique(string id)
        {
            if (!_taken.Contains(id)) return id;
            for (int i = 2; ; i++) if (!_taken.Contains(id + "-" + i)) return id + "-" + i;
        }

        /// <summary>
        /// One table row, with each string as a single plain span.
        /// </summary>
        static List<List<DocSpan>> Row(params string[] cells) =>
            cells.Select(c => new List<DocSpan> { new DocSpan { Text = c } }).ToList();

        /// <summary>What a node does, where it runs, its pins and an example. Its kind and category are on the graph.</summary>
        void NodeBlocks(List<DocBlock> blocks, NodeDef d, bool whole)
        {
            // The tip is the page's lead paragraph; the "node" block names the node by id and is
            // checked against the catalog in Walk.
            blocks.Add(DocBlock.Plain("p", string.IsNullOrEmpty(d.Tip) ? "The game's code has no description of this." : d.Tip));
            blocks.Add(new DocBlock { Kind = "node", Ref = d.Id });
            var facts = new List<List<List<DocSpan>>>
            {
                Row("Does", Role(d.Role)),
                Row("Runs", Side(d.Side)),
                new List<List<DocSpan>> { new List<DocSpan> { new DocSpan { Text = "In a file" } }, new List<DocSpan> { new DocSpan { Text = d.Id, Code = true } } },
            };
            // The game's own place for it, linked to its category's page.
            if (whole && d.Category != null)
            {
                var top = Top(d.Category);
                // Inserted at index 2, so the row reads after Does and Runs and before In a file.
                facts.Insert(2, new List<List<DocSpan>>
                {
                    new List<DocSpan> { new DocSpan { Text = "Listed under" } },
                    new List<DocSpan> { new DocSpan { Text = d.Category.Replace("/", " › "),
                        Link = _categoryPage.TryGetValue(d.Category, out var atPage) ? atPage : _categoryPage.TryGetValue(top, out var topPage) ? topPage + Sub(d.Category) : null } },
                });
            }
            if (!string.IsNullOrEmpty(d.Compact)) facts.Add(Row("Drawn", "small, as " + d.Compact));
            // Present only for nodes whose Grows is set.
            if (d.Grows != null) facts.Add(Row("Inputs", "more with + Add pin on the node, at most " + 16));
            blocks.Add(new DocBlock { Kind = "facts", Table = facts });

            var pins = Pins(d);
            if (pins.Count > 0)
            {
                // In a family section no heading is added, so the pins follow the variant's own
                // h2.
                if (whole) blocks.Add(Heading("h2", "Pins"));
                blocks.Add(new DocBlock { Kind = "pins", Pins = pins });
            }
            if (!string.IsNullOrEmpty(d.Example))
            {
                if (whole) blocks.Add(Heading("h2", "Example"));
                // The example is parsed as inline markdown; in a family section it becomes a note
                // starting with an italic "Example:".
                blocks.Add(DocBlock.Words(whole ? "p" : "note", Inline((whole ? "" : "*Example:* ") + d.Example)));
            }
        }

        /// <summary>The anchor of a category's last part, for its heading on its top category's page; empty for a top category.</summary>
        static string Sub(string category)
        {
            // "Actions/Sound/Loud" gives "#" plus the anchor of "Loud"; a top category such as
            // "Actions" gives "".
            int i = category.LastIndexOf('/');
            return i < 0 ? "" : "#" + DocMarkdown.Anchor(category.Substring(i + 1));
        }

        static List<DocSpan> Inline(string s) => DocMarkdown.Inline(s);

        static DocBlock Heading(string kind, string words) =>
            new DocBlock { Kind = kind, Spans = new List<DocSpan> { new DocSpan { Text = words } }, Anchor = DocMarkdown.Anchor(words) };

        /// <summary>
        /// Any role other than Event, Pure and Flow reads as an action.
        /// </summary>
        public static string Role(NodeRole role)
        {
            switch (role)
            {
                case NodeRole.Event: return "An event: a run starts here when it happens";
                case NodeRole.Pure: return "A value: worked out when a node wired to it asks";
                case NodeRole.Flow: return "Flow: steers where the run goes";
                default: return "An action: done when the run reaches it";
            }
        }

        /// <summary>
        /// Any side other than Everywhere and Local reads as the deciding machine.
        /// </summary>
        public static string Side(NodeSide side)
        {
            switch (side)
            {
                case NodeSide.Everywhere: return "On every machine";
                case NodeSide.Local: return "On the machine of the player it concerns";
                default: return "Where the game is decided: single player, the host, the server";
            }
        }

        /// <summary>
        /// Lists inputs first, then outputs, each in the node's own pin order, as DocPin values for
        /// a "pins" block.
        /// </summary>
        public static List<DocPin> Pins(NodeDef d)
        {
            var list = new List<DocPin>();
            foreach (var out_ in new[] { false, true })
                foreach (var p in d.Pins)
                {
                    if (p.Out != out_) continue;
                    // The plain run in and run out are left out: saying so on every page adds nothing.
                    if (p.IsExec && (p.Name == "in" || p.Name == "then")) continue;
                    // A default that is missing or JSON null shows as none; a string default shows
                    // raw, and any other value as compact JSON, so 3 shows as "3" and [1,2] as
                    // "[1,2]".
                    list.Add(new DocPin
                    {
                        Name = p.Name, Title = string.IsNullOrEmpty(p.Title) ? null : p.Title, Kind = p.Kind.ToString(),
                        Type = p.Type, Out = p.Out,
                        Tip = p.Tip ?? (p.IsExec ? (p.Out ? "The run goes on from here." : "The run comes in here.") : null),
                        Default = p.Default != null && p.Default.Type != JTokenType.Null
                            ? (p.Default.Type == JTokenType.String ? (string)p.Default : p.Default.ToString(Formatting.None)) : null,
                        Group = p.Group,
                        Choices = p.Kind == PinKind.Enum ? p.Choices : null,
                        Words = p.IsExec ? "the run" : p.Group != null ? "any kind, the same as its other " + p.Group + " pins" : KindWords(p),
                    });
                }
            return list;
        }

        /// <summary>A pin's kind in words, with "an" before a vowel.</summary>
        public static string KindWords(PinDef p)
        {
            // A kind text starting "a " and then a vowel gets "an": "a object" becomes "an
            // object", while "a number" stays as it is.
            var k = GraphFile.Kind(p);
            return k.Length > 2 && k.StartsWith("a ", StringComparison.Ordinal) && "aeiou".IndexOf(char.ToLowerInvariant(k[2])) >= 0
                ? "an " + k.Substring(2) : k;
        }

        /// <summary>
        /// Builds a library page with one page per Library/ category that holds library functions,
        /// and a function page per function under it.
        /// </summary>
        void Library(DocGroup group)
        {
            var files = GraphLibrary.Files;
            // No library files means no library page, and Make then drops the empty group.
            if (files.Count == 0) return;
            var page = new DocPage
            {
                Id = "library", Title = group.Title, Kind = "list", Group = group.Id,
                About = "Premade functions shipped with the game, open to every mod.",
            };
            Add(group, page);
            page.Blocks.Add(DocBlock.Words("p", Inline("Each function is a node, `fn/game.<Name>`, under Library in the bench's node list, and every mod can use it. Each is a small graph of book nodes: it opens read-only on the bench, and *Copy into my mod* makes a copy of your own to change. [Functions and library mods](graphs-functions) tells how they are made.")));

            var cats = NodeCatalog.Categories;
            var folders = new List<DocRow>();
            // The folders block is added first and filled through the shared list as folders are
            // found, so the rows appear above nothing else the loop adds.
            page.Blocks.Add(new DocBlock { Kind = "rows", Rows = folders });
            foreach (var c in cats.Where(c => c.Path.StartsWith("Library/", StringComparison.Ordinal)))
            {
                // Only functions filed exactly under this folder count, ordered by Order and then
                // by title, ignoring case.
                var here = NodeCatalog.NodesFor(null)
                    .Where(d => d.Category == c.Path && d.Id.StartsWith("fn/game.", StringComparison.Ordinal))
                    .OrderBy(d => d.Order).ThenBy(d => d.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A folder without functions gets no page or row.
                if (here.Count == 0) continue;
                var sub = new DocPage { Id = "library/" + Slug(c.Title), Title = c.Title, Kind = "list", Group = group.Id, About = c.About };
                // Folder pages are listed in the group itself, as top pages.
                Add(group, sub);
                folders.Add(new DocRow { Page = sub.Id, Title = c.Title, About = c.About, Tag = here.Count + " functions" });
                if (!string.IsNullOrEmpty(c.About)) sub.Blocks.Add(DocBlock.Plain("p", c.About));
                var rows = new List<DocRow>();
                sub.Blocks.Add(new DocBlock { Kind = "rows", Rows = rows });
                foreach (var d in here)
                {
                    var child = FunctionPage(group, sub, d, files);
                    rows.Add(new DocRow { Page = child.Id, Title = d.Title, About = First(d.Tip), Tag = d.Id });
                }
            }
        }

        /// <summary>
        /// A library function's page: the node facts first, then, when the library holds its graph,
        /// the body and the nodes it is built from.
        /// </summary>
        DocPage FunctionPage(DocGroup group, DocPage up, NodeDef d, IReadOnlyList<GraphLibrary.Entry> files)
        {
            // The node id minus its "fn/game." prefix names the page, so "fn/game.Heal" becomes
            // the page "fn/heal".
            var name = d.Id.Substring("fn/game.".Length);
            var page = new DocPage
            {
                Id = Unique("fn/" + Slug(name)), Title = d.Title, Kind = "function", Group = group.Id,
                Up = up.Id, NodeId = d.Id, About = First(d.Tip), Keywords = d.Keywords ?? Array.Empty<string>(),
            };
            NodeBlocks(page.Blocks, d, whole: true);
            var (entry, fn) = GraphLibrary.Find(d.Id);
            // When the library lookup finds nothing the page keeps only the node facts.
            if (entry != null && fn != null)
            {
                var key = "lib/" + entry.Name;
                // The whole library file's text is stored once under "lib/<Name>", and the graph
                // block picks the function out of it with "::" and the function's name.
                _book.Graphs[key] = entry.Text;
                page.Blocks.Add(Heading("h2", "How it is made"));
                page.Blocks.Add(DocBlock.Words("p", Inline("Its body, as the bench opens it read-only. *Copy into my mod* on the bench makes a copy to change. The library's file is `" + entry.Name + ".graph.json`.")));
                page.Blocks.Add(new DocBlock { Kind = "graph", Ref = key + "::" + fn.Name, Caption = d.Title });
                var used = Used(fn.Body);
                if (used.Count > 0) { page.Blocks.Add(Heading("h2", "Built from")); page.Blocks.Add(new DocBlock { Kind = "rows", Rows = used }); }
            }
            Add(group, page, top: false);
            // Node links and code spans naming this function land here, not on a node page.
            _book.Nodes[d.Id] = page.Id;
            return page;
        }

        /// <summary>The nodes a graph uses, each linked to its own page, leaving out a function's ends, reroutes and variables.</summary>
        static List<DocRow> Used(Graph g)
        {
            var rows = new List<DocRow>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in g.Nodes)
            {
                // Function ends, reroutes and variable nodes are skipped as plumbing; any other
                // node is listed once, in the order it is first met.
                if (n.Node == null || n.Node == "fn/in" || n.Node == "fn/out" || n.Node == "flow/Reroute" || n.Node.StartsWith("var/", StringComparison.Ordinal)) continue;
                if (!seen.Add(n.Node)) continue;
                var d = NodeCatalog.Find(n.Node, g.Top ?? g, "game");
                // The row points at "node:" plus the id, which Walk turns into the node's page or,
                // when there is none, into no link without a problem.
                rows.Add(new DocRow { Page = "node:" + n.Node, Title = d?.Title ?? n.Node, About = First(d?.Tip), Tag = n.Node });
            }
            return rows;
        }

        /// <summary>
        /// Builds a listing of the library's templates, with one page each showing the graph, its
        /// notes, its variables and the nodes it uses.
        /// </summary>
        void Templates(DocGroup group)
        {
            var files = GraphLibrary.Templates;
            // No templates means no page, and Make then drops the empty group.
            if (files.Count == 0) return;
            var page = new DocPage
            {
                Id = "templates", Title = group.Title, Kind = "list", Group = group.Id,
                About = "Small commented graphs a new graph can start from.",
            };
            Add(group, page);
            page.Blocks.Add(DocBlock.Words("p", Inline("On the bench: **+** beside Graphs, then pick one under *Empty graph*. The new graph is a copy of it, yours to change. Each has comment boxes saying what its parts do.")));
            var rows = new List<DocRow>();
            page.Blocks.Add(new DocBlock { Kind = "rows", Rows = rows });
            foreach (var entry in files)
            {
                var key = "tpl/" + entry.Name;
                // Registered under "tpl/<Name>", the key that "tpl:" graph references in chapters
                // are rewritten to.
                _book.Graphs[key] = entry.Text;
                // The description is the graph's note when it has one, else the text of its first
                // note box, else nothing.
                var about = !string.IsNullOrEmpty(entry.Graph.Note) ? entry.Graph.Note : entry.Graph.Notes.Count > 0 ? entry.Graph.Notes[0].Text : null;
                var child = new DocPage
                {
                    Id = Unique("templates/" + Slug(entry.Name)), Title = entry.Title, Kind = "template",
                    Group = group.Id, Up = page.Id, About = First(about),
                };
                if (!string.IsNullOrEmpty(about)) child.Blocks.Add(DocBlock.Plain("p", about));
                child.Blocks.Add(new DocBlock { Kind = "graph", Ref = key, Caption = entry.Title });
                // The note used as the description is not repeated in the list, and empty notes
                // are left out.
                var notes = entry.Graph.Notes.Where(n => !string.IsNullOrEmpty(n.Text) && n.Text != about).ToList();
                if (notes.Count > 0)
                {
                    child.Blocks.Add(Heading("h2", "What its notes say"));
                    // Line breaks inside a note become spaces so each note stays one list item.
                    child.Blocks.Add(new DocBlock { Kind = "ul", Items = notes.Select(n => DocBlock.Words("li", new List<DocSpan> { new DocSpan { Text = n.Text.Replace('\n', ' ') } })).ToList() });
                }
                if (entry.Graph.Vars.Count > 0)
                {
                    child.Blocks.Add(Heading("h2", "Its variables"));
                    var t = new List<List<List<DocSpan>>> { Row("Name", "Kind", "Scope", "Saved") };
                    // Each variable's kind is described by building a throwaway PinDef from its
                    // kind and type, so KindWords reads it like a pin.
                    foreach (var v in entry.Graph.Vars) t.Add(new List<List<DocSpan>> {
                        new List<DocSpan> { new DocSpan { Text = v.Name, Code = true } },
                        new List<DocSpan> { new DocSpan { Text = KindWords(new PinDef { Kind = v.Kind, Type = v.Type }) } },
                        new List<DocSpan> { new DocSpan { Text = ScopeWords(v) } },
                        new List<DocSpan> { new DocSpan { Text = v.Saved ? "yes" : "no" } },
                    });
                    child.Blocks.Add(new DocBlock { Kind = "table", Table = t });
                }
                var used = Used(entry.Graph);
                if (used.Count > 0) { child.Blocks.Add(Heading("h2", "Nodes it uses")); child.Blocks.Add(new DocBlock { Kind = "rows", Rows = used }); }
                Add(group, child, top: false);
                // The tag counts every node in the graph, including the plumbing that Used leaves
                // out.
                rows.Add(new DocRow { Page = child.Id, Title = entry.Title, About = child.About, Tag = entry.Graph.Nodes.Count + " nodes" });
            }
        }

        /// <summary>
        /// Matched by the scope's name; any scope other than Local, Mod or Thing reads as the
        /// graph's own.
        /// </summary>
        static string ScopeWords(GraphVar v) => v.Scope.ToString() switch
        {
            "Local" => "local to its event's runs",
            "Mod" => "the mod's, shared by its graphs",
            "Thing" => "kept on each person or thing",
            _ => "the graph's",
        };

        /// <summary>
        /// Only anchors on a page's top-level blocks are recorded; a heading nested in a list item
        /// cannot be a link target.
        /// </summary>
        void Anchors(DocPage p)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var b in p.Blocks) if (b.Anchor != null) set.Add(b.Anchor);
            _anchors[p.Id] = set;
        }

        /// <summary>
        /// Runs after every page exists and every anchor is known.
        /// </summary>
        void Finish(DocPage page)
        {
            for (int i = 0; i < page.Blocks.Count; i++)
            {
                var b = page.Blocks[i];
                // A rows block with no rows is an @list placeholder: its Ref says what to list,
                // and it is filled and cleared before the walk, so the new rows' links resolve
                // too.
                if (b.Kind == "rows" && b.Rows == null) { b.Rows = Listed(b.Ref, page); b.Ref = null; }
                Walk(b, page);
            }
        }

        void Walk(DocBlock b, DocPage page)
        {
            Spans(b.Spans, page);
            foreach (var item in b.Items ?? new List<DocBlock>()) Walk(item, page);
            foreach (var row in b.Table ?? new List<List<List<DocSpan>>>()) foreach (var cell in row) Spans(cell, page);
            // A row pointing at a missing page is reported, except a "node:" row, whose node may
            // have no page of its own; either way the link becomes null.
            foreach (var r in b.Rows ?? new List<DocRow>())
                if (r.Page != null) r.Page = Resolve(r.Page, page, false) ?? (r.Page.StartsWith("node:", StringComparison.Ordinal) ? null : Broken(r.Page, page));
            switch (b.Kind)
            {
                case "pic":
                    // Pictures removed later by Hide still pass this check, since Hide runs after
                    // Finish.
                    if (_book.Picture(b.Ref) == null) Problems.Add(page.Id + ": no picture \"" + b.Ref + "\" (ArtTools/moddocs/pictures.json, then pictures.py)");
                    break;
                case "node":
                    // A bad node id is reported, but the block stays in the page.
                    if (NodeCatalog.Find(b.Ref, null, "game") == null) Problems.Add(page.Id + ": @node " + b.Ref + " - the game has no such node");
                    break;
                case "graph":
                    GraphRef(b, page);
                    break;
            }
        }

        /// <summary>ex: reads an example file into the book's graphs, tpl: and fn: point at a template or a library function; anything else must already be there.</summary>
        void GraphRef(DocBlock b, DocPage page)
        {
            // A graph block with no reference is left alone without a problem.
            if (b.Ref == null) return;
            if (b.Ref.StartsWith("ex:", StringComparison.Ordinal))
            {
                var name = b.Ref.Substring(3);
                // Example graphs live outside the source folder, under Root/Docs/Modding/Examples,
                // as "<name>.graph.json".
                var path = Path.Combine(Root, "Docs", "Modding", "Examples", name + ".graph.json");
                if (!File.Exists(path)) { Problems.Add(page.Id + ": @graph " + b.Ref + " - no " + Rel(path)); return; }
                var key = "ex/" + name;
                // The example's text is stored under "ex/<name>" and the block now points at that
                // key, so a second block naming the same example simply stores it again.
                _book.Graphs[key] = File.ReadAllText(path);
                b.Ref = key;
                return;
            }
            if (b.Ref.StartsWith("tpl:", StringComparison.Ordinal))
            {
                // Only rewritten, not checked; the key exists if Templates registered a template
                // of that name.
                b.Ref = "tpl/" + b.Ref.Substring(4);
                return;
            }
            if (b.Ref.StartsWith("fn:", StringComparison.Ordinal))
            {
                var (entry, fn) = GraphLibrary.Find("fn/game." + b.Ref.Substring(3));
                if (entry == null) { Problems.Add(page.Id + ": @graph " + b.Ref + " - the library has no such function"); return; }
                // The file is registered even when its page was not built, so the block can show
                // it.
                _book.Graphs["lib/" + entry.Name] = entry.Text;
                b.Ref = "lib/" + entry.Name + "::" + fn.Name;
                return;
            }
            // Any other reference must name a stored graph, with an optional "::function" part
            // that is not checked.
            int sep = b.Ref.IndexOf("::", StringComparison.Ordinal);
            if (!_book.Graphs.ContainsKey(sep < 0 ? b.Ref : b.Ref.Substring(0, sep)))
                Problems.Add(page.Id + ": @graph " + b.Ref + " - no such graph");
        }

        void Spans(List<DocSpan> spans, DocPage page)
        {
            if (spans == null) return;
            foreach (var s in spans)
            {
                // Links are resolved in place; a non-external link that resolves to nothing is
                // reported and left with a null link.
                if (s.Link != null) { if (!s.External) s.Link = Resolve(s.Link, page, true) ?? Broken(s.Link, page); continue; }
                if (!s.Code) continue;
                // A name that's a node gets the node's page.
                var owner = _book.PageOfNode(s.Text);
                // A code span whose text is a node id with a page links there, unless that page is
                // the one being written or a section of it: on "node/flow-branch", `flow/Branch`
                // stays plain text.
                if (owner != null && !owner.StartsWith(page.Id + "#", StringComparison.Ordinal) && owner != page.Id)
                    s.Link = owner;
            }
        }

        /// <summary>
        /// Records the dead link for this page and returns null, so callers can clear the link in
        /// the same expression.
        /// </summary>
        string Broken(string link, DocPage page)
        {
            Problems.Add(page.Id + ": a link to \"" + link + "\" goes nowhere");
            return null;
        }

        /// <summary>A link names its page by id, and a heading's anchor in full; a bare <c>#heading</c> stays on its own page.</summary>
        string Resolve(string link, DocPage page, bool tell)
        {
            // Prefixed links are handled first: node: and fn: go through the book's node map and
            // give null when the node has no page.
            if (string.IsNullOrEmpty(link)) return null;
            if (link.StartsWith("node:", StringComparison.Ordinal)) return _book.PageOfNode(link.Substring(5));
            // A library function's own page: its body and its keywords.
            if (link.StartsWith("fn:", StringComparison.Ordinal)) return _book.PageOfNode("fn/game." + link.Substring(3));
            // A template's own page: its commented body, shown on the bench.
            if (link.StartsWith("template:", StringComparison.Ordinal)) link = "templates/" + Slug(link.Substring(9));
            // A node category's page, or its heading on its top category's page.
            if (link.StartsWith("cat:", StringComparison.Ordinal))
            {
                var path = link.Substring(4);
                // The category's own page first, else its top page with the sub-category's heading
                // anchor, else null.
                if (_categoryPage.TryGetValue(path, out var folder)) return folder;
                return _categoryPage.TryGetValue(Top(path), out var within) ? within + Sub(path) : null;
            }

            string target = link, anchor = null;
            int hash = link.IndexOf('#');
            // "#setup" on page "guide" gives target "guide" with anchor "setup";
            // "nodes/actions#sound" splits at the first '#'.
            if (hash >= 0) { target = hash == 0 ? page.Id : link.Substring(0, hash); anchor = link.Substring(hash + 1); }
            if (_book.Page(target) == null) return null;
            // A known page with an unknown heading still resolves, to the page without its anchor;
            // the missing heading is reported only when tell is true.
            if (anchor != null && (!_anchors.TryGetValue(target, out var set) || !set.Contains(anchor)))
            { if (tell) Problems.Add(page.Id + ": \"" + target + "\" has no heading #" + anchor); return target; }
            return anchor == null ? target : target + "#" + anchor;
        }

        /// <summary>What an <c>@list</c> names: the rows of a listing page, every node one category of the game's node book holds, or every family.</summary>
        List<DocRow> Listed(string what, DocPage page)
        {
            var rows = new List<DocRow>();
            // Three words name a listing page: "templates", "library", and "categories", which
            // names the "nodes" overview page.
            var name = what == "templates" ? "templates" : what == "library" ? "library" : what == "categories" ? "nodes" : null;
            // cat:Path lists the nodes of one category, one row per page.
            if (what != null && what.StartsWith("cat:", StringComparison.Ordinal))
            {
                var path = what.Substring(4);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // Only nodes filed exactly under the path count, advanced ones included, ordered
                // by Order and then by title, ignoring case.
                var hereNodes = NodeCatalog.NodesFor(null).Where(d => d.Category == path).OrderBy(d => d.Order).ThenBy(d => d.Title, StringComparer.OrdinalIgnoreCase);
                foreach (var d in hereNodes)
                {
                    var owner = _book.PageOfNode(d.Id);
                    if (owner == null) continue;
                    var p = owner.Split('#')[0];
                    // Variants of one family share a page, so only the first reaches the list,
                    // with the family's title; the row keeps the variant's section anchor.
                    if (!seen.Add(p)) continue;
                    var fam = d.Family != null ? NodeCatalog.FamilyOf(d.Id) : null;
                    rows.Add(new DocRow { Page = owner, Title = fam?.Title ?? d.Title, About = First(d.Tip), Tag = d.Id });
                }
                if (rows.Count == 0) Problems.Add(page.Id + ": @list " + what + " - no nodes there");
                return rows;
            }
            // Each family is linked through its first variant's page, with the anchor cut off; a
            // family whose first variant has no page is left out.
            if (what == "families")
            {
                foreach (var f in NodeCatalog.Families)
                {
                    var owner = _book.PageOfNode(f.Variants.FirstOrDefault()?.Id);
                    if (owner != null) rows.Add(new DocRow { Page = owner.Split('#')[0], Title = f.Title, About = First(f.About),
                        Tag = string.Join(" · ", f.Variants.Select(Label)) });
                }
                return rows;
            }
            var child = name != null ? _book.Page(name) : null;
            if (child == null) { Problems.Add(page.Id + ": @list " + what + " - there is nothing called that (templates, library, categories, families)"); return rows; }
            // The rows of every rows block on the named page are copied into fresh DocRow objects,
            // so this page and the listing page do not share rows.
            foreach (var b in child.Blocks)
                if (b.Kind == "rows" && b.Rows != null)
                    foreach (var r in b.Rows) rows.Add(new DocRow { Page = r.Page, Title = r.Title, About = r.About, Tag = r.Tag });
            return rows;
        }

    }
}
