/*
 * Modal keeps the open overlays in one ModalStack keyed by owner object, so only the topmost live
 * owner answers input. Open records the owner's order and the current frame and, unless told
 * otherwise, blocks controls for that owner. Reads is true only for the top owner, and never on
 * the frame it opened. Destroyed Unity owners are dropped when the stack is queried through Alive.
 * Close with back set runs ReturnTo once.
 */
using System;
using Core;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>
    /// Which overlay owns the screen while several are open at once.
    /// One stack, so a settings panel above the pause menu never answers to a
    /// press that was addressed to the pause menu underneath, and the menu
    /// underneath never wakes up while the player is still inside the overlay.
    /// </summary>
    public static class Modal
    {
        static readonly ModalStack Stack = new ModalStack();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Stack.Clear();
            Capturing = false;
            ReturnTo = null;
        }

        public static void Open(UnityEngine.Object owner, int order, bool blockControls = true)
        {
            // Unity's overloaded == also rejects a destroyed object here.
            if (owner == null) return;
            // The frame the player opened it, so this press cannot also be its answer.
            Stack.Open(owner, order, Time.frameCount);
            if (blockControls)
            {
                Controls.Block(owner, true);
                Pad.SwallowHeld();
                Controls.SwallowHeld();
            }
        }

        public static void Close(UnityEngine.Object owner, bool back = false)
        {
            bool wasOpen = Stack.Close(owner);
            // This unblocks controls even when the owner was not open.
            Controls.Block(owner, false);
            if (!wasOpen || !back || ReturnTo == null) return;
            // ReturnTo is cleared before it runs, so the callback can set a new one without it
            // being wiped or run twice.
            Action target = ReturnTo; ReturnTo = null; target();
        }

        public static bool Reads(UnityEngine.Object owner)
        {
            return Stack.Reads(owner, Time.frameCount, AliveCheck);
        }

        public static bool IsOpen(UnityEngine.Object owner) { return Stack.IsOpen(owner); }

        /// <summary>Any overlay stacked above <paramref name="order"/>.</summary>
        public static bool Above(int order) { return Stack.Above(order, AliveCheck); }

        /// <summary>True only when no overlay is open.</summary>
        public static bool WorldFree { get { return Stack.Empty(AliveCheck); } }

        /// <summary>
        /// Cached so each query passes the same delegate instead of converting the method group
        /// again.
        /// </summary>
        static readonly Func<object, bool> AliveCheck = Alive;
        public static bool Capturing { get; set; }

        public static Action ReturnTo { get; set; }

        static bool Alive(object owner)
        {
            UnityEngine.Object o = owner as UnityEngine.Object;
            // Unity objects use Unity's != operator, so destroyed ones count as dead. Other owners
            // count as alive while they are non-null.
            return ReferenceEquals(o, null) ? owner != null : o != null;
        }
    }

    /// <summary>Ordering of open overlays, kept apart from Unity objects.</summary>
    public sealed class ModalStack
    {
        /// <summary>
        /// Seq breaks ties in Order: among owners with equal order, the one opened most recently
        /// wins.
        /// </summary>
        struct Entry { public object Owner; public int Order; public int Frame; public long Seq; }

        readonly System.Collections.Generic.List<Entry> _open = new System.Collections.Generic.List<Entry>();
        long _seq;

        public int Count => _open.Count;

        public void Clear() { _open.Clear(); _seq = 0; }

        public void Open(object owner, int order, int frame)
        {
            if (owner == null) return;
            int at = Find(owner);
            Entry e = new Entry { Owner = owner, Order = order, Frame = frame, Seq = ++_seq };
            // Reopening replaces the entry in place with a new order, frame and Seq. The owner
            // then rises above owners of equal order and cannot read on the frame it was reopened.
            if (at >= 0) _open[at] = e; else _open.Add(e);
        }

        public bool Close(object owner)
        {
            int at = Find(owner);
            if (at < 0) return false;
            _open.RemoveAt(at);
            return true;
        }

        public bool IsOpen(object owner) { return Find(owner) >= 0; }

        public object Top(Func<object, bool> alive)
        {
            Prune(alive);
            int best = -1;
            // Example: pause at order 10 with Seq 1 and settings at order 10 with Seq 2 make
            // settings the top.
            for (int i = 0; i < _open.Count; i++)
                if (best < 0 || _open[i].Order > _open[best].Order
                    || (_open[i].Order == _open[best].Order && _open[i].Seq > _open[best].Seq)) best = i;
            return best < 0 ? null : _open[best].Owner;
        }

        public bool Reads(object owner, int frame, Func<object, bool> alive)
        {
            if (owner == null || Top(alive) != owner) return false;
            // Top has already pruned the stack and returned this owner, so Find is not -1 here. An
            // owner opened at frame 50 reads from frame 51.
            return _open[Find(owner)].Frame != frame;
        }

        public bool Above(int order, Func<object, bool> alive)
        {
            Prune(alive);
            // Any entry counts here, not only the top, and an entry with equal order does not.
            foreach (Entry e in _open) if (e.Order > order) return true;
            return false;
        }

        public bool Empty(Func<object, bool> alive)
        {
            Prune(alive);
            return _open.Count == 0;
        }

        int Find(object owner)
        {
            for (int i = 0; i < _open.Count; i++) if (_open[i].Owner == owner) return i;
            return -1;
        }

        void Prune(Func<object, bool> alive)
        {
            if (alive == null) return;
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = _open.Count - 1; i >= 0; i--)
                if (!alive(_open[i].Owner)) _open.RemoveAt(i);
        }
    }
}
