using System;
using System.Collections.Generic;
using System.Linq;
using static Core.Enums;
using Net.Bodies;
using Player;
using Saving;
using UI.Pixel;
using UnityEngine;
using UnityEngine.U2D.Animation;

namespace Modes.Brawl
{
    // A stand-in body dressed the way a player body is dressed, posed, and
    // drawn once into a flat picture. The body itself is thrown away as soon
    // as the picture is taken.
    public sealed class Mannequin
    {
        /// <summary>
        /// Only the last request is remembered. A repeat of the same loadout and facing gets back
        /// the same PixelPaint object, even when that is null.
        /// </summary>
        private string _shown;
        private PixelPaint _picture;

        // The body beneath the clothes, read by the paint step so each part
        // is drawn in the body's own skin and eyes.
        private static int _eyes;
        private static int _skin;

        // How big the mannequin body comes out, in pixels per unit.
        public const float BodyPixels = 24f;
        // One that holds something out: its own size, not the body's.
        public const float HeldPixels = 120f;

        public UI.Pixel.PixelPaint Of(Loadout loadout, Dir facing = Dir.Down)
        {
            // The facing is part of the key, so one loadout drawn two ways is made afresh each
            // time it switches.
            var key = Key(loadout) + "|" + facing;
            if (key == _shown) return _picture;
            _shown = key;
            _picture = Make(loadout, facing);
            return _picture;
        }

        // Everything that would change how the suit looks - which piece is on
        // each part, how dyed, built how broad, the face you chose, the arms
        // and the banner.
        private static string Key(Loadout l)
        {
            var b = new System.Text.StringBuilder();
            foreach (var p in l.Pieces) b.Append(p).Append(',');
            b.Append('|');
            var dyes = new List<string>();
            foreach (var d in l.WornDyes()) dyes.Add(d.Key + "=" + d.Value);
            // Sorted so the key doesn't depend on the order WornDyes hands its entries out.
            dyes.Sort(StringComparer.Ordinal);
            b.Append(string.Join(",", dyes));
            b.Append('|').Append(l.Girth).Append('|').Append(l.Eyes).Append('|').Append(l.Skin)
                .Append('|').Append(l.Hair).Append('|').Append(l.Beard).Append('|').Append(l.HairColour).Append('|');
            // A missing coat of arms keys the same as a default one. Tinctures must hold at least
            // three entries.
            var arms = l.Arms ?? new Arms();
            b.Append((int)arms.Field).Append(',').Append(arms.Tinctures[0]).Append(',').Append(arms.Tinctures[1]).Append(',')
                .Append(arms.Tinctures[2]).Append(',').Append(arms.Emblem).Append(',').Append(arms.EmblemDye);
            b.Append('|').Append(l.Banner).Append(',').Append((l.BannerArms ?? new Arms()).Key);
            return b.ToString();
        }

        private static readonly Vector3 At = Vector3.zero;

        // Dress a body in the loadout, pose it facing the given way, and draw it.
        private static PixelPaint Make(Loadout loadout, Dir facing = Dir.Down)
        {
            var prefab = PrefabTable.Get("body/Player");
            if (prefab == null) return null;
            var made = BodyKit.Make(prefab, At);
            try
            {
                var worn = new List<BodyKit.Wear>();
                foreach (var p in loadout.Pieces)
                {
                    var prefabPiece = Content.Prefab(BrawlKit.PieceId(p));
                    if (prefabPiece != null) worn.Add(new BodyKit.Wear(prefabPiece, Outfit.Spot.Body));
                }
                // An empty list goes in only when nothing is worn, and null otherwise.
                BodyKit.Dress(made, worn, worn.Count == 0 ? new List<string>() : null);
                // A genuinely empty loadout deletes whatever armour was
                // already on the body.
                if (worn.Count == 0)
                    foreach (var piece in made.GetComponentsInChildren<ArmorPiece>(true))
                        UnityEngine.Object.DestroyImmediate(piece.gameObject);

                // Dyes go on before Finish and the arms, and all three come before the pose.
                Dye(made, loadout.Dyes);
                Finish.On(made, loadout.WornDyes());
                if (loadout.Arms != null && loadout.Arms.Any)
                    Heraldry.BearOn(made, loadout.Arms);

                // Side-on, the feet and hands close in to 0.3 of their rest spacing. With
                // restSpacing 0.5 they sit 0.15 either side of centre instead of 0.5.
                var away = facing == Dir.Left || facing == Dir.Right ? 0.3f : 1f;
                foreach (var legs in made.GetComponentsInChildren<ProceduralLegs>(true))
                {
                    Rest(legs.leftFoot, legs.transform.position, -legs.restSpacing * away, legs.restYOffset);
                    Rest(legs.rightFoot, legs.transform.position, legs.restSpacing * away, legs.restYOffset);
                }
                foreach (var hands in made.GetComponentsInChildren<ProceduralHands>(true))
                {
                    Rest(hands.leftHand, hands.transform.position, -hands.restSpacing * away, hands.restYOffset);
                    Rest(hands.rightHand, hands.transform.position, hands.restSpacing * away, hands.restYOffset);
                    // The hand on the far side of the figure goes to the behind order. Facing up,
                    // both hands go behind.
                    Order(hands.leftHand, facing == Dir.Up || facing == Dir.Right ? hands.freeBehindOrder : hands.freeSortingOrder);
                    Order(hands.rightHand, facing == Dir.Up || facing == Dir.Left ? hands.freeBehindOrder : hands.freeSortingOrder);
                }
                BodyKit.Still(made, facing);
                Outfit.Arrange(made.transform);
                HairLook.Put(made, loadout.Hair, loadout.Beard, loadout.HairColour);
                BackBanner.Put(made, loadout.Banner, loadout.BannerArms);
                BackBanner.Face(made, facing);
                // Paint and Lay read these statics, so they must be set before Paint is called.
                // They hold across calls and across instances.
                _eyes = loadout.Eyes;
                _skin = loadout.Skin;
                // Torso sprites are widened by 12% of the girth share. A share of 0.5 gives 1.06,
                // and a share of 0 leaves them as drawn.
                return Paint(made.transform, 1f + loadout.GirthShare * 0.12f);
            }
            finally
            {
                // Destroying the container takes the body and the parts both.
                UnityEngine.Object.Destroy(made.transform.parent != null ? made.transform.parent.gameObject : made);
            }
        }

        // One piece worn on its own by a bare body and drawn without the
        // body; a piece that goes on both of a pair is worn twice. The feet
        // and hands are planted and the figure faces down.
        public static PixelPaint PieceAlone(GameObject piece)
        {
            var prefab = PrefabTable.Get("body/Player");
            var armour = piece != null ? piece.GetComponentInChildren<ArmorPiece>(true) : null;
            if (prefab == null || armour == null) return null;
            var made = BodyKit.Make(prefab, At);
            try
            {
                var worn = new List<BodyKit.Wear> { new BodyKit.Wear(piece, Outfit.Spot.Body) };
                if (Outfit.Paired(armour.layer)) worn.Add(new BodyKit.Wear(piece, Outfit.Spot.Body));
                BodyKit.Dress(made, worn, null);
                foreach (var legs in made.GetComponentsInChildren<ProceduralLegs>(true))
                {
                    Rest(legs.leftFoot, legs.transform.position, -legs.restSpacing, legs.restYOffset);
                    Rest(legs.rightFoot, legs.transform.position, legs.restSpacing, legs.restYOffset);
                }
                foreach (var hands in made.GetComponentsInChildren<ProceduralHands>(true))
                {
                    Rest(hands.leftHand, hands.transform.position, -hands.restSpacing, hands.restYOffset);
                    Rest(hands.rightHand, hands.transform.position, hands.restSpacing, hands.restYOffset);
                }
                BodyKit.Still(made, Dir.Down);
                Outfit.Arrange(made.transform);
                // Cleared so the skin and eyes of an earlier figure don't carry into this picture.
                _eyes = _skin = 0;
                // Only the worn sprites, not the body under them.
                return Paint(made.transform, 1f, true);
            }
            finally
            {
                UnityEngine.Object.Destroy(made.transform.parent != null ? made.transform.parent.gameObject : made);
            }
        }

        // A whole figure stood on its own: a made body, the gear worn, the
        // weapon held - and drawn. The look is the caller's to give; the
        // first saved loadout stands in otherwise.
        public static PixelPaint Figure(IReadOnlyList<GameObject> pieces, GameObject weapon, Dir facing, Loadout look = null)
        {
            var prefab = PrefabTable.Get("body/Player");
            if (prefab == null) return null;
            look ??= Loadouts.Saved.Count > 0 ? Loadouts.Saved[0] : Loadouts.Fresh(0);
            var made = BodyKit.Make(prefab, At);
            try
            {
                var worn = new List<BodyKit.Wear>();
                foreach (var piece in pieces)
                    if (piece != null) worn.Add(new BodyKit.Wear(piece, Outfit.Spot.Body));
                BodyKit.Dress(made, worn, worn.Count == 0 ? new List<string>() : null);
                if (worn.Count == 0)
                    foreach (var piece in made.GetComponentsInChildren<ArmorPiece>(true))
                        UnityEngine.Object.DestroyImmediate(piece.gameObject);
                var away = facing == Dir.Left || facing == Dir.Right ? 0.3f : 1f;
                foreach (var legs in made.GetComponentsInChildren<ProceduralLegs>(true))
                {
                    Rest(legs.leftFoot, legs.transform.position, -legs.restSpacing * away, legs.restYOffset);
                    Rest(legs.rightFoot, legs.transform.position, legs.restSpacing * away, legs.restYOffset);
                }
                Transform hand = null;
                foreach (var hands in made.GetComponentsInChildren<ProceduralHands>(true))
                {
                    // Facing down, the figure is seen from the front, so the sides swap. The left
                    // hand rests at +restSpacing and the right at -restSpacing.
                    var sign = facing == Dir.Down ? -1f : 1f;
                    Rest(hands.leftHand, hands.transform.position, -sign * hands.restSpacing * away, hands.restYOffset);
                    Rest(hands.rightHand, hands.transform.position, sign * hands.restSpacing * away, hands.restYOffset);
                    Order(hands.leftHand, facing == Dir.Up || facing == Dir.Right ? hands.freeBehindOrder : hands.freeSortingOrder);
                    Order(hands.rightHand, facing == Dir.Up || facing == Dir.Left ? hands.freeBehindOrder : hands.freeSortingOrder);
                    // Only the first ProceduralHands' right hand takes the weapon.
                    hand ??= hands.rightHand;
                }
                var inventory = made.GetComponentInChildren<CharacterInventory>(true);
                // The weapon is held off the WeaponHolder transform the
                // CharacterInventory knows, or off the body when there is none.
                var give = inventory != null && inventory.WeaponHolder != null ? inventory.WeaponHolder : made.transform;
                BodyKit.Still(made, facing);
                Outfit.Arrange(made.transform);
                HairLook.Put(made, look.Hair, look.Beard, look.HairColour);
                if (weapon != null && hand != null) Hold(give, hand, weapon, facing);
                _eyes = look.Eyes;
                _skin = look.Skin;
                // A held weapon draws at a fixed 120 pixels per unit and may grow to 1024 pixels a
                // side. Otherwise it is 24 and the 256 default.
                return Paint(made.transform, 1f, false, weapon != null ? HeldPixels : BodyPixels, 1024);
            }
            finally
            {
                UnityEngine.Object.Destroy(made.transform.parent != null ? made.transform.parent.gameObject : made);
            }
        }

        // The weapon in the free hand: the hand is put out on a fixed line
        // above and to the side of the shoulder, and the weapon's grip goes
        // onto that hand.
        private static void Hold(Transform shoulder, Transform hand, GameObject weapon, Dir facing)
        {
            var gun = weapon.GetComponentInChildren<ProceduralWeapon>(true);
            var sprite = gun != null ? gun.weaponSprite : null;
            // With no weapon sprite, or a hand without a SpriteRenderer, nothing is held and the
            // hand stays at rest.
            if (sprite == null || sprite.sprite == null || !hand.TryGetComponent(out SpriteRenderer body)) return;
            // The step from the grip to the sprite's origin. Adding it to the hand puts the grip
            // on the hand. Without a grip the sprite's origin sits on the hand.
            var grip = gun.mainGrip != null ? sprite.transform.position - gun.mainGrip.position : Vector3.zero;
            var flip = facing == Dir.Left;
            // A left-facing weapon is drawn mirrored, so the grip step is mirrored with it.
            if (flip) grip.x = -grip.x;
            // The hand goes out to the side it is on as the figure is seen.
            var side = facing == Dir.Down || facing == Dir.Left ? -1f : 1f;
            // The gun comes up at a fixed angle off the level.
            var angle = Mathf.Deg2Rad * 17f;
            // At 17 degrees and a restRadius of 1, the hand sits about 0.956 out from the shoulder
            // and 0.292 up.
            hand.position = new Vector3(shoulder.position.x + side * Mathf.Cos(angle) * gun.restRadius, shoulder.position.y + Mathf.Sin(angle) * gun.restRadius, hand.position.z);
            // The rotation is held in a variable and the grip carried through
            // it by hand.
            var turn = Quaternion.Euler(0f, 0f, -9f * side);
            var offset = turn * grip;
            var held = new GameObject("Held");
            // The copy is parented to the shoulder so it is destroyed along with the body. Its
            // world position is set right after.
            held.transform.SetParent(shoulder, false);
            held.transform.position = new Vector3(hand.position.x + offset.x, hand.position.y + offset.y, hand.position.z);
            held.transform.rotation = turn;
            var render = held.AddComponent<SpriteRenderer>();
            render.sprite = sprite.sprite;
            render.flipX = flip;
            render.sortingLayerID = body.sortingLayerID;
            // One order under the hand, so the hand is drawn over the grip.
            render.sortingOrder = body.sortingOrder - 1;
        }

        private static void Order(Transform hand, int order)
        {
            if (hand != null && hand.TryGetComponent(out SpriteRenderer r)) r.sortingOrder = order;
        }

        private static void Rest(Transform part, Vector3 from, float x, float y)
        {
            if (part == null) return;
            // The z is kept so the depth the part had is not disturbed. The rotation is reset so
            // no animated swing is left in the pose.
            part.position = new Vector3(from.x + x, from.y + y, part.position.z);
            part.rotation = Quaternion.identity;
        }

        // Each dyed part of a worn piece takes its dye's colour.
        private static void Dye(GameObject made, IReadOnlyDictionary<string, byte> dyes)
        {
            foreach (var piece in made.GetComponentsInChildren<ClothingColors>(true))
            {
                // Pieces whose bare name doesn't map to a piece take no dye.
                var of = BrawlKit.PieceOfName(Content.Bare(piece.gameObject.name));
                if (of < 0) continue;
                for (var i = 0; i < piece.parts.Count; i++)
                    if (piece.parts[i] != null && dyes.TryGetValue(Loadout.Key(of, i), out var scale))
                    {
                        var dye = Loadouts.DyeOf(scale);
                        if (dye != null) piece.parts[i].color = dye.Colour;
                    }
                // Applied even when no part was dyed.
                piece.Apply();
            }
        }

        // Every sprite shown on the body, in the body's own frame and in the
        // order a SpriteRenderer ranks them, laid into one image and trimmed
        // to the drawn pixels.
        private static PixelPaint Paint(Transform root, float stretch, bool wornOnly = false, float pixels = 0f, int most = 256)
        {
            var drawn = new List<Drawn>();
            var head = BodyKit.Find(root, "Body");
            var ppu = 0f;
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var r in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Hidden, fully clear and spriteless renderers add nothing, and they don't widen
                // the bounds.
                if (r == null || !r.enabled || r.sprite == null || r.color.a <= 0f || !Showing(r.transform, root)) continue;
                if (r.name.ToLowerInvariant().Contains("shadow")) continue;
                // A picture of the suit is a picture of the suit - the body the
                // armour is worn over is skipped, so the same outfit comes out
                // the same on every skin.
                if (wornOnly && BodyLook.OfBody(r.sprite)) continue;
                // Sprites on the torso are stretched to the body's girth,
                // except the skinned ones.
                var wide = head != null && GirthStretch.OnTorso(r.transform, head) && !r.TryGetComponent<SpriteSkin>(out _) ? stretch : 1f;
                drawn.Add(new Drawn
                {
                    Renderer = r,
                    Layer = SortingLayer.GetLayerValueFromID(r.sortingLayerID),
                    Order = r.sortingOrder,
                    Y = r.transform.position.y,
                    Worn = r.GetComponentInParent<ArmorPiece>(true) is { } g ? Outfit.Order(g.layer) + 1 : 0,
                    Stretch = wide,
                });
                // The densest sprite sets the density, so no sprite is drawn at less than its own
                // pixels.
                ppu = Mathf.Max(ppu, r.sprite.pixelsPerUnit);
                foreach (var corner in Corners(r, wide))
                {
                    min = Vector2.Min(min, corner);
                    max = Vector2.Max(max, corner);
                }
            }

            // A fixed density when one is asked for, else the densest sprite's.
            if (pixels > 0f) ppu = pixels;
            if (drawn.Count == 0 || ppu <= 0f) return null;
            // Ranked by sorting layer, then order. Within the same order, higher sprites go first,
            // so lower ones are laid over them. Sprites within 0.001 of the same height count as
            // level.
            drawn.Sort((a, b) => a.Layer != b.Layer ? a.Layer.CompareTo(b.Layer) :
                a.Order != b.Order ? a.Order.CompareTo(b.Order) :
                Mathf.Abs(a.Y - b.Y) > 0.001f ? b.Y.CompareTo(a.Y) :
                // Level in the same spot: the worn piece goes over the body.
                a.Worn != b.Worn ? a.Worn.CompareTo(b.Worn) :
                b.Y.CompareTo(a.Y));

            // One clear pixel of margin on every side, within the largest
            // size allowed.
            const int margin = 1;
            // A figure 1.5 units wide at 24 pixels per unit comes out 36 + 2 = 38 pixels wide.
            // Anything past the cap is cut off at the right or bottom.
            var w = Mathf.Clamp(Mathf.CeilToInt((max.x - min.x) * ppu) + 2 * margin, 1, most);
            var h = Mathf.Clamp(Mathf.CeilToInt((max.y - min.y) * ppu) + 2 * margin, 1, most);
            var picture = new PixelPaint(w, h);
            foreach (var d in drawn)
                Lay(picture, d.Renderer, min.x - margin / ppu, max.y + margin / ppu, ppu, d.Stretch);
            return Trimmed(picture);
        }

        // Trimmed to the drawn pixels - the picture has to be the size of
        // what was drawn in it. Nothing drawn leaves no picture.
        private static PixelPaint Trimmed(PixelPaint p)
        {
            // Starting past the far edges, so the first opaque pixel sets all four edges.
            int left = p.W, bottom = p.H, right = -1, top = -1;
            for (var by = 0; by < p.H; by++)
                for (var bx = 0; bx < p.W; bx++)
                    if (p.Px[by * p.W + bx].a > 0)
                    {
                        left = Mathf.Min(left, bx);
                        bottom = Mathf.Min(bottom, by);
                        right = Mathf.Max(right, bx);
                        top = Mathf.Max(top, by);
                    }
            // No opaque pixel at all leaves right at -1.
            if (right < 0) return null;
            var cut = new PixelPaint(right - left + 1, top - bottom + 1);
            // One row at a time. Each row of the cut is a contiguous run in the source.
            for (var y = 0; y < cut.H; y++) Array.Copy(p.Px, (y + bottom) * p.W + left, cut.Px, y * cut.W, cut.W);
            return cut;
        }

        private static bool Showing(Transform t, Transform root)
        {
            // activeSelf rather than activeInHierarchy. The root's own ancestors may be inactive
            // without hiding the body.
            for (; t != null; t = t.parent)
            {
                // Down to the root and no further: what holds the root is
                // not where the body does or does not show.
                if (!t.gameObject.activeSelf) return false;
                if (t == root) return true;
            }
            // Reached only by a transform that isn't under the root.
            return true;
        }

        // The corners of a sprite in the world, widened as it is drawn, and
        // the same mirrored so a flipped sprite still falls inside them.
        private static IEnumerable<Vector2> Corners(SpriteRenderer r, float wide)
        {
            var sprite = r.sprite;
            var unit = 1f / sprite.pixelsPerUnit;
            var lo = -sprite.pivot * unit;
            var hi = (sprite.rect.size - sprite.pivot) * unit;
            lo.x *= wide;
            hi.x *= wide;
            var m = r.transform.localToWorldMatrix;
            yield return m.MultiplyPoint3x4(new Vector3(lo.x, lo.y));
            yield return m.MultiplyPoint3x4(new Vector3(hi.x, lo.y));
            yield return m.MultiplyPoint3x4(new Vector3(lo.x, hi.y));
            yield return m.MultiplyPoint3x4(new Vector3(hi.x, hi.y));
            // The mirrored x values make the box span from -max(|lo.x|, |hi.x|) to +max(|lo.x|,
            // |hi.x|). A sprite flipped on X still lands inside it.
            yield return m.MultiplyPoint3x4(new Vector3(-lo.x, lo.y));
            yield return m.MultiplyPoint3x4(new Vector3(-hi.x, lo.y));
            yield return m.MultiplyPoint3x4(new Vector3(-lo.x, hi.y));
            yield return m.MultiplyPoint3x4(new Vector3(-hi.x, hi.y));
        }

        // One sprite laid into the picture: every picture pixel its corners
        // cover is taken back into the sprite's own pixels and blended in,
        // tinted as the renderer tints it and, for the body, in its skin and
        // eyes.
        private static void Lay(PixelPaint picture, SpriteRenderer r, float left, float top, float ppu, float wide)
        {
            var sprite = BodyLook.Drawn(r.sprite, _skin);
            var source = PixelUI.Pixels(sprite);
            if (source == null) return;
            var toLocal = r.transform.worldToLocalMatrix;
            var tint = r.color;
            if (BodyLook.OfBody(r.sprite) && BodyLook.ModBody(_skin) != null) tint *= BodyLook.Paint(_skin, _eyes);
            // With skin and eyes both 0, body pixels are copied without remapping.
            var remap = BodyLook.OfBody(sprite) && (_eyes != 0 || _skin != 0);
            var offset = sprite.textureRectOffset;
            var spritePpu = sprite.pixelsPerUnit;
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in Corners(r, wide))
            {
                min = Vector2.Min(min, corner);
                max = Vector2.Max(max, corner);
            }
            // Only the picture pixels under the sprite's box are visited, clamped to the picture.
            var fromX = Mathf.Max(0, Mathf.FloorToInt((min.x - left) * ppu));
            var toX = Mathf.Min(picture.W - 1, Mathf.CeilToInt((max.x - left) * ppu));
            var fromY = Mathf.Max(0, Mathf.FloorToInt((top - max.y) * ppu));
            var toY = Mathf.Min(picture.H - 1, Mathf.CeilToInt((top - min.y) * ppu));
            for (var y = fromY; y <= toY; y++)
                for (var x = fromX; x <= toX; x++)
                {
                    // Each picture pixel samples at its centre, stepping down from the top edge.
                    var world = new Vector3(left + (x + 0.5f) / ppu, top - (y + 0.5f) / ppu, r.transform.position.z);
                    var local = toLocal.MultiplyPoint3x4(world);
                    // Undoes the girth widening so the sample lands back in the unstretched
                    // sprite.
                    local.x /= wide;
                    if (r.flipX) local.x = -local.x;
                    if (r.flipY) local.y = -local.y;
                    // textureRectOffset allows for a sprite whose texture rect is cropped inside
                    // its rect.
                    var sx = Mathf.FloorToInt(local.x * spritePpu + sprite.pivot.x - offset.x);
                    var sy = Mathf.FloorToInt(local.y * spritePpu + sprite.pivot.y - offset.y);
                    if (sx < 0 || sy < 0 || sx >= source.W || sy >= source.H) continue;
                    // Source rows run top-down while sprite y runs up, hence the flipped row.
                    var px = source.Px[(source.H - 1 - sy) * source.W + sx];
                    if (px.a == 0) continue;
                    if (remap) px = BodyLook.Remap(px, _eyes, _skin);
                    // The byte casts truncate, so a tint just under 1 can lower a channel by one.
                    picture.Blend(x, y, new Color32((byte)(px.r * tint.r), (byte)(px.g * tint.g), (byte)(px.b * tint.b), (byte)(px.a * tint.a)));
                }
        }

        /// <summary>
        /// One sprite's place in the draw order and its girth stretch.
        /// </summary>
        private struct Drawn
        {
            public SpriteRenderer Renderer;
            public int Layer, Order;
            public float Y;
            public float Stretch;
            // 0 for anything not worn, else one past the piece's place in
            // the outfit's order.
            public int Worn;
        }
    }
}
