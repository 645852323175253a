/*
 * Builds a pop-up node picker on a UI Toolkit root. A full-cover veil catches clicks outside, and
 * a box placed at the given point holds a search field, a toggle between the narrower and wider
 * node sets, a scrolling list and a tip line. Each change to the field calls Fill, which asks
 * Palette for matches, puts favourites and recent nodes first when nothing is typed, and rebuilds
 * both the visible list and the parallel _rows list that Light and Key index into. Favourites,
 * recents and the set choice persist in PlayerPrefs. Close reports either the picked item or a
 * plain dismissal, at most once.
 */
using System;
using System.Collections.Generic;
using Modding.Docs;
using Modding.Graphs;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
    // The palette's page: a search that opens as you type and shows what
    // fits the wire you are dragging, every node with a category you may
    // fold away, and the keys that work after it has opened.
    public sealed class PaletteView
    {
        const string AllPref = "bench.palette.all";
        const string FavPref = "bench.palette.favs";
        const string RecentPref = "bench.palette.recent";
        /// <summary>
        /// Used trims the recent list to this many keys.
        /// </summary>
        const int MostRecent = 8;

        // Which nodes the palette offers for a graph, and how it first opens.
        public static Func<Graph, IReadOnlyList<NodeDef>> Catalog = g => NodeCatalog.Nodes;
        /// <summary>
        /// The constructor compares this only with "game" and "last"; any other value, the default
        /// included, starts in the narrower set.
        /// </summary>
        public static string Opens = "book";

        readonly VisualElement _root, _veil, _box, _list;
        readonly TextField _search;
        readonly Label _tip, _count;
        readonly VisualElement _seg;
        readonly Graph _graph;
        readonly PinDef _from;
        readonly Action<PaletteItem> _picked;
        readonly Action _closed;
        bool _all, _done, _book;
        /// <summary>
        /// -1 means no row is lit. Fill resets it before lighting a row, so a stale index never
        /// survives a rebuild.
        /// </summary>
        int _lit = -1;
        /// <summary>
        /// Holds one entry per selectable row, in list order. Node rows carry an Item; headings
        /// carry a null Item plus their category key and count. Group labels get no entry, so the
        /// arrow keys skip over them.
        /// </summary>
        readonly List<(PaletteItem Item, VisualElement El, string Cat, int Count)> _rows =
            new List<(PaletteItem Item, VisualElement El, string Cat, int Count)>();
        /// <summary>
        /// Categories currently shown open. It is static, so a category opened once stays open in
        /// every later palette until it is folded again.
        /// </summary>
        static readonly HashSet<string> Opened = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// An unset or empty pref yields an empty list, not the one-element list holding an empty
        /// string that Split would return.
        /// </summary>
        static List<string> Kept(string pref) =>
            PlayerPrefs.GetString(pref, "").Length == 0
                ? new List<string>()
                : new List<string>(PlayerPrefs.GetString(pref).Split('\n'));

        /// <summary>
        /// Writes the inverse of Kept: the ids joined by newlines under the same pref key.
        /// </summary>
        static void Keep(string pref, List<string> ids) =>
            PlayerPrefs.SetString(pref, string.Join("\n", ids));

        // Favourites are by family rather than each colour: keeping one
        // shade of add on hand keeps them all, which is what someone who
        // reaches for that node means.
        static string KeyOf(PaletteItem it) =>
            it.Family != null ? "family:" + it.Family.Key : it.Def.Id;

        /// <summary>
        /// Toggles the star: Remove returns false only when the key was absent, and only then is it
        /// appended.
        /// </summary>
        static void Starred(PaletteItem it)
        {
            var favs = Kept(FavPref);
            var key = KeyOf(it);
            if (!favs.Remove(key)) favs.Add(key);
            Keep(FavPref, favs);
        }

        /// <summary>
        /// Moves the key to the front, dropping any earlier copy, then cuts the list to MostRecent.
        /// For example, a ninth distinct key pushes the oldest one off the end.
        /// </summary>
        static void Used(PaletteItem it)
        {
            var recent = Kept(RecentPref);
            var key = KeyOf(it);
            recent.Remove(key);
            recent.Insert(0, key);
            if (recent.Count > MostRecent) recent.RemoveRange(MostRecent, recent.Count - MostRecent);
            Keep(RecentPref, recent);
        }

        public static PaletteView Open(VisualElement root, Vector2 panelPoint, Graph graph, PinDef from,
            Action<PaletteItem> picked, Action closed) =>
            new PaletteView(root, panelPoint, graph, from, picked, closed);

        PaletteView(VisualElement root, Vector2 panelPoint, Graph graph, PinDef from,
            Action<PaletteItem> picked, Action closed)
        {
            _root = root;
            _graph = graph;
            _from = from;
            _picked = picked;
            _closed = closed;
            // The wider set needs Palette.GameCode. "game" always starts wide, while "last"
            // restores the value SetAll saved.
            _all = Palette.GameCode && (Opens == "game" || (Opens == "last" && PlayerPrefs.GetInt(AllPref, 0) == 1));

            _veil = new VisualElement();
            _veil.AddToClassList("b-pop");
            _veil.style.position = Position.Absolute;
            _veil.style.left = _veil.style.top = _veil.style.right = _veil.style.bottom = 0;
            // The target check matters because clicks inside the box bubble up to the veil.
            // Without it, any click on a row or the field would close the palette.
            _veil.RegisterCallback<PointerDownEvent>(e => { if (e.target == _veil) Close(null); });
            // If the veil is detached some other way, the caller still hears about it. When Close
            // itself removes the veil, _done stops a second report.
            _veil.RegisterCallback<DetachFromPanelEvent>(_ => Close(null));

            _box = BenchLook.Box("b-modal", "f-palette");
            _box.style.position = Position.Absolute;
            // panelPoint is in panel space. It is converted into root's local space so that it can
            // be used as the absolute left and top.
            var at = root.WorldToLocal(panelPoint);
            _box.style.left = at.x;
            _box.style.top = at.y;

            // One line: the field, open at once, carrying the one kind of
            // node it would place when what was dragged fixes it.
            var top = BenchLook.Box("f-palette-top");
            top.Add(new Icon("search", 14));
            _search = BenchLook.Field("", _ => { }, false);
            // Not delayed, so the value-changed callback, and with it Fill, runs on every
            // keystroke rather than on commit.
            _search.isDelayed = false;
            _search.AddToClassList("grow");
            _search.textEdition.placeholder = from != null ? "Nodes that take " + GraphFile.Kind(from) : "Search nodes";
            _search.RegisterValueChangedCallback(_ => Fill());
            // TrickleDown lets Key see arrows, Enter, Tab and Escape before the text field acts on
            // them, for example before Tab moves focus away.
            _search.RegisterCallback<KeyDownEvent>(Key, TrickleDown.TrickleDown);
            top.Add(_search);
            _box.Add(top);

            var bar = BenchLook.Box("f-palette-bar");
            _book = Palette.HasBook(Catalog(graph));
            _seg = BenchLook.Seg(_book ? new[] { "Book", "+ Game code" } : new[] { "Simple", "All" },
                _all ? 1 : 0, i => SetAll(i == 1));
            _seg.tooltip = _book ? "Book: the nodes described for modders. + Game code: everything else the game's code offers, by its types (Tab)" : "Simple: the friendly nodes. All: every node the game offers (Tab)";
            bar.Add(_seg);
            _seg.style.display = Palette.GameCode ? DisplayStyle.Flex : DisplayStyle.None;
            bar.Add(BenchLook.Box("sp"));
            _count = BenchLook.Text("", "faint");
            bar.Add(_count);
            _box.Add(bar);

            _list = new ScrollView(ScrollViewMode.Vertical);
            _list.AddToClassList("b-scroll");
            _list.AddToClassList("f-palette-list");
            _box.Add(_list);

            _tip = BenchLook.Text("", "f-palette-tip");
            _box.Add(_tip);

            _veil.Add(_box);
            // Runs again each time the box's geometry changes, such as after Fill grows or shrinks
            // the list.
            _box.RegisterCallback<GeometryChangedEvent>(_ => FlowMenu.Keep(root, _box));
            root.Add(_veil);

            Fill();
            // Focus is deferred to a scheduled callback, after the veil has been added to the
            // root.
            _search.schedule.Execute(() => _search.Focus());
        }

        void SetAll(bool all)
        {
            _all = all;
            PlayerPrefs.SetInt(AllPref, all ? 1 : 0);
            var i = 0;
            // Marks button 1 for all and button 0 otherwise. This relies on the segment's children
            // being its buttons, in order.
            foreach (var b in _seg.Children()) b.EnableInClassList("on", i++ == (all ? 1 : 0));
            Fill();
        }

        void Fill(string keep = null)
        {
            var found = Palette.Find(Catalog(_graph), _graph, _search.value, _all, _from, 300);
            _list.Clear();
            _rows.Clear();
            // Searching depends on Palette.Words, not the raw text, so whether text that yields no
            // words counts as a search is Palette's call.
            var searching = Palette.Words(_search.value).Length != 0;

            // Every row walks in one list (Palette builds it and the headings),
            // so the arrows can land on a folded one and Enter fold it. The
            // favourites and the recent nodes sit above the categories, named,
            // while nothing is searched.
            var all = new List<PaletteRow>();
            if (!searching)
                foreach (var (head, ids) in new[] { ("Favourites", Kept(FavPref)), ("Recent", Kept(RecentPref)) })
                {
                    var shown = false;
                    foreach (var key in ids)
                    {
                        // A saved key with no matching found item is skipped. The group heading is
                        // added only when the first key matches, so an empty group shows nothing.
                        var it = found.Items.Find(x => KeyOf(x) == key);
                        if (it == null) continue;
                        if (!shown) all.Add(new PaletteRow { Kind = PaletteRow.Kinds.Group, Text = head });
                        shown = true;
                        all.Add(new PaletteRow { Kind = PaletteRow.Kinds.Node, Item = it });
                    }
                }
            all.AddRange(Palette.Rows(found, searching, Opened));

            var favs = Kept(FavPref);
            foreach (var r in all)
            {
                if (r.Kind == PaletteRow.Kinds.Head) { Head(r); continue; }
                if (r.Kind == PaletteRow.Kinds.Group)
                {
                    var lab = BenchLook.Text(r.Text, "f-palette-group");
                    lab.EnableInClassList("f-palette-in", r.Inside);
                    _list.Add(lab);
                    continue;
                }

                var it = r.Item;
                var row = BenchLook.Box("f-palette-row");
                var dot = BenchLook.Box("f-palette-dot");
                // The dot takes the colour of the pin the dragged wire would join, else of First's
                // pin. Exec pins, and nodes with no pins, get the faint colour.
                var mark = it.Joins ?? First(it.Def);
                dot.style.backgroundColor = mark == null ? FlowLook.Faint
                    : mark.IsExec ? FlowLook.Faint : FlowLook.Kind(mark.Kind);
                row.Add(dot);
                row.Add(BenchLook.Text(it.Title, "grow"));
                if (searching) row.Add(BenchLook.Text(Palette.Shown(it.Category), "faint", "f-palette-cat"));
                if (NodeLayout.ShowsSide(it.Def))
                    row.Add(BenchLook.Text(NodeLayout.ChipText(it.Def.Side), "f-chip", "mono"));

                var fav = favs.Contains(KeyOf(it));
                var star = BenchLook.Text(fav ? "★" : "☆", "f-star");
                star.EnableInClassList("on", fav);
                star.tooltip = fav ? "Not a favourite any more" : "A favourite: kept at the top";
                star.RegisterCallback<ClickEvent>(e =>
                {
                    // StopPropagation keeps the row's own click handler from picking the node when
                    // only the star was meant.
                    e.StopPropagation();
                    Starred(it);
                    // The offset is saved before the rebuild and restored on a later tick, since
                    // clearing and refilling the list would otherwise leave it scrolled to the
                    // top.
                    var scrolled = ((ScrollView)_list).scrollOffset;
                    Fill();
                    _list.schedule.Execute(() => ((ScrollView)_list).scrollOffset = scrolled);
                });
                row.Add(star);

                // i is this row's future index in _rows, captured before the Add, so hovering
                // lights the matching entry.
                var i = _rows.Count;
                row.RegisterCallback<PointerEnterEvent>(_ => Light(i, false));
                row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Close(it); });
                row.EnableInClassList("f-palette-in", r.Inside);
                _rows.Add((it, row, default, 0));
                _list.Add(row);
            }
            if (found.Items.Count == 0)
                _list.Add(BenchLook.Text(Modding.Graphs.NodeCatalog.Nodes.Count == 0 && _graph.Vars.Count == 0
                    ? "No nodes in this game yet."
                    : found.MoreUnderAll > 0 ? "None among the simple nodes." : "Nothing found.", "b-empty"));
            // When the narrower set hides matches, this shows how many more there are. For
            // example, MoreUnderAll 5 with a book gives "+5 in game code". Otherwise it shows the
            // count found.
            _count.text = found.MoreUnderAll > 0 && !_all
                ? "+" + found.MoreUnderAll + (_book ? " in game code" : " under All")
                : found.Items.Count + (found.Items.Count == 1 ? " node" : " nodes");
            _lit = -1;
            // After a fold, keep names the category, so the highlight returns to that heading; if
            // it is not found, -1 becomes 0 through Math.Max. Scrolling happens only on a plain
            // refill, because Fold restores the offset itself.
            var at = keep == null ? 0 : _rows.FindIndex(r => r.Cat == keep);
            Light(Math.Max(0, at), keep == null);
        }

        // A category folds away, its nodes and all, until someone asks
        // (a click, or Enter on the row).
        void Head(PaletteRow r)
        {
            var row = BenchLook.Box("f-palette-row", "f-palette-head");
            var chev = new Icon("chev", 12);
            chev.style.rotate = new Rotate(new Angle(r.Open ? 0 : -90, AngleUnit.Degree));
            row.Add(chev);
            row.Add(BenchLook.Text(r.Text, "grow"));
            row.Add(BenchLook.Text(r.Count.ToString(), "faint", "mono"));
            var i = _rows.Count;
            var cat = r.Key;
            row.RegisterCallback<PointerEnterEvent>(_ => Light(i, false));
            row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Fold(cat); });
            _rows.Add((null, row, cat, r.Count));
            _list.Add(row);
        }

        void Fold(string category)
        {
            // Toggles the category: a category that was open is removed, folding it, and one that
            // was not is added, opening it.
            if (!Opened.Remove(category)) Opened.Add(category);
            var scrolled = ((ScrollView)_list).scrollOffset;
            Fill(category);
            _list.schedule.Execute(() => ((ScrollView)_list).scrollOffset = scrolled);
            // Focus goes back to the field so the keys keep working after a heading was clicked.
            _search.Focus();
        }

        // The pin a node's dot is coloured by: its first one that is not a
        // thread, else its first.
        static PinDef First(NodeDef def)
        {
            foreach (var p in def.Pins) if (!p.IsExec) return p;
            return def.Pins.Length > 0 ? def.Pins[0] : null;
        }

        void Light(int i, bool scroll)
        {
            if (_rows.Count == 0) { _tip.text = ""; return; }
            // Clamping stops the cursor at either end instead of wrapping, so PageDown near the
            // bottom lands on the last row.
            i = Mathf.Clamp(i, 0, _rows.Count - 1);
            // The old row is un-highlighted only when _lit still points into _rows; after Fill it
            // is -1.
            if (_lit >= 0 && _lit < _rows.Count) _rows[_lit].El.RemoveFromClassList("on");
            _lit = i;
            _rows[i].El.AddToClassList("on");
            var it = _rows[i].Item;
            // A heading row's tip gives its node count and what Enter will do, based on whether
            // the category is in Opened.
            if (it == null)
            {
                _tip.text = _rows[i].Count + (_rows[i].Count == 1 ? " node" : " nodes") +
                            (Opened.Contains(_rows[i].Cat) ? " - Enter folds them" : " - Enter shows them");
                if (scroll && _list is ScrollView sv) sv.ScrollTo(_rows[i].El);
                return;
            }
            // When the node has docs, the tip names the key bound to "docs.open".
            var more = DocLinks.Has(it.Def.Id) ? BenchKeys.Name("docs.open") : "";
            _tip.text = Help.Line(it.Def, it.Family) +
                        (it.Joins != null ? "\nWired to its " + it.Joins.Shown.ToLowerInvariant() : "") +
                        (more.Length > 0 ? " · " + more + " more" : "");
            if (scroll && _list is ScrollView sched) sched.ScrollTo(_rows[i].El);
        }

        void Key(KeyDownEvent e)
        {
            switch (e.keyCode)
            {
                case KeyCode.DownArrow: Light(_lit + 1, true); break;
                case KeyCode.UpArrow: Light(_lit - 1, true); break;
                case KeyCode.PageDown: Light(_lit + 8, true); break;
                case KeyCode.PageUp: Light(_lit - 8, true); break;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    // A heading folds or opens on Enter, while a node row is picked and closes the
                    // palette.
                    if (_lit >= 0 && _lit < _rows.Count)
                    {
                        if (_rows[_lit].Item == null) Fold(_rows[_lit].Cat);
                        else Close(_rows[_lit].Item);
                    }
                    break;
                case KeyCode.Tab: SetAll(!_all); break;
                case KeyCode.Escape: Close(null); break;
                default:
                    // What the tip on the lit row says to do further.
                    if (_lit >= 0 && _lit < _rows.Count && _rows[_lit].Item is PaletteItem docd)
                    {
                        if (BenchKeys.Is("docs.open", e) && DocLinks.Has(docd.Def.Id)) { DocLinks.OpenNode(docd.Def.Id); break; }
                    }
                    // Unhandled keys return before StopPropagation, so typing still reaches the
                    // search field.
                    return;
            }
            // Keys handled above stop here, so the field does not also act on them.
            e.StopPropagation();
        }

        void Close(PaletteItem picked)
        {
            // Close can be reached from a pick, Escape, a veil click and the detach event; _done
            // makes only the first one count.
            if (_done) return;
            _done = true;
            _veil.RemoveFromHierarchy();
            // The pick is recorded in the recent list before the callback runs, so a palette
            // opened from that callback already lists it.
            if (picked != null) { Used(picked); _picked?.Invoke(picked); }
            else _closed?.Invoke();
        }
    }
}
