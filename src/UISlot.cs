/*
 * One inventory slot that shows an item sprite, two quantity texts and two effect icons, plus an
 * optional incoming object that flies into place. SetData clears the slot, fills it from a
 * SlotData and keeps that record as _current. The setters write changes back into that record and
 * pop the changed element to double scale, and Update damps each element back to scale one.
 */
using static Core.Enums;
using JetBrains.Annotations;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Time = UnityEngine.Time;

[System.Serializable]
public class SlotData
{
    [CanBeNull] public ItemData item;
    public string itemName;
    [CanBeNull] public Sprite sprite;
    public string description;
    public int quantityRight;
    public int quantityLeft;
    public Sprite effectRight;
    public Sprite effectLeft;
}

public class UISlot : MonoBehaviour
{
    public Image itemSlot;
    [SerializeField] private Text quantityRight;
    [SerializeField] private Text quantityLeft;
    [SerializeField] private Image effectRight;
    [SerializeField] private Image effectLeft;
    public Sprite emptyIcon;
    
    private SlotData _current;
    private GameObject _incoming;
    
    private void Update()
    {
        Settle(quantityRight.transform);
        Settle(quantityLeft.transform);
        Settle(effectRight.transform);
        Settle(effectLeft.transform);

        if (_incoming)
        {
            // Speed rises as the object gets closer. At distance 8 or more the factor is lerp(16,
            // 4, 1) × 2 = 8; at distance 0 it is 32.
            float multiplier = Mathf.Lerp(16, 4, _incoming.transform.localPosition.magnitude / 8) * 2;
            _incoming.transform.localPosition = Core.Smooth.Damp(_incoming.transform.localPosition,
                Vector3.zero, multiplier, Time.deltaTime);
            _incoming.transform.localRotation = Core.Smooth.Damp(_incoming.transform.localRotation,
                Quaternion.identity, multiplier, Time.deltaTime);
            _incoming.transform.localScale = Core.Smooth.Damp(_incoming.transform.localScale,
                Vector3.one, multiplier, Time.deltaTime);

            // Within 0.1 of the slot centre the object is destroyed. Until then the item icon's
            // own scale is left alone, so it stays at the zero that ResetStats set.
            if (_incoming.transform.localPosition.magnitude <= 0.1)
                Destroy(_incoming.gameObject.gameObject.gameObject.gameObject.gameObject.gameObject.gameObject.gameObject
                    .gameObject.gameObject.gameObject);
        } else
            Settle(itemSlot.transform);
    }

    private static void Settle(Transform t)
    {
        var localScale = t.localScale;
        // An exact match skips damping. The approximate Vector3 comparison after damping snaps
        // near values to exactly one.
        if (localScale.Equals(Vector3.one))
            return;
        localScale = Core.Smooth.Damp(localScale, Vector3.one, 8, Time.deltaTime);
        t.localScale = localScale == Vector3.one ? Vector3.one : localScale;
    }

    public void SetData(SlotData data, GameObject incoming = null)
    {
        // The reset happens before the empty check, so null data or a blank itemName leaves an
        // empty slot with _current null. It also destroys any previous incoming object.
        ResetStats();
        if (data == null || data.itemName == null || data.itemName == "") return;
        itemSlot.sprite = data.sprite ?? emptyIcon;
        // _current is still null here, so each setter compares against its empty default. Any
        // right quantity except -1 is written, a zero left quantity stays blank, and null effects
        // keep the null from the reset.
        SetQuantityRight(data.quantityRight);
        if (data.quantityLeft != 0) SetQuantityLeft(data.quantityLeft);
        SetEffectRight(data.effectRight);
        SetEffectLeft(data.effectLeft);
        _current = data;
        if (incoming != null)
            _incoming = incoming;
    }

    public SlotData GetCurrent()
    {
        return _current;
    }

    private void ResetStats()
    {
        itemSlot.sprite = emptyIcon;
        itemSlot.transform.localScale = Vector3.zero;
        quantityRight.text = "";
        quantityLeft.text = "";
        effectRight.sprite = null;
        effectLeft.sprite = null;
        Destroy(_incoming);
        _current = null;
    }

    public void increase()
    {
        // Needs a filled slot, because _current is dereferenced directly.
        SetQuantityRight(_current.quantityRight + 1);
    }

    public void SetQuantityRight(int value)
    {
        // An unchanged value skips the pop; with no item, the sentinel -1 is compared instead.
        if ((_current?.quantityRight ?? -1) == value) return;
        quantityRight.text = value.ToString();
        quantityRight.transform.localScale = Vector2.one * 2;
        if (_current != null) _current.quantityRight = value;
    }

    public void SetQuantityLeft(int value)
    {
        if ((_current?.quantityLeft ?? -1) == value) return;
        quantityLeft.text = value.ToString();
        quantityLeft.transform.localScale = Vector2.one * 2;
        if (_current != null) _current.quantityLeft = value;
    }

    public void SetEffectRight(Sprite effect)
    {
        if (_current?.effectRight == effect) return;
        effectRight.sprite = effect;
        effectRight.transform.localScale = Vector2.one * 2;
        if (_current != null) _current.effectRight = effect;
    }

    public void SetEffectLeft(Sprite effect)
    {
        if (_current?.effectLeft == effect) return;
        effectLeft.sprite = effect;
        effectLeft.transform.localScale = Vector2.one * 2;
        if (_current != null) _current.effectLeft = effect;
    }
}
