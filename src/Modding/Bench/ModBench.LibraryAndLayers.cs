using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static Modding.ModKit;
using Modding.Bench.Pick;

namespace Modding.Bench
{
    /// <summary>
    /// The inside of an open mod. This part covers the library of bases a thing
    /// is made from, the layers of the picture and the images laid over it, and
    /// the other mods this one needs.
    /// </summary>
    public sealed partial class ModBench : MonoBehaviour
    {
        // Library picker: the things of ours, filtered and scrolled, each shown
        // as its picture. "Add new" builds a new thing off a base as is; "Make
        // it from another" puts the chosen base under the thing this mod makes,
        // and its numbers are read again. The pictures are made a few at a
        // time, on a timer that pauses once all of them are done.
        void Library(bool weapons, bool replace = false)
        {
            if (_project == null) return;
            var m = new BenchModal(_root, replace ? "Make it from another" : weapons ? "Weapons of ours" : "Armour and clothes of ours", 800);
            m.Body.style.height = 560;

            // one dialog, two questions: add a new thing off the one chosen,
            // or change ours - the one page does both
            bool change = false;
            if (!replace)
            {
                var ways = BenchLook.Box("row");
                ways.style.marginBottom = 10;
                ways.Add(BenchLook.Seg(new[] { "New, from ours", "Change ours" }, 0, i => change = i == 1));
                ways.Add(BenchLook.Box("sp"));
                m.Body.Add(ways);
            }

            var search = BenchLook.Field("", _ => { }, false, false);
            search.isDelayed = false;
            search.textEdition.placeholder = "Find";
            search.style.marginBottom = 10;
            m.Body.Add(search);

            var all = new ScrollView(ScrollViewMode.Vertical);
            all.AddToClassList("b-scroll");
            m.Body.Add(all);

            var tiles = new List<(Base item, VisualElement tile, VisualElement pic)>();
            var drawn = new List<(string title, Label header, VisualElement grid)>();
            VisualElement grid = null;
            string group = null;
            foreach (var b in Bases(weapons))
            {
                if (Drafts.Thing(b.Name)) continue;
                // A header is made each time the group changes, so Bases must hand back each group
                // together; a group split in two shows up as two headers.
                if (b.Group != group)
                {
                    group = b.Group;
                    var header = BenchLook.Text(group, "b-tile-group");
                    grid = BenchLook.Box("b-grid");
                    all.Add(header);
                    all.Add(grid);
                    drawn.Add((group, header, grid));
                }
                var tile = BenchLook.Box("b-tile");
                var pic = BenchLook.Box("b-tile-pic");
                tile.Add(pic);
                tile.Add(BenchLook.Text(b.Title));
                tile.tooltip = b.Name;
                var chosen = b;
                tile.RegisterCallback<ClickEvent>(_ =>
                {
                    m.Close();
                    if (replace)
                    {
                        _entry["base"] = chosen.Name;
                        _dumps.Clear(); // numbers change with the base
                        _project.Changed();
                        // These run after the clear so that all of them read the new base.
                        Rebuild(); ShowPicture(false); Inspector(); List();
                    }
                    else
                    {
                        // The change flag is captured, so the segment's state at the moment of the
                        // click is what counts, not its state when the tiles were built.
                        var e = _project.AddFromBase(chosen.Prefab, chosen.Name, weapons, change);
                        // This return skips State() below, as nothing was added.
                        if (e == null) { Toast("Nothing could be read off " + chosen.Title); return; }
                        Select(e, weapons);
                    }
                    State();
                });
                // Pictures kept from earlier openings are shown at once; only missing ones wait
                // for the timer.
                if (Thumbs.TryGetValue(b.Name, out var done) && done != null)
                    pic.style.backgroundImage = new StyleBackground(Background.FromTexture2D(done));
                tiles.Add((b, tile, pic));
                grid.Add(tile);
            }

            search.RegisterValueChangedCallback(e =>
            {
                // The search is trimmed and case-blind; an empty search shows every tile, and it
                // matches the title or the name.
                var want = e.newValue.Trim().ToLowerInvariant();
                foreach (var t in tiles)
                    t.tile.style.display = want.Length == 0 || t.item.Title.ToLowerInvariant().Contains(want)
                        || t.item.Name.ToLowerInvariant().Contains(want) ? DisplayStyle.Flex : DisplayStyle.None;
            });

            // the pictures not made yet: at most six each tick, so opening
            // the page does not stall on all of them at once
            int next = 0;
            IVisualElementScheduledItem fill = null;
            // The item is declared first so the callback can pause itself; next only grows, so
            // once paused the work is done.
            fill = m.Veil.schedule.Execute(() =>
            {
                int made = 0;
                // Only pictures made count toward the six; tiles whose picture is already kept are
                // passed without counting, so one tick can walk over many of them.
                while (made < 6 && next < tiles.Count)
                {
                    var (item, tile, pic) = tiles[next];
                    if (!Thumbs.TryGetValue(item.Name, out var have) || have == null)
                    {
                        var pixels = ModKit.Pixels(item.Look);
                        pixels.filterMode = FilterMode.Point; // a thing that is little upscales unsmooth
                        Thumbs[item.Name] = pixels;
                        pic.style.backgroundImage = new StyleBackground(Background.FromTexture2D(pixels));
                        made++;
                    }
                    next++;
                }
                if (next >= tiles.Count) fill?.Pause();
            }).Every(16);
            // Focus is deferred so it happens once the dialog is up.
            search.schedule.Execute(() => search.Focus());
        }

        VisualElement LayersPanel()
        {
            _layers = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            _layers.AddToClassList("b-layers");
            // Each call adds these handlers again, so the panel is built once per canvas.
            _canvas.LayersChanged += () => { Layers(); State(); };
            _canvas.RefsChanged += () => { Layers(); State(); };
            _canvas.Blocked += () => Toast("This layer is hidden: nothing is drawn on it");
            return _layers;
        }

        /// <summary>
        /// Math.Round rounds half to even and always writes a dot: Number(1.26f) is "1.3",
        /// Number(0.5f, 0) is "0".
        /// </summary>
        static string Number(float v, int places = 1) => Math.Round(v, places).ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// A comma turns into a dot and null reads as empty, which fails; NumberStyles.Float takes
        /// no group separators, so "1,000" fails the same way "1.000" would, rather than giving 1.
        /// </summary>
        static bool Number(string text, out float v) => float.TryParse((text ?? "").Replace(',', '.').Trim(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        // The layers of the picture, top first, the one drawn on marked and
        // its controls under it; then the images laid over the picture.
        void Layers()
        {
            _layers.Clear();
            var doc = _canvas.Doc;
            _layers.style.display = doc != null && _canvas.Picture != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (doc == null || _canvas.Picture == null) return;
            var head = BenchLook.Box("b-layers-head");
            head.Add(BenchLook.Text("Layers"));
            head.Add(BenchLook.Box("sp"));
            head.Add(BenchLook.Tip(BenchLook.Btn(null, _canvas.AddLayer, "plus", "sm ghost"),
                "A new layer over the one drawn on"));
            _layers.Add(head);
            for (int i = doc.Layers.Count - 1; i >= 0; i--) // the top of the picture first, as it is looked at
            {
                // A for loop has one shared i, so each handler below needs its own copy of the
                // index; with i itself, every row would act on -1 once the loop ends.
                int at = i;
                var layer = doc.Layers[i];
                var row = BenchLook.Box("b-layer");
                row.EnableInClassList("on", i == doc.Active);
                row.EnableInClassList("off", layer.Hidden);
                // The layer's Hidden is read at click time; its opacity is passed back unchanged.
                row.Add(Eye(layer.Hidden, () => { _canvas.LayerLook(at, !layer.Hidden, layer.Opacity); Layers(); }));
                row.Add(BenchLook.Text(layer.Name));
                // From 0.995 up the percentage would round to 100, so none is shown; 0.994 shows
                // "99%".
                if (layer.Opacity < .995f)
                    row.Add(BenchLook.Text(Mathf.RoundToInt(layer.Opacity * 100) + "%", "b-layer-amount", "mono"));
                row.RegisterCallback<ClickEvent>(_ => _canvas.SetActive(at));
                _layers.Add(row);
                if (i == doc.Active) // its panel is under the row it opens, in the list's order
                    _layers.Add(LayerControls(doc, at));
            }
            var images = BenchLook.Box("b-layers-head");
            images.Add(BenchLook.Text("Images"));
            images.Add(BenchLook.Box("sp"));
            images.Add(BenchLook.Tip(BenchLook.Btn(null, AddImages, "plus", "sm ghost"), BenchFilePick.HasWindow
                ? "An image from your computer laid over the picture to draw by - any size; it is no part of the picture"
                : "An image laid over the picture to draw by: copy its path, then press this"));
            _layers.Add(images);
            for (int i = doc.Refs.Count - 1; i >= 0; i--) // the top of the picture first, as it is looked at
            {
                var r = doc.Refs[i];
                var row = BenchLook.Box("b-layer");
                row.EnableInClassList("on", r == _canvas.PickedRef);
                row.EnableInClassList("off", r.Hidden);
                // The image's Hidden flag is flipped here, and RefSet then tells the canvas.
                row.Add(Eye(r.Hidden, () => { r.Hidden = !r.Hidden; RefSet(); Layers(); }));
                row.Add(BenchLook.Text(r.Name));
                row.Add(BenchLook.Text(r.Under ? "behind" : "in front", "b-layer-amount"));
                // Picking an image also switches to the image tool.
                row.RegisterCallback<ClickEvent>(_ => { _canvas.PickedRef = r; SetTool(PixelCanvas.Tool.Ref); Layers(); });
                _layers.Add(row);
                if (r == _canvas.PickedRef)
                    _layers.Add(RefControls(r));
            }
        }

        static VisualElement Eye(bool hidden, Action click)
        {
            var eye = BenchLook.Box("b-layer-eye");
            eye.Add(new Icon(hidden ? "eyeoff" : "eye"));
            eye.tooltip = hidden ? "Show it" : "Hide it";
            eye.RegisterCallback<ClickEvent>(e => { click(); e.StopPropagation(); }); // press it, do not pick the layer
            return eye;
        }

        // A 0-100 fader that hands back a fraction while it moves and calls
        // done once it is set, with the percentage shown beside it.
        static VisualElement Amount(float value, Action<float> moving, Action done)
        {
            var box = BenchLook.Box("b-layer-amountrow");
            // The fader works in whole percent of a fraction: 0.6 starts it at 60 and shows "60%";
            // moving it to 45 hands back 0.45.
            var fader = new BenchSlider(0, 100, Mathf.Round(value * 100), null, null, 1, true);
            var shown = BenchLook.Text(Mathf.RoundToInt(value * 100) + "%", "mono", "b-layer-pct");
            fader.Moving += v => { shown.text = Mathf.RoundToInt((float)v) + "%"; moving((float)v / 100); };
            fader.Set += _ => done();
            box.Add(fader);
            box.Add(shown);
            return box;
        }

        VisualElement LayerControls(PixelDoc doc, int at)
        {
            var layer = doc.Layers[at];
            var box = BenchLook.Box("b-layer-ctl");
            box.Add(BenchLook.Prop("Name", BenchLook.Field(layer.Name, text =>
            {
                // A blank name is ignored and the layer keeps its old one.
                if (string.IsNullOrWhiteSpace(text)) return;
                layer.Name = text.Trim();
                doc.Unsaved = true;
                Layers();
                State();
            }, false, false), null));
            // Opacity goes to the canvas live while dragging, but the list is rebuilt only once
            // the fader is set, since Layers() clears this very fader.
            box.Add(BenchLook.Prop("Opacity", Amount(layer.Opacity, v => _canvas.LayerLook(at, layer.Hidden, v), Layers), null));
            var buttons = BenchLook.Box("b-layer-btns");
            // Indexes run bottom to top while the list shows the top first, so +1 moves the layer
            // up the list.
            buttons.Add(BenchLook.Tip(BenchLook.Btn(null, () => _canvas.MoveLayer(at, 1), "up", "sm ghost"), "One up"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn(null, () => _canvas.MoveLayer(at, -1), "down", "sm ghost"), "One down"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn(null, () => _canvas.DuplicateLayer(at), "copy", "sm ghost"), "A copy of it over it"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn(null, () => _canvas.MergeDown(at), "merge", "sm ghost"), "Drawn into the layer under it"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn(null, () => _canvas.DeleteLayer(at), "trash", "sm ghost"), "Remove the layer"));
            box.Add(buttons);
            return box;
        }

        /// <summary>The picked image's own controls: how clear it is, its size, turn and place, and what can be done with it.</summary>
        VisualElement RefControls(PixelRef r)
        {
            var box = BenchLook.Box("b-layer-ctl");
            box.Add(BenchLook.Prop("Opacity", Amount(r.Opacity, v => { r.Opacity = v; RefSet(); }, Layers), null));
            // Typed numbers: text that does not parse is ignored; each setter is followed by
            // RefSet and Layers.
            TextField Typed(float value, Action<float> set) => BenchLook.Field(Number(value), text =>
            {
                if (!Number(text, out float v)) return;
                set(v);
                RefSet();
                Layers();
            }, false, true);
            // The size is given in pixels and turned into a scale by the picture's width; sizes of
            // 0.01 or less are ignored.
            box.Add(BenchLook.Prop("Size, px", Typed(r.Picture != null ? r.Scale * r.Picture.width : 0f, v => { if (v > 0.01f && r.Picture != null) r.Scale = v / r.Picture.width; }), null));
            // Wrapped into -180 up to but not including 180.
            box.Add(BenchLook.Prop("Turn, °", Typed(r.Turn, v => r.Turn = Mathf.Repeat(v + 180f, 360f) - 180f), null));
            box.Add(BenchLook.Prop("X", Typed(r.At.x, v => r.At.x = v), null));
            box.Add(BenchLook.Prop("Y", Typed(r.At.y, v => r.At.y = v), null));
            var buttons = BenchLook.Box("b-layer-btns");
            buttons.Add(BenchLook.Tip(BenchLook.Btn("Flip", () => { r.Flip = !r.Flip; RefSet(); }, null, "sm ghost"), "Mirrored left to right"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn(r.Under ? "In front" : "Behind", () =>
            {
                r.Under = !r.Under;
                _canvas.RefsShown();
                RefSet();
                Layers();
            }, null, "sm ghost"), "Over the picture, or under it"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn("Fit", () => { _canvas.FitRef(r); State(); Layers(); }, null, "sm ghost"), "As big as the picture"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn("Stamp", () => _canvas.StampRef(r), null, "sm ghost"), "Drawn into the layer picked"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn(null, () => { _canvas.RemoveRef(r); State(); Layers(); }, "trash", "sm ghost"), "Remove the image"));
            box.Add(buttons);
            return box;
        }

        void RefSet()
        {
            _canvas.RefChanged();
            State();
        }

        void AddImages()
        {
            if (_project == null || _canvas.Picture == null) return;
            var paths = BenchFilePick.Pictures("Images to lay over the picture");
            if (paths.Count == 0)
            {
                // With no file window the paths come from what was copied, so an empty result asks
                // for that.
                if (!BenchFilePick.HasWindow) Toast("Copy the image's path first, then add it");
                return;
            }
            foreach (var path in paths)
                if (_canvas.AddRef(path, Path.Combine(_project.Work, "images")) == null)
                    Toast(Path.GetFileName(path) + " can't be read as a picture");
            SetTool(PixelCanvas.Tool.Ref);
            Layers();
            State();
        }

        void NeedsProp(BenchModal m)
        {
            var box = BenchLook.Box();
            m.Body.Add(BenchLook.Prop("Needs", box, "Other mods it builds on: they load first and its names find their things"));
            Needs(box);
        }

        // The mods this one needs, each with the least version it takes, and
        // a button to add one of the installed mods that does not already
        // need this one.
        void Needs(VisualElement box)
        {
            box.Clear();
            // The needs are read from the manifest each time; the list is then edited in place and
            // written back whole.
            var needs = ModNeeds.Read(_project.Manifest, null);
            foreach (var need in needs)
            {
                var found = FoundOf(need.Id);
                var row = BenchLook.Box("row");
                row.style.marginBottom = 4;
                var title = BenchLook.Text(found != null ? found.Title : need.Id + " (not here)", found != null ? "grow" : "dim");
                title.style.flexGrow = 1;
                row.Add(title);
                var version = BenchLook.Field(need.Version ?? "", s =>
                {
                    // A blank version is kept as null, so the need can be written as a bare id.
                    need.Version = string.IsNullOrWhiteSpace(s) ? null : s.Trim();
                    WriteNeeds(needs);
                }, false, false);
                version.tooltip = "The least version it takes; empty for any";
                version.style.width = 70;
                row.Add(version);
                var gone = need;
                var remove = BenchLook.Btn(null, () =>
                {
                    needs.Remove(gone);
                    WriteNeeds(needs);
                    Needs(box);
                }, "x", "sm ghost");
                remove.tooltip = "It no longer needs this one";
                row.Add(remove);
                box.Add(row);
            }

            var offered = new List<Mods.Found>();
            var entries = new List<ModNeeds.Entry>();
            foreach (var found in Here)
            {
                var entry = new ModNeeds.Entry { Id = found.Id, Title = found.Title, Version = found.Version, On = found.On };
                entry.Needs.AddRange(found.Needs);
                entries.Add(entry);
            }
            // This mod, the ids from ModNeeds.Above and the mods already listed are never offered.
            var above = ModNeeds.Above(_project.Id, entries);
            foreach (var found in Here)
                if (found.Id != _project.Id && !above.Contains(found.Id) && !needs.Exists(n => n.Id == found.Id))
                    offered.Add(found);

            Button add = null;
            // Declared first so the click can hand the button to the picker to open at.
            add = BenchLook.Btn(offered.Count > 0 ? "Add a mod it needs" : "No other mods here", () =>
            {
                if (offered.Count == 0) return;
                var want = new PickWant("a mod it needs", new[] { Modding.Bench.Pick.PickKind.Mod })
                {
                    Optional = false,
                    Keep = p => offered.Exists(f => f.Id == p.Value),
                };
                PickerView.Open(_root, add, want, null, (p, _) =>
                {
                    var picked = p != null ? offered.Find(f => f.Id == p.Value) : null;
                    if (picked == null) return;
                    needs.Add(new ModNeeds.Need
                    {
                        Id = picked.Id,
                        Version = string.IsNullOrEmpty(picked.Version) ? null : picked.Version,
                        Workshop = picked.Workshop > 1 ? picked.Workshop : 0,
                    });
                    WriteNeeds(needs);
                    Needs(box);
                });
            }, "plus", "sm ghost");
            add.SetEnabled(offered.Count > 0);
            box.Add(add);
        }

        /// <summary>
        /// A null list of installed mods reads as none.
        /// </summary>
        static IReadOnlyList<Mods.Found> Here => Mods.Installed ?? new List<Mods.Found>();

        static Mods.Found FoundOf(string id)
        {
            foreach (var found in Here)
                if (found.Id == id) return found;
            return null;
        }

        // Into the manifest's "requires": a bare id where there is nothing
        // more to say of it, otherwise an object with its version and its
        // Workshop item.
        void WriteNeeds(List<ModNeeds.Need> needs)
        {
            var manifest = _project.Manifest;
            // With no needs the key is taken out rather than left as an empty array.
            if (needs.Count == 0)
                manifest.Remove("requires");
            else
            {
                var list = new JArray();
                foreach (var need in needs)
                {
                    // A need "a" with no version and Workshop 0 is written as "a"; with version
                    // "1.2" it becomes {"id": "a", "version": "1.2"}.
                    if (need.Version == null && need.Workshop == 0)
                        list.Add(need.Id);
                    else
                    {
                        var o = new JObject { ["id"] = need.Id };
                        if (need.Version != null) o["version"] = need.Version;
                        if (need.Workshop != 0) o["workshop"] = need.Workshop;
                        list.Add(o);
                    }
                }
                manifest["requires"] = list;
            }
            _project.Changed();
            State();
        }
    }
}
