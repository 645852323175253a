using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Modding.Bench.Changes;
using Modding.Bench.Flow;
using Modding.Bench.Pick;
using Modding.Patches;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    /// <summary>"Changes" in the left column: everything an entry file edits, as patches and as additions.</summary>
    public sealed partial class ModBench
    {
        // --- the entry file ------------------------------------------------

        /// <summary>The entries an entry file edits, read afresh, kept until the file changes.</summary>
        private PatchBook Book()
        {
            // The cached book is kept until ForgetChanges clears it. With no project, whatever is
            // cached, possibly null, is returned.
            if (_book != null || _project == null) return _book;
            string folder = _project.Folder;
            _book = PatchBook.Read(_project.Manifest, rel =>
            {
                string path = Path.Combine(folder, rel);
                // A listed file that doesn't exist is passed on as null rather than throwing.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            });
            // The read's problems are toasted once, when the book is read, not on every call.
            foreach (string p in _book.Problems) Toast(p);
            return _book;
        }

        /// <summary>
        /// Drops everything derived from the entry files, so the next Book() reads them afresh.
        /// </summary>
        private void ForgetChanges()
        {
            _checked.Clear();
            _book = null;
            _change = default;
            _parts.Clear();
            _partsOf = null;
            _openFields.Clear();
            // what of the game the bench knew, too
            AddressBook.Forget();
        }

        /// <summary>An entry, checked against the game now; what it finds is kept for the entry.</summary>
        private List<string> Checked(PatchEntry e)
        {
            // Nothing is cached for a null entry or when there is no project.
            if (e.IsNull || _project == null) return new List<string>();
            List<string> problems;
            // Any exception from the check becomes that entry's single problem instead of breaking
            // the page.
            try { problems = ModPatches.Check(_project.Shell(), e.Body); }
            catch (Exception ex) { problems = new List<string> { "can't be checked: " + ex.Message }; }
            _checked[e.Body] = problems;
            return problems;
        }

        /// <summary>An entry's problems: the check run, or else the load's own.</summary>
        private List<string> ProblemsOf(PatchEntry e)
            => _checked.TryGetValue(e.Body, out List<string> checks) ? checks : PatchBook.ProblemsOf(e, Told());

        /// <summary>The problems the load itself recorded for this entry's mod.</summary>
        private List<string> Told()
        {
            if (_project == null) return null;
            // Mod ids are matched ignoring case. A mod that isn't loaded gives null.
            foreach (Mods.Mod m in Mods.Loaded)
                if (string.Equals(m.Id, _project.Id, StringComparison.OrdinalIgnoreCase)) return m.Problems;
            return null;
        }

        // --- the filing -----------------------------------------------------

        /// <summary>The filing's group: the entries of the files it lists, each clicked open; "New" makes one, pointed at by hand.</summary>
        private void ChangesGroup(VisualElement scroll)
        {
            var book = Book();
            var header = BenchLook.Box("b-group");
            header.Add(BenchLook.Text("Changes"));
            header.Add(BenchLook.Box("sp"));
            // the address's picker opens under the plus itself
            Button add = null;
            // Add is declared first so the lambda can pass the button itself as the picker's
            // anchor.
            add = BenchLook.Btn(null, () => NewChange(add), "plus", kinds: "sm ghost");
            add.tooltip = "Change anything of the game's: a thing, an item, a quest, a setting, an RP row";
            header.Add(add);
            scroll.Add(header);
            // The header and its plus are shown even when there is no book.
            if (book == null) return;
            var entries = new List<PatchEntry>(book.Entries());
            if (entries.Count == 0) scroll.Add(BenchLook.Text("None yet", "b-empty"));
            var told = Told();
            // File headings appear only with several sheets. A heading is added whenever an
            // entry's sheet differs from the one before it.
            bool several = book.Sheets.Count > 1;
            PatchSheet last = null;
            foreach (PatchEntry e in entries)
            {
                if (several && !ReferenceEquals(e.Sheet, last))
                {
                    last = e.Sheet;
                    scroll.Add(BenchLook.Text(last.File, "c-file"));
                }
                var row = BenchLook.Box("b-item", "f-graph-item");
                // A row is marked only while the changes page is on and it holds the open entry
                // itself, compared by reference.
                row.EnableInClassList("on", _changesOn && ReferenceEquals(e.Body, _change.Body));
                var thumb = BenchLook.Box("b-thumb", "f-graph-thumb");
                thumb.Add(new Icon(KindIcon(PatchBook.KindOf(e.Body)), 16f));
                row.Add(thumb);
                var info = BenchLook.Box("grow");
                info.Add(BenchLook.Text(PatchBook.Title(PatchBook.AddressOf(e.Body)), "b-item-name"));
                info.Add(BenchLook.Text(PatchBook.Says(e.Body), "b-item-sub")); // the shape the change takes, not its address again
                Drafts.Note(info, PatchBook.AddressOf(e.Body));
                row.Add(info);
                // The same rule as ProblemsOf, with Told() worked out once for the whole list.
                var probs = _checked.TryGetValue(e.Body, out List<string> checks) ? checks : PatchBook.ProblemsOf(e, told);
                if (probs.Count > 0)
                {
                    var badge = BenchLook.Box("b-badge");
                    badge.tooltip = string.Join("\n", probs);
                    row.Add(badge);
                }
                JObject body = e.Body;
                row.RegisterCallback<ClickEvent>(_ => OpenChange(body));
                scroll.Add(row);
            }
        }

        /// <summary>An entry's thumbnail icon: what kind of a change it is at a glance.</summary>
        private static string KindIcon(PatchBook.Kinds k)
            => k switch { PatchBook.Kinds.Patch => "pen", PatchBook.Kinds.Add => "copy", PatchBook.Kinds.Remove => "x", PatchBook.Kinds.Place => "play", _ => "box" };

        /// <summary>Making an entry: the address, then what it does: change it, add one made of it, remove it, place it in a scene.</summary>
        private void NewChange(VisualElement under)
        {
            if (_project == null) return;
            AddressPicker.Open(_root, under, null, (Named picked) =>
            {
                bool thing = picked.Kind == "thing";
                var items = new List<FlowMenu.Item>
                {
                    new FlowMenu.Item { Label = "Change it", Run = () => MakeChange(PatchBook.Kinds.Patch, picked.Address) },
                    new FlowMenu.Item { Label = picked.Kind == "rp" ? "Add a row like it" : "Add a copy of it", Run = () => MakeChange(PatchBook.Kinds.Add, picked.Address) },
                    new FlowMenu.Item { Label = "Take it out of the game", Danger = true, Run = () => MakeChange(PatchBook.Kinds.Remove, picked.Address) },
                };
                // Placing is offered only for things. It goes before the removal, so the menu
                // reads change, copy, place, remove.
                if (thing) items.Insert(2, new FlowMenu.Item
                {
                    Label = "Place it in a scene",
                    Run = () => MakeChange(PatchBook.Kinds.Place, picked.Address),
                });
                // The menu opens at the plus's bottom-left corner, just under it.
                FlowMenu.Show(_root, under.LocalToWorld(new Vector2(0f, under.layout.height)), items, picked.Title);
            });
        }

        /// <summary>Writes a new entry and opens it for editing.</summary>
        private void MakeChange(PatchBook.Kinds kind, string address)
        {
            var book = Book();
            book.Mark();
            // a copy gets its own, free address
            PatchEntry e = kind == PatchBook.Kinds.Add
                ? book.Make(kind, book.FreeAddress(address, _project.Id), null, address)
                : book.Make(kind, address);
            ChangesTouched();
            OpenChange(e.Body);
        }

        // --- the front page ------------------------------------------------

        /// <summary>Opens the entry's address, addition or removal for editing, on this mod's front page.</summary>
        private void OpenChange(JObject body)
        {
            var book = Book();
            if (book == null) return;
            PatchEntry e = book.Find(body);
            // A body no longer found in the book, for instance after a reread, is ignored.
            if (e.IsNull) return;
            // The page must exist before ShowPage, and _change must be set before the steps below
            // read it.
            ChangesPage();
            _change = e;
            if (_partsOf != Target(e)) _openFields.Clear(); // a different address's fields: open anew, all closed
            ShowPage(_changesPage, ChangesKeysText);
            Checked(e);
            ReadParts();
            ChangeBar();
            ChangeFields();
            ChangeSide();
            // The list is rebuilt after Checked so the entry's badge shows the fresh result.
            List();
            ChangesFoot();
        }

        /// <summary>The address an entry edits right now, an added thing's address included.</summary>
        private static string Target(PatchEntry e)
            => PatchBook.KindOf(e.Body) == PatchBook.Kinds.Add && e.Body["from"] is JValue from && from.Type == JTokenType.String
                ? (string)from
                : PatchBook.AddressOf(e.Body);

        private void ChangesPage()
        {
            // Built once and hidden; later calls reuse it.
            if (_changesPage != null) return;
            _changesPage = BenchLook.Box("f-page");
            _changesPage.style.display = DisplayStyle.None;

            // the middle column: the entry's bar, a search and the fields
            var center = BenchLook.Box("b-center");
            _changesBar = BenchLook.Box("b-canvasbar");
            center.Add(_changesBar);
            var find = BenchLook.Box("c-find");
            find.Add(new Icon("search", 14f));
            _changesSearch = BenchLook.Field("", s => ChangeFields());
            // Not delayed, so the fields are filtered on every keystroke rather than on commit.
            _changesSearch.isDelayed = false;
            _changesSearch.AddToClassList("grow");
            _changesSearch.textEdition.placeholder = "Find a field: damage, price, colour…";
            find.Add(_changesSearch);
            var scope = BenchLook.Seg(new[] { "Every field", "Changed" }, 0, i => { _changedOnly = i == 1; ChangeFields(); });
            find.Add(scope);
            center.Add(find);
            _changesFields = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            _changesFields.AddToClassList("b-scroll");
            _changesFields.AddToClassList("c-fields");
            center.Add(_changesFields);
            _changesPage.Add(center);

            // the side column
            var side = BenchLook.Box("b-side");
            _changesSide = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            _changesSide.AddToClassList("b-scroll");
            side.Add(_changesSide);
            _changesPage.Add(side);

            _main.Add(_changesPage);
        }

        /// <summary>Gives the fields of a catalogue's row their pickers.</summary>
        private void RpPicks(string address, List<FieldNode> rows)
        {
            // An address that doesn't parse, or names no catalogue, gets no pickers.
            if (!PatchAddress.TryParse(address, out PatchAddress parsed, out string _) || parsed.Of == null) return;
            // Key lists are kept per catalogue and read only the first time.
            if (!_rpKeys.TryGetValue(parsed.Of, out Dictionary<string, RpWords.Key> keys))
                _rpKeys[parsed.Of] = keys = RpWords.Keys(AddressBook.Rp(parsed.Of));
            if (_rpIds == null) // each folder's row ids, read once
            {
                _rpIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                foreach (Named n in AddressBook.All)
                    if (n.Kind == "rp" && n.Group != null)
                    {
                        string f = n.Group.Split(' ')[0];
                        if (!_rpIds.TryGetValue(f, out HashSet<string> ids)) _rpIds[f] = ids = new HashSet<string>(StringComparer.Ordinal);
                        ids.Add(n.Address[(n.Address.LastIndexOf('/') + 1) ..]);
                    }
            }
            var index = ModResources.Index();
            void Go(List<FieldNode> all)
            {
                foreach (FieldNode n in all)
                {
                    // Only this node's pickers are skipped; its kids are still visited by the loop
                    // below.
                    if (n.Type == null) continue;
                    // A field is matched to the catalogue's key by its last name: "items[2].icon"
                    // by "icon".
                    if (keys.TryGetValue(RpWords.NameOf(n.Key), out RpWords.Key slot))
                        n.Pick = RpWords.For(slot, _rpIds, v => index.Find(v)?.Kind == ResourceKind.Picture,
                            v => index.Find(v)?.Kind == ResourceKind.Sound);
                }
                // Kids are visited after the whole level, so a level's pickers are all set before
                // going deeper.
                foreach (FieldNode n in all) if (n.Children != null) Go(n.Children);
            }
            Go(rows);
        }

        /// <summary>Reads the fields of what the open entry edits: a catalogue's row, or each part of a thing, one by one.</summary>
        private void ReadParts()
        {
            string address = Target(_change);
            _parts.Clear();
            _partsWhy = null;
            _partsOf = address;
            if (address == null) return;
            // These hooks are set before any read, since Inspect.Fields uses them.
            Inspect.AddressOf = AddressBook.AddressOf;
            Inspect.NameOf = o => o == null ? null : o.name;
            Inspect.OursOf = (o, m) => ModPatches.Ours(o, m, out object mine) ? (true, mine) : (false, null);
            void Read(string title, object owner, string prefix)
            {
                // One unreadable part doesn't stop the others. Each failure is added to _partsWhy,
                // separated by "; ".
                try { _parts.Add((title, Inspect.Fields(owner, owner.GetType(), prefix))); }
                catch (Exception e)
                {
                    _partsWhy = (_partsWhy != null ? _partsWhy + "; " : "") + title + " can't be read: " + e.Message;
                    Debug.LogWarning("[Bench] " + address + " › " + title + " can't be read: " + e);
                }
            }
            // Target sets _partsWhy afresh, and failing parts read after this are appended to it.
            object target = AddressBook.Target(address, out JToken piece, out _partsWhy);
            if (piece != null) // a catalogue's piece, a JSON object
            {
                List<FieldNode> rows = Inspect.Rows(piece);
                RpPicks(address, rows);
                _parts.Add((PatchBook.Title(address), rows));
            }
            else if (target is GameObject go) foreach (AddressBook.Part p in AddressBook.Parts(go)) Read(p.Title, p.Component, p.Prefix);
            else if (target is UnityEngine.Object o && o != null) Read(Inspect.Label(o.GetType().Name), o, "");
        }
    }
}
