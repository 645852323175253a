using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Environment
{
    /// <summary>
    /// Draws the level's ground from a <see cref="WeightedRandomTile"/>: every world point the
    /// shader picks a sprite from the tile's own weights, seed, pattern and mirroring - the
    /// tile's inspector is the editor, and its <see cref="WeightedRandomTile.color">color</see>
    /// tones the whole ground.
    ///
    /// <para>Owns a huge quad of its own and its material, so the object needs no
    /// renderer of its own among its components - the tile asset is all the ground there is.</para>
    /// </summary>
    [ExecuteAlways]
    public class GrassGround : MonoBehaviour
    {
        // --- shader properties ---------------------------------------------------

        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Property IDs are looked up once. The names must match the shader's.
        /// </summary>
        static readonly int LutId = Shader.PropertyToID("_Lut");
        static readonly int RectsId = Shader.PropertyToID("_Rects");
        static readonly int EndsId = Shader.PropertyToID("_Ends");
        static readonly int CountId = Shader.PropertyToID("_Count");
        static readonly int SeedId = Shader.PropertyToID("_Seed");
        static readonly int GridId = Shader.PropertyToID("_Grid");
        static readonly int ClumpId = Shader.PropertyToID("_Clump");
        static readonly int PatternId = Shader.PropertyToID("_Pattern");
        static readonly int TurnsId = Shader.PropertyToID("_Turns");
        static readonly int SheetTexelId = Shader.PropertyToID("_SheetTexel");
        static readonly int ColorId = Shader.PropertyToID("_GroundColor");
        static readonly int DepthId = Shader.PropertyToID("_GroundDepth");

        /// <summary>The most sprites the shader's tables hold.</summary>
        const int MaxSprites = 32;

        /// <summary>
        /// The ramp's width in texels, and how many noise samples shape it. Each ramp value is a
        /// multiple of 1 / 4096.
        /// </summary>
        const int LutSize = 1024;
        const int CdfSamples = 4096;

        /// <summary>The quad's half-size: a rotated camera still sees inside it at any size it would.</summary>
        const float Extent = 20000;

        /// <summary>Every enabled grass ground in every open scene - each renders only while it is the
        /// first of these in its own scene carrying a tile, so one scene draws one quad.</summary>
        static readonly List<GrassGround> All = new List<GrassGround>();

        [Tooltip("The tile whose sprites, weights, seed, pattern and mirroring the ground copies. Edit the tile to change the ground.")]
        public WeightedRandomTile tile;

        /// <summary>
        /// Resolved by name each time Apply runs.
        /// </summary>
        public string sortingLayer = "Ground";
        public int sortingOrder = -3;

        [Tooltip("Where cell 0's corner is in the world. The old ground tilemap's grid had it at 0, 0.")]
        public Vector2 cellOrigin = Vector2.zero;

        [Tooltip("One cell's size in world units.")]
        public Vector2 cellSize = Vector2.one;

        [Tooltip("The world z the ground lies at.")]
        public float depth = 0;

        GameObject _holder;
        MeshRenderer _renderer;
        Mesh _quad;
        Material _material;
        Texture2D _lut;
        /// <summary>
        /// The ramp is rebuilt only when the layer count changes.
        /// </summary>
        int _lutLayers;
        float _lutLow;
        float _lutSpan;
        MaterialPropertyBlock _block;

        void OnEnable()
        {
            // Added before Apply, because Apply asks First, which reads this list.
            All.Add(this);
            Apply();
        }

        void OnDisable()
        {
            // When the drawing ground goes, another takes over only once its own Keep or Apply
            // runs.
            All.Remove(this);

            // With the last grass ground gone the field soil is released too.
            if (All.Count == 0)
                FieldSoil.Forget();

            // The hidden pieces are neither saved nor unloaded with the scene, so they are
            // destroyed here. A holder under an object being deactivated in edit mode cannot be
            // destroyed now, so it is kept for reuse when this object is enabled again.
            if (Application.isPlaying || gameObject.activeInHierarchy)
            {
                Gone(_holder);
                _holder = null;
                _renderer = null;
            }

            Gone(_quad);
            Gone(_material);
            Gone(_lut);

            _quad = null;
            _material = null;
            _lut = null;
        }

        // While playing, the render state is re-asserted each frame.
        void LateUpdate()
        {
            // In edit mode nothing re-checks ownership each frame; Apply decides it.
            if (Application.isPlaying)
                Keep();
        }

        /// <summary>Rebuilds what is missing, lets only the scene's first grass ground draw, and
        /// keeps the field soil alive for it.</summary>
        void Keep()
        {
            if (!Builds)
                return;

            // If any piece was lost, a full Apply rebuilds it and sets the renderer's state
            // itself.
            if (_holder == null || _renderer == null || _quad == null || _material == null || _lut == null)
            {
                Apply();
                return;
            }

            var owner = First == this;

            if (_renderer.enabled != owner)
                _renderer.enabled = owner;

            if (owner)
                FieldSoil.Keep();
        }

        /// <summary>The object that owns rendering in its scene: the first enabled one carrying a tile.</summary>
        GrassGround First
        {
            get
            {
                foreach (var candidate in All)
                    if (candidate != null && candidate.gameObject.scene == gameObject.scene && candidate.Builds && candidate.tile != null)
                        return candidate;

                return null;
            }
        }

        /// <summary>
        /// False for objects outside a loaded scene, such as those in a prefab asset.
        /// </summary>
        bool Builds => gameObject.scene.IsValid();

        /// <summary>Readies the material and its layer from the tile.</summary>
        public void Apply()
        {
            if (!Builds || !Settings(out var sheet, out var rects, out var ends, out var count))
            {
                // Nothing to draw: the renderer is hidden.
                if (_renderer != null)
                    _renderer.enabled = false;

                return;
            }

            if (_material == null)
            {
                // In a player, Find returns null when the shader is not included in the build.
                var found = Shader.Find("Hidden/Grass Ground");

                if (found == null)
                {
                    Debug.LogError("Grass ground: shader Hidden/Grass Ground not found.", this);
                    return;
                }

                _material = new Material(found) { name = "Grass Ground", hideFlags = HideFlags.HideAndDontSave };
            }

            // Both the ramp and the shader follow this count of noise octaves, from 1 to 4.
            var layers = Mathf.Clamp(tile.detail, 1, 4);
            Lut(layers);

            var clump = Mathf.Max(1f, tile.clumpSize);
            var stretch = Mathf.Clamp(tile.stretch, 0.25f, 4);

            if (_block == null)
                _block = new MaterialPropertyBlock();

            _block.Clear();

            // Each value goes on both the material and the block, so the shared material draws the
            // same with or without the block.
            Hand(MainTexId, sheet);
            Hand(LutId, _lut);
            Hand(RectsId, rects);
            Hand(EndsId, ends);
            HandInt(CountId, count);
            HandInt(SeedId, tile.seed);

            // A zero or negative cell size reaches the shader as 1e-4.
            Hand(GridId, new Vector4(cellOrigin.x, cellOrigin.y, Mathf.Max(1e-4f, cellSize.x), Mathf.Max(1e-4f, cellSize.y)));
            // With clump 4 and stretch 2, x and y are 0.125 and 0.5. Repeat keeps the seed offsets
            // under about 1000.61 however large the seed; seed 10 gives 371.67 and 717.71.
            Hand(ClumpId, new Vector4(1 / (clump * stretch), stretch / clump, Mathf.Repeat(tile.seed * 37.13f, 1000) + 0.37f, Mathf.Repeat(tile.seed * 71.71f, 1000) + 0.61f));
            // The ramp's low end and its inverse span travel in the spare w slots of this vector
            // and the next.
            Hand(PatternId, new Vector4(tile.pattern == WeightedRandomTile.Pattern.Clumps ? 1 : 0, tile.scatter, layers, _lutLow));
            Hand(TurnsId, new Vector4(tile.randomFlipX ? 1 : 0, tile.randomFlipY ? 1 : 0, tile.randomRotation ? 1 : 0, 1 / _lutSpan));
            Hand(SheetTexelId, new Vector4(1f / sheet.width, 1f / sheet.height, sheet.width, sheet.height));
            Hand(ColorId, tile.color);
            Hand(DepthId, depth);

            Holder();
            Quad();

            _renderer.sharedMaterial = _material;
            _renderer.SetPropertyBlock(_block);
            _renderer.sortingLayerID = SortingLayer.NameToID(sortingLayer);
            _renderer.sortingOrder = sortingOrder;

            // Only the scene's first ground that carries a tile shows its quad.
            _renderer.enabled = First == this;
        }

        void Hand(int id, Texture value)
        {
            _material.SetTexture(id, value);
            _block.SetTexture(id, value);
        }

        void Hand(int id, Vector4[] value)
        {
            _material.SetVectorArray(id, value);
            _block.SetVectorArray(id, value);
        }

        void Hand(int id, float[] value)
        {
            _material.SetFloatArray(id, value);
            _block.SetFloatArray(id, value);
        }

        void Hand(int id, Vector4 value)
        {
            _material.SetVector(id, value);
            _block.SetVector(id, value);
        }

        void Hand(int id, Color value)
        {
            _material.SetColor(id, value);
            _block.SetColor(id, value);
        }

        void Hand(int id, float value)
        {
            _material.SetFloat(id, value);
            _block.SetFloat(id, value);
        }

        void HandInt(int id, int value)
        {
            _material.SetInteger(id, value);
            _block.SetInteger(id, value);
        }

        /// <summary>
        /// Sprite rects in UV space (xMin, yMin, width, height with y up), cumulative normalized
        /// weight ends, and every sprite's sheet; false when the tile has nothing to draw.
        /// </summary>
        bool Settings(out Texture sheet, out Vector4[] rects, out float[] ends, out int count)
        {
            sheet = null;
            // Always 32 long, even with fewer sprites. A shader array's length is fixed the first
            // time it is set, so a shorter first array would cap it.
            rects = new Vector4[MaxSprites];
            ends = new float[MaxSprites];
            count = 0;

            if (tile == null)
                return false;

            // The ends divide by the tile's total. Weights 1 and 3 give ends 0.25 and 1, before
            // the last end is raised to 2.
            var total = tile.TotalWeight;

            if (total <= 0)
                return false;

            var cumulative = 0f;

            foreach (var entry in tile.entries)
            {
                if (entry == null || entry.sprite == null || entry.weight <= 0)
                    continue;

                if (count >= MaxSprites)
                {
                    Debug.LogError($"Grass ground: {tile.name} has more than {MaxSprites} sprites.", this);
                    return false;
                }

                var sprite = entry.sprite;

                if (sheet == null)
                    sheet = sprite.texture;

                if (sprite.texture != sheet)
                {
                    Debug.LogError($"Grass ground: {sprite.name} is on {sprite.texture.name}, the rest on {sheet.name}. All of {tile.name}'s sprites must share one sheet.", this);
                    return false;
                }

                // The packed rect where there is one, the sprite's own rect otherwise.
                Rect rect;

                // textureRect throws for a sprite packed with a tight mesh; in that case the
                // sprite's rect is used.
                try { rect = sprite.textureRect; }
                catch (Exception) { rect = sprite.rect; }

                // Converts pixels to 0..1 UV. A 16-pixel sprite at x 32 on a 256-wide sheet gives
                // x 0.125 and width 0.0625.
                rects[count] = new Vector4(rect.x / sheet.width, rect.y / sheet.height, rect.width / sheet.width, rect.height / sheet.height);

                cumulative += entry.weight;
                ends[count] = cumulative / total;
                count++;
            }

            if (count > 0)
                ends[count - 1] = 2; // Drift just below or at 1 falls to the last entry, not off the table's end.

            return count > 0;
        }

        void Holder()
        {
            if (_holder != null)
                return;

            // A hidden, unsaved holder under this object, carrying only the mesh and its renderer.
            _holder = new GameObject("Grass Ground") { hideFlags = HideFlags.HideAndDontSave, layer = gameObject.layer };
            // The layer follows this object's, so camera culling masks treat the quad the same
            // way. The holder sits at this object's zero, which centres the quad on it.
            _holder.transform.SetParent(transform, false);

            _holder.AddComponent<MeshFilter>();
            _renderer = _holder.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>The huge quad the ground is drawn on, built once.</summary>
        void Quad()
        {
            if (_quad == null)
            {
                _quad = new Mesh { name = "Grass Ground", hideFlags = HideFlags.HideAndDontSave };
                // 40000 units across.
                _quad.vertices = new[]
                {
                    new Vector3(-Extent, -Extent, 0),
                    new Vector3(Extent, -Extent, 0),
                    new Vector3(-Extent, Extent, 0),
                    new Vector3(Extent, Extent, 0),
                };
                _quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
                _quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };

                // Tangents too, for shaders that read them.
                var tangent = new Vector4(1, 0, 0, -1);
                _quad.tangents = new[] { tangent, tangent, tangent, tangent };

                // Indexed clockwise, facing a camera that looks down +z.
                _quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
                // Bounds set outright span the whole quad, 40000 deep as well, so culling keeps it
                // in view.
                _quad.bounds = new Bounds(Vector3.zero, Vector3.one * 2 * Extent);
            }

            _holder.GetComponent<MeshFilter>().sharedMesh = _quad;
        }

        /// <summary>
        /// A ramp from the fractal noise's value to its rank among sampled values, so the shader
        /// can turn the noise into an even draw.
        /// </summary>
        void Lut(int layers)
        {
            if (_lut != null && _lutLayers == layers)
                return;

            var values = new float[CdfSamples];
            // A fixed seed gives the same ramp for a given layer count every time.
            var state = 12345u;

            // Next returns 0 to just under 1, so the samples fall over a 900 × 900 area.
            for (var i = 0; i < CdfSamples; i++)
            {
                // Samples spread far over the noise, so the ramp follows its overall distribution.
                var x = Next(ref state) * 900;
                var y = Next(ref state) * 900;
                values[i] = Fbm(x, y, layers);
            }

            Array.Sort(values);

            _lutLow = values[0];
            // Floored so that 1 / span, handed on in Apply, stays finite when the samples are
            // flat.
            _lutSpan = Mathf.Max(1e-6f, values[CdfSamples - 1] - _lutLow);

            var pixels = new float[LutSize];
            var q = 0;

            for (var i = 0; i < LutSize; i++)
            {
                // Texel i holds the share of samples below an even step from the lowest sample to
                // the highest. Texel 0 holds 0 and texel 1023 holds 4095 / 4096, because the
                // highest sample is not below itself.
                var threshold = _lutLow + _lutSpan * i / (LutSize - 1.0f);

                // Thresholds only rise, so q carries over and the whole pass is a single walk
                // through both arrays.
                while (q < CdfSamples && values[q] < threshold)
                    q++;

                pixels[i] = (float)q / CdfSamples;
            }

            if (_lut == null)
            {
                // Linear (the last argument is true) and single-channel float, filtered bilinearly
                // between texels and clamped at the ends.
                _lut = new Texture2D(LutSize, 1, TextureFormat.RFloat, false, true) { name = "Grass Ground Lut", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            }

            // RFloat keeps the values exact.
            _lut.SetPixelData(pixels, 0);
            // No mipmaps are made.
            _lut.Apply(false);
            _lutLayers = layers;
        }

        static float Fbm(float x, float y, int layers)
        {
            var sum = 0f;
            var amplitude = 1.0f;
            var max = 0f;

            for (var layer = 0; layer < layers; layer++)
            {
                // Each octave is shifted so the octaves don't line up at the origin.
                sum += Noise(x + layer * 31.7f, y + layer * 17.3f) * amplitude;
                max += amplitude;

                amplitude *= 0.5f;
                x *= 2;
                y *= 2;
            }

            // Dividing by the summed amplitudes keeps the range of one octave; three layers divide
            // by 1.75.
            return sum / max;
        }

        /// <summary>Quintic-faded 2D gradient noise in about -0.71..0.71, corner gradients hashed from the integer position alone.</summary>
        internal static float Noise(float x, float y)
        {
            var fx = Mathf.Floor(x);
            var fy = Mathf.Floor(y);
            var dx = x - fx;
            var dy = y - fy;
            // Cast after Floor so negative inputs round down rather than toward zero.
            var ix = (int)fx;
            var iy = (int)fy;

            // Quintic fade: 0 at 0 and 1 at 1, with flat first and second derivatives at both
            // ends, so neighbouring cells join without creases.
            var u = dx * dx * dx * (dx * (dx * 6 - 15) + 10);
            var v = dy * dy * dy * (dy * (dy * 6 - 15) + 10);

            var n00 = Dot(ix, iy, dx, dy);
            var n10 = Dot(ix + 1, iy, dx - 1, dy);
            var n01 = Dot(ix, iy + 1, dx, dy - 1);
            var n11 = Dot(ix + 1, iy + 1, dx - 1, dy - 1);

            return Mathf.Lerp(Mathf.Lerp(n00, n10, u), Mathf.Lerp(n01, n11, u), v);
        }

        static float Dot(int x, int y, float dx, float dy)
        {
            // One integer hash for both gradient components.
            var h = (uint)(x * 374761393 ^ y * 668265263);
            h = (h ^ h >> 13) * 1274126177;
            h = h ^ h >> 16;

            // The low 16 bits pick one of 65536 angles.
            var angle = (h & 65535) / 65536f * (Mathf.PI * 2);

            return Mathf.Cos(angle) * dx + Mathf.Sin(angle) * dy;
        }

        /// <summary>
        /// Xorshift. The state must never be zero, since zero maps to itself; starting from 12345
        /// it never gets there. The low 24 bits over 2^24 are exact in a float and run from 0 to 1
        /// - 2^-24.
        /// </summary>
        static float Next(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;

            return (state & 0xffffff) / 16777216f;
        }

        static void Gone(UnityEngine.Object thing)
        {
            if (thing == null)
                return;

            // Destroy is deferred and not allowed in edit mode, so DestroyImmediate is used there.
            if (Application.isPlaying)
                Destroy(thing);
            else
                DestroyImmediate(thing);
        }
    }
}
