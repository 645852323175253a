using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        void PublishSheet()
        {
            if (_project == null)
                return;
            var m = new BenchModal(_root, "Workshop", 520);
            var man = _project.Manifest;
            ulong parsed;
            // The item id is kept in the manifest as a string. A missing or unreadable value
            // counts as 0, which means not published yet.
            ulong id = ulong.TryParse(((JToken)man).Value<string>("workshop"), out parsed) ? parsed : 0;
            // Without Steam, the sheet offers only a note and Close, with no fields to fill in.
            if (!Core.Steam.Ready)
            {
                m.Body.Add(BenchLook.Text("Steam is not running", "b-hint"));
                m.Button("Close", m.Close, "primary");
                return;
            }

            var head = BenchLook.Box("row");
            head.style.marginBottom = 12;
            head.Add(BenchLook.Text(id == 0 ? "Not on the Workshop yet." : "On the Workshop as item " + id.ToString(CultureInfo.InvariantCulture) + ".", "dim"));
            head.Add(BenchLook.Box("sp"));
            if (id != 0)
                head.Add(BenchLook.Btn("Open its page", () => Workshop.OpenPage(id), "open", "sm ghost"));
            m.Body.Add(head);

            string title = ((JToken)man).Value<string>("title") ?? _project.Id;
            string description = ((JToken)man).Value<string>("description") ?? "";
            string note = "";
            int seenIndex = 0;
            m.Body.Add(BenchLook.Prop("Name", BenchLook.Field(title, s => title = s.Trim(), false), "Its name on the Workshop"));
            m.Body.Add(BenchLook.Prop("Description", BenchLook.Field(description, s => description = s, true), "What the Workshop page says about it"));
            m.Body.Add(BenchLook.Prop("Thumbnail", BenchLook.Btn(File.Exists(ThumbPath) ? "Change" : "Make one", () =>
            {
                m.Close();
                ThumbSheet();
            }, "picture", "sm ghost"), File.Exists(ThumbPath) ? "The mod's thumb.png" : "None yet: one is made from the figure as it stands"));
            // seenIndex is cast to Workshop.Seen when sending, so the order of Visibilities must
            // match that enum.
            m.Body.Add(BenchLook.Prop("Seen by", BenchLook.Seg(Visibilities, seenIndex, i => seenIndex = i), "Hidden: only you. While the Workshop is open to testers only, Public means them."));
            if (id != 0)
                m.Body.Add(BenchLook.Prop("What changed", BenchLook.Field("", s => note = s, true), "The update's note, in the Workshop page's change list"));

            // The progress line sits just above the buttons.
            var state = BenchLook.Text("", "b-hint");
            m.Body.Add(state);

            // The variable is declared before the button exists so the click handler can capture
            // it and disable it later.
            Button send = null;
            m.Button("Cancel", m.Close, "ghost");
            send = m.Button(id == 0 ? "Publish" : "Update", () =>
            {
                // A blank name is refused before anything is written to the manifest.
                if (string.IsNullOrWhiteSpace(title))
                {
                    state.text = "It needs a name.";
                    return;
                }

                // What the sheet had, into the manifest file too: the Workshop page and mod.json must say one thing.
                man["title"] = title;
                // A blank description removes the key rather than storing an empty string. The
                // description is trimmed only here, while the name is trimmed on every edit.
                if (string.IsNullOrWhiteSpace(description))
                    man.Remove("description");
                else
                    man["description"] = description.Trim();
                _project.Changed();
                // The card's name reads from the manifest: rebuild it before anything asks Steam, which takes a moment.
                Save();
                List();
                _modTitle.text = _project.Title;
                // A missing preview stops here, before the button is disabled or any upload
                // starts. The reason goes on the progress line.
                string preview = WorkshopPreview(out string why);
                if (preview == null)
                {
                    state.text = why;
                    return;
                }

                // The button stays disabled for the whole upload so a second click cannot start a
                // second one. It is enabled again only when the upload fails.
                send.SetEnabled(false);
                state.text = "Sending...";
                // What Steam measured while it uploaded, shown where the progress line is.
                var ticking = state.schedule.Execute(() =>
                {
                    float progress = Workshop.Progress;
                    // A negative value means Steam has measured nothing yet, and the plain
                    // "Sending..." stays.
                    if (progress >= 0)
                        state.text = "Sending... " + Mathf.RoundToInt(progress * 100) + "%";
                }).Every(250);
                Workshop.Publish(new Workshop.Item
                {
                    Id = id,
                    Folder = _project.Folder,
                    Title = title,
                    Description = ModHolds.Describe(description, Holds()),
                    Note = note,
                    Preview = preview,
                    Visibility = (Workshop.Seen)seenIndex,
                    Tags = Holds().Tags,
                    Needs = Workshop.NeedsOf(man)
                }, outcome =>
                {
                    // Polling stops first, so a late tick cannot overwrite the outcome text set
                    // below.
                    ticking.Pause();
                    // A first publish of this mod: remember the item on its manifest, so the sheet says "update" and
                    // knows which page to open next time.
                    if (outcome.Id != 0 && outcome.Id != id)
                    {
                        man["workshop"] = outcome.Id.ToString(CultureInfo.InvariantCulture);
                        _project.Changed();
                        Save();
                    }

                    if (!outcome.Done)
                    {
                        // A send that made the item but failed later: another click updates that item.
                        if (outcome.Id != 0)
                            id = outcome.Id;
                        state.text = outcome.Problem;
                        send.SetEnabled(true);
                        return;
                    }

                    m.Close();
                    // This id is the one captured when the sheet opened, or the one a failed send
                    // made, so a first publish that succeeds at once still says "Published" even
                    // though the manifest now holds the new id.
                    Toast(id == 0 ? "Published to the Workshop" : "Updated on the Workshop");
                    if (outcome.NeedsAgreement)
                    {
                        Toast("Accept the Workshop agreement in Steam, or nobody else can see it");
                        Workshop.Open("https://steamcommunity.com/sharedfiles/workshoplegalagreement");
                    }
                });
            }, "primary");
        }

        // What the mod holds, read off its files and its manifest.
        ModHolds Holds() => ModHolds.Of(_project.Folder, _project.Manifest);

        // The preview: a 512 square of wood grain in 8 pixel cells, with the figure as it faces now drawn on it when there is one.
        string PreviewPicture()
        {
            const int s = 512;
            const int cell = 8;
            var plate = new Texture2D(s, s, TextureFormat.RGBA32, false);
            var pixels = new Color32[s * s];
            // The fixed seed gives the same grain on every preview.
            var rng = new System.Random(7);
            var grains = new Color32[(s / cell) * (s / cell)];
            for (var i = 0; i < grains.Length; i++)
            {
                double roll = rng.NextDouble();
                // About 30% of cells get the darkest shade, 15% the lightest, and the rest the
                // middle one.
                grains[i] = roll < 0.3 ? new Color32(86, 70, 51, 255) : roll > 0.85 ? new Color32(99, 82, 61, 255) : new Color32(92, 76, 56, 255);
            }

            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = grains[i / s / cell * (s / cell) + i % s / cell];

            // With no figure for the current facing, the preview is plain grain.
            var figure = _figures.TryGetValue(_preview.Facing, out var forward) ? forward : null;
            if (figure != null)
            {
                // Shown at a whole-number size that fits, centred, a little above the bottom edge.
                var sprite = Sprite.Create(figure, new Rect(0, 0, figure.width, figure.height), Vector2.zero, 100f);
                var art = ModKit.Pixels(sprite);
                // The sprite is only a wrapper for reading the pixels and is destroyed straight
                // away. The pixel copy is destroyed after drawing.
                UnityEngine.Object.Destroy(sprite);
                // The scale is the largest whole number that keeps the figure within 80% of the
                // plate, and never less than 1. For example, a 32 by 48 figure gives min(409.6 /
                // 32, 409.6 / 48) = min(12.8, 8.53), so a scale of 8 and a drawn size of 256 by
                // 384.
                int scale = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(s * 0.8f / art.width, s * 0.8f / art.height)));
                int left = (s - art.width * scale) / 2;
                int bottom = Mathf.RoundToInt(s * 0.12f);
                var art32 = art.GetPixels32();
                for (var y = 0; y < art.height * scale; y++)
                    for (var x = 0; x < art.width * scale; x++)
                    {
                        var pixel = art32[y / scale * art.width + x / scale];
                        if (pixel.a == 0)
                            continue;
                        // Texture rows count up from the bottom edge, so bottom + y lifts the
                        // figure round(512 * 0.12) = 61 rows clear of the bottom. With the
                        // 256-wide example above, left is (512 - 256) / 2 = 128.
                        int at = (bottom + y) * s + left + x;
                        float a = pixel.a / 255f;
                        var back = pixels[at];
                        // This blends the figure pixel over the opaque grain by its alpha and
                        // truncates each channel to a byte. The result is always fully opaque, so
                        // the PNG has no see-through pixels.
                        pixels[at] = new Color32((byte)(pixel.r * a + back.r * (1 - a)), (byte)(pixel.g * a + back.g * (1 - a)), (byte)(pixel.b * a + back.b * (1 - a)), 255);
                    }

                UnityEngine.Object.Destroy(art);
            }

            plate.SetPixels32(pixels);
            plate.Apply(false);
            // There is one file per mod id in the temporary cache, overwritten on each publish.
            string path = Path.Combine(Application.temporaryCachePath, "workshop_" + _project.Id + ".png");
            File.WriteAllBytes(path, plate.EncodeToPNG());
            UnityEngine.Object.Destroy(plate);
            return path;
        }

        public static bool IsOpen => _open != null;

        public static void Open()
        {
            // Only one bench exists at a time. _open is set in Awake and cleared in OnDestroy.
            if (_open != null)
                return;

            var bench = new GameObject("Mod bench");
            // Unity runs Awake on this object only when it is made active. Keeping it inactive
            // until the UIDocument has its panel settings means Awake finds the root element ready
            // to build on.
            bench.SetActive(false);
            var doc = bench.AddComponent<UIDocument>();
            doc.panelSettings = BenchLook.Panel();
            bench.AddComponent<ModBench>();
            bench.SetActive(true);
        }

        public static void Leave()
        {
            if (_open != null)
                Destroy(_open.gameObject);
        }

        void Awake()
        {
            _open = this;
            var things = new GameObject("Bench things");
            // Objects parented under _holder stay inactive, and they are destroyed together with
            // the bench.
            things.SetActive(false);
            things.transform.SetParent(transform, false);
            _holder = things.transform;
            _doc = GetComponent<UIDocument>();
            _root = _doc.rootVisualElement;
            BenchLook.Dress(_root);
            BenchTip.Hook(_root);
            Build();
            // Straight back into the mod that was open last time, so that tuning a weapon is reopening and not digging out the folder.
            string last = PlayerPrefs.GetString(LastMod, "");
            // A remembered folder whose mod.json is gone falls back to the start page. An empty
            // string is skipped by the length check.
            if (last.Length > 0 && File.Exists(Path.Combine(last, "mod.json")))
                OpenProject(last);
            else
                StartPage();
        }

        void OnDestroy()
        {
            // This is cleared only when it still points at this bench, so another instance's
            // reference is left alone.
            if (_open == this)
                _open = null;
            if (_project != null)
                _project.Dispose();
            foreach (var texture in _figures.Values)
                if (texture != null)
                    Destroy(texture);
            // Without the ContainsValue check, a shown figure that is also in _figures would be
            // destroyed twice.
            if (_shownFigure != null && !_figures.ContainsValue(_shownFigure))
                Destroy(_shownFigure); // the one still standing, when not a pose's
            if (_bodyGuide != null)
                Destroy(_bodyGuide);
            if (_guide != null)
                Destroy(_guide);
            foreach (var thumb in _thumbs.Values)
                if (thumb != null)
                    Destroy(thumb);
            foreach (var t in _cardThumbs)
                if (t != null)
                    Destroy(t);
            if (_modThumbPic != null)
                Destroy(_modThumbPic);
            // The panel settings were made by BenchLook.Panel() when the bench opened, so they are
            // destroyed with it.
            if (_doc != null && _doc.panelSettings != null)
                Destroy(_doc.panelSettings);
        }

        // Closing asks about unsaved changes first; Esc does the same.
        public void Close()
        {
            if (_project != null && _project.Unsaved)
                Ask("Close the bench?", "What is not saved is lost.", "Close without saving", Gone, "Save and close", () =>
                {
                    Save();
                    Gone();
                });
            else
                Gone();
        }

        // Closing leaves the game showing what the bench was left on, so go back to whatever the mods say: a mod switched off is off.
        void Gone()
        {
            // The game reloads only when the switch was used and no mode is running. _gameStale is
            // cleared either way.
            if (_gameStale && !Modes.ModeFlow.Running)
                Mods.Reload();
            _gameStale = false;
            Destroy(gameObject);
        }

        // The switch shows whether the game loads the open mod; it is hidden while no mod is open.
        void OnSwitch()
        {
            // Before Build has made the switch there is nothing to update.
            if (_switch == null)
                return;
            _switch.style.display = _project != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (_project == null)
                return;
            bool on = Mods.IsOn(_project.Id);
            _switch.EnableInClassList("on", on);
            _switchText.text = on ? "On in the game" : "Off in the game";
        }

        void Build()
        {
            // Top row: the title, what the file is called and everything about the mod as a whole.
            var top = BenchLook.Box("b-head");
            var brand = BenchLook.Box("b-brand");
            brand.Add(new Icon("anvil", 18f));
            top.Add(brand);
            top.Add(BenchLook.Strong("Mod bench", "b-appname"));
            // The mod's own name; clicking it goes to the start page, to open another mod or make a new one.
            var mod = BenchLook.Btn(null, () => StartPage(), null, "ghost");
            _modTitle = BenchLook.Text("", "dim");
            mod.Add(_modTitle);
            mod.Add(new Icon("chev", 16f));
            mod.tooltip = "Open another mod, or make a new one";
            mod.RemoveFromClassList("icon");
            top.Add(mod);
            top.Add(ModThumbButton());
            top.Add(BenchLook.Box("sp"));
            _state = BenchLook.Text("", "b-state");
            top.Add(_state);
            // The mod's own switch: whether a session loads it at all. Clicking it switches that and leaves the rest alone.
            _switch = BenchLook.Box("b-switch");
            _switch.tooltip = "Whether the game loads this mod - in the Test Map, in loadouts, online";
            _switch.Add(BenchLook.Box("b-switch-dot"));
            _switchText = BenchLook.Text("");
            _switch.Add(_switchText);
            _switch.RegisterCallback<ClickEvent>(_ =>
            {
                if (_project == null)
                    return;
                // Marking the game stale makes closing the bench reload the mods, so the switch
                // takes effect then.
                Mods.Switch(_project.Id, !Mods.IsOn(_project.Id), false);
                _gameStale = true;
                OnSwitch();
            });
            top.Add(_switch);
            var grp = BenchLook.Box("b-grp");
            var folder = BenchLook.Btn("Folder", OpenFolder, "folder", "ghost");
            folder.tooltip = "Open the mod's folder";
            grp.Add(folder);
            var workshop = BenchLook.Btn("Workshop", PublishSheet, "upload", "ghost");
            workshop.tooltip = "Publish this mod on the Steam Workshop, or update it there";
            grp.Add(workshop);
            var tryIt = BenchLook.Btn("Try in the Test Map", TryIt, "play", "");
            tryIt.tooltip = "Saves, then plays the Test Map with this in hand or on - every weapon and piece of the mods on waits in the field besides";
            grp.Add(tryIt);
            var save = BenchLook.Btn("Save", Save, "save", "primary");
            save.tooltip = "Write the mod to its folder (Ctrl+S); the game takes it in when the bench closes";
            grp.Add(save);
            top.Add(grp);
            top.Add(DocsButton());
            top.Add(SettingsButton());
            var closeGrp = BenchLook.Box("b-grp");
            var close = BenchLook.Btn(null, Close, "x", "ghost");
            close.tooltip = "Close (Esc)";
            closeGrp.Add(close);
            top.Add(closeGrp);
            _root.Add(top);

            // The rail, the list of what is there, the canvas and its palette, and the preview.
            _main = BenchLook.Box("b-main");
            _rail = Rail();
            _main.Add(_rail);
            _list = BenchLook.Box("b-list");
            _main.Add(_list);
            _center = Center();
            _main.Add(_center);

            _side = BenchLook.Box("b-side");
            _preview = new BenchPreview();
            _preview.Faced += _ => ShowFigure();
            _preview.OutfitAsked += PickOutfit;
            _side.Add(_preview);
            var insp = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            insp.AddToClassList("b-scroll");
            _inspector = insp;
            _side.Add(insp);
            _main.Add(_side);
            _root.Add(_main);

            // What the bench shows instead of the canvases when no mod is open.
            _start = BenchLook.Box("b-start");
            _start.style.display = DisplayStyle.None;
            _root.Add(_start);

            // The bottom line: the pixel under the cursor, the canvas's size and maybe a warning.
            var foot = BenchLook.Box("b-foot");
            _footPixel = BenchLook.Text("", "mono");
            _footSize = BenchLook.Text("", "mono");
            _footZoom = BenchLook.Text("", "mono");
            _footProblems = BenchLook.Text("", "b-problems");
            foot.Add(_footPixel);
            foot.Add(_footSize);
            foot.Add(_footZoom);
            foot.Add(_footProblems);
            foot.Add(BenchLook.Box("sp"));
            var fkeys = BenchLook.Text("B pencil · E eraser · G fill (Shift: every one of a colour) · I pick · L line · R box · S select · H shade · D dither · [ ] brush · M mirror · O base under · F fit · Ctrl+C X V · Alt-click picks · right-click rubs out · middle or Space drags", "b-keys");
            fkeys.tooltip = fkeys.text;
            foot.Add(fkeys);
            _root.Add(foot);
            _preview.Outfit(OutfitName(_outfit));
            ApplySettings();
        }

        /// <summary>A tool's button on the rail; kept in _tools under its tool, so the one in use can be lit.</summary>
        void RailTool(VisualElement rail, PixelCanvas.Tool tool, string icon, string tip)
        {
            VisualElement b = BenchLook.Box("b-tool");
            b.Add(new Icon(icon, 16f));
            b.tooltip = tip;
            b.RegisterCallback<ClickEvent>(_ => SetTool(tool));
            _tools[tool] = b;
            rail.Add(b);
        }

        /// <summary>A switch or a step on the rail; it is handed back so it can be lit.</summary>
        VisualElement RailButton(VisualElement rail, string icon, string tip, Action click)
        {
            VisualElement b = BenchLook.Box("b-tool");
            b.Add(new Icon(icon, 16f));
            b.tooltip = tip;
            b.RegisterCallback<ClickEvent>(_ => click());
            rail.Add(b);
            return b;
        }

        // The rail: the tools, what a mouse button does on the canvas, and the switches for what is shown with it.
        VisualElement Rail()
        {
            var rail = BenchLook.Box("b-rail");
            RailTool(rail, PixelCanvas.Tool.Pen, "pen", "Pencil (B)");
            RailTool(rail, PixelCanvas.Tool.Erase, "eraser", "Eraser (E) - right-click rubs out with any tool");
            RailTool(rail, PixelCanvas.Tool.Fill, "fill", "Fill (G) - keeps inside the cell it starts in");
            RailTool(rail, PixelCanvas.Tool.Pick, "pick", "Pick a colour (I) - or Alt-click with any tool");
            RailTool(rail, PixelCanvas.Tool.Line, "line", "Line (L)");
            RailTool(rail, PixelCanvas.Tool.Box, "box", "Box (R)");
            RailTool(rail, PixelCanvas.Tool.Select, "select", "Select (S) - drag inside it to move it, with Alt a copy · Ctrl+C, X, V · Delete rubs it out · Esc lets it go");
            RailTool(rail, PixelCanvas.Tool.Shade, "shade", "Shade (H) - a step darker along the colour's ramp; right button lighter");
            RailTool(rail, PixelCanvas.Tool.Dither, "dither", "Dither (D) - every other pixel, as a chequer");
            RailTool(rail, PixelCanvas.Tool.Ref, "move", "Move an image laid over the picture - drag it, a corner to size it, the knob above it to turn it (Shift: steps of 15°)");

            rail.Add(BenchLook.Box("b-rail-gap"));
            _mirrorTool = RailButton(rail, "mirror", "Draw both halves at once (M)", () => SetMirror(!_canvas.Mirror));
            _gridTool = RailButton(rail, "grid", "Grid", () => SetGrid(!_grid));
            // The grid and the body guide start shown, so their buttons start lit to match.
            _gridTool.AddToClassList("on");
            _guideTool = RailButton(rail, "guide", "The bare body under the sheet", () =>
            {
                _bare = !_bare;
                ShowFigure();
            });
            _guideTool.AddToClassList("on");
            _onionTool = RailButton(rail, "onion", "The base's own picture faintly under this one (O)", ToggleOnion);

            rail.Add(BenchLook.Box("b-rail-gap"));
            RailTool(rail, PixelCanvas.Tool.Grip, "grip", "Where the hand holds it");
            RailTool(rail, PixelCanvas.Tool.OffGrip, "offgrip", "Where the other hand holds it");
            RailTool(rail, PixelCanvas.Tool.Edge, "edge", "Where a blow lands - drag along the blade");

            rail.Add(BenchLook.Box("sp"));
            RailButton(rail, "undo", "Undo (Ctrl+Z)", () => _canvas.Undo());
            RailButton(rail, "redo", "Redo (Ctrl+Y)", () => _canvas.Redo());
            return rail;
        }

        // The canvas in its own column, with the layers beside it and the colours under it.
        VisualElement Center()
        {
            var center = BenchLook.Box("b-center");

            _canvasBar = BenchLook.Box("b-canvasbar");
            center.Add(_canvasBar);

            _canvas = new PixelCanvas();
            _canvas.Painted += () =>
            {
                if (_entry != null)
                    _project.Drawn(PictureFile());

                // The figure follows the paint a moment later, not on every pixel.
                if (_paintAt < 0)
                    _paintAt = Time.unscaledTime + 0.09f;

                ClearFigures();
                State();
            };
            _canvas.StrokeDone += Palette;
            _canvas.Picked += c => Ink(c);
            _canvas.Moved += Foot;
            _canvas.Pointed += Pointed;
            var canvasRow = BenchLook.Box("b-canvasrow");
            canvasRow.Add(_canvas);
            canvasRow.Add(LayersPanel());
            center.Add(canvasRow);

            _colours = BenchLook.Box("b-colours");
            center.Add(_colours);
            // The canvas must exist before this, because SetTool writes the tool to it.
            SetTool(PixelCanvas.Tool.Pen);
            return center;
        }

        void Update()
        {
            // Playing pulls the game on top, and a tool left here would draw over the mod being tested.
            if (Modes.ModeFlow.Running)
            {
                Destroy(gameObject);
                return;
            }

            Keys();
            AutosaveTick();
            float now = Time.unscaledTime;
            if (_rebuildAt >= 0 && now >= _rebuildAt)
            {
                _rebuildAt = -1;
                Rebuild();
            }

            // The figure is shown again a moment after the paint.
            if (_paintAt >= 0 && now >= _paintAt)
            {
                _paintAt = -1;
                ShowFigure();
            }

            if (_preview.Turning && now >= _turnAt)
            {
                // Each facing is held 0.9 s, then the preview turns to the next one.
                _turnAt = now + 0.9f; // the next facing a little under every second
                _preview.Face(_preview.Facing + 1);
            }

            // Files changed in the mod's folder by something else are taken in, unless the bench holds unsaved changes to them.
            if (_project != null)
            {
                bool taken = false;
                foreach (var file in _project.ChangedOnDisk(0.75f))
                    if (!GraphOnDisk(file))
                        if (file.Equals("thumb.png", StringComparison.OrdinalIgnoreCase))
                            ThumbShown();
                        else if (ModSounds.IsSound(file))
                        {
                            // A sound file is never reread here. It is only announced when the
                            // open mod uses it.
                            if (UsesSound(file))
                            {
                                Toast(file + " changed on disk: taken in");
                                taken = true;
                            }
                        }
                        else if (!_project.IsUnsaved(file) && _project.Reread(file))
                        {
                            taken = true;
                            if (file.Equals("mod.json", StringComparison.OrdinalIgnoreCase))
                            {
                                // The name and the list may have changed with it, and the inspector would show the old ones.
                                Toast("mod.json changed on disk: taken in");
                                List();
                                Select(null, true);
                            }
                            else if (file.Equals(PictureFile(), StringComparison.OrdinalIgnoreCase))
                            {
                                Toast(file + " changed on disk: taken in");
                                ShowPicture(true);
                            }
                        }

                // Everything taken in this frame leads to a single rebuild.
                if (taken)
                    Rebuild();
            }
        }

        void Keys()
        {
            // A shortcut must not swap the tool out from under someone typing.
            var focused = _root.focusController?.focusedElement;
            // A focused element inside a text field also counts as typing, not only the field
            // itself.
            if (focused is TextField || focused is VisualElement v && v.GetFirstAncestorOfType<TextField>() != null)
                return;

            bool ctrl = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);
            // Docs and graph shortcuts are checked before the bench's own keys and win when they
            // handle the key.
            if (DocsKeys(ctrl))
                return;

            if (GraphKeys(ctrl))
                return;

            if (BenchKeys.Down("bench.back"))
            {
                // Back closes the topmost thing first: a popup, then a sheet, then the selection.
                // The bench closes only when Deselect reports it had nothing to let go.
                var sheet = _root.Q(null, "b-pop") ?? _root.Q(null, "b-veil");
                if (sheet != null)
                    sheet.RemoveFromHierarchy();
                else if (!_canvas.Deselect())
                    Close();
                return;
            }

            if (_root.Q(null, "b-veil") != null || _root.Q(null, "b-pop") != null) // not while something is asking
                return;

            // Only the first matching shortcut acts in a frame, because each branch returns.
            if (BenchKeys.Down("bench.copy"))
            {
                _canvas.Copy();
                return;
            }

            if (BenchKeys.Down("bench.cut"))
            {
                _canvas.Cut();
                return;
            }

            if (BenchKeys.Down("bench.paste"))
            {
                if (_canvas.Paste())
                    SetTool(PixelCanvas.Tool.Select); // what was pasted is still there, ready to be lifted again
                return;
            }

            if (BenchKeys.Down("bench.all"))
            {
                _canvas.SelectAll();
                SetTool(PixelCanvas.Tool.Select);
                return;
            }

            if (BenchKeys.Down("pixel.deselect"))
            {
                _canvas.Deselect();
                return;
            }

            if (BenchKeys.Down("bench.delete"))
            {
                _canvas.RubOut();
                return;
            }

            if (BenchKeys.Down("bench.save"))
            {
                Save();
                return;
            }

            if (BenchKeys.Down("bench.undo"))
            {
                _canvas.Undo();
                return;
            }

            if (BenchKeys.Down("bench.redo"))
            {
                _canvas.Redo();
                return;
            }

            if (BenchKeys.Down("pixel.pen"))
            {
                SetTool(PixelCanvas.Tool.Pen);
                return;
            }

            if (BenchKeys.Down("pixel.erase"))
            {
                SetTool(PixelCanvas.Tool.Erase);
                return;
            }

            if (BenchKeys.Down("pixel.fill"))
            {
                SetTool(PixelCanvas.Tool.Fill);
                return;
            }

            if (BenchKeys.Down("pixel.pick"))
            {
                SetTool(PixelCanvas.Tool.Pick);
                return;
            }

            if (BenchKeys.Down("pixel.line"))
            {
                SetTool(PixelCanvas.Tool.Line);
                return;
            }

            if (BenchKeys.Down("pixel.box"))
            {
                SetTool(PixelCanvas.Tool.Box);
                return;
            }

            if (BenchKeys.Down("pixel.mirror"))
            {
                SetMirror(!_canvas.Mirror);
                return;
            }

            if (BenchKeys.Down("bench.fit"))
            {
                _canvas.Fit();
                return;
            }

            if (BenchKeys.Down("pixel.select"))
            {
                SetTool(PixelCanvas.Tool.Select);
                return;
            }

            if (BenchKeys.Down("pixel.shade"))
            {
                SetTool(PixelCanvas.Tool.Shade);
                return;
            }

            if (BenchKeys.Down("pixel.dither"))
            {
                SetTool(PixelCanvas.Tool.Dither);
                return;
            }

            // The onion key does nothing when the canvas has no base picture.
            if (BenchKeys.Down("pixel.onion") && _canvas.HasOnion)
            {
                ToggleOnion();
                return;
            }

            if (BenchKeys.Down("pixel.brushDown"))
            {
                // Brush clamps the size to 1 to 3, so pressing past either end leaves the size
                // where it is.
                Brush(_canvas.Size - 1);
                return;
            }

            if (BenchKeys.Down("pixel.brushUp"))
            {
                Brush(_canvas.Size + 1);
                return;
            }

            if (BenchKeys.Down("bench.zoomIn"))
            {
                _canvas.ZoomBy(1);
                return;
            }

            if (BenchKeys.Down("bench.zoomOut"))
                _canvas.ZoomBy(-1);
        }

        // The hand and edge marks are only for a weapon's own picture.
        void SetTool(PixelCanvas.Tool tool)
        {
            // Grip, off-grip and edge are refused without an entry, on anything but a weapon, or
            // while OnShot holds. The current tool then stays as it was.
            if (tool is (PixelCanvas.Tool.Grip or PixelCanvas.Tool.OffGrip or PixelCanvas.Tool.Edge) && (_entry == null || !_weapon || OnShot))
                return;

            _canvas.Current = tool;
            foreach (var pair in _tools)
                pair.Value.EnableInClassList("on", pair.Key == tool);
            // The canvas redraws its marks after the tool, brush or mirror changes.
            _canvas.Marks();
        }

        // O: the base's own picture faintly under this one.
        void ToggleOnion()
        {
            _canvas.ShowOnion = !_canvas.ShowOnion;
            _onionTool.EnableInClassList("on", _canvas.ShowOnion);
        }

        // [ and ]: the brush size, from one pixel to three.
        void Brush(int size)
        {
            _canvas.Size = Mathf.Clamp(size, 1, 3);
            _canvas.Marks();
            Palette(); // the readout beside the colours shows the size
        }

        /// <summary>The grid over the picture, shown or not; its rail button lit to match.</summary>
        bool _grid => _canvas.Grid;

        void SetGrid(bool on)
        {
            _canvas.Grid = on;
            _gridTool.EnableInClassList("on", on);
        }

        /// <summary>The bare body under the sheet: the canvas's guide, its rail button lit while shown.</summary>
        bool _bare
        {
            get => _canvas.ShowGuide;
            set
            {
                _canvas.ShowGuide = value;
                _guideTool?.EnableInClassList("on", value);
            }
        }

        void SetMirror(bool on)
        {
            _canvas.Mirror = on;
            _mirrorTool.EnableInClassList("on", on);
            _canvas.Marks();
        }
    }
}
