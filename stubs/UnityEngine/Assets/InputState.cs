// The stand-in engine's own holder of key, button, pointer and wheel state: what a test or the start presses, and what Input reads back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Presses and releases wait for the next frame: when it begins (EngineHost's input step) they
    /// take effect, so a key pressed between frames is "down" for exactly that frame and held
    /// after it, as a player's would be. A press and a release of the same key given before one
    /// frame take two frames: down in the first, up in the second. State clears at each boot.
    /// </summary>
    public static class InputState
    {
        private static readonly object _lock = new object();
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _up = new HashSet<KeyCode>();
        private static readonly List<(KeyCode Key, bool Press)> _pending = new List<(KeyCode, bool)>();
        private static Vector3 _mousePosition;
        private static Vector2 _scroll;
        private static Vector2 _pendingScroll;

        static InputState()
        {
            EngineHost.InputUpdate += NextFrame;
            EngineHost.Resetting += Clear;
        }

        /// <summary>Presses a key or mouse button (Mouse0 ...) from the next frame on.</summary>
        public static void Press(KeyCode key)
        {
            lock (_lock)
            {
                _pending.Add((key, true));
            }
        }

        /// <summary>Lets a key or button go at the next frame (or the one after, if it is pressed in that one).</summary>
        public static void Release(KeyCode key)
        {
            lock (_lock)
            {
                _pending.Add((key, false));
            }
        }

        /// <summary>A press and a release: down for one frame, up in the next.</summary>
        public static void Tap(KeyCode key)
        {
            Press(key);
            Release(key);
        }

        /// <summary>The pointer in screen pixels, bottom-left at (0, 0), as Input.mousePosition gives it.</summary>
        public static Vector3 MousePosition
        {
            get
            {
                lock (_lock)
                {
                    return _mousePosition;
                }
            }
            set
            {
                lock (_lock)
                {
                    _mousePosition = value;
                }
            }
        }

        /// <summary>Turns the wheel; what is turned before a frame is that frame's Input.mouseScrollDelta.</summary>
        public static void Scroll(Vector2 delta)
        {
            lock (_lock)
            {
                _pendingScroll += delta;
            }
        }

        /// <summary>Forgets every key, button, wheel turn and waiting change.</summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _held.Clear();
                _down.Clear();
                _up.Clear();
                _pending.Clear();
                _scroll = Vector2.zero;
                _pendingScroll = Vector2.zero;
                _mousePosition = Vector3.zero;
            }
        }

        internal static bool Held(KeyCode key)
        {
            lock (_lock)
            {
                return _held.Contains(key);
            }
        }

        internal static bool Down(KeyCode key)
        {
            lock (_lock)
            {
                return _down.Contains(key);
            }
        }

        internal static bool Up(KeyCode key)
        {
            lock (_lock)
            {
                return _up.Contains(key);
            }
        }

        internal static bool AnyDown
        {
            get
            {
                lock (_lock)
                {
                    return _down.Count > 0;
                }
            }
        }

        internal static Vector2 ScrollDelta
        {
            get
            {
                lock (_lock)
                {
                    return _scroll;
                }
            }
        }

        /// <summary>Rolls to a new frame: last frame's downs and ups end, waiting changes land (one per key).</summary>
        private static void NextFrame()
        {
            lock (_lock)
            {
                _down.Clear();
                _up.Clear();
                var changed = new HashSet<KeyCode>();
                var later = new List<(KeyCode, bool)>();
                foreach ((KeyCode key, bool press) in _pending)
                {
                    if (changed.Contains(key))
                    {
                        later.Add((key, press));
                        continue;
                    }
                    if (press && _held.Add(key))
                    {
                        _down.Add(key);
                        changed.Add(key);
                    }
                    else if (!press && _held.Remove(key))
                    {
                        _up.Add(key);
                        changed.Add(key);
                    }
                }
                _pending.Clear();
                _pending.AddRange(later);
                _scroll = _pendingScroll;
                _pendingScroll = Vector2.zero;
            }
        }
    }
}
