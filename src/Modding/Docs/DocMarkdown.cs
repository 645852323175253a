/*
 * Parses a markdown-like text into a DocSource: optional front matter of key/value pairs, a title,
 * a list of DocBlocks, and notes on problems found. Parse makes one forward pass over the lines. A
 * branch that reads several lines steps the index back by one, so the loop's increment lands on
 * the first unread line. Open lists are kept as a stack ordered by indent. Each item's raw text
 * builds up in a side dictionary and becomes spans only after the pass ends. Inline splits text
 * into styled DocSpan runs by recursive descent, then merges neighbours that share a style, and
 * Anchor turns headings into link ids.
 */
using System.Text.RegularExpressions;
using System.Text;
using System.Collections.Generic;
using System.Globalization;


namespace Modding.Docs{
    public sealed class DocSource{
        public string Title;
        /// <summary>
        /// Keys compare ordinally, so case matters, and a repeated key keeps its last value because
        /// the indexer overwrites.
        /// </summary>
        public readonly Dictionary<string,string> Front = new Dictionary<string, string>(System.StringComparer.Ordinal);
        public readonly List<DocBlock> Blocks = new List<DocBlock>();
        // things the writer likely got wrong: a code sample that never closes, an "@" line that means nothing
        public readonly List<string> Problems = new List<string>();
    }
    public static class DocMarkdown
    {
        /// <summary>
        /// Group 1 is the leading whitespace (the indent), group 2 the marker and group 3 the text.
        /// Whitespace is required after the marker, so "*word*" is not an item.
        /// </summary>
        static readonly Regex Item = new Regex(@"^(\s*)([-*]|\d+\.)\s+(.*)$");
        /// <summary>
        /// Matches only a whole line; group 1 is the caption and group 2 the id after "picture:",
        /// made of word characters and hyphens.
        /// </summary>
        static readonly Regex PictureLine = new Regex(@"^!\[(.*)\]\(picture:([\w\-]+)\)\s*$");

        // A whole file. Front matter first if any, then blocks. Never throws.
        public static DocSource Parse(string text, string file)
        {
            var src = new DocSource();
            // CRLF and lone CR both become LF so one split covers every line ending; null becomes
            // a single empty line.
            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int i = 0;
            // Front matter is read only when the very first line is "---" after trimming.
            if (lines.Length > 0 && lines[0].Trim() == "---")
            {
                i = 1;
                for (; i < lines.Length && lines[i].Trim() != "---"; i++)
                {
                    int c = lines[i].IndexOf(':');
                    // Lines with no colon, or a colon in first position, are skipped.
                    if (c > 0) src.Front[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim();
                }
                // Steps past the closing "---". If there is none, every remaining line was read as
                // front matter and no blocks follow.
                i++;
            }

            var para = new StringBuilder();
            // open lists by their indent, plus the item being lazily continued
            var lists = new List<(int indent, DocBlock list)>();
            // Each item's raw text, appended to by continuation lines and turned into spans at the
            // end of Parse.
            Dictionary<DocBlock, StringBuilder> lazy = new Dictionary<DocBlock, StringBuilder>();

            void EndPara()
            {
                if (para.Length == 0) return;
                src.Blocks.Add(DocBlock.Words("p", Inline(para.ToString().Trim())));
                para.Clear();
            }
            // Only forgets the open lists; blocks already added stay where they are.
            void EndLists() => lists.Clear();
            // The latest item of the innermost open list, or null when no list is open or it has
            // no items yet.
            DocBlock LastItem() => lists.Count > 0 && lists[lists.Count - 1].list.Items.Count > 0
                ? lists[lists.Count - 1].list.Items[lists[lists.Count - 1].list.Items.Count - 1]
                : null;

            for (; i < lines.Length; i++)
            {
                string line = lines[i];
                string t = line.Trim();
                // Counts every leading whitespace character, so a tab counts as one.
                int indent = line.Length - line.TrimStart().Length;

                // fenced code keeps every line verbatim until the closing fence
                if (t.StartsWith("```", System.StringComparison.Ordinal))
                {
                    EndPara();
                    string lang = t.Substring(3).Trim();
                    var joined = new StringBuilder();
                    int start = i;
                    i++;
                    // Only a line that is exactly ``` after trimming closes the code; "```x"
                    // inside stays code.
                    for (; i < lines.Length && lines[i].Trim() != "```"; i++)
                    {
                        // Strips up to the fence's own indent in spaces. A fence indented 2 under
                        // an item loses those 2 spaces per line, and deeper indentation survives.
                        joined.Append(Dedent(lines[i], indent)).Append('\n');
                    }
                    // never closed: it runs on to the end of the file. Say so, because the
                    // code below then swallows the prose after it
                    if (i >= lines.Length) src.Problems.Add(file + " line " + (start + 1) + ": the code is never closed with ```");
                    var block = new DocBlock
                    {
                        Kind = "code",
                        Lang = lang.Length > 0 ? lang : null,
                        Text = joined.ToString().TrimEnd('\n')
                    };
                    // a code sample under a list item belongs to that item
                    while (lists.Count > 0 && lists[lists.Count - 1].indent >= indent) lists.RemoveAt(lists.Count - 1);
                    // With a list at indent 0 and a fence at indent 2, the list stays open and the
                    // code goes to its last item. A fence at indent 0 pops every list and becomes
                    // a top-level block.
                    var host = indent > 0 ? LastItem() : null;
                    if (host != null) (host.Items ?? (host.Items = new List<DocBlock>())).Add(block);
                    else { EndLists(); src.Blocks.Add(block); }
                    // After an unclosed fence the index already equals the line count, so this
                    // ends the pass.
                    continue;
                }

                // Blank: a paragraph breaks, and open lists break unless the text still marks them
                if (t.Length == 0)
                {
                    EndPara();
                    if (lists.Count > 0)
                    {
                        int j = i + 1;
                        while (j < lines.Length && lines[j].Trim().Length == 0) j++;
                        // Looks past any blanks without consuming them. Lists stay open only if
                        // the next text line is an item or starts with two spaces.
                        bool goes = j < lines.Length && (Item.IsMatch(lines[j]) || lines[j].StartsWith("  ", System.StringComparison.Ordinal));
                        if (!goes) EndLists();
                    }
                    continue;
                }

                var item = Item.Match(line);
                // "2." is ordered; "-" and "*" are bullets
                if (item.Success)
                {
                    EndPara();
                    int where = item.Groups[1].Value.Length;
                    // "1." gives an ordered list, "-" or "*" a bullet list.
                    string kind = item.Groups[2].Value.EndsWith(".", System.StringComparison.Ordinal) ? "ol" : "ul";
                    // back out of any deeper list, and out of this level if the kind changed
                    while (lists.Count > 0 && lists[lists.Count - 1].indent > where) lists.RemoveAt(lists.Count - 1);
                    // "- a" followed by "1. b" at the same indent closes the bullet list and
                    // starts an ordered one after it.
                    if (lists.Count > 0 && lists[lists.Count - 1].indent == where && lists[lists.Count - 1].list.Kind != kind)
                        lists.RemoveAt(lists.Count - 1);
                    // A new list opens when none is open or this item sits deeper than the
                    // innermost one.
                    if (lists.Count == 0 || lists[lists.Count - 1].indent < where)
                    {
                        var created = new DocBlock { Kind = kind, Items = new List<DocBlock>() };
                        // a list under an item nests inside that item, not after the list
                        var host = lists.Count > 0 ? LastItem() : null;
                        // An item may collect nested lists and code in Items while its own text
                        // still waits in the lazy dictionary.
                        if (host != null) (host.Items ?? (host.Items = new List<DocBlock>())).Add(created);
                        else src.Blocks.Add(created);
                        lists.Add((where, created));
                    }
                    var li = new DocBlock { Kind = "li" };
                    lazy[li] = new StringBuilder(item.Groups[3].Value.Trim());
                    // Goes to the innermost list, which is either the matching one or the one just
                    // created.
                    lists[lists.Count - 1].list.Items.Add(li);
                    continue;
                }

                // Lazy continuation inside a list item: an indented line that starts no new item
                if (lists.Count > 0 && indent > 0)
                {
                    var li = LastItem();
                    // "- one" followed by "  two" gives the item text "one two".
                    if (li != null && lazy.TryGetValue(li, out StringBuilder more))
                    {
                        more.Append(' ').Append(t);
                        continue;
                    }
                }

                // Any line that is neither an item nor a continuation closes all lists, including
                // unindented text right after an item.
                EndLists();
                if (t.StartsWith("#", System.StringComparison.Ordinal))
                {
                    EndPara();
                    int level = 0;
                    while (level < t.Length && t[level] == '#') level++;
                    string head = t.Substring(level).Trim();
                    // A level-1 heading only sets the title and adds no block, and a later one
                    // replaces it. No space is needed after the marks, so "#tag" is also a
                    // heading.
                    if (level == 1) src.Title = head;
                    else
                    {
                        // "#### x" and deeper become h3.
                        if (level > 3) level = 3;
                        // The id comes from the plain text, so "## **Fast** paths" gets
                        // "fast-paths" with no markup in it.
                        src.Blocks.Add(new DocBlock { Kind = "h" + level, Spans = Inline(head), Anchor = Anchor(Plain(head)) });
                    }
                    continue;
                }
                // A quote is a note box; consecutive lines are one quote
                if (t.StartsWith(">", System.StringComparison.Ordinal))
                {
                    EndPara();
                    var quote = new StringBuilder();
                    for (; i < lines.Length && lines[i].Trim().StartsWith(">", System.StringComparison.Ordinal); i++)
                    {
                        quote.Append(' ').Append(lines[i].Trim().Substring(1).Trim());
                    }
                    // A blank line or any non-quote line ends the quote, and the loop goes on from
                    // that line.
                    i--;
                    src.Blocks.Add(DocBlock.Words("note", Inline(quote.ToString().Trim())));
                    continue;
                }
                // A table needs a pipe-led header row followed directly by a rule row such as
                // "|---|---|".
                if (t.StartsWith("|", System.StringComparison.Ordinal) && i + 1 < lines.Length && IsRule(lines[i + 1]))
                {
                    EndPara();
                    var grid = new List<List<List<DocSpan>>> { Cells(t) };
                    // Skips the header and the rule; body rows run until a line that doesn't start
                    // with a pipe.
                    i += 2;
                    for (; i < lines.Length && lines[i].Trim().StartsWith("|", System.StringComparison.Ordinal); i++) grid.Add(Cells(lines[i].Trim()));
                    i--;
                    src.Blocks.Add(new DocBlock { Kind = "table", Table = grid });
                    continue;
                }
                var pic = PictureLine.Match(t);
                if (pic.Success)
                {
                    EndPara();
                    src.Blocks.Add(new DocBlock
                    {
                        Kind = "pic",
                        Ref = pic.Groups[2].Value,
                        Caption = pic.Groups[1].Value.Length > 0 ? pic.Groups[1].Value : null
                    });
                    continue;
                }
                // A "@node", "@graph" or "@list" line embeds a live block that is resolved later.
                // Only a line of its own does this. A "@" in the middle of a paragraph is still text
                if (t.StartsWith("@", System.StringComparison.Ordinal) && para.Length == 0)
                {
                    // Splits into at most three parts, so "@node add Adds two numbers" gives
                    // "node", "add" and "Adds two numbers" with the caption's inner spaces kept.
                    string[] parts = t.Substring(1).Split(new[] { ' ' }, 3, System.StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && (parts[0] == "node" || parts[0] == "graph" || parts[0] == "list"))
                    {
                        src.Blocks.Add(new DocBlock { Kind = parts[0] == "list" ? "rows" : parts[0], Ref = parts[1], Caption = parts.Length > 2 ? parts[2] : null });
                        continue;
                    }
                    // An unknown word or a missing id, as in a bare "@node", adds no block and is
                    // only recorded here.
                    src.Problems.Add(file + " line " + (i + 1) + ": \"" + t + "\" isn't @node <id>, @graph <ref> or @list <what>");
                    continue;
                }
                // Paragraph lines are joined by single spaces; EndPara trims the leading one.
                para.Append(' ').Append(t);
            }
            EndPara();

            // Runs after the pass so every continuation line is part of the item's spans.
            foreach (var pair in lazy) pair.Key.Spans = Inline(pair.Value.ToString());
            return src;
        }

        /// <summary>
        /// Removes only spaces, at most indent of them; a tab stops the cut.
        /// </summary>
        static string Dedent(string line, int indent)
        {
            int cut = 0;
            while (cut < indent && cut < line.Length && line[cut] == ' ') cut++;
            return line.Substring(cut);
        }
        /// <summary>
        /// "|---|:--:|" is a rule; "| | |" is not, since at least one dash is required.
        /// </summary>
        static bool IsRule(string line){
            string t=line.Trim();
            if(!t.StartsWith("|",System.StringComparison.Ordinal))return false;
            foreach(char c in t) if(c!='|'&&c!='-'&&c!=':'&&c!=' ')return false;
            return t.Contains("-");
        }
        /// <summary>
        /// Starts at 1 to skip the leading pipe. "| a | b |" gives two cells, while "| a || b |"
        /// gives three with an empty middle one.
        /// </summary>
        static List<List<DocSpan>> Cells(string row){
            var cells=new List<List<DocSpan>>();
            var sb=new System.Text.StringBuilder();
            bool inCode=false;
            for(int i=1;i<row.Length;i++){
                char c=row[i];
                // "\|" becomes a literal pipe before inline parsing sees the cell.
                if(c=='\\'&&i+1<row.Length&&row[i+1]=='|'){sb.Append('|');i++;continue;}
                // Pipes between backticks don't split cells.
                if(c=='`')inCode=!inCode;
                if(c=='|'&&!inCode){cells.Add(Inline(sb.ToString().Trim()));sb.Clear();continue;}
                sb.Append(c);
            }
            if(sb.ToString().Trim().Length>0)cells.Add(Inline(sb.ToString().Trim()));
            return cells;
        }
        public static List<DocSpan> Inline(string s){
            var spans=new List<DocSpan>();
            Inline(s??"",spans,false,false,null);
            Merge(spans);
            return spans;
        }
        // ` is literal, then **, then *, then []() - each span kind nests inside the others,
        // but a link never nests inside another link
        static void Inline(string s,List<DocSpan> into,bool bold,bool italic,string link){
            var sb=new System.Text.StringBuilder();
            void Flush(){if(sb.Length==0)return;into.Add(new DocSpan{Text=sb.ToString(),Bold=bold,Italic=italic,Link=link});sb.Clear();}
            for(int i=0;i<s.Length;i++){
                char c=s[i];
                // A backslash before one of these characters emits the character literally; other
                // backslashes stay as text.
                if(c=='\\'&&i+1<s.Length&&"\\`*_[]()#|!@<>".IndexOf(s[i+1])>=0){sb.Append(s[++i]);continue;}
                // The code text is taken verbatim up to the next backtick, with no escapes inside,
                // and it inherits the surrounding styles. A lone backtick stays literal.
                if(c=='`'){int b=s.IndexOf('`',i+1);if(b>i){Flush();into.Add(new DocSpan{Text=s.Substring(i+1,b-i-1),Code=true,Bold=bold,Italic=italic,Link=link});i=b;continue;}}
                // The check b > i+2 requires non-empty content, so "****" stays literal. Setting i
                // to b+1 lets the loop step past the second closing star.
                if(c=='*'&&i+1<s.Length&&s[i+1]=='*'){int b=Close(s,"**",i+2);if(b>i+2){Flush();Inline(s.Substring(i+2,b-i-2),into,true,italic,link);i=b+1;continue;}}
                // A star followed by a space stays literal, so "a * b" is not italic.
                if(c=='*'&&i+1<s.Length&&s[i+1]!=' '){int b=Close(s,"*",i+1);if(b>i+1){Flush();Inline(s.Substring(i+1,b-i-1),into,bold,true,link);i=b;continue;}}
                // Link text is parsed again with the link set, so a nested "[" is literal. The
                // href ends at the first ")" and is trimmed, and "[x](y" without ")" stays text.
                if(c=='['&&link==null){int b=Close(s,"]",i+1);if(b>i&&b+1<s.Length&&s[b+1]=='('){int e=s.IndexOf(')',b+2);if(e>b){Flush();string href=s.Substring(b+2,e-b-2).Trim();Inline(s.Substring(i+1,b-i-1),into,bold,italic,href);i=e;continue;}}}
                sb.Append(c);
            }
            Flush();
        }
        // The next unescaped mark in the range, or -1. Skips over `code` spans, since a mark
        // inside code would otherwise end the span there.
        static int Close(string s,string mark,int from){
            for(int i=from;i<s.Length;i++){
                // Skips the escaped character so "\*" never closes a span.
                if(s[i]=='\\'){i++;continue;}
                if(s[i]=='`'){int code=s.IndexOf('`',i+1);if(code>i){i=code;continue;}}
                if(string.CompareOrdinal(s,i,mark,0,mark.Length)==0){
                    // "**x**" against a scan for "*": do not stop on the first of a pair
                    if(mark=="*"&&i+1<s.Length&&s[i+1]=='*'){int more=Close(s,"**",i+2);if(more>0){i=more+1;continue;}}
                    return i;
                }
            }
            return -1;
        }
        static void Merge(List<DocSpan> spans)
        {
            // Walks backward so each removal leaves the unvisited indices unchanged.
            // "[x](u)[y](u)" ends as one span "xy" linking to u.
            for (int i = spans.Count - 1; i > 0; i--)
            {
                var a = spans[i - 1]; var b = spans[i];
                if (!a.Code && !b.Code && a.Bold == b.Bold && a.Italic == b.Italic && a.Link == b.Link)
                {
                    a.Text += b.Text;
                    spans.RemoveAt(i);
                }
            }
        }
        public static string Plain(string s)
        {
            var sb = new StringBuilder();
            // "**a** `b`" gives "a b".
            foreach (var span in Inline(s)) sb.Append(span.Text);
            return sb.ToString();
        }

        // The id a "#heading" link points at
        public static string Anchor(string heading)
        {
            string d = (heading ?? "").Normalize(System.Text.NormalizationForm.FormD);
            var sb = new StringBuilder();
            bool dash = false;
            foreach (char c in d)
            {
                // FormD splits accented letters into a base letter and a mark, and dropping the
                // marks turns "Café" into "cafe".
                if (UnicodeCategory.NonSpacingMark == System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)) continue;
                char l = char.ToLowerInvariant(c);
                // Any run of other characters becomes one dash, appended only before the next kept
                // character. "Hello, World!" gives "hello-world", and letters outside a–z are
                // dropped entirely.
                if ((l >= 'a' && l <= 'z') || (l >= '0' && l <= '9')) { if (dash && sb.Length > 0) sb.Append('-'); sb.Append(l); dash = false; }
                else dash = true;
            }
            return sb.ToString();
        }
    }
    // One inline run with what styles it.
    public sealed class DocSpan
    {
        public string Text = "";
        public bool Code, Bold, Italic;
        public string Link;
        public bool External => Link != null && (Link.StartsWith("http://", System.StringComparison.Ordinal) || Link.StartsWith("https://", System.StringComparison.Ordinal));
    }
}
