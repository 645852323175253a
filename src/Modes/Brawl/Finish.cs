using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    public static class Finish
    {
        /// <summary>
        /// The order must match Kind: a part id is First plus the index, so 100 is Metal and 103 is
        /// Cloth.
        /// </summary>
        public static readonly string[] Names = { "Metal", "Trim", "Leather", "Cloth" };
        public enum Kind { Metal, Trim, Leather, Cloth }

        public const int First = 100;

        public static bool IsFinish(int part) => part >= First && part < First + Names.Length;

        /// <summary>
        /// 101 is Trim, so armour Metal and Trim both count as metal parts.
        /// </summary>
        public static bool Metal(int part) => part == First || part == 101;
        static bool MetalPiece(ArmorPiece a)
        {
            // Relies on enum order: Plate and every material after it count as metal.
            return a != null && (int)a.material >= (int)ArmorPiece.Kind.Plate;
        }

        // ── Reading a sprite ──────────────────────────────────────────────────────────────────
        // A hauberk and a breastplate share one front sprite, so tint by what reads as what,
        // and refuse any pixel that matches none.
        static int KindOf(Color32 c, ArmorPiece piece)
        {
            if (c.a < 8) return -1;                        // outline, fixings, the gap between parts
            Color.RGBToHSV(c, out float h, out float s, out float v);
            if (v < 0.16f) return -1;                      // too dark to be a surface
            bool amber = h > 0.08f && h < 0.19f && s > 0.35f && v > 0.45f;   // gold and burnt orange
            // Amber is tested before the metal rule, so gold on a plate is Trim, never Metal.
            if (amber) return (int)Kind.Trim;
            if (MetalPiece(piece)) return s < 0.22f ? (int)Kind.Metal : (int)Kind.Leather;   // steel grey / lacquer
            if (piece != null && piece.material == ArmorPiece.Kind.Leather) return (int)Kind.Leather;
            // A null piece falls to Cloth.
            return (int)Kind.Cloth;
        }

        // ── The sheet ─────────────────────────────────────────────────────────────────────────
        // Selection by the tile's own luminance, not by a fixed rule. Mapping the tile's range
        // onto the dye's keeps the lines drawn on a plate proportionally under or over the dye.
        // The pattern the finish painted, so switching back to bare steel can put the artist's
        // own back rather than leaving it dressed.
        static readonly Dictionary<Sprite, Sprite> Origin = new();

        /// The sprite exactly as it shipped, before any finish painted it.
        public static Sprite PlainOf(Sprite s)
        {
            // A sprite this class never painted maps to itself, so repainting always starts from
            // the shipped pixels, never from a painted copy.
            return s != null && Origin.TryGetValue(s, out var p) ? p : s;
        }

        /// What a finish's own colours come to on any piece of it.
        public static Sprite PaintedAs(Sprite plain, ArmorPiece piece, byte[] tints)
        {
            return Paint(plain, piece, tints);
        }

        static Sprite Paint(Sprite plain, ArmorPiece piece, byte[] tints)
        {
            // The tag carries the material, because the same sprite sorts differently on plate and
            // on cloth and must not share a cache entry.
            return Paint(plain, c => KindOf(c, piece), "a" + (piece != null ? (int)piece.material : -1), tints);
        }

        static readonly Dictionary<Sprite, List<int>> WeaponKindsCache = new();
        static readonly Dictionary<int, List<(int, Color32)>> KindsCache = new();

        /// The colour this shape's own sheet keeps, kind by kind - the swatch below
        /// the name on the tile.
        public static List<(int kind, Color32)> KindsOf(int piece)
        {
            if (KindsCache.TryGetValue(piece, out var hit)) return hit;
            var full = new List<(int, Color32)>();
            // Cached before the headless check, so a headless run keeps an empty list for this
            // piece.
            KindsCache[piece] = full;
            if (Core.Headless.Active) return full;
            full.AddRange(KindsIn(Saving.Content.Prefab(BrawlKit.PieceId(piece)), BrawlKit.ArmourOf(piece)));
            return full;
        }

        /// What a prefab's own colours are, by which kind each pixel belongs to - the average
        /// of each kind over the pixels of it, for the kinds with enough pixels to count.
        public static List<(int kind, Color32 colour)> KindsIn(GameObject prefab, ArmorPiece armour)
        {
            var full = new List<(int, Color32)>();
            if (prefab == null) return full;
            var sum = new Vector3[Names.Length];
            var n = new int[Names.Length];
            // The front sprite, so one counted against its flipper's own sides - a helm's
            // faceplate, a shoulder's nasal - is not counted again while it stood there.
            void Counted(Sprite s)
            {
                if (s == null) return;
                var px = Heraldry.SpritePixels(s, out int w, out int h);
                for (int k = 0; k < px.Length; k++)
                {
                    var c = px[k];
                    int kind = KindOf(c, armour);
                    if (kind < 0) continue;
                    sum[kind] += new Vector3(c.r, c.g, c.b);
                    n[kind]++;
                }
            }
            // One sprite per renderer: the front one, not each flipper side.
            foreach (var r in Bare(prefab)) Counted(FrontOf(r));
            for (int kind = 0; kind < Names.Length; kind++)
            {
                // A few pixels is a hint or two of the fixings, not a region - one of
                // these kinds needs real mass behind it to be something a recipe aims at.
                if (n[kind] < 6) continue;
                // A truncating average, e.g. red summing to 605 over 6 pixels gives 100.
                var avg = sum[kind] / n[kind];
                full.Add((kind, new Color32((byte)avg.x, (byte)avg.y, (byte)avg.z, 255)));
            }
            return full;
        }

        static Sprite Paint(Sprite plain, Func<Color32, int> kindOf, string tag, byte[] tints)
        {
            if (plain == null) return null;
            plain = PlainOf(plain);

            bool any = false;
            foreach (var t in tints) any |= t != 0;
            // All-zero tints hand back the plain sprite uncached, which is how a piece returns to
            // bare.
            if (!any) return plain;

            string key = plain.GetEntityId() + "|" + tag + "|" + string.Join(".", tints);
            // A destroyed cached sprite compares null under Unity's overloaded equality, so it is
            // remade.
            if (Painted.TryGetValue(key, out var made) && made != null) return made;

            var src = Heraldry.SpritePixels(plain, out int w, out int h);
            // Pixels are classified from the untouched source while writing into the copy.
            var px = (Color32[])src.Clone();

            // Per kind: where on the plate this finish's darkness is, and how much plate it covers.
            var lum = new float[Names.Length];
            var count = new int[Names.Length];
            foreach (var c in src)
            {
                int k = kindOf(c);
                if (k < 0) continue;
                lum[k] += Lum(c);
                count[k]++;
            }

            for (int i = 0; i < px.Length; i++)
            {
                var c = src[i];
                int k = kindOf(c);
                // Kinds past the end of tints, or with tint 0, keep their original pixel.
                if (k < 0 || k >= tints.Length || tints[k] == 0) continue;
                var dye = Loadouts.DyeOf(tints[k]);
                if (dye == null || count[k] == 0) continue;

                // Relief is a pixel's luminance against its kind's mean, clamped to 0.2 to 1.8.
                // With a mean of 0.5, a pixel at 0.25 turns dye (200,100,50) into (100,50,25). A
                // pixel at 0.9 gives (255,180,90). The 0.05 floor keeps a near-black mean from
                // blowing up the ratio.
                float pivot = Mathf.Max(0.05f, lum[k] / count[k]);
                float relief = Mathf.Clamp(Lum(c) / pivot, 0.2f, 1.8f);
                var rgb = dye.Colour;
                px[i] = new Color32(
                    (byte)Mathf.Min(255f, rgb.r * relief),
                    (byte)Mathf.Min(255f, rgb.g * relief),
                    (byte)Mathf.Min(255f, rgb.b * relief),
                    c.a);
            }

            var sprite = Heraldry.MakeSprite(plain, px, w, h, " finish");
            Painted[key] = sprite;
            // Recording painted to plain is what lets PlainOf and OnWeapons recognise a painted
            // sprite.
            Origin[sprite] = plain;
            return sprite;
        }

        // Three mediums per blade.
        public enum WeaponKind { Steel, Wood, Trim }
        /// <summary>
        /// The order must match WeaponKind, which indexes the tint array.
        /// </summary>
        public static readonly string[] WeaponNames = { "Steel", "Wood", "Trim" };

        /// Metal edges, shaft, and hilt fittings are all metal-lacquer or gold amber.
        public static bool WeaponMetal(int kind) => kind != (int)WeaponKind.Wood;
        /// `Paint` refuses any pixel matching no band, so the wood is untouched
        /// where there is wood and bronze is where there is bronze.
        static int WeaponKindOf(Color32 c)
        {
            if (c.a < 8) return -1;
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // Darker than this is the outline and fixings, which read as none of the three.
            if (v < 0.3f) return -1;
            // The same amber gate as the armour: bronze fittings whether the eye
            // reads them as gold or as a duller bronze.
            if (h > 0.08f && h < 0.19f && s > 0.35f && v > 0.45f) return (int)WeaponKind.Trim;
            // Bare steel is nearly grey; anything with more colour in it is wood.
            return s < 0.2f ? (int)WeaponKind.Steel : (int)WeaponKind.Wood;
        }

        /// Which kinds this sheet uses - the kinds its stripes come in, and a remainder that
        /// does not clear the bar is the stitching between them, not a colour a dye retints.
        /// Cached, because `Paint` asks on every piece a fighter wears on every redress.
        public static List<int> WeaponKindsIn(Sprite s)
        {
            // Headless returns a fresh empty list and caches nothing.
            if (s == null || Core.Headless.Active) return new List<int>();
            s = PlainOf(s);
            if (WeaponKindsCache.TryGetValue(s, out var hit)) return hit;
            var px = Heraldry.SpritePixels(s, out int w, out int h);
            var count = new int[WeaponNames.Length];
            foreach (var c in px) { int k = WeaponKindOf(c); if (k >= 0) count[k]++; }
            var used = new List<int>();
            for (int k = 0; k < count.Length; k++)
                if (count[k] >= 4 && k != (int)WeaponKind.Steel) used.Add(k);
            WeaponKindsCache[s] = used;
            return used;
        }

        public static Sprite PaintWeapon(Sprite plain, byte[] tints)
        {
            // Null tints return the sprite as given, not its plain original.
            return tints == null ? plain : Paint(plain, WeaponKindOf, "w", Unbladed(tints));
        }

        /// The same tints without the steel's colour, so the edge stays bare steel.
        static byte[] Unbladed(byte[] tints)
        {
            int i = (int)WeaponKind.Steel;
            if (tints.Length <= i || tints[i] == 0) return tints;
            // Cloned so the caller's array keeps its steel tint; with nothing to clear the same
            // array is returned.
            var t = (byte[])tints.Clone();
            t[i] = 0;
            return t;
        }

        /// <summary>
        /// One shared buffer, refilled on each call, so OnWeapons must not run re-entrantly.
        /// </summary>
        static readonly List<ProceduralWeapon> HeldWeapons = new List<ProceduralWeapon>();

        /// Follow the weapons as they turn up: arming has to colour a blade at the moment it
        /// arrives, and that is later than dressing the body, because promotion arms a fighter
        /// rather than the squire's hands. A callback rather than a timer, because a timer would
        /// have to guess when the last blade was coloured and then guess again to stop.
        public static void OnWeapons(GameObject body, byte[] tints, List<ProceduralWeapon> done)
        {
            if (body == null || tints == null || done == null || Core.Headless.Active) return;
            // Destroyed weapons are dropped so done does not grow with dead entries.
            for (int i = done.Count - 1; i >= 0; i--)
                if (done[i] == null) done.RemoveAt(i);
            body.GetComponentsInChildren<ProceduralWeapon>(true, HeldWeapons);
            foreach (var w in HeldWeapons)
            {
                if (w == null || w.Icon == null || done.Contains(w)) continue;
                // An icon already painted is only marked done, never painted again on top.
                if (!Origin.ContainsKey(w.Icon))
                    PaintOn(w, tints);
                done.Add(w);
            }
        }

        static void PaintOn(ProceduralWeapon w, byte[] tints)
        {
            if (w == null || w.Icon == null) return;
            var icon = PaintWeapon(PlainOf(w.Icon), tints);
            var sheathed = w.sheathedSprite != null ? PaintWeapon(PlainOf(w.sheathedSprite), tints) : null;
            var scabbard = w.scabbardSprite != null ? PaintWeapon(PlainOf(w.scabbardSprite), tints) : null;
            // SetLook runs only when a sprite actually changed.
            if (w.Icon != icon || w.sheathedSprite != sheathed || w.scabbardSprite != scabbard)
                w.SetLook(icon, sheathed, scabbard, w.Blade);
        }

        /// One weapon's own colour, for when only it changed and nothing else
        /// needs settling.
        public static void OnWeapon(GameObject body, int weapon, byte[] tints)
        {
            if (body == null || tints == null || Core.Headless.Active) return;
            var want = BrawlKit.WeaponId(weapon);
            foreach (var w in body.GetComponentsInChildren<ProceduralWeapon>(true))
            {
                // By what the item was, not by its look: a rare blade restyles its icon, and
                // holding one must not put it back to bare steel until someone re-equips.
                var def = w.GetComponentInParent<WeaponPickup>(true);
                var go = def != null ? def.gameObject : w.gameObject;
                // A null id matches nothing, so no weapon is painted.
                if (want == null || Saving.Content.ThingId(go) != want) continue;
                if (!PaintedFor.Claim(go, body)) continue;
                PaintOn(w, tints);
            }
        }

        /// Step a whole body's armour onto the four from its full loadout, the way every fighter's
        /// own kit is set - for a knight built by an enemy create rather than owned by anyone.
        public static void On(GameObject root, IReadOnlyDictionary<string, byte> dyes)
        {
            if (root == null || dyes == null || Core.Headless.Active) return;
            foreach (var piece in root.GetComponentsInChildren<ArmorPiece>(true))
            {
                int p = BrawlKit.PieceOfName(Saving.Content.Bare(piece.gameObject.name));
                if (p < 0) continue;
                var tints = new byte[Names.Length];
                for (int i = 0; i < Names.Length; i++)
                    if (dyes.TryGetValue(Loadout.Key(p, First + i), out var d)) tints[i] = d;
                OnPiece(piece, tints);
            }
        }

        /// One piece's colours - each carved segment has a renderer but no ArmorPiece of its own.
        public static void OnPiece(ArmorPiece piece, byte[] tints)
        {
            if (piece == null || tints == null || Core.Headless.Active) return;
            bool any = false;
            // Only the first Names.Length tints decide whether anything is dyed.
            for (int i = 0; i < tints.Length && i < Names.Length; i++) any |= tints[i] != 0;
            foreach (var r in Bare(piece.gameObject))
            {
                // The body turns each renderer, never the object, so every side is painted as
                // well as the one currently up - or a flip resets it to bare steel.
                if (r.TryGetComponent(out DirectionFlipper f))
                {
                    f.down = any ? Paint(f.down, piece, tints) : PlainOf(f.down);
                    f.up = any ? Paint(f.up, piece, tints) : PlainOf(f.up);
                    f.left = any ? Paint(f.left, piece, tints) : PlainOf(f.left);
                    f.right = any ? Paint(f.right, piece, tints) : PlainOf(f.right);
                }
                if (r.sprite == null) continue;
                // Only when it moved: the assignment fires the object's OnChanged, which is
                // work that is not free and not meant to run again and again on an object
                // nothing touched.
                var painted = any ? Paint(r.sprite, piece, tints) : PlainOf(r.sprite);
                if (r.sprite != painted) r.sprite = painted;
            }
        }

        /// <summary>
        /// Rec. 601 luma weights, giving 0 to 1.
        /// </summary>
        static float Lum(Color32 c) => (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;

        /// <summary>
        /// Runs before the first scene loads, so caches from an earlier play session do not leak
        /// into the next.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            KindsCache.Clear();
            WeaponKindsCache.Clear();
            Painted.Clear();
            Origin.Clear();
        }

        // Keyed by the plain sprite, the kind rule and the tints' values.
        static readonly Dictionary<string, Sprite> Painted = new();

        /// Every sprite renderer under the root, bar those ClothingColors already dyes.
        public static List<SpriteRenderer> Bare(GameObject root)
        {
            // Renderers listed by ClothingColors are excluded, so a finish never paints over them.
            var clothing = new HashSet<SpriteRenderer>();
            foreach (var cc in root.GetComponentsInChildren<ClothingColors>(true))
                foreach (var p in cc.parts)
                    if (p != null)
                        foreach (var r in p.renderers) if (r) clothing.Add(r);
            var full = new List<SpriteRenderer>();
            foreach (var r in root.GetComponentsInChildren<SpriteRenderer>(true))
                if (!clothing.Contains(r)) full.Add(r);
            return full;
        }
        /// The front sprite this one flips between, so one drawn from that set is not
        /// counted again against itself.
        static Sprite FrontOf(SpriteRenderer r)
        {
            if (r.TryGetComponent(out DirectionFlipper f))
                return f.down != null ? f.down : r.sprite;
            return r.sprite;
        }
    }
}
