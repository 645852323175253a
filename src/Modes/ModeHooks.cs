using System;
using Net;

namespace Modes
{
    /// <summary>
    /// The half of the mode that belongs to whatever happens to be loaded, handed over when a
    /// scene is entered rather than read from a global.
    /// </summary>
    public static class ModeHooks
    {
        /// <summary>
        /// Whatever this world makes bodies out of, so the side that decides where bodies are and
        /// when they are made need not name the world it happens in.
        /// </summary>
        public static IBodySpawner Bodies { get; set; }

        /// <summary>
        /// Raised when this world wants the player to see the joining screen for the mode.
        /// </summary>
        public static Action<GameMode> ConnectScreen { get; set; }

        /// <summary>
        /// Connect with the fields already decided - the address, the port it came with -
        /// replacing whatever was typed last time.
        /// </summary>
        public static Action<GameMode, ConnectOptions> ConnectWith { get; set; }

        /// <summary>
        /// Whether there is anywhere to connect to right now - what decides if joining gets
        /// offered on this world's own main menu.
        /// </summary>
        public static bool CanConnect()
        {
            // Joining is offered only when a session can be made and this world has set a joining
            // screen. A null ConnectScreen hides it even while SessionControl is available.
            return SessionControl.Available && ConnectScreen != null;
        }
    }
}
