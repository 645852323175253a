using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// <summary>
    /// The pixel UI's shared palette, layout and art: how big a UI pixel is on screen, how many
    /// fit, the pictures each canvas shows, the glyph sheet and the art kit, and the pixels of
    /// sprites read back once and kept. (0,0) is the top-left of the screen.
    /// </summary>
    public static class PixelUI
    {
        /// <summary>The screen the interface is laid out for at Scale 1; it grows by whole steps as far as it fits.</summary>
        const int DesignW = 480, DesignH = 270;
        /// <summary>The open journal with room for its bookmarks and keys.</summary>
        const int BookW = 700, BookH = 460;
        const string SizePref = "Setting.InterfaceSize";

        // Paper, from the page's lit face down to the edge of the stack.
        public static readonly Color32 PaperLight = new Color32(238, 224, 190, 255);
        public static readonly Color32 Paper = new Color32(222, 204, 164, 255);
        public static readonly Color32 PaperShade = new Color32(200, 178, 134, 255);
        public static readonly Color32 PaperDeep = new Color32(172, 146, 104, 255);
        public static readonly Color32 PageEdge = new Color32(148, 122, 84, 255);
        public static readonly Color32 PageStack = new Color32(116, 92, 62, 255);

        // Ink, from the darkest stroke to a faded one.
        public static readonly Color32 InkDark = new Color32(30, 22, 18, 255);
        public static readonly Color32 Ink = new Color32(58, 42, 32, 255);
        public static readonly Color32 InkFaint = new Color32(128, 108, 84, 255);
        public static readonly Color32 Black = new Color32(0, 0, 0, 255);
        public static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        // The rubric and the other inks.
        public static readonly Color32 Blood = new Color32(138, 30, 26, 255);
        public static readonly Color32 BloodLight = new Color32(188, 62, 48, 255);
        public static readonly Color32 Moss = new Color32(82, 104, 54, 255);
        public static readonly Color32 MossLight = new Color32(124, 148, 80, 255);
        public static readonly Color32 Woad = new Color32(54, 80, 130, 255);
        public static readonly Color32 Navy = new Color32(30, 40, 72, 255);
        public static readonly Color32 Brass = new Color32(176, 136, 62, 255);
        public static readonly Color32 BrassPale = new Color32(214, 182, 108, 255);

        // The journal's leather.
        public static readonly Color32 Binding = new Color32(96, 54, 34, 255);
        public static readonly Color32 Cover = new Color32(120, 60, 38, 255);
        public static readonly Color32 CoverSpine = new Color32(92, 44, 28, 255);
        public static readonly Color32 CoverDeep = new Color32(64, 30, 20, 255);
        public static readonly Color32 CoverTool = new Color32(196, 152, 82, 255);

        private static int _scale = 1;
        private static float _bookScale = 1f;
        private static Vector2Int _size = new Vector2Int(DesignW, DesignH);
        private static Vector2Int _bookSize = new Vector2Int(BookW, BookH);
        private static Vector2Int _screen = new Vector2Int(-1, -1);

        private static Material _material, _bookMaterial, _fineMaterial;
        private static Color32[] _glyphs, _kit;
        private static int _glyphWidth, _kitWidth;

        private static readonly Dictionary<string, Texture2D> KeptTextures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<Sprite, PixelPaint> Painted = new Dictionary<Sprite, PixelPaint>();
        private static readonly Dictionary<Sprite, Color32[]> RawPixels = new Dictionary<Sprite, Color32[]>();

        /// <summary>Screen pixels per UI pixel: the largest whole step that fits the design screen, a step less when the setting asks for smaller.</summary>
        public static int Scale { get { Refresh(false); return _scale; } }

        /// <summary>The screen in UI pixels.</summary>
        public static Vector2Int Size { get { Refresh(false); return _size; } }

        /// <summary>Screen pixels per journal pixel, so the whole open book fits.</summary>
        public static float BookScale { get { Refresh(false); return _bookScale; } }

        /// <summary>The screen in journal pixels.</summary>
        public static Vector2Int BookSize { get { Refresh(false); return _bookSize; } }

        /// <summary>A grid twice as fine as the UI's, for barks and other small print over the world.</summary>
        public static int FineScale => Mathf.Max(1, Scale / 2);

        /// <summary>The plain point-sampled material every picture starts on.</summary>
        public static Material Material => _material != null ? _material : _material = Made("PixelUI");

        /// <summary>The material the journal's canvas swaps its pictures onto.</summary>
        public static Material BookMaterial => _bookMaterial != null ? _bookMaterial : _bookMaterial = Made("PixelUI Book");

        /// <summary>The material for pictures laid on the finer grid.</summary>
        public static Material FineMaterial => _fineMaterial != null ? _fineMaterial : _fineMaterial = Made("PixelUI Fine");

        private static Material Made(string name)
        {
            Shader shader = Shader.Find("UI/Default");
            var material = shader != null ? new Material(shader) : new Material(Shader.Find("Sprites/Default"));
            material.name = name;
            return material;
        }

        /// <summary>Works the scales and sizes out again when the screen changed, or always when forced (the setting changed).</summary>
        public static void Refresh(bool force)
        {
            if (!force && _screen.x == Screen.width && _screen.y == Screen.height) return;
            _screen = new Vector2Int(Screen.width, Screen.height);
            int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            int fits = Mathf.Max(1, Mathf.Min(w / DesignW, h / DesignH));
            // Saved as 0 (as it fits) or -1 (a step smaller).
            int step = Mathf.Clamp(PlayerPrefs.GetInt(SizePref, 0), -1, 0);
            _scale = Mathf.Max(1, fits + step);
            _size = new Vector2Int(Mathf.CeilToInt(w / (float)_scale), Mathf.CeilToInt(h / (float)_scale));
            _bookScale = Mathf.Max(1, Mathf.Min(w / BookW, h / BookH) + step);
            _bookSize = new Vector2Int(Mathf.CeilToInt(w / _bookScale), Mathf.CeilToInt(h / _bookScale));
        }

        /// <summary>An event system, so the canvases' graphics can be pointed at; made once if the scene has none.</summary>
        public static void EnsureEvents()
        {
            if (EventSystem.current != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        /// <summary>An empty rect under parent, anchored at its top-left.</summary>
        public static RectTransform Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.localScale = Vector3.one;
            return rt;
        }

        /// <summary>A picture under parent showing texture, on the shared material; raycast says whether it catches the pointer.</summary>
        public static RawImage Picture(string name, Transform parent, Texture texture = null, bool raycast = true)
        {
            RectTransform rt = Child(name, parent);
            var image = rt.gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.material = Material;
            image.raycastTarget = raycast;
            return image;
        }

        /// <summary>Lays a rect at x, y (down from the top-left of its parent), w by h UI pixels.</summary>
        public static void Place(RectTransform rt, int x, int y, int w, int h)
        {
            if (rt == null) return;
            var pos = new Vector2(x, -y);
            var size = new Vector2(w, h);
            if (rt.anchoredPosition != pos) rt.anchoredPosition = pos;
            if (rt.sizeDelta != size) rt.sizeDelta = size;
        }

        /// <summary>A texture made once for its key and kept.</summary>
        public static Texture2D Kept(string key, Func<PixelPaint> paint)
        {
            if (KeptTextures.TryGetValue(key, out Texture2D kept) && kept != null) return kept;
            PixelPaint p = paint();
            kept = p != null ? p.Make() : new PixelPaint(1, 1).Make();
            kept.name = key;
            KeptTextures[key] = kept;
            return kept;
        }

        /// <summary>The sprite's own pixels, top row first, read once and kept. Null for no sprite.</summary>
        public static PixelPaint Pixels(Sprite sprite)
        {
            if (sprite == null) return null;
            if (Painted.TryGetValue(sprite, out PixelPaint kept)) return kept;
            Color32[] raw = Raw(sprite, out int w, out int h);
            if (raw == null) return null;
            var p = new PixelPaint(w, h);
            // Raw rows are bottom-up, as the texture stores them.
            for (int y = 0; y < h; y++) Array.Copy(raw, (h - 1 - y) * w, p.Px, y * p.W, w);
            Painted[sprite] = p;
            return p;
        }

        /// <summary>The sprite's pixels as its sheet stores them (bottom row first), kept; null when they cannot be read.</summary>
        public static Color32[] Raw(Sprite sprite, out int w, out int h)
        {
            w = h = 0;
            if (sprite == null || sprite.texture == null) return null;
            Rect r = sprite.textureRect;
            w = Mathf.Max(1, Mathf.RoundToInt(r.width));
            h = Mathf.Max(1, Mathf.RoundToInt(r.height));
            if (RawPixels.TryGetValue(sprite, out Color32[] kept)) return kept;
            Color32[] sheet;
            try { sheet = sprite.texture.GetPixels32(); }
            catch (Exception) { return null; }
            int sheetW = sprite.texture.width, sheetH = sprite.texture.height;
            int sx = Mathf.RoundToInt(r.x), sy = Mathf.RoundToInt(r.y);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int row = sy + y;
                if (row < 0 || row >= sheetH) continue;
                for (int x = 0; x < w; x++)
                {
                    int col = sx + x;
                    if (col >= 0 && col < sheetW && row * sheetW + col < sheet.Length) px[y * w + x] = sheet[row * sheetW + col];
                }
            }
            RawPixels[sprite] = px;
            return px;
        }

        /// <summary>Reads each sprite's pixels now, so the first screen that shows them does not wait.</summary>
        public static void Warm(IEnumerable<Sprite> sprites)
        {
            if (sprites == null) return;
            foreach (Sprite sprite in sprites) Pixels(sprite);
        }

        /// <summary>Drops what was kept of the sprite, so its pixels are read again (after it was redrawn).</summary>
        public static void Forget(Sprite sprite)
        {
            if (sprite == null) return;
            Painted.Remove(sprite);
            RawPixels.Remove(sprite);
        }

        /// <summary>The glyph sheet (bottom row first), with the letters PixelAccents composes shelved above it.</summary>
        public static Color32[] GlyphPixels(out int width)
        {
            if (_glyphs == null)
            {
                Color32[] sheet = Sheet("PixelUI/Glyphs", out _glyphWidth);
                _glyphs = PixelAccents.Compose(sheet, _glyphWidth);
            }
            width = _glyphWidth;
            return _glyphs;
        }

        /// <summary>The art kit (bottom row first): the frames, tabs, plates and marks PixelArt names by rect.</summary>
        public static Color32[] KitPixels(out int width)
        {
            if (_kit == null) _kit = Sheet("PixelUI/Kit", out _kitWidth);
            width = _kitWidth;
            return _kit;
        }

        private static Color32[] Sheet(string path, out int width)
        {
            var texture = Resources.Load<Texture2D>(path);
            if (texture == null)
            {
                Debug.LogWarning("Pixel UI: no " + path + " texture; drawn blank.");
                width = 256;
                return new Color32[256 * 256];
            }
            width = texture.width;
            return texture.GetPixels32();
        }
    }
}
