using System.Collections.Generic;
using Core;
using static Core.Enums;
using UnityEngine;
using UnityEngine.U2D.Animation;

namespace Player
{
    /// <summary>
    /// A character's marks, kept. Each mark is a pixel on a copy of a body
    /// sheet; the renderers that draw that sheet switch to the marked
    /// material and carry the copy in a property block. The renderers are
    /// looked up again every two seconds, since wardrobes swap art.
    /// </summary>
    public class Marks : MonoBehaviour
    {
        /// <summary>
        /// Only materials whose shader has exactly this name are swapped for the marked material.
        /// Any other material is kept, and it only gets the property block.
        /// </summary>
        const string PlainShader = "Universal Render Pipeline/2D/Sprite-Lit-Default";

        /// <summary>
        /// One material is shared by every marked renderer. Each renderer's own marks texture and
        /// frame travel in its property block, not in the material.
        /// </summary>
        static Material _marked;
        internal static readonly int MarksId = Shader.PropertyToID("_Marks");
        static readonly int FrameId = Shader.PropertyToID("_MarksRect");
        /// <summary>
        /// This is a scratch block reused by every call. It is always filled from the renderer
        /// before being written back, so other properties already on the renderer survive.
        /// </summary>
        static MaterialPropertyBlock _block;
        /// <summary>
        /// Parts and Gone are static scratch lists shared by all instances. Each is refilled or
        /// cleared before it is read.
        /// </summary>
        static readonly List<Hurtbox> Parts = new List<Hurtbox>();
        static readonly List<SpriteRenderer> Gone = new List<SpriteRenderer>();
        /// <summary>
        /// Renderer to owner. Entries are removed in OnDestroy, and the table is swept for
        /// destroyed keys once it passes 2048 entries.
        /// </summary>
        static readonly Dictionary<SpriteRenderer, Marks> Owners =
            new Dictionary<SpriteRenderer, Marks>();
        // Loose marks of a headless instance, which carries no property block
        // to find them by again.
        static readonly Dictionary<SpriteRenderer, MarkSheet> LooseKept =
            new Dictionary<SpriteRenderer, MarkSheet>();
        float _nextLook;
        SpriteRenderer _body;
        Character _character;

        /// <summary>The painted body of this character, wherever it appears; null until
        /// its sheet is there.</summary>
        public SheetLayout.Seams Seams
        {
            get
            {
                // Rescans when the body is gone or its sprite changed to a sheet that does not
                // fit. Look(false) still honours the two-second timer once renderers are known.
                if (_body == null || !SheetLayout.Fits(_body.sprite ? _body.sprite.texture : null))
                    Look(false);
                return _body != null && _body.sprite != null
                    ? SheetLayout.SeamsFor(_body.sprite.texture) : null;
            }
        }

        // Which mark set each sheet is shown with.
        readonly Dictionary<Texture, MarkSheet> _sheets = new Dictionary<Texture, MarkSheet>();

        /// <summary>Every mark set held here.</summary>
        public Dictionary<Texture, MarkSheet>.ValueCollection Sheets => _sheets.Values;

        /// <summary>
        /// This is the fallback scale while no body sprite is known.
        /// </summary>
        public float PixelsPerUnit => _body != null && _body.sprite != null
            ? _body.sprite.pixelsPerUnit : 24f;
        readonly List<SpriteRenderer> _renderers = new List<SpriteRenderer>();

        // Reused by Worn, so asking for the worn renderers allocates nothing.
        readonly List<SpriteRenderer> _worn = new List<SpriteRenderer>();

        void Update()
        {
            if (Time.time >= _nextLook) Look(false);
        }

        void OnDestroy()
        {
            // Releases what Hold counted for this character. Owner entries whose renderer was
            // destroyed are swept at the same time.
            foreach (var set in _sheets.Values) set.Holders--;
            foreach (var state in Owners)
                if (state.Value == this || state.Key == null) Gone.Add(state.Key);
            foreach (var gone in Gone) Owners.Remove(gone);
            Gone.Clear();
        }

        /// <summary>This body now draws from this sheet; a renderer already drawing from
        /// this same texture (loose marks, say) is not counted twice.</summary>
        void Hold(Texture sheet, MarkSheet marks)
        {
            // Holders counts holds per set. Holding the set already shown changes nothing.
            // Replacing set A with B gives A one fewer and B one more.
            _sheets.TryGetValue(sheet, out var shown);
            _sheets[sheet] = marks;
            if (shown == marks) return;
            if (shown != null) shown.Holders--;
            marks.Holders++;
        }

        void Look(bool now)
        {
            // Without `now`, a scan is skipped until the timer runs out. The exception is while no
            // renderers have been found, which rescans on every call.
            if (!now && Time.time < _nextLook && _renderers.Count > 0) return;
            // The next look is scheduled before the corpse check, so a corpse does not try again
            // every frame.
            _nextLook = Time.time + 2f;
            if (ReferenceEquals(_character, null)) _character = GetComponent<Character>();
            // A corpse keeps the renderers it has already found.
            if (_renderers.Count > 0 && _character != null && _character.Health != null
                && _character.Health.IsDead) return;
            // The true argument includes inactive children, so renderers that are switched off but
            // later worn are still tracked.
            GetComponentsInChildren(true, _renderers);
            GetComponentsInChildren(true, Parts);
            // The body is the torso's renderer.
            foreach (var part in Parts)
                if (part.region == Hurtbox.Region.Torso && part.Renderer != null)
                    _body = part.Renderer;
            foreach (var render in _renderers)
            {
                var sheet = render.sprite ? render.sprite.texture : null;
                if (!SheetLayout.Fits(sheet)) continue;
                Owners[render] = this;
                // A set the renderer already shows for this same sheet, such as loose marks, is
                // adopted instead of being replaced.
                var shown = Shown(render);
                if (shown != null && shown.Sheet == sheet) Hold(sheet, shown);
                if (_sheets.TryGetValue(sheet, out var owned)) Show(render, owned);
            }
        }

        /// <summary>
        /// The marks a renderer belongs to, remembered per renderer.
        /// </summary>
        public static Marks On(SpriteRenderer renderer)
        {
            if (renderer == null) return null;
            // `seen != null` uses Unity's null check, so an entry whose owner was destroyed falls
            // through to a fresh lookup.
            if (Owners.TryGetValue(renderer, out var seen) && seen != null) return seen;
            var owner = renderer.GetComponentInParent<Marks>();
            if (owner != null)
            {
                // Drop entries of destroyed renderers or owners once the table grows large.
                if (Owners.Count > 2048)
                {
                    var gone = new List<SpriteRenderer>();
                    foreach (var state in Owners)
                        if (state.Key == null || state.Value == null) gone.Add(state.Key);
                    foreach (var state in gone) Owners.Remove(state);
                }
                Owners[renderer] = owner;
            }
            return owner;
        }

        /// <summary>
        /// A renderer's marks outside any character: the set it already
        /// shows for its sheet, or a fresh one.
        /// </summary>
        public static MarkSheet Loose(SpriteRenderer renderer)
        {
            var sheet = renderer != null && renderer.sprite ? renderer.sprite.texture : null;
            if (!SheetLayout.Fits(sheet)) return null;
            var marks = Shown(renderer);
            // Show does nothing when headless, so no property block exists and LooseKept is the
            // only record of the set.
            if (marks == null && Headless.Active) LooseKept.TryGetValue(renderer, out marks);
            // If the sprite now draws from another sheet, the old set no longer matches and a
            // fresh one is made.
            if (marks == null || marks.Sheet != sheet)
            {
                marks = new MarkSheet(sheet);
                if (Headless.Active) Remember(renderer, marks);
            }
            Show(renderer, marks);
            return marks;
        }

        /// <summary>
        /// Keeps a headless renderer's loose mark set, held so it is not
        /// released; destroyed renderers are dropped once more than 512 are kept.
        /// </summary>
        static void Remember(SpriteRenderer renderer, MarkSheet marks)
        {
            // This extra hold keeps the set counted as held while only this table refers to it.
            marks.Holders++;
            if (LooseKept.Count > 512)
            {
                var gone = new List<SpriteRenderer>();
                foreach (var state in LooseKept.Keys)
                    if (state == null) gone.Add(state);
                foreach (var state in gone)
                {
                    LooseKept[state].Holders--;
                    LooseKept.Remove(state);
                }
            }
            if (LooseKept.TryGetValue(renderer, out var old) && old != marks) old.Holders--;
            LooseKept[renderer] = marks;
        }

        /// <summary>The mark set that carries this renderer's strikes, made the first
        /// time its sheet is marked.</summary>
        public MarkSheet For(SpriteRenderer renderer)
        {
            var sheet = renderer != null && renderer.sprite ? renderer.sprite.texture : null;
            if (!SheetLayout.Fits(sheet)) return null;
            if (!_sheets.TryGetValue(sheet, out var marks))
            {
                // A set the renderer already shows for this sheet is reused.
                var shown = Shown(renderer);
                marks = shown != null && shown.Sheet == sheet ? shown : new MarkSheet(sheet);
                Hold(sheet, marks);
                // Every renderer of this character drawing the same sheet shows it too.
                foreach (var render in _renderers)
                    if (render != null && render.sprite != null
                        && render.sprite.texture == sheet)
                        Show(render, marks);
            }
            Show(renderer, marks);
            return marks;
        }

        /// <summary>The renderers this character wears, one per marked sheet.</summary>
        public List<SpriteRenderer> Worn()
        {
            Look(false);
            _worn.Clear();
            foreach (var render in _renderers)
            {
                // Inactive renderers and sheets outside the layout are skipped. Of several
                // renderers on one texture, the first one found is returned.
                if (render == null || !render.gameObject.activeInHierarchy || render.sprite == null
                    || !SheetLayout.Fits(render.sprite.texture)) continue;
                var seen = false;
                foreach (var worn in _worn)
                    seen |= worn.sprite.texture == render.sprite.texture;
                if (!seen) _worn.Add(render);
            }
            return _worn;
        }

        /// <summary>Paints a clod on every worn sheet that is solid at the texel.</summary>
        public void Onto(List<SpriteRenderer> worn, Vector2Int texel, int radius, Mark mark, byte value,
            Mark second = Mark.Hole, byte secondValue = 0, bool secondSet = false)
        {
            foreach (var render in worn)
            {
                // The same texel is tested on each worn sheet's own alpha, so a sheet transparent
                // there gets no paint.
                if (render == null || render.sprite == null
                    || !SheetLayout.Solid(SheetLayout.Alpha(render.sprite.texture), texel)) continue;
                var marks = For(render);
                if (marks != null) Clod(marks, texel, radius, mark, value, second, secondValue, secondSet);
            }
        }

        /// <summary>Shows the mark set behind a marks texture on a renderer again.</summary>
        public static void Reshow(SpriteRenderer renderer, Texture marks)
        {
            var sheet = MarkSheet.Of(marks);
            if (renderer != null && sheet != null)
                Show(renderer, sheet);
        }

        static MarkSheet Shown(SpriteRenderer renderer)
        {
            if (!renderer.HasPropertyBlock()) return null;
            if (_block == null) _block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(_block);
            return _block.HasTexture(MarksId) ? MarkSheet.Of(_block.GetTexture(MarksId)) : null;
        }

        static void Show(SpriteRenderer renderer, MarkSheet marks)
        {
            // A headless instance draws nothing, so it paints nothing.
            if (Headless.Active || renderer == null || marks == null
                || marks.Texture == null) return;
            // A renderer is added to Users once, however often it is shown.
            if (!marks.Users.Contains(renderer)) marks.Users.Add(renderer);
            if (Plain(renderer.sharedMaterial))
            {
                if (_marked == null)
                {
                    var shader = Resources.Load<Shader>("MarkedSprite");
                    if (shader == null) return;
                    _marked = new Material(shader) { name = "Marked Sprite" };
                }
                // Assigning sharedMaterial keeps one material for all renderers instead of an
                // instance per renderer.
                renderer.sharedMaterial = _marked;
            }
            if (_block == null) _block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(_block);
            // The block is left untouched when it already carries this set's texture.
            if (_block.HasTexture(MarksId) && _block.GetTexture(MarksId) == marks.Texture) return;
            // Where the set's frame sits on its sheet, as a fraction of the sheet.
            var sheet = marks.Sheet;
            var rect = marks.Frame;
            _block.SetTexture(MarksId, marks.Texture);
            // For example, a frame at (32, 64) sized 32×32 on a 256×128 sheet gives (0.125, 0.5,
            // 0.125, 0.25). Without a sheet the whole texture is used.
            _block.SetVector(FrameId, sheet != null
                ? new Vector4((float)rect.x / sheet.width, (float)rect.y / sheet.height,
                    (float)rect.width / sheet.width, (float)rect.height / sheet.height)
                : new Vector4(0f, 0f, 1f, 1f));
            renderer.SetPropertyBlock(_block);
        }

        /// <summary>True when a renderer draws with the empty marks texture.</summary>
        public static bool Hidden(SpriteRenderer renderer)
        {
            // While _bare is null, Hide has never run, so no renderer can carry it.
            if (renderer == null || !renderer.HasPropertyBlock() || _bare == null) return false;
            if (_block == null) _block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(_block);
            return _block.HasTexture(MarksId) && _block.GetTexture(MarksId) == _bare;
        }

        /// <summary>
        /// Makes a renderer show no marks, keeping its material but carrying
        /// an empty marks texture. A renderer without marks is left alone.
        /// </summary>
        public static void Hide(SpriteRenderer renderer)
        {
            if (renderer == null || !renderer.HasPropertyBlock()) return;
            if (_block == null) _block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(_block);
            if (!_block.HasTexture(MarksId)) return;
            if (_bare == null)
            {
                // A 1×1 fully transparent linear texture is made once, on first use, and shared.
                _bare = new Texture2D(1, 1, TextureFormat.RGBA32, false, true)
                { name = "No Marks", hideFlags = HideFlags.DontSave };
                _bare.SetPixel(0, 0, new Color32(0, 0, 0, 0));
                _bare.Apply(false);
            }
            if (_block.GetTexture(MarksId) == _bare) return;
            _block.SetTexture(MarksId, _bare);
            renderer.SetPropertyBlock(_block);
        }

        static Texture2D _bare;

        /// <summary>
        /// Whether a material uses the plain sprite shader, remembered per shader.
        /// </summary>
        static readonly Dictionary<Shader, bool> PlainShaders = new Dictionary<Shader, bool>();
        static bool Plain(Material material)
        {
            var shader = material != null ? material.shader : null;
            if (shader == null) return false;
            // The name is compared once per shader, and the result is kept after that.
            if (!PlainShaders.TryGetValue(shader, out var plain))
            {
                plain = shader.name == PlainShader;
                PlainShaders[shader] = plain;
            }
            return plain;
        }

        /// <summary>
        /// Paints a mark; where the texel lies on a seam of the body, the
        /// matching texel on the frame across the seam is painted too.
        /// </summary>
        public void Stamp(MarkSheet marks, Vector2Int texel, Mark mark, byte value,
            Mark second = Mark.Hole, byte secondValue = 0, bool secondSet = false)
        {
            Put(marks, texel, mark, value, second, secondValue, secondSet);
            var seams = Seams;
            if (seams == null || !SheetLayout.Find(texel, out var region, out var edge)) return;
            var frame = SheetLayout.Frame(region, edge);
            // Across maps the texel's position inside its frame to the frame beyond the seam and
            // an x offset within it. The row stays the same.
            if (!seams.Across(region, edge, texel.x - frame.x, texel.y - frame.y,
                out var beyond, out var offset)) return;
            var other = SheetLayout.Frame(region, beyond);
            Put(marks, new Vector2Int(other.x + offset, texel.y), mark, value, second, secondValue, secondSet);
        }

        /// <summary>A mark keeps its highest value; the second mark is set outright when asked.</summary>
        static void Put(MarkSheet marks, Vector2Int texel, Mark mark, byte value,
            Mark second, byte secondValue, bool secondSet)
        {
            // A weaker mark never lowers a stronger one: painting 80 over 120 leaves 120. The
            // second mark is overwritten whatever its value.
            if (marks.Get(mark, texel.x, texel.y) < value)
                marks.Set(mark, texel.x, texel.y, value);
            if (secondSet) marks.Set(second, texel.x, texel.y, secondValue);
        }

        /// <summary>
        /// An irregular blow: a roughly circular patch whose rim texels are
        /// each skipped half the time, so that a wide cut reads as a torn
        /// wound rather than a perfect disc of paint.
        /// </summary>
        public void Clod(MarkSheet marks, Vector2Int texel, int radius, Mark mark, byte value,
            Mark second = Mark.Hole, byte secondValue = 0, bool secondSet = false)
        {
            for (var dx = -radius; dx <= radius; dx++)
            for (var dy = -radius; dy <= radius; dy++)
            {
                var distance = Mathf.Sqrt(dx * dx + dy * dy);
                // With radius 2, offsets up to distance 2.3 are kept, so (2,1) at 2.24 is in and
                // (2,2) at 2.83 is out. Those beyond 1.3 are rim.
                if (distance > radius + 0.3f) continue;
                // At radius 0 the lone centre counts as rim, so it is painted only half the time.
                if (distance > radius - 0.7f && Random.value < 0.5f) continue;
                Stamp(marks, texel + new Vector2Int(dx, dy), mark, value, second, secondValue, secondSet);
            }
        }

        /// <summary>
        /// The point on a renderer's sheet where a world location lands,
        /// undoing the renderer's own flips and reading the posed mesh of an
        /// active sprite skin.
        /// </summary>
        public static bool Texel(SpriteRenderer renderer, Vector2 world, out Vector2Int texel)
        {
            texel = default;
            var sprite = renderer != null ? renderer.sprite : null;
            if (sprite == null) return false;
            // The inverse transform undoes position, rotation and scale. Flips are renderer flags,
            // not transform, so they are undone separately.
            var local = (Vector2)renderer.transform.InverseTransformPoint(world);
            if (renderer.flipX) local.x = -local.x;
            if (renderer.flipY) local.y = -local.y;
            var skin = renderer.GetComponent<SpriteSkin>();
            // When the skin gives no triangle for the point, the rest-mesh mapping below is used.
            if (skin != null && skin.isActiveAndEnabled && Skinned(skin, sprite, local, out texel))
                return true;
            // For example, a rect at (64,0), a pivot (16,0) and local (0.5,1) at 24 pixels per
            // unit give (92,24).
            var pixels = sprite.textureRect.position + sprite.pivot + local * sprite.pixelsPerUnit;
            texel = new Vector2Int(Mathf.FloorToInt(pixels.x), Mathf.FloorToInt(pixels.y));
            // A texel is written even on a miss. Only the return value tells inside from outside.
            return sprite.textureRect.Contains(pixels);
        }

        /// <summary>A skin's deformed vertices, read at most once a frame.</summary>
        sealed class Bending
        {
            public int frame = -1;
            public readonly List<Vector3> vertices = new List<Vector3>();
        }
        static readonly Dictionary<SpriteSkin, Bending> BentNow
            = new Dictionary<SpriteSkin, Bending>();

        // The rest mesh of each sprite, uv and triangle indices, cached.
        static readonly Dictionary<Sprite, (Vector2[] uv, ushort[] triangles)> Meshes
            = new Dictionary<Sprite, (Vector2[] uv, ushort[] triangles)>();

        // Finds the triangle of the posed mesh that holds the point and reads
        // the sheet position from its uv.
        static bool Skinned(SpriteSkin skin, Sprite sprite, Vector2 local, out Vector2Int texel)
        {
            texel = default;
            if (!BentNow.TryGetValue(skin, out var bent))
            {
                // Destroyed skins are dropped once the table grows large.
                if (BentNow.Count > 512)
                {
                    var gone = new List<SpriteSkin>();
                    foreach (var state in BentNow.Keys)
                        if (state == null) gone.Add(state);
                    foreach (var state in gone) BentNow.Remove(state);
                }
                bent = new Bending();
                BentNow[skin] = bent;
            }
            // Deformed vertices are read once per skin per frame and shared by every hit in that
            // frame.
            if (bent.frame != Time.frameCount)
            {
                try
                {
                    // A miss here leaves the frame unstamped, so the next call tries again.
                    if (!skin.HasCurrentDeformedVertices()) return false;
                    bent.vertices.Clear();
                    bent.vertices.AddRange(skin.GetDeformedVertexPositionData());
                    bent.frame = Time.frameCount;
                }
                catch (System.InvalidOperationException)
                {
                    return false;
                }
            }
            var vertices = bent.vertices;
            var count = vertices.Count;
            if (!Meshes.TryGetValue(sprite, out var source))
                Meshes[sprite] = source = (sprite.uv, sprite.triangles);
            var uvs = source.uv;
            var triangles = source.triangles;
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = triangles[i];
                var b = triangles[i + 1];
                var c = triangles[i + 2];
                // A mesh that does not match its vertices reads as a miss.
                if (a >= count || b >= count || c >= count) return false;
                var va = vertices[a];
                var vb = vertices[b];
                var vc = vertices[c];
                // This is a cheap bounding-box test with 0.01 of slack before the exact weights.
                if (local.x < Mathf.Min(va.x, Mathf.Min(vb.x, vc.x)) - 0.01f
                    || local.x > Mathf.Max(va.x, Mathf.Max(vb.x, vc.x)) + 0.01f
                    || local.y < Mathf.Min(va.y, Mathf.Min(vb.y, vc.y)) - 0.01f
                    || local.y > Mathf.Max(va.y, Mathf.Max(vb.y, vc.y)) + 0.01f) continue;
                if (!Weights(local, va, vb, vc, out var w)) continue;
                // The uv spans the whole texture. For example, (0.5, 0.25) on 256×128 gives texel
                // (128, 32).
                var uv = uvs[a] * w.x + uvs[b] * w.y + uvs[c] * w.z;
                var texture = sprite.texture;
                // Where triangles overlap, the first one in index order wins.
                texel = new Vector2Int(
                    Mathf.FloorToInt(uv.x * texture.width),
                    Mathf.FloorToInt(uv.y * texture.height));
                return true;
            }
            return false;
        }

        /// <summary>
        /// These are the barycentric weights of p in triangle abc. Point a gives (1,0,0), and the
        /// midpoint of b and c gives (0,0.5,0.5).
        /// </summary>
        static bool Weights(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out Vector3 weights)
        {
            weights = default;
            var v0 = b - a;
            var v1 = c - a;
            var v2 = p - a;
            var d00 = Vector2.Dot(v0, v0);
            var d01 = Vector2.Dot(v0, v1);
            var d11 = Vector2.Dot(v1, v1);
            var d20 = Vector2.Dot(v2, v0);
            var d21 = Vector2.Dot(v2, v1);
            var denominator = d00 * d11 - d01 * d01;
            // A degenerate triangle has no weights and counts as a miss.
            if (Mathf.Abs(denominator) < 1e-9f) return false;
            var b1 = (d11 * d20 - d01 * d21) / denominator;
            var b2 = (d00 * d21 - d01 * d20) / denominator;
            var b0 = 1f - b1 - b2;
            // The -0.001 tolerance lets points on an edge count as inside.
            if (b0 < -0.001f || b1 < -0.001f || b2 < -0.001f) return false;
            weights = new Vector3(b0, b1, b2);
            return true;
        }
    }
}
