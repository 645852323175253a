using System.Collections.Generic;

namespace Modding.Docs{
    // One pin of a node: a name, its type, the words the writer put next to it,
    // and the group it is tucked into.
    public sealed class DocPin
    {
        public string Name,Title,Kind,Type,Tip,Default,Group,Words;
        public bool Out;
        public string[] Choices;
    }

    // A row of a list block: which page, its title, and the words below it.
    public sealed class DocRow
    {
        public string Page,Title,About,Tag;
    }

    // One block of a markdown file. Blocks are data, not markup: the renderer never parses text.
    public sealed class DocBlock
    {
        public string Kind;                  // p, h2, h3, ul, ol, li, code, table, pic, node, graph, rows, note
        public List<DocSpan> Spans;          // p, h*, li, note
        public string Anchor;                // h* ids, slugged from the heading text the reader sees
        /// <summary>
        /// A li keeps its own text in Spans; Items holds only nested lists and code.
        /// </summary>
        public List<DocBlock> Items;         // ul/ol, and a li that holds more than one block
        public string Lang, Text;            // code
        /// <summary>
        /// Rows may hold different numbers of cells, and nothing pads them.
        /// </summary>
        public List<List<List<DocSpan>>> Table; // rows of cells, first row is the header
        public string Ref;                   // pic: the picture id; node/graph/rows: the thing shown
        public string Caption;               // pic and node: the words under the picture
        public List<DocPin> Pins;            // node blocks only
        public List<DocRow> Rows;            // rows blocks only: one per page

        /// <summary>
        /// Stores the given list itself, not a copy.
        /// </summary>
        public static DocBlock Words(string kind, List<DocSpan> spans) => new DocBlock { Kind = kind, Spans = spans };
        /// <summary>
        /// The text becomes one unstyled span. Markup in it is not parsed.
        /// </summary>
        public static DocBlock Plain(string kind, string text) => Words(kind, new List<DocSpan> { new DocSpan { Text = text } });
    }

    // One page. The kind decides how prominent it is and where its blocks come from.
    public sealed class DocPage
    {
        /// <summary>
        /// These match the Kind values below. A new page starts as Chapter.
        /// </summary>
        public const string Chapter = "chapter", Node = "node", Function = "function", Template = "template", List = "list";
        public string Id,Title,Group,About,Up;
        public string Kind = Chapter;         // chapter, node, function, template, list
        /// <summary>
        /// Empty rather than null, so callers can loop without a check.
        /// </summary>
        public string[] Keywords = System.Array.Empty<string>();
        public readonly List<DocBlock> Blocks = new List<DocBlock>();
        public string NodeId;
    }
    // A region of the contents: its own name, the pages beneath it in the order written
    public sealed class DocGroup
    {
        public string Id,Title;
        public readonly List<string> Pages = new List<string>();
    }

    // A picture shown on a page: its file, size and caption.
    public sealed class DocPicture
    {
        public string Id,File,Caption;
        public int W,H;
        public bool Full;
        public string[] Shows = System.Array.Empty<string>();
    }
}
