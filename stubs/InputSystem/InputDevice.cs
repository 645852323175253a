// Stand-in for the Input System's devices: InputDevice, its description and the changes a device goes through.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>A device: its controls hold their state, rolled at each input update.</summary>
    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> _controls = new List<InputControl>();

        public InputDevice()
            : this(null)
        {
        }

        internal InputDevice(string name)
            : base(name, null, null)
        {
            device = this;
            if (this.name == null)
            {
                this.name = GetType().Name;
            }
            description = new InputDeviceDescription { interfaceName = "Stand-in", product = this.name };
        }

        public bool enabled { get; internal set; } = true;

        /// <summary>True while the device is in <see cref="InputSystem.devices"/>.</summary>
        public bool added { get; internal set; }

        public InputDeviceDescription description { get; set; }

        /// <summary>Sets this device as the current one of its kind.</summary>
        internal virtual void MakeCurrent()
        {
        }

        internal override void Roll()
        {
            foreach (InputControl control in _controls)
            {
                control.Roll();
            }
        }

        internal override void Clear()
        {
            foreach (InputControl control in _controls)
            {
                control.Clear();
            }
        }

        /// <summary>Called after each update, outside its lock, for a device to raise its events.</summary>
        internal virtual void AfterRoll()
        {
        }

        /// <summary>Called when the device leaves the system.</summary>
        internal virtual void Removed()
        {
        }
    }

    /// <summary>What a device says of itself.</summary>
    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }

        public string product { get; set; }
    }

    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
        Enabled,
        Disabled
    }

    /// <summary>A joystick that is not a gamepad; there is none unless a test adds one.</summary>
    public class Joystick : InputDevice
    {
        public Joystick()
            : base("Joystick")
        {
        }
    }
}
