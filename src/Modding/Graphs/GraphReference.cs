/*
 * Builds a Markdown reference of every graph node and writes it into a folder next to the
 * catalogue file. Write prepares the node sets, creates the folder, gets the text from Markdown,
 * makes every line end in CRLF and saves it, then has ModGraphs write its catalogue. Markdown
 * sorts the nodes by the position of their category in the catalogue, then by Order, then by
 * title. It then writes a contents list, and opens a section or subheading each time the sorted
 * list moves into a new category. Advanced nodes get a one-line bullet from Short, and all others
 * get a full entry with a pin table from Long.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Modding.Graphs;

// Every node a graph can use, written out as Markdown, in the order the node catalogue lists its categories
public static class GraphReference
{
    public const string File = "Nodes.md";

    public static string Write(string folder)
    {
        // Both Ensure calls run before Markdown takes the node list, so whatever they set up is
        // already in place when the list is read.
        Graphs.GraphNodes.Ensure();
        Graphs.GraphLibrary.Ensure();
        Directory.CreateDirectory(folder);
        string text = Markdown(out int count);
        // Every CRLF is first turned into LF so the second Replace cannot make CR CR LF; the
        // result is CRLF throughout, whatever line endings the text had.
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, GraphReference.File),
            text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        ModGraphs.WriteCatalog(folder);
        return count + " graph nodes in " + GraphReference.File + " and nodes.json";
    }

    public static string Markdown(out int count)
    {
        var nodes = new List<NodeDef>(NodeCatalog.NodesFor(null));
        var categories = NodeCatalog.Categories; // the book's, in the order the bench lists them; a category missing from it sorts after them all
        var place = new Dictionary<string, int>(System.StringComparer.Ordinal);
        for (int i = 0; i < categories.Count; i++) place[categories[i].Path] = i;

        // A node with a null category, or a category the catalogue does not list, gets
        // int.MaxValue and sorts after every listed one. With categories [A, B], a node in B gets
        // 1 and a node in X gets int.MaxValue.
        int Place(NodeDef d) => d.Category != null && place.TryGetValue(d.Category, out int i) ? i : int.MaxValue;
        nodes.Sort((a, b) =>
        {
            int c = Place(a).CompareTo(Place(b));
            if (c != 0) return c;
            c = a.Order.CompareTo(b.Order);
            // Nodes with the same category place and the same Order fall back to their titles,
            // compared ordinally and ignoring case.
            return c != 0 ? c : string.Compare(a.Title, b.Title, System.StringComparison.OrdinalIgnoreCase);
        });
        count = nodes.Count;

        var sb = new StringBuilder();
        sb.Append("# Graph nodes\n\n");
        sb.Append($"Every node a graph can use: {count} of them. The node book's come first, in the order the bench lists them, then the ");
        sb.Append("library's functions (`fn/game.*`, every mod may call them), then the game's code by where it is in the game - those are not ");
        sb.Append("checked by hand: their text is what the game's code says, or that it says nothing.\n\n");
        sb.Append("A file names a node by its id. Pins are listed in, then out; a run pin (`in`, `then`) carries the run.\n\n");

        sb.Append("## Contents\n\n");
        foreach (var c in categories)
        {
            if (c.Path.IndexOf('/') >= 0) continue; // only the top-level categories, and only those that hold a node
            // A category counts if a node sits in it or anywhere below it: "Math" matches "Math"
            // and "Math/Trig" but not "Mathx", because of the trailing slash.
            bool any = nodes.Exists(d => d.Category != null && (d.Category == c.Path || d.Category.StartsWith(c.Path + "/", System.StringComparison.Ordinal)));
            if (!any) continue;
            sb.Append("- [").Append(c.Title).Append("](#").Append(Anchor(c.Title)).Append(")\n");
        }
        sb.Append('\n');

        // a section per top-level category, a subheading per subcategory inside it
        string sectionBook = null;
        string heading = null;
        // Holds the family keys whose About text has already been written, so each family is
        // explained only under its first member in the document.
        var told = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var d in nodes)
        {
            string c = d.Category ?? "";
            int at = c.IndexOf('/');
            // A null category is treated as "". The section key is the first path segment, so
            // "Math/Trig" gives "Math".
            string inBook = at < 0 ? c : c.Substring(0, at);
            if (inBook != sectionBook)
            {
                sectionBook = inBook;
                var cat = Find(categories, inBook);
                // When the catalogue has no entry for the segment, the raw segment itself is used
                // as the heading.
                sb.Append("## ").Append((cat != null ? cat.Title : null) ?? inBook).Append("\n\n");
                if (!string.IsNullOrEmpty(cat != null ? cat.About : null)) sb.Append(cat.About).Append("\n\n");
            }
            if (c != heading)
            {
                heading = c;
                // A node in a top-level category gets no subheading; only deeper paths do.
                if (at >= 0)
                {
                    var sub = Find(categories, c);
                    // The subheading drops the top segment and spaces the rest, so "Math/Trig/Deg"
                    // becomes "### Trig / Deg".
                    sb.Append("### ").Append(c.Substring(at + 1).Replace("/", " / ")).Append("\n\n");
                    if (!string.IsNullOrEmpty(sub != null ? sub.About : null)) sb.Append(sub.About).Append("\n\n");
                }
            }

            if (d.Advanced) Short(sb, d);
            else Long(sb, d, told);
        }

        return sb.ToString();
    }

    static void Long(StringBuilder sb, NodeDef d, HashSet<string> familiesTold)
    {
        sb.Append("#### ").Append(d.Title).Append("\n\n");
        sb.Append('`').Append(d.Id).Append('`').Append(" - ").Append(Role(d)).Append(", ").Append(Side(d.Side));
        if (d.Compact != null) sb.Append(", drawn small as ").Append(d.Compact);
        sb.Append("\n\n");
        if (!string.IsNullOrEmpty(d.Tip)) sb.Append(Line(d.Tip)).Append("\n\n");

        var family = NodeCatalog.FamilyOf(d.Id);
        if (family != null)
        {
            sb.Append("One of **").Append(family.Title).Append("**, picked from its dropdown as \"").Append(d.Variant).Append("\"");
            // HashSet.Add returns false for a key it already holds, which is what limits the About
            // text to one appearance per family.
            if (familiesTold.Add(family.Key) && !string.IsNullOrEmpty(family.About)) sb.Append(": ").Append(Line(family.About));
            sb.Append(".\n\n");
        }
        if (d.Grows != null) sb.Append("Takes more inputs: \"+ Add pin\" on the node (at most ").Append(16).Append(").\n\n");

        bool table = false;
        foreach (var p in d.Pins)
        {
            // The table header is written only when the first pin is met, so a node with no pins
            // gets no empty table.
            if (!table) { sb.Append("| | Pin | Takes | |\n|---|---|---|---|\n"); table = true; }
            sb.Append("| ").Append(p.Out ? "out" : "in").Append(" | `").Append(p.Name).Append('`');
            if (!string.IsNullOrEmpty(p.Title) && p.Title != p.Name) sb.Append(" (").Append(Cell(p.Title)).Append(')');
            sb.Append(" | ").Append(Cell(p.Group != null
                ? "any kind: the same as the node's other " + p.Group + " pins"
                : GraphFile.Kind(p)));
            // A default is shown as one-line JSON. A JSON null default is left out, the same as
            // having no default.
            if (p.Default != null && p.Default.Type != Newtonsoft.Json.Linq.JTokenType.Null) sb.Append(", given ").Append(Cell(p.Default.ToString(Newtonsoft.Json.Formatting.None)));
            sb.Append(" | ").Append(Cell(p.Tip ?? "")).Append(" |\n");
        }
        if (table) sb.Append('\n');

        if (!string.IsNullOrEmpty(d.Example)) sb.Append("*Example:* ").Append(Line(d.Example)).Append("\n\n");
    }

    static void Short(StringBuilder sb, NodeDef d) =>
        sb.Append("- **").Append(d.Title).Append("** `").Append(d.Id).Append("` (").Append(Role(d)).Append(") - ").Append(Line(d.Tip ?? "")).Append('\n');

    /// <summary>
    /// Any role besides Event, Pure and Flow reads as "an action".
    /// </summary>
    static string Role(NodeDef d) => d.Role switch
    {
        NodeRole.Event => "an event",
        NodeRole.Pure => "a value",
        NodeRole.Flow => "flow",
        _ => "an action",
    };

    /// <summary>
    /// Any side besides Authority and Local reads as running on every machine.
    /// </summary>
    static string Side(NodeSide side) => side switch
    {
        NodeSide.Authority => "runs where the game is decided",
        NodeSide.Local => "runs on the player's own machine",
        _ => "runs on every machine",
    };

    static NodeCategory Find(IReadOnlyList<NodeCategory> list, string path)
    {
        foreach (var c in list) if (c.Path == path) return c;
        return null;
    }

    /// <summary>
    /// Line breaks become spaces so multi-line text stays within one paragraph or bullet. Cell also
    /// escapes pipes so the text cannot split a table column.
    /// </summary>
    static string Line(string s) => s.Replace("\r", " ").Replace("\n", " ").Trim();
    static string Cell(string s) => Line(s).Replace("|", "\\|");

    /// <summary>
    /// Lowercases the title, keeps letters and digits, turns spaces and hyphens into hyphens and
    /// drops everything else. For example, "Math &amp; Logic" becomes "math--logic".
    /// </summary>
    static string Anchor(string title)
    {
        var sb = new StringBuilder();
        foreach (char c in title.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (c == ' ' || c == '-') sb.Append('-');
        }
        return sb.ToString();
    }
}
