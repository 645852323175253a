/*
 * Two-state switch that recolours an Image and, when onSprite is assigned, swaps its sprite. Start
 * applies defaultValue without raising onValueChanged, and every public setter ends in
 * Toggle(bool, bool).
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CustomToggle : MonoBehaviour
{
    public Image image; 
    public bool defaultValue = true;
    public Color onColor;
    public Color offColor;
    public Sprite onSprite;
    public Sprite offSprite;
    private bool _isOn;
    public ToggleEvent onValueChanged = new ToggleEvent();

    private void Start()
    {
        Toggle(defaultValue, false);
    }

    public bool IsOn()
    {
        return _isOn;
    }
    
    public void Toggle()
    {
        Toggle(!_isOn);
    }
    
    public void Toggle(bool isOn)
    {
        Toggle(isOn, true);
    }
    
    public void Toggle(bool isOn, bool invokeEvent)
    {
        // Only notifying calls skip an unchanged value; silent calls such as Start and
        // SetValueWithoutNotify reapply colour and sprite every time.
        if (_isOn == isOn && invokeEvent)
            return;
        _isOn = isOn;
        
        image.color = isOn ? onColor : offColor;

        if (onSprite != null)
            image.sprite = isOn ? onSprite : offSprite;
        
        if (invokeEvent)
            onValueChanged?.Invoke(_isOn);
    }
    
    public void SetValueWithoutNotify(bool isOn)
    {
        Toggle(isOn, false);
    }

    [System.Serializable]
    public class ToggleEvent : UnityEvent<bool>
    {
    }
}
