/*
 * Keeps the player's gamepad bind for each Control, loading them lazily from PlayerPrefs into an
 * array indexed by the Control's number and writing changes back. Each stored int packs the button
 * number in the low byte with flags for Shift (256), Alt (512) and an explicit unbind (1024); a
 * missing key means the caller's fallback applies. Rebind and Unbind refuse the fixed movement
 * verbs, and Rebind also refuses Start. The sharing queries compare Controls.PadKey across verbs,
 * and Pressed captures a new bind from the current pad.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UI.Pixel;

namespace Core
{
    /// <summary>Every button that is somebody's one thing, rebindable or not.</summary>
    public static class PadBinds
    {
        const int FlagShift = 256, FlagAlt = 512;
        const int UnboundBit = 1024;
        /// <summary>
        /// The bumper whose press started a lone-bumper capture in Pressed; only a release of that
        /// same bumper completes it.
        /// </summary>
        static PadButton _lone;

        static string Pref(Control control) { return "Pad." + control; }

        /// <summary>What the player chose, one slot per verb, indexed by the verb's own number.</summary>
        static PadBind?[] _set;
        
        static PadBind?[] Set
        {
            get {
                if (_set != null) return _set;
                // Slots with no pref stay null, so the fallback applies to them.
                _set = new PadBind?[Controls.All.Length];
                for (int i = 0; i < _set.Length; i++)
                {
                    string pref = Pref(Controls.All[i]);
                    if (!PlayerPrefs.HasKey(pref)) continue;
                    int v = PlayerPrefs.GetInt(pref);
                    // A stored b | 256 for button number b decodes to that button with Shift set;
                    // the flag bits never reach the button.
                    PadBind bind = new PadBind((PadButton)(v & 0xFF), (v & FlagShift) != 0,
                                               (v & FlagAlt) != 0);
                    // The unbind flag wins over any button bits and gives PadBind.None; a value
                    // with no button and no unbind flag is removed, so that slot falls back to the
                    // default.
                    if ((v & UnboundBit) != 0) _set[i] = PadBind.None;
                    else if (bind.Button == PadButton.None) PlayerPrefs.DeleteKey(pref);
                    else _set[i] = bind;
                }
                return _set;
            }
        }

        // Statics that relate to an entry point must re-initialise there, or they survive a domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _set = null;
        }

        public static PadBind Of(Control control, PadBind fallback)
        {
            // A null slot takes the fallback, but an explicit PadBind.None is returned as is.
            return Set[(int)control] ?? fallback;
        }

        /// <summary>
        /// This relies on the enum order: the four moves, first, go on the stick and are fixed.
        /// </summary>
        public static bool Fixed(Control control) { return control <= Control.MoveRight; }

        public static bool Reserved(PadButton button) { return button == PadButton.Start; }

        static bool Same(PadBind a, PadBind b)
        {
            // Two unbound binds never count as the same, so unbound verbs never share.
            return a.Button == b.Button && a.Button != PadButton.None &&
                   a.Shift == b.Shift && a.Alt == b.Alt;
        }

        /// <summary>Binds the verb and returns another verb that now answers to the same press, if any.</summary>
        public static Control? Rebind(Control control, PadBind bind)
        {
            // Nothing is stored for a fixed verb or for Start, and the result is null.
            if (Fixed(control) || Reserved(bind.Button)) return null;
            Store(control, bind);
            PlayerPrefs.Save();
            // The clash is looked for after storing, against the new bind.
            return SharedWith(control);
        }

        public static void Default(Control control)
        {
            Set[(int)control] = null;
            PlayerPrefs.DeleteKey(Pref(control));
            PlayerPrefs.Save();
        }

        public static void Reset()
        {
            foreach (Control control in Controls.All)
            {
                Set[(int)control] = null;
                PlayerPrefs.DeleteKey(Pref(control));
            }
            PlayerPrefs.Save();
        }

        public static bool Shared(Control control)
        {
            return SharedWith(control).HasValue;
        }

        public static List<Control> AllSharing(Control control)
        {
            PadBind bind = Controls.PadKey(control);
            var sharing = new List<Control>();
            foreach (Control other in Controls.All)
            {
                // Fixed moves, and verbs that Controls.Apart keeps apart from this one, never
                // count as sharing.
                if (other != control && !Fixed(other) && !Controls.Apart(control, other) &&
                    Same(Controls.PadKey(other), bind)) sharing.Add(other);
            }
            return sharing;
        }

        public static Control? SharedWith(Control control)
        {
            // Same test as AllSharing, but it returns the first match in Controls.All order.
            PadBind bind = Controls.PadKey(control);
            foreach (Control other in Controls.All)
            {
                if (other != control && !Fixed(other) && !Controls.Apart(control, other) &&
                    Same(Controls.PadKey(other), bind)) return other;
            }
            return null;
        }

        public static void Unbind(Control control)
        {
            if (Fixed(control)) return;
            Set[(int)control] = PadBind.None;
            // Only the unbind flag is stored, so a reload gives PadBind.None rather than the
            // default.
            PlayerPrefs.SetInt(Pref(control), UnboundBit);
            PlayerPrefs.Save();
        }

        static void Store(Control control, PadBind bind)
        {
            Set[(int)control] = bind;
            // This does not save; Rebind saves after calling it.
            PlayerPrefs.SetInt(Pref(control), (int)bind.Button | (bind.Shift ? FlagShift : 0) | (bind.Alt ? FlagAlt : 0));
        }

        /// <summary>The press made this frame, for a rebind; a bumper alone counts once it is let go.</summary>
        public static PadBind Pressed(ref bool bumperAlone)
        {
            if (!Pad.Connected) return PadBind.None;
            for (PadButton button = PadButton.South; button <= PadButton.Select; button++)
            {
                // Bumpers are handled below, and Start is skipped because it cannot be bound.
                if (button == PadButton.LeftBumper || button == PadButton.RightBumper || Reserved(button)) continue;
                ButtonControl control = Pad.Control(button);
                if (control == null || !control.wasPressedThisFrame) continue;
                // A press of another button ends any pending lone-bumper capture.
                bumperAlone = false;
                bool layered = Pad.Layered(button);
                // Only layered buttons take on the bumpers held at the moment; both flags are set
                // if both bumpers are down.
                return new PadBind(button, layered && Pad.Shifted, layered && Pad.Alted);
            }
            foreach (PadButton bumper in new[] { PadButton.LeftBumper, PadButton.RightBumper })
            {
                ButtonControl control = Pad.Control(bumper);
                // A bumper press starts a capture, which the caller's ref flag carries across
                // frames.
                if (control.wasPressedThisFrame)
                {
                    bumperAlone = true;
                    _lone = bumper;
                }
                // Releasing that same bumper with no other press in between returns it as a bind
                // on its own.
                if (control.wasReleasedThisFrame && bumperAlone && _lone == bumper)
                {
                    bumperAlone = false;
                    return new PadBind(bumper, false, false);
                }
            }
            return PadBind.None;
        }
    }
}
