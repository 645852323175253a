// Stand-in for UI Toolkit's events: the event types the game listens for, callbacks, and dispatch with trickle-down, target and bubble-up.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    /// <summary>Anything that takes callbacks; the events reach them through <see cref="SendEvent"/>.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private List<Registration> _callbacks;

        private sealed class Registration
        {
            public Type EventType;
            public Delegate Callback;
            public bool Trickle;
            public Action<EventBase> Call;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            _callbacks ??= new List<Registration>();
            foreach (Registration r in _callbacks)
            {
                if (r.EventType == typeof(TEventType) && r.Trickle == trickle && Equals(r.Callback, callback))
                {
                    return;
                }
            }
            _callbacks.Add(new Registration
            {
                EventType = typeof(TEventType),
                Callback = callback,
                Trickle = trickle,
                Call = e => callback((TEventType)e)
            });
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }
            _callbacks ??= new List<Registration>();
            _callbacks.Add(new Registration
            {
                EventType = typeof(TEventType),
                Callback = callback,
                Trickle = useTrickleDown == TrickleDown.TrickleDown,
                Call = e => callback((TEventType)e, userArgs)
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            _callbacks?.RemoveAll(r => r.EventType == typeof(TEventType) && r.Trickle == trickle && Equals(r.Callback, callback));
        }

        /// <summary>Sends the event through the tree now: trickle-down from the root, the target, then bubble-up.</summary>
        public void SendEvent(EventBase e)
        {
            if (e == null)
            {
                return;
            }
            EventDispatcher.Dispatch(e, this);
        }

        /// <summary>The callbacks of one phase, in the order they were registered.</summary>
        internal void Invoke(EventBase e, bool trickle)
        {
            if (_callbacks == null)
            {
                return;
            }
            Type type = e.GetType();
            foreach (Registration r in _callbacks.ToArray())
            {
                if (e.isImmediatePropagationStopped)
                {
                    return;
                }
                if (r.Trickle != trickle || r.EventType != type || !_callbacks.Contains(r))
                {
                    continue;
                }
                try
                {
                    r.Call(e);
                }
                catch (Exception x)
                {
                    Debug.LogException(x);
                }
            }
        }

        /// <summary>What an element does with an event itself, between its trickle-down and bubble-up callbacks (a text field types).</summary>
        internal virtual void HandleOwn(EventBase e)
        {
        }

        /// <summary>True for elements whose own handling sits below their callbacks, so a trickle-down stop keeps it from the event.</summary>
        internal virtual bool HasOwnHandling
        {
            get { return false; }
        }
    }

    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    /// <summary>Carries one event along its path.</summary>
    internal static class EventDispatcher
    {
        internal static void Dispatch(EventBase e, CallbackEventHandler target)
        {
            e.target ??= target;
            var element = target as VisualElement;
            var path = new List<VisualElement>();
            if (element != null && (e.tricklesDown || e.bubbles))
            {
                for (VisualElement p = element.hierarchy.parent; p != null; p = p.hierarchy.parent)
                {
                    path.Add(p);
                }
            }
            bool skipDisabled = e.SkipsDisabled;
            try
            {
                if (e.tricklesDown)
                {
                    e.propagationPhase = PropagationPhase.TrickleDown;
                    for (int i = path.Count - 1; i >= 0; i--)
                    {
                        if (skipDisabled && !path[i].enabledInHierarchy)
                        {
                            continue;
                        }
                        e.currentTarget = path[i];
                        path[i].Invoke(e, true);
                        if (e.isPropagationStopped)
                        {
                            return;
                        }
                    }
                }
                if (skipDisabled && element != null && !element.enabledInHierarchy)
                {
                    return;
                }
                e.propagationPhase = PropagationPhase.AtTarget;
                e.currentTarget = target;
                target.Invoke(e, true);
                if (target.HasOwnHandling)
                {
                    if (e.isPropagationStopped)
                    {
                        return;
                    }
                    if (!e.isDefaultPrevented)
                    {
                        target.HandleOwn(e);
                    }
                }
                e.currentTarget = target;
                if (!e.isImmediatePropagationStopped)
                {
                    target.Invoke(e, false);
                }
                if (!e.bubbles || e.isPropagationStopped)
                {
                    return;
                }
                e.propagationPhase = PropagationPhase.BubbleUp;
                foreach (VisualElement p in path)
                {
                    if (skipDisabled && !p.enabledInHierarchy)
                    {
                        continue;
                    }
                    e.currentTarget = p;
                    p.Invoke(e, false);
                    if (e.isPropagationStopped)
                    {
                        return;
                    }
                }
            }
            finally
            {
                e.propagationPhase = PropagationPhase.None;
                e.dispatched = true;
                e.AfterDispatch();
            }
        }
    }

    public abstract class EventBase : IDisposable
    {
        private IEventHandler _currentTarget;

        protected EventBase()
        {
            timestamp = (long)(Time.realtimeSinceStartupAsDouble * 1000.0);
        }

        public IEventHandler target { get; set; }

        public IEventHandler currentTarget
        {
            get { return _currentTarget; }
            internal set { _currentTarget = value; }
        }

        public PropagationPhase propagationPhase { get; internal set; }

        public bool bubbles { get; protected set; }

        public bool tricklesDown { get; protected set; }

        public long timestamp { get; private set; }

        public bool isPropagationStopped { get; private set; }

        public bool isImmediatePropagationStopped { get; private set; }

        public bool isDefaultPrevented { get; private set; }

        internal bool dispatched;

        /// <summary>Input events pass disabled elements by.</summary>
        internal virtual bool SkipsDisabled
        {
            get { return false; }
        }

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        internal virtual void AfterDispatch()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>An event of one kind; <see cref="GetPooled()"/> gives a fresh one.</summary>
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled()
        {
            return new T();
        }
    }

    // ---------------------------------------------------------------- pointer and mouse

    /// <summary>A pointer event: where (panel space), which button, how many clicks, which modifier keys.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public int pointerId { get; internal set; }

        /// <summary>The button that changed: 0 left, 1 right, 2 middle; -1 for none.</summary>
        public int button { get; internal set; } = -1;

        public Vector3 position { get; internal set; }

        /// <summary>The position in the current target's own space.</summary>
        public Vector3 localPosition
        {
            get { return currentTarget is VisualElement v ? (Vector3)v.WorldToLocal(position) : position; }
        }

        public int clickCount { get; internal set; }

        public bool shiftKey { get; internal set; }

        public bool ctrlKey { get; internal set; }

        public bool altKey { get; internal set; }

        public bool commandKey { get; internal set; }


        internal override bool SkipsDisabled
        {
            get { return true; }
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    /// <summary>Sent to each element the pointer comes into; it does not travel.</summary>
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent()
        {
            bubbles = false;
            tricklesDown = false;
        }
    }

    /// <summary>Sent to each element the pointer leaves; it does not travel.</summary>
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent()
        {
            bubbles = false;
            tricklesDown = false;
        }
    }

    /// <summary>A press and a release over the same element.</summary>
    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }

    /// <summary>Sent to the element that held a pointer when it loses it.</summary>
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; internal set; }
    }

    /// <summary>The mouse wheel: delta.y is positive when turned towards the player.</summary>
    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public WheelEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public Vector3 delta { get; internal set; }

        public Vector2 mousePosition { get; internal set; }

        public Vector2 localMousePosition
        {
            get { return currentTarget is VisualElement v ? v.WorldToLocal(mousePosition) : mousePosition; }
        }

        public bool shiftKey { get; internal set; }

        public bool ctrlKey { get; internal set; }

        public bool altKey { get; internal set; }

        public bool commandKey { get; internal set; }


        internal override bool SkipsDisabled
        {
            get { return true; }
        }
    }

    // ---------------------------------------------------------------- keys

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        protected KeyboardEventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public KeyCode keyCode { get; internal set; }

        /// <summary>The character typed, '\0' for a key that types none.</summary>
        public char character { get; internal set; }

        public bool shiftKey { get; internal set; }

        public bool ctrlKey { get; internal set; }

        public bool altKey { get; internal set; }

        public bool commandKey { get; internal set; }


        internal override bool SkipsDisabled
        {
            get { return true; }
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent>
    {
    }

    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent>
    {
    }

    // ---------------------------------------------------------------- focus

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
    }

    /// <summary>Focus leaves an element; travels like input events.</summary>
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
        public FocusOutEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
        public FocusInEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }
    }

    /// <summary>Focus has left an element; sent to it alone.</summary>
    public sealed class BlurEvent : FocusEventBase<BlurEvent>
    {
    }

    /// <summary>Focus has come to an element; sent to it alone.</summary>
    public sealed class FocusEvent : FocusEventBase<FocusEvent>
    {
    }

    // ---------------------------------------------------------------- tree and layout

    /// <summary>An element's layout changed; sent to it alone after the layout pass.</summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
    }

    /// <summary>An element joined a tree that has a panel.</summary>
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
    }

    /// <summary>An element is leaving its panel (sent while it is still in it).</summary>
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
    }

    /// <summary>Style sheets resolved custom properties for an element. The stand-in resolves none, so it is sent only by code.</summary>
    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
    }

    // ---------------------------------------------------------------- values and links

    public interface IChangeEvent
    {
    }

    /// <summary>A field's value changed.</summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public ChangeEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public T previousValue { get; internal set; }

        public T newValue { get; internal set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            return new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
        }
    }

    /// <summary>The pointer was released over a &lt;link&gt; in a text element's rich text.</summary>
    public sealed class PointerUpLinkTagEvent : EventBase<PointerUpLinkTagEvent>
    {
        public PointerUpLinkTagEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public string linkID { get; internal set; }
    }

    /// <summary>The pointer came over a &lt;link&gt; in a text element's rich text.</summary>
    public sealed class PointerOverLinkTagEvent : EventBase<PointerOverLinkTagEvent>
    {
        public PointerOverLinkTagEvent()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public string linkID { get; internal set; }
    }

    // ---------------------------------------------------------------- pointer capture

    /// <summary>Which element holds each pointer.</summary>
    public static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, IEventHandler> _captured = new Dictionary<int, IEventHandler>();

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            return handler != null && _captured.TryGetValue(pointerId, out IEventHandler h) && h == handler;
        }

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler == null)
            {
                return;
            }
            if (_captured.TryGetValue(pointerId, out IEventHandler was) && was == handler)
            {
                return;
            }
            _captured[pointerId] = handler;
            if (was != null)
            {
                LostCapture(was, handler, pointerId);
            }
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler != null && _captured.TryGetValue(pointerId, out IEventHandler h) && h == handler)
            {
                _captured.Remove(pointerId);
                LostCapture(handler, null, pointerId);
            }
        }

        /// <summary>The holder of a pointer, if it still sits in a panel.</summary>
        internal static VisualElement Holder(int pointerId)
        {
            if (_captured.TryGetValue(pointerId, out IEventHandler h) && h is VisualElement v)
            {
                if (v.panel != null)
                {
                    return v;
                }
                _captured.Remove(pointerId);
            }
            return null;
        }

        internal static void Forget()
        {
            _captured.Clear();
        }

        private static void LostCapture(IEventHandler was, IEventHandler now, int pointerId)
        {
            var e = new PointerCaptureOutEvent { pointerId = pointerId };
            was.SendEvent(e);
        }
    }
}
