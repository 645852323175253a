/*
 * Picks which gamepad the game listens to, turns its sticks into dead-zoned vectors, and answers
 * press, hold and release queries for binds that can be layered under a bumper. Current re-chooses
 * once a frame, switching to any other enabled pad that was just played. Down, Held and Up read
 * buttons through Control on that pad and go through Tick, which once a frame clears stale marks
 * and tracks whether each bumper acted as a modifier or was only tapped. Callers that change
 * context use Unblocked, Swallow or SwallowHeld so a press still held from before is ignored until
 * it is let go. Dead zone, aim scale and invert are cached from PlayerPrefs behind a -1 sentinel.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UI.Pixel;

namespace Core
{
    /// <summary>The controller the game is listening to, and what a press of it means.</summary>
    public static class Pad
    {
        /// <summary>PlayerPrefs key for the stick's dead zone, the one knob both sticks answer to.</summary>
        public const string DeadPref = "Setting.PadDead";
        /// <summary>PlayerPrefs key for the aim scale.</summary>
        public const string AimPref = "Setting.AimScale";
        /// <summary>PlayerPrefs key for whether the vertical aim is inverted.</summary>
        public const string InvertPref = "Setting.InvertY";
        /// <summary>
        /// The dead-zone default and the band DeadWithin clamps to.
        /// </summary>
        public const float DeadDefault = .2f, DeadLeast = .1f, DeadMost = .35f;
        /// <summary>
        /// The band AimWithin clamps to; Tick also uses AimLeast as a squared right-stick
        /// threshold.
        /// </summary>
        public const float AimLeast = .25f, AimMost = 3f;
        /// <summary>
        /// Longest hold, in unscaled seconds, that still counts as a bumper tap; Played also uses
        /// it as the trigger pull that counts as input.
        /// </summary>
        const float TapTime = .6f;
        /// <summary>
        /// -1 means not read yet; clamped values are always positive, so a real setting can never
        /// equal the sentinel.
        /// </summary>
        static float _dead = -1f, _aim = -1f;
        static int _invert = -1;
        /// <summary>
        /// Frame on which Tick last ran, so its bookkeeping happens once a frame however many
        /// queries call it.
        /// </summary>
        static int _tickFrame = -1;
        /// <summary>
        /// Per bumper, index 0 left and 1 right: whether it has acted as a modifier since it last
        /// went down.
        /// </summary>
        static readonly bool[] Used = new bool[2];
        /// <summary>
        /// Per bumper, the unscaled time it last went down, for the tap limit.
        /// </summary>
        static readonly float[] Since = new float[2];
        /// <summary>
        /// Per PadButton by its number: a press from before the last Unblocked or Swallow, ignored
        /// until the button is let go.
        /// </summary>
        static readonly bool[] Stale = new bool[17];
        
        /// <summary>
        /// The pref is read and clamped only on first use; the setter stores the clamped value, so
        /// setting 0.5 reads back as 0.35.
        /// </summary>
        public static float Dead
        {
            get {
                if (_dead < 0) _dead = DeadWithin(PlayerPrefs.GetFloat(DeadPref, DeadDefault));
                return _dead;
            }
            set {
                _dead = DeadWithin(value);
                PlayerPrefs.SetFloat(DeadPref, _dead);
            }
        }

        /// <summary>What Dead reads from prefs, clamped to its band; NaN gives you the default back.</summary>
        public static float DeadWithin(float dead)
        {
            // Example: 0.05 gives 0.1 and 0.5 gives 0.35; NaN is tested first because Clamp would
            // pass it straight through.
            return float.IsNaN(dead) ? DeadDefault : Mathf.Clamp(dead, DeadLeast, DeadMost);
        }

        /// <summary>
        /// Same lazy read and clamp as Dead, with 1 as the default; setting 5 stores 3.
        /// </summary>
        public static float AimScale
        {
            get {
                if (_aim < 0) _aim = AimWithin(PlayerPrefs.GetFloat(AimPref, 1f));
                return _aim;
            }
            set {
                _aim = AimWithin(value);
                PlayerPrefs.SetFloat(AimPref, _aim);
            }
        }

        public static float AimWithin(float scale)
        {
            return float.IsNaN(scale) ? 1f : Mathf.Clamp(scale, AimLeast, AimMost);
        }

        /// <summary>
        /// Kept as an int, 0 or 1; any nonzero pref reads as inverted.
        /// </summary>
        public static bool InvertY
        {
            get {
                if (_invert < 0) _invert = PlayerPrefs.GetInt(InvertPref, 0) != 0 ? 1 : 0;
                return _invert == 1;
            }
            set {
                _invert = value ? 1 : 0;
                PlayerPrefs.SetInt(InvertPref, _invert);
            }
        }
        

        /// <summary>The chosen pad, picked once a frame.</summary>
        public static Gamepad Current
        {
            // Choose runs at most once per frame, so every query in a frame sees the same pad.
            get {
                if (_chosenFrame != Time.frameCount)
                {
                    _chosenFrame = Time.frameCount;
                    Choose();
                }
                return _chosen;
            }
        }

        public static bool Connected { get { return Current != null; } }

        static Gamepad _chosen;
        static int _chosenFrame = -1;

        static void Choose()
        {
            // A pad that has been removed is dropped so it cannot stay chosen.
            if (_chosen != null && !_chosen.added) _chosen = null;
            
            // The first other enabled pad with input this frame takes over; with none, the current
            // choice stays.
            foreach (var pad in Gamepad.all)
            {
                if (pad == _chosen || !pad.enabled) continue;
                if (Played(pad)) { _chosen = pad; break; }
            }
            
            // Falls back to the Input System's most recently used pad, which is still null with no
            // pads at all.
            if (_chosen == null) _chosen = Gamepad.current;
        }

        /// <summary>A pad has only been played once something on it has actually been given.</summary>
        static bool Played(Gamepad pad)
        {
            // A press this frame on any face, shoulder, menu, stick-click or d-pad button counts.
            if (pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame ||
                pad.buttonWest.wasPressedThisFrame || pad.buttonNorth.wasPressedThisFrame ||
                pad.leftShoulder.wasPressedThisFrame || pad.rightShoulder.wasPressedThisFrame ||
                pad.startButton.wasPressedThisFrame || pad.selectButton.wasPressedThisFrame ||
                pad.leftStickButton.wasPressedThisFrame || pad.rightStickButton.wasPressedThisFrame ||
                pad.dpad.up.wasPressedThisFrame || pad.dpad.down.wasPressedThisFrame ||
                pad.dpad.left.wasPressedThisFrame || pad.dpad.right.wasPressedThisFrame) return true;
            // Analog input counts only past 0.6 of full tilt on a stick (0.36 squared) or 0.6 on a
            // trigger, so small resting values do not switch pads.
            return pad.leftStick.ReadValue().sqrMagnitude > .36f ||
                   pad.rightStick.ReadValue().sqrMagnitude > .36f ||
                   pad.leftTrigger.ReadValue() > TapTime || pad.rightTrigger.ReadValue() > TapTime;
        }
        
        /// <summary>The left stick, past its dead zone, rescaled onto the unit disc.</summary>
        public static Vector2 Move { get { return Stick(Current != null ? Current.leftStick.ReadValue() : Vector2.zero); } }
        /// <summary>
        /// Look is the right stick, treated the same way; with no pad, both read zero.
        /// </summary>
        public static Vector2 Look { get { return Stick(Current != null ? Current.rightStick.ReadValue() : Vector2.zero); } }

        /// <summary>Left bumper.</summary>
        public static bool Shifted { get { return Current != null && Current.leftShoulder.isPressed; } }
        /// <summary>Right bumper.</summary>
        public static bool Alted { get { return Current != null && Current.rightShoulder.isPressed; } }

        /// <summary>
        /// Statics outlive a play session when domain reload is off, so the caches and the chosen
        /// pad are cleared here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _tickFrame = -1;
            _chosen = null;
            _chosenFrame = -1;
            System.Array.Clear(Stale, 0, Stale.Length);
            // Restoring the sentinels makes the prefs read again on next use.
            _dead = _aim = -1f;
            _invert = -1;
        }

        /// <summary>Joysticks and other HID devices that are not gamepads are switched off.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Quiet()
        {
            // Devices already present are handled now; Changed handles the ones that arrive later.
            foreach (var device in InputSystem.devices) Quieten(device);
            // Removing before adding keeps exactly one subscription if this runs again.
            InputSystem.onDeviceChange -= Changed;
            InputSystem.onDeviceChange += Changed;
        }

        static void Changed(InputDevice device, InputDeviceChange change)
        {
            // Only changes that can make a device active again need handling.
            if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected ||
                change == InputDeviceChange.Enabled) Quieten(device);
        }

        static void Quieten(InputDevice device)
        {
            // Gamepads and keyboards are left alone, as are devices already off.
            if (device == null || !device.enabled || device is Gamepad || device is Keyboard) return;
            // Any joystick, or any device whose description names the HID interface, is disabled.
            if (device is Joystick || device.description.interfaceName == "HID") InputSystem.DisableDevice(device);
        }

        /// <summary>
        /// Marks every held button stale, with no exception.
        /// </summary>
        public static void Unblocked()
        {
            Unblocked(PadButton.None);
        }

        /// <summary>Marks every held button but <paramref name="keep" /> as stale, and both bumpers as used.</summary>
        public static void Unblocked(PadButton keep)
        {
            for (PadButton button = PadButton.South; button <= PadButton.Select; button++)
            {
                ButtonControl control = Control(button);
                // Assigns rather than only sets, so a button not held now loses any older stale
                // mark.
                Stale[(int)button] = button != keep && control != null && control.isPressed;
            }
            // A bumper already down cannot then be read as a tap when it comes up.
            Used[0] = Used[1] = true;
        }

        public static void Swallow(PadButton button)
        {
            // Brings this frame's stale and bumper state up to date before the mark is set.
            Tick();
            ButtonControl control = Control(button);
            // A button not held is marked fresh instead.
            Stale[(int)button] = control != null && control.isPressed;
        }

        public static void SwallowHeld()
        {
            Tick();
            for (PadButton button = PadButton.South; button <= PadButton.Select; button++)
            {
                ButtonControl control = Control(button);
                // Unlike Unblocked, this only adds marks and never clears one.
                if (control != null && control.isPressed) Stale[(int)button] = true;
            }
            // A held bumper counts as used, so its release will not fire as a tap.
            if (Current != null && (Current.leftShoulder.isPressed || Current.rightShoulder.isPressed))
                Used[0] = Used[1] = true;
        }

        public static bool Fresh(PadButton button)
        {
            // PadButton.None is always fresh, so an empty bind never reads as blocked.
            return button == PadButton.None || FreshNow(button);
        }

        static void Tick()
        {
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            Gamepad pad = Current;
            if (pad == null) return;
            // A stale mark lasts through the release frame and clears only once the button is up
            // and was not just released, so Up does not fire for a swallowed press.
            for (PadButton button = PadButton.South; button <= PadButton.Select; button++)
            {
                ButtonControl control = Control(button);
                if (Stale[(int)button] && (control == null || !control.isPressed && !control.wasReleasedThisFrame))
                    Stale[(int)button] = false;
            }
            for (int side = 0; side < 2; side++)
            {
                ButtonControl bumper = side == 0 ? pad.leftShoulder : pad.rightShoulder;
                // A new press starts a fresh tap: unused, timed from now.
                if (bumper.wasPressedThisFrame)
                {
                    Used[side] = false;
                    Since[side] = Time.unscaledTime;
                }
                // The rest applies while the bumper is down and on the frame it comes up.
                if (!bumper.isPressed && !bumper.wasReleasedThisFrame) continue;
                // Holding the left bumper with the right stick past squared length 0.25 (length
                // 0.5) counts as using it.
                if (side == 0 && pad.rightStick.ReadValue().sqrMagnitude > AimLeast) Used[side] = true;
                for (PadButton button = PadButton.South; button <= PadButton.Select; button++)
                {
                    if (button == PadButton.LeftBumper || button == PadButton.RightBumper) continue;
                    ButtonControl control = Control(button);
                    // Any layered button held makes the bumper a modifier; the right trigger does
                    // so only for the right bumper.
                    if (control != null && control.isPressed &&
                        (Layered(button) || side == 1 && button == PadButton.RightTrigger)) Used[side] = true;
                }
            }
        }

        /// <summary>A bumper let go quickly with nothing else used while it was down.</summary>
        static bool Tapped(PadButton bumper)
        {
            // Example: pressed at 10.0 and released at 10.5 with nothing else used is a tap;
            // released at 10.7 it is not.
            int side = bumper == PadButton.LeftBumper ? 0 : 1;
            ButtonControl control = Control(bumper);
            return control != null && control.wasReleasedThisFrame && !Used[side] &&
                   Time.unscaledTime - Since[side] <= TapTime;
        }

        static bool FreshNow(PadButton button)
        {
            // Every freshness check drives Tick, so the per-frame bookkeeping is done as soon as
            // anything asks.
            Tick();
            return !Stale[(int)button];
        }

        static Vector2 Stick(Vector2 v)
        {
            float length = v.magnitude;
            // Inside the dead zone the stick reads zero.
            if (length < Dead) return Vector2.zero;
            // Remaps length from Dead..1 onto 0..1 and keeps the direction: with Dead 0.2, length
            // 0.6 gives (0.6-0.2)/0.8 = 0.5; lengths past 1 clamp to 1.
            return v / length * Mathf.Clamp01((length - Dead) / (1f - Dead));
        }

        public static ButtonControl Control(PadButton button)
        {
            Gamepad pad = Current;
            // With no pad there is no control; callers here treat null as not held.
            if (pad == null) return null;
            switch (button)
            {
                case PadButton.South: return pad.buttonSouth;
                case PadButton.East: return pad.buttonEast;
                case PadButton.West: return pad.buttonWest;
                case PadButton.North: return pad.buttonNorth;
                case PadButton.LeftBumper: return pad.leftShoulder;
                case PadButton.RightBumper: return pad.rightShoulder;
                case PadButton.LeftTrigger: return pad.leftTrigger;
                case PadButton.RightTrigger: return pad.rightTrigger;
                case PadButton.LeftStick: return pad.leftStickButton;
                case PadButton.RightStick: return pad.rightStickButton;
                case PadButton.Up: return pad.dpad.up;
                case PadButton.Down: return pad.dpad.down;
                case PadButton.Left: return pad.dpad.left;
                case PadButton.Right: return pad.dpad.right;
                case PadButton.Start: return pad.startButton;
                case PadButton.Select: return pad.selectButton;
                // None and any unlisted value give no control.
                default: return null;
            }
        }

        /// <summary>Buttons that take a bumper as a modifier.</summary>
        public static bool Layered(PadButton button)
        {
            // These are the buttons whose binds carry Shift and Alt; every other button ignores
            // the bumpers in Layer.
            switch (button)
            {
                case PadButton.West:
                case PadButton.LeftStick:
                case PadButton.RightStick:
                case PadButton.Up:
                case PadButton.Down:
                case PadButton.Left:
                case PadButton.Right:
                case PadButton.Select:
                    return true;
                default:
                    return false;
            }
        }

        static bool Layer(PadBind bind)
        {
            if (!Layered(bind.Button)) return true;
            // The bumpers must match exactly, and the left one wins when both are down: holding
            // both reads as Shift alone, so a bind with neither flag fires only with neither
            // bumper held.
            return bind.Shift == Shifted && bind.Alt == (Alted && !Shifted);
        }

        static bool Bumper(PadButton button)
        {
            return button == PadButton.LeftBumper || button == PadButton.RightBumper;
        }

        public static bool Down(PadBind bind)
        {
            ButtonControl control = Control(bind.Button);
            if (control == null || !FreshNow(bind.Button)) return false;
            // A bumper bound on its own fires on a quick release, not on press, so holding it as a
            // modifier does not trigger it.
            if (Bumper(bind.Button)) return Tapped(bind.Button);
            return control.wasPressedThisFrame && Layer(bind);
        }

        public static bool Held(PadBind bind)
        {
            ButtonControl control = Control(bind.Button);
            return control != null && FreshNow(bind.Button) && control.isPressed && Layer(bind);
        }

        public static bool Up(PadBind bind)
        {
            ButtonControl control = Control(bind.Button);
            return control != null && FreshNow(bind.Button) && control.wasReleasedThisFrame && Layer(bind);
        }

        public static bool Down(PadButton button)
        {
            // A bare bind has neither flag, so on a layered button it fires only with no bumper
            // held.
            return Down(new PadBind(button, false, false));
        }

        public static bool Held(PadButton button)
        {
            return Held(new PadBind(button, false, false));
        }

        public static string Cap(PadBind bind)
        {
            return Cap(bind, ButtonCap.Mark.None);
        }

        public static string Cap(PadBind bind, ButtonCap.Mark mark)
        {
            // The button goes to ButtonCap as a PauseArt.Glyph by its number, with the bind's
            // flags and the pad kind from MenuInput.
            return ButtonCap.Of((PauseArt.Glyph)bind.Button, bind.Shift, bind.Alt, MenuInput.Kind, mark);
        }

        public static string Cap(PadButton button)
        {
            return Cap(new PadBind(button, false, false));
        }

        public static string Cap(PadButton button, ButtonCap.Mark mark)
        {
            return Cap(new PadBind(button, false, false), mark);
        }

        public static string StickCap(bool left = true)
        {
            return Cap(left ? PadButton.LeftStick : PadButton.RightStick, ButtonCap.Mark.Move);
        }

        public static string AxisCap(bool across = true)
        {
            // D-pad Left and Up stand for the horizontal and vertical axes.
            return Cap(across ? PadButton.Left : PadButton.Up,
                       across ? ButtonCap.Mark.AxisX : ButtonCap.Mark.AxisY);
        }

        public static bool Stick(PadButton button)
        {
            return button == PadButton.LeftStick || button == PadButton.RightStick;
        }

        public static string Name(PadBind bind)
        {
            string name = Name(bind.Button);
            if (bind.Button == PadButton.None) return name;
            // Shift is checked first, so a bind with both flags is named with the left bumper
            // only, e.g. LB+X for West on the default kind.
            if (bind.Shift) return Name(PadButton.LeftBumper) + "+" + name;
            if (bind.Alt) return Name(PadButton.RightBumper) + "+" + name;
            return name;
        }

        public static string Name(PadButton button)
        {
            return Name(button, MenuInput.Kind);
        }

        public static string Name(PadButton button, MenuInput.PadKind kind)
        {
            // Kinds other than PlayStation and Nintendo get the A/B/X/Y names; the Nintendo names
            // swap South to B and East to A.
            bool ps = kind == MenuInput.PadKind.PlayStation;
            bool nx = kind == MenuInput.PadKind.Nintendo;
            switch (button)
            {
                case PadButton.South: return ps ? "Cross" : nx ? "B" : "A";
                case PadButton.East: return ps ? "Circle" : nx ? "A" : "B";
                case PadButton.West: return ps ? "Square" : nx ? "Y" : "X";
                case PadButton.North: return ps ? "Triangle" : nx ? "X" : "Y";
                case PadButton.LeftBumper: return ps ? "L1" : nx ? "L" : "LB";
                case PadButton.RightBumper: return ps ? "R1" : nx ? "R" : "RB";
                case PadButton.LeftTrigger: return ps ? "L2" : nx ? "ZL" : "LT";
                case PadButton.RightTrigger: return ps ? "R2" : nx ? "ZR" : "RT";
                case PadButton.LeftStick: return ps ? "L3" : "LS";
                case PadButton.RightStick: return ps ? "R3" : "RS";
                case PadButton.Up: return "D-Up";
                case PadButton.Down: return "D-Down";
                case PadButton.Left: return "D-Left";
                case PadButton.Right: return "D-Right";
                case PadButton.Start: return ps ? "Options" : nx ? "+" : "Menu";
                case PadButton.Select: return ps ? "Share" : nx ? "-" : "View";
                default: return "-";
            }
        }
    }
}
