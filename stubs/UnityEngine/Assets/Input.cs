// Stand-in for Unity's old input manager (Input): keys, mouse buttons, pointer and wheel, read from InputState.
namespace UnityEngine
{
    /// <summary>Answers from <see cref="InputState"/>, with Unity's frame rules: Down and Up hold only in the frame of the change.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key)
        {
            return InputState.Held(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return InputState.Down(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return InputState.Up(key);
        }

        /// <summary>0 is the left button, 1 the right, 2 the middle.</summary>
        public static bool GetMouseButton(int button)
        {
            return InputState.Held(MouseKey(button));
        }

        public static bool GetMouseButtonDown(int button)
        {
            return InputState.Down(MouseKey(button));
        }

        public static bool GetMouseButtonUp(int button)
        {
            return InputState.Up(MouseKey(button));
        }

        public static bool anyKeyDown
        {
            get { return InputState.AnyDown; }
        }

        public static Vector3 mousePosition
        {
            get { return InputState.MousePosition; }
        }

        public static Vector2 mouseScrollDelta
        {
            get { return InputState.ScrollDelta; }
        }

        private static KeyCode MouseKey(int button)
        {
            if (button < 0 || button > 6)
            {
                throw new System.ArgumentException("Invalid mouse button index.");
            }
            return KeyCode.Mouse0 + button;
        }
    }
}
