using System.Collections.Generic;
using Environment;
using UnityEngine;

namespace RP.Woodcutting
{
    /// <summary>
    /// One tree's pixels, kept at the size it was read at, for drawing a falling trunk as a sprite.
    /// </summary>
    public sealed partial class TreePicture
    {
        public int W, H;
        /// <summary>Where the butt is across the picture, and how far down it is
        /// (<see cref="UnderPx"/>).</summary>
        public int FootU, UnderPx;
        /// <summary>Every pixel of the picture as one image.</summary>
        public Color32[] Whole;
        /// <summary>Where the bole ends, in <see cref="Whole"/>'s rows.</summary>
        public int TrunkPx;
        /// <summary>One picture per (sheet, picked fragment, mirrored, scale step). Cleared at
        /// load; <see cref="Forget"/> releases everything.</summary>
        static readonly Dictionary<(Texture2D, int, bool, int), TreePicture> Kept = new Dictionary<(Texture2D, int, bool, int), TreePicture>();

        /// <summary>
        /// Clears the cache on entering play mode even when domain reload is off, so textures from
        /// an earlier session are not handed out.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Kept.Clear();
        public static void Forget() => Kept.Clear();

        public static TreePicture Of(ProceduralTree tree, float scale = 1)
        {
            // Headless runs, trees without a sheet and negative kinds give no picture.
            if (tree == null || tree.Kind < 0 || tree.sheet == null || Core.Headless.Active) return null;
            // Scale is kept in thousandths, 50-1000. A scale of 0.5 gives 500, anything above 1
            // reads at full size, and anything below 0.05 stays at 50.
            var step = Mathf.Clamp(Mathf.RoundToInt(scale * 1000), 50, 1000);
            var key = (tree.sheet, tree.Picked.first, tree.Mirrored, step);
            if (Kept.TryGetValue(key, out var kept)) return kept;
            // A smaller card is scaled down from the kept full-size one rather than read again.
            var built = step < 1000 ? Of(tree, 1)?.Scaled(step / 1000f) : ReadOff(tree);
            // A failed build is not cached, so a later call tries again.
            if (built != null) Kept[key] = built;
            return built;
        }

        /// <summary>One sheet rectangle's pixels, read at the given scale and sampled back to the
        /// rectangle's size by nearest pixel.</summary>
        static Color32[] ReadPiece(Texture2D sheet, bool fromCard, RectInt rect, float sx, float sy)
        {
            // The rect is scaled by sx and sy before reading. A 64-wide rect at sx 0.5 reads 32
            // columns, and each of them fills two output columns.
            var width = Mathf.Max(1, Mathf.RoundToInt(rect.width * sx));
            var height = Mathf.Max(1, Mathf.RoundToInt(rect.height * sy));
            var left = Mathf.RoundToInt(rect.x * sx);
            var bottom = Mathf.RoundToInt(rect.y * sy);
            Color32[] whole;
            if (!fromCard)
                whole = Read(sheet, left, bottom, width, height);
            else
            {
                // Read the pixels off the active render target instead of the sheet
                var rw = new Texture2D(width, height, TextureFormat.RGBA32, false);
                rw.ReadPixels(new Rect(left, bottom, width, height), 0, 0); rw.Apply(false);
                whole = rw.GetPixels32();
                Object.Destroy(rw);
            }
            // When the read already matches the rect size, the pixels are returned as read and the
            // resample is skipped.
            if (width == rect.width && height == rect.height) return whole;
            var pixels = new Color32[rect.width * rect.height];
            for (var y = 0; y < rect.height; y++)
                for (var x = 0; x < rect.width; x++)
                    pixels[y * rect.width + x] = whole[Mathf.Min(height - 1, (int)(y * sy)) * width
                                                       + Mathf.Min(width - 1, (int)(x * sx))];
            return pixels;
        }

        /// <summary>The tree's picture at full size: its pieces laid over one another in the order the
        /// tree draws them, mirrored when the tree is. Null when it has no pieces.</summary>
        static TreePicture ReadOff(ProceduralTree tree)
        {
            var picked = tree.Picked;
            if (picked.count <= 0) return null;
            // The bounds in sheet pixels about the butt; the butt itself is always inside them.
            int left = 0, right = 1, bottom = 0, top = 1;
            for (var i = 0; i < picked.count; i++)
            {
                var piece = TreeArt.Pieces[picked.first + i];
                left = Mathf.Min(left, piece.x);
                right = Mathf.Max(right, piece.x + piece.rect.width);
                bottom = Mathf.Min(bottom, piece.y);
                top = Mathf.Max(top, piece.y + piece.rect.height);
            }
            int w = right - left, h = top - bottom;
            var whole = new Color32[w * h];
            // A sheet the CPU cannot read is copied onto a render target and read off that.
            var fromCard = !tree.sheet.isReadable;
            RenderTexture card = null, was = null;
            if (fromCard)
            {
                card = RenderTexture.GetTemporary(tree.sheet.width, tree.sheet.height);
                Graphics.Blit(tree.sheet, card);
                was = RenderTexture.active;
                RenderTexture.active = card;
            }
            try
            {
                for (var i = 0; i < picked.count; i++)
                {
                    var piece = TreeArt.Pieces[picked.first + i];
                    var rect = piece.rect;
                    var pixels = ReadPiece(tree.sheet, fromCard, rect, 1f, 1f);
                    for (var y = 0; y < rect.height; y++)
                        for (var x = 0; x < rect.width; x++)
                        {
                            // Mirrored, the column at p from the butt lands at -p - 1.
                            var u = piece.x - left + x;
                            if (tree.Mirrored) u = w - 1 - u;
                            var at = (piece.y - bottom + y) * w + u;
                            whole[at] = Over(whole[at], pixels[y * rect.width + x]);
                        }
                }
            }
            finally
            {
                if (fromCard)
                {
                    RenderTexture.active = was;
                    RenderTexture.ReleaseTemporary(card);
                }
            }
            return new TreePicture
            {
                W = w, H = h,
                FootU = Mathf.Clamp(tree.Mirrored ? right : -left, 0, w - 1),
                UnderPx = -bottom,
                // The bole runs up to the underside of the crown.
                TrunkPx = Mathf.Clamp(picked.under - bottom, 1, h),
                Whole = whole,
            };
        }

        static Color32[] Read(Texture2D sheet, int x, int y, int w, int h)
        {
            var raw = sheet.GetPixels(x, y, w, h);
            var pixels = new Color32[raw.Length];
            for (var i = 0; i < raw.Length; i++) pixels[i] = raw[i];
            return pixels;
        }

        /// <summary>Over-composite with a float blend alpha. Where the layer is nearly opaque, or
        /// nothing is under it, it is taken outright; otherwise the result keeps the larger alpha.</summary>
        static Color32 Over(Color32 under, Color32 over)
        {
            // At over alpha 128 the colour lands about halfway between the two, with a near 0.5.
            if (over.a >= 250 || under.a == 0) return over;
            var a = over.a / 255f;
            return new Color32((byte)Mathf.Lerp(under.r, over.r, a), (byte)Mathf.Lerp(under.g, over.g, a),
                               (byte)Mathf.Lerp(under.b, over.b, a), (byte)Mathf.Max(under.a, over.a));
        }

        /// <summary>The kept pixels as a sprite, pivoted at the butt on the bottom edge.</summary>
        public Sprite Sprite()
        {
            // Each call makes a new texture and sprite for the caller; neither is cached here.
            var texture = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "Felling Tree" };
            // Point filtering keeps pixel edges hard, and clamping stops the opposite edge
            // bleeding into the border.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.DontSave;
            texture.SetPixels32(Whole);
            texture.Apply(false);
            // At 32 pixels per unit, a 64-pixel-tall picture stands 2 units. With FootU 16 of W 64
            // the pivot is 0.25, which puts the butt at the sprite's origin.
            const float ppu = 32f;
            var sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, W, H), new Vector2((float)FootU / W, 0f), ppu,
                                                   0, SpriteMeshType.FullRect);
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>A card at <paramref name="scale"/> of this one's size, sampled by nearest pixel.
        /// Foot and trunk measures scale with it.</summary>
        public TreePicture Scaled(float scale)
        {
            var k = Mathf.Clamp(scale, 0.05f, 1);
            var w = Mathf.Max(1, Mathf.RoundToInt(W * k));
            var h = Mathf.Max(1, Mathf.RoundToInt(H * k));
            var small = new TreePicture
            {
                W = w, H = h,
                FootU = Mathf.Clamp(Mathf.RoundToInt(FootU * k), 0, w - 1),
                UnderPx = Mathf.RoundToInt(UnderPx * k),
                TrunkPx = Mathf.Max(1, Mathf.RoundToInt(TrunkPx * k)),
                Whole = new Color32[w * h],
            };
            for (var y = 0; y < h; y++)
            {
                // Samples at pixel centres. With W 100 and k 0.5, output column 0 reads source 1
                // and column 49 reads 99. The Min guards the last row and column.
                var sy = Mathf.Min(H - 1, (int)((y + 0.5f) / k));
                for (var x = 0; x < w; x++)
                    small.Whole[y * w + x] = Whole[sy * W + Mathf.Min(W - 1, (int)((x + 0.5f) / k))];
            }
            return small;
        }
    }
}
