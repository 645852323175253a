using System.Collections.Generic;
using static Core.Enums;
using Net.Bodies;
using UnityEngine;
using UnityEngine.Rendering;

namespace Player
{
    /// <summary>
    /// Footprints the ground keeps: pooled sprites pressed into soft ground, deeper in mud and snow and none on a
    /// hard floor, and bloody prints for a few steps after a walker has stepped in blood.
    /// </summary>
    public static class Footprints
    {
        /// <summary>
        /// Pixels per unit for a print's sprite; a print is also placed on this grid.
        /// </summary>
        public const float PrintPixelsPerUnit = 64f;

        /// <summary>
        /// A ring of prints. Once all 300 are out, each new print takes the oldest one, which
        /// vanishes at once however young it is.
        /// </summary>
        const int PoolSize = 300;
        /// <summary>How long a print lasts before it is gone.</summary>
        const float Lifetime = 45f;
        /// <summary>How long a print takes to fade once it has begun to.</summary>
        const float FadeTime = 15f;

        /// <summary>
        /// The sole of a print, toes up, heel down.
        /// </summary>
        static readonly string[] Sole =
        {
            "..oXo.",      // the toes
            ".oXXXo",
            "oXXXXo",      // the ball, where the forefoot spreads across the print
            "oXXXXo",
            "oXXXXo",
            ".oXXXo",
            "..oXXo",
            "...oo.",      // the instep, between the ball of the foot and the heel
            ".oXXo.",      // and the heel
            "oXXXXo",
            "oXXXXo",
            ".oXXo.",
        };

        /// <summary>
        /// Filled by Make on first use. An empty or destroyed pool is built again by Take.
        /// </summary>
        static readonly Print[] Pool = new Print[PoolSize];
        static int _next;
        static Material _pressed;
        static Material _painted;
        static Fader _fader;

        public static void Stamp(Vector2 at, GroundMaterial? material, Dir facing, bool leftFoot, float strength,
            object walker = null, float mud = 0f)
        {
            // Mud carried on the walker keeps a print even where the ground keeps none, and a
            // light step keeps 60% of a full one. Mud ground, no mud carried, strength 1 gives
            // 0.75 and strength 0 gives 0.45. A bare floor with mud 1 gives 0.75.
            float depth = Mathf.Max(Depth(material), mud * 0.75f) * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(strength));
            // Mathf.Lerp clamps mud to 0..1, so plain ground shows 15% of the depth and full mud
            // 60%. Dirt at full strength with no mud gives alpha 0.4 * 0.15 = 0.06.
            float shown = Mathf.Lerp(PlainShown, 0.6f, mud);
            // The threshold is on depth alone, so a hard floor with no mud presses nothing.
            if (depth > 0.02f)
                Press(at, facing, leftFoot, false, new Color(1f, 1f, 1f, depth * shown), depth * shown);

            // Blood is printed whatever the ground, hard floor included.
            BloodyPrint(at, facing, leftFoot, walker);
        }

        /// <summary>
        /// One body stepping in blood and walking on out of it: each step leaves a print for a few steps past the
        /// blood itself.
        /// </summary>
        const int BloodySteps = 14;

        /// <summary>
        /// How much of a print on the plain ground reads at all.
        /// </summary>
        const float PlainShown = 0.15f;

        /// <summary>
        /// Steps of blood left for each walker. A key is removed when its count runs out, so the
        /// table holds only walkers still leaving blood.
        /// </summary>
        static readonly Dictionary<object, int> Bloody = new Dictionary<object, int>();
        static readonly Dictionary<(Dir, bool, bool), Sprite> Shapes = new Dictionary<(Dir, bool, bool), Sprite>();

        /// <summary>
        /// How deep the ground keeps a print. Hard surfaces keep none; mud and snow keep the most.
        /// </summary>
        static float Depth(GroundMaterial? material) => material switch
        {
            GroundMaterial.Snow => 0.6f,
            GroundMaterial.Mud => 0.75f,
            GroundMaterial.Dirt => 0.4f,
            GroundMaterial.Gravel => 0.18f,
            GroundMaterial.Grass => 0.12f,
            GroundMaterial.Carpet => 0.07f,
            GroundMaterial.Water => 0f,
            GroundMaterial.Floor or GroundMaterial.Tiles or GroundMaterial.Wood => 0f,
            _ => 0.14f,
        };

        /// <param name="walker">
        /// What keeps the body's count between feet - a creature's own object, so a multi-cell body shares
        /// one count there. Null falls back to the half-unit cell the step lands on.
        /// </param>
        static void BloodyPrint(Vector2 at, Dir facing, bool leftFoot, object walker)
        {
            // Half-unit cells, so a step at (1.3, 0.2) keys on (3, 0). Without a walker, blood
            // only carries on if a later step lands in the same cell.
            object key = walker ?? new Vector2Int(Mathf.RoundToInt(at.x * 2f), Mathf.RoundToInt(at.y * 2f));
            Bloody.TryGetValue(key, out int steps);
            // Standing in blood refills the count on every step.
            if (BloodCanvas.BloodOnGround(at))
                steps = BloodySteps;
            if (steps <= 0)
                return;

            // Step 14 of 14 gives the fresh colour at alpha 0.85, step 7 alpha 0.36, and step 1
            // just over 0.2. Squaring thins the trail quickly.
            float amount = steps / (float)BloodySteps;
            Color colour = Color.Lerp(Blood.Deep, Blood.Fresh, amount);
            colour.a = Mathf.Lerp(0.2f, 0.85f, amount * amount);
            // Strength is the starting alpha, so the fade scales down from it.
            Press(at, facing, leftFoot, true, colour, colour.a);

            // Counted down after printing, so walking out of blood leaves 14 prints: the one on
            // the blood and 13 past it.
            if (steps > 1)
                Bloody[key] = steps - 1;
            else
                Bloody.Remove(key);
        }

        static void Press(Vector2 at, Dir facing, bool leftFoot, bool painted, Color colour, float strength)
        {
            // Null when Make could not build the pool. Make is tried again on the next print.
            Print print = Take();
            if (print == null)
                return;

            print.sprite.sprite = Shape(facing, leftFoot, painted);
            print.sprite.sharedMaterial = painted ? _painted : _pressed;
            // Snapped to the 1/64 grid so texels line up. An x of 1.2345 becomes 79/64 = 1.234375.
            print.sprite.transform.position = new Vector3(Mathf.Round(at.x * PrintPixelsPerUnit) / PrintPixelsPerUnit,
                Mathf.Round(at.y * PrintPixelsPerUnit) / PrintPixelsPerUnit, 0f);
            print.colour = colour;
            print.strength = strength;
            print.born = Time.time;
            print.live = true;
            print.sprite.color = colour;
            // Blood sorts over a pressed print at the same place.
            print.sprite.sortingOrder = painted ? 3 : 2;
            print.sprite.gameObject.SetActive(true);

            // One fader drives every print. It is made again if it has been destroyed.
            if (_fader == null)
                _fader = new GameObject("Footprint Fader").AddComponent<Fader>();
        }

        static Print Take()
        {
            // The Unity null test also catches a pool whose objects were destroyed, as on a scene
            // change, and builds it anew.
            if (Pool[0] == null || !Pool[0].sprite)
                Make();

            // Slots are taken in turn whether live or not, so the slot taken is always the oldest
            // print.
            Print print = Pool[_next];
            _next = (_next + 1) % PoolSize;
            return print;
        }

        static void Make()
        {
            // Without this shader there is no pool and no print of either kind.
            Shader shader = Resources.Load<Shader>("SlashMark");
            if (shader == null)
                return;

            _pressed = new Material(shader) { name = "Footprint", hideFlags = HideFlags.HideAndDontSave };
            // Falls back to the built-in sprite shader when the URP one is not found.
            _painted = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default")
                                    ?? Shader.Find("Sprites/Default"))
            { name = "Bloody Footprint", hideFlags = HideFlags.HideAndDontSave };

            Transform holder = new GameObject("Footprints").transform;
            for (int i = 0; i < PoolSize; i++)
            {
                GameObject instance = new("Print");
                instance.transform.SetParent(holder, false);
                SpriteRenderer sprite = instance.AddComponent<SpriteRenderer>();
                sprite.sortingLayerName = "GroundClutter";
                instance.SetActive(false);
                Pool[i] = new Print { sprite = sprite };
            }
        }

        /// <summary>
        /// The footprints, in the shape of the sole: toes up, heel down, whatever way the body is facing.
        /// Facing right or left turns the shape on its side rather than mirroring it, and the left foot is
        /// the mirror of the right.
        /// </summary>
        static Sprite Shape(Dir facing, bool leftFoot, bool painted)
        {
            if (Shapes.TryGetValue((facing, leftFoot, painted), out Sprite shape) && shape)
                return shape;

            int soleWidth = Sole[0].Length;
            int soleHeight = Sole.Length;
            bool turned = facing is Dir.Left or Dir.Right;
            // One texel of border on each side holds the rim and the raised cells outside the
            // sole. The 6 by 12 sole makes an 8 by 14 texture, or 14 by 8 when turned.
            int width = (turned ? soleHeight : soleWidth) + 2;
            int height = (turned ? soleWidth : soleHeight) + 2;
            float[,] depth = new float[width, height];

            for (int i = 0; i < soleHeight; i++)
            {
                // Texture rows count up from the bottom, so rows are read heel first to put the
                // toes at the top.
                string row = Sole[soleHeight - 1 - i];
                for (int j = 0; j < soleWidth; j++)
                {
                    char cell = row[j];
                    if (cell == '.')
                        continue;

                    // The left foot mirrors the columns before turning, so it stays the mirror of
                    // the right whatever the facing.
                    Vector2Int at = Turn(leftFoot ? soleWidth - 1 - j : j, i, soleWidth, soleHeight, facing);
                    depth[at.x + 1, at.y + 1] = cell == 'X' ? 1f : 0.6f;
                }
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "Footprint",
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    float d = depth[x, y];
                    // The depth at the cell is used only by the painted print. The pressed one
                    // also looks at its neighbours.
                    texture.SetPixel(x, y, painted ? Painted(d) : Pressed(depth, x, y, width, height));
                }
            }
            texture.Apply();

            // Uses the same 64 pixels per unit as Press's grid, so one texel is one grid step.
            shape = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), PrintPixelsPerUnit);
            Shapes[(facing, leftFoot, painted)] = shape;
            return shape;
        }

        /// <summary>
        /// Width and height are the unturned sole's. Down turns it half round, Right and Left a
        /// quarter turn each way, and Up or anything else leaves it as it is.
        /// </summary>
        static Vector2Int Turn(int x, int y, int width, int height, Dir facing) => facing switch
        {
            Dir.Down => new Vector2Int(width - 1 - x, height - 1 - y),
            Dir.Right => new Vector2Int(y, width - 1 - x),
            Dir.Left => new Vector2Int(height - 1 - y, x),
            _ => new Vector2Int(x, y),
        };

        /// <summary>
        /// The print texture for blood: alpha is the blood, colour comes from the sprite's colour at draw.
        /// The deep cells of the sole are solid, its edges a little lighter.
        /// </summary>
        static Color Painted(float depth)
        {
            if (depth <= 0f)
                return Color.clear;
            return new Color(1f, 1f, 1f, depth > 0.8f ? 1f : 0.65f);
        }

        /// <summary>
        /// The print impressed in the ground. The grey is the depth around 0.5: darker at the rim of the print,
        /// lighter in the cells pushed up just above it, and left clear everywhere else.
        /// </summary>
        static Color Pressed(float[,] depth, int x, int y, int width, int height)
        {
            // Anything beyond the texture counts as outside the print.
            bool Inside(int px, int py) => px >= 0 && py >= 0 && px < width && py < height && depth[px, py] > 0f;

            if (Inside(x, y))
            {
                const int Deepest = 3;
                // Ends as the fewest steps, 1 or 2, to an outside cell. A value of 3 means there
                // is none within two steps, and the cell is left clear.
                int rim = Deepest;
                for (int dx = -2; dx <= 2; dx++)
                {
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        int distance = Mathf.Abs(dx) + Mathf.Abs(dy);
                        if (distance > 0 && distance < rim && !Inside(x + dx, y + dy))
                            rim = distance;
                    }
                }
                return rim switch { 1 => Grey(0.44f), 2 => Grey(0.465f), _ => new Color(0.5f, 0.5f, 0.5f, 0f) };
            }

            // Only cells directly above the print in texture space are raised, to 0.53. All others
            // are clear neutral grey.
            return Inside(x, y - 1) ? Grey(0.53f) : new Color(0.5f, 0.5f, 0.5f, 0f);
        }

        static Color Grey(float value) => new Color(value, value, value, 1f);

        sealed class Print
        {
            public SpriteRenderer sprite;
            public float born;
            public float strength;
            /// <summary>
            /// Colour and strength are kept so the fade works from the print's own alpha, not the
            /// already faded one on the sprite.
            /// </summary>
            public Color colour;
            public bool live;
        }

        sealed class Fader : MonoBehaviour
        {
            void Update()
            {
                float now = Time.time;
                foreach (Print print in Pool)
                {
                    // Skips slots not yet built and prints that are not live.
                    if (print is not { live: true })
                        continue;
                    // A sprite destroyed or hidden elsewhere is retired.
                    if (print.sprite == null || !print.sprite.gameObject.activeSelf)
                    {
                        print.live = false;
                        continue;
                    }

                    float age = now - print.born;
                    if (age >= Lifetime)
                    {
                        print.live = false;
                        print.sprite.gameObject.SetActive(false);
                        continue;
                    }
                    // Held at full strength for the first 30 seconds.
                    if (age <= Lifetime - FadeTime)
                        continue;

                    Color colour = print.colour;
                    // Fades over the last 15 seconds. At age 37.5, alpha is half the strength.
                    colour.a = print.strength * Mathf.Clamp01((Lifetime - age) / FadeTime);
                    print.sprite.color = colour;
                }
            }
        }
    }

    /// <summary>
    /// Holds a sprite at full opacity for a moment, then fades it away and removes it - for one-off effect sprites that should simply disappear.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public class FootstepFade : MonoBehaviour
    {
        [Tooltip("Seconds the print stays fully visible before fading.")]
        public float holdTime;
        public float fadeSpeed = 2f;

        SpriteRenderer _sr;
        float _held;

        void Awake()
        {
            _sr = GetComponent<SpriteRenderer>();
        }

        void Update()
        {
            // The hold is counted in scaled frame time, so it pauses with the time scale.
            if (_held < holdTime)
            {
                _held += Time.deltaTime;
                return;
            }

            Color colour = _sr.color;
            colour.a = Mathf.MoveTowards(colour.a, 0f, fadeSpeed * Time.deltaTime);
            _sr.color = colour;
            // MoveTowards reaches 0 exactly, so the object is destroyed on the frame the fade
            // ends.
            if (colour.a <= 0f)
                Destroy(gameObject);
        }
    }
}
