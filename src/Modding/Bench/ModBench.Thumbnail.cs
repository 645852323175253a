/*
 * Builds several parts of the mod bench UI. A cached base look texture is taken from a weapon
 * sprite, and a body figure with percentages shows how much of the head, torso, arms and legs a
 * piece covers. A thumbnail sheet composes a pixel picture from the bench figure, a seeded ground
 * and the mod's name, and writes it as thumb.png. The Workshop preview is chosen from that file or
 * a fallback. The last part is the variables sidebar of a flow graph. The sheet and the small
 * thumbnail button stay in step through the shared _thumbChanged callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Modding.Bench.Flow;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UI;
using UI.Pixel;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        #region Get
        /// <summary>
        /// Returns the texture for a weapon's sprite, cached in BaseLooks by name. It returns null
        /// when the name, the prefab, the ProceduralWeapon (searched in children, inactive ones
        /// included) or its sprite is missing. The texture is made once through ModKit.Pixels and
        /// set to point filtering so pixels stay sharp.
        /// </summary>
        private static Texture2D BaseLook(string name, GameObject prefab)
        {
            if (name == null || prefab == null) return null;
            // Unity's overloaded == makes a destroyed texture count as null, so a stale cache
            // entry is rebuilt rather than returned.
            if (BaseLooks.TryGetValue(name, out Texture2D look) && look != null) return look;
            Player.ProceduralWeapon weapon = prefab.GetComponentInChildren<Player.ProceduralWeapon>(true);
            Sprite sprite = weapon != null && weapon.weaponSprite != null ? weapon.weaponSprite.sprite : null;
            if (sprite == null) return null;
            look = ModKit.Pixels(sprite);
            look.filterMode = FilterMode.Point;
            BaseLooks[name] = look;
            return look;
        }

        /// <summary>
        /// Adds a coverage block to _statsBox: a drawn body figure beside a list of four
        /// percentages. "now" reads the built object when one exists (ours false), otherwise the
        /// prefab. "was" always reads the prefab with ours true, as the base to compare against.
        /// </summary>
        private void Coverage(GameObject prefab)
        {
            float Of(GameObject go, string field, bool ours) => Read(go, "piece", field, ours).GetValueOrDefault();

            // When nothing is built, now and was read the same source, so no outlines and no
            // "base" text appear.
            GameObject had = _built;
            float[] now = new float[]
            {
                Of(had ?? prefab, "head", had == null),
                Of(had ?? prefab, "torso", had == null),
                Of(had ?? prefab, "arms", had == null),
                Of(had ?? prefab, "legs", had == null)
            };
            float[] was = new float[] { Of(prefab, "head", true), Of(prefab, "torso", true), Of(prefab, "arms", true), Of(prefab, "legs", true) };

            VisualElement box = BenchLook.Box("row", "b-coverage");

            VisualElement figure = new VisualElement { pickingMode = PickingMode.Ignore };
            figure.AddToClassList("b-body");
            figure.generateVisualContent += (MeshGenerationContext mgc) =>
            {
                Painter2D p = mgc.painter2D;
                Rect box = figure.contentRect;
                // The body is laid out in a 100-unit-high space centred on x = 0, then scaled to
                // the element. With a height of 200, scale is 2 and the head rect (-9, 2, 18, 18)
                // becomes x = cx - 18, y = 4, 36 by 36.
                float scale = box.height / 100f;
                float cx = box.width * 0.5f;
                Color tone = new Color(0.71f, 0.64f, 0.49f);
                Rect[][] groups = new Rect[][]
                {
                    new Rect[] { new Rect(-9f, 2f, 18f, 18f) },
                    new Rect[] { new Rect(-14f, 22f, 28f, 34f) },
                    new Rect[] { new Rect(-24f, 22f, 8f, 32f), new Rect(16f, 22f, 8f, 32f) },
                    new Rect[] { new Rect(-13f, 58f, 11f, 40f), new Rect(2f, 58f, 11f, 40f) }
                };
                // Group index g matches the order of now and was: head, torso, arms, legs. Arms
                // and legs each have two rects, and both get the same fill.
                for (int g = 0; g < groups.Length; g++)
                {
                    foreach (Rect r in groups[g])
                    {
                        Rect rect = new Rect(cx + r.x * scale, r.y * scale, r.width * scale, r.height * scale);
                        p.fillColor = new Color(0.2f, 0.22f, 0.25f);
                        BoxPath(p, rect);
                        p.Fill();
                        if (now[g] > 0.001f)
                        {
                            // Opacity rises with coverage. A value of 0.4 gives alpha 0.25 + 0.75
                            // × 0.4 = 0.55. Values above 1 are clamped, so they draw at full
                            // strength.
                            p.fillColor = new Color(tone.r, tone.g, tone.b, 0.25f + 0.75f * Mathf.Clamp01(now[g]));
                            BoxPath(p, rect);
                            p.Fill();
                        }
                        // The outline marks only parts the base already covered whose current
                        // value differs from it. A tolerance of 0.001 keeps float noise from
                        // drawing it.
                        if (was[g] > 0.001f && Mathf.Abs(was[g] - now[g]) > 0.001f)
                        {
                            p.strokeColor = new Color(0.84f, 0.85f, 0.87f, 0.7f);
                            p.lineWidth = 1f;
                            BoxPath(p, rect);
                            p.Stroke();
                        }
                    }
                }
            };
            box.Add(figure);

            VisualElement parts = BenchLook.Box("grow");
            // These labels follow the same head, torso, arms, legs order, so index 1 (torso) reads
            // "Body".
            string[] names = new string[] { "Head", "Body", "Arms", "Legs" };
            for (int g = 0; g < 4; g++)
            {
                VisualElement line = BenchLook.Box("row");
                line.Add(BenchLook.Text(names[g], "dim", "b-cov-name"));
                // Rounded to a whole percent, so 0.333 shows as 33%.
                line.Add(BenchLook.Text(Mathf.RoundToInt(now[g] * 100f) + "%", "mono"));
                if (Mathf.Abs(was[g] - now[g]) > 0.001f)
                {
                    line.Add(BenchLook.Text("  base " + Mathf.RoundToInt(was[g] * 100f) + "%", "faint", "mono"));
                }
                parts.Add(line);
            }
            box.Add(parts);

            _statsBox.Add(box);
        }

        /// <summary>
        /// Traces a closed rectangle as a new path without drawing it. The caller then calls Fill
        /// or Stroke, which is why Coverage calls this again before each one.
        /// </summary>
        private static void BoxPath(Painter2D p, Rect r)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMax));
            p.LineTo(new Vector2(r.xMin, r.yMax));
            p.ClosePath();
        }
        #endregion

        #region Cover
        /// <summary>
        /// Null while no project is open. Every reader below checks for null, or goes through
        /// LoadThumb, which does.
        /// </summary>
        private string ThumbPath => _project == null ? null : Path.Combine(_project.Folder, "thumb.png");

        /// <summary>
        /// Gives null instead of throwing for a null path, a missing file or any failure inside
        /// ModPictures.Load, so callers only need to test for null.
        /// </summary>
        private static Texture2D LoadThumb(string path)
        {
            if (path == null || !File.Exists(path)) return null;
            try { return ModPictures.Load(path); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Creates the small thumbnail box and keeps it in _modThumb, which ThumbShown fills.
        /// Clicking it opens the thumbnail sheet.
        /// </summary>
        private VisualElement ModThumbButton()
        {
            _modThumb = BenchLook.Box("b-modthumb");
            _modThumb.tooltip = "The mod's thumbnail: on the Workshop and in the game's Mods page. Click to change it.";
            _modThumb.RegisterCallback<ClickEvent>(_ => ThumbSheet());
            return _modThumb;
        }

        /// <summary>
        /// Reloads the small thumbnail from thumb.png. The previous texture is destroyed first,
        /// because Unity textures are not freed by garbage collection. With no file, a picture icon
        /// stands in; with no project, the box is hidden. It then invokes _thumbChanged so an open
        /// sheet can refresh too.
        /// </summary>
        private void ThumbShown()
        {
            if (_modThumb == null) return;
            if (_modThumbPic != null) Destroy(_modThumbPic);
            _modThumbPic = LoadThumb(ThumbPath);
            _modThumb.style.display = _project == null ? DisplayStyle.None : DisplayStyle.Flex;
            _modThumb.Clear();
            if (_modThumbPic != null) _modThumb.style.backgroundImage = new StyleBackground(Background.FromTexture2D(_modThumbPic));
            else
            {
                _modThumb.style.backgroundImage = StyleKeyword.None;
                _modThumb.Add(new Icon("picture", 14f));
            }
            _thumbChanged?.Invoke();
        }

        /// <summary>
        /// Picks the file to upload as the Workshop preview. A missing thumb.png falls back to
        /// PreviewPicture(). A file over ThumbMost bytes gives null and sets problem to a message.
        /// Otherwise it returns the thumb.png path.
        /// </summary>
        private string WorkshopPreview(out string problem)
        {
            problem = null;
            string thumb = ThumbPath;
            if (thumb == null || !File.Exists(thumb)) return PreviewPicture();
            if (new FileInfo(thumb).Length > ThumbMost)
            {
                problem = "thumb.png is over 1 MB; Steam takes previews up to 1 MB.";
                return null;
            }
            return thumb;
        }

        /// <summary>A thing of the mod by its id, for the thumbnail's "Showing" menu.</summary>
        private static string Named((JObject Def, bool Thing) x) => NameOf(x.Def) ?? "?";

        /// <summary>
        /// Opens the thumbnail modal. Its choices (thing, facing, ground, named) and the unsaved
        /// draft live in locals shared by the closures below. Made composes a draft from those
        /// choices; Shown puts either the draft or the saved file in the big preview and shows or
        /// hides the buttons to match. It ends with Shown and then Made, so a draft appears at
        /// once.
        /// </summary>
        private void ThumbSheet()
        {
            if (_project == null) return;
            BenchModal m = new BenchModal(_root, "Thumbnail", 660f);

            List<(JObject Def, bool Thing)> things = new List<(JObject, bool)>();
            // Entries from List(true) come first and are flagged true, as weapons, for Select.
            foreach (JToken t in _project.List(true)) if (t is JObject j) things.Add((j, true));
            foreach (JToken t in _project.List(false)) if (t is JObject j) things.Add((j, false));
            // If no thing is the one open on the bench, FindIndex gives -1, and this falls back
            // to the first thing.
            int thing = Mathf.Max(0, things.FindIndex(x => x.Def == _entry));
            // Starts from the bench's current facing, ground style 0 (the default palette in
            // Ground) and the name drawn on.
            int facing = _preview.Facing;
            int ground = 0;
            bool named = true;

            VisualElement row = BenchLook.Box("row");
            row.style.alignItems = Align.FlexStart;
            VisualElement big = BenchLook.Box("b-thumb-big");
            row.Add(big);

            VisualElement side = BenchLook.Box("grow");
            side.style.marginLeft = 16f;
            row.Add(side);
            m.Body.Add(row);

            Label about = BenchLook.Text("", "b-hint");
            Label said = BenchLook.Text("", "b-hint");
            Button use = null;
            Button edit = null;
            Button remove = null;
            Texture2D shownPic = null;
            PixelPaint draft = null;

            // The preview texture is destroyed before being replaced, since every call makes a new
            // one through Make or LoadThumb.
            void Shown()
            {
                if (shownPic != null) Destroy(shownPic);
                shownPic = draft != null ? draft.Make() : LoadThumb(ThumbPath);
                big.Clear();
                big.style.backgroundImage = shownPic != null ? new StyleBackground(Background.FromTexture2D(shownPic)) : StyleKeyword.None;
                // Edit and Remove only act on a saved file, so they are hidden while a draft is
                // showing, even if thumb.png exists.
                bool own = draft == null && File.Exists(ThumbPath);
                if (use != null) use.style.display = draft == null ? DisplayStyle.None : DisplayStyle.Flex;
                if (edit != null) edit.style.display = own ? DisplayStyle.Flex : DisplayStyle.None;
                if (remove != null) remove.style.display = own ? DisplayStyle.Flex : DisplayStyle.None;
            }

            void Made()
            {
                // With nothing in the mod, no figure can be posed, so only the saved file, if any,
                // is shown.
                if (things.Count == 0) { draft = null; Shown(); return; }
                // The thing is selected on the bench first, so FigurePaint draws it.
                if (things[thing].Def != _entry || things[thing].Thing != _weapon) Select(things[thing].Def, things[thing].Thing);
                PixelPaint figure = FigurePaint(Dirs[facing]);
                // Passing null as the name leaves the foot band off entirely, so the figure gets
                // the full height.
                draft = ComposeThumb(figure, ground, named ? _project.Title : null);
                Shown();
                if (use != null) use.SetEnabled(things.Count > 0);
            }

            side.Add(BenchLook.Strong("Make one from the figure"));
            VisualElement gap = BenchLook.Box();
            gap.style.height = 8f;
            side.Add(gap);
            if (things.Count > 0)
            {
                Button pick = null;
                // pick is declared first so the click handler can use the button itself as the
                // menu's anchor. Choosing an entry updates the label and remakes the draft.
                pick = BenchLook.Btn(Named(things[thing]), () =>
                {
                    BenchMenu.Show(_root, pick, Array.ConvertAll(things.ToArray(), x => Named(x)), thing, i => { thing = i; pick.text = Named(things[thing]); Made(); });
                }, "chev", "sm drop");
                pick.style.width = 200f;
                side.Add(BenchLook.Prop("Showing", pick,
                    "Which of the mod's things the figure holds or wears; the bench opens it"));
                // Facing is offered only when there is a thing to pose. Ground and the name are
                // offered either way.
                side.Add(BenchLook.Prop("Facing", BenchLook.Seg(ThumbFacings, facing, v => { facing = v; Made(); })));
            }
            else side.Add(BenchLook.Text("Nothing in the mod yet", "b-hint"));
            side.Add(BenchLook.Prop("Ground", BenchLook.Seg(ThumbGrounds, ground, v => { ground = v; Made(); })));
            side.Add(BenchLook.Prop("Its name", BenchLook.Seg(new[] { "On it", "Off" }, named ? 0 : 1, v => { named = v == 0; Made(); }),
                "The mod's name written along the foot"));
            VisualElement made = BenchLook.Box("row");
            made.style.marginTop = 8f;
            made.Add(BenchLook.Tip(BenchLook.Btn("Make it", Made, "reload", "sm"), "Make one from what is chosen above, to look at before keeping it"));
            made.Add(BenchLook.Box("sp"));
            // Writes the draft as thumb.png. Success notifies listeners; failure or an exception
            // is reported through BenchLaunch.Fail. The finally block drops the draft in every
            // case, so the preview then shows whatever file is on disk.
            use = BenchLook.Btn("Use this", () =>
            {
                if (draft == null) return;
                try
                {
                    if (WriteThumb(draft, out string problem)) _thumbChanged?.Invoke(); else BenchLaunch.Fail(problem);
                }
                catch (Exception e) { BenchLaunch.Fail(e.Message); }
                finally { draft = null; Shown(); }
            }, "save", "sm primary");
            use.tooltip = "Write it as the mod's thumb.png";
            made.Add(use);
            side.Add(made);

            VisualElement line = BenchLook.Box();
            line.style.height = 1f;
            line.style.backgroundColor = new Color(0.16f, 0.18f, 0.2f);
            line.style.marginTop = 14f;
            line.style.marginBottom = 12f;
            side.Add(line);
            side.Add(BenchLook.Strong("Or your own picture"));
            side.Add(BenchLook.Text("A PNG named thumb.png in the mod's folder, square, up to 1 MB", "b-hint"));
            VisualElement own = BenchLook.Box("row");
            own.style.marginTop = 8f;
            // Builds a file URL from the folder with forward slashes so Application.OpenURL can
            // open it.
            own.Add(BenchLook.Tip(BenchLook.Btn("Folder", () => Application.OpenURL("file://" + _project.Folder.Replace("\\", "/")), "folder", "sm ghost"),
                "Open the mod's folder"));
            edit = BenchLook.Btn("Edit outside", () =>
            {
                if (File.Exists(ThumbPath)) BenchLaunch.File(ThumbPath);
            }, "open", "sm ghost");
            edit.tooltip = "Open it in your painting program; saving there brings it back here";
            own.Add(edit);
            own.Add(BenchLook.Box("sp"));
            // A failed delete is reported, but listeners are still notified and the preview
            // redrawn, so the UI shows the file's real state.
            remove = BenchLook.Btn("Remove", () =>
            {
                try { if (File.Exists(ThumbPath)) File.Delete(ThumbPath); }
                catch (Exception e) { BenchLaunch.Fail(e.Message); }
                _thumbChanged?.Invoke();
                Shown();
            }, "x", "sm ghost danger");
            remove.tooltip = "Delete thumb.png; the Workshop gets one made from the figure again";
            own.Add(remove);
            side.Add(own);

            m.Body.Add(about);
            m.Body.Add(said);
            m.Button("Close", () => { m.Close(); if (draft != null) _thumbChanged?.Invoke(); }, "primary");
            // Assigning, not adding, means this sheet's Shown replaces any earlier handler.
            // ThumbShown and the buttons above then refresh this preview.
            _thumbChanged = Shown;
            Shown();
            Made();
        }

        /// <summary>
        /// Composes a ThumbSide-square picture in layers: the ground, an oval shadow, the figure
        /// scaled by a whole factor, and the name in a band 18 pixels tall along the foot. The
        /// figure is placed in the space above the band.
        /// </summary>
        private PixelPaint ComposeThumb(PixelPaint figure, int ground, string name)
        {
            PixelPaint p = new PixelPaint(ThumbSide, ThumbSide);
            Ground(p, ground, _project?.Id ?? "");

            // text is the top row of the name band, or the full side when there is no name, which
            // gives the figure more room.
            int text = name != null ? ThumbSide - 18 : ThumbSide;
            if (figure != null)
            {
                RectInt box = Opaque(figure) ?? new RectInt();
                if (box.width > 0)
                {
                    // fit leaves 8 pixels each side, and band is the height left for the figure.
                    // For a 20 by 30 figure with fit 112 and band 96, scale = min(5, 3) = 3,
                    // giving 60 by 90.
                    int fit = ThumbSide - 16;
                    int band = text - 14;
                    // The scale is a whole number of at least 1, so pixels stay square. A figure
                    // larger than the area is not shrunk.
                    int scale = Mathf.Max(1, Mathf.Min(fit / box.width, band / box.height));
                    int w = box.width * scale;
                    int h = box.height * scale;
                    int left = (ThumbSide - w) / 2;
                    int top = 8 + (band - h) / 2;

                    // The shadow is an oval 7 rows tall and about two-thirds of the figure's
                    // width, at least 6 pixels. It is centred on the picture and on the figure's
                    // lowest scaled row, in black at alpha 70.
                    int sw = Mathf.Max(6, w * 2 / 3);
                    int sy = top + h - scale;
                    for (int dy = -3; dy <= 3; dy++)
                        for (int dx = -sw / 2; dx <= sw / 2; dx++)
                            if ((float)(dx * dx) / (sw * sw / 4) + dy * dy / 9f <= 1f)
                                p.Blend(ThumbSide / 2 + dx, sy + dy, new Color32(0, 0, 0, 70));

                    // Nearest-neighbour upscale: each output pixel maps back through division by
                    // scale into the figure's opaque box. Fully transparent pixels are skipped so
                    // the ground shows through.
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            Color32 px = figure.Px[(box.y + y / scale) * figure.W + box.x + x / scale];
                            if (px.a > 0) p.Blend(left + x, top + y, px);
                        }
                }
            }

            if (name != null)
            {
                // Ground 3 is the light paper palette. It gets no dark band, brown ink and no
                // shadow colour, so the text stays readable on light ground.
                bool paper = ground == 3;
                if (!paper)
                    for (int y = text; y < ThumbSide; y++)
                        for (int x = 0; x < ThumbSide; x++)
                            p.Blend(x, y, new Color32(12, 10, 9, 170));

                // The name is fitted to 118 pixels in the Caps font, then centred horizontally 4
                // pixels below the band's top.
                string name2 = TypedText.Fit(name, PixelArt.Caps, 118);
                int nameW = TypedText.Width(name2, PixelArt.Caps);
                Color32 ink = paper ? new Color32(58, 40, 28, 255) : new Color32(236, 222, 196, 255);
                TypedText.Draw(p, name2, PixelArt.Caps, (ThumbSide - nameW) / 2, text + 4, ink, paper ? (Color32?)null : new Color32(0, 0, 0, 200));
            }
            return p;
        }

        /// <summary>
        /// Finds the tight box around every pixel with alpha above 0, or null when the picture is
        /// fully transparent. Opaque pixels at (3, 5) and (7, 9) give x 3, y 5, width 5, height 5.
        /// </summary>
        private static RectInt? Opaque(PixelPaint p)
        {
            int x1 = p.W;
            int y1 = p.H;
            int x2 = -1;
            int y2 = -1;
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                    if (p.Px[y * p.W + x].a > 0)
                    {
                        x1 = Mathf.Min(x1, x);
                        y1 = Mathf.Min(y1, y);
                        x2 = Mathf.Max(x2, x);
                        y2 = Mathf.Max(y2, y);
                    }
            return x2 < 0 ? (RectInt?)null : new RectInt(x1, y1, x2 - x1 + 1, y2 - y1 + 1);
        }

        /// <summary>
        /// Paints a ground style: 1, 2 and 3 pick the second to fourth palettes, and 0 or any other
        /// value uses the default. It fills 2-by-2 tiles picked at random with weights of 55, 25,
        /// 15 and 5 percent, then darkens the edges.
        /// </summary>
        private static void Ground(PixelPaint p, int ground, string seed)
        {
            Color32[] shades;
            switch (ground)
            {
                case 1:
                    shades = new Color32[] { new Color32(56, 72, 38, 255), new Color32(64, 82, 43, 255), new Color32(49, 63, 34, 255), new Color32(84, 102, 52, 255) };
                    break;
                case 2:
                    shades = new Color32[] { new Color32(84, 82, 78, 255), new Color32(92, 90, 85, 255), new Color32(74, 72, 68, 255), new Color32(104, 101, 95, 255) };
                    break;
                case 3:
                    shades = new Color32[] { new Color32(214, 196, 158, 255), new Color32(206, 186, 148, 255), new Color32(220, 204, 168, 255), new Color32(194, 172, 134, 255) };
                    break;
                default:
                    shades = new Color32[] { new Color32(92, 76, 56, 255), new Color32(86, 70, 51, 255), new Color32(99, 82, 61, 255), new Color32(78, 63, 46, 255) };
                    break;
            }

            // Seeding from the project id and the ground style makes the same choices give the
            // same pattern, so remaking a draft does not reshuffle it.
            System.Random rng = new System.Random(seed.GetHashCode() ^ ground);
            for (int y = 0; y < p.H; y += 2)
                for (int x = 0; x < p.W; x += 2)
                {
                    double roll = rng.NextDouble();
                    Color32 shade = roll < 0.55 ? shades[0] : roll < 0.80 ? shades[1] : roll < 0.95 ? shades[2] : shades[3];
                    p.Fill(x, y, 2, 2, shade);
                }

            // The vignette measures distance from the centre using the width for both axes. Inside
            // about 0.67 of the half-side there is no darkening; a corner gives (2 - 0.45) / 1.2,
            // clamped to 1, so alpha 90.
            float mid = p.W / 2f;
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                {
                    float dx = (x - mid) / mid;
                    float dy = (y - mid) / mid;
                    float dark = Mathf.Clamp01((dx * dx + dy * dy - 0.45f) / 1.2f);
                    if (dark > 0f) p.Blend(x, y, new Color32(0, 0, 0, (byte)(dark * 90f)));
                }
        }

        /// <summary>
        /// Saves the picture as thumb.png at four times its size, with every pixel made fully
        /// opaque. Returns false with a message when the write fails. The temporary texture is
        /// destroyed in the finally block whatever happens.
        /// </summary>
        private bool WriteThumb(PixelPaint p, out string problem)
        {
            problem = null;
            int n = p.W * 4;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // The output side n comes from the width alone, so the picture is read as
                    // square. Each source pixel fills a 4-by-4 block.
                    Color32 c = p.Px[(y / 4) * p.W + x / 4];
                    c.a = 255;
                    // Rows are flipped because Texture2D pixel rows start at the bottom, while
                    // PixelPaint rows start at the top.
                    px[(n - 1 - y) * n + x] = c;
                }
            tex.SetPixels32(px);
            tex.Apply(false);
            try { File.WriteAllBytes(ThumbPath, tex.EncodeToPNG()); return true; }
            catch (Exception e) { problem = "It could not be written: " + e.Message; return false; }
            finally { Destroy(tex); }
        }
        #endregion

        #region Flow
        /// <summary>
        /// Builds the variables sidebar. Inside a function it lists the function's locals;
        /// otherwise it lists a lone selected event's locals if there is one, then the graph's
        /// variables. The mod section and the variables on things are added in both cases.
        /// </summary>
        private VisualElement VarsSection(GraphDoc doc)
        {
            VisualElement section = BenchLook.Box("f-vars");
            Graph g = doc.Graph;
            bool function = doc.Function != null;

            GraphNode alone = null;
            // An event's own locals are shown only when exactly one node is selected and its def
            // has the Event role.
            if (!function && doc.Selected.Nodes.Count == 1)
            {
                foreach (string id in doc.Selected.Nodes)
                {
                    GraphNode n = g.Node(id);
                    if (n != null && doc.DefOf(n)?.Role == NodeRole.Event) alone = n;
                }
            }

            if (function)
                section.Add(ScopeSection(doc, "Locals of " + (doc.Function.Title.Length > 0 ? doc.Function.Title : doc.Function.Name), VarScope.Graph, null, g.Vars.Where(v => v.Scope <= VarScope.Local)));
            else if (alone != null)
                section.Add(ScopeSection(doc, "Locals of " + NodeLayout.TitleOf(doc.DefOf(alone), alone.Node), VarScope.Local, alone.Id, g.Vars.Where(v => v.Scope == VarScope.Local && v.Owner == alone.Id)));

            if (!function)
                section.Add(ScopeSection(doc, "Graph", VarScope.Graph, null, g.Vars.Where(v => v.Scope == VarScope.Graph)));

            section.Add(ModSection(doc));

            section.Add(ScopeSection(doc, "On things", VarScope.Thing, null, g.Vars.Where(v => v.Scope == VarScope.Thing)));
            return section;
        }

        /// <summary>
        /// Builds one titled section with its rows and a "+" menu of VarKinds. A new variable takes
        /// the given scope, and an owner only for Local scope. Map variables start with Text keys
        /// and Int values. The change is made through SideEdit, then GraphSideNow rebuilds the
        /// sidebar.
        /// </summary>
        private VisualElement ScopeSection(GraphDoc doc, string title, VarScope scope, string owner, IEnumerable<GraphVar> vars)
        {
            Button add = null;
            add = BenchLook.Btn(null, () => BenchMenu.Show(_root, add, Array.ConvertAll(VarKinds, k => k.Label), -1,
                i =>
                {
                    SideEdit(doc, () =>
                    {
                        GraphVar v = doc.AddVar(VarKinds[i].Kind, NameFor(VarKinds[i].Kind));
                        v.Scope = scope;
                        v.Owner = scope == VarScope.Local ? owner : null;
                        if (v.Kind == PinKind.Map) { v.Key = "Text"; v.Type = "Int"; }
                    });
                    GraphSideNow();
                }), "plus", "sm ghost");
            add.tooltip = "New";
            VisualElement body = BenchLook.Section(title, add);

            Label mark = BenchLook.Text(NodeView.ScopeMark(scope), "f-scope-mark", "mono");
            mark.tooltip = NodeView.ScopeName(scope);
            // The scope mark goes first in the section head when Q finds one; if the head is
            // absent, the mark is not added.
            body.Q(className: "b-section-head")?.Insert(0, mark);

            bool any = false;
            // The variables are copied to a list before the rows are built, so the section shows a
            // fixed set even if the enumeration is lazy.
            foreach (GraphVar v in vars.ToList())
            {
                any = true;
                VarRow(doc, body, v);
            }
            if (!any) body.Add(BenchLook.Text("None", "b-hint"));
            return body;
        }

        /// <summary>
        /// Gives the base name a new variable of each kind is created with through doc.AddVar; any
        /// other kind is named "value".
        /// </summary>
        private static string NameFor(PinKind k)
        {
            return k switch
            {
                PinKind.Bool => "flag",
                PinKind.Int => "count",
                PinKind.Text => "words",
                PinKind.Object => "thing",
                PinKind.Vector => "spot",
                PinKind.List => "list",
                PinKind.Map => "map",
                _ => "value"
            };
        }
        #endregion
    }
}
