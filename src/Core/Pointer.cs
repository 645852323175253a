/*
 * Reads mouse buttons and position through both the legacy Input API and the Input System, with a
 * pen's first barrel button acting as the right button. Left-button queries are suppressed while
 * the barrel is involved, so a pen press with the barrel held reads as a right click only. Key
 * queries for Mouse0 to Mouse2 route to these button checks, and other keys go to Input directly.
 * The position stays at its last focused value while the window is unfocused.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace Core
{
    /// <summary>The mouse, and a pen's barrel button standing in for the right button.</summary>
    public static class Pointer
    {
        /// <summary>
        /// Last mouse position read while focused, and the frame on which it was last refreshed.
        /// </summary>
        private static Vector3 _kept;
        private static int _frame = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _kept = Vector3.zero;
            _frame = -1;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Background()
        {
            // Outside batch mode, the Input System resets and disables all devices whenever the
            // application goes to the background.
            if (!Application.isBatchMode)
                InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.ResetAndDisableAllDevices;
        }

        public static bool Focused
        {
            // Batch mode has no window, so it always counts as focused.
            get { return Application.isFocused || Application.isBatchMode; }
        }
        
        /// <summary>The mouse position, held at its last focused value while the window is not focused.</summary>
        public static Vector3 At
        {
            get {
                if (_frame != Time.frameCount)
                {
                    _frame = Time.frameCount;
                    // Refreshed at most once a frame, and only while focused.
                    if (Focused) _kept = Input.mousePosition;
                }
                return Focused ? Input.mousePosition : _kept;
            }
        }

        /// <summary>The barrel button, or <c>null</c> with no stylus attached.</summary>
        private static ButtonControl Barrel
        {
            get { return Pen.current == null ? null : Pen.current.firstBarrelButton; }
        }

        private static ButtonControl MouseButton(int button)
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return null;
            switch (button)
            {
                case 0: return mouse.leftButton;
                case 1: return mouse.rightButton;
                // Any number other than 0 or 1 gives the middle button.
                default: return mouse.middleButton;
            }
        }

        public static bool Held(int button)
        {
            bool barrel = Barrel != null && Barrel.isPressed;
            // Left is reported only while the barrel is not held.
            if (button == 0) return Input.GetMouseButton(0) && !barrel;
            // Other buttons are checked through both input APIs, and the right button also through
            // the barrel.
            return Input.GetMouseButton(button) || (MouseButton(button)?.isPressed ?? false) ||
                   button == 1 && barrel;
        }

        public static bool Down(int button)
        {
            bool barrel = Barrel != null && Barrel.isPressed;
            if (button == 0) return Input.GetMouseButtonDown(0) && !barrel;
            return Input.GetMouseButtonDown(button) || (MouseButton(button)?.wasPressedThisFrame ?? false) ||
                   button == 1 && (Barrel?.wasPressedThisFrame ?? false);
        }

        public static bool Up(int button)
        {
            // A left release is not reported on the frame the barrel comes up or while it is still
            // held.
            if (button == 0)
                return Input.GetMouseButtonUp(0) && !(Barrel?.wasReleasedThisFrame ?? false) &&
                       !(Barrel?.isPressed ?? false);
            return Input.GetMouseButtonUp(button) || (MouseButton(button)?.wasReleasedThisFrame ?? false) ||
                   button == 1 && (Barrel?.wasReleasedThisFrame ?? false);
        }

        /// <summary>The mouse button a key code names, or -1 for any other key.</summary>
        private static int Button(KeyCode key)
        {
            // Example: Mouse1 gives 1, and keys outside Mouse0 to Mouse2 give -1.
            if (key < KeyCode.Mouse0 || key > KeyCode.Mouse2) return -1;
            return key - KeyCode.Mouse0;
        }

        public static bool KeyHeld(KeyCode key)
        {
            int button = Button(key);
            return button < 0 ? Input.GetKey(key) : Held(button);
        }

        public static bool KeyDown(KeyCode key)
        {
            int button = Button(key);
            return button < 0 ? Input.GetKeyDown(key) : Down(button);
        }

        public static bool KeyUp(KeyCode key)
        {
            int button = Button(key);
            return button < 0 ? Input.GetKeyUp(key) : Up(button);
        }
    }
}
