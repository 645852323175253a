using System.Collections.Generic;
using JetBrains.Annotations;
using Net.Bodies;
using Player;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(UISlots))]
public class InventorySlots : MonoBehaviour
{
    // Which inventory this strip shows
    [SerializeField] private CharacterInventory _inv;
    
    private UISlots _slots;
    private SlotData[] _oldState;
    private int _oldSelection;
    
    // The inventory to show when nothing is set - always the local player's.
    private static CharacterInventory Viewer => CharacterInventory.Instance;

    // Set when no inventory was given: the strip then follows the local player.
    private bool _followsViewer;
    
    // The local player seen last, so a change of player moves the strip with it.
    private int _localSeen;
    
    // Reference and listener
    private void Start()
    {
        // Decided only here. An inventory given later through SetInventory does not stop the strip
        // from following the local player.
        _followsViewer = !_inv;
        if (!_inv) SetInventory(Viewer);
        
        _slots = GetComponent<UISlots>();
        // The inventory steps as many places as the index changed, in the same direction; no
        // change steps nothing.
        if (_slots) _slots.selectionChanged.AddListener(()=>
            {
                var delta = _slots.CurrentIndex - _oldSelection;
                for (var i = 0; i < delta; i++)
                    _inv?.SelectNext();
                for (var i = 0; i > delta; i--)
                    _inv?.SelectPrev();

                _oldSelection = _slots.CurrentIndex;
            });
    }

    private void log(string msg)
    {
        Debug.Log("INVSLOTS - " + msg);
    }
    
    // Point the strip at a different inventory - `null` goes back to the local player's.
    public void SetInventory([CanBeNull] CharacterInventory inv)
    {
        // If the inventory is already null, a null argument also stops here, so Instance is not
        // taken then.
        if (inv == _inv) return;
        
        _inv = inv ?? CharacterInventory.Instance;
    }
    
    // Update every frame - check the state of the inventory and potentially refresh the stuff
    private void Update()
    {
        if (_followsViewer)
        {
            // The local player is gone or changed: follow the current one.
            if (_inv == null || LocalBinding.Changed(ref _localSeen)) _inv = Viewer;
        }

        if (_inv == null) return;
        
        // The whole strip is redrawn only when the count, an item or a quantity differs from the
        // snapshot.
        if (!Compare())
        {
            log("new item state");
            _slots.UpdateItems(GetSlotted());
            Snapshot();
        }
    }

    // What was last shown: each item with its count.
    private readonly List<KeyValuePair<ItemData, uint>> _oldItems = new();

    // Compare the stored old items with the current ones
    private bool Compare()
    {
        // A count mismatch means a change without walking the items. An empty inventory against an
        // empty snapshot counts as equal, so an empty strip is not drawn at start.
        if (_inv == null ||  _inv.ItemsCount() != _oldItems.Count) return false;
        
        for (int i = 0; i < _inv.ItemsCount(); i++)
        {
            var item = _inv.PairAt(i);
            var old = _oldItems[i];
            // Order matters: the same items in a different order count as a change.
            if (item.Key != old.Key || item.Value != old.Value) return false;
        }

        return true;
    }

    // Remember what the strip is showing now
    private void Snapshot()
    {
        _oldItems.Clear();
        for (var i = 0; i < _inv.ItemsCount(); i++) _oldItems.Add(_inv.PairAt(i));
    }

    // The inventory as what the strip draws
    private SlotData[] GetSlotted()
    {
        if (_inv == null || _inv.ItemsCount() == 0) return new SlotData[0];

        var slotted = new SlotData[_inv.ItemsCount()];
        for (var i = 0; i < _inv.ItemsCount(); i++)
            slotted[i] = ItemToSlot(_inv.ItemAt(i), _inv.CountAt(i));
        return slotted;
    }
    
    // Convert Item and quantity into slot data
    public static SlotData ItemToSlot(ItemData item, uint quantity)
    {
        // A null item gives a null slot, not an empty one.
        if (item == null) return null;

        return new SlotData()
        {
            item = item,
            itemName = item.ItemName,
            description = item.ItemDescription,
            sprite = item.ItemSprite,
            quantityRight = (int) quantity
        };
    }
}
