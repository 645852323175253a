using UnityEngine;

namespace UI.Pixel {

/// A verb that needs the input held: the meter fills only while the input is down,
/// resetting the instant it lets go; the hold fires once, on the frame the bar fills.
/// A `Need` of zero fires on the first frame the input lands.
public struct HoldGate {
    public const float Finish = .6f;
    public const float Leave = .8f;
    public const float Steal = .5f;
    public const float Help = 3f;

    /// Zero fires on the first frame
    public readonly float Need;
    public float T;

    public HoldGate(float need) {
        Need = need;
        T = 0f;
    }

    /// The bar's reading, 0 to 1; always 0 when `Need` is zero.
    public float Fill => Need > 0f ? Mathf.Clamp01(T / Need) : 0f;

    public bool Done => Need > 0f && T >= Need;

    /// True while a hold is under way but has not finished.
    public bool Filling => T > 0f && !Done;

    /// Advance one frame. Returns true exactly once, on the frame the hold finishes.
    public bool Step(bool held, float dt) {
        if (!held) {
            T = 0f;
            return false;
        }
        // The `T > 0` test lets a zero Need fire on its first held frame. There T is still 0, so
        // done is false and `T >= Need` returns true.
        var done = T > 0f && T >= Need; // the hold has already fired
        // A negative dt is clamped, so the meter never runs backward while held.
        T += Mathf.Max(0f, dt);
        return !done && T >= Need;
    }

    public void Reset() => T = 0f;
}
}
