using System.Collections.Generic;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// A quiver or a bundle of bolts: carried on the back, it holds arrows or bolts
    /// of one or more kinds, hands them out to ranged attacks, and shows how full it
    /// is by the tops standing out of its mouth.
    public class Quiver : ProceduralWeapon
    {
        /// One kind nocked in the quiver and how many of it.
        public sealed class Load
        {
            public ItemData Item;
            public int Count;
        }

        /// A kind it takes besides the plain one, and what it is drawn as.
        [System.Serializable]
        public struct Kind
        {
            public ItemData item;

            [Tooltip("What is nocked of it - none: the bow's (or the crossbow's) own.")]
            public Arrow arrow;
        }

        [Header("Quiver")]
        [Tooltip("Holds bolts for a crossbow, not arrows for a bow.")]
        public bool bolts;

        [Tooltip("How many it holds full.")]
        [Min(1f)]
        public int capacity = 20;

        [Tooltip("How many it is made with. Below 0: full.")]
        public int startWith = -1;

        [Tooltip("The middle of the mouth, in the sprite's own units from its pivot: the tops stand out of it.")]
        public Vector2 mouth = new Vector2(0f, 0.2f);

        [Tooltip("How wide the mouth is, across.")]
        public float mouthWidth = 0.08f;

        [Tooltip("How much of each one stands out of the mouth.")]
        public float standsOut = 0.12f;

        [Tooltip("Degrees the tops lean apart, the outer ones most.")]
        public float fan = 10f;

        [Tooltip("What the tops at the mouth are drawn from - an arrow or a bolt.")]
        public Arrow shows;

        [Tooltip("Other kinds it takes besides the plain one (Loose), mixed in it.")]
        public Kind[] kinds = new Kind[0];

        [Tooltip("The item one of them is in the bags: what does not fit goes there, and using it puts it back in here.")]
        public ItemData loose;

        private readonly List<Load> _loads = new List<Load>();
        private readonly List<SpriteRenderer> _tops = new List<SpriteRenderer>();
        /// <summary>
        /// -1 never equals _changed, which is 1 or more once Awake has run, so the next AfterPose
        /// redraws.
        /// </summary>
        private int _laid = -1;
        /// <summary>
        /// Matches no real order, so the first ApplySorting always writes the tops.
        /// </summary>
        private int _order = int.MinValue;
        /// Bumped by every change to what it holds, so the tops are redrawn once
        /// per change and not every frame.
        private int _changed;

        /// What is in it, in the order it is drawn.
        public System.Collections.Generic.IReadOnlyList<Load> Loads => _loads;
        /// How many tops it counts: all of them, whichever kind they are.
        public int Count { get; private set; }

        /// The plain kind - the one that fills it.
        public ItemData Plain => loose != null ? loose : Saving.Content.Item(bolts ? "item/Bolts" : "item/Arrows");

        /// Whether this takes that kind, the plain one included - by item
        /// identity, not by name.
        public bool Takes(ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            if (item == Plain)
            {
                return true;
            }
            foreach (Kind kind in kinds)
            {
                if (kind.item == item)
                {
                    return true;
                }
            }
            return false;
        }

        /// The Arrow a kind is drawn as (Kind.arrow), or null.
        public Arrow ArrowFor(ItemData item)
        {
            foreach (Kind kind in kinds)
            {
                // The plain kind gives null here unless it is also listed in kinds.
                if (kind.item == item && item != null)
                {
                    return kind.arrow;
                }
            }
            return null;
        }

        /// What would be drawn next: the first kind with tops in it.
        public ItemData Next
        {
            get
            {
                foreach (Load load in _loads)
                {
                    if (load.Count > 0)
                    {
                        return load.Item;
                    }
                }
                return null;
            }
        }

        public bool Full => Count >= capacity;
        public bool Empty => Count <= 0;

        public override bool IsWeapon => false;
        public override bool HandlesSecondary => true;
        protected override bool TurnsBody => false;
        protected override bool HiddenEdgeOn => false;
        protected override float BladeTarget => 0f;

        protected override bool MirroredOnBack(Dir facing)
        {
            // Only when mirrored carrying is set, and only facing right or down.
            return CarriedMirrored && (facing == Dir.Right || facing == Dir.Down);
        }

        protected override void HandleAttackInput(float dt)
        {
        }

        protected override void BeginAttack()
        {
        }

        protected override void Awake()
        {
            base.Awake();
            canGuard = false;
            // Below 0 fills it; above capacity is cut, so capacity 20 with startWith 25 starts at
            // 20.
            SetCount(startWith < 0 ? capacity : Mathf.Min(startWith, capacity));
            Lay();
        }

        /// Take one item from the quiver - the first kind with any in it.
        public bool Take()
        {
            return Take(out _);
        }

        public bool Take(out ItemData kind)
        {
            kind = null;
            foreach (Load load in _loads)
            {
                if (load.Count > 0)
                {
                    load.Count -= 1;
                    kind = load.Item;
                    Changed();
                    return true;
                }
            }
            return false;
        }

        /// Put items back in (the plain kind when none is given): returns how many
        /// did not fit.
        public int Put(int n)
        {
            return Put(null, n);
        }

        public int Put(ItemData kind, int n)
        {
            // The reference test only stands in the plain kind for a missing argument; the == test
            // below still rejects a Plain that is missing.
            if (kind is null)
            {
                kind = Plain;
            }
            if (kind == null || !Takes(kind))
            {
                return n;
            }
            // Room is the free space, capped by n and never negative. Capacity 20, Count 17, n 5:
            // room 3, and 2 are returned.
            int room = Mathf.Clamp(capacity - Count, 0, Mathf.Max(0, n));
            if (room <= 0)
            {
                return n;
            }
            // One load per kind; a new kind goes to the back, so it is drawn after those already
            // in.
            Load slot = _loads.Find(l => l.Item == kind);
            if (slot == null)
            {
                _loads.Add(slot = new Load { Item = kind });
            }
            slot.Count += room;
            Changed();
            return n - room;
        }

        /// Fill or empty it whole: N of the plain kind.
        public void SetCount(int n)
        {
            _loads.Clear();
            if (Plain != null && n > 0)
            {
                // With no plain kind it ends up empty.
                _loads.Add(new Load { Item = Plain, Count = Mathf.Min(n, capacity) });
            }
            Changed();
        }

        /// Nock whole loads, in the order given; kinds it does not take and repeats
        /// are skipped, and the rest are cut to what fits.
        public void SetLoads(System.Collections.Generic.IEnumerable<System.ValueTuple<ItemData, int>> loads)
        {
            _loads.Clear();
            // Room is shared in the order given: capacity 20 with (A, 15), (B, 10) holds A 15 and
            // B 5. A kind that gets nothing is still added, with 0.
            int room = capacity;
            foreach ((ItemData item, int count) in loads)
            {
                if (item == null || !Takes(item) || _loads.Exists(l => l.Item == item))
                {
                    continue;
                }
                int fit = Mathf.Clamp(count, 0, room);
                room -= fit;
                _loads.Add(new Load { Item = item, Count = fit });
            }
            Changed();
        }

        /// Switch which kind is drawn first: the load at `index` in Loads moves to
        /// the front, the others keep their order.
        public void First(int index)
        {
            // Index 0 is already first; out of range does nothing, without a redraw.
            if (index <= 0 || index >= _loads.Count)
            {
                return;
            }
            Load load = _loads[index];
            _loads.RemoveAt(index);
            _loads.Insert(0, load);
            Changed();
        }

        /// Put the next kind up as the drawn one: false if fewer than two
        /// kinds have any in them - nothing to switch between.
        public bool CycleKind()
        {
            // Two kinds with any in them make sure the rotation below reaches one and stops; empty
            // loads are passed to the back on the way.
            if (_loads.FindAll(l => l.Count > 0).Count < 2)
            {
                return false;
            }
            do
            {
                Load first = _loads[0];
                _loads.RemoveAt(0);
                _loads.Add(first);
            }
            while (_loads[0].Count <= 0);
            Changed();
            return true;
        }

        private void Changed()
        {
            // Count is summed afresh from the loads, so every path through here leaves it equal to
            // what is held.
            int sum = 0;
            foreach (Load load in _loads)
            {
                sum += load.Count;
            }
            Count = sum;
            _changed++;
        }

        /// The transform the tops ride: the weapon sprite's own, so a point of
        /// the look is a point here.
        private Transform Look => weaponSprite != null ? weaponSprite.transform : transform;

        /// The spot of the mouth, in world space and this frame.
        public Vector2 MouthPoint => Look.TransformPoint(new Vector3(mouth.x, mouth.y + standsOut, 0f));
        public float MouthAngle
        {
            get
            {
                Vector2 v = Look.TransformVector(Vector3.down);
                // Unrotated, down is -90 degrees and this gives -180, the same turn the tops are
                // given at rest.
                return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg - 90f;
            }
        }
        /// <summary>
        /// Unit length whatever the scale of the look.
        /// </summary>
        public Vector2 MouthOut => ((Vector2)Look.TransformVector(Vector3.up)).normalized;
        /// Whether it is being carried over the hip instead of the back.
        public bool AtTheSide => HangsAtHip;

        /// The quiver of that family a character's inventory holds equipped: with
        /// several, the one with more in it.
        public static Quiver On(Character who, bool bolts)
        {
            CharacterInventory inventory = CharacterInventory.Of(who);
            if (inventory == null)
            {
                return null;
            }
            Quiver best = null;
            // Only slots 0 to 4; on a tie the earlier slot stays.
            for (int slot = 0; slot < 5; slot++)
            {
                if (inventory.InSlot(slot) is WeaponPickup held
                    && held.IsEquipped
                    && held.Weapon is Quiver quiver
                    && quiver.bolts == bolts
                    && (best == null || quiver.Count > best.Count))
                {
                    best = quiver;
                }
            }
            return best;
        }

        /// Whether the character's carried count is literally what is in their
        /// quiver: the player only, never a puppet.
        public static bool Counts(Character who)
        {
            return who is PlayerMovement && !Net.Authority.IsPuppet(who);
        }

        /// Draws one from the character's quiver; false if there is none and the
        /// count matters for that character.
        public static bool Draw(Character who, bool bolts)
        {
            return Draw(who, bolts, out _, out _);
        }

        public static bool Draw(Character who, bool bolts, out ItemData kind, out Arrow shot)
        {
            Quiver found = On(who, bolts);
            kind = null;
            bool ok = found != null && found.Take(out kind);
            // An empty quiver still names the kind that would come next.
            if (!ok && found != null)
            {
                kind = found.Next;
            }
            shot = found != null ? found.ArrowFor(kind) : null;
            // A character whose count does not matter always succeeds, even with no quiver; kind
            // is then null.
            return ok || !Counts(who);
        }

        /// Returns one that was drawn and not loosed: into the quiver, else the
        /// bags; with nowhere to go it is dropped instead of destroyed.
        public static void Return(Character who, bool bolts, Arrow arrow)
        {
            ItemData kind = arrow != null ? arrow.Kind : null;
            if (!Counts(who))
            {
                // Whether it fit or not, the arrow is destroyed below.
                On(who, bolts)?.Put(kind, 1);
            }
            else if (!Gather(who, bolts, kind) && arrow != null)
            {
                // Kept in the world: the return skips the Destroy.
                arrow.Drop(default);
                return;
            }
            if (arrow != null)
            {
                Destroy(arrow.gameObject);
            }
        }

        /// Stores one: the matching quiver worn first, else the bags.
        public static bool Gather(Character who, bool bolts, ItemData kind = null)
        {
            CharacterInventory inventory = CharacterInventory.Of(who);
            if (inventory == null)
            {
                return false;
            }
            if (kind is null)
            {
                // Takes the loose item of any quiver in slots 0 to 4, worn or not, before the
                // plain item by id.
                kind = LooseItem(inventory, bolts);
            }
            Quiver held = Roomy(inventory, bolts, kind);
            if (held != null && held.Put(kind, 1) == 0)
            {
                return true;
            }
            // The first item of AddItem's result tells whether it went into the bags.
            return kind != null && inventory.AddItem(kind, 1u).Item1;
        }

        private static Quiver Roomy(CharacterInventory inventory, bool bolts, ItemData kind)
        {
            for (int slot = 0; slot < 5; slot++)
            {
                if (inventory.InSlot(slot) is WeaponPickup held
                    && held.IsEquipped
                    && held.Weapon is Quiver quiver
                    && quiver.bolts == bolts
                    && !quiver.Full
                    && (kind == null || quiver.Takes(kind)))
                {
                    return quiver;
                }
            }
            return null;
        }

        private static ItemData LooseItem(CharacterInventory inventory, bool bolts)
        {
            for (int slot = 0; slot < 5; slot++)
            {
                if (inventory.InSlot(slot) is WeaponPickup held
                    && held.Weapon is Quiver quiver
                    && quiver.bolts == bolts
                    && quiver.loose != null)
                {
                    return quiver.loose;
                }
            }
            return Saving.Content.Item(bolts ? "item/Bolts" : "item/Arrows");
        }

        /// Whether an ItemData is nocking stock at all: a kind some quiver in the
        /// inventory takes, else one of the two plain kinds by id.
        public static bool IsLoose(ItemData item, out bool bolts, CharacterInventory inventory = null)
        {
            bolts = false;
            if (item == null)
            {
                return false;
            }
            if (inventory != null)
            {
                for (int slot = 0; slot < 5; slot++)
                {
                    // The first quiver in slots 0 to 4 that takes it, worn or not, decides the
                    // family.
                    if (inventory.InSlot(slot) is WeaponPickup held && held.Weapon is Quiver q && q.Takes(item))
                    {
                        bolts = q.bolts;
                        return true;
                    }
                }
            }
            string id = Saving.Content.Id(item);
            bolts = id == "item/Bolts";
            return bolts || id == "item/Arrows";
        }

        /// Moves loose stock of one stack from the bags into a quiver - the one
        /// given, else any worn one with room - one at a time; returns how many moved.
        public static int Refill(CharacterInventory inventory, StackKey key, Quiver into = null)
        {
            if (inventory == null || !IsLoose(key.Item, out bool bolts, inventory))
            {
                return 0;
            }
            // A quiver given of the other family, or not taking this kind, gets nothing.
            if (into != null && (into.bolts != bolts || !into.Takes(key.Item)))
            {
                return 0;
            }
            int moved = 0;
            while (inventory.AmountOf(key) > 0)
            {
                // Picked afresh each time, so one filling up spills into the next worn one. The
                // target is never full and takes the kind, so Put always stores the one.
                Quiver target = into != null ? (into.Full ? null : into) : Roomy(inventory, bolts, key.Item);
                if (target == null)
                {
                    break;
                }
                target.Put(key.Item, 1);
                inventory.RemoveItem(key, 1);
                moved++;
            }
            return moved;
        }

        protected override void AfterPose()
        {
            // Only after a change; most frames skip the layout.
            if (_laid != _changed)
            {
                Lay();
            }
        }

        /// Keeps the tops one order below the weapon sprite.
        protected override void ApplySorting(int order)
        {
            base.ApplySorting(order);
            if (weaponSprite == null)
            {
                return;
            }
            // Cached, so the tops are only touched when the weapon's order moves.
            int below = weaponSprite.sortingOrder - 1;
            if (below == _order)
            {
                return;
            }
            _order = below;
            foreach (SpriteRenderer top in _tops)
            {
                if (top == null)
                {
                    continue;
                }
                top.sortingLayerID = weaponSprite.sortingLayerID;
                top.sortingOrder = below;
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Makes the next AfterPose redraw after it is enabled again.
            _laid = -1;
        }

        /// Lays out one top per item at the mouth: one row, or two staggered rows
        /// above six, fanned apart with a little steady jitter each.
        private void Lay()
        {
            _laid = _changed;
            Sprite plain = TopSprite(null);
            Transform parent = weaponSprite != null ? weaponSprite.transform : transform;
            // Tops only ever grow in number; spare ones are hidden below rather than destroyed.
            // With no sprite to draw, none are made and layout is skipped.
            while (_tops.Count < Count && plain != null)
            {
                GameObject go = new GameObject("Top") { hideFlags = HideFlags.DontSave };
                go.transform.SetParent(parent, false);
                SpriteRenderer top = go.AddComponent<SpriteRenderer>();
                top.sprite = plain;
                if (weaponSprite != null)
                {
                    top.sharedMaterial = weaponSprite.sharedMaterial;
                    top.sortingLayerID = weaponSprite.sortingLayerID;
                    top.sortingOrder = weaponSprite.sortingOrder - 1;
                }
                _tops.Add(top);
            }
            if (plain == null)
            {
                return;
            }
            // The 180 degree turn flips the sprite; moving it along its turned up by this much
            // puts its bottom end exactly at (x, y).
            float lift = -plain.bounds.min.y;
            int rows = Count > 6 ? 2 : 1;
            for (int i = 0; i < _tops.Count; i++)
            {
                SpriteRenderer top = _tops[i];
                if (top == null)
                {
                    continue;
                }
                bool shown = i < Count;
                top.enabled = shown;
                if (!shown)
                {
                    continue;
                }
                Sprite sprite = TopSprite(KindAt(i));
                top.sprite = sprite != null ? sprite : plain;
                // Above six, even indexes go in the front row and odd ones in the back.
                int row = rows > 1 ? i % 2 : 0;
                // Seven tops: 4 in the front row, 3 in the back.
                int inRow = rows > 1 ? (Count + 1 - row) / 2 : Count;
                int place = rows > 1 ? i / 2 : i;
                // From -0.5 to 0.5 across the mouth. Four in a row: -0.5, -1/6, 1/6, 0.5. A lone
                // top sits in the middle.
                float across = inRow > 1 ? (float)place / (inRow - 1) - 0.5f : 0f;
                float jitter = Hash(i) - 0.5f;
                // Jitter moves a top at most 7.5% of the mouth width either way.
                float x = mouth.x + across * mouthWidth + jitter * mouthWidth * 0.15f;
                // The back row stands out 25% less; each top varies by up to 15% of standsOut
                // either way.
                float y = mouth.y + standsOut * (1f - 0.25f * row) + (Hash(i + 31) - 0.5f) * standsOut * 0.3f;
                // The outer tops lean fan/2 degrees apart each way, plus up to 2 degrees of
                // jitter.
                float tilt = -across * fan + jitter * 4f;
                Transform t = top.transform;
                t.localRotation = Quaternion.Euler(0f, 0f, 180f + tilt);
                t.localPosition = new Vector3(x, y, 0f) + t.localRotation * new Vector3(0f, lift, 0f);
                // With no weapon sprite the tops sit at order -1.
                top.sortingOrder = weaponSprite != null ? weaponSprite.sortingOrder - 1 : -1;
            }
        }

        /// A steady pseudo-random number in [0, 1] for an index.
        private static float Hash(int i)
        {
            // The same index always gives the same value, so a redraw does not reshuffle the tops;
            // i + 31 gives a second, separate value.
            uint state = unchecked((uint)i * 747796405u + 2891336453u);
            uint word = unchecked(((state >> (int)((state >> 28) + 4u)) ^ state) * 277803737u);
            return ((word >> 22) ^ word) / 4294967295f;
        }

        /// The kind of the top at that place, counting through the loads in order.
        private ItemData KindAt(int index)
        {
            foreach (Load load in _loads)
            {
                // Tops are counted through the loads in order, so the first load takes the lowest
                // indexes.
                if (index < load.Count)
                {
                    return load.Item;
                }
                index -= load.Count;
            }
            return null;
        }

        /// The sprite a kind's top is drawn with: its own arrow's, else the one shown.
        private Sprite TopSprite(ItemData kind)
        {
            Arrow arrow = ArrowFor(kind);
            arrow = arrow != null ? arrow : shows;
            // Inactive children are searched too.
            SpriteRenderer renderer = arrow != null ? arrow.GetComponentInChildren<SpriteRenderer>(true) : null;
            return renderer != null ? renderer.sprite : null;
        }
    }
}
