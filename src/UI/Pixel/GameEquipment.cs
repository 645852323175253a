/*
 * Builds the Gear tab's view data from the live player. Gather reads the player's character,
 * stats, outfit and inventory. It fills the inherited lists (Worn, Weapons, About, Spared, Skills)
 * with one GearView per worn armour piece and one per carried slot. Wearing and Carrying build
 * each card, with Carrying handing weapons to Melee, Shot, Gun or Guard by type. Dropped turns a
 * drag from the tab into inventory calls, using the _pieces and _held lists from the last Gather,
 * so Gather has to run first. A selection is encoded as 0-4 for a carried slot and 100 plus the
 * index for a worn piece.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Firearms;
using RP.Sharpening;
using RP.Skills.Glue;

namespace UI.Pixel
{
    /// <summary>The Gear tab: the pieces worn and the things carried in the slots, with their stats
    /// and what can be done with them.</summary>
    internal sealed class GameEquipment : EquipmentChapter
    {
        /// <summary>
        /// These five constants divide a stat to give its bar fill, so they mark where a bar reads
        /// full. For example, a 30-damage blow fills 30 / 60 = 0.5 of its bar.
        /// </summary>
        private const float MostDamage = 60f;
        private const float MostStagger = 70f;
        private const float MostStamina = 35f;
        private const float MostPierce = 0.6f;
        private const float MostReach = 2.5f;
        /// <summary>
        /// The pieces behind the Worn cards, in the same order, because Gather adds to both at
        /// once. Worn[i] shows _pieces[i], and selecting it sets Chosen to 100 + i.
        /// </summary>
        private readonly List<Player.ArmorPiece> _pieces = new List<Player.ArmorPiece>();
        /// <summary>
        /// The component in each of the five key-ordered slots, or null if the slot is empty. Index
        /// i lines up with Weapons[i], SlotKeys[i] and a Chosen of i.
        /// </summary>
        private readonly Component[] _held = new Component[5];
        /// <summary>
        /// Baked front images per piece. Gather does not clear this, so an image is built once and
        /// reused on later rebuilds.
        /// </summary>
        private readonly Dictionary<Player.ArmorPiece, PixelPaint> _fronts = new Dictionary<Player.ArmorPiece, PixelPaint>();

        /// <summary>
        /// Spared is filled as r * 4 + k, so the stride of 4 equals the length of Blows. For
        /// example, Torso (r = 1) against Blunt (k = 2) lands at index 6.
        /// </summary>
        private static readonly Player.Hurtbox.Region[] Regions =
        {
            Player.Hurtbox.Region.Head, Player.Hurtbox.Region.Torso,
            Player.Hurtbox.Region.Arm, Player.Hurtbox.Region.Leg,
        };
        private static readonly Player.WoundKind[] Blows =
        {
            Player.WoundKind.Cut, Player.WoundKind.Stab,
            Player.WoundKind.Blunt, Player.WoundKind.Arrow,
        };

        public GameEquipment()
        {
            // Placeholder art for each spot of the silhouette, set once here and not touched by
            // Gather.
            Ghosts[Place.Head] = JournalGame.Kit(PixelArt.EmptyHead);
            Ghosts[Place.Body] = JournalGame.Kit(PixelArt.EmptyBody);
            Ghosts[Place.Hands] = JournalGame.Kit(PixelArt.EmptyHands);
            Ghosts[Place.Feet] = JournalGame.Kit(PixelArt.EmptyFeet);
        }

        /// <summary>
        /// Rebuilds everything from scratch on each call. The selection is first saved as the
        /// object it points at, not as an index, and then looked up again at the end.
        /// </summary>
        public override void Gather()
        {
            // The lists are rebuilt, so the chosen item may be gone.
            object keep = Chosen >= 100 && Chosen - 100 < _pieces.Count ? (object)_pieces[Chosen - 100]
                          : Chosen >= 0 && Chosen < _held.Length ? _held[Chosen] : null;
            // Spared and _held are zeroed together with the lists, so nothing from the previous
            // rebuild survives into this one.
            Worn.Clear(); _pieces.Clear(); About.Stats.Clear(); Array.Clear(_held, 0, _held.Length);
            Array.Clear(Spared, 0, Spared.Length);

            Player.PlayerMovement player = JournalGame.Player;
            // With no player the method leaves here, and the tab shows empty lists.
            if (player == null) return;
            var body = player.GetComponent<Player.Character>();
            var stats = player.GetComponent<Player.CharacterStats>();
            Player.CharacterInventory inv = JournalGame.Inventory;

            // Health and stamina are copied only when the matching component exists; otherwise the
            // fields keep whatever they held before.
            if (body != null && body.Health != null) { Health = body.Health.Health; MaxHealth = body.Health.MaxHealth; }
            if (body != null && body.Stamina != null) { Stamina = body.Stamina.Current; MaxStamina = body.Stamina.Max; }
            Player.Hunger hunger;
            // -1 means hunger is not shown, either because the hunger system is off or because the
            // body has no Hunger component.
            Fullness = Player.Hunger.Active && body != null &&
                       body.TryGetComponent(out hunger) ? hunger.Satiety : -1f;
            // Skills are filled for the family of the weapon the body is currently wielding.
            SkillPage.Fill(Skills, SkillWorld.Mine, SkillArms.FamilyOf(Player.ProceduralWeapon.Wielded(body)));

            // ---- clothes --------------------------------------------------------------------
            Player.Outfit outfit = inv != null ? inv.Outfit : player.GetComponent<Player.Outfit>();
            if (outfit != null)
            {
                // A copy of the outfit's list, so removing nulls and sorting by layer leave the
                // outfit's own list untouched.
                var worn = new List<Player.ArmorPiece>(outfit.Worn);
                worn.RemoveAll(p => p == null);
                worn.Sort((a, b) => a.layer.CompareTo(b.layer));
                // For a layer that Outfit.Paired reports, only the first piece is listed. TakeOff
                // then removes every piece of that layer together.
                foreach (Player.ArmorPiece piece in worn)
                    if (!Player.Outfit.Paired(piece.layer) ||
                        !_pieces.Exists(p => p.layer == piece.layer))
                    {
                        _pieces.Add(piece);
                        Worn.Add(Wearing(piece, inv));
                    }
            }
            // Each cell holds the share stopped, one minus what Through lets pass. For example, a
            // Through of 0.3 gives 0.7. Without a body every cell is 0.
            for (int r = 0; r < Regions.Length; r++)
                for (int k = 0; k < Blows.Length; k++)
                    Spared[r * 4 + k] = body != null
                        ? 1f - Player.ArmorPiece.Through(body, Regions[r], Blows[k]) : 0f;

            // ---- what's out and in reach ----------------------------------------------------
            int slots = 5;
            // The arrays are allocated fresh on each Gather, always with five entries.
            Weapons = new GearView[slots]; SlotKeys = new string[slots]; SlotPlaces = new string[slots];
            for (int i = 0; i < slots; i++)
            {
                // Key order i is mapped to the inventory's own slot number. Without an inventory
                // the mapping is identity and every slot is empty.
                int slot = inv != null ? inv.SlotForKey(i) : i;
                Component thing = inv != null ? inv.InSlot(slot) : null;
                _held[i] = thing;
                // Carrying is called only for a non-null thing, and a thing can only come from a
                // non-null inventory, so Carrying may use inv freely.
                Weapons[i] = thing != null ? Carrying(thing, slot, inv, stats) : null;
                // Weapon1 + i assumes the five weapon controls are consecutive enum values.
                SlotKeys[i] = JournalGame.KeyName(Core.Controls.Key(Core.Control.Weapon1 + i));
                // The place name is looked up from the mapped slot, while the key name comes from
                // the key index i.
                SlotPlaces[i] = Player.CharacterInventory.SlotName(slot);
            }
            // Runs after the armour pass because its armour lines depend on Worn.Count from this
            // rebuild.
            Besides(body, stats);
            int found = -1;
            var kept = keep as Player.ArmorPiece;
            // Restores the selection by identity. A piece that moved from index 1 to index 0 is
            // found again as 100. A piece or item that is gone leaves found at -1.
            if (kept != null && _pieces.IndexOf(kept) >= 0) found = 100 + _pieces.IndexOf(kept);
            else if (kept == null && keep is Component) found = Array.IndexOf(_held, (Component)keep);
            Chosen = found;
        }

        /// <summary>
        /// The from value uses the same encoding as Chosen. For to, Off lets the thing go, -1 draws
        /// it, and 0-4 moves it to that key's slot. A worn piece responds only to Off.
        /// </summary>
        public override void Dropped(int from, int to)
        {
            Player.CharacterInventory inv = JournalGame.Inventory;
            if (inv == null) return;
            if (from >= 100)
            {
                Player.ArmorPiece wore = from - 100 < _pieces.Count ? _pieces[from - 100] : null;
                if (wore != null && to == Off) TakeOff(inv, wore);
                return;
            }
            Component thing = from >= 0 && from < _held.Length ? _held[from] : null;
            // An index that pointed at an empty slot in the last Gather does nothing.
            if (thing == null) return;
            // Drawing happens only when the item is not already out, and it uses the slot the item
            // is in now.
            if (to == Off) inv.LetGoCarried(thing);
            else if (to == -1) { if (!inv.IsOut(thing)) inv.DrawSlot(inv.SlotOf(thing), false); }
            else if (to >= 0 && to < _held.Length && to != from)
                inv.MoveToSlot(thing, inv.SlotForKey(to));
        }

        /// <summary>
        /// Adds the summary lines: load, armour weight and noise, then the character's stat
        /// multipliers. Stat lines are skipped when there are no stats.
        /// </summary>
        private void Besides(Player.Character body, Player.CharacterStats stats)
        {
            Player.Footing ground = body != null ? body.Footing : null;
            if (ground != null && ground.LoadKg > 0f)
            {
                About.Add("Carried", Player.CarryLoad.Kilos(ground.LoadKg) + " - " +
                    Core.Loc.T(Player.CarryLoad.Word(ground.Load.State)), -1f, null, ground.Load.Felt ? -1 : 0);
                if (ground.Load.Felt) Changed("Pace", ground.Load.Pace, 1);
            }
            if (Worn.Count > 0)
            {
                float armour;
                // Only the returned weight is shown. The value passed out through armour goes
                // unused here.
                float carried = Player.ArmorPiece.Carried(body, 0f, out armour);
                About.Add("Armour weighs", Kilos(carried));
                float clank = Player.ArmorPiece.Clank(body);
                // Thresholds: 0.01 or below reads Quiet and gets the good tone, below 0.4 reads
                // Rattles a little, and anything higher reads Rattles.
                About.Add("Noise", clank <= 0.01f ? "Quiet"
                    : clank < 0.4f ? "Rattles a little" : "Rattles", -1f, null, clank <= 0.01f ? 1 : -1);
            }
            if (stats == null) return;
            Changed("Damage", stats.PhysicalDamageMultiplier);
            // Resistance is a fraction, so 1 is added to make it a multiplier. For example, 0.15
            // shows as +15%.
            Changed("Armour", 1f + stats.PhysicalResistance);
            Changed("Attack speed", stats.AttackSpeedMultiplier);
            Changed("Reach", stats.ReachMultiplier);
            Changed("Speed", stats.MovementSpeedMultiplier);
            // better is -1 because a higher stamina cost is worse.
            Changed("Stamina cost", stats.StaminaCostMultiplier, -1);
        }

        /// <summary>
        /// Shows a multiplier as a whole-percent change and skips it when that rounds to zero. For
        /// example, 1.004 rounds to 0 and is skipped. With better = -1, a value of 0.9 gives -10%
        /// with tone -(-1) = +1.
        /// </summary>
        private void Changed(string name, float multiplier, int better = 1)
        {
            int pct = Mathf.RoundToInt((multiplier - 1f) * 100f);
            if (pct == 0) return;
            About.Add(name, (pct > 0 ? "+" : "") + pct + "%", -1f, null, pct > 0 ? better : -better);
        }

        /// <summary>
        /// Builds a worn piece's card. inv is used only inside the Take off deed.
        /// </summary>
        private GearView Wearing(Player.ArmorPiece piece, Player.CharacterInventory inv)
        {
            // A hat and a helmet are the same layer; the one word the player reads names the right
            // half of it rather than printing Helmet over a cloth hood.
            var view = new GearView
            {
                Name = Player.Outfit.Named(piece), Description = piece.description,
                Layer = JournalGame.Words(piece.layer == Player.ArmorLayer.Helmet &&
                                  piece.material <= Player.ArmorPiece.Kind.Cloth ? "Hat" : piece.layer.ToString()),
                Place = PlaceOf(piece.layer),
                Icon = piece.icon != null ? PixelUI.Pixels(piece.icon) : Front(piece),
            };
            view.Badges.Add(view.Layer);
            view.Badges.Add(JournalGame.Words(piece.material.ToString()));
            var stops = new StatGroup("Stops");
            // Each resistance fraction serves both as the label and as the bar fill. For example,
            // 0.45 shows "45%" and fills 0.45 of the bar.
            stops.Add("Cuts", Percent(piece.cut), piece.cut, PixelUI.Woad); stops.Add("Thrusts", Percent(piece.stab), piece.stab, PixelUI.Woad);
            stops.Add("Blows", Percent(piece.blunt), piece.blunt, PixelUI.Woad); stops.Add("Arrows", Percent(piece.arrow), piece.arrow, PixelUI.Woad);
            view.Groups.Add(stops);
            var cover = new StatGroup("Covers");
            // Cover adds only the body parts with a share above zero.
            Cover(cover, "Head", piece.head); Cover(cover, "Throat", piece.neck);
            Cover(cover, "Body", piece.torso); Cover(cover, "Arms", piece.arms); Cover(cover, "Legs", piece.legs);
            view.Groups.Add(cover);
            var worn = new StatGroup("Wear");
            // Condition above 0.5 is drawn in Moss; anything at or below 0.5 is drawn in Blood.
            worn.Add("Condition", Percent(piece.Condition), piece.Condition, piece.Condition > 0.5f ? PixelUI.Moss : PixelUI.Blood);
            worn.Add("Weight", Kilos(piece.Weight(0f)));
            if (piece.rattles) worn.Add("Noise", "Rattles", -1f, null, -1);
            // Slip is shown as a loss, for example 0.2 gives "-20%". Values of 0.01 or below are
            // hidden.
            if (piece.slip > 0.01f) worn.Add("Grip on wet ground", "-" + Percent(piece.slip), -1f, null, -1);
            view.Groups.Add(worn);
            // The layers this piece needs underneath, lowercased and joined by Outfit.Or into a
            // single note.
            Player.ArmorLayer[] under = Player.Outfit.Needs(piece);
            if (under.Length > 0)
                view.Notes.Add(Core.Loc.F("Goes on over {0}.", Player.Outfit.Or(Array.ConvertAll(under, n => n.ToString().ToLowerInvariant()))));
            if (piece.knockable && piece.knockChance > 0f)
                view.Notes.Add("A hard blow can knock it off.");
            // The deed captures inv and piece. TakeOff returns early if either of them is null.
            view.Deeds.Add(new Deed { Label = "Take off", Do = () => TakeOff(inv, piece) });
            return view;
        }

        /// <summary>
        /// A layer that is not paired, or an inventory without an outfit, takes off just this
        /// piece. A paired layer takes off every worn piece of that layer. The loop walks a copy of
        /// Worn, so removals cannot disturb it.
        /// </summary>
        private static void TakeOff(Player.CharacterInventory inv, Player.ArmorPiece piece)
        {
            if (inv == null || piece == null) return;
            if (!Player.Outfit.Paired(piece.layer) || inv.Outfit == null) { inv.TakeOff(piece); return; }
            foreach (Player.ArmorPiece other in new List<Player.ArmorPiece>(inv.Outfit.Worn))
                if (other != null && other.layer == piece.layer) inv.TakeOff(other);
        }

        /// <summary>
        /// A zero or negative share adds no line.
        /// </summary>
        private static void Cover(StatGroup group, string part, float share)
        { if (share > 0f) group.Add(part, Percent(share), share); }

        /// <summary>Which spot of the silhouette holds it.</summary>
        private static Place PlaceOf(Player.ArmorLayer layer)
        {
            switch (Player.Outfit.SpotOf(layer))
            {
                case Player.Outfit.Spot.Head: return Place.Head;
                case Player.Outfit.Spot.Hands: return Place.Hands;
                case Player.Outfit.Spot.Feet: return Place.Feet;
                default: return Place.Body;
            }
        }

        /// <summary>The piece facing the camera, baked out of its sprite renderers and kept once built.</summary>
        private PixelPaint Front(Player.ArmorPiece piece)
        {
            // The cache also keeps null results, because TryGetValue reports a stored null as
            // found, so a piece with no usable sprite is not scanned again.
            PixelPaint front;
            if (_fronts.TryGetValue(piece, out front)) return front;
            var parts = new List<(PixelPaint paint, Vector2 at, int layer)>();
            float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
            foreach (SpriteRenderer r in piece.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Only the facing one is drawn.
                string side = r.gameObject.name;
                // Renderers whose object name ends in Up, Left or Right draw the other facings and
                // are skipped.
                if (side.EndsWith("Up") || side.EndsWith("Left") || side.EndsWith("Right")) continue;
                var flip = r.GetComponent<Player.DirectionFlipper>();
                // A DirectionFlipper's down sprite is used in place of the renderer's current
                // sprite.
                Sprite sprite = flip != null && flip.down != null ? flip.down : r.sprite;
                PixelPaint paint = PixelUI.Pixels(sprite);
                if (paint == null) continue;
                // The renderer's position in the piece's local space, scaled to pixels. For
                // example, x = 0.5 at 16 pixels per unit gives 8.
                Vector2 at = (Vector2)piece.transform.InverseTransformPoint(r.transform.position) * sprite.pixelsPerUnit;
                // Gives the sprite's top-left corner on a y-down grid: y is negated and the part
                // of the sprite above the pivot is subtracted. For example, at = (8, 16) with
                // pivot (16, 16) on a 32-high sprite gives start (-8, -32).
                Vector2 start = new Vector2(Mathf.Round(at.x - sprite.pivot.x),
                                            Mathf.Round(-at.y - (sprite.rect.height - sprite.pivot.y)));
                parts.Add((paint, start, r.sortingOrder));
                left = Mathf.Min(left, start.x); bottom = Mathf.Min(bottom, start.y);
                right = Mathf.Max(right, start.x + paint.W); top = Mathf.Max(top, start.y + paint.H);
            }
            front = null;
            // A single part is returned as its own paint, without compositing.
            if (parts.Count == 1) front = parts[0].paint;
            else if (parts.Count > 1)
            {
                // Parts are sorted by sorting order, so higher orders are blended later and end up
                // on top.
                parts.Sort((a, b) => a.layer.CompareTo(b.layer));
                // The canvas spans the union of all parts, capped at 256 pixels on each side.
                front = new PixelPaint(Mathf.Min(256, (int)(right - left)), Mathf.Min(256, (int)(top - bottom)));
                foreach ((PixelPaint paint, Vector2 at, int _) in parts)
                    for (int y = 0; y < paint.H; y++)
                        for (int x = 0; x < paint.W; x++)
                            front.Blend((int)(at.x - left) + x, (int)(at.y - bottom) + y, paint.Px[y * paint.W + x]);
            }
            _fronts[piece] = front;
            return front;
        }

        /// <summary>
        /// Builds the card for a carried thing. Shields and weapon pickups get their own stats, and
        /// every thing gets a weight line and a Drop deed.
        /// </summary>
        private GearView Carrying(Component held, int slot, Player.CharacterInventory inv, Player.CharacterStats stats)
        {
            bool inHand = inv.IsOut(held);
            var view = new GearView { Name = Player.Outfit.Named(held), InHand = inHand, Layer = Player.CharacterInventory.SlotName(slot) };
            if (held is Player.Shield shield)
            {
                Guard(view, shield);
                view.Badges.Add(shield.canParry ? "Buckler" : "Shield");
                view.Badges.Add(view.Layer);
                if (inHand) view.Badges.Add("On the arm");
                // The deed offered depends on whether the shield is out when the card is built:
                // draw its slot if not, put it away if so.
                view.Deeds.Add(!inHand ? new Deed { Label = "Take on the arm", Do = () => inv.DrawSlot(slot, false) }
                                       : new Deed { Label = "Put away", Do = () => inv.PutAway(shield) });
            }
            else if (held is Player.WeaponPickup pickup && pickup.Weapon != null)
            {
                Player.ProceduralWeapon weapon = pickup.Weapon;
                view.Icon = PixelUI.Pixels(pickup.icon != null ? pickup.icon : weapon.Icon);
                view.Turn = pickup.icon != null ? 0f : -45f;   // an illo stands; an icon leans as on the ground
                // A quiver states the load it's carrying.
                if (weapon is Player.Quiver) view.Tally = ((Player.Quiver)weapon).Count + "/" + ((Player.Quiver)weapon).capacity;
                view.Description = pickup.description;
                view.Badges.Add(Hands(weapon));
                view.Badges.Add(view.Layer);
                if (inHand) view.Badges.Add(weapon.InOffHand ? "Off hand" : "In hand");

                switch (weapon)
                {
                    case Player.MeleeWeapon melee: Melee(view, melee, stats); break;
                    // Bows and crossbows share Shot for the arrow's effect, then add their own
                    // handling lines.
                    case Player.BowWeapon bow: Shot(view, bow.arrowPrefab, bow.maxArrowSpeed, stats);
                        var drawn = new StatGroup("Handling");
                        // The bar is full at a draw of 0.4 s or less and empty at 2 s or more. For
                        // example, 1.2 s gives 1 - 0.5 = 0.5.
                        drawn.Add("Full draw", Seconds(bow.pullbackDuration), 1f - Mathf.InverseLerp(0.4f, 2f, bow.pullbackDuration), PixelUI.Navy);
                        drawn.Add("Held drawn", Core.Loc.F("{0} stamina a second", bow.holdStamina.ToString("0.#")));
                        if (bow.maxNockedArrows > 1) drawn.Add("Arrows at once", "up to " + bow.maxNockedArrows);
                        view.Groups.Add(drawn); break;
                    case Player.CrossbowWeapon cb: Shot(view, cb.arrowPrefab, cb.boltSpeed, stats);
                        var spanned = new StatGroup("Handling");
                        // The same inverted bar over a range of 0.5 to 4 s, so a 2.25 s span fills
                        // half of it.
                        spanned.Add("Spanning", Seconds(cb.spanDuration), 1f - Mathf.InverseLerp(0.5f, 4f, cb.spanDuration), PixelUI.Navy);
                        if (cb.spanStamina > 0f) spanned.Add("Stamina to span", cb.spanStamina.ToString("0"), cb.spanStamina / MostStamina, PixelUI.Moss);
                        view.Groups.Add(spanned); break;
                    case Firearm gun: Gun(view, gun); break;
                }
                // The note is added for any pickup whose weapon reports IsWeapon as false,
                // whatever its type.
                if (!weapon.IsWeapon) view.Notes.Add("Not made for fighting.");

                view.Deeds.Add(!inHand ? new Deed { Label = "Take in hand", Do = () => inv.DrawSlot(slot, false) }
                                       : new Deed { Label = "Put away", Do = () => inv.PutAway(pickup) });
            }

            // Added for every carried thing, including one that is neither a shield nor a weapon
            // pickup.
            var weight = new StatGroup("Weight");
            weight.Add("Weight", Player.CarryLoad.Kilos(Player.CharacterInventory.KilosOf(held)));
            view.Groups.Add(weight);
            view.Deeds.Add(new Deed { Label = "Drop", Do = () => inv.LetGoCarried(held) });
            return view;
        }

        /// <summary>
        /// A two-handed weapon reads Two hands. A one-handed melee weapon with any grip using both
        /// hands reads Hand and a half. Anything else reads One hand.
        /// </summary>
        private static string Hands(Player.ProceduralWeapon weapon)
        {
            if (!weapon.oneHanded) return "Two hands";
            var melee = weapon as Player.MeleeWeapon;
            if (melee != null)
                for (int i = 0; i < melee.GripCount; i++)
                    if (melee.GripAt(i).bothHands) return "Hand and a half";
            return "One hand";
        }

        private static void Melee(GearView view, Player.MeleeWeapon melee, Player.CharacterStats stats)
        {
            // Damage is the strike's own, through the character's modifier.
            Player.WeaponDamage hitbox = melee.GetComponentInChildren<Player.WeaponDamage>(true);
            float damage = hitbox != null ? hitbox.damage : 0f;
            // The stats' multiplier for the hitbox's damage type, or 1 when either the stats or
            // the hitbox is missing.
            float typeMult = stats != null && hitbox != null ? stats.GetDamageMultiplier(hitbox.damageType) : 1f;
            Player.WeaponGrip grip = melee.GripAt(melee.GripIndex);

            var blows = new StatGroup("Blows");
            if (melee.GripCount > 1) blows.Add("Held", grip.name);
            var done = new List<Player.Strike>();
            // The current grip's attack, alt and close strikes. None and Throw are skipped.
            foreach (Player.Strike strike in new[] { grip.attack, grip.alt, grip.close })
            {
                if (strike == Player.Strike.None || strike == Player.Strike.Throw) continue;
                if (done.Contains(strike)) continue;   // a strike listed twice is one blow, not two
                done.Add(strike);
                // Hook uses hookDamage times the grip's damage. Bash uses bashDamage times the
                // grip's damage, and Butt multiplies that further by buttDamage. Any other strike
                // uses the hitbox damage times PowerOf. For example, a Butt with bash 10, butt 1.5
                // and grip 1.2 gives 18.
                float raw = strike == Player.Strike.Hook ? melee.hookDamage * grip.damage
                    : strike == Player.Strike.Bash || strike == Player.Strike.Butt
                        ? melee.bashDamage * (strike == Player.Strike.Butt ? melee.buttDamage : 1f) * grip.damage
                        : damage * melee.PowerOf(grip, strike);
                // The type multiplier and the edge factor for the strike's damage mix apply to
                // every kind of strike.
                float amount = raw * typeMult * melee.EdgeFactorFor(melee.MixOf(grip, strike));
                blows.Add(BlowName(melee, grip, strike), amount.ToString("0"), amount / MostDamage, PixelUI.Blood);
            }
            if (hitbox != null) blows.Add("Stagger", hitbox.poiseDamage.ToString("0"), hitbox.poiseDamage / MostStagger);
            blows.Add("Against armour", Percent(melee.armorPierce), melee.armorPierce / MostPierce);
            if (melee.spikes > 0f) blows.Add("Spikes", Percent(melee.spikes), melee.spikes);
            if (melee.unblockable) blows.Add("Stopped by", "A parry only");   // not "a guard"
            if (melee.sharpenable && melee.Blade != null)
            {
                string word = Edge.Word(melee.sharpness);
                // Only the first letter of the edge word is raised to upper case.
                blows.Add("Edge", char.ToUpperInvariant(word[0]) + word.Substring(1), melee.sharpness, PixelUI.Navy);
            }
            view.Groups.Add(blows);

            var handling = new StatGroup("Handling");
            float reach = melee.Reach * (stats != null ? stats.ReachMultiplier : 1f);
            // Windup is divided by attack speed, with the divisor held to at least 0.1. For
            // example, a draw of 0.5, a windup of 1.2 and a speed of 1.5 give 0.4 s.
            float swing = melee.DrawTime * grip.windup / (stats != null ? Mathf.Max(0.1f, stats.AttackSpeedMultiplier) : 1f);
            float stamina = melee.staminaCost * (stats != null ? stats.StaminaCostMultiplier : 1f);
            handling.Add("Reach", reach.ToString("0.0") + " m", reach / MostReach, PixelUI.Navy);
            // The bar is full at 0.2 s and empty at 1.2 s.
            handling.Add("Windup", Seconds(swing), 1f - Mathf.InverseLerp(0.2f, 1.2f, swing), PixelUI.Navy);
            handling.Add("Stamina a blow", stamina.ToString("0"), stamina / MostStamina, PixelUI.Moss);
            // comboMax counts the blows after the first, so a comboMax of 2 reads "up to 3".
            if (melee.comboMax > 0) handling.Add("Blows in a row", "up to " + (melee.comboMax + 1));
            if (melee.throwable) handling.Add("Thrown", "x" + melee.throwDamageMultiplier.ToString("0.#"));
            view.Groups.Add(handling);
            WearGroup(view, melee);
            Combos(view, melee);

            // The grips list appears only for weapons with two or more grips.
            if (melee.GripCount < 2) return;
            var ways = new StatGroup("Grips");
            for (int i = 0; i < melee.GripCount; i++)
            {
                Player.WeaponGrip g = melee.GripAt(i);
                var words = new List<string>();
                foreach (Player.Strike strike in new[] { g.attack, g.alt })
                {
                    if (strike == Player.Strike.None || strike == Player.Strike.Throw) continue;
                    words.Add(Core.Loc.T(BlowName(melee, g, strike)).ToLowerInvariant());
                }
                // The damage factor is appended only when it differs from 1 by more than 0.01. For
                // example, 1.25 gives "  x1.25".
                string how = string.Join(", ", words) +
                    (Mathf.Abs(g.damage - 1f) > 0.01f ? "  x" + g.damage.ToString("0.0#") : "");
                // The grip in use gets the good tone; the others are neutral.
                ways.Add(g.name, how, -1f, null, i == melee.GripIndex ? 1 : 0);
            }
            view.Groups.Add(ways);
        }

        /// <summary>The combo chains the weapon can run, one line each.</summary>
        private static void Combos(GearView view, Player.MeleeWeapon melee)
        {
            // Nothing is listed without a combo list, or when comboMax allows no follow-up blows.
            if (melee.combos == null || melee.comboMax <= 0) return;
            foreach (Player.ComboRecipe chain in melee.combos)
            {
                // Chains that fail Usable, or that are longer than comboMax + 1 blows, are left
                // out.
                if (!Player.MeleeWeapon.Usable(chain) || chain.steps.Length > melee.comboMax + 1) continue;
                var words = new List<string>();
                // Tracks the grip in force while the chain is read. A step grip below zero means
                // "keep the current one".
                int particular = melee.GripIndex;
                foreach (Player.ComboStep step in chain.steps)
                {
                    Player.WeaponGrip g = melee.GripAt(step.grip >= 0 ? step.grip : particular);
                    string word = step.strike == Player.Strike.None ? Core.Loc.T("any blow") :
                        Core.Loc.T(step.strike == Player.Strike.Bash ? "Shove" : BlowName(melee, g, step.strike)).ToLowerInvariant();
                    if (step.side != Player.ComboSide.Any)
                        word += " " + Core.Loc.T(step.side == Player.ComboSide.Left ? "from the left" :
                            step.side == Player.ComboSide.Right ? "from the right" : "from above");
                    // The grip's name is added only when the step switches grip and the name
                    // differs from the blow word. The switch is then remembered, so later steps in
                    // that grip don't repeat the name.
                    if (step.grip >= 0 && step.grip != particular && melee.GripCount > 1)
                    {
                        if (g.name != BlowName(melee, g, step.strike)) word += " (" + Core.Loc.T(g.name).ToLowerInvariant() + ")";
                        particular = step.grip;
                    }
                    words.Add(word);
                }
                view.Combos.Add(Core.Loc.T(chain.name) + ": " + string.Join(", ", words) + " - " + Core.Loc.T(Effect(chain.bonus)) + ".");
            }
        }

        /// <summary>
        /// Every bonus not listed here reads as tearing the weapon away.
        /// </summary>
        private static string Effect(Player.ComboBonus bonus)
        {
            switch (bonus)
            {
                case Player.ComboBonus.Damage: return "lands harder";
                case Player.ComboBonus.Bleed: return "bleeds more";
                case Player.ComboBonus.ArmorPierce: return "goes through armour";
                case Player.ComboBonus.Stagger: return "knocks them off balance";
                case Player.ComboBonus.Knockdown: return "puts them on the ground";
                case Player.ComboBonus.GuardBreak: return "knocks the guard aside";
                default: return "can tear the weapon away";
            }
        }

        /// <summary>
        /// Without a wear record, condition counts as whole (100%). Wood falls back to the usual
        /// value for the weapon's type and edge.
        /// </summary>
        private static void WearGroup(GearView view, Player.MeleeWeapon melee)
        {
            Player.WeaponWear wear = Player.WeaponWear.Seen(melee);
            bool hafted = Player.HaftMap.Hafted(melee.Icon);
            float whole = wear != null ? wear.Whole : 1f;
            var group = new StatGroup("Wear");
            if (wear != null && wear.Broken) group.Add("Condition", "Broken", 0f, PixelUI.Blood);
            else group.Add("Condition", Percent(whole), whole, whole > 0.5f ? PixelUI.Moss : PixelUI.Blood);
            if (hafted) group.Add("Wood", (wear != null ? wear.wood : Player.Breakage.Usual(melee.weaponType, melee.AxeEdge)).ToString());
            if (wear != null && wear.Notches.Count > 0) group.Add("Notches", wear.Notches.Count.ToString());
            if (wear != null && wear.Chips > 0) group.Add("Chips", wear.Chips.ToString());
            view.Groups.Add(group);
        }

        /// <summary>
        /// Bash, Butt and Hook have fixed names. Any other strike is named by its damage mix, where
        /// blunt must strictly beat both cut and stab. A thrust then reads Jab or Thrust; a swing
        /// reads Blow, Thrust if stab beats cut, and Cut otherwise, ties included.
        /// </summary>
        private static string BlowName(Player.MeleeWeapon melee, Player.WeaponGrip grip, Player.Strike strike)
        {
            if (strike == Player.Strike.Bash) return "Bash";
            if (strike == Player.Strike.Butt) return "Butt";
            if (strike == Player.Strike.Hook) return "Hook";
            Player.DamageMix mix = melee.MixOf(grip, strike);
            bool blunt = mix.blunt > mix.cut && mix.blunt > mix.stab;
            return strike == Player.Strike.Thrust ? (blunt ? "Jab" : "Thrust")
                                                  : (blunt ? "Blow" : (mix.stab > mix.cut ? "Thrust" : "Cut"));
        }

        private static void Shot(GearView view, Player.Arrow arrow, float speed, Player.CharacterStats stats)
        {
            Player.WeaponDamage hit = arrow != null ? arrow.GetComponentInChildren<Player.WeaponDamage>(true) : null;
            var group = new StatGroup("Shot");
            if (hit != null)
            {
                // Damage scales with launch speed over the arrow's full-damage speed, with the
                // divisor held to at least 1. For example, 40 / 50 = 0.8, so a hit of 50 shows as
                // 40.
                float falloff = speed / Mathf.Max(1f, arrow.fullDamageSpeed);
                float damage = hit.damage * falloff * (stats != null ? stats.GetDamageMultiplier(hit.damageType) : 1f);
                group.Add("Damage", damage.ToString("0"), damage / MostDamage, PixelUI.Blood);
                group.Add("Stagger", (hit.poiseDamage * falloff).ToString("0"), hit.poiseDamage * falloff / MostStagger);
                group.Add("Against armour", Percent(arrow.Mix.pierce), arrow.Mix.pierce / MostPierce);
            }
            else
            {
                // This line stands in when there is no arrow, or the arrow has no damage
                // component.
                group.Add("Loaded with", "nothing");
            }
            view.Groups.Add(group);
        }

        private static void Gun(GearView view, Firearm gun)
        {
            var shot = new StatGroup("Shot");
            shot.Add("Damage", gun.damage.ToString("0"), gun.damage / MostDamage, PixelUI.Blood);
            shot.Add("Stagger", gun.poiseDamage.ToString("0"), gun.poiseDamage / MostStagger);
            shot.Add("Against armour", Percent(gun.armourPierce), gun.armourPierce / MostPierce);
            if (gun.muzzleLoader) shot.Add("Spread", "±" + gun.spreadDegrees.ToString("0.#") + "°");
            view.Groups.Add(shot);
            // The total load time is computed from the gun's loading kind and its reload speed.
            float load = ReloadMath.Total(new ReloadMath.Ammo { Muzzle = gun.muzzleLoader, BoltAction = gun.boltAction }, gun.reloadSpeed);
            var handling = new StatGroup("Handling");
            if (gun.muzzleLoader)
            {
                // Muzzle loaders use a 5-40 s scale for the bar; other guns use 1-5 s.
                handling.Add("Time to load", Seconds(load), 1f - Mathf.InverseLerp(5f, 40f, load), PixelUI.Navy);
                handling.Add("Fuse", gun.fuse.x.ToString("0.0#") + "-" + gun.fuse.y.ToString("0.0#") + " s");
            }
            else
            {
                handling.Add("Reload", Seconds(load), 1f - Mathf.InverseLerp(1f, 5f, load), PixelUI.Navy);
                handling.Add("Magazine", gun.magazineSize.ToString());
                handling.Add("Rounds a minute", gun.roundsPerMinute.ToString("0"));
            }
            view.Groups.Add(handling);
        }

        private static void Guard(GearView view, Player.Shield shield)
        {
            view.Icon = PixelUI.Pixels(shield.front != null ? shield.front : (shield.Look != null ? shield.Look.sprite : null));
            var group = new StatGroup("Guard");
            // Health over toughness, with the divisor held to at least 1. For example, 30 / 60 =
            // 0.5, which is not above 0.5 and so is drawn in Blood.
            float rate = shield.Health / Mathf.Max(1f, shield.toughness);
            if (shield.WornThrough) { view.Badges.Add("Broken"); group.Add("Toughness", "Broken", 0f, PixelUI.Blood); }
            else group.Add("Toughness", Mathf.CeilToInt(shield.Health) + " / " + Mathf.CeilToInt(shield.toughness), rate, rate > 0.5f ? PixelUI.Moss : PixelUI.Blood);
            group.Add("Jars the arm", Percent(shield.jar), shield.jar);
            if (shield.canParry) group.Add("Covers the arm", Percent(shield.frontStop), shield.frontStop, PixelUI.Woad);
            view.Groups.Add(group);
            // The note depends only on canParry.
            view.Notes.Add(shield.canParry
                ? "Small enough to parry with. Otherwise it only covers the arm, like armour."
                : "Held up as a wall: it blocks, but is too big to parry with.");
        }

        /// <summary>
        /// Rounds to the nearest whole percent, so 0.456 shows as 46%.
        /// </summary>
        private static string Percent(float v) { return Mathf.RoundToInt(v * 100f) + "%"; }
        private static string Seconds(float s) { return s.ToString("0.00") + " s"; }
        private static string Kilos(float kilos) { return kilos.ToString("0.0") + " kg"; }
    }
}
