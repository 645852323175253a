using System.Collections.Generic;
using Environment;
using Law;
using Modes;
using Net;
using Net.Items;
using Net.Replication;
using Net.Wire;
using Player;
using RP.Items;
using Saving;
using UnityEngine;
using UnityEngine.Events;

namespace Interaction
{
    [RequireComponent(typeof(Collider2D))]
    public class WeaponRack : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>Points along each slot's up; filled in order. Add or remove slots in the scene.</summary>
        [Tooltip("Where weapons hang, filled in order. The blade points along each slot's up (the green arrow).")]
        public Transform[] slots = new Transform[0];

        /// <summary>Prefabs are spawned; weapons already in the scene are moved onto it. More than fits leaves the rest in the scene.</summary>
        [Tooltip("Weapons that start on the rack, filling the slots in order. Prefabs are spawned; weapons already in the scene are moved onto it.")]
        public WeaponPickup[] startingWeapons = new WeaponPickup[0];

        /// <summary>Shown next to the interact key. {0} is the weapon's name.</summary>
        [Tooltip("Shown next to the interact key. {0} is the weapon's name.")]
        public string prompt = "Put {0} on the rack";

        [Tooltip("Whoever owns this private area (its key) owns the rack; empty: the private area it stands in, if any.")]
        public string ownerArea = "";

        /// <summary>A weapon taken from a rack in someone else's private area reads as theft.</summary>
        public void Taken(WeaponPickup weapon, Character by)
        {
            var area = Area;
            // No report without a weapon or area, when the taker owns the area, or when Justice
            // does not treat the taker as a subject.
            if (weapon == null || area == null || area.Owns(by) || !Justice.IsSubject(by)) return;
            // The first listed owner is the victim; an ownerless area reports null.
            var owner = area.owners.Count > 0 ? area.owners[0] : null;
            int value = MerchantBook.Ref(null, Content.ThingId(weapon.gameObject));
            // The reported value is never negative.
            Justice.Report(Offence.Theft, by, owner, transform.position, Mathf.Max(0, value));
        }

        /// <summary>Eases a weapon onto its slot instead of popping it there; 0 snaps.</summary>
        [Min(0f), Tooltip("Seconds a weapon takes to glide from the hand onto its slot.")]
        public float glideTime = 0.15f;

        public UnityEvent onWeaponPlaced;
        public UnityEvent onWeaponTaken;

        private int _lastCount;

        private WorldKey _netKey;

        /// <summary>Which rack this is, the same name on every machine.</summary>
        public WorldKey NetKey
        {
            get
            {
                // Computed once and cached; moving the rack later keeps its first key.
                if (_netKey.IsNone)
                {
                    _netKey = WorldKeys.Scene(gameObject);
                    if (_netKey.IsNone)
                    {
                        Vector3 p = transform.position;
                        // Fallback key is the position in 1/32-unit steps, e.g. (1.51, -0.2) gives
                        // "rack@48,-6".
                        _netKey = WorldKey.Of("rack@" + Mathf.RoundToInt(p.x * 32f) + "," + Mathf.RoundToInt(p.y * 32f));
                    }
                }
                return _netKey;
            }
        }

        /// <summary>The enabled rack a key names, or null.</summary>
        public static WeaponRack Find(WorldKey key)
        {
            foreach (var rack in All)
                if (rack != null && rack.NetKey == key) return rack;
            return null;
        }

        public static readonly List<WeaponRack> All = new List<WeaponRack>();
        private static readonly List<WeaponPickup> Found = new List<WeaponPickup>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Clears racks left from a previous play session when the domain is not reloaded.
            All.Clear();
        }

        private void OnEnable()
        {
            // OnEnable can run more than once, so the rack is listed only once.
            if (!All.Contains(this)) All.Add(this);
            RackNet.Built(this);
        }

        private void OnDisable() => All.Remove(this);

        private bool _enabled = true; // someone or something can switch off the ability to take or place

        private static CharacterInventory Inventory => CharacterInventory.Instance;
        /// <summary>
        /// Taking from the rack is offered only while online; otherwise the rack only accepts
        /// weapons.
        /// </summary>
        private static bool TakesHere => Authority.Online;

        // Something can be put or taken.
        public bool Interactable { get => _enabled && isActiveAndEnabled && Inventory != null && ((Inventory.HasWeapon && FreeSlot() >= 0) || (TakesHere && Count > 0)); set => _enabled = value; }

        // Held in hand with a free slot: the prompt with the weapon's name.
        // Otherwise: the nearest weapon on the rack, to take or swap for.
        private string _text, _textName, _textPrompt;
        public string InteractionText
        {
            get
            {
                if (Inventory == null) return null;
                // Holding a weapon with a free slot always means placing; offline it is the only
                // possible prompt.
                if (!TakesHere || (Inventory.HasWeapon && FreeSlot() >= 0))
                {
                    if (!Inventory.HasWeapon) return null;
                    string name = Inventory.CurrentWeaponHeld.DisplayName;
                    // The formatted prompt is rebuilt only when the weapon name or template
                    // changes, not on every read.
                    if (_text == null || name != _textName || prompt != _textPrompt)
                    {
                        _textName = name;
                        _textPrompt = prompt;
                        _text = string.Format(prompt, name);
                    }
                    return _text;
                }
                var top = WeaponAt(NearestFilled(Inventory.transform.position));
                if (top == null) return null;
                return Inventory.HasWeapon ? "Swap for " + top.DisplayName : "Take " + top.DisplayName;
            }
        }

        /// <summary>Weapons hanging on the slots.</summary>
        public int Count
        {
            get
            {
                int n = 0;
                for (int i = 0; i < slots.Length; i++)
                    if (WeaponAt(i) != null) n++;
                return n;
            }
        }

        /// <summary>
        /// Only the deciding machine stocks the rack, and only in modes allowing a starting kit.
        /// </summary>
        private static bool Stocked => Authority.Decides && GameModes.Allows(Feature.StartingKit);

        private void Start()
        {
            if (Stocked) Stock();
            // Reported again after stocking, so it follows the starting weapons being hung.
            RackNet.Built(this);
            // Seeded after stocking, so the starting weapons never read as taken.
            _lastCount = Count;
        }

        private void Stock()
        {
            for (int i = 0; i < startingWeapons.Length; i++)
            {
                int slot = FreeSlot();
                var weapon = startingWeapons[i];
                // Once full, remaining entries are skipped: prefabs are not spawned and scene
                // weapons stay put.
                if (slot < 0 || weapon == null) continue;
                // A weapon with no valid scene is a prefab asset and is spawned at the slot.
                if (!weapon.gameObject.scene.IsValid()) weapon = Instantiate(weapon, slots[slot].position, Quaternion.identity);
                else if (weapon.IsEquipped) continue; // equipped by someone: leave it there
                weapon.Rack(slots[slot]);
            }
        }

        private void Update()
        {
            int n = Count;
            // Fires on any drop in count, once per frame however many weapons left.
            if (n < _lastCount) onWeaponTaken?.Invoke();
            _lastCount = n;
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted() => Interact(Roster.Local?.Body, -1);

        /// <summary>Hangs the held weapon on a free slot, or takes the nearest one; a client asks the host instead.</summary>
        public void Interact(Character actor, int option)
        {
            // Without an actor, the local inventory acts.
            CharacterInventory inventory = actor != null ? CharacterInventory.Of(actor) : Inventory;
            if (inventory == null) return;
            // A client changes nothing locally; the host runs this path and the result comes back.
            if (Authority.IsClient)
            {
                RackNet.Use(this, inventory);
                return;
            }
            int target = FreeSlot();
            if (inventory.HasWeapon && target >= 0)
            {
                // Placing wins over taking whenever a weapon is held and a slot is free.
                var old = inventory.HandOverWeapon();
                if (old != null) Place(old, target);
                return;
            }
            var take = TakesHere ? WeaponAt(NearestFilled(inventory.transform.position)) : null;
            if (take != null) Take(take, inventory);
        }

        /// <summary>The slot with a weapon on it that's closest to a place - so with several weapons, the nearest is taken, not slot zero.</summary>
        public int NearestFilled(Vector2 from)
        {
            // -1 when no slot holds a weapon, which WeaponAt maps to null.
            int best = -1;
            float bestSq = float.MaxValue;
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null || WeaponAt(i) == null) continue;
                float d = ((Vector2)slots[i].position - from).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = i; }
            }
            return best;
        }

        /// <summary>A loose weapon onto this exact slot, or nowhere.</summary>
        public bool HangAt(WeaponPickup weapon, int slot)
        {
            if (weapon == null || weapon.IsEquipped || slot < 0 || slot >= slots.Length || slots[slot] == null || WeaponAt(slot) != null) return false;
            Place(weapon, slot);
            return true;
        }

        /// <summary>The same path a host (directly) and a client (over the wire) end in.</summary>
        public void Take(WeaponPickup weapon, CharacterInventory inventory)
        {
            int from = IndexOf(weapon);
            if (from < 0 || inventory == null || inventory.HandsBusy) return;
            // The theft report goes out before the weapon changes hands.
            Taken(weapon, inventory.GetComponentInParent<Character>());
            if (!inventory.HasWeapon)
            {
                inventory.PickUp(weapon);
                return;
            }

            // The weapon given up hangs on the emptied slot, or another free one, otherwise drops.
            inventory.Swap(weapon, old =>
            {
                // Checked when the swap calls back, so the slot taken from is preferred if it is
                // empty by then.
                int free = WeaponAt(from) == null ? from : FreeSlot();
                if (free >= 0) Place(old, free);
                else old.Drop(old.transform.position);
            });
        }

        /// <summary>Whoever owns this is whoever owns the area it's in.</summary>
        public PrivateArea Area => string.IsNullOrEmpty(ownerArea) ? PrivateArea.At(transform.position) : PrivateArea.Named(ownerArea);

        /// <summary>A loose weapon onto the first free slot; false when full.</summary>
        public bool Hang(WeaponPickup weapon)
        {
            int free = FreeSlot();
            if (weapon == null || weapon.IsEquipped || free < 0) return false;
            Place(weapon, free);
            return true;
        }

        /// <summary>The weapon sitting on a slot, or null.</summary>
        public WeaponPickup WeaponAt(int slot)
        {
            if (slot < 0 || slot >= slots.Length || slots[slot] == null) return null;
            // Found is a shared static buffer and is emptied before every return; only a weapon
            // whose RackSlot is this slot counts, not any child.
            slots[slot].GetComponentsInChildren(Found);
            for (int i = 0; i < Found.Count; i++)
            {
                if (Found[i].RackSlot == slots[slot])
                {
                    var w = Found[i];
                    Found.Clear();
                    return w;
                }
            }
            Found.Clear();
            return null;
        }

        /// <summary>The first slot with nothing on it, or -1 when full.</summary>
        public int FreeSlot()
        {
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] != null && WeaponAt(i) == null) return i;
            return -1;
        }

        private int IndexOf(WeaponPickup weapon)
        {
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] != null && weapon.RackSlot == slots[i]) return i;
            return -1;
        }

        private void Place(WeaponPickup weapon, int slot)
        {
            Vector3 from = weapon.transform.position;
            Quaternion fromRotation = weapon.transform.rotation;
            weapon.Rack(slots[slot]);
            onWeaponPlaced?.Invoke();
            // Resynced, so Update measures later drops from this placement.
            _lastCount = Count;
            // Rack moves the weapon straight onto the slot; the pose saved before it is where the
            // glide starts.
            if (glideTime > 0f) StartCoroutine(Glide(weapon, slots[slot], from, fromRotation));
        }

        /// <summary>Eases the weapon from where it was onto its slot.</summary>
        private System.Collections.IEnumerator Glide(WeaponPickup weapon, Transform slot, Vector3 fromPosition, Quaternion fromRotation)
        {
            // Already on the slot after Rack, so the current pose is the glide target.
            Vector3 toPosition = weapon.transform.position;
            Quaternion toRotation = weapon.transform.rotation;
            float t = 0f;
            while (t < glideTime)
            {
                // gone or moved off this slot meanwhile: stop
                if (weapon == null || weapon.RackSlot != slot) yield break;
                float k = Mathf.SmoothStep(0f, 1f, t / glideTime);
                weapon.transform.SetPositionAndRotation(Vector3.Lerp(fromPosition, toPosition, k), Quaternion.Slerp(fromRotation, toRotation, k));
                yield return null;
                // Time advances after the yield, so the first frame shows the starting pose.
                t += Time.deltaTime;
            }
            // The loop ends before k reaches 1, so the last step snaps exactly onto the slot.
            if (weapon != null && weapon.RackSlot == slot) weapon.transform.SetPositionAndRotation(toPosition, toRotation);
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.8f, 0.3f);
            foreach (var s in slots)
            {
                if (s == null) continue;
                Gizmos.DrawWireSphere(s.position, 0.06f);
                // The line follows the slot's up, the direction the blade points.
                Gizmos.DrawLine(s.position, s.position + s.up * 0.5f);
            }
        }
    }
}
