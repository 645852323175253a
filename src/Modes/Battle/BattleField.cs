using System;
using System.Collections;
using System.Collections.Generic;
using static Core.Enums;
using Net.Bodies;
using Player;
using Saving;
using Testing;
using UnityEngine;

namespace Modes.Battle
{
    /// <summary>A set-piece fight: two sides raised from the roster, formed up facing each other
    /// and left to fight until one of them is gone.</summary>
    public sealed class BattleField : MonoBehaviour
    {
        /// <summary>The running field, while one is.</summary>
        public static BattleField Instance { get; private set; }

        /// <summary>The units of the loaded roster, or none.</summary>
        public static BattleRoster.Unit[] Units =>
            BattleRoster.Loaded != null ? BattleRoster.Loaded.units
                                        : new BattleRoster.Unit[0];

        public const int MostOfAKind = 60;

        public enum Phase { Setup, Spawning, Fighting, Over }

        public enum Preset { Realistic, Random, Even, Green, Veteran, Custom }
        /// <summary>
        /// Indexed by Preset, so it must keep the enum's order.
        /// </summary>
        public static readonly string[] PresetNames =
            { "Realistic", "Random", "Even", "Green", "Veteran", "Custom" };

        /// <summary>
        /// Speed is an index into Speeds, and SpeedNames must stay the same length and order.
        /// </summary>
        public static readonly float[] Speeds = { 0.25f, 0.5f, 1f, 2f, 3f };
        public static readonly string[] SpeedNames = { "x0.25", "x0.5", "x1", "x2", "x3" };

        /// <summary>
        /// Units with these ids skirmish whatever their kit carries.
        /// </summary>
        static readonly HashSet<string> Skirmishers = new() { "brigand" };

        // ---- the sides -----------------------------------------------------------------------

        [Serializable]
        public sealed class Host
        {
            /// <summary>Men of each unit id.</summary>
            public int[] counts = new int[0];
            /// <summary>The arms of one flag's men: a paint name, "" for the team's own
            /// colours.</summary>
            public string arms = "";
            /// <summary>The eight traits of each unit id.</summary>
            public BattleRoster.Traits[] traits = new BattleRoster.Traits[0];
            public Preset preset;
            public int focus;

            public int Total
            {
                get { int t = 0; foreach (int c in counts) t += c; return t; }
            }
        }

        [Serializable]
        sealed class Kept
        {
            public Host left;
            public Host right;
            /// <summary>
            /// Index 2 picks 1f from Speeds.
            /// </summary>
            public int speed = 2;               // x1 to start
        }

        const string PrefKey = "battle.setup";
        /// <summary>
        /// Static, so every field shares one setup, and it is read from prefs only once.
        /// </summary>
        static Kept _kept;

        public Host Left => _kept.left;
        public Host Right => _kept.right;
        /// <summary>
        /// Any side other than 0 is the right.
        /// </summary>
        public Host Of(int side) => side == 0 ? _kept.left : _kept.right;

        public int Speed
        {
            get => _kept.speed;
            set
            {
                // An index outside Speeds is clamped to the nearest end, and each change is saved
                // at once.
                _kept.speed = Mathf.Clamp(value, 0, Speeds.Length - 1);
                Save();
            }
        }

        static void Load()
        {
            if (_kept == null)
            {
                try
                {
                    string raw = PlayerPrefs.GetString(PrefKey, "");
                    // An empty pref means nothing was kept, and the defaults below are built
                    // instead. Unreadable JSON is logged and handled the same way.
                    _kept = string.IsNullOrEmpty(raw) ? null : JsonUtility.FromJson<Kept>(raw);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Battle] the kept setup did not read: {e.Message}");
                    _kept = null;
                }
            }

            if (_kept == null)
            {
                _kept = new Kept
                {
                    left = new Host { arms = "Hungary" },
                    right = new Host { arms = "Celje" },
                };
                // Fit sizes counts to the roster before Set writes into them. Set does nothing for
                // an id the roster lacks.
                Fit(_kept.left);
                Fit(_kept.right);
                Set(_kept.left, "shieldman", 6);
                Set(_kept.left, "watchman", 6);
                Set(_kept.left, "marksman", 3);
                Set(_kept.right, "brigand", 12);
                Set(_kept.right, "mercenary", 3);
                Save();
                return;
            }

            // A kept setup missing a side gets an empty one rather than failing later.
            if (_kept.left == null) _kept.left = new Host();
            if (_kept.right == null) _kept.right = new Host();
            Fit(_kept.left);
            Fit(_kept.right);
        }

        /// <summary>Makes the kept setup cover every man currently in the book.</summary>
        static void Fit(Host host)
        {
            BattleRoster.Unit[] units = Units;
            // This is checked before counts are resized. Counts survive a roster change by
            // position, not by id, and new slots start at 0. Traits are rebuilt whenever the
            // roster size changes.
            bool grew = host.traits == null || host.traits.Length != units.Length;
            if (host.counts == null || host.counts.Length != units.Length)
                Array.Resize(ref host.counts, units.Length);                // new things start at 0
            if (grew)
            {
                host.traits = new BattleRoster.Traits[units.Length];        // new ones get their kit's own
                // A Custom or Random side whose traits were rebuilt becomes Realistic, because
                // Apply records the preset it is given.
                Apply(host, host.preset == Preset.Custom || host.preset == Preset.Random
                    ? Preset.Realistic : host.preset);
            }
            // An empty roster leaves focus at 0.
            host.focus = Mathf.Clamp(host.focus, 0, Mathf.Max(0, units.Length - 1));
        }

        static void Set(Host host, string id, int count)
        {
            BattleRoster.Unit[] units = Units;
            // Every unit carrying the id gets the count, not just the first.
            for (int u = 0; u < units.Length; u++)
                if (units[u] != null && units[u].id == id) host.counts[u] = count;
        }

        public static void Save()
        {
            if (_kept == null) return;
            try { PlayerPrefs.SetString(PrefKey, JsonUtility.ToJson(_kept)); }
            catch (Exception e) { Debug.LogWarning($"[Battle] the setup was not kept: {e.Message}"); }
        }

        /// <summary>Lays a man's eight traits where a side's preset puts them. Random draws fresh;
        /// Realistic is the unit's own kit; Custom is left as it is.</summary>
        public static void Apply(Host host, Preset preset)
        {
            BattleRoster.Unit[] units = Units;
            host.preset = preset;
            // This stops at the shorter of the roster and the traits, so a traits array that Fit
            // has not grown is never overrun.
            for (int u = 0; u < units.Length && u < host.traits.Length; u++)
            {
                BattleRoster.Traits defaults = units[u] != null ? units[u].traits : default;
                BattleRoster.Traits t = defaults;
                for (int i = 0; i < 8; i++)
                {
                    float v;
                    switch (preset)
                    {
                        case Preset.Random:     v = UnityEngine.Random.Range(0.05f, 0.95f); break;
                        case Preset.Even:       v = 0.5f; break;
                        // Green lowers the first four traits by 0.2, and Veteran raises them by
                        // 0.15 and the fifth by 0.1. Nothing clamps here: a default of 0.5 becomes
                        // 0.3 or 0.65, and a default of 0.1 under Green becomes -0.1.
                        case Preset.Green:      v = i <= 3 ? defaults[i] - 0.2f : defaults[i]; break;
                        case Preset.Veteran:    v = i <= 3 ? defaults[i] + 0.15f : i == 4 ? defaults[i] + 0.1f : defaults[i]; break;
                        // Custom writes each value back unchanged.
                        case Preset.Custom:     v = host.traits[u][i]; break;
                        default:                v = defaults[i]; break;
                    }
                    t[i] = v;
                }
                host.traits[u] = t;
            }
            Save();
        }

        // ---- the field -----------------------------------------------------------------------

        readonly List<Fighter> _fighters = new();
        /// <summary>
        /// Maps each band to its side, 0 or 1.
        /// </summary>
        readonly Dictionary<NpcBand, int> _bands = new();
        readonly List<GameObject> _gear = new();

        public Phase Now { get; private set; }
        public float Clock { get; private set; }
        public int Winner { get; private set; } = -1;

        public static BattleField Make()
        {
            var go = new GameObject("Battle Field");
            return go.AddComponent<BattleField>();
        }

        void Awake()
        {
            Instance = this;
            Load();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = null;

        /// <summary>Stands everyone up for the fighting.</summary>
        public void Begin()
        {
            Clear();
            StartCoroutine(Spawning());
        }

        public void Clear()
        {
            // This stops any spawning still under way, so it cannot keep adding to the lists
            // cleared below.
            StopAllCoroutines();
            foreach (Fighter f in _fighters)
                if (f.Brain != null) Destroy(f.Brain.gameObject);
            foreach (GameObject g in _gear)
                if (g != null) Destroy(g);
            // Weapons left lying about belong to no body any more, so they are cleared on their own.
            foreach (WeaponPickup p in FindObjectsByType<WeaponPickup>(FindObjectsInactive.Exclude))
                if (p != null) Destroy(p.gameObject);
            // ... and the arrows.
            foreach (Arrow a in FindObjectsByType<Arrow>(FindObjectsInactive.Exclude))
                if (a != null) Destroy(a.gameObject);
            CorpseBake.Clear();                 // the fallen
            NpcBand.DisbandAll();
            _bands.Clear();
            _fighters.Clear();
            _gear.Clear();
            Now = Phase.Setup;
            Clock = 0;
            Winner = -1;
        }

        IEnumerator Spawning()
        {
            Now = Phase.Spawning;
            GameObject prefab = PrefabTable.Get("body/NPC");
            if (prefab == null)
            {
                Debug.LogError("[Battle] no NPC prefab in the prefab table - nobody to send in");
                // With no prefab, the field drops back to Setup and nobody is sent in.
                Now = Phase.Setup;
                yield break;
            }

            // Everyone is laid out before anyone is sent in.
            var laid = new List<(int side, int unit, Vector2 at)>();
            // The left side is laid before the right, and all places are fixed before the frames
            // of spawning begin.
            Draw(0, laid);
            Draw(1, laid);

            int made = 0;
            foreach ((int side, int unit, Vector2 at) in laid)
            {
                Send(prefab, side, unit, at);
                // A yield comes after every sixth man. For example, 30 men are sent over five
                // frames.
                if (++made % PerFrame == 0) yield return null;  // a spread over frames, or one all at once
            }
            yield return new WaitForSeconds(0.5f);       // let them all be up and posed

            // What each was handed to start with is cleared along with the field.
            foreach (Fighter f in _fighters)
            {
                StartArmed armed = f.Brain != null ? f.Brain.GetComponent<StartArmed>() : null;
                // Starting gear is kept separately because Clear destroys it by itself.
                if (armed != null && armed.Given != null) _gear.Add(armed.Given.gameObject);
            }

            // Bands are formed only after the wait, so only men who are up and alive are banded
            // and then moved to their slots.
            FormBands();
            Now = Phase.Fighting;
            Clock = 0;
            // Zero lets the first Update in Fighting give orders straight away.
            _nextOrder = 0;
        }

        float _nextOrder;

        /// <summary>How many men are sent in before waiting a frame.</summary>
        const int PerFrame = 6;

        /// <summary>How often the command hands out orders, in seconds.</summary>
        const float OrderEvery = 0.75f;

        /// <summary>The gap between two blocks standing side by side in one row.</summary>
        const float BlockGap = 1.2f;

        /// <summary>The gap between one row of blocks and the next one back.</summary>
        const float LineGap = 1f;

        /// <summary>The widest a row may be before the next block starts a new row.</summary>
        const float MostLine = 30f;

        /// <summary>How far from the centre each side's first row stands.</summary>
        const float FrontGap = 7f;

        /// <summary>Hands each kind of unit on each side to a band of its own, and the plain line
        /// troops of a side to one line.</summary>
        void FormBands()
        {
            NpcBand.DisbandAll();
            _bands.Clear();
            BattleRoster.Unit[] units = Units;
            for (int side = 0; side < 2; side++)
            {
                var line = new List<NpcBrain>();
                for (int u = 0; u < units.Length; u++)
                {
                    var members = new List<NpcBrain>();
                    foreach (Fighter f in _fighters)
                        if (f.Side == side && f.Unit == u && f.Brain != null && f.Brain.IsAlive)
                            members.Add(f.Brain);
                    // Line units of a side are pooled into one line band. Every other unit gets a
                    // band of its own.
                    NpcBand.Shape shape = ShapeOf(units[u]);
                    if (shape == NpcBand.Shape.Line)
                    {
                        line.AddRange(members);
                    }
                    else
                    {
                        string id = units[u] != null ? units[u].id : "";
                        // A null unit is named by an empty id.
                        Form(side, (side == 0 ? "Left " : "Right ") + (units[u] != null ? units[u].name : id),
                            shape, members);
                    }
                }
                Form(side, side == 0 ? "Left line" : "Right line", NpcBand.Shape.Line, line);
            }
        }

        /// <summary>Makes a band of two or more men and stands each in his slot.</summary>
        void Form(int side, string name, NpcBand.Shape shape, List<NpcBrain> members)
        {
            // A lone man gets no band, so Order sends him after the nearest foe on his own.
            if (members.Count < 2) return;
            var band = new NpcBand(name, shape, members, side == 0 ? Vector2.right : Vector2.left);
            _bands[band] = side;
            foreach (NpcBrain m in members)
            {
                Vector2 slot = band.Slot(m);
                // Both the body and the transform are moved, so physics does not pull him back to
                // where he spawned.
                if (m.rb != null) m.rb.position = slot;
                m.transform.position = new Vector3(slot.x, slot.y, m.transform.position.z);
                m.SetHome(slot);
            }
        }

        /// <summary>Lays out where every man of a side stands: blocks by rank, side by side in rows,
        /// rows going back from the front.</summary>
        void Draw(int side, List<(int side, int unit, Vector2 at)> into)
        {
            Host host = Of(side);
            BattleRoster.Unit[] units = Units;
            var order = new List<int>();
            for (int u = 0; u < units.Length && u < host.counts.Length; u++)
                if (host.counts[u] > 0) order.Add(u);
            // Lower ranks come first and so stand at the front. Equal ranks keep roster order.
            order.Sort((a, b) => Rank(units, a) == Rank(units, b)
                ? a.CompareTo(b) : Rank(units, a).CompareTo(Rank(units, b)));

            // The left side stands on negative x and faces right, and the right side stands on
            // positive x.
            float facing = side == 0 ? -1f : 1f;
            float back = FrontGap;
            int next = 0;
            while (next < order.Count)
            {
                int first = next;
                float width = 0f;
                float depth = 0f;
                for (; next < order.Count; next++)
                {
                    Block(units[order[next]], host.counts[order[next]], out float w, out float d);
                    // The first block of a row is always taken, even when it is wider than
                    // MostLine. A loose block and a non-loose block never share a row. For
                    // example, three 10-wide blocks give 10 + 1.2 + 10 = 21.2, and adding the
                    // third would make 32.4, so it starts a new row.
                    if (next > first && (width + BlockGap + w > MostLine
                        || (ShapeOf(units[order[next]]) == NpcBand.Shape.Loose)
                           != (ShapeOf(units[order[first]]) == NpcBand.Shape.Loose)))
                        break;
                    width += (next > first ? BlockGap : 0f) + w;
                    depth = Mathf.Max(depth, d);
                }

                // Each row is centred across the middle of the field.
                float across = -width * 0.5f;
                for (int k = first; k < next; k++)
                {
                    int u = order[k];
                    int count = host.counts[u];
                    NpcBand.Shape shape = ShapeOf(units[u]);
                    int files = NpcBand.FilesFor(shape, count);
                    float spacing = NpcBand.SpacingOf(shape);
                    float rowDepth = NpcBand.DepthOf(shape);
                    Block(units[u], count, out float blockWidth, out _);
                    for (int n = 0; n < count; n++)
                    {
                        int row = n / files;
                        int file = n % files;
                        // The last rank of a block may be short, and is centred within the block.
                        // For example, 7 men in 5 files leave 2 in the second rank, at -0.5 and
                        // +0.5 spacing.
                        int inRow = Mathf.Min(files, count - row * files);
                        float y = across + blockWidth * 0.5f + (file - (inRow - 1) * 0.5f) * spacing;
                        Vector2 jitter = UnityEngine.Random.insideUnitCircle
                            * (shape == NpcBand.Shape.Mob ? 0.3f : 0.05f);
                        into.Add((side, u, BrawlCentre + new Vector2(facing * (back + row * rowDepth), y) + jitter));
                    }
                    across += blockWidth + BlockGap;
                }
                // The next row starts behind the deepest block of this one.
                back += depth + LineGap;
            }
        }

        /// <summary>How wide and deep a block of n men of a unit stands.</summary>
        static void Block(BattleRoster.Unit unit, int n, out float width, out float depth)
        {
            NpcBand.Shape shape = ShapeOf(unit);
            int files = NpcBand.FilesFor(shape, n);
            width = files * NpcBand.SpacingOf(shape);
            // For example, 12 men in 5 files stand 3 ranks deep.
            depth = Mathf.CeilToInt((float)n / files) * NpcBand.DepthOf(shape);
        }

        /// <summary>How a unit forms up: peasants as a mob, skirmishers loose in their own way,
        /// mostly bows and crossbows loose, everyone else in line.</summary>
        static NpcBand.Shape ShapeOf(BattleRoster.Unit unit)
        {
            if (unit == null) return NpcBand.Shape.Line;
            if (unit.id == "peasant") return NpcBand.Shape.Mob;
            if (Skirmishers.Contains(unit.id)) return NpcBand.Shape.Skirmish;

            NpcKit kit = NpcKit.Find(unit.kit);
            int shooting = 0;
            int armed = 0;
            if (kit != null)
            {
                foreach (string w in kit.weapons)
                {
                    GameObject thing = Outfitter.Thing(w);
                    if (thing == null) continue;
                    armed++;
                    if (thing.GetComponentInChildren<BowWeapon>(true) != null
                        || thing.GetComponentInChildren<CrossbowWeapon>(true) != null)
                        shooting++;
                }
            }
            // A unit stands loose only when more than half of the weapons found in its kit are
            // bows or crossbows. Two of three is loose, one of two is line, and weapons not found
            // are not counted.
            return armed > 0 && shooting * 2 > armed ? NpcBand.Shape.Loose : NpcBand.Shape.Line;
        }

        static Vector2 BrawlCentre => Modes.Brawl.BrawlMode.Centre;

        static int Rank(BattleRoster.Unit[] units, int u) => units[u] != null ? units[u].rank : 0;

        /// <summary>Raises one man of a unit for a side, dressed and standing where he was laid.</summary>
        void Send(GameObject prefab, int side, int unit, Vector2 at)
        {
            BattleRoster.Unit kind = Units[unit];
            Host host = Of(side);
            BattleRoster.Traits t = host.traits[unit];
            GameObject body = BodyKit.Make(prefab, at);
            body.name = kind.name + (side == 0 ? " (left)" : " (right)");
            NpcBrain brain = body.GetComponent<NpcBrain>();
            if (brain == null)
            {
                // When the body sits under a parent, the whole object is removed.
                Destroy(body.transform.parent != null ? body.transform.parent.gameObject : body);
                return;
            }

            brain.faction = side == 0 ? Faction.Red : Faction.Blue;
            brain.sideId = "";
            brain.setSkill = true;
            brain.skillLevel = t.skill;
            brain.setCourage = true;
            brain.courageLevel = t.courage;
            brain.aggression = t.aggression;
            brain.discipline = t.discipline;
            brain.awareness = t.awareness;
            brain.loyalty = t.loyalty;
            brain.chivalry = t.chivalry;
            brain.variety = t.variety;
            brain.wanderRadius = 2f;

            // Each man gets a fresh seed. The right side is told when both sides' arms share
            // colours.
            Outfitter.Dress(brain, NpcKit.Find(kind.kit), string.IsNullOrEmpty(host.arms) ? null : host.arms,
                UnityEngine.Random.Range(0, int.MaxValue),
                side == 1 && Outfitter.SameColours(Left.arms, Right.arms));
            BodyKit.Wake(body);
            brain.SetHome(at);
            brain.SetFacingOverride(side == 0 ? Vector2.right : Vector2.left);
            _fighters.Add(new Fighter { Brain = brain, Side = side, Unit = unit });
        }

        void Update()
        {
            // The clock keeps running after the fight is over.
            if (Now != Phase.Fighting && Now != Phase.Over) return;
            Clock += Time.deltaTime;

            if (Now == Phase.Fighting)
            {
                int left = Standing(0), right = Standing(1);
                if (left == 0 || right == 0)
                {
                    Now = Phase.Over;
                    // This check comes before the orders, so a draw, with both sides gone, gives
                    // -1.
                    Winner = left > 0 ? 0 : right > 0 ? 1 : -1;  // a draw when both are gone
                }
            }

            // The command runs on its own slow beat.
            if (Time.time < _nextOrder) return;
            // Orders keep coming on this beat even after the fight is over.
            _nextOrder = Time.time + OrderEvery;
            Order();
        }

        /// <summary>Reads the field and hands each band its goal for the next spell of the fight.</summary>
        void Order()
        {
            foreach (var b in _bands)
            {
                if (b.Key.Members.Count == 0) continue;
                int foe = 1 - b.Value;
                NpcBand lines = NearestBand(foe, b.Key.Anchor);
                // A foe man is looked for only when the foe has no band left with members.
                NpcBrain nearest = lines == null ? NearestFoe(b.Value, b.Key.Anchor) : null;
                // Nothing left of the foe means nothing to march on: the band stands its ground.
                b.Key.Goal = lines != null ? lines.Anchor
                               : nearest != null ? (Vector2?)nearest.transform.position : null;
            }

            // A man outside any band with no live target, and not busy otherwise, is sent after the
            // nearest foe.
            foreach (Fighter f in _fighters)
            {
                NpcBrain fe = f.Brain;
                // Banded men are led by their band's goal, not sent here.
                if (fe == null || !fe.IsAlive || fe.Band != null) continue;
                if (fe.Target != null && fe.Target.IsAlive) continue;

                // Men busy in these states are not pulled away.
                if (fe.Current is NpcBrain.State.Retreat or NpcBrain.State.SeekWeapon
                    or NpcBrain.State.Startled or NpcBrain.State.Care) continue;

                NpcBrain near = NearestFoe(f.Side, fe.transform.position);
                if (near != null) fe.Attack(near);
            }
        }

        NpcBand NearestBand(int side, Vector2 from)
        {
            NpcBand best = null;
            float bestD = float.MaxValue;
            foreach (var b in _bands)
            {
                // Bands of the other side and empty bands are passed over, so this is null when
                // that side has no band with members.
                if (b.Value != side || b.Key.Members.Count == 0) continue;
                float d = (b.Key.Anchor - from).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b.Key; }
            }
            return best;
        }

        NpcBrain NearestFoe(int side, Vector2 from)
        {
            NpcBrain best = null;
            float bestD = float.MaxValue;
            foreach (Fighter f in _fighters)
            {
                // Only live fighters not of the given side count. Null when there are none.
                if (f.Side == side || f.Brain == null || !f.Brain.IsAlive) continue;
                float d = ((Vector2)f.Brain.transform.position - from).sqrMagnitude;
                if (d < bestD) { bestD = d; best = f.Brain; }
            }
            return best;
        }

        // ---- looking at it -------------------------------------------------------------------

        /// <summary>How many of a side are still standing.</summary>
        public int Standing(int side)
        {
            int n = 0;
            foreach (Fighter f in _fighters)
                if (f.Side == side && f.Brain != null && f.Brain.IsAlive) n++;
            return n;
        }

        /// <summary>How many of one unit are still standing.</summary>
        public int Standing(int side, int unit)
        {
            int n = 0;
            foreach (Fighter f in _fighters)
                if (f.Side == side && f.Unit == unit && f.Brain != null && f.Brain.IsAlive) n++;
            return n;
        }

        /// <summary>How many of one unit a side sent.</summary>
        public int Sent(int side, int unit)
        {
            int n = 0;
            foreach (Fighter f in _fighters)
                if (f.Side == side && f.Unit == unit) n++;
            return n;
        }

        /// <summary>The body a fighter is, and which side/unit that was, or false.</summary>
        public bool Who(Character body, out int side, out int unit)
        {
            foreach (Fighter f in _fighters)
                if (f.Brain == body) { side = f.Side; unit = f.Unit; return true; }
            side = unit = -1;
            return false;
        }

        /// <summary>The nearest fighter's brain standing within reach of a point, alive only unless
        /// asked otherwise. Null when nobody is.</summary>
        public NpcBrain Nearest(Vector2 at, float reach, bool alive = true)
        {
            NpcBrain best = null;
            // Starting at reach squared counts only fighters within reach. The test is strict, so
            // one standing exactly at reach is missed.
            float bestD = reach * reach;
            foreach (Fighter f in _fighters)
            {
                if (f.Brain == null) continue;
                if (alive && !f.Brain.IsAlive) continue;
                float d = ((Vector2)f.Brain.transform.position - at).sqrMagnitude;
                if (d < bestD) { bestD = d; best = f.Brain; }
            }
            return best;
        }

        sealed class Fighter
        {
            public NpcBrain Brain;
            public int Side;
            public int Unit;
        }
    }
}
