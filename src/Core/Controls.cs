using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Core
{
    /// <summary>
    /// Static state for who is muting input, which keys to ignore until they are released, and the
    /// key bindings loaded from PlayerPrefs. The same holder twice counts once, and one release
    /// frees it.
    /// </summary>
    public static class Controls
    {
        /// <summary>
        /// Held per holder, not per call
        /// </summary>
        private static readonly HashSet<Object> Holders = new HashSet<Object>();

        /// <summary>
        /// Holders that take the commands away but leave walking and sprint, see ::Heard::
        /// </summary>
        private static readonly HashSet<Object> Hushers = new HashSet<Object>();

        /// <summary>
        /// Keys that were already down when input was handed back, ignored until released
        /// </summary>
        private static readonly List<KeyCode> stale = new List<KeyCode>();

        private static int staleFrame = -1;

        public static PadBind SwitchTarget => PadKey(Control.SwitchTarget);

        public static bool Blocked
        {
            get
            {
                // Destroyed holders compare equal to null under Unity's Object rules and are
                // pruned here. When that pruning empties the set, input is handed back just as
                // Block would hand it back.
                if (Holders.Count > 0)
                    if (Holders.RemoveWhere(h => h == null) > 0 && Holders.Count == 0)
                        LetGo(false);
                return Holders.Count > 0;
            }
        }

        /// <summary>
        /// True while the commands have been taken away. Walking and sprint still
        /// come through, see ::Heard::
        /// </summary>
        public static bool Hushed
        {
            get
            {
                // Hands back only when no holder still blocks, because a block outranks a hush.
                if (Hushers.Count > 0)
                    if (Hushers.RemoveWhere(h => h == null) > 0 && Hushers.Count == 0 &&
                        !Blocked)
                        LetGo(true);
                return Hushers.Count > 0;
            }
        }

        public static void Block(Object by, bool on)
        {
            // Hands back only when the set goes from held to empty. Releasing a holder that was
            // never added does nothing.
            var was = Holders.Count > 0;
            if (on) Holders.Add(by); else Holders.Remove(by);
            if (was && Holders.Count == 0) LetGo(false);
        }

        /// <summary>
        /// Take the commands away but not walking or sprint
        /// </summary>
        public static void Hush(Object by, bool on)
        {
            var was = Hushers.Count > 0;
            if (on) Hushers.Add(by); else Hushers.Remove(by);
            // With a holder still blocking, the release is left to Block or Blocked.
            if (was && Hushers.Count == 0 && Holders.Count == 0) LetGo(true);
        }

        /// <summary>
        /// Marks every key still held when input is handed back, so it is not read
        /// as a fresh press until it has been released
        /// </summary>
        private static void LetGo(bool hush)
        {
            // Only a hush release passes sprint's pad button, because sprint stayed heard during
            // the hush.
            Pad.Unblocked(hush ? PadKey(Control.Sprint).Button : PadButton.None);
            // Prunes released stale keys before adding new ones. It also takes this frame's Tick,
            // so the keys added below are not pruned again this frame.
            Tick();
            // Walking keys are never stale, see KeyFresh. After a hush, sprint is skipped as well,
            // since it was live the whole time.
            foreach (var control in All)
                if (!Walking(control) && !(hush && control == Control.Sprint))
                {
                    var key = Key(control);
                    if (key != KeyCode.None && Pointer.KeyHeld(key) && !stale.Contains(key))
                        stale.Add(key);
                }
        }

        /// <summary>
        /// Marks every held bound key and mouse button as stale
        /// </summary>
        public static void SwallowHeld()
        {
            Tick();
            foreach (var control in All)
            {
                var key = Key(control);
                if (key != KeyCode.None && !Walking(control) &&
                    Pointer.KeyHeld(key) && !stale.Contains(key))
                    stale.Add(key);
            }

            // Mouse0 to Mouse2 are contiguous in KeyCode. Left, right and middle are swallowed
            // even when no control is bound to them.
            for (var button = KeyCode.Mouse0; button <= KeyCode.Mouse2; button++)
                if (Pointer.KeyHeld(button) && !stale.Contains(button))
                    stale.Add(button);
        }

        /// <summary>
        /// Marks one held key as stale
        /// </summary>
        public static void Swallow(KeyCode key)
        {
            Tick();
            if (key != KeyCode.None && Pointer.KeyHeld(key) && !stale.Contains(key))
                stale.Add(key);
        }

        /// <summary>
        /// False for a key that was already held when input was handed back, until
        /// it is released
        /// </summary>
        public static bool Fresh(KeyCode key)
        {
            // The common case, with nothing stale, skips the prune.
            if (stale.Count == 0 || key == KeyCode.None) return true;
            Tick();
            return !stale.Contains(key);
        }

        /// <summary>
        /// Once a frame, forgets the stale keys that are no longer held
        /// </summary>
        private static void Tick()
        {
            if (staleFrame == Time.frameCount) return;
            staleFrame = Time.frameCount;
            // Walks backwards so RemoveAt does not skip entries. A key whose release lands this
            // frame is kept, so that frame's Up is swallowed too. The key is dropped on the next
            // frame.
            for (var i = stale.Count - 1; i >= 0; i--)
                if (!Pointer.KeyHeld(stale[i]) && !Pointer.KeyUp(stale[i]))
                    stale.RemoveAt(i);
        }

        /// <summary>
        /// Clears statics on each play start, so state does not carry over when the domain is not
        /// reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Holders.Clear();
            Hushers.Clear();
            stale.Clear();
            staleFrame = -1;
        }

        /// <summary>
        /// Loaded on first read and kept afterwards.
        /// </summary>
        private static KeyCode[] keys;

        /// <summary>
        /// What a slot holds for a control the player unbound, a value no KeyCode has
        /// </summary>
        private const int Unbound = -1;

        /// <summary>
        /// Files whose saved version is below KeyVersion get Upgrade once. Raising KeyVersion runs
        /// it again for every file.
        /// </summary>
        public const string VersionPref = "Key.Version";
        public const int KeyVersion = 1;

        private static KeyCode[] Keys
        {
            get
            {
                if (keys != null) return keys;
                keys = new KeyCode[All.Length];
                for (var i = 0; i < All.Length; i++)
                {
                    // With no pref saved, the default comes back. An Unbound value (-1) becomes
                    // None.
                    var saved = PlayerPrefs.GetInt(Pref(All[i]), (int)Defaults[i]);
                    var binding = saved == Unbound ? KeyCode.None : (KeyCode)saved;
                    // KeyCode.None is 0. A stored 0 on a control that has a default is taken as
                    // missing: the default returns and the pref is deleted. Only Unbind's -1 keeps
                    // a control empty across loads.
                    if (saved == 0 && Defaults[i] != KeyCode.None)
                    {
                        binding = Defaults[i];
                        PlayerPrefs.DeleteKey(Pref(All[i]));
                    }

                    keys[i] = binding;
                }

                // Runs after keys is assigned, so Set inside Upgrade reads the filled array and
                // does not start the load again.
                Upgrade();
                return keys;
            }
        }

        /// <summary>
        /// Brings a key file saved before ::KeyVersion:: up to date, once
        /// </summary>
        private static void Upgrade()
        {
            // A missing version reads as 0, so a fresh install also goes through Upgrade once.
            var was = PlayerPrefs.GetInt(VersionPref, 0);
            if (was >= KeyVersion) return;
            var cycle = CycleAfter(was, keys[(int)Control.CycleInteraction],
                PlayerPrefs.HasKey(Pref(Control.CycleInteraction)),
                keys[(int)Control.Journal], TakenBesidesCycle);
            // Writes only on a change, so an untouched default is never stored.
            if (cycle != keys[(int)Control.CycleInteraction])
                Set(Control.CycleInteraction, cycle);
            // Stored even when nothing moved, so the upgrade never repeats.
            PlayerPrefs.SetInt(VersionPref, KeyVersion);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Pad-only slots still hold their Defaults value, so they are skipped and never count as
        /// taking a key.
        /// </summary>
        private static bool TakenBesidesCycle(KeyCode key)
        {
            for (var i = 0; i < keys.Length; i++)
                if (i != (int)Control.CycleInteraction && !PadOnly(All[i]) && keys[i] == key)
                    return true;
            return false;
        }

        /// <summary>
        /// The cycle key for a file saved at <paramref name="version"/>. A saved key is
        /// kept unless it and the journal both sit on Tab, otherwise the first spare
        /// nothing else holds
        /// </summary>
        public static KeyCode CycleAfter(int version, KeyCode cycle, bool saved,
            KeyCode journal, System.Func<KeyCode, bool> taken)
        {
            // Example: with a saved Tab, a journal on Tab, F taken and V free, the result is V. A
            // saved cycle off Tab is kept as it is. With nothing saved, the first free spare is
            // used. A null taken gives F, and so does a list with every spare taken.
            if (version >= KeyVersion ||
                saved && (cycle != KeyCode.Tab || journal != KeyCode.Tab)) return cycle;
            foreach (var spare in CycleSpares)
                if (taken == null || !taken(spare)) return spare;
            return KeyCode.F;
        }

        /// <summary>
        /// The pref name is built from the enum member's name, so renaming a Control drops that
        /// player's saved binding.
        /// </summary>
        private static string Pref(Control control) => "Key." + control;

        /// <summary>
        /// None for a pad only control
        /// </summary>
        public static KeyCode Key(Control control) =>
            PadOnly(control) ? KeyCode.None : Keys[(int)control];

        public static bool PadOnly(Control control) =>
            control == Control.GetOff;

        public static readonly PadBind NextOffWeapon =
            new PadBind(PadButton.Right, true, false);

        /// <summary>
        /// PadDefaults is indexed by enum value, so it needs one entry per Control in enum order.
        /// </summary>
        public static PadBind PadKey(Control control) =>
            PadBinds.Of(control, PadDefaults[(int)control]);

        public static KeyCode KeyDefault(Control control) => Defaults[(int)control];

        public static PadBind PadDefault(Control control) => PadDefaults[(int)control];

        /// <summary>
        /// Counts as walking every Control whose value is at most MoveRight. The four move controls
        /// must stay first in the enum.
        /// </summary>
        public static bool Walking(Control control) =>
            (int)control <= (int)Control.MoveRight;

        /// <summary>
        /// Nothing is heard while blocked, and only walking and sprint while hushed
        /// </summary>
        public static bool Heard(Control control, bool blocked, bool hushed) =>
            !blocked && (!hushed || Walking(control) || control == Control.Sprint);

        /// <summary>
        /// The count check skips Hushed's pruning when no one hushes. Blocked is read first, so its
        /// pruning runs before a hush can hand back.
        /// </summary>
        private static bool Heard(Control control) =>
            Heard(control, Blocked, Hushers.Count > 0 && Hushed);

        /// <summary>
        /// Walking is exempt from the stale keys
        /// </summary>
        private static bool KeyFresh(Control control, KeyCode key) =>
            Walking(control) || Fresh(key);

        /// <summary>
        /// Only the keyboard side is checked against stale keys. Pad presses pass straight through.
        /// </summary>
        public static bool Down(Control control) =>
            Heard(control) &&
            (Pointer.KeyDown(Key(control)) && KeyFresh(control, Key(control)) ||
             Pad.Down(PadKey(control)));

        public static bool Held(Control control) =>
            Heard(control) &&
            (Pointer.KeyHeld(Key(control)) && KeyFresh(control, Key(control)) ||
             Pad.Held(PadKey(control)));

        public static bool Up(Control control) =>
            Heard(control) &&
            (Pointer.KeyUp(Key(control)) && KeyFresh(control, Key(control)) ||
             Pad.Up(PadKey(control)));

        /// <summary>
        /// The pad alone, whether or not input is blocked or hushed
        /// </summary>
        public static bool PadDown(Control control) => Pad.Down(PadKey(control));

        /// <summary>
        /// What the page shows for a control, the pad's name once the pad is what the
        /// page reads, else the key
        /// </summary>
        public static string Shown(Control control) =>
            MenuInput.Pad && PadKey(control).Button != PadButton.None
                ? Pad.Name(PadKey(control))
                : JournalGame.KeyName(Key(control));

        /// <summary>
        /// The pad's mark once the pad is what the page reads, else the key's cap
        /// </summary>
        public static string Cap(Control control)
        {
            if (MenuInput.Pad)
            {
                var bind = PadKey(control);
                if (bind.Button != PadButton.None)
                    return Pad.Cap(bind, Pad.Stick(bind.Button) ? ButtonCap.Mark.Press : ButtonCap.Mark.None);
            }

            return KeyCap(Key(control));
        }

        /// <summary>
        /// A key code as the word a player reads, mouse buttons as their marks
        /// </summary>
        public static string KeyCap(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Mouse0: return ButtonCap.Mouse(ButtonCap.MouseButton.Left);
                case KeyCode.Mouse1: return ButtonCap.Mouse(ButtonCap.MouseButton.Right);
                case KeyCode.Mouse2: return ButtonCap.Mouse(ButtonCap.MouseButton.Middle);
                default: return JournalGame.KeyName(key);
            }
        }

        public static string BackCap => MenuInput.Pad
            ? Pad.Cap(PadButton.East)
            : "Esc";

        /// <summary>
        /// The four movement keys as a caption, or the stick's name with a pad.
        /// Cached until what it is built from changes
        /// </summary>
        public static string SteerCap
        {
            get
            {
                SteerCaps();
                return steerCap;
            }
        }

        /// <summary>
        /// The left and right movement keys as a caption, or the stick's name with a pad
        /// </summary>
        public static string SideCap
        {
            get
            {
                SteerCaps();
                return sideCap;
            }
        }

        private static KeyCode SteerKey(Control control) => KeyDefault(control);

        private static bool steerPad;
        private static MenuInput.PadKind steerKind;

        private static string steerCap, sideCap;

        private static KeyCode steerLeft, steerRight, steerUp, steerDown;

        /// <summary>
        /// Rebuilds the captions when the pad, its kind or a movement key changed
        /// </summary>
        private static void SteerCaps()
        {
            var pad = MenuInput.Pad;
            var kind = MenuInput.Kind;
            var left = SteerKey(Control.MoveLeft);
            var right = SteerKey(Control.MoveRight);
            var up = SteerKey(Control.MoveUp);
            var down = SteerKey(Control.MoveDown);
            // A null steerCap means the captions were never built.
            if (steerCap != null && pad == steerPad && kind == steerKind &&
                left == steerLeft && right == steerRight && up == steerUp &&
                down == steerDown) return;
            steerPad = pad;
            steerKind = kind;
            steerLeft = left;
            steerRight = right;
            steerUp = up;
            steerDown = down;
            // With a pad, both captions are the same stick caption.
            sideCap = pad ? Pad.StickCap(true) : SideCapOf(left, right);
            steerCap = pad ? sideCap : SteerCapOf(left, right, up, down);
        }

        public static string SteerCapOf(KeyCode left, KeyCode right, KeyCode up, KeyCode down) =>
            SideCapOf(left, right) + " " + JournalGame.KeyName(up) + "/" + JournalGame.KeyName(down);

        public static string SideCapOf(KeyCode left, KeyCode right) =>
            JournalGame.KeyName(left) + "/" + JournalGame.KeyName(right);

        /// <summary>
        /// A movement that overrides the keys and the pad while it is not zero
        /// </summary>
        public static Vector2 Steered { get; set; }

        /// <summary>
        /// Pad stick plus the movement keys and the arrow keys, clamped to length 1.
        /// Up is +y, right is +x
        /// </summary>
        public static Vector2 Move()
        {
            // A block zeroes movement. A hush leaves it, since walking stays heard.
            if (Blocked) return Vector2.zero;
            // Steered wins over the pad and the keys, but not over a block.
            if (Steered != Vector2.zero) return Steered;

            var pad = Pad.Move;
            // A bound key and its arrow add only once between them. Opposite keys cancel.
            if (Held(Control.MoveUp) || Pointer.KeyHeld(KeyCode.UpArrow)) pad.y++;
            if (Held(Control.MoveDown) || Pointer.KeyHeld(KeyCode.DownArrow)) pad.y--;
            if (Held(Control.MoveLeft) || Pointer.KeyHeld(KeyCode.LeftArrow)) pad.x--;
            if (Held(Control.MoveRight) || Pointer.KeyHeld(KeyCode.RightArrow)) pad.x++;

            // Example: W and D give (1, 1), which clamps to about (0.71, 0.71). A stick at (0.5,
            // 0) plus D gives (1.5, 0), which becomes (1, 0).
            return Vector2.ClampMagnitude(pad, 1f);
        }

        public static void Rebind(Control control, KeyCode key)
        {
            // Pad-only controls have no key slot to change.
            if (PadOnly(control)) return;
            Set(control, key);
            PlayerPrefs.Save();
        }

        public static void Unbind(Control control)
        {
            if (PadOnly(control)) return;
            // Stores Unbound rather than 0, because 0 reads back as the default on the next load.
            Keys[(int)control] = KeyCode.None;
            PlayerPrefs.SetInt(Pref(control), Unbound);
            PlayerPrefs.Save();
        }

        public static void Reset()
        {
            // Stamping the version afterwards keeps Upgrade from moving the default cycle key.
            foreach (var control in All) Set(control, Defaults[(int)control]);
            PlayerPrefs.SetInt(VersionPref, KeyVersion);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// True when the two controls are never read in the same state and may
        /// share a key
        /// </summary>
        public static bool Apart(Control a, Control b)
        {
            // Respawn paired with anything else is apart unless the other is a page control.
            // Example: Respawn and Sprint may share a key, Respawn and Map may not.
            if ((a == Control.Respawn) != (b == Control.Respawn))
                return !(Paging(a) || Paging(b));
            var ridingA = Riding(a);
            var ridingB = Riding(b);
            var footA = Footwork(a);
            var footB = Footwork(b);
            var throwA = Throwing(a);
            var throwB = Throwing(b);
            // Riding controls are apart from footwork, and OffHand is apart from the throwing
            // controls. Both directions are checked, so the result is symmetric.
            return ridingA & footB || footA & ridingB ||
                   a == Control.OffHand & throwB || b == Control.OffHand & throwA;
        }

        private static bool Paging(Control control) =>
            control == Control.Journal || control == Control.Map || control == Control.Report;

        private static bool Riding(Control control) =>
            control == Control.RideSlower || control == Control.GetOff || control == Control.RideFaster;

        private static bool Footwork(Control control) =>
            control == Control.Sprint || control == Control.Crouch || control == Control.CombatMode;

        private static bool Throwing(Control control) =>
            control == Control.Special || control == Control.AltAttack;

        /// <summary>
        /// True when another control holds this one's key, see ::Apart::
        /// </summary>
        public static bool Shared(Control control) => SharedWith(control) != null;

        /// <summary>
        /// Every control that holds this one's key, not only the first
        /// </summary>
        public static List<Control> AllSharing(Control control)
        {
            // An unbound key never clashes, and neither does a pad-only control, since Key gives
            // None for it.
            var list = new List<Control>();
            foreach (var other in All)
                if (other != control && !Apart(control, other) &&
                    Key(control) != KeyCode.None && Key(other) == Key(control))
                    list.Add(other);
            return list;
        }

        /// <summary>
        /// The first control that holds this one's key, null when none does
        /// </summary>
        public static Control? SharedWith(Control control)
        {
            foreach (var other in All)
                if (other != control && !Apart(control, other) &&
                    Key(control) != KeyCode.None && Key(other) == Key(control))
                    return other;
            return null;
        }

        /// <summary>
        /// Does not save. Callers follow up with PlayerPrefs.Save.
        /// </summary>
        private static void Set(Control control, KeyCode key)
        {
            Keys[(int)control] = key;
            PlayerPrefs.SetInt(Pref(control), (int)key);
        }

        /// <summary>
        /// A Control without a case falls back to its enum name.
        /// </summary>
        public static string Label(Control control)
        {
            switch (control)
            {
                case Control.MoveUp: return "Move up";
                case Control.MoveDown: return "Move down";
                case Control.MoveLeft: return "Move left";
                case Control.MoveRight: return "Move right";
                case Control.Guard: return "Guard / parry / feint";
                case Control.CombatMode: return "Combat mode";
                case Control.Special: return "Special (throw, extra arrow)";
                case Control.Visor: return "Visor up / down";
                case Control.CycleInteraction: return "Next thing to interact with";
                case Control.UseItem: return "Use item";
                case Control.PreviousItem: return "Previous item";
                case Control.NextItem: return "Next item";
                case Control.DropItem: return "Drop item";
                case Control.DropWeapon: return "Drop weapon";
                case Control.AltAttack: return "Alternate attack (hold + attack)";
                case Control.Weapon1: return "Weapon 1";
                case Control.Weapon2: return "Weapon 2";
                case Control.Weapon3: return "Weapon 3";
                case Control.Weapon4: return "Weapon 4";
                case Control.Weapon5: return "Weapon 5";
                case Control.RideFaster: return "Increase riding speed";
                case Control.RideSlower: return "Ride slower";
                case Control.Map: return "Map";
                case Control.NextWeapon: return "Next weapon";
                case Control.PreviousWeapon: return "Previous weapon";
                case Control.Holster: return "Put away / take out weapon";
                case Control.GetOff: return "Get off the horse (on a key, the interact key does it too)";
                case Control.Report: return "Report a problem";
                case Control.Yield: return "Give yourself up to the watch";
                case Control.SwitchTarget: return "Switch target";
                case Control.OffHand: return "Off hand";
                case Control.Respawn: return "Respawn";
                case Control.Emote: return "Emote (hold for the wheel, tap for the last one)";
                case Control.Talk: return "Talk (hold)";
                case Control.VoiceLevel: return "Whisper / talk / shout";
                case Control.Plant: return "Plant the pavise";
                case Control.MuteMic: return "Mute your microphone";
                case Control.Whistle: return "Whistle for your horse";
                case Control.Zenrilin: return "Game master's camera";
                case Control.Build: return "Put something up";
                case Control.Vote: return "Vote";
                case Control.GraphDebugger: return "Graph debugger (mods)";
                case Control.Language: return "Switch language";
            }
            return control.ToString();
        }

        /// <summary>
        /// A key code's name for the UI, mouse buttons, modifiers and digits spelled
        /// out, the rest KeyCode's own
        /// </summary>
        public static string Name(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Mouse0: return "Left mouse";
                case KeyCode.Mouse1: return "Right mouse";
                case KeyCode.Mouse2: return "Middle mouse";
                case KeyCode.Mouse3: return "Mouse 4";
                case KeyCode.Mouse4: return "Mouse 5";
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftAlt: return "Left Alt";
                case KeyCode.RightAlt: return "Right Alt";
            }

            // Alpha0 to Alpha9 are contiguous, so Alpha3 shows as "3".
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)key - (int)KeyCode.Alpha0).ToString();

            return key.ToString();
        }

        /// <summary>
        /// One key per control, in the order of <see cref="Control"/>
        /// </summary>
        private static readonly KeyCode[] Defaults =
        {
            KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D,
            KeyCode.LeftShift, KeyCode.Space, KeyCode.LeftControl,
            KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2,
            KeyCode.R, KeyCode.Z, KeyCode.E, KeyCode.F,
            KeyCode.Q, KeyCode.X, KeyCode.C, KeyCode.B, KeyCode.G,
            KeyCode.Tab,
            KeyCode.LeftAlt,
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.LeftControl, KeyCode.M, KeyCode.None, KeyCode.None,
            KeyCode.H,
            KeyCode.None,
            KeyCode.F8, KeyCode.Y, KeyCode.None, KeyCode.LeftAlt, KeyCode.Space,
            KeyCode.V, KeyCode.T, KeyCode.N, KeyCode.U, KeyCode.O,
            KeyCode.LeftShift, KeyCode.L, KeyCode.F2, KeyCode.K, KeyCode.I,
            KeyCode.F7, KeyCode.F9
        };

        /// <summary>
        /// One pad binding per control, in the order of <see cref="Control"/>
        /// </summary>
        private static readonly PadBind[] PadDefaults =
        {
            PadBind.None,
            PadBind.None,
            PadBind.None,
            PadBind.None,
            new PadBind(PadButton.LeftStick, false, false),
            new PadBind(PadButton.East, false, false),
            new PadBind(PadButton.RightStick, false, false),
            new PadBind(PadButton.RightTrigger, false, false),
            new PadBind(PadButton.LeftTrigger, false, false),
            new PadBind(PadButton.North, false, false),
            new PadBind(PadButton.LeftBumper, false, false),
            new PadBind(PadButton.Up, true, false),
            new PadBind(PadButton.South, false, false),
            new PadBind(PadButton.Down, false, false),
            new PadBind(PadButton.West, false, false),
            new PadBind(PadButton.Left, false, false),
            new PadBind(PadButton.Right, false, false),
            new PadBind(PadButton.Left, true, false),
            new PadBind(PadButton.Down, true, false),
            new PadBind(PadButton.Select, true, false),
            new PadBind(PadButton.RightBumper, false, false),
            PadBind.None,
            PadBind.None,
            PadBind.None,
            PadBind.None,
            PadBind.None,
            new PadBind(PadButton.RightStick, false, false),
            new PadBind(PadButton.Select, false, false),
            new PadBind(PadButton.Right, false, true),
            new PadBind(PadButton.Left, false, true),
            new PadBind(PadButton.West, false, true),
            new PadBind(PadButton.North, false, false),
            PadBind.None,
            new PadBind(PadButton.Up, false, true),
            new PadBind(PadButton.RightStick, true, false),
            new PadBind(PadButton.LeftBumper, false, false),
            new PadBind(PadButton.South, false, false),
            new PadBind(PadButton.Up, false, false),
            new PadBind(PadButton.East, true, false),
            new PadBind(PadButton.West, true, false),
            new PadBind(PadButton.North, true, false),
            PadBind.None,
            new PadBind(PadButton.LeftStick, false, false),
            PadBind.None,
            new PadBind(PadButton.Select, false, true),
            new PadBind(PadButton.Right, true, false),
            PadBind.None,
            PadBind.None,
            PadBind.None
        };

        /// <summary>
        /// Keys pairs All[i] with Defaults[i] but reads by (int)control. Control values must
        /// therefore run from 0 with no gaps, and Defaults must have one key per value in that
        /// order.
        /// </summary>
        public static readonly Control[] All = (Control[])System.Enum.GetValues(typeof(Control));

        /// <summary>
        /// Where the cycle key may move to, first free one wins, see ::Upgrade::
        /// </summary>
        static readonly KeyCode[] CycleSpares =
        {
            KeyCode.F, KeyCode.V, KeyCode.T, KeyCode.K, KeyCode.N, KeyCode.J
        };
    }
}
