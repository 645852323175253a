using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace UI.Pixel
{
    using Camera = UnityEngine.Camera;
    /// <summary>The key prompt over whatever you're standing at, and the choices dealt as
    /// cards near a target. It keeps its own canvas; each part is repainted only while its
    /// picture keeps changing.</summary>
    public class InteractPrompt : MonoBehaviour
    {
        static InteractPrompt _instance;

        readonly KeyPrompt _prompt = new KeyPrompt();
        readonly ChoiceFan _fan = new ChoiceFan();
        int _clicked = -1;
        int _padPick = -1;   // -1 until the pad has picked
        int _told = -10;     // the frame of the last Show/Hide/Deal
        const int SettledAfter = 12;   // frames before a part is believed to have stopped changing
        const int SettledEvery = 4;    // and once settled, how seldom it is repainted
        PixelCanvas _canvas;

        Part _promptPart, _fanPart;
        sealed class Part
        {
            public RawImage Image;
            public Texture2D Texture;   // null until first shown
            public Color32[] Flipped;
            public int Same;            // frames in a row this part has looked identical
            public int PaintedAt;
            public int W, H;
            public ulong Last;          // a fingerprint of what was painted, to tell a part that stopped changing from one still moving
        }

        KeyPrompt.Reading _want;
        Vector3 _at;
        Transform _fanTarget;
        Vector3 _fanAt;
        HudArt.Spring _x, _y;
        bool _placed;
        bool _wanted;           // the scene wants the prompt
        Vector2Int _fanCorner;  // where this frame's choices are drawn, in pixels
        public const int Lift = 4;   // pixels above the world point the prompt hangs, so it reads clear of whatever it is over

        /// <summary>
        /// Clears the static on play start, so a stale instance from the last run is not reused
        /// when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _instance = null; }

        static InteractPrompt Instance
        {
            get
            {
                // Unity's overloaded test is false for a destroyed object, so a lost instance is
                // rebuilt.
                if (_instance) return _instance;
                var go = new GameObject("Interact Prompt");
                DontDestroyOnLoad(go);
                return _instance = go.AddComponent<InteractPrompt>();
            }
        }

        void Awake()
        {
            // AddComponent runs Awake at once, so _instance is set before the getter's own
            // assignment.
            _instance = this;
            _canvas = PixelCanvas.Make("Interact Prompt Canvas", 25, false);
            _canvas.transform.SetParent(transform, false);
            _fanPart = new Part { Image = PixelUI.Picture("Choices", _canvas.Content) };
            _promptPart = new Part { Image = PixelUI.Picture("Prompt", _canvas.Content) };
            _fanPart.Image.enabled = _promptPart.Image.enabled = false;
        }

        public static void Show(Vector3 world, string key, string text, int index, int count, string cycleKey)
        {
            var i = Instance;
            i._told = Time.frameCount;
            i._wanted = true;
            i._at = world;
            i._want = new KeyPrompt.Reading { Visible = true, Key = key, Text = text, Index = index, Count = count, CycleKey = cycleKey };
        }

        public static void Hide()
        {
            if (_instance) { _instance._wanted = false; _instance._told = Time.frameCount; }
        }

        /// <summary>Click the key cap like you'd press its key.</summary>
        public static void Pressed() => Instance._prompt.Press();

        /// <summary>Deal the choices as cards near the target.</summary>
        public static void Deal(IReadOnlyList<string> names, float side, Transform target)
        {
            var i = Instance;
            i._told = Time.frameCount;
            i._fanTarget = target;
            // With no target, the cards deal at the prompt's own world point.
            i._fanAt = target ? target.position : i._at;
            // Drops any pending click, so a click on the old choices is not read as one of the new
            // ones.
            i._clicked = -1;
            i._fan.Deal(names, side);
        }

        public static void Close(int chosen = -1)
        {
            if (_instance) _instance._fan.Close(chosen);
        }

        /// <summary>The choice that was clicked since the last call, or -1. The held
        /// card is hit-tested in the pixel grid, the way every widget here is.</summary>
        public static int TakeClick()
        {
            if (!_instance) return -1;
            // Each click is handed out once, then cleared.
            int c = _instance._clicked;
            _instance._clicked = -1;
            return c;
        }

        /// <summary>The canvas is rebuilt, e.g. on a new scale.</summary>
        void Remade()
        {
            if (_canvas) Destroy(_canvas.gameObject);
            Awake();
        }

        void Mouse()
        {
            if (!_fan.Open) { _fan.Hover(-1); _padPick = -1; return; }
            // With a pad in hand the cursor is ignored: up/down moves, and South takes.
            if (MenuInput.Pad)
            {
                // Resets the pick on first use or when the number of cards has shrunk below it.
                if (_padPick < 0 || _padPick >= _fan.Count) _padPick = 0;
                // Adding Count - 1 instead of subtracting 1 keeps the modulo from going negative.
                if (Core.Pad.Down(Core.PadButton.Up)) _padPick = (_padPick + _fan.Count - 1) % _fan.Count;
                else if (Core.Pad.Down(Core.PadButton.Down)) _padPick = (_padPick + 1) % _fan.Count;
                _fan.Hover(_padPick);
                if (Core.Pad.Down(Core.PadButton.South)) _clicked = _padPick;
                return;
            }
            // The cards are laid in canvas pixels over a screen it doesn't fill, so
            // the mouse's screen position is taken into those pixels first. Over a
            // card it hovers; a press there is a choice, anywhere else is nothing.
            var m = (Vector2)Core.Pointer.At;
            // Screen y counts up from the bottom and canvas pixels count down from the top. E.g.
            // at Scale 3, a point 90 px below the top of the screen is canvas row 30, before the
            // fan corner is subtracted.
            var px = new Vector2Int(Mathf.FloorToInt(m.x / PixelUI.Scale) - _fanCorner.x,
                                    Mathf.FloorToInt((Screen.height - m.y) / PixelUI.Scale) - _fanCorner.y);
            int hit = -1;
            for (int i = 0; i < _fan.Count; i++)
            {
                var r = _fan.HitRect(i);
                // Each card's hit area is padded 2 px sideways and 1 px vertically. Where areas
                // overlap, the later card wins because the loop doesn't stop.
                if (px.x >= r.x - 2 && px.x < r.xMax + 2 && px.y >= r.y - 1 && px.y < r.yMax + 1) hit = i;
            }
            _fan.Hover(hit);
            if (hit >= 0 && Core.Pointer.Down(0)) _clicked = hit;
        }

        static Vector2 ToUI(Camera cam, Vector3 world)
        {
            var s = cam.WorldToScreenPoint(world);
            return new Vector2(s.x / PixelUI.Scale, (Screen.height - s.y) / PixelUI.Scale);
        }

        /// <summary>Paints one part: hidden once faded out, its last picture reused while it
        /// has stopped changing, otherwise repainted - with its texture remade when the size
        /// changes.</summary>
        static void Show(Part part, float shown, System.Func<PixelPaint> paint, int x, int y)
        {
            if (part == null || !part.Image) return;
            // Resetting Same makes a part that reappears repaint at once instead of reusing an old
            // picture.
            if (shown <= 0.01f) { part.Image.enabled = false; part.Same = 0; return; }
            // After 12 identical frames the part is repainted only every 4th frame; in between,
            // only its place and alpha move.
            if (part.Same >= SettledAfter && part.Image.enabled && Time.frameCount - part.PaintedAt < SettledEvery)
            {
                PixelUI.Place(part.Image.rectTransform, x, y, part.W, part.H);
                part.Image.color = new Color(1, 1, 1, shown);
                return;
            }
            var built = paint();
            ulong hash = PixelPaint.HashOf(built.Px);
            // Counts the frames in a row whose picture hashed the same.
            part.Same = hash == part.Last ? part.Same + 1 : 0;
            part.Last = hash;
            part.PaintedAt = Time.frameCount;
            part.W = built.W; part.H = built.H;
            if (!part.Texture || part.Texture.width != built.W || part.Texture.height != built.H)
            {
                // Unity textures are not freed by garbage collection, so the old one is destroyed
                // by hand.
                if (part.Texture) Destroy(part.Texture);
                var texture = new Texture2D(built.W, built.H, TextureFormat.RGBA32, false);
                // Point filtering keeps pixels hard-edged when the image is scaled up.
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                part.Texture = texture;
                part.Flipped = new Color32[built.Px.Length];
                part.Image.texture = part.Texture;
            }
            PixelPaint.Upload(built, part.Texture, part.Flipped);
            PixelUI.Place(part.Image.rectTransform, x, y, built.W, built.H);
            part.Image.color = new Color(1, 1, 1, shown);
            part.Image.enabled = true;
        }
    }
}
