using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Modding.Graphs
{

/// <summary>
/// The node book: a JSON file that gives nodes their titles, categories, descriptions,
/// keywords and order, groups variants into families and hides nodes. This file reads the
/// book, copies an entry onto its node, and checks the book for mistakes.
/// </summary>
public static class GraphBook
{
    /// <summary>Where the book is looked for.</summary>
    public const string ResourcePath = "ModGraphs/NodeBook";

    /// <summary>Reads the whole book as text, or null if the host has none.</summary>
    public static Func<string> Source;

    private static Book _book;
    private static bool _read;

    /// <summary>The book, read at most once; null if there is none.</summary>
    public static Book Current
    {
        get
        {
            if (_read) return _book;                       // absent and unknown are the same: read once
            // This is set before Source is called, so a throwing Source or unparsable text is not
            // retried. Only Forget or Use makes the book be read again.
            _read = true;
            string text = null;
            try { text = Source == null ? null : Source(); }
            catch (Exception e) { if (GraphRunner.Warn != null) GraphRunner.Warn("[Graphs] the node book can't be read: " + e.Message); }
            _book = string.IsNullOrEmpty(text) ? null : Read(text);
            // Problems are warned about only on this first read, and only when Warn is set.
            // Otherwise they stay in Problems alone.
            if (_book != null) foreach (string p in _book.Problems)
                if (GraphRunner.Warn != null) GraphRunner.Warn("[Graphs] NodeBook.json: " + p);
            return _book;
        }
    }

    /// <summary>Uses the given text as the book. An absent or empty text means no book.</summary>
    public static void Use(string text)
    {
        _book = string.IsNullOrEmpty(text) ? null : Read(text);
        // Current now returns this book without calling Source. Its parse problems are not warned
        // about here.
        _read = true;
        NodeCatalog.Forget();                              // the catalog was built in the meantime; let it be remade
    }

    /// <summary>Drops the book, so it is read again the next time it is asked for.</summary>
    public static void Forget()
    {
        // Unlike Use, this leaves the catalog as it is.
        _book = null;
        _read = false;
    }

    /// <summary>Parses a book from its text; what is wrong with it goes to <see cref="Book.Problems"/>.</summary>
    public static Book Read(string text)
    {
        var b = new Book();
        JObject doc;
        // Text that fails to parse still gives a non-null book, empty but for one problem, so it
        // counts as a book being present.
        try { doc = JObject.Parse(text); }
        catch (JsonReaderException e) { b.Problems.Add("a mistake on line " + e.LineNumber + ", near column " + e.LinePosition); return b; }

        // Each section is optional. A missing section, or one that is not an array, is skipped
        // without a problem.
        var cats = doc["categories"] as JArray;
        if (cats != null) foreach (JToken t in cats)
        {
            var o = t as JObject; string path = o == null ? null : ModRead.Text(o, "path");
            if (path == null) { b.Problems.Add("every category needs a \"path\""); continue; }
            // The title falls back to the last path segment: "Flow/Loops" gives "Loops".
            b.Categories.Add(new NodeCategory { Path = path, Title = ModRead.Text(o, "title") ?? Last(path), About = ModRead.Text(o, "about") ?? "", Order = Int(o, "order") });
        }
        var nodes = doc["nodes"] as JArray;
        if (nodes != null) foreach (JToken t in nodes)
        {
            var o = t as JObject; string id = o == null ? null : ModRead.Text(o, "id");
            if (id == null) { b.Problems.Add("every node needs an \"id\""); continue; }
            var e = new Entry { Id = id, Title = ModRead.Text(o, "title"), Category = ModRead.Text(o, "category"), About = ModRead.Text(o, "about"), Example = ModRead.Text(o, "example"), Order = Int(o, "order") };
            var kw = o["keywords"] as JArray;
            // Non-string keywords are dropped silently. An empty array leaves the node's own
            // keywords in place (see Put).
            if (kw != null) { var list = new List<string>(); foreach (JToken k in kw) if (k.Type == JTokenType.String) list.Add((string)k); e.Keywords = list.ToArray(); }
            var pins = o["pins"] as JObject;
            if (pins != null) foreach (JProperty p in pins.Properties())
            {
                // A pin whose value is not an object is skipped without a problem.
                var po = p.Value as JObject; if (po == null) continue;
                e.Pins[p.Name] = new Pin { Title = ModRead.Text(po, "title"), About = ModRead.Text(po, "about") };
            }
            b.Nodes.Add(e);
        }
        var families = doc["families"] as JArray;
        if (families != null) foreach (JToken t in families)
        {
            var o = t as JObject; string title = o == null ? null : ModRead.Text(o, "title");
            var vars = o == null ? null : o["variants"] as JArray;
            if (title == null || vars == null) { b.Problems.Add("every family needs a \"title\" and \"variants\""); continue; }
            var vs = new List<NodeVariant>();
            foreach (JToken vt in vars)
            {
                // Variants without an id are dropped without a problem, so a family can end with
                // fewer than two. Check reports that.
                var vo = vt as JObject; string vid = vo == null ? null : ModRead.Text(vo, "id"); if (vid == null) continue;
                vs.Add(new NodeVariant { Id = vid, Label = ModRead.Text(vo, "label") ?? vid });
            }
            b.Families.Add(new NodeFamily { Key = "book/" + title, Title = title, Category = ModRead.Text(o, "category") ?? "", About = ModRead.Text(o, "about") ?? "", Order = Int(o, "order"), Variants = vs.ToArray() });
        }
        var hide = doc["hide"] as JArray;
        if (hide != null) foreach (JToken t in hide) if (t.Type == JTokenType.String) b.Hide.Add((string)t);
        return b;
    }

    /// <summary>Copies one node's book entry onto the node: its texts, keywords, pins and order.</summary>
    public static void Put(Entry e, NodeDef def)
    {
        def.InBook = true;
        def.Advanced = false;
        // This is always overwritten, so an entry with no order resets the node's order to 0.
        def.Order = e.Order;
        if (!string.IsNullOrEmpty(e.Title)) def.Title = e.Title;
        if (!string.IsNullOrEmpty(e.Category)) def.Category = e.Category;
        if (!string.IsNullOrEmpty(e.About)) def.Tip = e.About;
        if (!string.IsNullOrEmpty(e.Example)) def.Example = e.Example;
        if (e.Keywords.Length != 0) def.Keywords = e.Keywords;
        // Pins match by exact, case-sensitive name. Book pins the node lacks are ignored here and
        // reported by Check.
        for (int i = 0; i < def.Pins.Length; i++) if (e.Pins.TryGetValue(def.Pins[i].Name, out Pin pn))
        {
            PinDef np = def.Pins[i].Copy();               // the pin is replaced by a copy, so the original is left as it was
            if (!string.IsNullOrEmpty(pn.Title)) np.Title = pn.Title;
            if (!string.IsNullOrEmpty(pn.About)) np.Tip = pn.About;
            def.Pins[i] = np;
        }
    }

    /// <summary>What is wrong with the book: its own problems, duplicates, unknown nodes,
    /// categories and pins, and families with too few variants.</summary>
    public static List<string> Check(Book b)
    {
        // This is a copy, so checking never adds to the book's own Problems.
        var notes = new List<string>(b.Problems);
        var cats = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in b.Categories) if (!cats.Add(c.Path)) notes.Add("category \"" + c.Path + "\" is listed twice");
        // category + title -> the first node id that used them
        var dup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in b.Nodes)
        {
            if (!ids.Add(e.Id)) notes.Add(e.Id + ": in the book twice");
            NodeDef def = Known(e.Id);
            if (def == null) notes.Add(Missing(e.Id, e.Id + ":"));
            if (string.IsNullOrWhiteSpace(e.About)) notes.Add(e.Id + ": no \"about\"");
            if (string.IsNullOrEmpty(e.Category) || !cats.Contains(e.Category)) notes.Add(e.Id + ": category \"" + e.Category + "\" is not one of the book's");
            // With neither a book title nor a known node, the entry is left out of the
            // duplicate-title check.
            string title = !string.IsNullOrEmpty(e.Title) ? e.Title : (def != null ? def.Title : null);
            // The key ignores case in both parts: "Math" with "Add" and "math" with "ADD" both
            // give the same key.
            string where = e.Category + "\n" + title;
            if (title != null && dup.TryGetValue(where, out string first)) notes.Add(e.Id + ": \"" + title + "\" is already " + first + "'s title in " + e.Category);
            else if (title != null) dup[where] = e.Id;
            // A pin passes if a fixed pin has that name or GrowIndex gives 0 or more. An unknown
            // node's pins are not checked.
            if (def != null) foreach (string pin in e.Pins.Keys) if (Array.Find(def.Pins, p => p.Name == pin) == null && def.GrowIndex(pin) < 0)
                notes.Add(e.Id + ": no pin \"" + pin + "\"");
            if (b.Hide.Contains(e.Id)) notes.Add(e.Id + ": in the book and hidden");
        }
        foreach (var f in b.Families)
        {
            if (f.Variants.Length < 2) notes.Add("family \"" + f.Title + "\": a family has two or more");
            foreach (var v in f.Variants) if (Known(v.Id) == null) notes.Add(Missing(v.Id, "family \"" + f.Title + "\": " + v.Id));
        }
        foreach (string id in b.Hide)
            if (!NodeCatalog.WasHidden(id) && Known(id) == null) notes.Add(Missing(id, "hidden " + id + ":"));
        return notes;
    }

    /// <summary>The catalog's node with this id, looked up both ways the catalog offers.</summary>
    private static NodeDef Known(string id) => NodeCatalog.Find(id) ?? NodeCatalog.Find(id, null, null);

    /// <summary>Says where a name that is not in the catalog has gone, if it was renamed.</summary>
    private static string Missing(string id, string what) => NodeCatalog.Renamed(id, out string now, out _) ? what + " merged into " + now + ": name that one" : what + " no such node in the game";

    /// <summary>
    /// Any JSON number is cut toward zero: 2.9 gives 2, -1.5 gives -1. Absent or non-number values
    /// give 0.
    /// </summary>
    private static int Int(JObject o, string key) => o[key] is JValue v && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) ? (int)(double)(JToken)v : 0;
    /// <summary>
    /// A trailing slash gives an empty string.
    /// </summary>
    private static string Last(string path) { int i = path.LastIndexOf('/'); return i < 0 ? path : path.Substring(i + 1); }

    /// <summary>A pin as the book describes it.</summary>
    public sealed class Pin { public string Title, About; }

    /// <summary>A node as the book describes it.</summary>
    public sealed class Entry
    {
        public string Id, Title, Category, About, Example;
        public string[] Keywords = Array.Empty<string>();
        public readonly Dictionary<string, Pin> Pins = new Dictionary<string, Pin>(StringComparer.Ordinal);
        public int Order;
    }

    /// <summary>The whole book.</summary>
    public sealed class Book
    {
        public readonly List<NodeCategory> Categories = new List<NodeCategory>();
        public readonly List<Entry> Nodes = new List<Entry>();
        public readonly List<NodeFamily> Families = new List<NodeFamily>();
        public readonly HashSet<string> Hide = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<string> Problems = new List<string>();

        /// <summary>
        /// The search is linear and case-sensitive. With duplicate ids, the first entry wins.
        /// </summary>
        public Entry Find(string id) { foreach (Entry e in Nodes) if (e.Id == id) return e; return null; }
    }
}
}
