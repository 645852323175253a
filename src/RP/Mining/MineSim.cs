using System;
using System.Collections.Generic;
using System.IO;

namespace RP.Mining
{
    /// <summary>
    /// The shared mine: a grid of cells under a strip of sky, the miners who dig it, the heaps,
    /// props and ladders they leave, the stretches of roof that are giving way, and what each miner
    /// has seen of it. Config.TickRate ticks a second; fed only commands, everything else is
    /// emitted as events.
    ///
    /// Positions are in sim units, MineConfig.TileSub to a cell, y growing downwards; a miner's X
    /// is the middle of the body and Y the soles of the feet. A replica is the copy one client keeps
    /// of what its miner has seen, built from <see cref="EncodeView"/> and kept up by the host's
    /// frames: it moves its own miner ahead of the host and leaves the rest to the host.
    /// </summary>
    public sealed class MineSim
    {
        private const int Unit = MineConfig.TileSub;

        /// <summary>A day in the mine: a game day at one second to the game minute the lamps burn by.</summary>
        private const int DaySeconds = 24 * 60;

        private const int SnapshotVersion = 1;
        private const int ViewVersion = 1;

        public readonly MineConfig Config;
        public readonly ulong Seed;
        public readonly List<MineEvent> Events = new List<MineEvent>();

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int CellCount => _cells.Length;
        public long Ticks { get; private set; }

        /// <summary>Counts every change to a cell, so a drawer can tell when to look again.</summary>
        public int Changes { get; private set; }

        /// <summary>The column of the shaft, and the rows of the headframe above it.</summary>
        public int MouthX { get; private set; }
        public int MouthTop { get; private set; }
        public int MouthBottom { get; private set; }

        public IReadOnlyList<Miner> Miners => _miners;

        /// <summary>The stretches of open ground whose roof is stressed, each on its own clock.</summary>
        public IReadOnlyList<Area> Areas => _areas;

        public bool IsReplica => _replica;

        private byte[] _cells;
        private bool[] _known;                 // a cell some miner has seen
        private Rng _rng;
        private int _day;
        private bool _replica;
        private int _viewer;
        private bool _stressDirty;
        private readonly List<Miner> _miners = new List<Miner>();
        private List<Area> _areas = new List<Area>();
        private readonly Dictionary<int, View> _views = new Dictionary<int, View>();
        private readonly Dictionary<int, byte[]> _lit = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, MineExit> _exits = new Dictionary<int, MineExit>();
        private readonly Dictionary<int, Load> _heaps = new Dictionary<int, Load>();
        private readonly Dictionary<int, int> _propOwners = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _dugToday = new Dictionary<int, int>();
        private readonly Dictionary<CellKind, int> _carry = new Dictionary<CellKind, int>();
        private readonly List<Vein> _veins = new List<Vein>();

        private MineSim(MineConfig config, ulong seed, int width, int height)
        {
            Config = config ?? new MineConfig();
            Seed = seed;
            Width = width;
            Height = height;
            _cells = new byte[width * height];
            _known = new bool[width * height];
            _rng = new Rng(Rng.Mix(seed, 0x4D494E45UL)); // "MINE": every roll of the mine
        }

        private int DayTicks => DaySeconds * Math.Max(1, Config.TickRate);

        // ----- making a mine ------------------------------------------------------

        /// <summary>
        /// A fresh mine from its seed: the strata, a headframe over a laddered shaft with a short
        /// landing at its foot, the clay pockets, and InitialDays of ore already laid.
        /// </summary>
        public static MineSim Create(ulong seed, MineConfig config)
        {
            config = config ?? new MineConfig();
            int w = Math.Max(8, config.Width);
            int h = Math.Max(config.SurfaceRows + 6, config.Height);
            var sim = new MineSim(config, seed, w, h);
            sim.Build();
            return sim;
        }

        private void Build()
        {
            int sr = Config.SurfaceRows;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    _cells[Index(x, y)] = Ground(x, y);

            MouthX = Math.Max(1, Math.Min(Width - 2, Config.MouthX));
            MouthBottom = Math.Max(0, sr - 1);
            MouthTop = Math.Max(0, sr - 2);
            int foot = Math.Max(sr, Math.Min(sr + 7, Height - 3));
            for (int y = sr; y <= foot; y++)
                _cells[Index(MouthX, y)] = Cell.Ladder;
            for (int x = MouthX + 1; x <= Math.Min(MouthX + 3, Width - 2); x++)
                for (int y = Math.Max(sr, foot - 1); y <= foot; y++)
                    _cells[Index(x, y)] = 0;

            LayKind(CellKind.ClayPocket, Config.InitialClayPockets, 1, 2, false);
            for (int d = 0; d < Config.InitialDays; d++) LayBudget(1);
            _stressDirty = true;
            RecomputeStress();
        }

        /// <summary>The untouched ground of a cell: sky above the surface rows, bedrock along the
        /// sides and the bottom, else its stratum's ground, or the stratum's alternative in
        /// blotches of two by two cells.</summary>
        private byte Ground(int x, int y)
        {
            if (y < Config.SurfaceRows) return 0;
            if (x == 0 || x == Width - 1 || y == Height - 1) return (byte)CellKind.Bedrock;
            var s = Config.StratumAt(y);
            CellKind kind = s != null && s.Ground != CellKind.Air ? s.Ground : CellKind.Rock;
            if (s != null && s.AltPermille > 0 && s.Alt != CellKind.Air)
            {
                ulong h = Rng.Mix(Seed, (ulong)(uint)(x >> 1) << 32 | (uint)(y >> 1));
                if ((int)(h % 1000UL) < s.AltPermille) kind = s.Alt;
            }
            return (byte)kind;
        }

        /// <summary>The kind the strata give a row, what unseen ore passes for.</summary>
        private CellKind GroundKind(int y)
        {
            CellKind k = Config.GroundAt(y);
            return k == CellKind.Air ? CellKind.Rock : k;
        }

        // ----- the day's ore --------------------------------------------------------

        /// <summary>
        /// One day's ore for this many active miners: each budgeted kind's thousandths of a cell,
        /// with what does not make a whole cell carried to the next day.
        /// </summary>
        private void LayBudget(int active)
        {
            foreach (var kv in Config.BudgetMilli)
            {
                _carry.TryGetValue(kv.Key, out int carry);
                int total = kv.Value * active + carry;
                _carry[kv.Key] = total % 1000;
                LayKind(kv.Key, total / 1000, Config.VeinMin, Config.VeinMax, true);
            }
        }

        /// <summary>
        /// Lays up to `cells` cells of a kind as veins: a stratum is picked by its share of the
        /// kind, then a wandering run of minLen to maxLen steps, up to VeinWidthMax cells thick,
        /// goes only into plain ground nobody has seen, MinDistanceFromOpen away from open ground.
        /// </summary>
        private void LayKind(CellKind kind, int cells, int minLen, int maxLen, bool record)
        {
            if (cells <= 0) return;
            int weight = 0;
            foreach (var s in Config.Strata) weight += ShareOf(s, kind);
            for (int tries = 0; cells > 0 && tries < 200; tries++)
            {
                int from = Config.SurfaceRows, to = Height - 2;
                if (weight > 0)
                {
                    int pick = _rng.Next(weight);
                    foreach (var s in Config.Strata)
                    {
                        pick -= ShareOf(s, kind);
                        if (pick >= 0) continue;
                        from = Math.Max(from, s.RowFrom);
                        to = Math.Min(to, s.RowTo);
                        break;
                    }
                }
                if (to < from) continue;

                int len = _rng.Range(Math.Max(1, minLen), Math.Max(1, maxLen) + 1);
                int thick = _rng.Range(1, Math.Max(1, Config.VeinWidthMax) + 1);
                int x = _rng.Range(1, Width - 1), y = _rng.Range(from, to + 1);
                int dir = _rng.Chance(500) ? 1 : -1;
                var vein = new Vein { Day = _day, Kind = kind };
                for (int step = 0; step < len && cells > 0; step++)
                {
                    for (int k = 0; k < thick && cells > 0; k++)
                    {
                        if (!Layable(x, y + k, from, to)) continue;
                        byte v = (byte)kind;
                        if (_rng.Chance(Config.RichPermille)) v |= Cell.Rich;
                        _cells[Index(x, y + k)] = v;
                        vein.Cells.Add(Index(x, y + k));
                        cells--;
                    }
                    x += dir;
                    if (_rng.Chance(300)) y = Math.Max(from, Math.Min(to, y + (_rng.Chance(500) ? 1 : -1)));
                    if (x < 1 || x > Width - 2) break;
                }
                if (vein.Cells.Count > 0)
                {
                    Changes++;
                    if (record) _veins.Add(vein);
                }
            }
        }

        private static int ShareOf(MineConfig.Stratum s, CellKind kind)
        {
            int n = 0;
            foreach (var o in s.Ores)
                if (o.Key == kind) n += Math.Max(0, o.Value);
            return n;
        }

        private bool Layable(int x, int y, int from, int to)
        {
            if (x < 1 || x > Width - 2 || y < from || y > to || y > Height - 2) return false;
            int i = Index(x, y);
            if (_known[i]) return false;
            CellKind k = Cell.Kind(_cells[i]);
            if (k != CellKind.Soil && k != CellKind.Clay && k != CellKind.Rock && k != CellKind.HardRock
                && k != CellKind.DeepRock)
                return false;
            int d = Config.MinDistanceFromOpen;
            for (int yy = y - d; yy <= y + d; yy++)
                for (int xx = x - d; xx <= x + d; xx++)
                    if (In(xx, yy) && Cell.Open(_cells[Index(xx, yy)])) return false;
            return true;
        }

        /// <summary>
        /// Dawn: yesterday's tallies make the count of active miners the day's ore is laid for,
        /// veins nobody found within HiddenDaysMax days go back to plain ground, and the mine
        /// grows deeper once too little of it is unexplored.
        /// </summary>
        private void Dawn()
        {
            _day++;
            int active = 0;
            foreach (var kv in _dugToday)
                if (kv.Value >= Config.ActiveMinerCells) active++;
            active = Math.Max(1, Math.Min(Math.Max(1, Config.ActiveMinersMax), active));
            _dugToday.Clear();

            for (int v = _veins.Count - 1; v >= 0; v--)
            {
                var vein = _veins[v];
                bool found = false;
                foreach (int i in vein.Cells)
                    if (i < _known.Length && _known[i]) { found = true; break; }
                if (found) { _veins.RemoveAt(v); continue; }
                if (_day - vein.Day < Config.HiddenDaysMax) continue;
                foreach (int i in vein.Cells)
                    if (i < _cells.Length && Cell.Kind(_cells[i]) == vein.Kind)
                        SetCell(i, (byte)GroundKind(i / Width));
                _veins.RemoveAt(v);
            }

            LayBudget(active);
            Expand();
            Emit(MineEventKind.Dawn, -1, -1, _day);
        }

        private void Expand()
        {
            if (Config.ExpandRows <= 0) return;
            int below = 0, hidden = 0;
            for (int y = Config.SurfaceRows; y < Height - 1; y++)
                for (int x = 1; x < Width - 1; x++)
                {
                    below++;
                    if (!_known[Index(x, y)]) hidden++;
                }
            if (below == 0 || hidden * 1000L >= (long)below * Config.ExpandBelowPermille) return;

            int oldH = Height;
            Resize(Width, Height + Config.ExpandRows);
            for (int y = oldH - 1; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    _cells[Index(x, y)] = Ground(x, y);
            _stressDirty = true;
            Emit(MineEventKind.Expanded, -1, -1, Height);
        }

        /// <summary>Regrids the cells, what is known and every view; what was there keeps its
        /// place, new cells start unknown.</summary>
        private void Resize(int w, int h)
        {
            _cells = Regrid(_cells, w, h, _replica ? Cell.Unknown : (byte)0);
            var known = new bool[w * h];
            for (int y = 0; y < Math.Min(h, Height); y++)
                for (int x = 0; x < Math.Min(w, Width); x++)
                    known[y * w + x] = _known[y * Width + x];
            _known = known;
            foreach (var v in _views.Values)
            {
                v.Cells = Regrid(v.Cells, w, h, Cell.Unknown);
                v.Sight = new byte[w * h];
                v.Marked = new bool[w * h];
                v.Dirty.Clear();
                v.Full = true;
                for (int i = 0; i < v.Cells.Length; i++)
                    if (v.Cells[i] != Cell.Unknown) v.Mark(i);
            }
            _lit.Clear();
            int oldW = Width;
            Width = w;
            Height = h;
            if (oldW != w)
            {
                _heaps.Clear();
                _propOwners.Clear();
                _areas.Clear();
            }
            Changes++;
        }

        private byte[] Regrid(byte[] old, int w, int h, byte fill)
        {
            var cells = new byte[w * h];
            for (int i = 0; i < cells.Length; i++) cells[i] = fill;
            for (int y = 0; y < Math.Min(h, Height); y++)
                for (int x = 0; x < Math.Min(w, Width); x++)
                    cells[y * w + x] = old[y * Width + x];
            return cells;
        }

        // ----- the grid ---------------------------------------------------------------

        public bool In(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;
        public int Index(int x, int y) => y * Width + x;

        /// <summary>The cell as it is - on a replica, as its miner last saw it. Outside the grid,
        /// bedrock.</summary>
        public byte RawCell(int i) => i >= 0 && i < _cells.Length ? _cells[i] : (byte)CellKind.Bedrock;
        public byte RawCell(int x, int y) => In(x, y) ? _cells[Index(x, y)] : (byte)CellKind.Bedrock;

        /// <summary>The cell as anyone could know it: ore nobody has seen yet passes for the
        /// ground it lies in.</summary>
        public byte MaskedCell(int i)
        {
            byte v = RawCell(i);
            if (_replica || i < 0 || i >= _cells.Length || _known[i] || !Cell.IsOre(Cell.Kind(v))) return v;
            return (byte)GroundKind(i / Width);
        }

        public bool IsMouth(int x, int y) => x == MouthX && y >= MouthTop && y <= MouthBottom;

        private bool OpenAt(int x, int y) => In(x, y) && Cell.Open(_cells[Index(x, y)]);
        private bool SolidAt(int x, int y) => !In(x, y) || Cell.Blocks(_cells[Index(x, y)]);
        private bool LadderAt(int x, int y) => OpenAt(x, y) && (_cells[Index(x, y)] & Cell.Ladder) != 0;

        /// <summary>The top cell of a ladder stands as a floor to anyone not climbing it.</summary>
        private bool LadderTop(int x, int y) => LadderAt(x, y) && !LadderAt(x, y - 1);

        private void SetCell(int i, byte v)
        {
            if (_cells[i] == v) return;
            bool shape = (byte)(_cells[i] & ~Cell.Stressed) != (byte)(v & ~Cell.Stressed);
            _cells[i] = v;
            Changes++;
            if (_replica || !shape) return;
            _stressDirty = true;
            if (!Cell.Open(v) || (v & Cell.Prop) == 0) _propOwners.Remove(i);
            Emit(MineEventKind.CellChanged, -1, i, v);
        }

        // ----- the body ---------------------------------------------------------------

        private static int FloorDiv(int a, int b) => a >= 0 ? a / b : -((-a + b - 1) / b);

        /// <summary>The cells a body standing at (x, y) covers: columns l..r, rows t..b.</summary>
        public void Box(int x, int y, out int l, out int t, out int r, out int b)
        {
            l = FloorDiv(x - Config.BodyHalfWidth, Unit);
            r = FloorDiv(x + Config.BodyHalfWidth - 1, Unit);
            t = FloorDiv(y - Config.BodyHeight, Unit);
            b = FloorDiv(y - 1, Unit);
        }

        /// <summary>The cell the miner's feet are in, kept inside the grid.</summary>
        public int FeetCell(Miner m)
        {
            int x = Math.Max(0, Math.Min(Width - 1, FloorDiv(m.X, Unit)));
            int y = Math.Max(0, Math.Min(Height - 1, FloorDiv(m.Y - 1, Unit)));
            return Index(x, y);
        }

        /// <summary>Standing in the headframe, where a miner can climb out.</summary>
        public bool AtMouth(Miner m)
        {
            return m != null && FloorDiv(m.X, Unit) == MouthX
                && m.Y >= MouthTop * Unit && m.Y <= (MouthBottom + 1) * Unit;
        }

        /// <summary>
        /// Whether the miner can work the cell at (x, y): a cell around the body, not across a
        /// corner. A prop may be knocked from inside the body or across a corner too, and a buried
        /// miner digs the cells they are buried in.
        /// </summary>
        public bool InReach(Miner m, int x, int y, bool prop)
        {
            if (m == null || !In(x, y)) return false;
            Box(m.X, m.Y, out int l, out int t, out int r, out int b);
            if (x >= l && x <= r && y >= t && y <= b) return prop || m.Trapped;
            if (x < l - 1 || x > r + 1 || y < t - 1 || y > b + 1) return false;
            bool corner = (x < l || x > r) && (y < t || y > b);
            return prop || !corner;
        }

        private bool InPlaceReach(Miner m, int x, int y)
        {
            Box(m.X, m.Y, out int l, out int t, out int r, out int b);
            int dx = Math.Max(0, Math.Max(l - x, x - r));
            int dy = Math.Max(0, Math.Max(t - y, y - b));
            return Math.Max(dx, dy) < Math.Max(1, Config.PlaceReach);
        }

        private bool Buried(Miner m)
        {
            Box(m.X, m.Y, out int l, out int t, out int r, out int b);
            for (int y = t; y <= b; y++)
                for (int x = l; x <= r; x++)
                    if (In(x, y) && Cell.Blocks(_cells[Index(x, y)])) return true;
            return false;
        }

        private bool Covers(Miner m, int cell)
        {
            Box(m.X, m.Y, out int l, out int t, out int r, out int b);
            int x = cell % Width, y = cell / Width;
            return x >= l && x <= r && y >= t && y <= b;
        }

        // ----- miners -----------------------------------------------------------------

        public Miner Get(int actor)
        {
            foreach (var m in _miners)
                if (m.Actor == actor) return m;
            return null;
        }

        /// <summary>
        /// Sends a miner down with their kit, standing in the headframe with the lamp lit off a
        /// cake of tallow. A suspended miner of the same actor simply comes back, kit and all; one
        /// still going is replaced, their load left where they stood. A replica takes nobody.
        /// </summary>
        public bool Join(int actor, MinerKit kit)
        {
            if (_replica) return false;
            kit = kit ?? new MinerKit();
            var old = Get(actor);
            if (old != null)
            {
                if (old.Suspended)
                {
                    old.Suspended = false;
                    return true;
                }
                DropLoad(old);
                _miners.Remove(old);
            }
            _exits.Remove(actor);

            var m = new Miner
            {
                Actor = actor,
                Name = kit.Name ?? "",
                X = MouthX * Unit + Unit / 2,
                Y = (MouthBottom + 1) * Unit,
                Hp = kit.Hp,
                MaxHp = kit.MaxHp,
                Mining = Math.Max(0, Math.Min(100, kit.Mining)),
                Tool = kit.Tool,
                Lamp = kit.Lamp,
                Basket = kit.Basket,
                Tallow = Math.Max(0, kit.Tallow),
                Props = Math.Max(0, kit.Props),
                Ladders = Math.Max(0, kit.Ladders),
                Stamina = Math.Max(0, Math.Min(Config.StaminaMax, kit.Stamina)) * 1000,
                Injured = kit.Injured,
                Hand = kit.Props > 0 || kit.Ladders <= 0 ? HandItem.Prop : HandItem.Ladder,
            };
            m.FallTop = m.Y;
            m.Grounded = OnFloor(m);
            int rate = Config.TickRate;
            if (m.Lamp == MineLamp.Torch)
            {
                m.FuelTicks = (kit.FuelSeconds > 0 ? kit.FuelSeconds : Config.TorchSeconds) * rate;
                m.LampLit = true;
            }
            else if (m.Lamp != MineLamp.None)
            {
                if (kit.FuelSeconds > 0) m.FuelTicks = kit.FuelSeconds * rate;
                else if (m.Tallow > 0)
                {
                    m.Tallow--;
                    m.FuelTicks = Config.TallowSeconds * rate;
                }
                m.LampLit = m.FuelTicks > 0;
            }
            _miners.Add(m);
            Emit(MineEventKind.Joined, actor, FeetCell(m));
            See();
            return true;
        }

        /// <summary>The connection behind a miner dropped: they stand still, their load kept for
        /// ReconnectKeepSeconds, until a command of theirs or their whole view being sent again
        /// brings them back.</summary>
        public void Suspend(int actor)
        {
            var m = Get(actor);
            if (m == null || _replica) return;
            m.Suspended = true;
            m.SuspendedAt = Ticks;
            m.IntentX = m.IntentY = 0;
            StopDig(m);
        }

        /// <summary>How a miner's shift ended, once, after they left; null before.</summary>
        public MineExit TakeExit(int actor)
        {
            if (!_exits.TryGetValue(actor, out var exit)) return null;
            _exits.Remove(actor);
            return exit;
        }

        /// <summary>Cells the actor has dug since dawn; on a replica, those its miner dug here.</summary>
        public int DugToday(int actor) => _dugToday.TryGetValue(actor, out int n) ? n : 0;

        public int LoadLimit(Miner m) => m != null && m.Basket ? Config.LoadBasketGrams : Config.LoadBareGrams;

        public int RadiusOf(Miner m) => Config.RadiusOf(m.Lamp, m.LampLit);

        /// <summary>
        /// Out of the mine: walking out keeps the load; called out or blacked out, it is left
        /// below where the miner lay. Gear not set up goes out with them.
        /// </summary>
        private void Leave(Miner m, ExitReason reason)
        {
            var exit = new MineExit
            {
                Actor = m.Actor,
                Reason = reason,
                Props = m.Props,
                Ladders = m.Ladders,
                Tallow = m.Tallow,
                FuelSeconds = m.FuelTicks / Math.Max(1, Config.TickRate),
                Hp = m.Hp,
                Injured = m.Injured,
                Stamina = m.StaminaPoints,
                ToolWear = m.Wear,
            };
            if (reason == ExitReason.Walked)
                for (int i = 0; i < m.Load.Items.Count; i++)
                    exit.Load.Add(new KeyValuePair<string, int>(m.Load.Items[i], m.Load.Counts[i]));
            else DropLoad(m);
            int feet = FeetCell(m);
            _miners.Remove(m);
            _lit.Remove(m.Actor);
            _exits[m.Actor] = exit;
            Emit(MineEventKind.Left, m.Actor, feet, 0, (int)reason);
        }

        private void DropLoad(Miner m)
        {
            if (m.Load.Empty) return;
            int feet = FeetCell(m);
            for (int i = 0; i < m.Load.Items.Count; i++)
            {
                AddHeap(feet, m.Load.Items[i], m.Load.Counts[i]);
                Emit(MineEventKind.Heap, m.Actor, feet, m.Load.Counts[i], 0, m.Load.Items[i]);
            }
            m.Load.Clear();
        }

        private void Hurt(Miner m, int damage)
        {
            int hp = Math.Max(Math.Min(m.Hp, Config.MinHp), m.Hp - Math.Max(0, damage));
            int lost = m.Hp - hp;
            if (lost <= 0) return;
            m.Hp = hp;
            Emit(MineEventKind.Hurt, m.Actor, FeetCell(m), lost);
        }

        private void Injure(Miner m)
        {
            if (m.Injured) return;
            m.Injured = true;
            Emit(MineEventKind.Injured, m.Actor, FeetCell(m));
        }

        // ----- commands ---------------------------------------------------------------

        /// <summary>
        /// One miner's command, taken at once. Moves and jumps are held intents the ticks act on;
        /// digging runs over the ticks; setting up, picking up and leaving happen here. A replica
        /// takes only what its miner can guess ahead of the host.
        /// </summary>
        public void Apply(in MineCommand c)
        {
            var m = Get(c.Actor);
            if (m == null) return;
            m.Suspended = false;
            switch (c.Kind)
            {
                case MineCommandKind.Move:
                    m.IntentX = Math.Sign(c.X);
                    m.IntentY = Math.Sign(c.Y);
                    break;
                case MineCommandKind.Jump:
                    m.JumpBuffer = Config.JumpBufferTicks;
                    break;
                case MineCommandKind.Pose:
                    Pose(m, c.PoseX, c.PoseY);
                    break;
                case MineCommandKind.Dig:
                    StartDig(m, c.Cell);
                    break;
                case MineCommandKind.StopDig:
                    StopDig(m);
                    break;
                case MineCommandKind.Place:
                    Place(m, c.Cell, c.Item);
                    break;
                case MineCommandKind.TakeHeap:
                    TakeHeap(m);
                    break;
                case MineCommandKind.CallOut:
                    if (!_replica) Leave(m, ExitReason.CalledOut);
                    break;
                case MineCommandKind.Leave:
                    if (!_replica && AtMouth(m)) Leave(m, ExitReason.Walked);
                    break;
            }
        }

        /// <summary>
        /// Where a client says its miner stands. Taken when it is as far as the miner could have
        /// gone in PoseWindowTicks and the body fits there; otherwise the miner is told where the
        /// host has them.
        /// </summary>
        private void Pose(Miner m, int x, int y)
        {
            if (_replica) return;
            int window = Math.Max(1, Config.PoseWindowTicks);
            bool near = Math.Abs(x - m.X) <= Config.Walk * window && Math.Abs(y - m.Y) <= Config.MaxFall * window;
            bool free = m.StunTicks <= 0 && !m.Trapped;
            if (near && free)
            {
                int ox = m.X, oy = m.Y;
                m.X = x;
                m.Y = y;
                if (!Buried(m))
                {
                    m.Grounded = OnFloor(m);
                    return;
                }
                m.X = ox;
                m.Y = oy;
            }
            Emit(MineEventKind.Corrected, m.Actor, -1, m.X, m.Y);
        }

        private void StartDig(Miner m, int cell)
        {
            if (cell == m.DigCell) return;
            StopDig(m);
            if (cell < 0 || cell >= _cells.Length) return;
            byte v = _cells[cell];
            int x = cell % Width, y = cell / Width;
            bool prop = Cell.Open(v) && (v & Cell.Prop) != 0;
            if (!prop)
            {
                if (Cell.Open(v)) return;
                if (!Cell.Diggable(Cell.Kind(v)))
                {
                    Deny(m, cell, DenyReason.Undiggable);
                    return;
                }
                if (NeedMs(m, Cell.Kind(v)) < 0)
                {
                    Deny(m, cell, DenyReason.NeedsTool);
                    return;
                }
            }
            if (!InReach(m, x, y, prop)) return;
            m.DigCell = cell;
        }

        private static void StopDig(Miner m)
        {
            m.DigCell = -1;
            m.DigMs = 0;
            m.DigTicks = 0;
        }

        private void Deny(Miner m, int cell, DenyReason why)
        {
            if (!_replica) Emit(MineEventKind.Denied, m.Actor, cell, (int)why);
        }

        /// <summary>
        /// Sets a prop or a ladder in an open cell within PlaceReach. A prop stands from the floor
        /// to the roof of the cell's column, and braces the roof that far either side; a ladder
        /// takes one cell.
        /// </summary>
        private void Place(Miner m, int cell, HandItem item)
        {
            if (cell < 0 || cell >= _cells.Length) return;
            m.Hand = item;
            byte v = _cells[cell];
            int x = cell % Width, y = cell / Width;
            if (!Cell.Open(v)) return;
            if (item == HandItem.Ladder)
            {
                if ((v & Cell.Ladder) != 0) { Deny(m, cell, DenyReason.AlreadyThere); return; }
                if (m.Ladders <= 0) { Deny(m, cell, DenyReason.NoneLeft); return; }
                if (!InPlaceReach(m, x, y)) return;
                SetCell(cell, (byte)(v | Cell.Ladder));
                m.Ladders--;
                Emit(MineEventKind.Ladder, m.Actor, cell);
                return;
            }
            if ((v & Cell.Prop) != 0) { Deny(m, cell, DenyReason.AlreadyThere); return; }
            if (m.Props <= 0) { Deny(m, cell, DenyReason.NoneLeft); return; }
            if (!InPlaceReach(m, x, y)) return;
            if (!PropRun(cell, out int top, out int bottom, out DenyReason why)) { Deny(m, cell, why); return; }
            for (int r = top; r <= bottom; r++)
            {
                int i = Index(x, r);
                SetCell(i, (byte)(_cells[i] | Cell.Prop));
                if (!_replica) _propOwners[i] = m.Actor;
            }
            m.Props--;
            Emit(MineEventKind.Prop, m.Actor, Index(x, bottom), top, bottom);
        }

        /// <summary>
        /// The rows a prop set in this cell would stand over, floor to roof. False, with the
        /// reason, when the cell is not open, the column is open to the sky, the floor is missing
        /// or loose rubble, the run is taller than PropMaxSpan, or a prop stands there already.
        /// </summary>
        public bool PropRun(int cell, out int top, out int bottom, out DenyReason why)
        {
            why = DenyReason.AlreadyThere;
            top = bottom = cell >= 0 && Width > 0 ? cell / Width : 0;
            if (cell < 0 || cell >= _cells.Length || !Cell.Open(_cells[cell])) return false;
            int x = cell % Width;
            while (OpenAt(x, top - 1)) top--;
            while (OpenAt(x, bottom + 1)) bottom++;
            if (top - 1 < Config.SurfaceRows) { why = DenyReason.NoRoof; return false; }
            if (bottom + 1 >= Height || Cell.Kind(_cells[Index(x, bottom + 1)]) == CellKind.Rubble)
            {
                why = DenyReason.NoFloor;
                return false;
            }
            if (bottom - top + 1 > Config.PropMaxSpan) { why = DenyReason.TooTall; return false; }
            for (int r = top; r <= bottom; r++)
                if ((_cells[Index(x, r)] & Cell.Prop) != 0) return false;
            return true;
        }

        /// <summary>The open cells a prop set here would brace, into `into`; false, and nothing
        /// in it, where no prop can stand.</summary>
        public bool PreviewProp(int cell, List<int> into)
        {
            into.Clear();
            if (!PropRun(cell, out int top, out int bottom, out _)) return false;
            int x = cell % Width;
            int hold = RoofStrength(x, top - 1);
            for (int r = top; r <= bottom; r++)
                for (int dir = -1; dir <= 1; dir += 2)
                    for (int d = 1; d <= hold; d++)
                    {
                        int xx = x + dir * d;
                        if (!OpenAt(xx, r)) break;
                        into.Add(Index(xx, r));
                    }
            return true;
        }

        /// <summary>Picks up what lies on the cells the body covers, as much as the load takes.</summary>
        private void TakeHeap(Miner m)
        {
            Box(m.X, m.Y, out int l, out int t, out int r, out int b);
            for (int y = t; y <= b; y++)
                for (int x = l; x <= r; x++)
                {
                    if (!In(x, y)) continue;
                    int i = Index(x, y);
                    if (!_heaps.TryGetValue(i, out var heap)) continue;
                    if (_replica)
                    {
                        _heaps.Remove(i);
                        continue;
                    }
                    var left = new Load();
                    for (int k = 0; k < heap.Items.Count; k++)
                    {
                        string item = heap.Items[k];
                        int grams = Math.Max(1, Config.GramsOf(item));
                        int take = Math.Min(heap.Counts[k], Math.Max(0, (LoadLimit(m) - m.Load.Grams) / grams));
                        if (take > 0)
                        {
                            m.Load.Add(item, take, Config.GramsOf(item));
                            Emit(MineEventKind.HeapTaken, m.Actor, i, take, 0, item);
                        }
                        left.Add(item, heap.Counts[k] - take, Config.GramsOf(item));
                    }
                    if (left.Empty) _heaps.Remove(i);
                    else _heaps[i] = left;
                }
        }

        private void AddHeap(int cell, string item, int n)
        {
            if (n <= 0) return;
            if (!_heaps.TryGetValue(cell, out var heap)) _heaps[cell] = heap = new Load();
            heap.Add(item, n, Config.GramsOf(item));
        }

        /// <summary>What lies loose on a cell, or null.</summary>
        public Load HeapAt(int cell) => _heaps.TryGetValue(cell, out var heap) ? heap : null;

        // ----- the tick ---------------------------------------------------------------

        /// <summary>
        /// One tick: dawn when a day has gone, then each miner - a suspended one only waits out
        /// their keep - burns the lamp, breathes if buried, moves and digs; then the roof is
        /// judged, and every LightEveryTicks the miners see what their lamps show.
        /// </summary>
        public void Tick()
        {
            Ticks++;
            if (_replica)
            {
                TickReplica();
                return;
            }
            if (Ticks % DayTicks == 0) Dawn();

            int rate = Math.Max(1, Config.TickRate);
            foreach (var m in _miners.ToArray())
            {
                if (m.Suspended)
                {
                    if (Ticks - m.SuspendedAt >= (long)Config.ReconnectKeepSeconds * rate) Leave(m, ExitReason.CalledOut);
                    continue;
                }
                if (m.StunTicks > 0) m.StunTicks--;
                Burn(m);
                if (m.Trapped)
                {
                    if (!Buried(m))
                    {
                        m.Trapped = false;
                        m.BreathTicks = 0;
                        Emit(MineEventKind.Freed, m.Actor, FeetCell(m));
                    }
                    else if (--m.BreathTicks <= 0)
                    {
                        m.BreathTicks = 0;
                        Emit(MineEventKind.Blackout, m.Actor, FeetCell(m));
                        Leave(m, ExitReason.Blackout);
                        continue;
                    }
                }
                Move(m);
                Work(m);
            }

            if (_stressDirty) RecomputeStress();
            Roof();
            if (Ticks % Math.Max(1, Config.LightEveryTicks) == 0) See();
        }

        /// <summary>A replica moves and digs only its own miner; the host tells it the rest.</summary>
        private void TickReplica()
        {
            var m = Get(_viewer);
            if (m == null) return;
            if (m.StunTicks > 0) m.StunTicks--;
            if (m.LampLit && m.FuelTicks > 0) m.FuelTicks--;
            if (m.Trapped && m.BreathTicks > 0) m.BreathTicks--;
            Move(m);
            Work(m);
        }

        private void Burn(Miner m)
        {
            if (!m.LampLit) return;
            if (--m.FuelTicks > 0) return;
            if (m.Lamp != MineLamp.Torch && m.Tallow > 0)
            {
                m.Tallow--;
                m.FuelTicks = Config.TallowSeconds * Config.TickRate;
                Emit(MineEventKind.Tallow, m.Actor, -1, m.Tallow);
                return;
            }
            m.FuelTicks = 0;
            m.LampLit = false;
            Emit(MineEventKind.LampOut, m.Actor, -1);
        }

        // ----- moving -----------------------------------------------------------------

        /// <summary>
        /// Walks, climbs, jumps and falls one tick. A ladder is taken by pressing up or down in
        /// its column and left by walking off it or past its top, whose top cell is a floor to
        /// anyone not climbing. A fall past SafeFallTiles hurts and injures.
        /// </summary>
        private void Move(Miner m)
        {
            var cfg = Config;
            bool still = m.StunTicks > 0 || m.Trapped;
            int ix = still ? 0 : m.IntentX, iy = still ? 0 : m.IntentY;
            if (ix != 0) m.Facing = ix;

            int cx = FloorDiv(m.X, Unit);
            bool ladderBody = LadderInBody(m, cx);
            bool ladderBelow = m.Y % Unit == 0 && LadderAt(cx, FloorDiv(m.Y, Unit));
            if (!m.OnLadder && iy != 0 && (ladderBody || iy > 0 && ladderBelow)) m.OnLadder = true;
            else if (m.OnLadder && !ladderBody && !(iy > 0 && ladderBelow)) m.OnLadder = false;

            if (m.JumpBuffer > 0)
            {
                m.JumpBuffer--;
                if (!still && (m.Grounded || m.OnLadder))
                {
                    m.Vy = -cfg.JumpSpeed;
                    m.OnLadder = false;
                    m.Grounded = false;
                    m.JumpBuffer = 0;
                }
            }

            int speed = m.Injured ? cfg.Walk * cfg.InjuredPermille / 1000 : cfg.Walk;
            m.Vx = ix * speed;
            if (m.OnLadder) m.Vy = iy * cfg.Climb;
            else m.Vy = Math.Min(m.Vy + cfg.Gravity, cfg.MaxFall);
            if (m.Trapped) m.Vy = 0;

            MoveX(m, m.Vx);
            MoveY(m, m.Vy);
            m.Grounded = OnFloor(m);
            if (m.Grounded && m.Vy > 0) m.Vy = 0;

            if (!m.Grounded && !m.OnLadder)
            {
                m.Airborne = true;
                if (m.Y < m.FallTop) m.FallTop = m.Y;
                return;
            }
            if (m.Airborne)
            {
                m.Airborne = false;
                int tiles = Math.Max(0, m.Y - m.FallTop) / Unit;
                Emit(MineEventKind.Landed, m.Actor, FeetCell(m), tiles);
                if (!_replica && tiles > cfg.SafeFallTiles)
                {
                    Hurt(m, (tiles - cfg.SafeFallTiles) * cfg.FallDamagePerTile);
                    Injure(m);
                }
            }
            m.FallTop = m.Y;
        }

        private bool LadderInBody(Miner m, int cx)
        {
            Box(m.X, m.Y, out _, out int t, out _, out int b);
            for (int y = t; y <= b; y++)
                if (LadderAt(cx, y)) return true;
            return false;
        }

        private bool RowBlocks(int y, int l, int r)
        {
            for (int x = l; x <= r; x++)
                if (SolidAt(x, y)) return true;
            return false;
        }

        private bool ColumnBlocks(int x, int t, int b)
        {
            for (int y = t; y <= b; y++)
                if (SolidAt(x, y)) return true;
            return false;
        }

        private void MoveX(Miner m, int dx)
        {
            int half = Config.BodyHalfWidth;
            while (dx != 0)
            {
                int step = Math.Max(-Unit / 2, Math.Min(Unit / 2, dx));
                dx -= step;
                Box(m.X, m.Y, out int l, out int t, out int r, out int b);
                int nx = m.X + step;
                if (step > 0)
                {
                    int edge = FloorDiv(nx + half - 1, Unit);
                    if (edge > r && ColumnBlocks(edge, t, b)) { m.X = edge * Unit - half; return; }
                }
                else
                {
                    int edge = FloorDiv(nx - half, Unit);
                    if (edge < l && ColumnBlocks(edge, t, b)) { m.X = (edge + 1) * Unit + half; return; }
                }
                m.X = nx;
            }
        }

        private void MoveY(Miner m, int dy)
        {
            int height = Config.BodyHeight;
            while (dy != 0)
            {
                int step = Math.Max(-Unit / 2, Math.Min(Unit / 2, dy));
                dy -= step;
                Box(m.X, m.Y, out int l, out int t, out int r, out int b);
                int cx = FloorDiv(m.X, Unit);
                int ny = m.Y + step;
                if (step > 0)
                {
                    int row = FloorDiv(ny - 1, Unit);
                    if (row > b && (RowBlocks(row, l, r) || !m.OnLadder && LadderTop(cx, row)))
                    {
                        m.Y = row * Unit;
                        return;
                    }
                }
                else
                {
                    int head = FloorDiv(ny - height, Unit);
                    if (head < t && RowBlocks(head, l, r))
                    {
                        m.Y = (head + 1) * Unit + height;
                        m.Vy = 0;
                        return;
                    }
                }
                m.Y = ny;
            }
        }

        private bool OnFloor(Miner m)
        {
            if (m.Y % Unit != 0) return false;
            Box(m.X, m.Y, out int l, out _, out int r, out _);
            int row = FloorDiv(m.Y, Unit);
            return RowBlocks(row, l, r) || !m.OnLadder && LadderTop(FloorDiv(m.X, Unit), row);
        }

        // ----- digging ----------------------------------------------------------------

        /// <summary>
        /// Milliseconds of work a cell of this kind takes the miner: DigMsPerHardness a point of
        /// hardness, scaled by the tool (bare hands move only soft ground) and by skill; -1 when
        /// the tool cannot move it.
        /// </summary>
        private int NeedMs(Miner m, CellKind kind)
        {
            int k = (byte)kind;
            int hard = Math.Max(1, k < Config.Hardness.Length ? Config.Hardness[k] : 1);
            bool soft = Cell.Soft(kind);
            int factor;
            switch (m.Tool)
            {
                case MineTool.Pickaxe: factor = Config.PickFactor; break;
                case MineTool.MinersTools: factor = soft ? Config.GadSoilFactor : Config.GadRockFactor; break;
                default: factor = soft ? Config.HandsSoilFactor : -1; break;
            }
            if (factor < 0) return -1;
            int skill = Math.Max(100, Config.SkillTimeBase - Config.SkillTimePerPoint * m.Mining);
            long ms = (long)Config.DigMsPerHardness * hard * factor / 1000 * skill / 1000;
            return (int)Math.Max(1, Math.Min(int.MaxValue, ms));
        }

        /// <summary>How far along the work on a cell is, 0 to 1000.</summary>
        public int DigProgress(int cell)
        {
            int best = 0;
            foreach (var m in _miners)
            {
                if (m.DigCell != cell || m.DigMs <= 0 || cell < 0 || cell >= _cells.Length) continue;
                byte v = _cells[cell];
                int need = Cell.Open(v) ? Config.PropKnockOutMs : NeedMs(m, Cell.Kind(v));
                if (need > 0) best = Math.Max(best, (int)Math.Min(1000L, m.DigMs * 1000L / need));
            }
            return best;
        }

        /// <summary>
        /// A tick of work on the miner's cell, a strike sounding every StrikeEveryTicks; a winded
        /// miner works at TiredWorkPermille. An idle miner gets breath back.
        /// </summary>
        private void Work(Miner m)
        {
            if (m.DigCell >= _cells.Length) StopDig(m);
            if (m.DigCell < 0 || m.StunTicks > 0)
            {
                Rest(m);
                return;
            }
            int cell = m.DigCell;
            byte v = _cells[cell];
            CellKind kind = Cell.Kind(v);
            bool prop = Cell.Open(v) && (v & Cell.Prop) != 0;
            if (!(prop || Cell.Blocks(v) && Cell.Diggable(kind)) || !InReach(m, cell % Width, cell / Width, prop))
            {
                StopDig(m);
                Rest(m);
                return;
            }
            int need = prop ? Config.PropKnockOutMs : NeedMs(m, kind);
            if (need < 0)
            {
                StopDig(m);
                return;
            }
            if (m.DigTicks % Math.Max(1, Config.StrikeEveryTicks) == 0)
            {
                int k = (byte)kind;
                int hard = prop ? 1 : k < Config.Hardness.Length ? Config.Hardness[k] : 1;
                Emit(MineEventKind.DigStrike, m.Actor, cell, hard);
            }
            m.DigTicks++;
            int step = 1000 / Math.Max(1, Config.TickRate);
            if (m.Winded) step = step * Config.TiredWorkPermille / 1000;
            m.DigMs += Math.Max(1, step);
            if (m.DigMs < need) return;

            StopDig(m);
            if (prop) KnockOut(m, cell, true);
            else Dig(m, cell);
        }

        private void Rest(Miner m)
        {
            int max = Config.StaminaMax * 1000;
            if (m.Stamina >= max) return;
            m.Stamina = Math.Min(max, m.Stamina + Config.StaminaRegenPerSecond * 1000 / Math.Max(1, Config.TickRate));
            if (m.Winded && m.Stamina >= max / 2)
            {
                m.Winded = false;
                Emit(MineEventKind.Rested, m.Actor, -1);
            }
        }

        /// <summary>
        /// A cell dug out: it opens, the miner tires, the tool wears, a prop standing on it or
        /// under it comes loose, and what it yields goes into the load - or, past the load limit,
        /// onto a heap at the miner's feet.
        /// </summary>
        private void Dig(Miner m, int cell)
        {
            byte v = _cells[cell];
            CellKind kind = Cell.Kind(v);
            SetCell(cell, 0);
            Emit(MineEventKind.Dug, m.Actor, cell, (int)kind);

            m.Stamina = Math.Max(0, m.Stamina - Config.StaminaPerCell * 1000);
            if (m.Stamina == 0 && !m.Winded)
            {
                m.Winded = true;
                Emit(MineEventKind.Winded, m.Actor, -1);
            }
            _dugToday[m.Actor] = DugToday(m.Actor) + 1;
            if (_replica) return;

            int wear = m.Tool == MineTool.Pickaxe ? Config.PickWear : m.Tool == MineTool.MinersTools ? Config.GadWear : 0;
            if (wear > 0)
            {
                m.Wear += wear;
                Emit(MineEventKind.ToolWear, m.Actor, cell, wear);
            }
            int above = cell - Width, below = cell + Width;
            if (above >= 0 && Cell.Open(_cells[above]) && (_cells[above] & Cell.Prop) != 0) KnockOut(m, above, false);
            if (below < _cells.Length && Cell.Open(_cells[below]) && (_cells[below] & Cell.Prop) != 0) KnockOut(m, below, false);

            Yield(m, cell, kind, (v & Cell.Rich) != 0);
        }

        /// <summary>
        /// One roll over the kind's yields, each taking its share of a thousand; a rich cell gives
        /// RichBonus more, and skill may find one lump more of an ore. The extra item turns up in
        /// its kind and rows at ExtraPermille.
        /// </summary>
        private void Yield(Miner m, int cell, CellKind kind, bool rich)
        {
            if (Config.Yields.TryGetValue(kind, out var yields) && yields != null)
            {
                int roll = _rng.Next(1000), acc = 0;
                foreach (var y in yields)
                {
                    acc += y.Permille;
                    if (roll >= acc) continue;
                    int n = 1 + (rich ? Config.RichBonus : 0);
                    if (Cell.IsOre(kind) && kind != CellKind.ClayPocket && Config.SkillBonusDivisor > 0
                        && _rng.Chance(m.Mining * 1000 / Config.SkillBonusDivisor))
                        n++;
                    Give(m, cell, y.Item, n);
                    break;
                }
            }
            int row = cell / Width;
            if (kind == Config.ExtraKind && row >= Config.ExtraRowFrom && row <= Config.ExtraRowTo
                && _rng.Chance(Config.ExtraPermille))
                Give(m, cell, Config.ExtraItem, 1);
        }

        private void Give(Miner m, int cell, string item, int n)
        {
            if (string.IsNullOrEmpty(item) || n <= 0) return;
            int grams = Config.GramsOf(item);
            int room = Math.Max(0, LoadLimit(m) - m.Load.Grams);
            int take = Math.Min(n, grams > 0 ? room / grams : n);
            if (take > 0)
            {
                m.Load.Add(item, take, grams);
                Emit(MineEventKind.Ore, m.Actor, cell, take, 0, item);
            }
            if (n - take <= 0) return;
            int feet = FeetCell(m);
            AddHeap(feet, item, n - take);
            Emit(MineEventKind.Heap, m.Actor, feet, n - take, 0, item);
        }

        /// <summary>
        /// Takes a whole prop out of its column. Knocked out, it may splinter; loosened by digging
        /// under or over it, it comes away whole. A whole one goes to the miner who took it, and
        /// taking another's prop is an assault.
        /// </summary>
        private void KnockOut(Miner m, int cell, bool splinter)
        {
            int x = cell % Width, top = cell / Width, bottom = top;
            while (OpenAt(x, top - 1) && (_cells[Index(x, top - 1)] & Cell.Prop) != 0) top--;
            while (OpenAt(x, bottom + 1) && (_cells[Index(x, bottom + 1)] & Cell.Prop) != 0) bottom++;
            int owner = -1;
            for (int r = top; r <= bottom; r++)
            {
                int i = Index(x, r);
                if (_propOwners.TryGetValue(i, out int o)) owner = o;
                SetCell(i, (byte)(_cells[i] & ~Cell.Prop));
                _propOwners.Remove(i);
            }
            if (_replica) return;
            bool lost = splinter && _rng.Chance(Config.PropSplinterPermille);
            if (!lost) m.Props++;
            int at = Index(x, top);
            Emit(MineEventKind.PropOut, m.Actor, at, lost ? 0 : 1, owner);
            if (owner >= 0 && owner != m.Actor) Emit(MineEventKind.Assault, m.Actor, at, 0, owner);
        }

        // ----- the roof ---------------------------------------------------------------

        /// <summary>
        /// How many cells from a support the roof over this open cell holds: its roof's S. No
        /// limit (99) where the column is open to the sky, the cell is not open, or the open run
        /// across its row is no wider than ShaftMaxWidth.
        /// </summary>
        public int RoofHolds(int cell)
        {
            if (cell < 0 || cell >= _cells.Length || !Cell.Open(_cells[cell])) return 99;
            int x = cell % Width, y = cell / Width;
            int roof = y;
            while (OpenAt(x, roof)) roof--;
            if (roof < Config.SurfaceRows) return 99;
            if (OpenRun(x, y) <= Config.ShaftMaxWidth) return 99;
            return RoofStrength(x, roof);
        }

        private int RoofStrength(int x, int y)
        {
            if (!In(x, y)) return 99;
            int k = (byte)Cell.Kind(_cells[Index(x, y)]);
            return k < Config.RoofS.Length ? Config.RoofS[k] : 99;
        }

        private int OpenRun(int x, int y)
        {
            int n = 1;
            for (int xx = x - 1; OpenAt(xx, y); xx--) n++;
            for (int xx = x + 1; OpenAt(xx, y); xx++) n++;
            return n;
        }

        /// <summary>
        /// Cells along the row from this open cell to the nearest support: a prop, or a column
        /// whose roof needs none (open to the sky). The rock face is no support, so a drift
        /// driven on needs props as it goes. 0 on a support, a closed cell or in a run no wider
        /// than ShaftMaxWidth; int.MaxValue when nothing in the run holds.
        /// </summary>
        public int SupportDistance(int cell)
        {
            if (cell < 0 || cell >= _cells.Length || !Cell.Open(_cells[cell])) return 0;
            int x = cell % Width, y = cell / Width;
            int x0 = x, x1 = x;
            while (OpenAt(x0 - 1, y)) x0--;
            while (OpenAt(x1 + 1, y)) x1++;
            if (x1 - x0 + 1 <= Config.ShaftMaxWidth) return 0;
            int best = int.MaxValue;
            for (int xx = x0; xx <= x1; xx++)
                if (Math.Abs(xx - x) < best && Holds(xx, y)) best = Math.Abs(xx - x);
            return best;
        }

        private bool Holds(int x, int y)
        {
            if ((_cells[Index(x, y)] & Cell.Prop) != 0) return true;
            int roof = y;
            while (OpenAt(x, roof)) roof--;
            return roof < Config.SurfaceRows || RoofStrength(x, roof) >= 99;
        }

        private bool Stressed(int i)
        {
            if (!Cell.Open(_cells[i]) || i / Width < Config.SurfaceRows) return false;
            int hold = RoofHolds(i);
            return hold < 99 && SupportDistance(i) > hold;
        }

        /// <summary>
        /// Regathers the stressed cells into areas. An area that overlaps older ones keeps the
        /// oldest one's clock; an old area left with no stressed cell was relieved. Stressed cells
        /// carry the Stressed flag.
        /// </summary>
        private void RecomputeStress()
        {
            _stressDirty = false;
            int n = _cells.Length;
            var stressed = new bool[n];
            for (int i = 0; i < n; i++) stressed[i] = Stressed(i);

            var before = new int[n];
            for (int i = 0; i < n; i++) before[i] = -1;
            for (int a = 0; a < _areas.Count; a++)
                foreach (int i in _areas[a].Cells)
                    if (i < n) before[i] = a;

            var kept = new bool[_areas.Count];
            var fresh = new List<Area>();
            var done = new bool[n];
            var queue = new Queue<int>();
            for (int i = 0; i < n; i++)
            {
                if (!stressed[i] || done[i]) continue;
                var area = new Area { Since = Ticks };
                Area oldest = null;
                done[i] = true;
                queue.Enqueue(i);
                while (queue.Count > 0)
                {
                    int c = queue.Dequeue();
                    area.Cells.Add(c);
                    if (before[c] >= 0)
                    {
                        var old = _areas[before[c]];
                        kept[before[c]] = true;
                        if (oldest == null || old.Since < oldest.Since) oldest = old;
                    }
                    int x = c % Width, y = c / Width;
                    Spread(x - 1, y, stressed, done, queue);
                    Spread(x + 1, y, stressed, done, queue);
                    Spread(x, y - 1, stressed, done, queue);
                    Spread(x, y + 1, stressed, done, queue);
                }
                if (oldest != null)
                {
                    area.Since = oldest.Since;
                    area.Creaks = oldest.Creaks;
                    area.Pebbled = oldest.Pebbled;
                }
                area.Roof = RoofAbove(area.Cells[area.Cells.Count / 2]);
                fresh.Add(area);
            }
            for (int a = 0; a < _areas.Count; a++)
                if (!kept[a]) Emit(MineEventKind.Relieved, -1, _areas[a].Roof);
            _areas = fresh;

            for (int i = 0; i < n; i++)
            {
                bool flag = (_cells[i] & Cell.Stressed) != 0;
                if (flag == stressed[i]) continue;
                SetCell(i, (byte)(stressed[i] ? _cells[i] | Cell.Stressed : _cells[i] & ~Cell.Stressed));
            }
        }

        private void Spread(int x, int y, bool[] stressed, bool[] done, Queue<int> queue)
        {
            if (!In(x, y)) return;
            int i = Index(x, y);
            if (!stressed[i] || done[i]) return;
            done[i] = true;
            queue.Enqueue(i);
        }

        private int RoofAbove(int cell)
        {
            int x = cell % Width, y = cell / Width;
            while (OpenAt(x, y)) y--;
            return In(x, y) ? Index(x, y) : cell;
        }

        public int SecondsOf(Area a) => (int)((Ticks - a.Since) / Math.Max(1, Config.TickRate));

        /// <summary>
        /// Each stressed area's timeline: a creak and dust at each CreakAt second, pebbles at
        /// PebblesAt that may hurt whoever stands under them, and the fall at CollapseAt.
        /// </summary>
        private void Roof()
        {
            List<Area> fallen = null;
            foreach (var a in _areas)
            {
                int sec = SecondsOf(a);
                while (a.Creaks < Config.CreakAt.Length && sec >= Config.CreakAt[a.Creaks])
                {
                    a.Creaks++;
                    Emit(MineEventKind.Creak, -1, a.Roof, sec);
                    Emit(MineEventKind.Dust, -1, a.Roof, sec);
                }
                if (!a.Pebbled && sec >= Config.PebblesAt)
                {
                    a.Pebbled = true;
                    Emit(MineEventKind.Pebbles, -1, a.Roof, sec);
                    foreach (var m in Under(a))
                        if (_rng.Chance(Config.PebblePermille))
                            Hurt(m, _rng.Range(Config.PebbleMin, Config.PebbleMax + 1));
                }
                if (sec >= Config.CollapseAt) (fallen ?? (fallen = new List<Area>())).Add(a);
            }
            if (fallen == null) return;
            foreach (var a in fallen) Collapse(a);
            RecomputeStress();
        }

        private List<Miner> Under(Area a)
        {
            var under = new List<Miner>();
            foreach (var m in _miners)
                foreach (int i in a.Cells)
                    if (Covers(m, i)) { under.Add(m); break; }
            return under;
        }

        /// <summary>
        /// The roof comes down: below it in each of the area's columns, FillRowsBelow rows of open
        /// ground fill with rubble, burying what stood there. Anyone caught is hurt, injured and
        /// stunned, and trapped if buried.
        /// </summary>
        private void Collapse(Area a)
        {
            var caught = Under(a);
            var tops = new Dictionary<int, int>();
            foreach (int i in a.Cells)
            {
                int x = i % Width, y = i / Width;
                if (!tops.TryGetValue(x, out int top) || y < top) tops[x] = y;
            }
            int filled = 0;
            foreach (var kv in tops)
            {
                int x = kv.Key, y = kv.Value;
                while (OpenAt(x, y - 1)) y--;
                for (int r = y; r < y + Math.Max(1, Config.FillRowsBelow) && OpenAt(x, r); r++)
                {
                    SetCell(Index(x, r), (byte)CellKind.Rubble);
                    filled++;
                }
            }
            _areas.Remove(a);
            Emit(MineEventKind.Collapse, -1, a.Roof, filled);

            int rate = Math.Max(1, Config.TickRate);
            foreach (var m in _miners)
                if (!caught.Contains(m) && Buried(m)) caught.Add(m);
            foreach (var m in caught)
            {
                Hurt(m, _rng.Range(Config.CollapseMin, Config.CollapseMax + 1));
                Injure(m);
                m.StunTicks = Config.StunSeconds * rate;
                Emit(MineEventKind.Stunned, m.Actor, FeetCell(m), Config.StunSeconds);
                StopDig(m);
                m.OnLadder = false;
                if (!m.Trapped && Buried(m))
                {
                    m.Trapped = true;
                    m.BreathTicks = Config.BreathSeconds * rate;
                    Emit(MineEventKind.Trapped, m.Actor, FeetCell(m));
                }
            }
        }

        // ----- light and views --------------------------------------------------------

        /// <summary>
        /// Marks in `seen` (one byte a cell, left as it is elsewhere) the cells the miner's light
        /// reaches: within RadiusOf of the lamp at chest height, with nothing solid between.
        /// </summary>
        public void LightFrom(Miner m, byte[] seen)
        {
            if (m == null || seen == null) return;
            int chestY = m.Y - Config.BodyHeight / 2;
            int sx = FloorDiv(m.X, Unit), sy = FloorDiv(chestY, Unit);
            long reachUnits = (long)RadiusOf(m) * Unit / 1000;
            long reach2 = reachUnits * reachUnits;
            int cells = (int)(reachUnits / Unit) + 1;
            for (int y = sy - cells; y <= sy + cells; y++)
                for (int x = sx - cells; x <= sx + cells; x++)
                {
                    if (!In(x, y)) continue;
                    int i = Index(x, y);
                    if (i >= seen.Length) continue;
                    long dx = x * Unit + Unit / 2 - m.X, dy = y * Unit + Unit / 2 - chestY;
                    if ((x != sx || y != sy) && dx * dx + dy * dy > reach2) continue;
                    if (Clear(sx, sy, x, y)) seen[i] = 1;
                }
        }

        /// <summary>Nothing solid on the line between two cells, their own two not counted.</summary>
        private bool Clear(int x0, int y0, int x1, int y1)
        {
            int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
            int stepX = x0 < x1 ? 1 : -1, stepY = y0 < y1 ? 1 : -1;
            int err = dx + dy, x = x0, y = y0;
            while (true)
            {
                if (x == x1 && y == y1) return true;
                if ((x != x0 || y != y0) && SolidAt(x, y)) return false;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += stepX; }
                if (e2 <= dx) { err += dx; y += stepY; }
            }
        }

        /// <summary>
        /// Every miner's sight: what their own light reaches, and what the others' light shows
        /// within SeeCols by SeeRows of them. What they see goes into their view.
        /// </summary>
        private void See()
        {
            if (_replica) return;
            int n = _cells.Length;
            foreach (var m in _miners)
            {
                if (!_lit.TryGetValue(m.Actor, out var lit) || lit.Length != n) _lit[m.Actor] = lit = new byte[n];
                else Array.Clear(lit, 0, n);
                LightFrom(m, lit);
            }
            int halfCols = Config.SeeCols / 2, halfRows = Config.SeeRows / 2;
            foreach (var m in _miners)
            {
                var view = ViewOf(m.Actor);
                var sight = view.Sight;
                Array.Clear(sight, 0, sight.Length);
                var own = _lit[m.Actor];
                for (int i = 0; i < n; i++) sight[i] = own[i];
                int mx = FloorDiv(m.X, Unit), my = FloorDiv(m.Y - Config.BodyHeight / 2, Unit);
                foreach (var o in _miners)
                {
                    if (o == m) continue;
                    var theirs = _lit[o.Actor];
                    for (int y = Math.Max(0, my - halfRows); y <= Math.Min(Height - 1, my + halfRows); y++)
                        for (int x = Math.Max(0, mx - halfCols); x <= Math.Min(Width - 1, mx + halfCols); x++)
                            if (theirs[Index(x, y)] != 0) sight[Index(x, y)] = 1;
                }
                for (int i = 0; i < n; i++)
                {
                    if (sight[i] == 0) continue;
                    _known[i] = true;
                    if (view.Cells[i] == _cells[i]) continue;
                    view.Cells[i] = _cells[i];
                    view.Mark(i);
                }
            }
        }

        private View ViewOf(int actor)
        {
            if (_views.TryGetValue(actor, out var view)) return view;
            int n = _cells.Length;
            view = new View { Cells = new byte[n], Sight = new byte[n], Marked = new bool[n] };
            for (int i = 0; i < n; i++)
                view.Cells[i] = i / Width < Config.SurfaceRows ? _cells[i] : Cell.Unknown;
            _views[actor] = view;
            return view;
        }

        /// <summary>Whether the viewer sees the cell right now.</summary>
        public bool Seen(int viewer, int cell)
        {
            return _views.TryGetValue(viewer, out var view) && cell >= 0 && cell < view.Sight.Length
                && view.Sight[cell] != 0;
        }

        /// <summary>The cell as the actor last saw it; Cell.Unknown if never.</summary>
        public byte ViewCell(int actor, int cell)
        {
            if (cell < 0 || cell >= _cells.Length) return Cell.Unknown;
            if (_replica) return _cells[cell];
            return _views.TryGetValue(actor, out var view) ? view.Cells[cell] : Cell.Unknown;
        }

        /// <summary>
        /// The cells of the actor's view that changed since the last call, into `into`. True when
        /// the grid changed size since, so the whole view follows and the size must go first.
        /// </summary>
        public bool TakeViewDelta(int actor, List<int> into)
        {
            into.Clear();
            if (_replica || !_views.TryGetValue(actor, out var view)) return false;
            into.AddRange(view.Dirty);
            foreach (int i in view.Dirty) view.Marked[i] = false;
            view.Dirty.Clear();
            bool full = view.Full;
            view.Full = false;
            return full;
        }

        /// <summary>
        /// The actor's whole view as bytes for <see cref="Replica"/>: the grid's size, the mouth,
        /// the cells as the actor knows them and the heaps on them. Sending it brings a suspended
        /// miner back.
        /// </summary>
        public byte[] EncodeView(int actor)
        {
            var m = Get(actor);
            if (m != null) m.Suspended = false;
            bool fresh = !_views.ContainsKey(actor);
            var view = ViewOf(actor);
            if (fresh && m != null) See();

            var w = new MineWire.Writer();
            w.Var(ViewVersion);
            w.Var((int)(uint)Seed);
            w.Var((int)(uint)(Seed >> 32));
            w.Var(Width);
            w.Var(Height);
            w.Var(MouthX);
            w.Var(MouthTop);
            w.Var(MouthBottom);
            WriteRuns(w, _replica ? _cells : view.Cells);
            int heaps = 0;
            foreach (var kv in _heaps)
                if (ViewCell(actor, kv.Key) != Cell.Unknown) heaps++;
            w.Var(heaps);
            foreach (var kv in _heaps)
            {
                if (ViewCell(actor, kv.Key) == Cell.Unknown) continue;
                w.Var(kv.Key);
                WriteLoad(w, kv.Value);
            }
            return w.ToArray();
        }

        /// <summary>
        /// A client's copy of the mine from the actor's encoded view. Throws InvalidDataException
        /// on bytes that do not make one.
        /// </summary>
        public static MineSim Replica(int actor, byte[] bytes, MineConfig config)
        {
            var r = new MineWire.Reader(bytes);
            if (r.Var() != ViewVersion) throw new InvalidDataException("not a mine view");
            ulong seed = (uint)r.Var() | (ulong)(uint)r.Var() << 32;
            int w = r.Var(), h = r.Var();
            CheckSize(w, h);
            var sim = new MineSim(config, seed, w, h) { _replica = true, _viewer = actor };
            sim.MouthX = r.Var();
            sim.MouthTop = r.Var();
            sim.MouthBottom = r.Var();
            ReadRuns(r, sim._cells);
            int heaps = r.Var();
            if (heaps < 0 || heaps > w * h) throw new InvalidDataException("broken heaps");
            for (int i = 0; i < heaps; i++)
            {
                int cell = r.Var();
                var load = ReadLoad(r, sim.Config);
                if (cell >= 0 && cell < w * h && !load.Empty) sim._heaps[cell] = load;
            }
            return sim;
        }

        private static void CheckSize(int w, int h)
        {
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096 || (long)w * h > 1 << 22)
                throw new InvalidDataException("a mine of a broken size");
        }

        /// <summary>A replica's cell as the host says its miner now sees it.</summary>
        public void ApplyView(int actor, int cell, byte value)
        {
            if (!_replica || cell < 0 || cell >= _cells.Length) return;
            SetCell(cell, value);
        }

        /// <summary>The host's grid changed size: the replica follows, keeping what it knows.</summary>
        public void ResizeReplica(int width, int height)
        {
            if (!_replica || width == Width && height == Height) return;
            CheckSize(width, height);
            Resize(width, height);
        }

        /// <summary>A miner as the host shows them to a replica; made on first sight.</summary>
        public Miner Upsert(int actor, string name, int x, int y, int facing, int digCell, MineLamp lamp,
            bool lampLit, int stun, bool trapped)
        {
            var m = Get(actor);
            if (m == null)
            {
                m = new Miner { Actor = actor, X = x, Y = y, FallTop = y, Stamina = Config.StaminaMax * 1000 };
                _miners.Add(m);
            }
            if (name != null) m.Name = name;
            m.Vx = x - m.X;
            m.X = x;
            m.Y = y;
            m.Facing = facing < 0 ? -1 : 1;
            if (digCell != m.DigCell)
            {
                m.DigMs = 0;
                m.DigTicks = 0;
            }
            m.DigCell = digCell;
            m.Lamp = lamp;
            m.LampLit = lampLit;
            m.StunTicks = stun;
            m.Trapped = trapped;
            m.Grounded = OnFloor(m);
            return m;
        }

        public void Remove(int actor)
        {
            _miners.RemoveAll(m => m.Actor == actor);
        }

        /// <summary>A miner's status as the host has it; fuel in seconds, stamina -1 to keep
        /// the replica's own.</summary>
        public void SetStatus(int actor, int hp, int props, int ladders, int tallow, int fuel, bool injured,
            bool trapped, int breath, int stamina, bool winded)
        {
            var m = Get(actor);
            if (m == null) return;
            m.Hp = hp;
            m.Props = props;
            m.Ladders = ladders;
            m.Tallow = tallow;
            m.FuelTicks = fuel * Config.TickRate;
            m.Injured = injured;
            m.Trapped = trapped;
            m.BreathTicks = breath;
            if (stamina >= 0) m.Stamina = stamina;
            m.Winded = winded;
        }

        public void SetLoad(int actor, string[] items, int[] counts)
        {
            var m = Get(actor);
            if (m == null) return;
            m.Load.Clear();
            for (int i = 0; i < items.Length && i < counts.Length; i++)
                m.Load.Add(items[i], counts[i], Config.GramsOf(items[i]));
        }

        // ----- keeping ----------------------------------------------------------------

        /// <summary>
        /// The mine's lasting state as bytes for <see cref="FromSnapshot"/>: the grid, what has
        /// been seen, heaps, props, the ore still hidden, the day's tallies and every view. The
        /// miners are not in it: a restored mine starts empty.
        /// </summary>
        public byte[] Snapshot()
        {
            var w = new MineWire.Writer();
            w.Var(SnapshotVersion);
            WriteU64(w, Seed);
            WriteU64(w, _rng.State);
            WriteU64(w, (ulong)Ticks);
            w.Var(_day);
            w.Var(Width);
            w.Var(Height);
            w.Var(MouthX);
            w.Var(MouthTop);
            w.Var(MouthBottom);
            w.Bytes(_cells);
            var known = new byte[(_known.Length + 7) / 8];
            for (int i = 0; i < _known.Length; i++)
                if (_known[i]) known[i >> 3] |= (byte)(1 << (i & 7));
            w.Bytes(known);
            w.Var(_heaps.Count);
            foreach (var kv in _heaps)
            {
                w.Var(kv.Key);
                WriteLoad(w, kv.Value);
            }
            w.Var(_propOwners.Count);
            foreach (var kv in _propOwners)
            {
                w.Var(kv.Key);
                w.Zig(kv.Value);
            }
            w.Var(_veins.Count);
            foreach (var v in _veins)
            {
                w.Var(v.Day);
                w.U8((byte)v.Kind);
                w.Var(v.Cells.Count);
                foreach (int i in v.Cells) w.Var(i);
            }
            w.Var(_dugToday.Count);
            foreach (var kv in _dugToday)
            {
                w.Zig(kv.Key);
                w.Var(kv.Value);
            }
            w.Var(_carry.Count);
            foreach (var kv in _carry)
            {
                w.U8((byte)kv.Key);
                w.Var(kv.Value);
            }
            w.Var(_views.Count);
            foreach (var kv in _views)
            {
                w.Zig(kv.Key);
                WriteRuns(w, kv.Value.Cells);
            }
            return w.ToArray();
        }

        /// <summary>A mine back from its snapshot, under the rules of `config`. Throws
        /// InvalidDataException on bytes that do not make one.</summary>
        public static MineSim FromSnapshot(byte[] bytes, MineConfig config)
        {
            var r = new MineWire.Reader(bytes);
            if (r.Var() != SnapshotVersion) throw new InvalidDataException("not a mine snapshot");
            ulong seed = ReadU64(r);
            ulong state = ReadU64(r);
            long ticks = (long)ReadU64(r);
            int day = r.Var();
            int w = r.Var(), h = r.Var();
            CheckSize(w, h);
            var sim = new MineSim(config, seed, w, h);
            sim._rng.State = state;
            sim.Ticks = Math.Max(0, ticks);
            sim._day = day;
            sim.MouthX = r.Var();
            sim.MouthTop = r.Var();
            sim.MouthBottom = r.Var();
            int n = w * h;
            var cells = r.Bytes();
            if (cells.Length != n) throw new InvalidDataException("broken cells");
            sim._cells = cells;
            var known = r.Bytes();
            if (known.Length != (n + 7) / 8) throw new InvalidDataException("broken sight");
            for (int i = 0; i < n; i++) sim._known[i] = (known[i >> 3] & (1 << (i & 7))) != 0;
            int heaps = Count(r, n);
            for (int k = 0; k < heaps; k++)
            {
                int cell = r.Var();
                var load = ReadLoad(r, sim.Config);
                if (cell >= 0 && cell < n && !load.Empty) sim._heaps[cell] = load;
            }
            int props = Count(r, n);
            for (int k = 0; k < props; k++)
            {
                int cell = r.Var();
                int owner = r.Zig();
                if (cell >= 0 && cell < n) sim._propOwners[cell] = owner;
            }
            int veins = Count(r, n);
            for (int k = 0; k < veins; k++)
            {
                var vein = new Vein { Day = r.Var(), Kind = (CellKind)r.U8() };
                int count = Count(r, n);
                for (int c = 0; c < count; c++)
                {
                    int cell = r.Var();
                    if (cell >= 0 && cell < n) vein.Cells.Add(cell);
                }
                sim._veins.Add(vein);
            }
            int dug = Count(r, n);
            for (int k = 0; k < dug; k++)
            {
                int actor = r.Zig();
                sim._dugToday[actor] = r.Var();
            }
            int carry = Count(r, 16);
            for (int k = 0; k < carry; k++)
            {
                var kind = (CellKind)r.U8();
                sim._carry[kind] = r.Var();
            }
            int views = Count(r, 1 << 16);
            for (int k = 0; k < views; k++)
            {
                int actor = r.Zig();
                var view = new View { Cells = new byte[n], Sight = new byte[n], Marked = new bool[n], Full = true };
                ReadRuns(r, view.Cells);
                sim._views[actor] = view;
            }
            sim._stressDirty = true;
            sim.RecomputeStress();
            sim.Events.Clear();
            return sim;
        }

        private static int Count(MineWire.Reader r, int max)
        {
            int n = r.Var();
            if (n < 0 || n > max) throw new InvalidDataException("a broken count");
            return n;
        }

        private static void WriteU64(MineWire.Writer w, ulong v)
        {
            w.Var((int)(uint)v);
            w.Var((int)(uint)(v >> 32));
        }

        private static ulong ReadU64(MineWire.Reader r) => (uint)r.Var() | (ulong)(uint)r.Var() << 32;

        /// <summary>Cells as runs of one value: the count of runs, then each run's length and value.</summary>
        private static void WriteRuns(MineWire.Writer w, byte[] cells)
        {
            int runs = 0;
            for (int i = 0; i < cells.Length; i++)
                if (i == 0 || cells[i] != cells[i - 1]) runs++;
            w.Var(runs);
            for (int i = 0; i < cells.Length;)
            {
                int j = i;
                while (j < cells.Length && cells[j] == cells[i]) j++;
                w.Var(j - i);
                w.U8(cells[i]);
                i = j;
            }
        }

        private static void ReadRuns(MineWire.Reader r, byte[] into)
        {
            int runs = Count(r, into.Length);
            int at = 0;
            for (int k = 0; k < runs; k++)
            {
                int len = r.Var();
                byte v = r.U8();
                if (len <= 0 || at + len > into.Length) throw new InvalidDataException("broken cell runs");
                for (int i = 0; i < len; i++) into[at++] = v;
            }
            if (at != into.Length) throw new InvalidDataException("cell runs too short");
        }

        private static void WriteLoad(MineWire.Writer w, Load load)
        {
            w.Var(load.Items.Count);
            for (int i = 0; i < load.Items.Count; i++)
            {
                w.Str(load.Items[i]);
                w.Var(load.Counts[i]);
            }
        }

        private static Load ReadLoad(MineWire.Reader r, MineConfig config)
        {
            int n = Count(r, 256);
            var load = new Load();
            for (int i = 0; i < n; i++)
            {
                string item = r.Str();
                load.Add(item, r.Var(), config.GramsOf(item));
            }
            return load;
        }

        // ----- events -----------------------------------------------------------------

        private void Emit(MineEventKind kind, int actor, int cell, int a = 0, int b = 0, string item = null)
        {
            Events.Add(new MineEvent { Kind = kind, Actor = actor, Cell = cell, A = a, B = b, Item = item });
        }

        // ----- parts ------------------------------------------------------------------

        /// <summary>
        /// One miner in the mine. X is the middle of the body and Y the soles, in sim units;
        /// Stamina is in thousandths of a point.
        /// </summary>
        public sealed class Miner
        {
            public int Actor;
            public string Name = "";
            public int X, Y;
            public int Vx, Vy;
            public int Facing = 1;
            public bool Grounded;
            public bool OnLadder;
            /// <summary>The cell being dug, or -1.</summary>
            public int DigCell = -1;
            public int Hp = 100, MaxHp = 100;
            public int Mining;
            public MineTool Tool;
            public MineLamp Lamp;
            public bool LampLit;
            public bool Basket;
            public HandItem Hand;
            public int FuelTicks;
            public int Tallow;
            public int Props, Ladders;
            public int Stamina;
            public bool Winded;
            public bool Injured;
            public bool Trapped;
            /// <summary>Air left to a buried miner.</summary>
            public int BreathTicks;
            public int StunTicks;
            /// <summary>The highest point of the fall under way; a landing is measured from it.</summary>
            public int FallTop;
            public readonly Load Load = new Load();

            public int StaminaPoints => Stamina / 1000;

            internal int IntentX, IntentY;
            internal int JumpBuffer;
            internal bool Airborne;
            internal int DigMs, DigTicks;
            internal int Wear;
            internal bool Suspended;
            internal long SuspendedAt;
        }

        /// <summary>A connected stretch of open cells under a stressed roof, timed from Since.</summary>
        public sealed class Area
        {
            public readonly List<int> Cells = new List<int>();
            public long Since;
            internal int Roof;
            internal int Creaks;
            internal bool Pebbled;
        }

        /// <summary>What one actor has seen: the cells as last seen, what is in sight now, and
        /// the cells changed since the last delta.</summary>
        private sealed class View
        {
            public byte[] Cells;
            public byte[] Sight;
            public bool[] Marked;
            public readonly List<int> Dirty = new List<int>();
            public bool Full;

            public void Mark(int i)
            {
                if (Marked[i]) return;
                Marked[i] = true;
                Dirty.Add(i);
            }
        }

        /// <summary>Ore laid on one day, taken back if nobody sees any of it in time.</summary>
        private sealed class Vein
        {
            public int Day;
            public CellKind Kind;
            public readonly List<int> Cells = new List<int>();
        }
    }
}
