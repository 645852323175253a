// Stand-in for Unity's Cursor: whether the pointer shows and how it is held, kept for the game to read back.
namespace UnityEngine
{
    public static class Cursor
    {
        private static bool _visible = true;
        private static CursorLockMode _lockState = CursorLockMode.None;

        static Cursor()
        {
            EngineHost.Resetting += () =>
            {
                _visible = true;
                _lockState = CursorLockMode.None;
            };
        }

        public static bool visible
        {
            get { return _visible; }
            set { _visible = value; }
        }

        public static CursorLockMode lockState
        {
            get { return _lockState; }
            set { _lockState = value; }
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }
}
