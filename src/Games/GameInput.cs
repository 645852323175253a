using UnityEngine;
using UnityEngine.InputSystem;


namespace Games
{
    /// <summary>Per-frame button state for a mini-game.</summary>
    public struct GameInput
    {
        public bool Left, Right, Up, Down;
        /// <summary>A continuous horizontal value.</summary>
        public float Steer;
        /// <summary>A second continuous axis.</summary>
        public float Lift;
        public bool Confirm;
        public bool Holding;
        public bool Released;
        public bool Back;
        /// <summary>an extra action a game may claim for itself</summary>
        public bool Alt;
        public Vector2Int Mouse;
        public bool Click, MouseHeld, MouseMoved;

        /// <summary>The key that announces Confirm, for a game's "press ___".</summary>
        public string ConfirmKey;
        /// <summary>the key that announces Alt</summary>
        public string AltKey;

        /// <summary>The same buttons as bits.</summary>
        public GameKey KeysDown, KeysHeld;

        public int Wheel;

        /// <summary>
        /// True when any bit of key is set in KeysDown, so a mask of several keys matches if just
        /// one of them is pressed.
        /// </summary>
        public readonly bool Pressed(GameKey key) => (KeysDown & key) != 0;
        /// <summary>
        /// Same any-bit rule, checked against KeysHeld.
        /// </summary>
        public readonly bool Held(GameKey key) => (KeysHeld & key) != 0;
    }
}
