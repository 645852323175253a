/*
 * Holds a fixed-size array of item stacks that players move items into and out of, either through
 * a storage window or through an animated drag in which a spawned pickup travels between the
 * player's hands and the container. A deposit is split into StartPuttingIn, which spawns the
 * pickup, and FinishPuttingIn, which runs a coroutine that removes the items from the inventory
 * only after the pickup arrives. A withdrawal follows the same pattern with StartTakingOut and
 * FinishTakingOut. Parallel arrays record who deposited each slot and how much of it they may
 * still take back, and taking beyond that amount is reported to Justice. Slot contents and the
 * local player's claims are saved early and restored by Load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Law;
using MyBox;
using Newtonsoft.Json.Linq;
using Player;
using Saving;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using RP.Items;
using UI.Pixel;
using Net;
using Storage;

namespace Interaction {
    /// <summary>
    /// Only one transfer coroutine runs at a time, and Busy blocks new ones, so the drag state and
    /// the carried pickup each describe a single in-flight item.
    /// </summary>
    public class InteractableStorage : MonoBehaviour, ISaved, IStorageHost, IInteractable {
        /// <summary>
        /// Runs in the early save phase.
        /// </summary>
        SavePhase ISaved.Phase => SavePhase.Early;

        #region I Saved

        /// <summary>
        /// Writes one array entry per slot, using null for empty slots so that positions line up on
        /// load. The "mine" amount is written only for slots whose depositor passes
        /// PlayerMovement.Mine.
        /// </summary>
        JToken ISaved.Save() {
            if (_slots == null) {
                return null;
            }
            JArray slots = new JArray();
            for (int i = 0; i < _slots.Length; i++) {
                StorageSlot slot = _slots[i];
                if (slot.IsEmpty) {
                    slots.Add(JValue.CreateNull());
                    continue;
                }
                JObject entry = new JObject {
                    ["id"] = Content.Id(slot.data),
                    ["n"] = slot.amount,
                };
                // The bounds check on _putBy keeps this working when the claim arrays are missing
                // or shorter than the slot array.
                if (_putBy != null && i < _putBy.Length && _putAmount[i] > 0 && PlayerMovement.Mine(_putBy[i])) {
                    entry["mine"] = _putAmount[i];
                }
                slots.Add(entry);
            }
            return slots;
        }

        /// <summary>
        /// Does nothing unless the data is an array and the slots exist, and the slot count never
        /// changes here. Slots past the end of the saved array, or with ids that Content does not
        /// resolve, become empty.
        /// </summary>
        void ISaved.Load(JToken data) {
            if (!(data is JArray slots) || _slots == null) {
                return;
            }
            for (int i = 0; i < _slots.Length; i++) {
                // Indices past the end of the saved data read as null, which clears those slots.
                JToken token = i < slots.Count ? slots[i] : null;
                ItemData item = token is JObject entry ? Content.Item((string) entry["id"]) : null;
                // A missing "n" defaults to one item.
                _slots[i] = item
                    ? new StorageSlot { data = item, amount = (uint?) token["n"] ?? 1 }
                    : default;
                if (_putBy != null && i < _putBy.Length) {
                    // Restored claims are assigned to PlayerMovement.Local and limited to the
                    // slot's amount. For example, saved mine 5 with n 3 gives a claim of 3.
                    uint mine = item ? (uint?) token["mine"] ?? 0 : 0;
                    _putBy[i] = mine > 0 ? PlayerMovement.Local : null;
                    _putAmount[i] = _putBy[i] ? Math.Min(mine, _slots[i].amount) : 0;
                }
            }
        }

        #endregion

        #region I Storage Host

        /// <summary>
        /// Fails when there is no actor, when the component is inactive, or when Lock.Holds reports
        /// this storage. The actor is remembered so that WriteBack can credit deposits made in the
        /// window to them.
        /// </summary>
        public bool OpenScreen(Character actor) {
            if (!actor || !isActiveAndEnabled || Lock.Holds(this)) {
                return false;
            }
            _screenActor = actor;
            return StorageWindow.Open(this, actor);
        }

        /// <summary>
        /// The window's model is cached between reads. _screenSeen holds the model version last
        /// synchronised with _slots, and -1 means it has never been synchronised.
        /// </summary>
        private StorageModel _screenModel;
        private Character _screenActor;
        private int _screenSeen = -1;

        StorageModel IStorageHost.Model {
            get {
                // The model is rebuilt when its slot count differs from Capacity, with the size
                // clamped to the range 1 to 64.
                if (_screenModel == null || _screenModel.Count != Capacity) {
                    _screenModel = new StorageModel(Mathf.Clamp(Capacity, 1, 64),
                        0f, StorageCatalog.Game);
                }
                _screenModel.Title = ((IStorageHost) this).Title;
                JArray rows = new JArray();
                // Each read pushes the current slots into the model as JSON rows. Rows past the
                // end of _slots are empty, and claim data is included only for slots that still
                // hold a claim.
                for (int i = 0; i < _screenModel.Count; i++) {
                    StorageSlot slot = i < _slots.Length ? _slots[i] : default;
                    if (slot.IsEmpty || slot.amount == 0) {
                        rows.Add(JValue.CreateNull());
                        continue;
                    }
                    ItemStack stack = KeyItems.Stack(slot.data, (int)slot.amount);
                    JObject row = new JObject {
                        ["id"] = stack.Id,
                        ["n"] = stack.Count
                    };
                    if (!stack.Tag.IsNone) {
                        row["t"] = stack.Tag.ToString();
                    }
                    if (_putBy != null && i < _putBy.Length && _putBy[i] && _putAmount[i] > 0) {
                        row["by"] = Chest.ActorId(_putBy[i]);
                        row["mine"] = _putAmount[i];
                    }
                    rows.Add(row);
                }
                _screenModel.Restore(new JObject { ["slots"] = rows });
                // Recording the version right after Restore stops LateUpdate from treating this
                // refresh as an edit made by the user.
                _screenSeen = _screenModel.Version;
                return _screenModel;
            }
        }

        string IStorageHost.Title => "Chest";

        PixelPaint IStorageHost.Picture {
            get {
                // The first configured sprite is used when it exists; otherwise a closed wooden
                // chest picture is used.
                return sprites is { Length: > 0 } && sprites[0]
                    ? PixelUI.Pixels(sprites[0])
                    : ChestLooks.Picture(ContainerKind.Wooden, false);
            }
        }

        string IStorageHost.OwnerName => "";

        /// <summary>
        /// Asks StorageLaw who owns the contents from the character's point of view. The container
        /// itself belongs to nobody, and the character counts as an owner of any private area for
        /// which Owns returns true. The area key at the chest's position is passed when there is an
        /// area.
        /// </summary>
        Ownership IStorageHost.WhoseTo(Character who) {
            Environment.PrivateArea here = Environment.PrivateArea.At(transform.position);
            return StorageLaw.Whose(StoreOwner.Nobody, Chest.ActorId(who), null,
                area => Environment.PrivateArea.Named(area) is { } a && a.Owns(who),
                here ? here.Key : null);
        }

        /// <summary>
        /// The victim of a theft is the first owner of the private area under the chest, or null
        /// when there is no area or it has no owners.
        /// </summary>
        Character IStorageHost.Victim() {
            Environment.PrivateArea area = Environment.PrivateArea.At(transform.position);
            return area && area.owners.Count > 0 ? area.owners[0] : null;
        }

        Lock IStorageHost.LockPart => null;
        bool IStorageHost.IsOpen => _isOpen;

        void IStorageHost.Opened(bool open) {
            if (open) {
                Open();
            }
            else {
                // Window edits are copied into _slots before Close clears the drag state and the
                // carried pickup.
                WriteBack();
                Close();
            }
        }

        void IStorageHost.Turned(bool open) {
        }

        MonoBehaviour IStorageHost.Body => this;

        /// <summary>
        /// Copies window edits back each frame, but only while this storage is the one shown and
        /// the model version has moved since the last sync.
        /// </summary>
        private void LateUpdate() {
            if (_screenModel != null && _screenModel.Version != _screenSeen && StorageWindow.Showing == this) {
                WriteBack();
            }
        }

        /// <summary>
        /// Rebuilds each slot from the model and fires onSlotChanged only for slots whose item or
        /// amount actually changed.
        /// </summary>
        private void WriteBack() {
            if (_screenModel == null || _slots == null) {
                return;
            }
            // The version is marked as seen first, so a second call made before the next edit does
            // nothing.
            _screenSeen = _screenModel.Version;
            string actor = _screenActor ? Chest.ActorId(_screenActor) : null;
            for (int i = 0; i < _slots.Length && i < _screenModel.Count; i++) {
                ItemStack st = _screenModel[i];
                ItemData item = st.Count > 0 ? KeyItems.Item(st.Id, st.Tag) : null;
                StorageSlot was = _slots[i];
                _slots[i] = item ? new StorageSlot { data = item, amount = (uint) st.Count } : default;
                bool changed = _slots[i].data != was.data || _slots[i].amount != was.amount;
                // Without claim arrays the slot is still updated and reported, but no depositor
                // bookkeeping is done.
                if (_putBy == null || i >= _putBy.Length) {
                    if (changed) {
                        onSlotChanged?.Invoke(i);
                    }
                    continue;
                }
                // When the model names the current actor as depositor, their claim is replaced by
                // the model's count. When the slot is empty or has no depositor, the claim is
                // cleared. When another party is named, the existing claim is kept.
                string owner = _screenModel.DepositorOf(i, out int n);
                if (item && owner != null && n > 0 && owner == actor) {
                    _putBy[i] = _screenActor;
                    _putAmount[i] = (uint) n;
                }
                else if (!item || owner == null || n <= 0) {
                    _putBy[i] = null;
                    _putAmount[i] = 0;
                }
                if (changed) {
                    onSlotChanged?.Invoke(i);
                }
            }
        }

        #endregion

        #region I Interactable
        public bool Interactable { get; set; } = true;
        public string InteractionText => "Open";
        public void OnInteractionBegin() {
        }

        /// <summary>
        /// While the storage window for this chest is showing, ending the interaction leaves the
        /// chest open.
        /// </summary>
        public void OnInteractionEnd() {
            if (StorageWindow.Showing != this) {
                Close();
            }
        }
        /// <summary>
        /// Opens the window for the local roster body; OpenScreen rejects a null actor.
        /// </summary>
        public void OnInteracted() => OpenScreen(Roster.Local?.Body);
        #endregion

        #region Settings

        /// <summary>
        /// Awake uses this to size the slot array.
        /// </summary>
        [Header("Settings")] [Min(1)] [SerializeField]
        int capacity = 12;
        [SerializeField] private float carryMoveSpeed = 6f;
        [FormerlySerializedAs("handsTimeOut")] [SerializeField] private float handsTimeout = 1.5f;

        [Header("Logging")]
        [Tooltip("Log every open/close/added/removed event to the console.")]
        [SerializeField] private bool logInteractions = true;
        #endregion

        #region References

        [Header("References")]
        [Tooltip("Empty Prefab with ItemPickup, used to spawn items.")]
        [SerializeField] private GameObject itemPickupPrefab;

        [Tooltip("Custom set target for hands to reach - unset will automatically set it to transform.position")]
        [SerializeField] private Transform centerHolder;

        [Tooltip("Add sprites closed-..-open, 0 is closed, last open.")]
        [SerializeField] private Sprite[] sprites;
        #endregion

        #region Events

        [Header("Events")] public UnityEvent onOpened;
        public UnityEvent onClosed;
        public UnityEvent<int> onSlotChanged;
        #endregion

        #region Drag state machine

        /// <summary>
        /// Holds the single drag in progress. Resetting it to default clears Active.
        /// </summary>
        private DragState _drag;

        #endregion

        #region State

        /// <summary>
        /// Serialized, so contents set in the editor survive into play. Awake resizes the array to
        /// the configured capacity.
        /// </summary>
        [SerializeField] private StorageSlot[] _slots;

        [Serializable]
        public struct StorageSlot {
            public ItemData data;
            public uint amount;
            public bool IsEmpty => !data;
        }
        // Who put each slot in, and how much is still theirs to take back.
        private Character[] _putBy;
        /// <summary>
        /// Indexed in parallel with _slots and always created with the same length in Awake.
        /// </summary>
        private uint[] _putAmount;
        public IReadOnlyList<StorageSlot> Slots => _slots;

        public int Capacity => _slots.Length;
        private ItemPickup _carried;
        private Coroutine _transferRoutine;
        public bool Busy => _transferRoutine != null;
        private int _lockedSlot = -1; // slot locked to animate
        private bool _isOpen;

        private bool SlotValid(int index) => _slots != null && index >= 0 && index < _slots.Length;

        public bool IsDragging => _drag.Active;
        public ItemData DragData => _drag.Data;
        public uint DragAmount => _drag.Amount;
        public uint DragMaxAmount => _drag.MaxAmount;

        /// <summary>
        /// SourceSlot is the slot being drained for a withdrawal and -1 for a deposit. MaxAmount
        /// limits SetDragAmount.
        /// </summary>
        private struct DragState {
            public bool Active;
            public bool FromChest;
            public ItemData Data;
            public uint Amount;
            public uint MaxAmount;
            public int SourceSlot;
        }
        #endregion

        #region Methods

        [Header("Debug")] [SerializeField] private ItemData debugItem;
        [SerializeField] private int debugSlot;
        [SerializeField] private uint debugAmount = 1;

        private void Awake() {
            if (_slots == null || _slots.Length != capacity) {
                // Array.Resize keeps the existing entries up to the new length and pads with empty
                // slots, and it also creates the array when it is null.
                Array.Resize(ref _slots, capacity);
            }
            // Claims are not serialized by the inspector, so they start empty here and are filled
            // only by Load or by transfers.
            _putBy = new Character[_slots.Length];
            _putAmount = new uint[_slots.Length];
        }

        private void Start() {
            // Falling back to the chest's own transform gives hand reaching and carrying a target.
            if (!centerHolder) centerHolder = transform;
        }

        public void Open() {
            if (_isOpen || Lock.Holds(this)) {
                return;
            }

            _isOpen = true;
            LogEvent("opened");
            onOpened?.Invoke();
        }

        /// <summary>
        /// Does nothing if the storage is already closed. Closing cancels any drag, unlocks the
        /// slot being withdrawn, ends the inventory drag and hand reach, and destroys the carried
        /// pickup. It does not stop a running transfer coroutine.
        /// </summary>
        public void Close() {
            if (!_isOpen) {
                return;
            }

            _isOpen = false;
            LogEvent("closed");

            _lockedSlot = -1;

            _drag = default;
            CharacterInventory inventory = CharacterInventory.Instance;
            if (inventory) {
                inventory.EndItemDrag();
                inventory.Hands?.StopReachingForItem();
            }

            DestroyCarried();
            onClosed?.Invoke();
        }

        public bool TryGetSlot(int index, out StorageSlot slot) {
            slot = default;
            if (!SlotValid(index)) {
                return false;
            }
            slot = _slots[index];
            return true;
        }

        /// <summary>
        /// There is no stack size limit, so any amount fits into an empty slot or one holding the
        /// same item.
        /// </summary>
        public bool CanPutIntoSlot(int index, ItemData data) {
            return _isOpen && SlotValid(index) && data && (_slots[index].IsEmpty || _slots[index].data == data);
        }

        /// <summary>
        /// Withdrawing is blocked while the slot is locked by a pending withdrawal or while a
        /// transfer runs.
        /// </summary>
        public bool CanTakeFromSlot(int index) {
            return _isOpen && SlotValid(index) && !_slots[index].IsEmpty && index != _lockedSlot && !Busy;
        }

        public bool StartPuttingIn(ItemData data, out uint max, uint amount = 1) {
            max = 0;
            // Because amount is unsigned, the check for amount <= 0 only rejects zero.
            if (!_isOpen || _drag.Active || !data || amount <= 0) {
                return false;
            }

            CharacterInventory inventory = CharacterInventory.Instance;
            if (!inventory || !inventory.HasItem(data, out uint held) || held == 0) {
                return false;
            }

            // The requested amount is not clamped to the held amount here. FinishPuttingIn checks
            // the amount against the inventory again before anything moves.
            max = held;
            _drag = new DragState {
                Active = true,
                FromChest = false,
                Data = data,
                Amount = amount,
                MaxAmount = held,
                SourceSlot = -1,
            };
            // The pickup spawns at the player's hands and is later carried to the chest.
            SpawnCarried(data, _drag.Amount, inventory.CenterHolder.position);
            inventory.BeginItemDrag();
            return true;
        }

        /// <summary>
        /// Ignores calls when no deposit drag is active.
        /// </summary>
        public void FinishPuttingIn(int targetSlot, bool confirm) {
            if (!_drag.Active || _drag.FromChest) {
                return;
            }

            ItemData data = _drag.Data;
            uint amount = _drag.Amount;
            // The drag is cleared before the checks, so a rejected deposit cannot be retried with
            // the same drag.
            _drag = default;

            CharacterInventory inventory = CharacterInventory.Instance;
            inventory?.EndItemDrag();
            // The inventory is checked again because items may have left it during the drag. On
            // failure only the visual pickup is destroyed and nothing moves.
            if (confirm && !Busy && CanPutIntoSlot(targetSlot, data) && inventory &&
                inventory.HasItem(data, out uint held) && held >= amount) {
                _transferRoutine = StartCoroutine(PutInRoutine(data, amount, targetSlot, inventory));
            }
            else {
                DestroyCarried();
            }
        }

        /// <summary>
        /// Runs the deposit animation and then the transfer. The items leave the inventory only
        /// after the pickup reaches the chest, so a failed RemoveItem leaves both sides unchanged.
        /// </summary>
        private IEnumerator PutInRoutine(ItemData data, uint amount, int slotIndex, CharacterInventory user) {
            ProceduralHands hands = user.Hands;
            Vector3 target = centerHolder ? centerHolder.position : transform.position;
            if (hands && centerHolder) {
                hands.ReachForTransform(centerHolder);
                float waited = 0f;
                // Waits for the hands to attach, but for no longer than handsTimeout seconds (1.5
                // by default), so missing hands cannot stall the coroutine.
                while (!hands.IsAttached && waited < handsTimeout) {
                    waited += Time.deltaTime;
                    yield return null;
                }
            }

            // If Close destroyed the pickup, this step is skipped.
            if (_carried) {
                yield return MoveTowards(_carried.transform, target);
            }

            (bool ok, string error) = user.RemoveItem(data, amount);
            // On success the depositor found above the inventory is credited with a claim on the
            // slot.
            if (ok) {
                Store_Item_To_Slot_At_Index_With_Data_And_Amount_Included_In_Method_Call(slotIndex, data, amount);
                PutBy(slotIndex, user.GetComponentInParent<Character>(), amount);
                LogEvent("added", data, amount, slotIndex);
            }
            else {
                Debug.LogWarning(error, this);
            }

            if (hands) {
                hands.StopReachingForItem();
            }

            DestroyCarried();
            _transferRoutine = null;
        }

        /// <summary>
        /// Locks the source slot and starts the drag at the full slot amount. The caller can lower
        /// it with SetDragAmount before FinishTakingOut.
        /// </summary>
        public bool StartTakingOut(int slotIndex, out ItemData data, out uint max) {
            data = null;
            max = 0;
            if (!_isOpen || _drag.Active || !CanTakeFromSlot(slotIndex)) {
                return false;
            }

            CharacterInventory inventory = CharacterInventory.Instance;
            if (!inventory) {
                return false;
            }

            data = _slots[slotIndex].data;
            max = _slots[slotIndex].amount;
            _lockedSlot = slotIndex;
            _drag = new DragState {
                Active = true,
                FromChest = true,
                Data = data,
                Amount = max,
                MaxAmount = max,
                SourceSlot = slotIndex,
            };
            inventory.Hands?.ReachForTransform(centerHolder);
            SpawnCarried(data, max, centerHolder ? centerHolder.position : transform.position);
            return true;
        }

        /// <summary>
        /// Ignores calls when no withdrawal drag is active, and unlocks the slot whether the
        /// withdrawal is confirmed or cancelled.
        /// </summary>
        public void FinishTakingOut(bool confirm) {
            if (!_drag.Active || !_drag.FromChest) {
                return;
            }

            int slotIndex = _drag.SourceSlot;
            uint amount = _drag.Amount;
            _lockedSlot = -1;
            _drag = default;

            CharacterInventory inventory = CharacterInventory.Instance;
            // A cancelled or blocked withdrawal only stops the hands and removes the visual
            // pickup.
            if (!confirm || Busy) {
                inventory?.Hands?.StopReachingForItem();
                DestroyCarried();
                return;
            }

            if (inventory != null && slotIndex >= 0 && slotIndex < _slots.Length) {
                Character taker = inventory.GetComponentInParent<Character>();
                uint mine = TakeBack(slotIndex, taker, amount);
                // Only the part not covered by the taker's own claim is reported as taken. For
                // example, taking 5 from a slot where they hold a claim of 3 reports 2.
                if (amount > mine) {
                    Justice.Took(taker, transform.position, _slots[slotIndex].data, (int) (amount - mine));
                }
            }

            // The slot's contents are changed only inside the coroutine, after the carry
            // animation.
            _transferRoutine = StartCoroutine(WithdrawRoutine(slotIndex, amount, inventory));
        }

        /// <summary>
        /// Clamps the amount to the range 1 to MaxAmount and updates the carried pickup's shown
        /// amount. For example, with MaxAmount 10, a request of 0 becomes 1 and a request of 14
        /// becomes 10.
        /// </summary>
        public bool SetDragAmount(uint amount) {
            if (!_drag.Active) return false;
            amount = (uint)Mathf.Clamp((int)amount, 1, (int)_drag.MaxAmount);
            if (amount == _drag.Amount) return true;
            _drag.Amount = amount;
            _carried?.SetAmount(amount); // tiny mid-hand visual refresh for the carried stack
            return true;
        }
        /// <summary>
        /// Clamps before the unsigned cast, so a negative result becomes 1. For example, Amount 3
        /// with delta -5 gives 1.
        /// </summary>
        public bool AdjustDragAmount(int delta) => SetDragAmount(
            (uint)Mathf.Clamp((int)_drag.Amount + delta, 1, (int)_drag.MaxAmount));
        
        /// <summary>
        /// The item data is read before removal because RemoveItemFromSlot may empty the slot.
        /// </summary>
        private IEnumerator WithdrawRoutine(int slotIndex, uint amount, CharacterInventory user) {
            ItemData data = _slots[slotIndex].data;
            // Taking the pickup out of _carried means a Close during the carry does not destroy
            // it, so this coroutine alone decides its fate.
            ItemPickup pickup = _carried;
            _carried = null;

            if (pickup && user) {
                yield return MoveTowards(pickup.transform, user.CenterHolder.position);
            }

            user?.Hands?.StopReachingForItem();
            RemoveItemFromSlot(slotIndex, amount);
            LogEvent("removed", data, amount, slotIndex);
            // The pickup is handed to the user when both exist. Without a pickup the items are
            // added directly, and without a user the pickup is destroyed.
            if (pickup && user) {
                user.PickUp(pickup);
            }
            else if (user) {
                (bool ok, string error) = user.AddItem(data, amount);
                if (!ok) Debug.LogWarning(error, this);
            }
            else if (pickup) {
                Destroy(pickup.gameObject);
            }

            _transferRoutine = null;
        }

        /// <summary>
        /// Throws when no prefab is assigned. If the prefab has no ItemPickup, _carried stays null
        /// and the drag goes on without a visual.
        /// </summary>
        private void SpawnCarried(ItemData data, uint amount, Vector3 spawnPos) {
            if (!itemPickupPrefab) {
                throw new MissingComponentException("No ItemPrefab in InteractableStorage: " + gameObject.name);
            }

            GameObject obj = Instantiate(itemPickupPrefab, spawnPos, Quaternion.identity);
            _carried = obj.GetComponent<ItemPickup>();
            if (!_carried) {
                return;
            }
            _carried.enabled = true;
            _carried.SetData(data);
            _carried.SetAmount(amount);
        }

        private void DestroyCarried() {
            if (_carried) {
                Destroy(_carried.gameObject);
            }
            _carried = null;
        }

        /// <summary>
        /// Adds to the stored amount when the item matches and otherwise starts again from zero.
        /// For example, 4 of item A plus 2 of A gives 6, while adding 2 of B gives 2 of B.
        /// </summary>
        private void Store_Item_To_Slot_At_Index_With_Data_And_Amount_Included_In_Method_Call(
            int index,
            ItemData data,
            uint amount) {
            StorageSlot slot = _slots[index];
            _slots[index] = new StorageSlot {
                data = data,
                amount = (slot.data == data ? slot.amount : 0) + amount,
            };
            onSlotChanged?.Invoke(index);
        }

        /// <summary>
        /// Removing more than is stored empties the slot rather than wrapping. For example, taking
        /// 7 from 5 leaves an empty slot.
        /// </summary>
        private void RemoveItemFromSlot(int index, uint amount) {
            StorageSlot slot = _slots[index];
            uint left = amount >= slot.amount ? 0 : slot.amount - amount;
            _slots[index] = left > 0
                ? new StorageSlot {
                    data = slot.data,
                    amount = left
                }
                : default;
            // The claim is cleared only when the slot is emptied. A partial removal leaves the
            // claim's amount unchanged.
            if (left == 0 && _putBy != null && index < _putBy.Length) {
                _putBy[index] = null;
                _putAmount[index] = 0;
            }

            onSlotChanged?.Invoke(index);
        }

        // Only the first depositor keeps the claim; a second party's share stays unclaimed.
        private void PutBy(int index, Character by, uint amount) {
            // Each deposit by the claim holder adds to their claim. For example, deposits of 3 and
            // then 2 give a claim of 5.
            if (!by || _putBy == null || index < 0 || index >= _putBy.Length) {
                return;
            }
            if (_putBy[index] && _putBy[index] != by) {
                return;
            }
            _putBy[index] = by;
            _putAmount[index] += amount;
        }

        /// <summary>
        /// Returns how much of the requested amount the taker's own claim covers, and reduces the
        /// claim by that much. For example, with a claim of 3, taking 5 returns 3 and clears the
        /// claim. Anyone who is not the claim holder gets 0.
        /// </summary>
        private uint TakeBack(int index, Character taker, uint amount) {
            if (!taker || _putBy == null || index < 0 || index >= _putBy.Length || _putBy[index] != taker) {
                return 0;
            }
            uint mine = Math.Min(amount, _putAmount[index]);
            _putAmount[index] -= mine;
            if (_putAmount[index] == 0) {
                _putBy[index] = null;
            }

            return mine;
        }

        private IEnumerator MoveTowards(Transform t, Vector3 target) {
            // Moves at carryMoveSpeed units per second until within 0.02 units, which is the
            // square root of 0.0004, then snaps to the target. The loop stops early if the
            // transform is destroyed.
            while (t && (t.position - target).sqrMagnitude > 0.0004f) {
                t.position = Vector3.MoveTowards(t.position, target, carryMoveSpeed * Time.deltaTime);
                yield return null;
            }

            if (t) {
                t.position = target;
            }
        }

        /// <summary>
        /// Logs the item part only when data is given, and the chest's position when no slot index
        /// is given.
        /// </summary>
        private void LogEvent(string action, ItemData data = null, uint amount = 0, int slotIndex = -1) {
            if (!logInteractions) return;
            string item = data ? $" {amount}x {data.name}" : "";
            string where = slotIndex >= 0 ? $"slot {slotIndex}" : $"{transform.position}";
            Debug.Log($"[Storage:{name}] {action}{item} @ {where}, t={Time.time:F2}s", this);
        }

        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        private void DebugDeposit() {
            Open();
            if (StartPuttingIn(debugItem, out uint max, 1) == false) {
                return;
            }

            // A debugAmount of 0 is raised to 1 by SetDragAmount.
            SetDragAmount(debugAmount < max ? debugAmount : max);
            FinishPuttingIn(debugSlot, true);
        }

        [ButtonMethod(ButtonMethodDrawOrder.BeforeInspector)]
        private void DebugWithdraw() {
            Open();
            // Runs the full withdrawal path from the inspector, with the same claim and Justice
            // checks as a player withdrawal.
            if (StartTakingOut(debugSlot, out _, out uint available) == false) {
                return;
            }

            SetDragAmount(debugAmount < available ? debugAmount : available);
            FinishTakingOut(true);
        }
        #endregion
    }
}
