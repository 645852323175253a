using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Wire.Sim
{
    /// <summary>
    /// A virtual area full of authority-simulated things on a real server stack.
    ///
    /// It owns a <see cref="SessionServer"/> on one loopback endpoint and a <see cref="ReplicationServer"/>
    /// above it, runs both on the game's fixed step, and gives every connected account a real body it can
    /// move, lose, regain and log out from.
    /// </summary>
    public sealed class SimWorld
    {
        // --- BODY STATE BITS ----------------------------------------------------------------------------
        //
        // The low state bits a simulated body carries in its flags: sprinting, moving and standing in the
        // crowd. The top bit (0x8000) marks a body that has just teleported.
        public const ushort SprintFlag = 1 << 0;
        public const ushort MovingFlag = 1 << 1;
        public const ushort CrowdFlag = 1 << 2;

        /// <summary>
        /// The disconnect reason a clean client quit produces on the server.
        /// </summary>
        public const string LeaveReason = "Quit";

        // --- CONFIGURATION ------------------------------------------------------------------------------

        private readonly SimWorldConfig _cfg;
        private readonly System.Random _rng;

        // --- ENTITIES (fixed arrays; no per-frame allocation) --------------------------------------------

        private readonly SimEntity[] _e;
        /// <summary>
        /// A stack of freed slots, with _freeCount as its height.
        /// </summary>
        private readonly int[] _free;
        private int _freeCount;

        /// <summary>NetId to slot. Ids are never reused.</summary>
        private readonly Dictionary<uint, int> _slotOf;
        private uint _nextId = 1u;

        private int _high; // one past the highest live slot
        private int _live;

        /// <summary>
        /// What the server knows each body was at, one position per server frame.
        /// </summary>
        public readonly SimTruth Truth;

        /// <summary>NPCs drawn into the crowd, by slot.</summary>
        private readonly List<int> _crowd = new(64);
        private bool _crowdOn;

        // --- WORLD OBJECTS ------------------------------------------------------------------------------

        /// <summary>Containers, in <see cref="SimWorldConfig.ChestSpot"/> order.</summary>
        private readonly SimChest[] _chests;
        /// <summary>Doors or lamps, as sets of bits broadcast on change.</summary>
        private readonly bool[] _fixtures;
        /// <summary>Items minted, per content id, so the conservation check is a sum and not a scan.</summary>
        private readonly long[] _minted;

        // --- CLOCK --------------------------------------------------------------------------------------

        private double _now;
        private long _frame = -1; // the frame being simulated; -1 before the first

        // --- NETWORK ------------------------------------------------------------------------------------

        public readonly LoopbackHub Hub;
        public readonly Admission Admission;
        public readonly SessionServer Session;
        public readonly ReplicationServer Replication;

        public SimWorldStats Stats;
        public readonly List<string> LeaveReasons = new();

        /// <summary>
        /// The round-trip time of a peer in milliseconds, when a test wants to set it.
        /// </summary>
        public Func<ulong, int> RttMsOf; // when null the world answers with the session's own echo estimate
        /// <summary>Called as each player finishes loading, after their body exists.</summary>
        public event Action<SimPlayer> PlayerSpawned;

        /// <summary>Peer to simulated player; <see cref="_playerList"/> is the same set, stable in order of arrival, for the scans.</summary>
        private readonly Dictionary<ulong, SimPlayer> _players = new();
        /// <summary>
        /// The same players in the order they arrived; removal is stable, so a scan found the same body
        /// first on every run.
        /// </summary>
        private readonly List<SimPlayer> _playerList = new();
        /// <summary>Inventories by account, so a returning account reattaches to its bag.</summary>
        private readonly Dictionary<string, BagModel> _bags = new(StringComparer.Ordinal);

        // Scratch, reused every frame.
        private readonly byte[] _blob = new byte[255];
        private readonly BitWriter _snap = new(1214);
        private readonly List<NetId> _entered = new(64);
        private readonly List<NetId> _left = new(64);
        private readonly List<ulong> _peers = new(32);
        private readonly List<BagDelta> _bagDeltas = new(16);
        private readonly List<ContainerDelta> _chestDeltas = new(16);
        private readonly OwnerStatePacket _owner = new();
        private readonly List<int> _pickScratch = new(256);

        // --- SETUP --------------------------------------------------------------------------------------

        public SimWorld(SimWorldConfig cfg, LoopbackHub hub, Admission admission, WelcomeInfo welcome)
        {
            _cfg = cfg ?? new SimWorldConfig();
            // A null config falls back to defaults. FrameHz must be exactly twice TickHz, for
            // example 60 frames needs a TickHz of 30, because ticks and captures are counted as
            // pairs of frames.
            if (_cfg.Replication == null || _cfg.FrameHz != 2 * _cfg.Replication.TickHz)
            {
                throw new ArgumentException(
                    $"SimWorld runs exactly two server frames per net tick: FrameHz {_cfg.FrameHz} needs TickHz " +
                    $"{_cfg.FrameHz / 2d} (it is {(_cfg.Replication == null ? 0 : _cfg.Replication.TickHz)})",
                    nameof(cfg));
            }
            // One seeded generator makes every random choice in a fixed order. The same seed and
            // the same sequence of calls repeat a run, and one extra draw anywhere shifts every
            // later one.
            _rng = new System.Random(_cfg.Seed);
            Hub = hub ?? throw new ArgumentNullException(nameof(hub));
            Admission = admission ?? throw new ArgumentNullException(nameof(admission));

            _e = new SimEntity[_cfg.Capacity];
            _free = new int[_cfg.Capacity];
            _slotOf = new Dictionary<uint, int>(_cfg.Capacity);
            Truth = new SimTruth(_cfg.Capacity, _cfg.Replication.TickHz);

            Replication = new ReplicationServer(_cfg.Capacity, _cfg.Replication);
            Session = new SessionServer(hub.Server, admission) { Welcome = welcome, TickHz = _cfg.Replication.TickHz };
            Session.Route(3, new Action<ulong, BitReader>(OnOwnerState));
            Session.Route(4, new Action<ulong, BitReader>(OnRequest));
            Session.Readied += OnReadied;
            Session.Left += OnLeft;

            _fixtures = new bool[_cfg.Fixtures];
            _minted = new long[_cfg.Contents];

            // Every chest starts with three random stacks; the ledger of that filling has nobody to tell.
            _chests = new SimChest[_cfg.Chests];
            for (var i = 0; i < _chests.Length; i++)
            {
                var model = new ContainerModel(_cfg.ChestSlots);
                _chests[i] = new SimChest { Key = WorldKey.Of("sim:chest:" + i), Pos = _cfg.ChestSpot(i), Model = model };
                for (var n = 0; n < 3; n++)
                {
                    model.Add(ItemKey.Plain((ushort)_rng.Next(_cfg.Contents)), (uint)_rng.Next(1, 6), -1, null);
                }
                // The filling's ledger is drained and thrown away, so the first FlushChests does
                // not send these starting stacks to viewers as deltas.
                model.Drain(_chestDeltas);
                _chestDeltas.Clear();
            }

            for (var i = 0; i < _cfg.Npcs; i++)
            {
                AddNpc(RandomPoint());
            }
            for (var i = 0; i < _cfg.Animals; i++)
            {
                AddAnimal(RandomPoint(), i);
            }
            for (var i = 0; i < _cfg.Items; i++)
            {
                // Starting ground items and chest stacks pass through without adding to the minted
                // counts.
                AddItem((ushort)_rng.Next(_cfg.Contents), (uint)_rng.Next(1, 4), RandomPoint(), false);
            }
            for (var i = 0; i < _cfg.Props; i++)
            {
                AddProp(RandomPoint(), i);
            }
            WarmGrid();
        }

        /// <summary>
        /// Walk a throwaway entity over every cell of the area and one cell beyond, so the replication's
        /// grid has all its cells before the first frame.
        /// </summary>
        private void WarmGrid()
        {
            var cell = _cfg.Replication.CellSize;
            var a = _cfg.Area;
            // The probe takes an id from the same counter, so that id is never given to a real
            // entity.
            var probe = new NetId(_nextId++);
            Replication.Add(probe, EntityKind.None, 0);
            // The walk runs from one cell before the area's edge to one cell past the other, on
            // both axes.
            for (var x = a.xMin - cell; x <= a.xMax + cell; x += cell)
            {
                for (var y = a.yMin - cell; y <= a.yMax + cell; y += cell)
                {
                    Replication.SetPosition(probe, new Vector2(x, y));
                }
            }
            Replication.Remove(probe);
        }

        // --- FRAME STEP ---------------------------------------------------------------------------------

        /// <summary>
        /// One server frame: receive everything that has arrived, simulate, and — every second frame,
        /// which is a net tick — capture; then send to whoever's turn it is.
        /// </summary>
        public void Frame(double now)
        {
            _frame++;
            _now = now;
            Stats.ServerFrames++;

            // Input is taken before Simulate, so packages and requests that arrived act on this
            // frame's capture. Flush comes last and carries every record written during the frame.
            Session.Receive(now);
            var dt = 1f / _cfg.FrameHz;
            Simulate(dt);

            var tick = Tick;
            // Frame 0 is even, so each tick is captured once, on its first frame. For example,
            // frames 4 and 5 are both tick 2, and the capture happens at frame 4.
            if ((_frame & 1) == 0)
            {
                Capture(tick);
                CloseFarViewers();
                Stats.Ticks++;
            }

            // Each player's snapshot goes out on their own parity of frames, so sends are spread evenly
            // through the tick rather than arriving in two large bursts.
            var even = (int)(_frame & 1);
            for (var i = 0; i < _playerList.Count; i++)
            {
                var player = _playerList[i];
                if (player.Spawned && ((int)(player.Peer & 1) == even))
                {
                    SendSnapshot(player, tick);
                }
            }

            Session.Flush();
        }

        public SimWorldConfig Config => _cfg;
        public double Now => _now;
        public long FrameIndex => _frame;
        /// <summary>
        /// Before the first frame, Tick reads 0.
        /// </summary>
        public uint Tick => _frame >= 0 ? (uint)(_frame / 2) : 0;
        public double SimSeconds => Math.Max(0, _frame) / (double)_cfg.FrameHz;
        public int EntityCount => _live;
        public int HighSlot => _high;
        public IReadOnlyList<SimPlayer> Players => _playerList;
        public int ChestCount => _chests.Length;
        public SimChest Chest(int i) => _chests[i];
        public bool FixtureOn(int i) => _fixtures[i];
        public int FixtureCount => _fixtures.Length;
        public bool CrowdActive => _crowdOn;

        public SimPlayer PlayerOf(ulong peer) => _players.TryGetValue(peer, out var p) ? p : null;

        /// <summary>
        /// Find a live slot by NetId, if it is one.
        /// </summary>
        public bool TryGetSlot(uint id, out int slot) => _slotOf.TryGetValue(id, out slot);

        /// <summary>The entity in a slot. The caller knows it is live; out of range is the caller's error, not this method's.</summary>
        public ref SimEntity Entity(int slot) => ref _e[slot];

        /// <summary>
        /// How many items of a content id the simulation has minted.
        /// </summary>
        public long Minted(int content) => _minted[content];

        // --- SCENARIO EVENTS ----------------------------------------------------------------------------

        /// <summary>Put a ground item where a test wants one, on the same path the simulation mints by.</summary>
        public uint SpawnItem(ushort content, uint amount, Vector2 at)
        {
            if (content >= _cfg.Contents || amount == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(content));
            }
            return _e[AddItem(content, amount, at, minted: true)].Id;
        }

        private Vector2 RandomPoint()
        {
            var a = _cfg.Area;
            return new Vector2(a.x + (float)_rng.NextDouble() * a.width,
                               a.y + (float)_rng.NextDouble() * a.height);
        }

        private Vector2 NearPoint(Vector2 from, float range)
        {
            var a = _cfg.Area;
            var p = from + new Vector2((float)(_rng.NextDouble() * 2 - 1), (float)(_rng.NextDouble() * 2 - 1)) * range;
            return new Vector2(Mathf.Clamp(p.x, a.xMin + 1, a.xMax - 1), Mathf.Clamp(p.y, a.yMin + 1, a.yMax - 1));
        }

        // --- ENTITY LIFECYCLE ---------------------------------------------------------------------------

        private int NewSlot(SimRole role, EntityKind kind, ulong owner)
        {
            int slot;
            // Freed slots are reused last in, first out before the high mark grows. Ids always
            // come fresh from _nextId, so a reused slot never carries an old id.
            if (_freeCount > 0)
            {
                slot = _free[--_freeCount];
            }
            else if (_high < _e.Length)
            {
                slot = _high++;
            }
            else
            {
                throw new InvalidOperationException($"The simulated world is full ({_e.Length})");
            }

            var id = _nextId++;
            _e[slot] = new SimEntity
            {
                Id = id,
                Role = role,
                Kind = kind,
                Live = true,
                Peer = owner,
                Health = 255,
                Stamina = 255,
            };
            // Add throws on a duplicate, and _nextId only ever increases.
            _slotOf.Add(id, slot);
            Truth.Reset(slot, id);
            Replication.Add(new NetId(id), kind, owner);

            _live++;
            return slot;
        }

        private int AddNpc(Vector2 at)
        {
            var slot = NewSlot(SimRole.Npc, EntityKind.Npc, 0);
            ref var e = ref _e[slot];
            e.Pos = e.Goal = at;
            e.Accel = _cfg.NpcAccel;
            // The first thought is staggered over 0 to 3 seconds so the NPCs do not all decide on
            // the same frame.
            e.Until = SimSeconds + _rng.NextDouble() * 3;

            e.Binding = Binding.Body(1, e.Id);
            e.BlobBytes = (byte)(30 + _rng.Next(30));
            e.BlobSeed = e.Id;
            // A 12-bit random value is placed in bits 18 to 29. At most, 4095 << 18 is 0x3FFC0000.
            e.Weapon = (uint)(_rng.Next(1 << 12) << 18);
            Truth.Add(slot, SimTick, e.Pos, Vector2.zero, false);
            Capture(slot, Tick);
            return slot;
        }

        private int AddAnimal(Vector2 at, int index)
        {
            var slot = NewSlot(SimRole.Animal, EntityKind.Animal, 0);
            ref var e = ref _e[slot];
            e.Pos = e.Goal = at;
            e.Accel = _cfg.AnimalAccel;
            e.Until = SimSeconds + _rng.NextDouble() * 6;

            // Eight animals share a herd key. For example, index 19 gives herd 0xA002, member 3.
            e.Binding = Binding.Herd(0xA000UL + (ulong)(index / 8), (byte)(index % 8),
                                     (uint)_rng.Next());
            e.BlobBytes = 8;
            e.BlobSeed = e.Id;
            Truth.Add(slot, SimTick, e.Pos, Vector2.zero, false);
            Capture(slot, Tick);
            return slot;
        }

        private int AddItem(ushort content, uint amount, Vector2 at, bool minted)
        {
            var slot = NewSlot(SimRole.Item, EntityKind.Item, 0);
            ref var e = ref _e[slot];
            e.Pos = e.Goal = at;
            e.Content = content;
            e.Amount = amount;
            e.Aux = amount;
            // The thing is base content with no handle.
            e.Binding = Binding.Content(new ContentId(content));
            e.BlobBytes = 4;
            e.BlobSeed = e.Id;
            Truth.Add(slot, SimTick, e.Pos, Vector2.zero, false);
            Capture(slot, Tick);
            if (minted)
            {
                _minted[content] += amount;
                Stats.Minted += amount;
            }
            return slot;
        }

        private int AddProp(Vector2 at, int index)
        {
            var slot = NewSlot(SimRole.Prop, EntityKind.Prop, 0);
            ref var e = ref _e[slot];
            e.Pos = e.Goal = at;
            e.Accel = 5f; // friction, so a kick stops
            e.Binding = Binding.Scene(new WorldKey(0xB0000UL + (ulong)index));
            e.BlobBytes = 2;
            e.BlobSeed = e.Id;
            Truth.Add(slot, SimTick, e.Pos, Vector2.zero, false);
            Capture(slot, Tick);
            return slot;
        }

        /// <summary>The net tick the server is at: two frames to the tick.</summary>
        public double SimTick => Math.Max(0, _frame / 2.0);

        /// <summary>
        /// Stop the simulated motion: bodies stay where they are and nothing spawns or despawns, while the
        /// wire, the round trip, admission and requests run on untouched.
        /// </summary>
        public bool Frozen;

        private void Remove(int slot, DespawnReason why)
        {
            var id = new NetId(_e[slot].Id);
            _peers.Clear();
            // Peers are gathered while the id is still registered; Replication.Remove comes after.
            Replication.Peers(id, _peers);
            for (var i = 0; i < _peers.Count; i++)
            {
                SimRecords.WriteDespawn(Session.Record(_peers[i], (int)Rec.Despawn), id, why);
                Session.EndRecord(_peers[i]);
                Stats.Despawns++;
            }
            Replication.Remove(id);

            _slotOf.Remove(id.Value);
            // _high is not lowered, so every scan up to _high must test Live. The freed slot goes
            // on top of the stack and is the next one NewSlot hands out.
            _e[slot] = default;
            Truth.Reset(slot, 0);
            _free[_freeCount++] = slot;
            _live--;
        }

        // --- SIMULATION ---------------------------------------------------------------------------------

        private void Simulate(float dt)
        {
            var t = SimSeconds;
            var tick = SimTick;
            if (!Frozen)
            {
                UpdateCrowd(t);
            }

            for (var slot = 0; slot < _high; slot++)
            {
                ref var e = ref _e[slot];
                if (!e.Live || e.Role == SimRole.Player)
                {
                    continue;
                }
                // Cleared every frame, so Jumped marks only the frame of a teleport in the truth
                // record.
                e.Jumped = false;

                if (Frozen)
                {
                    // A frozen body stops where it is and does not think.
                    e.Speed = 0;
                    e.Mode = 0;
                    e.Until = 0;
                }

                // While frozen, the role is swapped for Item, which has no case, so nobody thinks
                // or kicks. Steer still runs with Speed zero and brings a moving body to rest at
                // its own acceleration.
                switch (Frozen ? SimRole.Item : e.Role)
                {
                    case SimRole.Npc:
                        ThinkNpc(ref e, t);
                        break;
                    case SimRole.Animal:
                        ThinkAnimal(ref e, t);
                        break;
                    case SimRole.Prop:
                        // The kick rate is divided among the props, with Math.Max guarding zero
                        // props. Only a prop at rest can be kicked.
                        if (e.Vel.sqrMagnitude < 1e-6f && _rng.NextDouble() < _cfg.PropKicksPerSecond / Math.Max(1, _cfg.Props) * dt)
                        {
                            var a = (float)(_rng.NextDouble() * Math.PI * 2);
                            e.Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (3f + (float)_rng.NextDouble() * 2f);
                        }
                        break;
                }

                if (e.Role == SimRole.Item)
                {
                    // Items record a truth sample every frame, with zero velocity and no jump.
                    Truth.Add(slot, tick, e.Pos, Vector2.zero, false);
                    continue; // nothing moves
                }

                if (e.Role == SimRole.Prop)
                {
                    // Pure friction: the only thing that moves a prop is a kick, and it slows to rest.
                    var speed = e.Vel.magnitude;
                    if (speed > 0f)
                    {
                        // Speed falls by Accel * dt per frame. With Accel 5 at 60 frames that is
                        // about 0.083, so a kick of 3 to 5 stops within 0.6 to 1 second.
                        var drop = Math.Max(0f, speed - e.Accel * dt);
                        e.Vel = speed > 0.0001f ? e.Vel * (drop / speed) : Vector2.zero;
                        e.Pos += e.Vel * dt;
                        // Aux is a rolling distance counter, 40 counts per unit travelled, wrapped
                        // to 0 to 255.
                        e.Aux = (e.Aux + (uint)(speed * dt * 40f)) & 0xFF;
                    }
                    KeepInside(ref e);
                    Truth.Add(slot, tick, e.Pos, e.Vel, false);
                    continue;
                }

                Steer(ref e, dt);
                KeepInside(ref e);
                Truth.Add(slot, tick, e.Pos, e.Vel, e.Jumped);
            }

            if (Frozen)
            {
                // No churn while frozen.
                return;
            }

            // Only an NPC outside the crowd can be churned. Its replacement gets a new id, so
            // viewers see a despawn and a fresh spawn.
            if (_rng.NextDouble() < _cfg.ChurnPerSecond * dt)
            {
                var victim = PickRole(SimRole.Npc, false);
                if (victim >= 0)
                {
                    Remove(victim, DespawnReason.Destroyed);
                    AddNpc(RandomPoint());
                    Stats.Churned++;
                }
            }
            // Ground items are topped up, about two a second at most, while below the kept count.
            // This scan runs every frame.
            if (CountRole(SimRole.Item) < _cfg.GroundItemsKept && _rng.NextDouble() < 2.0 * dt)
            {
                AddItem((ushort)_rng.Next(_cfg.Contents), (uint)_rng.Next(1, 4), RandomPoint(), true);
            }
            if (_fixtures.Length > 0 && _rng.NextDouble() < _cfg.FixtureFlipsPerSecond * dt)
            {
                FlipFixture(_rng.Next(_fixtures.Length));
            }
        }

        private int CountRole(SimRole role)
        {
            var n = 0;
            for (var i = 0; i < _high; i++)
            {
                if (_e[i].Live && _e[i].Role == role)
                {
                    n++;
                }
            }
            return n;
        }

        private int PickRole(SimRole role, bool crowd)
        {
            var found = _pickScratch;
            found.Clear();
            for (var i = 0; i < _high; i++)
            {
                if (_e[i].Live && _e[i].Role == role && _e[i].InCrowd == crowd)
                {
                    found.Add(i);
                }
            }
            return found.Count > 0 ? found[_rng.Next(found.Count)] : -1;
        }

        private void UpdateCrowd(double t)
        {
            // The crowd window is half-open: from CrowdFrom, up to but not including CrowdUntil.
            // Work happens only when the state changes.
            var want = t >= _cfg.CrowdFrom && t < _cfg.CrowdUntil;
            if (want == _crowdOn)
            {
                return;
            }
            _crowdOn = want;

            if (want)
            {
                _crowd.Clear();
                // Each pass finds the nearest NPC not yet drawn, so the cost is CrowdSize times
                // the slot scan. Running out of NPCs ends the draw early.
                for (var n = 0; n < _cfg.CrowdSize; n++)
                {
                    // The nearest NPCs to the inn get the call; the rest stay where they were.
                    var best = -1;
                    var bestD = float.MaxValue;
                    for (var i = 0; i < _high; i++)
                    {
                        if (_e[i].Live && _e[i].Role == SimRole.Npc && !_e[i].InCrowd)
                        {
                            var d = (_e[i].Pos - _cfg.Tavern).sqrMagnitude;
                            if (d < bestD)
                            {
                                bestD = d;
                                best = i;
                            }
                        }
                    }
                    if (best < 0)
                    {
                        break;
                    }
                    _e[best].InCrowd = true;
                    _e[best].Until = t; // think about the crowd on the next frame
                    _crowd.Add(best);
                }
            }
            else
            {
                foreach (var slot in _crowd)
                {
                    if (_e[slot].Live && _e[slot].InCrowd)
                    {
                        _e[slot].InCrowd = false;
                        // A released member rethinks on the next frame and picks an ordinary mode.
                        _e[slot].Until = t;
                    }
                }
                _crowd.Clear();
            }
        }

        private void ThinkNpc(ref SimEntity e, double t)
        {
            // The teleport bit comes down when its half second is over. This runs before the Until
            // test, so it happens even while the NPC is idle.
            if (e.TeleportUntil > 0 && t >= e.TeleportUntil)
            {
                e.TeleportUntil = 0;
                e.Flags &= unchecked((ushort)~0x8000);
            }

            // The chance is per frame. For example, 6 a minute at 60 frames is 6 / 60 / 60, about
            // 0.00167, which averages six a minute. There are none in the crowd or while the bit
            // is still up.
            if (!e.InCrowd && _cfg.TeleportsPerNpcPerMinute > 0 && e.TeleportUntil == 0 &&
                _rng.NextDouble() < _cfg.TeleportsPerNpcPerMinute / 60.0 / _cfg.FrameHz)
            {
                // Goal moves with Pos, so the NPC does not walk back to its old target.
                e.Goal = e.Pos = RandomPoint();
                e.Vel = Vector2.zero;
                e.Jumped = true;
                e.Flags |= 0x8000; // the teleport bit
                e.TeleportUntil = t + 0.5; // the bit stays up for half a second
                e.Mode = 0;
                e.Speed = 0;
                e.Until = t + 0.6; // and restarts the mind from a standstill
                Stats.Teleports++;
                return;
            }

            if (t < e.Until)
            {
                return;
            }

            if (e.InCrowd)
            {
                // A spot somewhere around the tavern, drawn afresh each time, so the crowd keeps shifting.
                e.Mode = 3;
                var at = new Vector2((float)(_rng.NextDouble() * 2 - 1), (float)(_rng.NextDouble() * 2 - 1))
                         * _cfg.CrowdRadius;
                e.Goal = _cfg.Tavern + at;
                // Beyond 1.5 times the radius the NPC hurries at 1.6 times walking speed; inside,
                // it drifts at 0.7 to 1.2.
                e.Speed = (e.Pos - _cfg.Tavern).magnitude > _cfg.CrowdRadius * 1.5f ? _cfg.NpcWalk * 1.6f
                          : 0.7f + (float)_rng.NextDouble() * 0.5f;
                e.Until = t + 1 + _rng.NextDouble() * 2; // a crowd keeps glancing about
            }
            else
            {
                // Stand, most of the time.
                var r = _rng.NextDouble();
                // The split is 45% stand, 43% walk and 12% sprint.
                if (r < 0.45)
                {
                    e.Mode = 0;
                    e.Speed = 0;
                    e.Until = t + 1 + _rng.NextDouble() * 4;
                }
                else if (r < 0.88)
                {
                    e.Mode = 1;
                    e.Goal = NearPoint(e.Pos, _cfg.NpcGoalRange);
                    e.Speed = _cfg.NpcWalk * (0.85f + (float)_rng.NextDouble() * 0.3f);
                    e.Until = t + 4 + _rng.NextDouble() * 8;
                }
                else
                {
                    e.Mode = 2;
                    e.Goal = NearPoint(e.Pos, _cfg.NpcGoalRange);
                    e.Speed = _cfg.NpcSprint;
                    e.Until = t + 2 + _rng.NextDouble() * 3;
                }
            }

            // The NPC's own record: its mode in the low bits of the brain, and now and then a new
            // weapon state or stance.
            e.Brain = (ushort)((e.Brain & ~0x1F) | e.Mode);
            // Weapon steps by one in its low bits, wrapping unchecked; the spawn value sits in
            // bits 18 and up.
            if (_rng.NextDouble() < 0.2) e.Weapon = unchecked(e.Weapon + 1);
            if (_rng.NextDouble() < 0.3) e.Stance = (byte)_rng.Next(7);
        }

        private void ThinkAnimal(ref SimEntity e, double t)
        {
            if (t < e.Until)
            {
                return;
            }
            var r = _rng.NextDouble();
            // The split is 55% rest, 35% walk and 10% trot. Aux carries the mode into the capture.
            if (r < 0.55)
            {
                e.Mode = 0;
                e.Speed = 0;
                e.Until = t + 2 + _rng.NextDouble() * 8;
            }
            else if (r < 0.9)
            {
                e.Mode = 1;
                e.Goal = NearPoint(e.Pos, 10f);
                e.Speed = _cfg.AnimalWalk;
                e.Until = t + 3 + _rng.NextDouble() * 6;
            }
            else
            {
                e.Mode = 2;
                e.Goal = NearPoint(e.Pos, 15f);
                e.Speed = _cfg.AnimalTrot;
                e.Until = t + 2 + _rng.NextDouble() * 3;
            }
            e.Aux = e.Mode;
        }

        private static void Steer(ref SimEntity e, float dt)
        {
            var want = Vector2.zero;
            var toGoal = e.Goal - e.Pos;
            var d = toGoal.magnitude;
            if (e.Speed > 0 && d > 0.05f)
            {
                // The wanted speed shrinks within 1.5 of the goal: at 0.75 away it is half. Within
                // 0.05 the body wants nothing.
                want = toGoal / d * (e.Speed * Math.Min(1f, d / 1.5f));
            }

            // Accelerate toward the wanted velocity rather than snapping to it.
            var delta = want - e.Vel;
            var step = e.Accel * dt;
            var mag = delta.magnitude;
            // The change in velocity is capped at Accel * dt per frame.
            if (mag > step)
            {
                delta *= step / mag;
            }
            e.Vel += delta;
            if (e.Vel.sqrMagnitude < 1e-6f && want == Vector2.zero)
            {
                e.Vel = Vector2.zero;
            }
            e.Pos += e.Vel * dt;

            var moving = e.Vel.sqrMagnitude > 0.01f;
            // Only the low three bits are rewritten; the teleport bit 0x8000 survives.
            e.Flags = (ushort)((e.Flags & ~0x7) | unchecked(
                (e.Mode == 2 ? SprintFlag : 0) |
                (moving ? MovingFlag : 0) |
                (e.InCrowd ? CrowdFlag : 0)));
            // Facing updates only above a speed of 0.1, so a stopped body keeps its last facing.
            if (moving)
            {
                e.Look = Quant.Angle8(e.Vel);
            }
        }

        private void KeepInside(ref SimEntity e)
        {
            var a = _cfg.Area;
            // Only the axis that crossed the edge loses its velocity, so a body slides along the
            // border.
            if (e.Pos.x < a.xMin || e.Pos.x > a.xMax)
            {
                e.Pos.x = Mathf.Clamp(e.Pos.x, a.xMin, a.xMax);
                e.Vel.x = 0;
            }
            if (e.Pos.y < a.yMin || e.Pos.y > a.yMax)
            {
                e.Pos.y = Mathf.Clamp(e.Pos.y, a.yMin, a.yMax);
                e.Vel.y = 0;
            }
        }

        private void FlipFixture(int index)
        {
            _fixtures[index] = !_fixtures[index];
            Stats.FixtureFlips++;
            for (var i = 0; i < _playerList.Count; i++)
            {
                var p = _playerList[i];
                if (!p.Spawned)
                {
                    continue;
                }
                var w = Session.Record(p.Peer, (int)Rec.Event);
                SimRecords.WriteEventHead(w, EvTestSim.Fixture, Tick, Session.BatchTick(p.Peer));
                w.U16((ushort)index);
                w.Bool(_fixtures[index]);
                // EventOrder is raised before it is written, so each flip a player receives is one
                // past the last.
                w.U32(++p.EventOrder);
                Session.EndRecord(p.Peer);
            }
        }

        // --- CAPTURE AND SENDING ------------------------------------------------------------------------

        private void Capture(uint tick)
        {
            for (var i = 0; i < _high; i++)
            {
                if (_e[i].Live)
                {
                    Capture(i, tick);
                }
            }
        }

        private void Capture(int slot, uint tick)
        {
            ref var e = ref _e[slot];
            var id = new NetId(e.Id);
            ref var s = ref Replication.State(id);

            if (e.Role == SimRole.Player)
            {
                var p = PlayerOf(e.Peer);
                if (p == null)
                {
                    return;
                }
                // The owner's last accepted state is the register. Health and stamina stay the
                // server's.
                s = p.Follow;
                s.Health = e.Health;
                s.Stamina = e.Stamina;
                // The sample age is zero until an owner package has been accepted.
                s.SampleDt = p.HasOwnerSeq ? OwnerStateCodec.SampleDt(p.SampleTick, tick, _cfg.Replication.TickHz) : (sbyte)0;
                // The two extremes are counted as clamped.
                if (s.SampleDt == sbyte.MaxValue || s.SampleDt == -sbyte.MaxValue)
                {
                    Stats.SampleDtClamped++;
                }
                // Interest is refocused on the player's position at every capture.
                Replication.SetFocus(p.Peer, p.Position, id);
                return;
            }

            s.X = Quant.Pos(e.Pos.x);
            s.Y = Quant.Pos(e.Pos.y);
            s.VX = Quant.Vel(e.Vel.x);
            s.VY = Quant.Vel(e.Vel.y);
            s.Flags = e.Flags;
            s.Health = e.Health;
            s.Stamina = e.Stamina;

            switch (e.Role)
            {
                case SimRole.Npc:
                    // The move blend: the direction the body is travelling, scaled by the speed it wants.
                    s.Move = Quant.Move(e.Speed > 0 ? e.Vel / Math.Max(e.Speed, 0.1f) : Vector2.zero);
                    // The facing and the mind, as the body's own record.
                    s.Look = e.Look;
                    s.Brain = e.Brain;
                    s.Stance = e.Stance;
                    s.Weapon = e.Weapon;
                    break;
                case SimRole.Animal:
                    s.Look = e.Look;
                    s.Aux = e.Aux;
                    break;
                case SimRole.Item:
                case SimRole.Prop:
                    s.Aux = e.Aux;
                    break;
            }
        }

        private void SendSnapshot(SimPlayer p, uint tick)
        {
            ref var header = ref Replication.Header(p.Peer);
            // OwnerAck is the newest owner sequence accepted, stale ones excluded.
            header.OwnerAck = p.LastOwnerSeq;
            // The echo the server owes this body's owner this frame: the time its own last send
            // carried, how long the server held it, and how late the send leaves.
            Session.EchoFor(p.Peer, tick, out var echo, out var hold, out var sendLag);
            header.EchoClientTimeMs = echo;
            header.HoldHalfMs = hold;
            header.SendLagHalfMs = sendLag;
            // A body that was turned back repeats the server's correction every snapshot until the
            // validator no longer corrects it, so the correction arrives whatever the loss is.
            header.HasCorrection = p.Validator.Correcting;
            if (header.HasCorrection)
            {
                header.Correction = p.Validator.PendingCorrection;
            }

            _entered.Clear();
            _left.Clear();
            Replication.Build(p.Peer, tick, _snap, _entered, _left);

            for (var i = 0; i < _entered.Count; i++)
            {
                var id = _entered[i];
                // An entered id with no slot is skipped. Spawn records carry the state Capture has
                // just written.
                if (!_slotOf.TryGetValue(id.Value, out var slot))
                {
                    continue;
                }
                ref var e = ref _e[slot];
                SimRecords.FillBlob(_blob, e.BlobBytes, e.BlobSeed);
                SimRecords.WriteSpawn(Session.Record(p.Peer, (int)Rec.Spawn), id, e.Kind, tick,
                                      e.Binding, Replication.State(id), _blob, e.BlobBytes);
                Session.EndRecord(p.Peer);
                Stats.Spawns++;
            }
            for (var i = 0; i < _left.Count; i++)
            {
                SimRecords.WriteDespawn(Session.Record(p.Peer, (int)Rec.Despawn), _left[i],
                                        DespawnReason.OutOfInterest);
                Session.EndRecord(p.Peer);
                Stats.Despawns++;
            }

            // Per-snapshot figures feed both the world's and the player's counters.
            Session.SendUnreliable(p.Peer, _snap);
            var rs = Replication.Stats(p.Peer);
            Stats.Snapshots++;
            p.Snapshots++;
            Stats.SnapshotBytes += rs.Bytes;
            Stats.Records += rs.Records;
            Stats.FullRecords += rs.FullRecords;
            if (rs.BudgetLimited)
            {
                Stats.BudgetLimited++;
                p.BudgetLimited++;
            }
            if (rs.Bytes > Stats.MaxSnapshotBytes)
            {
                Stats.MaxSnapshotBytes = rs.Bytes;
            }
        }

        /// <summary>
        /// Close the chest of every viewer who has walked out of reach or is gone.
        /// </summary>
        private void CloseFarViewers()
        {
            for (var c = 0; c < _chests.Length; c++)
            {
                var chest = _chests[c];
                var viewers = chest.Model.Viewers;
                // The walk goes backwards, so a Close that drops a viewer from this list leaves
                // the unvisited ones in place.
                for (var i = viewers.Count - 1; i >= 0; i--)
                {
                    var viewer = viewers[i];
                    var p = PlayerOf(viewer);
                    // A viewer within 1.5 times ChestReach stays. A viewer that is gone is closed
                    // with no record, since there is nobody to send it to.
                    if (p != null && (p.Position - chest.Pos).magnitude <= _cfg.ChestReach * 1.5f)
                    {
                        continue;
                    }
                    chest.Model.Close(viewer);
                    if (p == null)
                    {
                        continue;
                    }
                    var w = Session.Record(viewer, (int)Rec.Event);
                    SimRecords.WriteEventHead(w, EvTestSim.ContainerClosed, Tick, Session.BatchTick(viewer));
                    w.U8((byte)c);
                    Session.EndRecord(viewer);
                }
            }
        }

        // --- SESSION EVENTS -----------------------------------------------------------------------------

        private void OnReadied(JoinInfo join)
        {
            var p = new SimPlayer
            {
                Peer = join.Peer,
                Account = join.Account,
                Clock = new SimOwnerClock(_cfg.OwnerClockWindow),
                ReadyAt = _now,
            };

            // A returning account reattaches to its inventory and is told the whole of it again.
            if (!_bags.TryGetValue(join.Account, out var bag))
            {
                // A new account's bag is seeded with three stacks. They are counted as minted, so
                // bags agree with Minted.
                bag = new BagModel();
                for (var a = 0; a < 3; a++)
                {
                    var c = (ushort)_rng.Next(_cfg.Contents);
                    var n = (uint)_rng.Next(1, 5);
                    bag.Add(ItemKey.Plain(c), n);
                    _minted[c] += n;
                    Stats.Minted += n;
                }
                _bags.Add(join.Account, bag);
            }
            // The seeding ledger is discarded; InventoryFull below carries the whole bag.
            bag.Drain(_bagDeltas); // ledger entries from a bag with no holder: nobody to tell
            _bagDeltas.Clear();
            p.Bag = bag;

            // The indexer replaces any player already held for this peer.
            _players[p.Peer] = p;
            _playerList.Add(p);

            var spot = NearPoint(_cfg.Tavern, 20f);
            var slot = NewSlot(SimRole.Player, EntityKind.Player, p.Peer);
            ref var e = ref _e[slot];
            e.Pos = spot;
            // The peer id is cut to 32 bits here.
            e.Binding = Binding.Body(0, (uint)p.Peer); // the base body key and the owner's id
            e.BlobBytes = 48;
            e.BlobSeed = e.Id;

            p.Slot = slot;
            p.BodyId = e.Id;
            p.Follow = new EntityState { X = Quant.Pos(spot.x), Y = Quant.Pos(spot.y), Health = 255, Stamina = 255 };
            p.SampleTick = SimTick;

            // The validator starts from the spawn spot at the server's present time.
            p.Validator.Reset(new MoveInput
            {
                Pos = p.Position,
                Seq = 0,
                ClientSeconds = 0,
                ServerSeconds = _now,
            });
            p.Spawned = true;

            // The register is seeded directly, so a snapshot built before the next capture already
            // has the spawn spot.
            Replication.State(new NetId(e.Id)) = p.Follow;
            Replication.AddClient(p.Peer);
            Replication.SetFocus(p.Peer, p.Position, new NetId(e.Id));

            // Records go out in this order: world state, full inventory, then the body.
            var w = Session.Record(p.Peer, (int)Rec.Event);
            SimRecords.WriteEventHead(w, EvTestSim.FixtureTable, Tick, Session.BatchTick(p.Peer));
            // The current EventOrder is sent unraised; the next fixture flip carries one more.
            w.U32(p.EventOrder);
            w.VarU((uint)_fixtures.Length);
            for (var i = 0; i < _fixtures.Length; i++)
            {
                w.Bool(_fixtures[i]);
            }
            Session.EndRecord(p.Peer);

            w = Session.Record(p.Peer, (int)Rec.Event);
            SimRecords.WriteEventHead(w, EvTestSim.BagFull, Tick, Session.BatchTick(p.Peer));
            bag.WriteFull(w);
            Session.EndRecord(p.Peer);

            SimRecords.FillBlob(_blob, e.BlobBytes, e.BlobSeed);
            SimRecords.WriteYourBody(Session.Record(p.Peer, (int)Rec.YourBody),
                                     new NetId(e.Id), p.Follow.X, p.Follow.Y, _blob, e.BlobBytes);
            Session.EndRecord(p.Peer);

            PlayerSpawned?.Invoke(p);
        }

        private void OnLeft(ulong peer, string why)
        {
            Stats.Left++;
            // A quit and a login from elsewhere are expected leaves. Protocol errors have their
            // own counter, and only the first eight unexpected reasons are kept.
            var expected = why == LeaveReason || why == "Joined from elsewhere";
            if (why == "Protocol error") Stats.ProtocolErrors++;
            else if (!expected) Stats.OtherLeaves++;
            if (!expected && LeaveReasons.Count < 8) LeaveReasons.Add($"{peer}: {why}");
            // A peer that left before becoming ready is counted and nothing more.
            if (!_players.TryGetValue(peer, out var p))
            {
                return;
            }
            _players.Remove(peer);
            _playerList.Remove(p);

            // A holder going away closes whatever it had open: the viewer record dies with it.
            for (var i = 0; i < _chests.Length; i++)
            {
                // The peer is closed on every chest, open or not.
                _chests[i].Model.Close(peer);
            }

            Replication.RemoveClient(peer);
            // The slot must still hold this player's body id. A slot already freed and handed to
            // another entity is left alone.
            if (p.Spawned && p.Slot >= 0 && _e[p.Slot].Live && _e[p.Slot].Id == p.BodyId)
            {
                Remove(p.Slot, DespawnReason.Destroyed);
            }
            p.Spawned = false;
        }

        // --- REQUESTS ------------------------------------------------------------------------------------

        /// <summary>The one-way trip between this server and a peer, plus half a frame, in net ticks.</summary>
        private double OneWayTicks(ulong peer)
        {
            var rtt = RttMsOf != null ? RttMsOf(peer) : Session.RttMs(peer);
            // For example, a 100 ms round trip at 60 frames and 30 ticks gives (0.05 + 0.5 / 60) *
            // 30 = 1.75 ticks. A negative estimate counts as zero.
            return (Math.Max(0, rtt) / 2.0 / 1000.0 + 0.5 / _cfg.FrameHz) * _cfg.Replication.TickHz;
        }

        /// <summary>
        /// Where this peer's timeline sits past its own clock reading, in net ticks: the playback margin,
        /// or one way back for a vestibule timeline.
        /// </summary>
        private double TimelineShift(SimPlayer p, ulong peer)
        {
            // For a vestibule timeline the shift is negative: one way back.
            if (_cfg.PlayerTimeline != PlayerTimeline.OwnerTime)
            {
                return _cfg.PlaybackMarginTicks;
            }
            return -OneWayTicks(peer);
        }

        /// <summary>
        /// How far a peer body's playback sits behind its sender, in net ticks: the owner clock's mean
        /// offset plus the playback margin. Zero for a vestibule timeline or no player.
        /// </summary>
        public double PlaybackLagTicks(SimPlayer p) =>
            _cfg.PlayerTimeline == PlayerTimeline.OwnerTime || p == null
                ? 0
                : p.Clock.MeanOffsetTicks + _cfg.PlaybackMarginTicks;

        /// <summary>
        /// The owner-state door: the package the owner sends about its body.
        /// </summary>
        private void OnOwnerState(ulong peer, BitReader r)
        {
            try
            {
                ReadOwnerState(peer, r);
            }
            catch (Exception)
            {
                // Counted, and rethrown.
                Stats.HandlerErrors++;
                // Rethrown so the failure still reaches whoever called the route; the count is
                // kept either way.
                throw;
            }
        }

        private void OnRequest(ulong peer, BitReader r)
        {
            try
            {
                ReadRequest(peer, r);
            }
            catch (Exception)
            {
                Stats.HandlerErrors++;
                throw;
            }
        }

        private void ReadOwnerState(ulong peer, BitReader r)
        {
            OwnerStateCodec.Read(ref r, _owner);
            // Timing and acks are taken from every package, before the player and sequence checks.
            Session.NoteClientTime(peer, _owner.ClientTimeMs);
            Replication.OnAck(peer, _owner.SnapAck, _owner.AckBits);
            Stats.OwnerStates++;

            if (!_players.TryGetValue(peer, out var p) || !p.Spawned)
            {
                return;
            }
            p.OwnerStates++;

            var tick = Session.NetTickExact;
            // One determination of this peer's local time for the frame, shared by every body it sends.
            var drafted = p.Clock.Note(_owner.ClientTimeMs, tick, _cfg.Replication.TickHz)
                + p.Clock.MeanOffsetTicks + TimelineShift(p, peer);
            // The clock and the snapshot acks were fed above, before this test. An out-of-order
            // package still refines timing and acknowledges snapshots; only its body state is
            // dropped.
            if (p.HasOwnerSeq && !Seq.Newer(_owner.Seq, p.LastOwnerSeq))
            {
                Stats.StaleOwnerStates++;
                return;
            }

            // Only the entry for this player's own body is read; any other id in the package is
            // ignored.
            for (var i = 0; i < _owner.Count; i++)
            {
                ref var mirrored = ref _owner.Bodies[i];
                if (mirrored.Id.Value != p.BodyId)
                {
                    continue;
                }

                // The first package restarts the validator on the owner's clock, one sequence slot
                // before it.
                if (!p.ValidatorClocked)
                {
                    p.ValidatorClocked = true;
                    // Both clocks are set back by the same 0.04 s and the sequence by one. The
                    // first real package then checks as one step with equal client and server
                    // intervals, starting from the last good position.
                    p.Validator.Reset(new MoveInput
                    {
                        Pos = p.Validator.LastGood.Pos,
                        Seq = unchecked((ushort)(_owner.Seq - 1)),
                        ClientSeconds = p.Clock.ClientSeconds - 0.04,
                        ServerSeconds = _now - 0.04,
                    });
                }

                // Movement is checked and corrected before the register carries it.
                var input = new MoveInput
                {
                    Pos = mirrored.State.Position,
                    Seq = _owner.Seq,
                    ClientSeconds = p.Clock.ClientSeconds,
                    ServerSeconds = _now,
                };
                // The area itself is the bound a move is clamped to.
                var limits = MoveLimits.Walking(_cfg.PlayerMaxSpeed);
                limits.HasBounds = true;
                limits.Bounds = _cfg.Area;
                var verdict = p.Validator.Check(in input, in limits);
                if (verdict.Report)
                {
                    p.Reports++;
                    Stats.Reports++;
                }

                switch (verdict.Outcome)
                {
                    case MoveOutcome.Corrected:
                        // The server's position is the one truth for a package it did not accept.
                        p.Corrections++;
                        Stats.Corrections++;
                        p.Follow.X = Quant.Pos(verdict.Position.x);
                        p.Follow.Y = Quant.Pos(verdict.Position.y);
                        // Velocity is zeroed; the other fields keep the last accepted package's
                        // values.
                        p.Follow.VX = p.Follow.VY = 0;
                        // SampleTick moves with a correction too, so the register's sample age
                        // follows this package even though its position was refused.
                        p.SampleTick = drafted;
                        continue;

                    case MoveOutcome.Stale:
                        p.StaleStates++;
                        continue;

                    default:
                        if (verdict.Outcome == MoveOutcome.Clamped)
                        {
                            p.Clamps++;
                        }
                        break;
                }

                var s = mirrored.State;
                s.X = Quant.Pos(verdict.Position.x);
                s.Y = Quant.Pos(verdict.Position.y);
                s.Ref1 = 0;
                s.Ref2 = 0;
                p.Follow = s;
                // Accepted and clamped packages replace the register, with the verdict's position
                // rather than the one sent.
                p.SampleTick = drafted;
            }

            // The last sequence moves once per package, after all bodies. It moves even when no
            // entry matched this player's body, or the verdict was Corrected or Stale.
            p.HasOwnerSeq = true;
            p.LastOwnerSeq = _owner.Seq;
        }

        private void ReadRequest(ulong peer, BitReader r)
        {
            // A peer without a spawned body gets no reply at all.
            if (!_players.TryGetValue(peer, out var p) || !p.Spawned)
            {
                return;
            }
            var type = SimRecords.ReadRequestHead(ref r, out var seq);
            // A request that arrives twice happened once.
            if (!p.Window.Accept(seq))
            {
                // A repeated sequence is counted and gets no second reply.
                Stats.RepeatRequests++;
                return;
            }

            Deny deny;
            switch (type)
            {
                case ReqTestSim.PickUp:
                    deny = PickUp(p, ref r);
                    break;
                case ReqTestSim.Drop:
                    deny = Drop(p, ref r);
                    break;
                case ReqTestSim.Open:
                    deny = Open(p, ref r);
                    break;
                case ReqTestSim.Close:
                    deny = CloseChest(p, ref r);
                    break;
                case ReqTestSim.Put:
                    deny = Put(p, ref r);
                    break;
                case ReqTestSim.Take:
                    deny = Take(p, ref r);
                    break;
                default:
                    // An unknown type throws, and OnRequest adds it to HandlerErrors.
                    throw new WireException($"Unknown sim request {type}");
            }
            // Bag and chest deltas are written before the reply record for this request.
            FlushBag(p);
            FlushChests();

            var w = Session.Record(peer, (int)Rec.Reply);
            SimRecords.WriteReply(w, seq, deny);
            Session.EndRecord(peer);

            Stats.Requests++;
            switch (deny)
            {
                case Deny.None:
                    Stats.Granted++;
                    break;
                case Deny.Gone:
                    Stats.DenyGone++;
                    Stats.Denied++;
                    break;
                case Deny.TooFar:
                    Stats.DenyTooFar++;
                    Stats.Denied++;
                    break;
                case Deny.NoRoom:
                    Stats.DenyNoRoom++;
                    Stats.Denied++;
                    break;
                case Deny.NotAllowed:
                    Stats.DenyNotAllowed++;
                    Stats.Denied++;
                    break;
                default:
                    Stats.DenyOther++;
                    Stats.Denied++;
                    break;
            }
        }

        /// <summary>
        /// The reach a request is held to: half as much again, plus how far a player moves in a round trip.
        /// </summary>
        private float Reach(SimPlayer p, float reach) =>
            reach * 1.5f + _cfg.PlayerMaxSpeed * Math.Max(0, RttMsOf != null ? RttMsOf(p.Peer) : Session.RttMs(p.Peer)) / 1000f;

        private Deny PickUp(SimPlayer p, ref BitReader r)
        {
            var netId = r.VarU();
            // An id that is free or belongs to anything but a ground item answers Gone.
            if (!_slotOf.TryGetValue(netId, out var slot) || _e[slot].Role != SimRole.Item)
            {
                return Deny.Gone;
            }
            ref var e = ref _e[slot];
            // For example, a PickReach of 2, a top speed of 6 and a 100 ms round trip allow 2 *
            // 1.5 + 6 * 0.1 = 3.6.
            if ((e.Pos - p.Position).magnitude > Reach(p, _cfg.PickReach))
            {
                return Deny.TooFar;
            }
            // The bag takes the stack first. The ground item goes only if the bag accepted it, so
            // NoRoom leaves it lying.
            var deny = p.Bag.Add(ItemKey.Plain(e.Content), e.Amount);
            if (deny != Deny.None)
            {
                return deny;
            }
            Remove(slot, DespawnReason.Taken);
            Stats.DespawnsGone++;
            return Deny.None;
        }

        private Deny Drop(SimPlayer p, ref BitReader r)
        {
            var key = ItemKey.Read(ref r);
            var amount = r.VarU();
            // Instance keys and content past the configured range are refused before the bag is
            // touched.
            if (key.IsInstance || key.Content.Value >= _cfg.Contents)
            {
                return Deny.Invalid;
            }
            var deny = p.Bag.Remove(key, amount);
            if (deny != Deny.None)
            {
                return deny;
            }
            // Not minted: a drop moves items already counted, from the bag to the ground.
            AddItem(key.Content.Value, amount, NearPoint(p.Position, 0.6f), false);
            return Deny.None;
        }

        private bool ReadChest(ref BitReader r, out SimChest chest, out int index)
        {
            // The index is read as a single byte. Past the chest count it gives null and Invalid.
            index = r.U8();
            chest = index < _chests.Length ? _chests[index] : null;
            return chest != null;
        }

        private Deny Open(SimPlayer p, ref BitReader r)
        {
            if (!ReadChest(ref r, out var chest, out var index))
            {
                return Deny.Invalid;
            }
            if ((chest.Pos - p.Position).magnitude > Reach(p, _cfg.ChestReach))
            {
                return Deny.TooFar;
            }
            chest.Model.Open(p.Peer);
            // The holding is the whole content on a fresh view: a player who walked away and came
            // back would otherwise watch a chest that looks empty and is not.
            var w = Session.Record(p.Peer, (int)Rec.Event);
            SimRecords.WriteEventHead(w, EvTestSim.ContainerFull, Tick, Session.BatchTick(p.Peer));
            w.U8((byte)index);
            chest.Model.WriteFull(w);
            Session.EndRecord(p.Peer);
            return Deny.None;
        }

        private Deny CloseChest(SimPlayer p, ref BitReader r)
        {
            if (!ReadChest(ref r, out var chest, out var index))
            {
                return Deny.Invalid;
            }
            chest.Model.Close(p.Peer);
            return Deny.None;
        }

        private Deny Put(SimPlayer p, ref BitReader r)
        {
            // Every field is read before the chest is judged.
            var chestOk = ReadChest(ref r, out var chest, out var idx);
            var key = ItemKey.Read(ref r);
            var amount = r.VarU();
            // A wire value of 0 becomes -1.
            var from = (int)r.VarU() - 1;
            if (!chestOk)
            {
                return Deny.Invalid;
            }
            if (!chest.Model.IsViewer(p.Peer))
            {
                return Deny.NotAllowed;
            }
            // No reach check on an inventory move: the viewer record is the license.
            return chest.Model.Put(p.Bag, key, amount, from, p.Account);
        }

        private Deny Take(SimPlayer p, ref BitReader r)
        {
            var chestOk = ReadChest(ref r, out var chest, out var chestIndex);
            var index = (int)r.VarU();
            var amount = r.VarU();
            if (!chestOk)
            {
                return Deny.Invalid;
            }
            if (!chest.Model.IsViewer(p.Peer))
            {
                return Deny.NotAllowed;
            }
            return chest.Model.Take(p.Bag, index, amount, p.Account, out _);
        }

        private void FlushBag(SimPlayer p)
        {
            _bagDeltas.Clear();
            p.Bag.Drain(_bagDeltas);
            for (var i = 0; i < _bagDeltas.Count; i++)
            {
                var delta = _bagDeltas[i];
                var w = Session.Record(p.Peer, (int)Rec.Event);
                SimRecords.WriteEventHead(w, EvTestSim.Bag, Tick, Session.BatchTick(p.Peer));
                BagModel.WriteDelta(w, in delta);
                Session.EndRecord(p.Peer);
            }
            _bagDeltas.Clear();
        }

        private void FlushChests()
        {
            for (var c = 0; c < _chests.Length; c++)
            {
                _chestDeltas.Clear();
                // Only a chest with pending deltas sends. Every current viewer gets them, the
                // requester included.
                if (_chests[c].Model.Drain(_chestDeltas) == 0)
                {
                    continue;
                }
                var viewers = _chests[c].Model.Viewers;
                for (var v = 0; v < viewers.Count; v++)
                {
                    var w = Session.Record(viewers[v], (int)Rec.Event);
                    SimRecords.WriteEventHead(w, EvTestSim.Container, Tick, Session.BatchTick(viewers[v]));
                    w.U8((byte)c);
                    w.VarU((uint)_chestDeltas.Count);
                    for (var i = 0; i < _chestDeltas.Count; i++)
                    {
                        var delta = _chestDeltas[i];
                        ContainerModel.WriteDelta(w, in delta);
                    }
                    Session.EndRecord(viewers[v]);
                }
            }
            _chestDeltas.Clear();
        }

        // --- CHECKS -------------------------------------------------------------------------------------

        /// <summary>
        /// Every minted item of <paramref name="content"/>, wherever it is: ground, a bag, a chest.
        /// </summary>
        public long Total(int content)
        {
            // Bags of accounts that have logged out still count, because _bags keeps them.
            long n = 0;
            var key = ItemKey.Plain((ushort)content);
            foreach (var bag in _bags.Values)
            {
                n += bag.CountOf(key);
            }
            for (var c = 0; c < _chests.Length; c++)
            {
                n += _chests[c].Model.CountOf(key);
            }
            for (var i = 0; i < _high; i++)
            {
                if (_e[i].Live && _e[i].Role == SimRole.Item && _e[i].Content == content)
                {
                    n += _e[i].Amount;
                }
            }
            return n;
        }

        public BagModel BagOf(string account) => _bags.TryGetValue(account, out var b) ? b : null;
    }
}
