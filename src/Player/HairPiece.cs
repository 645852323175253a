using Core;
using Environment;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using static Core.Enums;

namespace Player
{
    /// Hair and a beard on a character's head.
    ///
    /// One empty object under the head holds two parts, one for the hair and
    /// one for the beard. Each part shows the chosen look for the way the head
    /// is facing, tinted with the chosen colour. Whatever the head wears over
    /// it is cut out of a copy of the sprite. The shared sheet is never
    /// written to.
    ///
    /// A part hangs from its own object at its root, so it can swing about
    /// the root (see <see cref="HairSway"/>).
    public class HairPiece : MonoBehaviour
    {
        [SerializeField] private int hair;
        [SerializeField] private int beard;
        [SerializeField] private int colour;

        private SpriteRenderer _hair;
        private SpriteRenderer _beard;
        private DirectionFlipper _hairWays;
        private DirectionFlipper _beardWays;
        private HairSway _hairSway;
        private HairSway _beardSway;

        private const float Crown = 0.33f;
        private const float Chin = -0.04f;

        private Outfit _outfit;
        private int? _coverKey;

        private const float HairLift = -5e-05f;
        private const float BeardLift = -7e-05f;

        private bool _built;

        private const float Spill = 3f;
        private const int Crumb = 5;

        public int Hair
        {
            get => hair;
            private set => hair = value;
        }
        public int Beard
        {
            get => beard;
            private set => beard = value;
        }
        public int Colour
        {
            get => colour;
            private set => colour = value;
        }

        /// Sets all three and dresses - for the spawn and for a saved
        /// character. Nothing when they are already dressed that way.
        public void Set(int hair, int beard, int colour)
        {
            // The early return needs a finished build. A first call always builds, even when the
            // values match the serialized ones.
            if (_built && hair == Hair && beard == Beard && colour == Colour) return;
            Hair = hair;
            Beard = beard;
            Colour = colour;
            // Clearing the key matters when Build returns early: null never equals an int, so
            // LateUpdate keeps retrying every 30 frames until a head is there.
            _coverKey = null;
            Build();
        }

        private void OnEnable()
        {
            // A change of outfit re-dresses the head.
            var character = GetComponentInParent<Character>();
            _outfit = character != null ? character.GetComponent<Outfit>() : null;
            if (_outfit != null) _outfit.Changed += Changed;
        }

        private void OnDisable()
        {
            if (_outfit != null) _outfit.Changed -= Changed;
        }

        /// The piece has moved to another head: listen to that one's outfit
        /// and dress again.
        private void OnTransformParentChanged()
        {
            // Unsubscribe from the old outfit first, because OnEnable overwrites _outfit and the
            // old handler would otherwise stay attached.
            OnDisable();
            OnEnable();
            // Null, so that a Build that finds no head is retried from LateUpdate.
            _coverKey = null;
            Build();
        }

        /// The outfit's own rebuild (<see cref="Outfit.Changed"/>).
        private void Changed()
        {
            // Null, so that a failed Build is retried from LateUpdate.
            _coverKey = null;
            Build();
        }

        private void LateUpdate()
        {
            // Every 30 frames: dress again when what the head wears has changed.
            if (Time.frameCount % 30 != 0) return;
            // With no head, CoverKey returns 0. That is still an int, so it differs from a null
            // key and Build is attempted.
            var key = CoverKey();
            if (_coverKey != key) Build();
        }

        private void Start()
        {
            // Set may already have built before Start; building again would only remake the same
            // sprites.
            if (!_built) Build();
        }

        private void OnDestroy() => Drop();

        /// Frees the sprites this piece made, together with their textures.
        private void Drop()
        {
            foreach (var made in _made)
                if (made != null)
                {
                    // Destroying a sprite does not destroy its texture, so both go.
                    Object.Destroy(made.texture);
                    Object.Destroy(made);
                }
            _made.Clear();
        }

        // ------------------------------------------------------- parts

        /// Creates a part once per body - also in the editor, when the body is
        /// dressed without being playing - and is a no-op once it exists.
        private SpriteRenderer Make(
            ref SpriteRenderer at, ref DirectionFlipper ways, ref HairSway sway,
            string name, float lift, float root)
        {
            // The ref fields keep the part across builds. Later builds reuse the renderer, flipper
            // and sway.
            if (at != null) return at;

            var part = new GameObject(name);
            part.transform.SetParent(transform, false);

            // Hangs at its root, lifted by `lift`.
            part.transform.localPosition = new Vector3(0, root + lift, 0);

            // The sway turns the part about its root; off until Hang turns it on.
            sway = part.AddComponent<HairSway>();
            // Left off so nothing swings in the editor or before Build has chosen a hang.
            sway.enabled = false;

            // The look the part shows, turned by what this body is facing.
            // Hung below the root by the root's own distance, so a sprite drawn
            // to head scale sits where the head does.
            var look = new GameObject("Look");
            look.transform.SetParent(part.transform, false);
            // With Crown 0.33 and HairLift -5e-05, the part sits at 0.32995 and the look at -0.33
            // under it. The sprite lands 5e-05 below the head's origin, pivoting 0.33 above it.
            look.transform.localPosition = new Vector3(0, -root, 0);
            at = look.AddComponent<SpriteRenderer>();
            ways = look.AddComponent<DirectionFlipper>();
            return at;
        }

        /// Sets how far and how readily a part swings, and whether it does at
        /// all. Swaying only runs while playing; a part that does not sway is
        /// set straight.
        private static void Hang(HairSway sway, bool hangs, float swing, float lag, float wind)
        {
            if (sway == null) return;
            sway.swing = swing;
            sway.lag = lag;
            sway.wind = wind;
            sway.enabled = hangs && Application.isPlaying;
            // A part switched off keeps its last turn, so it is straightened here.
            if (!sway.enabled) sway.transform.localRotation = Quaternion.identity;
        }

        /// Whether this renderer belongs to hair or a beard.
        public static bool IsHair(SpriteRenderer r) =>
            r != null && r.GetComponentInParent<HairPiece>(true) != null;

        private void Build()
        {
            var head = transform.parent;
            var headLook = head != null ? head.GetComponent<SpriteRenderer>() : null;
            // Nothing is built without a head sprite or while Headless.Active. _built stays false,
            // so Start or Set will try again.
            if (headLook == null || Headless.Active) return;

            // Every build remakes all sprites, so the previous ones are freed first.
            Drop();
            _built = true;

            // One part for the hair and one for the chin.
            Make(ref _hair, ref _hairWays, ref _hairSway, "Hair", HairLift, Crown);
            Make(ref _beard, ref _beardWays, ref _beardSway, "Beard", BeardLift, Chin);
            _coverKey = CoverKey();

            // What each part hangs by: long hair and long or forked beards
            // swing, shaggy or wavy hair a little less.
            var hairSheet = HairLook.Hairs[Hair].Item2;
            var beardSheet = HairLook.Beards[Beard].Item2;
            Hang(_hairSway, hairSheet == "hair_long", 9, 4, 5);
            Hang(_beardSway,
                beardSheet is "beard_long" or "beard_forked",
                beardSheet == "beard_long" ? 6 : 4,
                2.5f, 3);
            // This must come after the hair's first Hang. That call has just switched the sway off
            // for any sheet other than "hair_long", and this one turns it back on with a smaller
            // swing.
            if (hairSheet is "hair_shaggy" or "hair_wavy")
                Hang(_hairSway, true, 4, 2, 2.5f);

            // Sorted with the head and drawn with its material. The hair sits
            // at the head's order; the beard is lifted above it, well above
            // when the head is a sorting group of its own.
            var grouped = head.TryGetComponent<SortingGroup>(out _);
            foreach (var part in new[] { _hair, _beard })
            {
                part.sortingLayerID = headLook.sortingLayerID;
                // Hair gets the head's order plus 0. The beard gets plus 1, or plus 40 inside a
                // sorting group.
                part.sortingOrder = headLook.sortingOrder + (part == _beard ? (grouped ? 40 : 1) : 0);
                part.spriteSortPoint = SpriteSortPoint.Pivot;
                part.sharedMaterial = headLook.sharedMaterial;
            }

            Fill(_hair, _hairWays, HairLook.Hairs[Hair].Item2, head, headLook);
            Fill(_beard, _beardWays, HairLook.Beards[Beard].Item2, head, headLook);
        }

        /// Fills a part's four ways from its sheet, each masked and tinted,
        /// and shows the one the head is facing now. A way the sheet lacks
        /// stays empty; a sheet that is not found leaves the part bare.
        private void Fill(SpriteRenderer r, DirectionFlipper ways, string sheet,
            Transform head, SpriteRenderer headLook)
        {
            var look = HairLook.Sheet(sheet);
            ways.playerMovement = GetComponentInParent<Character>();
            // Cleared first, so a way missing from the sheet is null rather than left holding a
            // sprite Drop has destroyed.
            ways.down = ways.left = ways.right = ways.up = null;
            if (look == null) { r.sprite = null; return; }
            var headWays = head.GetComponent<DirectionFlipper>();
            for (var i = 0; i < HairLook.Ways.Length; i++)
            {
                if (!look.TryGetValue(HairLook.Ways[i], out var grey)) continue;
                // The index follows HairLook.Ways. Masked and the switch below both read 0 as
                // down, 1 as right, 2 as left and 3 as up.
                var made = Masked(grey, i, head, headWays, headLook, r == _hair);
                switch (i)
                {
                    case 0: ways.down = made; break;
                    case 1: ways.right = made; break;
                    case 2: ways.left = made; break;
                    default: ways.up = made; break;
                }
            }

            // The head's own sprite tells which way it is facing; down when
            // it matches none of its ways.
            var facing = Dir.Down;
            // Facing is found by comparing sprite references. An unknown sprite or a missing
            // flipper counts as down.
            if (headWays != null && headLook.sprite != null)
            {
                if (headLook.sprite == headWays.up) facing = Dir.Up;
                else if (headLook.sprite == headWays.left) facing = Dir.Left;
                else if (headLook.sprite == headWays.right) facing = Dir.Right;
            }
            r.sprite = facing switch
            {
                Dir.Up => ways.up,
                Dir.Left => ways.left,
                Dir.Right => ways.right,
                _ => ways.down,
            };
        }

        /// Hashes the pieces the head wears right now.
        /// <see cref="LateUpdate"/> compares it every 30 frames.
        private int CoverKey()
        {
            // Walk the head's pieces straight into one hash, reusing one list.
            var head = transform.parent;
            if (head == null) return 0;
            // Inactive pieces are gathered too. Only active, enabled ones enter the hash, so
            // switching a piece on or off changes the key.
            head.GetComponentsInChildren(true, Covering);
            // An order-dependent hash over the pieces, starting at 17 and multiplying by 31. A
            // different set or order of worn pieces gives a different key.
            int key = 17;
            foreach (var part in Covering)
                if (part != null && part.isActiveAndEnabled) key = key * 31 + part.GetHashCode();
            // The list is static and shared by every HairPiece, so it is emptied before returning.
            Covering.Clear();
            return key;
        }

        // ------------------------------------------------------- a look

        /// The sprites this piece made; freed by <see cref="Drop"/>.
        private readonly List<Sprite> _made = new();

        private static readonly List<ArmorPiece> Covering = new();
        private static readonly List<SpriteRenderer> Found = new();

        /// The head's outline for one way it faces.
        private struct HeadShape
        {
            public int[] bottom;          // first head pixel at each column, -1 where there is none
            public int low;               // lowest head row
            public float ppu, pivotX, pivotY;
            public float top;             // height of the highest head pixel, in units
            public Vector2 chin;          // middle of the lowest row of the head facing down
            public bool hasChin;

            /// Whether there is head in the column at this point.
            public bool On(float localX)
            {
                // With ppu 16 and pivotX 8, localX -0.1 gives floor(-1.6 + 8) = column 6.
                var column = Mathf.FloorToInt(localX * ppu + pivotX);
                return bottom != null && column >= 0 && column < bottom.Length && bottom[column] >= 0;
            }

            /// Whether a point lies below the head: below its own column's
            /// lowest pixel, or below the lowest row where the column is empty.
            public bool UnderJaw(Vector2 local)
            {
                if (bottom == null) return false;
                var column = Mathf.FloorToInt(local.x * ppu + pivotX);
                // Where the column has no head, the lowest head row is used instead.
                var at = column >= 0 && column < bottom.Length && bottom[column] >= 0 ? bottom[column] : low;
                return Mathf.FloorToInt(local.y * ppu + pivotY) < at;
            }
        }

        /// One sprite worn on the head, read once per way for masking.
        private struct Cover
        {
            public Color32[] px;
            public int w, h;
            public Vector2 pivot;
            public float ppu;
            public Vector2 at;                  // the piece's place in the head's frame
            public bool flip;
            public bool onTop;                  // worn over the crown and reaching the top of the head
            public bool neck;                   // a collar or standard: never covers the beard
            public bool holds;                  // covers the spot just below the chin
            public int[] bottom, left, right;   // lowest pixel per column, first and last per row
        }

        private static readonly Stack<int> Flood = new();
        private static readonly List<int> Bit = new();

        /// The sheet's sprite for one way as a sprite of its own: what the
        /// head wears is cut out, the rest tinted with the colour.
        private Sprite Masked(Sprite grey, int way, Transform head, DirectionFlipper headWays,
            SpriteRenderer headLook, bool hair)
        {
            var px = Environment.WoodChunk.ReadRaw(grey, out var w, out var h);
            var ppu = grey.pixelsPerUnit;
            var pivot = grey.pivot;
            var facing = way switch
            {
                1 => Dir.Right,
                2 => Dir.Left,
                3 => Dir.Up,
                _ => Dir.Down,
            };
            var shape = Shape(headLook, headWays, facing);
            var covers = Covers(head, facing, shape);
            // Crumbs are cleared only from hair, and only when some crown piece reaches the top of
            // the head.
            var crumbs = hair && covers.Exists(c => c.onTop);

            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var i = y * w + x;
                    // Fully clear pixels are left as read and are not tinted.
                    if (px[i].a == 0) continue;
                    // The texel's centre in head units. With pivot (8, 0) and ppu 16, texel (8, 4)
                    // maps to (0.03125, 0.28125).
                    var local = new Vector2((x + 0.5f - pivot.x) / ppu, (y + 0.5f - pivot.y) / ppu);
                    // Hair is tucked under crown pieces; the beard is only cut by covers. Only the
                    // down-facing way counts as the front.
                    if (hair ? Tucked(local, covers, facing == Dir.Down, shape) : Covered(local, covers, shape))
                        px[i] = default;
                    else
                        px[i] = HairLook.Tint(px[i], Colour);
                }

            // A cap over the crown leaves stray bits of hair; they go.
            if (crumbs) DropCrumbs(px, w, h);

            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = "Hair",
            };
            texture.SetPixels32(px);
            texture.Apply(false);
            var sprite = Sprite.Create(texture, new Rect(0, 0, w, h),
                new Vector2(pivot.x / w, pivot.y / h), ppu, 0, SpriteMeshType.FullRect);
            sprite.name = grey.name;
            // Recorded so Drop can free it and its texture.
            _made.Add(sprite);
            return sprite;
        }

        /// A flipper's sprite for one way; none without a flipper.
        private static Sprite Way(DirectionFlipper ways, Dir facing)
        {
            if (ways == null) return null;
            return facing switch
            {
                Dir.Up => ways.up,
                Dir.Left => ways.left,
                Dir.Right => ways.right,
                _ => ways.down,
            };
        }

        /// Reads the head's outline for the way it faces, and its chin from
        /// the head facing down.
        private static HeadShape Shape(SpriteRenderer headLook, DirectionFlipper headWays, Dir facing)
        {
            var sprite = Way(headWays, facing) ?? headLook.sprite;
            if (sprite == null || sprite.texture == null)
                return new HeadShape { top = float.PositiveInfinity };

            var px = Environment.WoodChunk.ReadRaw(sprite, out var w, out var h);
            var shape = new HeadShape
            {
                bottom = new int[w],
                low = h,
                ppu = sprite.pixelsPerUnit,
                pivotX = sprite.pivot.x,
                pivotY = sprite.pivot.y,
                top = float.NegativeInfinity,
            };
            for (var x = 0; x < w; x++) shape.bottom[x] = -1;
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    // Alpha above 32 counts as solid, here and in every other outline test in this
                    // file.
                    if (px[y * w + x].a <= 32) continue;
                    if (shape.bottom[x] < 0) shape.bottom[x] = y;
                    shape.low = Mathf.Min(shape.low, y);
                    // With pivotY 8 and ppu 16, a top row of 15 gives (16 - 8) / 16 = 0.5.
                    shape.top = Mathf.Max(shape.top, (y + 1 - sprite.pivot.y) / sprite.pixelsPerUnit);
                }

            // The chin is always read from the down sprite, whatever way is being built.
            var down = Way(headWays, Dir.Down) ?? headLook.sprite;
            if (down != null && down.texture != null)
            {
                var dpx = Environment.WoodChunk.ReadRaw(down, out var dw, out var dh);
                // Rows are scanned from y = 0 upward, and the loop stops at the first row holding
                // any solid pixel.
                for (var y = 0; y < dh && !shape.hasChin; y++)
                {
                    var first = -1;
                    var last = -1;
                    for (var x = 0; x < dw; x++)
                    {
                        if (dpx[y * dw + x].a <= 32) continue;
                        if (first < 0) first = x;
                        last = x;
                    }
                    if (first >= 0)
                    {
                        // The middle uses integer division: first 5 and last 10 give column 7,
                        // then 7.5 with the half texel.
                        shape.chin = new Vector2(
                            ((first + last) / 2 + 0.5f - down.pivot.x) / down.pixelsPerUnit,
                            (y + 0.5f - down.pivot.y) / down.pixelsPerUnit);
                        shape.hasChin = true;
                    }
                }
            }
            return shape;
        }

        /// Layers worn over the crown.
        private static bool OnTop(ArmorLayer layer) =>
            layer is ArmorLayer.Cap or ArmorLayer.Coif or ArmorLayer.Helmet;

        private static List<Cover> Covers(Transform head, Dir facing, HeadShape shape)
        {
            var made = new List<Cover>();
            foreach (var item in head.GetComponentsInChildren<ArmorPiece>(true))
            {
                if (!item.isActiveAndEnabled) continue;
                Found.Clear();
                item.GetComponentsInChildren(true, Found);
                foreach (var r in Found)
                {
                    if (!r.enabled) continue;
                    // The piece's sprite for the way the head is facing, where
                    // it has one.
                    var sprite = r.sprite;
                    if (r.TryGetComponent<DirectionFlipper>(out var flipper))
                        sprite = (facing switch
                        {
                            Dir.Up => flipper.up,
                            Dir.Left => flipper.left,
                            Dir.Right => flipper.right,
                            _ => flipper.down,
                        }) ?? sprite;
                    if (sprite == null || sprite.texture == null) continue;
                    // The piece's place in the head's own frame, a near-zero
                    // height read as zero.
                    var at = (Vector2)head.InverseTransformPoint(r.transform.position);
                    // Snapping to zero keeps a tiny height offset from moving the piece's cells by
                    // one row.
                    at.y = Mathf.Abs(at.y) < 0.01f ? 0 : at.y;
                    var px = Environment.WoodChunk.ReadRaw(sprite, out var w, out var h);
                    var cover = new Cover
                    {
                        px = px, w = w, h = h, pivot = sprite.pivot,
                        ppu = sprite.pixelsPerUnit, at = at, flip = r.flipX,
                        neck = item.layer is ArmorLayer.Collar or ArmorLayer.Standard,
                    };

                    // Whether it closes on the chin: one of the piece's pixels,
                    // facing down, a texel or two under the chin and at most
                    // one to either side.
                    var down = Way(flipper, Dir.Down) ?? r.sprite;
                    if (shape.hasChin && !cover.neck && down != null && down.texture != null)
                    {
                        var lpx = Environment.WoodChunk.ReadRaw(down, out var dw, out var dh);
                        // Six probes in all: rows 1 and 2 under the chin, columns -1 to 1. It
                        // stops at the first solid one.
                        for (var y0 = 1; y0 <= 2 && !cover.holds; y0++)
                            for (var x = -1; x <= 1 && !cover.holds; x++)
                            {
                                var q = shape.chin + new Vector2(x, -y0) / down.pixelsPerUnit - at;
                                var hx = Mathf.FloorToInt(q.x * down.pixelsPerUnit + down.pivot.x);
                                var hy = Mathf.FloorToInt(q.y * down.pixelsPerUnit + down.pivot.y);
                                cover.holds = hx >= 0 && hx < dw && hy >= 0 && hy < dh && lpx[hy * dw + hx].a > 32;
                            }
                    }

                    // Only crown layers without bareHead get outlines. Tucked reads bottom, left
                    // and right only when onTop is set, and onTop is set only here, so those
                    // arrays always exist when they are read.
                    if (!item.bareHead && OnTop(item.layer))
                    {
                        cover.bottom = new int[w];
                        cover.left = new int[h];
                        cover.right = new int[h];
                        int topRow = -1;
                        for (int x = 0; x < w; x++) cover.bottom[x] = -1;
                        for (int y0 = 0; y0 < h; y0++)
                        {
                            cover.left[y0] = cover.right[y0] = -1;
                            for (int x = 0; x < w; x++)
                            {
                                if (px[y0 * w + x].a <= 32) continue;
                                if (cover.bottom[x] < 0) cover.bottom[x] = y0;
                                if (cover.left[y0] < 0) cover.left[y0] = x;
                                cover.right[y0] = x;
                                topRow = y0;
                            }
                        }
                        var wy = at.y + (topRow + 1 - sprite.pivot.y) / sprite.pixelsPerUnit;
                        // onTop needs the piece's top within one texel of the head's top. With
                        // at.y 0, topRow 15, pivot 8 and ppu 16, its top is 0.5, so a head top up
                        // to 0.5625 qualifies.
                        cover.onTop = topRow >= 0 && wy >= shape.top - 1f / sprite.pixelsPerUnit;
                    }
                    made.Add(cover);
                }
            }
            return made;
        }

        private static Vector2Int In(Cover c, Vector2 local)
        {
            var p = local - c.at;
            // A flipped piece is mirrored about its own origin, not about the head's.
            if (c.flip) p.x = -p.x;
            return new Vector2Int(
                Mathf.FloorToInt(p.x * c.ppu + c.pivot.x),
                Mathf.FloorToInt(p.y * c.ppu + c.pivot.y));
        }

        private static bool Own(Cover c, Vector2 local)
        {
            var q = In(c, local);
            // FloorToInt sends points left of or below the sprite to negative cells, which fall
            // outside.
            return q.x >= 0 && q.x < c.w && q.y >= 0 && q.y < c.h && c.px[q.y * c.w + q.x].a > 32;
        }

        /// Whether a piece covers the beard at a point: its own pixels there,
        /// or everything below the jaw when it closes on the chin. A neck's
        /// band covers nothing of it.
        private static bool Covered(Vector2 local, List<Cover> covers, HeadShape shape)
        {
            foreach (var c in covers)
            {
                if (c.neck) continue;
                // && binds tighter than ||. The jaw test only applies to pieces that close on the
                // chin.
                if (Own(c, local) || c.holds && shape.UnderJaw(local)) return true;
            }
            return false;
        }

        private static bool Tucked(Vector2 local, List<Cover> covers, bool front, HeadShape shape)
        {
            foreach (var c in covers)
            {
                if (Own(c, local)) return true;
                if (!c.onTop)
                    continue;
                // This point in the piece's own cells.
                var q = In(c, local);
                // Facing front, anything between the piece's edges on its
                // row is under it.
                if (front && q.y >= 0 && q.y < c.h && c.left[q.y] >= 0
                    && c.left[q.y] < q.x && q.x < c.right[q.y])
                    return true;
                if (q.x >= 0 && q.x < c.w && c.bottom[q.x] >= 0)
                {
                    // Below the piece's lowest pixel in this column the hair
                    // stays; above it, it is tucked.
                    if (q.y < c.bottom[q.x]) continue;
                    return true;
                }
                // Outside the piece's columns: measured against its nearest
                // column, the line dropping off to the side where there is
                // no head under the point.
                int best = -1;
                for (var x = 0; x < c.w; x++)
                {
                    if (c.bottom[x] < 0) continue;
                    // On a tie the lower column wins, because only a strictly nearer one replaces
                    // it.
                    if (best < 0 || Mathf.Abs(x - q.x) < Mathf.Abs(best - q.x)) best = x;
                }
                // Over the head the line is flat. Off the head it drops Spill rows per column:
                // with bottom 4 and 2 columns away, rows from -2 up are tucked.
                if (best >= 0 && q.y >= c.bottom[best] - Mathf.Abs(best - q.x) * (shape.On(local.x) ? 0 : Spill))
                    return true;
            }
            return false;
        }

        /// Clears every group of touching pixels smaller than a crumb.
        private static void DropCrumbs(Color32[] px, int w, int h)
        {
            var seen = new bool[px.Length];
            // Pixels cleared above have alpha 0, so they neither start nor join a group.
            for (var seed = 0; seed < px.Length; seed++)
            {
                if (seen[seed] || px[seed].a == 0)
                    continue;
                Bit.Clear();
                Flood.Push(seed);
                // Marked when pushed, so no pixel enters the stack twice.
                seen[seed] = true;
                while (Flood.Count > 0)
                {
                    var i = Flood.Pop();
                    Bit.Add(i);
                    var cx = i % w;
                    var cy = i / w;
                    // The eight neighbours count, so diagonal contact joins a group.
                    for (int oy = -1; oy <= 1; oy++)
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = cx + ox;
                            int ny = cy + oy;
                            if (nx < 0 || nx >= w || ny < 0 || ny >= h)
                                continue;
                            int ni = ny * w + nx;
                            if (seen[ni] || px[ni].a == 0)
                                continue;
                            seen[ni] = true;
                            Flood.Push(ni);
                        }
                }
                // With Crumb 5, groups of 1 to 4 pixels are cleared.
                if (Bit.Count >= Crumb)
                    continue;
                foreach (var i in Bit)
                    px[i] = default;
            }
        }
    }
}
