using System;
using Core;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Ribbons that hang from a worn piece's shoulders. Each one is a chain of small point masses pinned at its shoulder and
    /// pulled by gravity and the weather's wind. Stiff links between the masses keep its length.
    /// </summary>
    /// <remarks>
    /// The chain is drawn as small flat sprites, one pixel each, on the body sprite's sorting layer and one order up.
    /// </remarks>
    public class Ribbons : MonoBehaviour
    {
        [Serializable]
        public struct Ribbon
        {
            /// <summary>On the wearer's left shoulder rather than the right.</summary>
            [Tooltip("On the wearer's left shoulder rather than the right.")]
            public bool left;
            /// <summary>Where it is pinned, from the shoulder, pixels.</summary>
            [Tooltip("Where it is pinned, from the shoulder, pixels.")]
            public Vector2 from;
            /// <summary>How long it hangs, pixels.</summary>
            [Tooltip("How long it hangs, pixels.")]
            public int length;
            public Color colour;
        }

        sealed class Strand
        {
            /// <summary>
            /// Index 0 is the pin. A mass's velocity is at minus was, so writing both together
            /// zeroes it.
            /// </summary>
            public Vector2[] at, was;            // this step, last step: where it is, and where it was
            /// <summary>
            /// The pin is not drawn, so there is one dot fewer than there are masses.
            /// </summary>
            public SpriteRenderer[] dots;        // the chain beyond the pin; what is drawn
            /// <summary>
            /// False forces a straight re-hang and re-copies the body's drawing settings the next
            /// time it shows.
            /// </summary>
            public bool shown;
        }

        public Ribbon[] ribbons = Array.Empty<Ribbon>();

        [Header("The shoulders, from the piece's pivot, pixels")]
        public Vector2 frontRight, frontLeft, backRight, backLeft;
        /// <summary>The near shoulder seen from the side, as drawn facing right; facing left it is turned over.</summary>
        [Tooltip("The near shoulder seen from the side, as drawn facing right; facing left it is turned over.")]
        public Vector2 side;

        [Header("How they hang")]
        public float pixelsPerUnit = 24f;
        public float gravity = 9f;
        /// <summary>How much of its speed a ribbon loses a second.</summary>
        [Tooltip("How much of its speed a ribbon loses a second.")]
        public float drag = 5f;
        /// <summary>How hard the weather's wind pushes them.</summary>
        [Tooltip("How hard the weather's wind pushes them.")]
        public float wind = 0.5f;

        SpriteRenderer _body;
        Character _wearer;
        Strand[] _strands;

        /// <summary>
        /// One 1×1 sprite shared by every ribbon.
        /// </summary>
        static Sprite _dot;

        void Awake()
        {
            _body = GetComponent<SpriteRenderer>();
            _wearer = GetComponentInParent<Character>();
        }

        /// <summary>
        /// The wearer is found again whenever the piece moves to another parent.
        /// </summary>
        void OnTransformParentChanged () => _wearer = GetComponentInParent<Character>();

        void OnEnable()
        {
            if (_strands != null)
                foreach (var s in _strands) s.shown = false;
        }

        static Sprite Dot()
        {
            if (_dot == null)
            {
                // At 1 pixel per unit this is a one-unit square. Each dot's scale of
                // 1/pixelsPerUnit shrinks it to one art pixel, and its colour tints the white.
                _dot = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
                _dot.hideFlags = HideFlags.HideAndDontSave;
            }
            return _dot;
        }

        void Build()
        {
            OnDestroy();
            _strands = new Strand[ribbons.Length];
            float px = 1f / pixelsPerUnit;
            for (int i = 0; i < ribbons.Length; i++)
            {
                // Length is clamped to 1–16 pixels, plus one mass for the pin: length 5 gives 6
                // masses and 5 dots.
                int n = Mathf.Clamp(ribbons[i].length, 1, 16) + 1;
                var s = new Strand { at = new Vector2[n], was = new Vector2[n], dots = new SpriteRenderer[n - 1] };
                for (int k = 0; k < s.dots.Length; k++)
                {
                    var go = new GameObject("Ribbon") { hideFlags = HideFlags.HideAndDontSave };
                    go.transform.SetParent(transform, false);
                    go.transform.localScale = new Vector3(px, px, 1f);
                    var r = go.AddComponent<SpriteRenderer>();
                    r.sprite = Dot(); r.color = ribbons[i].colour; r.enabled = false;
                    s.dots[k] = r;
                }
                _strands[i] = s;
            }
        }

        void OnDestroy()
        {
            if (_strands == null) return;
            foreach (var s in _strands)
                foreach (var r in s.dots)
                    if (r != null) Destroy(r.gameObject);
        }

        void LateUpdate()
        {
            if (_body == null || ribbons.Length == 0) return;
            // The strands are rebuilt only when the number of ribbons changes.
            if (_strands == null || _strands.Length != ribbons.Length) Build();

            // The ribbons hide whenever the body is off, has no sprite, or is out of every
            // camera's view.
            bool shown = _body.enabled && _body.sprite != null && _body.isVisible;
            var way = _wearer != null ? (Dir)(int)_wearer.DrawnDirection : Dir.Right;
            float px = 1f / pixelsPerUnit;
            float dt = Mathf.Min(Time.deltaTime, 0.05f);   // a long frame is one 0.05s step, not a jump the ribbons never catch up

            // Gravity, and the weather's wind, gustier as the grass here says.
            var gust = Environment.Grass.GustAt(transform.position);
            // Scaled by dt² because Verlet adds it to position directly. With no gust the wind
            // pushes at half strength.
            Vector2 push = (ClothPhysics.WeatherWind * wind * (0.5f + 0.5f * gust)) * (dt * dt)
                         + new Vector2(0f, -gravity * dt * dt);
            // Clamped so a large drag·dt stops the motion rather than reversing it. At the 0.05 s
            // cap with drag 5 it keeps 0.75.
            float keep = Mathf.Clamp01(1f - drag * dt);

            for (int i = 0; i < _strands.Length; i++)
            {
                var s = _strands[i]; var rb = ribbons[i];
                // The shoulder this strand pins on facing `way`. The far edge of a torso passes round behind it (drawn=false);
                // from the side only the near one shows at all, turned the way the body faces.
                if (!Shoulder(way, rb.left, out Vector2 sho, out float turn) || !shown)
                {
                    if (s.shown) foreach (var r in s.dots) r.enabled = false;
                    s.shown = false;
                    continue;
                }
                // from.x is mirrored with the shoulder when facing left.
                Vector2 pin = transform.TransformPoint((sho + new Vector2(rb.from.x * turn, rb.from.y)) * px);

                // Coming into view, or after the pin jumps more than a unit, the chain starts again hanging straight down.
                if (!s.shown || (s.at[0] - pin).sqrMagnitude > 1f)
                    for (int k = 0; k < s.at.Length; k++)
                        s.at[k] = s.was[k] = pin + Vector2.down * (k * px);

                // Pinned every step with zero speed, so it moves only with the body.
                s.was[0] = s.at[0] = pin;

                // Verlet with drag, over the chain below the pin...
                for (int k = 1; k < s.at.Length; k++)
                {
                    var v = s.at[k] + (s.at[k] - s.was[k]) * keep + push;
                    s.was[k] = s.at[k];
                    s.at[k] = v;
                }

                // ...then stiff links a pixel long, twice down the chain.
                for (int pass = 0; pass < 2; pass++)
                    for (int k = 1; k < s.at.Length; k++)
                    {
                        var d = s.at[k] - s.at[k - 1];
                        float dm = d.magnitude;
                        // Top down, so the pin never moves. Links that have shrunk to nothing fall
                        // back to hanging straight down.
                        s.at[k] = dm > 1e-4f ? s.at[k - 1] + d * (px / dm) : s.at[k - 1] + Vector2.down * px;
                    }

                // Draw: each piece of the chain at its mass, on the same pixel grid the body is on.
                for (int k = 0; k < s.dots.Length; k++)
                {
                    var r = s.dots[k];
                    // dots[k] draws mass k + 1.
                    var p = transform.InverseTransformPoint(s.at[k + 1]);
                    // Snapped to the centre of a pixel cell in the piece's own space.
                    r.transform.localPosition = new Vector3((Mathf.Floor(p.x * pixelsPerUnit) + 0.5f) * px,
                                                            (Mathf.Floor(p.y * pixelsPerUnit) + 0.5f) * px, 0f);
                    // Copied only on coming into view. Later changes to the body's sorting are not
                    // picked up until the ribbon is shown again.
                    if (!s.shown)
                    {
                        r.sharedMaterial = _body.sharedMaterial;
                        r.sortingLayerID = _body.sortingLayerID;
                        r.sortingOrder = _body.sortingOrder + 1;
                        r.enabled = true;
                    }
                }
                s.shown = true;
            }
        }

        /// <summary>Which shoulder a ribbon is pinned on facing <paramref name="way"/>, and which way its anchor is drawn. From
        /// the side only the near shoulder is in view at all.</summary>
        bool Shoulder(Dir way, bool left, out Vector2 at, out float turn)
        {
            turn = 1f;
            switch (way)
            {
                case Dir.Down: at = left ? frontLeft : frontRight; return true;
                case Dir.Up:   at = left ? backLeft  : backRight;  return true;
                case Dir.Right: at = side; return !left;                           // the far edge is behind the body
                // Any facing other than down, up or right is treated as left.
                default:        at = new Vector2(-side.x, side.y); turn = -1f; return left;   // turned over so its x matches the art
            }
        }
    }
}
