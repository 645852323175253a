/*
 * Detects pointer hover and clicks against a hitbox that can be shrunk inside the RectTransform,
 * and raises OnEnter, OnExit and OnClick. The pointer handlers share _wasInside as the hover
 * state. Update reads that state to reset a timer that fades the icon toward disappearOpacity once
 * it has not been hovered for disappearDelay seconds. Clicks fire only while _wasInside is set.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIInteractable : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerMoveHandler
{
    public bool interactable = true;
    /// <summary>
    /// An object that is inactive in the hierarchy counts as not interactable even when
    /// interactable is true.
    /// </summary>
    private bool _interactable => interactable && gameObject.activeInHierarchy;
    public bool stayOpen { get; set; }
    public float hitboxSize = 1f;
    public float disappearDelay = 1f;
    public float disappearSpeed = 8f;
    public float disappearOpacity = 0.4f;
    public float appearSpeedMultiplier = 4f;

    public UnityEvent OnEnter;
    public UnityEvent OnExit;
    public UnityEvent OnClick;
    private float _disappearTimer;
    private RectTransform _transform;
    private bool _wasInside;
    public Image icon;

    private void Awake()
    {
        _transform = GetComponent<RectTransform>();
        if (icon == null)
            icon = GetComponent<Image>();
    }

    private void Update()
    {
        if (icon == null)
            return;
        // Hovering or stayOpen keeps the timer near zero, so the fade starts disappearDelay
        // seconds after the pointer leaves.
        if (_wasInside || stayOpen)
            _disappearTimer = 0;
        _disappearTimer += Time.deltaTime;
        var active = _disappearTimer >= disappearDelay;

        var startColor = icon.color;
        // Alpha damps toward disappearOpacity once the delay has passed and toward 1 otherwise.
        // Reappearing uses a rate multiplied by appearSpeedMultiplier, which is 8 × 4 = 32 with
        // the defaults.
        icon.color = new Color(startColor.r, startColor.g, startColor.b, 
            Core.Smooth.Damp(startColor.a, active ? disappearOpacity : 1, 
                disappearSpeed * (active ? 1 : appearSpeedMultiplier)
                    , Time.deltaTime));
    }

    private bool isInside(Vector2 pos)
    {
        // rect.Contains incorrectly calculates boundaries AND has flipped up/down logic for relativity
        // manual implementation let's gooooo
        var r = _transform.GetWorldRect();
        // Each side loses a quarter of the removed fraction. With hitboxSize 0.6 and height 100,
        // vDelta = 100 × 0.4 / 4 = 10; a hitboxSize above 1 widens the area instead.
        var vDelta = r.height * (1 - hitboxSize) / 4;
        var hDelta = r.width * (1 - hitboxSize) / 4;
        return pos.x >= r.xMin + hDelta && pos.x <= r.xMax - hDelta &&
               pos.y >= r.yMin + vDelta && pos.y <= r.yMax - vDelta;
    }

    public void OnPointerMove(PointerEventData eventData)
    {
        if (_interactable)
        {
            // Move events re-test the hitbox, because entering the RectTransform does not mean
            // entering the shrunk area.
            if (isInside(eventData.position) && !_wasInside)
            {
                _wasInside = true;
                OnEnter?.Invoke();
            } else if (!isInside(eventData.position) && _wasInside)
            {
                _wasInside = false;
                OnExit?.Invoke();
            }
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_interactable && isInside(eventData.position) && !_wasInside)
        {
            _wasInside = true;
            OnEnter?.Invoke();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Exit is not gated on _interactable, so a hover started earlier still ends.
        if (_wasInside)
        {
            _wasInside = false; 
            OnExit?.Invoke();
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (_interactable && _wasInside)
            OnClick?.Invoke();
    }
    
    private void OnDrawGizmosSelected()
    {
        _transform = GetComponent<RectTransform>();
        Gizmos.color =new Color(1,1,1, 0.4f); 
        Gizmos.DrawCube(_transform.position, (Vector3)(_transform.sizeDelta * 0.574f * hitboxSize));
    }
}
