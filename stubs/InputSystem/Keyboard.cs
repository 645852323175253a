// Stand-in for the Input System's Keyboard: a key control per Key, anyKey and typed text, pressed by tests and the start.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Press, Release and Tap work the key from the next input update on (one change per key per
    /// update, so a tap is down for one frame and up the next). The same press reaches the old
    /// Input's KeyCode state through <see cref="UnityEngine.InputState"/>.
    /// </summary>
    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] _keys;
        private readonly Queue<char> _typed = new Queue<char>();

        /// <summary>The characters the last update typed, for the UI panels.</summary>
        internal readonly List<char> _typedLast = new List<char>();

        public Keyboard()
            : base("Keyboard")
        {
            Array all = Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Length];
            foreach (Key key in all)
            {
                if (key != Key.None)
                {
                    _keys[(int)key] = new KeyControl(KeyNames.ControlName(key), key, this) { displayName = KeyNames.DisplayName(key) };
                }
            }
            anyKey = new ButtonControl("anyKey", this);
        }

        public static Keyboard current { get; internal set; }

        /// <summary>Each character typed, as the system's text input gives it.</summary>
        public event Action<char> onTextInput;

        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || (int)key >= _keys.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }
                return _keys[(int)key];
            }
        }

        internal IReadOnlyList<KeyControl> allKeys
        {
            get { return Array.FindAll(_keys, k => k != null); }
        }

        /// <summary>Pressed while any key is down.</summary>
        public ButtonControl anyKey { get; }

        /// <summary>
        /// Only these named key properties exist here. The Input System's Keyboard has one for
        /// every key, and the others can be reached here only through the indexer.
        /// </summary>
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl wKey => this[Key.W];
        public KeyControl yKey => this[Key.Y];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl commaKey => this[Key.Comma];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];

        internal override void MakeCurrent()
        {
            current = this;
        }

        internal override void Removed()
        {
            if (current == this)
            {
                current = null;
            }
        }

        /// <summary>Presses a key, and types its character (shifted while a Shift key is held).</summary>
        public void Press(Key key)
        {
            // Press, Release, Tap and Type are not members of the Input System's Keyboard. Here
            // they work the keys and also feed the old input's KeyCode state.
            this[key].Press();
            KeyCode code = KeyNames.ToKeyCode(key);
            if (code != KeyCode.None)
            {
                UnityEngine.InputState.Press(code);
            }
            // The typed character comes from a fixed US layout that only looks at Shift, with no
            // Caps Lock or Num Lock. The Input System's onTextInput gets its characters from the
            // system's text input and keyboard layout instead.
            char c = KeyNames.Character(key, leftShiftKey.isPressed || rightShiftKey.isPressed);
            if (c != '\0')
            {
                lock (InputSystem.Gate)
                {
                    _typed.Enqueue(c);
                }
            }
        }

        public void Release(Key key)
        {
            this[key].Release();
            KeyCode code = KeyNames.ToKeyCode(key);
            if (code != KeyCode.None)
            {
                UnityEngine.InputState.Release(code);
            }
        }

        /// <summary>A press and a release: down for one frame, up in the next.</summary>
        public void Tap(Key key)
        {
            Press(key);
            Release(key);
        }

        /// <summary>Types text as the system's text input would, without pressing keys.</summary>
        public void Type(string text)
        {
            lock (InputSystem.Gate)
            {
                foreach (char c in text ?? "")
                {
                    _typed.Enqueue(c);
                }
            }
        }

        internal override void Roll()
        {
            base.Roll();
            bool any = false;
            foreach (KeyControl key in _keys)
            {
                if (key != null && key.isPressed)
                {
                    any = true;
                    break;
                }
            }
            anyKey.Force(any ? 1f : 0f);
            _typedLast.Clear();
            while (_typed.Count > 0)
            {
                char c = _typed.Dequeue();
                if (enabled)
                {
                    _typedLast.Add(c);
                }
            }
        }

        /// <summary>The characters typed in this update go to onTextInput (outside the update's lock).</summary>
        internal override void AfterRoll()
        {
            foreach (char c in _typedLast.ToArray())
            {
                onTextInput?.Invoke(c);
            }
        }

        internal override void Clear()
        {
            base.Clear();
            _typed.Clear();
        }
    }

    /// <summary>How a Key is named, typed and known to the old input manager.</summary>
    internal static class KeyNames
    {
        internal static string ControlName(Key key)
        {
            string name = key.ToString();
            if (name.StartsWith("Digit", StringComparison.Ordinal))
            {
                return name.Substring(5);
            }
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        internal static string DisplayName(Key key)
        {
            if (key >= Key.A && key <= Key.Z)
            {
                return key.ToString();
            }
            char c = Character(key, false);
            return c > ' ' ? c.ToString() : key.ToString();
        }

        /// <summary>The KeyCode the old input manager gives the same key.</summary>
        internal static KeyCode ToKeyCode(Key key)
        {
            switch (key)
            {
                case Key.None: return KeyCode.None;
                case Key.Enter: return KeyCode.Return;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftMeta: return KeyCode.LeftCommand;
                case Key.RightMeta: return KeyCode.RightCommand;
                case Key.ContextMenu: return KeyCode.Menu;
                case Key.NumLock: return KeyCode.Numlock;
                case Key.PrintScreen: return KeyCode.Print;
            }
            string name = key.ToString();
            if (name.StartsWith("Digit", StringComparison.Ordinal))
            {
                name = "Alpha" + name.Substring(5);
            }
            else if (name.StartsWith("Numpad", StringComparison.Ordinal))
            {
                name = "Keypad" + name.Substring(6);
            }
            return Enum.TryParse(name, out KeyCode code) ? code : KeyCode.None;
        }

        /// <summary>The Key for a KeyCode, or None when the keyboard has no such key.</summary>
        internal static Key FromKeyCode(KeyCode code)
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key != Key.None && ToKeyCode(key) == code)
                {
                    return key;
                }
            }
            return Key.None;
        }

        /// <summary>The character the key types, '\0' for none; Backspace, Tab and Enter give their control characters.</summary>
        internal static char Character(Key key, bool shift)
        {
            if (key >= Key.A && key <= Key.Z)
            {
                char c = (char)('a' + (key - Key.A));
                return shift ? char.ToUpperInvariant(c) : c;
            }
            if (key >= Key.Digit1 && key <= Key.Digit9)
            {
                return shift ? "!@#$%^&*("[key - Key.Digit1] : (char)('1' + (key - Key.Digit1));
            }
            if (key >= Key.Numpad0 && key <= Key.Numpad9)
            {
                return (char)('0' + (key - Key.Numpad0));
            }
            switch (key)
            {
                case Key.Digit0: return shift ? ')' : '0';
                case Key.Space: return ' ';
                case Key.Enter:
                case Key.NumpadEnter: return '\r';
                case Key.Tab: return '\t';
                case Key.Backspace: return '\b';
                case Key.Backquote: return shift ? '~' : '`';
                case Key.Quote: return shift ? '"' : '\'';
                case Key.Semicolon: return shift ? ':' : ';';
                case Key.Comma: return shift ? '<' : ',';
                case Key.Period: return shift ? '>' : '.';
                case Key.Slash: return shift ? '?' : '/';
                case Key.Backslash: return shift ? '|' : '\\';
                case Key.LeftBracket: return shift ? '{' : '[';
                case Key.RightBracket: return shift ? '}' : ']';
                case Key.Minus: return shift ? '_' : '-';
                case Key.Equals: return shift ? '+' : '=';
                case Key.NumpadDivide: return '/';
                case Key.NumpadMultiply: return '*';
                case Key.NumpadPlus: return '+';
                case Key.NumpadMinus: return '-';
                case Key.NumpadPeriod: return '.';
                case Key.NumpadEquals: return '=';
                default: return '\0';
            }
        }
    }
}
