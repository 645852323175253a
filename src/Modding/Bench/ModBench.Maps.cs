/*
 * Handles two jobs in the bench: making, showing, deleting and opening a mod's maps, and splitting
 * long filings into pages. A new map goes from the modal in NewMap through MakeMap, which writes
 * the map's file, then adds a row to the manifest's "maps" array and saves. MapCard reads a map
 * back for its facts and offers Delete and Edit. Edit saves first, then opens the map session. The
 * pager methods share _listPages, kept apart per filing by the weapons flag, and each turn of the
 * page rebuilds the list through List().
 */
using System;
using System.Collections.Generic;
using System.IO;
using Modes.Brawl;
using Modding;
using Modding.Bench.MapEdit;
using Modding.Bench.Pick;
using Modding.Maps;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    public sealed partial class ModBench
    {
        // --- its maps ---------------------------------------------------

        /// <summary>Makes a map: a new file over the chosen arena under this mod, listed in mod.json.</summary>
        private void NewMap()
        {
            if (_project == null) return;
            var bases = MapSession.Bases();
            var m = new BenchModal(_root, "A new map", 460f);
            // The suggested name is the first free one UniqueMap finds. The arena defaults to the
            // second base when there are several, else the first.
            string name = UniqueMap("map"), title = "", over = bases.Count > 1 ? bases[1].Id : bases[0].Id;
            bool bare = false;
            var nameF = BenchLook.Field(name, s => { name = s.Trim(); }, false, true);
            m.Body.Add(BenchLook.Prop("Name", nameF, "Its file's name, maps/<name>.map.json; lower-case letters, digits and _"));
            m.Body.Add(BenchLook.Prop("Title", BenchLook.Field("", s => { title = s.Trim(); }), "What the Host page and the map vote call it"));
            var names = new List<string>(); foreach (var b in bases) names.Add(b.Title);
            // An arena id not found among the bases falls back to the first entry of the dropdown.
            var sel = new DropdownField(names, Math.Max(0, bases.FindIndex(b => b.Id == over)));
            // If the picked label can't be found, IndexOf gives -1 and Math.Max turns it into the
            // first base.
            sel.RegisterValueChangedCallback(e => { over = bases[Math.Max(0, names.IndexOf(e.newValue))].Id; });
            m.Body.Add(BenchLook.Prop("Over", sel, "Which of our arena maps it is built over: its ground, its light and its edge, and its rules (the siege's maps for a siege)"));
            m.Body.Add(BenchLook.Prop("Start", BenchLook.Seg(new[] { "With ours", "Bare ground" }, 0, i => { bare = i == 1; }), "Bare: our map's own buildings, woods and things taken away; only its ground is kept"));
            m.Button("Cancel", m.Close, "ghost");
            m.Button("Make it and edit", () =>
            {
                string n = MapIds.Stem(name);
                // A name that MapIds.Valid rejects stops here with a toast, and the modal stays
                // open for another try.
                if (!MapIds.Valid(name) || (name != n && !MapIds.Valid(name))) { Toast("A map's name is lower-case letters, digits and _"); return; }
                // Names listed in mod.json are checked here, and so are the files on disk, as
                // UniqueMap does for the suggested name.
                if (MapSession.Listed(_project.Manifest).Exists(x => x.name == name) || File.Exists(MapSession.FileOf(_project.Folder, name)))
                { Toast("The mod has a map called that already"); return; }
                // An empty title falls back to the name. Bare is only kept when the chosen base is
                // not a siege map; a base that Ours doesn't know counts as not a siege.
                var map = new MapFile { name = name, title = title.Length > 0 ? title : name, scene = over, bare = bare && MapSession.Ours(over)?.Siege != true };
                string err = MakeMap(map);
                if (err != null) { Toast("Not made: " + err); return; }
                m.Close(); EditMap(name);
            }, "primary");
        }

        private string UniqueMap(string stem)
        {
            var listed = MapSession.Listed(_project.Manifest);
            // Tries the stem, then the stem with 2, 3 and so on: "map", "map2", "map3". It stops
            // at the first name that is neither in mod.json nor on disk.
            for (int i = 1; ; i++)
            {
                string n = i == 1 ? stem : stem + i;
                if (!listed.Exists(x => x.name == n) && !File.Exists(MapSession.FileOf(_project.Folder, n))) return n;
            }
        }

        /// <summary>Writes a new map's file and adds it to mod.json's list.</summary>
        private string MakeMap(MapFile map)
        {
            try
            {
                MapJson.Ensure();
                string to = MapSession.FileOf(_project.Folder, map.name);
                // When the path has no directory part, the project folder is created instead.
                Directory.CreateDirectory(Path.GetDirectoryName(to) ?? _project.Folder);
                // Line endings are written as "\n" only, whatever the platform.
                File.WriteAllText(to, MapText.Write(map).Replace("\r\n", "\n"));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return e.Message; }
            var list = _project.Manifest["maps"] as JArray;
            // A missing "maps" key, or one that isn't an array, is replaced by a new empty array.
            if (list == null) _project.Manifest["maps"] = list = new JArray();
            list.Add(new JObject { ["name"] = map.name, ["title"] = map.title, ["scene"] = map.scene, ["file"] = MapText.FileOf(map.name) });
            // The manifest is saved at once, so the new file and its listing land together.
            _project.Changed(); Save();
            return null;
        }

        /// <summary>A map's card: its facts, and what to do with it.</summary>
        private void MapCard(string name)
        {
            var warns = new List<string>();
            var map = MapSession.Read(_project.Folder, name, warns);
            var m = new BenchModal(_root, map != null && !string.IsNullOrWhiteSpace(map.title) ? map.title : name, 480f);
            if (map != null)
            {
                m.Body.Add(BenchLook.Prop("Name", BenchLook.Text(name, "mono"), "In the game it is " + _project.Id + "." + name));
                m.Body.Add(BenchLook.Prop("Over", BenchLook.Text((MapSession.Ours(map.scene)?.Title ?? map.scene) + (map.bare ? ", bare" : "")), null));
                m.Body.Add(BenchLook.Prop("Holds", BenchLook.Text($"{map.pieces.Count} pieces, {map.things.Count} things"), null));
            }
            foreach (var w in warns) m.Body.Add(BenchLook.Text(w, "danger"));
            m.Button("Delete", () => { m.Close(); Ask("Delete the map?", MapText.FileOf(name) + " is deleted and taken out of mod.json.", "Keep it", null, "Delete it", () =>
            {
                string err = MapSession.Delete(_project.Folder, name);
                if (err != null) { Toast("Not deleted: " + err); return; }
                // With no "maps" array, only the file is deleted and the manifest is neither
                // changed nor saved.
                if (_project.Manifest["maps"] is JArray list)
                {
                    // Walks backwards so RemoveAt doesn't shift rows still to be checked; every
                    // row with this name is removed.
                    for (int i = list.Count - 1; i >= 0; i--)
                        if (list[i] is JObject o && o.Value<string>("name") == name) list.RemoveAt(i);
                    // An emptied list is dropped from mod.json rather than left as [].
                    if (list.Count == 0) _project.Manifest.Remove("maps");
                    _project.Changed(); Save();
                }
            }); }, "danger ghost");
            m.Button("Close", m.Close, "ghost");
            if (map != null) m.Button("Edit in the world", () => { m.Close(); EditMap(name); }, "primary");
        }

        private void EditMap(string name)
        {
            // Unsaved project changes are written before the map session opens on the mod's
            // folder.
            if (_project.Unsaved) Save();
            string err = MapSession.Open(_project.Folder, _project.Id, _project.Title, name);
            if (err != null) Toast(err);
        }

        // --- the paged filings --------------------------------------------

        /// <summary>A filing's entries, all of them when it has a page's worth at most of them.</summary>
        private IEnumerable<JToken> Paged(JArray list, bool weapons)
        {
            if (list.Count <= ListPage) { foreach (JToken e in list) yield return e; yield break; }
            int page = ListPageOf(list, weapons);
            // Yields rows from page*ListPage up to the next page start or the end of the list.
            // With 50 a page, page 2 yields rows 100 to 149.
            for (int i = page * ListPage; i < list.Count && i < (page + 1) * ListPage; i++) yield return list[i];
        }

        /// <summary>The page of a filing being shown: the one its open row is on, else the one last turned to.</summary>
        private int ListPageOf(JArray list, bool weapons)
        {
            // Rounds up: 120 rows at 50 a page make 3 pages.
            int pages = (list.Count + ListPage - 1) / ListPage;
            int at = _entry != null ? list.IndexOf(_entry) : -1;
            // An open row in this list decides the page unless it is _pagedWith; then the page
            // last turned to is used. Row 120 at 50 a page is on page 2.
            if (at >= 0 && _entry != _pagedWith) return at / ListPage;
            // The remembered page is clamped because the list may have shrunk since; a filing
            // never turned shows page 0.
            return _listPages.TryGetValue(weapons, out int page) ? Mathf.Clamp(page, 0, pages - 1) : 0;
        }

        /// <summary>The switch to the page before and the one after, under a filing, when it has more than a page's worth of rows.</summary>
        private void Pager(VisualElement scroll, JArray list, bool weapons)
        {
            if (list.Count <= ListPage) return;
            int pages = (list.Count + ListPage - 1) / ListPage;
            int page = ListPageOf(list, weapons);
            var bar = BenchLook.Box("row");
            bar.style.marginTop = 4; bar.style.marginBottom = 8;
            // Stores the new page under this filing's flag, then rebuilds the whole list.
            var earlier = BenchLook.Btn("Earlier", () => { _listPages[weapons] = Math.Max(0, page - 1); List(); }, kinds: "sm ghost");
            earlier.SetEnabled(page > 0);
            bar.Add(earlier);
            bar.Add(BenchLook.Box("sp"));
            // Shows a 1-based range, cut at the list's end: "101-120 of 120" on the last of three
            // pages.
            bar.Add(BenchLook.Text($"{page * ListPage + 1}-{Mathf.Min(list.Count, (page + 1) * ListPage)} of {list.Count}", "dim"));
            bar.Add(BenchLook.Box("sp"));
            var later = BenchLook.Btn("Later", () => { _listPages[weapons] = Math.Min(pages - 1, page + 1); List(); }, kinds: "sm ghost");
            later.SetEnabled(page < pages - 1);
            bar.Add(later);
            scroll.Add(bar);
        }
    }
}
