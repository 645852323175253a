/*
 * Builds one persistent wheel object on first use and draws a ring of emote labels into its own
 * pixel canvas. Show records the world point and stick direction and picks the hovered slot,
 * opening the spring only if the wheel was closed; Hide stores the chosen slot and starts the
 * fade. Painting draws the rosette first, then every unlit slip, then the lit slip last so it
 * overlaps its neighbours. Preview paints the same picture from fixed values without touching the
 * live wheel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// <summary>The ring of emotes the player points the stick at; the one pointed at lifts out
    /// and is drawn on top of the rest.</summary>
    public partial class EmoteWheel : MonoBehaviour
    {
        /// <summary>
        /// Cleared at subsystem registration so a reference left over from an earlier play session
        /// is not reused when domain reload is skipped.
        /// </summary>
        private static EmoteWheel _instance;
        public const int W = 260;
        public const int H = 200;
        public const int Ring = 54;
        private const int SlipH = 15;
        private const int SettledAfter = 12;
        private const int SettledEvery = 4;

        private PixelCanvas _canvas;
        private RawImage _image;
        private Texture2D _texture;
        private Color32[] _flipped;
        private ulong _last;
        private int _same;
        private int _paintedAt;
        private int _w;
        private int _h;
        private bool _wanted;
        private int _told;
        private Vector3 _at;
        private Vector2 _way;
        private HudArt.Spring _open;

        private int _hover = -1;
        private int _chosen = -1;
        private float _gone = -1f;
        /// <summary>
        /// One spring and one label width per wheel slot; a width of 0 means not yet measured, and
        /// Paint fills it in.
        /// </summary>
        private readonly HudArt.Spring[] _push = new HudArt.Spring[Player.Emotes.Wheel.Length];
        private readonly int[] _widths = new int[Player.Emotes.Wheel.Length];

        public static readonly Vector2Int Centre = new Vector2Int(W / 2, H / 2);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
        }

        public static bool Open => _instance != null && _instance._wanted;
        public static bool TakesStick => Open;

        private static EmoteWheel Instance
        {
            get
            {
                if (_instance != null) return _instance;
                GameObject go = new GameObject("Emote Wheel");
                DontDestroyOnLoad(go);
                // AddComponent runs Awake before it returns, so the canvas and image already exist
                // when the caller gets the wheel.
                return _instance = go.AddComponent<EmoteWheel>();
            }
        }

        private void Awake()
        {
            _instance = this;
            _canvas = PixelCanvas.Make("Emote Wheel Canvas", 26, false);
            _canvas.transform.SetParent(transform, false);
            _image = PixelUI.Picture("Wheel", _canvas.Content, null, false);
            _image.enabled = false;
        }

        public static void Show(Vector3 world, Vector2 way)
        {
            EmoteWheel wheel = Instance;
            // Only a closed wheel resets its spring and choice, so calling Show again while it is
            // already open does not restart the opening.
            if (!wheel._wanted)
            {
                wheel._open = new HudArt.Spring(0f);
                wheel._chosen = -1;
                wheel._gone = -1f;
            }
            wheel._wanted = true;
            wheel._told = Time.frameCount;
            wheel._at = world;
            wheel._way = way;
            wheel._hover = Pick(way);
        }

        public static void Hide(int chosen)
        {
            // Ignored unless the wheel is open, so a second Hide cannot overwrite the chosen slot
            // or restart the fade.
            if (_instance == null || !_instance._wanted) return;
            _instance._wanted = false;
            _instance._chosen = chosen;
            _instance._gone = 0f;
        }

        /// <summary>The slot a stick direction points at, or -1 while the stick is near the middle.</summary>
        public static int Pick(Vector2 way)
        {
            // A squared length under 0.09 is a stick within 0.3 of the middle. Otherwise Atan2(x,
            // y) measures clockwise from straight up, and each 45 degrees is one slot. With eight
            // slots, (-1, 0) gives -90 degrees, which rounds to -2, and (-2 + 8) % 8 = 6.
            if (way.sqrMagnitude < 0.09f) return -1;
            int count = Player.Emotes.Wheel.Length;
            return (Mathf.RoundToInt(Mathf.Atan2(way.x, way.y) * Mathf.Rad2Deg / 45f) + count) % count;
        }

        private void Remade()
        {
            // Rebuilds the canvas from scratch by destroying the old one and rerunning the setup.
            if (_canvas != null) Destroy(_canvas.gameObject);
            Awake();
        }

        private PixelPaint Paint()
        {
            float[] push = new float[_push.Length];
            for (int i = 0; i < push.Length; i++) push[i] = _push[i].Value;
            // While open, the hovered slot is lit and the pointer shows only if one is hovered.
            // After Hide, the chosen slot stays lit with no pointer.
            return Paint(_open.Value, push, _wanted ? _hover : _chosen, _wanted && _hover >= 0, _widths);
        }

        public static PixelPaint Preview(int hover)
        {
            float[] push = new float[Player.Emotes.Wheel.Length];
            if (hover >= 0 && hover < push.Length) push[hover] = 1f;
            // A fresh zeroed widths array makes Paint measure every label for this picture alone.
            return Paint(1f, push, hover, hover >= 0, new int[Player.Emotes.Wheel.Length]);
        }

        private static PixelPaint Paint(float open, float[] push, int lit, bool pointer, int[] widths)
        {
            PixelPaint p = new PixelPaint(W, H);
            // Each label's width is measured once and padded by a constant, then reused on later
            // frames.
            for (int i = 0; i < Player.Emotes.Wheel.Length; i++)
                if (widths[i] == 0)
                    widths[i] = PixelText.Width(Core.Loc.In("emote", Player.Emotes.Name(Player.Emotes.Wheel[i])), PixelArt.Body) + SettledAfter;
            Rosette(p, open, pointer ? lit : -1);
            // The lit slip goes last, so it sits on top of its neighbours.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < Player.Emotes.Wheel.Length; i++)
                    if ((pass == 1) == (i == lit))
                        Slip(p, SlipRect(i, open, push[i], widths[i]),
                             Core.Loc.In("emote", Player.Emotes.Name(Player.Emotes.Wheel[i])), i == lit, i);
            return p;
        }

        private static void Slip(PixelPaint p, RectInt r, string text, bool lit, int seed)
        {
            int w = r.width;
            int h = r.height;
            HudArt.Cast(p, r.x + 1, r.y + 2, w, h);
            Color32 fill = lit ? PixelUI.PaperLight : PixelUI.Paper;
            for (int dx = 0; dx < w; dx++)
            {
                // Torn ends: the outer two columns lose their top and bottom pixel here and there.
                bool torn = (dx < 2 || dx >= w - 2) && PixelPaint.Hash(dx, seed, 9) < 0.5f;
                for (int dy = 0; dy < h; dy++)
                {
                    // Skipping the four corner pixels rounds the slip's outline.
                    bool corner = (dx == 0 || dx == w - 1) && (dy == 0 || dy == h - 1);
                    bool edge = dy == 0 || dy == h - 1 || dx == 0 || dx == w - 1;
                    if (corner) continue;
                    if (torn && (dy == 0 || dy == h - 1)) continue;
                    Color32 c = edge ? lit ? PopupArt.GiltDark : PixelUI.Black
                              : dy == 1 ? PixelUI.PaperLight
                              : dy == h - 2 ? PixelUI.PaperShade
                              : fill;
                    p.Set(r.x + dx, r.y + dy, c);
                }
            }
            PixelText.Draw(p, text, PixelArt.Body, r.x + 6, r.y + 4, lit ? PopupArt.RubricDark : PixelUI.InkDark, 0, PixelText.Align.Left);
        }
    }
}
