/*
 * Tells whether a named shortcut from BenchSettings.Current is active, matching any of the binds
 * for that id. Down polls the legacy Input system for a key pressed this frame with exactly the
 * bound modifiers, Is checks a UI Toolkit KeyDownEvent the same way for a focused field, Up
 * reports a release ignoring modifiers, and Name gives the first bind's text. While Capturing is
 * set, Down and Is never match.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    /// <summary>
    /// The panel's own shortcuts, read from its settings.
    /// </summary>
    public static class BenchKeys
    {
        /// <summary>
        /// Set from outside; while true, Down and Is return false, but Up still reports releases.
        /// </summary>
        public static bool Capturing;

        /// <summary>
        /// Command keys count as Ctrl, so one bind serves both.
        /// </summary>
        public static bool Ctrl => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        public static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        public static bool Alt => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        public static bool Down(string id)
        {
            if (Capturing)
            {
                return false;
            }
            System.Collections.Generic.IReadOnlyList<KeyBind> all = BenchSettings.Current.Binds(id);
            if (all.Count == 0)
            {
                return false;
            }
            bool ctrl = Ctrl;
            bool shift = Shift;
            bool alt = Alt;
            for (int i = 0; i < all.Count; i++)
            {
                KeyBind b = all[i];
                // Modifiers must match exactly: a Ctrl+S bind does not fire while Ctrl+Shift+S is
                // held, and None binds never match.
                if (!b.None && b.Ctrl == ctrl && b.Shift == shift && b.Alt == alt && Input.GetKeyDown(b.Key))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a keydown event is this shortcut, for the one field that has
        /// keyboard focus and so will have swallowed it before the poll sees it.
        /// </summary>
        public static bool Is(string id, KeyDownEvent e)
        {
            if (Capturing || e == null)
            {
                return false;
            }
            foreach (KeyBind b in BenchSettings.Current.Binds(id))
            {
                // Either ctrl or command in the event satisfies a Ctrl bind, the same rule as the
                // Ctrl property.
                if (!b.None && b.Key == e.keyCode && b.Ctrl == (e.ctrlKey || e.commandKey) && b.Shift == e.shiftKey && b.Alt == e.altKey)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Modifiers and Capturing are not checked, so a release is reported even if the modifiers
        /// changed while the key was held.
        /// </summary>
        public static bool Up(string id)
        {
            foreach (KeyBind b in BenchSettings.Current.Binds(id))
            {
                if (!b.None && Input.GetKeyUp(b.Key))
                {
                    return true;
                }
            }
            return false;
        }

        public static string Name(string id)
        {
            System.Collections.Generic.IReadOnlyList<KeyBind> all = BenchSettings.Current.Binds(id);
            // The first bind's text, or an empty string when the id has no binds.
            return all.Count > 0 ? all[0].ToString() : "";
        }
    }
}
