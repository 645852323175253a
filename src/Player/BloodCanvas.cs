/*
 * Paints blood into small RGBA textures that lie over ground chunks, over height volumes (roof or
 * wall), or over a single sprite, and shows each texture through a SpriteRenderer of its own.
 * Static factories share one canvas per chunk, volume key or sprite through the Ground, Volumes
 * and Attached dictionaries. Paint, Scorch and Blot write texels into the texture's CPU data,
 * widening an index range and a painted box that later scans and masks rely on. LateUpdate then
 * dries wet texels, tracks visibility and masks, and uploads only when the canvas can be seen. A
 * Keeper created with the first ground canvas calls Park and RestoreOne each frame, and these
 * compress idle far ground on worker threads and bring it back near the camera, sharing a state
 * field read and written through Volatile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using MyBox;
using Core;
using Environment;
using WorldLight;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using U2D = UnityEngine.U2D;

namespace Player
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Instance fields hold one canvas's texture, ranges and masks; the static fields are
    /// registries and scratch lists shared by every canvas on the main thread.
    /// </summary>
    public class BloodCanvas : MonoBehaviour
    {
        /// <summary>
        /// World units per side of a ground canvas; at WorldPixels texels per unit this gives 8 *
        /// 32 = 256 texels, the GroundSize that ParkedGround.Has also assumes.
        /// </summary>
        private const float GroundChunk = 8f;
        private const float WorldPixels = 32f;
        private const int GroundSize = 256;
        /// <summary>
        /// World size of one ground texel, 1 / WorldPixels.
        /// </summary>
        public const float GroundPixel = 0.03125f;
        private SpriteRenderer _renderer;
        private Texture2D _texture;
        /// <summary>
        /// A view of the texture's CPU pixel data, valid only for the frame in _pixelsFrame; -1
        /// makes the Pixels getter fetch it again.
        /// </summary>
        private NativeArray<Color32> _pixels;
        private int _pixelsFrame = -1;
        /// <summary>
        /// Texture size in texels, clamped by Build to 1..2048 on each side.
        /// </summary>
        private int _width;
        private int _height;
        /// <summary>
        /// Texels per world unit: WorldPixels for ground and volumes, the sprite's own value for
        /// sprite canvases.
        /// </summary>
        private float _ppu;
        /// <summary>
        /// Offset of texel (0,0) in the canvas transform's local space; Build zeroes it for
        /// non-sprite canvases because it moves the transform there instead.
        /// </summary>
        private Vector2 _origin;
        /// <summary>
        /// Set when pixels change and cleared by Upload; LateUpdate applies the texture only when
        /// this is set.
        /// </summary>
        private bool _dirty;
        private Vector2Int _chunk;
        private bool _onGround;
        /// <summary>
        /// The Volumes key this canvas was stored under, so OnDestroy can remove exactly its own
        /// entry.
        /// </summary>
        private (HeightVolume volume, bool top, bool inside) _key;
        private HeightVolume _volume;
        /// <summary>
        /// The Revealed state this canvas was made for; the renderer is on only while the volume's
        /// Revealed equals it.
        /// </summary>
        private bool _paintedInside;
        /// <summary>
        /// Set only on shared volume canvases, so LateUpdate can tell a destroyed volume
        /// (Unity-null) from a canvas that never had one.
        /// </summary>
        private bool _hadVolume;
        /// <summary>
        /// For volume canvases, the parent holding the sorting group and masks; this is destroyed
        /// instead of the canvas object itself.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// World rectangle of a volume canvas, used for the view test and to turn the painted box
        /// into world space.
        /// </summary>
        private Rect _area;
        private SpriteRenderer _surface;
        /// <summary>
        /// One Cut per roof piece the blood may show through; only MaskTo fills it.
        /// </summary>
        private readonly List<Cut> _shapes = new List<Cut>();

        // Where the blood has actually gone so far, in canvas pixels. Only
        // ever grows.
        private int _boxMinX = int.MaxValue;
        /// <summary>
        /// MaxValue and -1 mean nothing painted yet; KeepShapes tests _boxMaxX &gt;= 0 to know
        /// whether any blood exists.
        /// </summary>
        private int _boxMinY = int.MaxValue;
        private int _boxMaxX = -1;
        private int _boxMaxY = -1;

        // The range of the texture the scans have to visit.
        private int _usedLow = int.MaxValue;
        /// <summary>
        /// Flat indices (y * width + x). While empty, low exceeds high, so the loops in Age, Wash
        /// and Bleach run zero times.
        /// </summary>
        private int _usedHigh = -1;

        /// <summary>
        /// Counter shared by all canvases; masking with 7 gives each new canvas a stagger of 0..7
        /// in turn.
        /// </summary>
        private static int _staggers;
        private readonly int _stagger = Interlocked.Increment(ref _staggers) & 7;

        /// <summary>
        /// Masks that Shape creates for sprite canvases, keyed by the sprite they follow.
        /// </summary>
        private readonly Dictionary<SpriteRenderer, SpriteMask> _masks =
            new Dictionary<SpriteRenderer, SpriteMask>();
        /// <summary>
        /// Index range of texels laid down by Put that Dry still has to visit; -1 means nothing
        /// wet, which ground canvases need before they sleep or park.
        /// </summary>
        private int _wetLow = int.MaxValue;
        private int _wetHigh = -1;

        /// <summary>
        /// World rectangle of the painted box, padded by a texel, that OverPainted tests piece
        /// bounds against.
        /// </summary>
        private Vector2 _paintedMin;
        private Vector2 _paintedMax;

        /// <summary>
        /// Alpha floor below which Bleach leaves a red texel alone.
        /// </summary>
        private const byte BloodLeft = 90;

        /// <summary>
        /// Whether the renderer was on at the last LateUpdate, to catch the frame it turns on.
        /// </summary>
        private bool _wasShown;
        /// <summary>
        /// Set by Sleep so Dirtied knows to re-enable the component.
        /// </summary>
        private bool _asleep;

        // How far past the camera's edge blood still counts as in view.
        private const float ViewMargin = 6f;
        /// <summary>
        /// Shared by every canvas and worked out by InView at most once a frame.
        /// </summary>
        private static bool _viewKnown;
        private static Rect _view;

        // A full drying pass is spread over this many seconds, in slices.
        private const float DryEvery = 3f;
        /// <summary>
        /// Slices run DryEvery / DrySlices = 0.75 s apart plus up to 0.2 s of jitter, so one whole
        /// cycle takes about 3 s.
        /// </summary>
        private const int DrySlices = 4;
        private float _nextDry;
        /// <summary>
        /// Next slice index, 0..3; slice 0 starts a new cycle.
        /// </summary>
        private int _drySlice;
        /// <summary>
        /// Set by Put and by any slice that changed a texel; a cycle ending with it still false
        /// makes Dry forget the wet range.
        /// </summary>
        private bool _driedThisCycle;

        /// <summary>
        /// Seconds a character's cached wardrobe stays valid before WardrobeOf rebuilds it.
        /// </summary>
        private const float WardrobeLife = 0.5f;

        /// <summary>
        /// Destroys every registered ground canvas, or its root where one is set, and drops all
        /// parked ground. Destruction is deferred, so OnDestroy later finds the entries already
        /// gone.
        /// </summary>
        public static void ClearGround()
        {
            foreach (BloodCanvas canvas in Ground.Values)
            {
                if (canvas != null) Destroy(canvas._root != null ? canvas._root : canvas.gameObject);
            }
            Ground.Clear();
            Parked.Clear();
        }

        /// <summary>
        /// Example: world (-3, 17) gives chunk (floor(-0.375), floor(2.125)) = (-1, 2), whose
        /// canvas starts at world (-8, 16). A live canvas is touched and returned, a parked one is
        /// unparked, and otherwise a new one is made and registered.
        /// </summary>
        public static BloodCanvas OnGround(Vector2 world)
        {
            Vector2Int key = new Vector2Int(Mathf.FloorToInt(world.x / GroundChunk), Mathf.FloorToInt(world.y / GroundChunk));
            BloodCanvas existing;
            // The != null test also skips canvases that were destroyed but are still in the
            // dictionary.
            if (Ground.TryGetValue(key, out existing) && existing != null)
            {
                existing._touched = Time.unscaledTime;
                return existing;
            }
            ParkedGround parked;
            if (Parked.TryGetValue(key, out parked)) return Unpark(key, parked);
            existing = MakeGround(key, true);
            Ground[key] = existing;
            return existing;
        }

        /// <summary>
        /// Pass upload false when the caller fills the pixels and uploads them itself, as Unpark
        /// does.
        /// </summary>
        private static BloodCanvas MakeGround(Vector2Int key, bool upload)
        {
            Vector2 origin = new Vector2(key.x, key.y) * GroundChunk;
            var go = new GameObject("Blood Ground " + key);
            var canvas = go.AddComponent<BloodCanvas>();
            canvas.Build(go.transform, origin, GroundSize, GroundSize,
                WorldPixels, "GroundClutter", 5, upload: upload);
            canvas._chunk = key;
            canvas._onGround = true;
            canvas._touched = Time.unscaledTime;
            // Makes sure a Keeper exists to park and restore ground.
            Keep();
            return canvas;
        }

        public static BloodCanvas OnVolume(HeightVolume volume, bool top)
        {
            // Defaults inside to the volume's current Revealed state.
            return OnVolume(volume, top, volume.Revealed);
        }

        public static BloodCanvas OnVolume(HeightVolume volume, bool top, bool inside)
        {
            BloodCanvas existing;
            // Shared by (volume, top, inside); a destroyed entry is replaced.
            if (Volumes.TryGetValue((volume, top, inside), out existing) && existing != null) return existing;
            using (BuildTimes.Time("Blood canvas made"))
                existing = MakeOnVolume(volume, top, inside);
            // Only canvases made here are marked, so only these destroy their root once the volume
            // is gone.
            existing._hadVolume = true;
            Volumes[(volume, top, inside)] = existing;
            return existing;
        }

        private static BloodCanvas MakeOnVolume(HeightVolume volume, bool top, bool inside)
        {
            // The roof's own floor plan: `top` asks about the roof, `inside` about
            // its floor.
            var outline = new List<Vector2>();
            // The outline is in volume-local space; each point is taken to world space to find the
            // canvas's world bounds.
            volume.RoofOutline(outline);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector2 local in outline)
            {
                Vector2 world = volume.transform.TransformPoint(local);
                min = Vector2.Min(min, world);
                max = Vector2.Max(max, world);
            }

            // Raising the top by TopHeight lets the canvas also cover what stands above the
            // footprint.
            max.y += volume.TopHeight;
            min -= Vector2.one * 0.1f;
            max += Vector2.one * 0.1f;
            // Snaps min down to the texel grid, e.g. x = 3.3 gives floor(105.6) = 105, so 105 / 32
            // = 3.28125.
            min = new Vector2(Mathf.Floor(min.x * WorldPixels), Mathf.Floor(min.y * WorldPixels)) / WorldPixels;
            // Rounds the size up to whole texels, e.g. a span of 4.1 units gives ceil(131.2) =
            // 132.
            int width = Mathf.CeilToInt((max.x - min.x) * WorldPixels);
            int height = Mathf.CeilToInt((max.y - min.y) * WorldPixels);

            SpriteRenderer look = Look(volume, top);
            // Without a look sprite, the depth is taken just above the bottom edge.
            float depth = min.y + 0.08f;
            if (look != null)
            {
                // A pivot-sorted sprite sorts at its transform, any other at its
                // bounds' centre; the blood sits just in front of that.
                Vector3 standing = (look.spriteSortPoint == SpriteSortPoint.Pivot)
                    ? look.transform.position
                    : look.bounds.center;
                // Sitting 0.001 below the look's sort point puts the blood just in front of it
                // when sorting by y.
                depth = standing.y - 0.001f;
            }

            var root = new GameObject("Blood " + (top ? "Roof" : "Wall") + " " + volume.name);
            // The root is centred horizontally, and its y is the chosen sort depth rather than the
            // canvas's bottom.
            root.transform.position = new Vector3((min.x + max.x) * 0.5f, depth, 0f);

            // A sorting group gives this object the look's sorting, so the blood
            // stands or falls with it.
            var group = root.AddComponent<UnityEngine.Rendering.SortingGroup>();
            // Falls back to the Default layer at order 0 when the volume shows no sprite.
            group.sortingLayerID = look != null ? look.sortingLayerID : SortingLayer.NameToID("Default");
            group.sortingOrder = look != null ? look.sortingOrder : 0;

            var body = new GameObject("Canvas");
            body.transform.SetParent(root.transform, false);
            var canvas = body.AddComponent<BloodCanvas>();
            // The origin is given relative to the root, so Build moves the body there and texel
            // (0,0) lands on world min. Layer is null, so the sorting comes from the group.
            canvas.Build(body.transform, min - (Vector2)root.transform.position, width, height, WorldPixels, null, 0, false, true);
            canvas._volume = volume;
            canvas._paintedInside = inside;
            canvas._root = root;

            canvas._key = (volume, top, inside);
            // Stored in world units; width / WorldPixels may slightly exceed max - min because of
            // the ceiling.
            canvas._area = new Rect(min.x, min.y, width / WorldPixels, height / WorldPixels);

            // A canvas made for the other Revealed state starts hidden.
            canvas._renderer.enabled = volume.Revealed == inside;
            canvas.MaskTo(volume, top, inside, root.transform);
            return canvas;
        }

        /// <summary>
        /// One mask per piece of the roof, under the canvas's root: each piece
        /// that the blood shows through gets a cut that follows it.
        /// </summary>
        private void MaskTo(HeightVolume volume, bool top, bool inside, Transform root)
        {
            // Pieces on the Roof layer are the overhead ones.
            int details = SortingLayer.NameToID("Roof");

            // own records whether the volume shows any overhead piece at all.
            bool own = false;
            foreach (var sprite in volume.SeenSprites())
                own |= sprite != null && sprite.sortingLayerID == details;
            foreach (var sprite in volume.SeenSprites())
            {
                if (sprite == null) continue;
                bool overhead = sprite.sortingLayerID == details;

                // Inside canvases mask to every piece. Outside, a roof canvas skips non-overhead
                // pieces when overhead ones exist, and a wall canvas skips overhead pieces.
                if (!inside && (top ? own && !overhead : overhead))
                    continue;

                var host = new GameObject("Blood Mask");
                host.transform.SetParent(root, false);
                var cut = host.AddComponent<SpriteMask>();
                cut.isCustomRangeActive = true;
                // The mask sits just behind the canvas (order - 1), and its custom range (back =
                // order - 1, front = order) is tied to the canvas renderer's own sorting slot.
                cut.sortingLayerID = _renderer.sortingLayerID;
                cut.sortingOrder = _renderer.sortingOrder - 1;
                cut.frontSortingLayerID = _renderer.sortingLayerID;
                cut.backSortingLayerID = _renderer.sortingLayerID;
                cut.frontSortingOrder = _renderer.sortingOrder;
                cut.backSortingOrder = _renderer.sortingOrder - 1;

                // Regular is worked out once here; KeepShapes relies on it to switch masks off.
                _shapes.Add(new Cut { sprite = sprite, mask = cut, regular = Regular(sprite) });
            }

            // With no pieces the renderer is left unmasked and KeepShapes has nothing to do.
            if (_shapes.Count == 0) return;

            // From here the blood shows only where some piece's mask covers it.
            _renderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            KeepShapes();
        }

        /// <summary>
        /// Moves each piece's mask to where the piece is, and turns off the
        /// masks of regular pieces that no blood lies under.
        /// </summary>
        private void KeepShapes()
        {
            // Runs each in-view frame for volume canvases; each mask's transform is copied only
            // when it is needed.
            if (_shapes.Count == 0) return;

            // False while nothing has been painted or the canvas is hidden, which turns off every
            // regular mask.
            bool blood = _boxMaxX >= 0 && _renderer.enabled;

            foreach (Cut cut in _shapes)
            {
                SpriteRenderer sprite = cut.sprite;
                SpriteMask mask = cut.mask;
                if (sprite == null || mask == null) continue;
                bool shown = sprite.enabled && sprite.gameObject.activeInHierarchy;
                // For regular pieces, the piece's own visibility is kept in cut.shown before being
                // narrowed by the blood test, so WakeShapes can later re-enable the mask.
                if (cut.regular)
                {
                    cut.shown = shown;
                    shown &= blood && OverPainted(sprite.bounds);
                }
                if (mask.enabled != shown) mask.enabled = shown;
                // Idle regular masks are not moved; pieces that are not regular keep tracking
                // because their masks are never switched off for lack of blood.
                if (shown || !cut.regular) Keep(sprite, mask);
            }
        }

        /// <summary>
        /// Turns back on the masks of shown pieces that fresh blood has now
        /// reached.
        /// </summary>
        private void WakeShapes()
        {
            // Called from Grow whenever the painted box widens; a hidden canvas leaves its masks
            // for KeepShapes.
            if (!_renderer.enabled) return;
            foreach (Cut cut in _shapes)
            {
                // Only regular pieces that were visible at the last KeepShapes and whose mask is
                // now off are candidates.
                if (!cut.regular || !cut.shown || cut.sprite == null || cut.mask == null || cut.mask.enabled) continue;
                SpriteRenderer sprite = cut.sprite;
                if (sprite.enabled && sprite.gameObject.activeInHierarchy && OverPainted(sprite.bounds))
                {
                    cut.mask.enabled = true;
                    Keep(sprite, cut.mask);
                }
            }
        }

        /// <summary>
        /// Whether the sprite is a simple, unskinned sprite with no tilt and
        /// only uniform scale above it.
        /// </summary>
        private static bool Regular(SpriteRenderer sprite)
        {
            // Sliced or tiled sprites and skinned sprites count as irregular.
            if (sprite.drawMode != SpriteDrawMode.Simple || sprite.TryGetComponent(out U2D.Animation.SpriteSkin _))
                return false;
            Transform t = sprite.transform;
            // Only the sprite's own rotation is checked here; its own scale is not, while each
            // ancestor needs equal x and y scale and a Z-only rotation.
            if (!Flat(t.localRotation)) return false;
            for (Transform ancestor = t.parent; ancestor != null; ancestor = ancestor.parent)
            {
                Vector3 scale = ancestor.localScale;
                if (scale.x != scale.y || !Flat(ancestor.localRotation)) return false;
            }
            return true;
        }

        /// <summary>
        /// Nonzero X or Y components mean a tilt out of the sprite plane.
        /// </summary>
        private static bool Flat(Quaternion turn) => turn.x == 0f && turn.y == 0f;

        /// <summary>
        /// Extends the painted extent. Aligned outwards to whole 8x8 blocks, so
        /// nearby spatters share a block instead of each growing it by a pixel.
        /// </summary>
        private void Grow(int x, int y)
        {
            // A texel already inside the box changes nothing, and neither the world rectangle nor
            // the masks are touched.
            if (x >= _boxMinX && x <= _boxMaxX && y >= _boxMinY && y <= _boxMaxY) return;
            // Example: x = 13, y = 30 widens the box to x 8..15 and y 24..31 (13 & ~7 = 8, 13 | 7
            // = 15).
            _boxMinX = Mathf.Min(_boxMinX, x & ~7);
            _boxMinY = Mathf.Min(_boxMinY, y & ~7);
            _boxMaxX = Mathf.Max(_boxMaxX, x | 7);
            _boxMaxY = Mathf.Max(_boxMaxY, y | 7);
            // Pads by one texel: min - 1 reaches a texel before the box, and max + 2 a texel past
            // the far edge of texel max.
            _paintedMin = new Vector2(
                _area.xMin + (_boxMinX - 1) / _ppu, _area.yMin + (_boxMinY - 1) / _ppu);
            _paintedMax = new Vector2(
                _area.xMin + (_boxMaxX + 2) / _ppu, _area.yMin + (_boxMaxY + 2) / _ppu);

            if (_shapes.Count > 0) WakeShapes();
        }

        /// <summary>
        /// Strict overlap of the two rectangles in x and y; z is ignored.
        /// </summary>
        private bool OverPainted(Bounds bounds)
        {
            Vector3 a = bounds.min, b = bounds.max;
            return b.x > _paintedMin.x && a.x < _paintedMax.x && b.y > _paintedMin.y && a.y < _paintedMax.y;
        }

        /// <summary>
        /// Copies the piece's sprite, world position and rotation to the mask, writing each only
        /// when it differs.
        /// </summary>
        private static void Keep(SpriteRenderer sprite, SpriteMask mask)
        {
            Sprite current = sprite.sprite;
            if (mask.sprite != current) mask.sprite = current;
            Transform from = sprite.transform, to = mask.transform;
            from.GetPositionAndRotation(out Vector3 position, out Quaternion turn);
            to.GetPositionAndRotation(out Vector3 at, out Quaternion atTurn);
            if (!position.Equals(at) || !turn.Equals(atTurn))
                to.SetPositionAndRotation(position, turn);

            // The flips belong to the renderer rather than to the transform,
            // so they are folded into the mask's scale.
            Vector3 scale = from.lossyScale;
            // A flipped renderer's mirror is expressed as a negative scale on the mask's
            // transform.
            scale.x *= sprite.flipX ? -1f : 1f;
            scale.y *= sprite.flipY ? -1f : 1f;
            if (!to.localScale.Equals(scale)) to.localScale = scale;
        }

        /// <summary>
        /// A new canvas over part of the ground: <paramref name="min"/> to
        /// <paramref name="max"/>, plus a pixel over the far edge.
        /// </summary>
        public static BloodCanvas OwnedOnGround(Vector2 min, Vector2 max)
        {
            // Min is snapped down to the texel grid, and each size gets one extra texel. Example:
            // min (1.01, 2), max (1.5, 2.2) gives min x 1.0 and width ceil(16) + 1 = 17.
            min = new Vector2(Mathf.Floor(min.x * WorldPixels), Mathf.Floor(min.y * WorldPixels)) / WorldPixels;
            int width = Mathf.CeilToInt((max.x - min.x) * WorldPixels) + 1;
            int height = Mathf.CeilToInt((max.y - min.y) * WorldPixels) + 1;
            var go = new GameObject("Blood Ground (owned)");
            var canvas = go.AddComponent<BloodCanvas>();
            // Not registered in Ground and given no chunk, so Park never parks it; _onGround still
            // lets it sleep.
            canvas.Build(go.transform, min, width, height, WorldPixels,
                "GroundClutter", 5, false, true);
            canvas._onGround = true;
            return canvas;
        }

        /// <summary>
        /// A new canvas over <paramref name="volume"/>, not shared with others.
        /// </summary>
        public static BloodCanvas OwnedOnVolume(HeightVolume volume, bool top, bool inside)
        {
            // Unlike OnVolume, it does not register the canvas or set _hadVolume.
            return MakeOnVolume(volume, top, inside);
        }

        /// <summary>
        /// Uploads whatever has been painted but not shown.
        /// </summary>
        public void Flush()
        {
            // Applies the texture now, whether or not the canvas is visible.
            Upload();
        }

        /// <summary>
        /// The texture's pixel data, fetched at most once a frame.
        /// </summary>
        private NativeArray<Color32> Pixels
        {
            // Writes go straight into this array; Upload sends them to the GPU and drops the
            // cached view, so the next access fetches it again.
            get
            {
                int frame = Time.frameCount;
                if (_pixelsFrame != frame)
                {
                    // With no texture, this returns a default (empty) array.
                    _pixels = _texture != null ? _texture.GetPixelData<Color32>(0) : default;
                    _pixelsFrame = frame;
                }
                return _pixels;
            }
        }

        private void Upload()
        {
            _dirty = false;
            // No mipmaps are updated; Build creates the texture without any.
            _texture.Apply(false);
            _pixelsFrame = -1;
        }

        /// <summary>
        /// Moves every red drop toward the dried colour by <paramref name="amount"/>.
        /// </summary>
        public void Age(float amount)
        {
            // Color32.Lerp clamps the amount, so values above 1 set red texels straight to the
            // dried colour, alpha kept.
            if (amount <= 0f) return;
            NativeArray<Color32> pixels = Pixels;
            for (int i = _usedLow; i <= _usedHigh; i++)
            {
                Color32 was = pixels[i];
                // A texel counts as red with r >= 40 and r at least twice g and b; other texels
                // are left as they are.
                if (was.a <= 0 || was.r < 40 || was.r < was.g * 2 || was.r < was.b * 2) continue;
                pixels[i] = Color32.Lerp(was, new Color32(Dried.r, Dried.g, Dried.b, was.a), amount);
            }
            // Marks the canvas dirty even when no texel matched.
            Dirtied();
        }

        /// <summary>
        /// The piece blood goes on: for the top, the first piece on the Roof
        /// layer, else the first other piece; for a side, the other way round.
        /// </summary>
        private static SpriteRenderer Look(HeightVolume volume, bool top)
        {
            // Each branch keeps only the first sprite of its kind, in SeenSprites order.
            int details = SortingLayer.NameToID("Roof");
            SpriteRenderer upper = null, hidden = null;
            foreach (var sprite in volume.SeenSprites())
            {
                if (sprite == null) continue;
                if (sprite.sortingLayerID == details) { hidden ??= sprite; continue; }
                upper ??= sprite;
            }
            // A wall prefers a non-overhead piece and a top prefers an overhead one; each falls
            // back to the other kind.
            if (!top) return upper ?? hidden;
            return hidden ?? upper;
        }

        /// <summary>
        /// One canvas over <paramref name="surface"/>'s sprite, following it
        /// from then on. null if it has no sprite.
        /// </summary>
        public static BloodCanvas On(SpriteRenderer surface)
        {
            // At most one canvas per sprite; a destroyed one is replaced.
            if (surface == null || surface.sprite == null) return null;
            BloodCanvas existing;
            if (Attached.TryGetValue(surface, out existing) && existing != null) return existing;

            Sprite sprite = surface.sprite;
            float ppu = sprite.pixelsPerUnit;
            Bounds bounds = sprite.bounds;
            // Four texels of margin on each side. Example: ppu 16 and bounds 2 x 1 give 40 x 24
            // texels, starting 0.25 units below and to the left of bounds.min.
            Vector2 origin = (Vector2)bounds.min - Vector2.one * (4f / ppu);
            int width = Mathf.CeilToInt(bounds.size.x * ppu) + 8;
            int height = Mathf.CeilToInt(bounds.size.y * ppu) + 8;

            var go = new GameObject("Blood");
            go.transform.SetParent(surface.transform, false);
            existing = go.AddComponent<BloodCanvas>();
            // onSprite true places the sprite pivot so that canvas-local coordinates match the
            // surface's local space.
            existing.Build(go.transform, origin, width, height, ppu, null, 0, true, true);

            existing._surface = surface;
            // Masked so the blood shows only over the surface's own mask, which Follow keeps up to
            // date.
            existing._renderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            existing.Follow();
            Attached[surface] = existing;
            return existing;
        }

        private void Build(Transform space, Vector2 origin, int width, int height,
            float ppu, string layer, int order, bool onSprite = false, bool upload = true)
        {
            // Oversized requests are clamped, so anything painted beyond 2048 texels falls off the
            // canvas.
            _width = Mathf.Clamp(width, 1, 2048);
            _height = Mathf.Clamp(height, 1, 2048);
            _ppu = ppu;
            _origin = origin;
            _texture = new Texture2D(_width, _height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "Blood",
            };

            NativeArray<Color32> fresh = Pixels;
            // Fills with transparent texels in 4096-texel copies: a 256 x 256 ground canvas takes
            // 16 full copies, while a 40 x 24 one takes a single copy of 960.
            for (int filled = 0; filled < fresh.Length; filled += Bare.Length)
                NativeArray<Color32>.Copy(Bare, 0, fresh, filled, Mathf.Min(Bare.Length, fresh.Length - filled));
            if (upload) Upload();

            _renderer = gameObject.AddComponent<SpriteRenderer>();
            if (onSprite)
            {
                // The pivot, as a fraction of the rectangle, is the texel that sits at the
                // parent's local origin, so _origin stays as given and PixelAt subtracts it.
                _renderer.sprite = Sprite.Create(_texture,
                    new Rect(0, 0, _width, _height),
                    new Vector2(-origin.x * ppu / _width, -origin.y * ppu / _height), ppu);
                // The canvas lies 0.001 below the surface, so it sorts just ahead of it when
                // sorting by y.
                space.localPosition = new Vector3(0f, -0.001f, 0f);
            }
            else
            {
                _renderer.sprite = Sprite.Create(_texture,
                    new Rect(0, 0, _width, _height), Vector2.zero, ppu);
                // Here the transform itself carries the origin, so _origin is zeroed and local
                // coordinates map straight to texels.
                space.localPosition = new Vector3(origin.x, origin.y, 0f);
                _origin = Vector2.zero;
            }
            // Without a layer, the renderer keeps its default sorting and a parent such as a
            // sorting group decides.
            if (layer != null)
            {
                _renderer.sortingLayerName = layer;
                _renderer.sortingOrder = order;
            }
        }

        /// <summary>
        /// Adds one colour at a world position.
        /// </summary>
        /// <returns>false when the position is off the texture.</returns>
        public bool Paint(Vector2 world, Color32 colour)
        {
            // Grow runs before Put, so any mask that wakes already sees the new extent.
            if (!PixelAt(world, out int x, out int y)) return false;
            Grow(x, y);
            Put(y * _width + x, colour);
            return true;
        }

        /// <summary>
        /// The canvas pixel under a world position, or false past its canvas.
        /// </summary>
        private bool PixelAt(Vector2 world, out int x, out int y)
        {
            // Example at 32 texels per unit: local (1.5, 0.02) gives texel (48, 0); a negative
            // local floors below zero and falls off.
            Vector2 local = (Vector2)transform.InverseTransformPoint(world) - _origin;
            x = Mathf.FloorToInt(local.x * _ppu);
            y = Mathf.FloorToInt(local.y * _ppu);
            return x >= 0 && y >= 0 && x < _width && y < _height;
        }

        /// <summary>
        /// Writes one texel by flat index without bounds checks; callers pass indices from PixelAt.
        /// </summary>
        private void Put(int index, Color32 colour)
        {
            NativeArray<Color32> pixels = Pixels;

            Color32 bed = pixels[index];
            // An empty texel takes the colour with its own alpha. Otherwise each channel becomes
            // (old + new) * 0.45 at full alpha, e.g. red 200 and 180 give 171, so layers darken;
            // 510 * 0.45 still fits a byte.
            pixels[index] = bed.a == 0
                ? colour
                : new Color32((byte)((bed.r + colour.r) * 0.45f),
                    (byte)((bed.g + colour.g) * 0.45f),
                    (byte)((bed.b + colour.b) * 0.45f), 0xFF);
            Dirtied();
            _paints++;
            // Only Put marks texels wet; Scorch never adds to the drying range.
            _wetLow = Mathf.Min(_wetLow, index);
            _wetHigh = Mathf.Max(_wetHigh, index);
            // Keeps the current drying cycle alive so Dry does not forget the wet range.
            _driedThisCycle = true;
            Used(index);
        }

        private void Used(int index)
        {
            if (index < _usedLow) _usedLow = index;
            if (index > _usedHigh) _usedHigh = index;
        }

        /// <summary>
        /// Darkens the pixel at a world position toward <paramref name="colour"/>,
        /// per channel.
        /// </summary>
        public bool Scorch(Vector2 world, Color32 colour)
        {
            // Returns true whenever the position is on the canvas, even when nothing changes.
            if (!PixelAt(world, out int x, out int y)) return false;
            Grow(x, y);
            int index = y * _width + x;
            NativeArray<Color32> pixels = Pixels;
            Color32 was = pixels[index];

            // The darker of the two per colour channel, the stronger alpha.
            Color32 now = was.a == 0 ? colour : new Color32(
                (byte)Mathf.Min(was.r, colour.r), (byte)Mathf.Min(was.g, colour.g),
                (byte)Mathf.Min(was.b, colour.b), (byte)Mathf.Max(was.a, colour.a));
            // An unchanged texel is neither dirtied nor counted as a paint, so it does not keep
            // Park's idle timer from running.
            if (now.r == was.r && now.g == was.g && now.b == was.b && now.a == was.a)
            {
                return true;
            }
            pixels[index] = now;
            Dirtied();
            _paints++;
            Used(index);
            return true;
        }

        /// <summary>
        /// Paints a rough disc of blood of <paramref name="radius"/> texels.
        /// </summary>
        public void Blot(Vector2 world, int radius, Color32 colour)
        {
            // One step in dx or dy is one texel in world units.
            float pixel = 1f / _ppu;
            for (int dx = -radius; dx <= radius; dx++)
                for (int dy = -radius; dy <= radius; dy++)
                {
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Texels up to radius + 0.3 are kept, and those farther than radius - 0.7 keep
                    // only half the time. Example at radius 2: (2,1) at 2.24 is a 50% chance, and
                    // (2,2) at 2.83 is skipped.
                    if (r > radius + 0.3f) continue;
                    if (r > radius - 0.7f && UnityEngine.Random.value < 0.5f) continue;
                    // Texels falling off the canvas are dropped by Paint.
                    Paint(world + new Vector2(dx, dy) * pixel, colour);
                }
        }

        /// <summary>
        /// Fades drops at random. Returns how many of the pixels it touched were red.
        /// </summary>
        public int Wash(float chance)
        {
            // The used range is not shrunk, even when texels become transparent.
            int red = 0;
            bool changed = false;
            NativeArray<Color32> pixels = Pixels;
            for (int i = _usedLow; i <= _usedHigh; i++)
            {
                Color32 was = pixels[i];
                // Each visible texel is picked with probability chance.
                if (was.a <= 0 || UnityEngine.Random.value >= chance) continue;
                // This red test uses strict greater-than on g and b, unlike Age's.
                if (was.r >= 40 && was.r > was.g * 2 && was.r > was.b * 2) red++;
                // A picked texel with alpha under 70 vanishes, otherwise its alpha drops to 55%,
                // e.g. 200 becomes 110.
                was.a = was.a < 70 ? (byte)0 : (byte)(was.a * 0.55f);
                pixels[i] = was;
                changed = true;
            }
            if (changed) Dirtied();
            return red;
        }

        /// <summary>
        /// Lightens red drops at random, never below BloodLeft alpha.
        /// </summary>
        public void Bleach(float chance)
        {
            // Only red texels above BloodLeft alpha are candidates.
            if (chance <= 0f) return;
            bool changed = false;
            NativeArray<Color32> pixels = Pixels;
            for (int i = _usedLow; i <= _usedHigh; i++)
            {
                Color32 was = pixels[i];
                if (was.a <= BloodLeft || was.r < 40 || was.r <= was.g * 2 || was.r <= was.b * 2)
                    continue;
                if (UnityEngine.Random.value >= chance) continue;
                // Example: alpha 100 would become 75, so it is held at 90.
                was.a = (byte)Mathf.Max(BloodLeft, was.a * 0.75f);
                pixels[i] = was;
                changed = true;
            }
            if (changed) Dirtied();
        }

        /// <summary>
        /// Whether at least two texels around a world position on the ground
        /// hold blood, looking in parked ground too.
        /// </summary>
        public static bool BloodOnGround(Vector2 world)
        {
            // Uses the same chunk key as OnGround; with neither a live nor a parked chunk there is
            // no blood.
            Vector2Int key = new Vector2Int(Mathf.FloorToInt(world.x / GroundChunk), Mathf.FloorToInt(world.y / GroundChunk));
            ParkedGround parked = null;
            if (!Ground.TryGetValue(key, out BloodCanvas canvas) || canvas == null)
            {
                if (!Parked.TryGetValue(key, out parked)) return false;
            }
            // The window is 9 texels wide (dx -4..4) and 7 tall (dy -3..3), one ground texel
            // apart.
            float pixel = GroundPixel;
            Vector2 origin = new Vector2(key.x, key.y) * GroundChunk;
            const int footprint = 4;
            int hits = 0;
            for (int dx = -footprint; dx <= footprint; dx++)
                for (int dy = -footprint + 1; dy <= footprint - 1; dy++)
                {
                    Vector2 at = world + new Vector2(dx, dy) * pixel;
                    // Parked ground is asked in chunk-local coordinates; a live canvas maps world
                    // positions itself. The scan stops at the second hit.
                    if ((parked != null ? parked.Has(at - origin) : canvas.Has(at)) && ++hits >= 2)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Whether blood lies at a world position.
        /// </summary>
        private bool Has(Vector2 world)
        {
            // Reads the texture's current CPU data, which includes painted texels not yet
            // uploaded.
            if (!PixelAt(world, out int x, out int y)) return false;
            return IsBlood(Pixels[y * _width + x]);
        }

        /// <summary>
        /// Looser than the drying tests: red over 30 and twice green, with no blue condition.
        /// </summary>
        private static bool IsBlood(Color32 pixel) => pixel.a > 0 && pixel.r > 30 && pixel.r > pixel.g * 2;

        /// <summary>Whether a world position is on this canvas at all.</summary>
        public bool Covers(Vector2 world) => PixelAt(world, out _, out _);

        /// <summary>
        /// World size of one texel on this canvas.
        /// </summary>
        public float PixelSize => 1f / _ppu;

        private void LateUpdate()
        {
            // The frame's work runs inside a BuildTimes.Time scope.
            using (BuildTimes.Time("Blood canvas"))
            LateUpdateTimed();
        }

        /// <summary>
        /// Example for the stagger below: with 3, a far sprite canvas runs only on frames where
        /// (frame + 3) % 8 == 0, i.e. 5, 13, 21..., unless OnScreen.Near reports it within 3 units.
        /// </summary>
        private void LateUpdateTimed()
        {
            // Canvases on sprites far from the screen only update one frame in eight.
            if (_surface != null && (Time.frameCount + _stagger) % 8 != 0 && !OnScreen.Near(_surface.transform.position, 3f)) return;

            // _volume alone reads as null here both for canvases without a volume and for ones
            // whose volume was destroyed; _hadVolume separates the two. Destroying the root also
            // takes the canvas with it.
            if (_hadVolume && _volume == null)
            {
                if (_root != null) Destroy(_root);
                return;
            }

            bool lying;
            if (_volume != null)
            {
                // Out-of-view volume canvases keep their last visibility and leave their masks
                // untouched.
                if (InView(_area))
                {
                    lying = _volume.Revealed == _paintedInside;
                    if (_renderer.enabled != lying) _renderer.enabled = lying;
                    KeepShapes();
                }
            }
            else if (_surface != null)
            {
                Follow();
            }

            // Drying happens even when the canvas is off-screen; its upload waits below.
            Dry();

            // Upload only when the canvas is seen, or on the frame it turns on.
            lying = _renderer.enabled;
            // True only on the frame the renderer turns on, so the texture is current the first
            // time it shows.
            bool appeared = lying && !_wasShown;
            _wasShown = lying;
            if (_dirty)
            {
                // A dirty canvas that is not visible stays dirty and is checked again next frame.
                if (appeared || _renderer.isVisible) Upload();
            }

            // A ground canvas with nothing left to upload or dry disables itself; Dirtied switches
            // it back on.
            if (_onGround && !_dirty && _wetHigh < 0) Sleep();
        }

        /// <summary>
        /// Disables the canvas until something is painted onto it again.
        /// </summary>
        private void Sleep()
        {
            // A disabled component gets no LateUpdate, so nothing dries or uploads until Dirtied.
            _asleep = true;
            enabled = false;
        }

        /// <summary>
        /// Every pixel change except Dry's goes through here, which is what wakes a sleeping
        /// canvas.
        /// </summary>
        private void Dirtied()
        {
            _dirty = true;
            if (_asleep)
            {
                _asleep = false;
                enabled = true;
            }
        }

        // The camera's reach, worked out once a frame for all canvases.
        private static bool InView(Rect area)
        {
            // Example: orthographic size 5 at aspect 16:9 gives a half height of 11 and a half
            // width of about 14.9.
            int frame = Time.frameCount;
            if (_viewFrame != frame)
            {
                _viewFrame = frame;
                Camera camera = Camera.main;
                // With no main camera, or a perspective one, every area counts as in view.
                _viewKnown = camera != null && camera.orthographic;
                if (_viewKnown)
                {
                    float halfHeight = camera.orthographicSize + ViewMargin;
                    float halfWidth = camera.orthographicSize * camera.aspect + ViewMargin;
                    Vector2 eye = camera.transform.position;
                    _view = new Rect(eye.x - halfWidth, eye.y - halfHeight, halfWidth * 2f, halfHeight * 2f);
                }
            }
            return !_viewKnown || _view.Overlaps(area);
        }

        // Darkens wet blood toward the dried colour, one slice of the wet range
        // at a time. A whole cycle with nothing to dry forgets the wet range.
        private void Dry()
        {
            // Nothing happens while there is no wet range or before the next slice is due.
            if (_wetHigh < 0 || Time.time < _nextDry) return;
            _nextDry = Time.time + DryEvery / DrySlices + UnityEngine.Random.value * 0.2f;
            int slice = _drySlice;
            _drySlice = (_drySlice + 1) % DrySlices;
            bool changed = false;
            // At the start of a cycle, a previous cycle that changed nothing ends drying for this
            // range.
            if (slice == 0)
            {
                if (!_driedThisCycle)
                {
                    _wetLow = int.MaxValue;
                    _wetHigh = -1;
                    return;
                }
                _driedThisCycle = false;
            }
            // The first index in the wet range whose remainder mod 4 equals the slice. Example:
            // low 10, slice 1 gives 10 + (1 - 2 + 4) % 4 = 13, so slices 0..3 together visit each
            // wet texel once per cycle.
            int start = _wetLow + (slice - _wetLow % DrySlices + DrySlices) % DrySlices;
            NativeArray<Color32> pixels = Pixels;
            for (int i = start; i <= _wetHigh; i += DrySlices)
            {
                Color32 was = pixels[i];
                // Only red texels still more than 2 above the dried red are moved.
                if (was.a != 0 && was.r >= 40 && was.r >= was.g * 2 && was.r >= was.b * 2 && was.r > Dried.r + 2)
                {
                    // Each visit moves 6% of the way to the dried colour, truncating, e.g. red 200
                    // becomes 191 and green 20 becomes 19.
                    was.r = (byte)(was.r + (Dried.r - was.r) * 0.06f);
                    was.g = (byte)(was.g + (Dried.g - was.g) * 0.06f);
                    was.b = (byte)(was.b + (Dried.b - was.b) * 0.06f);
                    pixels[i] = was;
                    changed = true;
                }
            }
            // _dirty is set directly, without Dirtied, since drying runs only while the component
            // is awake.
            _dirty |= changed;
            _driedThisCycle |= changed;
        }

        // Keeps a sprite's canvas drawn just over the sprite, masked to it.
        private void Follow()
        {
            // Copies the surface's visibility, sorting layer and sort point to the canvas, with
            // the order one above the surface.
            if (_surface == null) return;
            bool shown = _surface.enabled;
            int layer = _surface.sortingLayerID;
            int order = OrderOver();
            SpriteSortPoint sortPoint = _surface.spriteSortPoint;
            if (_renderer.enabled != shown) _renderer.enabled = shown;
            if (_renderer.sortingLayerID != layer) _renderer.sortingLayerID = layer;
            if (_renderer.sortingOrder != order) _renderer.sortingOrder = order;
            if (_renderer.spriteSortPoint != sortPoint) _renderer.spriteSortPoint = sortPoint;
            // Each call snaps the world position back to 0.001 below the surface.
            transform.position = _surface.transform.position + Vector3.down * 0.001f;
            Color colour = _renderer.color;
            // Only alpha follows the surface's colour; the canvas keeps its own RGB tint.
            float alpha = _surface.color.a;
            if (colour.a != alpha)
            {
                colour.a = alpha;
                _renderer.color = colour;
            }
            int under = _surface.sortingOrder;
            // The surface's mask sits at its order, with a custom range from just below it (back =
            // under - 1) up to the canvas's order.
            Shape(_surface, layer, under, order, under - 1);
        }

        /// <summary>
        /// Creates the mask for a sprite the first time, parented to it so it moves along, then
        /// writes each setting only when it differs.
        /// </summary>
        private void Shape(SpriteRenderer sprite, int layer, int under, int order, int back)
        {
            if (sprite == null) return;
            SpriteMask mask;
            if (!_masks.TryGetValue(sprite, out mask) || mask == null)
            {
                var host = new GameObject("Blood Mask");
                host.transform.SetParent(sprite.transform, false);
                mask = host.AddComponent<SpriteMask>();
                mask.isCustomRangeActive = true;
                _masks[sprite] = mask;
            }
            bool shown = sprite.enabled;
            Sprite current = sprite.sprite;
            if (mask.enabled != shown) mask.enabled = shown;
            if (mask.sprite != current) mask.sprite = current;
            if (mask.sortingLayerID != layer) mask.sortingLayerID = layer;
            if (mask.sortingOrder != under) mask.sortingOrder = under;
            if (mask.frontSortingLayerID != layer) mask.frontSortingLayerID = layer;
            if (mask.backSortingLayerID != layer) mask.backSortingLayerID = layer;
            if (mask.frontSortingOrder != order) mask.frontSortingOrder = order;
            if (mask.backSortingOrder != back) mask.backSortingOrder = back;
        }

        /// <summary>
        /// -1 makes the first InView call of a session compute the view.
        /// </summary>
        private static int _viewFrame = -1;

        /// <summary>
        /// The colour that Age and Dry move red texels toward.
        /// </summary>
        private static readonly Color32 Dried = new Color32(56, 16, 13, 255);

        /// <summary>
        /// Scratch lists reused by WornOn and WardrobeOf.
        /// </summary>
        private static readonly List<SpriteRenderer> Found = new List<SpriteRenderer>();
        private static readonly List<Hurtbox> Parts = new List<Hurtbox>();
        // The parts each character wears, refreshed at most every WardrobeLife seconds.
        private static readonly Dictionary<Character, Wardrobe> Wardrobes = new Dictionary<Character, Wardrobe>();
        /// <summary>
        /// Scratch list for destroyed characters during wardrobe pruning.
        /// </summary>
        private static readonly List<Character> Gone = new List<Character>();

        /// <summary>
        /// Until is the Time.time at which the cache goes stale; On maps each body part to the
        /// sprites worn on it.
        /// </summary>
        private sealed class Wardrobe
        {
            public float Until;
            public readonly Dictionary<Hurtbox, List<SpriteRenderer>> On = new Dictionary<Hurtbox, List<SpriteRenderer>>();
        }

        /// <summary>
        /// Lists the sprites worn on surface's part: for each candidate sprite under the character,
        /// inactive ones included, the part it overlaps most must be this surface's Hurtbox.
        /// Without a Hurtbox or a parent Character the list stays empty.
        /// </summary>
        internal static void WornOn(SpriteRenderer surface, List<SpriteRenderer> into)
        {
            into.Clear();
            var owner = surface.GetComponent<Hurtbox>();
            var body = surface.GetComponentInParent<Character>();
            if (owner == null || body == null) return;

            Parts.Clear();
            body.GetComponentsInChildren(true, Parts);
            body.GetComponentsInChildren(true, Found);
            foreach (var sprite in Found)
            {
                if (sprite == null || sprite.sprite == null) continue;
                // Skipped are the parts themselves, sprites without a DirectionFlipper, blood
                // canvases, and anything under an Arrow or ProceduralWeapon; WearerOf repeats
                // these filters.
                if (sprite.GetComponent<Hurtbox>() != null) continue;
                if (sprite.GetComponent<DirectionFlipper>() == null) continue;
                if (sprite.GetComponent<BloodCanvas>() != null) continue;
                if (sprite.GetComponentInParent<Arrow>() != null) continue;
                if (sprite.GetComponentInParent<ProceduralWeapon>() != null) continue;
                if (Overlapped(sprite, Parts) == owner) into.Add(sprite);
            }
        }

        /// <summary>
        /// WornOn, answered from the character's cached wardrobe.
        /// </summary>
        internal static void WornOnShared(SpriteRenderer surface, List<SpriteRenderer> into)
        {
            // Gives the same kind of answer as WornOn, but from a per-character cache up to
            // WardrobeLife seconds old.
            into.Clear();
            var owner = surface.GetComponent<Hurtbox>();
            var body = surface.GetComponentInParent<Character>();
            if (owner == null || body == null) return;
            List<SpriteRenderer> shared;
            if (WardrobeOf(body).On.TryGetValue(owner, out shared))
                into.AddRange(shared);
        }

        private static Wardrobe WardrobeOf(Character body)
        {
            Wardrobe cached;
            if (!Wardrobes.TryGetValue(body, out cached))
            {
                // Destroyed characters are pruned only when a new character arrives with more than
                // 64 cached.
                if (Wardrobes.Count > 64)
                {
                    Gone.Clear();
                    foreach (Character done in Wardrobes.Keys)
                        if (done == null) Gone.Add(done);
                    foreach (Character done in Gone)
                        Wardrobes.Remove(done);
                }
                cached = new Wardrobe();
                Wardrobes[body] = cached;
            }
            // A fresh cache is returned as is; a stale one is rebuilt below.
            if (Time.time < cached.Until) return cached;

            cached.Until = Time.time + WardrobeLife;
            // Lists are emptied and reused; parts no longer worn on keep an empty list.
            foreach (List<SpriteRenderer> list in cached.On.Values) list.Clear();
            Parts.Clear();
            body.GetComponentsInChildren(true, Parts);
            body.GetComponentsInChildren(true, Found);
            foreach (var sprite in Found)
            {
                var owner = WearerOf(sprite, Parts);
                if (owner == null) continue;
                List<SpriteRenderer> list;
                if (!cached.On.TryGetValue(owner, out list))
                {
                    list = new List<SpriteRenderer>();
                    cached.On[owner] = list;
                }
                list.Add(sprite);
            }
            return cached;
        }

        // The part a sprite is worn on, decided by which part it overlaps most.
        internal static Hurtbox WearerOf(SpriteRenderer sprite, List<Hurtbox> parts)
        {
            // Returns null for sprites WornOn would skip, and otherwise the part with the largest
            // overlap.
            if (sprite == null || sprite.sprite == null) return null;
            if (sprite.GetComponent<Hurtbox>() != null) return null;
            if (sprite.GetComponent<DirectionFlipper>() == null) return null;
            if (sprite.GetComponent<BloodCanvas>() != null) return null;
            if (sprite.GetComponentInParent<Arrow>() != null) return null;
            if (sprite.GetComponentInParent<ProceduralWeapon>() != null) return null;
            return Overlapped(sprite, parts);
        }

        /// <summary>
        /// Compares the rectangles of world bounds. Example: sprite x 0..2, y 0..1 against a part
        /// at x 1..3, y 0.5..2 gives 1 x 0.5 = 0.5. A tie keeps the earlier part, and no overlap
        /// gives null.
        /// </summary>
        private static Hurtbox Overlapped(SpriteRenderer sprite, List<Hurtbox> parts)
        {
            var bounds = sprite.bounds;
            Hurtbox best = null;
            float bestArea = 0f;
            foreach (var part in parts)
            {
                if (part == null || part.Renderer == null) continue;
                var other = part.Renderer.bounds;
                float w = Mathf.Min(bounds.max.x, other.max.x) - Mathf.Max(bounds.min.x, other.min.x);
                float h = Mathf.Min(bounds.max.y, other.max.y) - Mathf.Max(bounds.min.y, other.min.y);
                if (w <= 0f || h <= 0f) continue;
                float area = w * h;
                if (area > bestArea) { bestArea = area; best = part; }
            }
            return best;
        }

        /// <summary>
        /// One above the surface, so the blood draws over it.
        /// </summary>
        private int OrderOver() => _surface.sortingOrder + 1;
        /// <summary>
        /// The single Keeper object, found by Keep and cleared by ResetStatics.
        /// </summary>
        private static Keeper _keeper;

        // One keeper is made the first time a ground canvas is, and lives
        // across scene loads.
        private static void Keep()
        {
            // Nothing is made outside play mode, and no second keeper is made.
            if (_keeper != null || !Application.isPlaying) return;
            var go = new GameObject("Blood Keeper");
            DontDestroyOnLoad(go);
            _keeper = go.AddComponent<Keeper>();
        }

        /// <summary>
        /// Distance floors for keeping ground (ParkNear) and for parking it (ParkFar), and seconds
        /// a canvas must go unpainted (ParkIdle) before it can be parked.
        /// </summary>
        private const float ParkFar = 100f, ParkNear = 60f, ParkIdle = 10f;

        // How often the camera's surroundings are checked.
        private const float ParkEvery = 0.25f;

        // A camera move this far forces a check before ParkEvery is up.
        private const float ParkJump = 8f;

        // At most this many canvases are put away per check.
        private const int ParkedAPass = 4;

        /// <summary>
        /// Throttling state: when the next check is due, and the eye position and sight radius of
        /// the last check.
        /// </summary>
        private static float _nextPark;
        private static Vector2 _parkEye;
        private static float _parkSeen;

        /// <summary>
        /// Chunks whose canvas was destroyed while their texels were kept in compressed form.
        /// </summary>
        private static readonly Dictionary<Vector2Int, ParkedGround> Parked =
            new Dictionary<Vector2Int, ParkedGround>();
        private static readonly List<Vector2Int> Chunks = new List<Vector2Int>();
        /// <summary>
        /// Canvases chosen for parking in this pass, put away only after the Ground loop has
        /// finished.
        /// </summary>
        private static readonly List<BloodCanvas> Parking = new List<BloodCanvas>();

        // Parked ground waiting to be brought back, one per frame.
        private static readonly Queue<(Vector2Int key, ParkedGround parked)> Restoring =
            new Queue<(Vector2Int key, ParkedGround parked)>();
        /// <summary>
        /// Lifecycle of a ParkedGround: Packing (raw holds the copy while a worker compresses),
        /// Packed (packed and blood ready), Unpacking (a worker inflates), Unpacked (unpacked holds
        /// the pixels). A new ParkedGround starts at 0, Packing.
        /// </summary>
        private const int Packing = 0, Packed = 1, Unpacking = 2, Unpacked = 3;

        /// <summary>
        /// _paints counts texel writes; Park compares it with _paintsSeen to refresh _touched, the
        /// last time the canvas was used.
        /// </summary>
        private int _paints;
        private int _paintsSeen;
        private float _touched;

        // Puts idle ground far from the camera away, and brings parked ground
        // near it back.
        private static void Park()
        {
            // Nothing to do without a main camera, or with no ground live or parked.
            Camera camera = Camera.main;
            if (camera == null || Ground.Count == 0 && Parked.Count == 0) return;
            Vector2 eye = camera.transform.position;
            float now = Time.unscaledTime;
            // Example: orthographic size 5 at aspect 1.78 gives a sight of about 5 * 1.78 * 1.42 +
            // 8 = 20.6; near becomes 60 and far 100.
            float seen = camera.orthographic
                ? camera.orthographicSize * Mathf.Max(1f, camera.aspect) * 1.42f + 8f
                : ParkNear;
            // Between scheduled checks, only a camera jump of 8 or more units, or a sight radius
            // grown by more than a unit, forces one.
            if (now < _nextPark)
            {
                Vector2 moved = eye - _parkEye;
                if (moved.sqrMagnitude < ParkJump * ParkJump && seen <= _parkSeen + 1f) return;
            }
            _nextPark = now + ParkEvery;
            _parkEye = eye;
            _parkSeen = seen;
            float near = Mathf.Max(ParkNear, seen + 20f);
            float far = Mathf.Max(ParkFar, near + 40f);

            Chunks.Clear();
            foreach (var entry in Parked)
            {
                ParkedGround parked = entry.Value;
                int state = Volatile.Read(ref parked.state);
                // Once compression has finished, the raw copy is dropped; ParkedGround.Has reads
                // it only while Packing.
                if (state != Packing) parked.raw = null;
                bool inSight = Within(entry.Key, eye, seen);
                // Outside near, an inflated copy is dropped and the entry falls back to Packed,
                // keeping its compressed data.
                if (!inSight && !Within(entry.Key, eye, near))
                {
                    if (state == Unpacked)
                    {
                        parked.unpacked = null;
                        parked.state = Packed;
                    }
                }
                else if (inSight)
                {
                    // Chunks in sight are collected and unparked after the loop, since Unpark
                    // removes them from Parked.
                    Chunks.Add(entry.Key);
                }
                else if (state == Packed)
                {
                    parked.state = Unpacking;
                    Core.Work.Run("BloodCanvas.Unpack", () => Unpack(parked), false);
                }
                else if (state != Unpacking && !parked.queued)
                {
                    parked.queued = true;
                    Restoring.Enqueue((entry.Key, parked));
                }
            }
            foreach (Vector2Int key in Chunks)
                Unpark(key, Parked[key]);
            Chunks.Clear();

            Parking.Clear();
            foreach (var entry in Ground)
            {
                BloodCanvas canvas = entry.Value;
                if (canvas == null)
                {
                    // Destroyed canvases are collected and removed after the loop.
                    Chunks.Add(entry.Key);
                }
                else if (canvas._paints != canvas._paintsSeen)
                {
                    canvas._paintsSeen = canvas._paints;
                    canvas._touched = now;
                }
                else if (Parking.Count < ParkedAPass && canvas._wetHigh < 0 && now - canvas._touched >= ParkIdle
                    && !Within(entry.Key, eye, far))
                {
                    Parking.Add(canvas);
                }
            }
            foreach (Vector2Int key in Chunks)
                Ground.Remove(key);
            foreach (BloodCanvas canvas in Parking)
                canvas.PutAway();
        }

        /// <summary>
        /// Measures from the chunk's centre, e.g. chunk (2, -1) has its centre at (20, -4).
        /// </summary>
        private static bool Within(Vector2Int chunk, Vector2 eye, float reach)
        {
            Vector2 centre = (new Vector2(chunk.x, chunk.y) + new Vector2(0.5f, 0.5f)) * GroundChunk;
            return (centre - eye).sqrMagnitude < reach * reach;
        }

        // Brings back the first queued ground that is still parked and ready.
        private static void RestoreOne()
        {
            // Stale entries are dropped until one can be restored: those now Packed or Unpacking,
            // and those no longer the current parked entry for their key.
            while (Restoring.Count > 0)
            {
                var (key, parked) = Restoring.Dequeue();
                // Clearing the flag lets Park queue the entry again later.
                parked.queued = false;
                int state = Volatile.Read(ref parked.state);
                if (state == Packing || state == Unpacked)
                {
                    if (Parked.TryGetValue(key, out ParkedGround current) && ReferenceEquals(current, parked))
                    {
                        Unpark(key, parked);
                        return;
                    }
                }
            }
        }

        private void PutAway()
        {
            // Unregistered first, so the deferred OnDestroy finds no entry of its own.
            Ground.Remove(_chunk);
            // A canvas that never had anything painted is destroyed without being parked.
            if (_usedHigh >= _usedLow)
            {
                // The copy is taken on the main thread; only the compression
                // runs on a worker.
                var packing = new ParkedGround
                {
                    low = _usedLow,
                    count = _usedHigh - _usedLow + 1,
                    scene = gameObject.scene,
                };
                // Only the used index range is kept; low records where it starts in the full
                // texture.
                packing.raw = new Color32[packing.count];
                NativeArray<Color32>.Copy(Pixels, packing.low, packing.raw, 0, packing.count);
                // The entry starts in state Packing (0), so Has and Unpark read raw until the
                // worker publishes Packed.
                Parked[_chunk] = packing;
                Core.Work.Run("BloodCanvas.Pack", () => Pack(packing), false);
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Makes a fresh ground canvas for the chunk, filled from whichever copy the entry's state
        /// says is ready.
        /// </summary>
        private static BloodCanvas Unpark(Vector2Int chunk, ParkedGround parked)
        {
            Parked.Remove(chunk);
            int state = Volatile.Read(ref parked.state);
            // When the state is Packed or Unpacking, the data is inflated here on the main thread.
            Color32[] raw = state == Unpacked ? parked.unpacked
                : state == Packing ? parked.raw
                : Inflate(parked.packed, parked.count);
            var canvas = MakeGround(chunk, false);
            // Forces a fresh view of the new texture's data before copying into it.
            canvas._pixelsFrame = -1;
            var pixels = canvas.Pixels;
            NativeArray<Color32>.Copy(raw, 0, pixels, parked.low, parked.count);
            // Restores the used range exactly as it was parked.
            canvas._usedLow = parked.low;
            canvas._usedHigh = parked.low + parked.count - 1;

            // Growing at both corners marks the whole canvas as painted.
            canvas.Grow(0, 0);
            canvas.Grow(canvas._width - 1, canvas._height - 1);
            canvas.Upload();

            // Back into the scene the ground was parked from, if it is still loaded.
            GameObject go = canvas.gameObject;
            // Unity places the new object in the active scene, so it is moved back when the
            // original scene is still loaded.
            if (parked.scene.IsValid() && parked.scene.isLoaded && go.scene != parked.scene)
                SceneManager.MoveGameObjectToScene(go, parked.scene);
            Ground[chunk] = canvas;
            return canvas;
        }

        /// <summary>
        /// Runs on a worker. Builds a one-bit-per-texel blood map, e.g. 100 texels need 2 words and
        /// index 70 is word 1, bit 6, then deflates the raw bytes, four per Color32.
        /// </summary>
        private static void Pack(ParkedGround parked)
        {
            Color32[] raw = parked.raw;
            var blood = new ulong[(raw.Length + 63) / 64];
            for (int i = 0; i < raw.Length; i++)
                if (IsBlood(raw[i])) blood[i >> 6] |= 1UL << (i & 63);
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the deflate stream is disposed
                // and flushed, which ToArray needs.
                using (var deflate = new DeflateStream(memory, CompressionLevel.Fastest, leaveOpen: true))
                    deflate.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(
                        new Span<Color32>(raw)));
                parked.packed = memory.ToArray();
            }
            // packed and blood are written before the volatile state write, so a reader that sees
            // Packed also sees both.
            parked.blood = blood;
            Volatile.Write(ref parked.state, Packed);
        }

        private static void Unpack(ParkedGround parked)
        {
            // Runs on a worker; unpacked is published before the state moves to Unpacked.
            parked.unpacked = Inflate(parked.packed, parked.count);
            Volatile.Write(ref parked.state, Unpacked);
        }

        /// <summary>
        /// Decompresses <paramref name="count"/> pixels.
        /// </summary>
        private static Color32[] Inflate(byte[] packed, int count)
        {
            // count * 4 bytes are expected; if the stream ends early, the remaining texels stay
            // transparent.
            var raw = new Color32[count];
            Span<byte> bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new Span<Color32>(raw));
            using (var memory = new MemoryStream(packed))
            using (var inflate = new DeflateStream(memory, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < bytes.Length)
                {
                    int more = inflate.Read(bytes.Slice(read));
                    if (more <= 0) break;
                    read += more;
                }
            }
            return raw;
        }

        /// <summary>
        /// Runs at each play start before any scene loads, clearing the registries and park timers.
        /// Unsubscribing first keeps Purge subscribed to sceneUnloaded only once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Ground.Clear();
            Volumes.Clear();
            Attached.Clear();
            Parked.Clear();
            Restoring.Clear();
            _keeper = null;
            _nextPark = 0f;
            _parkEye = Vector2.zero;
            _parkSeen = 0f;
            _viewFrame = -1;
            SceneManager.sceneUnloaded -= Purge;
            SceneManager.sceneUnloaded += Purge;
        }

        /// <summary>
        /// Registry entries whose canvas is destroyed are pruned, along with parked ground from the
        /// unloaded scene or any scene no longer loaded.
        /// </summary>
        private static void Purge(Scene scene)
        {
            Drop(Ground);
            Drop(Volumes);
            Drop(Attached);

            List<Vector2Int> gone = null;
            foreach (var entry in Parked)
            {
                var owner = entry.Value.scene;
                if (owner == scene || !owner.isLoaded)
                {
                    (gone ??= new List<Vector2Int>()).Add(entry.Key);
                }
            }
            if (gone != null)
            {
                foreach (var key in gone) Parked.Remove(key);
            }
        }

        /// <summary>
        /// Keys are collected first, because a dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static void Drop<TKey>(Dictionary<TKey, BloodCanvas> canvases)
        {
            List<TKey> gone = null;
            foreach (var entry in canvases)
            {
                if (entry.Value == null) (gone ??= new List<TKey>()).Add(entry.Key);
            }
            if (gone != null)
            {
                foreach (var key in gone) canvases.Remove(key);
            }
        }

        private void OnDestroy()
        {
            // Each registry entry is removed only if it still points at this canvas, since a
            // replacement, such as Unpark's new canvas, may already hold the key.
            if (_onGround && Ground.TryGetValue(_chunk, out var kept) && ReferenceEquals(kept, this))
                Ground.Remove(_chunk);
            if (_hadVolume && Volumes.TryGetValue(_key, out var canvas) && ReferenceEquals(canvas, this))
                Volumes.Remove(_key);
            // ReferenceEquals sees a surface that was set but since destroyed, so the Attached
            // entry keyed by it is still removed.
            if (!ReferenceEquals(_surface, null) && Attached.TryGetValue(_surface, out var shared) && ReferenceEquals(shared, this))
                Attached.Remove(_surface);

            _pixels = default;
            _pixelsFrame = -1;
            _usedLow = _wetLow = int.MaxValue;
            _usedHigh = _wetHigh = -1;
            _width = _height = 0;

            // Each canvas owns its sprite and texture, which are not released
            // with the object.
            if (_renderer != null && _renderer.sprite != null) DestroyAsset(_renderer.sprite);
            // Sprite.Create and the Texture2D made in Build belong to this canvas alone.
            if (_texture != null) DestroyAsset(_texture);
        }

        /// <summary>
        /// Destroy during play, DestroyImmediate otherwise.
        /// </summary>
        private static void DestroyAsset(UnityEngine.Object asset)
        {
            // Destroy is deferred and works only in play mode; outside it, DestroyImmediate is
            // used.
            if (Application.isPlaying) Destroy(asset);
            else DestroyImmediate(asset);
        }

        // Transparent pixels every new canvas is cleared with.
        private static readonly Color32[] Bare = new Color32[4096];

        /// <summary>
        /// One canvas per 8-unit ground chunk, keyed by chunk coordinates.
        /// </summary>
        private static readonly Dictionary<Vector2Int, BloodCanvas> Ground =
            new Dictionary<Vector2Int, BloodCanvas>();
        /// <summary>
        /// Volume canvases, keyed by volume, roof or wall, and Revealed state.
        /// </summary>
        private static readonly Dictionary<(HeightVolume volume, bool top, bool inside), BloodCanvas> Volumes =
            new Dictionary<(HeightVolume, bool, bool), BloodCanvas>();
        /// <summary>
        /// Canvases that follow a sprite, keyed by that sprite.
        /// </summary>
        private static readonly Dictionary<SpriteRenderer, BloodCanvas> Attached =
            new Dictionary<SpriteRenderer, BloodCanvas>();

        /// <summary>
        /// regular is fixed at creation; shown is the piece's visibility at the last KeepShapes,
        /// read by WakeShapes.
        /// </summary>
        private sealed class Cut
        {
            public SpriteRenderer sprite;
            public SpriteMask mask;
            public bool regular, shown;
        }

        /// <summary>
        /// low and count give the saved index range, and scene is the scene it was parked from.
        /// queued marks an entry waiting in Restoring.
        /// </summary>
        private sealed class ParkedGround
        {
            public int low;
            public int count;
            public Color32[] raw;
            public byte[] packed;
            public ulong[] blood;
            public Color32[] unpacked;
            public int state;
            public bool queued;
            public Scene scene;

            /// <summary>
            /// Takes chunk-local world coordinates. Example: (0.5, 0.25) gives texel (16, 8), index
            /// 8 * 256 + 16 - low; anything outside the saved range is false.
            /// </summary>
            public bool Has(Vector2 local)
            {
                int x = Mathf.FloorToInt(local.x * WorldPixels);
                int y = Mathf.FloorToInt(local.y * WorldPixels);
                if (x < 0 || y < 0 || x >= GroundSize || y >= GroundSize) return false;
                int index = y * GroundSize + x - low;
                if (index < 0 || index >= count) return false;
                // Once past Packing the bitmap is ready and stays so through the later states;
                // during Packing the raw copy is tested instead.
                if (Volatile.Read(ref state) != Packing)
                    return (blood[index >> 6] & (1UL << (index & 63))) != 0UL;
                return IsBlood(raw[index]);
            }
        }

        private sealed class Keeper : MonoBehaviour
        {
            /// <summary>
            /// Runs each frame on the keeper object, which survives scene loads: first the park
            /// checks, then at most one queued restore.
            /// </summary>
            private void Update()
            {
                Park();
                RestoreOne();
            }

            private void OnDestroy()
            {
                // Parked data goes with the keeper; live ground canvases are left alone.
                Parked.Clear();
                Restoring.Clear();
            }
        }
    }
}
