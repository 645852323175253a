/*
 * Shows PixelPaint buffers on a RawImage that sits on its own pixel canvas. A caller gets a
 * cleared, reused buffer from Begin, draws into it, and passes it to Show. Show resizes the
 * texture if needed, uploads only a changed picture, places the image and enables it. Hide only
 * disables the image, and Destroy frees the texture, which a later Show remakes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// <summary>
    /// A RawImage on its own pixel canvas that shows <see cref="PixelPaint"/> buffers.
    /// </summary>
    public sealed class PixelSurface
    {
        readonly PixelCanvas _canvas;
        readonly RawImage _image;
        Texture2D _texture;
        Color32[] _flipped;
        PixelPaint _paint;

        public PixelSurface(string name, int order, Transform parent)
        {
            _canvas = PixelCanvas.Make(name + " Canvas", order, false);
            _canvas.transform.SetParent(parent, false);
            _image = PixelUI.Picture(name, _canvas.Content, null, false);
            // Hidden until the first Show.
            _image.enabled = false;
        }

        public Vector2Int Size => _canvas.Size;
        public Vector2Int Mouse => NetArt.Mouse(_canvas.Scale);
        public float Scale => _canvas.Scale;
        public bool Shown => _image.enabled;

        /// <summary>A transparent buffer in the surface's own pixels, kept between uses and cleared rather than recreated.</summary>
        public PixelPaint Begin()
        {
            Vector2Int s = _canvas.Size;
            // Both Begin overloads share _paint, so only one buffer is live at a time: calling
            // either clears, or replaces, what the other returned.
            return PixelPaint.Fresh(ref _paint, Mathf.Max(1, s.x), Mathf.Max(1, s.y));
        }

        public PixelPaint Begin(int w, int h) => PixelPaint.Fresh(ref _paint, Mathf.Max(1, w), Mathf.Max(1, h));

        public void Show(PixelPaint p) => Show(p, 0, 0);

        public void Show(PixelPaint p, int x, int y)
        {
            // The texture is recreated only when the buffer size changes.
            if (_texture == null || _texture.width != p.W || _texture.height != p.H)
            {
                if (_texture != null) Object.Destroy(_texture);
                _texture = new Texture2D(p.W, p.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                _flipped = new Color32[p.Px.Length];
                _image.texture = _texture;
            }
            PixelPaint.Upload(p, _texture, _flipped);
            // Placed at x,y with the buffer's own pixel size.
            PixelUI.Place(_image.rectTransform, x, y, p.W, p.H);
            _image.enabled = true;
        }

        public void Hide() => _image.enabled = false;

        public void Destroy()
        {
            if (_texture != null) Object.Destroy(_texture);
            _texture = null;
        }
    }
}
