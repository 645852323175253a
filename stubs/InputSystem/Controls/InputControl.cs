// Stand-in for the Input System's controls: the buttons, axes and sticks of a device, each holding its state.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>One control of a device: a key, a button, an axis, a stick.</summary>
    public abstract class InputControl
    {
        private string _displayName;

        internal InputControl(string name, InputDevice device, InputControl parent)
        {
            this.name = name;
            this.device = device;
            this.parent = parent;
            device?._controls.Add(this);
        }

        public string name { get; internal set; }

        public InputDevice device { get; internal set; }

        public InputControl parent { get; }

        public string displayName
        {
            get { return _displayName ?? name; }
            internal set { _displayName = value; }
        }

        /// <summary>The control's place, as "/Keyboard/space" or "/Gamepad/leftStick/x".</summary>
        public string path
        {
            get { return (parent != null ? parent.path : "") + "/" + name; }
        }

        /// <summary>Takes in what was written since the last update (one button change at a time, so a tap is never lost).</summary>
        internal virtual void Roll()
        {
        }

        /// <summary>Drops whatever the control holds, as when its device is reset or turned off.</summary>
        internal virtual void Clear()
        {
        }

        public override string ToString()
        {
            return path;
        }
    }

    /// <summary>A control with a value of its own kind.</summary>
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name, InputDevice device, InputControl parent)
            : base(name, device, parent)
        {
        }

        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A float control: a trigger, one side of a stick, a button's pressure.</summary>
    public class AxisControl : InputControl<float>
    {
        private readonly Queue<float> _pending = new Queue<float>();
        private float _current;
        private float _previous;
        internal bool _stepwise;

        internal AxisControl(string name, InputDevice device, InputControl parent = null)
            : base(name, device, parent)
        {
        }

        public override float ReadValue()
        {
            return device != null && !device.enabled ? 0f : _current;
        }

        /// <summary>The value at the update before this one.</summary>
        internal float Previous
        {
            get { return _previous; }
        }

        /// <summary>Writes a new value; the game sees it from the next input update on.</summary>
        public void Set(float value)
        {
            lock (InputSystem.Gate)
            {
                if (!_stepwise)
                {
                    _pending.Clear();
                }
                _pending.Enqueue(value);
            }
        }

        internal override void Roll()
        {
            _previous = _current;
            if (_pending.Count > 0)
            {
                _current = _pending.Dequeue();
                if (!_stepwise)
                {
                    _pending.Clear();
                }
            }
        }

        internal override void Clear()
        {
            _pending.Clear();
            _current = 0f;
            _previous = 0f;
        }

        /// <summary>Puts a value in at once, for controls worked out from others.</summary>
        internal void Force(float value)
        {
            _previous = _current;
            _current = value;
        }
    }

    /// <summary>A button: pressed at or past half way.</summary>
    public class ButtonControl : AxisControl
    {
        internal ButtonControl(string name, InputDevice device, InputControl parent = null)
            : base(name, device, parent)
        {
            _stepwise = true;
        }

        private static float Point
        {
            get { return InputSystem.settings.defaultButtonPressPoint; }
        }

        public bool isPressed
        {
            get { return ReadValue() >= Point; }
        }

        public bool wasPressedThisFrame
        {
            get { return device != null && device.enabled && Previous < Point && isPressed; }
        }

        public bool wasReleasedThisFrame
        {
            get { return device != null && device.enabled && Previous >= Point && !isPressed; }
        }

        /// <summary>Presses the button (from the next input update on).</summary>
        public void Press()
        {
            Set(1f);
        }

        public void Release()
        {
            Set(0f);
        }
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, Key key, InputDevice device)
            : base(name, device)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    /// <summary>Two axes read together.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string name, InputDevice device, InputControl parent = null)
            : base(name, device, parent)
        {
            x = new AxisControl("x", device, this);
            y = new AxisControl("y", device, this);
        }

        public AxisControl x { get; }

        public AxisControl y { get; }

        public override Vector2 ReadValue()
        {
            return new Vector2(x.ReadValue(), y.ReadValue());
        }

        /// <summary>Writes both axes (seen from the next input update on).</summary>
        public void Set(Vector2 value)
        {
            x.Set(value.x);
            y.Set(value.y);
        }
    }

    /// <summary>A thumbstick: two axes, and its four ways as buttons.</summary>
    public class StickControl : Vector2Control
    {
        internal StickControl(string name, InputDevice device)
            : base(name, device)
        {
            up = new ButtonControl("up", null, this) { device = device };
            down = new ButtonControl("down", null, this) { device = device };
            left = new ButtonControl("left", null, this) { device = device };
            right = new ButtonControl("right", null, this) { device = device };
        }

        public ButtonControl up { get; }

        public ButtonControl down { get; }

        public ButtonControl left { get; }

        public ButtonControl right { get; }

        /// <summary>The four ways follow the axes, after the axes have taken their update.</summary>
        internal void Follow()
        {
            Vector2 v = new Vector2(x.ReadValue(), y.ReadValue());
            up.Force(Mathf.Max(0f, v.y));
            down.Force(Mathf.Max(0f, -v.y));
            left.Force(Mathf.Max(0f, -v.x));
            right.Force(Mathf.Max(0f, v.x));
        }
    }

    /// <summary>A d-pad: four buttons, read together as a direction.</summary>
    public class DpadControl : Vector2Control
    {
        internal DpadControl(string name, InputDevice device)
            : base(name, device)
        {
            up = new ButtonControl("up", device, this);
            down = new ButtonControl("down", device, this);
            left = new ButtonControl("left", device, this);
            right = new ButtonControl("right", device, this);
        }

        public ButtonControl up { get; }

        public ButtonControl down { get; }

        public ButtonControl left { get; }

        public ButtonControl right { get; }

        public override Vector2 ReadValue()
        {
            Vector2 v = new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
            return v.sqrMagnitude > 1f ? v.normalized : v;
        }
    }

    /// <summary>One touch of a touchscreen.</summary>
    public class TouchControl : InputControl<Vector2>
    {
        internal TouchControl(string name, InputDevice device)
            : base(name, device, null)
        {
            press = new ButtonControl("press", device, this);
            position = new Vector2Control("position", device, this);
        }

        public ButtonControl press { get; }

        public Vector2Control position { get; }

        public override Vector2 ReadValue()
        {
            return position.ReadValue();
        }
    }
}
