/*
 * Throws small pieces such as spent cases as sprites that fly, bounce, settle on the floor and
 * fade, and paints their pictures in code. Throw builds each piece with a SpriteRenderer and sets
 * its start state; Update then moves it through the air until it stops bouncing, counts down its
 * lifetime only after it has settled, and destroys it. A static list holds every piece not yet
 * destroyed: Throw adds to it and OnDestroy removes from it, which caps how many exist at once.
 * CaseSprite and both FlashSprite overloads build their sprites through Picture and cache them in
 * static fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Firearms
{
    // One small thing thrown from the gun, such as a spent case: it flies,
    // bounces, lies on the ground a while and fades away.
    public class GunBits : MonoBehaviour
    {
        /// <summary>
        /// Once a throw makes the list longer than this, the oldest piece is destroyed.
        /// </summary>
        private const int MaxLying = 80;
        /// <summary>
        /// Every piece thrown and not yet destroyed, in throw order, shared by all guns; flying
        /// pieces count as well as lying ones.
        /// </summary>
        private static readonly List<GunBits> Lying = new List<GunBits>();

        private SpriteRenderer _sprite;
        /// <summary>
        /// The point on the floor under the piece; it is drawn _height above this.
        /// </summary>
        private Vector2 _ground;
        private float _height;
        private Vector2 _groundVelocity;
        private float _heightVelocity;
        private float _spin;
        private float _angle;
        private float _gravity;
        private float _bounce;
        /// <summary>
        /// Counts down only once the piece has settled, so it lives for its flight time plus its
        /// lifetime.
        /// </summary>
        private float _lifeLeft;
        /// <summary>
        /// Set when a landing is too soft to bounce; from then on the piece no longer moves and
        /// only fades.
        /// </summary>
        private bool _down;

        /// <summary>
        /// Throw does not set this, so a caller sets it on the returned piece to have each
        /// touchdown play a sound.
        /// </summary>
        public bool Clinks;

        public static GunBits Throw(Sprite sprite, Material material, Vector2 drawn, float feet,
            Vector2 groundVelocity, float heightVelocity, float spin, float angle,
            int sortingLayer, int sortingOrder, float lifetime, float bounce = .35f)
        {
            GameObject bit = new GameObject(sprite != null ? sprite.name : "Bit");
            GunBits body = bit.AddComponent<GunBits>();
            body._sprite = bit.AddComponent<SpriteRenderer>();
            body._sprite.sprite = sprite;
            if (material != null) body._sprite.sharedMaterial = material;
            body._sprite.sortingLayerID = sortingLayer;
            body._sprite.sortingOrder = sortingOrder;
            // The drawn point is split into a floor point at the feet line and a height above it.
            // For example, drawn (3, 2.4) with feet 1.9 gives ground (3, 1.9) and height .5; a
            // drawn point below the feet gives height 0.
            body._ground = new Vector2(drawn.x, feet);
            body._height = Mathf.Max(0f, drawn.y - feet);
            body._groundVelocity = groundVelocity;
            body._heightVelocity = heightVelocity;
            body._spin = spin;
            body._angle = angle;
            // Gravity is fixed at 9 units per second squared for every piece.
            body._gravity = 9f;
            body._bounce = bounce;
            body._lifeLeft = lifetime;
            Lying.Add(body);
            // Destroy only takes effect at the end of the frame, and OnDestroy then removes the
            // piece from the list.
            if (Lying.Count > MaxLying && Lying[0] != null)   // the oldest goes
                Destroy(Lying[0].gameObject);
            body.Place();
            return body;
        }

        private void OnDestroy()
        {
            // Without this, destroyed pieces would stay counted and keep the oldest slot filled.
            Lying.Remove(this);
        }

        private void Update()
        {
            // A slow frame advances the piece by at most .05 s, so a stall cannot carry it far in
            // one step.
            float d = Mathf.Min(Time.deltaTime, .05f);
            if (!_down)
            {
                _ground += _groundVelocity * d;
                _height += _heightVelocity * d;
                _heightVelocity -= _gravity * d;
                _angle += _spin * d;
                if (_height <= 0f)
                {
                    _height = 0f;
                    // The sound's strength comes from the landing speed: hitting at -3 or faster
                    // gives 1, and -1.5 gives .5.
                    if (Clinks) GunSounds.Case(_ground, Mathf.Clamp01(-_heightVelocity / 3f));
                    if (_heightVelocity < -1.2f && _bounce > 0f)   // bounces while it lands hard enough, then settles
                    {
                        // Each bounce reflects the speed scaled by _bounce. For example, landing
                        // at -4 with .35 rebounds at 1.4, comes back down near -1.4, rebounds at
                        // about .49, and then settles because -.49 is not below -1.2.
                        _heightVelocity = -_heightVelocity * _bounce;
                        _groundVelocity *= .5f;
                        _spin *= -.6f;
                    }
                    else
                    {
                        _down = true;
                        _sprite.sortingLayerName = "GroundClutter"; // it lies on the floor, under the feet
                        _sprite.sortingOrder = 20;
                    }
                }
            }
            else
            {
                _lifeLeft -= d;
                // Over its last 2 seconds its alpha falls with the time left, so 1 s left gives
                // .5. The colour is set to white, which replaces any tint.
                if (_lifeLeft < 2f)
                    _sprite.color = new Color(1f, 1f, 1f, Mathf.Clamp01(_lifeLeft / 2f));
                if (_lifeLeft <= 0f) { Destroy(gameObject); return; }
            }
            Place();
        }

        private void Place()
        {
            // Height is added to the floor point's y, so a piece in the air is drawn above the
            // spot it will land on.
            transform.SetPositionAndRotation(new Vector3(_ground.x, _ground.y + _height, 0f),
                Quaternion.Euler(0f, 0f, _angle));
        }

        // The muzzle flash painting, made once.
        private static Sprite _flash;

        // The brass case, painted in code so it needs no art file.
        public static Sprite CaseSprite(float pixelsPerUnit)
        {
            // Built on the first call and then kept; later calls return the cached sprite.
            if (_case != null) return _case;
            Color32 dark = new Color32(70, 62, 38, 255);   // the open end
            Color32 mid = new Color32(112, 100, 58, 255);  // the brass
            Color32 light = new Color32(150, 136, 84, 255); // the lit side
            Color32 shine = new Color32(190, 172, 104, 255);
            // A 6 by 2 picture: column 0 is dark, column 5 is brass, and row 1 is lighter with a
            // shine at column 2.
            return _case = Picture("Case", 6, 2, pixelsPerUnit, (x, y) =>
            {
                if (x == 0) return dark;
                if (x == 5) return mid;                                   // the head end
                if (y == 1) return (x == 2) ? shine : light;              // a bright line down the top side
                return mid;
            });
        }

        private static Sprite _case;

        // The same painting in the colours a round names. One piece made
        // once per colour pair.
        public static Sprite FlashSprite(float pixelsPerUnit, Color colour, Color core)
        {
            // Cached by the colour pair. The null test also catches a cached sprite that has since
            // been destroyed.
            if (Tinted.TryGetValue((colour, core), out var made) && made != null) return made;
            int h = FlashArt.Length;
            // The rim is the colour taken a quarter of the way to black, and the warm band is
            // halfway between the colour and the core.
            Color32 edge = (Color32) Color.Lerp(colour, Color.black, .25f);  // the darker rim
            Color32 body = (Color32) colour;
            Color32 warm = (Color32) Color.Lerp(colour, core, .5f);
            Color32 hot = (Color32) core;
            made = Picture("Flash", FlashArt[0].Length, h, pixelsPerUnit, (x, y) =>
            {
                // Rows are read from the bottom of the array up because texture row 0 is the
                // bottom row, so the first string ends up on top. Any character other than the
                // five known ones is transparent.
                switch (FlashArt[h - 1 - y][x])
                {
                    case 'o':
                        return edge;
                    case 'O':
                        return body;
                    case 'y':
                        return warm;
                    case 'p':
                        return hot;
                    case 'W':
                        return new Color32(255, 255, 255, 255);
                    default:
                        return new Color32(0, 0, 0, 0);
                }
            }, new Vector2(0f, .5f));   // from its back end, out to its front
            Tinted[(colour, core)] = made;
            return made;
        }

        // Tinted flashes, one per colour pair, shared by every gun.
        private static readonly Dictionary<(Color, Color), Sprite> Tinted = new Dictionary<(Color, Color), Sprite>();

        // The flash, first row on top, drawn from its back end on the left
        // out to its front.
        private static readonly string[] FlashArt =
        {
            "...o........................",
            "...Oo.......................",
            "....OyyO....................",
            ".oOyppppyyyOOOooo...........",
            "OypWWWWWWWWpppppyyyyOOOooo..",
            ".oOyppppyyyOOOooo...........",
            "....OyyO....................",
            "...Oo.......................",
            "...o........................",
        };

        public static Sprite FlashSprite(float pixelsPerUnit)
        {
            // Built once with fixed colours, separate from the tinted cache.
            if (_flash != null) return _flash;
            int h = FlashArt.Length;
            return _flash = Picture("Flash", FlashArt[0].Length, h, pixelsPerUnit, (x, y) =>
            {
                switch (FlashArt[h - 1 - y][x])
                {
                    case 'o':
                        return new Color32(196, 72, 30, 255);
                    case 'O':
                        return new Color32(244, 132, 44, 255);
                    case 'y':
                        return new Color32(255, 200, 84, 255);
                    case 'p':
                        return new Color32(255, 238, 170, 255);
                    case 'W':
                        return new Color32(255, 255, 246, 255);
                    default:
                        return new Color32(0, 0, 0, 0);
                }
            }, new Vector2(0f, .5f));   // from its back end, out to its front
        }

        // A point-filtered sprite painted pixel by pixel by a rule.
        private static Sprite Picture(string name, int w, int h, float pixelsPerUnit,
            Func<int, int, Color32> paint, Vector2? pivot = null)
        {
            // No mipmaps and point filtering keep the pixels sharp. HideAndDontSave keeps the
            // texture out of the hierarchy and out of saved scenes.
            Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
                name = name
            };
            Color32[] pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = paint(x, y);
            texture.SetPixels32(pixels);
            // Apply uploads the pixels to the GPU; without it the sprite would not show them.
            texture.Apply();
            // With no pivot given, the sprite is centred.
            Sprite made = Sprite.Create(texture, new Rect(0f, 0f, w, h), pivot ?? new Vector2(.5f, .5f), pixelsPerUnit);
            made.name = name;
            return made;
        }
    }
}
