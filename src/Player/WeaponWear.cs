/*
 * Tracks how worn one weapon is and breaks its sprite in two when asked. Cut and Chip lower Haft
 * and Blade, which stay between 0 and 1, and Cut also keeps up to eight notches along the haft.
 * Break chooses the side that holds the main grip and records the cut row. It then disables the
 * damage children, repaints the weapon with the kept piece and trims its damage collider. The
 * other piece is either spawned as a world item or tossed as a local decoration. Pack and Unpack
 * store the wear as a semicolon string, and Unpack replays a stored break through BrokenAlready so
 * a loaded or spawned weapon shows the same cut.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    [DisallowMultipleComponent]
    public sealed class WeaponWear : MonoBehaviour
    {
        public struct Notch
        {
            public float along;
            public float depth;
        }

        /// <summary>
        /// Notches within this distance along the haft count as the same notch; Clip also uses it
        /// as the shortest collider length.
        /// </summary>
        private const float Same = 0.02f;
        /// <summary>
        /// When a ninth distinct notch arrives, the oldest is dropped.
        /// </summary>
        private const int MostNotches = 8;
        /// <summary>
        /// At most this many tossed pieces stay in the world, counted across all weapons.
        /// </summary>
        private const int MostLying = 24;

        [Tooltip("What its haft is made of.")]
        public WoodKind wood;

        private readonly List<Notch> _notches = new List<Notch>();
        private static readonly Queue<GameObject> Lying = new Queue<GameObject>();

        public int Chips { get; private set; }

        public float Haft { get; private set; } = 1f;
        public float Blade { get; private set; } = 1f;
        /// <summary>
        /// Row of the base sprite where the weapon was cut, including any offset from an earlier
        /// cut; -1 while whole.
        /// </summary>
        public int CutRow { get; private set; } = -1;

        public bool Broken => CutRow >= 0;
        public bool KeptUpper { get; private set; }
        public bool BladeBroken { get; private set; }
        public IReadOnlyList<Notch> Notches => _notches;
        public float Whole => Broken ? 0f : Mathf.Min(Haft, Blade);

        /// <summary>
        /// Gets the wear component, adding one on first use; a newly added one on a
        /// ProceduralWeapon takes its wood from Breakage.Usual.
        /// </summary>
        public static WeaponWear Of(Component weapon)
        {
            if (weapon == null) return null;
            if (!weapon.TryGetComponent(out WeaponWear gear))
            {
                gear = weapon.gameObject.AddComponent<WeaponWear>();
                if (weapon is ProceduralWeapon made)
                    gear.wood = Breakage.Usual(made.weaponType, made.AxeEdge);
            }
            return gear;
        }

        public static WeaponWear Seen(Component weapon) =>
            weapon != null && weapon.TryGetComponent(out WeaponWear gear) ? gear : null;

        /// <summary>
        /// Sums the depths of every notch within Same of the position, so close notches add up.
        /// </summary>
        public float NotchedAt(float along)
        {
            float sum = 0f;
            foreach (var cut in _notches)
                if (Mathf.Abs(cut.along - along) <= Same) sum += cut.depth;
            return sum;
        }

        /// <summary>
        /// Example: Cut(0.5, 0.3) adds a notch of 0.3; Cut(0.51, 0.9) lands within 0.02 and deepens
        /// it to min(1, 1.2) = 1. Haft loses a tenth of each requested depth, 0.03 then 0.09,
        /// leaving 0.88.
        /// </summary>
        public void Cut(float along, float depth)
        {
            if (depth <= 0f) return;
            for (int i = 0; i < _notches.Count; i++)
            {
                if (Mathf.Abs(_notches[i].along - along) > Same) continue;
                var old = _notches[i];
                old.depth = Mathf.Min(1f, old.depth + depth);
                _notches[i] = old;
                Weaken(depth * 0.1f);
                return;
            }
            // Index 0 is the oldest added notch, because merging changes depth in place and never
            // reorders the list.
            if (_notches.Count >= MostNotches) _notches.RemoveAt(0);
            _notches.Add(new Notch { along = along, depth = Mathf.Min(1f, depth) });
            Weaken(depth * 0.1f);
        }

        /// <summary>
        /// Negative amounts count as zero, so this only lowers Haft and never below 0.
        /// </summary>
        public void Weaken(float amount) => Haft = Mathf.Clamp01(Haft - Mathf.Max(0f, amount));

        public void Chip(float amount)
        {
            // Counted on every call, even when Blade does not change.
            Chips++;
            Blade = Mathf.Clamp01(Blade - Mathf.Max(0f, amount));
        }

        /// <summary>
        /// Only haft, blade, chips and notches reset; CutRow and the repainted sprite are left, so
        /// a broken weapon stays broken and Whole stays 0.
        /// </summary>
        public void Mend()
        {
            Haft = Blade = 1f;
            Chips = 0;
            _notches.Clear();
        }

        public void Break(int row, Vector2 toward, bool blade = false)
        {
            var weapon = GetComponent<ProceduralWeapon>();
            var look = weapon != null ? weapon.weaponSprite : null;
            var whole = look != null ? look.sprite : null;
            if (Broken || weapon == null || whole == null || !HaftMap.Knows(whole)) return;
            HaftMap.BaseName(whole, out int cutEnd);
            // BaseName reports how many rows earlier cuts removed, turning a row on the base
            // sprite into a row on the current sprite.
            row -= cutEnd;
            int rows = Mathf.RoundToInt(whole.rect.height);
            // Both pieces must be at least two rows tall: on a 40-row sprite only rows 2 to 38
            // break it.
            if (row <= 1 || row >= rows - 1) return;

            bool keepUpper = true;
            // The side holding the main grip stays; with no grip or no pixel for it, the upper
            // piece stays. Example: grip at row 8 and cut at 20 keep the lower piece.
            if (weapon.mainGrip != null && HaftMap.Pixel(look, weapon.mainGrip.position, out var gripAt))
                keepUpper = gripAt.y >= row;

            CutRow = row + cutEnd;
            KeptUpper = keepUpper;
            BladeBroken = blade;
            // A blade break empties Blade and leaves Haft; a haft break does the opposite.
            Haft = blade ? Haft : 0f;
            Blade = blade ? 0f : Blade;
            // Damage is disabled before any sprite work, so the weapon stops hurting even if
            // cropping fails below.
            Spend(weapon);

            var upper = Crop(whole, row, true);
            var lower = Crop(whole, row, false);
            if (upper == null || lower == null) return;

            // LaidPiece gets the dropped side, hence !keepUpper; Throw runs only when no item was
            // laid and tosses that same piece.
            if (!LaidPiece(weapon, look, row + cutEnd, !keepUpper, blade, toward))
                Throw(look, keepUpper ? lower : upper, toward);

            // Repaint must come first because Shorten reads the kept piece from the renderer.
            weapon.Repaint(keepUpper ? upper : lower);
            Shorten(weapon, look, row, keepUpper);

            // Losing the upper part of a haft leaves a melee weapon without its head.
            if (!keepUpper && !blade && weapon is MeleeWeapon falling) falling.Headless = true;
        }

        // Caught already sundered elsewhere (the host saw the break): repaint and shorten the
        // same way the host did, without throwing a piece of its own.
        public void BrokenAlready(int row, bool upper, bool blade)
        {
            // Unlike Break, it checks neither HaftMap.Knows nor the row range and leaves Haft and
            // Blade untouched; Unpack sets those first.
            if (Broken) return;
            var weapon = GetComponent<ProceduralWeapon>();
            var look = weapon != null ? weapon.weaponSprite : null;
            var whole = look != null ? look.sprite : null;
            if (whole == null) return;
            HaftMap.BaseName(whole, out int cutEnd);
            CutRow = row;
            row -= cutEnd;
            KeptUpper = upper;
            BladeBroken = blade;
            Spend(weapon);
            var kept = Crop(whole, row, upper);
            if (kept == null) return;
            weapon.Repaint(kept);
            Shorten(weapon, look, row, upper);
            if (!upper && !blade && weapon is MeleeWeapon falling) falling.Headless = true;
        }

        private static void Spend(ProceduralWeapon weapon)
        {
            weapon.BrokenInTwo = true;
            // Inactive children are included, so a damage child switched off now stays harmless
            // when switched back on.
            foreach (var side in weapon.GetComponentsInChildren<WeaponDamage>(true))
            {
                side.Spent = true;
                side.SetDamaging(false);
            }
        }

        // The pivot stays where it was on the whole sprite.
        private static Sprite Crop(Sprite sprite, int row, bool upper)
        {
            var rect = sprite.rect;
            // Upper keeps rows from row to the top, lower keeps rows below row. Example: 40 rows
            // cut at 20 give two 20-row pieces.
            var kept = upper
                ? new Rect(rect.x, rect.y + row, rect.width, rect.height - row)
                : new Rect(rect.x, rect.y, rect.width, row);
            if (kept.width < 1f || kept.height < 1f) return null;
            // Sprite.Create wants a pivot in fractions of the new rect. Example: pivot (8, 10) on
            // a 16 by 40 sprite cut at 20 gives the upper piece (8, -10), which becomes (0.5,
            // -0.5), so the piece draws where it did before.
            var pivot = sprite.pivot - (upper ? new Vector2(0f, row) : Vector2.zero);
            int overlays = sprite.GetSecondaryTextureCount();
            var maps = new SecondarySpriteTexture[overlays];
            if (overlays > 0) sprite.GetSecondaryTextures(maps);
            var piece = Sprite.Create(sprite.texture, kept, new Vector2(pivot.x / kept.width, pivot.y / kept.height),
                sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect, Vector4.zero, false, maps);
            piece.name = HaftMap.CutName(sprite, upper ? row : 0);
            return piece;
        }

        private static void Shorten(ProceduralWeapon weapon, SpriteRenderer look, int row, bool upper)
        {
            var damage = weapon.GetComponentInChildren<WeaponDamage>(true);
            var blade = damage != null ? damage.GetComponent<Collider2D>() : null;
            if (blade == null) return;

            var sprite = look.sprite;
            // The cut edge in the renderer's local units: the bottom of an upper piece or the top
            // of a lower one, measured from the pivot.
            var cutAt = ((new Vector2(sprite.pivot.x, upper ? 0f : row) - sprite.pivot) / sprite.pixelsPerUnit);
            var cutWorld = look.transform.TransformPoint(cutAt);
            // Going through world space carries the scale and rotation of both transforms into the
            // collider's own space.
            var cut = (Vector2)blade.transform.InverseTransformPoint(cutWorld);
            float angle = weapon.spriteBladeAngle * Mathf.Deg2Rad;
            var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

            if (blade is CapsuleCollider2D capsule)
            {
                bool vertical = capsule.direction == CapsuleDirection2D.Vertical;
                float length = vertical ? capsule.size.y : capsule.size.x;
                var size = capsule.size;
                var offset = capsule.offset;
                Clip(ref offset, ref length, along, cut, upper);
                // A capsule cannot be shorter than its width, so length never drops below the
                // cross size.
                if (vertical) size.y = Mathf.Max(length, size.x);
                else size.x = Mathf.Max(length, size.y);
                capsule.size = size;
                capsule.offset = offset;
            }
            else if (blade is BoxCollider2D box)
            {
                // A box has no direction setting, so its longer side is taken as the blade axis.
                bool vertical = box.size.y >= box.size.x;
                float length = vertical ? box.size.y : box.size.x;
                var size = box.size;
                var offset = box.offset;
                Clip(ref offset, ref length, along, cut, upper);
                if (vertical) size.y = Mathf.Max(0.05f, length);
                else size.x = Mathf.Max(0.05f, length);
                box.size = size;
                box.offset = offset;
            }

            weapon.Remeasure();
        }

        /// <summary>
        /// Projects the cut onto the blade axis from the collider centre, clamped to the collider,
        /// and keeps the span on the kept side, with the positive end as upper. Example: length 2,
        /// centre 0, cut at 0.4, upper kept: the span 0.4 to 1 moves the centre by 0.7 and leaves a
        /// length of 0.6.
        /// </summary>
        private static void Clip(ref Vector2 offset, ref float length, Vector2 blade, Vector2 cut, bool upper)
        {
            float half = length * 0.5f;
            float keep = Mathf.Clamp(Vector2.Dot(cut - offset, blade), -half, half);
            float lo = upper ? keep : -half;
            float hi = upper ? half : keep;
            offset += blade * ((lo + hi) * 0.5f);
            length = Mathf.Max(Same, hi - lo);
        }

        // The broken piece comes back as a real item spawned by the authority. The lying
        // decoration is the fallback when no item prefab is known for the weapon.
        private static bool LaidPiece(ProceduralWeapon weapon, SpriteRenderer look, int cutRow, bool upper,
            bool blade, Vector2 toward)
        {
            var pickup = weapon.GetComponentInParent<WeaponPickup>();
            string id = pickup != null ? Saving.Content.ThingId(pickup.gameObject) : null;
            var prefab = id != null ? Saving.Content.Prefab(id) : null;
            // Returning false sends Break to the local Throw fallback.
            if (prefab == null || prefab.GetComponentInChildren<ProceduralWeapon>(true) == null) return false;
            // Peers without authority spawn nothing but still report success, so they throw no
            // decoration of their own.
            if (!Net.Authority.Decides) return true;

            // haft;blade;chips;cutRow;keptUpper;bladeBroken
            string wear = string.Format(CultureInfo.InvariantCulture, "{0};{1};0;{2};{3};{4};",
                blade ? 1 : 0, blade ? 0 : 1, cutRow, upper ? 1 : 0, blade ? 1 : 0);
            var state = Saving.Things.State(pickup.gameObject) ?? new Newtonsoft.Json.Linq.JObject();
            state["wear"] = wear;
            var at = (Vector2)look.transform.position;
            // Pushed along the hit direction, or a random one when there is none, at 1.5 to 3
            // units.
            var pushed = (toward.sqrMagnitude > 0.0001f ? toward.normalized : UnityEngine.Random.insideUnitCircle.normalized)
                         * UnityEngine.Random.Range(1.5f, 3f);
            var laid = Net.Items.WorldItems.SpawnThing(prefab, at, pushed, Saving.Things.Pack(state));
            if (laid == null) return false;
            var laidWeapon = laid.GetComponentInChildren<ProceduralWeapon>(true);
            // If the spawned weapon is not already cut, the packed wear is applied here so it
            // shows the dropped half.
            if (laidWeapon != null && !Of(laidWeapon).Broken) Of(laidWeapon).Unpack(wear);
            if (laid.TryGetComponent(out WeaponPickup wentDown)) wentDown.Drop(at, pushed);
            return true;
        }

        // One small transform, local, not networked — a decoration.
        private static void Throw(SpriteRenderer look, Sprite piece, Vector2 toward)
        {
            var go = new GameObject($"Broken {look.sprite.name}");
            go.transform.SetPositionAndRotation(look.transform.position, look.transform.rotation);
            go.transform.localScale = look.transform.lossyScale;
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = piece;
            renderer.sharedMaterial = look.sharedMaterial;
            renderer.sortingLayerID = look.sortingLayerID;
            renderer.sortingOrder = look.sortingOrder;
            renderer.flipX = look.flipX;
            renderer.flipY = look.flipY;
            renderer.color = look.color;

            var whose = look.GetComponentInParent<Character>();
            // With no character owner, the piece falls to 0.6 below where it was drawn.
            float ground = whose != null ? whose.GroundY : look.transform.position.y - 0.6f;
            var dir = toward.sqrMagnitude > 0.0001f ? toward.normalized : UnityEngine.Random.insideUnitCircle.normalized;
            FlyingPart.Toss(go.transform, ground, dir * UnityEngine.Random.Range(2.5f, 4.5f), HitMaterial.Wood);

            Lying.Enqueue(go);
            // Unity's null check skips decorations already destroyed elsewhere.
            while (Lying.Count > MostLying)
            {
                var old = Lying.Dequeue();
                if (old != null) UnityEngine.Object.Destroy(old);
            }
        }

        // haft;blade;chips;cutRow;keptUpper;bladeBroken;cutAt:depth,...
        public string Pack()
        {
            // A pristine weapon packs to null, and chips alone do not count. Example: haft 0.88
            // with one notch gives "0.88;1;0;-1;0;0;0.5:1,".
            if (Haft >= 0.999f && Blade >= 0.999f && !Broken && _notches.Count == 0) return null;
            var text = new StringBuilder();
            text.Append(Haft.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
            text.Append(Blade.ToString("0.###", CultureInfo.InvariantCulture)).Append(';');
            text.Append(Chips).Append(';').Append(CutRow).Append(';').Append(KeptUpper ? 1 : 0).Append(';')
                .Append(BladeBroken ? 1 : 0).Append(';');
            foreach (var cut in _notches)
                text.Append(cut.along.ToString("0.###", CultureInfo.InvariantCulture)).Append(':')
                    .Append(cut.depth.ToString("0.###", CultureInfo.InvariantCulture)).Append(',');
            return text.ToString();
        }

        public void Unpack(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string[] parts = text.Split(';');
            // Shorter strings are ignored, and fields that fail to parse read as 0.
            if (parts.Length < 7) return;
            var c = CultureInfo.InvariantCulture;
            float.TryParse(parts[0], NumberStyles.Float, c, out float haft);
            float.TryParse(parts[1], NumberStyles.Float, c, out float blade);
            int.TryParse(parts[2], out int chips);
            int.TryParse(parts[3], out int cutRow);
            Haft = Mathf.Clamp01(haft);
            Blade = Mathf.Clamp01(blade);
            Chips = Mathf.Max(0, chips);
            _notches.Clear();
            foreach (var token in parts[6].Split(','))
            {
                var pair = token.Split(':');
                if (pair.Length == 2
                    && float.TryParse(pair[0], NumberStyles.Float, c, out float along)
                    && float.TryParse(pair[1], NumberStyles.Float, c, out float depth))
                    _notches.Add(new Notch { along = along, depth = depth });
            }
            // KeptUpper and BladeBroken are only read for a broken weapon, and BrokenAlready skips
            // a weapon that already has a cut.
            if (cutRow >= 0) BrokenAlready(cutRow, parts[4] == "1", parts[5] == "1");
        }
    }
}
