using Net.Admin;
using UnityEngine;

namespace Net.Sync
{
    /// <summary>
    /// Starts and stops the world clock and weather services with the network role,
    /// registers the host's commands for them on the server, and drives both services
    /// every frame.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class SyncRunner : MonoBehaviour
    {
        private static SyncRunner _runner;
        private static bool _commands;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Removing before adding keeps a second Boot from subscribing twice.
            Authority.Changed -= RoleChanged;
            Authority.Changed += RoleChanged;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _runner = null;
            _commands = false;
        }

        /// <summary>
        /// Ends the services and the commands first, then starts them again for the new role;
        /// with no role the runner is destroyed.
        /// </summary>
        private static void RoleChanged(Role role)
        {
            // The old role's services and commands end before anything starts for the new role.
            ClockNet.End();
            WeatherNet.End();
            if (_commands)
            {
                SyncCommands.Unregister();
                _commands = false;
            }

            if (role == Role.Offline)
            {
                if (_runner != null) Destroy(_runner.gameObject);
                _runner = null;
                return;
            }

            // Every role other than Client runs the world clock and weather itself.
            var server = role != Role.Client;
            ClockNet.Begin(server);
            WeatherNet.Begin(server);

            if (server)
            {
                SyncCommands.Register(ClockNet.Hand, WeatherNet.Hand);
                _commands = true;
            }

            // One runner serves the whole run. It is made on the first role that is not None and
            // survives scene loads.
            if (_runner != null) return;
            var go = new GameObject("Net Sync") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<SyncRunner>();
        }

        private void Update()
        {
            ClockNet.Frame();
            WeatherNet.Frame();
        }

        private void LateUpdate()
        {
            ClockNet.Late();
            WeatherNet.Late();
        }

        private void OnDestroy()
        {
            // Only the current runner clears the static, so a stray duplicate being destroyed
            // leaves it in place.
            if (_runner == this) _runner = null;
        }
    }
}
