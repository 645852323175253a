/*
 * Builds the Caps label set that the minigame legends draw, picking a pad button cap or a keyboard
 * name for each action. It hands back one cached instance until one of the inputs it reads
 * changes.
 */
namespace RP.Boards
{
    using global::Core;
    using global::UI.Pixel;
    using UnityEngine;

    // The minigames read the same truth the rest of the game reads: the E and
    // Q rebinds from Core.Controls, the pad and its kind from MenuInput,
    // Pad.Cap per hardware.
    // Rebuilt only when something it reads has changed.
    public static class LiveCaps
    {
        /// <summary>
        /// These hold the last built labels and the five inputs they were built from. _kept stays
        /// null until the first call, which forces the first build.
        /// </summary>
        private static Caps _kept;
        private static bool _keptPad;
        private static MenuInput.PadKind _keptKind;
        private static KeyCode _keptUse;
        private static KeyCode _keptItem;

        public static Caps Now()
        {
            bool pad = MenuInput.Pad;
            MenuInput.PadKind kind = MenuInput.Kind;
            KeyCode use = Controls.Key(Control.Interact);
            KeyCode item = Controls.Key(Control.UseItem);
            // All five inputs must match the last build for it to be reused. Switching between
            // keyboard and pad, changing pad kind, or rebinding either key triggers a fresh Caps.
            // Between rebuilds every caller gets the same object, so a change made to it is seen
            // by all later callers.
            if (_kept != null && pad == _keptPad && kind == _keptKind && use == _keptUse && item == _keptItem)
            {
                return _kept;
            }
            _keptPad = pad;
            _keptKind = kind;
            _keptUse = use;
            _keptItem = item;
            // Only Use and Item follow the player's keyboard rebinds; the other keyboard labels
            // are fixed text here. Move, Steer and Back come from Controls on both pad and
            // keyboard. On a pad several actions share one button: Use, Hammer, HammerKey, Press,
            // Click and Plunge all show South.
            _kept = new Caps
            {
                Pad = pad,
                Move = Controls.SideCap,
                Steer = Controls.SteerCap,
                Back = Controls.BackCap,
                Use = pad ? Pad.Cap(PadButton.South) : JournalGame.KeyName(use),
                Item = pad ? Pad.Cap(PadButton.West) : JournalGame.KeyName(item),
                Jump = pad ? Pad.Cap(PadButton.Up) : "Space",
                Climb = pad ? Pad.Cap(PadButton.LeftStick) : "W/S",
                Place = pad ? Pad.Cap(PadButton.RightBumper) : "RMB",
                Look = pad ? Pad.Cap(PadButton.LeftBumper) : "Alt",
                Hammer = pad ? Pad.Cap(PadButton.South) : "LMB",
                HammerKey = pad ? Pad.Cap(PadButton.South) : "Space",
                Press = pad ? Pad.Cap(PadButton.South) : "LMB",
                Bellows = pad ? Pad.Cap(PadButton.RightBumper) : "RMB",
                Click = pad ? Pad.Cap(PadButton.South) : "LMB",
                BellowsKey = pad ? Pad.Cap(PadButton.RightBumper) : "Shift",
                Dip = pad ? Pad.Cap(PadButton.West) : "RMB",
                Turn = pad ? Pad.Cap(PadButton.North) : "Tab",
                Fire = pad ? Pad.Cap(PadButton.West) : "F",
                Water = pad ? Pad.Cap(PadButton.LeftTrigger) : "1",
                Oil = pad ? Pad.Cap(PadButton.RightTrigger) : "2",
                Done = pad ? Pad.Cap(PadButton.North) : "Enter",
                Plunge = pad ? Pad.Cap(PadButton.South) : "Space",
                Tend = pad ? Pad.Cap(PadButton.North) : "F",
                TakeBack = pad ? Pad.Cap(PadButton.RightTrigger) : "R"
            };
            return _kept;
        }
    }
}
