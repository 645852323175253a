using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Bench
{
    /// <summary>
    /// One paintable layer.  Layers stack in order, bottom first, and come
    /// out of the compositor that way.
    /// </summary>
    public sealed class PixelLayer
    {
        public string Name;
        public Color32[] Px;
        public bool Hidden;

        /// <summary>
        /// How strongly this layer is seen.  The pixels stay put: dial it
        /// down and back up again, and nothing you drew changes.
        /// </summary>
        public float Opacity = 1f;
    }

    /// <summary>
    /// A picture laid on top of the sheet, positioned and scaled to taste, and
    /// sitting outside the layers.  Kept beside the sheet on Save, and put
    /// back as it stands on Load.
    ///
    /// <see cref="Flip"/> mirrors it left to right.
    ///
    /// <see cref="Under"/> records whether the picture belongs behind the
    /// model; it is saved and loaded with the rest of the reference.
    /// </summary>
    public sealed class PixelRef
    {
        public string Name;

        /// <summary>Where the picture lives on disk: the copy kept beside the
        /// sheet, or the original file when no copy could be made.</summary>
        public string File;

        /// <summary>
        /// The image itself.  Rebuilt from <see cref="File"/> when a session
        /// is loaded.
        /// </summary>
        public Texture2D Picture;

        /// <summary>The point on the sheet it is centred on, in pixels.</summary>
        public Vector2 At;

        /// <summary>How big it stands, as a multiplier on its own size; one
        /// is the picture at the size it was drawn.</summary>
        public float Scale = 1f;

        /// <summary>Rotation in degrees.</summary>
        public float Turn;

        /// <summary>How strongly it is seen while you paint.  Half is the
        /// default.  Not used by <see cref="PixelDoc.Stamp"/>, which goes by
        /// the picture's own transparency.</summary>
        public float Opacity = 0.5f;

        public bool Under;

        public bool Hidden;

        public bool Flip;

        /// <summary>The picture's size on the sheet, scale included.</summary>
        public Vector2 Size => Picture == null ? Vector2.zero
            : new Vector2(Picture.width, Picture.height) * Scale;
    }

    /// <summary>
    /// One skin being painted: its size, its layers, its references, and the
    /// sheet file that holds them beside the picture.
    /// </summary>
    public sealed class PixelDoc
    {
        public int W;
        public int H;

        /// <summary>The layers, bottom first.</summary>
        public readonly List<PixelLayer> Layers = new List<PixelLayer>();
        public int Active;

        /// <summary>
        /// Active is clamped so a stale index still picks a layer. At least one layer must exist,
        /// or the index is out of range.
        /// </summary>
        public PixelLayer Layer => Layers[Mathf.Clamp(Active, 0, Layers.Count - 1)];

        /// <summary>True while the session is one plain picture, which is the
        /// case with nothing in it to keep alongside the sheet.</summary>
        public bool Plain => Refs.Count == 0 && Layers.Count == 1
            && !Layers[0].Hidden && Layers[0].Opacity >= 0.999f;

        public readonly List<PixelRef> Refs = new List<PixelRef>();

        public bool Unsaved;

        /// <summary>Start over from a picture.</summary>
        public void Reset(Color32[] px, int w, int h)
        {
            W = w;
            H = h;
            Layers.Clear();
            // The array is taken as the layer's pixels, not copied, so later writes by the caller
            // show in the layer. References and Unsaved are left as they were.
            Layers.Add(new PixelLayer { Name = "Layer 1", Px = px });
            Active = 0;
        }

        /// <summary>An unused name for a new layer, because two rows in the
        /// list that are both "Layer 2" is how someone deletes the one they
        /// were painting.</summary>
        public string NewName()
        {
            // Starting at Count + 1 and counting up always ends. Count names cannot fill Count + 1
            // candidates.
            for (int n = Layers.Count + 1; ; n++)
            {
                string candidate = "Layer " + n;
                if (!Layers.Exists(l => l.Name == candidate))
                    return candidate;
            }
        }

        /// <summary>The layers matted together, bottom first, hidden ones
        /// left out.</summary>
        public void Flatten(Color32[] into)
        {
            bool first = true;
            foreach (var l in Layers)
            {
                int opacity = l.Hidden
                    ? 0 : Mathf.RoundToInt(Mathf.Clamp01(l.Opacity) * 255f);
                if (opacity == 0) continue;
                var px = l.Px;
                if (first)
                {
                    first = false;
                    if (opacity == 255)
                    {
                        // Every visible layer must hold at least into.Length pixels. Both this
                        // copy and the loops below read that far.
                        Array.Copy(px, into, into.Length);
                        continue;
                    }
                    for (int i = 0; i < into.Length; i++)
                    {
                        var c = px[i];
                        c.a = (byte)((c.a * opacity + 127) / 255);
                        // A pixel whose alpha rounds to zero is stored as all zero, not as an
                        // invisible colour.
                        into[i] = c.a == 0 ? default : c;
                    }
                    continue;
                }
                for (int i = 0; i < into.Length; i++)
                {
                    var top = px[i];
                    // The layer opacity scales each pixel's alpha with rounding. Alpha 200 at
                    // opacity 128 gives (25600 + 127) / 255 = 100.
                    int aTop = (top.a * opacity + 127) / 255;
                    if (aTop == 0) continue;
                    var bot = into[i];
                    if (aTop == 255 || bot.a == 0)
                    {
                        // Opaque over anything, or over nothing: the source
                        // rule holds without any mixing at all.
                        top.a = (byte)aTop;
                        into[i] = top;
                        continue;
                    }
                    // This is the "over" rule on straight, unpremultiplied colour. The bottom
                    // keeps only the share the top leaves uncovered. With aTop 128 over an opaque
                    // bottom, aBot = 255 * 127 / 255 = 127, so the total is 255 and the colours
                    // mix about half and half.
                    int aBot = bot.a * (255 - aTop) / 255;
                    int total = aTop + aBot;   // > 0 here
                    into[i] = new Color32(
                        (byte)((top.r * aTop + bot.r * aBot) / total),
                        (byte)((top.g * aTop + bot.g * aBot) / total),
                        (byte)((top.b * aTop + bot.b * aBot) / total),
                        (byte)total);
                }
            }
            // With no visible layer, the result is a fully clear canvas.
            if (first) Array.Clear(into, 0, into.Length);
        }

        /// <summary>
        /// The reference's pixels in the sheet's own space, scaled up and
        /// down and turned about their centre.  A canvas pixel is kept, fully
        /// opaque, where at least half of it is covered by the picture.
        /// </summary>
        public Color32[] Stamp(PixelRef r)
        {
            var into = new Color32[W * H];
            var img = r.Picture;
            var src = img.GetPixels32();
            int w = img.width, h = img.height;
            // The angle is negated because each canvas point is carried back into the picture,
            // which undoes the turn rather than applying it.
            float a = -r.Turn * Mathf.Deg2Rad;
            float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            // How finely each canvas pixel is sampled follows the scale: at
            // half size there are two of the picture's pixels to a canvas
            // one, so each canvas pixel is sampled on a grid, capped at six
            // by six.
            int res = Mathf.Clamp(
                Mathf.CeilToInt(1f / Mathf.Max(r.Scale, 0.0001f)), 1, 6);
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float rr = 0f, gg = 0f, bb = 0f, cover = 0f;
                for (int sy = 0; sy < res; sy++)
                for (int sx = 0; sx < res; sx++)
                {
                    // Samples sit at the centres of a res by res grid inside the pixel. At res 2
                    // the offsets are 0.25 and 0.75.
                    float dx = x + (sx + 0.5f) / res - r.At.x;
                    float dy = y + (sy + 0.5f) / res - r.At.y;
                    float px = (dx * cos - dy * sin) / r.Scale;
                    float py = (dx * sin + dy * cos) / r.Scale;
                    // Mirroring comes after the turn, so the flip is about the picture's own
                    // vertical axis, whatever the rotation.
                    if (r.Flip) px = -px;
                    // The picture is centred on At, so half its width and height move the origin
                    // to its corner.
                    int sx0 = Mathf.FloorToInt(px + w * 0.5f);
                    int sy0 = Mathf.FloorToInt(py + h * 0.5f);
                    if (sx0 < 0 || sy0 < 0 || sx0 >= w || sy0 >= h) continue;
                    var c = src[(h - 1 - sy0) * w + sx0];
                    float aa = c.a / 255f;
                    rr += c.r * aa; gg += c.g * aa; bb += c.b * aa; cover += aa;
                }
                // Coverage is the summed alpha of the samples. At res 2, two fully opaque hits out
                // of four give 2 / 4 = 0.5, which is kept. Passing this test means cover > 0, so
                // the divisions below are safe.
                if (cover / (res * res) < 0.5f) continue;
                into[(H - 1 - y) * W + x] = new Color32(
                    (byte)Mathf.RoundToInt(rr / cover),
                    (byte)Mathf.RoundToInt(gg / cover),
                    (byte)Mathf.RoundToInt(bb / cover), 255);
            }
            return into;
        }

        /// <summary>True when the layers, matted together, come out as the
        /// given picture; pixels that are fully clear in both count as the
        /// same.</summary>
        public bool Matches(Color32[] picture, int w, int h)
        {
            // The sizes are checked before flattening because Flatten indexes every layer up to
            // the picture's length. Hidden layers are checked too.
            if (w != W || h != H || Layers.Count == 0
                || picture.Length != w * h) return false;
            foreach (var l in Layers)
                if (l.Px == null || l.Px.Length != picture.Length) return false;
            var flat = new Color32[picture.Length];
            Flatten(flat);
            for (int i = 0; i < flat.Length; i++)
            {
                var a = flat[i];
                var b = picture[i];
                // Fully clear pixels compare equal whatever colour they carry. Flatten stores them
                // as zero, while a loaded picture may not.
                if (a.a == 0 && b.a == 0) continue;
                if (a.r != b.r || a.g != b.g || a.b != b.b || a.a != b.a) return false;
            }
            return true;
        }

        /// <summary>
        /// Give the canvas more paper on each side (or take some away with a
        /// negative amount), every layer grown and shifted the same way so
        /// nothing that was drawn has moved.  What was there does not scale;
        /// whatever falls outside a shrunk canvas is lost.
        /// </summary>
        public void Grow(int left, int top, int right, int bottom)
        {
            int w = W + left + right, h = H + top + bottom;
            // A canvas that would shrink to nothing is left exactly as it was, and Unsaved is not
            // set.
            if (w < 1 || h < 1) return;
            foreach (var l in Layers)
            {
                var grown = new Color32[w * h];
                for (int y = 0; y < H; y++)
                {
                    // Rows are stored bottom first, so paper added at the bottom shifts the old
                    // rows up by that count. A negative amount drops the rows that fall below
                    // zero.
                    int ty = y + bottom;
                    if (ty < 0 || ty >= h) continue;
                    for (int x = 0; x < W; x++)
                    {
                        int tx = x + left;
                        if (tx < 0 || tx >= w) continue;
                        grown[ty * w + tx] = l.Px[y * W + x];
                    }
                }
                l.Px = grown;
            }
            // The references are positioned in the canvas's own coordinates,
            // so they are shifted by the same amount to stay over what they
            // were placed on.
            foreach (var r in Refs) r.At += new Vector2(left, top);
            W = w; H = h;
            Unsaved = true;
        }

        /// <summary>Take a picture as a reference.  The file is copied into
        /// <paramref name="keepIn"/> under a name not yet taken, so the
        /// session does not go blank the day the original moves.</summary>
        public PixelRef AddRef(string path, string keepIn)
        {
            var img = ReadImage(path);
            if (img == null) return null;
            string stem = Path.GetFileNameWithoutExtension(path);
            string kept = path;
            try
            {
                Directory.CreateDirectory(keepIn);
                kept = Path.Combine(keepIn,
                    stem + Path.GetExtension(path).ToLowerInvariant());
                int n = 2;
                while (File.Exists(kept))
                {
                    // Clashing copies get a number, as in "stem-2" and "stem-3". The extension is
                    // kept in lower case.
                    kept = Path.Combine(keepIn,
                        stem + "-" + (n++) + Path.GetExtension(path).ToLowerInvariant());
                }
                File.Copy(path, kept);
            }
            catch (Exception)
            {
                // The copy is a convenience: without it the reference points
                // at the original file.
                kept = path;
            }
            var r = new PixelRef
            {
                Name = stem,
                File = kept,
                Picture = img,
                // Centred where it belongs, at whatever scale puts it
                // inside the canvas rather than down as big as its pixels.
                At = new Vector2(W * 0.5f, H * 0.5f),
                Scale = Mathf.Min(
                    (float)W / img.width, (float)H / img.height),
            };
            Refs.Add(r);
            Unsaved = true;
            return r;
        }

        static Texture2D ReadImage(string path)
        {
            try
            {
                // The 2 by 2 size is replaced by LoadImage. Keeping the texture readable is what
                // lets Stamp and Load call GetPixels32 on it.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    name = System.IO.Path.GetFileName(path),
                };
                if (t.LoadImage(File.ReadAllBytes(path), markNonReadable: false))
                    return t;
                UnityEngine.Object.Destroy(t);
            }
            catch (Exception)
            {
            }
            return null;
        }
        // -- The sheet beside the file ------------------------------------

        static string Sheet(string work, string file)
            => Path.Combine(work, file.Replace('\\', '/') + ".json");

        /// <summary>
        /// Save the session.  A session made of a picture and nothing else
        /// writes nothing, and a sheet left over from an earlier save is
        /// deleted instead.
        /// </summary>
        public void Save(string work, string file)
        {
            string sheet = Sheet(work, file);
            string dir = Path.GetDirectoryName(sheet);
            string stem = Path.GetFileName(file);
            // Flagged until the whole session is on disk, since the old
            // layer files are gone from here on.
            Unsaved = true;

            // Old layer files go first, so none beyond this session's layers
            // are left behind.
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, stem + ".L*.png"))
                    File.Delete(f);

            if (Plain)
            {
                if (File.Exists(sheet)) File.Delete(sheet);
                Unsaved = false;
                return;
            }

            Directory.CreateDirectory(dir);
            var list = new JArray();
            // One texture is reused for every layer, since all layers share the canvas size.
            var tex0 = new Texture2D(W, H, TextureFormat.RGBA32, false);
            for (int i = 0; i < Layers.Count; i++)
            {
                var l = Layers[i];
                // Layer files are named by position, so a reordered stack is written under new
                // names. The deletion above removes the old ones.
                string lf = stem + ".L" + i + ".png";
                tex0.SetPixels32(l.Px);
                File.WriteAllBytes(Path.Combine(dir, lf), tex0.EncodeToPNG());
                list.Add(new JObject
                {
                    ["name"] = l.Name,
                    ["hidden"] = l.Hidden,
                    ["opacity"] = l.Opacity,
                    ["file"] = lf,
                });
            }
            UnityEngine.Object.Destroy(tex0);

            var refs = new JArray();
            foreach (var r in Refs)
            {
                refs.Add(new JObject
                {
                    ["name"] = r.Name,
                    ["file"] = r.File,
                    ["x"] = r.At.x,
                    ["y"] = r.At.y,
                    ["scale"] = r.Scale,
                    ["turn"] = r.Turn,
                    ["opacity"] = r.Opacity,
                    ["under"] = r.Under,
                    ["hidden"] = r.Hidden,
                    ["flip"] = r.Flip,
                });
            }

            var root = new JObject
            {
                ["w"] = W,
                ["h"] = H,
                ["active"] = Active,
                ["layers"] = list,
                ["refs"] = refs,
            };
            File.WriteAllText(sheet, root.ToString(Newtonsoft.Json.Formatting.Indented));
            Unsaved = false;
        }

        /// <summary>
        /// Load the session, or an empty one if there is no sheet for this
        /// file.  If any layer image is missing or does not match the canvas
        /// the sheet describes, the layers are dropped entirely rather than
        /// used in part.
        /// </summary>
        public static PixelDoc Load(string work, string file)
        {
            var doc = new PixelDoc();
            string sheet = Sheet(work, file);
            if (!File.Exists(sheet)) return doc;
            try
            {
                var root = JObject.Parse(File.ReadAllText(sheet));
                string dir = Path.GetDirectoryName(sheet);
                doc.W = (int)root["w"];
                doc.H = (int)root["h"];
                foreach (var item in root["layers"] as JArray ?? new JArray())
                {
                    var tex = ReadImage(Path.Combine(dir, (string)item["file"]));
                    if (tex == null || tex.width != doc.W || tex.height != doc.H)
                    {
                        if (tex != null) UnityEngine.Object.Destroy(tex);
                        // Any missing or wrongly sized layer empties the whole stack. References
                        // are still loaded after it, and W and H keep the sheet's values.
                        doc.Layers.Clear();
                        break;
                    }
                    doc.Layers.Add(new PixelLayer
                    {
                        Name = (string)item["name"] ?? "Layer",
                        Px = tex.GetPixels32(),
                        Hidden = (bool?)item["hidden"] ?? false,
                        Opacity = (float?)item["opacity"] ?? 1f,
                    });
                    UnityEngine.Object.Destroy(tex);
                }
                doc.Active = Mathf.Clamp((int?)root["active"] ?? 0,
                    0, Mathf.Max(0, doc.Layers.Count - 1));
                foreach (var item in root["refs"] as JArray ?? new JArray())
                {
                    string path = (string)item["file"];
                    var img = path == null ? null : ReadImage(path);
                    if (img == null) continue;
                    doc.Refs.Add(new PixelRef
                    {
                        Name = (string)item["name"] ?? Path.GetFileNameWithoutExtension(path),
                        File = path,
                        Picture = img,
                        At = new Vector2(
                            (float?)item["x"] ?? 0, (float?)item["y"] ?? 0),
                        Scale = Mathf.Max(0.0001f, (float?)item["scale"] ?? 1),
                        Turn = (float?)item["turn"] ?? 0,
                        Opacity = (float?)item["opacity"] ?? 0.5f,
                        Under = (bool?)item["under"] ?? false,
                        Hidden = (bool?)item["hidden"] ?? false,
                        Flip = (bool?)item["flip"] ?? false,
                    });
                }
            }
            catch (Exception)
            {
                // Layers read before the failure are dropped. References already added stay, along
                // with their textures.
                doc.Layers.Clear();
            }
            return doc;
        }

        /// <summary>
        /// Free the textures the references own, for when the session that
        /// owns the list is gone.  The layers are plain pixels and free
        /// themselves; these are engine objects and would otherwise live for
        /// as long as the process does.
        /// </summary>
        public void Dispose()
        {
            // References only are freed. The list is emptied so a second call does nothing.
            foreach (var r in Refs)
                if (r.Picture != null) UnityEngine.Object.Destroy(r.Picture);
            Refs.Clear();
        }
    }
}
