using System;
using System.Collections.Generic;
using System.Text;

namespace Modding.Docs
{
    /// Search. We search the things a reader thinks in: the title, the nodes
    /// and pins the page is *about* (keywords, node ids), then the words of
    /// its sections.
    ///
    /// Exact title comes first, then titles that begin with the word, then
    /// words that start one, then the words inside.
    public static class DocSearch
    {
        /// One entry per page, plus one per section of it: its own words,
        /// where the reader is back to, and the words it is found by.
        public sealed class Entry
        {
            public string Page, Anchor, Title, Where, Kind, Keywords, Id, Text;
            internal string LowTitle, LowText;
        }

        /// Every page and its sections, in reading order. A section is
        /// indexed with the writing between its heading and the next, so
        /// searching finds not only the page but the words under each
        /// heading, and which heading they are under.
        public static List<Entry> Index(DocBook book)
        {
            var index = new List<Entry>();
            foreach (DocPage page in book.Pages)
            {
                var group = book.GroupOf(page);
                var parent = book.Page(page.Up);
                // With no group this starts with " › ", and the leading separator is trimmed from
                // a section's Where.
                var groupTitle = (group != null ? group.Title : null) + (parent != null ? " › " + parent.Title : "");

                /// A page's own words: its summary and the words of every
                /// block that is not a heading, a facts block or a node block.
                var pageOwn = new StringBuilder(page.About ?? "");
                // The page's entry goes in at this position once its sections are added, so the
                // page always comes before its own sections in the index.
                int sectionStart = index.Count;
                /// The entry being filled: a section is found by its own
                /// writing, and never by what is on the page after it.
                Entry section = null;
                var sectionText = new StringBuilder();
                // A section ends at the next h2/h3 or at the end of the page. Its text holds only
                // the blocks between, cut to TextMost.
                void Close()
                {
                    if (section == null) return;
                    section.Text = Cut(sectionText.ToString());
                    index.Add(Low(section));
                    section = null;
                    sectionText.Clear();
                }
                foreach (DocBlock block in page.Blocks)
                {
                    if (block.Kind == "h2" || block.Kind == "h3")
                    {
                        Close();
                        section = new Entry
                        {
                            Page = page.Id, Anchor = block.Anchor, Title = DocBook.Plain(block.Spans),
                            Where = (groupTitle + " › " + page.Title).TrimStart(' ', '›'),
                            Kind = "section", Keywords = "", Id = "",
                        };
                    }
                    else if (block.Kind != "facts" && block.Kind != "node")
                    {
                        var words = Words(block);
                        pageOwn.Append(' ').Append(words);
                        if (section != null) sectionText.Append(' ').Append(words);
                    }
                }
                Close();
                index.Insert(sectionStart, Low(new Entry
                {
                    Page = page.Id, Title = page.Title, Where = groupTitle,
                    Kind = page.Kind,
                    Keywords = string.Join(" ", page.Keywords),
                    Id = page.NodeId ?? "",
                    Text = Cut(pageOwn.ToString()),
                }));
            }
            return index;
        }

        /// <summary>
        /// Keywords and Id are overwritten with lower-case. Title and Text keep their case for
        /// display, with lower-case copies beside them.
        /// </summary>
        static Entry Low(Entry e)
        {
            e.LowTitle = (e.Title ?? "").ToLowerInvariant();
            e.LowText = (e.Text ?? "").ToLowerInvariant();
            e.Keywords = (e.Keywords ?? "").ToLowerInvariant();
            e.Id = (e.Id ?? "").ToLowerInvariant();
            return e;
        }

        /// Collapse whitespace and cut the text to at most TextMost characters.
        static string Cut(string s)
        {
            s = s.Replace('\n', ' ').Replace('\r', ' ');
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            s = s.Trim();
            // The cut comes after collapsing, so TextMost counts the collapsed characters.
            return s.Length > TextMost ? s.Substring(0, TextMost) : s;
        }

        /// Every word a block carries, where the screen reads it: its text,
        /// the items inside it, the cells of a table, the start of its code,
        /// its pins, its rows and its caption.
        public static string Words(DocBlock b)
        {
            var sb = new StringBuilder();
            sb.Append(DocBook.Plain(b.Spans));
            if (b.Items != null) foreach (DocBlock item in b.Items) sb.Append(' ').Append(Words(item));
            if (b.Table != null)
                foreach (var row in b.Table) foreach (var cell in row) sb.Append(' ').Append(DocBook.Plain(cell));
            // Only the first 400 characters of a code block are searchable.
            if (b.Kind == "code" && b.Text != null) sb.Append(' ').Append(b.Text.Length > 400 ? b.Text.Substring(0, 400) : b.Text);
            if (b.Pins != null) foreach (DocPin p in b.Pins) sb.Append(' ').Append(p.Title ?? p.Name).Append(' ').Append(p.Tip);
            if (b.Rows != null) foreach (DocRow r in b.Rows) sb.Append(' ').Append(r.Title);
            if (b.Caption != null) sb.Append(' ').Append(b.Caption);
            return sb.ToString();
        }

        /// Lower-cased words of a query: runs of letters, digits and the
        /// characters that appear in ids and operators.
        public static List<string> Split(string query)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            var low = (query ?? "").ToLowerInvariant();
            foreach (char ch in low)
            {
                // These characters stay inside a word, so ids and operators such as "<=" are
                // searched whole.
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '/' || ch == '.' || ch == '+' || ch == '-' || ch == '=' || ch == '<' || ch == '>')
                {
                    word.Append(ch);
                }
                else
                {
                    if (word.Length > 0) words.Add(word.ToString());
                    word.Clear();
                }
            }
            if (word.Length > 0) words.Add(word.ToString());
            return words;
        }

        public sealed class Hit
        {
            public Entry Entry;
            public int Score;
            public string Snippet;
        }

        /// The most characters an entry's text keeps.
        public const int TextMost = 2400;

        /// <summary>
        /// Entries must come from Index, since the scoring reads LowTitle and LowText, which only
        /// Low fills.
        /// </summary>
        public static List<Hit> Find(IReadOnlyList<Entry> index, string query, int most = 60)
        {
            var hits = new List<Hit>();
            var words = Split(query);
            // An empty or all-punctuation query finds nothing rather than everything.
            if (words.Count == 0) return hits;
            var phrase = string.Join(" ", words);
            foreach (Entry e in index)
            {
                // The whole query as a phrase is what "fog of war" should be:
                // everything separately would be "fog" and "war".
                var score = e.LowTitle == phrase ? 200 : 0;
                bool all = true;
                foreach (string w in words)
                {
                    int s = 0;
                    // Each word scores only its best place. The later checks run only when they
                    // would raise s. For example, title "Fog of War" and query "fog war" give 60 +
                    // 40 + 3 = 103 for a page. The phrase "fog war" is not the title, so there is
                    // no 200.
                    if (e.LowTitle.StartsWith(w, StringComparison.Ordinal)) s = 60;
                    else if (WordStart(e.LowTitle, w)) s = 40;
                    else if (e.LowTitle.Contains(w)) s = 25;
                    if (s < 20 && WordStart(e.Keywords, w)) s = 20;
                    /// Node ids match anywhere inside: below the title, above
                    /// the words of a section.
                    if (s < 15 && e.Id.Length > 0 && e.Id.Contains(w)) s = 15;
                    if (s < 5 && e.LowText.Contains(w)) s = 5;
                    // Every query word must match somewhere, or the entry is dropped.
                    if (s == 0) { all = false; break; }
                    score += s;
                }
                if (!all) continue;
                /// Pages rank a little above their sections.
                if (e.Kind != "section") score += 3;
                // The snippet looks only for the first query word.
                hits.Add(new Hit { Entry = e, Score = score, Snippet = Snippet(e, words[0]) });
            }
            hits.Sort((a, b) =>
            {
                int c = b.Score.CompareTo(a.Score);
                // Equal scores are ordered by title, ignoring case.
                return c != 0 ? c : string.Compare(a.Entry.Title, b.Entry.Title, StringComparison.OrdinalIgnoreCase);
            });
            if (hits.Count > most) hits.RemoveRange(most, hits.Count - most);
            return hits;
        }

        static bool WordStart(string s, string w)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // Every occurrence is tried. In "a tower war", "war" fails inside "tower" but matches
            // at 8.
            for (int i = s.IndexOf(w, StringComparison.Ordinal); i >= 0; i = s.IndexOf(w, i + 1, StringComparison.Ordinal))
                if (i == 0 || !char.IsLetterOrDigit(s[i - 1])) return true;
            return false;
        }

        /// The snippet is taken from around the first place the word occurs.
        static string Snippet(Entry e, string word)
        {
            var text = e.Text ?? "";
            if (text.Length == 0) return "";
            int at = e.LowText.IndexOf(word, StringComparison.Ordinal);
            // The window starts 50 characters before the match, then moves to just after the next
            // space, but only if that space comes before the match. It never starts mid-word.
            int from = at < 0 ? 0 : Math.Max(0, at - 50);
            if (from > 0)
            {
                int space = text.IndexOf(' ', from);
                from = space >= 0 && space < at ? space + 1 : from;
            }
            int to = Math.Min(text.Length, from + 170);
            // The window is up to 170 characters, with an ellipsis on each side that was cut.
            return (from > 0 ? "…" : "") + text.Substring(from, to - from).Trim() + (to < text.Length ? "…" : "");
        }
    }
}
