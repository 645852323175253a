/*
 * Holds a documentation book in memory and converts it to and from a compact JSON form. Pages,
 * groups and pictures are kept in lists, and the graph, node, family and swap tables are kept in
 * string dictionaries. Lookups such as Page, Under and Around walk those lists on each call, and
 * only Page keeps a cached index. ToJson builds the JSON tree through Block and Spans, and it
 * leaves out empty optional strings and false flags. Read reverses that through ReadBlocks and
 * ReadSpans and fills in defaults for missing keys, and Write is ToJson rendered as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Docs
{
    public sealed class DocBook
    {
        /// <summary>
        /// Written under the "docs" key by ToJson; Read does not look at that key.
        /// </summary>
        public const int Version = 1;

        public string Lang = "en";
        /// <summary>
        /// Stays 0 on a new book, and Read also uses 0 when "format" is absent.
        /// </summary>
        public int Format;
        public string Made = "";
        public string Title = "Modding";
        /// <summary>
        /// The collection fields are readonly references, so callers fill them in place rather than
        /// replacing them; Read fills the lists of a fresh book the same way.
        /// </summary>
        public readonly List<DocGroup> Groups = new List<DocGroup>();
        public readonly List<DocPage> Pages = new List<DocPage>();
        public readonly List<DocPicture> Pictures = new List<DocPicture>();
        /// <summary>
        /// The ordinal comparer makes keys match case-sensitively, character by character.
        /// </summary>
        public readonly Dictionary<string, string> Graphs = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Nodes = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Families = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Swaps = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Only the part before any '#' is looked up, so "intro#setup" finds the page "intro". The
        /// id index is rebuilt only when the page count differs from the cached one, so edits that
        /// keep the count reuse the old index. When ids repeat, the later page in Pages wins
        /// because the indexer overwrites. A null id returns null.
        /// </summary>
        public DocPage Page(string id)
        {
            if (id == null) return null;
            int hash = id.IndexOf('#');
            if (hash >= 0) id = id.Substring(0, hash);
            if (_byId == null || _byId.Count != Pages.Count)
            {
                _byId = new Dictionary<string, DocPage>(StringComparer.Ordinal);
                foreach (var p in Pages) _byId[p.Id] = p;
            }
            DocPage page;
            return _byId.TryGetValue(id, out page) ? page : null;
        }
        private Dictionary<string, DocPage> _byId;

        /// <summary>
        /// Linear search that returns the first picture with an equal id, or null when none
        /// matches.
        /// </summary>
        public DocPicture Picture(string id)
        {
            return Pictures.Find(p => p.Id == id);
        }

        // The page a node teaches about
        public string PageOfNode(string nodeId)
        {
            if (nodeId == null) return null;
            string page;
            if (Nodes.TryGetValue(nodeId, out page)) return page;
            return Families.TryGetValue(nodeId, out page) ? page : null;
        }

        /// <summary>
        /// Returns the first group whose Id equals the page's Group, or null for a null page or an
        /// unmatched group.
        /// </summary>
        public DocGroup GroupOf(DocPage page)
        {
            return page == null ? null : Groups.Find(g => g.Id == page.Group);
        }

        /// <summary>
        /// Collects only direct children, in Pages order, by comparing Up to id. A null id
        /// therefore gathers every page that has no Up.
        /// </summary>
        public List<DocPage> Under(string id)
        {
            var result = new List<DocPage>();
            foreach (var page in Pages)
            {
                if (page.Up == id) result.Add(page);
            }
            return result;
        }

        /// <summary>
        /// Builds the reading order on each call: each group's listed pages in turn, each followed
        /// by its direct children one level deep, with unknown ids skipped. It then returns the
        /// neighbours of the given page. For example, with the chain [A, A1, B], asking about A1
        /// gives (A, B), and asking about A gives (null, A1). A page that is not in the chain gives
        /// (null, null), and for a page listed twice the first position is used.
        /// </summary>
        public (DocPage, DocPage) Around(DocPage page)
        {
            var chain = new List<DocPage>();
            foreach (var group in Groups)
            {
                foreach (var id in group.Pages)
                {
                    var p = Page(id);
                    if (p == null) continue;
                    chain.Add(p);
                    chain.AddRange(Under(p.Id));
                }
            }
            int at = chain.IndexOf(page);
            if (at < 0) return (null, null);
            return (at > 0 ? chain[at - 1] : null, at + 1 < chain.Count ? chain[at + 1] : null);
        }

        // --- the json form; keys stay short

        public string Write(Formatting formatting = Formatting.None)
        {
            return ToJson().ToString(formatting);
        }

        public JObject ToJson()
        {
            var groups = new JArray();
            foreach (var g in Groups)
            {
                // The list of page ids becomes a JSON array with one string per id.
                groups.Add(new JObject { ["id"] = g.Id, ["title"] = g.Title, ["pages"] = new JArray(g.Pages) });
            }
            var pages = new JArray();
            foreach (var p in Pages)
            {
                var o = new JObject
                {
                    ["id"] = p.Id,
                    ["title"] = p.Title,
                    ["kind"] = p.Kind,
                    ["group"] = p.Group
                };
                // Put drops null and empty strings alike, so an empty Up, About or NodeId reads
                // back as null.
                Put(o, "up", p.Up);
                Put(o, "about", p.About);
                Put(o, "node", p.NodeId);
                // Empty keywords are omitted, and Read turns a missing key into an empty array, so
                // both round-trip as empty. The object[] cast spreads each keyword as its own
                // element.
                if (p.Keywords.Length > 0) o["keywords"] = new JArray((object[])p.Keywords);
                o["blocks"] = Blocks(p.Blocks);
                pages.Add(o);
            }
            var pictures = new JArray();
            foreach (var p in Pictures)
            {
                var o = new JObject { ["id"] = p.Id, ["file"] = p.File, ["w"] = p.W, ["h"] = p.H };
                Put(o, "caption", p.Caption);
                // The flag is written only when true; Read treats a missing flag as false.
                if (p.Full) o["full"] = true;
                pictures.Add(o);
            }
            var graphs = new JObject();
            foreach (var pair in Graphs) graphs[pair.Key] = pair.Value;
            // The three lookup tables are serialised whole as objects keyed by their dictionary
            // keys.
            return new JObject
            {
                ["docs"] = Version,
                ["lang"] = Lang,
                ["made"] = Made,
                ["title"] = Title,
                ["format"] = Format,
                ["groups"] = groups,
                ["pages"] = pages,
                ["pictures"] = pictures,
                ["graphs"] = graphs,
                ["nodes"] = JObject.FromObject(Nodes),
                ["families"] = JObject.FromObject(Families),
                ["swaps"] = JObject.FromObject(Swaps)
            };
        }

        /// <summary>
        /// JObject.Parse throws on text that is not a JSON object. After that, missing or non-array
        /// sections simply yield empty lists through Each, and missing scalars fall back to the
        /// same defaults a new book has.
        /// </summary>
        public static DocBook Read(string text)
        {
            var o = JObject.Parse(text);
            var book = new DocBook
            {
                Lang = (string)o["lang"] ?? "en",
                Made = (string)o["made"] ?? "",
                Title = (string)o["title"] ?? "Modding",
                Format = (int?)o["format"] ?? 0
            };
            foreach (var g in Each(o["groups"]))
            {
                var group = new DocGroup { Id = (string)g["id"], Title = (string)g["title"] };
                foreach (var id in Each(g["pages"]))
                {
                    group.Pages.Add((string)id);
                }
                book.Groups.Add(group);
            }
            foreach (var p in Each(o["pages"]))
            {
                // A page without "kind" becomes a "chapter"; the other missing strings stay null.
                var page = new DocPage
                {
                    Id = (string)p["id"],
                    Title = (string)p["title"],
                    Kind = (string)p["kind"] ?? "chapter",
                    Group = (string)p["group"],
                    Up = (string)p["up"],
                    About = (string)p["about"],
                    NodeId = (string)p["node"],
                    Keywords = p["keywords"] is JArray k ? k.ToObject<string[]>() : Array.Empty<string>()
                };
                page.Blocks.AddRange(ReadBlocks(p["blocks"]));
                book.Pages.Add(page);
            }
            foreach (var p in Each(o["pictures"]))
            {
                book.Pictures.Add(new DocPicture
                {
                    Id = (string)p["id"],
                    File = (string)p["file"],
                    W = (int?)p["w"] ?? 0,
                    H = (int?)p["h"] ?? 0,
                    Caption = (string)p["caption"],
                    Full = (bool?)p["full"] ?? false
                });
            }
            // The tables are read only when their key holds a JSON object; any other shape leaves
            // the dictionary empty.
            if (o["graphs"] is JObject graphs)
            {
                foreach (var prop in graphs.Properties()) book.Graphs[prop.Name] = (string)prop.Value;
            }
            if (o["nodes"] is JObject nodes)
            {
                foreach (var prop in nodes.Properties()) book.Nodes[prop.Name] = (string)prop.Value;
            }
            if (o["families"] is JObject families)
            {
                foreach (var prop in families.Properties()) book.Families[prop.Name] = (string)prop.Value;
            }
            if (o["swaps"] is JObject swaps)
            {
                foreach (var prop in swaps.Properties()) book.Swaps[prop.Name] = (string)prop.Value;
            }
            return book;
        }

        /// <summary>
        /// Yields the elements of an array and nothing for null or any other token type, which lets
        /// Read and ReadBlocks skip absent sections without checks.
        /// </summary>
        private static IEnumerable<JToken> Each(JToken t)
        {
            if (t is JArray a)
                foreach (var i in a) yield return i;
        }

        /// <summary>
        /// Adds the key only for a non-empty value, which keeps the output short.
        /// </summary>
        private static void Put(JObject o, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) o[key] = value;
        }

        private static JArray Blocks(List<DocBlock> blocks)
        {
            var result = new JArray();
            foreach (var b in blocks) result.Add(Block(b));
            return result;
        }

        /// <summary>
        /// Uses one-letter keys for the common fields. Each collection is written only when it is
        /// non-null, so null and empty survive a round trip: an empty Items list writes "items": []
        /// and reads back empty, while a null one stays null. Text bypasses Put, so an empty text
        /// is kept, whereas an empty Anchor is dropped.
        /// </summary>
        private static JObject Block(DocBlock b)
        {
            var o = new JObject { ["k"] = b.Kind };
            if (b.Spans != null) o["s"] = Spans(b.Spans);
            Put(o, "a", b.Anchor);
            if (b.Items != null) o["items"] = Blocks(b.Items);
            Put(o, "lang", b.Lang);
            if (b.Text != null) o["text"] = b.Text;
            if (b.Table != null)
            {
                var rows = new JArray();
                foreach (var row in b.Table)
                {
                    var cells = new JArray();
                    foreach (var cell in row) cells.Add(Spans(cell));
                    rows.Add(cells);
                }
                o["table"] = rows;
            }
            Put(o, "ref", b.Ref);
            Put(o, "caption", b.Caption);
            if (b.Pins != null)
            {
                var pins = new JArray();
                foreach (var p in b.Pins)
                {
                    // The "out" flag is always written, even when false.
                    var po = new JObject { ["name"] = p.Name, ["kind"] = p.Kind, ["out"] = p.Out };
                    Put(po, "title", p.Title);
                    Put(po, "type", p.Type);
                    Put(po, "tip", p.Tip);
                    Put(po, "default", p.Default);
                    Put(po, "group", p.Group);
                    Put(po, "words", p.Words);
                    // An empty choices array is omitted and so reads back as null rather than
                    // empty.
                    if (p.Choices != null && p.Choices.Length > 0)
                        po["choices"] = new JArray((object[])p.Choices);
                    pins.Add(po);
                }
                o["pins"] = pins;
            }
            if (b.Rows != null)
            {
                var rows = new JArray();
                foreach (var r in b.Rows)
                {
                    var ro = new JObject { ["page"] = r.Page, ["title"] = r.Title };
                    Put(ro, "about", r.About);
                    Put(ro, "tag", r.Tag);
                    rows.Add(ro);
                }
                o["rows"] = rows;
            }
            return o;
        }

        // Plain runs are kept as bare strings so the file stays readable; only a run that means something,
        // a link or a mark, becomes an object.
        private static JArray Spans(List<DocSpan> spans)
        {
            var result = new JArray();
            foreach (var s in spans)
            {
                if (s.Link == null && !s.Code && !s.Bold && !s.Italic) result.Add(s.Text);
                else
                {
                    var o = new JObject { ["t"] = s.Text };
                    Put(o, "l", s.Link);
                    if (s.Code) o["c"] = true;
                    if (s.Bold) o["b"] = true;
                    if (s.Italic) o["i"] = true;
                    result.Add(o);
                }
            }
            return result;
        }

        private static List<DocBlock> ReadBlocks(JToken t)
        {
            var result = new List<DocBlock>();
            foreach (var o in Each(t))
            {
                var b = new DocBlock
                {
                    Kind = (string)o["k"],
                    Anchor = (string)o["a"],
                    Lang = (string)o["lang"],
                    Text = (string)o["text"],
                    Ref = (string)o["ref"],
                    Caption = (string)o["caption"]
                };
                // ReadSpans goes through Each, so an "s" value that is not an array gives an empty
                // list rather than an error.
                if (o["s"] != null) b.Spans = ReadSpans(o["s"]);
                if (o["items"] != null) b.Items = ReadBlocks(o["items"]);
                // Rows that are not arrays come back as empty rows, because their cells are read
                // through Each.
                if (o["table"] is JArray table)
                {
                    b.Table = new List<List<List<DocSpan>>>();
                    foreach (var row in table)
                    {
                        var cells = new List<List<DocSpan>>();
                        foreach (var cell in Each(row)) cells.Add(ReadSpans(cell));
                        b.Table.Add(cells);
                    }
                }
                if (o["pins"] is JArray pins)
                {
                    b.Pins = new List<DocPin>();
                    foreach (var p in pins)
                    {
                        b.Pins.Add(new DocPin
                        {
                            Name = (string)p["name"],
                            Kind = (string)p["kind"],
                            Out = (bool?)p["out"] ?? false,
                            Title = (string)p["title"],
                            Type = (string)p["type"],
                            Tip = (string)p["tip"],
                            Default = (string)p["default"],
                            Group = (string)p["group"],
                            Words = (string)p["words"],
                            Choices = p["choices"] is JArray c ? c.ToObject<string[]>() : null
                        });
                    }
                }
                if (o["rows"] is JArray rows)
                {
                    b.Rows = new List<DocRow>();
                    foreach (var r in rows)
                    {
                        b.Rows.Add(new DocRow
                        {
                            Page = (string)r["page"],
                            Title = (string)r["title"],
                            About = (string)r["about"],
                            Tag = (string)r["tag"]
                        });
                    }
                }
                result.Add(b);
            }
            return result;
        }

        private static List<DocSpan> ReadSpans(JToken t)
        {
            var result = new List<DocSpan>();
            foreach (var o in Each(t))
            {
                // A bare string becomes a plain span. An object with no "t" gets empty text, and
                // its missing flags read as false.
                if (o.Type == JTokenType.String) result.Add(new DocSpan { Text = (string)o });
                else result.Add(new DocSpan
                {
                    Text = (string)o["t"] ?? "",
                    Link = (string)o["l"],
                    Code = (bool?)o["c"] ?? false,
                    Bold = (bool?)o["b"] ?? false,
                    Italic = (bool?)o["i"] ?? false
                });
            }
            return result;
        }

        /// <summary>
        /// Joins the span texts and drops links and marks, so ["Use ", {"t":"Add","c":true}] gives
        /// "Use Add"; a null list gives "".
        /// </summary>
        public static string Plain(List<DocSpan> spans)
        {
            if (spans == null) return "";
            var s = new StringBuilder();
            foreach (var span in spans) s.Append(span.Text);
            return s.ToString();
        }
    }
}
