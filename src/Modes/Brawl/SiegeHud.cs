/*
 * Shows a siege banner: Ensure makes a single holder object (none in headless mode) and End
 * destroys it. Each LateUpdate hides the picture while no siege runs or any listed menu is open;
 * otherwise it builds a headline and a second line from the siege's phase, adds shop credits, and
 * handles the shop key. It repaints only when the text or the whole-percent progress changes.
 * Paint draws paper, centred text and up to two progress bars, then uploads them into a texture
 * that is kept while its size stays the same.
 */
using UI.Pixel;
using UnityEngine;
using UnityEngine.UI;

namespace Modes.Brawl
{
    /// <summary>The siege's banner: the fight's name and what to do next (Brawl.Siege), painted as one paper bar at
    /// the top of the screen.</summary>
    public sealed class SiegeHud : MonoBehaviour
    {
        /// <summary>
        /// Bar fills the progress of taking the current line; Won fills the progress of winning a
        /// lost line back.
        /// </summary>
        private static readonly Color32 Bar = new(156, 42, 42, 255), Won = new(70, 104, 140, 255);

        /// <summary>
        /// A translucent dark track under each bar, showing the part not yet filled.
        /// </summary>
        private static readonly Color32 Groove = new(58, 44, 34, 90);

        private static SiegeHud _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _instance = null;

        /// <summary>
        /// Calling this again does nothing while the holder exists; in headless mode no holder is
        /// made and _instance stays null.
        /// </summary>
        public static void Ensure()
        {
            if (_instance || Core.Headless.Active) return;
            var holder = new GameObject("Siege Hud");
            _instance = holder.AddComponent<SiegeHud>();
        }

        /// <summary>
        /// Destroying the holder also removes its canvas child, and OnDestroy then frees the
        /// texture.
        /// </summary>
        public static void End()
        {
            if (_instance)
                Destroy(_instance.gameObject);
            _instance = null;
        }

        private PixelCanvas _canvas;
        private RawImage _image;
        private Texture2D _texture;
        private Color32[] _flipped;
        private PixelPaint _paint;
        private string _was;

        /// <summary>
        /// The canvas is parented to this object so that it goes when the object does; the picture
        /// stays hidden until the first LateUpdate paints it.
        /// </summary>
        private void Awake()
        {
            _canvas = PixelCanvas.Make("Siege Hud Canvas", 23);
            _canvas.transform.SetParent(transform, false);
            _image = PixelUI.Picture("Siege", _canvas.Content);
            _image.enabled = false;
        }

        private void OnDestroy() { if (_texture) Destroy(_texture); }

        private void LateUpdate()
        {
            if (!Brawl.Siege.Active || PauseMenu.IsOpen || Journal.IsOpen || SettingsMenu.IsOpen || MapScreen.IsOpen
                || LoadoutScreen.IsOpen || PhotoMode.IsOpen)
            {
                _image.enabled = false;
                return;
            }
            var holding = Brawl.Siege.Now == Brawl.Siege.Phase.Holding;
            // For example, Held 125.7 floors to 125 and reads "2:05".
            var at = Mathf.FloorToInt(Brawl.Siege.Held);
            var clock = at / 60 + ":" + (at % 60).ToString("00");
            string main, under;
            switch (Brawl.Siege.Now)
            {
                case Brawl.Siege.Phase.Holding:
                    main = (Brawl.Siege.Wave > 0 ? Core.Loc.F("Wave {0}", Brawl.Siege.Wave) + " - " : "")
                        + Core.Loc.F("{0} ({1} of {2})", Core.Loc.T(Brawl.Siege.LineTitle), Brawl.Siege.Line + 1, Brawl.Siege.Lines);
                    under = Brawl.Siege.Resting ? Core.Loc.F("Next wave in {0}   Held {1}", Mathf.CeilToInt(Brawl.Siege.RestLeft), clock)
                        : Core.Loc.F("Attackers: {0}   Held {1}", Brawl.Siege.Peasants, clock);
                    if (Brawl.Siege.Regain > 0f && Brawl.Siege.Lost) // the one being won back says which
                        under = Core.Loc.F("Retaking {0}", Core.Loc.T(Brawl.Siege.Lost.title)) + "   " + under;
                    break;
                case Brawl.Siege.Phase.Fallen:
                    main = Core.Loc.T("Šášov has fallen");
                    under = Core.Loc.F("Held {0} - again in {1}", clock, Mathf.CeilToInt(Brawl.Siege.TimeLeft));
                    break;
                // Covers every phase other than Holding and Fallen. It points to the current line
                // if one is named, otherwise to the first line in All, which is kept sorted by
                // order.
                default:
                    main = ArenaRules.Current.ModSiege != null ? ArenaRules.Current.Title : Core.Loc.T("Šášov");
                    under = !string.IsNullOrEmpty(Brawl.Siege.LineTitle)
                        ? Core.Loc.F("Go to {0} to begin", Core.Loc.T(Brawl.Siege.LineTitle))
                        : SiegeLine.All.Count > 0 ? Core.Loc.F("Go to {0} to begin", Core.Loc.T(SiegeLine.All[0].title)) : Core.Loc.T("Waiting for defenders");
                    break;
            }
            if (SiegeShop.Active)
            {
                under += "   " + Core.Loc.F("Credits: {0} (B: kits)", SiegeShop.MyCredits);
                // This is polled every frame, and a B press is ignored while the chat box is
                // taking text.
                if (Input.GetKeyDown(KeyCode.B) && !ChatBox.Typing) SiegeShop.OpenSheet();
            }
            // Outside Holding both values are -1, so leaving or entering Holding always changes
            // the key. Rounding to whole percents means progress forces a repaint only once per
            // percent.
            var takenPct = holding ? Mathf.RoundToInt(Brawl.Siege.Taken * 100f) : -1;
            var regainPct = holding ? Mathf.RoundToInt(Brawl.Siege.Regain * 100f) : -1;
            // The key that decides a repaint. Comparing against the last key avoids painting and
            // uploading every frame.
            var have = main + "|" + under + "|" + takenPct + "|" + regainPct;
            if (have != _was)
            {
                _was = have;
                Paint(main, under, holding);
            }
            var size = _canvas.Size;
            // Placement is done every frame, so a resized canvas re-centres the banner without a
            // repaint; it sits 3 pixels from the top.
            PixelUI.Place(_image.rectTransform, (size.x - _paint.W) / 2, 3, _paint.W, _paint.H);
            _image.enabled = true;
        }

        private void Paint(string top, string under, bool bar)
        {
            var face = PixelArt.Body;
            var width = Mathf.Max(PixelText.Width(top, face), PixelText.Width(under, face)) + 20;
            var undefended = bar && Brawl.Siege.Regain > 0f;
            // The height is 32 for text only. It is 39 with the taking bar at row 29, and 44 with
            // the regain bar added at row 34.
            var height = undefended ? 44 : bar ? 39 : 32;
            var paint = PixelPaint.Fresh(ref _paint, width, height);
            PauseArt.PaperAt(paint, new RectInt(0, 0, width, height));
            PixelText.Draw(paint, top, face, (width - PixelText.Width(top, face)) / 2, 6, MapInk.Ink);
            PixelText.Draw(paint, under, face, (width - PixelText.Width(under, face)) / 2, 17, MapInk.InkLight);
            if (bar)
            {
                var left = 10;
                var span = width - 2 * left;
                var barY = 29;
                paint.Fill(left, barY, span, 3, Groove); // the part not yet earned
                // For example, with a span of 100 and Taken at 0.42, the first 42 pixels are
                // filled.
                paint.Fill(left, barY, Mathf.RoundToInt(span * Brawl.Siege.Taken), 3, Bar);
                if (undefended)
                {
                    paint.Fill(left, barY + 5, span, 3, Groove);
                    paint.Fill(left, barY + 5, Mathf.RoundToInt(span * Brawl.Siege.Regain), 3, Won);
                }
            }
            // One texture the size of what is being shown, reused while the size stays the same.
            if (!_texture || _texture.width != paint.W || _texture.height != paint.H)
            {
                if (_texture) Destroy(_texture);
                _texture = new Texture2D(paint.W, paint.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                // A scratch buffer for Upload, made again with the texture so its length always
                // matches the pixel count.
                _flipped = new Color32[paint.Px.Length];
                _image.texture = _texture;
            }
            PixelPaint.Upload(paint, _texture, _flipped);
        }
    }
}
