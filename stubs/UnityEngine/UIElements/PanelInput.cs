// The stand-in's own entry for pointer and key input to UI Toolkit panels: each frame from the devices, or at once from a test or the start.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Turns presses into the events a panel sends: PointerDown/Move/Up, ClickEvent (a press and a
    /// release over the same element), PointerEnter/Leave as the pointer crosses elements,
    /// WheelEvent, KeyDown/KeyUp to the focused element (or the front panel's root). A press
    /// focuses what it lands on, if it can take focus. Once a frame the devices (Mouse.current,
    /// Keyboard.current) are read; the public calls here send at once, in panel points.
    /// </summary>
    public static class PanelInput
    {
        private const int MousePointer = 0;
        private const float DoubleClickSeconds = 0.5f;

        private static readonly List<VisualElement> _hover = new List<VisualElement>();
        private static readonly VisualElement[] _pressed = new VisualElement[3];
        private static int _buttons;
        private static VisualElement _lastClick;
        private static double _lastClickTime = -10.0;
        private static int _clicks;
        private static Vector2? _screenWas;

        /// <summary>Clicks the middle of an element: press and release over it, and the click.</summary>
        public static void Click(VisualElement element, int button = 0)
        {
            if (element?.panel == null)
            {
                throw new ArgumentException("The element is not in a panel.", nameof(element));
            }
            Rect box = element.worldBound;
            Vector2 at = box.center;
            PointerMove(element.panel, at);
            PointerDown(element.panel, at, button);
            PointerUp(element.panel, at, button);
        }

        public static void PointerMove(IPanel panel, Vector2 point)
        {
            Route(panel as Panel, point, p => Move(p));
        }

        public static void PointerDown(IPanel panel, Vector2 point, int button = 0)
        {
            Route(panel as Panel, point, p => Down(p, button));
        }

        public static void PointerUp(IPanel panel, Vector2 point, int button = 0)
        {
            Route(panel as Panel, point, p => Up(p, button));
        }

        /// <summary>Turns the wheel over a point: delta.y above 0 scrolls down (towards the player), in lines.</summary>
        public static void Wheel(IPanel panel, Vector2 point, Vector2 delta)
        {
            Route(panel as Panel, point, p => Turn(p, delta));
        }

        /// <summary>Presses and lets go of a key: KeyDownEvent then KeyUpEvent to the focused element.</summary>
        public static void Key(KeyCode key, char character = '\0')
        {
            // The key code and the character travel in one KeyDownEvent here, while Unity's own
            // input sends a typed character as a separate KeyDownEvent with KeyCode.None, as
            // FromDevices and Type do.
            SendKey(new KeyDownEvent { keyCode = key, character = character });
            SendKey(new KeyUpEvent { keyCode = key });
        }

        /// <summary>Types text into the focused element, a KeyDownEvent per character.</summary>
        public static void Type(string text)
        {
            foreach (char c in text ?? "")
            {
                SendKey(new KeyDownEvent { keyCode = KeyCode.None, character = c });
            }
        }

        // ---------------------------------------------------------------- from the devices

        internal static void FromDevices()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null && mouse.enabled)
            {
                Vector2 p = mouse.position.ReadValue();
                Vector2 screen = new Vector2(p.x, Screen.height - p.y);
                if (_screenWas != screen)
                {
                    _screenWas = screen;
                    Route(null, screen, Move);
                }
                Buttons(screen, mouse.leftButton, 0);
                Buttons(screen, mouse.rightButton, 1);
                Buttons(screen, mouse.middleButton, 2);
                Vector2 scroll = mouse.scroll.ReadValue();
                if (scroll != Vector2.zero)
                {
                    Route(null, screen, at => Turn(at, new Vector2(scroll.x, -scroll.y) / 40f));
                }
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.enabled)
            {
                foreach (KeyControl control in keyboard.allKeys)
                {
                    KeyCode code = KeyNames.ToKeyCode(control.keyCode);
                    if (control.wasPressedThisFrame)
                    {
                        SendKey(new KeyDownEvent { keyCode = code });
                    }
                    else if (control.wasReleasedThisFrame)
                    {
                        SendKey(new KeyUpEvent { keyCode = code });
                    }
                }
                foreach (char c in keyboard._typedLast.ToArray())
                {
                    SendKey(new KeyDownEvent { keyCode = KeyCode.None, character = c });
                }
            }
        }

        private static void Buttons(Vector2 screen, ButtonControl control, int button)
        {
            if (control.wasPressedThisFrame)
            {
                Route(null, screen, at => Down(at, button));
            }
            else if (control.wasReleasedThisFrame)
            {
                Route(null, screen, at => Up(at, button));
            }
        }

        // ---------------------------------------------------------------- routing

        /// <summary>Where a pointer event lands: the panel, the element under it (if any), the point in the panel.</summary>
        private struct At
        {
            public Panel Panel;
            public VisualElement Hit;
            public Vector2 Point;
        }

        /// <summary>
        /// With a panel given, the point is in its space; without, it is a screen point (pixels from
        /// the top-left) and the front-most panel with an element under it takes it.
        /// </summary>
        private static void Route(Panel only, Vector2 point, Action<At> send)
        {
            var at = new At();
            if (only != null)
            {
                at.Panel = only;
                at.Point = point;
                at.Hit = only.Pick(point);
            }
            else
            {
                foreach (Panel panel in Panel.Live)
                {
                    Vector2 local = point / panel.Scale;
                    VisualElement hit = panel.Pick(local);
                    at.Panel ??= panel;
                    if (hit != null)
                    {
                        at = new At { Panel = panel, Hit = hit, Point = local };
                        break;
                    }
                    at.Point = local;
                }
                if (at.Panel == null)
                {
                    return;
                }
            }
            send(at);
        }

        private static VisualElement Target(At at)
        {
            return PointerCaptureHelper.Holder(MousePointer) ?? at.Hit;
        }

        private static void Hover(At at)
        {
            var now = new List<VisualElement>();
            for (VisualElement e = at.Hit; e != null; e = e.hierarchy.parent)
            {
                now.Add(e);
            }
            for (int i = 0; i < _hover.Count; i++)
            {
                VisualElement e = _hover[i];
                if (!now.Contains(e) && e.panel != null)
                {
                    e.SendEvent(Pointer(new PointerLeaveEvent(), at, -1));
                }
            }
            for (int i = now.Count - 1; i >= 0; i--)
            {
                if (!_hover.Contains(now[i]))
                {
                    now[i].SendEvent(Pointer(new PointerEnterEvent(), at, -1));
                }
            }
            _hover.Clear();
            _hover.AddRange(now);
        }

        private static T Pointer<T>(T e, At at, int button) where T : PointerEventBase<T>, new()
        {
            e.pointerId = MousePointer;
            e.position = at.Point;
            e.button = button;
            Modifiers(out bool shift, out bool ctrl, out bool alt, out bool command);
            e.shiftKey = shift;
            e.ctrlKey = ctrl;
            e.altKey = alt;
            e.commandKey = command;
            return e;
        }

        private static void Move(At at)
        {
            Hover(at);
            Pointer(new PointerMoveEvent(), at, -1).Send(Target(at));
        }

        private static void Down(At at, int button)
        {
            Hover(at);
            VisualElement target = Target(at);
            double now = Time.unscaledTimeAsDouble;
            if (at.Hit != null && at.Hit == _lastClick && now - _lastClickTime <= DoubleClickSeconds)
            {
                _clicks++;
            }
            else
            {
                _clicks = 1;
            }
            _lastClick = at.Hit;
            _lastClickTime = now;
            _buttons |= 1 << button;
            PointerDownEvent e = Pointer(new PointerDownEvent(), at, button);
            e.clickCount = _clicks;
            e.Send(target);
            if (button >= 0 && button < _pressed.Length)
            {
                _pressed[button] = at.Hit;
            }
            if (!e.isDefaultPrevented)
            {
                Refocus(at);
            }
        }

        private static void Up(At at, int button)
        {
            Hover(at);
            VisualElement target = Target(at);
            _buttons &= ~(1 << button);
            PointerUpEvent e = Pointer(new PointerUpEvent(), at, button);
            e.clickCount = _clicks;
            e.Send(target);
            if (_buttons == 0)
            {
                PointerCaptureHelper.Holder(MousePointer)?.ReleasePointer(MousePointer);
            }
            VisualElement down = button >= 0 && button < _pressed.Length ? _pressed[button] : null;
            if (button >= 0 && button < _pressed.Length)
            {
                _pressed[button] = null;
            }
            if (down != null && down.panel != null && at.Hit != null && (at.Hit == down || down.Contains(at.Hit)))
            {
                ClickEvent click = Pointer(new ClickEvent(), at, button);
                click.clickCount = _clicks;
                click.Send(down);
            }
        }

        private static void Turn(At at, Vector2 delta)
        {
            if (at.Hit == null)
            {
                return;
            }
            Modifiers(out bool shift, out bool ctrl, out bool alt, out bool command);
            var e = new WheelEvent
            {
                delta = new Vector3(delta.x, delta.y, 0f),
                mousePosition = at.Point,
                shiftKey = shift,
                ctrlKey = ctrl,
                altKey = alt,
                commandKey = command
            };
            at.Hit.SendEvent(e);
        }

        /// <summary>A press focuses the nearest element up from the target that can take focus; elsewhere focus leaves.</summary>
        private static void Refocus(At at)
        {
            for (VisualElement e = at.Hit; e != null; e = e.hierarchy.parent)
            {
                if (e.canGrabFocus)
                {
                    e.Focus();
                    return;
                }
            }
            (at.Panel?.focusController.focusedElement as VisualElement)?.Blur();
        }

        private static void SendKey<T>(T e) where T : KeyboardEventBase<T>, new()
        {
            Modifiers(out bool shift, out bool ctrl, out bool alt, out bool command);
            e.shiftKey = shift;
            e.ctrlKey = ctrl;
            e.altKey = alt;
            e.commandKey = command;
            VisualElement target = null;
            List<Panel> panels = Panel.Live;
            foreach (Panel panel in panels)
            {
                if (panel.focusController.focusedElement is VisualElement f && f.panel == panel)
                {
                    target = f;
                    break;
                }
            }
            if (target == null && panels.Count > 0)
            {
                target = panels[0].visualTree;
            }
            target?.SendEvent(e);
        }

        private static void Modifiers(out bool shift, out bool ctrl, out bool alt, out bool command)
        {
            Keyboard k = Keyboard.current;
            shift = k != null && (k[InputSystem.Key.LeftShift].isPressed || k[InputSystem.Key.RightShift].isPressed);
            ctrl = k != null && (k[InputSystem.Key.LeftCtrl].isPressed || k[InputSystem.Key.RightCtrl].isPressed);
            alt = k != null && (k[InputSystem.Key.LeftAlt].isPressed || k[InputSystem.Key.RightAlt].isPressed);
            command = k != null && (k[InputSystem.Key.LeftMeta].isPressed || k[InputSystem.Key.RightMeta].isPressed);
        }

        private static void Send(this EventBase e, VisualElement target)
        {
            target?.SendEvent(e);
        }

        /// <summary>An element left its panel: it is no longer hovered or pressed.</summary>
        internal static void Forget(VisualElement e)
        {
            _hover.Remove(e);
            for (int i = 0; i < _pressed.Length; i++)
            {
                if (_pressed[i] == e)
                {
                    _pressed[i] = null;
                }
            }
            if (_lastClick == e)
            {
                _lastClick = null;
            }
        }

        internal static void Reset()
        {
            _hover.Clear();
            Array.Clear(_pressed, 0, _pressed.Length);
            _buttons = 0;
            _lastClick = null;
            _clicks = 0;
            _screenWas = null;
        }
    }
}
