/*
 * A scrolling strip of UISlot views over an items array. position is the item index shown in the
 * first slot, and primarySlotID marks the slot that holds the selected item. Move clamps the
 * scroll, refills every slot and spawns temporary sprites at each item's previous slot so items
 * appear to slide, then raises selectionChanged. MoveToIndex, UpdateItems and the keys, which are
 * read while keyboardFocus is set, all go through Move.
 */
using Input = UnityEngine.Input;
using UnityEngine;
using UnityEngine.UI;
using KeyCode = UnityEngine.KeyCode;
using MyBox;
using JetBrains.Annotations;
using UnityEngine.Events;

public class UISlots : MonoBehaviour
{
    [SerializeField] private UISlot[] slots;
    [SerializeField] private SlotData[] items;
    [SerializeField] private Image temporaryItemPrefab;

    private int position = 0;
    [SerializeField] private int primarySlotID;

    public KeyCode goLeft;
    public KeyCode goRight;

    public bool keyboardFocus;

    public UnityEvent selectionChanged;

    /// <summary>
    /// The selected item's index. With primarySlotID 2 and position -2, item 0 sits in slot 2.
    /// </summary>
    public int CurrentIndex => position + primarySlotID;
    
    [CanBeNull] public SlotData CurrentItem
    {
        get
        {
            if (!isInsideArray(CurrentIndex))
                return null;
            return items[CurrentIndex];
        }
    }

    private bool isInsideArray(int pos)
    {
        return pos >= 0 && pos < items.Length;
    }

    private void Awake()
    {
        if (slots.Length == 0 || primarySlotID < 0 || primarySlotID >= slots.Length)
            Debug.LogError("Slots object is configured incorrectly!");
        MoveToIndex(0);
    }

    private void loadItems()
    {
        for (int i = 0; i < slots.Length; i++)
        {
            int idx = i + position;
            // Slots before the first item or past the last item are cleared.
            slots[i].SetData(items.Length == 0 || !isInsideArray(idx) ? null : items[idx]);
        }
    }

    private void Start()
    {
        MoveToIndex(0);
        loadItems();
    }

    private void Update()
    {
        if (!keyboardFocus)
            return;
        if (Input.GetKeyDown(goLeft))
            MoveLeft();
        if (Input.GetKeyDown(goRight))
            MoveRight();
    }

    public void UpdateItems(SlotData[] newItems)
    {
        items = newItems;
        loadItems();
        // This works out to Move(0), which re-clamps position for the new array length.
        MoveToIndex(position + primarySlotID);
    }

    public void Move(int dir)
    {
        // position runs from -primarySlotID, with the first item in the primary slot, up to
        // items.Length - (slots.Length - primarySlotID). With 5 slots, primary slot 2 and 10
        // items, that range is -2 to 7, where slot 2 shows item 9.
        int newPosition = Mathf.Clamp(position + dir, -primarySlotID, 
            Mathf.Max(0, items.Length - (slots.Length - primarySlotID)));
        if (items.Length <= 1)
            newPosition = -primarySlotID;

        if (newPosition == position)
            return;

        position = newPosition;

        for (int i = 0; i < slots.Length; i++)
        {
            int itemPos = position + i;

            int itemIdx = itemPos;
            int nextIdx = i + dir;

            Image temp = null;

            if (itemIdx >= 0 && itemIdx < items.Length)
            {
                bool inLimits = nextIdx >= 0 && nextIdx < slots.Length;
                // Each item starts at slot i + dir, where it sat before the move. An item with no
                // such slot starts 80 units to one side at zero scale.
                temp = Instantiate(temporaryItemPrefab, inLimits ? slots[nextIdx].transform.position : (Vector3)((Vector2)slots[i].transform.position + Vector2.right * (Mathf.Sign(i - primarySlotID + 1) * 80 * Mathf.Sign(dir))), Quaternion.identity,
                    slots[i].transform);
                temp.transform.localScale *= inLimits ? 1 : 0;
                temp.sprite = items[itemIdx].sprite;
            }

            // The temporary sprite is handed to the slot, which flies it in and then destroys it.
            if (itemPos < 0 || itemPos >= items.Length)
                slots[i].SetData(null, temp?.gameObject);
            else
                slots[i].SetData(items[itemPos], temp?.gameObject);
        }
        
        selectionChanged?.Invoke();
    }

    [CanBeNull] public SlotData getPrimary => isInsideArray(position + primarySlotID) ? items[position + primarySlotID] : null;
    [ButtonMethod] public void MoveRight() => Move(1);
    [ButtonMethod] public void MoveLeft() => Move(-1);
    public void MoveToIndex(int i) => Move(i - (position + primarySlotID));
    [ButtonMethod] public void MoveFirst() => MoveToIndex(0);
}
