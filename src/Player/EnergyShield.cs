using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A ball of light the body keeps around it. It comes up with Raise and falls with Drop, and
    /// shows wherever it is raised - an NPC wears the same component, so a raised shield reads the
    /// same from both sides. With stopsShots it stands in the way of shots (Along), and with a
    /// strength it gives way once enough damage has been dealt to it (Absorb).
    /// </summary>
    /// <remarks>
    /// The ball is the shader's (Shaders/EnergyShield, loaded from Resources), drawn on a sprite
    /// quad over its rectangle, in the Effects sorting layer at order 20.
    /// </remarks>
    public sealed class EnergyShield : MonoBehaviour
    {
        // How many hits can show at once, and how long a hit lasts.
        private const int Hits = 8;
        /// <summary>
        /// Eight slots in a ring: a ninth hit within 0.7 seconds takes the oldest slot, so the
        /// oldest mark vanishes early.
        /// </summary>
        private const float HitLasts = 0.7f;

        /// <summary>The square root of 2: heights are squashed by it when they are drawn.</summary>
        private const float Root2 = 1.4142135f;

        // What the shader reads.
        private static readonly int ColourId = Shader.PropertyToID("_Colour");
        private static readonly int HitColourId = Shader.PropertyToID("_HitColour");
        private static readonly int PixelsId = Shader.PropertyToID("_Pixels");
        private static readonly int PowerId = Shader.PropertyToID("_Power");
        private static readonly int OriginId = Shader.PropertyToID("_Origin");
        private static readonly int HitsId = Shader.PropertyToID("_Hits");

        // The dome's cut: its middle above the feet, and the bottom and top of what is drawn,
        // in radii.
        private static readonly int HeightId = Shader.PropertyToID("_Height");
        private static readonly int LowId = Shader.PropertyToID("_Low");
        private static readonly int HighId = Shader.PropertyToID("_High");

        /// <summary>Every enabled shield.</summary>
        public static readonly List<EnergyShield> All = new List<EnergyShield>();

        [Tooltip("Seconds to come up, and to fall.")]
        public float riseTime = 0.35f;

        [Tooltip("Seconds to come up, and to fall.")]
        public float fallTime = 0.22f;

        [Tooltip("The ball's radius, world units.")]
        public float radius = 1.1f;

        [Tooltip("Its middle over the ground under the body, world units. 0 = a dome on the ground.")]
        public float height = 0.6f;

        [Tooltip("Where its generator sits, from the body's feet as drawn, world units: the ball swells out of this point and falls back into it.")]
        public Vector2 generator = new Vector2(0f, 0.45f);
        public Color colour = new Color(0.42f, 0.72f, 1f, 1f);
        public Color hitColour = new Color(0.85f, 0.95f, 1f, 1f);

        [Tooltip("Stops rounds and blasts from outside it while it is up.")]
        public bool stopsShots;
        /// <summary>
        /// Per slot: x, y where it landed in radii from the middle; z its age in seconds, or -1
        /// when empty; w how bright it is.
        /// </summary>
        private readonly Vector4[] _hits = new Vector4[Hits];
        private readonly float[] _struckAt = new float[Hits];
        private SpriteRenderer _look;
        private MaterialPropertyBlock _block;
        private int _next;

        [NonSerialized] public AudioClip upSound;
        [NonSerialized] public AudioClip downSound;

        public bool Up { get; private set; }
        public float Power { get; private set; }

        /// <summary>The shield gave way: its strength ran out.</summary>
        public event Action Broke;

        [Tooltip("The damage it takes before it gives way. 0 = it never does.")]
        public float strength;

        /// <summary>Shared by every shield; made in Make() the first time one is drawn.</summary>
        private static Material _material;

        /// <summary>A plain white square: the shader shapes it into the ball.</summary>
        private static Sprite _square;

        /// <summary>
        /// Runs before each play session, so a material or sprite kept from an earlier session is
        /// never reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _material = null;
            _square = null;
        }

        /// <summary>Puts one on a body that has none, or takes its numbers.</summary>
        public static EnergyShield On(GameObject body, float radius, Color? colour = null)
        {
            if (body == null)
                return null;

            // Reused when present, so a body never carries two shields; only radius and, when
            // given, colour are overwritten.
            if (!body.TryGetComponent(out EnergyShield now))
                now = body.AddComponent<EnergyShield>();

            now.radius = radius;
            if (colour.HasValue)
                now.colour = colour.Value;

            return now;
        }

        private void Awake()
        {
            for (int i = 0; i < Hits; ++i)
            {
                _hits[i] = new Vector4(0f, 0f, -1f, 0f);
                // An infinite past makes the age infinite, so an unused slot is never shown as a
                // hit.
                _struckAt[i] = float.NegativeInfinity;
            }
        }

        private void OnEnable() => All.Add(this);

        /// <summary>The shield comes up, the noise once when it does.</summary>
        public void Raise()
        {
            if (!Up)
                Say(upSound);

            // Only the flag changes: Power climbs towards 1 in LateUpdate, and shots stop only
            // once it reaches 0.5.
            Up = true;
        }

        /// <summary>It falls away, and the noise again when it does.</summary>
        public void Drop()
        {
            if (Up)
                Say(downSound);

            Up = false;
        }

        private void Say(AudioClip clip)
        {
            if (clip != null && !Core.Headless.Active)
                AudioSource.PlayClipAtPoint(clip, transform.position, 0.9f);
        }

        /// <summary>Puts it up or down at once, with no rise or fall and no noise.</summary>
        public void Set(bool up)
        {
            // Power jumps straight to its end, so the shield stops shots this very frame.
            Up = up;
            Power = up ? 1f : 0f;
        }

        /// <summary>The feet: where the body stands.</summary>
        private Vector2 Feet => transform.position;

        /// <summary>The dome's middle, its height above the feet.</summary>
        private Vector2 Middle => Feet + Vector2.up * Mathf.Max(0f, height);

        /// <summary>Where the point above 'ground' is drawn, 'over' being its height.</summary>
        public Vector2 Shown(Vector2 ground, float over)
        {
            Vector2 feet = Feet;
            // Heights count from the middle and are squashed by √2. Height 0.6 with the point at
            // the feet and over = 0 draws 0.6 / 1.414 ≈ 0.42 below the middle.
            return Middle + new Vector2(
                ground.x - feet.x,
                (over - Mathf.Max(0f, height) + ground.y - feet.y) / Root2);
        }

        /// <summary>The shield standing between a strike's hand and its mark, where the mark
        /// stands in 'toGround' at height 'toHeight', or null: the nearest the segment from
        /// 'fromGround' reaches, each checking and each answering in its own plane - feet on the
        /// ground, and above it where the hand and the mark are.</summary>
        public static EnergyShield Along(
            Vector2 fromGround, float fromHeight, Vector2 toGround, float toHeight,
            out float at, out Vector2 drawn)
        {
            EnergyShield shield = null;
            // Any real crossing has t between 0 and 1, so starting at 2 lets the first one in and
            // then keeps only nearer ones.
            at = 2f;
            drawn = toGround + Vector2.up * toHeight;

            for (int i = 0; i < All.Count; ++i)
            {
                EnergyShield one = All[i];
                // A shield less than half up lets shots through.
                if (one == null || !one.stopsShots || one.Power < 0.5f)
                    continue;

                Vector2 middle = one.Feet;
                Vector3 from = new Vector3(fromGround.x - middle.x, fromGround.y - middle.y,
                                           fromHeight - one.height);

                // A strike from inside the ball is not stopped by it.
                if (from.sqrMagnitude <= one.radius * one.radius)
                    continue;

                Vector3 delta = new Vector3(toGround.x - fromGround.x, toGround.y - fromGround.y,
                                            toHeight - fromHeight);

                float a = delta.sqrMagnitude;
                // A segment with no length has no crossing to find, and skipping it keeps 2a from
                // being zero.
                if (a < 1e-8f)
                    continue;

                float b = 2f * Vector3.Dot(from, delta);
                float c = from.sqrMagnitude - one.radius * one.radius;
                float d = b * b - 4f * a * c;
                if (d < 0f)
                    continue;

                // The smaller root is where the segment enters the ball. t below 0 means the ball
                // lies behind the hand, above 1 that the segment ends short of it.
                float t = (-b - Mathf.Sqrt(d)) / (2f * a);
                if (t < 0f || t > 1f || t >= at)
                    continue;

                at = t;
                drawn = one.Shown(
                    Vector2.Lerp(fromGround, toGround, t),
                    Mathf.Lerp(fromHeight, toHeight, t));
                shield = one;
            }

            return shield;
        }

        /// <summary>Takes a hit: it shows where it landed. Strength, when the pack has any, is
        /// spent by the machine deciding damage (Net.Authority); on zero it gives way and says
        /// so (Broke).</summary>
        public void Absorb(Vector2 drawn, float damage)
        {
            // Every machine shows the hit. Brightness is 0.35 with no damage, 0.55 at 12 damage
            // and full from 39 upward.
            Hit(drawn, Mathf.Clamp01(0.35f + damage / 60f));

            // Only the deciding machine spends strength. A lowered shield or one with 0 strength
            // loses none.
            if (strength <= 0f || !Net.Authority.Decides || !Up)
                return;

            strength -= damage;
            if (strength > 0f)
                return;

            strength = 0.001f;                   // never 0 again: 0 is the unbreakable case
            // Dropped before Broke is raised, so listeners already see Up false, and the down
            // noise plays.
            Drop();
            Broke?.Invoke();
        }

        /// <summary>Whether a point at (ground plane, height) is inside the raised ball.</summary>
        public bool Covers(Vector2 ground, float over = 0.6f)
        {
            Vector2 feet = Feet;
            Vector3 at = new Vector3(ground.x - feet.x, ground.y - feet.y, over - height);
            return Power > 0.5f && at.sqrMagnitude <= radius * radius;
        }

        /// <summary>A hit landed on the ball: it shows where (a world point), briefly.</summary>
        /// <param name="strength">1 for a full hit; a lighter one shows fainter.</param>
        public void Hit(Vector2 drawn, float strength = 1f)
        {
            // The floor of 0.01 keeps a zero radius from dividing by zero.
            Vector2 from = (drawn - Middle) / Mathf.Max(0.01f, radius);
            _hits[_next] = new Vector4(from.x, from.y, 0f, Mathf.Clamp01(strength));
            _struckAt[_next] = Time.time;
            _next = (_next + 1) % Hits;
        }

        private void LateUpdate()
        {
            // Runs before the headless return, so Power still climbs and falls where nothing is
            // drawn, and Along reads it there. With riseTime 0.35, 0 reaches 1 in 0.35 seconds.
            Power = Mathf.MoveTowards(Power, Up ? 1f : 0f,
                                      Time.deltaTime / Mathf.Max(0.01f, Up ? riseTime : fallTime));

            if (Core.Headless.Active)
                return;

            // Time has passed since a hit was last sent, so its age has to be re-sent every frame:
            // a hit's value is how long ago it was struck, and a slot with no live hit is -1.
            // Eight float4s, copied, not allocated.
            bool shown = false;
            for (int i = 0; i < Hits; ++i)
            {
                float age = Time.time - _struckAt[i];
                bool alive = age < HitLasts;
                _hits[i].z = alive ? age : -1f;
                shown |= alive;
            }

            // A fading hit keeps the quad drawn even once the shield is fully down.
            if (Power <= 0f && !shown)
            {
                if (_look != null)
                    _look.enabled = false;
                return;
            }

            // When the shader is missing nothing is drawn, and Make is tried again the next frame.
            if (_look == null && !Make())
                return;

            _look.enabled = true;

            // The rectangle, whose corners the shader hides: wide and high enough to cover the
            // dome, held over its middle.
            float span = Mathf.Max(0.01f, radius);

            // Where the ground cuts the ball, in radii: the drawn bottom reaches down to the cut,
            // the top is the full ball.
            float c = Mathf.Max(0f, height) / span;
            // When c reaches 1 the ball clears the ground and the whole ball is drawn. Radius 1.1
            // and height 0.6 give c ≈ 0.545 and low ≈ -(0.545 + 0.838) / 1.414 ≈ -0.98.
            float low = c >= 1f ? -1f : -(c + Mathf.Sqrt(1f - c * c)) / Root2;
            float high = 1f;

            Transform t = _look.transform;
            Vector3 centre = Middle;
            t.position = centre + new Vector3(0f, (low + high) * 0.5f * span, 0f);
            t.rotation = Quaternion.identity;
            Vector3 held = transform.lossyScale;
            // The square sprite is 1 world unit, and dividing by the body's scale keeps the quad 2
            // × radius wide in the world whatever the body's scale: 2.2 for radius 1.1.
            t.localScale = new Vector3(2f * span / Mathf.Max(0.01f, Mathf.Abs(held.x)),
                                       (high - low) * span / Mathf.Max(0.01f, Mathf.Abs(held.y)), 1f);

            _look.GetPropertyBlock(_block);
            _block.SetColor(ColourId, colour);
            _block.SetColor(HitColourId, hitColour);
            // 24 per world unit across the diameter: radius 1.1 gives round(52.8) = 53.
            _block.SetFloat(PixelsId, Mathf.Round(2f * span * 24f));
            _block.SetFloat(PowerId, Power);
            _block.SetFloat(HeightId, c);
            _block.SetFloat(LowId, low);
            _block.SetFloat(HighId, high);
            // The generator is taken relative to the middle, in radii: (0, 0.45 - 0.6) / 1.1 ≈ (0,
            // -0.14).
            _block.SetVector(OriginId, (Vector4)((generator - new Vector2(0f, Mathf.Max(0f, height))) / span));
            _block.SetVectorArray(HitsId, _hits);
            _look.SetPropertyBlock(_block);
        }

        /// <summary>Builds the quad and its renderer the first time the shield is shown: the
        /// shared material, a small white square, and a SpriteRenderer in the Effects layer.
        /// False when the shader cannot be found.</summary>
        private bool Make()
        {
            if (_material == null)
            {
                Shader shader = Resources.Load<Shader>("Shaders/EnergyShield");
                if (shader == null)
                    return false;

                _material = new Material(shader) {name = "Energy shield"};
            }

            if (_square == null)
            {
                // Four pixels at 4 pixels per unit makes a square exactly 1 world unit across,
                // which the scale above depends on.
                Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) {name = "Energy shield square"};
                Color32[] pixels = new Color32[16];
                for (int i = 0; i < pixels.Length; ++i)
                    pixels[i] = new Color32(255, 255, 255, 255);

                texture.SetPixels32(pixels);
                texture.Apply();

                _square = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f),
                                        new Vector2(0.5f, 0.5f), 4f, 0u, SpriteMeshType.FullRect);
            }

            // The ball is drawn by the shader on its own quad, a child of the body.
            GameObject body = new GameObject("Energy shield");
            // Without keeping world position, the quad sits at the body's origin; LateUpdate then
            // places it.
            body.transform.SetParent(transform, false);
            _look = body.AddComponent<SpriteRenderer>();
            _look.sprite = _square;
            _look.sharedMaterial = _material;
            _look.sortingLayerName = "Effects";
            _look.sortingOrder = 20;
            _block = new MaterialPropertyBlock();
            return true;
        }

        private void OnDisable()
        {
            All.Remove(this);

            // The quad is this object's child: it is hidden with it.
            if (_look != null)
                _look.enabled = false;
        }
    }
}
