using UnityEngine;
using UnityEngine.InputSystem;

namespace UI.Pixel
{
    /// <summary>
    /// Typing into a TextLine: letters from the keyboard as they are typed, the editing keys
    /// (Backspace, Delete, arrows, Home, End), and for a pad or a touch screen the on-screen
    /// keyboard drawn into the screen's own picture.
    /// </summary>
    public sealed class TextEntry
    {
        readonly PadKeyboard _pad = new PadKeyboard();
        TextLine _line;
        Keyboard _listening;

        /// <summary>True while the player works keyboard and mouse, so the on-screen keyboard is not needed.</summary>
        public static bool KeyboardSeen => Keyboard.current != null && !MenuInput.Pad;

        /// <summary>True on the frame a touch screen is tapped.</summary>
        public static bool Tapped => Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame;

        /// <summary>The line letters go into, or null to stop taking them.</summary>
        public void Focus(TextLine line)
        {
            if (line == _line) return;
            if (_pad.IsOpen) _pad.Close();
            _line = line;
            Listen(line != null);
        }

        /// <summary>Stops taking letters and puts the on-screen keyboard away.</summary>
        public void Release()
        {
            if (_pad.IsOpen) _pad.Close();
            _line = null;
            Listen(false);
        }

        void Listen(bool on)
        {
            if (_listening != null) { _listening.onTextInput -= Typed; _listening = null; }
            if (on && Keyboard.current != null)
            {
                _listening = Keyboard.current;
                _listening.onTextInput += Typed;
            }
        }

        void Typed(char c)
        {
            // The on-screen keyboard types for itself while it is up.
            if (_line == null || _pad.IsOpen) return;
            _line.Type(c);
        }

        /// <summary>The editing keys, this frame; with repeat, a held Backspace keeps deleting.</summary>
        public void ReadKeys(bool repeat = false)
        {
            if (_line == null || _pad.IsOpen) return;
            if (Input.GetKeyDown(KeyCode.Backspace) || (repeat && Held(KeyCode.Backspace))) _line.Back();
            if (Input.GetKeyDown(KeyCode.Delete)) _line.Delete();
            if (Input.GetKeyDown(KeyCode.LeftArrow)) _line.Left();
            if (Input.GetKeyDown(KeyCode.RightArrow)) _line.Right();
            if (Input.GetKeyDown(KeyCode.Home)) _line.Home();
            if (Input.GetKeyDown(KeyCode.End)) _line.End();
        }

        float _heldFor;
        bool Held(KeyCode key)
        {
            if (!Input.GetKey(key)) { _heldFor = 0f; return false; }
            _heldFor += Time.unscaledDeltaTime;
            // After half a second held, one letter every 0.05 s.
            if (_heldFor < 0.5f) return false;
            _heldFor -= 0.05f;
            return true;
        }

        /// <summary>Puts up the on-screen keyboard under box for the focused line; capital starts it on a capital letter.</summary>
        public void OpenKeyboard(RectInt box, float scale, bool capital = false)
        {
            if (_line == null) return;
            _pad.Open(_line.Builder, _line.Max, capital);
        }

        public void CloseKeyboard()
        {
            if (_pad.IsOpen) _pad.Close();
            if (_line != null) _line.End();
        }

        /// <summary>Works the on-screen keyboard while it is up; true when it took the input this frame.</summary>
        public bool ReadKeyboard(Vector2Int mouse, bool click)
        {
            if (!_pad.IsOpen) return false;
            _pad.Read(mouse, click);
            if (_line != null) _line.End();
            return true;
        }

        public bool KeyboardOpen => _pad.IsOpen;
        public bool PadKeyboardOpen => _pad.IsOpen;
        public int KeyboardWidth => _pad.Width;
        public int KeyboardHeight => _pad.Height;

        public void DrawKeyboard(PixelPaint p, int x, int y) => _pad.Draw(p, x, y);
    }
}
