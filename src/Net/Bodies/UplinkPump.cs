using UnityEngine;

namespace Net.Bodies
{
    /// <summary>Pumps the owner's uplink once a frame on a client when no body is sending it itself, so a
    /// client still carries its uplink without a body of its own.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(31001)]
    public sealed class UplinkPump : MonoBehaviour
    {
        /// <summary>
        /// The one live pump. It is null on a server, offline, or once the pump has been destroyed.
        /// </summary>
        private static UplinkPump _running;

        /// <summary>
        /// Unscaled time, so pausing or slowing game time does not slow the uplink.
        /// </summary>
        private void LateUpdate()
        {
            // A body that sends its own uplink already pumps it; pumping here too would send twice a frame.
            if (!OwnerUplink.BodySending) OwnerUplink.Pump(Time.unscaledTimeAsDouble);
        }

        private void OnDestroy()
        {
            // Only the registered pump clears the slot; destroying a stray copy leaves the live
            // one registered.
            if (_running == this) _running = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Listen()
        {
            Authority.Changed -= OnRole;
            Authority.Changed += OnRole;
        }

        private static void OnRole(Role role)
        {
            if (role == Role.Client)
            {
                if (_running != null) return;   // one pump per client
                var go = new GameObject("Owner uplink (client)");
                // Kept across scene loads, so a single-mode load does not stop the uplink.
                DontDestroyOnLoad(go);
                _running = go.AddComponent<UplinkPump>();
            }
            else
            {
                // Every role other than Client removes the pump.
                if (_running != null) Destroy(_running.gameObject);
                _running = null;
            }
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _running = null; }
    }
}
