/*
 * Records short gameplay clips of the local player and uploads them. PlayLogRunner calls Frame
 * every unpaused frame. Frame opens a piece and logs control press and release edges every frame.
 * Every Step seconds it also appends a row of input plus one entry per nearby character, switching
 * from a play piece to a fight piece when combat is near. End closes the piece, drops it if short
 * or empty, or else writes it as gzipped JSON into the PlayLog folder and trims old files. SendAll
 * posts saved files oldest first and deletes each one the server accepts or answers with 400 or
 * 413.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Reports
{
    using Environment = System.Environment;
    public static class PlayLog
    {
        public const int Format = 3;
        /// <summary>
        /// PlayerPrefs key for On, where 1 means on; Begin reads a missing key as on.
        /// </summary>
        public const string Pref = "Setting.SharePlay";

        /// <summary>
        /// Seconds between rows, so fight pieces sample twice as often as play pieces.
        /// </summary>
        const float FightStep = 0.1f;
        const float PlayStep = 0.2f;

        /// <summary>
        /// Radius in world units within which Look gathers other characters, compared as a squared
        /// distance.
        /// </summary>
        const float Near = 9f;

        /// <summary>
        /// Radius within which a nearby character can make a row hot in IsHot.
        /// </summary>
        const float Hot = 5f;

        /// <summary>
        /// A fight piece ends once this many seconds pass without a hot row.
        /// </summary>
        const float Cools = 6f;

        /// <summary>
        /// Longest a fight or play piece may run before Frame ends it.
        /// </summary>
        const float FightLongest = 300f;
        const float PlayLongest = 120f;

        /// <summary>
        /// How many of the nearest characters Look keeps per row in fight and play pieces.
        /// </summary>
        const int FightOthers = 4;
        const int PlayOthers = 2;

        static string _folder;
        /// <summary>
        /// Set by Begin; End asks it to send soon after a fight is saved.
        /// </summary>
        static PlayLogRunner _runner;
        static bool _on = true;
        /// <summary>
        /// The recording in progress, or null between pieces; Frame opens one when needed.
        /// </summary>
        static Piece _piece;
        /// <summary>
        /// Bitmask of controls held at the last Presses call, with bit i for AllControls[i]. It
        /// outlives pieces so that Open can seed a new piece with what is still held.
        /// </summary>
        static ulong _held;

        /// <summary>
        /// Column names written to each file: Input names the values after the time in a row, and
        /// Flags names the bits of the flags value from bit 0 upward.
        /// </summary>
        public static readonly string[] Input = { "moveX", "moveY", "mouseX", "mouseY", "lookX", "lookY", "pad", "flags" };
        public static readonly string[] Flags = { "sprint", "crouch", "combatMode", "mounted", "controlsBlocked" };

        /// <summary>
        /// Names of a body entry's values, in order. Write and the index switch in Fallen must keep
        /// this exact order and its count of 28.
        /// </summary>
        public static readonly string[] Fields = { "body", "x", "y", "vx", "vy", "fx", "fy", "ax", "ay",
            "hp", "breath", "guard", "stance", "roll", "weapon", "windup", "swing", "strike",
            "lane", "side", "blow", "feint", "blocked", "struck", "gx", "gy", "tx", "ty" };

        /// <summary>
        /// An index in this array is the bit index used for presses; only the first 64 fit the
        /// mask.
        /// </summary>
        static readonly Core.Control[] AllControls = Core.Controls.All;
        /// <summary>
        /// Scratch list that Look refills each row with the qualifying characters, nearest first.
        /// </summary>
        static readonly List<Player.Character> Around = new List<Player.Character>();
        static readonly Dictionary<Player.Character, (Player.ProceduralWeapon w, float at)> Weapons =
            new Dictionary<Player.Character, (Player.ProceduralWeapon, float)>();

        public static bool On
        {
            get => _on;
            // Saves the setting at once. Turning it off makes the next Frame call end the current
            // piece and makes SendAll stop before its next file.
            set
            {
                _on = value;
                PlayerPrefs.SetInt(Pref, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        static string Folder
        {
            // Builds the path and creates the folder on first use, then caches the path;
            // CreateDirectory does nothing if the folder already exists.
            get
            {
                if (_folder != null) return _folder;
                _folder = Path.Combine(Application.persistentDataPath, "PlayLog");
                Directory.CreateDirectory(_folder);
                return _folder;
            }
        }

        /// <summary>
        /// Runs at subsystem registration, before Begin, so play mode entered without a domain
        /// reload does not inherit the runner, piece, held mask or cached weapons of the previous
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _runner = null; _piece = null; _held = 0;
            Weapons.Clear();
        }

        /// <summary>
        /// After the first scene loads, adds PlayLogRunner to a hidden object that survives scene
        /// loads, unless the game was started with -record or runs headless.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-record") >= 0 || Core.Headless.Active) return;
            _on = PlayerPrefs.GetInt(Pref, 1) == 1;

            var go = new GameObject("PlayLog");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _runner = go.AddComponent<PlayLogRunner>();
        }

        /// <summary>
        /// Looks up a character's wielded weapon at most once per 0.5 s of game time and returns
        /// the cached value, which may be null, until it expires. End clears the cache when a fight
        /// piece ends.
        /// </summary>
        static Player.ProceduralWeapon WeaponOf(Player.Character c)
        {
            float now = Time.time;
            if (Weapons.TryGetValue(c, out var hit) && now < hit.at) return hit.w;

            var w = Player.ProceduralWeapon.Wielded(c);
            Weapons[c] = (w, now + 0.5f);
            return w;
        }

        /// <summary>
        /// Order matters here. Presses are caught every frame, but rows only when NextRow is due.
        /// Look runs before IsHot because IsHot scans Around. It runs again after the switch to a
        /// fight piece, because the cap and the piece's known bodies have changed.
        /// </summary>
        internal static void Frame()
        {
            Player.PlayerMovement me = Player.PlayerMovement.Local;
            // Unless recording is on and this client owns a local player, any open piece is
            // closed, and saved if it qualifies.
            if (!_on || me == null || !Player.PlayerMovement.Mine(me)) { End(); return; }

            float now = Time.time;
            if (_piece == null) Open(now, false);
            Presses(now);
            if (now < _piece.NextRow) return;
            // Scheduling from now rather than from the old NextRow means a slow frame delays later
            // rows instead of bunching them.
            _piece.NextRow = now + _piece.Step;
            Look(me);
            if (IsHot(me))
            {
                if (!_piece.Fight)
                {
                    // A hot row in a play piece closes that piece and opens a fight piece, so the
                    // fight gets its own start time and seeded presses.
                    End();
                    Open(now, true);
                    Look(me);
                }
                _piece.LastHot = now;
            }
            Row(me, now);

            // This happens once per piece. It pulls LastHot back so that, unless a later row is
            // hot again, the more-than-6-s cool test passes about 1.5 s after death. For example,
            // a death at t = 40 gives LastHot ≤ 35.5.
            if (_piece.Fight && !me.IsAlive && !_piece.MeDied)
            {
                _piece.MeDied = true;
                _piece.LastHot = Mathf.Min(_piece.LastHot, now - Cools + 1.5f);
            }
            // Fight pieces end after 6 s without a hot row or 300 s in all, and play pieces after
            // 120 s; the next Frame then opens a new play piece.
            if (_piece.Fight
                ? now - _piece.LastHot > Cools || now - _piece.Start > FightLongest
                : now - _piece.Start > PlayLongest)
                End();
        }

        /// <summary>
        /// Compares the held mask with the previous one; each set bit of the XOR is a press or a
        /// release. Each is written as [seconds since start to 3 decimals, control index, 1 if now
        /// held else 0]. For example, previous 0b001 and now 0b101 give edge 0b100 and one entry
        /// [t,2,1].
        /// </summary>
        private static void Presses(float now)
        {
            ulong held = 0;
            for (int i = 0; i < AllControls.Length && i < 64; i++)
                if (Core.Controls.Held(AllControls[i])) held |= 1UL << i;
            ulong edge = held ^ _held;
            _held = held;
            if (edge == 0) return;

            var sb = _piece.Presses;
            for (int i = 0; i < 64; i++)
            {
                if ((edge & (1UL << i)) == 0) continue;
                sb.Append(_piece.PressCount == 0 ? "[" : ",[");
                sb.Append(Math.Round(now - _piece.Start, 3).ToString(CultureInfo.InvariantCulture));
                sb.Append(',').Append(i).Append(',').Append((held & (1UL << i)) != 0 ? 1 : 0).Append(']');
                _piece.PressCount++;
            }
        }

        /// <summary>
        /// Fills Around with characters within Near of the local player that are other players or
        /// have an NpcBrain, sorted by distance and cut to the piece's cap. Dead characters stay in
        /// only if the piece already knows them, so their last state can still be written.
        /// </summary>
        static void Look(Player.PlayerMovement me)
        {
            var at = (Vector2)me.transform.position;
            Around.Clear();
            foreach (var c in Player.Character.All)
            {
                if (c == null || c == me) continue;
                if (!c.IsAlive && !_piece.Of.ContainsKey(c)) continue;
                if (((Vector2)c.transform.position - at).sqrMagnitude > Near * Near) continue;
                if (c is not Player.PlayerMovement && c.GetComponent<Player.NpcBrain>() == null) continue;
                Around.Add(c);
            }

            Around.Sort((a, b) =>
            {
                var da = ((Vector2)a.transform.position - at).sqrMagnitude;
                var db = ((Vector2)b.transform.position - at).sqrMagnitude;
                return da.CompareTo(db);
            });
            int cap = _piece.Fight ? FightOthers : PlayOthers;
            if (Around.Count > cap) Around.RemoveRange(cap, Around.Count - cap);
        }

        static bool IsHot(Player.PlayerMovement me)
        {
            const float aheadOf = 1f;
            // The row is hot if the local player is busy or was struck within the last second.
            if (Busy(me) || me.Health != null && Time.time - me.Health.LastStruckAt < aheadOf)
                return true;
            var at = (Vector2)me.transform.position;
            foreach (var c in Around)
            {
                // Otherwise it is hot if any living character in Around within Hot is busy or has
                // a brain that targets the local player.
                if (!c.IsAlive || ((Vector2)c.transform.position - at).sqrMagnitude > Hot * Hot) continue;
                if (Busy(c)) return true;
                var n = c.GetComponent<Player.NpcBrain>();
                if (n != null && n.Target == me) return true;
            }

            return false;
        }

        /// <summary>
        /// Busy means rolling, guarding, attacking, or holding a committed melee swing.
        /// </summary>
        static bool Busy(Player.Character c)
        {
            if (c.IsRolling || c.IsGuarding) return true;
            var w = WeaponOf(c);
            if (w == null) return false;
            if (w.IsAttacking) return true;
            return w is Player.MeleeWeapon m && m.Committed;
        }

        // ------------------------------------------------------------------
        // Pieces

        static void Open(float now, bool fight)
        {
            // A new piece has a row due at once. Scene, mode and rules are captured now, with
            // rules recorded only online and an empty string standing for none.
            _piece = new Piece
            {
                Fight = fight, Start = now, LastHot = now, NextRow = now,
                Scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                Mode = Modes.GameModes.Current?.Info?.Id ?? "",
                Rules = Net.Authority.Online ? Modes.Brawl.ArenaRules.Current?.Id ?? "" : ""
            };

            // Seeds every control still held as a press at time 0, so the press list starts from
            // the real held state.
            for (int i = 0; i < 64; i++)
                if (((_held >> i) & 1UL) != 0)
                {
                    _piece.Presses.Append(_piece.PressCount == 0 ? "[0," : ",[0,").Append(i).Append(",1]");
                    _piece.PressCount++;
                }
        }

        /// <summary>
        /// Returns the piece's record for a character, or creates it on first sight with the next
        /// Id, which is its index in Bodies. Kind is me, player or npc. Tuning and skill come from
        /// the NpcBrain, or are empty and -1 without one.
        /// </summary>
        private static Body BodyOf(Player.Character c, bool me)
        {
            if (_piece.Of.TryGetValue(c, out var known)) return known;

            var n = me ? null : c.GetComponent<Player.NpcBrain>();
            var b = new Body
            {
                Id = _piece.Bodies.Count, Who = c,
                Kind = me ? "me" : c is Player.PlayerMovement ? "player" : "npc",
                Faction = c.faction.ToString(),
                Tuning = n != null && n.tuning != null ? n.tuning.name : "",
                Skill = n != null ? n.skill : -1f
            };
            _piece.Bodies.Add(b);
            _piece.Of[c] = b;
            return b;
        }

        /// <summary>
        /// Health as a value from 0 to 1; a missing health component or a non-positive maximum
        /// reads as full.
        /// </summary>
        static float Fraction(Player.Character c)
        {
            if (c.Health == null || c.Health.MaxHealth <= 0f) return 1f;
            return Mathf.Clamp01(c.Health.Health / c.Health.MaxHealth);
        }

        /// <summary>
        /// Maps a weapon to its index in the piece's name list and adds the name on first use.
        /// "(Clone)" is stripped, so "Sword(Clone)" and "Sword" share one index. No weapon gives
        /// -1.
        /// </summary>
        static int WeaponIndex(Player.ProceduralWeapon w)
        {
            if (w == null) return -1;
            string name = w.name.Replace("(Clone)", "").Trim();
            int i = _piece.WeaponNames.IndexOf(name);
            if (i < 0) { i = _piece.WeaponNames.Count; _piece.WeaponNames.Add(name); }
            return i;
        }

        /// <summary>
        /// Appends one row: the time since start to 2 decimals, the six Input floats, the pad flag
        /// and the flags bitmask. Then comes one entry for the local player, one per character in
        /// Around, and one placeholder per body that has just dropped out.
        /// </summary>
        private static void Row(Player.PlayerMovement me, float now)
        {
            var rows = _piece.Rows;
            rows.Append(_piece.RowCount == 0 ? "[" : ",[");
            rows.Append(Math.Round(now - _piece.Start, 2).ToString(CultureInfo.InvariantCulture));

            Vector2 move = Core.Controls.Move();
            // Cursor as a fraction of the screen size; Max(1, …) avoids a division by zero.
            var cursor = new Vector2(UnityEngine.Input.mousePosition.x / Mathf.Max(1, Screen.width),
                UnityEngine.Input.mousePosition.y / Mathf.Max(1, Screen.height));
            Vector2 look = Core.Pad.Look;
            // Bit order matches Flags: sprint 1, crouch 2, combatMode 4, mounted 8,
            // controlsBlocked 16.
            int flags = (me.IsSprinting ? 1 : 0) | (me.IsCrouching ? 2 : 0)
                | (me.InCombatMode ? 4 : 0) | (me.Mounted ? 8 : 0) | (Core.Controls.Blocked ? 16 : 0);
            Num(rows, move.x); Num(rows, move.y); Num(rows, cursor.x); Num(rows, cursor.y);
            Num(rows, look.x); Num(rows, look.y);
            rows.Append(',').Append(UI.Pixel.MenuInput.Pad ? 1 : 0);
            rows.Append(',').Append(flags);

            var origin = (Vector2)me.transform.position;
            // The local player is written with a zero origin, so its x and y are world
            // coordinates, and the other characters are relative to it.
            Write(rows, BodyOf(me, true), Vector2.zero, now);
            foreach (var c in Around) Write(rows, BodyOf(c, false), origin, now);

            // A body that is missing, dead or inactive, not yet marked dead and not written this
            // row gets one Fallen entry, which marks it dead so the entry is written only once.
            foreach (var b in _piece.Bodies)
            {
                if (b.Kind == "me" || b.Died || b.Who != null && b.Who.IsAlive && b.Who.isActiveAndEnabled) continue;
                if (!Around.Contains(b.Who)) Fallen(rows, b, origin);
            }
            rows.Append(']');
            _piece.RowCount++;
        }

        /// <summary>
        /// A windup value is reported while not attacking and either winding up or, for
        /// network-played weapons and non-player characters, while Windup exceeds 0.05.
        /// </summary>
        static bool Drawing(Player.MeleeWeapon m, Player.Character c) =>
            !m.IsAttacking && (m.IsWindingUp || (m.NetworkPlayback || c is not Player.PlayerMovement) && m.Windup > 0.05f);

        /// <summary>
        /// Writes one body entry in Fields order and updates the body's last position, dead flag
        /// and lowest health. Position is relative to origin and velocity is absolute. Aim, weapon
        /// position and blade tip are relative to the character itself.
        /// </summary>
        private static void Write(StringBuilder s, Body b, Vector2 origin, float now)
        {
            var c = b.Who;
            b.LastAt = c.transform.position;
            Vector2 at = (Vector2)c.transform.position - origin;
            Vector2 vel = c.rb != null ? c.rb.linearVelocity : Vector2.zero;
            Vector2 facing = c.FacingVector;
            Vector2 aim = c.AimPoint - (Vector2)c.transform.position;
            float frac = Fraction(c);
            if (!c.IsAlive) b.Died = true;
            b.Lowest = Mathf.Min(b.Lowest, frac);

            var w = WeaponOf(c);
            var melee = w as Player.MeleeWeapon;
            int blow = w != null ? w.AttackId : 0;

            // An attack is counted when its AttackId differs from the last one counted for this
            // body, so a swing that spans many rows counts once. End marks a piece as a fight only
            // when Blows > 0.
            if (w != null && w.IsAttacking && blow != b.LastBlow)
            {
                b.LastBlow = blow;
                _piece.Blows++;           // each strike counted once
            }

            // Feint is 1 only on the row where FeintedAt first moves past the value last seen.
            bool feint = melee != null && melee.FeintedAt > b.LastFeint;
            if (feint) b.LastFeint = melee.FeintedAt;

            s.Append(",[");
            s.Append(b.Id);
            Num(s, at.x); Num(s, at.y);
            Num(s, vel.x); Num(s, vel.y);
            Num(s, facing.x); Num(s, facing.y);
            Num(s, aim.x); Num(s, aim.y);
            Num(s, frac);
            Num(s, c.Stamina != null ? c.Stamina.Fraction : 1f);
            // Guard is 2 when parrying, 1 when guarding and 0 otherwise.
            s.Append(',').Append(c.IsParrying ? 2 : c.IsGuarding ? 1 : 0);
            s.Append(',').Append(c.Stance);
            s.Append(',').Append(c.IsRolling ? 1 : 0);

            s.Append(',').Append(WeaponIndex(w));
            Num(s, melee != null && Drawing(melee, c) ? melee.Windup : 0f);
            s.Append(',').Append(w != null && w.IsAttacking ? 1 : 0);
            s.Append(',').Append(melee != null ? (int)melee.Current : -1);
            s.Append(',').Append(melee != null ? melee.NetLane : -1);
            s.Append(',').Append(w != null ? w.Side : 0);

            s.Append(',').Append(blow);
            s.Append(',').Append(feint ? 1 : 0);
            // Seconds since the last block or strike, capped at 9.9; 9.9 is also written when
            // there is no health component.
            Num(s, Mathf.Min(9.9f, now - c.LastBlockTime));
            Num(s, c.Health != null ? Mathf.Min(9.9f, now - c.Health.LastStruckAt) : 9.9f);

            var gotIn = w != null ? (Vector2)w.transform.position - (Vector2)c.transform.position : Vector2.zero;
            var tipAt = w != null ? w.BladeTip - (Vector2)c.transform.position : Vector2.zero;
            Num(s, gotIn.x); Num(s, gotIn.y);
            Num(s, tipAt.x); Num(s, tipAt.y);

            s.Append(']');
        }

        /// <summary>
        /// Writes a placeholder for a body that has left: its last known position, then the values
        /// Write uses for "none". These are -1 for weapon, strike and lane, 9.9 for blocked and
        /// struck, and 0 elsewhere, so every entry stays 28 values long.
        /// </summary>
        static void Fallen(StringBuilder s, Body b, Vector2 origin)
        {
            b.Died = true;
            b.Lowest = 0f;
            Vector2 at = b.LastAt - origin;
            s.Append(",[").Append(b.Id);
            Num(s, at.x); Num(s, at.y);
            for (int k = 3; k < Fields.Length; k++)
            {
                s.Append(k switch { 14 or 17 or 18 => ",-1", 22 or 23 => ",9.9", _ => ",0" });
            }
            s.Append(']');
        }

        /// <summary>
        /// Non-finite values become 0. Rounding to 2 decimals in the invariant culture keeps a dot
        /// separator, so the JSON stays valid; for example, 1.2345 becomes "1.23".
        /// </summary>
        static void Num(StringBuilder s, float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            s.Append(',').Append(Math.Round(v, 2).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Clears _piece before anything else, so the piece is closed even if saving throws. With
        /// now set, the file is written on the calling thread.
        /// </summary>
        internal static void End(bool now = false)
        {
            var piece = _piece;
            _piece = null;
            if (piece == null) return;
            if (piece.Fight) Weapons.Clear();
            // A piece is saved as a fight only if at least one blow was seen.
            bool fight = piece.Fight && piece.Blows > 0;
            // Drops pieces with fewer than 10 rows (1 s of fight or 2 s of play), and non-fight
            // pieces with no presses.
            if (piece.RowCount < 10 || !fight && piece.PressCount == 0) return;

            // The header carries column names for controls, input, flags, fields and weapons, so
            // the rows can be read from the file alone.
            var file = new StringBuilder(piece.Rows.Length + piece.Presses.Length + 4096);
            file.Append("{\"format\":").Append(Format);
            file.Append(",\"fight\":").Append(fight ? "true" : "false");
            Str(file, "install", GameReports.Install);
            Str(file, "version", Application.version);
            Str(file, "build", GameReports.BuildKind);
            Str(file, "platform", Application.platform.ToString());
            Str(file, "scene", piece.Scene);
            Str(file, "mode", piece.Mode);
            Str(file, "rules", piece.Rules);
            file.Append(",\"online\":").Append(Net.Authority.Online ? "true" : "false");
            file.Append(",\"at\":").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            file.Append(",\"step\":").Append(piece.Step.ToString(CultureInfo.InvariantCulture));
            // Seconds is rows times step; for example, 37 rows at 0.2 give 7.4.
            file.Append(",\"seconds\":").Append(Math.Round(piece.RowCount * piece.Step, 1).ToString(CultureInfo.InvariantCulture));
            file.Append(",\"blows\":").Append(piece.Blows);
            file.Append(",\"died\":").Append(piece.MeDied ? "true" : "false");
            file.Append(",\"controls\":[").Append(string.Join(",", AllControls.Select(c => Quote(c.ToString())))).Append(']');
            file.Append(",\"input\":[").Append(string.Join(",", Input.Select(Quote))).Append(']');
            file.Append(",\"flags\":[").Append(string.Join(",", Flags.Select(Quote))).Append(']');
            file.Append(",\"fields\":[").Append(string.Join(",", Fields.Select(Quote))).Append(']');
            file.Append(",\"weapons\":[").Append(string.Join(",", piece.WeaponNames.Select(Quote))).Append(']');
            file.Append(",\"bodies\":[");
            for (int i = 0; i < piece.Bodies.Count; i++)
            {
                var b = piece.Bodies[i];
                file.Append(i == 0 ? "{" : ",{").Append("\"id\":").Append(b.Id);
                Str(file, "kind", b.Kind);
                Str(file, "faction", b.Faction);
                Str(file, "tuning", b.Tuning);
                file.Append(",\"skill\":").Append(Math.Round(b.Skill, 2).ToString(CultureInfo.InvariantCulture));
                file.Append(",\"lowest\":").Append(Math.Round(b.Lowest, 2).ToString(CultureInfo.InvariantCulture));
                file.Append(",\"died\":").Append(b.Died ? "true" : "false").Append('}');
            }

            file.Append("],\"presses\":[").Append(piece.Presses).Append(']');
            file.Append(",\"rows\":[").Append(piece.Rows).Append("]}");

            string text = file.ToString();
            // The name starts with a UTC timestamp to the millisecond, so name order is time order
            // for Trim and SendAll. Six GUID hex digits keep apart names made in the same
            // millisecond.
            string path = Path.Combine(Folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json.gz");
            // At the game's close there is nothing left to do with a thread.
            if (now) Write(path, text); else Task.Run(() => Write(path, text));
            // A saved fight pulls the next upload forward to about 5 s from now.
            if (fight) _runner?.SendSoon();
        }

        /// <summary>
        /// Compresses into a .tmp file and renames it afterward, so a half-written file never
        /// matches the *.json.gz pattern that Trim, SendAll and Forget use. Any failure logs a
        /// warning and the piece is lost.
        /// </summary>
        static void Write(string path, string text)
        {
            try
            {
                using (var stream = File.Create(path + ".tmp"))
                using (var gz = new GZipStream(stream, CompressionLevel.Optimal))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                    gz.Write(bytes, 0, bytes.Length);
                }
                File.Move(path + ".tmp", path);
                Trim();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PlayLog] couldn't keep the piece: " + e.Message);
            }
        }

        /// <summary>
        /// Sorts newest first by name and keeps a running total over all files. The 201st file and
        /// beyond, and every file once the total passes 40 MiB (40 &lt;&lt; 20 bytes), are deleted;
        /// if the first 150 files already pass 40 MiB, every file from there on goes.
        /// </summary>
        static void Trim()
        {
            var files = new DirectoryInfo(Folder).GetFiles("*.json.gz").OrderByDescending(x => x.Name).ToArray();
            long size = 0;
            for (int i = 0; i < files.Length; i++)
            {
                size += files[i].Length;
                if (i >= 200 || size > 40 << 20) files[i].Delete();
            }
        }

        static string Quote(string v) => "\"" + (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        static void Str(StringBuilder s, string key, string v) => s.Append(",\"").Append(key).Append("\":").Append(Quote(v));

        /// <summary>
        /// Coroutine that posts saved files to the report endpoint one at a time, oldest first. A
        /// file that can't be read is skipped and kept.
        /// </summary>
        internal static IEnumerator SendAll()
        {
            string[] files;
            try { files = Directory.GetFiles(Folder, "*.json.gz").OrderBy(x => x).ToArray(); }
            catch { yield break; }

            foreach (var path in files)
            {
                // Turning recording off stops uploading between files.
                if (!_on) break;
                byte[] body;
                try { body = File.ReadAllBytes(path); }
                catch { continue; }

                using var req = new UnityEngine.Networking.UnityWebRequest(
                    GameReports.Url + "/api/playlog", "POST", new UnityEngine.Networking.DownloadHandlerBuffer(),
                    new UnityEngine.Networking.UploadHandlerRaw(body));
                req.SetRequestHeader("Content-Type", "application/gzip");
                if (!string.IsNullOrEmpty(GameReports.Key))
                    req.SetRequestHeader("Authorization", "Bearer " + GameReports.Key);
                req.timeout = 60;
                yield return req.SendWebRequest();

                long code = req.responseCode;
                // Success deletes the file, and so do 400 and 413, so a file the server refuses is
                // not sent again. Any other result stops the loop and keeps this file and later
                // ones for the next call.
                if (req.result == UnityEngine.Networking.UnityWebRequest.Result.Success || code == 400 || code == 413)
                {
                    try { File.Delete(path); } catch { }
                }
                else break;  // queued still; the rest is another try
            }
        }

        /// Whatever was in progress, and every piece, sent or not
        public static void Forget()
        {
            // Drops the open piece unsaved, then deletes every saved file; errors are ignored.
            _piece = null;
            try { foreach (var p in Directory.GetFiles(Folder, "*.json.gz")) File.Delete(p); }
            catch { }
        }

        /// <summary>
        /// One character seen in a piece. Who may be gone later, so LastAt keeps the last written
        /// position for Fallen.
        /// </summary>
        private sealed class Body
        {
            public int Id;
            public Player.Character Who;
            public string Kind;
            public string Faction;
            public string Tuning;
            public Vector2 LastAt;
            public bool Died;
            public float Skill = -1f;
            public float Lowest = 1f;
            /// <summary>
            /// Sentinel values, so the first attack id or feint time seen counts as new.
            /// </summary>
            public int LastBlow = int.MinValue;
            public float LastFeint = float.NegativeInfinity;
        }

        /// <summary>
        /// One recording: counters, metadata, and the row and press JSON built up until End.
        /// </summary>
        private sealed class Piece
        {
            public bool Fight;
            public float Start;
            public float LastHot;
            public float NextRow;
            public string Scene;
            public string Mode;
            public string Rules;
            public int RowCount;
            public int PressCount;
            public int Blows;
            public bool MeDied;

            public float Step => Fight ? FightStep : PlayStep;

            public readonly List<Body> Bodies = new List<Body>();
            /// <summary>
            /// Of finds a character's Body, and Bodies keeps them in Id order for the file.
            /// </summary>
            public readonly Dictionary<Player.Character, Body> Of = new Dictionary<Player.Character, Body>();
            public readonly List<string> WeaponNames = new List<string>();
            public readonly StringBuilder Rows = new StringBuilder(65536);
            public readonly StringBuilder Presses = new StringBuilder(4096);
        }
    }

    /// <summary>
    /// Runs PlayLog: records on each unpaused frame and uploads on a timer.
    /// </summary>
    public class PlayLogRunner : MonoBehaviour
    {
        bool _sending;
        /// <summary>
        /// The first upload comes no earlier than 30 s of unscaled time, and later ones every 300
        /// s.
        /// </summary>
        float _nextSend = 30f;

        /// <summary>
        /// Only brings the next upload closer, never later.
        /// </summary>
        internal void SendSoon() => _nextSend = Mathf.Min(_nextSend, Time.unscaledTime + 5f);

        void Update()
        {
            // Paused time freezes both this counter and the scene being played, so a paused fight is not recorded as standing still.
            if (Time.timeScale > 0f)
            {
                // An exception ends the current piece, which End may still save, so the next Frame
                // starts a new one.
                try { PlayLog.Frame(); }
                catch (Exception e)
                {
                    Debug.LogWarning("[PlayLog] " + e.Message);
                    PlayLog.End();
                }
            }

            float now = Time.unscaledTime;
            if (now < _nextSend || _sending) return;
            _nextSend = now + 300f;
            StartCoroutine(Send());
        }

        /// <summary>
        /// Saves the open piece on the main thread before the game closes.
        /// </summary>
        void OnApplicationQuit() => PlayLog.End(true);

        IEnumerator Send()
        {
            _sending = true;
            yield return PlayLog.SendAll();
            _sending = false;
        }
    }
}
