/*
 * Shows a popup for choosing a Pickable. A full-size veil on the root holds a positioned box with
 * a search field, kind tabs, a count, a scrolled list and a tip line. Fill rebuilds every row from
 * PickSearch.Find whenever the search, tab or folding changes, and records each row in _rows so
 * that hover, arrow keys and Enter work by index. Folded sections and opened groups live in static
 * sets, so they are remembered across opens. Close runs once, removes the veil, and reports a
 * choice only when one was taken.
 */
using System;
using System.Collections.Generic;
using Modding.Bench.Flow;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Pick
{
    /// <summary>
    /// The box you pick from.
    /// </summary>
    public sealed class PickerView
    {
        /// <summary>
        /// Opened holds group keys, section + "\n" + group, that are shown, so groups start closed;
        /// Folded holds section keys that are hidden, so sections start open.
        /// </summary>
        static readonly HashSet<string> Opened = new HashSet<string>(StringComparer.Ordinal);
        static readonly HashSet<string> Folded = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A section with more than this many hits is split into group headings.
        /// </summary>
        const int Folds = 40;

        readonly VisualElement _veil, _box, _list;
        readonly TextField _search;
        readonly Label _tip, _count;
        readonly PickWant _want;
        readonly Action<Pickable, string> _picked;
        readonly List<Pickable> _offered;
        readonly string _current;
        /// <summary>
        /// Null means the "All" tab.
        /// </summary>
        PickKind? _only;

        /// <summary>
        /// Key is set only for headings, with section keys prefixed by "\x1"; a row with no thing,
        /// key or typed text is the "None" row.
        /// </summary>
        readonly List<(Pickable p, VisualElement row, string key, string typed)> _rows = new();
        readonly Queue<(VisualElement thumb, Pickable p)> _thumbs = new();
        const int ThumbsPerTick = 8;
        /// <summary>
        /// -1 means no row is lit yet.
        /// </summary>
        int _lit = -1;
        bool _done;

        public static PickerView Open(VisualElement root, VisualElement under, PickWant want, string current,
            Action<Pickable, string> picked)
            => new(root, under, want, current, picked);

        PickerView(VisualElement root, VisualElement under, PickWant want, string current,
            Action<Pickable, string> picked)
        {
            _want = want;
            _picked = picked;
            // The current value is turned back into list spelling so it compares directly with
            // Pickable.Value.
            _current = want.Read(current);
            _offered = PickSources.For(want, _current);

            _veil = new VisualElement();
            _veil.AddToClassList("b-pop");
            _veil.style.position = Position.Absolute;
            _veil.style.left = _veil.style.top = _veil.style.right = _veil.style.bottom = 0;
            // Only a press on the veil itself cancels; presses inside the box have a different
            // target.
            _veil.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.target == _veil) Close(null, null, false);
            });

            _box = BenchLook.Box("b-modal", "f-palette", "k-picker");
            _box.style.position = Position.Absolute;

            // The box opens 2 pixels below the field's bottom-left corner, converted into root
            // space; with no field it is offset up and left by 200 from the root's centre.
            var place = under != null
                ? root.WorldToLocal(new Vector2(under.worldBound.xMin, under.worldBound.yMax + 2f))
                : root.contentRect.center - new Vector2(200f, 200f);
            _box.style.left = place.x;
            _box.style.top = place.y;

            var top = BenchLook.Box("f-palette-top");
            top.Add(new Icon("search", 14f));

            // Every keystroke refills the list, because the field is not delayed.
            _search = BenchLook.Field("", _ => { }, false, false);
            _search.isDelayed = false;
            _search.AddToClassList("grow");
            _search.textEdition.placeholder = "Search for " + want.Noun;
            _search.RegisterValueChangedCallback(_ => Fill());
            // Trickle-down lets arrows, Enter and Escape be handled before the text field acts on
            // them.
            _search.RegisterCallback<KeyDownEvent>(Key, TrickleDown.TrickleDown);
            top.Add(_search);
            _box.Add(top);

            // One lane per kind, on a bar of its own below the search field.
            var kinds = new List<PickKind>();
            // Choice entries get no tab of their own.
            foreach (var k in want.Kinds) if (k != PickKind.Choice) kinds.Add(k);

            var bar = BenchLook.Box("f-palette-bar");
            // Tab 0 is "All" and tab i maps to kinds[i - 1]; with a single kind there is no tab
            // row.
            if (kinds.Count > 1)
            {
                var tabs = new List<string> { "All" };
                foreach (var k in kinds) tabs.Add(KindName(k));
                bar.Add(BenchLook.Seg(tabs, 0, i =>
                {
                    _only = i == 0 ? null : kinds[i - 1];
                    Fill();
                    _search.Focus();
                }));
            }

            bar.Add(BenchLook.Box("sp"));
            // More than three kinds need a wider box for their tabs.
            if (kinds.Count > 3) _box.style.width = 380 + kinds.Count * 64;
            _count = BenchLook.Text("", "faint");
            bar.Add(_count);
            _box.Add(bar);

            _list = new ScrollView(ScrollViewMode.Vertical);
            _list.AddToClassList("b-scroll");
            _list.AddToClassList("f-palette-list");
            _box.Add(_list);

            _tip = BenchLook.Text("", "f-palette-tip", "mono");
            _box.Add(_tip);

            _veil.Add(_box);

            // The box lives on the root, and Flow keeps the open menu
            // on screen.
            _box.RegisterCallback<GeometryChangedEvent>(_ => FlowMenu.Keep(root, _box));
            root.Add(_veil);

            Fill();
            _search.schedule.Execute(() => _search.Focus());

            // Pictures go up a few a tick, not in one burst when the
            // list first opens.
            _box.schedule.Execute(Thumbs).Every(16);
        }

        public static string KindName(PickKind k) => PickSearch.KindName(k);

        // ------------------------------------------------------------------

        void Fill(string keep = null)
        {
            _list.Clear();
            _rows.Clear();
            // Queued thumbnails belong to rows that are about to be discarded, so the queue is
            // emptied as well.
            _thumbs.Clear();
            var u = _search.value ?? "";
            var hits = PickSearch.Find(_offered, _want, u, _only);
            // Any search words give a flat result list; an empty search gives the sectioned,
            // foldable one.
            var q = PickSearch.Words(u).Length != 0;

            // "None" is offered only when nothing is being searched for.
            if (_want.Optional && !q)
                Row(null, false, false);
            // A lane that takes free text offers what was typed as a row
            // of its own, unless it is already one of the hits.
            var typed = u.Trim();
            if (_want.Free && typed.Length > 0 && !hits.Exists(p => p.Value == typed))
                Row(null, false, false, typed);
            if (q)
            {
                foreach (var p in hits) Row(p, true, false);
            }
            else
            {
                // Headings appear only when something other than our own
                // things is in the list; big sections fold into groups.
                var headed = hits.Exists(p => p.From != PickFrom.Ours);
                // Each run of consecutive hits with the same section key forms one section, from
                // at up to end.
                for (int at = 0; at < hits.Count;)
                {
                    var key = PickSearch.Section(hits[at], PickSources.ModTitle);
                    var end = at; while (end < hits.Count && PickSearch.Section(hits[end], PickSources.ModTitle) == key) end++;
                    // Without headings, nothing can be folded, so every section is shown.
                    var open = !headed || !Folded.Contains(key);
                    if (headed) Head(key, end - at, open, true);
                    if (open)
                    {
                        var big = end - at > Folds;
                        string group = null;

                        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                        // Group sizes are counted before any rows are added, so each group heading
                        // can show its count.
                        if (big) for (int at2 = at; at2 < end; at2++)
                            { var g2 = GroupOf(hits[at2]); counts[g2] = counts.TryGetValue(g2, out var c) ? c + 1 : 1; }

                        for (int i = at; i < end; i++)
                        {
                            var p = hits[i];
                            if (!big) { Row(p, false, headed); continue; }

                            var g = GroupOf(p);
                            var k = key + "\n" + g;
                            // A group heading is added when the group changes from the previous
                            // hit; its rows follow only if that group is in Opened.
                            if (g != group)
                            {
                                group = g;
                                Head(k, counts[g], Opened.Contains(k), false);
                            }
                            if (Opened.Contains(k)) Row(p, false, true);
                        }
                    }
                    at = end;
                }
            }
            // A free lane skips "Nothing found." because the typed-text row can still be used.
            if (hits.Count == 0 && !_want.Free) _list.Add(BenchLook.Text("Nothing found.", "b-empty"));

            _count.text = hits.Count == 1 ? "1 found" : hits.Count + " found";

            // The row you were on, or the one already picked.
            _lit = -1;
            // After a fold, the heading that was clicked stays lit; otherwise the current value's
            // row is lit. If neither is found, -1 becomes 0 and the first row is lit.
            var want0 = keep != null
                ? _rows.FindIndex(r => r.key == keep)
                : _current != null
                    ? _rows.FindIndex(r => r.p?.Value == _current)
                    : -1;
            Light(Math.Max(0, want0), scroll: true);
        }

        static string GroupOf(Pickable p) => PickSearch.GroupOf(p);

        void Head(string key, int count, bool open, bool section)
        {
            var row = BenchLook.Box("f-palette-row", "f-palette-head");
            row.EnableInClassList("k-section", section);
            var c = new Icon("chev", 12f);
            // The chevron points down when open and is turned -90 degrees when folded.
            c.style.rotate = new StyleRotate(new Rotate(new Angle(open ? 0 : -90)));
            row.Add(c);
            // A group heading shows only the part after the newline, its group name.
            var host = key.Contains("\n") ? key.Substring(key.IndexOf('\n') + 1) : key;
            row.Add(BenchLook.Text(host, "grow"));
            row.Add(BenchLook.Text(count.ToString(), "faint", "mono"));
            // The index is captured now, because it is the position this row takes in _rows.
            var at = _rows.Count;
            row.RegisterCallback<PointerEnterEvent>(_ => Light(at, false));
            row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Fold(key, section); });
            // The "\x1" prefix lets Light and Key tell a section heading from a group heading.
            _rows.Add((null, row, (section ? "\x1" : "") + key, null));
            _list.Add(row);
        }

        void Fold(string head, bool section)
        {
            var set = section ? Folded : Opened;
            // This toggles: if Remove finds nothing, the key was absent and is added.
            if (!set.Remove(head)) set.Add(head);
            // Folding a group keeps the list where it was.
            var scrolled = ((ScrollView)_list).scrollOffset;
            Fill((section ? "\x1" : "") + head);
            // The old scroll offset is restored on a later tick, after the rebuilt list has been
            // laid out.
            _list.schedule.Execute(() => ((ScrollView)_list).scrollOffset = scrolled);
            _search.Focus();
        }

        void Row(Pickable p, bool searching, bool inside, string typed = null)
        {
            var row = BenchLook.Box("f-palette-row", "k-row");
            row.EnableInClassList("f-palette-in", inside);
            if (p == null)
            {
                row.Add(new Icon(typed != null ? "pen" : "x", 14f));
                row.Add(BenchLook.Text(typed != null ? "Use “" + typed + "”" : "None", "grow", typed != null ? null : "faint"));
            }
            else
            {
                var thumb = BenchLook.Box("k-thumb");
                // Rows with a picture get an empty thumb now and are filled from the queue; others
                // get their kind icon at once.
                if (p.Picture != null) _thumbs.Enqueue((thumb, p));
                else thumb.Add(new Icon(KindIcon(p.Kind), 14f));
                row.Add(thumb);
                row.Add(BenchLook.Text(p.Title, "grow", "k-title"));
                row.EnableInClassList("on-now", p.Value == _current);
                if (Drafts.Of(p)) row.Add(BenchLook.Text("not released yet", "b-draft"));
                if (searching)
                {
                    // While searching, our things show their folder and everything else shows its
                    // section.
                    var s = p.From == PickFrom.Ours ? p.Group : PickSearch.Section(p, PickSources.ModTitle);
                    if (!string.IsNullOrEmpty(s)) row.Add(BenchLook.Text(s, "faint", "f-palette-cat"));
                }
                if (p.Sound != null)
                {
                    var play = BenchLook.Btn(null, () => Play(p), "play", "sm ghost k-play");
                    play.tooltip = "Play it";
                    row.Add(play);
                }
            }
            var i = _rows.Count;
            row.RegisterCallback<PointerEnterEvent>(_ => Light(i, false));
            // A click on any row, including "None" and the typed-text row, closes the box and
            // takes that row.
            row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Close(p, typed, true); });
            _rows.Add((p, row, null, typed));
            _list.Add(row);
        }

        /// <summary>
        /// Lets you hear what a sound is before you use it.
        /// </summary>
        static void Play(Pickable p)
        {
            try
            {
                // The pattern fails when the result is not an AudioClip; the extra null check
                // catches a destroyed Unity object.
                if (p.Sound?.Invoke() is not AudioClip c || c == null) return;
                PickSources.Hear(c);
            }
            catch (Exception e) { Debug.LogWarning("[Bench] " + p.Title + " can't be played: " + e.Message); }
        }

        void Thumbs()
        {
            // At most ThumbsPerTick pictures are drawn per run, 8 every 16 ms here.
            for (int i = 0; i < ThumbsPerTick && _thumbs.Count > 0; i++)
            {
                var (thumb, p) = _thumbs.Dequeue();
                Show(thumb, p);
            }
        }

        /// <summary>
        /// A picture of the thing, or the icon of its kind where it has
        /// none.
        /// </summary>
        public static void Show(VisualElement thumb, Pickable p)
        {
            object img = null;
            // A picture source that throws is treated as having no picture.
            try { img = p.Picture?.Invoke(); } catch { img = null; }

            if (img is Sprite s && s != null) { thumb.style.backgroundImage = new StyleBackground(Background.FromSprite(s)); return; }
            if (img is Texture2D t && t != null) { thumb.style.backgroundImage = new StyleBackground(Background.FromTexture2D(t)); return; }

            // The kind icon is added only to an empty thumb, so it is never doubled.
            if (thumb.childCount == 0) thumb.Add(new Icon(KindIcon(p.Kind), 14f));
        }

        public static string KindIcon(PickKind k) => k switch
        {
            PickKind.Thing => "sword",
            PickKind.Item => "box",
            PickKind.Quest => "pen",
            PickKind.Dialogue => "sound",
            PickKind.Asset => "grid",
            PickKind.Rp => "copy",
            PickKind.Picture => "picture",
            PickKind.Sound => "sound",
            PickKind.SoundSet => "sound",
            PickKind.Text => "copy",
            PickKind.Line => "pen",
            PickKind.Bark => "sound",
            PickKind.Merchant => "box",
            PickKind.Mod => "anvil",
            _ => "chev",
        };

        // ------------------------------------------------------------------

        void Light(int i, bool scroll)
        {
            // With no rows, there is nothing to light and the tip is cleared.
            if (_rows.Count == 0) { _tip.text = ""; return; }
            // Clamping makes the arrows stop at the ends: Up from row 0 asks for -1 and stays on
            // 0.
            i = Mathf.Clamp(i, 0, _rows.Count - 1);
            if (_lit >= 0 && _lit < _rows.Count) _rows[_lit].row.RemoveFromClassList("on");
            _lit = i;
            _rows[i].row.AddToClassList("on");

            var (p, row, key, typed) = _rows[i];
            // A group heading is open when it is in Opened; a section heading ("\x1" + key) is
            // open when its key is not in Folded. The tip then says whether Enter will fold or
            // show that heading.
            _tip.text = p != null ? _want.Write(p) : typed != null ? "Typed in as it is" : key == null ? "Nothing picked" : Opened.Contains(key) || (key[0] == '\x1' && !Folded.Contains(key.Substring(1))) ? "Enter folds them" : "Enter shows them";

            if (scroll && _list is ScrollView sv)
                sv.schedule.Execute(() => { if (sv.contentContainer.Contains(row)) sv.ScrollTo(row); });
        }

        void Key(KeyDownEvent e)
        {
            switch (e.keyCode)
            {
                case KeyCode.DownArrow: Light(_lit + 1, true); break;
                case KeyCode.UpArrow: Light(_lit - 1, true); break;
                // Enter on a heading folds it, with the "\x1" stripped and passed on as the
                // section flag; on any other row it takes that row.
                case KeyCode.Return or KeyCode.KeypadEnter:
                    if (_lit < 0 || _lit >= _rows.Count) break;
                    var (p, _, key, typed) = _rows[_lit];
                    if (key != null) Fold(key[0] == '\x1' ? key.Substring(1) : key, key[0] == '\x1');
                    else Close(p, typed, true);
                    break;
                case KeyCode.Escape: Close(null, null, false); break;
                // Other keys return without stopping propagation, so ordinary typing still reaches
                // the search field.
                default: return;
            }
            e.StopPropagation();
        }

        void Close(Pickable picked, string typed, bool took)
        {
            // The flag makes Close run once, so a click followed by Escape reports at most one
            // choice.
            if (_done) return;
            _done = true;
            _veil.RemoveFromHierarchy();
            // Escape and a press on the veil pass took as false, so the callback is never called
            // and the field keeps its value.
            if (took) _picked?.Invoke(picked, typed);
        }
    }
}
