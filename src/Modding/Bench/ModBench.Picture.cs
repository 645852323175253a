/*
 * Runs the picture side of the mod bench. It pushes bench settings into the static knobs of the
 * flow graph and the pixel canvas. It builds the canvas bar for the open entry and shows the
 * chosen picture with its facing cells, guide, onion skin and weapon marks. Tools and buttons edit
 * the entry's JSON in `_entry` and then call `_project.Changed()` followed by `Rebuild`,
 * `ShowPicture`, `Inspector` and `State`, so the built object, the preview figures and the panels
 * follow each edit. Figures are cached per facing in `_figures`, while `_shownFigure` keeps the
 * one on screen alive across cache clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UI.Pixel;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        /// <summary>
        /// Syncs every setting to where it is used; it can run many times, but it hooks the
        /// settings' `Changed` event only once.
        /// </summary>
        void ApplySettings()
        {
            // Without this flag each call would add another handler, and one change would reach
            // `_open` once per call.
            if (!_settingsHooked)
            {
                _settingsHooked = true;
                BenchSettings.Current.Changed += id => _open?.SettingChanged(id);
            }
            // The static flow-graph knobs are set before the canvas check, so they apply even
            // while no pixel canvas exists.
            Knobs(Settings);
            ApplyLook();
            if (_canvas != null)
            {
                _canvas.Grid = Settings.Bool("pixel.grid");
                _canvas.OnionOpacity = Settings.Float("pixel.onion");
                Brush(Settings.Int("pixel.brush"));
            }
        }

        /// <summary>The pixel settings's look, onto the flow's too.</summary>
        public static void Knobs(BenchSettings s)
        {
            // Only the exact text "curved" turns curves on; any other value, null included, gives
            // straight wires.
            Flow.FlowLook.Curved = s.Text("graph.wires") == "curved";
            Flow.FlowLook.DataWidth = s.Int("graph.wireWidth");
            Flow.FlowLook.Corners = s.Int("graph.corners");
            // A missing colour set falls back to "bench".
            Flow.FlowLook.Set = s.Text("colours.set") ?? "bench";
            Flow.Router.Lane = s.Int("graph.lanes");
            Flow.NodeLayout.Compact = s.Bool("graph.compact");
            Flow.NodeLayout.MarkSize = s.Int("graph.pinSize");
            Flow.GraphCanvas.GridOn = s.Bool("graph.grid");
            Flow.GraphCanvas.GridGap = s.Int("graph.gridSize");
            Flow.GraphCanvas.SnapOn = s.Bool("graph.snap");
            Flow.GraphCanvas.GuidesOn = s.Bool("graph.guides");
            Flow.GraphCanvas.ZoomSpeed = s.Float("graph.zoomSpeed");
            // The setting is kept as a percentage, so 40 becomes a zoom threshold of 0.4.
            Flow.GraphCanvas.Simple = s.Int("graph.simpleBelow") / 100f;
            // One setting drives both canvases through the chained assignment; the same holds for
            // middle-button and space panning below, while right-button panning is set on the
            // graph only.
            Flow.GraphCanvas.WheelInverted = PixelCanvas.WheelInverted = s.Text("editor.wheel") == "inverted";
            Flow.GraphCanvas.PanMiddle = PixelCanvas.PanMiddle = s.Bool("editor.panMiddle");
            Flow.GraphCanvas.PanRight = s.Bool("editor.panRight");
            Flow.GraphCanvas.PanSpace = PixelCanvas.PanSpace = s.Bool("editor.panSpace");
            Flow.Help.OnHover = s.Bool("graph.help");
            Flow.PaletteView.Opens = s.Text("graph.paletteOpens") ?? "book";
            Flow.Palette.GameCode = s.Bool("graph.gameCode");
            Debugging.GraphDebugger.WireValues = s.Bool("graph.wireValues");
        }

        /// <summary>
        /// Read through on every use, so a replaced `BenchSettings.Current` is picked up at once.
        /// </summary>
        static BenchSettings Settings => BenchSettings.Current;

        /// <summary>
        /// A group box holding one icon-only ghost button that opens the settings.
        /// </summary>
        VisualElement SettingsButton()
        {
            var grp = BenchLook.Box("b-grp");
            var b = BenchLook.Btn(null, OpenSettings, null, "ghost");
            b.Add(new Flow.FlowIcon("gear", 16f));
            b.tooltip = "Settings";
            grp.Add(b);
            return grp;
        }

        /// <summary>
        /// Shows the picture for the current entry and `_slot`; `keepView` goes to the canvas so
        /// zoom and pan can survive a redraw such as after `Grow`.
        /// </summary>
        void ShowPicture(bool keepView)
        {
            // The bar is rebuilt first so its tabs and buttons match the slot being shown.
            CanvasBar();
            var file = PictureFile();
            var picture = _project?.Picture(file);
            if (picture == null)
            {
                // With no picture the canvas is emptied and the guide and onion buttons hidden,
                // but layers, palette and footer still refresh so they do not show the previous
                // picture.
                _canvas.Show(null, null, false, null);
                _guideTool.style.display = DisplayStyle.None;
                _onionTool.style.display = DisplayStyle.None;
                Layers();
                Palette();
                Foot();
                return;
            }
            _canvas.Show(picture, null, keepView, _project.Doc(file));
            Layers();
            // Facing cells and the guide come from the armour base's sprites, so weapons skip
            // them.
            if (!_weapon)
            {
                _canvas.SetCells(Cells(picture.height));
                _canvas.SetGuide(GuideFor(picture.width, picture.height, _canvas.Cells));
            }
            _guideTool.style.display = _canvas.HasGuide ? DisplayStyle.Flex : DisplayStyle.None;
            var onion = Onion(out var onionAt);
            // The onion is only set when `Onion` returns one; `onionAt` comes back through the out
            // parameter.
            if (onion is object) _canvas.SetOnion(onion, onionAt);
            _onionTool.style.display = _canvas.HasOnion ? DisplayStyle.Flex : DisplayStyle.None;
            // The onion button's "on" class mirrors whether the canvas is currently showing the
            // onion.
            _onionTool.EnableInClassList("on", _canvas.ShowOnion);
            Marks();
            Palette();
            Foot();
        }

        /// <summary>Where each facing of the shown slot lies on its sheet, counted from the top.</summary>
        IEnumerable<(RectInt, string)> Cells(int height)
        {
            // Yields nothing when the entry has no base prefab, and only the slot equal to `_slot`
            // is read.
            var prefab = BasePrefab();
            if (prefab == null) yield break;
            foreach (var (slot, flipper) in ModArmour.Slots(prefab))
            {
                if (slot != _slot) continue;
                var facings = new (Sprite, string)[]
                {
                    (flipper.down, "front"), (flipper.right, "right"), (flipper.left, "left"), (flipper.up, "back")
                };
                foreach (var (sprite, facing) in facings)
                {
                    if (sprite == null) continue;
                    var r = sprite.rect;
                    // Sprite rects count y from the bottom, so y is flipped: on a 64-high sheet a
                    // rect at y 32 with height 32 has yMax 64 and becomes a cell at y 0. Facings
                    // come in the order front, right, left, back, and null sprites are skipped.
                    yield return (new RectInt(Mathf.RoundToInt(r.x), height - Mathf.RoundToInt(r.yMax),
                        Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height)), facing);
                }
            }
        }

        GameObject BasePrefab()
        {
            // The base name prefers "changes" over "base"; with no entry, or neither key, no
            // lookup is made.
            var baseName = _entry == null ? null : BaseOf(_entry);
            return baseName == null ? null : Mods.OriginalOf(baseName);
        }

        static string BaseOf(JObject e) => e.Value<string>("changes") ?? e.Value<string>("base");

        /// <summary>
        /// The name prefers "name", then falls back to "changes".
        /// </summary>
        static string NameOf(JObject e) => e.Value<string>("name") ?? e.Value<string>("changes");

        /// <summary>
        /// True when the entry changes an existing thing rather than naming a new one; `TryIt` uses
        /// it to choose how to name the entry.
        /// </summary>
        bool Changing => _entry?.Value<string>("changes") != null;

        /// <summary>
        /// Set only at the end of a successful `Save`; `TryIt` reads it to stop when saving failed.
        /// </summary>
        bool _saved;

        void Marks()
        {
            // Marks are only for weapons with an open entry.
            if (!_weapon || _entry == null) return;
            if (OnShot)
            {
                // On the shot picture the grip, off-grip and edge marks are cleared, since they
                // belong to the gun.
                _canvas.Grip = _canvas.Off = null;
                _canvas.Edge = null;
                _canvas.Marks();
                return;
            }
            _canvas.Grip = ModRead.Pixel(_entry, "grip");
            _canvas.Off = ModRead.Pixel(_entry, "offGrip");
            _canvas.Edge = ModRead.Line(_entry, "edge");
            var width = _entry["edgeWidth"];
            // Any non-numeric or missing "edgeWidth", for example a string, falls back to 12.
            _canvas.EdgeWidth = width != null && (width.Type == JTokenType.Integer || width.Type == JTokenType.Float)
                ? (float)width : 12f;
            _canvas.Marks();
        }

        void Pointed(PixelCanvas.Tool tool, Vector2Int a, Vector2Int b)
        {
            // Writes the point a pointer tool picked into the entry as [x, y] arrays.
            if (_entry == null) return;
            switch (tool)
            {
                case PixelCanvas.Tool.Grip:
                    _entry["grip"] = new JArray(a.x, a.y);
                    break;
                case PixelCanvas.Tool.OffGrip:
                    _entry["offGrip"] = new JArray(a.x, a.y);
                    break;
                case PixelCanvas.Tool.Edge:
                    // A zero-length edge is dropped before anything is marked changed.
                    if (a == b) return;
                    _entry["edge"] = new JArray(new JArray(a.x, a.y), new JArray(b.x, b.y));
                    break;
            }
            // Any other tool still reaches here and marks the project changed.
            _project.Changed();
            Marks();
            // `Later` only stamps `_rebuildAt` 0.15 seconds ahead instead of rebuilding now;
            // `Marks` has already redrawn the marks at once.
            Later();
            Inspector();
            State();
        }

        void CanvasBar()
        {
            // The bar is rebuilt from scratch each time, and stays empty with no entry.
            _canvasBar.Clear();
            if (_entry == null) return;

            var prefab = _weapon ? null : BasePrefab();
            if (prefab is object)
            {
                var tabs = BenchLook.Box("b-tabs");
                foreach (var (slot, _) in ModArmour.Slots(prefab))
                {
                    var tab = BenchLook.Box("b-tab");
                    // Armour gets one tab per slot of the base prefab; the "picture" slot is
                    // labelled as the main sheet.
                    tab.EnableInClassList("on", slot == _slot);
                    tab.Add(BenchLook.Text(slot == "picture" ? "Main sheet" : slot));
                    tab.RegisterCallback<ClickEvent>(_ =>
                    {
                        _slot = slot;
                        // The view is not kept because another sheet has other cells and size.
                        ShowPicture(false);
                    });
                    tabs.Add(tab);
                }
                _canvasBar.Add(tabs);
            }
            else if (_weapon && ShotEntry != null)
            {
                var tabs = BenchLook.Box("b-tabs");
                foreach (var (slot, label) in new[] { ("picture", "Gun"), (ShotSlot, "Shot") })
                {
                    var tab = BenchLook.Box("b-tab");
                    // The Shot tab is lit while on the shot, the Gun tab otherwise.
                    tab.EnableInClassList("on", slot == ShotSlot ? OnShot : !OnShot);
                    tab.Add(BenchLook.Text(label));
                    tab.RegisterCallback<ClickEvent>(_ =>
                    {
                        _slot = slot;
                        // `Rails` runs before the picture is shown again whenever a weapon tab is
                        // picked.
                        Rails();
                        ShowPicture(false);
                    });
                    tabs.Add(tab);
                }
                _canvasBar.Add(tabs);
            }
            else
            {
                _canvasBar.Add(BenchLook.Text(PictureFile() ?? "No picture", "dim", "mono"));
            }

            // A spacer box pushes the following buttons to the far side.
            _canvasBar.Add(BenchLook.Box("sp"));
            var file = PictureFile();
            // With no picture file yet, only a draw button is offered, and the return keeps the
            // editing buttons out.
            if (file == null)
            {
                if (OnShot) _canvasBar.Add(BenchLook.Btn("Draw a picture of its own", DrawShot, "pen", ""));
                else _canvasBar.Add(BenchLook.Btn("Draw over the base's", DrawOverBase, "pen", ""));
                return;
            }

            if (_weapon && !OnShot)
            {
                // `Grow` takes left, top, right, bottom: taller adds 8 rows at the top, wider adds
                // 4 columns on each side, so a 32 by 48 gun becomes 40 by 48.
                var taller = BenchLook.Btn(null, () => Grow(0, 8, 0, 0), "grow", "sm ghost");
                taller.tooltip = "8 pixels more at the top, for a longer blade";
                var wider = BenchLook.Btn(null, () => Grow(4, 0, 4, 0), "trim", "sm ghost");
                wider.tooltip = "4 pixels more on each side";
                var trim = BenchLook.Btn(null, Trim, "box", "sm ghost");
                trim.tooltip = "Cut away the empty edge round it";
                _canvasBar.Add(taller);
                _canvasBar.Add(wider);
                _canvasBar.Add(trim);
            }

            var flip = BenchLook.Btn(null, _canvas.Flip, "mirror", "sm ghost");
            flip.tooltip = "Flip the selection, else the cell under the pointer, else the picture, left to right";
            _canvasBar.Add(flip);
            var outline = BenchLook.Btn(null, _canvas.Outline, "outline", "sm ghost");
            outline.tooltip = "Draw a line of the colour round what is drawn - in the selection, else the cell under the pointer";
            _canvasBar.Add(outline);
            if (!_weapon)
            {
                // Declared first so the lambda can capture the button and anchor the menu under
                // it.
                Button copy = null;
                copy = BenchLook.Btn("Copy a facing", () => CopyFacing(copy), "copy", "sm ghost");
                copy.tooltip = "One facing drawn over another the same size: left over right turned round, front over back";
                _canvasBar.Add(copy);
            }
            _canvasBar.Add(BenchLook.Tip(BenchLook.Btn(null, () => _canvas.ZoomBy(-1, null), "minus", "sm ghost"), "Zoom out (-)"));
            _canvasBar.Add(BenchLook.Tip(BenchLook.Btn(null, () => _canvas.ZoomBy(1, null), "plus", "sm ghost"), "Zoom in (+)"));
            var fit = BenchLook.Btn("Fit", _canvas.Fit, null, "sm ghost");
            fit.tooltip = "The whole picture in view (F)";
            _canvasBar.Add(fit);
            // The file name is captured when the bar is built.
            var outside = BenchLook.Btn("Edit outside", () => EditOutside(file), "open", "sm");
            outside.tooltip = "Saves it and opens it in your painting program; saving there brings it back here";
            _canvasBar.Add(outside);
        }

        void CopyFacing(VisualElement under)
        {
            // Builds every ordered pair of distinct cells with the same size, so each matching
            // pair is offered in both directions; four equal cells give 12 choices.
            var pairs = new List<(RectInt source, RectInt target, bool turn, string label)>();
            var cells = _canvas.Cells;
            for (int c = 0; c < cells.Count; c++)
            {
                for (int d = 0; d < cells.Count; d++)
                {
                    if (c == d || cells[c].Item1.size != cells[d].Item1.size) continue;
                    var fromName = cells[c].Item2;
                    var toName = cells[d].Item2;
                    // A left-to-right or right-to-left copy is mirrored; every other pair is
                    // copied as it stands.
                    var turn = fromName.Contains("left") && toName.Contains("right")
                               || fromName.Contains("right") && toName.Contains("left");
                    pairs.Add((cells[c].Item1, cells[d].Item1, turn,
                        fromName + "  →  " + toName + (turn ? ", turned round" : "")));
                }
            }
            if (pairs.Count == 0)
            {
                Toast("No two facings here are the same size");
                return;
            }
            BenchMenu.Show(_root, under, pairs.ConvertAll(p => p.label), -1, i =>
            {
                var (source, target, turn, label) = pairs[i];
                // The label is toasted only when `CopyCell` reports the copy was made.
                if (_canvas.CopyCell(source, target, turn)) Toast(label);
            });
        }

        void DrawOverBase()
        {
            var prefab = BasePrefab();
            // Seeds the entry's picture from the base's own texture, so nothing happens without a
            // base prefab.
            if (prefab == null) return;
            var pictures = new Dictionary<string, Texture2D>();
            ModKit.Start(prefab, BaseOf(_entry), pictures, out JObject _);
            var name = NameOf(_entry);
            var baseName = BaseOf(_entry);
            // The main sheet and weapons use "base.png"; other slots use "base.slot.png".
            var wanted = _weapon || _slot == "picture" ? baseName + ".png" : baseName + "." + _slot + ".png";
            foreach (var pair in pictures)
            {
                if (pair.Key != wanted)
                {
                    // Every texture the kit made but not wanted is destroyed.
                    Destroy(pair.Value);
                    continue;
                }
                // The base name prefix is swapped for the entry's name: base "Helm", name
                // "MyHelm", file "Helm.head.png" gives "MyHelm.head.png".
                var file = name + pair.Key.Substring(baseName.Length);
                pair.Value.name = Path.GetFileNameWithoutExtension(file);
                _project.Replace(file, pair.Value);
                if (_weapon || _slot == "picture")
                {
                    _entry["picture"] = file;
                }
                else
                {
                    var pictureSet = _entry["pictures"] as JObject;
                    // A missing or non-object "pictures" value is replaced by a new object.
                    if (pictureSet == null) _entry["pictures"] = pictureSet = new JObject();
                    pictureSet[_slot] = file;
                }
            }
            // The refresh runs even when no picture matched `wanted`.
            _project.Changed();
            Rebuild();
            ShowPicture(false);
            Inspector();
            List();
            State();
        }

        /// <summary>
        /// The picture made larger (or, with negative numbers, smaller) on each side, the
        /// marks on it moved along so they stay on what they marked.
        /// </summary>
        void Grow(int left, int top, int right, int bottom)
        {
            void Shift(JToken t)
            {
                // A mark is moved only when it is a two-item array whose first item is numeric.
                if (t is JArray xy && xy.Count == 2
                    && (xy[0].Type == JTokenType.Integer || xy[0].Type == JTokenType.Float))
                {
                    // Marks count y from the top, so they move by `left` and `top`; a grip at [5,
                    // 10] after `Grow(0, 8, 0, 0)` ends at [5, 18]. The casts truncate, so 3.7
                    // becomes 3.
                    xy[0] = (int)(float)xy[0] + left;
                    xy[1] = (int)(float)xy[1] + top;
                }
            }

            var old = _canvas.Picture;
            if (old == null) return;
            int w = old.width + left + right;
            int h = old.height + top + bottom;
            // Sizes outside 1 to 512 on either axis leave everything unchanged.
            if (w > 512 || h > 512 || w < 1 || h < 1) return;

            var grown = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = old.name
            };
            // New pixels start as all-zero `Color32`, which is fully transparent.
            var pixels = new Color32[w * h];
            var oldPixels = old.GetPixels32();
            for (int y = 0; y < old.height; y++)
            {
                // Texture rows start at the bottom, so old pixels move up by `bottom` and right by
                // `left`; pixels falling outside the new size are dropped, which is how negative
                // numbers crop.
                int ny = y + bottom;
                if (ny < 0 || ny >= h) continue;
                for (int x = 0; x < old.width; x++)
                {
                    int nx = x + left;
                    if (nx >= 0 && nx < w) pixels[ny * w + nx] = oldPixels[y * old.width + x];
                }
            }
            grown.SetPixels32(pixels);
            grown.Apply(false);

            var doc = _project.Doc(PictureFile());
            // The layered document is grown only while its size still matches the old picture.
            if (doc != null && doc.W == old.width && doc.H == old.height) doc.Grow(left, top, right, bottom);
            _project.Replace(PictureFile(), grown);

            Shift(_entry["grip"]);
            Shift(_entry["offGrip"]);
            if (_entry["edge"] is JArray edge && edge.Count == 2)
            {
                Shift(edge[0]);
                Shift(edge[1]);
            }
            _project.Changed();
            Rebuild();
            // The view is kept, so the picture does not jump after resizing.
            ShowPicture(true);
            Inspector();
            State();
        }

        void Trim()
        {
            var picture = _canvas.Picture;
            if (picture == null) return;
            var used = ModPictures.Opaque(picture);
            // A zero width means nothing opaque, and there is nothing to trim.
            if (used.width == 0) return;
            // Each side shrinks by its empty margin: a 32 by 32 picture with opaque area x 4 to 28
            // and y 2 to 30 gives `Grow(-4, -2, -4, -2)` and ends 24 by 28.
            Grow(-used.x, -(picture.height - used.yMax), -(picture.width - used.xMax), -used.y);
        }

        void EditOutside(string file)
        {
            // Saving first makes the file on disk match the canvas before the painting program
            // opens it; nothing opens if the file is not there.
            Save();
            var path = Path.Combine(_project.Folder, file);
            if (File.Exists(path)) Application.OpenURL("file:///" + path.Replace('\\', '/'));
        }

        void Later() => _rebuildAt = Time.unscaledTime + 0.15f;

        void Rebuild()
        {
            // Any old built object is destroyed before a new one is made.
            if (_built != null)
            {
                Destroy(_built);
                _built = null;
            }
            // Problems are cleared first, so with no project or entry the list stays empty and
            // `TryIt` is not blocked.
            _problems.Clear();
            if (_project != null && _entry != null)
            {
                var shell = _project.Shell();
                _built = Mods.MakeLoose(shell, _entry, _weapon, _holder, _problems);
                // The shell's own problems are added after those from building the entry.
                _problems.AddRange(shell.Problems);
            }
            // Every cached figure is dropped since each one was painted from the old built object.
            ClearFigures();
            _paintAt = Time.unscaledTime;
            Foot();
            Problems();
            ShowShot();
            PointsShown();
            Stats();
            HeatShown();
        }

        void ClearFigures()
        {
            // The figure on screen is spared because the preview still shows it; `ShowFigure`
            // destroys it once it is replaced.
            foreach (var figure in _figures.Values)
                if (figure != null && figure != _shownFigure) Destroy(figure);
            _figures.Clear();
        }

        void ShowFigure()
        {
            var facing = _preview.Facing;
            // A missing or destroyed cached figure is painted again; if painting fails nothing is
            // shown or cached.
            if (!_figures.TryGetValue(facing, out var figure) || figure == null)
            {
                figure = Figure(Dirs[facing]);
                if (figure == null) return;
                _figures[facing] = figure;
            }
            var was = _shownFigure;
            _shownFigure = figure;
            // A built weapon is shown at 120, anything else at 24.
            _preview.Show(figure, _weapon && _built != null ? 120f : 24f);
            // The previous figure is destroyed only when it was replaced and is no longer in the
            // cache, which covers those spared by `ClearFigures`.
            if (was != null && was != figure && !_figures.ContainsValue(was)) Destroy(was);
        }

        Texture2D Figure(Core.Enums.Dir facing) => FigurePaint(facing)?.Make();

        PixelPaint FigurePaint(Core.Enums.Dir facing)
        {
            // A built armour piece may make the figure wear another outfit: `Taking` returns one
            // at 0 or above, and a negative value keeps `_outfit`.
            var piece = !_weapon && _built != null ? _built.GetComponentInChildren<Player.ArmorPiece>(true) : null;
            var outfit = _outfit;
            if (piece != null)
            {
                var taking = ModOutfit.Taking(piece, outfit);
                if (taking >= 0) outfit = taking;
            }
            _preview.Outfit(OutfitName(outfit));
            // With a piece, the outfit's pieces under it are worn plus the built object; without
            // one, the whole outfit is worn.
            var worn = piece != null ? ModOutfit.Under(piece, outfit) : new List<GameObject>(ModOutfit.Pieces(outfit));
            if (piece != null) worn.Add(_built);
            if (_built != null)
            {
                foreach (var r in _built.GetComponentsInChildren<SpriteRenderer>(true))
                    PixelUI.Forget(r.sprite);
            }
            if (_built != null)
            {
                foreach (var flipper in _built.GetComponentsInChildren<Player.DirectionFlipper>(true))
                {
                    PixelUI.Forget(flipper.down);
                    PixelUI.Forget(flipper.left);
                    PixelUI.Forget(flipper.right);
                    PixelUI.Forget(flipper.up);
                }
            }
            try
            {
                return Modes.Brawl.Mannequin.Figure(worn, _weapon ? _built : null, facing, null);
            }
            catch (Exception e)
            {
                // A painting failure is logged and gives null, which `ShowFigure` treats as
                // nothing to show.
                Debug.LogWarning("[Bench] the figure could not be painted: " + e.Message);
                return null;
            }
        }

        static int Harnesses => ModOutfit.Harnesses;
        static string OutfitName(int i) => ModOutfit.Name(i);

        void PickOutfit()
        {
            var names = new List<string>();
            // Names run from 0 to `Harnesses` inclusive, so a count of 3 lists four outfits.
            for (int i = 0; i <= Harnesses; i++) names.Add(OutfitName(i));
            BenchMenu.Show(_root, _preview.Q(null, "b-chip"), names, _outfit, i =>
            {
                _outfit = i;
                _preview.Outfit(OutfitName(i));
                // The cache is cleared because every facing depends on the outfit.
                ClearFigures();
                ShowFigure();
            });
        }

        /// <summary>
        /// Everything the bench has - graphs, brains and the project - put down on disk.
        /// </summary>
        void Save()
        {
            if (_project == null) return;
            // Reset first so that an exception anywhere below leaves `_saved` false.
            _saved = false;
            try
            {
                // Graphs and brains are written before the project itself.
                SaveGraphs();
                SaveBrains();
                _project.Save();
                _saved = true;
                // The game's loaded copy is now behind the disk until `TryIt` succeeds.
                _gameStale = true;
                Toast("Saved");
            }
            catch (Exception e) { Toast("Not saved: " + e.Message); }
            State();
            List();
        }

        /// <summary>
        /// The project's folder, for pointing a person at it: a text editor to change the mod
        /// in directly, or the folder to keep it in.
        /// </summary>
        void OpenFolder()
        {
            if (_project != null) Reveal(_project.Folder);
        }

        static void Reveal(string folder)
        {
            // Making the folder first ensures there is something to open; an existing folder is
            // left as it is.
            Directory.CreateDirectory(folder);
            Application.OpenURL("file:///" + folder.Replace('\\', '/'));
        }

        /// <summary>
        /// Saves the mod and asks the game to take it up, with the open entry to try; if the
        /// game takes it, the bench goes away, and if not, the reason is shown.
        /// </summary>
        void TryIt()
        {
            if (_project == null) { Toast("Open a mod to try"); return; }
            // An open entry with problems blocks trying; with no entry the problem list is not
            // checked.
            if (_entry != null && _problems.Count > 0)
            {
                Toast("Put its problems right first");
                return;
            }
            // Underscore-prefixed folders are refused here before anything is saved.
            if (Path.GetFileName(_project.Folder).StartsWith("_"))
            {
                Toast("This mod is left out: its folder's name starts with _");
                return;
            }

            Save();
            if (!_saved) return;
            // No entry gives null; a changing entry uses its name or what it changes; a new one is
            // qualified by the project id, so "mymod" and "Axe" give "mymod.Axe".
            var entryName = _entry == null ? null : Changing ? NameOf(_entry)
                                                              : _project.Id + "." + _entry.Value<string>("name");
            // The name is passed as the weapon argument for weapons and as the other argument
            // otherwise.
            var problem = BenchTry.Run(_project.Id, _weapon ? entryName : null, _weapon ? null : entryName);
            if (problem != null)
            {
                Toast(problem);
                // On failure the reason is toasted and `OnSwitch` runs; on success the bench
                // destroys its own game object.
                OnSwitch();
                return;
            }
            _gameStale = false;
            Destroy(gameObject);
        }
    }
}
