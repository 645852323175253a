using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ObjectShaker : MonoBehaviour
{
    // Shake configuration
    [Header("Shake Settings")]
    [Tooltip("Total duration of the shake in seconds.")]
    [SerializeField] private float duration = 0.35f;

    [Tooltip("Maximum rotation angle in degrees at the peak of the shake.")]
    [SerializeField] private float maxAngle = 15f;

    [Tooltip("How many full back-and-forth oscillations per second.")]
    [SerializeField] private float frequency = 25f;

    [Tooltip("Controls how the shake fades out (starts high, fades to 0).")]
    [SerializeField] private AnimationCurve decayCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);

    
    // Shake flags
    public bool shakeOnPlayerEnter = false;              
    
    // Internal state
    private Coroutine _shakeRoutine;
    private Quaternion _originalRotation;

    private void Awake()
    {
        // The rest pose is taken only once. If something rotates the object later, every shake
        // snaps it back to this pose.
        _originalRotation = transform.localRotation;
    }
    
    
    // External api
    // Call this raw anywhere to trigger the shake
    public void Shake()
    {
        if (_shakeRoutine is not null)
        {
            // Stop any shake that is already running and reset rotation
            StopCoroutine(_shakeRoutine);
            // Restart from rest, not from the mid-shake angle, so overlapping calls don't stack
            // rotation.
            transform.localRotation = _originalRotation;
        }

        _shakeRoutine = StartCoroutine(ShakeRoutine());
    }


    // for trigger entering
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other.CompareTag("Player") && shakeOnPlayerEnter)
        {
            Shake();
        }
    }

    // Coroutine to shake
    private IEnumerator ShakeRoutine()
    {
        float elapsed = 0f;

        // With a duration of 0.35 s at 25 Hz, this is about 8.75 swings. Each angle is applied to
        // the rest pose, so it never drifts.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;

            // Normalized time t goes from 0 to 1 over the whole duration
            float t = Mathf.Clamp01(elapsed / duration);

            // The decay curve makes the shake grow smaller over time
            float decay = decayCurve.Evaluate(t);

            // A sine wave gives us the smooth left/right oscillation
            float angle = Mathf.Sin(elapsed * frequency * Mathf.PI * 2f) * maxAngle * decay;

            // Roll about Z only, on top of the rest rotation.
            transform.localRotation = _originalRotation * Quaternion.Euler(0f, 0f, angle);

            yield return null;
        }

        // Make sure we always end at the original rotation
        transform.localRotation = _originalRotation;
        // Cleared so a later Shake knows nothing is running. A stopped routine never reaches this
        // point, which is why Shake resets the rotation itself.
        _shakeRoutine = null;
    }
}
