using System;
using System.Collections.Generic;
using System.IO;
using MyBox;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using UnityEngine.UIElements;
using PlayerInput = UnityEngine.InputSystem.PlayerInput;

namespace Modding.Bench
{
    /// <summary>
    /// The mod bench: where a mod's weapons and armour are made and edited.
    /// </summary>
    public sealed partial class ModBench : MonoBehaviour
    {
        void StartPage()
        {
            _main.style.display = DisplayStyle.None;
            _start.style.display = DisplayStyle.Flex;
            _start.Clear();
            var panel = BenchLook.Box("b-start-col");
            var head = BenchLook.Box("row");
            head.style.marginBottom = 22;
            head.Add(BenchLook.Strong("Mods", "b-start-title"));
            head.Add(BenchLook.Box("sp"));
            // A way back to the mod you were working on, from the page that
            // shows you everything else: back to what you came here to do.
            if (_project != null)
                head.Add(BenchLook.Btn("Back to " + _project.Title,
                    () => { _start.style.display = DisplayStyle.None; _main.style.display = DisplayStyle.Flex; }, null, "ghost"));
            head.Add(BenchLook.Btn("Mods folder", () => Reveal(Path.Combine(Application.persistentDataPath, "Mods")), "folder", "ghost"));
            var templates = BenchProject.Templates();
            if (templates.Count > 0)
                head.Add(BenchLook.Btn("From a template", () => Templates(templates), "copy", ""));
            head.Add(BenchLook.Btn("New mod", () => NewMod(), "plus", "primary"));
            panel.Add(head);

            var projects = BenchProject.Found();
            if (projects.Count == 0)
            {
                panel.Add(BenchLook.Text("No mods yet", "b-empty"));
                // With no mods at all, the templates are also laid out here, besides the header
                // button.
                foreach (var (folder, g) in templates)
                {
                    panel.Add(TemplateCard(folder, g, () => FromTemplate(folder, g)));
                }
            }
            // Cards' pictures are read on demand and live until the next
            // list is drawn: the cards of the last one go once this one's
            // are made. A mod's thumbnail, and failing that its first thing
            // with a picture, rather than an anvil for them all.
            foreach (var t in _cardThumbs)
                if (t != null) Destroy(t);
            // Emptied before this list's cards are made, so from here on it holds only this list's
            // textures.
            _cardThumbs.Clear();
            foreach (var (folder, g) in projects)
            {
                var card = BenchLook.Box("b-card");
                var art = BenchLook.Box("b-card-thumb");
                var pic = CardPicture(folder, g);
                if (pic != null) art.style.backgroundImage = new StyleBackground(Background.FromTexture2D(pic));
                else art.Add(new Icon("anvil", 18));
                card.Add(art);
                var col = BenchLook.Box("grow");
                col.style.marginLeft = 14;
                var name = g?.Value<string>("title") ?? Path.GetFileName(folder);
                var weapons = (g?["weapons"] as JArray)?.Count ?? 0;
                // "armour" takes precedence. "armor" is read only when "armour" is absent; when
                // either is not an array the count is 0.
                var armourList = g?["armour"] ?? g?["armor"];
                var armour = (armourList as JArray)?.Count ?? 0;
                // The version is added only when it is non-empty.
                col.Add(BenchLook.Strong(name + (g?.Value<string>("version") is {Length: >0} v ? "  " + v : "")));
                col.Add(BenchLook.Text(g != null
                    ? (weapons == 1 ? "1 weapon" : weapons + " weapons") + ", " + (armour == 1 ? "1 piece" : armour + " pieces") + (g.Value<string>("workshop") is {Length: >0} ? ", on the Workshop" : "")
                    : "mod.json can't be read", "b-card-sub"));
                col.Add(BenchLook.Text(folder, "b-card-sub", "b-card-path"));
                card.Add(col);
                // Whether the game loads it, here: the same switch as the
                // game's own Mods page.
                var modId = BenchProject.IdOf(g?.Value<string>("id") ?? Path.GetFileName(folder));
                // A folder whose name starts with "_" gets no switch, but it can still be opened
                // when its manifest reads.
                var benched = Path.GetFileName(folder).StartsWith("_");
                // No switch is offered when mod.json can't be read, since there is no id from it
                // to switch.
                if (g != null && !benched)
                {
                    var sw = BenchLook.Box("b-switch");
                    sw.EnableInClassList("on", Mods.IsOn(modId));
                    sw.Add(BenchLook.Box("b-switch-dot"));
                    var said = BenchLook.Text(Mods.IsOn(modId) ? "On" : "Off");
                    sw.Add(said);
                    sw.tooltip = "Whether the game loads it";
                    sw.RegisterCallback<ClickEvent>(ev =>
                    {
                        // Stopped here so that a click on the switch doesn't reach the card's own
                        // click handler and open the mod as well.
                        ev.StopPropagation();
                        // The state is read at click time, not taken from when the card was drawn,
                        // so a second click always flips it back.
                        var on = !Mods.IsOn(modId);
                        Mods.Switch(modId, on, false);
                        _gameStale = true;
                        sw.EnableInClassList("on", on);
                        said.text = on ? "On" : "Off";
                        OnSwitch();
                    });
                    card.Add(sw);
                }
                else if (benched) card.Add(BenchLook.Text("left out: _ folder", "faint"));
                // Only a card with a readable manifest opens; the rest are shown and nothing more.
                if (g != null) card.RegisterCallback<ClickEvent>(_ => OpenProject(folder));
                panel.Add(card);
            }
            _start.Add(panel);
            _modTitle.text = _project?.Title ?? "No mod open";
            ThumbShown();
        }

        /// <summary>
        /// The picture out of a mod's folder to put on its card: its
        /// thumbnail, and lacking one the picture of any of its things, so a
        /// mod with weapons shows one of them rather than the anvil for it.
        /// </summary>
        Texture2D CardPicture(string folder, JObject m)
        {
            // With no readable manifest the card shows the anvil, even if there is a thumb.png.
            if (m == null) return null;
            var thumb = LoadThumb(Path.Combine(folder, "thumb.png"));
            if (thumb != null)
            {
                // Every texture handed out is tracked, so the next list drawn destroys it.
                _cardThumbs.Add(thumb);
                return thumb;
            }
            // Both spellings are scanned. The first entry whose picture file exists and loads
            // wins, and a load that throws ModProblem moves on to the next entry.
            foreach (var kind in new[] { "weapons", "armour", "armor" })
            {
                if (!(m[kind] is JArray list)) continue;
                foreach (var e in list)
                {
                    if (!(e is JObject entry)) continue;
                    var picture = entry.Value<string>("picture");
                    if (picture == null) continue;
                    var file = Path.Combine(folder, picture);
                    if (!File.Exists(file)) continue;
                    try
                    {
                        var tex = ModPictures.Load(file);
                        _cardThumbs.Add(tex);
                        return tex;
                    }
                    catch (ModProblem) { }
                }
            }
            return null;
        }

        /// <summary>
        /// A modal offering each template to start a new mod from.
        /// </summary>
        void Templates(List<(string folder, JObject manifest)> templates)
        {
            var m = new BenchModal(_root, "Start from a template", 620);
            var cards = new ScrollView();
            cards.AddToClassList("b-scroll");
            cards.style.maxHeight = 480;
            cards.style.marginTop = 10;
            foreach (var (folder, g) in templates)
                cards.Add(TemplateCard(folder, g, () =>
                {
                    m.Close();
                    FromTemplate(folder, g);
                }));
            m.Body.Add(cards);
            m.Button("Cancel", m.Close, "ghost");
        }

        /// <summary>
        /// One template, as the modal and the empty mods list each draw it.
        /// </summary>
        static VisualElement TemplateCard(string folder, JObject m, Action pick)
        {
            var card = BenchLook.Box("b-card");
            card.Add(new Icon(TemplateIcon(m), 18));
            var info = BenchLook.Box("grow");
            info.style.marginLeft = 14;
            info.Add(BenchLook.Strong(m.Value<string>("title") ?? Path.GetFileName(folder)));
            info.Add(BenchLook.Text(m.Value<string>("template") ?? m.Value<string>("description") ?? "", "b-card-sub", "b-wrap"));
            card.Add(info);
            card.RegisterCallback<ClickEvent>(_ => pick());
            return card;
        }

        /// <summary>
        /// The icon a template's card shows, by what kind of thing it holds:
        /// the icons the bench has, rather than anything of the mod's own.
        /// </summary>
        static string TemplateIcon(JObject m)
        {
            // Only the first weapon decides the icon. With no weapons array, or an empty one, the
            // card shows "armour" whether or not the template has armour. The checks run in order:
            // shot, then sounds, then changes.
            var first = (m["weapons"] as JArray)?.Count > 0 ? m["weapons"][0] : null;
            if (first == null) return "armour";
            if (first[ShotSlot] != null) return "bolt";
            if (first["sounds"] != null) return "sound";
            if (first["changes"] == null) return "sword";
            return "turn";
        }

        /// <summary>
        /// A new project from one of the templates: its name and maker are
        /// asked, then it is made from the template's folder.
        /// </summary>
        void FromTemplate(string folder, JObject template)
        {
            var m = new BenchModal(_root, "New mod from " + (template.Value<string>("title") ?? "a template"), 460);
            // Starts as the template's title, so "Make it" with the field left alone still makes
            // the mod under that name.
            var title = template.Value<string>("title") ?? "";
            var by = "";
            var name = BenchLook.Field(title, s => title = s);
            // Not delayed, so each keystroke reaches the callback; otherwise "Make it" pressed
            // while the field still has focus would see the old name.
            name.isDelayed = false;
            m.Body.Add(BenchLook.Prop("Name", name, "What players see the mod called; its id is made from it"));
            var author = BenchLook.Field("", s => by = s);
            author.isDelayed = false;
            m.Body.Add(BenchLook.Prop("Made by", author, "Shown with the mod in the game's Mods page"));
            m.Button("Cancel", m.Close, "ghost");
            m.Button("Make it", () =>
            {
                var p = BenchProject.FromTemplate(folder, title, by, out var reason);
                // The modal stays open on failure, so the name can be changed and tried again.
                if (p == null) { Toast(reason); return; }
                m.Close();
                // The folder is taken before the project is disposed.
                var made = p.Folder;
                // Switched on like a new mod, so it can be tried right away.
                Mods.Switch(p.Id, true, false);
                _gameStale = true;
                p.Dispose();
                OpenProject(made);
            }, "primary");
            name.schedule.Execute(() => { name.Focus(); name.SelectAll(); });
        }

        void NewMod()
        {
            var m = new BenchModal(_root, "New mod", 460);
            var title = "";
            var by = "";
            var name = BenchLook.Field("", s => title = s);
            name.isDelayed = false;
            m.Body.Add(BenchLook.Prop("Name", name, "What players see the mod called; its id is made from it"));
            var author = BenchLook.Field("", s => by = s);
            author.isDelayed = false;
            m.Body.Add(BenchLook.Prop("Made by", author, "Shown with the mod in the game's Mods page"));
            m.Button("Cancel", m.Close, "ghost");
            m.Button("Make it", () =>
            {
                var p = BenchProject.Create(title, by, out var reason);
                if (p == null) { Toast(reason); return; }
                m.Close();
                // A new mod is worth trying right away, so it's switched on
                // rather than left off until someone remembers to switch it
                // on in the Mods page.
                Mods.Switch(p.Id, true, false);
                _gameStale = true;
                p.Dispose();
                OpenProject(p.Folder);
            }, "primary");
            name.schedule.Execute(() => name.Focus());
        }

        void OpenProject(string folder)
        {
            if (_project != null && _project.Unsaved && !string.Equals(_project.Folder, folder, StringComparison.OrdinalIgnoreCase))
            {
                Ask("Open another mod?", _project.Title + " has changes not saved.",
                    "Leave them", () =>
                    {
                        // Disposed and cleared first, so the call below finds no unsaved project
                        // and opens the other mod without asking again.
                        _project.Dispose();
                        _project = null;
                        OpenProject(folder);
                    }, "Save first", () =>
                    {
                        // Saved first, then the other mod is opened.
                        Save();
                        // This re-enters the check, so the question comes up again if the mod is
                        // still unsaved after the save.
                        OpenProject(folder);
                    });
                return;
            }
            // The same folder (compared ignoring case) only brings the main page back; nothing is
            // reloaded, so unsaved edits stay.
            if (_project != null && string.Equals(_project.Folder, folder, StringComparison.OrdinalIgnoreCase))
            {
                _start.style.display = DisplayStyle.None;
                _main.style.display = DisplayStyle.Flex;
                return;
            }
            var p = BenchProject.Open(folder, out var reason);
            // On failure the open mod stays open and undisposed; the old one is let go only once
            // the new one has opened.
            if (p == null) { Toast(reason); return; }
            _project?.Dispose();
            _project = p;
            ForgetGraphs();
            // Remembered only after a successful open, so a folder that fails to open is never
            // stored as the last mod.
            PlayerPrefs.SetString(LastMod, folder);
            _modTitle.text = _project.Title;
            ThumbShown();
            _start.style.display = DisplayStyle.None;
            _main.style.display = DisplayStyle.Flex;

            var weapons = _project.List(true);
            var armour = _project.List(false);
            // Entries are cleaned before the list is drawn and a row is picked, so both see the
            // cleaned objects.
            foreach (var collection in new[] { weapons, armour })
                foreach (var e in collection)
                {
                    // An entry isn't always an object: one that isn't is
                    // skipped here, not an error.
                    if (e is JObject o) Clean(o);
                }
            List();
            OnSwitch();
            // Keys are "w:" or "a:" plus the entry's name, as written by Select. Weapons are
            // searched before armour, and the first match wins.
            var last = PlayerPrefs.GetString(LastEntry, "");
            var pick = (weapon: true, entry: (JObject) null);
            foreach (var (collection, weapon) in new[] { (weapons, true), (armour, false) })
            foreach (var e in collection)
            {
                if (e is not JObject o || pick.entry != null) continue;
                if ((weapon ? "w:" : "a:") + NameOf(o) == last) pick = (weapon, o);
            }
            // If there is no remembered match, the first weapon is picked, then the first piece,
            // and otherwise nothing. A first entry that isn't an object also gives null.
            if (pick.entry == null)
                pick = weapons.Count > 0 ? (true, weapons[0] as JObject)
                     : armour.Count > 0 ? (false, armour[0] as JObject)
                     : (true, null);
            Select(pick.entry, pick.weapon);
            State();
        }

        /// <summary>
        /// The mod's list: its weapons and its armour, each row a thing to
        /// pick, with the groups for graphs and maps below them.
        /// </summary>
        void List()
        {
            _list.Clear();
            // Cleared here and set only when the edited row is drawn, so it stays null when that
            // row is on another page.
            _rowBadge = null;
            if (_project == null) return;
            var head = BenchLook.Box("b-listhead");
            head.Add(BenchLook.Text(_project.Title));
            head.Add(BenchLook.Box("sp"));
            // The mod's own details, not any one row's: its name, version
            // and maker are the manifest's, so they're offered above both
            // lists.
            var modEdit = BenchLook.Btn(null, ModDetails, "pen", "sm ghost");
            modEdit.tooltip = "The mod's name, version and maker";
            head.Add(modEdit);
            _list.Add(head);

            var scroll = new ScrollView();
            scroll.AddToClassList("b-scroll");

            // The row being edited carries the one badge, shown while its
            // problems keep it from being made.
            foreach (var weapons in new[] { true, false })
            {
                var group = BenchLook.Box("b-group");
                group.Add(BenchLook.Text(weapons ? "Weapons" : "Armour and clothes"));
                group.Add(BenchLook.Box("sp"));
                var add = BenchLook.Btn(null, () => Library(weapons, false), "plus", "sm ghost");
                add.tooltip = weapons ? "Start a weapon from one of ours" : "Start a piece from one of ours";
                group.Add(add);
                scroll.Add(group);

                var kind = _project.List(weapons);
                // The pager is still added below "None yet", given the empty list.
                if (kind.Count == 0) scroll.Add(BenchLook.Text("None yet", "b-empty"));
                foreach (var o in Paged(kind, weapons))
                {
                    if (o is not JObject row) continue;
                    var card = BenchLook.Box("b-item");
                    // The row is highlighted only while no graph is shown, since a graph takes its
                    // place in the editor.
                    card.EnableInClassList("on", row == _entry && !GraphShown);
                    var thumb = BenchLook.Box("b-thumb");
                    thumb.style.backgroundImage = Thumb(row, weapons);
                    card.Add(thumb);
                    var col = BenchLook.Box("grow");
                    col.Add(BenchLook.Text(row.Value<string>("title") ?? NameOf(row) ?? "(no name)", "b-item-name"));
                    col.Add(BenchLook.Text(row.Value<string>("changes") != null
                        ? "changes " + row.Value<string>("changes")
                        : "from " + (row.Value<string>("base") ?? "?"), "b-item-sub"));
                    // What it changes or starts from hasn't been released yet.
                    if (Modding.Bench.Pick.Drafts.Thing(row.Value<string>("changes") ?? row.Value<string>("base")))
                        col.Add(BenchLook.Text("not released yet", "b-draft"));
                    card.Add(col);
                    if (row == _entry)
                    {
                        _rowBadge = BenchLook.Box("b-badge");
                        _rowBadge.tooltip = "It can't be made as it is";
                        _rowBadge.style.display = _problems.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                        card.Add(_rowBadge);
                    }
                    bool w = weapons;
                    card.RegisterCallback<ClickEvent>(_ => Select(row, w));
                    scroll.Add(card);
                }
                Pager(scroll, kind, weapons);
            }
            GraphsGroup(scroll);
            MapsGroup(scroll);
            _list.Add(scroll);
        }

        /// <summary>
        /// The row's thumbnail: a weapon's picture whole; a piece's cut to
        /// the frame of its original body's picture slot, when that frame
        /// fits the picture, and whole otherwise.
        /// </summary>
        StyleBackground Thumb(JObject e, bool weapon)
        {
            var file = e.Value<string>("picture");
            var tex = _project.Picture(file);
            if (tex == null) return StyleKeyword.None;
            if (weapon) return new StyleBackground(Background.FromTexture2D(tex));
            // The body of the original it's made from, whose picture slot
            // gives the frame to cut.
            var name = BaseOf(e);
            var body = name != null ? Mods.OriginalOf(name) : null;
            Sprite part = null;
            if (body != null)
                foreach (var (slot, flipper) in ModArmour.Slots(body))
                    if (slot == "picture") part = flipper.down;
            // The frame must lie inside the picture. For example, a frame reaching x 40 on a
            // 32-wide picture falls back to the whole picture.
            if (part == null || part.rect.xMax > tex.width || part.rect.yMax > tex.height)
                return new StyleBackground(Background.FromTexture2D(tex));
            // One crop is kept per texture and remade if Unity has destroyed it. A texture keeps
            // the frame of the first piece that cropped it.
            if (!_thumbs.TryGetValue(tex, out var crop) || crop == null)
                _thumbs[tex] = crop = Sprite.Create(tex, part.rect, new Vector2(0.5f, 0.5f), part.pixelsPerUnit);
            return new StyleBackground(Background.FromSprite(crop));
        }

        /// <summary>A line of the modal for one of the manifest's words, written back when it is done; empty takes the word out.</summary>
        void Field(BenchModal m, string label, JObject man, string key, string tip)
        {
            var f = BenchLook.Field(man.Value<string>(key) ?? "", text =>
            {
                text = text.Trim();
                if (text.Length == 0) man.Remove(key);
                else man[key] = text;
                _project.Changed();
                State();
            });
            m.Body.Add(BenchLook.Prop(label, f, tip));
        }

        void ModDetails()
        {
            var m = new BenchModal(_root, "The mod", 460);
            var man = _project.Manifest;
            Field(m, "Name", man, "title", "What players see the mod called");
            Field(m, "Version", man, "version", "Shown beside its name; servers match mods by their contents, not this");
            Field(m, "Made by", man, "author", "Shown with the mod in the game's Mods page");
            m.Body.Add(BenchLook.Prop("Thumbnail", BenchLook.Btn("Change", () =>
                {
                    m.Close();
                    ThumbSheet();
                }, "picture", "sm ghost"),
                "On the Workshop and in the game's Mods page"));
            NeedsProp(m);
            // Every thing's id in the game is prefixed by the mod's id.
            m.Body.Add(BenchLook.Text("Its id is " + _project.Id + ": every thing in it is " + _project.Id + ".<id> in the game.", "b-hint"));
            m.Button("Done", m.Close, "primary");
        }

        /// <summary>
        /// Picking a row puts it into the inspector and the playback, and
        /// remembers it for the next time the mod is opened.
        /// </summary>
        void Select(JObject entry, bool weapon)
        {
            // Picking a row leaves the graph, if one was open.
            if (entry != null) LeaveGraph();
            _entry = entry;
            _weapon = weapon;
            // Every pick starts back on the picture slot, whatever slot the last row had open.
            _slot = "picture";
            // Picking nothing leaves the remembered entry as it was.
            if (entry != null) PlayerPrefs.SetString(LastEntry, (weapon ? "w:" : "a:") + NameOf(entry));
            List();
            Rails();
            Rebuild();
            // Each row opens on its picture.
            ShowPicture(false);
            Inspector();
        }

        /// <summary>
        /// The picture file the current row shows: its shot's when the shot
        /// is on show, its own for a weapon or the picture slot, else the
        /// piece's picture for the slot on show.
        /// </summary>
        string PictureFile()
        {
            if (_entry == null) return null;
            // While the shot is on show its own picture is used, whatever slot is picked.
            if (OnShot) return ShotEntry.Value<string>("picture");
            if (_weapon || _slot == "picture") return _entry.Value<string>("picture");
            // Null when "pictures" is missing, isn't an object, or has no file for this slot.
            return (_entry["pictures"] as JObject)?.Value<string>(_slot);
        }
    }
}
