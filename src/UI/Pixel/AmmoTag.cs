/*
 * Shows a brief two-line note, "Cell" or "Rounds" above a caller's text, floating over a firearm's
 * magazine, or over the gun itself when it has no magazine. A static Show call lazily creates one
 * persistent host, stores the gun and text, resets the age and repaints the texture at once.
 * LateUpdate then advances the age on unscaled time, projects the anchor into canvas pixels and
 * fades the picture in and out. Hide only pushes the age past the display time, so the next
 * LateUpdate hides the picture.
 */
using Firearms;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel
{
    using Camera = UnityEngine.Camera;
    /// <summary>A short-lived ammo note drawn on its own canvas and projected from the gun's
    /// magazine, so it stands over the gun in the viewer's hand.</summary>
    public class AmmoTag : MonoBehaviour
    {
        /// <summary>
        /// Seconds of display, fade-in and fade-out; with Shown 1.6 and FadeOut .35 the fade-out
        /// begins at 1.25 s.
        /// </summary>
        private const float Shown = 1.6f, FadeIn = .08f, FadeOut = .35f;
        const int Lift = 6;
        private static AmmoTag _instance;
        private PixelCanvas _canvas;
        private RawImage _image;
        private Texture2D _texture;
        private Color32[] _flipped;
        private Firearm _gun;
        private string _text;
        private bool _cell;
        private int _w, _h;
        /// <summary>
        /// Starts far past Shown so the tag stays hidden until Show resets it to zero.
        /// </summary>
        private float _age = 99f;

        /// <summary>
        /// Runs at startup before scenes load and drops any cached instance from an earlier play
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _instance = null;

        private static AmmoTag Instance
        {
            get
            {
                // Unity's overloaded comparison treats a destroyed component as null, so a
                // destroyed host is rebuilt.
                if (_instance != null) return _instance;
                var host = new GameObject("Ammo Tag");
                DontDestroyOnLoad(host);
                return _instance = host.AddComponent<AmmoTag>();
            }
        }

        private void Awake()
        {
            // AddComponent runs Awake immediately, so the static is already set when the getter's
            // assignment repeats it.
            _instance = this;
            _canvas = PixelCanvas.Make("Ammo Tag Canvas", 24);
            _canvas.transform.SetParent(transform, false);
            _image = PixelUI.Picture("Tag", _canvas.Content);
            _image.enabled = false;
        }

        public static void Show(Firearm gun, string text, bool cell)
        {
            var tag = Instance;
            tag._gun = gun;
            tag._text = text;
            tag._cell = cell;
            tag._age = 0f;
            tag.Paint();
        }

        public static void Hide()
        {
            if (_instance != null) _instance._age = 99f;
        }

        private void Paint()
        {
            string title = _cell ? "Cell" : "Rounds";
            // The wider of the two lines sets the width; the extra 10 gives the 5-pixel margin
            // used as the text x on both sides.
            int width = Mathf.Max(PixelText.Width(title, PixelArt.Body), PixelText.Width(_text, PixelArt.Body));
            _w = width + 10;
            _h = 25;
            var p = new PixelPaint(_w, _h);
            // A dark slab with a light slab inset by one pixel leaves a one-pixel dark border.
            p.Slab(0, 0, _w, _h, PixelUI.InkDark, 2);
            p.Slab(1, 1, _w - 2, _h - 2, PixelUI.PaperLight, 2);
            PixelText.Draw(p, title, PixelArt.Body, 5, 3, PopupArt.GiltDark);
            PixelText.Draw(p, _text, PixelArt.Body, 5, 13, PixelUI.InkDark);

            // The texture and its scratch buffer are rebuilt only when the size changes, so
            // repeated notes of the same width reuse them.
            if (_texture == null || _texture.width != _w || _texture.height != _h)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(_w, _h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                _flipped = new Color32[_w * _h];
                _image.texture = _texture;
            }
            PixelPaint.Upload(p, _texture, _flipped);
        }

        private void LateUpdate()
        {
            _age += Time.unscaledDeltaTime;
            var cam = Camera.main;
            // Past its time, with no gun or camera, or with the gun inactive, the picture is
            // hidden.
            if (_age >= Shown || _gun == null || cam == null || !_gun.isActiveAndEnabled)
            {
                _image.enabled = false;
                return;
            }

            var anchor = _gun.magazine != null ? _gun.magazine.transform.position : _gun.transform.position;
            var screen = cam.WorldToScreenPoint(anchor);
            // Screen pixels divided by the UI scale give canvas pixels; the +4 shifts the tag
            // right of the anchor.
            int sx = Mathf.RoundToInt(screen.x / PixelUI.Scale) + 4;
            // Above the gun.
            int sy = Mathf.RoundToInt((Screen.height - screen.y) / PixelUI.Scale) - _h - Lift;
            // The lower of the two ramps wins: at age .04 the fade-in gives .5, and at 1.425 the
            // fade-out gives (1.6-1.425)/.35 = .5.
            float alpha = Mathf.Min(Mathf.Clamp01(_age / FadeIn), Mathf.Clamp01((Shown - _age) / FadeOut));
            PixelUI.Place(_image.rectTransform, sx, sy, _w, _h);
            _image.color = new Color(1, 1, 1, alpha);
            _image.enabled = true;
        }
    }
}
