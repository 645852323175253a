/*
 * Builds a static HTML documentation site from a DocBook into one output folder. Write drives the
 * run: it loads the UI wording, renders and saves every page, writes the search index as a script,
 * copies the asset folder over the output, then copies each picture and its larger version into
 * the media folder. Page builds each document from the top bar, the chapter tree, the breadcrumb,
 * every block of the page, the back/next footer and the table of contents. Every link goes through
 * Href with the page's Up prefix, so relative URLs resolve from any folder depth. Html and Attr
 * escape all text that is taken from the book.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Modding.Bench.Flow;
using Modding.Graphs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JF = Newtonsoft.Json.Formatting;

namespace Modding.Docs
{
    /// <summary>
    /// Turns a <see cref="DocBook"/> into the docs site: one static html page per page of the reference,
    /// every picture and every definition copied in, one search index for all of them, and the theme's style.
    /// </summary>
    public static class DocSite
    {
        /// <summary>
        /// Name of the generated search index script; Write saves it in the output root, and every
        /// page loads it from there.
        /// </summary>
        public const string SearchFile = "search.js";
        /// <summary>
        /// Output subfolder for pictures; both the normal and the ".full" copy of each picture land
        /// here.
        /// </summary>
        public const string MediaFolder = "media";

        /// <summary>All of the UI's wording, per the language the site was built in.</summary>
        public sealed class Ui
        {
            /// <summary>
            /// Each public field is a default that Read may replace, so a new wording only needs a
            /// field here and a same-named key in the JSON file.
            /// </summary>
            public string Search = "Search the docs";
            public string Contents = "On this page";
            public string Back = "Back";
            public string Next = "Next";
            public string Copy = "Copy";
            public string Copied = "Copied";
            public string Larger = "Open it larger";
            public string Nothing = "Nothing found";
            public string Site = "Black Autumn: 1438";
            public string Docs = "Modding";
            public string Pins = "Pins";
            public string Steam = "Wishlist on Steam";
            public string Menu = "Chapters";
            public string Picture = "See it whole";

            public Ui(string lang) { }

            /// <summary>
            /// Starts from the defaults and overrides only those fields whose JSON key holds a
            /// non-empty string; other keys, non-string values and empty strings are ignored. A
            /// missing file gives the defaults unchanged, while a file that is not valid JSON makes
            /// JObject.Parse throw.
            /// </summary>
            public static Ui Read(string lang, string file)
            {
                Ui u = new Ui(lang);
                if (!File.Exists(file)) return u;
                JObject j = JObject.Parse(File.ReadAllText(file));
                // Reflection over the public fields means a key matches only when it is spelled
                // exactly like a field name.
                foreach (System.Reflection.FieldInfo f in typeof(Ui).GetFields())
                    if (j[f.Name] is JValue v && v.Type == JTokenType.String && ((string)v).Length > 0) f.SetValue(u, (string)v);
                return u;
            }
        }

        /// <summary>
        /// Returns a short summary such as "12 pages and 4 pictures". The picture count includes
        /// every picture in the book, even one whose files were not found. siteRoot is the relative
        /// path from the docs root to the main site and is put in front of the shared stylesheet,
        /// icon and logo.
        /// </summary>
        public static string Write(DocBook book, string folder, string assets, string pictures, string[] languages = null, string siteRoot = "../")
        {
            Directory.CreateDirectory(folder);
            int n = 0;
            // The wording file sits beside the assets folder, not inside it: with assets
            // "out/theme/" and language "en", the trailing slash is trimmed, the parent is "out",
            // and the file read is "out/ui.en.json".
            Ui ui = Ui.Read(book.Lang, Path.Combine(Path.GetDirectoryName(assets.TrimEnd('/', Path.DirectorySeparatorChar)) ?? "", "ui." + book.Lang + ".json"));
            foreach (DocPage page in book.Pages)
            {
                // Ids may hold '/', which becomes a subfolder; "nodes/add" is written to
                // folder/nodes/add.html, and the next line creates that folder first.
                string file = Path.Combine(folder, FileOf(page.Id).Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // UTF8Encoding(false) writes no byte-order mark. With no language list given, the
                // page offers only its own language, so no language switch is drawn.
                File.WriteAllText(file, Page(book, page, ui, languages ?? new[] { book.Lang }, siteRoot), new UTF8Encoding(false));
                n++;
            }
            // The index is written before the assets are copied. Copy overwrites, so an asset file
            // with the same name as the index would replace it.
            File.WriteAllText(Path.Combine(folder, SearchFile), Search(book), new UTF8Encoding(false));
            if (Directory.Exists(assets)) Copy(assets, folder);
            int pics = 0;
            if (Directory.Exists(pictures))
            {
                string mediaFolder = Path.Combine(folder, MediaFolder);
                Directory.CreateDirectory(mediaFolder);
                foreach (DocPicture p in book.Pictures)
                {
                    // Tries both the plain file and its ".full" variant; a missing source file is
                    // skipped without an error.
                    foreach (string file in new[] { p.File, Full(p) })
                    {
                        string from = Path.Combine(pictures, file);
                        if (File.Exists(from)) File.Copy(from, Path.Combine(mediaFolder, file), true);
                    }
                    pics++;
                }
            }
            return n + " pages and " + pics + " pictures";
        }

        /// <summary>
        /// The page file is the id with ".html" added, for example "nodes/add" gives
        /// "nodes/add.html".
        /// </summary>
        public static string FileOf(string id) => (id == "index" ? "index" : id) + ".html";
        /// <summary>
        /// Inserts ".full" before the extension, so "shot.png" becomes "shot.full.png".
        /// </summary>
        static string Full(DocPicture p) => Path.GetFileNameWithoutExtension(p.File) + ".full" + Path.GetExtension(p.File);

        /// <summary>
        /// Mirrors the whole tree under from into to and overwrites files that already exist.
        /// </summary>
        static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is taken by cutting the source prefix and any leading
                // separator. A path that starts with '.', such as ".git/config", is skipped; a dot
                // file deeper down, such as "css/.keep", is still copied.
                string rel = file.Substring(from.Length).TrimStart('/', '\\');
                if (rel.StartsWith(".", StringComparison.Ordinal)) continue;
                string to2 = Path.Combine(to, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to2));
                File.Copy(file, to2, true);
            }
        }

        // ================= one page =================

        static string Page(DocBook book, DocPage page, Ui ui, string[] languages, string siteRoot)
        {
            // Prefix that leads from this page's folder back to the docs root, used before every
            // local URL on the page.
            string up = Up(page.Id);
            StringBuilder sb = new StringBuilder();
            string title = page.Title + " · " + ui.Docs + " · " + ui.Site;
            sb.Append("<!doctype html>\n<html lang=\"").Append(book.Lang).Append("\">\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            sb.Append("<title>").Append(Html(title)).Append("</title>\n");
            if (!string.IsNullOrEmpty(page.About)) sb.Append("<meta name=\"description\" content=\"").Append(Attr(page.About)).Append("\">\n");
            sb.Append("<meta name=\"theme-color\" content=\"#0b0806\">\n");
            // Shared site files use up plus siteRoot, while docs.css, docs.js and the search
            // script below use up alone, because they live in the docs output itself.
            sb.Append("<link rel=\"icon\" type=\"image/png\" sizes=\"64x64\" href=\"").Append(up).Append(siteRoot).Append("media/brand/favicon-64.png\">\n");
            sb.Append("<link rel=\"stylesheet\" href=\"").Append(up).Append(siteRoot).Append("css/site.css\">\n");
            sb.Append("<link rel=\"stylesheet\" href=\"").Append(up).Append("docs.css\">\n");
            // data-root and data-page pass the same root prefix and the page id to the scripts.
            sb.Append("</head>\n<body class=\"docs\" data-root=\"").Append(up).Append("\" data-page=\"").Append(Attr(page.Id)).Append("\">\n");

            // bar
            sb.Append("<header class=\"dbar\">\n");
            sb.Append("  <button class=\"dbar__menu\" type=\"button\" aria-label=\"").Append(Attr(ui.Menu)).Append("\" aria-expanded=\"false\" aria-controls=\"dtree\"><i></i><i></i></button>\n");
            // A relative siteRoot (one starting with "..") sends the brand link to the main site's
            // index through the same prefix; any other siteRoot sends it to a fixed absolute home
            // address.
            string siteHome = siteRoot.StartsWith("..", StringComparison.Ordinal) ? up + siteRoot + "index.html" : "https://game-site.example/";
            sb.Append("  <a class=\"dbar__brand\" href=\"").Append(siteHome).Append("\" aria-label=\"").Append(Attr(ui.Site)).Append("\"><img src=\"").Append(up).Append(siteRoot).Append("media/brand/logo-1x.png\" alt=\"\"></a>\n");
            sb.Append("  <a class=\"dbar__docs\" href=\"").Append(up).Append("index.html\">").Append(Html(ui.Docs)).Append("</a>\n");
            sb.Append("  <div class=\"dsearch\" role=\"search\"><input id=\"dq\" type=\"search\" autocomplete=\"off\" spellcheck=\"false\" placeholder=\"").Append(Attr(ui.Search)).Append("\" aria-label=\"").Append(Attr(ui.Search)).Append("\"><kbd>/</kbd><div class=\"dsearch__hits\" id=\"dhits\" hidden data-nothing=\"").Append(Attr(ui.Nothing)).Append("\"></div></div>\n");
            sb.Append("  <div class=\"dbar__right\">\n");
            // The language switch appears only when there is more than one language, and the
            // current language is marked as pressed.
            if (languages.Length > 1)
            {
                sb.Append("    <div class=\"lang\" role=\"group\" aria-label=\"Language\">");
                foreach (string l in languages) sb.Append("<button type=\"button\" data-lang=\"").Append(l).Append("\" aria-pressed=\"").Append(l == book.Lang ? "true" : "false").Append("\">").Append(l.ToUpperInvariant()).Append("</button>");
                sb.Append("</div>\n");
            }
            sb.Append("    <a class=\"btn btn--line btn--sm\" href=\"https://discord.gg/INVITE_CODE\" target=\"_blank\" rel=\"noopener\">Discord</a>\n");
            sb.Append("    <a class=\"btn btn--gold btn--sm\" href=\"https://store.steampowered.com/app/STEAM_APP_ID/Black_Autumn_1438/\" target=\"_blank\" rel=\"noopener\">").Append(Html(ui.Steam)).Append("</a>\n");
            sb.Append("  </div>\n</header>\n");

            sb.Append("<div class=\"dlayout\">\n");
            Tree(sb, book, page, up);
            // page.Kind becomes a class modifier, so the stylesheet can style each kind of page
            // differently.
            sb.Append("<main class=\"dmain\">\n<article class=\"dpage dpage--").Append(page.Kind).Append("\">\n");
            Crumb(sb, book, page, up);
            sb.Append("<h1>").Append(Html(page.Title)).Append("</h1>\n");
            if (page.NodeId != null) sb.Append("<p class=\"dnodeid\"><code>").Append(Html(page.NodeId)).Append("</code></p>\n");
            foreach (DocBlock b in page.Blocks) Block(sb, book, page, b, up, ui);
            Foot(sb, book, page, up, ui);
            sb.Append("</article>\n</main>\n");
            // The table of contents is written after main, so it follows the article in the
            // markup.
            Toc(sb, page, ui);
            sb.Append("</div>\n");
            // An empty, hidden container for the zoomed picture or graph view.
            sb.Append("<div class=\"dzoom\" id=\"dzoom\" hidden></div>\n");
            // Both scripts are deferred, so they run after the page has been parsed.
            sb.Append("<script src=\"").Append(up).Append(SearchFile).Append("\" defer></script>\n");
            sb.Append("<script src=\"").Append(up).Append("docs.js\" defer></script>\n");
            sb.Append("</body>\n</html>\n");
            return sb.ToString();
        }

        /// <summary>How far to reach back up from a page's own folder to the site's root.</summary>
        static string Up(string id)
        {
            // Adds one "../" for each '/' in the id: "index" gives "", and "nodes/math/add" gives
            // "../../".
            StringBuilder u = new StringBuilder();
            foreach (char c in id) if (c == '/') u.Append("../");
            return u.ToString();
        }

        /// <summary>
        /// Turns a link target into a URL. An empty target gives "#", and anything starting with
        /// "http" is returned as it is. Otherwise the text before the first '#' is a page id and
        /// the rest is kept as the fragment: "nodes/add#pins" with up "../" gives
        /// "../nodes/add.html#pins".
        /// </summary>
        public static string Href(string target, string up)
        {
            if (string.IsNullOrEmpty(target)) return "#";
            if (target.StartsWith("http", StringComparison.Ordinal)) return target;
            int hash = target.IndexOf('#');
            string id = hash >= 0 ? target.Substring(0, hash) : target;
            string frag = hash >= 0 ? target.Substring(hash) : "";
            return up + FileOf(id) + frag;
        }

        // ================= the chapter tree =================

        static void Tree(StringBuilder sb, DocBook book, DocPage page, string up)
        {
            // the ancestors of the page are open, so its own children show
            HashSet<string> open = new HashSet<string>(StringComparer.Ordinal);
            // Walks from the page up through its parents until book.Page returns null, so the page
            // and every ancestor count as open.
            for (DocPage p = page; p != null; p = book.Page(p.Up)) open.Add(p.Id);
            sb.Append("<nav class=\"dtree\" id=\"dtree\" aria-label=\"Chapters\">\n");
            foreach (DocGroup g in book.Groups)
            {
                sb.Append("<div class=\"dtree__group\"><p class=\"dtree__title\">").Append(Html(g.Title)).Append("</p><ul>\n");
                // Only pages listed in a group appear, and ids the book does not know are skipped.
                foreach (string id in g.Pages)
                {
                    DocPage p = book.Page(id);
                    if (p == null) continue;
                    List<DocPage> kids = book.Under(p.Id);
                    bool isOpen = open.Contains(p.Id);
                    // The current page gets aria-current, and open entries get the is-open class.
                    sb.Append("<li").Append(isOpen ? " class=\"is-open\"" : "").Append("><a href=\"").Append(Href(p.Id, up)).Append('"').Append(p.Id == page.Id ? " aria-current=\"page\"" : "").Append('>').Append(Html(p.Title));
                    // The badge shows how many child pages an entry has, even when its children
                    // stay hidden.
                    if (kids.Count > 0) sb.Append("<span class=\"dtree__count\">").Append(kids.Count).Append("</span>");
                    sb.Append("</a>");
                    // Children are listed one level deep, and only under open entries.
                    if (isOpen && kids.Count > 0)
                    {
                        sb.Append("<ul>");
                        foreach (DocPage kid in kids) sb.Append("<li><a href=\"").Append(Href(kid.Id, up)).Append('"').Append(kid.Id == page.Id ? " aria-current=\"page\"" : "").Append('>').Append(Html(kid.Title)).Append("</a></li>");
                        sb.Append("</ul>");
                    }
                    sb.Append("</li>\n");
                }
                sb.Append("</ul></div>\n");
            }
            sb.Append("</nav>\n");
        }

        static void Crumb(StringBuilder sb, DocBook book, DocPage page, string up)
        {
            List<string> trail = new List<string>();
            // Climbs from the parent upward and inserts each link at the front, so the trail reads
            // from the root down. The page itself is not included.
            for (DocPage p = book.Page(page.Up); p != null; p = book.Page(p.Up)) trail.Insert(0, "<a href=\"" + Href(p.Id, up) + "\">" + Html(p.Title) + "</a>");
            DocGroup g = book.GroupOf(page);
            // The group title comes first and is not a link. A page with no parents and no group
            // gets an empty breadcrumb paragraph.
            if (g != null) trail.Insert(0, "<span>" + Html(g.Title) + "</span>");
            sb.Append("<p class=\"dcrumb\">").Append(string.Join("<i>›</i>", trail)).Append("</p>\n");
        }

        static void Toc(StringBuilder sb, DocPage page, Ui ui)
        {
            // Only h2 blocks with an anchor can be linked, so h3 and unanchored headings are left
            // out.
            List<DocBlock> headings = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(page.Blocks, b => b.Kind == "h2" && b.Anchor != null));
            sb.Append("<aside class=\"dtoc\">");
            // The list appears only when there are at least two such headings. The aside itself is
            // written either way.
            if (headings.Count > 1)
            {
                sb.Append("<p class=\"dtoc__title\">").Append(Html(ui.Contents)).Append("</p><ul>");
                foreach (DocBlock h in headings) sb.Append("<li><a href=\"#").Append(h.Anchor).Append("\">").Append(Html(DocBook.Plain(h.Spans))).Append("</a></li>");
                sb.Append("</ul>");
            }
            sb.Append("</aside>\n");
        }

        static void Foot(StringBuilder sb, DocBook book, DocPage page, string up, Ui ui)
        {
            (DocPage prev, DocPage next) = book.Around(page);
            sb.Append("<nav class=\"dfoot\">");
            if (prev != null) sb.Append("<a class=\"dfoot__back\" href=\"").Append(Href(prev.Id, up)).Append("\"><small>").Append(Html(ui.Back)).Append("</small>").Append(Html(prev.Title)).Append("</a>");
            if (next != null) sb.Append("<a class=\"dfoot__next\" href=\"").Append(Href(next.Id, up)).Append("\"><small>").Append(Html(ui.Next)).Append("</small>").Append(Html(next.Title)).Append("</a>");
            sb.Append("</nav>\n");
        }

        // ================= blocks =================

        static void Block(StringBuilder sb, DocBook book, DocPage page, DocBlock b, string up, Ui ui)
        {
            // A block kind that none of the cases matches produces no output.
            switch (b.Kind)
            {
                case "h2":
                case "h3":
                    sb.Append('<').Append(b.Kind);
                    // The anchor is written without escaping, both as the id and in the '#' link.
                    if (b.Anchor != null) sb.Append(" id=\"").Append(b.Anchor).Append('"');
                    sb.Append('>').Append(Spans(b.Spans, up));
                    if (b.Anchor != null) sb.Append("<a class=\"dhash\" href=\"#").Append(b.Anchor).Append("\" aria-hidden=\"true\">#</a>");
                    sb.Append("</").Append(b.Kind).Append(">\n");
                    break;

                case "p": sb.Append("<p>").Append(Spans(b.Spans, up)).Append("</p>\n"); break;

                case "note": sb.Append("<aside class=\"dnote\"><p>").Append(Spans(b.Spans, up)).Append("</p></aside>\n"); break;

                case "ul":
                case "ol":
                    sb.Append('<').Append(b.Kind).Append('>');
                    foreach (DocBlock item in b.Items ?? new List<DocBlock>())
                    {
                        sb.Append("<li>").Append(Spans(item.Spans, up));
                        // Nested blocks of a list item are rendered by calling Block again inside
                        // the li, so lists can nest to any depth.
                        if (item.Items != null) foreach (DocBlock sub in item.Items) Block(sb, book, page, sub, up, ui);  // an item's own nested blocks
                        sb.Append("</li>");
                    }
                    sb.Append("</").Append(b.Kind).Append(">\n");
                    break;

                case "code":
                    // The language label and the copy button sit above the code. JSON gets
                    // coloured tokens, and every other language is only escaped.
                    sb.Append("<div class=\"dcode\"><div class=\"dcode__head\"><span>").Append(Html(b.Lang ?? "")).Append("</span><button type=\"button\" class=\"dcode__copy\" data-copied=\"").Append(Attr(ui.Copied)).Append("\">").Append(Html(ui.Copy)).Append("</button></div><pre><code>").Append(b.Lang == "json" ? Json(b.Text ?? "") : Html(b.Text ?? "")).Append("</code></pre></div>\n");
                    break;

                case "table":
                    Table(sb, b.Table, up);
                    break;

                case "facts":
                    sb.Append("<dl class=\"dfacts\">");
                    // Each row becomes a term and its description. A row with a single cell gets
                    // an empty description.
                    foreach (List<List<DocSpan>> row in b.Table) sb.Append("<dt>").Append(Spans(row[0], up)).Append("</dt><dd>").Append(row.Count > 1 ? Spans(row[1], up) : "").Append("</dd>");
                    sb.Append("</dl>\n");
                    break;

                case "pic":
                {
                    DocPicture p = book.Picture(b.Ref);
                    // A reference to an unknown picture produces nothing.
                    if (p == null) break;
                    // The block's own caption takes priority over the picture's stored caption,
                    // and the result also serves as the alt text.
                    string caption = b.Caption ?? p.Caption;
                    string img = up + "media/" + p.File;
                    // The link opens the ".full" file only when the picture has one; otherwise it
                    // points at the same image. Width and height come from the picture, so the
                    // browser can reserve the space before the lazy image loads.
                    sb.Append("<figure class=\"dpic\"><a class=\"dpic__link\" href=\"").Append(p.Full ? up + "media/" + Full(p) : img).Append("\" title=\"").Append(Attr(ui.Picture)).Append("\"><img src=\"").Append(img).Append("\" width=\"").Append(p.W).Append("\" height=\"").Append(p.H).Append("\" loading=\"lazy\" decoding=\"async\" alt=\"").Append(Attr(caption ?? "")).Append("\"></a>");
                    if (!string.IsNullOrEmpty(caption)) sb.Append("<figcaption>").Append(Html(caption)).Append("</figcaption>");
                    sb.Append("</figure>\n");
                    break;
                }

                case "node":
                    // The SVG markup from DocGraphSvg is inserted as it is, without escaping.
                    sb.Append("<figure class=\"dnode\">").Append(DocGraphSvg.Node(b.Ref, book.Swaps)).Append("</figure>\n");
                    break;

                case "graph":
                {
                    // A graph reference may be "group::focus": "combat::hit" looks up the "combat"
                    // graph and passes "hit" on, while "combat" alone passes null. A null Ref
                    // gives -1, and the next line then stops the block.
                    int cut = b.Ref?.IndexOf("::", StringComparison.Ordinal) ?? -1;
                    string group = cut >= 0 ? b.Ref.Substring(0, cut) : b.Ref;
                    // A group that is not among the book's graphs produces nothing.
                    if (group == null || !book.Graphs.TryGetValue(group, out string sub)) break;
                    string svg = DocGraphSvg.Graph(sub, cut >= 0 ? b.Ref.Substring(cut + 2) : null);
                    sb.Append("<figure class=\"dgraph\"><div class=\"dgraph__view\" tabindex=\"0\" title=\"").Append(Attr(ui.Larger)).Append("\">").Append(svg).Append("</div>");
                    if (!string.IsNullOrEmpty(b.Caption)) sb.Append("<figcaption>").Append(Html(b.Caption)).Append("</figcaption>");
                    sb.Append("</figure>\n");
                    break;
                }

                case "pins":
                    sb.Append("<ul class=\"dpins\">");
                    foreach (DocPin pin in b.Pins)
                    {
                        // A kind name that does not parse falls back to Any.
                        PinKind kind = Enum.TryParse(pin.Kind, out PinKind k) ? k : PinKind.Any;
                        // Exec pins use the run colour; every other kind takes its colour from its
                        // kind and type.
                        string colour = DocGraphSvg.Hex(kind == PinKind.Exec ? FlowLook.Run : FlowLook.Kind(kind, pin.Type));
                        // The shape is picked in this order: Any gives a diamond, List a grid,
                        // Exec an arrow, then any pin with a group a diamond, and everything else
                        // a circle.
                        string shape = kind == PinKind.Any ? "diamond" : kind == PinKind.List ? "grid" : kind == PinKind.Exec ? "arrow" : pin.Group != null ? "diamond" : "circle";
                        sb.Append("<li class=\"dpin\" style=\"--k:").Append(colour).Append("\"><span class=\"dpin__side\">").Append(pin.Out ? "out" : "in").Append("</span><i class=\"dpin__mark dpin__mark--").Append(shape).Append("\"></i><b>").Append(Html(pin.Title ?? pin.Name)).Append("</b>");
                        // The raw name is shown next to the title only when the two differ.
                        if (pin.Title != null && pin.Title != pin.Name) sb.Append("<code>").Append(Html(pin.Name)).Append("</code>");
                        sb.Append("<span class=\"dpin__kind\">").Append(Html(pin.Words ?? "")).Append("</span>");
                        if (!string.IsNullOrEmpty(pin.Tip)) sb.Append("<p>").Append(Html(pin.Tip)).Append("</p>");
                        if (!string.IsNullOrEmpty(pin.Default)) sb.Append("<p class=\"dpin__default\">Starts as <code>").Append(Html(pin.Default)).Append("</code></p>");
                        sb.Append("</li>");
                    }
                    sb.Append("</ul>\n");
                    break;

                case "rows":
                    sb.Append("<ul class=\"drows\">");
                    foreach (DocRow row in b.Rows ?? new List<DocRow>())
                    {
                        // A row with a target page becomes a link; otherwise the same content is
                        // wrapped in a plain span.
                        sb.Append("<li>").Append(row.Page != null ? "<a href=\"" + Href(row.Page, up) + "\">" : "<span>").Append("<b>").Append(Html(row.Title)).Append("</b>");
                        if (!string.IsNullOrEmpty(row.Tag)) sb.Append("<code>").Append(Html(row.Tag)).Append("</code>");
                        if (!string.IsNullOrEmpty(row.About)) sb.Append("<span class=\"drows__about\">").Append(Html(row.About)).Append("</span>");
                        sb.Append(row.Page != null ? "</a>" : "</span>").Append("</li>");
                    }
                    sb.Append("</ul>\n");
                    break;
            }
        }

        static void Table(StringBuilder sb, List<List<List<DocSpan>>> table, string up)
        {
            // The first row is the header, and every later row is a body row. A null or empty
            // table writes nothing.
            if (table == null || table.Count == 0) return;
            sb.Append("<div class=\"dtable\"><table><thead><tr>");
            foreach (List<DocSpan> cell in table[0]) sb.Append("<th>").Append(Spans(cell, up)).Append("</th>");
            sb.Append("</tr></thead><tbody>");
            for (int r = 1; r < table.Count; r++)
            {
                sb.Append("<tr>");
                foreach (List<DocSpan> cell in table[r]) sb.Append("<td>").Append(Spans(cell, up)).Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table></div>\n");
        }

        /// <summary>
        /// Each span's text is escaped first and then wrapped from the inside out: code, strong,
        /// em, and the link outermost. A span that is code, bold and linked gives
        /// &lt;a&gt;&lt;strong&gt;&lt;code&gt;text&lt;/code&gt;&lt;/strong&gt;&lt;/a&gt;.
        /// </summary>
        static string Spans(List<DocSpan> spans, string up)
        {
            if (spans == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (DocSpan s in spans)
            {
                string text = Html(s.Text);
                if (s.Code) text = "<code>" + text + "</code>";
                if (s.Bold) text = "<strong>" + text + "</strong>";
                if (s.Italic) text = "<em>" + text + "</em>";
                // The link goes through Href, so page ids become relative file URLs, and then
                // through Attr for the quoted attribute. External links open in a new tab.
                if (s.Link != null) text = "<a href=\"" + Attr(Href(s.Link, up)) + "\"" + (s.External ? " target=\"_blank\" rel=\"noopener\"" : "") + ">" + text + "</a>";
                sb.Append(text);
            }
            return sb.ToString();
        }

        /// <summary>JSON told apart by colour, so a number and a word no longer read the same.</summary>
        static readonly Regex JsonToken = new Regex(@"(""(?:[^""\\]|\\.)*"")(\s*:)?|\b(true|false|null)\b|(-?\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)");

        /// <summary>
        /// Text between matches is escaped and copied as it is, so spaces and punctuation stay
        /// intact. For the input {"a": 1}, "a" gets the jk class, the colon follows it, and 1 gets
        /// jn.
        /// </summary>
        static string Json(string text)
        {
            StringBuilder sb = new StringBuilder();
            int at = 0;
            foreach (Match m in JsonToken.Matches(text))
            {
                sb.Append(Html(text.Substring(at, m.Index - at)));
                // A string with a colon after it is a key (jk), and any other string is a value
                // (js). The colon and its spacing are written after the span.
                if (m.Groups[1].Success) sb.Append("<span class=\"").Append(m.Groups[2].Success ? "jk" : "js").Append("\">").Append(Html(m.Groups[1].Value)).Append("</span>").Append(Html(m.Groups[2].Value));
                else if (m.Groups[3].Success) sb.Append("<span class=\"jb\">").Append(m.Value).Append("</span>");
                else sb.Append("<span class=\"jn\">").Append(m.Value).Append("</span>");
                // Moves past the match, so the next gap starts where this token ended.
                at = m.Index + m.Length;
            }
            sb.Append(Html(text.Substring(at)));
            return sb.ToString();
        }

        // ================= the search index =================

        static string Search(DocBook book)
        {
            JArray entries = new JArray();
            foreach (DocSearch.Entry e in DocSearch.Index(book))
                entries.Add(new JArray(e.Page, e.Anchor ?? "", e.Title ?? "", e.Where ?? "", e.Kind ?? "", e.Keywords ?? "", e.Id ?? "", e.Text ?? ""));
            return "//the docs' search index (DocSite): page, anchor, title, where, kind, keywords, node id, words\nwindow.DOCS_SEARCH = " + entries.ToString(JF.None) + ";\n";
        }

        // ================= escaping =================

        public static string Html(string s)
        {
            // Only <, > and & are replaced; quotes are left as they are, so text placed in an
            // attribute must go through Attr instead.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c) { case '<': sb.Append("&lt;"); break; case '>': sb.Append("&gt;"); break; case '&': sb.Append("&amp;"); break; default: sb.Append(c); break; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds &amp;quot; on top of Html, for values inside double-quoted attributes; single
        /// quotes are not changed.
        /// </summary>
        public static string Attr(string s) => Html(s).Replace("\"", "&quot;");
    }
}
