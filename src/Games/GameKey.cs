using System;

namespace Games
{
    /// <summary>The keys and buttons a mini-game can ask about, as bits of GameInput.KeysDown and KeysHeld.</summary>
    [Flags]
    public enum GameKey
    {
        None = 0,
        Space = 1 << 0,
        Interact = 1 << 1,
        Enter = 1 << 2,
        Tab = 1 << 3,
        Shift = 1 << 4,
        AltKey = 1 << 5,
        UseItem = 1 << 6,
        MouseRight = 1 << 7,
        MouseLeft = 1 << 8,
        One = 1 << 9,
        Two = 1 << 10,
        Three = 1 << 11,
        R = 1 << 12,
        F = 1 << 13,
        Escape = 1 << 14,
        PadSouth = 1 << 15,
        PadNorth = 1 << 16,
        PadWest = 1 << 17
    }
}
