/*
 * Links the journal's inventory chapter to the live game. JournalGame looks up the player and its
 * inventory fresh on each access, turns sprites into pixel paint, and turns enum names, effects
 * and keys into labels. GameInventory fills the chapter's actions with inventory calls, and on
 * each Gather rebuilds the item rows, ghost rows, quiver cards, purse and carried weight. Chapter
 * row i matches inventory selection i+2 in both directions, and ghost rows come after the real
 * ones so that those indices stay the same.
 */
using System.Collections.Generic;
using System.Text;
using Core;
using static Core.Enums;
using Games;
using Net.Items;
using UnityEngine;
using PlayerMovement = global::Player.PlayerMovement;
using Inventory      = global::Player.CharacterInventory;

namespace UI.Pixel
{
    // What the journal reads from the running game and puts into its rooms.
    internal static class JournalGame
    {
        /// <summary>
        /// Runs Find on every access, so a player that appears or goes away shows at once.
        /// </summary>
        public static PlayerMovement Player { get { return PlayerMovement.Find(); } }
        public static Inventory Inventory
        {
            get
            {
                var player = Player;
                var found = player != null ? player.GetComponentInChildren<Inventory>() : null;
                // Falls back to Inventory.Instance when there is no player or no inventory under
                // it. The comparison uses Unity's != operator, so a destroyed component counts as
                // missing, which ?? would not do.
                return found != null ? found : Inventory.Instance;
            }
        }
        public static PixelPaint Picture(Component thing)
        {
            if (thing == null) return null;
            // Passing true includes inactive children in the search.
            var renderer = thing.GetComponentInChildren<SpriteRenderer>(true);
            return renderer != null ? PixelUI.Pixels(renderer.sprite) : null;
        }
        /// <summary>
        /// Makes a new paint exactly the size of the piece and has Piece draw it at the origin.
        /// </summary>
        public static PixelPaint Kit(RectInt piece) { var p = new PixelPaint(piece.width, piece.height); p.Piece(piece, 0, 0); return p; }

        // Item type names carry no spaces, labels should: "ReputationIncrease" -> "Reputation increase".
        public static string Words(string camel)
        {
            var b = new StringBuilder();
            // Every capital after the first character gets a space and is lowercased, so "HP"
            // becomes "H p". An empty string comes back empty.
            for (int i = 0; i < camel.Length; i++)
            {
                char c = camel[i];
                if (i > 0 && char.IsUpper(c)) b.Append(' ').Append(char.ToLowerInvariant(c));
                else b.Append(c);
            }
            return b.ToString();
        }

        // An effect as the journal shows it: the word for what it does to you, the amount, and whether
        // that amount is a good one to have - for the harmful ones, more is worse.
        public static StatView Said(global::Player.Effect effect)
        {
            string name = Words(effect.type.ToString());
            // Positive values get a "+"; negatives keep their own minus, and zero shows as "0".
            string value = (effect.value > 0 ? "+" : "") + effect.value.ToString("0.#");
            // Sign marks whether the amount is good to have, not the sign of the number itself.
            int sign = effect.value > 0 ? 1 : effect.value < 0 ? -1 : 0;
            switch (effect.type)
            {
                // For these types the sign flips, so Poison at +5 gets sign -1.
                case EffectType.HealthRegenRate:
                case EffectType.InstantDamage:
                case EffectType.Poison: case EffectType.Blindness: case EffectType.Slowness:
                case EffectType.Fire: case EffectType.Wet: case EffectType.Sick: case EffectType.Cancer:
                case EffectType.ModryJezko: case EffectType.StaminaCostMultiplier:
                    sign = -sign; break;
                // Some spell their value differently: a bandage's up to one is a share, shown in percent.
                case EffectType.Bandage: name = "Binds a wound"; value = effect.value <= 1 ? Mathf.RoundToInt(effect.value * 100) + "%" : effect.value.ToString("0.#"); sign = 1; break;
                // Rush shows no amount, only its name.
                case EffectType.Rush:    name = "Goes to the head"; value = ""; sign = 1; break;
                // The count is at least 1 and rounded, so 0.4 gives 1 and 3.6 gives 4.
                case EffectType.Stitch:  name = "Sews wounds, sets bones"; value = Loc.F("about {0} wounds", Mathf.Max(1f, effect.value).ToString("0")); sign = 1; break;
            }
            // A positive duration appends the seconds to the value through the "{0} for {1} s"
            // pattern, for example "+2" over 10 s.
            string duration = effect.duration > 0 ? Loc.F("{0} for {1} s", value, effect.duration.ToString("0.#")) : value;
            return new StatView { Name = name, Value = duration, Sign = sign };
        }

        // A key's short name: the common ones spelled out, the bare key name otherwise.
        public static string KeyName(KeyCode key)
        {
            string n = key.ToString();
            switch (key)
            {
                // The named cases run before the prefix checks, which is why Mouse0 to Mouse2 get
                // their button names.
                case KeyCode.None:  return "-";
                case KeyCode.Mouse0: return "LMB"; case KeyCode.Mouse1: return "RMB"; case KeyCode.Mouse2: return "MMB";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                case KeyCode.Escape: return "Esc"; case KeyCode.Return: return "Enter";
                case KeyCode.UpArrow: return "Up"; case KeyCode.DownArrow: return "Down";
                case KeyCode.LeftArrow: return "Left"; case KeyCode.RightArrow: return "Right";
            }
            // Alpha1 gives "1", Keypad5 gives "Num 5", and any other mouse key such as Mouse3
            // gives "M3".
            if (n.StartsWith("Alpha")) return n.Substring(5);
            if (n.StartsWith("Keypad")) return "Num " + n.Substring(6);
            if (n.StartsWith("Mouse")) return "M" + n.Substring(5);
            return n;
        }
    }

    // Your things, from the real inventory: each row with what it can do, what it weighs and what
    // it's worth, the quivers in the slots, the purse and the carried load.
    sealed class GameInventory : InventoryChapter
    {
        /// <summary>
        /// Holds the name of the item being looked at, so that Gather can close the look when that
        /// item leaves the chosen row.
        /// </summary>
        string _looked;   // the thing the look belongs to - gone with it
        /// <summary>
        /// Reused on every Gather; GhostRows fills it with item and count pairs.
        /// </summary>
        readonly List<KeyValuePair<global::Player.StackKey, uint>> _ghosts = new List<KeyValuePair<global::Player.StackKey, uint>>();

        public GameInventory()
        {
            // Selects inventory index i+2, and prefetches the item's text only for a row that
            // exists.
            Choose = i => { var inv = JournalGame.Inventory; inv?.Select(i + 2);
                if (inv != null && i >= 0 && i < inv.ItemsCount()) ItemsClient.Prefetch(inv.KeyAt(i)); };
            Use = () => JournalGame.Inventory?.UseSelected();
            Drop = () => JournalGame.Inventory?.DropItem(1, true);
            Give = () => GiveNet.GiveSelected(JournalGame.Inventory);
            CanGive = () => GiveNet.CanGive(JournalGame.Inventory);
            GiveLabel = () => GiveNet.Label(JournalGame.Inventory);
            Move = (from, before) => JournalGame.Inventory?.MoveRow(from, before);
            Fill = (slot, row) => JournalGame.Inventory?.FillQuiver(slot, row);
            // Acts only when the slot holds a weapon pickup whose weapon is a quiver.
            First = (slot, kind) => { if (JournalGame.Inventory?.InSlot(slot) is global::Player.WeaponPickup w && w.Weapon is global::Player.Quiver q) q.First(kind); };
        }

        public override void Gather()
        {
            Items.Clear();
            var inv = JournalGame.Inventory;
            // With no inventory, Gather returns before the quivers, purse and carried load are
            // reset, so those keep their last values.
            if (inv == null) return;
            for (int i = 0; i < inv.ItemsCount(); i++)
            {
                var data = inv.ItemAt(i);
                // Text from the items client takes precedence. If it exists, its Body is used even
                // when empty, and the item data's own description is ignored.
                var written = ItemsClient.Known(inv.KeyAt(i));
                var item = new ItemView
                {
                    Name = string.IsNullOrEmpty(written?.Title) ? data.ItemName : written.Title,
                    Kind = JournalGame.Words(data.ItemType.ToString()),
                    Description = written == null ? data.ItemDescription : written.Body ?? "",
                    Icon = PixelUI.Pixels(data.ItemSprite),
                    Count = (int)inv.ShownAt(i),
                    Dimmed = inv.DimmedAt(i),
                    Group = data.ItemType == ItemType.Consumable ? 1 : data.ItemType == ItemType.Quest || data.ItemType == ItemType.Key ? 2 : 3,
                };
                if (data.Effects != null && data.Effects.Length > 0)
                {
                    var what = new StatGroup("Effects");
                    foreach (var effect in data.Effects) what.Stats.Add(JournalGame.Said(effect));
                    item.Groups.Add(what);
                }
                float kilos = Inventory.KilosOf(data);
                var weight = new StatGroup("Weight");
                // A stack of 4 at 0.5 kg shows "Each" 0.5 and "All of them" 2; a single item shows
                // only "Weight".
                weight.Add(item.Count > 1 ? "Each" : "Weight", global::Player.CarryLoad.Kilos(kilos));
                if (item.Count > 1) weight.Add("All of them", global::Player.CarryLoad.Kilos(kilos * item.Count));
                item.Groups.Add(weight);
                // Items with no price get no Worth group.
                if (data.Price > 0)
                {
                    var worth = new StatGroup("Worth");
                    worth.Add(item.Count > 1 ? "Each" : "Worth", Money.Short(data.Price));
                    if (item.Count > 1) worth.Add("All of them", Money.Short(data.Price * item.Count));
                    item.Groups.Add(worth);
                }
                RP.Camp.FoodCard.Dress(item, inv.KeyAt(i));
                Items.Add(item);
            }
            // Ghost rows go after every real row, so the row indices of real items still match the
            // inventory's.
            inv.GhostRows(_ghosts);
            foreach (var gone in _ghosts)
            {
                var data = gone.Key.Item;
                Items.Add(new ItemView { Name = data.ItemName, Kind = JournalGame.Words(data.ItemType.ToString()),
                    Description = data.ItemDescription, Icon = PixelUI.Pixels(data.ItemSprite), Count = (int)gone.Value,
                    Ghost = true, Group = data.ItemType == ItemType.Consumable ? 1 : data.ItemType == ItemType.Quest || data.ItemType == ItemType.Key ? 2 : 3 });
            }

            Quivers.Clear();
            // Only slots 0 to 4 are checked for quivers.
            for (int slot = 0; slot < 5; slot++)
            {
                var pickup = inv.InSlot(slot) as global::Player.WeaponPickup;
                if (pickup?.Weapon is global::Player.Quiver quiver)
                {
                    // Without a pickup icon, the card uses the quiver's own icon turned -45
                    // degrees.
                    var card = new QuiverView
                    {
                        Slot = slot, Name = global::Player.Outfit.Named(pickup),
                        Icon = PixelUI.Pixels(pickup.icon != null ? pickup.icon : quiver.Icon),
                        Turn = pickup.icon != null ? 0f : -45f,
                        Count = quiver.Count, Capacity = quiver.capacity,
                    };
                    // Loads with no item are left off the card.
                    foreach (var kind in quiver.Loads)
                        if (kind.Item != null) card.Kinds.Add(new KindView { Name = kind.Item.ItemName, Icon = PixelUI.Pixels(kind.Item.ItemSprite), Count = kind.Count });
                    Quivers.Add(card);
                }
            }

            int cash = Money.Total(inv);
            // No purse line is shown when the total cash is zero or less.
            Purse = cash > 0 ? Money.Short(cash) : null;
            inv.RefreshArms();
            Carried = inv.CarriedKg;

            // A selection below 2 gives a negative Chosen, which means no row is chosen.
            Chosen = inv.SelectedIndex - 2;
            string at = Looking && Chosen >= 0 && Chosen < Items.Count ? Items[Chosen].Name : null;
            // The look closes when the chosen row's name differs from the remembered one. On the
            // first Gather of a look, _looked is null, so it simply takes the current name.
            if (Looking && _looked != null && at != _looked) Looking = false;   // the thing it was about is gone
            _looked = Looking ? at : null;
        }
    }
}
