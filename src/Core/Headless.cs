using UnityEngine;
using UnityEngine.Rendering;

namespace Core {
    // One place that knows whether this process is the dedicated server.
    public static class Headless {
        public static bool Active { get; private set; }

        /// <summary>
        /// SubsystemRegistration runs before the AfterSceneLoad hooks of FrameStats and HangWatch,
        /// so Active is already set when they read it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Detect() {
            // The command line is the clear answer; a batch-mode process with a
            // null device is the same process however it was told.
            Active = HasServerFlag(System.Environment.GetCommandLineArgs()) ||
                     Application.isBatchMode &&
                     SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (Active)
                Debug.Log("[Headless] running as a dedicated server: presentation is off");
        }

        public static bool HasServerFlag(string[] args) => Modes.ModeArgs.HasFlag(args, "server");
    }
}
