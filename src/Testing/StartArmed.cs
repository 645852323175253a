using Player;
using UnityEngine;

namespace Testing
{
    /// <summary>
    /// What a body is handed as it comes into the world: a weapon, in hand or put away, something for the
    /// off hand, and weapons carried in its free slots. Handed over once, on its first frame; `Given` is the
    /// weapon made for it.
    /// </summary>
    public class StartArmed : MonoBehaviour
    {
        public GameObject weapon;
        public GameObject offHand;
        public GameObject[] carried = new GameObject[0];
        public bool inHand = true;

        /// <summary> The weapon made from `weapon`, once handed over. </summary>
        public WeaponPickup Given { get; private set; }

        void Start()
        {
            CharacterInventory inventory = GetComponentInChildren<CharacterInventory>();
            if (inventory == null) return;

            Given = Make(weapon);
            if (Given != null) inventory.EquipDirect(Given, inHand);

            if (offHand != null) inventory.EquipOffHand(offHand);

            if (carried == null) return;
            foreach (GameObject prefab in carried)
            {
                WeaponPickup made = Make(prefab);
                if (made != null && !inventory.Carry(made)) made.Drop(made.transform.position);
            }
        }

        WeaponPickup Make(GameObject prefab)
        {
            if (prefab == null) return null;

            GameObject made = Instantiate(prefab, transform.position, Quaternion.identity);
            WeaponPickup pickup = made.GetComponentInChildren<WeaponPickup>(true);
            if (pickup == null) Destroy(made);
            return pickup;
        }
    }
}
