/*
 * An asset holding one item's data: its name, description, sprites, type, stack rules, price,
 * weight, sounds, die faces and effects, all exposed through read-only properties. DefineRuntime
 * overwrites most of these fields when an item's data is made at runtime instead of authored,
 * clamping the numbers it is given. DropSet turns the chosen drop sound into the name of a
 * registered clip set, working out Auto from the worn armour's material or the item's type.
 */
using static Core.Enums;
using UnityEngine;

namespace Player
{
    [CreateAssetMenu(fileName = "PlayerItem", menuName = "ItemData")]
    public class ItemData : ScriptableObject
    {
        /// <summary>
        /// DropSet builds the clip-set name from the member's own name, so renaming a member
        /// changes which set is looked up; Auto and Silent are never turned into names.
        /// </summary>
        public enum DropSound
        {
            Auto, Silent,
            Cloth, Soft, Leather, Paper, Wood, Metal, Mail, Glass, Coins, Keys, Dice, Stone,
        }

        [Header("Data")]
        [SerializeField] private string itemName;
        [SerializeField] [TextArea] private string itemDescription;
        [SerializeField] [Tooltip("null will not show item")]
        private Sprite itemSprite;
        [SerializeField] [Tooltip("How it looks lying in the world, drawn at the world's own pixel size. Empty: the item picture, scaled by Sprite Scale.")]
        private Sprite groundSprite;
        [SerializeField] private ItemType itemType;
        [SerializeField]
        private bool stackable = true;
        [SerializeField]
        private uint stackSize = 64;

        [Tooltip("What it is worth, in denars - four to the groschen, a hundred to the florin. A coin's is its face value. Set in the Dialogue Studio.")]
        [SerializeField] [Min(0)] private int price;
        [Tooltip("What it weighs, in kilos. Set in the Dialogue Studio.")]
        [SerializeField] [Min(0)] private float weight;
        /// <summary>
        /// Auto is the enum's first member, so an asset that never set this field picks its sound
        /// by what the item is.
        /// </summary>
        [Tooltip("What it sounds like set down or let fall. Auto goes by what it is: armour by what it is made of, keys jangle, dice rattle, anything else lands soft. Set in the Dialogue Studio.")]
        [SerializeField] private DropSound dropSound;

        [Tooltip("A die's chance of each face, one to six, set in the Dialogue Studio. Empty: as Games/Die.cs has it.")]
        [SerializeField] private float[] faceChances;

        [Tooltip("Something drunk off (a consumable that lands as glass): what it sounds like taken, once, in place of the sips. Empty: sips.")]
        [SerializeField] private AudioClip useSound;
        [Tooltip("Seconds it takes to take, with sound hands. 0: as any phial.")]
        [SerializeField] [Min(0f)] private float useTime;

        [HeaderAttribute("Additional Stats")]
        [SerializeField] private Effect[] effects;
        [SerializeField]
        private float spriteScale = 1;
        [SerializeField]
        private float useCooldown = 10;
        [SerializeField] [Tooltip("Cool glowy effect")]
        private bool isLegendary = false;
        [SerializeField] [Tooltip("Is this item infinitely reusable")]
        private bool isInfinite = false;

        // A derived data's own strings, lines, art, grade and all: the look and the sound
        // are the ARCHETYPE's, the name and the account are the player's own.
        public void DefineRuntime(string nameEn, string descriptionEn,
            Sprite sprite, Sprite ground, ItemType type, bool isStackable, uint size,
            int worth, float kilos, DropSound drop,
            float cooldown, Effect[] itemEffects, float scale = 1f) {
            // Null strings are stored as empty strings.
            itemName = nameEn ?? "";
            itemDescription = descriptionEn ?? "";
            itemSprite = sprite;
            groundSprite = ground;
            itemType = type;
            stackable = isStackable;
            // A stack size of 0 becomes 1, so a stack always holds at least one.
            stackSize = size == 0 ? 1u : size;
            // Negative worth and weight are clamped to zero, matching the Min limits the inspector
            // enforces.
            price = Mathf.Max(0, worth);
            weight = Mathf.Max(0f, kilos);
            dropSound = drop;
            // The cooldown is stored as given, with no clamping.
            useCooldown = cooldown;
            // A null effects array becomes an empty one, so Effects is not null after this call.
            effects = itemEffects ?? new Effect[0];
            // A scale of zero or below falls back to 1.
            spriteScale = scale <= 0 ? 1f : scale;
            // Face chances are cleared to empty, which the tooltip reads as the default die. Use
            // sound, use time and the legendary and infinite flags are not touched and keep their
            // earlier values.
            faceChances = new float[0];
        }

        public Effect[] Effects => effects;
        public bool Stackable => stackable;
        public uint StackSize => stackSize;
        public string ItemName => itemName;
        public string ItemDescription => itemDescription;
        public Sprite ItemSprite => itemSprite;
        // The world's own size when it has one, the picture scaled when it does not.
        public Sprite GroundSprite => groundSprite != null ? groundSprite : itemSprite;
        /// <summary>
        /// GroundSprite falls back silently to the item picture, so this is the only way to tell
        /// whether a world sprite was set.
        /// </summary>
        public bool HasGroundSprite => groundSprite != null;
        public ItemType ItemType => itemType;
        public bool IsLegendary => isLegendary;
        public float SpriteScale => spriteScale;

        public bool IsInfinite => isInfinite;

        public float UseCooldown => useCooldown;

        // What the drink sounds like taken.
        public AudioClip UseSound => useSound;
        public float UseTime => useTime;

        public int Price => price;
        public float Weight => weight;
        public DropSound Dropped => dropSound;
        public float[] FaceChances => faceChances;

        // The clip set a dropped item plays, by its registered name - "" when the item is
        // silent. Auto goes by what the thing is: worn armour by what it is made of,
        // anything else by its type.
        public string DropSet(ArmorPiece worn = null) {
            // Worked examples: Auto with worn Plate becomes Metal and gives "World/Drop/Metal".
            // Auto with no armour on a Key gives "World/Drop/Keys". Silent gives "".
            var style = dropSound;
            if (style == DropSound.Auto) {
                // Worn armour takes precedence over the item type. Any material other than Plate,
                // Mail or Leather lands as Cloth.
                if (worn != null)
                    style = worn.material switch {
                        ArmorPiece.Kind.Plate => DropSound.Metal,
                        ArmorPiece.Kind.Mail => DropSound.Mail,
                        ArmorPiece.Kind.Leather => DropSound.Leather,
                        _ => DropSound.Cloth,
                    };
                else
                    style = itemType switch {
                        ItemType.Weapon => DropSound.Metal,
                        ItemType.Armor => DropSound.Metal,
                        ItemType.Key => DropSound.Keys,
                        ItemType.Dice => DropSound.Dice,
                        _ => DropSound.Soft,
                    };
            }
            return style == DropSound.Silent ? "" : "World/Drop/" + style;
        }
    }
}
