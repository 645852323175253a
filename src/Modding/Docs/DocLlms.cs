/*
 * Turns a DocBook's pages into plain Markdown in three forms: an index with one link per page, one
 * long document holding every page, and single pages to copy alone. Page walks a page's blocks
 * through Block, which hands lists to List (and List hands nested blocks back to Block), tables to
 * Table, inline runs to Spans and graph references to GraphJson. Link targets go through a
 * function the caller supplies: Everything passes Url for absolute web addresses, while Copy
 * passes a closure that builds relative paths. Heading depth comes from a level argument, so the
 * full file can set each page's title one step below its group's title.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Docs
{
    /// <summary>
    /// llms.txt and llms-full.txt, made from the same pages as the web docs: plain Markdown that an AI reads
    /// straight. The full file holds every page in one go after a small header; a page can also be written
    /// on its own.
    /// </summary>
    public static class DocLlms
    {
        /// <summary>
        /// Both constants end in a slash because they are joined directly to each other and to file
        /// names; the full file's address uses Site alone, outside Folder.
        /// </summary>
        public const string Site = "https://modding-docs.example/";
        public const string Folder = "modding/";

        /// <summary>The name of the index file.</summary>
        public const string Llms = "llms.txt";

        /// <summary>The name of the file that holds every page.</summary>
        public const string Full = "llms-full.txt";

        /// <summary>A page's address, as the questions' links give it: another page (id with .md), a section
        /// of that page (id with .md and a heading id after a #), or outside.</summary>
        public static string Url(string target)
        {
            // Null, empty and anything beginning with "http" come back unchanged, so outside
            // addresses pass through.
            if (string.IsNullOrEmpty(target) || target.StartsWith("http", System.StringComparison.Ordinal))
            {
                return target;
            }
            // Example: "nodes/move#pins" splits at the # into "nodes/move", giving Site + Folder +
            // "nodes/move.md#pins"; "intro" with no # gives Site + Folder + "intro.md".
            int at = target.IndexOf('#');
            string page = at >= 0 ? target.Substring(0, at) : target;
            return Site + Folder + page + ".md" + (at >= 0 ? target.Substring(at) : "");
        }

        /// <summary>One page as Markdown. <paramref name="link"/> turns a page id a link names into the address
        /// written for it.</summary>
        public static string Page(DocBook book, DocPage page, System.Func<string, string> link, int level = 1)
        {
            StringBuilder sb = new StringBuilder();
            // The level sets how many hashes the title gets; Everything passes 2 so page titles
            // sit under its one-hash group headings.
            sb.Append(new string('#', level)).Append(' ').Append(page.Title).Append("\n\n");
            if (page.NodeId != null)
            {
                sb.Append('`').Append(page.NodeId).Append("`\n\n");
            }
            foreach (DocBlock block in page.Blocks)
            {
                Block(sb, book, block, link, level, "");
            }
            // Every block ends in newlines, so trimming them all and adding one leaves exactly one
            // final newline, and pages joined one after another don't gather extra blank lines.
            return sb.ToString().TrimEnd('\n') + "\n";
        }

        /// <summary>A heading or a paragraph reads plain; a pin table or a description's block is a flat list.</summary>
        static void Block(StringBuilder sb, DocBook book, DocBlock b, System.Func<string, string> link, int level, string indent)
        {
            switch (b.Kind)
            {
                case "h2":
                case "h3":
                    // Sub-headings move with the page's level: at level 1 an h2 becomes "##" and
                    // an h3 "###"; at level 2, in the full file, they become "###" and "####".
                    // Headings ignore the indent.
                    sb.Append(new string('#', level + (b.Kind == "h2" ? 1 : 2))).Append(' ').Append(Spans(b.Spans, link)).Append("\n\n");
                    break;
                case "p":
                    // The indent is non-empty only when List calls Block for a block inside an
                    // item, which keeps that block under the item in Markdown.
                    sb.Append(indent).Append(Spans(b.Spans, link)).Append("\n\n");
                    break;
                case "note":
                    sb.Append(indent).Append("> ").Append(Spans(b.Spans, link)).Append("\n\n");
                    break;
                case "ul":
                case "ol":
                    // List ends each item with a single newline, so this extra one closes the
                    // whole list with a blank line.
                    List(sb, book, b, link, level, indent);
                    sb.Append('\n');
                    break;
                case "code":
                    sb.Append(indent).Append("```").Append(b.Lang ?? "").Append('\n');
                    // Each code line gets the indent so a fence inside a list item stays inside
                    // it; null Text gives one empty line between the fences.
                    foreach (string line in (b.Text ?? "").Split('\n'))
                    {
                        sb.Append(indent).Append(line).Append('\n');
                    }
                    sb.Append(indent).Append("```\n\n");
                    break;
                case "table":
                    Table(sb, b.Table, link);
                    break;
                case "facts":
                    // Each row is a label and an optional value: the label goes through
                    // DocBook.Plain, while the value keeps its Markdown through Spans; a one-cell
                    // row ends with a bare "label: ".
                    foreach (List<List<DocSpan>> row in b.Table)
                    {
                        sb.Append("- ").Append(DocBook.Plain(row[0])).Append(": ").Append(row.Count > 1 ? Spans(row[1], link) : "").Append('\n');
                    }
                    sb.Append('\n');
                    break;
                case "pic":
                    // An unknown picture reference writes nothing. The block's caption wins over
                    // the picture's own, and the image address is built from Site directly, not
                    // through link, so it stays absolute even in Copy.
                    DocPicture pic = book.Picture(b.Ref);
                    if (pic == null)
                    {
                        break;
                    }
                    sb.Append("![").Append(b.Caption ?? pic.Caption ?? "").Append("](").Append(Site).Append(Folder).Append("media").Append('/').Append(pic.File).Append(")\n\n");
                    break;
                case "graph":
                    // GraphJson gives null for a missing reference, an unknown graph, unparsable
                    // JSON or an absent function, and each of these drops the block without
                    // output.
                    string json = GraphJson(book, b.Ref);
                    if (json == null)
                    {
                        break;
                    }
                    sb.Append(string.IsNullOrEmpty(b.Caption) ? "" : b.Caption + ", as a file:\n\n").Append("```json\n").Append(json).Append("\n```\n\n");
                    break;
                case "pins":
                    foreach (DocPin pin in b.Pins)
                    {
                        // Example: an input pin "speed" titled "Speed", with no Words, Kind
                        // "number", Default "1" and Tip "How fast." writes "- in `speed` (Speed),
                        // number; starts as `1`. How fast."
                        sb.Append("- ").Append(pin.Out ? "out " : "in ").Append('`').Append(pin.Name).Append('`');
                        if (pin.Title != null && pin.Title != pin.Name)
                        {
                            sb.Append(" (").Append(pin.Title).Append(')');
                        }
                        sb.Append(", ").Append(pin.Words ?? pin.Kind);
                        // The choices are added unless Words already begins with "one of", which
                        // would say it twice.
                        if (pin.Choices != null && pin.Choices.Length > 0 && !(pin.Words != null && pin.Words.StartsWith("one of", System.StringComparison.Ordinal)))
                        {
                            sb.Append(": one of ").Append(string.Join(", ", pin.Choices));
                        }
                        if (!string.IsNullOrEmpty(pin.Default))
                        {
                            sb.Append("; starts as `").Append(pin.Default).Append('`');
                        }
                        if (!string.IsNullOrEmpty(pin.Tip))
                        {
                            // Trailing full stops are trimmed before one is added, so a tip ends
                            // with exactly one.
                            sb.Append(". ").Append(pin.Tip.TrimEnd('.')).Append('.');
                        }
                        sb.Append('\n');
                    }
                    sb.Append('\n');
                    break;
                case "rows":
                    // Null Rows writes no items but still the closing blank line.
                    foreach (DocRow row in b.Rows ?? new List<DocRow>())
                    {
                        // A row with a page links its title through link; otherwise the title is
                        // plain. Tag and About are written as they are, not through Spans.
                        sb.Append("- ").Append(row.Page != null ? "[" + row.Title + "](" + link(row.Page) + ")" : row.Title);
                        if (!string.IsNullOrEmpty(row.Tag))
                        {
                            sb.Append(" `").Append(row.Tag).Append('`');
                        }
                        if (!string.IsNullOrEmpty(row.About))
                        {
                            sb.Append(": ").Append(row.About);
                        }
                        sb.Append('\n');
                    }
                    sb.Append('\n');
                    break;
            }
        }

        /// <summary>Items, with each item's own words first and anything inside it set deeper.</summary>
        static void List(StringBuilder sb, DocBook book, DocBlock b, System.Func<string, string> link, int level, string indent)
        {
            bool ordered = b.Kind == "ol";
            // Each call has its own counter, so every ordered list, nested ones too, numbers from
            // 1.
            int number = 1;
            foreach (DocBlock item in b.Items ?? new List<DocBlock>())
            {
                string mark = ordered ? number++ + ". " : "- ";
                // Only the item's own spans go on the marker line; its Items are written beneath
                // it.
                sb.Append(indent).Append(mark).Append(Spans(item.Spans, link)).Append('\n');
                if (item.Items != null)
                {
                    // Children are indented by the marker's width on top of the current indent:
                    // under "12. " they get four more spaces, and deeper nesting adds up.
                    string inner = indent + new string(' ', mark.Length);
                    foreach (DocBlock sub in item.Items)
                    {
                        // A nested list follows straight on, while any other block gets a blank
                        // line first, which Markdown needs for a paragraph or fence to stay part
                        // of the item.
                        if (sub.Kind == "ul" || sub.Kind == "ol")
                        {
                            List(sb, book, sub, link, level, inner);
                        }
                        else
                        {
                            sb.Append('\n');
                            Block(sb, book, sub, link, level, inner);
                        }
                    }
                }
            }
        }

        static void Table(StringBuilder sb, List<List<List<DocSpan>>> table, System.Func<string, string> link)
        {
            // A null or empty table writes nothing at all, not even a blank line.
            if (table == null || table.Count == 0)
            {
                return;
            }
            for (int r = 0; r < table.Count; r++)
            {
                sb.Append('|');
                foreach (List<DocSpan> cell in table[r])
                {
                    // Pipes in cell text are escaped so they don't split the cell.
                    sb.Append(' ').Append(Spans(cell, link).Replace("|", "\\|")).Append(" |");
                }
                sb.Append('\n');
                // The first row is the header, and the separator row has as many "---|" cells as
                // that row has.
                if (r == 0)
                {
                    sb.Append('|');
                    for (int c = 0; c < table[0].Count; c++)
                    {
                        sb.Append("---|");
                    }
                    sb.Append('\n');
                }
            }
            sb.Append('\n');
        }

        static string Spans(List<DocSpan> spans, System.Func<string, string> link)
        {
            // Null spans give an empty string, so blocks without spans still render.
            if (spans == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            foreach (DocSpan span in spans)
            {
                // Wrapping runs from inside out: code ticks, then bold, then italic, then the
                // link; a span "x" marked code and bold with a page link gives
                // "[**`x`**](address)".
                string text = span.Code ? "`" + span.Text + "`" : span.Text;
                if (span.Bold)
                {
                    text = "**" + text + "**";
                }
                if (span.Italic)
                {
                    text = "*" + text + "*";
                }
                if (span.Link != null)
                {
                    // External links keep their address as written; only page ids go through link.
                    text = "[" + text + "](" + (span.External ? span.Link : link(span.Link)) + ")";
                }
                sb.Append(text);
            }
            return sb.ToString();
        }

        /// <summary>A graph's file as the docs keep it: "id" names the whole file, "id::function" names one
        /// library function's entry inside it (the same reference the catalog gives).</summary>
        static string GraphJson(DocBook book, string reference)
        {
            if (reference == null)
            {
                return null;
            }
            // "move" names the whole file with id "move"; "core::lerp" splits into id "core" and
            // function "lerp".
            int at = reference.IndexOf("::", System.StringComparison.Ordinal);
            string id = at >= 0 ? reference.Substring(0, at) : reference;
            string whole;
            if (!book.Graphs.TryGetValue(id, out whole))
            {
                return null;
            }
            // A JsonException while reading ends in null, so a broken graph file just leaves its
            // block out.
            try
            {
                // The stored text is parsed and written again indented, so the output's layout
                // doesn't depend on how the file was stored.
                JObject graph = JObject.Parse(whole);
                if (at < 0)
                {
                    return graph.ToString(Formatting.Indented);
                }
                string name = reference.Substring(at + 2);
                // A missing or non-array "functions" counts as empty; the first entry whose "name"
                // matches is returned, and no match falls through to null.
                foreach (JToken entry in graph["functions"] as JArray ?? new JArray())
                {
                    if ((string)entry["name"] == name)
                    {
                        return entry.ToString(Formatting.Indented);
                    }
                }
            }
            catch (JsonException)
            {
            }
            return null;
        }

        /// <summary>The folder's index: the pitch, then every chapter group with a link and summary per page,
        /// then the reference lists and the schemas, and at last the reference lists' other pages as optional.</summary>
        public static string Index(DocBook book, IEnumerable<string> schemas)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# Black Autumn: 1438 modding\n\n");
            sb.Append("> Black Autumn: 1438 is a realistic historical RPG in pixel art, set in the Hron valley in autumn 1438. Its mods are folders of ")
                .Append("plain JSON, PNG pictures and WAV, OGG or MP3 sounds, with no programming language: new weapons, armour and bodies; patches ")
                .Append("that change any saved value of the game's by its address; node graphs for behaviour; arena maps built from the game's own ")
                .Append("pieces; changes to how people think; files standing in for the game's; translations; and mods that build on other mods.\n\n");
            // The mod format comes from the book, so the index states whichever format the docs
            // were made for.
            sb.Append("A mod is a folder with a `mod.json` (format ").Append(book.Format).Append("), found in a `Mods` folder beside the game, in the ")
                .Append("player's data folder, or among Workshop subscriptions, and loaded when switched on in the game's Mods page. The game's ")
                .Append("Mod bench makes and checks mods; every mistake is told on the Mods page with its file and entry. Each link below is a ")
                .Append("page of the docs as plain Markdown. [llms-full.txt](").Append(Site).Append(Full).Append(") holds all of them in one file, ")
                .Append("and the JSON Schemas check a mod's files.\n\n");
            foreach (DocGroup group in book.Groups)
            {
                // A group whose first page is of kind "list" is a reference group: it is skipped
                // here and written under Reference and Optional. A first id with no page doesn't
                // count as a list.
                if (group.Pages.Count > 0 && book.Page(group.Pages[0])?.Kind == "list")
                {
                    continue;
                }
                sb.Append("## ").Append(group.Title).Append("\n\n");
                foreach (string id in group.Pages)
                {
                    // Ids with no page are skipped, and the summary follows a colon only when it
                    // isn't empty.
                    DocPage page = book.Page(id);
                    if (page != null)
                    {
                        sb.Append("- [").Append(page.Title).Append("](").Append(Url(page.Id)).Append(')').Append(string.IsNullOrEmpty(page.About) ? "" : ": " + page.About).Append('\n');
                    }
                }
                sb.Append('\n');
            }
            sb.Append("## Reference\n\n");
            sb.Append("- [Everything in one file](").Append(Site).Append(Full).Append("): every chapter, then every node with its pins and kinds, ")
                .Append("every library function with its JSON, and every template's JSON\n");
            foreach (DocGroup group in book.Groups)
            {
                if (group.Pages.Count == 0)
                {
                    continue;
                }
                // Each reference group's first page, its list, is linked under the group's title;
                // the "brain" group is left out here and all its pages go under Optional instead.
                DocPage list = book.Page(group.Pages[0]);
                if (list != null && list.Kind == "list" && group.Id != "brain")
                {
                    sb.Append("- [").Append(group.Title).Append("](").Append(Url(list.Id)).Append("): ").Append(list.About ?? "").Append('\n');
                }
            }
            // Schemas are linked in the order the caller gives them, each under Folder's "schemas"
            // path with its description from DocSchemas.About.
            foreach (string file in schemas)
            {
                sb.Append("- [").Append(file).Append("](").Append(Site).Append(Folder).Append("schemas").Append('/').Append(file).Append("): ").Append(DocSchemas.About(file)).Append('\n');
            }
            sb.Append("\n## Optional\n\n");
            foreach (DocGroup group in book.Groups)
            {
                // Only the reference groups, by the same first-page test as above, are listed as
                // optional.
                if (group.Pages.Count == 0 || book.Page(group.Pages[0])?.Kind != "list")
                {
                    continue;
                }
                // Starting at 1 skips the list page already linked under Reference; "brain" starts
                // at 0 because its list wasn't linked there.
                for (int i = group.Id == "brain" ? 0 : 1; i < group.Pages.Count; i++)
                {
                    DocPage page = book.Page(group.Pages[i]);
                    if (page != null)
                    {
                        // Entries carry the group's title before the page's, as "Group: Page",
                        // since they sit outside their group's heading.
                        sb.Append("- [").Append(group.Title).Append(": ").Append(page.Title).Append("](").Append(Url(page.Id)).Append(')').Append(string.IsNullOrEmpty(page.About) ? "" : ": " + page.About).Append('\n');
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Every page as one Markdown document, in the groups' order, each under its title.</summary>
        public static string Everything(DocBook book)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# Black Autumn: 1438 modding: the whole docs\n\n");
            sb.Append("> Every page of the modding docs for Black Autumn: 1438 in one file: the chapters (how mods are made, every file and its ")
                .Append("keys), then the node reference (every node a graph can use, with its id, where it runs and its pins), the game's library ")
                .Append("of functions with their JSON, and the templates' JSON. Made from the game's own node catalog when the docs were made (")
                .Append(book.Made).Append(", mod format ").Append(book.Format).Append(").\n\n");
            sb.Append("Links point at the pages on the web; every page is also here, under a heading with its title.\n\n");
            foreach (DocGroup group in book.Groups)
            {
                // Group titles take one hash, and One writes pages at level 2 below them.
                sb.Append("# ").Append(group.Title).Append("\n\n");
                foreach (string id in group.Pages)
                {
                    DocPage page = book.Page(id);
                    if (page != null)
                    {
                        // Each page is followed by the pages DocBook.Under returns for its id, so
                        // those come right after it; an id with no page skips those too.
                        One(sb, book, page);
                        foreach (DocPage more in book.Under(page.Id))
                        {
                            One(sb, book, more);
                        }
                    }
                }
            }
            return sb.ToString();
        }

        static void One(StringBuilder sb, DocBook book, DocPage page)
        {
            // Links here go through Url so they point at the web pages; Page ends in one newline,
            // and the Source line with its blank line parts this page from the next.
            sb.Append(Page(book, page, Url, level: 2)).Append("Source: ").Append(Url(page.Id)).Append("\n\n");
        }
        /// <summary>One page as Markdown to copy on its own: links to other pages are written relative to the
        /// page's own place, with a section's heading after the page's .md.</summary>
        public static string Copy(DocBook book, DocPage page)
        {
            // One "../" per slash in the id: from "nodes/flow/if" the prefix is "../../", so a
            // link to "intro#keys" becomes "../../intro.md#keys".
            string up = string.Concat(System.Linq.Enumerable.Repeat("../", System.Linq.Enumerable.Count(page.Id, c => c == '/')));
            // Copy keeps the default level 1, and only page links use the relative closure:
            // external links and pictures stay as Block and Spans write them.
            return Page(book, page, target =>
            {
                int at = target.IndexOf('#');
                string name = at >= 0 ? target.Substring(0, at) : target;
                return up + name + ".md" + (at >= 0 ? target.Substring(at) : "");
            });
        }
    }
}
