using System.Collections.Generic;
using Audio;
using Core;
using static Core.Enums;
using Environment;
using UnityEngine;
using UnityEngine.Rendering;
using World;
using Debug = UnityEngine.Debug;

namespace Player
{
    /// <summary>
    /// What the rain does to somebody standing in it: they get WET.
    ///
    /// Causes:
    /// - RAIN. WeatherSystem.Rain soaks them slowly; an interior zone that
    ///   covers the feet keeps the rain off.
    /// - WATER. Standing in water - a footstep surface of water, or a water
    ///   area deeper than the ankles - soaks through in seconds.
    ///
    /// Soaked bodies drip, leave wet spots on the ground out of the rain, and
    /// their hair and clothes darken.
    /// </summary>
    public class Wetness : MonoBehaviour
    {
        /// <summary>0 dry .. 1 soaked.</summary>
        public float Value { get; private set; }

        /// <summary>
        /// Both particle objects stay null when headless, and every method that uses them returns
        /// early on null.
        /// </summary>
        ParticleSystem _drips;
        ParticleSystem _spots;

        void Start()
        {
            // Drips are cosmetic and Particle System is one of the things a
            // batch machine must not start.
            if (Headless.Active)
            {
                // Disabling also fires OnDisable, which finds no parts to restore because
                // FindWetParts never ran.
                enabled = false;
                return;
            }

            BuildDrips();
            BuildSpots();
            FindWetParts();
        }

        void OnDisable()
        {
            // Only renderers still showing the colour this component last wrote get their dry
            // colour back. A colour set by anything else since is left alone.
            Dry();
        }

        /// <summary>The trail is the body's, not the puddle's.</summary>
        void OnDestroy()
        {
            // The component can be removed while the body lives. The drip and spot objects are its
            // own children, so they must go with it.
            if (_drips != null) Destroy(_drips.gameObject);
            if (_spots != null) Destroy(_spots.gameObject);
        }

        void Update()
        {
            using (BuildTimes.Time("Wetness"))
                UpdateTimed();
        }

        void UpdateTimed()
        {
            float dt = Time.deltaTime;
            Vector2 feet = transform.position;

            WeatherSystem weather = WeatherSystem.Instance;
            float rain = 0f;
            if (weather != null)
            {
                rain = weather.Rain;
                // Covers is only asked while it rains.
                if (rain != 0f && InteriorZone.Covers(feet)) rain = 0f;
            }

            // The water check is an overlap and a depth lookup. Once a
            // quarter second is far finer than soaking through takes.
            if (Time.time >= _nextWaterCheck)
            {
                _nextWaterCheck = Time.time + 0.25f;

                Character body = GetComponent<Character>();
                // Depth is read at the body's ground line, so a character in the air above water
                // still counts as standing in it.
                Vector2 ground = body != null
                    ? new Vector2(feet.x, body.GroundY)
                    : feet;
                _inWater = StandingInWater(feet) || WaterArea.DepthAt(ground) > 0.03f;
            }

            // Full rain alone gains 1/25 = 0.04 a second. Water adds 1/6 ≈ 0.167, so both together
            // soak a dry body in about 4.8 s.
            float gain = rain / soakTime + (_inWater ? 1f / waterSoakTime : 0f);
            // Any gain at all, even drizzle, stops drying. Rain under 0.0025 gives a gain at or
            // below 0.0001 and counts as none. Drying with the default dryTime takes off 1/90 a
            // second.
            Value = gain > 0.0001f
                ? Mathf.Min(1f, Value + gain * dt)
                : Mathf.Max(0f, Value - dt / dryTime);

            // In the rain the drips would be lost in the rain itself.
            Drip(rain > 0.05f);
            Darken();
        }

        /// <summary>
        /// The splashes: a knot of extra drops flung from a point, carried
        /// along by a push.
        /// </summary>
        public void Shake(Vector2 from, Vector2 push, int count, float spread)
        {
            // Before Start, or headless, this emits nothing.
            if (_drips == null) return;

            // With the shape off, the given position is where the drop appears. Positions are
            // world because the drip system simulates in world space.
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                applyShapeToPosition = false,
            };
            for (int i = 0; i < count; i++)
            {
                emit.position = from + Random.insideUnitCircle * spread;
                // Each drop gets the push, up to 0.7 of jitter, and up to 0.4 of lift.
                emit.velocity = push
                                + Random.insideUnitCircle * 0.7f
                                + Vector2.up * Random.Range(0f, 0.4f);
                emit.startLifetime = Random.Range(0.25f, 0.55f);
                emit.startSize = Random.Range(dripSize * 0.6f, dripSize * 1.1f);
                _drips.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Wet spots left on the ground around a point: a small one-off burst
        /// into the spot emitter, flattened onto the ground.
        /// </summary>
        public void Spatter(Vector2 around, int count, float radius)
        {
            // A count of zero or less emits nothing. Size, colour and life come from the spot
            // system's start settings.
            if (_spots == null) return;

            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                applyShapeToPosition = false,
            };
            for (int i = 0; i < count; i++)
            {
                Vector2 spot = Random.insideUnitCircle * radius;
                // Halving y squashes the circle into an ellipse half as tall, lying on the ground.
                emit.position = around + new Vector2(spot.x, spot.y * 0.5f);
                _spots.Emit(emit, 1);
            }
        }

        /// <summary>Wrings water out of the character: takes wetness off.</summary>
        public void Wring(float amount)
        {
            // A negative amount is treated as zero, so Wring never adds wetness.
            Value = Mathf.Max(0f, Value - Mathf.Max(0f, amount));
        }

        /// <summary>
        /// Hair and clothes: the renderers under this whose name says they are
        /// something you wear, or hair under a hair-visibility parent. Scanned
        /// again every few seconds, not every frame.
        /// </summary>
        static readonly List<SpriteRenderer> Found = new List<SpriteRenderer>();

        void FindWetParts()
        {
            // Rescanning every 3 s picks up clothes that were added or renamed.
            _nextScan = Time.time + 3f;

            // This runs before the scan so cached answers match the current word list.
            CheckNamed();
            // Inactive renderers are included, so clothes switched on later are already tracked.
            GetComponentsInChildren(true, Found);

            foreach (SpriteRenderer found in Found)
            {
                // A renderer already held keeps the dry colour captured when it was first seen.
                if (Has(found) || !IsWetPart(found)) continue;
                // Own and Written both start at the current colour, so the first Darken sees no
                // outside change.
                _parts.Add(new Part
                {
                    Renderer = found,
                    Own = found.color,
                    Written = found.color,
                });
            }

            // Found is shared by every instance. Emptying it keeps it from holding renderers
            // between scans.
            Found.Clear();
            _parts.RemoveAll(p => p.Renderer == null);
        }

        bool Has(SpriteRenderer renderer)
        {
            foreach (Part part in _parts)
                if (part.Renderer == renderer) return true;
            return false;
        }

        bool IsWetPart(SpriteRenderer renderer)
        {
            string name = renderer.name;
            Transform parent = renderer.transform.parent;

            // Hair means a direct parent carries HairVisibility and the name lacks "Head". A head
            // sprite under the same parent stays undarkened.
            if (parent != null
                && name.IndexOf("Head", System.StringComparison.OrdinalIgnoreCase) < 0
                && parent.GetComponent<HairVisibility>() != null
                && renderer.GetComponentInParent<HairVisibility>() != null)
                return true;

            return NamedWet(name);
        }

        /// <summary>
        /// Forgets the cached answers when the word list is another array or
        /// its words have changed.
        /// </summary>
        void CheckNamed()
        {
            string[] now = wetParts;
            // A null list leaves the cache as it is. NamedWet then skips the cache.
            if (now == null) return;

            // Words can be edited in place in the Inspector, so comparing the array reference
            // alone would miss a change. That is why a copy is compared.
            bool same = now == _namedFor && _namedWords.Length == now.Length;
            for (int i = 0; same && i < now.Length; i++) same = now[i] == _namedWords[i];
            if (same) return;

            _named.Clear();
            _namedFor = now;
            _namedWords = (string[])now.Clone();
        }

        bool NamedWet(string name)
        {
            if (wetParts == null) return Named(name);

            if (!_named.TryGetValue(name, out bool wet))
            {
                wet = Named(name);
                // Keys are renderer names compared exactly, while words match them ignoring case.
                _named.Add(name, wet);
            }
            return wet;
        }

        bool Named(string name)
        {
            foreach (string word in wetParts)
            {
                // An empty word would be found at index 0 in every name and mark everything wet.
                if (string.IsNullOrEmpty(word)) continue;
                if (name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Hair and clothes soak DARK: each part's own colour times a flat
        /// factor.
        ///
        /// Per renderer, not a tint over the character: every part keeps its own
        /// dry colour, and a colour somebody else set on the renderer is taken
        /// as its new dry colour. A renderer whose colour would not change is
        /// not written, and nothing is written once fully dry.
        /// </summary>
        void Darken()
        {
            if (Time.time >= _nextScan) FindWetParts();

            // With darken 0.15, soaked gives 0.85 of the dry colour and half wet gives 0.925.
            float shade = 1f - darken * Value;
            // _lastShade starts at 0, so the first frame always writes. The first fully dry frame
            // still writes the dry colours back before writes stop.
            if (shade >= 1f && _lastShade >= 1f) return;

            _lastShade = shade;

            foreach (Part part in _parts)
            {
                if (part.Renderer == null) continue;

                Color current = part.Renderer.color;
                // A colour that differs from what was last written was set by something else.
                if (!Same(current, part.Written))
                {
                    // A changed tint becomes the new dry colour. An alpha-only change, such as a
                    // fade, keeps the dry tint.
                    if (!SameTint(current, part.Written)) part.Own = current;
                    part.Own.a = current.a;
                }

                Color wet = new Color(
                    part.Own.r * shade,
                    part.Own.g * shade,
                    part.Own.b * shade,
                    part.Own.a);

                // Unchanged colours are not written back to the renderer.
                if (!Same(wet, current)) part.Renderer.color = wet;
                // Recorded even when not written, since wet then matches current within tolerance.
                part.Written = wet;
            }
        }

        void Dry()
        {
            foreach (Part part in _parts)
            {
                if (part.Renderer != null && Same(part.Renderer.color, part.Written))
                    part.Renderer.color = part.Own;
            }
        }

        static bool SameTint(Color a, Color b)
        {
            // A tolerance of 0.002 is about half of one 8-bit colour step (1/255 ≈ 0.0039).
            return Mathf.Abs(a.r - b.r) < 0.002f
                   && Mathf.Abs(a.g - b.g) < 0.002f
                   && Mathf.Abs(a.b - b.b) < 0.002f;
        }

        static bool Same(Color a, Color b)
        {
            return SameTint(a, b) && Mathf.Abs(a.a - b.a) < 0.002f;
        }

        /// <summary>
        /// Shared by all instances. Overlaps beyond 16 are not returned.
        /// </summary>
        static readonly Collider2D[] Hits = new Collider2D[16];

        static bool StandingInWater(Vector2 feet)
        {
            // Triggers count, so trigger volumes carrying a footstep material are seen. The
            // hurtbox layer is left out when it exists.
            ContactFilter2D filter = new ContactFilter2D
            {
                useTriggers = true,
                useLayerMask = true,
                layerMask = Hurtbox.Layer >= 0 ? ~(1 << Hurtbox.Layer) : ~0,
            };

            int hits = Physics2D.OverlapPoint(feet, filter, Hits);
            FootstepSoundMaterial top = null;
            for (int i = 0; i < hits; i++)
            {
                FootstepSoundMaterial candidate =
                    Hits[i].GetComponentInParent<FootstepSoundMaterial>();
                if (candidate == null) continue;
                // On equal priority the first hit found is kept.
                if (top == null || candidate.priority > top.priority) top = candidate;
            }

            // Only the top surface decides, so water under a higher-priority surface does not
            // soak.
            return top != null && top.material == GroundMaterial.Water;
        }

        // ------------------------------------------------------------------
        // The drips and the puddle.
        // ------------------------------------------------------------------

        [Tooltip("Seconds of full rain to be soaked through. Lighter rain takes longer.")]
        [Min(0.1f)]
        public float soakTime = 25f;

        [Tooltip("Seconds standing in water to be soaked through.")]
        [Min(0.1f)]
        public float waterSoakTime = 6f;

        [Tooltip("Seconds to dry from soaked out of the rain.")]
        [Min(0.1f)]
        public float dryTime = 90f;

        /// <summary>
        /// Drip rate is lerped by Value squared. At Value 0.5 that is 0.25, giving 0.4 + 0.25 × 8.6
        /// ≈ 2.55 drops a second.
        /// </summary>
        [Header("Drips")]
        [Tooltip("Drops a second when just damp, and when soaked.")]
        public Vector2 dripRate = new Vector2(0.4f, 9f);

        /// <summary>
        /// By default this spans x -0.22..0.22 and y 0.25..1.2, centred 0.725 above the feet.
        /// </summary>
        [Tooltip("Where drops fall from, relative to the character's feet - the body.")]
        public Rect dripArea = new Rect(-0.22f, 0.25f, 0.44f, 0.95f);

        public Color dripColor = new Color(0.7f, 0.8f, 0.95f, 0.8f);

        [Min(0.005f)]
        public float dripSize = 0.045f;

        [Header("Trail")]
        [Tooltip("Wet spots left on the ground a second while soaked - a trail behind them.")]
        [Min(0f)]
        public float spotRate = 5f;

        /// <summary>
        /// If y is below x, every spot lives x seconds.
        /// </summary>
        [Tooltip("Seconds a spot takes to dry off the ground, picked between these.")]
        public Vector2 spotLife = new Vector2(3f, 7f);

        public Color spotColor = new Color(0.08f, 0.1f, 0.14f, 0.3f);

        public string spotSortingLayer = "Ground";

        public int spotSortingOrder = 1000;

        [Header("Soaked Look")]
        [Tooltip("How much darker hair and clothes get when soaked through.")]
        [Range(0f, 0.5f)]
        public float darken = 0.15f;

        /// <summary>
        /// Words match anywhere in the name, ignoring case.
        /// </summary>
        [Tooltip("Sprites with any of these in their name darken when wet - hair and clothes, not skin.")]
        public string[] wetParts = { "Hair", "Helmet", "Clothes", "Cloth", "Boot", "Hood", "Cloak", "Cape", "Shirt", "Pants" };

        /// <summary>Named wet-or-not answers per renderer name: flat compare.</summary>
        readonly Dictionary<string, bool> _named
            = new Dictionary<string, bool>(System.StringComparer.Ordinal);

        string[] _namedFor;
        string[] _namedWords;

        sealed class Part
        {
            public SpriteRenderer Renderer;
            public Color Own;
            public Color Written;
        }

        readonly List<Part> _parts = new List<Part>();

        /// <summary>
        /// Built once and shared by every instance.
        /// </summary>
        static Material _material;
        static Material _spotMaterial;

        static Material SpotMaterial()
        {
            if (_spotMaterial != null) return _spotMaterial;

            // The distance is in pixels over 3 from centre (2.5, 2.5). Under 1.8 px is opaque, up
            // to 2.85 px is half clear, and the corners are clear.
            const int SIZE = 6;
            Texture2D texture = new Texture2D(SIZE, SIZE, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
            };

            // A round spot with a half-clear rim.
            Vector2 centre = new Vector2(2.5f, 2.5f);
            for (int x = 0; x < SIZE; x++)
            {
                for (int y = 0; y < SIZE; y++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), centre) / (SIZE / 2f);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f,
                        distance < 0.6f ? 1f : distance < 0.95f ? 0.5f : 0f));
                }
            }
            texture.Apply();

            Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default");
            if (shader == null) shader = Shader.Find("Sprites/Default");

            _spotMaterial = new Material(shader) { name = "Wet Spots", mainTexture = texture };
            return _spotMaterial;
        }

        float _nextWaterCheck;
        bool _inWater;
        float _nextScan;
        float _lastShade;

        void BuildSpots()
        {
            GameObject spotObject = new GameObject("Wet Spots");
            spotObject.transform.SetParent(transform, false);

            _spots = spotObject.AddComponent<ParticleSystem>();
            // A freshly added system may already be running. Setting it up stopped and then
            // calling Play starts it with these settings.
            _spots.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _spots.main;
            main.loop = true;
            main.playOnAwake = false;
            // Spots land on the ground and sit there in world space, fading
            // as they dry.
            main.startLifetime = new ParticleSystem.MinMaxCurve(
                spotLife.x, Mathf.Max(spotLife.x, spotLife.y));
            main.startSpeed = 0f;
            main.startSize3D = true;
            // With dripSize 0.045, spots are 0.054–0.117 wide and 0.036–0.072 tall, flat on the
            // ground.
            main.startSizeX = new ParticleSystem.MinMaxCurve(dripSize * 1.2f, dripSize * 2.6f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(dripSize * 0.8f, dripSize * 1.6f);
            main.startSizeZ = 1f;
            main.startColor = spotColor;
            // At the default rate of 5 a second and up to 7 s of life, a steady trail holds about
            // 35. The cap also bounds Spatter bursts.
            main.maxParticles = 400;
            // World space leaves spots where they landed as the body walks on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = _spots.emission;
            // Drip sets the rate from how soaked the body is.
            emission.rateOverTime = 0f;

            // The patch follows the BODY on the ground, not a circle around the
            // torso.
            ParticleSystem.ShapeModule shape = _spots.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Rectangle;
            // Defaults give a patch 0.396 wide and 0.18 deep, centred on the feet.
            shape.scale = new Vector3(
                // Body width only.
                dripArea.width * 0.9f,
                0.18f,
                1f);

            ParticleSystem.SizeOverLifetimeModule size = _spots.sizeOverLifetime;
            size.enabled = true;
            // A spot spreads from 0.8 to 1.15 of its size as it dries.
            size.size = new ParticleSystem.MinMaxCurve(
                1f,
                AnimationCurve.EaseInOut(0f, 0.8f, 1f, 1.15f));

            ParticleSystem.ColorOverLifetimeModule colour = _spots.colorOverLifetime;
            colour.enabled = true;
            Gradient gradient = new Gradient();
            // Fades in over the first 5% of life, is at 0.7 by 60%, and is gone at the end.
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.05f),
                    new GradientAlphaKey(0.7f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            colour.color = gradient;

            ParticleSystemRenderer spotRenderer = spotObject.GetComponent<ParticleSystemRenderer>();
            // A spot sits still: drawn as a stretched quad it reads as a
            // streak flying off the body.
            spotRenderer.renderMode = ParticleSystemRenderMode.Billboard;

            spotRenderer.sharedMaterial = SpotMaterial();
            spotRenderer.sortingLayerName = spotSortingLayer;
            spotRenderer.sortingOrder = spotSortingOrder;

            _spots.Play();
        }

        void BuildDrips()
        {
            // The drips in FRONT of the character whose sorting group they ride,
            // or the sprite draws on top of them.
            SortingGroup group = GetComponentInChildren<SortingGroup>();
            // Inside a sorting group the drips are sorted with the character's sprites.
            Transform anchor = group != null ? group.transform : transform;

            GameObject dripObject = new GameObject("Drips");
            dripObject.transform.SetParent(anchor, false);
            // Set in world space after parenting, so the emitter sits at the body's centre
            // whatever the anchor is.
            dripObject.transform.position = transform.position + (Vector3)dripArea.center;

            _drips = dripObject.AddComponent<ParticleSystem>();
            _drips.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _drips.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(dripSize * 0.7f, dripSize * 1.2f);
            main.startColor = dripColor;
            main.gravityModifier = 0.6f;
            main.maxParticles = 200;
            // World space lets drops fall behind a moving body instead of travelling with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = _drips.emission;
            emission.rateOverTime = 0f;   // Drip sets the rate from how soaked the body is

            ParticleSystem.ShapeModule shape = _drips.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Rectangle;
            shape.scale = new Vector3(dripArea.width, dripArea.height, 1f);

            ParticleSystem.ColorOverLifetimeModule colour = _drips.colorOverLifetime;
            colour.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0.5f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f),
                });
            colour.color = gradient;

            ParticleSystemRenderer dripRenderer = dripObject.GetComponent<ParticleSystemRenderer>();
            dripRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            dripRenderer.velocityScale = 0.02f;
            dripRenderer.lengthScale = 1.2f;
            dripRenderer.sharedMaterial = DripMaterial();

            // On the character's own sorting layer, drawn above its sprites.
            SpriteRenderer anyBodyPart = GetComponentInChildren<SpriteRenderer>();
            if (anyBodyPart != null) dripRenderer.sortingLayerID = anyBodyPart.sortingLayerID;
            dripRenderer.sortingOrder = 200;

            _drips.Play();
        }

        static Material DripMaterial()
        {
            if (_material != null) return _material;

            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            texture.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
            texture.Apply();

            Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default");
            if (shader == null) shader = Shader.Find("Sprites/Default");

            _material = new Material(shader) { name = "Drips", mainTexture = texture };
            return _material;
        }

        /// <summary>
        /// Starts at -1, which soaked never takes, so the first call always writes.
        /// </summary>
        float _lastSoaked = -1f;

        void Drip(bool inRain)
        {
            if (_drips == null) return;

            // The rates are only written when the soaked amount changes.
            float soaked = Value > 0.03f && !inRain ? Value * Value : 0f;
            // Value at or below 0.03, or rain, means no drips. Squaring keeps damp bodies sparse.
            // The rates are rewritten whenever Value changes, so writes stop only while soaked
            // holds at 0 or 1.
            if (soaked == _lastSoaked) return;
            _lastSoaked = soaked;

            ParticleSystem.EmissionModule emission = _drips.emission;
            // Just above 0.03 the rate starts near dripRate.x.
            emission.rateOverTime = soaked > 0f ? Mathf.Lerp(dripRate.x, dripRate.y, soaked) : 0f;

            // SOAKED means making a mess: the patch under the body thickens.
            if (_spots != null)
            {
                ParticleSystem.EmissionModule spotEmission = _spots.emission;
                // Soaked 1 leaves 5 spots a second with defaults, and Value 0.5 leaves 1.25.
                spotEmission.rateOverTime = spotRate * soaked;
            }
        }
    }
}
