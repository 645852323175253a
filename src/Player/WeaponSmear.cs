using UnityEngine;
using System.Collections.Generic;

namespace Player
{
    /// <summary>
    /// On a quick swing the ghost of where the blade has been smears on behind it - only while
    /// the weapon is attacking and only fast - drawn from part-way up the blade to the tip and
    /// swept away over a moment. It is a mesh of its own, kept on a child object.
    /// </summary>
    [RequireComponent(typeof(ProceduralWeapon))]
    public class WeaponSmear : MonoBehaviour
    {
        [Tooltip("How strong the smear is at its brightest."), Range(0f, 1f)] public float opacity = 0.75f;
        [Tooltip("Take the colour from the weapon sprite. Off, it uses the colour below.")] public bool colourFromWeapon = true;
        public Color colour = new(0.62f, 0.68f, 0.78f, 1f);
        [Tooltip("Where along the blade the smear starts - 0 at the hilt, 1 at the tip."), Range(0f, 1f)] public float from = 0.3f;
        [Tooltip("How many streaks the tail tears into."), Range(2f, 16f)] public float streaks = 7f;
        [Tooltip("How fast the tip has to move, units a second, before it smears."), Min(0f)] public float minSpeed = 12f;
        [Tooltip("How much of the swing the smear covers, in seconds of movement."), Range(0.01f, 0.15f)] public float length = 0.045f;
        [Tooltip("A blade of light (a lightsaber): the smear is added on, drawn over the night's dark, white-hot at its edge.")] public bool glow;
        [Tooltip("How much the weapon's own colour is lightened for the smear."), Range(0f, 1f)] public float lighten;

        /// <summary>
        /// Each gap between two samples is cut into this many slices, and the newest sample adds
        /// one row of its own. With 4 samples that is 3 × 5 + 1 = 16 rows, or 32 vertices.
        /// </summary>
        private const int Steps = 5;

        // A finishing stroke's smear: a longer tail, a lower speed floor, starting nearer the
        // hilt, whiter and with a brighter core. It lasts until no fast sample is left.
        private const float FinishLength = 2.4f;
        /// <summary>
        /// With the defaults, the finish's tail lasts 0.045 × 2.4 = 0.108 s. Its speed floor drops
        /// from 12 to 6 units a second, and it starts at 0.3 × 0.4 = 0.12 of the blade.
        /// </summary>
        private const float FinishSpeed = 0.5f;
        private const float FinishFrom = 0.4f;
        private const float FinishLight = 0.45f;
        private const float FinishCore = 0.55f;

        // How wide a thrust's tapered point is, in world units.
        private const float PointWidth = 0.16f;

        /// <summary>
        /// Per-smear values go through a property block, so every smear can share the one static
        /// material.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int StreaksId = Shader.PropertyToID("_Streaks");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static readonly int CoreId = Shader.PropertyToID("_Core");
        private static readonly int FullId = Shader.PropertyToID("_Full");

        /// <summary>
        /// Angle is in degrees and Time is Time.time when taken. Samples are only ever appended, so
        /// the list stays in time order.
        /// </summary>
        private struct Sample { public Vector2 Hilt; public float Angle, Length, Time; public bool Fast; }

        private readonly List<Sample> _samples = new();
        private readonly List<Vector3> _vertices = new();
        private readonly List<Vector2> _uvs = new();
        private readonly List<Color> _colors = new();
        private readonly List<int> _triangles = new();

        private ProceduralWeapon _weapon;
        private MeshRenderer _renderer;
        private Mesh _mesh;
        private MaterialPropertyBlock _block;
        private Color _tint = Color.white;
        private Vector2 _lastTip;
        private bool _hasLast, _wasShowing;
        private bool _finish;
        private float _span, _seed;
        private Sprite _tintOf;
        private static Material _material, _glowMaterial;

        private void Awake() => _weapon = GetComponent<ProceduralWeapon>();

        private void OnDisable()
        {
            // Forgetting the last tip matters here. After a re-enable, the first speed would
            // otherwise span the whole gap and could read as a fast swing.
            _samples.Clear();
            _hasLast = false;
            _finish = false;
            Hide();
        }

        private void OnDestroy()
        {
            // The child object and the mesh were made in code, so nothing else frees them.
            if (_renderer != null) Destroy(_renderer.gameObject);
            if (_mesh != null) Destroy(_mesh);
        }

        private void LateUpdate()
        {
            // With the weapon off, the tail still runs out while any fast sample is left. New
            // samples then never count as fast, so it fades rather than vanishing.
            if (!_weapon.enabled && !FastLeft())
            {
                _samples.Clear();
                _hasLast = false;
                Hide();
                return;
            }

            var sprite = _weapon.weaponSprite;
            if (sprite == null || sprite.sprite == null || !sprite.enabled || !sprite.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }
            // While paused, no speed can be measured, and the mesh is left standing rather than
            // hidden.
            if (Time.deltaTime <= 0f) return;

            if (!Blade(sprite, out Vector2 hilt, out Vector2 tip)) return;
            // A melee weapon's finishing stroke arms the finish; a lit blade never does.
            if (!glow && _weapon is MeleeWeapon melee && melee.FinishingNow != null) _finish = true;
            _span = _finish ? length * FinishLength : length;
            float dt = Time.deltaTime;
            // The first frame after a reset has no previous tip, so its speed is 0 and it is never
            // fast.
            float speed = _hasLast ? Vector2.Distance(tip, _lastTip) / dt : 0f;
            _lastTip = tip;
            _hasLast = true;

            var arrow = tip - hilt;
            _samples.Add(new Sample
            {
                Hilt = hilt,
                Angle = Mathf.Atan2(arrow.y, arrow.x) * Mathf.Rad2Deg,
                Length = arrow.magnitude,
                Time = Time.time,
                // Only a real swing leaves a tail: the tip must be fast and the weapon attacking.
                // A finish takes the slower floor, so it still leaves one at its gentler pace.
                Fast = speed >= (_finish ? minSpeed * FinishSpeed : minSpeed) && _weapon.enabled && _weapon.IsAttacking,
            });

            // Samples are in time order, so every one older than the span sits at the front.
            int cut = 0;
            while (cut < _samples.Count && Time.time - _samples[cut].Time > _span) cut++;
            _samples.RemoveRange(0, cut);

            bool any = false;
            foreach (var sample in _samples) any |= sample.Fast;
            if (!any) _finish = false;
            // A strip needs at least two samples.
            if (!any || _samples.Count < 2)
            {
                Hide();
                return;
            }
            // A new seed is taken only when a smear starts, so the streaks hold still for the
            // whole of one smear.
            if (!_wasShowing) _seed = Random.value * 100f;
            Build(sprite);
        }

        /// <summary>
        /// Projects the four corners of the sprite's bounds onto the blade's direction. The lowest
        /// projection is the hilt and the highest the tip, however the sprite is rotated. Returns
        /// false when they are 0.01 units or less apart.
        /// </summary>
        private bool Blade(SpriteRenderer sprite, out Vector2 hilt, out Vector2 tip)
        {
            float angle = (transform.eulerAngles.z + _weapon.spriteBladeAngle) * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

            var bounds = sprite.sprite.bounds;
            var space = sprite.transform;
            var origin = (Vector2)space.TransformPoint(bounds.center);
            float low = float.MaxValue, high = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3(i % 2 == 0 ? bounds.min.x : bounds.max.x, i < 2 ? bounds.min.y : bounds.max.y, 0f);
                float along = Vector2.Dot((Vector2)space.TransformPoint(corner) - origin, direction);
                low = Mathf.Min(low, along);
                high = Mathf.Max(high, along);
            }

            hilt = origin + direction * low;
            tip = origin + direction * high;
            return high - low > 0.01f;
        }

        private void Build(SpriteRenderer sprite)
        {
            MakeRenderer();
            // Material and sorting are set on every build, so toggling glow takes effect on the
            // next frame.
            if (glow)
            {
                // Added on, drawn over everything in the effects layer.
                _renderer.sharedMaterial = GlowMaterial();
                _renderer.sortingLayerName = "Effects";
                _renderer.sortingOrder = 40;
            }
            else
            {
                // Behind the weapon, so it reads as trailing it rather than over the top of it.
                _renderer.sharedMaterial = Material();
                _renderer.sortingLayerID = sprite.sortingLayerID;
                _renderer.sortingOrder = sprite.sortingOrder - 1;
            }
            // The average is cached per sprite and taken again only when the sprite changes.
            if (colourFromWeapon && _tintOf != sprite.sprite)
            {
                _tintOf = sprite.sprite;
                _tint = SpriteTint.Average(sprite.sprite, colour);
            }

            // The sprite renderer's own colour tints the average. A lighten of 0 keeps it as it
            // is; 1 turns it white.
            var tinted = colourFromWeapon
                ? Color.Lerp(_tint * sprite.color, Color.white, lighten)
                : colour;
            tinted.a = opacity;

            // A finishing stroke whitens the smear and holds it near full opacity.
            if (_finish)
            {
                tinted = Color.Lerp(tinted, Color.white, FinishLight);
                // At least 0.95, or the set opacity where that is higher.
                tinted.a = Mathf.Max(opacity, 0.95f);
            }

            _block ??= new MaterialPropertyBlock();
            _block.SetColor(ColorId, tinted);
            _block.SetFloat(StreaksId, streaks);
            _block.SetFloat(SeedId, _seed);
            // A lit blade keeps a white line down its own middle, because a blade of light is white
            // there; a finish gets a softer one.
            _block.SetFloat(CoreId, glow ? 0.85f : _finish ? FinishCore : 0f);
            _block.SetFloat(FullId, glow ? 1f : 0f);
            _renderer.SetPropertyBlock(_block);

            var space = _renderer.transform;
            _vertices.Clear();
            _uvs.Clear();
            _colors.Clear();
            _triangles.Clear();

            // Ages run from the newest sample, not Time.time. The newest row is age 0; one a full
            // span older is 1.
            float now = _samples[^1].Time;
            float start = _finish ? from * FinishFrom : from;
            // A finishing thrust - the tip travelling along the blade - gets a tapered point
            // either side of the tip's path instead of a ribbon.
            if (_finish && Thrust(out Vector2 across))
            {
                Point(space, across, now);
                Point(space, -across, now);
                Fill();
                return;
            }

            for (int sample = 0; sample < _samples.Count; sample++)
            {
                var from = _samples[sample];
                var to = sample + 1 < _samples.Count ? _samples[sample + 1] : from;
                int steps = sample + 1 < _samples.Count ? Steps : 1;

                for (int step = 0; step < steps; step++)
                {
                    // t runs from 0 to 0.8. The row at t = 1 is the next sample's own first row,
                    // so no row is doubled.
                    float t = step / (float)steps;
                    var lerped = Vector2.Lerp(from.Hilt, to.Hilt, t);
                    // LerpAngle takes the shorter way round, so a blade crossing 180° doesn't
                    // sweep the long way.
                    float angle = Mathf.LerpAngle(from.Angle, to.Angle, t) * Mathf.Deg2Rad;
                    float length = Mathf.Lerp(from.Length, to.Length, t);
                    var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

                    float age = Mathf.Clamp01((now - Mathf.Lerp(from.Time, to.Time, t)) / _span);
                    // Alpha is 1 where either end of this stretch was fast, 0 otherwise.
                    var slots = new Color(1f, 1f, 1f, from.Fast || to.Fast ? 1f : 0f);

                    // Points are worked out in world space, but the mesh is drawn with the child's
                    // transform. uv.x carries the age; uv.y is 0 at the inner edge and 1 at the
                    // tip.
                    _vertices.Add(space.InverseTransformPoint(lerped + direction * (length * start)));
                    _vertices.Add(space.InverseTransformPoint(lerped + direction * length));
                    _uvs.Add(new Vector2(age, 0f));
                    _uvs.Add(new Vector2(age, 1f));
                    _colors.Add(slots);
                    _colors.Add(slots);
                }
            }

            Strip(0);
            Fill();
        }

        /// <summary>
        /// Whether the tip has travelled far enough, and mostly along the blade, to count as a
        /// thrust; <paramref name="across"/> is the direction square to the newest blade.
        /// </summary>
        private bool Thrust(out Vector2 across)
        {
            // A squared travel over 0.02 means the tip moved more than about 0.14 units. A |dot|
            // over 0.8 keeps that within about 37° of the blade's line, forward or back.
            var oldest = _samples[0];
            var newest = _samples[^1];
            float angle = newest.Angle * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var travel = Tip(newest) - Tip(oldest);
            across = new Vector2(-direction.y, direction.x);
            return travel.sqrMagnitude > 0.02f && Mathf.Abs(Vector2.Dot(travel.normalized, direction)) > 0.8f;
        }

        private static Vector2 Tip(Sample sample)
        {
            float angle = sample.Angle * Mathf.Deg2Rad;
            return sample.Hilt + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * sample.Length;
        }

        /// <summary>
        /// One half of the point. The outer edge sits PointWidth across from the tip's path and
        /// narrows to 40% at full age (0.16 down to 0.064 units). The inner edge is the path
        /// itself.
        /// </summary>
        private void Point(Transform space, Vector2 across, float newest)
        {
            int first = _vertices.Count;
            foreach (var sample in _samples)
            {
                float age = Mathf.Clamp01((newest - sample.Time) / _span);
                var slots = new Color(1f, 1f, 1f, sample.Fast ? 1f : 0f);
                var tip = Tip(sample);
                _vertices.Add(space.InverseTransformPoint(tip + across * (PointWidth * (1f - age * 0.6f))));
                _vertices.Add(space.InverseTransformPoint(tip));
                _uvs.Add(new Vector2(age, 0f));
                _uvs.Add(new Vector2(age, 1f));
                _colors.Add(slots);
                _colors.Add(slots);
            }
            // Stripped from its own first vertex, so the two halves are never joined to each
            // other.
            Strip(first);
        }

        private void Strip(int from)
        {
            // Rows come in pairs: (v, v+1) and (v+2, v+3) make a quad of two triangles. Fewer than
            // two rows give no triangles.
            for (int v = from; v + 3 < _vertices.Count; v += 2)
            {
                _triangles.Add(v);
                _triangles.Add(v + 1);
                _triangles.Add(v + 2);
                _triangles.Add(v + 1);
                _triangles.Add(v + 3);
                _triangles.Add(v + 2);
            }
        }

        private void Fill()
        {
            // Clear first, because the vertex count changes from frame to frame and old triangles
            // could point past the new vertices.
            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetColors(_colors);
            _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();

            _renderer.enabled = true;
            _wasShowing = true;
        }

        private void Hide()
        {
            // Acts only when switching away from showing. Clearing _wasShowing also lets the next
            // smear take a fresh seed.
            if (!_wasShowing) return;
            _wasShowing = false;
            if (_renderer != null) _renderer.enabled = false;
        }

        private bool FastLeft()
        {
            foreach (var sample in _samples) if (sample.Fast) return true;
            return false;
        }

        private void MakeRenderer()
        {
            if (_renderer != null) return;

            var holder = new GameObject("Smear");
            holder.transform.SetParent(transform, false);
            _mesh = new Mesh { name = "Weapon Smear" };
            _mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = holder.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = Material();
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
        }

        private static Material Material()
        {
            if (_material == null)
            {
                var shader = Resources.Load<Shader>("Smear/SmearRibbon");
                // Falls back to the built-in sprite shader when the ribbon shader isn't found in
                // Resources.
                _material = new Material(shader != null ? shader : Shader.Find("Sprites/Default"))
                {
                    name = "Weapon Smear",
                };
            }
            return _material;
        }

        /// <summary>The same streaks, added on rather than laid over: over a dark world an
        /// additive trail lets the blade read as a line of light rather than a tinted ribbon.</summary>
        private static Material GlowMaterial()
        {
            if (_glowMaterial == null)
            {
                // A copy of the base material that blends the source by its alpha and adds it onto
                // what is already drawn.
                _glowMaterial = new Material(Material()) { name = "Weapon Smear Glow" };
                _glowMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _glowMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            }
            return _glowMaterial;
        }
    }
}
