using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Wire.Sim
{
	/// <summary>
	/// One scripted player. Joins as a client over the given pipe, claims its
	/// body, samples every entity it is told about at the render tick, walks
	/// about and sends requests for items and chests.
	///
	/// <para><b>Metrics.</b> <see cref="Stats"/> is updated as events arrive.</para>
	/// </summary>
	public sealed class SimBot
	{
		public readonly string Name;
		public readonly INetPipe Pipe;
		public readonly SessionClient Session;
		public readonly ReplicationClient Replication;
		public readonly Ledger Ledger = new Ledger();
		public readonly BagModel Bag = new BagModel { TrackChanges = false };
		public readonly BagView BagView;

		readonly Dictionary<uint, SimSpawnInfo> _spawned = new Dictionary<uint, SimSpawnInfo>(256);
		readonly List<uint> _ids = new List<uint>(256);
		public IReadOnlyList<uint> SpawnedIds => _ids;
		readonly List<uint> _items = new List<uint>(64);
		readonly List<uint> _picking = new List<uint>(8);
		readonly List<Guess> _inFlight = new List<Guess>(8);
		readonly Stack<Guess> _guesses = new Stack<Guess>();

		readonly SimBotConfig _cfg;
		readonly System.Random _rng;

		public SimBotConfig Config => _cfg;

		public NetId Body { get; private set; }

		public bool HasBody { get; private set; }
		public bool HasBag { get; private set; }
		public bool HasFixtureTable { get; private set; }
		public uint FixtureOrder { get; private set; }
		public readonly bool[] Fixtures;

		readonly ContainerModel[] _chests;
		readonly ContainerView[] _chestViews;
		readonly bool[] _chestOpen;
		readonly bool[] _openAsked;

		int _reverts;
		public int Reverts => _reverts;

		public SimBotStats Stats;
		public ISimBotProbe Probe;

		/// <summary>
		/// Count every record in every received batch by id, without applying it.
		/// It decodes every batch a second time. <see cref="RecordsOf"/>.
		/// </summary>
		public bool CountRecords;
		readonly Dictionary<uint, long> _records = new Dictionary<uint, long>(1024);
		bool _countAny;
		long _countNewest;
		ulong _countSeen;

		/// <summary>
		/// How often, in frames, remote entities are sampled for the probe.
		/// Default 1.
		/// </summary>
		public int SampleEvery = 1;

		// The time passed to the last Frame.
		public double Now { get; private set; }

		// Press counters sent with the owner state, and whether one changed
		// since the last send.
		uint _presses;
		bool _pressEdge;
		// Held stance bits, changed occasionally.
		byte _stance;
		ushort _seq;
		// Owner seq of the newest correction applied.
		bool _correctionSeen;
		ushort _correctionSeq;

		// Walk goal and timing.
		Vector2 _goal;
		float _speed;
		double _until;
		bool _hasCrowd;
		Vector2 _crowd;
		/// <summary>The body's own position, simulated locally and corrected by the server.</summary>
		public Vector2 Pos;
		public Vector2 Vel;
		/// <summary>When this bot received its claimed body. NaN until then.</summary>
		public double BodyAt { get; private set; } = double.NaN;

		public double ReadyAt { get; private set; } = double.NaN;

		/// <summary>
		/// <c>Replication.RenderTick(ServerTickNow)</c> of the last frame that
		/// sampled, NaN until then.
		/// </summary>
		public double RenderTick { get; private set; } = double.NaN;

		double _lastFrame = double.NaN;
		public bool Paused;

		public SimBot(string name, INetPipe pipe, ReplicationConfig replication, SimBotConfig cfg, int seed)
		{
			Name = name;
			Pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
			_cfg = cfg ?? new SimBotConfig();
			// Per-bot seed, so each bot's choices repeat for the same seed.
			_rng = new System.Random(seed);
			Session = new SessionClient(pipe, (replication ?? new ReplicationConfig()).TickHz);
			Replication = new ReplicationClient(replication);
			BagView = new BagView(Bag);
			Fixtures = new bool[_cfg.Fixtures];
			int n = _cfg.ChestSpots.Length;
			_chests = new ContainerModel[n];
			_chestViews = new ContainerView[n];
			_chestOpen = new bool[n];
			_openAsked = new bool[n];
			for (int i = 0; i < n; i++)
			{
				_chests[i] = new ContainerModel(_cfg.ChestSlots) { TrackChanges = false };
				_chestViews[i] = new ContainerView(_chests[i]);
			}

			// Each handler is guarded so a throw is counted before it propagates.
			Session.Route(2, GuardedSnapshot);
			Session.OnRecord(5, GuardedSpawn);
			Session.OnRecord(6, GuardedDespawn);
			Session.OnRecord(3, GuardedYourBody);
			Session.OnRecord(8, GuardedEvent);
			Session.OnRecord(9, GuardedReply);
			Session.Welcomed += OnWelcomed;
			Ledger.Reverted += OnReverted;
			Ledger.Settled += OnSettled;
			for (int i = 0; i < 8; i++) _guesses.Push(new Guess { Bot = this });
		}

		/// <summary>Whether this bot has received the record of this entity.</summary>
		public bool IsSpawned(uint id) => _spawned.ContainsKey(id);
		public bool TryGetSpawn(uint id, out SimSpawnInfo info) => _spawned.TryGetValue(id, out info);
		public int SpawnedCount => _ids.Count;

		public bool ChestOpen(int chest) => _chestOpen[chest];
		public ContainerModel ChestMirror(int chest) => _chests[chest];
		public ContainerView ChestView(int chest) => _chestViews[chest];

		public int Pending => Ledger.Pending;

		// ---- Control surface ------------------------------------------------------

		/// <summary>Gather at a point instead of the default wander area.</summary>
		public void JoinCrowd(Vector2 at)
		{
			_hasCrowd = true;
			_crowd = at;
			// A zero deadline makes the next walk choose a goal at once.
			_until = 0;
		}

		public void ClearCrowd()
		{
			_hasCrowd = false;
			_until = 0;
		}

		public void Leave(string why = "Quit") => Session.Leave(why);

		// ---- The per-frame loop, called from the simulator's own Update ---------

		public void Frame(double now)
		{
			// The first frame has dt 0. A clock that goes backwards also gives 0 rather than a
			// negative step.
			float dt = double.IsNaN(_lastFrame) ? 0 : (float)Math.Max(0, now - _lastFrame);
			_lastFrame = now;
			Now = now;
			Stats.Frames++;
			if (Session.Phase == SessionPhase.Ended) return;

			double serverNow = Session.Clock.Update(now);
			// The render tick stays NaN until the clock has synced.
			Replication.ServerTickNow = Session.Clock.Synced ? serverNow : double.NaN;
			Session.Tick(now);
			// Session.Tick can end the session, so the phase is checked again before anything else
			// runs.
			if (Session.Phase == SessionPhase.Ended)
				return;
			Ledger.Update(now);

			// Walk only once the body has been received.
			if (HasBody) Walk(now, dt);

			// Remote entities, at the render tick.
			if (Session.Clock.Synced && Replication.HasSnapshot)
			{
				double rt = Replication.RenderTick(Session.Clock.ServerTickNow);
				RenderTick = rt;
				// Sampled only every SampleEvery-th frame.
				if (SampleEvery <= 1 || Stats.Frames % SampleEvery == 0)
				{
					// Indexed: a remote spawn during the probe reorders _ids.
					for (int i = 0; i < _ids.Count; i++)
					{
						uint id = _ids[i];
						if (Replication.Sample(new NetId(id), rt, out InterpSample sample))
							Probe?.Sampled(this, id, rt, in sample);
					}
				}
				// Buffered states older than the render tick are trimmed only after they were
				// sampled this frame.
				Replication.Trim(rt);
			}

			if (!HasBody) return;

			// The 1e-9 slack stops floating-point rounding from pushing a due send to the next
			// frame. A press change sends early, but never sooner than MinUplinkInterval.
			// _lastUplink starts at negative infinity, so the first frame with a body always
			// sends.
			if (now - _lastUplink >= _cfg.UplinkInterval - 1e-9
				|| (_pressEdge && now - _lastUplink >= _cfg.MinUplinkInterval - 1e-9))
				SendOwnerState(now);

			if (!Paused) MaybeAsk(dt);
		}

		// ---- Guarded handlers: a throw is counted, then propagated.
		void GuardedSnapshot(BitReader r) { try { OnSnapshot(r); } catch (Exception) { Stats.HandlerErrors++; throw; } }
		void GuardedSpawn(uint batchTick, BitReader r) { try { OnSpawn(batchTick, r); } catch (Exception) { Stats.HandlerErrors++; throw; } }
		void GuardedDespawn(uint batchTick, BitReader r) { try { OnDespawn(batchTick, r); } catch (Exception) { Stats.HandlerErrors++; throw; } }
		void GuardedYourBody(uint batchTick, BitReader r) { try { OnYourBody(batchTick, r); } catch (Exception) { Stats.HandlerErrors++; throw; } }
		void GuardedEvent(uint batchTick, BitReader r) { try { OnEvent(batchTick, r); } catch (Exception) { Stats.HandlerErrors++; throw; } }
		void GuardedReply(uint batchTick, BitReader r) { try { OnReply(batchTick, r); } catch (Exception) { Stats.HandlerErrors++; throw; } }

		void OnWelcomed(WelcomeInfo w)
		{
			ReadyAt = Session.Now;
			if (_cfg.AutoReady) Session.SendReady();
		}

		// ---- What the server sends ----------------------------------------------

		/// <summary>
		/// How many times each record id was received across every counted batch.
		/// </summary>
		public long RecordsOf(uint id) => _records.TryGetValue(id, out long n) ? n : 0L;

		/// <summary>
		/// Stops counting records and forgets what was counted.
		/// </summary>
		public void StopCounting()
		{
			CountRecords = false;
			_records.Clear();
			_countAny = false;
			_countNewest = 0;
			_countSeen = 0;
		}

		/// <summary>
		/// Counts the records of one batch by id, skipping batches already seen
		/// or older than the 64-sequence window.
		/// </summary>
		void Count(BitReader r)
		{
			SnapshotHeader h = SnapshotReader.ReadHeader(ref r);
			// The batch sequence is widened against the newest counted one, so counting keeps
			// working after the 16-bit sequence wraps. The first batch just seeds the window.
			long seq = _countAny ? _countNewest + Seq.Diff(h.Seq, (ushort)_countNewest) : h.Seq;
			if (_countAny)
			{
				long age = _countNewest - seq;
				// Bit k of _countSeen marks the sequence k behind _countNewest. Older than 63
				// behind, or already marked, means the batch is skipped uncounted.
				if (age >= 64 || (age >= 0 && (_countSeen & (1ul << (int)age)) != 0)) return;
				// On a newer sequence the window slides forward by the gap. A gap of 64 or more
				// clears it, because a ulong shift count only uses its low six bits. Example:
				// newest 100, then 103 arrives, so the bit for 100 moves to bit 3 and 103 takes
				// bit 0.
				if (age < 0) { _countSeen = -age >= 64 ? 0 : _countSeen << (int)-age; _countNewest = seq; age = 0; }
				_countSeen |= 1ul << (int)age;
			}
			else { _countAny = true; _countNewest = seq; _countSeen = 1; }

			int count = SnapshotReader.ReadCount(ref r);
			uint running = 0;
			for (int i = 0; i < count; i++)
			{
				StateCodec.ReadRecordHead(ref r, out uint delta, out int len, out StateField send);
				// Record ids are delta-coded within a batch, so the running sum is the id. Deltas
				// 5, 2, 10 give ids 5, 7, 17.
				running += delta;
				// Only the fields the record carries are read (a full one carries
				// all of them) so the stream stays aligned to the next record. The
				// values are not applied.
				var tmp = new EntityState();
				StateCodec.ReadFields(ref r, ref tmp, send, len == 0);
				_records.TryGetValue(running, out long n);
				_records[running] = n + 1;
			}
		}

		void OnSnapshot(BitReader r)
		{
			if (CountRecords) Count(r);
			bool fresh = Replication.Read(ref r, Replication.ServerTickNow, out SnapshotHeader h);
			Stats.Snapshots++;
			if (!fresh) Stats.NotAcked++;

			Session.Clock.OnSnapshot(h.ServerTick, h.EchoClientTimeMs, h.HoldHalfMs * 2, h.SendLagHalfMs * 2, Session.Now);

			// A correction also drops the velocity and forces a new goal on the next walk.
			if (h.HasCorrection && HasBody)
			{
				// A stale or duplicated correction must not move the body back
				// to an older position.
				if (_correctionSeen && !Seq.Newer(h.Correction.AfterOwnerSeq, _correctionSeq)) return;
				_correctionSeen = true;
				_correctionSeq = h.Correction.AfterOwnerSeq;
				Pos = new Vector2(Quant.Pos(h.Correction.X), Quant.Pos(h.Correction.Y));
				Vel = Vector2.zero;
				_until = 0;
				Stats.Corrections++;
			}
		}

		void OnSpawn(uint batchTick, BitReader r)
		{
			SpawnRecord s = SimRecords.ReadSpawn(ref r);
			Replication.Spawned(s.Id, s.Tick, s.State);
			Stats.Spawns++;
			// An id seen again replaces the earlier record; the case is counted.
			if (_spawned.TryGetValue(s.Id.Value, out SimSpawnInfo prior))
			{
				Stats.DuplicateSpawns++;
				// The old entry is forgotten before the new one is added, so the new Index is
				// taken from the shrunken _ids.
				Forget(s.Id.Value, prior);
			}
			_spawned[s.Id.Value] = new SimSpawnInfo
			{
				Kind = s.Kind,
				Content = s.Binding.Kind == BindingKind.Content ? s.Binding.Index : (ushort)0,
				Amount = s.State.Aux,
				SpawnTick = s.Tick,
				SpawnedAt = Session.Now,
				Index = _ids.Count,
			};
			_ids.Add(s.Id.Value);
			if (s.Kind == EntityKind.Item) _items.Add(s.Id.Value);
		}

		void OnDespawn(uint batchTick, BitReader r)
		{
			NetId id = SimRecords.ReadDespawn(ref r, out DespawnReason reason);
			Replication.Despawned(id);
			Stats.Despawns++;
			if (reason == DespawnReason.Taken) Stats.DespawnsTaken++; else if (reason == DespawnReason.Destroyed) Stats.DespawnsDestroyed++;
			if (_spawned.TryGetValue(id.Value, out SimSpawnInfo info)) Forget(id.Value, info);
			else Stats.UnknownDespawns++;
		}

		void Forget(uint id, in SimSpawnInfo info)
		{
			if (info.Kind == EntityKind.Item) _items.Remove(id);
			// Swap-remove keeps removal O(1).
			int last = _ids.Count - 1;
			uint swapped = _ids[last];
			// Swap-remove: the tail id fills the freed index. Example: ids [7, 9, 4] with 9 at
			// index 1 become [7, 4], and 4's Index becomes 1.
			_ids[info.Index] = swapped;
			_ids.RemoveAt(last);
			// When the removed id was itself the tail there is nothing to re-index. Its entry is
			// removed below.
			if (swapped != id)
			{
				// SimSpawnInfo is a struct, so the updated copy must be written back into the
				// dictionary.
				SimSpawnInfo moved = _spawned[swapped];
				moved.Index = info.Index;
				_spawned[swapped] = moved;
			}
			_spawned.Remove(id);
		}

		void OnYourBody(uint batchTick, BitReader r)
		{
			Body = SimRecords.ReadYourBody(ref r, out int cx, out int cy, out int zone);
			Pos = new Vector2(Quant.Pos(cx), Quant.Pos(cy));
			Vel = Vector2.zero;
			// The goal starts at the body's own position and _until at 0, so the next walk chooses
			// a real goal.
			_goal = Pos;
			_until = 0;
			HasBody = true;
			BodyAt = Session.Now;
		}

		void OnReply(uint batchTick, BitReader r)
		{
			ushort seq = SimRecords.ReadReply(ref r, out Deny why);
			Stats.Replies++;
			// A reply the ledger does not accept counts as late and is not counted as granted or
			// denied.
			if (!Ledger.OnReply(seq, why)) { Stats.LateReplies++; return; }
			if (why == 0) { Stats.Granted++; return; }
			Stats.Denied++;
			switch (why)
			{
				case Deny.Gone: Stats.DenyGone++; break;
				case Deny.TooFar: Stats.DenyTooFar++; break;
				case Deny.NoRoom: Stats.DenyNoRoom++; break;
				case Deny.NotAllowed: Stats.DenyNotAllowed++; break;
				default: Stats.DenyOther++; break;
			}
		}

		void OnEvent(uint batchTick, BitReader r)
		{
			byte t = SimRecords.ReadEventHead(ref r, batchTick, out uint order);
			Stats.Events++;
			switch (t)
			{
				case EvTestSim.Fixture:
				{
					// One fixture changed, with its order number.
					int index = r.U16();
					bool on = r.Bool();
					uint o = r.U32();
					// A change is counted as out of order unless the full table has arrived and
					// its order is exactly one past the last. It is still applied, and its order
					// becomes the baseline for the next check.
					if (!HasFixtureTable || o != FixtureOrder + 1) Stats.FixtureOrderErrors++;
					FixtureOrder = o;
					// Indexes beyond the configured fixture count are ignored.
					if (index < Fixtures.Length) Fixtures[index] = on;
					break;
				}
				case EvTestSim.FixtureTable:
				{
					FixtureOrder = r.U32();
					uint n = r.VarU();
					// Every value is read, even past the array, so the reader stays aligned with
					// whatever follows.
					for (uint i = 0; i < n; i++)
					{
						bool a = r.Bool();
						if (i < Fixtures.Length) Fixtures[i] = a;
					}
					HasFixtureTable = true;
					break;
				}
				case EvTestSim.Bag:
					Bag.Apply(BagModel.ReadDelta(ref r));
					break;
				case EvTestSim.BagFull:
					Bag.ReadFull(ref r);
					HasBag = true;
					break;
				case EvTestSim.Container:
				{
					int ch = r.U8();
					uint n = r.VarU();
					// Each delta is decoded even when it is not applied, to keep the reader
					// aligned. Deltas for an unknown or closed chest are only counted.
					for (uint i = 0; i < n; i++)
					{
						ContainerDelta d = ContainerModel.ReadDelta(ref r);
						if (ch < _chests.Length && _chestOpen[ch]) _chests[ch].Apply(d);
						else Stats.StaleChestEvents++;
					}
					break;
				}
				case EvTestSim.ContainerFull:
				{
					int ch = r.U8();
					// Throws, so the guard counts this as a handler error and the exception
					// reaches the session.
					if (ch >= _chests.Length) throw new WireException("Unknown chest " + ch);
					_chests[ch].ReadFull(ref r);
					// Opening also clears the pending ask. This applies even after CloseChest has
					// cleared the ask locally.
					_chestOpen[ch] = true;
					_openAsked[ch] = false;
					break;
				}
				case EvTestSim.ContainerClosed:
				{
					int ch = r.U8();
					if (ch < _chests.Length) { _chestOpen[ch] = false; _openAsked[ch] = false; }
					break;
				}
				default:
					Stats.UnknownEvents++;
					break;
			}
		}

		// ---- Walking and acting --------------------------------------------------

		void Walk(double now, float dt)
		{
			if (now >= _until && !Paused) Choose(now);

			// Velocity toward the goal, slowing on approach so the bot idles on it
			// rather than jittering.
			Vector2 target = Vector2.zero;
			Vector2 to = _goal - Pos;
			float d = to.magnitude;
			// Within 1.5 units the speed scales down with distance, so at 0.75 units the bot moves
			// at half speed. Within 0.05 units the target velocity is zero.
			if (!Paused && _speed > 0f && d > 0.05f) target = to / d * (_speed * Math.Min(1f, d / 1.5f));
			Vector2 dv = target - Vel;
			// The velocity change per frame is capped by Accel times dt, and scaled up by
			// CheatFactor only when that factor exceeds 1.
			float max = _cfg.Accel * Math.Max(1f, _cfg.CheatFactor) * dt;
			float len = dv.magnitude;
			if (len > max) dv *= max / len;
			Vel += dv;
			// A tiny leftover velocity snaps to zero, so the bot really comes to rest.
			if (target == Vector2.zero && Vel.sqrMagnitude < 1e-6f) Vel = Vector2.zero;
			Pos += Vel * dt;
			var area = _cfg.Area;
			Pos = new Vector2(Mathf.Clamp(Pos.x, area.xMin, area.xMax), Mathf.Clamp(Pos.y, area.yMin, area.yMax));
			// d is the distance before this frame's move. On arrival the bot idles for a random
			// time between IdleMin and IdleMax. In a crowd it never idles; the goal is redrawn
			// when _until expires.
			if (d < 0.2f && _speed > 0f && !_hasCrowd) { _speed = 0; _until = now + _cfg.IdleMin + _rng.NextDouble() * (_cfg.IdleMax - _cfg.IdleMin); }

			// The chance per frame is rate times dt, so about PressesPerSecond presses happen each
			// second.
			if (!Paused && _rng.NextDouble() < _cfg.PressesPerSecond * dt)
			{
				var press = new PressCounters(_presses);
				press.Count(_rng.Next(8));
				_presses = press.Value;
				_pressEdge = true;
			}

			// Change stance now and then.
			if (!Paused && _rng.NextDouble() < 0.2 * dt) _stance = EntityState.PackStance(_rng.Next(-3, 4), _rng.Next(3), _rng.Next(8));
			// Close a chest when walking away from it.
			for (int i = 0; i < _chests.Length; i++)
				if (_chestOpen[i] || _openAsked[i])
					if ((Pos - _cfg.ChestSpots[i]).magnitude > _cfg.ChestReach + 0.5f)
						CloseChest(i);
		}

		void Choose(double now)
		{
			// Two draws, always.
			double roll = _rng.NextDouble();
			// In a crowd this speed is replaced: walk speed beyond 6 units from the centre, and
			// 0.9 within.
			float speed = _rng.NextDouble() < _cfg.SprintChance ? _cfg.SprintSpeed : _cfg.WalkSpeed;
			if (_hasCrowd)
			{
				_goal = _crowd + new Vector2((float)(_rng.NextDouble() * 2 - 1), (float)(_rng.NextDouble() * 2 - 1)) * 3f;
				speed = (Pos - _crowd).magnitude > 6f ? _cfg.WalkSpeed : 0.9f;
				_until = now + 1.5 + _rng.NextDouble() * 2;
			}
			else if (roll < _cfg.TavernBias)
			{
				_goal = _cfg.Tavern + new Vector2((float)(_rng.NextDouble() * 2 - 1), (float)(_rng.NextDouble() * 2 - 1)) * 8f;
				_until = now + 30;
			}
			else if (roll < _cfg.TavernBias + _cfg.ChestBias && _cfg.ChestSpots.Length > 0)
			{
				Vector2 c = _cfg.ChestSpots[_rng.Next(_cfg.ChestSpots.Length)];
				_goal = c + new Vector2((float)(_rng.NextDouble() * 2 - 1), (float)(_rng.NextDouble() * 2 - 1));
				_until = now + 30;
			}
			else if (roll < _cfg.TavernBias + _cfg.ChestBias + _cfg.ItemBias && NearestItem(40f, out uint item, out _))
			{
				// Head for the item's newest received position.
				Replication.Latest(new NetId(item), out EntityState s, out _);
				_goal = s.Position;
				_until = now + 30;
			}
			else
			{
				_goal = Pos + new Vector2((float)(_rng.NextDouble() * 2 - 1), (float)(_rng.NextDouble() * 2 - 1)) * _cfg.GoalRange;
				_until = now + 30;
			}
			var scatter = _cfg.Area;
			// The goal is kept one unit inside the area, so the bot never needs to reach the
			// clamped edge.
			_goal = new Vector2(Mathf.Clamp(_goal.x, scatter.xMin + 1f, scatter.xMax - 1f), Mathf.Clamp(_goal.y, scatter.yMin + 1f, scatter.yMax - 1f));
			// CheatFactor scales every chosen speed, crowd speeds included.
			_speed = speed * _cfg.CheatFactor;
		}

		// ---- Owner state -----------------------------------------------------------

		readonly OwnerStatePacket _owner = new OwnerStatePacket();
		readonly BitWriter _out = new BitWriter(256);
		double _lastUplink = double.NegativeInfinity;

		/// <summary>
		/// Owner state and requests share _out. Each is reset or started, written and sent before
		/// the next use.
		/// </summary>
		void SendOwnerState(double now)
		{
			_lastUplink = now;
			_pressEdge = false;
			_owner.Clear();
			_owner.Seq = ++_seq;
			_owner.SnapAck = Replication.NewestSeq;
			_owner.AckBits = Replication.AckBits;
			_owner.ClientTimeMs = Session.Stamp();
			// The render tick of the last sampled frame, 0 until there is one.
			_owner.RenderTick = double.IsNaN(RenderTick) ? 0 : RenderTick;

			bool moving = Vel.sqrMagnitude > 0.01f;
			var state = new EntityState
			{
				X = Quant.Pos(Pos.x),
				Y = Quant.Pos(Pos.y),
				VX = Quant.Vel(Vel.x),
				VY = Quant.Vel(Vel.y),
				Move = Quant.Move(moving ? Vel / Math.Max(0.1f, _cfg.SprintSpeed) : Vector2.zero),
				Aim = moving ? Quant.Aim(Vel.normalized, 2f) : (ushort)0,
				Flags = (ushort)((_speed > _cfg.WalkSpeed * 1.5f ? 1 : 0) | (moving ? 2 : 0)),
				Stance = _stance,
				Presses = _presses,
				Look = moving ? Quant.Angle8(Vel) : (byte)0,
			};
			_owner.Add(Body, state, default);

			_out.Reset();
			OwnerStateCodec.Write(_out, _owner);
			Session.Send(Channel.Unreliable, _out);
			Stats.OwnerStatesSent++;
		}

		// ---- Requests ----------------------------------------------------------------

		bool NearestItem(float within, out uint item, out float distance)
		{
			item = 0;
			distance = within;
			for (int i = 0; i < _items.Count; i++)
			{
				uint id = _items[i];
				// Skipped while a pick of it is outstanding.
				if (_picking.Contains(id)) continue;
				if (!Replication.Latest(new NetId(id), out EntityState s, out _)) continue;
				float dd = (s.Position - Pos).magnitude;
				if (dd < distance)
				{
					distance = dd;
					item = id;
				}
			}
			// Id 0 means none found. Only items strictly closer than `within` qualify.
			return item != 0;
		}

		int NearestChest(out float distance)
		{
			int best = -1;
			distance = float.MaxValue;
			for (int i = 0; i < _cfg.ChestSpots.Length; i++)
			{
				float dd = (_cfg.ChestSpots[i] - Pos).magnitude;
				if (dd < distance)
				{
					distance = dd;
					best = i;
				}
			}
			return best;
		}

		void MaybeAsk(float dt)
		{
			// Rate gate, similar to presses, applied only while fewer than MaxInFlight requests
			// are pending and the bag has arrived.
			if (Ledger.Pending >= _cfg.MaxInFlight || !HasBag || _rng.NextDouble() >= _cfg.RequestsPerSecond * dt) return;

			int chest = NearestChest(out float cd);
			if (chest >= 0 && cd <= _cfg.ChestReach)
			{
				// Within reach of a chest, this tick is spent on that chest only. It opens the
				// chest once if not yet asked, or puts or takes something.
				if (!_chestOpen[chest]) { if (!_openAsked[chest]) Open(chest); return; }
				if (_rng.NextDouble() < 0.5) PutSomething(chest); else TakeSomething(chest);
				return;
			}
			if (NearestItem(_cfg.PickReach, out uint item, out _)) { PickUp(item); return; }
			if (Bag.Count > 0 && _rng.NextDouble() < 0.35) DropSomething();
		}

		/// <summary>
		/// A pooled prediction for one outstanding request.
		/// </summary>
		sealed class Guess : Prediction
		{
			public SimBot Bot;
			public byte Kind;
			public ushort Seq;
			public uint Item;
			public ItemKey Key;
			public int N;
			public int Chest = -1, Slot = -1;

			public override void Apply() { }
			public override void Revert() => Bot._reverts++;
			/// <summary>
			/// A pick (240) counts as observed once the item has despawned. Every other kind counts
			/// as observed at once.
			/// </summary>
			public override bool Observed() => Kind != ReqTestSim.PickUp || !Bot.IsSpawned(Item);
		}

		Guess Book(byte kind)
		{
			// Eight guesses are pooled up front. The pool grows when all are in flight.
			Guess g = _guesses.Count > 0 ? _guesses.Pop() : new Guess { Bot = this };
			g.Kind = kind;
			g.Item = 0;
			g.Key = default;
			g.N = 0;
			g.Chest = g.Slot = -1;
			// The ledger assigns the sequence before the request head is written with it.
			g.Seq = Ledger.Send(kind, g, Now);
			_inFlight.Add(g);
			Stats.RequestsSent++;
			SimRecords.BeginRequest(_out, g.Seq, kind);
			return g;
		}

		/// <summary>Returns 0 when there is no ready session or the entity is not a known item.</summary>
		public ushort PickUp(uint item)
		{
			if (!_spawned.TryGetValue(item, out SimSpawnInfo info) || info.Kind != EntityKind.Item || Session.Phase != SessionPhase.Ready) return 0;
			Guess g = Book(ReqTestSim.PickUp);
			g.Item = item;
			g.Key = ItemKey.Plain(info.Content);
			g.N = (int)info.Amount;
			_out.VarU(item);
			Session.Send(Channel.Reliable, _out);
			_picking.Add(item);
			BagView.Predict(g.Seq, g.Key, g.N);
			return g.Seq;
		}

		public ushort Drop(ItemKey key, uint n)
		{
			if (n == 0 || Session.Phase != SessionPhase.Ready) return 0;
			Guess g = Book(ReqTestSim.Drop);
			g.Key = key;
			g.N = (int)n;
			key.Write(_out);
			_out.VarU(n);
			Session.Send(Channel.Reliable, _out);
			BagView.Predict(g.Seq, key, -(int)n);
			return g.Seq;
		}

		public ushort OpenChest(int chest)
		{
			if (chest < 0 || chest >= _chests.Length || Session.Phase != SessionPhase.Ready) return 0;
			Guess g = Book(ReqTestSim.Open);
			g.Chest = chest;
			_out.U8((byte)chest);
			Session.Send(Channel.Reliable, _out);
			_openAsked[chest] = true;
			return g.Seq;
		}

		public ushort CloseChest(int chest)
		{
			// The local record is cleared even when nothing is sent.
			bool owned = _chestOpen[chest];
			_chestOpen[chest] = false;
			_openAsked[chest] = false;
			if (!owned || Session.Phase != SessionPhase.Ready) return 0;
			Guess g = Book(ReqTestSim.Close);
			g.Chest = chest;
			_out.U8((byte)chest);
			Session.Send(Channel.Reliable, _out);
			return g.Seq;
		}

		public ushort Put(int chest, ItemKey key, uint n, int slot)
		{
			if (chest < 0 || chest >= _chests.Length || !_chestOpen[chest] || n == 0 || Session.Phase != SessionPhase.Ready) return 0;
			Guess g = Book(ReqTestSim.Put);
			g.Chest = chest;
			g.Slot = slot;
			g.Key = key;
			g.N = (int)n;
			_out.U8((byte)chest);
			key.Write(_out);
			_out.VarU(n);
			// The slot is sent offset by one, so -1 goes out as 0.
			_out.VarU((uint)(slot + 1));
			Session.Send(Channel.Reliable, _out);
			BagView.Predict(g.Seq, key, -(int)n);
			_chestViews[chest].Predict(g.Seq, slot, key, (int)n);
			return g.Seq;
		}

		public ushort Take(int chest, int slot, uint n)
		{
			if (chest < 0 || chest >= _chests.Length || !_chestOpen[chest] || n == 0 || Session.Phase != SessionPhase.Ready) return 0;
			// The key comes from the predicted view, so it includes requests still outstanding.
			ContainerSlot s = _chestViews[chest].Slot(slot, out _, out _);
			Guess g = Book(ReqTestSim.Take);
			g.Chest = chest;
			g.Slot = slot;
			g.Key = s.Key;
			g.N = (int)n;
			_out.U8((byte)chest);
			_out.VarU((uint)slot);
			_out.VarU(n);
			Session.Send(Channel.Reliable, _out);
			BagView.Predict(g.Seq, s.Key, (int)n);
			_chestViews[chest].Predict(g.Seq, slot, s.Key, -(int)n);
			return g.Seq;
		}

		bool RandomBagRow(out ItemKey key, out uint count)
		{
			key = default;
			count = 0;
			if (Bag.Count == 0) return false;
			key = Bag.Order[_rng.Next(Bag.Count)];
			// The count is the predicted one and may be 0 after pending drops. The row is then
			// rejected.
			count = BagView.CountOf(key);
			return count > 0;
		}

		void DropSomething()
		{
			// Random.Next excludes its upper bound, so this drops 1 to min(n, 3). With n = 5 that
			// is 1 to 3.
			if (RandomBagRow(out ItemKey key, out uint n)) Drop(key, (uint)_rng.Next(1, (int)Math.Min(n, 3) + 1));
		}

		void Open(int chest)
		{
			OpenChest(chest);
		}

		void PutSomething(int chest)
		{
			if (!RandomBagRow(out ItemKey key, out uint n)) return;
			var v = _chestViews[chest];
			int slot = -1;
			// A slot already holding the same key is preferred, then the first empty one. With
			// neither, nothing is put.
			for (int i = 0; i < _cfg.ChestSlots && slot < 0; i++) if (v.Slot(i, out _, out _).Key == key) slot = i;
			for (int i = 0; i < _cfg.ChestSlots && slot < 0; i++) if (v.Slot(i, out _, out _).IsEmpty) slot = i;
			if (slot >= 0) Put(chest, key, (uint)_rng.Next(1, (int)Math.Min(n, 4) + 1), slot);
		}

		void TakeSomething(int chest)
		{
			// Filled slots are counted, then one of them is picked at random.
			var v = _chestViews[chest];
			int filled = 0;
			for (int i = 0; i < _cfg.ChestSlots; i++) if (!v.Slot(i, out _, out _).IsEmpty) filled++;
			if (filled == 0) return;
			int want = _rng.Next(filled);
			for (int i = 0; i < _cfg.ChestSlots; i++)
			{
				ContainerSlot s = v.Slot(i, out _, out _);
				if (!s.IsEmpty && want-- == 0) { Take(chest, i, (uint)_rng.Next(1, (int)Math.Min(s.Count, 4) + 1)); return; }
			}
		}

		// ---- Outcomes ----------------------------------------------------------------

		void OnReverted(byte req, ushort seq, Deny why)
		{
			if (why == Deny.Timeout) Stats.TimedOut++;
			// A reverted open clears the ask, so the bot may ask for that chest again.
			if (req == ReqTestSim.Open)
				for (int i = 0; i < _inFlight.Count; i++)
					if (_inFlight[i].Seq == seq && _inFlight[i].Chest >= 0) _openAsked[_inFlight[i].Chest] = false;
		}

		void OnSettled(byte req, ushort seq)
		{
			Stats.Settled++;
			BagView.Settle(seq);
			// Settle the chest view, release the item and return the guess to
			// the pool.
			for (int i = 0; i < _inFlight.Count; i++)
			{
				Guess g = _inFlight[i];
				if (g.Seq == seq)
				{
					if (g.Chest >= 0) _chestViews[g.Chest].Settle(seq);
					if (g.Item != 0) _picking.Remove(g.Item);
					_inFlight.RemoveAt(i);
					// The guess returns to the pool only here, after its item and chest view are
					// released.
					_guesses.Push(g);
					return;
				}
			}
		}
	}

	/// <summary>Totals accumulated from what the server sent.</summary>
	public struct SimBotStats
	{
		public long Frames, Snapshots, NotAcked, Spawns, Despawns, DespawnsTaken, DespawnsDestroyed, DuplicateSpawns, UnknownDespawns;
		public long OwnerStatesSent;
		public long RequestsSent, TimedOut, Granted, Denied, Replies, LateReplies, Settled;
		public long DenyGone, DenyTooFar, DenyNoRoom, DenyNotAllowed, DenyOther;
		public long Corrections, Events, StaleChestEvents, UnknownEvents, FixtureOrderErrors, HandlerErrors;
	}

	/// <summary>What the bot learned about one spawned entity.</summary>
	public struct SimSpawnInfo
	{
		public EntityKind Kind;
		public ushort Content;
		public uint Amount;
		public uint SpawnTick;
		/// <summary>Client time when this bot received the spawn.</summary>
		public double SpawnedAt;
		/// <summary>Position in the compact spawned-id array; swap-removal moves the tail id.</summary>
		public int Index;
	}
}
