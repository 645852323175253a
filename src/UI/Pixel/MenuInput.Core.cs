/*
 * MenuRead reads the keyboard, mouse, touch screen and current gamepad at most once per frame and
 * keeps the results in static fields for MenuInput's readers. The action readers call Tick first,
 * so the first read in a frame does the work and later reads in that frame get the same values.
 * Tick passes a Frame to the shared Sense to find the last-used device, refreshes the pad glyph
 * family, works out directions from the keys and the pad, and runs the Repeater to produce Step.
 */
using System;
using Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.Switch;

namespace UI.Pixel
{
    /// <summary>
    /// Reads devices once per frame for <see cref="MenuInput"/>.
    /// </summary>
    internal static class MenuRead
    {
        /// <summary>
        /// -1 matches no frame count, so the first Tick after a reset always runs.
        /// </summary>
        static int _frame = -1;

        /// <summary>
        /// This is never replaced. Clearing _started makes the next Tick call Sense.Start, which
        /// resets it.
        /// </summary>
        static readonly MenuInput.Sense Sense = new MenuInput.Sense();
        static bool _started;

        /// <summary>
        /// Clears the static state when play starts without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _frame = -1;
            _started = false;
            _repeat = new MenuInput.Repeater();
            _step = _heldWay = _pressedWay = Vector2Int.zero;
            _padWas = null;
            _kindAt = 0f;
            // -10 keeps Typing false on every frame until something sets it.
            _typingFrame = -10;
            _prompt = -1;
            MenuInput._last = MenuInput.Device.Keyboard;
            MenuInput._kind = MenuInput.PadKind.Xbox;
        }
        /// <summary>
        /// This is a mutable struct in a non-readonly field, so _repeat.Next updates the stored
        /// direction and beat. If the field were readonly, Next would work on a copy and every
        /// frame would look like a fresh press.
        /// </summary>
        static MenuInput.Repeater _repeat;
        /// <summary>
        /// The direction to move focus this frame: nonzero on a fresh press and on each repeat
        /// beat, otherwise zero.
        /// </summary>
        static Vector2Int _step;

        /// <summary>
        /// Both directions come from the keys only, not the pad, and both are zero while typing.
        /// </summary>
        static Vector2Int _heldWay;
        static Vector2Int _pressedWay;

        static Vector3 _mouseWas;

        /// <summary>
        /// This is the pad seen at the last family refresh. Null makes the next Tick refresh if a
        /// pad is connected.
        /// </summary>
        static Gamepad _padWas;
        static float _kindAt;

        static Gamepad Gamepad { get { return Pad.Current; } }

        /// <summary>Every <see cref="MenuInput"/> reader calls this. It runs once per frame.</summary>
        internal static void Tick()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            Gamepad gamepad = Gamepad;
            Vector3 mouse = Pointer.At;

            // Seeding _mouseWas on the first Tick keeps the pointer's starting position from
            // counting as motion. Setting _kindAt to 0 lets the refresh below run at once if Sense
            // starts on the pad.
            if (!_started)
            {
                _started = true;
                _mouseWas = mouse;
                // On a Steam Deck the menus open in pad mode.
                Sense.Start(Steam.OnDeck);
                MenuInput._last = Sense.Last;
                _kindAt = 0f;
            }

            Mouse mouseDevice = Mouse.current;
            Touchscreen touch = Touchscreen.current;
            Keyboard keyboard = Keyboard.current;
            // Sticks go in as magnitudes and triggers as raw values. A primary touch press counts
            // as a mouse button, and MouseMoved is the pointer distance since the previous Tick.
            MenuInput.Frame frame = new MenuInput.Frame
            {
                PadButton = PadPressedAny(gamepad),
                LeftStick = gamepad != null ? gamepad.leftStick.ReadValue().magnitude : 0f,
                RightStick = gamepad != null ? gamepad.rightStick.ReadValue().magnitude : 0f,
                LeftTrigger = gamepad != null ? gamepad.leftTrigger.ReadValue() : 0f,
                RightTrigger = gamepad != null ? gamepad.rightTrigger.ReadValue() : 0f,
                Key = keyboard != null && keyboard.anyKey.wasPressedThisFrame,
                MouseButton = (mouseDevice != null && (mouseDevice.leftButton.wasPressedThisFrame
                    || mouseDevice.rightButton.wasPressedThisFrame || mouseDevice.middleButton.wasPressedThisFrame))
                    || (touch != null && touch.primaryTouch.press.wasPressedThisFrame),
                MouseMoved = (mouse - _mouseWas).magnitude,
                Now = Time.unscaledTime,
            };
            _mouseWas = mouse;
            MenuInput._last = Sense.Feed(in frame);
            // Re-read the pad family when the pad changes, and every 2 s while the pad is in use.
            if (gamepad != _padWas || (MenuInput._last == MenuInput.Device.Pad && Time.unscaledTime >= _kindAt))
            {
                // Example: on the pad at unscaled time 10.0, the next periodic refresh waits until
                // 12.0.
                _padWas = gamepad;
                _kindAt = Time.unscaledTime + 2f;
                MenuInput._kind = MenuInput.Family(Prompt, Steam.PadFamily(), DeviceFamily(gamepad));
            }

            // A tab key that is also a move key does not tab.
            KeyCode up = Controls.Key(Control.MoveUp), down = Controls.Key(Control.MoveDown);
            KeyCode left = Controls.Key(Control.MoveLeft), right = Controls.Key(Control.MoveRight);
            // Example: with MoveLeft bound to Q, _tabLeft becomes None, and TabLeft then answers
            // only to Ctrl+PageUp or the left shoulder.
            _tabLeft = MenuInput.TabKey(KeyCode.Q, up, down, left, right);
            _tabRight = MenuInput.TabKey(KeyCode.E, up, down, left, right);
            bool typing = Typing;
            // The arrows always steer; the player's own move keys only while not typing.
            bool inputUp = Key(KeyCode.UpArrow, up, typing), inputDown = Key(KeyCode.DownArrow, down, typing);
            bool inputLeft = Key(KeyCode.LeftArrow, left, typing), inputRight = Key(KeyCode.RightArrow, right, typing);
            // Axes cancels opposite directions, so holding up and down together gives y 0 here.
            // Way below picks up and gives (0, -1).
            _heldWay = typing ? Vector2Int.zero : MenuInput.Axes(inputUp, inputDown, inputLeft, inputRight);
            // The whole vector is zero while typing, so the inner checks pass false and test the
            // bound keys without the typing guard.
            _pressedWay = typing ? Vector2Int.zero : MenuInput.Axes(
                Pressed(KeyCode.UpArrow, up, false), Pressed(KeyCode.DownArrow, down, false),
                Pressed(KeyCode.LeftArrow, left, false), Pressed(KeyCode.RightArrow, right, false));
            // Keys win over the pad: the d-pad and left stick are read only when no key gives a
            // direction. The arrows still steer while typing.
            Vector2Int way = MenuInput.Way(inputUp, inputDown, inputLeft, inputRight);
            if (gamepad != null && way == Vector2Int.zero)
                way = MenuInput.PadWay(gamepad.dpad.ReadValue(), gamepad.leftStick.ReadValue());
            // Example: holding down from t = 1.0 steps at 1.0, again on the first frame at or
            // after 1.38 (RepeatAfter), then 0.085 s (RepeatEvery) after each step. Releasing the
            // key resets the repeat.
            _step = _repeat.Next(way, Time.unscaledTime);
        }

        static bool Key(KeyCode arrow, KeyCode bound, bool typing)
        {
            return Input.GetKey(arrow) || (!typing && Keyed(bound) && Input.GetKey(bound));
        }

        static bool Pressed(KeyCode arrow, KeyCode bound, bool typing)
        {
            return Input.GetKeyDown(arrow) || (!typing && Keyed(bound) && Input.GetKeyDown(bound));
        }

        // An assigned Control can hold a mouse button. Those are not keys.
        static bool Keyed(KeyCode key)
        {
            // Example: an unbound control (None), or one bound to Mouse0 through Mouse6, is not
            // read as a key.
            return key != KeyCode.None && (key < KeyCode.Mouse0 || key > KeyCode.Mouse6);
        }

        /// <summary>Glyph family from the class of the connected device.</summary>
        static MenuInput.PadKind DeviceFamily(Gamepad pad)
        {
            if (pad is DualShockGamepad) return MenuInput.PadKind.PlayStation;
            if (pad is SwitchProControllerHID) return MenuInput.PadKind.Nintendo;
            // Any other pad class, and no pad at all, gives the Xbox family.
            return MenuInput.PadKind.Xbox;
        }

        // Buttons only; the sticks are read as axes.
        static bool PadPressedAny(Gamepad pad)
        {
            if (pad == null) return false;
            return pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame || pad.buttonWest.wasPressedThisFrame
                || pad.buttonNorth.wasPressedThisFrame || pad.leftShoulder.wasPressedThisFrame || pad.rightShoulder.wasPressedThisFrame
                || pad.startButton.wasPressedThisFrame || pad.selectButton.wasPressedThisFrame || pad.leftStickButton.wasPressedThisFrame
                || pad.rightStickButton.wasPressedThisFrame || pad.leftTrigger.wasPressedThisFrame || pad.rightTrigger.wasPressedThisFrame
                || pad.dpad.up.wasPressedThisFrame || pad.dpad.down.wasPressedThisFrame || pad.dpad.left.wasPressedThisFrame || pad.dpad.right.wasPressedThisFrame;
        }

        /// <summary>The cached prompt pref, -1 until read; clamped to the known values on read.</summary>
        static int _prompt = -1;

        internal static MenuInput.Prompts Prompt
        {
            get
            {
                // This uses the same key as MenuInput.PromptsPref. The clamp keeps stored values
                // in the Prompts range Auto to Nintendo, so a stored 7 reads as 3, Nintendo.
                if (_prompt < 0) _prompt = Mathf.Clamp(PlayerPrefs.GetInt("Setting.Prompts", 0), 0, 3);
                return (MenuInput.Prompts)_prompt;
            }
            set
            {
                _prompt = (int)value;
                PlayerPrefs.SetInt("Setting.Prompts", _prompt);
                // Clearing _padWas and _kindAt lets the next Tick refresh the family again, on top
                // of the immediate recompute below. The setter does not clamp.
                _padWas = null;
                _kindAt = 0f;
                MenuInput._kind = MenuInput.Family(value, Steam.PadFamily(), DeviceFamily(Gamepad));
            }
        }

        static int _typingFrame = -10;

        internal static bool Typing
        {
            // Typing is true on the frame it was set and the next. Set at frame 100, it reads true
            // at 100 and 101 and false from 102.
            get { return _typingFrame >= Time.frameCount - 1; }
            set { _typingFrame = value ? Time.frameCount : -10; }
        }

        static KeyCode _tabLeft = KeyCode.Q;
        static KeyCode _tabRight = KeyCode.E;
        internal static KeyCode TabLeftKey { get { Tick(); return _tabLeft; } }
        internal static KeyCode TabRightKey { get { Tick(); return _tabRight; } }

        internal static Vector2Int Step { get { Tick(); return _step; } }
        internal static Vector2Int HeldWay { get { Tick(); return _heldWay; } }
        internal static Vector2Int PressedWay { get { Tick(); return _pressedWay; } }

        /// <summary>
        /// Return and keypad Enter choose even while typing; Space chooses only when not typing.
        /// </summary>
        internal static bool Choose { get { Tick(); return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
            || (!Typing && Input.GetKeyDown(KeyCode.Space))
            || (Gamepad != null && Gamepad.buttonSouth.wasPressedThisFrame); } }
        /// <summary>
        /// Escape also reports Pause on the same frame, so a caller that reads both sees both.
        /// </summary>
        internal static bool Back { get { Tick(); return Input.GetKeyDown(KeyCode.Escape)
            || (!Typing && Input.GetKeyDown(KeyCode.Backspace))
            || (Gamepad != null && Gamepad.buttonEast.wasPressedThisFrame); } }
        /// <summary>
        /// Ctrl+PageUp still tabs while typing, and when Q is one of the move keys.
        /// </summary>
        internal static bool TabLeft { get { Tick(); return (!Typing && _tabLeft != KeyCode.None && Input.GetKeyDown(_tabLeft))
            || (Ctrl && Input.GetKeyDown(KeyCode.PageUp))
            || (Gamepad != null && Gamepad.leftShoulder.wasPressedThisFrame); } }
        internal static bool TabRight { get { Tick(); return (!Typing && _tabRight != KeyCode.None && Input.GetKeyDown(_tabRight))
            || (Ctrl && Input.GetKeyDown(KeyCode.PageDown))
            || (Gamepad != null && Gamepad.rightShoulder.wasPressedThisFrame); } }

        static bool Ctrl { get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); } }

        internal static bool Pause { get { Tick(); return Input.GetKeyDown(KeyCode.Escape) || (Gamepad != null && Gamepad.startButton.wasPressedThisFrame); } }
        internal static bool Extra { get { Tick(); return (!Typing && Input.GetKeyDown(KeyCode.Delete))
            || (Gamepad != null && Gamepad.buttonWest.wasPressedThisFrame); } }
        /// <summary>
        /// The sticks skip Tick and read the pad directly.
        /// </summary>
        internal static Vector2 LeftStick { get { return Gamepad == null ? Vector2.zero : Gamepad.leftStick.ReadValue(); } }
        internal static Vector2 RightStick { get { return Gamepad == null ? Vector2.zero : Gamepad.rightStick.ReadValue(); } }

        /// <summary>
        /// The caller picks the control, for example g =&gt; g.buttonNorth. This returns false when
        /// there is no pad.
        /// </summary>
        internal static bool PadDown(System.Func<Gamepad, ButtonControl> button) { return Gamepad != null && button(Gamepad).wasPressedThisFrame; }
    }
}
