using System.Collections.Generic;
using Net.Bodies;
using UnityEngine;

namespace Player
{
    // A headful of hair and a beard, drawn as one worn piece on the
    // head, painted from Hair/'s sheets.
    public static class HairLook
    {
        // What people wear (a null sheet = bald, clean-shaven). Hair/'s
        // sheets are grey; colour is a table here, mapped over those
        // greys, never art.
        public static readonly (string Name, string Sheet)[] Hairs = {
            ("Bald", null),
            ("Cropped", "hair_cropped"),
            ("Short", "hair_short"),
            ("Bowl cut", "hair_bowl"),
            ("Wavy", "hair_wavy"),
            ("Shaggy", "hair_shaggy"),
            ("Long", "hair_long"),
        };
        /// <summary>
        /// These indexes are what Pack sends and what HairPick's weight tables line up with, so
        /// reordering an entry changes existing looks.
        /// </summary>
        public static readonly (string Name, string Sheet)[] Beards = {
            ("Clean-shaven", null),
            ("Stubble", "beard_stubble"),
            ("Moustache", "beard_moustache"),
            ("Goatee", "beard_goatee"),
            ("Short beard", "beard_short"),
            ("Forked beard", "beard_forked"),
            ("Long beard", "beard_long"),
        };
        /// <summary>
        /// Grey and White sit at 5 and 6, where OldColour puts its heaviest weights.
        /// </summary>
        public static readonly (string Name, Color32 Shade, Color32 Mid, Color32 Light)[] Colours = {
            ("Black", new Color32(28, 24, 22, 255), new Color32(48, 42, 38, 255), new Color32(70, 62, 56, 255)),
            ("Dark brown", new Color32(52, 36, 24, 255), new Color32(84, 58, 38, 255), new Color32(118, 84, 56, 255)),
            ("Brown", new Color32(96, 66, 40, 255), new Color32(134, 94, 58, 255), new Color32(170, 126, 82, 255)),
            ("Chestnut", new Color32(120, 58, 30, 255), new Color32(166, 86, 44, 255), new Color32(206, 122, 70, 255)),
            ("Fair", new Color32(168, 132, 80, 255), new Color32(206, 172, 110, 255), new Color32(236, 208, 150, 255)),
            ("Grey", new Color32(96, 94, 90, 255), new Color32(140, 138, 132, 255), new Color32(184, 182, 176, 255)),
            ("White", new Color32(170, 166, 160, 255), new Color32(210, 206, 200, 255), new Color32(240, 238, 232, 255)),
        };
        public static readonly string[] Ways = { "HeadDown", "HeadRight", "HeadLeft", "HeadUp" };

        // The sprites' greys, poured three ways down the colour: shade
        // at the darkest, light at the pale end, mid between.
        private const float GreyDark = 164, GreyLight = 219;
        private static readonly Dictionary<string, Dictionary<string, Sprite>> Sheets = new();

        // The cache is cleared at each start, also without a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Sheets.Clear();

        // A sheet's sprites in Hair/, by name; cached, also when missing.
        public static Dictionary<string, Sprite> Sheet(string name)
        {
            // A null or empty name is never cached because a dictionary key cannot be null.
            if (string.IsNullOrEmpty(name)) return null;
            // A missing sheet is cached as null, so it is looked up only once per run.
            if (Sheets.TryGetValue(name, out var pieces)) return pieces;
            pieces = null;
            foreach (var sprite in Modding.ModResources.LoadAll<Sprite>("Hair/" + name))
                (pieces ??= new Dictionary<string, Sprite>())[sprite.name] = sprite;
            return Sheets[name] = pieces;
        }

        // Grey -> shade -> mid -> light (alpha the sprite's own), so
        // every hair honours its sheet's shading and the colours count.
        public static Color32 Tint(Color32 grey, int colour)
        {
            var (_, shade, mid, light) = Colours[Mathf.Clamp(colour, 0, Colours.Length - 1)];
            // Only the red channel is read. Grey 164 gives shade, 219 gives light, and 191.5 gives
            // t = 0.5, which is mid. Greys outside that range clamp to the ends.
            var t = Mathf.Clamp01((grey.r - GreyDark) / (GreyLight - GreyDark));
            var c = t < 0.5f ? Color32.Lerp(shade, mid, t * 2) : Color32.Lerp(mid, light, t * 2 - 1);
            return new Color32(c.r, c.g, c.b, grey.a);
        }

        // The worn piece: a "Hair" HairPiece under the body's head.
        public static void Put(GameObject body, int hair, int beard, int colour)
        {
            if (body == null) return;
            var head = BodyKit.Find(body.transform, "Head");
            if (head == null) return;
            // An existing piece is reused, so repeated calls restyle the head rather than stacking
            // pieces.
            var piece = head.GetComponentInChildren<HairPiece>(true);
            if (piece == null)
            {
                var go = new GameObject("Hair");
                // False keeps the piece at the head's local origin.
                go.transform.SetParent(head, false);
                piece = go.AddComponent<HairPiece>();
            }
            piece.Set(Mathf.Clamp(hair, 0, Hairs.Length - 1), Mathf.Clamp(beard, 0, Beards.Length - 1),
                      Mathf.Clamp(colour, 0, Colours.Length - 1));
            // A bald body keeps the piece but doesn't wear it.
            var on = piece.gameObject;
            var def = BodyLook.ModBody(BodyLook.Of(body).Skin);
            on.SetActive(def == null || !def.Bald);
        }

        // A body's wearing, off its worn piece ((0, 0, 0) without one).
        public static (int Hair, int Beard, int Colour) On(GameObject body)
        {
            var piece = body != null ? body.GetComponentInChildren<HairPiece>(true) : null;
            // Without a piece this reads as bald, clean-shaven and black.
            return piece != null ? (piece.Hair, piece.Beard, piece.Colour) : (0, 0, 0);
        }

        // Three bits each: hair, beard, colour.
        public static ushort PackOf(GameObject body)
        {
            var (hair, beard, colour) = On(body);
            return Pack(hair, beard, colour);
        }
        /// <summary>
        /// Bits 0-2 hold hair, 3-5 beard and 6-8 colour, so each table may hold at most eight
        /// entries before indexes alias. For example, hair 2, beard 4 and colour 5 pack to 2 | 32 |
        /// 320 = 354.
        /// </summary>
        public static ushort Pack(int hair, int beard, int colour) =>
        (ushort)(Mathf.Clamp(hair, 0, 7) | (Mathf.Clamp(beard, 0, 7) << 3) | (Mathf.Clamp(colour, 0, 7) << 6));
        public static (int Hair, int Beard, int Colour) Unpack(ushort packed) =>
            (packed & 7, (packed >> 3) & 7, (packed >> 6) & 7);

        // A human's head facing down, with hair and beard laid over,
        // for portraits.
        public static Color32[] Icon(int hair, int beard, int colour, int eyes, int skin, out int w, out int h)
        {
            var body = PrefabTable.Get("body/Player");
            var head = body != null ? BodyKit.Find(body.transform, "Head") : null;
            var flip = head != null ? head.GetComponent<DirectionFlipper>() : null;
            Sprite base_ = flip != null ? flip.down
                : head != null && head.TryGetComponent<SpriteRenderer>(out var sr) ? sr.sprite : null;
            // With no head sprite, the result is null and the width and height are zero.
            if (base_ == null) { w = h = 0; return null; }
            var px = Environment.WoodChunk.ReadRaw(base_, out w, out h);
            for (int i = 0; i < px.Length; i++) px[i] = BodyLook.Remap(px[i], eyes, skin);
            Over(px, w, h, Hairs[Mathf.Clamp(hair, 0, Hairs.Length - 1)].Sheet, colour);
            Over(px, w, h, Beards[Mathf.Clamp(beard, 0, Beards.Length - 1)].Sheet, colour);
            return px;
        }

        // A sheet's down-facing layer over the flat, tinted by the colour.
        private static void Over(Color32[] px, int w, int h, string sheet, int colour)
        {
            var set = Sheet(sheet);
            if (set == null || !set.TryGetValue("HeadDown", out var layer)) return;
            var layerPx = Environment.WoodChunk.ReadRaw(layer, out var lw, out var lh);
            // Only the overlap of the two images is painted.
            for (int y = 0; y < Mathf.Min(h, lh); y++)
                for (int x = 0; x < Mathf.Min(w, lw); x++)
                {
                    var cell = layerPx[y * lw + x];
                    // Any pixel that is not fully transparent replaces the face pixel outright.
                    // There is no blending.
                    if (cell.a > 0) px[y * w + x] = Tint(cell, colour);
                }
        }
    }

    // Who's born with which hair: a seeded roll, so every copy picks
    // the same look for the same seed. Older people (35%) roll off
    // their own tables.
    public static class HairPick
    {
        private static readonly int[] YoungHair = { 1, 15, 30, 35, 10, 7, 2 };
        private static readonly int[] OldHair = { 12, 10, 30, 20, 6, 6, 16 };
        private static readonly int[] YoungBeard = { 58, 22, 7, 5, 7, 1, 0 };
        private static readonly int[] OldBeard = { 14, 10, 5, 5, 34, 22, 10 };
        private static readonly int[] YoungColour = { 14, 32, 30, 8, 14, 2, 0 };
        private static readonly int[] OldColour = { 6, 16, 16, 4, 6, 36, 16 };

        // Their look off the seed: hair, beard, colour (indexes into
        // HairLook's tables).
        public static (int Hair, int Beard, int Colour) Pick(int seed)
        {
            uint s = unchecked((uint)(seed * -1640531535 + -1640531527));
            // The draws consume the state in a fixed order: age, hair, beard, colour. Reordering
            // them changes the look that every seed gives.
            bool old = Next(ref s) % 100 < 35;
            int hair = Weighted(old ? OldHair : YoungHair, ref s);
            int beard = Weighted(old ? OldBeard : YoungBeard, ref s);
            int colour = Weighted(old ? OldColour : YoungColour, ref s);
            return (hair, beard, colour);
        }

        // A player's seed off their name.
        public static int Seed(string name)
        {
            int h = 17;
            // The seed depends only on the name's characters, so every copy derives the same one.
            // A null name seeds like an empty name, giving 17.
            foreach (char c in name ?? "") h = h * 31 + c;
            return h;
        }

        private static uint Next(ref uint s)
        { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return s; }
        private static int Weighted(int[] weights, ref uint s)
        {
            int total = 0;
            foreach (var w in weights) total += w;
            // Total must be above zero or the modulo throws. Every table here sums to 100.
            int r = (int)(Next(ref s) % (uint)total);
            for (int i = 0; i < weights.Length; i++)
            {
                // Walking down the weights picks the first bucket that r falls into. With
                // YoungHair and r = 40: 40-1-15-30 = -6, which gives index 2. An entry with weight
                // zero is never picked.
                r -= weights[i];
                if (r < 0) return i;
            }
            return 0;
        }
    }
}
