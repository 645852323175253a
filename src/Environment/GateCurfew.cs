using World;

namespace Environment
{
    /// <summary>
    /// Gives a fence gate a night: barred at one hour, open again at another, and - with a town
    /// radius - under curfew all round its streets meanwhile. Carry a FenceGate and this says when
    /// the FenceGate is barred.
    ///
    /// The curfew itself is the shared one: the gate registers with Law.Curfew, which asks only
    /// Shut and Keeps.
    ///
    /// Barred is the authority's to write; elsewhere the gate is left as it is.
    /// </summary>
    [UnityEngine.RequireComponent(typeof(FenceGate))]
    public class GateCurfew : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// With barredAt after openedAt, as here (21 to 5.5), Shut wraps midnight: 23 and 3 are
        /// shut, 12 is not. If the two hours are equal, the gate is never shut.
        /// </summary>
        [UnityEngine.Tooltip("The hour it is barred, 0 to 24.")]
        [UnityEngine.Range(0f, 24f)] public float barredAt = 21f;

        [UnityEngine.Tooltip("The hour it is opened again, 0 to 24.")]
        [UnityEngine.Range(0f, 24f)] public float openedAt = 5.5f;

        [UnityEngine.Tooltip("Bars the gate itself through the night. Off, the gate is left as it is and only the streets are under curfew.")]
        public bool barGate = true;

        [UnityEngine.Tooltip("How far round the gate the town's streets are under curfew while it is barred - the watch sends home anybody out in them, and anybody with nowhere of their own there out of the gate. 0: no curfew, only the gate.")]
        [UnityEngine.Min(0f)] public float townRadius;

        FenceGate _gate;
        float _nextLook;

        void Awake() => _gate = GetComponent<FenceGate>();

        void OnEnable() => Law.Curfew.Register(this);

        void OnDisable() => Law.Curfew.Unregister(this);

        void Update()
        {
            // Only the authority writes barred, and it looks at most once every two seconds. Other
            // machines leave the gate as it is.
            if (!barGate || UnityEngine.Time.time < _nextLook || _gate == null || !Net.Authority.Decides) return;
            _nextLook = UnityEngine.Time.time + 2f;

            var clock = WorldClock.Instance;
            // With no clock there is nothing to decide. The next look still waits the two seconds.
            if (clock == null) return;
            var bar = Shut(clock.Hours);
            // Assigned only when it differs, so an hour that changes nothing leaves the field
            // untouched.
            if (_gate.barred != bar) _gate.barred = bar;
        }

        /// <summary>Whether the gate is shut at this hour - wraps midnight on its own.</summary>
        public bool Shut(float hour) => barredAt <= openedAt
            ? hour >= barredAt && hour < openedAt
            : hour >= barredAt || hour < openedAt;

        /// <summary>Whether a spot is the gate's own part of the town - inside its curfew.</summary>
        public bool Keeps(UnityEngine.Vector2 at) =>
            townRadius > 0 && ((UnityEngine.Vector2)transform.position - at).sqrMagnitude <= townRadius * townRadius;

        void OnDrawGizmosSelected()
        {
            // A radius of 0 means no curfew, so there is no ring to draw.
            if (townRadius <= 0) return;
            UnityEngine.Gizmos.color = new UnityEngine.Color(0.4f, 0.5f, 0.9f, 0.6f);
            UnityEngine.Vector3 c = transform.position;
            UnityEngine.Vector3 prev = c + UnityEngine.Vector3.right * townRadius;
            // i runs to 48 inclusive, so the last point lands back on the first and the ring
            // closes.
            for (int i = 1; i <= 48; i++)
            {
                float a = i / 48f * UnityEngine.Mathf.PI * 2f;
                UnityEngine.Vector3 next =
                    c + new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a)) * townRadius;
                UnityEngine.Gizmos.DrawLine(prev, next);
                prev = next;
            }
        }
    }
}
