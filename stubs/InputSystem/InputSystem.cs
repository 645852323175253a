// Stand-in for the Input System's static hub: the devices, their changes, the settings and the update that rolls device state each frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A Keyboard and a Mouse are there from the start (and after each boot); other devices come
    /// with <see cref="AddDevice{T}()"/>. Device state rolls once a frame, early in it (the
    /// engine's input step), or when <see cref="Update"/> is called.
    /// </summary>
    public static class InputSystem
    {
        private static readonly List<InputDevice> _devices = new List<InputDevice>();
        private static bool _hooked;

        /// <summary>Guards what is written to devices (a test or the start may write from another thread) against the update.</summary>
        internal static readonly object Gate = new object();

        static InputSystem()
        {
            Start();
        }

        public static InputSettings settings { get; set; } = new InputSettings();

        public static ReadOnlyArray<InputDevice> devices
        {
            get { return new ReadOnlyArray<InputDevice>(_devices.ToArray()); }
        }

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static T AddDevice<T>(string name = null) where T : InputDevice, new()
        {
            var device = new T();
            if (name != null)
            {
                device.name = name;
            }
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null || device.added)
            {
                return;
            }
            _devices.Add(device);
            device.added = true;
            (device as Gamepad)?.Join();
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false)
        {
            if (device == null || !device.enabled)
            {
                return;
            }
            device.enabled = false;
            device.Clear();
            onDeviceChange?.Invoke(device, InputDeviceChange.Disabled);
        }

        /// <summary>Rolls every device to its next state: what was pressed since the last update lands now.</summary>
        public static void Update()
        {
            InputDevice[] all = _devices.ToArray();
            lock (Gate)
            {
                foreach (InputDevice device in all)
                {
                    device.Roll();
                }
            }
            foreach (InputDevice device in all)
            {
                device.AfterRoll();
            }
        }

        /// <summary>At each boot: the devices go, a fresh Keyboard and Mouse come, handlers and settings clear.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Start()
        {
            if (!_hooked)
            {
                _hooked = true;
                EngineHost.InputUpdate += Update;
            }
            foreach (InputDevice device in _devices.ToArray())
            {
                device.added = false;
                device.Removed();
            }
            _devices.Clear();
            Gamepad.Forget();
            onDeviceChange = null;
            settings = new InputSettings();
            AddDevice(new Keyboard());
            AddDevice(new Mouse());
        }
    }

    /// <summary>The Input System's settings, held as set.</summary>
    public class InputSettings : ScriptableObject
    {
        public enum BackgroundBehavior
        {
            ResetAndDisableNonBackgroundDevices,
            ResetAndDisableAllDevices
        }

        /// <summary>Held as set: the stand-in window never loses focus.</summary>
        public BackgroundBehavior backgroundBehavior { get; set; }

        /// <summary>How far a button goes before it counts as pressed.</summary>
        public float defaultButtonPressPoint { get; set; } = 0.5f;
    }
}
