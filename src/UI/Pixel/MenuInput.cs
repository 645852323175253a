using Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// <summary>
    /// Which input the player is using right now, and the menu actions read from it.
    /// </summary>
    public static class MenuInput
    {
        public const string PromptsPref = "Setting.Prompts";
        /// <summary>
        /// A held direction steps at once, again after 0.38 s, then every 0.085 s, about 12 steps a
        /// second.
        /// </summary>
        public const float RepeatAfter = 0.38f;
        public const float RepeatEvery = 0.085f;
        public const float StickPast = 0.5f;
        public const float TriggerPast = 0.3f;
        /// <summary>
        /// Summed pointer travel must pass 8 within one MouseWithin window before the mouse takes
        /// over.
        /// </summary>
        public const float MouseMoves = 8f;
        /// <summary>
        /// Also used by PadWay as a squared length, so a d-pad shorter than 0.5 counts as at rest.
        /// </summary>
        public const float MouseWithin = 0.25f;
        /// <summary>
        /// The change an axis must show between frames to count as a push.
        /// </summary>
        public const float AxisMoves = 0.02f;

        internal static Device _last = Device.Keyboard;
        internal static PadKind _kind = PadKind.Xbox;

        /// <summary>
        /// Set by <see cref="Fake"/>. While true, the readers return neutral values and
        /// no device is read.
        /// </summary>
        public static bool Unplugged { get; set; }
        static string _tabLeftCap, _tabRightCap;
        static bool _tabCapsPad;
        static PadKind _tabCapsKind;
        static KeyCode _tabCapsLeft, _tabCapsRight;

        /// <summary>
        /// Stops reading devices and reports the given device and pad family instead.
        /// </summary>
        public static void Fake(Device device, PadKind kind = PadKind.Xbox)
        {
            Unplugged = true;
            _last = device;
            _kind = kind;
        }

        /// <summary>Whichever device the player used last.</summary>
        public static Device Last { get { if (!Unplugged) MenuRead.Tick(); return _last; } }
        public static bool Pad { get { return Last == Device.Pad; } }

        /// <summary>The icon family the pad prompts are drawn in.</summary>
        public static PadKind Kind { get { if (!Unplugged) MenuRead.Tick(); return _kind; } }

        /// <summary>The player's chosen prompt family, stored in the player prefs.</summary>
        public static Prompts Prompt { get { return Unplugged ? Prompts.Auto : MenuRead.Prompt; } set { if (!Unplugged) MenuRead.Prompt = value; } }

        public static Vector2Int Step { get { return Unplugged ? Vector2Int.zero : MenuRead.Step; } }
        public static Vector2Int HeldWay { get { return Unplugged ? Vector2Int.zero : MenuRead.HeldWay; } }
        public static Vector2Int PressedWay { get { return Unplugged ? Vector2Int.zero : MenuRead.PressedWay; } }
        public static bool Choose { get { return !Unplugged && MenuRead.Choose; } }
        public static bool Back { get { return !Unplugged && MenuRead.Back; } }
        public static bool TabLeft { get { return !Unplugged && MenuRead.TabLeft; } }
        public static bool TabRight { get { return !Unplugged && MenuRead.TabRight; } }
        public static bool Pause { get { return !Unplugged && MenuRead.Pause; } }
        public static bool Extra { get { return !Unplugged && MenuRead.Extra; } }

        /// <summary>
        /// Set every frame while a text field has the caret; it holds through the next frame.
        /// While typing, bound letter keys do not steer, tab or choose.
        /// </summary>
        public static bool Typing { get { return !Unplugged && MenuRead.Typing; } set { if (!Unplugged) MenuRead.Typing = value; } }

        /// <summary>
        /// The key that tabs left, or None where it is also one of the player's move keys.
        /// </summary>
        public static KeyCode TabLeftKey { get { return Unplugged ? KeyCode.Q : MenuRead.TabLeftKey; } }
        public static KeyCode TabRightKey { get { return Unplugged ? KeyCode.E : MenuRead.TabRightKey; } }

        /// <summary>Caption for the tab-left control on the current device.</summary>
        public static string TabLeftCap { get { TabCaps(); return _tabLeftCap; } }
        public static string TabRightCap { get { TabCaps(); return _tabRightCap; } }

        static void TabCaps()
        {
            bool pad = Pad;
            PadKind kind = Kind;
            KeyCode left = TabLeftKey, right = TabRightKey;
            // Captions are rebuilt only when the device, pad family or tab keys change; a null
            // caption means none has been built yet.
            if (_tabLeftCap != null && pad == _tabCapsPad && kind == _tabCapsKind && left == _tabCapsLeft && right == _tabCapsRight) return;
            _tabCapsPad = pad; _tabCapsKind = kind; _tabCapsLeft = left; _tabCapsRight = right;
            // With no usable tab key the keyboard caption falls back to the page key.
            _tabLeftCap = pad ? Core.Pad.Cap(Core.PadButton.LeftBumper) : TabCap(left, "PgUp");
            _tabRightCap = pad ? Core.Pad.Cap(Core.PadButton.RightBumper) : TabCap(right, "PgDn");
        }

        static string TabCap(KeyCode key, string otherwise)
        {
            return key == KeyCode.None ? otherwise : JournalGame.KeyName(key);
        }

        public static Vector2 LeftStick { get { return Unplugged ? Vector2.zero : MenuRead.LeftStick; } }
        public static Vector2 RightStick { get { return Unplugged ? Vector2.zero : MenuRead.RightStick; } }

        /// <summary>Whether the given pad button was pressed this frame.</summary>
        public static bool PadDown(System.Func<Gamepad, UnityEngine.InputSystem.Controls.ButtonControl> button)
        {
            return !Unplugged && MenuRead.PadDown(button);
        }

        /// <summary>
        /// Which family the prompts draw in: the player's pick, then what Steam reports,
        /// then the family of the connected device.
        /// </summary>
        public static PadKind Family(Prompts chosen, PadKind? steam, PadKind device)
        {
            // An explicit pick always wins; only Auto looks at Steam and then the device.
            switch (chosen)
            {
                case Prompts.Xbox: return PadKind.Xbox;
                case Prompts.PlayStation: return PadKind.PlayStation;
                case Prompts.Nintendo: return PadKind.Nintendo;
                default: return steam ?? device;
            }
        }

        /// <summary>
        /// The tabbing key, or None where it is one of the player's move keys.
        /// </summary>
        public static KeyCode TabKey(KeyCode tab, KeyCode up, KeyCode down, KeyCode left, KeyCode right)
        {
            // A tab key that is also a move key would both steer and tab on one press.
            bool collides = tab == up || tab == down || tab == left || tab == right;
            return collides ? KeyCode.None : tab;
        }

        /// <summary>One direction, up before down before left before right; y is -1 for up.</summary>
        public static Vector2Int Way(bool up, bool down, bool left, bool right)
        {
            // Only one direction is returned, so a diagonal resolves to its vertical part.
            if (up) return new Vector2Int(0, -1);
            if (down) return new Vector2Int(0, 1);
            if (left) return new Vector2Int(-1, 0);
            return right ? new Vector2Int(1, 0) : Vector2Int.zero;
        }

        /// <summary>
        /// Net direction: <c>x</c> is right minus left, <c>y</c> is down minus up.
        /// </summary>
        public static Vector2Int Axes(bool up, bool down, bool left, bool right)
        {
            // Opposite keys cancel: left and right held together give x = 0.
            return new Vector2Int((right ? 1 : 0) - (left ? 1 : 0), (down ? 1 : 0) - (up ? 1 : 0));
        }

        /// <summary>
        /// The d-pad over the stick: the stick is read only while the d-pad is at rest.
        /// Values under half a unit count as no direction.
        /// </summary>
        public static Vector2Int PadWay(Vector2 dpad, Vector2 stick)
        {
            // A d-pad with any push masks the stick completely.
            Vector2 v = dpad.sqrMagnitude < MouseWithin ? stick : dpad;
            // Ties go to the vertical axis: (0.6, 0.6) steps up. Stick up is positive y but menu
            // up is -1.
            if (Mathf.Abs(v.y) > 0.5f && Mathf.Abs(v.y) >= Mathf.Abs(v.x))
                return new Vector2Int(0, v.y > 0f ? -1 : 1);
            if (Mathf.Abs(v.x) > 0.5f)
                return new Vector2Int(v.x > 0f ? 1 : -1, 0);
            return Vector2Int.zero;
        }

        /// <summary>
        /// Key repeat for a held direction.
        /// </summary>
        public struct Repeater
        {
            public Vector2Int Held;
            public float At;

            /// <summary>A fresh press always steps. A held direction steps on its own beat.</summary>
            public Vector2Int Next(Vector2Int way, float now)
            {
                // Any change steps at once, including a turn mid-hold; a release to zero resets
                // Held and returns zero.
                if (way != Held)
                {
                    Held = way;
                    At = now + RepeatAfter;
                    return way;
                }
                // Nothing repeats while at rest, however much time has passed.
                if (way != Vector2Int.zero && now >= At)
                {
                    At = now + RepeatEvery;
                    return way;
                }
                return Vector2Int.zero;
            }
        }

        /// <summary>
        /// Decides which device the player is using from each frame's input. Small mouse
        /// motion is summed over a short window before it counts.
        /// </summary>
        public sealed class Sense
        {
            public Device Last { get; private set; }
            /// <summary>
            /// Negative infinity makes the first motion open a fresh window.
            /// </summary>
            float _moved, _since = float.NegativeInfinity;
            float _leftWas, _rightWas, _ltWas, _rtWas;

            /// <summary>Resets, starting on the pad or the keyboard.</summary>
            public void Start(bool pad)
            {
                Last = pad ? Device.Pad : Device.Keyboard;
                _moved = 0f;
                _since = float.NegativeInfinity;
                _leftWas = _rightWas = _ltWas = _rtWas = 0f;
            }

            static bool Pushed(float now, ref float was, float past)
            {
                // Past the threshold and still moving; an axis resting past it is not a push.
                bool pushed = now > past && Mathf.Abs(now - was) > AxisMoves;
                was = now;
                return pushed;
            }

            public Device Feed(in Frame f)
            {
                if (f.MouseMoved > 0f)
                {
                    // The window runs from its first motion, not the latest: motion after 0.25 s
                    // starts the sum again.
                    if (f.Now - _since > MouseWithin)
                    {
                        _since = f.Now;
                        _moved = 0f;
                    }
                    _moved += f.MouseMoved;
                    // Motion of 3 on three frames inside the window sums to 9 and switches to the
                    // mouse.
                    if (_moved > MouseMoves)
                    {
                        Last = Device.Mouse;
                        _moved = 0f;
                        _since = float.NegativeInfinity;
                    }
                }
                // Later checks win within one frame: a pad push beats a key, a key beats mouse
                // motion.
                if (f.Key) Last = Device.Keyboard;
                if (f.MouseButton) Last = Device.Mouse;

                // All four are evaluated before the test so each stored value stays current every
                // frame.
                bool leftPush = Pushed(f.LeftStick, ref _leftWas, 0.5f);
                bool rightPush = Pushed(f.RightStick, ref _rightWas, 0.5f);
                bool ltPush = Pushed(f.LeftTrigger, ref _ltWas, TriggerPast);
                bool rtPush = Pushed(f.RightTrigger, ref _rtWas, TriggerPast);
                if (f.PadButton || leftPush || rightPush || ltPush || rtPush) Last = Device.Pad;
                return Last;
            }
        }

        /// <summary>What one frame of input carries into <see cref="Sense.Feed"/>.</summary>
        public struct Frame
        {
            public bool PadButton;
            public float LeftStick;
            public float RightStick;
            public float LeftTrigger;
            public float RightTrigger;
            public bool Key;
            public bool MouseButton;

            /// <summary>
            /// Pointer distance since the previous frame.
            /// </summary>
            public float MouseMoved;
            public float Now;
        }

        public enum Device { Keyboard, Mouse, Pad }

        /// <summary>
        /// Glyph family of the pad prompts.
        /// </summary>
        public enum PadKind { Xbox, PlayStation, Nintendo }

        /// <summary>
        /// The glyph family the player picks. Auto defers to what Steam reports, then to the
        /// connected pad's class.
        /// </summary>
        public enum Prompts { Auto, Xbox, PlayStation, Nintendo }
    }
}
