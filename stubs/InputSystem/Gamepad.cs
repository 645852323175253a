// Stand-in for the Input System's Gamepad and the pad makes the game tells apart (DualShock, Switch Pro).
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A pad exists only once added (<see cref="InputSystem.AddDevice{T}()"/>). Its controls are
    /// worked by a test as <c>pad.buttonSouth.Press()</c> or <c>pad.leftStick.Set(v)</c>, seen from
    /// the next input update on. Rumble does nothing.
    /// </summary>
    public class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> _all = new List<Gamepad>();

        public Gamepad()
            : base("Gamepad")
        {
            buttonSouth = new ButtonControl("buttonSouth", this);
            buttonEast = new ButtonControl("buttonEast", this);
            buttonWest = new ButtonControl("buttonWest", this);
            buttonNorth = new ButtonControl("buttonNorth", this);
            leftShoulder = new ButtonControl("leftShoulder", this);
            rightShoulder = new ButtonControl("rightShoulder", this);
            leftTrigger = new ButtonControl("leftTrigger", this);
            rightTrigger = new ButtonControl("rightTrigger", this);
            startButton = new ButtonControl("start", this);
            selectButton = new ButtonControl("select", this);
            leftStickButton = new ButtonControl("leftStickPress", this);
            rightStickButton = new ButtonControl("rightStickPress", this);
            leftStick = new StickControl("leftStick", this);
            rightStick = new StickControl("rightStick", this);
            dpad = new DpadControl("dpad", this);
        }

        public static Gamepad current { get; internal set; }

        public static ReadOnlyArray<Gamepad> all
        {
            get { return new ReadOnlyArray<Gamepad>(_all.ToArray()); }
        }

        public ButtonControl buttonSouth { get; }

        public ButtonControl buttonEast { get; }

        public ButtonControl buttonWest { get; }

        public ButtonControl buttonNorth { get; }

        public ButtonControl leftShoulder { get; }

        public ButtonControl rightShoulder { get; }

        public ButtonControl leftTrigger { get; }

        public ButtonControl rightTrigger { get; }

        public ButtonControl startButton { get; }

        public ButtonControl selectButton { get; }

        public ButtonControl leftStickButton { get; }

        public ButtonControl rightStickButton { get; }

        public StickControl leftStick { get; }

        public StickControl rightStick { get; }

        public DpadControl dpad { get; }

        internal override void MakeCurrent()
        {
            current = this;
        }

        internal void Join()
        {
            if (!_all.Contains(this))
            {
                _all.Add(this);
            }
        }

        internal override void Removed()
        {
            _all.Remove(this);
            if (current == this)
            {
                current = _all.Count > 0 ? _all[_all.Count - 1] : null;
            }
        }

        internal static void Forget()
        {
            _all.Clear();
            current = null;
        }

        internal override void Roll()
        {
            base.Roll();
            leftStick.Follow();
            rightStick.Follow();
            if (!enabled)
            {
                return;
            }
            // Only a button pressed this frame makes the pad current here. In the Input System,
            // other input on the pad, stick motion included, can also make it current.
            foreach (InputControl control in _controls)
            {
                if (control is ButtonControl button && button.wasPressedThisFrame)
                {
                    current = this;
                    return;
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    /// <summary>A PlayStation pad.</summary>
    public class DualShockGamepad : Gamepad
    {
        public DualShockGamepad()
        {
            // Only the name differs here. The Input System's DualShockGamepad also has controls of
            // its own, such as touchpadButton, optionsButton and shareButton.
            name = "DualShockGamepad";
        }
    }
}

namespace UnityEngine.InputSystem.Switch
{
    /// <summary>A Nintendo Switch Pro controller.</summary>
    public class SwitchProControllerHID : Gamepad
    {
        public SwitchProControllerHID()
        {
            name = "SwitchProControllerHID";
            description = new InputDeviceDescription { interfaceName = "HID", product = "Pro Controller" };
        }
    }
}
