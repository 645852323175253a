/*
 * Keeps one character's carried goods: item rows keyed by StackKey, five weapon slots, the main
 * and off hand, and the shield on the arm. Row changes pass through Put, which keeps order,
 * totals, weight and selection in step; slot and hand changes pass through Assign, ClearSlot,
 * Equip and the stow helpers. Hand actions run as one coroutine at a time in _handsRoutine,
 * started by StartHands, and most entry points refuse while it runs. On a client, keys become
 * requests to the world process, whose answers arrive through ApplyRow, ApplyRows and
 * ApplyLoadout; saving writes rows, slots, keys and hands as JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Core;
using static Core.Enums;
using Interaction;
using JetBrains.Annotations;
using MyBox;
using Newtonsoft.Json.Linq;
using RP.Items;
using RP.Camp;
using RP.Sharpening;
using Saving;
using Net.Items;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using UI;
using UnityEngine;

namespace Player
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// The player's backpack for items and other stuff, together with the weapon slots, the
    /// hands and the carried weights.
    /// </summary>
    public class CharacterInventory : MonoBehaviour, ISaved
    {
        /// <summary>
        /// Five weapon slots: indices 0 and 1 on the back, 2 at the side, 3 and 4 on the belt, as
        /// SlotSize and the WeaponSlot enum lay them out. Loops below use the literal 5 for the
        /// same count.
        /// </summary>
        public const int WeaponSlotCount = 5;

        /// <summary>
        /// Running bag weight, changed row by row through Weigh from Put and rebuilt whole by
        /// Reweigh after a load has filled the rows directly.
        /// </summary>
        private BagWeight _bagKg;

        /// <summary>
        /// Kilograms in the pack.
        /// </summary>
        public float BagKg => _currentItems.Count == 0 ? 0f : _bagKg.Kg;

        /// <summary>
        /// Kilograms on the body - weapons and shield, drawn or not, as last measured by
        /// <see cref="RefreshArms"/>.
        /// </summary>
        public float ArmsKg { get; private set; }

        /// <summary>
        /// Stamp of the loadout last measured by RefreshArms; _armsWeighed tells whether any
        /// measurement happened, so the first call measures even when the stamp happens to equal
        /// the field's starting zero.
        /// </summary>
        private ulong _armsStamp;
        private bool _armsWeighed;

        /// <summary>
        /// What carrying the bag and what is held amounts to.
        /// </summary>
        public float CarriedKg => BagKg + ArmsKg;

        /// <summary>
        /// The bag's KilosOf, over an item instead of a pickup.
        /// </summary>
        public static float KilosOf(ItemData item) =>
            item == null ? 0f : CarryWeights.Item(item.Weight, item.ItemType);

        /// <summary>
        /// Hands one row's change to the bag weight: the item's per-piece kilos, its old and new
        /// count, and the number of rows after the change, since Put calls this only once the
        /// dictionary is updated.
        /// </summary>
        private void Weigh(StackKey key, uint was, uint now) => _bagKg.Row(KilosOf(key.Item), was, now, _currentItems.Count);

        /// <summary>
        /// Rebuilds the weight from nothing by summing count times per-piece kilos over every row,
        /// in double precision, then handing the sum to Set. For example 3 pieces at 0.5 kg and 1
        /// at 2 kg give 3.5. Load uses it because it writes rows without Put.
        /// </summary>
        private void Reweigh()
        {
            var grams = 0d;
            foreach (var pair in _currentItems) grams += (double)pair.Value * KilosOf(pair.Key.Item);
            _bagKg.Set(grams);
        }

        /// <summary>
        /// Measures the body again when the loadout changed, and comes back true only when the
        /// weight moved.
        /// </summary>
        public bool RefreshArms()
        {
            // An unchanged stamp means no slot, key, hand, arm shield or sheath state moved since
            // the last measurement, so the stored ArmsKg stands and false is returned without
            // weighing anything.
            var stamp = LoadoutStamp();
            if (_armsWeighed && stamp == _armsStamp) return false;

            _armsWeighed = true;
            _armsStamp = stamp;
            var kg = 0f;
            // Sums all eight loadout places: the five slots, then the loose main weapon, the loose
            // off-hand weapon and the arm shield, each counted at places 5 to 7 only when it sits
            // in no slot, so nothing is weighed twice.
            for (var p = 0; p < 8; p++) kg += KilosOf(AtPlace(p));

            // Approximately keeps float rounding between two equal loadouts from being reported as
            // a change.
            var changed = !Mathf.Approximately(kg, ArmsKg);
            ArmsKg = kg;
            return changed;
        }

        /// <summary>
        /// What a weapon or shield weighs. Anything without a weapon of its own counts as a
        /// medium one-handed weapon.
        /// </summary>
        public static float KilosOf(Component thing)
        {
            // A missing thing weighs nothing, which also lets the loop in RefreshArms pass empty
            // places straight in.
            if (thing == null) return 0f;

            // The name looked up in the weight table is the saved thing id with its "thing/"
            // prefix removed, or, for a thing without such an id, its scene object name cut down
            // by Bare.
            var id = Saving.Content.ThingId(thing.gameObject);
            var name = id != null && id.StartsWith("thing/", StringComparison.Ordinal)
                ? id.Substring("thing/".Length)
                : Bare(thing.gameObject.name);
            // Shields are weighed by name alone, without any weapon data.
            if (thing is Shield) return CarryWeights.Shield(name);

            // A weapon pickup names its weapon directly; any other component is searched for one
            // among its children, inactive ones included, before falling back to a medium
            // one-handed weapon.
            ProceduralWeapon weapon = thing is WeaponPickup pickup
                ? pickup.Weapon
                : thing.GetComponentInChildren<ProceduralWeapon>(true);
            return weapon != null
                ? CarryWeights.Weapon(name, weapon.weaponType, weapon.size, weapon.oneHanded)
                : CarryWeights.Weapon(name, WeaponType.None, WeaponSize.Medium, true);
        }

        /// <summary>
        /// Cuts a scene name at its first parenthesis and trims it, so "Sword (Clone)" becomes
        /// "Sword"; a name that starts with a parenthesis is only trimmed, since the cut needs the
        /// index above zero.
        /// </summary>
        private static string Bare(string name)
        {
            var paren = name.IndexOf('(');
            return (paren > 0 ? name.Substring(0, paren) : name).Trim();
        }
        /// <summary>
        /// Every equipped weapon is parented here; Ours and PruneSlots treat a weapon whose parent
        /// is anything else as no longer carried, and Awake disables the component when this is
        /// left empty.
        /// </summary>
        [Header("References")]
        [Tooltip("Transform the weapon is parented to - the shoulder it orbits.")]
        [SerializeField] private Transform weaponHolder;

        /// <summary>
        /// Also the target BeginItemDrag reaches for, and where PickUpItemRoutine carries any item
        /// that is not worn armor.
        /// </summary>
        [Tooltip("Transform other items will be dragged to before being destroyed and added to inventory.")]
        [SerializeField] private Transform centerHolder;

        /// <summary>
        /// DropSlot refuses a physical drop while this is unset.
        /// </summary>
        [Tooltip("Empty Prefab with ItemPickup, used to spawn dropped inventory items.")]
        [SerializeField] private GameObject itemPickupPrefab;

        /// <summary>
        /// Added in Start only when NetBody.KitAllowed lets this body have its kit; entries with no
        /// item are skipped.
        /// </summary>
        [Tooltip("Carried from the start - bandages, food, whatever it should set out with.")]
        [SerializeField] private StartingItem[] startingItems;

        /// <summary>
        /// Handed out through Games.Money.Give in Start when above zero and the kit is allowed.
        /// </summary>
        [Tooltip("Coin carried from the start, in denars - four to the groschen, a hundred to the florin - as the fewest coins.")]
        [SerializeField, Min(0)] private int startingMoney;

        /// <summary>
        /// Somebody hands back the gear this body was dressed in - loose weapons under the
        /// holder are removed and the starting weapons are not spawned in <see cref="Start"/>.
        /// </summary>
        [NonSerialized] public bool KeptGearComing;

        /// <summary>
        /// Each starting prefab is checked against its slot's size in OnValidate and again in
        /// SpawnStartingWeapons, which leaves out one that does not fit or whose slot is already
        /// taken.
        /// </summary>
        [Header("Starting Weapons")]
        [Tooltip("Large or medium - a weapon or shield prefab.")]
        [SerializeField] private GameObject backLeft;

        [Tooltip("Large or medium.")]
        [SerializeField] private GameObject backRight;

        [Tooltip("Medium or small.")]
        [SerializeField] private GameObject side;

        [Tooltip("Small.")]
        [SerializeField] private GameObject beltLeft;

        [Tooltip("Small.")]
        [SerializeField] private GameObject beltRight;

        /// <summary>
        /// Applied by StartOut once SpawnStartingWeapons has filled the slots; it moves the weapon
        /// into the hand without playing a draw.
        /// </summary>
        [Tooltip("Which of them starts in the hand - put away, drawn on the first attack.")]
        [SerializeField] private WeaponSlot startInHand = WeaponSlot.None;

        /// <summary>
        /// A shield here goes on the arm unless the main weapon is two-handed; a weapon must be
        /// one-handed beside a one-handed main weapon, or StartOut warns and leaves it in its slot.
        /// </summary>
        [Tooltip("Which starts in the off hand - a one-handed weapon, or a shield on the arm.")]
        [SerializeField] private WeaponSlot startInOffHand = WeaponSlot.None;

        /// <summary>
        /// Found in the parents by Awake when left empty; most hand and slot actions do nothing
        /// without it.
        /// </summary>
        [Tooltip("Passed to a picked-up weapon so its body reactions and facing work.")]
        [SerializeField] private Character player;

        /// <summary>
        /// Found under the character by Awake when left empty; the routines skip their reaching
        /// steps when it is absent.
        /// </summary>
        [Tooltip("Passed to a picked-up weapon so the hands know to reach for its grips.")]
        [SerializeField] private ProceduralHands hands;
        [Header("Items Dropping")]
        [Tooltip("How far in front of the player a dropped item lands.")]
        [SerializeField] private float dropDistance = 0.6f;

        /// <summary>
        /// Multiplies the unit drop direction into the toss velocity; Hurl also uses it as the
        /// throw speed of a pickup without a weapon.
        /// </summary>
        [Tooltip("How hard the weapon is thrown. 0 just lays it down.")]
        [SerializeField] private float throwForce = 5f;

        /// <summary>
        /// Read only by the bag that owns the player's keys; other bodies throw where they aim.
        /// </summary>
        [Tooltip("Throw toward the mouse. Off = toward the direction the player faces.")]
        [SerializeField] private bool throwAtMouse = true;

        /// <summary>
        /// Zero or less skips the wind-up entirely in WindUpThrow.
        /// </summary>
        [Tooltip("Seconds the weapon is hauled back before a throw. The wind-up is what makes it read " +
                 "as a throw instead of the weapon disappearing out of your hands. Scaled by " +
                 "CharacterStats AttackSpeedMultiplier")]
        [SerializeField] private float throwWindup = 0.22f;

        /// <summary>
        /// ReachRange multiplies this by the stats' ReachMultiplier, and every WithinReach check
        /// uses the result.
        /// </summary>
        [Header("Hands")]
        [Tooltip("How far from the player a weapon on the ground can be for the hands to go for it. " +
                 "Match the Interaction Manager's range, and the pickup then only stops when the " +
                 "player walked away while the old weapon was coming out." +
                 "Scaled by CharacterStats AttackSpeedMultiplier")]
        [SerializeField] private float pickupReach = 1.5f;

        /// <summary>
        /// Every wait on the hands - reaching, drawing, letting a blow finish, resting on the back
        /// - counts toward this limit, after which the routine carries on as if the hand had
        /// arrived.
        /// </summary>
        [Tooltip("Seconds to wait for the hands to draw or reach before carrying on regardless, so a " +
                 "stuck hand can never jam the inventory.")]
        [SerializeField] private float handsTimeout = 1.5f;

        /// <summary>
        /// With LeftAlt chosen, RightAlt works too; see OffHandKeyHeld.
        /// </summary>
        [Header("Off Hand")]
        [Tooltip("Held with the pickup key, a one-handed weapon goes in the off hand; held with the drop key, the off hand's weapon is the one dropped.")]
        [SerializeField] private KeyCode offHandKey = KeyCode.LeftAlt;

        /// <summary>
        /// Chosen in the inspector for DebugDrop.
        /// </summary>
        [SerializeField] private DropSelect debugToDrop;

        /// <summary>
        /// Takes each client throw number in AcceptThrow; a request it will not take is answered
        /// with TooSoon before anything else is checked.
        /// </summary>
        private readonly Net.Items.ThrowBook _throwBook = new Net.Items.ThrowBook();
        /// <summary>
        /// Tracks amounts shown as added ahead of the world process, per row, so ApplyRow and
        /// ShowAdded decide how much of an arriving count still raises Added.
        /// </summary>
        private readonly AddedWord<StackKey> _shownAdded = new AddedWord<StackKey>();
        /// <summary>
        /// Reused by GhostRows so each call does not allocate a fresh list.
        /// </summary>
        private readonly List<Net.Wire.BagDelta> _ghostDeltas = new List<Net.Wire.BagDelta>();

        // What each pickup had switched on before it was shown as taken.
        private readonly Dictionary<ItemPickup, List<Behaviour>> _hidden = new Dictionary<ItemPickup, List<Behaviour>>();
        /// <summary>
        /// Renderers hidden by ShowPickUp, kept apart from the colliders so UnshowPickUp re-enables
        /// exactly what it switched off.
        /// </summary>
        private readonly Dictionary<ItemPickup, List<Renderer>> _hiddenLooks = new Dictionary<ItemPickup, List<Renderer>>();

        /// <summary>
        /// Count per row; a key stays here only while its count is above zero, since Put removes
        /// the row when it reaches zero.
        /// </summary>
        private readonly Dictionary<StackKey, uint> _currentItems = new Dictionary<StackKey, uint>();
        /// <summary>
        /// Display order of the rows; Put keeps it holding the same keys as _currentItems, with new
        /// rows appended at the end.
        /// </summary>
        private readonly List<StackKey> _itemOrder = new List<StackKey>();
        /// <summary>
        /// Selection index where 0 and 1 are never rows and row r sits at r + 2; -1 means nothing
        /// is selected.
        /// </summary>
        private int _selectedItemIndex = -1;
        /// <summary>
        /// Time of the last client request to let go of a broken weapon, for the half-second
        /// throttle in LetGoBroken.
        /// </summary>
        private float _brokenAsked = float.NegativeInfinity;

        /// <summary>
        /// Slot contents by index. A thing in a slot can at the same time be the main or off-hand
        /// weapon or the arm shield; it is then out of the slot but still assigned to it.
        /// </summary>
        private readonly Component[] _slots = new Component[5];
        /// <summary>
        /// Key k draws slot _keyOrder[k]; it starts as the identity and is permuted by SwapKeys,
        /// loadouts and loads.
        /// </summary>
        private readonly int[] _keyOrder = { 0, 1, 2, 3, 4 };
        /// <summary>
        /// When the hands were first seen busy, so ReadSlotKeys can free them after four seconds;
        /// -1 while they are not busy.
        /// </summary>
        private float _handsBusySince = -1f;
        /// <summary>
        /// Last key CycleSlot chose for the main (0) and off (1) hand, used as the starting point
        /// when that hand holds nothing.
        /// </summary>
        private readonly int[] _padTurn = { -1, -1 };
        /// <summary>
        /// Slot the last Holster put away, drawn again by the next press.
        /// </summary>
        private int _holstered = -1;

        private Camera _camera;
        private bool _isPlayer;
        private WeaponPickup _currentWeapon;
        private WeaponPickup _offHand;
        private Outfit _outfit;
        /// <summary>
        /// Set while ApplyRow or ApplyRows writes the world process's rows, so Mirrored lets those
        /// changes through on a client.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Static, so the refusal warning in Mirrored is logged at most once across all bags.
        /// </summary>
        private static bool _warnedMirror;
        /// <summary>
        /// True from the start of ThrowRoutine until it ends; StopHands and OnDisable clear it as
        /// well.
        /// </summary>
        private bool _throwing;

        /// <summary>
        /// All bags that passed Awake, removed in OnDestroy, and emptied by FollowLocal when the
        /// runtime starts.
        /// </summary>
        private static readonly List<CharacterInventory> EveryBag = new List<CharacterInventory>();

        /// <summary>
        /// Whether this bag answers the keys on a client - where pressing a key means asking the
        /// world process instead of acting.
        /// </summary>
        public bool OnlineClient => _ownKeys && Net.Authority.IsClient;

        /// <summary>
        /// Where each place of a wanted loadout comes from among the places the body has now,
        /// and what was made for it.
        /// </summary>
        private readonly int[] _from = new int[8];
        /// <summary>
        /// What Arrange resolved for each of the eight places of the wanted loadout.
        /// </summary>
        private readonly Component[] _things = new Component[8];
        /// <summary>
        /// The current loadout captured before matching, reused across calls.
        /// </summary>
        private readonly Loadout _have = new Loadout();
        /// <summary>
        /// Things MakeHeld created during ApplyLoadout, by place; Arrange prefers them over _from,
        /// and ApplyLoadout clears them right after.
        /// </summary>
        private readonly Component[] _madeAt = new Component[8];

        /// <summary>
        /// Arranges the body in a loadout built from what it already carries - a loadout that
        /// cannot be matched is refused before anything happens. A running throw is kept.
        /// </summary>
        public bool ArrangeLoadout(Loadout want)
        {
            // A null or invalid loadout, or a missing character, is refused without any change.
            if (want == null || !want.Valid() || player == null) return false;

            CaptureLoadout(_have);
            // Match fills _from with the current place each wanted place is taken from; when it
            // fails, the body is left exactly as it was.
            if (!LoadoutMatch.Match(_have, want, _from, null)) return false;

            // During a throw the hands routine keeps running, so the weapon still leaves the hand
            // after the rearrangement.
            if (!Throwing) StopHands();

            Arrange(want);
            return true;
        }

        /// <summary>
        /// Dresses the body the way the world says: what fits stays, what is missing is made,
        /// and what is not there any more is taken away.
        /// </summary>
        public void ApplyLoadout(Loadout world)
        {
            // Same guard as ArrangeLoadout, but without a result for the caller.
            if (world == null || !world.Valid() || player == null) return;

            // The hands routine is stopped first so it cannot keep hold of something about to be
            // moved or removed.
            StopHands();

            CaptureLoadout(_have);
            var makeIt = new List<int>();
            var takeAway = new List<int>();
            // Plan fills _from and lists the wanted places whose thing must be created (makeIt)
            // and the current places whose thing is no longer wanted (takeAway).
            LoadoutMatch.Plan(_have, world, _from, makeIt, takeAway);

            foreach (var place in takeAway)
            {
                var thing = AtPlace(place);
                if (thing == null) continue;

                // The thing is forgotten by slot and by both hands before its object goes, so no
                // field keeps pointing at it.
                ClearSlot(thing);
                if (thing == _currentWeapon) _currentWeapon = null;
                if (thing == _offHand) _offHand = null;

                // The root object is handled so the whole thing goes, not just the component's own
                // object.
                var body = Saving.Things.Root(thing) ?? thing.gameObject;
                // A networked thing on a client is handed back and kept for its copy instead
                // of destroyed.
                if (Net.Authority.IsClient && !Net.Replication.NetEntities.IdOf(body).IsNone)
                {
                    // Let go of so it is no longer equipped on this body before the copy system
                    // holds it.
                    HandBack(thing);
                    Net.Items.Copies.Hold(body);
                }
                else Destroy(body);
            }

            foreach (var place in makeIt)
            {
                // The world gives each place's saved state; what MakeHeld creates here is
                // preferred by Arrange over anything _from points to.
                var thing = MakeHeld(LoadoutMatch.At(world, place), world.States[place]);
                if (thing != null) _madeAt[place] = thing;
            }

            Arrange(world);
            // Cleared so a later ArrangeLoadout does not pick up things made for this call.
            Array.Clear(_madeAt, 0, _madeAt.Length);
        }

        /// <summary>
        /// Lets go of a weapon or shield the body no longer carries.
        /// </summary>
        private static void HandBack(Component thing)
        {
            // An equipped weapon is taken out of off-hand mode and dropped where it is; one no
            // longer equipped needs nothing, and anything that is neither weapon nor shield is
            // left alone.
            if (thing is WeaponPickup pickup)
            {
                if (pickup.IsEquipped)
                {
                    if (pickup.Weapon != null) pickup.Weapon.InOffHand = false;
                    pickup.Drop(pickup.transform.position);
                }

                return;
            }
            if (thing is Shield shield) shield.Drop();
        }

        /// <summary>
        /// Makes a weapon or shield from its content and saved state and puts it on the body,
        /// stowed - <see cref="Arrange"/> decides where it goes.
        /// </summary>
        private Component MakeHeld(ContentId content, byte[] state)
        {
            // Unknown content yields nothing, and Arrange then leaves that place empty unless
            // _from supplies it.
            var prefab = BodyContent.Prefab(content);
            if (prefab == null) return null;

            // Spawned at the weapon holder, or at the bag's own position when there is none.
            var made = Instantiate(prefab, weaponHolder != null ? weaponHolder.position : transform.position,
                Quaternion.identity);

            // The saved state is applied before equipping so the thing arrives as it was when
            // captured.
            Saving.Things.Apply(made, Saving.Things.Unpack(state));
            if (made.TryGetComponent(out WeaponPickup pickup))
            {
                // Equipped without going into the hand, then stowed; Arrange afterwards takes out
                // whatever the loadout puts in a hand.
                pickup.Equip(weaponHolder, player, hands, false);
                if (pickup.Weapon != null) pickup.Weapon.Stowed = true;
                return pickup;
            }

            if (made.TryGetComponent(out Shield shield))
            {
                shield.Attach(player);
                return shield;
            }

            // Content that turns out to be neither weapon nor shield is destroyed rather than left
            // lying around.
            Destroy(made);
            return null;
        }

        /// <summary>
        /// Puts every thing in its slot and hand as the loadout says.
        /// </summary>
        private void Arrange(Loadout want)
        {
            // Each place takes a thing made in this call first, else the current thing at the
            // place _from names, else nothing.
            for (var place = 0; place < 8; place++)
                _things[place] = _madeAt[place] != null ? _madeAt[place]
                    : _from[place] >= 0 ? AtPlace(_from[place])
                    : null;

            // The old hands are remembered so what they held can be put away once the new hands
            // are set.
            var old = _currentWeapon;
            var oldOff = _offHand;
            // Slots and hands are rebuilt from nothing; Assign also tells each thing where on the
            // body it is carried.
            Array.Clear(_slots, 0, _slots.Length);
            _currentWeapon = null;
            _offHand = null;
            for (var place = 0; place < 5; place++)
            {
                // Key bindings follow the loadout for every slot, empty ones included.
                _keyOrder[place] = want.Keys[place];
                var thing = _things[place];
                if (thing == null) continue;

                // Assign is called after the direct write and clears this thing from any other
                // slot.
                _slots[place] = thing;
                Assign(thing, place);
                if (thing is WeaponPickup pickup && pickup.Weapon != null) pickup.Weapon.Stowed = true;
                else if (thing is Shield shield) StowShield(shield);
            }

            // The hands take from a slot, or the loose thing that was held there.
            var main = want.Main >= 0 ? _slots[want.Main] as WeaponPickup : _things[5] as WeaponPickup;
            // Off hand and arm follow the main hand's rule: a slot index, or places 6 and 7 when
            // loose; a slot holding the wrong kind of thing gives null.
            var off = want.Off >= 0 ? _slots[want.Off] as WeaponPickup : _things[6] as WeaponPickup;
            var arm = want.Arm >= 0 ? _slots[want.Arm] as Shield : _things[7] as Shield;

            // Only the main weapon's sheath state is part of a loadout; it is brought in line by
            // sheathing or drawing without the draw sound flag.
            if (main != null && main.Weapon != null)
            {
                main.Weapon.InOffHand = false;
                main.Weapon.Stowed = false;
                _currentWeapon = main;

                if (want.Sheathed && !main.Weapon.IsSheathed) main.Weapon.Sheathe();
                else if (!want.Sheathed && main.Weapon.IsSheathed) main.Weapon.Draw(false);
            }

            // An off-hand weapon is taken out of its slot's stowed pose and marked as held in the
            // left hand.
            if (off != null && off.Weapon != null)
            {
                off.Weapon.InOffHand = true;
                off.Weapon.Stowed = false;
                _offHand = off;
            }

            // A shield chosen for the arm is unstowed; every slot shield was stowed in the loop
            // above.
            if (arm != null) arm.Unstow();
            // What the hands held before and no longer do is put away.
            if (old != null && old != _currentWeapon && SlotOf(old) < 0 && old != _offHand && old.Weapon != null)
                old.Weapon.Stowed = true;
            // An old off-hand weapon that is no longer in either hand leaves off-hand mode.
            if (oldOff != null && oldOff != _offHand && oldOff != _currentWeapon && oldOff.Weapon != null)
                oldOff.Weapon.InOffHand = false;
        }

        /// <summary>
        /// A hash of what sits in each slot and hand, so a changed loadout can be noticed.
        /// </summary>
        public ulong LoadoutStamp()
        {
            // Starts from a fixed 64-bit seed and folds in each slot's object identity and key,
            // then the main, off and arm things and the sheath flag; a change to any of them
            // normally changes the stamp.
            var h = 14695981039346656037UL;
            for (var place = 0; place < 5; place++)
            {
                h = Mix(h, RefOf(_slots[place]));
                h = Mix(h, _keyOrder[place]);
            }

            h = Mix(h, RefOf(_currentWeapon));
            h = Mix(h, RefOf(_offHand));
            h = Mix(h, RefOf(player != null ? Shield.On(player) : null));
            return Mix(h, _currentWeapon != null && _currentWeapon.Weapon != null && _currentWeapon.Weapon.IsSheathed ? 1 : 0);
        }

        /// <summary>
        /// Places 0 to 4 are the slots; 5, 6 and 7 are the main weapon, off-hand weapon and arm
        /// shield, each found there only when it sits in no slot, so no thing appears at two
        /// places.
        /// </summary>
        private Component AtPlace(int place)
        {
            if (place < 5) return _slots[place];

            var shield = player != null ? Shield.On(player) : null;
            switch (place)
            {
                case 5:
                    return _currentWeapon != null && SlotOf(_currentWeapon) < 0 ? _currentWeapon : null;
                case 6:
                    return _offHand != null && SlotOf(_offHand) < 0 ? _offHand : null;
                default:
                    return shield != null && SlotOf(shield) < 0 ? shield : null;
            }
        }

        /// <summary>
        /// What this body carries as a loadout - five slots and up to three held. With
        /// <paramref name="states"/>, also every carried thing's own saved state.
        /// </summary>
        public void CaptureLoadout(Loadout into, bool states = false)
        {
            // Cleared first so any field not written below reads as empty.
            into.Clear();
            for (var place = 0; place < 5; place++)
            {
                into.Slot[place] = ContentOf(_slots[place]);
                // Slot numbers are 0 to 4, so each key fits a byte.
                into.Keys[place] = (byte)_keyOrder[place];
            }

            var shield = player != null ? Shield.On(player) : null;
            // Place gives the slot index of a held thing, or -1 with its content written to the
            // matching Loose field when it sits in no slot.
            into.Main = Place(_currentWeapon, out into.MainLoose);
            into.Off = Place(_offHand, out into.OffLoose);
            into.Arm = Place(shield, out into.ArmLoose);
            into.Sheathed = _currentWeapon != null && _currentWeapon.Weapon != null
                && _currentWeapon.Weapon.IsSheathed;

            // A spot that names nothing is no spot at all - the wire carries them alike.
            if (into.Main != -1 && into.Slot[into.Main].IsNone) into.Main = -1;
            if (into.Off != -1 && into.Slot[into.Off].IsNone) into.Off = -1;
            if (into.Arm != -1 && into.Slot[into.Arm].IsNone) into.Arm = -1;

            // Without states the capture ends here, leaving States as Clear left them.
            if (!states) return;

            // Each state is packed from the thing's saved root object, or its own object when it
            // has no root, for all eight places.
            for (var p = 0; p < 8; p++)
            {
                var thing = AtPlace(p);
                into.States[p] = thing != null
                    ? Saving.Things.Pack(Saving.Things.State(Saving.Things.Root(thing) ?? thing.gameObject))
                    : null;
            }
        }

        /// <summary>
        /// -1 with no loose content means the hand is empty; -1 with content means the thing is
        /// held loose.
        /// </summary>
        private sbyte Place(Component held, out ContentId loose)
        {
            loose = ContentId.None;
            if (held == null) return -1;

            var slot = SlotOf(held);
            if (slot >= 0) return (sbyte)slot;

            loose = ContentOf(held);
            return -1;
        }

        /// <summary>
        /// What a piece among the hands is, as content - the wire carries content, not scene
        /// objects.
        /// </summary>
        internal static ContentId ContentOf(Component thing)
        {
            // Answers from a cache keyed by object identity; when it has grown past 4096 entries
            // it is emptied whole before the new answer is stored, which bounds its size without
            // tracking destroyed components.
            if (thing == null) return ContentId.None;
            if (ContentCache.TryGetValue(thing, out var answer)) return answer;
            if (ContentCache.Count > 4096) ContentCache.Clear();

            answer = ContentOfNow(thing);
            ContentCache[thing] = answer;
            return answer;
        }

        /// <summary>
        /// Walks up from the thing's saved root, or from the thing itself, and returns the first
        /// body content found; the walk stops at a Character so the carrier's own content is not
        /// reported for its gear.
        /// </summary>
        private static ContentId ContentOfNow(Component thing)
        {
            var root = Saving.Things.Root(thing);
            for (var t = root != null ? root.transform : thing.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<Character>() != null) break;

                var content = BodyContent.Of(t.gameObject);
                if (!content.IsNone) return content;
            }

            return ContentId.None;
        }

        /// <summary>
        /// Content looked up per piece on every capture, cached by reference.
        /// </summary>
        private static readonly Dictionary<Component, ContentId> ContentCache = new Dictionary<Component, ContentId>(new ByReference());
        /// <summary>
        /// Compares by identity and hashes with the runtime's identity hash, so Unity's overloaded
        /// equality, which treats destroyed objects as null, has no say in the cache.
        /// </summary>
        private sealed class ByReference : IEqualityComparer<Component>
        {
            public bool Equals(Component a, Component b) => ReferenceEquals(a, b);
            public int GetHashCode(Component c) => RuntimeHelpers.GetHashCode(c);
        }

        /// <summary>
        /// A throw is under way and not just being held wound up.
        /// </summary>
        public bool Throwing => _throwing && _handsRoutine != null && _holding == null;

        /// <summary>
        /// One mixing step: the value's 32 bits are XORed in, then the hash is multiplied by a
        /// fixed large odd constant, wrapping on overflow as unchecked arithmetic does by default.
        /// </summary>
        private static ulong Mix(ulong h, int v) => (h ^ (uint)v) * 1099511628211UL;

        /// <summary>
        /// Identity hash of the object, or zero for null or a destroyed object, since Unity's ==
        /// treats destroyed objects as null.
        /// </summary>
        private static int RefOf(UnityEngine.Object o) => o == null ? 0 : RuntimeHelpers.GetHashCode(o);

        /// <summary>
        /// Set once the hand parts have been searched for, so Gone searches only on first use.
        /// </summary>
        private bool _handsLooked;
        /// <summary>
        /// Counts this bag's throws; ThrowNumber wraps it around past zero.
        /// </summary>
        private ushort _throws;
        /// <summary>
        /// Set by ThrowSeen when the world process acted on the throw, which ends HoldWindup's
        /// wait.
        /// </summary>
        private bool _thrownSeen;

        /// <summary>
        /// The right hand's amputation.
        /// </summary>
        public bool RightLost => Gone(true);

        /// <summary>
        /// The left hand's amputation.
        /// </summary>
        public bool LeftLost => Gone(false);

        private RagdollPart _rightPart, _leftPart;

        /// <summary>
        /// Finds the ragdoll parts named HandR and HandL under the character on first use and
        /// caches them; a part not found then counts as an intact hand from that point on.
        /// </summary>
        private bool Gone(bool right)
        {
            if (!_handsLooked)
            {
                _handsLooked = true;
                var root = player != null ? player.transform : transform;
                foreach (var part in root.GetComponentsInChildren<RagdollPart>(true))
                {
                    if (part.name == "HandR") _rightPart = part;
                    else if (part.name == "HandL") _leftPart = part;
                }
            }

            var hand = right ? _rightPart : _leftPart;
            return hand != null && hand.IsSevered;
        }

        /// <summary>
        /// Whether a weapon may be held on a side at all - a lost hand holds nothing, and a
        /// two-handed weapon needs both.
        /// </summary>
        public bool CanHold(ProceduralWeapon weapon, bool offHand)
        {
            // With no weapon nothing is asked of the hands.
            if (weapon == null) return true;

            // The off hand is the left and the main hand the right; a two-handed weapon needs both
            // intact.
            if (offHand ? LeftLost : RightLost) return false;
            if (weapon.oneHanded) return true;

            return !LeftLost && !RightLost;
        }

        /// <summary>
        /// Whether the body can strap a shield - it needs the left hand.
        /// </summary>
        public bool CanStrapShield => !LeftLost;

        /// <summary>
        /// The body lost a hand: whatever it can no longer hold is dropped.
        /// </summary>
        public void Maimed()
        {
            // The flag makes KeepToHands, which Update calls every frame, keep enforcing the lost
            // hand from now on.
            _maimed = true;
            KeepToHands();
        }

        private bool _maimed;

        private void KeepToHands()
        {
            // Online, only the process that decides drops anything; on other processes the world's
            // loadout follows.
            if (!_maimed || player == null) return;
            if (Net.Authority.Online && !Net.Authority.Decides) return;

            // The main weapon goes when the right hand is lost, or when it is two-handed and
            // either hand is.
            if (_currentWeapon != null && _currentWeapon.Weapon != null && !CanHold(_currentWeapon.Weapon, false))
                Drop(ref _currentWeapon);
            if (_offHand != null && LeftLost) Drop(ref _offHand);

            // A shield needs the left hand, so it comes off once that hand is lost.
            if (LeftLost)
            {
                var shield = Shield.On(player);
                if (shield != null) shield.Drop();
            }
        }

        /// <summary>
        /// A client's throw, judged on the world process: the weapon leaves the hand and its
        /// flight is given to everyone.
        /// </summary>
        public Net.Deny AcceptThrow(Net.Items.ThrowArgs request)
        {
            // The throw number is checked before anything else, so a repeated or early request is
            // refused cheaply.
            if (!_throwBook.Take(request.Throw)) return Net.Deny.TooSoon;

            // Only the weapon in the main hand, or a slot weapon other than the off hand's, can be
            // the one thrown.
            var thrown = ThrownFromHand(request.Content);
            if (thrown == null) return Net.Deny.Gone;

            var weapon = thrown.Weapon;
            if (weapon == null || !weapon.throwable || !ThrowsAllowed || player == null || !player.IsAlive)
                return Net.Deny.NotAllowed;
            // Other hand work blocks a throw; a throw already running, such as a held wind-up, is
            // replaced by this one.
            if (_handsRoutine != null && !_throwing) return Net.Deny.Busy;

            var now = Net.Replication.ReplicationRuntime.ServerTickNow;
            var hz = Net.Replication.ReplicationRuntime.TickHz;
            var why = ThrowRefused(in request, weapon, now, hz);
            if (why != null)
            {
                Debug.Log($"[items] throw {request.Throw} of {player.name} refused: {why}");
                return Net.Deny.Invalid;
            }

            // Stops the running throw and its hold so its coroutine does not keep acting on a
            // weapon about to leave.
            if (_throwing) StopHands();
            // A weapon taken from a slot is first moved into the main hand, so Release empties the
            // right hand.
            if (thrown != _currentWeapon) TakeInHand(thrown);

            // The wind-up is reset so the released weapon is not left drawn back.
            weapon.Windup = 0f;
            // Uses the client's start point, velocity and number, so Release runs under the same
            // seeded random stream as on the client.
            var flying = Release(ref _currentWeapon, request.From, request.Velocity, request.Throw);

            // How long the thrown thing has already flown, and how far behind the thrower's
            // view is.
            var head = Net.Combat.ShotMath.Age(now, request.Tick, hz, HoldLeast);
            // lag is the client's reported view lag, held between zero and the most allowed for
            // this player, plus any tick gap the head start does not cover; at 30 Hz, a throw
            // stamped 6 ticks ago with a head of 0.1 s (3 ticks) adds 3 ticks.
            var lag = Math.Max(0d,
                          Math.Min(request.Lag, Firearms.FirearmNet.MostViewLag(player, hz)))
                      + Math.Max(0d, now - request.Tick - head * hz);
            // The flight begins from the stamped tick with that lag and head start.
            Net.Items.ThrownFlight.Begin(flying, player, request.Tick, lag, head);

            var slot = Net.Roster.ByBody(player);
            // The loadout is corrected for the thrower's roster entry, when there is one, since
            // the hand is now empty.
            if (slot != null) Net.Items.LoadoutNet.Correct(slot, this);

            return Net.Deny.None;
        }

        /// <summary>
        /// Why a request to throw is refused: stamped out of time, thrown faster than the weapon
        /// is thrown, or from beyond where the thrower stood.
        /// </summary>
        private string ThrowRefused(in Net.Items.ThrowArgs request, ProceduralWeapon weapon,
            double now, float hz)
        {
            // A stamp more than 2 ticks ahead of now, or more than one second's worth of ticks
            // behind, is refused; at 30 Hz the window runs from now - 30 to now + 2.
            if (request.Tick > now + 2 || request.Tick < now - hz) return "stamped out of time";
            var speed = request.Velocity.magnitude;
            // Speed must be above 0.05 and at most 5% over the weapon's throw speed plus 0.1; a
            // throw speed of 10 allows up to 10.6.
            if (speed < 0.05f || speed > weapon.throwSpeed * 1.05f + 0.1f) return "faster than it is thrown";

            // When no lag-compensated position is found, one more unit of distance is allowed.
            var far = Net.Combat.LagComp.At(player, request.Tick, out var position) ? 0f : 1f;
            // Throws start dropDistance in front of the origin, so the allowance is dropDistance
            // plus 1.5: 2.1 with the default 0.6, or 3.1 without a compensated position.
            if (Vector2.Distance(request.From, position) > dropDistance + ThrowReach + far)
                return "not where he stood";

            return null;
        }

        /// <summary>
        /// What may be thrown here: the one in the hand, or one waiting in a slot.
        /// </summary>
        private WeaponPickup ThrownFromHand(ContentId content)
        {
            // The main-hand weapon matches first, whether it sits in a slot or is held loose.
            if (_currentWeapon != null && ContentOf(_currentWeapon) == content) return _currentWeapon;

            // A hand holding something loose is not handed another weapon to throw.
            if (_currentWeapon != null && SlotOf(_currentWeapon) < 0) return null;

            // Any slot weapon except the off hand's may be thrown; the first slot whose content
            // matches wins.
            for (var place = 0; place < _slots.Length; place++)
            {
                var thing = _slots[place] as WeaponPickup;
                if (thing != null && thing != _offHand && ContentOf(thing) == content) return thing;
            }

            return null;
        }

        /// <summary>
        /// The weapon to be thrown goes into the main hand, the one held there is put away.
        /// </summary>
        private void TakeInHand(WeaponPickup drawn)
        {
            // The previous main weapon is stowed on its slot rather than dropped.
            if (_currentWeapon != null && _currentWeapon.Weapon != null)
                _currentWeapon.Weapon.Stowed = true;
            if (drawn.Weapon != null)
            {
                drawn.Weapon.InOffHand = false;
                drawn.Weapon.Stowed = false;
            }

            _currentWeapon = drawn;
        }

        /// <summary>
        /// Wraps past 65535 back to 1, skipping zero, which Release treats as no number.
        /// </summary>
        private ushort ThrowNumber()
        {
            _throws++;
            if (_throws == 0) _throws = 1;
            return _throws;
        }

        /// <summary>
        /// Lets the weapon fly out of the hand. The number ties the flight to the throw that
        /// asked for it.
        /// </summary>
        private WeaponPickup Release(ref WeaponPickup weapon, Vector2 from, Vector2 velocity, ushort number)
        {
            // Spin and damage come from the weapon; without one it spins and hits at normal
            // strength.
            var flying = weapon.Weapon;
            var spin = flying == null || flying.ThrowSpins;
            var harm = flying != null ? flying.throwDamageMultiplier : 1f;

            // The hand stops reaching so it does not follow the weapon away.
            if (hands != null) hands.StopReaching();

            // The slot is freed before the throw, so a thrown slot weapon no longer occupies it.
            ClearSlot(weapon);
            var thrown = weapon;

            // The same random stream everywhere the throw runs.
            var body = Net.Npcs.NpcNet.IdOfAny(player);
            // Only a known body with a nonzero number gives a shared seed; otherwise the throw
            // uses the ordinary random stream.
            if (body != 0 && number != 0)
                using (Net.Combat.NetRandom.Scope(ThrowSeed(body, number)))
                    thrown.Hurl(from, velocity, player, spin, harm);
            else thrown.Hurl(from, velocity, player, spin, harm);

            // The thrown thing records its number so its flight can be matched to the throw that
            // asked for it.
            thrown.ThrowCount = number;
            // weapon is the caller's field passed by reference, so the hand it names is emptied
            // here.
            weapon = null;
            return thrown;
        }

        /// <summary>
        /// The random-number stream one throw runs under, everywhere it runs.
        /// </summary>
        public static int ThrowSeed(uint body, ushort number)
            => Net.Combat.ShotMath.Seed(body, number) ^ 0x5A17E3;

        /// <summary>
        /// The world process already saw this throw.
        /// </summary>
        public void ThrowSeen() => _thrownSeen = true;

        /// <summary>
        /// Bounds in seconds on how long HoldWindup holds a wind-up; HoldLeast is also passed to
        /// ShotMath.Age when a throw is accepted.
        /// </summary>
        private const float HoldLeast = 0.15f;
        private const float HoldMost = 0.5f;
        /// <summary>
        /// Extra distance beyond dropDistance that ThrowRefused allows between a claimed throw
        /// start and the thrower.
        /// </summary>
        private const float ThrowReach = 1.5f;
        /// <summary>
        /// The weapon HoldWindup keeps wound up, or null; Throwing is false while it is set.
        /// </summary>
        private ProceduralWeapon _holding;

        /// <summary>
        /// Keeps the weapon wound up while the throw waits for the world process, and gives out
        /// on its own after a while.
        /// </summary>
        private IEnumerator HoldWindup(WeaponPickup held)
        {
            var weapon = held != null ? held.Weapon : null;
            // The hold lasts twice the one-way delay, held between 0.15 and 0.5 s: 0.1 s one way
            // holds 0.2 s, and 0.4 s holds 0.5 s.
            var until = Time.unscaledTime + Mathf.Clamp(2f * Net.Authority.OneWay, HoldLeast, HoldMost);
            _holding = weapon;
            // Holding ends when the world process saw the throw, time runs out, the weapon leaves
            // the hand, the player dies or guards, or the weapon starts a blow of its own.
            while (!_thrownSeen && Time.unscaledTime < until && _currentWeapon == held && player != null
                   && player.IsAlive && !player.IsGuarding && (weapon == null || !OwnBlow(weapon)))
            {
                // Set every frame because Update calls RestHeldWindup first and coroutines resume
                // after Update, so the value reads 1 while the hold runs and falls to 0 once it
                // stops by any route.
                if (weapon != null) weapon.Windup = 1f;
                yield return null;
            }
            _holding = null;

            // A weapon now swinging its own blow keeps whatever windup its blow has set.
            if (weapon != null && !OwnBlow(weapon)) weapon.Windup = 0f;
        }

        /// <summary>
        /// The weapon is attacking or winding up a blow of its own.
        /// </summary>
        private static bool OwnBlow(ProceduralWeapon weapon)
            => weapon.IsAttacking || (weapon as MeleeWeapon)?.IsWindingUp == true;

        private void RestHeldWindup()
        {
            // Zeroes the wind-up of a weapon still being held for a throw.
            if (_holding != null) _holding.Windup = 0f;
        }

        private void EndHold()
        {
            // Zeroes the held wind-up and forgets the weapon, so Throwing and RestHeldWindup stop
            // seeing it.
            RestHeldWindup();
            _holding = null;
        }

        /// <summary>
        /// The bag stops answering the player's keys.
        /// </summary>
        internal static void Forget(CharacterInventory inventory)
        {
            // Identity comparison, so a destroyed bag that Unity's == would call null still
            // matches.
            if (ReferenceEquals(Instance, inventory)) Instance = null;
        }

        /// <summary>
        /// Clears the remembered key owner as each play session starts, since statics keep their
        /// values when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetKeys() => _keysFrom = null;

        /// <summary>
        /// Hands the player's keys to another bag; null gives them back to the bag that had them
        /// before.
        /// </summary>
        public static void KeysTo(CharacterInventory to)
        {
            // Null restores: the current owner loses the keys and the remembered bag gets them
            // back; with nothing remembered, nothing happens.
            if (to == null)
            {
                if (_keysFrom == null) return;
                var back = _keysFrom;
                _keysFrom = null;

                if (Instance != null && !ReferenceEquals(Instance, back)) Instance._ownKeys = false;
                if (back != null)
                {
                    back._ownKeys = true;
                    Instance = back;
                }

                return;
            }

            // Only the first handoff remembers the original owner, so chained handoffs still
            // return to it.
            if (_keysFrom == null) _keysFrom = Instance;
            if (Instance != null) Instance._ownKeys = false;
            to._ownKeys = true;
            Instance = to;
        }

        /// <summary>
        /// A body's own bag - on the character itself or below it.
        /// </summary>
        public static CharacterInventory Of(Character who)
        {
            // A null character has no bag.
            if (who == null) return null;

            // Checks the character's own object first, then its children, inactive ones included.
            return who.TryGetComponent(out CharacterInventory bag) ? bag : who.GetComponentInChildren<CharacterInventory>(true);
        }

        private static void OnLocalChanged(PlayerMovement body)
        {
            // The new local body's bag becomes Instance; its _ownKeys flag is left as it is.
            var bag = body != null ? Of(body) : null;
            if (bag != null) Instance = bag;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void FollowLocal()
        {
            // Removing before adding keeps exactly one subscription if this runs again; the static
            // caches are emptied alongside.
            PlayerBodies.LocalChanged -= OnLocalChanged;
            PlayerBodies.LocalChanged += OnLocalChanged;
            ContentCache.Clear();
            EveryBag.Clear();
        }

        public static IReadOnlyList<CharacterInventory> Every => EveryBag;

        private void OnDestroy()
        {
            // Leaves the static list and, if it was this bag, the key owner, so neither keeps a
            // destroyed bag.
            EveryBag.Remove(this);
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// On a client only the world process changes a bag - a change asked for here is refused.
        /// </summary>
        private bool Mirrored()
        {
            // Only a client outside ApplyRow or ApplyRows is refused; hosts and offline games pass
            // through.
            if (!Net.Authority.IsClient || _applying) return false;

            if (!_warnedMirror)
            {
                _warnedMirror = true;
                Debug.LogWarning($"[items] {name}: a bag was to be changed on a client - only the world process changes bags (send a request); refused", this);
            }

            return true;
        }

        /// <summary>
        /// One row as the world process says it is.
        /// </summary>
        internal void ApplyRow(StackKey key, uint count, bool announce)
        {
            // The count before the write lets _shownAdded tell how much arrived.
            if (key.IsNone) return;

            _currentItems.TryGetValue(key, out var before);
            _applying = true;
            try
            {
                // A unique row holds at most one; a count of zero closes the row through Put.
                Put(key, key.IsUnique ? Math.Min(1u, count) : count);
            }
            finally
            {
                _applying = false;
            }

            // Whatever amount Came reports raises Added once; zero raises nothing.
            var came = _shownAdded.Came(key, before, count, announce, Time.unscaledTimeAsDouble);
            if (came > 0) Added?.Invoke(this, key.Item, came);
        }

        internal void ShowAdded(ushort token, StackKey key, uint amount)
        {
            // A missing key or zero amount is ignored.
            if (key.IsNone || amount == 0) return;

            // Remembered under the request token until settled or lingered.
            _shownAdded.Show(token, key, amount);
            Added?.Invoke(this, key.Item, amount);
        }

        internal void SettleShownAdded(ushort token) => _shownAdded.Settle(token);

        /// <summary>
        /// Keeps the shown amount for three more seconds of unscaled time.
        /// </summary>
        internal void LingerShownAdded(ushort token) => _shownAdded.Linger(token, Time.unscaledTimeAsDouble + 3d);

        /// <summary>
        /// The whole bag as the world process says it is.
        /// </summary>
        internal void ApplyRows(IReadOnlyList<KeyValuePair<StackKey, uint>> rows)
        {
            // Every row is closed first, through a copy because Put edits the order, so the bag
            // ends up exactly the given list.
            _applying = true;
            try
            {
                foreach (var key in _itemOrder.ToArray()) Put(key, 0);

                foreach (var row in rows)
                {
                    // Rows with no key, a zero count, or a key already written are skipped, so for
                    // a repeated key the first entry wins; a unique row is written as one.
                    if (!row.Key.IsNone && row.Value > 0 && !_currentItems.ContainsKey(row.Key))
                        Put(row.Key, row.Key.IsUnique ? 1u : row.Value);
                }
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>
        /// Pending changes laid over the rows for display; without one, ShownAt gives the plain
        /// count and DimmedAt is false.
        /// </summary>
        internal Net.Items.BagOverlay Overlay { get; set; }

        /// <summary>
        /// index is a row in display order, starting at 0, not a selection index.
        /// </summary>
        public uint ShownAt(int index) => Overlay != null
            ? Overlay.Shown(Net.Items.ItemKeys.Of(_itemOrder[index]), CountAt(index))
            : CountAt(index);

        public bool DimmedAt(int index) => Overlay != null && Overlay.Dimmed(Net.Items.ItemKeys.Of(_itemOrder[index]));

        /// <summary>
        /// Rows the overlay shows that the bag does not hold yet.
        /// </summary>
        public void GhostRows(List<KeyValuePair<StackKey, uint>> into)
        {
            // The list is emptied first, so an empty result means no overlay or no pending rows.
            into.Clear();
            if (Overlay == null || Overlay.Count == 0) return;

            _ghostDeltas.Clear();
            // The predicate tells the overlay which rows the bag already has, so only the others
            // come back as ghosts.
            Overlay.Ghosts(k => _currentItems.ContainsKey(Net.Items.ItemKeys.Of(k)), _ghostDeltas);
            foreach (var delta in _ghostDeltas)
            {
                var key = Net.Items.ItemKeys.Of(delta.Key);
                // Deltas whose key does not resolve to a row are dropped.
                if (!key.IsNone) into.Add(new KeyValuePair<StackKey, uint>(key, delta.Count));
            }
        }

        /// <summary>
        /// Same rule as ThrowDirection, exposed for callers that request drops.
        /// </summary>
        public Vector2 DropDirection() => ThrowDirection();

        /// <summary>
        /// Only the bag with the keys, with the off-hand key held and a one-handed weapon, wants
        /// the off hand.
        /// </summary>
        public bool WantsOffHand(WeaponPickup pickup) =>
            _ownKeys && OffHandKeyHeld && pickup != null && pickup.Weapon != null && pickup.Weapon.oneHanded;

        /// <summary>
        /// A pickup is shown as taken at once: its looks and colliders go off until the world
        /// process answers, and the hand reaches for it.
        /// </summary>
        internal void ShowPickUp(ItemPickup item)
        {
            // Returns quietly for a missing pickup.
            if (item == null) return;

            Audio.GameSounds.At("World/Item/Pick", item.transform.position, 0.9f, 6f, Audio.AudioBus.World);
            // Made not interactable at once so it cannot be chosen again while the answer is
            // pending.
            item.Interactable = false;
            var looks = new List<Renderer>();
            // Only renderers and colliders that were enabled are switched off and listed, so
            // restoring never enables something that started off.
            foreach (var look in item.GetComponentsInChildren<Renderer>())
            {
                if (!look.enabled) continue;
                look.enabled = false;
                looks.Add(look);
            }

            var disabled = new List<Behaviour>();
            foreach (var field in item.GetComponentsInChildren<Collider2D>())
            {
                if (!field.enabled) continue;

                field.enabled = false;
                disabled.Add(field);
            }
            _hiddenLooks[item] = looks;
            _hidden[item] = disabled;

            // The brief reach runs only when no hands routine is busy and there is a left hand to
            // move.
            if (_handsRoutine == null && hands != null && hands.leftHand != null)
                StartCoroutine(ReachBriefly(item.transform.position));
        }

        /// <summary>
        /// A take that was refused puts the thing back as it was.
        /// </summary>
        internal void UnshowPickUp(ItemPickup item)
        {
            if (item == null) return;

            // Entries destroyed in the meantime are skipped while restoring.
            if (_hiddenLooks.TryGetValue(item, out var looks))
            {
                foreach (var look in looks)
                {
                    if (look != null) look.enabled = true;
                }
            }

            if (_hidden.TryGetValue(item, out var was))
            {
                foreach (var behaviour in was)
                {
                    if (behaviour != null) behaviour.enabled = true;
                }
            }

            // Both lists are forgotten, then the pickup is made interactable again.
            _hiddenLooks.Remove(item);
            _hidden.Remove(item);
            item.Interactable = true;
        }

        /// <summary>
        /// The pickup was destroyed - there is nothing left to put back.
        /// </summary>
        internal void ForgetShownPickUp(ItemPickup item)
        {
            // Compared by reference because the item may already be destroyed; Unity's == would
            // then call it null, yet it is still the key to remove.
            if (ReferenceEquals(item, null)) return;

            _hiddenLooks.Remove(item);
            _hidden.Remove(item);
        }

        // The pickup the hands are going for, and the routine doing it.
        private Component _pickingUp;
        /// <summary>
        /// Set to the same routine as _handsRoutine when a pickup starts, so CancelPickUp can tell
        /// a pickup from other hand work.
        /// </summary>
        private Coroutine _pickUpRoutine;

        /// <summary>
        /// Stops the hands going for one thing and leaves it to be picked up again.
        /// </summary>
        internal void CancelPickUp(Component thing)
        {
            if (thing == null) return;

            // Only the running pickup of this very thing is stopped.
            if (_handsRoutine != null && _handsRoutine == _pickUpRoutine && ReferenceEquals(_pickingUp, thing))
            {
                StopHands();

                // A weapon stowed halfway is not in the hand.
                if (_currentWeapon != null && _currentWeapon.Weapon != null && _currentWeapon.Weapon.Stowed
                    && SlotOf(_currentWeapon) >= 0) _currentWeapon = null;
            }

            // Made takeable again unless someone equipped it in the meantime.
            if (thing is WeaponPickup weapon)
            {
                if (!weapon.IsEquipped) weapon.Interactable = true;
            }
            else if (thing is ItemPickup item)
            {
                if (!item.IsEquipped) item.Interactable = true;
            }
        }

        /// <summary>
        /// Takes a piece off the body again without dropping it, and its effects with it.
        /// </summary>
        internal void UndoWear(ArmorPiece piece)
        {
            // Only a piece the outfit actually wears is removed, and only its own pickup's effects
            // are lifted; nothing that comes off with it is dropped here.
            var outfit = Outfit;
            if (outfit == null || piece == null || !outfit.Has(piece.transform)) return;

            outfit.TakeOff(piece);

            var pickup = piece.GetComponentInParent<ItemPickup>();
            if (pickup != null) RemoveEffects(pickup);
        }

        /// <summary>
        /// A thing let go of on a client stands in the world until the world process's own
        /// copy of it arrives.
        /// </summary>
        internal void ShownOff(Component thing)
        {
            if (!OnlineClient || thing == null) return;

            // The object to stand for is the saved root, else the item pickup above the thing,
            // else the thing's own object.
            var body = Saving.Things.Root(thing);
            if (body == null)
            {
                var item = thing.GetComponentInParent<ItemPickup>();
                body = item != null ? item.gameObject : thing.gameObject;
            }
            if (Net.Items.InteractNet.Claimed(body) || !Net.Replication.NetEntities.IdOf(body).IsNone) return;

            Net.Items.StandIn.Make(body, ContentOf(thing), Net.Items.StandIn.Life);
        }

        /// <summary>
        /// A temporary target that is not saved with the scene; the hand reaches for it for up to
        /// 0.35 s or until attached, and is released only if no hands routine began in the
        /// meantime.
        /// </summary>
        private IEnumerator ReachBriefly(Vector3 at)
        {
            var spot = new GameObject("Reach") {hideFlags = HideFlags.DontSave};
            spot.transform.position = at;
            hands.ReachForTransform(spot.transform);

            var waited = 0f;
            while (!hands.IsAttached && waited < 0.35f && _handsRoutine == null)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            if (_handsRoutine == null) hands.StopReachingForItem();
            Destroy(spot);
        }

        /// <summary>
        /// A dropped row shown on a client at once, as a stand-in tossed in front of the player.
        /// </summary>
        internal GameObject ShowDrop(StackKey key, uint amount, Vector2 toward)
        {
            var prefab = Net.Items.WorldItems.PickupPrefab();
            if (prefab == null || key.IsNone) return null;

            // A direction below 0.0001 squared length, 0.01 units, counts as none and the facing
            // is used.
            var direction = toward.sqrMagnitude > 0.0001f ? toward.normalized : FacingDirection();
            var at = Origin() + direction * dropDistance;
            var made = Instantiate(prefab, at, Quaternion.identity);
            var pickup = made.GetComponent<ItemPickup>();
            // A prefab without an ItemPickup is destroyed and nothing is shown.
            if (pickup == null)
            {
                Destroy(made);
                return null;
            }

            pickup.enabled = true;
            pickup.SetData(key.Item);
            pickup.SetAmount(amount);
            pickup.SetInstance(key.Inst);
            pickup.Toss(at, direction * throwForce, Ground);
            Net.Items.StandIn.Make(made, Net.Replication.NetContent.Of(key.Item), Net.Items.StandIn.Life);
            return made;
        }

        /// <summary>
        /// Whether using the item happens here - a whetstone opens the sharpening.
        /// </summary>
        internal bool UsesHere(StackKey key)
        {
            // Decided by the item's content id alone.
            return !key.IsNone && Saving.Content.Id(key.Item) == "item/Whetstone";
        }

        /// <summary>
        /// Whether one use spends the item: consumables and food that are not infinite and not
        /// bandages.
        /// </summary>
        internal bool UseCosts(StackKey key)
        {
            // Infinite items, and items neither consumable nor edible, are not spent.
            var item = key.Item;
            if (item == null || item.IsInfinite || item.ItemType != ItemType.Consumable && !Food.Edible(key))
                return false;

            // An item with a bandaging tool is not spent by this test.
            return Bandaging.ToolOf(item) == null;
        }

        internal bool ShowUse(StackKey key, Character patient = null)
        {
            // Starts a use as UseRow does but removes nothing from the bag; bandages go to the
            // given patient or the player.
            var item = key.Item;
            if (item == null) return false;

            // A whetstone opens sharpening on the held weapon, with no callback for using it up.
            if (UsesHere(key))
                return Honing.Open(CurrentWeaponHeld != null ? CurrentWeaponHeld.GetComponentInChildren<ProceduralWeapon>(true) : null, null);

            if (item.ItemType != ItemType.Consumable && !Food.Edible(key)) return false;

            var tool = Bandaging.ToolOf(item);
            if (tool != null)
            {
                // Without a character or its bandaging, a bandage cannot be used.
                return player != null && player.Bandaging != null
                    ? player.Bandaging.Begin(patient != null ? patient : player, tool.Value)
                    : false;
            }

            // Drinks start drinking; anything else is eaten through Food.Eaten.
            if (player != null && player.Drinking != null && Drinking.Drunk(item))
            {
                if (!player.Drinking.Begin(item)) return false;
            }
            else Food.Eaten(player, key, _characterStats, false);

            return true;
        }

        /// <summary>
        /// Takes a piece off and shows it fall on a client until the world process's copy arrives.
        /// </summary>
        internal void ShedForShow(ArmorPiece piece)
        {
            var outfit = Outfit;
            if (outfit == null || piece == null) return;

            foreach (var removed in outfit.TakeOff(piece))
            {
                var pickup = removed.GetComponentInParent<ItemPickup>();
                GameObject shown;
                if (pickup != null)
                {
                    RemoveEffects(pickup);
                    pickup.Toss(DropPosition(), Vector2.zero, Ground);
                    shown = pickup.gameObject;
                }
                else
                {
                    LooseArmor.Drop(removed, Ground, FacingDirection() * 0.8f, 0.5f);
                    shown = removed.gameObject;
                }

                Net.Items.StandIn.Make(shown, ContentOf(shown.transform), Net.Items.StandIn.Life);
            }
        }

        /// <summary>
        /// Takes an item or wears an armor piece at once, without the hands.
        /// </summary>
        public bool TakeNow(ItemPickup pickup)
        {
            // Refused for a pickup that is gone, not interactable or already equipped.
            if (pickup == null || !pickup.Interactable || pickup.IsEquipped) return false;

            var armor = pickup.GetComponentInChildren<ArmorPiece>(true);
            var outfit = Outfit;
            // Armor is worn only with a nonzero layer and an outfit; otherwise the pickup goes
            // into the bag as an item.
            var wears = armor != null && armor.layer != 0 && outfit != null;
            if (wears && !outfit.CanWear(armor, out _)) return false;
            if (!wears && pickup.ItemData == null) return false;

            if (wears) return Wear(pickup, armor, pickup.transform.position);

            // The pickup is destroyed only after the bag accepted it, and WorldThings is told it
            // was taken first.
            if (!AddItem(new StackKey(pickup.ItemData, pickup.Instance), pickup.Amount).Item1) return false;

            pickup.Interactable = false;
            Net.Items.WorldThings.Taken(pickup.gameObject);
            Destroy(pickup.gameObject);
            return true;
        }

        /// <summary>
        /// Takes a weapon at once, without the hands.
        /// </summary>
        public bool TakeWeaponNow(WeaponPickup pickup, bool offHand)
        {
            // Refused for a missing, equipped or non-interactable pickup, a missing character, or
            // a pickup without a weapon.
            if (pickup == null || pickup.IsEquipped || !pickup.Interactable || player == null || pickup.Weapon == null)
                return false;

            // Any hand work is stopped, since the weapon is taken at once.
            StopHands();
            if (pickup.Weapon is Quiver) return HangQuiver(pickup);
            // The off hand is tried when asked; if it refuses, the weapon goes to the main hand
            // instead.
            if (offHand && PickUpOffHand(pickup)) return true;

            // The held weapon is the cheapest slot to give up; if FindSlot picks it, it is thrown
            // out before the new one is equipped.
            var slot = FindSlot(SizeOf(pickup), _currentWeapon, out var evict);
            if (evict != null && evict == _currentWeapon)
            {
                var old = _currentWeapon;
                ClearSlot(old);
                Throw(old, ThrowDirection());
                _currentWeapon = null;
            }
            else if (_currentWeapon != null) StowOrDrop(_currentWeapon);

            // Equip uses the chosen slot when still free and fitting, otherwise finds another.
            Equip(pickup, true, slot);
            return true;
        }

        /// <summary>
        /// Drops part of a row at once, tossed toward <paramref name="toward"/>.
        /// </summary>
        public GameObject DropNow(StackKey key, uint amount, Vector2 toward)
        {
            // Refused when the row holds less than asked, so a partial drop does not happen.
            if (key.IsNone || amount == 0 || AmountOf(key) < amount) return null;
            if (!RemoveItem(key, amount).Item1) return null;

            // Same placement as ShowDrop: toward the given direction, or the facing when it is
            // nearly zero.
            var direction = toward.sqrMagnitude > 0.0001f ? toward.normalized : FacingDirection();
            var at = Origin() + direction * dropDistance;
            // Spawned with the row's instance so a tagged row stays tagged in the world.
            var made = Net.Items.WorldItems.Spawn(key.Item, (int)amount, at, Vector2.zero, key.Inst);
            var pickup = made != null ? made.GetComponent<ItemPickup>() : null;
            if (pickup != null) pickup.Toss(at, direction * throwForce, Ground);
            return made;
        }

        public bool UseNow(StackKey key, Character patient = null)
        {
            // Refused for an empty row or busy hands.
            if (key.IsNone || AmountOf(key) == 0 || _handsRoutine != null) return false;
            // A whetstone is refused here, so UseRow's sharpening path is not reached through
            // UseNow.
            if (Saving.Content.Id(key.Item) == "item/Whetstone") return false;

            // The patient defaults to the player.
            return UseRow(key, patient != null ? patient : player);
        }

        /// <summary>
        /// Lets go of a carried thing - asked for on a client when it sits in a slot.
        /// </summary>
        public void LetGoCarried(Component item)
        {
            // On a client a slotted thing is requested; anything else, or any thing offline, is
            // let go of at once.
            var slot = SlotOf(item);
            if (OnlineClient && slot >= 0)
            {
                // HeldSpot values from Slot0 on name the slots in order, so Slot0 plus the slot
                // index picks its spot.
                Net.Items.ItemsClient.LetGo(this, (Net.Items.HeldSpot)((int)Net.Items.HeldSpot.Slot0 + slot));
                return;
            }

            LetGo(item);
        }

        /// <summary>
        /// Lets go of what is in a hand, on the arm or in a slot, at once.
        /// </summary>
        public Component LetGoNow(Net.Items.HeldSpot spot, Vector2 toward)
        {
            // The arm shield is looked up only when that spot is asked for.
            var shield = spot == Net.Items.HeldSpot.Shield && player != null ? Shield.On(player) : null;
            var inSlot = spot >= Net.Items.HeldSpot.Slot0;
            // An empty spot returns null before the hands are stopped.
            if (spot == Net.Items.HeldSpot.Main && _currentWeapon == null
                || spot == Net.Items.HeldSpot.Off && _offHand == null
                || spot == Net.Items.HeldSpot.Shield && shield == null
                || inSlot && InSlot(spot - Net.Items.HeldSpot.Slot0) == null) return null;

            StopHands();

            if (inSlot)
            {
                var thing = InSlot(spot - Net.Items.HeldSpot.Slot0);
                LetGo(thing);
                return thing;
            }

            switch (spot)
            {
                case Net.Items.HeldSpot.Main:
                    if (_currentWeapon != null)
                    {
                        var main = _currentWeapon;
                        ClearSlot(main);
                        // The main weapon is thrown toward the given direction, or ThrowDirection
                        // when that is nearly zero.
                        Throw(main, toward.sqrMagnitude > 0.0001f ? toward.normalized : ThrowDirection());
                        if (main.Weapon != null) main.Weapon.InOffHand = false;
                        _currentWeapon = null;
                        return main;
                    }
                    break;
                case Net.Items.HeldSpot.Off:
                    if (_offHand != null)
                    {
                        var off = _offHand;
                        Drop(ref _offHand);
                        return off;
                    }
                    break;
                case Net.Items.HeldSpot.Shield:
                    if (shield != null)
                    {
                        ClearSlot(shield);
                        shield.Drop();
                        return shield;
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Takes the worn piece of that content off, at once.
        /// </summary>
        public bool TakeOffNow(ContentId piece)
        {
            var outfit = Outfit;
            if (outfit == null || piece.IsNone) return false;

            // The first worn piece of that content that the outfit still has is shed.
            foreach (var worn in outfit.Worn)
            {
                if (worn != null && ContentOf(worn) == piece && outfit.Has(worn.transform))
                {
                    Shed(worn);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stops whatever the hands are doing and lets go of what they carry.
        /// </summary>
        private void StopHands()
        {
            // A throw and its wind-up hold always end here, even with no routine running.
            _throwing = false;
            EndHold();
            if (_handsRoutine == null) return;

            StopCoroutine(_handsRoutine);
            _handsRoutine = null;
            _pickUpRoutine = null;
            _pickingUp = null;
            // An item the hand was carrying is dropped at the drop position, so it is not left
            // parented to the hand.
            if (_carried)
            {
                _carried.Drop(DropPosition());
                _carried = null;
            }

            if (hands != null)
            {
                hands.StopReaching();
                hands.StopReachingForItem();
            }
        }

        /// <summary>
        /// Starts a hands routine. A routine that ends before its first wait has freed the hands
        /// before StartCoroutine returns, so it is not kept as the running one.
        /// </summary>
        private Coroutine StartHands(IEnumerator routine)
        {
            // A routine that finishes before its first yield sets _handsEnded inside
            // StartCoroutine; returning null then keeps the caller's assignment from storing a
            // finished routine over the null the routine already wrote.
            _handsEnded = false;
            var started = StartCoroutine(Ending(routine));
            return _handsEnded ? null : started;
        }

        /// <summary>
        /// Wraps a routine so its end, however early, is marked in _handsEnded.
        /// </summary>
        private IEnumerator Ending(IEnumerator routine)
        {
            yield return routine;
            _handsEnded = true;
        }

        SavePhase ISaved.Phase => SavePhase.Late;

        JToken ISaved.Save()
        {
            var items = new JArray();
            foreach (var key in _itemOrder)
            {
                // Rows are saved in display order with content id and count; rows with an instance
                // add its table entry under "i".
                var row = new JObject { ["id"] = Saving.Content.Id(key.Item), ["n"] = _currentItems[key] };
                if (!key.IsPlain && Net.Items.Instances.TryGet(key.Inst, out var instance))
                    row["i"] = Net.Items.InstanceTable.Entry(key.Inst, instance);
                items.Add(row);
            }

            var slots = new JArray();
            for (var slot = 0; slot < 5; slot++)
            {
                // Each slot saves a world reference, or null when empty or when Ref gives none.
                slots.Add(_slots[slot] != null
                    ? (JToken)Saving.SaveWorld.Ref(_slots[slot]) ?? JValue.CreateNull()
                    : JValue.CreateNull());
            }

            var data = new JObject
            {
                ["items"] = items,
                ["selected"] = _selectedItemIndex,
                ["slots"] = slots,
                ["keys"] = new JArray(_keyOrder)
            };

            // A held weapon saves its slot index when it has a slot, else its own world reference.
            var main = Hand(_currentWeapon);
            var off = Hand(_offHand);
            if (main != null)
            {
                data["main"] = main;
                if (_currentWeapon.Weapon != null && _currentWeapon.Weapon.IsSheathed) data["sheathed"] = true;
            }

            if (off != null) data["off"] = off;

            var shield = player != null ? Shield.On(player) : null;
            if (shield != null)
            {
                // The arm shield saves itself when it sits in no slot, else its slot number.
                data["arm"] = SlotOf(shield) < 0
                    ? Saving.SaveWorld.Ref(shield)
                    : new JValue((long)SlotOf(shield));
            }

            return data;
        }

        /// <summary>
        /// A held weapon as its slot, or as itself when it is loose in the hand.
        /// </summary>
        private JToken Hand(WeaponPickup weapon)
        {
            if (weapon == null) return null;

            var slot = SlotOf(weapon);
            return slot < 0 ? Saving.SaveWorld.Ref(weapon) : new JValue((long)slot);
        }

        void ISaved.Load(JToken data)
        {
            // The running routine is stopped directly, without StopHands, so nothing it carried is
            // dropped.
            if (_handsRoutine != null)
            {
                StopCoroutine(_handsRoutine);
                _handsRoutine = null;
            }

            // Everything carried is discarded and the rows emptied before rebuilding, and the
            // totals cache is marked stale.
            PutAwayEverything();
            _currentItems.Clear();
            _itemOrder.Clear();
            _totalsStale = true;

            if (data["items"] is JArray items)
            {
                foreach (var row in items)
                {
                    // Rows with unknown content, a zero count, a repeated key, or a unique key
                    // with a count other than one are skipped.
                    var item = Saving.Content.Item((string)row["id"]);
                    var count = ((uint?)row["n"]).GetValueOrDefault();
                    var key = new StackKey(item, LoadInstance(row["i"]));
                    if (item == null || count == 0 || _currentItems.ContainsKey(key)) continue;
                    if (key.IsUnique && count != 1) continue;

                    _currentItems[key] = count;
                    _itemOrder.Add(key);
                }
            }

            // Rows were written directly, not through Put, so the weight is rebuilt and Replaced
            // raised instead of RowChanged.
            Reweigh();
            Replaced?.Invoke(this);
            // Restored as saved; Update's ValidateSelectedIndex moves it on if it no longer names
            // a row.
            _selectedItemIndex = ((int?)data["selected"]).GetValueOrDefault(-1);

            // Key order is restored only from a full list of five.
            if (data["keys"] is JArray keys && keys.Count == 5)
            {
                for (var key = 0; key < 5; key++) _keyOrder[key] = (int)keys[key];
            }

            // Without a character the things on the body are not rebuilt.
            if (player == null) return;

            if (data["slots"] is JArray slots)
            {
                for (var slot = 0; slot < 5 && slot < slots.Count; slot++)
                {
                    if (slots[slot].Type == JTokenType.Null) continue;

                    // Each slot thing is recreated at the holder and put back stowed: weapons are
                    // equipped to the holder, shields strapped.
                    var thing = Saving.SaveWorld.Take(slots[slot], weaponHolder.position);
                    if (thing == null) continue;

                    if (thing.TryGetComponent(out WeaponPickup pickup))
                    {
                        Assign(pickup, slot);
                        pickup.Equip(weaponHolder, player, hands, false);
                        pickup.Weapon.Stowed = true;
                    }
                    else if (thing.TryGetComponent(out Shield slotShield))
                    {
                        Strap(slotShield);
                        _slots[slot] = slotShield;
                        StowShield(slotShield);
                    }
                }
            }

            // Hands are restored after the slots, since a saved index refers to a slot filled
            // above.
            TakeOutAgain(data["main"], false);
            TakeOutAgain(data["off"], true);

            // An integer means the shield in that slot goes on the arm, after any shield already
            // there is stowed.
            if (data["arm"] is JValue arm && arm.Type == JTokenType.Integer)
            {
                if (InSlot((int)arm) is Shield strapped)
                {
                    StowShield(Shield.On(player));
                    strapped.Unstow();
                }
            }
            else if (data["arm"] is JObject loose)
            {
                // A saved object is a loose shield, recreated at the character and strapped.
                var made = Saving.SaveWorld.Take(loose, player.transform.position);
                if (made != null && made.TryGetComponent(out Shield looseShield)) Strap(looseShield);
            }

            // Sheathing comes last, once the main weapon is back in hand.
            if (((bool?)data["sheathed"]).GetValueOrDefault() && _currentWeapon != null && _currentWeapon.Weapon != null)
                _currentWeapon.Weapon.Sheathe();
        }

        /// <summary>
        /// The whole bag was replaced by a load.
        /// </summary>
        public static event Action<CharacterInventory> Replaced;

        private static InstanceId LoadInstance(JToken saved)
        {
            // No saved entry means no instance.
            if (saved == null) return InstanceId.None;

            var instance = Net.Items.InstanceTable.ReadEntry(saved, out var id);
            // An unreadable entry yields no instance; otherwise the entry goes into the table
            // under its saved id, and the returned id keys the row.
            return instance == null ? InstanceId.None : Net.Items.Instances.Table.Put(id, instance);
        }

        private void TakeOutAgain(JToken hand, bool offHand)
        {
            // An integer is a slot index, taken out by StartOut; a saved object was held loose.
            if (hand == null) return;

            if (hand.Type == JTokenType.Integer)
            {
                StartOut((WeaponSlot)(int)hand, offHand);
                return;
            }

            var made = Saving.SaveWorld.Take(hand, weaponHolder.position);
            if (made == null || !made.TryGetComponent(out WeaponPickup pickup)) return;

            // A loose off-hand weapon is recreated but laid on the ground at the character, not
            // held.
            if (offHand)
            {
                Saving.Things.Lay(made, player.transform.position, 0f, true);
                return;
            }

            // A loose main weapon is recreated and equipped in hand.
            Equip(pickup, true);
        }

        private void Strap(Shield shield)
        {
            // Already on this character: nothing to do; owned by someone else: dropped from them
            // first.
            if (shield.Owner == player) return;

            if (shield.Owner != null) shield.Drop();
            shield.Attach(player);
        }

        /// <summary>
        /// Discards everything the body carries, before a load puts its own back.
        /// </summary>
        private void PutAwayEverything()
        {
            // Only things still ours - weapons parented to the holder, shields owned by this
            // character - are discarded, while the slots and hands are emptied regardless.
            for (var slot = 0; slot < 5; slot++)
            {
                var thing = _slots[slot];
                _slots[slot] = null;
                if (Ours(thing)) Saving.SaveWorld.Discard(thing.gameObject);
            }

            if (Ours(_currentWeapon)) Saving.SaveWorld.Discard(_currentWeapon.gameObject);
            if (Ours(_offHand)) Saving.SaveWorld.Discard(_offHand.gameObject);
            _currentWeapon = null;
            _offHand = null;

            var shield = player != null ? Shield.On(player) : null;
            // The arm shield is discarded without the Ours check.
            if (shield != null) Saving.SaveWorld.Discard(shield.gameObject);
        }

        /// <summary>
        /// A weapon counts as ours only while parented to the holder; a shield only while its owner
        /// is this character.
        /// </summary>
        private bool Ours(Component item) => item switch
        {
            WeaponPickup weapon => weapon != null && weapon.transform.parent == weaponHolder,
            Shield shield => shield != null && shield.Owner == player,
            _ => false
        };

        public bool HandsBusy => _handsRoutine != null;
        public ProceduralHands Hands => hands;
        public Transform CenterHolder => centerHolder;
        public Transform WeaponHolder => weaponHolder;

        /// <summary>
        /// Whether this bag reads the player's keys: set in Awake for the local player's body and
        /// moved by KeysTo.
        /// </summary>
        private bool _ownKeys;
        /// <summary>
        /// The one hands coroutine; most actions start only while it is null, and each routine sets
        /// it back to null as it ends.
        /// </summary>
        private Coroutine _handsRoutine;
        /// <summary>
        /// Set by Ending when a hands routine finishes, read by StartHands.
        /// </summary>
        private bool _handsEnded;

        private static CharacterInventory _keysFrom;
        private CharacterStats _characterStats;
        /// <summary>
        /// An item held in the hand mid-carry; StopHands and OnDisable drop it when the carry is
        /// interrupted.
        /// </summary>
        private ItemPickup _carried;

        /// <summary>
        /// The bag that answers the player's keys.
        /// </summary>
        public static CharacterInventory Instance { get; private set; }
        public GameObject PickupPrefab => itemPickupPrefab;
        public WeaponPickup CurrentWeaponHeld => _currentWeapon;
        public bool HasWeapon => _currentWeapon != null;
        public WeaponType CurrentWeaponType => _currentWeapon != null ? _currentWeapon.WeaponType : WeaponType.None;

        /// <summary>
        /// Two reserved indices come before the rows.
        /// </summary>
        private int SlotCount => 2 + _itemOrder.Count;
        private bool HasSelectableItems => _itemOrder.Count > 0;
        public int SelectedIndex => _selectedItemIndex;

        /// <summary>
        /// null when nothing is selected
        /// </summary>
        [CanBeNull] public ItemData SelectedItem => GetData(_selectedItemIndex);

        /// <summary>
        /// Which row is selected - default when none.
        /// </summary>
        public StackKey SelectedKey => IsSlotFilled(_selectedItemIndex) ? _itemOrder[_selectedItemIndex - 2] : default;

        /// <summary>
        /// The frame the last throw started on.
        /// </summary>
        public int ThrowStartedFrame { get; private set; } = -1;

        /// <summary>
        /// Looked up on the character once and cached; stays null without a character.
        /// </summary>
        public Outfit Outfit => _outfit != null ? _outfit
            : _outfit = player != null ? player.GetComponent<Outfit>() : null;

        [CanBeNull]
        private ItemData GetData(int index)
        {
            // Indices 0 and 1 name no row.
            if (index >= 0 && index <= 1) return null;

            var row = index - 2;
            // Any other index outside the rows, negative ones included, also gives null.
            return row >= 0 && row < _itemOrder.Count ? _itemOrder[row].Item : null;
        }

        /// <summary>
        /// True only for an index that names a row.
        /// </summary>
        private bool IsSlotFilled(int index) => index >= 2
                                                && index - 2 < _itemOrder.Count;


        private void Awake()
        {
            // Registered first so even a bag disabled below is listed.
            EveryBag.Add(this);

            // True for any PlayerMovement above, local or not; Assign uses it to switch
            // auto-sheathe off for players.
            _isPlayer = GetComponentInParent<PlayerMovement>();
            // Only the local player's body owns the keys, and that bag becomes Instance.
            _ownKeys = PlayerMovement.Mine(GetComponentInParent<PlayerMovement>());
            if (_ownKeys) Instance = this;

            // Without a holder the component disables itself before finding the character, hands
            // and stats.
            if (weaponHolder == null)
            {
                Debug.LogError("CharacterInventory: no weapon holder assigned.", this);
                enabled = false;
                return;
            }

            if (player == null) player = GetComponentInParent<Character>();
            if (hands == null && player != null) hands = player.GetComponentInChildren<ProceduralHands>(true);

            if (player != null) _characterStats = player.GetComponentInChildren<CharacterStats>();
        }

        private void Start()
        {
            foreach (var pickup in weaponHolder.GetComponentsInChildren<WeaponPickup>(true))
            {
                // With kept gear coming, loose weapons under the holder that sit in no slot or
                // hand are destroyed whole.
                if (KeptGearComing && SlotOf(pickup) < 0 && pickup != _currentWeapon && pickup != _offHand)
                {
                    Destroy(Saving.Things.Root(pickup) ?? pickup.gameObject);
                    continue;
                }
                if (SlotOf(pickup) >= 0 || pickup == _currentWeapon || pickup == _offHand) continue;

                // The first loose weapon becomes the main weapon; the rest go into free slots or
                // are dropped where they are.
                if (_currentWeapon == null) Equip(pickup);
                else if (!Carry(pickup)) pickup.Drop(pickup.transform.position);
            }

            if (player != null)
            {
                // Shields already on the character get slots, staying on the arm where they are.
                foreach (var shield in player.GetComponentsInChildren<Shield>())
                    AdoptShield(shield);
            }

            // Bodies not allowed a kit stop here, without starting weapons, items or money.
            if (!NetBody.KitAllowed(player)) return;

            if (!KeptGearComing) SpawnStartingWeapons();

            if (startingItems != null)
            {
                foreach (var startingItem in startingItems)
                {
                    if (startingItem.item != null) AddItem(startingItem.item, startingItem.amount);
                }
            }

            if (startingMoney > 0) Games.Money.Give(startingMoney, this);
        }

        /// <summary>
        /// Off hand off a bag that has no prefabs of its own - an enemy's kit lands once he spawns.
        /// Shields and one-handed weapons only: a shield goes on the arm when one is free, a
        /// weapon into the off hand.
        /// </summary>
        public void EquipOffHand(GameObject prefab)
        {
            // Needs a prefab and a character; the work runs as a coroutine not tied to
            // _handsRoutine.
            if (prefab != null && player != null) StartCoroutine(EquipOffHandRoutine(prefab));
        }

        private IEnumerator EquipOffHandRoutine(GameObject startingOffHand)
        {
            // A shield prefab is spawned under the character and adopted into a slot.
            if (startingOffHand.GetComponent<Shield>() != null)
            {
                var shield = Instantiate(startingOffHand, player.transform.position, Quaternion.identity,
                    player.transform);
                AdoptShield(shield.GetComponent<Shield>());
                yield break;
            }

            var made = Instantiate(startingOffHand, weaponHolder.position, Quaternion.identity);
            var pickup = made.GetComponentInChildren<WeaponPickup>(true);
            if (pickup == null)
            {
                Debug.LogWarning($"CharacterInventory: off hand {startingOffHand.name} is neither a shield nor a weapon.", this);
                Destroy(made);
                yield break;
            }

            // Waits one frame so the spawned object's own Start has run before it is taken.
            yield return null;
            // Refused when the weapon is two-handed or the main weapon is, and the spawned object
            // is destroyed.
            if (!PickUpOffHand(pickup))
            {
                Debug.LogWarning($"CharacterInventory: {startingOffHand.name} cannot go in the off hand - it has to " +
                                 "be one-handed, and so does the main weapon.", this);
                Destroy(made);
            }
        }

        private void Update()
        {
            // Runs for every bag before input, zeroing a held wind-up that the hold coroutine sets
            // again later this frame.
            RestHeldWindup();
            TrySecondary();
            ValidateSelectedIndex();
            PruneSlots();
            KeepToHands();
            if (!_ownKeys) return; // another character's inventory - reading its keys would also eat this one's

            LetGoBroken();

            // While riding only the lance drop and the slot keys are read.
            if (Mounted)
            {
                if (!LetGoLance()) ReadSlotKeys();
                return;
            }

            // Putting down a carried thing takes precedence over dropping weapons.
            if (player != null && player.Carrying != null && player.Carrying.Active && Controls.Down(Control.DropWeapon))
            {
                player.Carrying.PutDown();
                return;
            }

            if (LetGoLance()) return;
            ReadSlotKeys();

            // Planting is requested on a client and done at once elsewhere.
            if (Controls.Down(Control.Plant) && _handsRoutine == null && Plantable() != null)
            {
                if (Net.Authority.IsClient) Net.Items.ItemsClient.Plant(this);
                else PlantNow(PlantDirection());
                return;
            }

            // Clients read the remaining keys as requests and stop here.
            if (Net.Authority.IsClient)
            {
                ReadRequestKeys();
                return;
            }

            // With the off-hand key held or no main weapon, the drop key lets go of the off-hand
            // weapon, else the arm shield.
            if (Controls.Down(Control.DropWeapon) && (OffHandKeyHeld || _currentWeapon == null)
                                                  && _handsRoutine == null && (_offHand != null || Shield.On(player) != null))
            {
                if (_offHand != null) Drop(ref _offHand);
                else Shield.On(player).Drop();
                return;
            }

            // A main weapon is dropped through DropRoutine, which draws a sheathed one first.
            if (Controls.Down(Control.DropWeapon) && _currentWeapon != null && _handsRoutine == null)
            {
                _handsRoutine = StartHands(DropRoutine());
                return;
            }

            if (Controls.Down(Control.DropItem) && _handsRoutine == null && HasSelectableItems)
            {
                DropItem(); // fire-and-forget by design - the routine drives the hands
                return;
            }

            if (Controls.Down(Control.UseItem) && _handsRoutine == null && HasSelectableItems)
            {
                UseSelectedItem();
                return;
            }

            if (Controls.Down(Control.PreviousItem))
            {
                SelectPrev();
                return;
            }

            if (Controls.Down(Control.NextItem))
            {
                SelectNext();
            }
        }

        /// <summary>
        /// A weapon broken in two is let go of - asked for on a client, at most twice a second.
        /// </summary>
        private void LetGoBroken()
        {
            // Only weapons still equipped count, so one already let go of does not ask again.
            var drawnBroken = _currentWeapon != null && _currentWeapon.IsEquipped
                              && _currentWeapon.Weapon != null && _currentWeapon.Weapon.BrokenInTwo;
            var offBroken = _offHand != null && _offHand.IsEquipped
                            && _offHand.Weapon != null && _offHand.Weapon.BrokenInTwo;

            if ((!drawnBroken && !offBroken) || _handsRoutine != null) return;

            if (Net.Authority.IsClient)
            {
                // A client asks at most every half second until the answer lands.
                if (Time.time - _brokenAsked < 0.5f) return;
                _brokenAsked = Time.time;
                Net.Items.ItemsClient.LetGo(this, drawnBroken ? Net.Items.HeldSpot.Main : Net.Items.HeldSpot.Off);
                return;
            }

            // The main weapon goes first; a broken off-hand weapon follows on a later frame.
            if (drawnBroken) { Drop(ref _currentWeapon); return; }
            Drop(ref _offHand);
        }

        /// <summary>
        /// With empty hands the drop key puts a mounted lance down.
        /// </summary>
        private bool LetGoLance()
        {
            // Offline only, with the main hand empty and no routine, and only when the character
            // has an active Lance.
            if (!Controls.Down(Control.DropWeapon) || _currentWeapon != null || _handsRoutine != null
                || Net.Authority.Online || player == null || !player.TryGetComponent(out Lance lance)
                || !lance.isActiveAndEnabled) return false;

            lance.PutDown();
            return true;
        }

        /// <summary>
        /// The client's keys - the same meanings, asked of the world process instead of done.
        /// </summary>
        private void ReadRequestKeys()
        {
            // The same choices as the direct keys, sent to the world process instead of acted on.
            if (Controls.Down(Control.DropWeapon) && (OffHandKeyHeld || _currentWeapon == null)
                                                  && _handsRoutine == null && (_offHand != null || Shield.On(player) != null))
            {
                Net.Items.ItemsClient.LetGo(this, _offHand != null ? Net.Items.HeldSpot.Off : Net.Items.HeldSpot.Shield);
                return;
            }

            if (Controls.Down(Control.DropWeapon) && _currentWeapon != null && _handsRoutine == null)
            {
                Net.Items.ItemsClient.LetGo(this, Net.Items.HeldSpot.Main);
                return;
            }

            if (Controls.Down(Control.DropItem) && _handsRoutine == null && HasSelectableItems)
            {
                DropItem();
                return;
            }

            if (Controls.Down(Control.UseItem) && _handsRoutine == null && HasSelectableItems)
            {
                // Uses through UseSelected, which requests on a client.
                UseSelected();
                return;
            }

            if (Controls.Down(Control.PreviousItem))
            {
                SelectPrev();
                return;
            }

            if (Controls.Down(Control.NextItem))
            {
                SelectNext();
            }
        }

        private void OnDisable()
        {
            // Ends a throw and any hands routine when the component turns off, dropping what the
            // hand carried so it is not left parented to it.
            _throwing = false;
            EndHold();
            if (_handsRoutine != null)
            {
                StopCoroutine(_handsRoutine);
                _handsRoutine = null;
                if (_carried)
                {
                    _carried.Drop(DropPosition());
                    _carried = null;
                }

                if (hands != null)
                {
                    hands.StopReaching();
                    hands.StopReachingForItem();
                }
            }
        }

        // Pick what to throw away in the inspector, then press the button
        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        private void DebugDrop()
        {
            // Inspector button: the chosen kind of thing is dropped at once.
            switch (debugToDrop)
            {
                case DropSelect.Weapon:
                    Drop(ref _currentWeapon);
                    break;
                case DropSelect.Helmet:
                    Drop(helmet: true);
                    break;
                case DropSelect.Chestplate:
                    Drop(chestplate: true);
                    break;
                case DropSelect.Item:
                    DropItem();
                    break;
            }
        }


        private string ValidateSelectedIndex()
        {
            // Returns null when the selection stands, or a reason after moving it. With 3 rows
            // (indices 2 to 4): -1 becomes 2, 7 becomes 4, and 1 becomes 2.
            if (!HasSelectableItems)
            {
                _selectedItemIndex = -1;
                return "inventory empty";
            }

            if (IsSlotFilled(_selectedItemIndex)) return null; // valid already - nothing to report

            _selectedItemIndex = _selectedItemIndex < 0 ? NextSlot(-1, +1)
                : _selectedItemIndex >= SlotCount ? NextSlot(SlotCount, -1)
                : NextSlot(_selectedItemIndex, +1);
            return "slot wasn't found, set next available slot";
        }

        private int NextSlot(int start, int direction)
        {
            // Steps from start in the given direction, wrapping around SlotCount, and returns the
            // first index naming a row, or -1 after a full lap. With 3 rows, from 4 forward it
            // tries 0, 1, then gives 2.
            var count = SlotCount;
            // An out-of-range start begins just before the first index going forward or just after
            // the last going back.
            if (start < 0 || count <= start) start = direction > 0 ? -1 : count;

            for (var step = 1; step <= count; step++)
            {
                var candidate = (start + direction * step) % count;
                // The % of a negative number is negative in C#, so count is added back to wrap
                // backward.
                if (candidate < 0) candidate += count;
                if (IsSlotFilled(candidate)) return candidate;
            }

            return -1;
        }

        /// <summary>
        /// Moves one row before another (before &lt; 0: to the end), the selection following the
        /// row it was on.
        /// </summary>
        public void MoveRow(int from, int before)
        {
            // A before index at or past the row count is refused; -1 is the way to move a row to
            // the end.
            if (from < 0 || from >= _itemOrder.Count || before >= _itemOrder.Count || from == before) return;

            // The selected key is remembered so the index can follow whichever row it was on.
            var selected = IsSlotFilled(_selectedItemIndex) ? _itemOrder[_selectedItemIndex - 2] : default;
            var saved = _itemOrder[from];
            _itemOrder.RemoveAt(from);

            // Removal shifted later rows down one, so a target after the source is reduced by one:
            // in A B C D, moving 0 before 3 gives B C A D.
            if (before < 0) _itemOrder.Add(saved);
            else _itemOrder.Insert(before > from ? before - 1 : before, saved);

            // A default key is not found, leaving the index unchanged when nothing was selected.
            var at = _itemOrder.IndexOf(selected);
            if (at >= 0) _selectedItemIndex = at + 2;
        }

        public void Select(int index)
        {
            _selectedItemIndex = index;
            // An invalid index is moved to the next row and the reason logged as a warning.
            var reason = ValidateSelectedIndex();
            if (reason != null) Debug.LogWarning(reason, this);
        }

        public bool UseSelected()
        {
            // Refused while the hands are busy or the bag is empty.
            if (_handsRoutine != null || !HasSelectableItems) return false;

            return OnlineClient ? Net.Items.ItemsClient.Use(this, SelectedKey) : UseSelectedItem();
        }

        public void SelectNext() => StepSlot(+1);
        public void SelectPrev() => StepSlot(-1);

        private void StepSlot(int direction)
        {
            // An empty bag clears the selection.
            if (!HasSelectableItems)
            {
                _selectedItemIndex = -1;
                return;
            }

            _selectedItemIndex = NextSlot(_selectedItemIndex, direction);
        }

        public void DropMain() => Drop(ref _currentWeapon);

        /// <summary>
        /// Everything the body holds comes off at death. Gifted and arena-granted gear expires
        /// instead of lying on the ground.
        /// </summary>
        public void DropDeathWeapons()
        {
            // Only the process that decides drops things at death.
            if (!Net.Authority.Decides) return;

            StopHands();
            var held = new List<Component>();
            // Weapons and shields are found by searching the character rather than by slot, so
            // loose ones are included; only equipped weapons and owned shields count.
            foreach (var weapon in (player != null ? player.gameObject : gameObject).GetComponentsInChildren<WeaponPickup>(true))
            {
                if (weapon.IsEquipped) held.Add(weapon);
            }

            foreach (var shield in (player != null ? player.gameObject : gameObject).GetComponentsInChildren<Shield>(true))
            {
                if (shield.Owner != null) held.Add(shield);
            }

            foreach (var thing in held)
            {
                // Marked gifts, arena grants and anything during a gunfight expire instead of
                // being dropped.
                if (Net.Admin.DevGift.Marks(thing) || Modes.Brawl.Grants.Given(thing.gameObject.name) || Modes.Brawl.Gunfight.Active)
                {
                    ClearSlot(thing);
                    Net.Items.ItemsServer.Expire(thing.gameObject);
                }
                else LetGo(thing);
            }
        }

        /// <summary>
        /// Lets go of a weapon or shield, wherever it is carried.
        /// </summary>
        public void LetGo(Component item)
        {
            // The slot is freed first; hand weapons are then dropped through their hand, and other
            // equipped weapons where they are.
            ClearSlot(item);
            if (item is WeaponPickup weapon)
            {
                if (weapon == _currentWeapon) Drop(ref _currentWeapon);
                else if (weapon == _offHand) Drop(ref _offHand);
                else if (weapon.IsEquipped) weapon.Drop(weapon.transform.position);
            }
            else if (item is Shield shield) shield.Drop();
        }

        /// <summary>
        /// Forgets a weapon that stays where it is - neither in a slot nor in a hand any more.
        /// </summary>
        public void LeaveIn(WeaponPickup weapon)
        {
            // Only a thing it carried is forgotten; the object itself is left where it is.
            if (weapon == null) return;

            ClearSlot(weapon);
            if (weapon == _currentWeapon) _currentWeapon = null;
            else if (weapon == _offHand) _offHand = null;

            if (weapon.Weapon != null) weapon.Weapon.InOffHand = false;
        }

        /// <summary>
        /// Straps a dropped shield into a free slot, stowed.
        /// </summary>
        public bool CarryShield(Shield shield)
        {
            // Only a dropped shield, and only into a free slot; a slot that would need an eviction
            // refuses.
            if (shield == null || player == null || !shield.Dropped) return false;

            var slot = FindSlot(shield.Size, null, out var evict);
            if (slot < 0 || evict != null) return false;

            shield.Attach(player);
            Assign(shield, slot);
            StowShield(shield);
            return true;
        }

        /// <summary>
        /// Everything off the body where it stands - weapon in hand and every armor piece.
        /// </summary>
        public void DropEquipment()
        {
            // Only the main weapon; the off hand and arm shield stay.
            Drop(ref _currentWeapon);
            if (Outfit == null) return;
            // The worn list is copied because Shed changes it.
            foreach (var piece in new List<ArmorPiece>(Outfit.Worn))
            {
                if (piece != null && Outfit.Has(piece.transform)) Shed(piece);
            }
        }

        /// <summary>
        /// One piece off the body - asked for on a client.
        /// </summary>
        public void TakeOff(ArmorPiece piece)
        {
            if (piece == null || Outfit == null || !Outfit.Has(piece.transform)) return;

            if (OnlineClient) { Net.Items.ItemsClient.TakeOff(this, piece); return; }
            Shed(piece);
        }

        public void Drop(bool weapon = false, bool helmet = false, bool chestplate = false)
        {
            if (weapon)
            {
                Drop(ref _currentWeapon);
                Drop(ref _offHand);
            }

            // Each flag takes off only the outermost piece of that spot.
            if (helmet) TakeOffOutermost(Outfit.Spot.Head);

            if (chestplate) TakeOffOutermost(Outfit.Spot.Body);
        }

        private void TakeOffOutermost(Outfit.Spot spot)
        {
            var outfit = Outfit;
            ArmorPiece top = null;
            if (outfit == null) return;

            // The piece with the highest layer on the spot counts as outermost.
            foreach (var piece in outfit.Worn)
            {
                if (Player.Outfit.SpotOf(piece.layer) != spot) continue;
                if (top == null || piece.layer > top.layer) top = piece;
            }

            if (top != null) Shed(top);
        }

        /// <summary>
        /// Off the body, with everything that comes off with it, dropped in front of it.
        /// </summary>
        private void Shed(ArmorPiece piece)
        {
            var outfit = Outfit;
            if (outfit == null || piece == null) return;

            // TakeOff returns the piece and everything that came off with it; pickups are dropped
            // with their effects lifted, loose armor falls in front.
            foreach (var removed in outfit.TakeOff(piece))
            {
                var pickup = removed.GetComponentInParent<ItemPickup>();
                if (pickup != null)
                {
                    RemoveEffects(pickup);
                    pickup.Toss(DropPosition(), Vector2.zero, Ground);
                }
                else LooseArmor.Drop(removed, Ground, FacingDirection() * 0.8f, 0.5f);
            }
        }

        /// <param name="physically">False removes the row without spawning the world item.</param>
        public (bool, string) DropItem(uint amount = 1, bool physically = true)
        {
            // Validation clears the selection when the bag is empty.
            ValidateSelectedIndex();
            if (_selectedItemIndex < 0) return (false, "inventory empty");

            // On a client the selected row is requested; "not now" means the request was not sent.
            if (OnlineClient)
                return Net.Items.ItemsClient.Drop(this, SelectedKey, amount) ? (true, null) : (false, "not now");

            return DropSlot(_selectedItemIndex, amount, physically);
        }

        /// <summary>
        /// The hand follows an item being dragged in the inventory.
        /// </summary>
        public void BeginItemDrag()
        {
            // Skipped while the hands are busy, so a drag does not pull the hand from its work.
            if (_handsRoutine != null || hands == null || centerHolder == null) return;

            hands.ReachForTransform(centerHolder);
        }

        public void EndItemDrag()
        {
            if (_handsRoutine != null || hands == null) return;

            hands.StopReachingForItem();
        }

        /// <summary>
        /// Per-item totals across every row of the kind.
        /// </summary>
        private readonly Dictionary<ItemData, uint> _totals = new Dictionary<ItemData, uint>();
        /// <summary>
        /// Set by Put and Load; Totals rebuilds the sums only when this is true.
        /// </summary>
        private bool _totalsStale;

        private Dictionary<ItemData, uint> Totals()
        {
            // Rebuilt lazily: a plain row of 3 arrows and a tagged row of 2 give arrows 5.
            if (!_totalsStale) return _totals;

            _totals.Clear();
            foreach (var key in _itemOrder)
            {
                _totals.TryGetValue(key.Item, out var sum);
                _totals[key.Item] = sum + _currentItems[key];
            }

            _totalsStale = false;
            return _totals;
        }

        public bool HasItem(ItemData item, out uint amount)
        {
            // True with the total across all of the item's rows.
            return Totals().TryGetValue(item, out amount);
        }

        public bool HasItem(ItemData item, uint amount)
        {
            var contains = Totals().TryGetValue(item, out var owned);
            // True only when the item's total across all its rows reaches the amount.
            return contains && !(owned < amount);
        }

        public Dictionary<ItemData, uint> ToDictionary()
        {
            // Returns the live cache, not a copy; it is rebuilt in place after the next row
            // change.
            return Totals();
        }

        public KeyValuePair<ItemData, uint> PairAt(int index)
        {
            // index is a row in display order, starting at 0.
            return new KeyValuePair<ItemData, uint>(_itemOrder[index].Item, _currentItems[_itemOrder[index]]);
        }

        public ItemData ItemAt(int index) => _itemOrder[index].Item;
        public StackKey KeyAt(int index) => _itemOrder[index];
        public uint CountAt(int index) => _currentItems[_itemOrder[index]];

        public uint AmountOf(ItemData item) => Totals().TryGetValue(item, out var amount) ? amount : 0;

        public uint AmountOf(StackKey key) => _currentItems.TryGetValue(key, out var amount) ? amount : 0;

        public int ItemsCount() => _currentItems.Count;

        public IReadOnlyList<StackKey> Rows => _itemOrder;

        public void Clear()
        {
            // A copy of the order is walked since each removal edits it; on a client Mirrored
            // refuses each removal.
            foreach (var key in _itemOrder.ToList())
                RemoveItem(key, _currentItems[key]);
        }


        /// <summary>
        /// The way the player faces.
        /// </summary>
        private Vector2 FacingDirection()
        {
            // Without a character the facing is down.
            if (player == null) return Vector2.down;

            return player.LastDirection switch
            {
                Dir.Up => Vector2.up,
                Dir.Left => Vector2.left,
                Dir.Right => Vector2.right,
                _ => Vector2.down
            };
        }

        private Vector3 DropPosition()
        {
            // origin is the holder, else the bag's own position.
            var origin = weaponHolder != null ? (Vector2)weaponHolder.position : (Vector2)transform.position;
            var forward = FacingDirection();

            // Off a mount the thing lands beside it.
            if (FromSaddle(out var fromSpot))
                return fromSpot;

            return origin + forward * dropDistance;
        }

        /// <summary>
        /// Goes for a weapon on the ground with the hands: the old one is put away or thrown,
        /// the hand reaches, and the new one is taken up.
        /// </summary>
        public void PickUp(WeaponPickup pickup)
        {
            // Refused for an equipped, non-interactable or missing pickup, busy hands, or a
            // two-handed weapon blocked by a shield on the arm.
            if (pickup == null || pickup.IsEquipped || !pickup.Interactable || _handsRoutine != null || ShieldInTheWay(pickup)) return;

            // Quivers go straight to a slot without the hands.
            if (pickup.Weapon is Quiver)
            {
                HangQuiver(pickup);
                return;
            }

            // With the off-hand key held, a weapon the off hand accepts goes there at once.
            if (_ownKeys && OffHandKeyHeld && PickUpOffHand(pickup)) return;

            // Made not interactable at once so nothing else takes it while the hands go for it.
            pickup.Interactable = false;
            _pickingUp = pickup;
            _handsRoutine = StartHands(PickUpRoutine(pickup));
            _pickUpRoutine = _handsRoutine;
        }

        /// <summary>
        /// A two-handed weapon cannot be taken up while the player has a shield on the arm.
        /// </summary>
        public bool ShieldInTheWay(WeaponPickup pickup) =>
            _ownKeys && pickup.Weapon != null && !pickup.Weapon.oneHanded && player != null && Shield.On(player) != null;

        private IEnumerator PickUpRoutine(WeaponPickup pickup)
        {
            // Out of reach at the start ends the pickup before anything is moved.
            if (!WithinReach(pickup))
            {
                pickup.Interactable = true;
                _handsRoutine = null;
                yield break;
            }

            // The held weapon is the cheapest slot to give up; if FindSlot picks it, it is thrown
            // aside below.
            var slot = FindSlot(SizeOf(pickup), _currentWeapon, out var evict);
            if (evict != null && evict == _currentWeapon)
            {
                // The held weapon is the one making room - it is thrown aside.
                var old = _currentWeapon;
                // A sheathed weapon is drawn before it is thrown; if it left the hand meanwhile,
                // nothing is thrown.
                yield return DrawIfSheathed(old);
                if (_currentWeapon == old)
                {
                    ClearSlot(old);
                    Throw(old, ThrowDirection());
                    _currentWeapon = null;
                }
            }
            else if (_currentWeapon != null) yield return PutAway(_currentWeapon);

            // Checked again because the player may have walked off, or someone else taken it,
            // during the put-away.
            if (!WithinReach(pickup) || pickup.IsEquipped)
            {
                if (pickup) pickup.Interactable = true;
                _handsRoutine = null;
                yield break;
            }

            GameObject hold = null;
            if (hands != null)
            {
                // Reaches for the weapon when its grip is within reach, else for a helper point on
                // the pickup closest to the player.
                var grip = pickup.Weapon != null ? pickup.Weapon.mainGrip : null;
                if (grip == null || WithinReach(grip)) hands.ReachFor(pickup.Weapon);
                else hands.ReachForTransform(HoldOf(pickup, grip, out hold));

                var waited = 0f;
                // A timeout does not cancel: the weapon is equipped even if the hand never
                // attached.
                while (!hands.IsAttached && waited < handsTimeout)
                {
                    if (!pickup || !WithinReach(pickup) || pickup.IsEquipped)
                    {
                        hands.StopReaching();
                        hands.StopReachingForItem();
                        if (hold) Destroy(hold);
                        if (pickup) pickup.Interactable = true;
                        _handsRoutine = null;
                        yield break;
                    }

                    waited += Time.deltaTime;
                    yield return null;
                }
            }

            // The slot chosen before the waits; Equip finds another if it has filled meanwhile.
            Equip(pickup, true, slot);
            if (hands != null) hands.StopReaching();
            if (hold)
            {
                hands.StopReachingForItem();
                Destroy(hold);
            }

            _handsRoutine = null;
        }

        private IEnumerator DropRoutine()
        {
            // The weapon is remembered so nothing is dropped if a different one is in hand after
            // the draw.
            var old = _currentWeapon;
            yield return DrawIfSheathed(old);
            if (_currentWeapon == old) Drop(ref _currentWeapon);
            _handsRoutine = null;
        }

        /// <summary>
        /// Draws a sheathed weapon and waits for it to come out.
        /// </summary>
        private IEnumerator DrawIfSheathed(WeaponPickup pickup)
        {
            var weapon = pickup != null ? pickup.Weapon : null;
            // Nothing to wait for without a weapon or when it is already drawn.
            if (weapon == null || weapon.IsDrawn) yield break;

            weapon.Draw(false);
            var waited = 0f;
            while (!weapon.IsDrawn && waited < handsTimeout)
            {
                // A weapon no longer equipped ends the wait early.
                if (!pickup.IsEquipped) yield break;

                waited += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Unity's implicit bool makes a missing or destroyed transform count as out of reach.
        /// </summary>
        private bool WithinReach(Transform t) => t && Vector2.Distance(ReachOrigin, t.position) <= ReachRange;

        /// <summary>
        /// Measured to the pickup's nearest point, so a long weapon can be reached by its near end.
        /// </summary>
        private bool WithinReach(WeaponPickup pickup) => pickup && Vector2.Distance(ReachOrigin, NearestOf(pickup)) <= ReachRange;

        private Vector2 ReachOrigin => player != null ? (Vector2)player.transform.position : Origin();

        /// <summary>
        /// Stats scale the reach: the default 1.5 with a multiplier of 1.2 reaches 1.8.
        /// </summary>
        private float ReachRange => pickupReach * (_characterStats ? _characterStats.ReachMultiplier : 1f);

        /// <summary>
        /// The point of the pickup nearest the player.
        /// </summary>
        private Vector2 NearestOf(WeaponPickup pickup)
        {
            var field = pickup.pickupCollider;
            // A disabled or inactive collider falls back to the pickup's position.
            if (field == null || !field.enabled || !field.gameObject.activeInHierarchy) return pickup.transform.position;

            return field.ClosestPoint(ReachOrigin);
        }

        /// <summary>
        /// What the hand reaches for: the grip when it is within reach, otherwise a point made on
        /// the pickup nearest the player.
        /// </summary>
        private Transform HoldOf(WeaponPickup pickup, Transform grip, out GameObject made)
        {
            made = null;
            // A reachable grip needs no helper.
            if (grip == null || WithinReach(grip)) return grip;

            // A helper point not saved with the scene, parented to the pickup so it moves with it;
            // the caller destroys it.
            made = new GameObject("Hold") {hideFlags = HideFlags.DontSave};
            made.transform.SetParent(pickup.transform, false);
            made.transform.position = NearestOf(pickup);
            return made.transform;
        }

        /// <summary>
        /// The secondary button throws a throwable weapon that has no secondary of its own.
        /// </summary>
        private void TrySecondary()
        {
            // Needs a character pressing secondary, a main weapon and free hands, and not rolling.
            if (player == null || !player.SecondaryPressed || _currentWeapon == null || _handsRoutine != null) return;
            if (player.IsRolling) return;

            var weapon = _currentWeapon.Weapon;
            // Weapons with their own secondary, weapons that cannot be thrown, and arenas without
            // throws are skipped.
            if (weapon == null || weapon.HandlesSecondary || !weapon.throwable || !ThrowsAllowed) return;
            if (weapon.IsAttacking) return;

            // Records the frame the throw began.
            ThrowStartedFrame = Time.frameCount;
            _handsRoutine = StartHands(ThrowRoutine());
        }

        public bool ThrowWeapon()
        {
            // Refused without a main weapon, with busy hands, or when the arena forbids throws.
            if (_currentWeapon == null || _handsRoutine != null || !ThrowsAllowed) return false;

            ThrowStartedFrame = Time.frameCount;
            _handsRoutine = StartHands(ThrowRoutine());
            return true;
        }

        /// <summary>
        /// Read from the current arena rules.
        /// </summary>
        public static bool ThrowsAllowed => Modes.Brawl.ArenaRules.Current.Throws;

        private IEnumerator ThrowRoutine()
        {
            // The weapon is remembered so the throw stops if a different one is in hand after a
            // wait.
            var held = _currentWeapon;
            _throwing = true;
            // Reset so a previous throw's answer does not end this one's hold.
            _thrownSeen = false;
            yield return DrawIfSheathed(held);

            if (_currentWeapon == held)
            {
                yield return WindUpThrow(held);
                if (_currentWeapon == held)
                {
                    // A puppet body waits for the world process to throw.
                    if (Net.Authority.Online && Net.Authority.IsPuppet(player)) yield return HoldWindup(held);
                    else Hurl(ref _currentWeapon, AimDirection());
                }
            }

            _throwing = false;
            _handsRoutine = null;
        }

        private IEnumerator WindUpThrow(WeaponPickup held)
        {
            var weapon = held != null ? held.Weapon : null;
            if (weapon == null || throwWindup <= 0f) yield break;

            // Faster attack speed shortens the wind-up: 0.22 / 1.1 = 0.2 s; the divisor is at
            // least 0.1, so the longest is 2.2 s.
            var windup = throwWindup / (_characterStats ? Mathf.Max(0.1f, _characterStats.AttackSpeedMultiplier) : 1f);
            var elapsed = 0f;
            while (elapsed < windup && _currentWeapon == held)
            {
                elapsed += Time.deltaTime;
                // Ramps the pose from 0 to 1 over the wind-up.
                weapon.Windup = Mathf.Clamp01(elapsed / windup);
                yield return null;
            }

            // Back to rest after the ramp or when the weapon left the hand.
            weapon.Windup = 0f;
        }

        private void Hurl(ref WeaponPickup weapon) => Hurl(ref weapon, AimDirection());

        private void Hurl(ref WeaponPickup weapon, Vector2 direction)
        {
            // Unity's implicit bool also stops a destroyed weapon.
            if (!weapon) return;

            // A nearly zero direction falls back to the facing.
            if (direction.sqrMagnitude < 0.0001f) direction = FacingDirection();
            direction = direction.normalized;

            var flying = weapon.Weapon;
            // A weapon's own throw speed, else throwForce.
            var speed = flying != null ? flying.throwSpeed : throwForce;
            var from = Origin() + direction * dropDistance;
            var velocity = direction * speed;
            var number = ThrowNumber();
            var thrown = Release(ref weapon, from, velocity, number);
            // A key-owning client also sends the throw with its number, so the world process can
            // repeat it under the same seed.
            if (OnlineClient) Net.Items.ItemsClient.Throw(thrown, Net.Npcs.NpcNet.IdOfAny(player), number, from, velocity);
        }

        private Vector2 AimDirection()
        {
            // Without a character the facing is used.
            if (player == null) return FacingDirection();

            var toAim = player.AimPoint - Origin();
            return toAim.sqrMagnitude > 0.0001f ? toAim.normalized : FacingDirection();
        }

        private void Drop(ref WeaponPickup weapon)
        {
            // A missing or no-longer-equipped weapon is only forgotten: its slot freed and the
            // field cleared.
            if (!weapon || !weapon.IsEquipped)
            {
                ClearSlot(weapon);
                weapon = null;
                return;
            }

            ClearSlot(weapon);
            Throw(weapon, ThrowDirection());
            if (weapon.Weapon != null) weapon.Weapon.InOffHand = false;
            weapon = null;
        }

        private void Throw(WeaponPickup weapon, Vector2 direction)
        {
            // Tossed from dropDistance in front of the origin at throwForce, landing at Ground.
            weapon.Toss(Origin() + direction * dropDistance, direction * throwForce, Ground);
            ShownOff(weapon);
        }

        /// <summary>
        /// Where a dropped thing comes to rest - beside the mount when riding.
        /// </summary>
        private float Ground
        {
            get
            {
                // Riding with a spot beside the mount lands things at that spot's height.
                if (player != null && player.Riding != null && player.Riding.Beside(out var beside)) return beside.y;

                // Without a character things land half a unit below the bag.
                return player != null ? player.GroundY : transform.position.y - 0.5f;
            }
        }

        private bool FromSaddle(out Vector2 from)
        {
            from = default;
            if (player == null || player.Riding == null || !player.Riding.Beside(out var beside)) return false;

            // Height is the holder above the ground, at least 0.2, else 0.8: a holder at y 1.5
            // over ground 0.5 gives 1.0.
            var height = weaponHolder != null ? Mathf.Max(0.2f, weaponHolder.position.y - player.GroundY) : 0.8f;
            from = beside + Vector2.up * height;
            return true;
        }

        public WeaponPickup OffHandHeld => _offHand;

        /// <summary>
        /// Both weapons must be equipped and count as weapons.
        /// </summary>
        public bool DualWielding => _offHand != null && _currentWeapon != null && _offHand.IsEquipped
                                    && _currentWeapon.IsEquipped && _offHand.Weapon.IsWeapon && _currentWeapon.Weapon.IsWeapon;

        public void DropOffHand()
        {
            if (_offHand != null) Drop(ref _offHand);
        }

        /// <summary>
        /// Frees the off hand, and the main hand of a two-handed weapon, for a shield.
        /// </summary>
        public void MakeRoomForShield()
        {
            // The off hand goes, and a two-handed main weapon too; each is stowed on its slot or
            // dropped when loose.
            StowOrDrop(_offHand);
            if (_currentWeapon != null && _currentWeapon.Weapon != null && !_currentWeapon.Weapon.oneHanded)
                StowOrDrop(_currentWeapon);
        }

        /// <summary>
        /// With LeftAlt chosen, RightAlt also counts.
        /// </summary>
        private bool OffHandKeyHeld =>
            Input.GetKey(offHandKey) || offHandKey == KeyCode.LeftAlt && Input.GetKey(KeyCode.RightAlt);

        /// <summary>
        /// Takes a one-handed weapon into the off hand - only beside a one-handed main weapon.
        /// </summary>
        public bool PickUpOffHand(WeaponPickup pickup)
        {
            // Only a free one-handed weapon the left hand can hold, and only beside a one-handed
            // main weapon.
            if (pickup == null || pickup.IsEquipped || pickup.Weapon == null || !pickup.Weapon.oneHanded
                || !CanHold(pickup.Weapon, true)) return false;
            if (_currentWeapon != null && _currentWeapon.Weapon != null && !_currentWeapon.Weapon.oneHanded) return false;

            // The current off-hand weapon is cheapest to give up; whatever is in the chosen slot
            // is evicted.
            var slot = FindSlot(SizeOf(pickup), _offHand, out var evict);
            if (evict != null) Evict(evict);

            // The arm shield and the old off-hand weapon are put away first.
            StowShield(Shield.On(player));
            StowOrDrop(_offHand);
            // Without any fitting slot the weapon is still held, loose.
            if (slot >= 0) Assign(pickup, slot);

            pickup.Equip(weaponHolder, player, hands, true);
            pickup.Weapon.InOffHand = true;
            pickup.Weapon.Stowed = false;
            _offHand = pickup;
            return true;
        }

        /// <summary>
        /// Carries a thing loose in the off hand, without a slot.
        /// </summary>
        public bool CarryOffHand(WeaponPickup pickup)
        {
            // Only into an empty off hand with no shield on the arm.
            if (pickup == null || pickup.IsEquipped || pickup.Weapon == null || _offHand != null
                || Shield.On(player) != null) return false;

            pickup.Equip(weaponHolder, player, hands, true);
            pickup.Weapon.InOffHand = true;
            _offHand = pickup;
            return true;
        }

        public WeaponPickup LetGoOffHand(Vector2 velocity)
        {
            var released = ReleaseOffHand();
            if (released != null)
            {
                // Thrown along the velocity, or straight down when it is nearly zero.
                var direction = velocity.sqrMagnitude > 0.0001f ? velocity.normalized : Vector2.down;
                released.Toss(Origin() + direction * dropDistance, velocity, Ground);
            }

            return released;
        }

        public WeaponPickup ReleaseOffHand()
        {
            // The field is cleared first, so the off hand is empty whatever follows.
            var released = _offHand;
            _offHand = null;
            ClearSlot(released);
            // Null when the off hand was empty or its weapon no longer equipped; otherwise the
            // caller takes it over.
            if (released == null || !released.IsEquipped) return null;

            if (released.Weapon != null) released.Weapon.InOffHand = false;
            return released;
        }

        /// <summary>
        /// Hangs a quiver in a slot - it is never held.
        /// </summary>
        public bool HangQuiver(WeaponPickup pickup)
        {
            if (pickup == null || pickup.IsEquipped || player == null || !(pickup.Weapon is Quiver)) return false;

            var slot = FindSlot(SizeOf(pickup), null, out var evict);
            // Refuses when the chosen slot holds something in a hand or on the arm; anything
            // merely put away is evicted.
            if (slot < 0 || evict != null && IsOut(evict)) return false;

            if (evict != null) Evict(evict);
            Assign(pickup, slot);
            pickup.Equip(weaponHolder, player, hands, false);
            pickup.Weapon.Stowed = true;
            return true;
        }

        /// <summary>
        /// Fills the quiver in a slot from a bag row; how many went in.
        /// </summary>
        public int FillQuiver(int slot, int row)
        {
            // Needs a quiver in that slot and a valid row.
            if (!(InSlot(slot) is WeaponPickup held) || !(held.Weapon is Quiver quiver) || row < 0 || row >= ItemsCount())
                return 0;

            // The sound plays only when at least one went in.
            var filled = Quiver.Refill(this, KeyAt(row), quiver);
            if (filled > 0) Audio.GameSounds.At("World/Item/Pick", transform.position, 0.5f, 4f, Audio.AudioBus.World);
            return filled;
        }

        private static bool NeverHeld(Component item) => item is WeaponPickup weapon && weapon.Weapon is Quiver;

        private void Equip(WeaponPickup pickup, bool inHand = false, int slot = -1)
        {
            // Unity's implicit bool rejects a missing or destroyed pickup.
            if (!pickup) return;

            // Quivers are hung in a slot, never held.
            if (pickup.Weapon is Quiver)
            {
                HangQuiver(pickup);
                return;
            }

            // A weapon the hands cannot hold is still equipped, but not in the hand.
            if (inHand && pickup.Weapon != null && !CanHold(pickup.Weapon, false)) inHand = false;

            if (SlotOf(pickup) < 0)
            {
                // A requested slot is used only when free and fitting; otherwise FindSlot chooses,
                // evicting if needed.
                if (slot < 0 || _slots[slot] != null || !Fits(SizeOf(pickup), slot))
                {
                    slot = FindSlot(SizeOf(pickup), _currentWeapon, out var evict);
                    if (evict != null) Evict(evict);
                }

                if (slot >= 0) Assign(pickup, slot);
            }

            if (pickup.Weapon != null)
            {
                pickup.Weapon.InOffHand = false;
                pickup.Weapon.Stowed = false;
            }

            // A two-handed weapon needs the off hand and the arm free.
            if (pickup.Weapon != null && !pickup.Weapon.oneHanded)
            {
                // A two-handed weapon needs the off hand and the arm free.
                StowOrDrop(_offHand);
                StowShield(Shield.On(player));
            }

            // The previous main weapon is stowed on its slot, or dropped when loose.
            if (_currentWeapon != null && _currentWeapon != pickup) StowOrDrop(_currentWeapon);

            pickup.Equip(weaponHolder, player, hands, inHand);
            _currentWeapon = pickup;
        }

        /// <summary>
        /// Swaps the held weapon for one on the ground; the old one goes to <paramref name="stowOld"/>.
        /// </summary>
        public void Swap(WeaponPickup pickup, Action<WeaponPickup> stowOld)
        {
            // Same refusals as PickUp.
            if (pickup == null || pickup.IsEquipped || _handsRoutine != null || ShieldInTheWay(pickup)) return;

            // With empty hands, or for a quiver, this is a plain pickup.
            if (_currentWeapon == null || pickup.Weapon is Quiver)
            {
                PickUp(pickup);
                return;
            }

            // Out of reach means no swap starts.
            if (!WithinReach(pickup)) return;

            _handsRoutine = StartHands(SwapRoutine(pickup, stowOld));
        }

        private IEnumerator SwapRoutine(WeaponPickup pickup, Action<WeaponPickup> stowOld)
        {
            // Reaches for the grip, or the pickup itself when it has none; HoldOf puts a nearer
            // point in its place when out of reach.
            var grip = pickup.Weapon != null && pickup.Weapon.mainGrip != null ? pickup.Weapon.mainGrip : pickup.transform;
            var reachTo = HoldOf(pickup, grip, out var hold);

            if (hands != null)
            {
                hands.ReachForTransform(reachTo);
                var waited = 0f;
                while (!hands.IsAttached && waited < handsTimeout)
                {
                    // Gone, equipped, out of reach, or the main hand emptied ends the swap.
                    if (!StillSwappable(pickup))
                    {
                        hands.StopReachingForItem();
                        if (hold) Destroy(hold);
                        _handsRoutine = null;
                        yield break;
                    }

                    waited += Time.deltaTime;
                    yield return null;
                }
            }

            if (!StillSwappable(pickup))
            {
                if (hands != null) hands.StopReachingForItem();
                if (hold) Destroy(hold);
                _handsRoutine = null;
                yield break;
            }

            // The old weapon leaves hand and slot before Equip, so Equip neither stows nor drops
            // it; stowOld decides its fate.
            var old = _currentWeapon;
            _currentWeapon = null;
            ClearSlot(old);
            Equip(pickup, true);
            if (hands != null) hands.StopReachingForItem();
            if (hold) Destroy(hold);

            stowOld?.Invoke(old);
            _handsRoutine = null;
        }

        private bool StillSwappable(WeaponPickup pickup) =>
            pickup != null && !pickup.IsEquipped && _currentWeapon != null && WithinReach(pickup);

        /// <summary>
        /// Gives the held weapon away; the caller takes it over.
        /// </summary>
        public WeaponPickup HandOverWeapon()
        {
            // Refused with empty hands or busy hands.
            if (_currentWeapon == null || _handsRoutine != null) return null;

            if (hands != null) hands.StopReaching();
            var given = _currentWeapon;
            _currentWeapon = null;
            // Its slot is freed; the caller now owns the weapon.
            ClearSlot(given);
            return given;
        }

        public void EquipDirect(WeaponPickup pickup, bool inHand = true)
        {
            // Refused for a missing or already equipped pickup.
            if (pickup == null || pickup.IsEquipped) return;

            Equip(pickup, inHand);
        }

        private Vector2 Origin()
        {
            // Mounted, things start beside the mount.
            if (FromSaddle(out var saddle)) return saddle;

            return weaponHolder != null ? (Vector2)weaponHolder.position : (Vector2)transform.position;
        }

        /// <summary>
        /// Where the player's own throws and drops go: toward the mouse or stick aim, or the way
        /// the player faces. Other bodies throw where they aim.
        /// </summary>
        private Vector2 ThrowDirection()
        {
            // Bodies without the keys throw where they aim.
            if (!_ownKeys) return AimDirection();
            if (!throwAtMouse) return FacingDirection();
            // The local player's stick aim wins over the mouse.
            if (PlayerMovement.Local != null && PlayerMovement.Local.StickAim) return AimDirection();

            // The main camera is looked up once and cached.
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return FacingDirection();

            var toMouse = (Vector2)_camera.ScreenToWorldPoint(Input.mousePosition) - Origin();
            return toMouse.sqrMagnitude > 0.0001f ? toMouse.normalized : FacingDirection();
        }

        /// <summary>
        /// Two back slots, the side and two belt slots.
        /// </summary>
        public static WeaponSize SlotSize(int slot) => slot switch
        {
            0 => WeaponSize.Large,
            1 => WeaponSize.Large,
            2 => WeaponSize.Medium,
            _ => WeaponSize.Small
        };

        /// <summary>
        /// Only the back slots' name goes through Loc.
        /// </summary>
        public static string SlotName(int slot) => slot switch
        {
            0 => Loc.In("slot", "Back"),
            1 => Loc.In("slot", "Back"),
            2 => "Side",
            _ => "Belt"
        };

        /// <summary>
        /// A slot takes its own size and one size below.
        /// </summary>
        public static bool Fits(WeaponSize size, int slot)
        {
            // A slot takes its own size's value or one above it, as the WeaponSize values run; a
            // size whose value is zero fits nowhere.
            var own = (int)size;
            var slotSize = (int)SlotSize(slot);
            return own > 0 && (own == slotSize || own == slotSize - 1);
        }

        public static WeaponSize SizeOf(Component item) => item switch
        {
            WeaponPickup weapon when weapon.Weapon != null => weapon.Weapon.Size,
            Shield shield => shield.Size,
            _ => WeaponSize.Medium
        };

        public Component InSlot(int slot)
        {
            // Outside 0 to 4, including WeaponSlot.None, nothing is returned.
            if (slot < 0 || slot >= 5) return null;

            // A destroyed thing leaves the slot empty.
            if (_slots[slot] == null) _slots[slot] = null;
            return _slots[slot];
        }

        public int SlotOf(Component item)
        {
            // A null item is in no slot.
            if (item == null) return -1;

            for (var slot = 0; slot < 5; slot++)
            {
                // Unity's == here, so a destroyed thing still in a slot matches a destroyed
                // argument.
                if (_slots[slot] == item) return slot;
            }

            return -1;
        }

        /// <summary>
        /// Whether a thing is in a hand or on the arm.
        /// </summary>
        public bool IsOut(Component item)
        {
            // A null thing is not out.
            if (item == null) return false;
            if (item == _currentWeapon || item == _offHand) return true;

            // A shield counts as out while it is not stowed.
            return item is Shield shield && !shield.Stowed;
        }

        /// <summary>
        /// Outside 0 to 4, no slot.
        /// </summary>
        public int SlotForKey(int key) => key < 0 || key >= 5 ? -1 : _keyOrder[key];

        /// <summary>
        /// -1 when no key maps to the slot.
        /// </summary>
        public int KeyForSlot(int slot) => Array.IndexOf(_keyOrder, slot);

        /// <summary>
        /// Moves a thing to another slot, swapping with what is there; when either does not fit,
        /// only the keys of the two slots are swapped.
        /// </summary>
        public bool MoveToSlot(Component item, int slot)
        {
            // Only a slotted thing moves, and only to another valid slot.
            var from = SlotOf(item);
            if (from < 0 || slot < 0 || slot >= 5 || from == slot) return false;

            var there = _slots[slot];
            // If either thing would not fit where it goes, only the two slots' keys are swapped: a
            // belt knife sent to a back slot keeps its slot but takes that slot's key.
            if (!Fits(SizeOf(item), slot) || there != null && !Fits(SizeOf(there), from))
            {
                SwapKeys(KeyForSlot(from), KeyForSlot(slot));
                return true;
            }

            // Both slots are cleared before reassigning, so Assign never finds the thing in two
            // slots.
            _slots[from] = null;
            _slots[slot] = null;
            Assign(item, slot);
            if (there != null) Assign(there, from);
            return true;
        }

        public void SwapKeys(int a, int b)
        {
            // Out-of-range keys are ignored.
            if (a < 0 || b < 0 || a >= 5 || b >= 5) return;

            (_keyOrder[a], _keyOrder[b]) = (_keyOrder[b], _keyOrder[a]);
        }

        /// <summary>
        /// Riding with the mount busy counts as mounted.
        /// </summary>
        private bool Mounted => player != null && player.Riding != null && player.Riding.Busy;

        private void ReadSlotKeys()
        {
            // Hands busy for too long with anything but a throw are freed.
            if (_handsRoutine != null && !_throwing)
            {
                // Busy for more than four seconds with anything but a throw, the routine is
                // stopped and the hands freed.
                if (_handsBusySince < 0f) _handsBusySince = Time.time;
                else if (Time.time - _handsBusySince > 4f)
                {
                    StopCoroutine(_handsRoutine);
                    _handsRoutine = null;
                    _handsBusySince = -1f;
                }
            }
            else _handsBusySince = -1f;

            // No slot keys while the interaction menu is choosing an option.
            if (InteractionManager.PickingOption) return;

            for (var key = 0; key < 5; key++)
            {
                // Weapon1 to Weapon5 are consecutive controls; key k draws slot _keyOrder[k], into
                // the off hand while the off-hand key is held.
                if (Controls.Down((Control)((int)Control.Weapon1 + key)))
                {
                    DrawSlot(_keyOrder[key], OffHandKeyHeld);
                    return;
                }
            }

            // Cycling and holstering wait for free hands and unblocked controls.
            if (Controls.Blocked || _handsRoutine != null) return;

            if (Pad.Down(Controls.NextOffWeapon))
            {
                CycleSlot(true, 1);
                return;
            }

            if (Controls.Down(Control.NextWeapon))
            {
                CycleSlot(false, 1);
                return;
            }

            if (Controls.Down(Control.PreviousWeapon))
            {
                CycleSlot(false, -1);
                return;
            }

            if (Controls.Down(Control.Holster)) Holster();
        }

        /// <summary>
        /// Draws the next slot's weapon, in key order, into a hand.
        /// </summary>
        private void CycleSlot(bool offHand, int dir)
        {
            // Starts from the key of what the hand holds, else the last key cycled to, else just
            // before the first or at the first key.
            var side = offHand ? 1 : 0;
            var from = _padTurn[side];
            var held = offHand ? _offHand : _currentWeapon;
            if (held != null) from = KeyForSlot(SlotOf(held));
            else if (from < 0) from = dir > 0 ? -1 : 0;

            for (var step = 1; step <= 5; step++)
            {
                // Double modulo wraps both ways: from 0 going back gives 4, from -1 going forward
                // gives 0.
                var key = ((from + step * dir) % 5 + 5) % 5;
                var thing = InSlot(_keyOrder[key]);
                // Empty slots and quivers are skipped.
                if (thing == null || NeverHeld(thing)) continue;
                // The off hand takes only one-handed weapons.
                if (offHand && thing is WeaponPickup weapon && (weapon.Weapon == null || !weapon.Weapon.oneHanded)) continue;
                // Mounted, the off hand takes only shields.
                if (Mounted && offHand && !(thing is Shield)) continue;

                // Reaching what the hand already holds means nothing else fits.
                if (thing == held) return;

                _padTurn[side] = key;
                DrawSlot(_keyOrder[key], offHand);
                return;
            }
        }

        /// <summary>
        /// Puts the held weapon away, or draws the last one put away.
        /// </summary>
        private void Holster()
        {
            // A slotted main weapon is put away and its slot remembered.
            if (_currentWeapon != null && SlotOf(_currentWeapon) >= 0)
            {
                _holstered = SlotOf(_currentWeapon);
                _handsRoutine = StartHands(HolsterRoutine(_currentWeapon));
                return;
            }

            // With nothing in hand, the remembered slot is drawn if it still holds a weapon, else
            // the first in key order.
            var slot = InSlot(_holstered) is WeaponPickup && !NeverHeld(InSlot(_holstered)) ? _holstered : -1;
            for (var key = 0; key < 5 && slot < 0; key++)
            {
                if (InSlot(_keyOrder[key]) is WeaponPickup && !NeverHeld(InSlot(_keyOrder[key]))) slot = _keyOrder[key];
            }

            if (slot >= 0) DrawSlot(slot);
        }

        private IEnumerator HolsterRoutine(WeaponPickup weapon)
        {
            yield return PutAway(weapon);
            _handsRoutine = null;
        }

        /// <summary>
        /// Puts a drawn weapon or a shield on the arm back into its slot.
        /// </summary>
        public void PutAway(Component item)
        {
            // Refused while busy, or for a thing not in a slot.
            if (_handsRoutine != null || item == null || SlotOf(item) < 0) return;

            if (item is Shield shield)
            {
                // A shield on the arm is stowed at once.
                if (!shield.Stowed) StowShield(shield);
                return;
            }

            // Only a weapon in a hand is put away.
            if (item is WeaponPickup weapon && (weapon == _currentWeapon || weapon == _offHand))
                _handsRoutine = StartHands(HolsterRoutine(weapon));
        }

        /// <summary>
        /// Draws what sits in a slot; the one already held is sheathed or drawn instead.
        /// </summary>
        public void DrawSlot(int slot, bool offHand = false)
        {
            if (_handsRoutine != null || player == null) return;

            var thing = InSlot(slot);
            // Mounted, only weapons usable while riding are drawn, and only into the main hand.
            if (Mounted)
            {
                if (thing is WeaponPickup ridden && ridden.Weapon != null && !MountedHands.Rideable(ridden.Weapon)) return;
                offHand = false;
            }

            if (thing is Shield shield)
            {
                // Taking a stowed shield needs the left hand; stowing one does not.
                if (shield.Stowed && !CanStrapShield) return;

                _handsRoutine = StartHands(ShieldRoutine(shield));
                return;
            }

            if (!(thing is WeaponPickup weapon) || weapon.Weapon == null) return;
            // The off-hand side is judged only for a one-handed weapon, since a two-handed one
            // goes to the main hand.
            if (!CanHold(weapon.Weapon, offHand && weapon.Weapon.oneHanded)) return;
            if (NeverHeld(weapon)) return;

            if (offHand && !weapon.Weapon.oneHanded) offHand = false;

            // Pressing the key of the weapon already in that hand sheathes or draws it instead.
            if (weapon == (offHand ? _offHand : _currentWeapon))
            {
                if (weapon.Weapon.IsSheathed) weapon.Weapon.Draw(false);
                else weapon.Weapon.Sheathe();
                return;
            }

            // The main weapon cannot be moved to the off hand directly.
            if (offHand && weapon == _currentWeapon) return;

            _handsRoutine = StartHands(SwitchRoutine(weapon, offHand));
        }

        /// <summary>
        /// A weapon stuck in something is pulled free or let go of before the hand switches.
        /// </summary>
        private bool LetGoStuck(WeaponPickup held)
        {
            // Only a weapon still equipped can be stuck in something.
            var weapon = held != null && held.IsEquipped ? held.Weapon : null;
            if (weapon == null || !weapon.IsStuck) return false;

            // A stuck hold is let go of; otherwise the weapon is requested on a client or dropped
            // offline.
            if (weapon.Stuck != null && weapon.Stuck.Holding) weapon.Stuck.LetGo();
            else if (Net.Authority.IsClient)
                Net.Items.ItemsClient.LetGo(this, held == _offHand ? Net.Items.HeldSpot.Off : Net.Items.HeldSpot.Main);
            else if (held == _offHand) Drop(ref _offHand);
            else Drop(ref _currentWeapon);

            return true;
        }

        private IEnumerator SwitchRoutine(WeaponPickup weapon, bool offHand)
        {
            // | evaluates both sides, so both hands are checked; two frames then pass before
            // switching.
            if (LetGoStuck(_currentWeapon) | LetGoStuck(_offHand))
            {
                yield return null;
                yield return null;
            }

            // For the off hand, a two-handed main weapon, the old off-hand weapon and the arm
            // shield make room.
            if (offHand)
            {
                if (_currentWeapon != null && _currentWeapon.Weapon != null && !_currentWeapon.Weapon.oneHanded)
                    yield return PutAway(_currentWeapon);
                if (_offHand != null) yield return PutAway(_offHand);
                StowShield(Shield.On(player));
            }
            else
            {
                // For the main hand, the new weapon leaves the off hand first; a two-handed one
                // also clears the off hand and arm.
                if (weapon == _offHand) yield return PutAway(_offHand);
                if (_currentWeapon != null) yield return PutAway(_currentWeapon);
                if (!weapon.Weapon.oneHanded)
                {
                    if (_offHand != null) yield return PutAway(_offHand);
                    StowShield(Shield.On(player));
                }
            }

            // Taken out only if it is still equipped and in its slot after all the waits.
            if (weapon != null && weapon.IsEquipped && SlotOf(weapon) >= 0) TakeOut(weapon, offHand);
            _handsRoutine = null;
        }

        private IEnumerator ShieldRoutine(Shield shield)
        {
            // A shield already on the arm is stowed instead.
            if (!shield.Stowed)
            {
                StowShield(shield);
                _handsRoutine = null;
                yield break;
            }

            if (_offHand != null) yield return PutAway(_offHand);
            if (_currentWeapon != null && _currentWeapon.Weapon != null && !_currentWeapon.Weapon.oneHanded)
                yield return PutAway(_currentWeapon);

            // After the waits the shield must still be ours and slotted before any arm shield is
            // swapped for it.
            if (shield != null && shield.Owner == player && SlotOf(shield) >= 0)
            {
                StowShield(Shield.On(player));
                shield.Unstow();
            }

            _handsRoutine = null;
        }

        private void TakeOut(WeaponPickup weapon, bool offHand)
        {
            // Hand, pose and field are set together, then the draw plays.
            weapon.Weapon.InOffHand = offHand;
            weapon.Weapon.Stowed = false;
            if (offHand) _offHand = weapon;
            else _currentWeapon = weapon;

            weapon.Weapon.Draw(false);
        }

        /// <summary>
        /// Lets a running blow finish, then puts the weapon on its slot and waits for it to rest
        /// there. A weapon without a slot is dropped.
        /// </summary>
        private IEnumerator PutAway(WeaponPickup weapon)
        {
            // Nothing to put away without a weapon.
            var procedural = weapon != null ? weapon.Weapon : null;
            if (procedural == null) yield break;

            // A weapon with no slot is dropped at once instead.
            if (SlotOf(weapon) < 0)
            {
                StowOrDrop(weapon);
                yield break;
            }

            var waited = 0f;
            // AttackId marks the running blow, so a new blow starting meanwhile ends the wait
            // instead of extending it.
            var blow = procedural.AttackId;
            while (procedural.IsAttacking && procedural.AttackId == blow && waited < handsTimeout)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            procedural.Stowed = true;
            // The same counter continues, so both waits together share one handsTimeout.
            while (weapon != null && weapon.IsEquipped && !procedural.IsRestingOnBack && waited < handsTimeout)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // The hands forget it only after the put-away finished or timed out.
            if (weapon == _currentWeapon) _currentWeapon = null;
            if (weapon == _offHand) _offHand = null;
        }

        private void StowOrDrop(WeaponPickup weapon)
        {
            // Safe to call with an empty hand.
            if (weapon == null) return;

            // A loose weapon has nowhere to go and is dropped.
            if (SlotOf(weapon) < 0)
            {
                if (weapon == _offHand) Drop(ref _offHand);
                else if (weapon == _currentWeapon) Drop(ref _currentWeapon);
                return;
            }

            if (weapon.Weapon != null) weapon.Weapon.Stowed = true;
            if (weapon == _currentWeapon) _currentWeapon = null;
            if (weapon == _offHand) _offHand = null;
        }

        /// <summary>
        /// Puts a shield on its slot; one without a slot is dropped.
        /// </summary>
        private void StowShield(Shield shield)
        {
            // Safe to call with no shield, which callers rely on when nothing is on the arm.
            if (shield == null) return;

            var slot = SlotOf(shield);
            if (slot < 0)
            {
                shield.Drop();
                ShownOff(shield);
                return;
            }

            // Same layout as Assign: slots 2 to 4 on the hip, 1 and 4 mirrored, slot 3 in the
            // second stow position.
            shield.Stow(slot >= 2, slot == 1 || slot == 4, slot == 3 ? 1 : 0);
        }

        /// <summary>
        /// A slot for a thing of that size: a free one of its own size, then one a size up;
        /// otherwise the fitting slot whose thing is cheapest to give up - the one being
        /// replaced, then anything put away, then anything held.
        /// </summary>
        private int FindSlot(WeaponSize size, Component replacing, out Component evict)
        {
            // A medium weapon takes a free side slot first, then a free back slot; otherwise the
            // fitting slot whose thing costs least to give up - 0 the one being replaced, 1
            // anything not out, 2 anything out - the lowest slot winning ties.
            evict = null;
            for (var larger = 0; larger < 2; larger++)
            {
                for (var slot = 0; slot < 5; slot++)
                {
                    if (_slots[slot] == null && Fits(size, slot) && (int)SlotSize(slot) == (int)size + larger) return slot;
                }
            }

            var best = -1;
            var bestCost = int.MaxValue;
            for (var slot = 0; slot < 5; slot++)
            {
                if (!Fits(size, slot)) continue;

                var cost = replacing != null && _slots[slot] == replacing ? 0 : !IsOut(_slots[slot]) ? 1 : 2;
                if (cost < bestCost)
                {
                    best = slot;
                    bestCost = cost;
                }
            }

            // A fitting slot was found only if one exists at all; its thing, if any, is what the
            // caller must evict.
            if (best >= 0) evict = _slots[best];
            return best;
        }

        private void Evict(Component item)
        {
            // The slot is freed first; hand weapons go through their hand, other equipped weapons
            // are thrown toward ThrowDirection.
            ClearSlot(item);
            if (item is WeaponPickup weapon)
            {
                if (weapon == _currentWeapon) Drop(ref _currentWeapon);
                else if (weapon == _offHand) Drop(ref _offHand);
                else if (weapon.IsEquipped) Throw(weapon, ThrowDirection());
            }
            else if (item is Shield shield)
            {
                shield.Drop();
                ShownOff(shield);
            }
        }

        /// <summary>
        /// Puts a thing in a slot and tells it where on the body it is carried.
        /// </summary>
        private void Assign(Component item, int slot)
        {
            // The thing is cleared from any other slot, so it sits in one slot at most.
            for (var other = 0; other < 5; other++)
            {
                if (other != slot && _slots[other] == item) _slots[other] = null;
            }

            _slots[slot] = item;
            var onHip = slot >= 2;
            var mirrored = slot == 1 || slot == 4;
            if (item is WeaponPickup weapon && weapon.Weapon != null)
            {
                // Non-player bodies sheathe their weapons on their own.
                weapon.Weapon.AutoSheathe = !_isPlayer;
                weapon.Weapon.CarriedAt = onHip ? ProceduralWeapon.Stow.Hip : ProceduralWeapon.Stow.Back;
                weapon.Weapon.CarriedMirrored = mirrored;
                weapon.Weapon.StowSlot = slot == 3 ? 1 : 0;
                return;
            }

            // A stowed shield is moved to the new slot's pose.
            if (item is Shield shield && shield.Stowed) StowShield(shield);
        }

        private void ClearSlot(Component item)
        {
            // Nothing happens for a thing in no slot.
            var slot = SlotOf(item);
            if (slot >= 0) _slots[slot] = null;
        }

        /// <summary>
        /// Forgets slots whose thing is gone, no longer carried, or belongs to someone else.
        /// </summary>
        private void PruneSlots()
        {
            // Skipped for a client's puppet body, whose slots follow the world.
            if (Net.Authority.IsClient && Net.Authority.IsPuppet(player)) return;

            for (var slot = 0; slot < 5; slot++)
            {
                var thing = _slots[slot];
                // A destroyed thing is replaced by a real null.
                if (thing == null)
                {
                    _slots[slot] = null;
                    continue;
                }

                // A weapon no longer equipped or no longer under the holder is forgotten.
                if (thing is WeaponPickup weapon && (!weapon.IsEquipped || weapon.transform.parent != weaponHolder))
                {
                    _slots[slot] = null;
                    continue;
                }

                // A shield strapped to someone else is forgotten.
                if (thing is Shield shield && shield.Owner != player) _slots[slot] = null;
            }
        }

        /// <summary>
        /// Slot index to the inspector's starting prefab; anything outside 0 to 4 has none.
        /// </summary>
        private GameObject StartingIn(int slot) => slot switch
        {
            0 => backLeft,
            1 => backRight,
            2 => side,
            3 => beltLeft,
            4 => beltRight,
            _ => null
        };

        private static WeaponSize? PrefabSize(GameObject prefab)
        {
            // No prefab, no size.
            if (prefab == null) return null;

            var shield = prefab.GetComponentInChildren<Shield>(true);
            // A shield's size wins over a weapon's in the same prefab; null when it has neither.
            if (shield != null) return shield.Size;

            var weapon = prefab.GetComponentInChildren<ProceduralWeapon>(true);
            return weapon != null ? weapon.Size : (WeaponSize?)null;
        }

        private void OnValidate()
        {
            // Warns in the editor about prefabs that are neither weapon nor shield, or do not fit
            // their slot.
            for (var slot = 0; slot < 5; slot++)
            {
                var prefab = StartingIn(slot);
                var size = PrefabSize(prefab);
                if (prefab != null && !size.HasValue)
                    Debug.LogWarning($"CharacterInventory: {prefab.name} in {(WeaponSlot)slot} is neither a weapon nor a shield.", this);
                else if (size.HasValue && !Fits(size.Value, slot))
                    Debug.LogWarning($"CharacterInventory: {prefab.name} is {size.Value} - it does not fit {(WeaponSlot)slot}.", this);
            }
        }

        private void SpawnStartingWeapons()
        {
            // Nothing spawns without a character.
            if (player == null) return;

            for (var slot = 0; slot < 5; slot++)
            {
                var prefab = StartingIn(slot);
                var size = PrefabSize(prefab);
                if (!size.HasValue) continue;

                // A slot already taken, for example by adopted gear, or the wrong size leaves the
                // prefab out.
                if (!Fits(size.Value, slot) || _slots[slot] != null)
                {
                    Debug.LogWarning($"CharacterInventory: {prefab.name} left out - {(WeaponSlot)slot} is taken or the wrong size.", this);
                    continue;
                }

                if (prefab.GetComponentInChildren<Shield>(true) != null)
                {
                    // Shields spawn under the character and are stowed in their slot.
                    var shield = Instantiate(prefab, player.transform.position, Quaternion.identity, player.transform)
                        .GetComponentInChildren<Shield>(true);
                    _slots[slot] = shield;
                    StowShield(shield);
                    continue;
                }

                // Weapons spawn at the holder and are equipped stowed; a prefab without a pickup
                // is destroyed.
                var made = Instantiate(prefab, weaponHolder.position, Quaternion.identity);
                var pickup = made.GetComponentInChildren<WeaponPickup>(true);
                if (pickup == null)
                {
                    Destroy(made);
                    continue;
                }

                Assign(pickup, slot);
                pickup.Equip(weaponHolder, player, hands, false);
                pickup.Weapon.Stowed = true;
            }

            // The hands are filled only after every slot holds its weapon.
            StartOut(startInHand, false);
            StartOut(startInOffHand, true);
        }

        /// <summary>
        /// What a slot holds goes into a hand, or onto the arm, without drawing.
        /// </summary>
        private void StartOut(WeaponSlot slot, bool offHand)
        {
            // Reads the slot without drawing, so the thing appears already in hand.
            var thing = InSlot((int)slot);
            var twoHanded = _currentWeapon != null && _currentWeapon.Weapon != null && !_currentWeapon.Weapon.oneHanded;

            if (thing is Shield shield)
            {
                // A shield waits while a two-handed weapon is held.
                if (twoHanded) return;

                StowOrDrop(_offHand);
                StowShield(Shield.On(player));
                shield.Unstow();
                return;
            }

            if (!(thing is WeaponPickup weapon) || weapon.Weapon == null || weapon == _currentWeapon
                || weapon == _offHand || NeverHeld(weapon)) return;

            if (offHand)
            {
                // | evaluates both; either a two-handed pick or a two-handed main weapon refuses.
                if (!weapon.Weapon.oneHanded | twoHanded)
                {
                    Debug.LogWarning($"CharacterInventory: {weapon.DisplayName} cannot start in the off hand - it and the main one have to be one-handed.", this);
                    return;
                }

                StowOrDrop(_offHand);
                StowShield(Shield.On(player));
                weapon.Weapon.InOffHand = true;
                weapon.Weapon.Stowed = false;
                _offHand = weapon;
                return;
            }

            // The old main weapon is stowed or dropped; a two-handed new one also clears the off
            // hand and arm.
            StowOrDrop(_currentWeapon);
            if (!weapon.Weapon.oneHanded)
            {
                StowOrDrop(_offHand);
                StowShield(Shield.On(player));
            }

            weapon.Weapon.InOffHand = false;
            weapon.Weapon.Stowed = false;
            _currentWeapon = weapon;
        }

        /// <summary>
        /// Carries a weapon in a free slot, put away.
        /// </summary>
        public bool Carry(WeaponPickup pickup)
        {
            // Refused without a weapon or a character.
            if (pickup == null || pickup.Weapon == null || player == null) return false;

            var slot = FindSlot(SizeOf(pickup), null, out var evict);
            // Only into a free slot; one that would need an eviction refuses.
            if (slot < 0 || evict != null) return false;

            Assign(pickup, slot);
            pickup.Equip(weaponHolder, player, hands, false);
            pickup.Weapon.Stowed = true;
            return true;
        }

        /// <summary>
        /// The shield that would be planted: the one on the arm, else a stowed plantable one.
        /// </summary>
        public Shield Plantable()
        {
            if (player == null) return null;

            var onArm = Shield.On(player);
            // A shield on the arm that cannot be planted stops the search; slots are checked only
            // with an empty arm.
            if (onArm != null) return onArm.plantable ? onArm : null;

            for (var slot = 0; slot < 5; slot++)
            {
                if (_slots[slot] is Shield shield && shield.plantable && shield.Stowed && shield.Owner == player) return shield;
            }

            return null;
        }

        public Shield PlantNow(Vector2 toward)
        {
            var shield = Plantable();
            // Refused without a plantable shield, with busy hands, or where it cannot be planted.
            if (shield == null || _handsRoutine != null || !shield.CanPlant(toward, out _)) return null;

            // Freed from its slot before planting, so the planted shield is no longer carried.
            ClearSlot(shield);
            shield.Plant(toward);
            return shield;
        }

        public Vector2 PlantDirection()
        {
            if (player == null) return Vector2.down;

            var toAim = player.AimPoint - (Vector2)player.transform.position;
            // Aim counts only beyond 0.2 units (0.04 squared); otherwise the facing vector, else
            // down.
            if (toAim.sqrMagnitude > 0.04f) return toAim.normalized;

            return player.FacingVector.sqrMagnitude > 0.0001f ? player.FacingVector.normalized : Vector2.down;
        }

        /// <summary>
        /// Gives a shield already on the body a free slot; it stays on the arm when it is there.
        /// </summary>
        public void AdoptShield(Shield shield)
        {
            // Refused for no shield or one already slotted.
            if (shield == null || SlotOf(shield) >= 0) return;

            var slot = FindSlot(shield.Size, null, out var evict);
            // Only into a free slot; a slot that would need an eviction refuses.
            if (slot < 0 || evict != null) return;

            Assign(shield, slot);
            // Stays on the arm only if it is the one there and the left hand is intact.
            if (OnArm() != shield || !CanStrapShield) StowShield(shield);
        }

        private Shield OnArm()
        {
            if (player == null) return null;

            foreach (var shield in player.GetComponentsInChildren<Shield>())
            {
                // The first unstowed, undropped shield under the character.
                if (shield != null && !shield.Dropped && !shield.Stowed) return shield;
            }

            return null;
        }

        private Shield Alike(Shield shield)
        {
            for (var slot = 0; slot < 5; slot++)
            {
                // Another slotted shield of the same kind, or null.
                if (_slots[slot] is Shield other && other != shield && other.Kind == shield.Kind) return other;
            }

            return null;
        }

        /// <summary>
        /// Takes a shield onto the arm - into the slot of a shield of its kind when it fits,
        /// else into the best slot.
        /// </summary>
        public void TakeShield(Shield shield)
        {
            // Refused while the hands are busy.
            if (shield == null || player == null || _handsRoutine != null) return;

            var alike = Alike(shield);
            var slot = alike != null ? SlotOf(alike) : -1;
            Component evict = alike;
            // The slot of a same-kind shield is reused when the new one fits, evicting the old;
            // otherwise FindSlot picks one, with the arm shield cheapest to replace.
            if (slot < 0 || !Fits(shield.Size, slot)) slot = FindSlot(shield.Size, Shield.On(player), out evict);
            if (slot < 0) return;

            if (evict != null) Evict(evict);
            // The hands are freed and the old arm shield stowed before strapping.
            MakeRoomForShield();
            StowShield(Shield.On(player));
            shield.Attach(player);
            Assign(shield, slot);
        }

        public (bool, string) Drop(ref ItemPickup item)
        {
            // Unity's implicit bool rejects a missing or destroyed pickup.
            if (!item) return (false, "no item");

            // Dropped straight down at the drop position with its effects lifted.
            item.Toss(DropPosition(), Vector2.zero, Ground);
            RemoveEffects(item);
            item = null;
            return (true, null);
        }

        private (bool, string) DropSlot(int index, uint amount, bool physical)
        {
            // Refused while busy, for an empty index, or without the row.
            if (_handsRoutine != null) return (false, "hands busy");
            if (!IsSlotFilled(index)) return (false, "empty slot");

            ItemPickup armor = null;
            var key = _itemOrder[index - 2];
            if (!key.Item || !_currentItems.TryGetValue(key, out var owned) || owned == 0)
                return (false, "item not in inventory");
            if (amount == 0) return (false, "no item amount");
            // Asking for more than the row holds drops the whole row: 5 from a row of 3 drops 3.
            if (amount > owned) amount = owned;
            if (physical && !itemPickupPrefab) return (false, "itemPickupPrefab missing");

            _handsRoutine = StartHands(DropItemRoutine(armor, key, amount, physical));
            return (true, null);
        }

        private void RemoveEffects(ItemPickup item)
        {
            // Effects are keyed by the pickup's entity id, as Wear added them.
            if (_characterStats && item) _characterStats.RemoveEffect(item.gameObject.GetEntityId());
        }

        private void Throw(ItemPickup item, Vector2 direction)
        {
            item.Toss(Origin() + direction * dropDistance, direction * throwForce, Ground);
            ShownOff(item);
        }

        /// <summary>
        /// Goes for an item on the ground with the hand - into the bag, or worn when it is armor.
        /// </summary>
        public void PickUp(ItemPickup pickup)
        {
            // Refused for a missing, non-interactable or equipped pickup, or busy hands.
            if (pickup == null || !pickup.Interactable || pickup.IsEquipped || _handsRoutine != null) return;

            // Made not interactable at once so nothing else takes it while the hand goes.
            pickup.Interactable = false;
            _pickingUp = pickup;
            _handsRoutine = StartHands(PickUpItemRoutine(pickup));
            _pickUpRoutine = _handsRoutine;
        }

        private IEnumerator PickUpItemRoutine(ItemPickup pickup)
        {
            // Out of reach at the start ends the pickup at once.
            if (!WithinReach(pickup.transform))
            {
                pickup.Interactable = true;
                _handsRoutine = null;
                yield break;
            }

            var armor = pickup.GetComponentInChildren<ArmorPiece>(true);
            var outfit = Outfit;
            // Armor is worn only with a nonzero layer and an outfit; unwearable armor ends the
            // pickup.
            var wears = armor != null && armor.layer != 0 && outfit != null;
            if (wears && !outfit.CanWear(armor, out _))
            {
                pickup.Interactable = true;
                _handsRoutine = null;
                yield break;
            }

            // Armor is carried to the body part it goes on, anything else to the center.
            var holder = wears
                ? outfit.Part(Player.Outfit.SpotOf(armor.layer) == Player.Outfit.Spot.Head ? "Head" : "Body")
                : centerHolder;
            // Taken now because the pickup moves into the hand below; Wear throws replaced pieces
            // away from this point.
            var position = pickup.transform.position;
            // Without a hand or target the take happens at once.
            if (hands == null || hands.leftHand == null || holder == null)
            {
                FinishItemPickup(pickup, armor, wears, position);
                _handsRoutine = null;
                yield break;
            }

            hands.ReachForTransform(pickup.transform);
            var waited = 0f;
            while (!hands.IsAttached && waited < handsTimeout)
            {
                // Gone, out of reach, or equipped by another ends the pickup.
                if (!pickup || !WithinReach(pickup.transform) || pickup.IsEquipped)
                {
                    hands.StopReachingForItem();
                    if (pickup) pickup.Interactable = true;
                    _handsRoutine = null;
                    yield break;
                }

                waited += Time.deltaTime;
                yield return null;
            }

            // From here the pickup is parented to the hand; _carried lets StopHands drop it if
            // interrupted.
            _carried = pickup;
            pickup.transform.SetParent(hands.leftHand);
            pickup.transform.localPosition = Vector3.zero;
            pickup.transform.localRotation = Quaternion.identity;

            hands.ReachForTransform(holder);
            waited = 0f;
            // This carry to the body part or center can only time out, not be cancelled.
            while (!hands.IsAttached && waited < handsTimeout)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            hands.StopReachingForItem();
            _carried = null;
            FinishItemPickup(pickup, armor, wears, position);
            _handsRoutine = null;
        }

        private void FinishItemPickup(ItemPickup pickup, ArmorPiece armor, bool wears, Vector3 position)
        {
            if (wears)
            {
                Wear(pickup, armor, position);
                return;
            }

            // A failed add is logged and the pickup stays, parented wherever it ended.
            var (added, error) = AddItem(new StackKey(pickup.ItemData, pickup.Instance), pickup.Amount);
            if (added) Destroy(pickup.gameObject);
            else Debug.LogError(error, this);
        }

        /// <summary>
        /// The hand takes the thing from the bag or the body and throws it.
        /// </summary>
        private IEnumerator DropItemRoutine(ItemPickup armor, StackKey key, uint amount, bool physical = true)
        {
            // Reaches for the armor piece, or the center, when there is a hand.
            var hasHand = hands && hands.leftHand;
            var reachTo = armor ? armor.transform : centerHolder;
            float waited;
            if (hasHand && reachTo)
            {
                hands.ReachForTransform(reachTo);
                waited = 0f;
                while (!hands.IsAttached && waited < handsTimeout)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
            }

            var direction = ThrowDirection();
            var from = hasHand ? hands.leftHand.position : (Vector3)Origin();
            ItemPickup thrown = null;

            if (armor != null)
            {
                var piece = armor.GetComponentInChildren<ArmorPiece>(true);
                if (piece != null && Outfit != null && Outfit.Has(armor.transform))
                {
                    foreach (var removed in Outfit.TakeOff(piece))
                    {
                        // The armor itself and missing pieces are skipped; others that came off
                        // with it are dropped.
                        if (removed == piece || removed == null) continue;

                        var other = removed.GetComponentInParent<ItemPickup>();
                        if (other != null && other != armor)
                        {
                            RemoveEffects(other);
                            other.Toss(DropPosition(), Vector2.zero, Ground);
                        }
                        else if (other == null) LooseArmor.Drop(removed, Ground, FacingDirection() * 0.8f, 0.5f);
                    }

                    RemoveEffects(armor);
                    // A non-physical drop destroys the armor rather than throwing it.
                    if (!physical) Destroy(armor.gameObject);
                    else
                    {
                        if (hasHand)
                        {
                            armor.transform.SetParent(hands.leftHand);
                            armor.transform.localPosition = Vector3.zero;
                            armor.transform.localRotation = Quaternion.identity;
                            _carried = armor;
                        }

                        thrown = armor;
                    }
                }
            }
            else if (RemoveItem(key, amount).Item1)
            {
                // The row is removed before the world item is spawned; a non-physical drop spawns
                // nothing.
                var made = physical ? Net.Items.WorldItems.Spawn(key.Item, (int)amount, from, Vector2.zero, key.Inst) : null;
                if (made != null)
                {
                    thrown = made.GetComponent<ItemPickup>();
                    thrown.enabled = true;
                    if (hasHand)
                    {
                        thrown.transform.SetParent(hands.leftHand);
                        thrown.transform.localPosition = Vector3.zero;
                        thrown.transform.localRotation = Quaternion.identity;
                        _carried = thrown;
                    }
                }
            }

            if (thrown != null)
            {
                // _carried is cleared before the toss so an interruption now does not drop it a
                // second time.
                _carried = null;
                Throw(thrown, direction);
                if (hasHand)
                {
                    // The hand follows the throw for a moment.
                    waited = 0f;
                    // The hand follows the thrown item for 0.1 s, or until it is destroyed.
                    while (waited < 0.1f && thrown)
                    {
                        hands.ReachForTransform(thrown.transform);
                        waited += Time.deltaTime;
                        yield return null;
                    }
                }
            }

            if (hands != null) hands.StopReachingForItem();
            _handsRoutine = null;
        }

        private bool UseSelectedItem()
        {
            ValidateSelectedIndex();
            // Indices 0 and 1 name no row.
            if (_selectedItemIndex < 2) return false;

            return UseRow(SelectedKey);
        }

        /// <summary>
        /// Uses one of a row: sharpening, refilling a quiver, camp food, bandaging, drinking or
        /// eating. Spent items leave the bag unless they are infinite.
        /// </summary>
        private bool UseRow(StackKey key, Character patient = null)
        {
            var item = key.Item;
            // A whetstone opens sharpening; it leaves the bag only if the callback reports it used
            // up.
            if (item && Saving.Content.Id(item) == "item/Whetstone")
            {
                return Honing.Open(CurrentWeaponHeld != null ? CurrentWeaponHeld.GetComponentInChildren<ProceduralWeapon>(true) : null,
                    usedUp =>
                    {
                        if (usedUp && !item.IsInfinite) RemoveItem(key, 1);
                    });
            }

            // Loose ammunition fills a quiver; success means at least one went in.
            if (Quiver.IsLoose(item, out _, this)) return Quiver.Refill(this, key, null) > 0;
            // Camp food handles its own use.
            if (Food.Uses(player, this, key)) return true;
            if (!item || item.ItemType != ItemType.Consumable && !Food.Edible(key)) return false;

            var tool = Bandaging.ToolOf(item);
            // A bandage goes to the given patient, else the one bandaging picks.
            if (tool.HasValue)
            {
                return player != null && player.Bandaging != null
                    && player.Bandaging.Begin(patient != null ? patient : player.Bandaging.PatientFor(tool.Value), tool.Value);
            }

            if (player != null && player.Drinking != null && Drinking.Drunk(item))
            {
                if (!player.Drinking.Begin(item)) return false;
            }
            else Food.Eaten(player, key, _characterStats, true);

            // Infinite items stay; anything else loses one piece.
            if (!item.IsInfinite) RemoveItem(key, 1);
            return true;
        }

        /// <summary>
        /// Whom a bandage would go to, when it is not the player himself.
        /// </summary>
        internal Character PatientFor(StackKey key)
        {
            // A non-bandage, or no bandaging, means no patient.
            var patient = player != null && player.Bandaging != null && Bandaging.ToolOf(key.Item) is { } tool
                ? player.Bandaging.PatientFor(tool) : null;

            // The player himself is reported as null.
            return patient != player ? patient : null;
        }

        /// <summary>
        /// Raised by AddItem, ApplyRow and ShowAdded with the item and amount.
        /// </summary>
        public static event Action<CharacterInventory, ItemData, uint> Added;
        /// <summary>
        /// Raised by Put for every row change, with the new count; zero means the row closed.
        /// </summary>
        public static event Action<CharacterInventory, StackKey, uint> RowChanged;

        /// <summary>
        /// Adds the item to inventory, leaving the row without instance state.
        /// </summary>
        public (bool, string) AddItem(ItemData item, uint amount = 1)
        {
            // Uses the plain row, with no instance.
            return AddItem(new StackKey(item, default(InstanceId)), amount);
        }

        /// <summary>
        /// Adds items carrying a tag, in a row of their own.
        /// </summary>
        public (bool, string) AddItem(ItemData item, ItemTag tag, uint amount)
        {
            // The instance table gives the tagged row's key.
            return AddItem(Net.Items.Instances.Key(item, tag), amount);
        }

        public (bool, string) AddItem(StackKey key, uint amount = 1)
        {
            var item = key.Item;
            // No item or a zero amount is refused.
            if (item == null) return (false, "No item data");
            if (amount == 0) return (false, "No item amount");

            // A unique piece is one row of exactly one.
            if (key.IsUnique && (amount != 1 || _currentItems.ContainsKey(key)))
                return (false, "One piece of its own is in a bag once");

            // On a client only ApplyRow and ApplyRows change a bag.
            if (Mirrored()) return (false, "Only the world process changes a bag");

            Debug.Log("adding item: " + item.ItemName + ", " + amount);
            // A missing row reads as zero, so the add opens a row at the end or raises its count.
            _currentItems.TryGetValue(key, out var existing);
            Put(key, existing + amount);
            Added?.Invoke(this, item, amount);
            return (true, null);
        }

        /// <summary>
        /// Removes from the plain row first, then from the item's other rows.
        /// </summary>
        public (bool, string) RemoveItem(ItemData item, uint amount = 1)
        {
            if (item == null) return (false, "No item data");
            if (amount == 0) return (false, "No item amount");
            // Checked against the total of every row of the item, so the loop below always finds
            // enough.
            if (AmountOf(item) < amount) return (false, "Not enough of that item in inventory");
            if (Mirrored()) return (false, "Only the world process changes a bag");

            var remaining = amount;
            // The plain row is spent first.
            remaining -= TakeFromRow(new StackKey(item, default(InstanceId)), remaining);

            // Example: 5 wanted, plain row 2 leaves 3; then row X:1 empties and is removed, and
            // Y:4 gives 3 and keeps 1.
            for (var i = 0; i < _itemOrder.Count && remaining > 0;)
            {
                var key = _itemOrder[i];
                // Rows of other items, and the plain row already spent, are skipped.
                if (!ReferenceEquals(key.Item, item) || key.IsPlain) { i++; continue; }

                var before = _currentItems[key];
                remaining -= TakeFromRow(key, remaining);

                // A row that was emptied is gone from the order, so the index already points
                // at the next one.
                if (before > 0 && _currentItems.ContainsKey(key)) i++;
            }

            Debug.Log("removed item: " + item.ItemName + ", " + amount);
            return (true, null);
        }

        /// <summary>
        /// Spends the row the item is given in, and in no other.
        /// </summary>
        public (bool, string) RemoveItem(StackKey key, uint amount = 1)
        {
            // Only this exact row is spent.
            if (key.Item == null) return (false, "No item data");
            if (amount == 0) return (false, "No item amount");

            // A row holding less than the amount is refused.
            if (!_currentItems.TryGetValue(key, out var owned) || owned < amount)
                return (false, "Not enough of that item in inventory");
            if (Mirrored()) return (false, "Only the world process changes a bag");

            Put(key, owned - amount);
            Debug.Log("removed item: " + key.Item.ItemName + ", " + amount);
            return (true, null);
        }

        /// <summary>Takes up to <paramref name="most"/> from one row; what it took.</summary>
        private uint TakeFromRow(StackKey key, uint most)
        {
            // Nothing is taken for zero or a missing row.
            if (most == 0 || !_currentItems.TryGetValue(key, out var owned)) return 0;

            // Takes the smaller of what the row holds and what is wanted.
            var took = owned < most ? owned : most;
            Put(key, owned - took);
            return took;
        }

        /// <summary>
        /// The one door rows change through, so the totals, the order, the weight and the
        /// selection never disagree: a count of zero closes the row, a new row goes at the end.
        /// </summary>
        private void Put(StackKey key, uint count)
        {
            var existed = _currentItems.TryGetValue(key, out var before);
            // An unchanged count raises nothing.
            if (existed && before == count) return;

            if (count == 0)
            {
                // Closing a row that does not exist does nothing.
                if (!existed) return;
                _currentItems.Remove(key);
                _itemOrder.Remove(key);
            }
            else
            {
                if (!existed) _itemOrder.Add(key);
                _currentItems[key] = count;
            }

            // Totals rebuild lazily on the next read.
            _totalsStale = true;
            // Weigh gets the old count, zero for a new row, and the new count.
            Weigh(key, existed ? before : 0, count);
            // A closed row may have been the selected one, so the selection is checked.
            if (count == 0) ValidateSelectedIndex();
            RowChanged?.Invoke(this, key, count);
        }

        /// <summary>
        /// Puts the armor on, throwing down whatever was there on the same spot, and applies its effects.
        /// </summary>
        public bool Wear(ItemPickup pickup, ArmorPiece armor, Vector3 dropPoint)
        {
            // Refused without an outfit or armor, or when Wear fails.
            var outfit = Outfit;
            if (outfit == null || armor == null || !outfit.Wear(armor, out var replaced))
            {
                // An armor the hand stopped at stays takeable.
                if (pickup != null) pickup.Interactable = true; // it stood where the hand stopped
                return false;
            }

            // Replaced pieces are thrown away from the drop point, or along the facing when it is
            // at the origin.
            var offset = (Vector2)dropPoint - Origin();
            var direction = offset.sqrMagnitude > 0.0001f ? offset.normalized : FacingDirection();
            foreach (var piece in replaced)
            {
                var swapped = piece.GetComponentInParent<ItemPickup>();
                if (swapped != null)
                {
                    RemoveEffects(swapped); // effects belong to wearing, not to holding armor in a hand
                    Throw(swapped, direction);
                }
                else
                {
                    LooseArmor.Drop(piece, Ground, direction * 1.2f, 0.8f);
                    ShownOff(piece);
                }
            }

            // Effects are added under the pickup's entity id, so RemoveEffects can lift them when
            // it comes off.
            if (_characterStats && pickup != null && pickup.ItemData != null)
            {
                foreach (var effect in pickup.ItemData.Effects)
                    _characterStats.AddEffect(effect.type, effect.value, pickup.gameObject.GetEntityId());
            }

            return true;
        }

        /// <summary>
        /// Choices for the inspector's DebugDrop button.
        /// </summary>
        private enum DropSelect
        {
            Weapon = 0,
            Helmet = 1,
            Chestplate = 2,
            Item = 3,
        }

        /// <summary>
        /// One starting bag entry: an item and its amount, at least one.
        /// </summary>
        [Serializable]
        public struct StartingItem
        {
            public ItemData item;
            [Min(1)] public uint amount;
        }

        /// <summary>
        /// Values match slot indices, with None as -1, which InSlot answers with null.
        /// </summary>
        public enum WeaponSlot
        {
            None = -1,
            BackLeft = 0,
            BackRight = 1,
            Side = 2,
            BeltLeft = 3,
            BeltRight = 4,
        }
    }
}
