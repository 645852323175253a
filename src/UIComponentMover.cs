using UnityEngine;

/// <summary>
/// Slides a UI piece - a journal's bookmark - out when its section is open and back when it is not,
/// easing between where it was laid and that spot moved by `openOffset`.
/// </summary>
public class UIComponentMover : MonoBehaviour
{
    [Tooltip("How far it stands out when open, from where it was laid.")]
    public Vector2 openOffset = new Vector2(0f, 8f);

    [Tooltip("How quickly it eases there.")]
    public float speed = 12f;

    private Vector3 _closed;
    private bool _open;
    private bool _placed;

    private void Awake()
    {
        _closed = transform.localPosition;
        _placed = true;
    }

    public void Open() => _open = true;

    public void Close() => _open = false;

    private void Update()
    {
        if (!_placed) return;
        Vector3 target = _open ? _closed + (Vector3)openOffset : _closed;
        // Unscaled, so it still moves while the journal pauses the game.
        transform.localPosition = Core.Smooth.Damp(transform.localPosition, target, speed, Time.unscaledDeltaTime);
    }
}
