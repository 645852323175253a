/*
 * Builds the editor panel for the selected change: a header bar, then a scrollable tree of
 * foldable field rows grouped into parts. ChangeFields filters each part's nodes by the search
 * text and the changed-only toggle, and draws a header and, when open, one row per node. Each row
 * lives in its own holder that FillField clears and refills, so an edit, reset, fold or list
 * operation redraws only that subtree. Edits call Book().Mark() before writing to _change through
 * PatchBook, then call ChangesTouched. Fold state is shared in _openFields, keyed by "part:" plus
 * the part name or by field key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Modding.Bench.Changes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using static Modding.Bench.BenchLook;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        /// <summary>
        /// Refills the header strip for _change: a chip naming its kind ("?" for any kind outside
        /// the four handled), its title and raw address, a spacer, then undo and redo buttons that
        /// call ChangeStep with true or false, and a button showing the entry as the mod stores it.
        /// </summary>
        private void ChangeBar()
        {
            _changesBar.Clear();
            var kind = PatchBook.KindOf(_change.Body);
            _changesBar.Add(Text(kind == PatchBook.Kinds.Patch ? "change"
                : kind == PatchBook.Kinds.Add ? "copy"
                : kind == PatchBook.Kinds.Remove ? "taken out"
                : kind == PatchBook.Kinds.Place ? "placed" : "?",
                "f-chip", "mono", "c-kind"));
            _changesBar.Add(Strong(PatchBook.Title(PatchBook.AddressOf(_change.Body)), "f-bar-title"));
            _changesBar.Add(Text(PatchBook.AddressOf(_change.Body) ?? "", "dim", "mono"));
            _changesBar.Add(Box("sp"));
            _changesBar.Add(BenchLook.Tip(Btn(null, () => ChangeStep(true), icon: "undo", kinds: "sm ghost"), "Undo (Ctrl+Z)"));
            _changesBar.Add(BenchLook.Tip(Btn(null, () => ChangeStep(false), icon: "redo", kinds: "sm ghost"), "Redo (Ctrl+Y)"));
            _changesBar.Add(BenchLook.Tip(Btn("As written", ShowEntryJson, kinds: "sm ghost"),
                "The entry as the mod's file holds it"));
        }

        /// <summary>
        /// Returns at once when there is no fields container or no change. A Remove change has
        /// nothing to edit, so it gets one sentence and no parts.
        /// </summary>
        private void ChangeFields()
        {
            if (_changesFields == null || _change.IsNull) return;
            // The scroll offset is saved before Clear and restored on a later scheduler pass, once
            // the rebuilt content exists, so a redraw does not jump to the top.
            var scrolled = ((ScrollView)_changesFields).scrollOffset;
            _changesFields.Clear();
            if (PatchBook.KindOf(_change.Body) == PatchBook.Kinds.Remove)
            {
                _changesFields.Add(Text(PatchBook.Title(PatchBook.AddressOf(_change.Body))
                    + " is taken out of the game: it is gone wherever the game would have it.", "b-empty"));
                return;
            }
            if (_partsWhy != null) _changesFields.Add(Text(_partsWhy, "b-problem"));
            // The problem strings are computed once here and handed to every row so each row can
            // mark itself.
            var problems = ProblemsOf(_change);
            var search = _changesSearch.value;
            foreach (var (part, nodes) in _parts)
            {
                var here = Inspect.Filter(nodes, search);
                // With changed-only on, a node stays only if the change sets its own key or
                // anything beneath it. Each node is tested alone by wrapping it in a one-item
                // list.
                if (_changedOnly) here = here.FindAll(n => Inspect.Changed(new List<FieldNode> { n },
                    key => PatchBook.Sets(_change, key) || PatchBook.Under(_change, key).Count > 0) > 0);
                if (here.Count == 0) continue;
                // The header count runs over all of the part's nodes, not just those left by the
                // filter.
                var changed = Inspect.Changed(nodes, key => PatchBook.Under(_change, key).Count > 0);
                var partKey = "part:" + part;
                // A part shows open when it is the only one, when the user opened it, when it
                // holds changes, or while a search is typed. For example, a part with 2 changed
                // fields shows open and reads "2 changed" without ever being clicked.
                var open = _parts.Count == 1 || _openFields.Contains(partKey) || changed > 0 || search.Length > 0;
                var head = Box("c-part");
                var chev = new Icon("chev", 12f);
                chev.style.rotate = new Rotate(new Angle(open ? 0f : -90f));
                head.Add(chev);
                head.Add(Strong(part, "grow"));
                if (changed > 0) head.Add(Text(changed == 1 ? "1 changed" : changed + " changed", "c-changed"));
                head.Add(Text(nodes.Count.ToString(), "faint", "mono"));
                // Tracing the toggle: a closed part ends with its key stored, and a part shown
                // open ends with no key stored, whichever branch ran. The whole tree is then
                // rebuilt.
                head.RegisterCallback<ClickEvent>(_ =>
                {
                    if (!_openFields.Remove(partKey)) _openFields.Add(partKey);
                    if (open) _openFields.Remove(partKey);
                    ChangeFields();
                });
                _changesFields.Add(head);
                if (!open) continue;
                var body = Box("c-part-body");
                // While searching, every nested row is drawn open, so matches deep in a group can
                // be seen.
                foreach (var n in here) body.Add(FieldRow(n, 0, problems, search.Length > 0));
                _changesFields.Add(body);
            }
            // The empty message appears only when there are no parts and no reason was given for
            // that.
            if (_parts.Count == 0 && _partsWhy == null)
                _changesFields.Add(Text("Nothing of it can be changed.", "b-empty"));
            _changesFields.schedule.Execute(() => ((ScrollView)_changesFields).scrollOffset = scrolled);
        }

        /// <summary>
        /// The holder gives FillField a fixed element to clear and refill later, so the row keeps
        /// its place among its siblings.
        /// </summary>
        private VisualElement FieldRow(FieldNode n, int depth, List<string> problems, bool searching)
        {
            var holder = Box("c-field");
            FillField(holder, n, depth, problems, searching);
            return holder;
        }

        /// <summary>
        /// One value. Rebuilds itself in place after a change or a fold, since these
        /// are the things that alter whether it is set, returned, and its children.
        /// </summary>
        private void FillField(VisualElement holder, FieldNode n, int depth,
            List<string> problems, bool searching)
        {
            holder.Clear();
            // A row counts as set when the change writes anything at this key or below it.
            bool set = PatchBook.Under(_change, n.Key).Count > 0;
            var row = Box("b-field-row", "c-row");
            row.style.paddingLeft = 4 + depth * 16;
            row.EnableInClassList("set", set);
            // A problem marks the row when its key equals this key or continues it with "." or
            // "[". For example, "stats" matches "stats.hp" and "stats[0]" but not "statsMax". Each
            // later match overwrites the tooltip, so the last one shows.
            foreach (var p in problems)
            {
                var key = PatchBook.KeyOf(p);
                if (key != null
                    && (key == n.Key || key.StartsWith(n.Key + ".", StringComparison.Ordinal)
                        || key.StartsWith(n.Key + "[", StringComparison.Ordinal)))
                { row.AddToClassList("c-bad"); row.tooltip = p; }
            }

            // Groups and lists draw a fold row, and their contents only when open.
            if (n.Opens)
            {
                bool open = searching || _openFields.Contains(n.Key);
                var chev = new Icon("chev", 12f);
                chev.style.rotate = new Rotate(new Angle(open ? 0f : -90f));
                row.Add(chev);
                var name = Text(n.Label, "grow");
                // The tooltip shows the node's tip, if any, and then its key.
                name.tooltip = (n.Tip != null ? n.Tip + "\n" : "") + n.Key;
                row.Add(name);
                row.AddToClassList("c-opens");
                if (n.Kind == FieldKind.List)
                {
                    // The count is the list as the change leaves it, not the game's own list.
                    var list = PatchBook.Seen(_change, n.Key, n.Ours as JArray);
                    row.Add(Text(list.Count == 1 ? "1" : list.Count.ToString(), "faint", "mono"));
                    // Adding appends through ListAdd, then refills only this holder.
                    var add = Btn(null, () => ListAdd(n, () => FillField(holder, n, depth, problems, searching)),
                        icon: "plus", kinds: "sm ghost");
                    add.tooltip = "Add one at the end";
                    row.Add(add);
                }
                if (set) row.Add(BackToOurs(n, () => FillField(holder, n, depth, problems, searching)));
                // Unlike the part header, this toggle just flips the stored key, because a field's
                // openness here depends only on the key and on searching.
                row.RegisterCallback<ClickEvent>(_ =>
                {
                    if (!_openFields.Remove(n.Key)) _openFields.Add(n.Key);
                    FillField(holder, n, depth, problems, searching);
                });
                holder.Add(row);
                if (!open) return;
                // Lists draw their elements through ListRows. Groups draw each child one level
                // deeper.
                if (n.Kind == FieldKind.List) ListRows(holder, n, depth, problems, searching,
                    () => FillField(holder, n, depth, problems, searching));
                else if (n.Children != null)
                    foreach (var c in n.Children) holder.Add(FieldRow(c, depth + 1, problems, searching));
                return;
            }

            // A leaf shows the change's value when it has one, else the game's.
            var at = PatchBook.Get(_change, n.Key) ?? n.Ours;
            // The editor returns its own row. The local row built above is used here only to
            // collect the problem mark and tooltip, which are copied onto the editor's b-field-row
            // element, whether that is the returned element or one inside it.
            var made = FieldEditors.Row(n, at, set,
                v =>
                {
                    Book().Mark();
                    PatchBook.Set(_change, n.Key, v);
                    ChangesTouched();
                    FillField(holder, n, depth, problems, searching);
                },
                Context(), depth);
            var cell = made.ClassListContains("b-field-row") ? made : made.Q(className: "b-field-row");
            if (row.ClassListContains("c-bad") && cell != null) { cell.AddToClassList("c-bad"); cell.tooltip = row.tooltip; }
            holder.Add(made);
        }

        /// <summary>
        /// Resets everything the change holds at this key, then runs redo so the caller's holder
        /// redraws with the game's value.
        /// </summary>
        private Button BackToOurs(FieldNode n, System.Action redo)
        {
            var back = Btn(null, () =>
            {
                Book().Mark();
                PatchBook.Reset(_change, n.Key);
                ChangesTouched();
                redo();
            }, icon: "x", kinds: "sm ghost");
            back.tooltip = "Back to the game's";
            back.AddToClassList("b-reset");
            return back;
        }

        /// <summary>
        /// Bundles what the field editors may call. With no project, ModFolder is null, Picture
        /// yields null and Drawn yields an empty sequence.
        /// </summary>
        private FieldContext Context() => new FieldContext
        {
            Root = _root,
            ModFolder = _project?.Folder,
            Picture = f => _project?.Picture(f),
            Drawn = () => (IEnumerable<string>)_project?.Pictures.Keys ?? Array.Empty<string>(),
            Toast = Toast,
            Hear = Hear,
            DrawOut = DrawOut,
        };

        /// <summary>
        /// The game's drawing brought into the mod as a picture of its own: copied,
        /// set for pixel art, saved under a free name in the mod's art folder.
        /// Returns the path.
        /// </summary>
        private string DrawOut(Sprite ours)
        {
            // The pixels are copied through ModKit.Pixels. The name tries "art/<id>.png", then
            // "<id>2", "<id>3" and so on, until neither the project nor the disk has it. For
            // example, if art/x.png exists, the picture becomes art/x2.png.
            var made = ModKit.Pixels(ours);
            var path = "art/" + BenchProject.IdOf(ours.name) + ".png";
            for (int n = 2; _project.Picture(path) != null || File.Exists(Path.Combine(_project.Folder, path)); n++)
                path = "art/" + BenchProject.IdOf(ours.name) + n + ".png";
            made.name = Path.GetFileNameWithoutExtension(path);
            // Point filtering keeps pixel art sharp when scaled.
            made.filterMode = FilterMode.Point;
            _project.Replace(path, made);
            Toast(path + " made from ours: open it on the Files page to paint it");
            return path;
        }

        /// <summary>Play the given clip once through the bench's own audio source.</summary>
        private void Hear(AudioClip clip)
        {
            // A null clip is ignored. The audio source is created once, on first use, with
            // playOnAwake off and spatialBlend 0, so it sounds fully 2D.
            if (clip == null) return;
            if (_ears == null)
            {
                _ears = gameObject.AddComponent<AudioSource>();
                _ears.playOnAwake = false;
                _ears.spatialBlend = 0f;
            }
            _ears.Stop();
            _ears.PlayOneShot(clip);
        }

        private void ListRows(VisualElement holder, FieldNode n, int depth,
            List<string> problems, bool searching, System.Action redo)
        {
            // A missing or non-array game value counts as an empty list.
            var ours = n.Ours as JArray ?? new JArray();
            var items = PatchBook.Seen(_change, n.Key, ours);
            // What this change adds, and where it starts, so the rows can say that is
            // what they are.
            var adds = PatchBook.Get(_change, n.Key + "+") as JArray;
            // Appended items come last in the seen list. For example, 5 seen items with 2 in the
            // "+" array give baseCount 3, so rows #4 and #5 are marked as added.
            int baseCount = items.Count - (adds?.Count ?? 0);
            // Whether items can be changed one by one, or only with the whole list.
            bool piecemeal = PatchBook.Get(_change, n.Key + "-") == null
                && !(PatchBook.Get(_change, n.Key) is JArray);
            for (int i = 0; i < items.Count; i++)
            {
                // Copies the loop index so each button and editor callback keeps its own index.
                int at = i;
                bool added = i >= baseCount;
                var value = items[i];
                var row = Box("b-field-row", "c-row", "c-element");
                row.style.paddingLeft = 4 + (depth + 1) * 16;
                row.EnableInClassList("set", added || PatchBook.Sets(_change, n.Key + "[" + i + "]"));
                row.Add(Text("#" + (i + 1), "faint", "mono", "c-index"));
                // The declared element type decides the kind. Without one, the item's JSON type
                // does.
                var kind = n.Element != null ? Inspect.KindOf(n.Element) : KindOfJson(value);
                // Simple kinds get an inline editor on a temporary node keyed "key[i]". It has the
                // game's item only when the index is within the game's list, and enum names as its
                // choices.
                if (kind == FieldKind.Number || kind == FieldKind.Whole
                    || kind == FieldKind.Bool || kind == FieldKind.Text || kind == FieldKind.Choice)
                    FieldEditors.Into(new FieldNode
                    {
                        Key = n.Key + "[" + i + "]", Label = "", Kind = kind,
                        Type = n.Element, Ours = i < ours.Count ? ours[i] : null,
                        Choices = n.Element != null && n.Element.IsEnum ? Enum.GetNames(n.Element) : null,
                    }, row, Text(""), value, true, v =>
                    {
                        Book().Mark();
                        var seen = PatchBook.Seen(_change, n.Key, ours);
                        seen[at] = v ?? JValue.CreateNull();
                        // Added items are written into the "+" array at their offset from
                        // baseCount, then the change is touched. Original items are set by index
                        // when piecemeal, else the whole new order is stored.
                        if (added)
                        {
                            adds[at - baseCount] = v ?? JValue.CreateNull();
                            PatchBook.Touch(_change);
                        }
                        else if (piecemeal) PatchBook.ListSet(_change, n.Key, at, v);
                        else PatchBook.ListOrder(_change, n.Key, seen);
                        ChangesTouched();
                        redo();
                    }, Context());
                else
                {
                    // Nested fields are offered only for original items in piecemeal mode that
                    // have a matching child node. Added items, and items in a wholly replaced
                    // list, show only the one-line brief.
                    var children = !added && piecemeal && n.Children != null && i < n.Children.Count
                        ? n.Children[i] : null;
                    var elementKey = n.Key + "[" + i + "]";
                    bool opens = children?.Children != null && (searching || _openFields.Contains(elementKey));
                    bool hasFields = children?.Children != null;
                    if (hasFields)
                    {
                        var chev = new Icon("chev", 12f);
                        chev.style.rotate = new Rotate(new Angle(opens ? 0f : -90f));
                        row.Insert(1, chev);
                        row.AddToClassList("c-opens");
                        row.RegisterCallback<ClickEvent>(e =>
                        {
                            // The remove and move buttons take their own presses.
                            if ((e.target as VisualElement)?.GetFirstOfType<Button>() != null) return;
                            if (!_openFields.Remove(elementKey)) _openFields.Add(elementKey);
                            redo();
                        });
                    }
                    var brief = Text(Brief(value), "c-brief", "mono");
                    brief.tooltip = value.ToString(Formatting.Indented);
                    row.Add(brief);
                    // An opened element draws its row, then its fields two levels deeper, and
                    // skips the move and remove buttons.
                    if (opens)
                    {
                        row.Add(Box("sp"));
                        holder.Add(row);
                        foreach (var c in children.Children)
                            holder.Add(FieldRow(c, depth + 2, problems, searching));
                        continue;
                    }
                }
                row.Add(Box("sp"));
                // The first item has no move-up button.
                if (i > 0) row.Add(BenchLook.Tip(Btn(null, () => Reorder(n, ours, at, at - 1, redo),
                    icon: "grow", kinds: "sm ghost"), "Move it up"));
                var remove = Btn(null, () =>
                {
                    Book().Mark();
                    // The item's value and whether it was added go to ListRemove, which takes it
                    // out of the change.
                    PatchBook.ListRemove(_change, n.Key, value, added);
                    ChangesTouched();
                    redo();
                }, icon: "x", kinds: "sm ghost");
                remove.tooltip = added ? "Take back what was added" : "Take it out of the list";
                row.Add(remove);
                holder.Add(row);
            }
            // An empty list still shows a faint "Empty" line, indented to the element level.
            if (items.Count == 0)
            {
                var empty = Text("Empty", "faint", "c-empty");
                empty.style.paddingLeft = 8 + (depth + 1) * 16;
                holder.Add(empty);
            }
        }

        /// <summary>
        /// Maps a JSON token to an editor kind. Integer becomes Whole and Float becomes Number. Any
        /// type not listed, such as null, becomes Other.
        /// </summary>
        private static FieldKind KindOfJson(JToken v)
        {
            switch (v.Type)
            {
                case JTokenType.Integer: return FieldKind.Whole;
                case JTokenType.Float: return FieldKind.Number;
                case JTokenType.Boolean: return FieldKind.Bool;
                case JTokenType.String: return FieldKind.Text;
                case JTokenType.Object: return FieldKind.Group;
                case JTokenType.Array: return FieldKind.List;
                default: return FieldKind.Other;
            }
        }

        /// <summary>
        /// Over 90 characters, the text keeps its first 88 plus an ellipsis. For example, 100
        /// characters give 89.
        /// </summary>
        private static string Brief(JToken v)
        {
            var s = v.ToString(Formatting.None);
            return s.Length > 90 ? s.Substring(0, 88) + "…" : s;
        }

        /// <summary>A new element on the end: the game's last one's shape so it edits
        /// the same way, else blank for the kind the list says it holds.</summary>
        private void ListAdd(FieldNode n, System.Action redo)
        {
            // The kind comes from the declared element type, else from the last current item, else
            // defaults to Text for an empty untyped list.
            var ours = PatchBook.Seen(_change, n.Key, n.Ours as JArray);
            var kind = n.Element != null ? Inspect.KindOf(n.Element)
                : ours.Count > 0 ? KindOfJson(ours[ours.Count - 1]) : FieldKind.Text;
            JToken blank;
            switch (kind)
            {
                case FieldKind.Number: blank = new JValue(0.0); break;
                case FieldKind.Whole: blank = new JValue(0L); break;
                case FieldKind.Bool: blank = new JValue(false); break;
                case FieldKind.Text: blank = new JValue(""); break;
                case FieldKind.Choice: blank = new JValue(n.Element != null ? Enum.GetNames(n.Element)[0] : ""); break;
                // Complex kinds copy the last item's shape, or start as an empty object.
                default: blank = ours.Count > 0 ? ours[ours.Count - 1].DeepClone() : new JObject(); break;
            }
            Book().Mark();
            // Whole or piecemeal, the item joins at the end of the mod's list.
            if (PatchBook.Get(_change, n.Key) is JArray whole) { whole.Add(blank); PatchBook.Touch(_change); }
            else PatchBook.ListAdd(_change, n.Key, blank);
            // The list is marked open so the new item shows at once.
            _openFields.Add(n.Key);
            ChangesTouched();
            redo();
        }

        /// <summary>
        /// Moves one item within the current list and stores the full new order. For example,
        /// moving from 3 to 2 swaps the third item with the second.
        /// </summary>
        private void Reorder(FieldNode n, JArray ours, int from, int to, System.Action redo)
        {
            var seen = PatchBook.Seen(_change, n.Key, ours);
            var moved = seen[from];
            seen.RemoveAt(from);
            seen.Insert(to, moved);
            Book().Mark();
            PatchBook.ListOrder(_change, n.Key, seen);
            ChangesTouched();
            redo();
        }
    }
}
