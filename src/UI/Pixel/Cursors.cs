using UnityEngine;

namespace UI.Pixel
{
    /// <summary>The pointer shapes the screens ask for.</summary>
    public static class CursorArt
    {
        /// <summary>Plainest first: when two screens ask in one frame, the later kind wins.</summary>
        public enum Kind
        {
            Arrow = 0,
            Hand = 1,
            Cursor = 2,
            Grab = 3,
            Grabbing = 4,
            Wait = 5,
            Hidden = 6
        }
    }

    /// <summary>
    /// The pointer for this frame: each screen asks for the shape it needs while the pointer is
    /// over something of its own; with no one asking it is the plain arrow. Hidden hides the
    /// system pointer for as long as it is asked for.
    /// </summary>
    public sealed class Cursors : MonoBehaviour
    {
        private static Cursors _instance;
        private static int _frame = -1;
        private static CursorArt.Kind _wanted;
        private bool _hid;

        /// <summary>The shape asked for this frame.</summary>
        public static CursorArt.Kind Shown => _frame == Time.frameCount ? _wanted : CursorArt.Kind.Arrow;

        public static void Want(CursorArt.Kind kind)
        {
            if (_instance == null)
            {
                var go = new GameObject("Cursors");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<Cursors>();
            }
            if (_frame != Time.frameCount) { _frame = Time.frameCount; _wanted = kind; }
            else if (kind > _wanted) _wanted = kind;
        }

        private void LateUpdate()
        {
            bool hide = Shown == CursorArt.Kind.Hidden;
            if (hide && Cursor.visible) { Cursor.visible = false; _hid = true; }
            else if (!hide && _hid) { Cursor.visible = true; _hid = false; }
        }
    }
}
