/*
 * Builds the side panel for the open change (one JSON entry in a sheet of the mod's patch book)
 * and handles every edit made from it. It also covers moving entries between sheets, undo and redo
 * steps, the page's keys and footer, saving sheets and taking in disk changes, plus the side list
 * of files the mod puts over the game's. Field edits mark the book, change `_change.Body` in
 * place, then call ChangesTouched, which refreshes project state and redraws the side, bar and
 * footer. `_change`, `_book` and `_project` are the shared state every method reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Modding.Bench.Changes;
using Modding.Bench.Flow;
using Modding.Bench.Overlay;
using Modding.Bench.Pick;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        private void ChangeSide()
        {
            // Does nothing until the side panel exists and a change is open; otherwise the panel
            // is cleared and rebuilt from the body, so each call replaces all of it.
            if (_changesSide is null || _change.IsNull)
            {
                return;
            }
            _changesSide.Clear();
            var body = _change.Body;
            var kind = PatchBook.KindOf(body);
            // Don't push it off the mod: say why the game would leave it out, while it is still here to be fixed
            var problems = ProblemsOf(_change);
            // The problems section is added only when there is at least one problem: one gives "1
            // problem", three give "3 problems".
            if (problems.Count > 0)
            {
                var left = BenchLook.Section(problems.Count == 1 ? "1 problem" : problems.Count + " problems",
                    BenchLook.Text("as a load would tell", "faint"));
                foreach (var problem in problems)
                {
                    left.Add(BenchLook.Text(problem, "b-problem"));
                }
                _changesSide.Add(left);
            }

            // What it does: the verb, with the address and (for an Add) what it is cut out of
            var make = BenchLook.Section("What it does");
            // Maps the kind to the segment index 0 to 3; any other kind gives -1, so no segment
            // shows as chosen, and the click handler maps the index back with anything above 2
            // meaning Place.
            int shown = kind == PatchBook.Kinds.Patch ? 0 : kind == PatchBook.Kinds.Add ? 1
                : kind == PatchBook.Kinds.Remove ? 2 : kind == PatchBook.Kinds.Place ? 3 : -1;
            make.Add(BenchLook.Seg(new[] { "Change", "Copy", "Take out", "Place" }, shown,
                i => MakeKind(i == 0 ? PatchBook.Kinds.Patch : i == 1 ? PatchBook.Kinds.Add
                    : i == 2 ? PatchBook.Kinds.Remove : PatchBook.Kinds.Place)));
            var address = PatchBook.AddressOf(body);
            if (kind == PatchBook.Kinds.Add)
            {
                // Only a string "from" counts as an origin: a missing, null, number or other token
                // shows "nothing: made new", and picking an address writes it into "from".
                var from = body["from"] as JValue;
                string originAddress = from is null || from.Type != JTokenType.String ? null : (string)from;
                make.Add(BenchLook.Prop("Copy of", Picks(originAddress ?? "nothing: made new",
                    a => EntryEdit(() => body["from"] = a)),
                    "What it starts as: every field of it, changed as below"));
                // A null address shows as an empty field; typed text is trimmed before it is
                // stored under "add".
                var newAddress = BenchLook.Field(address ?? "", t => EntryEdit(() => body["add"] = t.Trim()), false, true);
                make.Add(BenchLook.Prop("Its address", newAddress,
                    "What the new one is named by: thing/<id>, item/<id>, rp/<file>/<id>"));
            }
            else
            {
                // For Change, Take out and Place, the picker writes under whatever key
                // PatchBook.Verb gives for the kind, and the address itself is the hint.
                make.Add(BenchLook.Prop(kind == PatchBook.Kinds.Place ? "What" : "Of",
                    Picks(address ?? "", a => EntryEdit(() => body[PatchBook.Verb(kind)] = a)), address));
            }
            if (kind == PatchBook.Kinds.Place)
            {
                // "MainGame" is only what is shown when "scene" is missing; the key is not written
                // until the field is edited.
                make.Add(BenchLook.Prop("Scene", BenchLook.Field((string)body["scene"] ?? "MainGame",
                    t => EntryEdit(() => body["scene"] = t.Trim()), false, false),
                    "The scene it is put in when that scene loads"));
                // A missing or non-array "at" shows as 0, 0 without writing anything to the body.
                var at = body["at"] as JArray ?? new JArray(0, 0);
                var across = BenchLook.Box("row", "grow");
                foreach (int a in new[] { 0, 1 })
                {
                    var axis = a;
                    // When the array is shorter than the axis, the field shows "0".
                    var field = BenchLook.Field(at.Count > axis ? ModFields.Shown(at[axis]) : "0",
                        t =>
                        {
                            // Commas become dots before parsing with the invariant culture, so
                            // "1,5" is taken as 1.5; text that does not parse leaves the body
                            // untouched and no edit is made.
                            if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                            {
                                EntryEdit(() =>
                                {
                                    // Reads "at" again from the body at edit time instead of using
                                    // the array captured when the panel was drawn, and sets it
                                    // back so a new array is attached when none existed.
                                    var at2 = body["at"] as JArray ?? new JArray(0, 0);
                                    at2[axis] = v;
                                    body["at"] = at2;
                                });
                            }
                        }, false, true);
                    field.AddToClassList("num");
                    field.AddToClassList("c-axis");
                    across.Add(field);
                }
                make.Add(BenchLook.Prop("At", across, "Where in the scene, in world units: x across, y up"));
                make.Add(BenchLook.Prop("Its id",
                    BenchLook.Field((string)body["id"] ?? "", t => EntryEdit(() =>
                    {
                        // A blank id removes the key rather than storing an empty string.
                        if (t.Trim().Length == 0)
                        {
                            body.Remove("id");
                        }
                        else
                        {
                            body["id"] = t.Trim();
                        }
                    }), false, true),
                    "Names the placed one, for other patches and saves: map/<scene>/<mod>.<id>"));
            }
            if (kind == PatchBook.Kinds.Remove)
            {
                // A single string "path" wins over a "paths" array; an array is shown one path per
                // line, and with neither the field is empty, which means the whole thing is taken
                // out.
                var only = body["path"] as JValue;
                string pathsText = only is null || only.Type != JTokenType.String
                    ? (body["paths"] is JArray many ? string.Join("\n", many.Values<string>()) : "")
                    : (string)only;
                // Both keys are dropped and written again from the text: lines are trimmed and
                // blank ones skipped, so "drops[2]\n\n Lantern " gives "paths": ["drops[2]",
                // "Lantern"], a single line gives "path", and none leaves neither key.
                var paths = BenchLook.Field(pathsText, t => EntryEdit(() =>
                {
                    body.Remove("path");
                    body.Remove("paths");
                    var parts = new List<string>();
                    foreach (var raw in t.Split('\n'))
                    {
                        if (raw.Trim().Length > 0)
                        {
                            parts.Add(raw.Trim());
                        }
                    }
                    if (parts.Count == 1)
                    {
                        body["path"] = parts[0];
                    }
                    else if (parts.Count > 1)
                    {
                        body["paths"] = new JArray(parts.ToArray());
                    }
                }), true, true);
                make.Add(BenchLook.Prop("Only these", paths,
                    "Leave empty to take it out whole; or one part a line: a list's element (drops[2]) or a child object (Lantern)"));
            }
            _changesSide.Add(make);

            // Where it is kept, and making it again
            var file = BenchLook.Section("Kept in");
            // Declared first so the click handler can read the button's own position and open the
            // menu just below it.
            Button button = null;
            button = BenchLook.Btn(_change.Sheet.File, () =>
            {
                var items = new List<FlowMenu.Item>();
                // One item per sheet, with the sheet holding this entry keyed "now"; `to` is
                // copied so each item moves the entry to its own sheet.
                foreach (var sheet in _book.Sheets)
                {
                    var to = sheet;
                    items.Add(new FlowMenu.Item
                    {
                        Label = sheet.File,
                        Key = ReferenceEquals(sheet, _change.Sheet) ? "now" : null,
                        Run = () => MoveTo(to)
                    });
                }
                items.Add(FlowMenu.Item.Gap);
                items.Add(new FlowMenu.Item { Label = "A new file…", Run = NewSheet });
                FlowMenu.Show(_root, button.LocalToWorld(new Vector2(0, button.layout.height)), items);
            }, "chev", "sm drop");
            BenchLook.MonoFont(button);
            file.Add(BenchLook.Prop("File", button, "Entries are kept in files of the mod's, listed in mod.json"));
            var extra = BenchLook.Box("row", "f-side-buttons");
            // Marks the book, duplicates the entry, refreshes and opens the copy, so the panel
            // then shows the new entry.
            extra.Add(BenchLook.Btn("Duplicate", () =>
            {
                Book().Mark();
                var copy = _book.Duplicate(_change);
                ChangesTouched();
                OpenChange(copy.Body);
            }, "copy", "sm"));
            // The question's title and text use the address and body as they were when the panel
            // was built.
            extra.Add(BenchLook.Btn("Delete", () => Ask("Delete this change?", PatchBook.Title(address) + ": " + PatchBook.Says(body),
                "Delete", () =>
                {
                    Book().Mark();
                    _book.Delete(_change);
                    // Clearing the open change before ChangesTouched makes that refresh skip the
                    // check and the side and bar redraw, which need an open change.
                    _change = default;
                    ChangesTouched();
                    LeavePages();
                    List();
                }, null, null), null, "sm danger"));
            file.Add(extra);
            _changesSide.Add(file);

            // The entry as it is written
            var raw = BenchLook.Section("As written");
            // The JSON is a snapshot from when the panel was built; it stays current because each
            // edit rebuilds the panel.
            var json = BenchLook.Text(body.ToString(Formatting.Indented), "mono", "c-json");
            raw.Add(json);
            _changesSide.Add(raw);
        }

        // A picker for one entry
        private Button Picks(string shown, Action<string> picked)
        {
            Button button = null;
            // Opens the address picker anchored to this button and passes only the chosen address
            // on to `picked`.
            button = BenchLook.Btn(shown, () => AddressPicker.Open(_root, button, null, a => picked(a.Address)), "chev", "sm drop");
            // A draft address gets a "not released yet" note put in at child index 1 of the
            // button.
            if (Drafts.Is(shown))
            {
                button.Insert(1, BenchLook.Text("not released yet", "b-draft"));
            }
            BenchLook.MonoFont(button);
            button.AddToClassList("grow");
            return button;
        }

        /// <summary>
        /// Every field edit in the side panel goes through here: mark the book, run the change,
        /// touch the entry, refresh, then open the same body again so the panel is redrawn from
        /// what was just written.
        /// </summary>
        private void EntryEdit(Action change)
        {
            Book().Mark();
            change();
            PatchBook.Touch(_change);
            ChangesTouched();
            OpenChange(_change.Body);
        }

        // Make it a different kind of change, keeping what still applies
        private void MakeKind(PatchBook.Kinds to)
        {
            var body = _change.Body;
            var from = PatchBook.KindOf(body);
            // Choosing the kind it already is does nothing, and the book is not marked.
            if (from == to)
            {
                return;
            }
            // Leaving a Copy takes its origin from "from", so Copy then Change patches the
            // original instead of the copy's new address; otherwise the kind's own address is
            // used.
            string address = from == PatchBook.Kinds.Add && body["from"] is JValue origin && origin.Type == JTokenType.String
                ? (string)origin : PatchBook.AddressOf(body);
            // "set" is kept aside because RemoveAll wipes every key, including id, scene, at, path
            // and paths; only "set" is put back.
            var set = body["set"];
            Book().Mark();
            body.RemoveAll();
            switch (to)
            {
                case PatchBook.Kinds.Patch: body["patch"] = address; break;
                case PatchBook.Kinds.Add:
                    // A Copy gets a free address from the book, worked out from the old address
                    // and the project id, and starts as a copy of that old address.
                    body["add"] = _book.FreeAddress(address, _project.Id);
                    body["from"] = address;
                    break;
                case PatchBook.Kinds.Remove: body["remove"] = address; break;
                // Place starts in "MainGame" at 0, 0, the same values the panel shows when these
                // keys are missing.
                case PatchBook.Kinds.Place: body["place"] = address; body["scene"] = "MainGame"; body["at"] = new JArray(0, 0); break;
            }
            // The changed fields carry over to every kind but Take out, where they would not
            // apply.
            if (set is not null && to != PatchBook.Kinds.Remove)
            {
                body["set"] = set;
            }
            PatchBook.Touch(_change);
            ChangesTouched();
            OpenChange(body);
        }

        private void MoveTo(PatchSheet to)
        {
            // Moving to the sheet it is already in does nothing.
            if (ReferenceEquals(to, _change.Sheet))
            {
                return;
            }
            Book().Mark();
            var entry = _change.Body;
            // The same JObject moves, appended at the end of the target; both sheets are marked
            // unsaved so both are written on the next save.
            _change.Sheet.Entries.Remove(entry);
            _change.Sheet.Unsaved = true;
            to.Entries.Add(entry);
            to.Unsaved = true;
            ChangesTouched();
            OpenChange(entry);
        }

        private void NewSheet()
        {
            var m = new BenchModal(_root, "A new file of changes", 460);
            string name = "";
            var field = BenchLook.Field("", s => name = s, false, false);
            // Not delayed, so `name` follows each keystroke and is current when "Make it" is
            // clicked without leaving the field.
            field.isDelayed = false;
            m.Body.Add(BenchLook.Prop("Name", field, "patches/<name>.json"));
            m.Button("Cancel", m.Close, "ghost");
            m.Button("Make it", () =>
            {
                // An empty name gives "more", so the file is patches/<id of more>.json; any other
                // name is turned into an id by BenchProject.IdOf first.
                var titleOfFile = "patches/" + BenchProject.IdOf(name.Length > 0 ? name : "more") + ".json";
                // A name that already has a sheet adds nothing: the entry just moves into that
                // existing sheet.
                if (_book.Sheet(titleOfFile) is null)
                {
                    Book().Mark();
                    _book.Sheets.Add(new PatchSheet { File = titleOfFile, Unsaved = true });
                }
                m.Close();
                MoveTo(_book.Sheet(titleOfFile));
            }, "primary");
            // Focus is put off to a later scheduler pass so the field is in the modal's hierarchy
            // when it is focused.
            field.schedule.Execute(() => field.Focus());
        }

        private void ShowEntryJson()
        {
            var m = new BenchModal(_root, PatchBook.Title(PatchBook.AddressOf(_change.Body)), 560);
            m.Body.Add(BenchLook.Text(_change.Label, "b-hint", "mono"));
            var area = new ScrollView(ScrollViewMode.Vertical);
            area.AddToClassList("b-scroll");
            // Caps the scroll area at 420 pixels so a long entry scrolls instead of growing the
            // modal.
            area.style.maxHeight = 420;
            area.Add(BenchLook.Text(_change.Body.ToString(Formatting.Indented), "mono", "c-json"));
            m.Body.Add(area);
            m.Button("Copy", () =>
            {
                // Copies the same indented JSON the modal shows onto the system clipboard.
                GUIUtility.systemCopyBuffer = _change.Body.ToString(Formatting.Indented);
                Toast("Copied");
            }, "ghost");
            m.Button("Done", m.Close, "primary");
        }

        private void ChangesTouched()
        {
            // Order matters: project state first, then the check of the open change, then the side
            // and bar only when the changes page is showing, and the footer last, which itself
            // does nothing when there is nothing to show.
            _project?.Changed();
            State();
            if (!_change.IsNull)
            {
                Checked(_change);
            }
            if (_changesOn && !_change.IsNull)
            {
                ChangeSide();
                ChangeBar();
            }
            ChangesFoot();
        }

        private void ChangeStep(bool back)
        {
            if (_book is null || _change.IsNull)
            {
                return;
            }
            // The file name and index are kept before the step and used to find the entry again
            // after it, instead of keeping the entry object itself.
            string titleOfFile = _change.Sheet.File;
            int index = _change.Index;
            // When there is nothing to undo or redo, nothing is refreshed.
            if (!(back ? _book.Undo() : _book.Redo()))
            {
                return;
            }
            var sheet = _book.Sheet(titleOfFile);
            // The entry at the same index in the same-named sheet is opened again; if the sheet is
            // gone, the index is out of range or the entry is not an object, the pages are left
            // instead.
            var entry = sheet is not null && index >= 0 && index < sheet.Entries.Count ? sheet.Entries[index] as JObject : null;
            ChangesTouched();
            List();
            if (entry is not null)
            {
                OpenChange(entry);
                return;
            }
            LeavePages();
        }

        private bool ChangesKeys(bool ctrl)
        {
            // Back closes a pop-up first, then a veiled dialog, and only with neither open leaves
            // the pages.
            if (BenchKeys.Down("bench.back"))
            {
                var dialog = _root.Q(null, "b-pop") ?? _root.Q(null, "b-veil");
                if (dialog is not null)
                {
                    dialog.RemoveFromHierarchy();
                }
                else
                {
                    LeavePages();
                }
                return true;
            }
            // While a dialog is open every other key is swallowed; this method returns true on
            // every path.
            if (_root.Q(null, "b-veil") is not null || _root.Q(null, "b-pop") is not null)
            {
                return true;
            }
            if (BenchKeys.Down("bench.save"))
            {
                Save();
            }
            else if (BenchKeys.Down("bench.undo"))
            {
                ChangeStep(true);
            }
            else if (BenchKeys.Down("bench.redo"))
            {
                ChangeStep(false);
            }
            else if (BenchKeys.Down("bench.find"))
            {
                _changesSearch?.Focus();
            }
            return true;
        }

        // The strip for a page of changes: the one being looked at, and how many fields it has
        private bool ChangesFoot()
        {
            if (!_changesOn || _change.IsNull)
            {
                return false;
            }
            // With no "set" object, or a "set" that is not an object, the changed count is 0.
            int changedFields = (_change.Body["set"] as JObject)?.Count ?? 0;
            int parts = 0;
            foreach (var part in _parts)
            {
                // The field count sums the fields of every part: parts with 5 and 3 fields and one
                // changed give "8 fields, 1 changed".
                parts += part.Item2.Count;
            }
            _footPixel.text = _change.Label;
            _footSize.text = parts + " fields, " + (changedFields == 1 ? "1 changed" : changedFields + " changed");
            _footZoom.text = "";
            int problemCount = ProblemsOf(_change).Count;
            // Zero problems leaves the problems text blank.
            _footProblems.text = problemCount == 1 ? "1 problem" : problemCount > 1 ? problemCount + " problems" : "";
            return true;
        }

        // Every sheet that has been changed, into the mod's folder
        private void SaveChanges()
        {
            if (_book is null || _project is null)
            {
                return;
            }
            var folder = _project.Folder;
            // The book decides which sheets to write and hands each file's name and text to this
            // writer; the project is told it changed only when Save returns true.
            if (_book.Save(_project.Manifest, (file, text) =>
            {
                // File names are relative to the mod's folder; missing folders are made first, and
                // a path with no directory falls back to the mod's folder.
                var at = System.IO.Path.Combine(folder, file);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(at) ?? folder);
                System.IO.File.WriteAllText(at, text);
            }))
            {
                _project.Changed();
            }
        }

        // A file of changes changed on the disk while the bench was open
        private bool ChangesOnDisk(string file)
        {
            // Returns false for a file that is not one of the book's sheets, leaving it to be
            // handled elsewhere.
            if (_book is null || _book.Sheet(file) is null)
            {
                return false;
            }
            // Unsaved work here wins: the disk change is ignored and the book is kept as it is.
            if (_book.Unsaved)
            {
                Toast(file + " changed on disk - yours here is not saved, so it is kept");
                return true;
            }
            // Otherwise the book and the open change are dropped, the list is drawn again and an
            // open changes page is left.
            _book = null;
            _change = default;
            Toast(file + " changed on disk: taken in");
            List();
            if (_changesOn)
            {
                LeavePages();
            }
            return true;
        }

        private OursIndex Ours()
        {
            // Built once and cached in `_ours` until something clears it.
            if (_ours is not null)
            {
                return _ours;
            }
            _ours = new OursIndex();
            // If the game's resources index throws, a warning is logged and whatever was added
            // before the failure is still sorted and cached, so it is not read again.
            try
            {
                foreach (var (kind, over) in new[]
                {
                    (ResourceKind.Picture, OverKind.Picture), (ResourceKind.Sound, OverKind.Sound), (ResourceKind.Text, OverKind.Text)
                })
                {
                    foreach (var e in ModResources.Ours(kind))
                    {
                        _ours.Add(OursIndex.Make(e.Path, e.Ext, over, e.Sprites?.Length ?? 0, e.Width, e.Height));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Bench] the game's Resources index can't be read: " + ex.Message);
            }
            _ours.Sort();
            return _ours;
        }

        private void ForgetFiles()
        {
            // Forgets the open file and words and empties the cached words and texts, unsaved text
            // edits included.
            _overOpen = null;
            _wordsOpen = null;
            _words.Clear();
            _texts.Clear();
            _textsUnsaved.Clear();
        }

        // Every file the mod puts over the game's: under resources/, among its pictures, and its texts
        private List<Over> Overs()
        {
            var list = new List<Over>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_project is null)
            {
                return list;
            }
            // Both spellings of the folder are scanned; when the file system treats them as one
            // folder, the same files come up twice and `seen` drops the repeats.
            foreach (var dir in new[] { "resources", "Resources" })
            {
                string root = Path.Combine(_project.Folder, dir);
                if (!Directory.Exists(root))
                {
                    continue;
                }
                foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Makes the path relative to the mod's folder with forward slashes: folder
                    // "/m" and file "/m/resources/a/b.png" give "resources/a/b.png", and
                    // `pathInDir` is then "a/b.png".
                    var path = file.Substring(_project.Folder.Length).Replace('\\', '/').TrimStart('/');
                    if (path.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var pathInDir = path.Substring(dir.Length + 1);
                    if (ModTexts.Merged(pathInDir))
                    {
                        continue;        // a strings file merged into another, not a file of its own
                    }
                    var over = Over.Of(path);
                    // Repeats are judged by the target file, ignoring case, and the first one
                    // found is kept.
                    if (seen.Add(over.File))
                    {
                        list.Add(over);
                    }
                }
            }
            // Pictures count only when Over.IsOver accepts their path, while every open text is
            // listed.
            foreach (var path in _project.Pictures.Keys)
            {
                if (Over.IsOver(path) && seen.Add(Over.Of(path).File))
                {
                    list.Add(Over.Of(path));
                }
            }
            foreach (var path in _texts.Keys)
            {
                if (seen.Add(Over.Of(path).File))
                {
                    list.Add(Over.Of(path));
                }
            }
            // Sorted by path ignoring case, so the list order does not depend on where each file
            // was found.
            list.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        // What the mod puts over the game's, and the words it changes, in the side list
        private void FilesGroup(VisualElement scroll)
        {
            if (_project is null)
            {
                return;
            }
            var section = BenchLook.Box("b-group");
            section.Add(BenchLook.Text("Files over ours"));
            section.Add(BenchLook.Box("sp"));
            Button add = null;
            add = BenchLook.Btn(null, () =>
            {
                FlowMenu.Show(_root, add.LocalToWorld(new Vector2(0, add.layout.height)), new[]
                {
                    new FlowMenu.Item { Label = "A copy of one of ours…", Run = () => PickOurs(add) },
                    new FlowMenu.Item { Label = "Words in a language…", Run = NewWords }
                });
            }, "plus", "sm ghost");
            add.tooltip = "A picture, sound or text of ours to stand in for, or the game's words in a language";
            section.Add(add);
            scroll.Add(section);

            var files = Overs();
            var wordsFiles = WordsFile.Listed(_project.Manifest);
            // "None yet" shows only when there are neither files nor word lists.
            if (files.Count == 0 && wordsFiles.Count == 0)
            {
                scroll.Add(BenchLook.Text("None yet", "b-empty"));
            }
            var ours = Ours();
            foreach (var file in files)
            {
                var item = BenchLook.Box("b-item", "f-graph-item");
                // Highlighted only while the files page is showing and this file is the open one.
                item.EnableInClassList("on", _filesOn && _overOpen == file.File);
                var icon = BenchLook.Box("b-thumb", "f-graph-thumb");
                // A loaded picture is its own thumbnail; anything else gets an icon by kind, and a
                // picture that is not loaded gets the box.
                if (file.Kind == OverKind.Picture && _project.Picture(file.File) is Texture2D tex)
                {
                    icon.style.backgroundImage = new StyleBackground(Background.FromTexture2D(tex));
                }
                else
                {
                    icon.Add(new Icon(file.Kind == OverKind.Sound ? "sound" : file.Kind == OverKind.Text ? "pen" : "box", 16));
                }
                item.Add(icon);
                var text = BenchLook.Box("grow");
                text.Add(BenchLook.Text(file.Path, "b-item-name"));
                // With an empty game index the extension is shown, since there is nothing to
                // compare against; otherwise it tells whether the game has a file at this path.
                text.Add(BenchLook.Text(ours.Files.Count == 0 ? file.Ext
                    : ours.Of(file.Path) != null ? "over ours" : "new: the game has none here", "b-item-sub"));
                Drafts.Note(text, file.Path);
                item.Add(text);
                var f = file.File;
                item.RegisterCallback<ClickEvent>(_ => OpenOver(f));
                scroll.Add(item);
            }
            // The mod's word lists, one a language
            foreach (var (language, code) in wordsFiles)
            {
                var words = Words(language, code);
                var item = BenchLook.Box("b-item", "f-graph-item");
                item.EnableInClassList("on", _filesOn && _wordsOpen == language);
                var icon = BenchLook.Box("b-thumb", "f-graph-thumb");
                icon.Add(BenchLook.Text(language, "mono", "c-code"));
                item.Add(icon);
                var text = BenchLook.Box("grow");
                // A word list with no name of its own is titled by its language.
                text.Add(BenchLook.Text("Words: " + (string.IsNullOrEmpty(words.Name) ? language : words.Name), "b-item-name"));
                text.Add(BenchLook.Text(words.Words.Count == 1 ? "1 line" : words.Words.Count + " lines", "b-item-sub"));
                item.Add(text);
                var l = language;
                item.RegisterCallback<ClickEvent>(_ => OpenWords(l));
                scroll.Add(item);
            }
        }
    }
}
