/*
 * Runs a seeded pickpocket minigame that is advanced once per frame by Step. The constructor lays
 * out the purse's contents and picks the most valuable thing. Each Step then moves the mark's
 * sway, the clock, the current phase and finally the unease, in that order. Phases run Coming,
 * Choose, Reach and Draw, and return to Choose after each thing is drawn out or let go; play ends
 * through Caught or Ending and then Finish, or through Finish straight from Choose or Draw.
 * _inside and _rest are parallel lists, so every add or remove touches both. Paint copies the
 * state into a PurseArt.View for drawing.
 */
using System;
using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;

namespace Games
{
	/// <summary>
	/// A pickpocketing minigame: choose something in the mark's purse, reach in
	/// and draw it out past the purse's walls before the mark grows uneasy enough
	/// to notice, or the time runs out.
	/// </summary>
	public sealed class PickpocketGame : IPixelGame
	{
		/// <summary>
		/// Skill and sleep are clamped to 0..1, and a null list gives an empty purse. The random
		/// source made here feeds Lay, the starting gaze, the first lurch delay and every later
		/// roll in Sway. The same seed, inputs and frame times therefore replay the same game. A
		/// time of zero or less falls back to Usual: for example, an asleep mark with sleep 0.5
		/// gets Lerp(35, 60, 0.5) = 47.5 seconds.
		/// </summary>
		public PickpocketGame(PurseKind kind, Wearer mark, IList<PurseThing> things, float skill, int seed, float sleep = 0.5f, float time = 0f)
		{
			_kind = kind;
			_mark = mark;
			_shape = PurseArt.ShapeOf(kind);
			_skill = Mathf.Clamp01(skill);
			_sleep = Mathf.Clamp01(sleep);
			_seed = seed;
			_random = new System.Random(seed);
			_inside = new List<PurseThing>(things ?? new PurseThing[0]);
			// Lay must run after _inside is filled and _random exists, so _rest gets one resting
			// spot per thing, in the same order.
			Lay();
			// A sleeper's purse starts shut at 0, others half open at 0.5.
			_open = new Spring(mark == Wearer.Asleep ? 0f : 0.5f);
			_handX = new Spring(84f);
			_handY = new Spring(-24f);
			_gaze = _gazeTo = _random.NextDouble() < 0.5 ? -1f : 1f;
			_lurchTimer = 2.5f + (float)_random.NextDouble() * 2f;
			// Best gives -1 for an empty purse; Coming then hovers at x 84 and Choose finishes at
			// once.
			_chosen = Best();
			// _time is kept only for Paint's share of time left; _left is what Clock counts down.
			_time = _left = time > 0f ? time : Usual(mark, sleep);
			To(Phase.Coming);
		}

		/// <summary>
		/// 84, used throughout as the purse's middle across, is a third of this width.
		/// </summary>
		public int Width { get { return 252; } }
		public int Height { get { return 170; } }
		public bool Done { get; private set; }
		public bool UsesMouse { get { return true; } }
		public event Action<PickpocketGame> Finished;

		public PurseKind Kind { get { return _kind; } }
		public Wearer Mark { get { return _mark; } }
		public float Unease { get { return _unease; } }

		/// <summary>Seconds the mark gives before moving on of their own accord.</summary>
		public static float Usual(Wearer mark, float sleep)
		{
			// Walking marks give 12 seconds, sleepers 35 to 60 (longer the deeper they sleep), and
			// any other kind 20.
			switch (mark)
			{
				case Wearer.Walking: return 12f;
				case Wearer.Asleep: return Mathf.Lerp(35f, 60f, Mathf.Clamp01(sleep));
				default: return 20f;
			}
		}

		/// <summary>When set, the game plays itself.</summary>
		public bool Autopilot;
		/// <summary>Autopilot only: stop once this many things are out.</summary>
		public int AutoTakes = 3;
		/// <summary>How stale the hand's aim is while the autopilot follows it (the hand's own lag).</summary>
		public float AutoLag = 0.12f;
		/// <summary>True when the time ran out.</summary>
		public bool TimedOut { get; private set; }
		/// <summary>True once the mark noticed.</summary>
		public bool Caught { get; private set; }
		/// <summary>
		/// Things drawn out, in order; its count also picks each new display slot in Out and the
		/// autopilot's stopping point.
		/// </summary>
		public readonly List<PurseThing> Taken = new List<PurseThing>();

		private enum Phase { Coming, Choose, Reach, Draw, Caught, Ending }

		/// <summary>
		/// Hover is the hand's waiting height over the purse. HandSpeed caps how far the held thing
		/// moves across per second. KeySpeed is how far full keyboard steer moves its aim per
		/// second.
		/// </summary>
		private const float Hover = 29f;
		private const float HandSpeed = 75f;
		private const float KeySpeed = 55f;

		private readonly PurseKind _kind;
		private readonly Wearer _mark;
		private readonly PurseArt.Shape _shape;
		private readonly float _skill;
		private readonly float _sleep;
		private readonly int _seed;
		private readonly System.Random _random;
		private readonly List<PurseThing> _inside;
		/// <summary>
		/// Resting spots parallel to _inside: x is an offset from the purse's middle at that
		/// height, y is purse height; RestOnBoard turns one into canvas x.
		/// </summary>
		private readonly List<Vector2> _rest = new List<Vector2>();

		private Phase _phase;
		private float _t;
		private float _phaseT;
		private int _chosen;
		private PurseThing _held;
		private Vector2 _heldAt;
		private float _wantX;
		/// <summary>
		/// Hand height when the reach began, so Reach can ease from it.
		/// </summary>
		private float _reachFrom;
		/// <summary>
		/// Whether Draw aims at the cursor, or steps the aim from the held thing's x by keyboard
		/// steer.
		/// </summary>
		private bool _mouseSteer;
		private bool _touching;
		private float _pressL;
		private float _pressR;
		/// <summary>
		/// Purse rows touching a wall in the latest Draw frame; they stay int.MaxValue and
		/// int.MinValue when no row touches.
		/// </summary>
		private int _pressFrom;
		private int _pressTo;
		private Spring _handX, _handY;
		private Spring _open;
		private Spring _lurch;
		private float _handShown;
		private float _unease;
		private float _scrape;
		private float _pop;
		private float _flash;
		private float _shake;
		private float _gaze, _gazeTo, _gazeT;
		private string _said = null;
		/// <summary>
		/// Starts far past zero, as though the last words were said long ago.
		/// </summary>
		private float _saidAge = 99f;
		private bool _hummed;
		private bool _warned;
		private float _body;
		private float _swing;
		private float _bob;
		private float _lurchTo;
		private float _lurchTimer;
		private int _lurchState;
		private PurseThing _flying;
		private Vector2 _flyFrom, _flyTo;
		/// <summary>
		/// 1 means nothing is flying to its slot; Out resets it to 0 and Step advances it.
		/// </summary>
		private float _flyT = 1f;
		private int _coin;
		private float _autoX;
		private float _autoT;

		// The time the mark gives, in seconds (see Usual), and what's left of it.
		private readonly float _time;
		private float _left;
		private bool _hurried;

		/// <summary>
		/// Default key labels, replaced each frame by whatever names the input supplies; a null
		/// name keeps the last label.
		/// </summary>
		private string _confirmKey = "E";
		private string _altKey = "Q";

		public void Step(float dt, in GameInput input)
		{
			// Timers and fades run first, then Sway reshapes the purse, then Clock, which may
			// switch the phase to Ending or Caught before the switch below. The phase then acts on
			// the new shape, and Feel reacts to the touching the phase left set.
			if (Done) return;
			_t += dt;
			_phaseT += dt;
			_saidAge += dt;
			_confirmKey = input.ConfirmKey ?? _confirmKey;
			_altKey = input.AltKey ?? _altKey;
			_scrape = Mathf.MoveTowards(_scrape, 0f, dt * 4f);
			_pop = Mathf.MoveTowards(_pop, 0f, dt * 3f);
			_flash = Mathf.MoveTowards(_flash, 0f, dt * 1.6f);
			_shake = Mathf.MoveTowards(_shake, 0f, dt * 2.5f);
			// The hand fades out from half a second into Caught and fades back in during any other
			// phase.
			_handShown = Mathf.MoveTowards(_handShown, _phase == Phase.Caught && _phaseT > 0.5f ? 0f : 1f, dt * 4f);
			// Dividing by 0.5 makes each flight last half a second.
			if (_flyT < 1f) _flyT = Mathf.Min(1f, _flyT + dt / 0.5f);

			Sway(dt);
			Clock(dt);
			switch (_phase)
			{
				case Phase.Coming:
					// The hand is already over the pocket waiting.
					HandTo(_chosen >= 0 ? RestOnBoard(_chosen).x : 84f, Hover, dt);
					if (_phaseT > 0.4f) To(Phase.Choose);
					break;
				case Phase.Choose:
					Choose(dt, in input);
					break;
				case Phase.Reach:
					Reach(dt);
					break;
				case Phase.Draw:
					Draw(dt, in input);
					break;
				case Phase.Caught:
					HandTo(_handX.X, -30f, dt);
					// Caught lingers 1.4 seconds before the game finishes.
					if (_phaseT > 0.6f + 0.8f) Finish();
					break;
				case Phase.Ending:
					HandTo(_handX.X, -30f, dt);
					if (_phaseT > 1f) Finish();
					break;
			}
			Feel(dt);
		}

		// -------------------- the mark

		/// <summary>
		/// How the mark moves: the body and the purse's swing, depending on
		/// whether they're walking, asleep or standing, plus an occasional lurch
		/// and a wandering gaze.
		/// </summary>
		private void Sway(float dt)
		{
			// Higher skill damps all sway: skill 0 scales it by 1.2, skill 1 by 0.65.
			float breathe = Mathf.Lerp(1.2f, 0.65f, _skill);
			switch (_mark)
			{
				case Wearer.Walking:
				{
					// A stride cycle of 0.95 per second; the swing lags the body by 0.7 radians
					// and carries a ripple at double speed.
					float c = _t * Mathf.PI * 2f * 0.95f;
					_body = Mathf.Sin(c) * 3f * breathe;
					_swing = (Mathf.Sin(c - 0.7f) * 7.5f + Mathf.Sin(c * 2f + 0.4f) * 1.5f) * breathe;
					_bob = -Mathf.Abs(Mathf.Sin(c)) * 2f;
					break;
				}
				case Wearer.Asleep:
				{
					// The breathing period grows from 3.6 seconds to 5 with deeper sleep.
					float c = _t * Mathf.PI * 2f / (3.6f + _sleep * 1.4f);
					_body = 0f;
					_swing = Mathf.Sin(c) * 1.2f * breathe;
					_bob = Mathf.Sin(c) * 1.4f;
					break;
				}
				default:
				{
					// A standing mark sums sines at unrelated rates.
					_body = (Mathf.Sin(_t * 0.9f) * 3.2f + Mathf.Sin(_t * 2.3f + 1.1f) * 1.6f + Mathf.Sin(_t * 4.1f) * 0.6f) * breathe;
					_swing = (Mathf.Sin(_t * 1.4f + 0.5f) * 5f + Mathf.Sin(_t * 3.1f) * 1.2f) * breathe;
					_bob = 0f;
					break;
				}
			}

			// They lurch about on top of all that: a short warning, a sudden tug
			// that holds for a while, then eases off.
			_lurchTimer -= dt;
			// State 0 waits, state 1 is the 0.55 second warning and state 2 holds the tug; each
			// change resets the timer.
			switch (_lurchState)
			{
				case 0:
					// No new lurch starts once the mark has caught the thief.
					if (_lurchTimer <= 0f && _phase != Phase.Caught)
					{
						_lurchState = 1;
						_lurchTimer = 0.55f;
						if (_mark == Wearer.Asleep) Mutter(_sleep > 0.5f ? "mm..." : "hnn...");
						else _gazeTo = -_gazeTo;
					}
					break;
				case 1:
				{
					if (_lurchTimer <= 0f)
					{
						// Sleepers throw 8 to 11 and standing marks 6 to 9, while walkers always
						// throw 4. The side is random: for example, a walker at skill 0 lurches 4
						// × 1.2 = 4.8.
						float throw_ = _mark == Wearer.Asleep ? 8f + (float)_random.NextDouble() * 3f
							: _mark == Wearer.Walking ? 4f
							: 6f + (float)_random.NextDouble() * 3f;
						_lurchTo = (_random.NextDouble() < 0.5 ? -1f : 1f) * throw_ * breathe;
						_lurchState = 2;
						_lurchTimer = _mark == Wearer.Asleep ? 1.6f + (float)_random.NextDouble() * 1.4f : 0.8f + (float)_random.NextDouble() * 1.2f;
					}
					break;
				}
				default:
					if (_lurchTimer <= 0f)
					{
						_lurchTo = 0f;
						_lurchState = 0;
						_lurchTimer = _mark == Wearer.Walking ? 5f + (float)_random.NextDouble() * 3f
							: _mark == Wearer.Asleep ? 5f + (float)_random.NextDouble() * 4f
							: 3.5f + (float)_random.NextDouble() * 2.5f;
					}
					break;
			}
			// The lurch spring is stepped toward _lurchTo and added to swing and body, more
			// strongly for sleepers.
			_lurch.Step(_lurchTo, 90f, 11f, dt);
			_swing += _lurch.X * (_mark == Wearer.Asleep ? 1f : 0.6f);
			_body += _lurch.X * (_mark == Wearer.Asleep ? 0.6f : 0.4f);

			// The gaze holds a while on one side, then picks a new strength
			// and eases over to it.
			_gazeT -= dt;
			if (_gazeT <= 0f)
			{
				_gazeT = 1.4f + (float)_random.NextDouble() * 1.8f;
				// Keeps the side and rerolls the strength between 0.5 and 1; only the lurch
				// warning flips the side.
				_gazeTo = Mathf.Sign(_gazeTo) * (0.5f + (float)_random.NextDouble() * 0.5f);
			}
			_gaze = Mathf.MoveTowards(_gaze, _gazeTo, dt * 3f);
		}

		// -------------------- what's worth taking

		private void Choose(float dt, in GameInput input)
		{
			// An empty purse ends the game.
			if (_inside.Count == 0) { Finish(); return; }
			// Drop, Out or Catch may have changed the count since _chosen was set.
			_chosen = Mathf.Clamp(_chosen, 0, _inside.Count - 1);

			bool take = false;
			bool leave = input.Back || input.Alt;

			if (Autopilot)
			{
				// Waits for the mark to calm down, then goes for the most valuable
				// thing; leaves once it has taken enough.
				if (_phaseT > 0.7f && _unease < 0.35f)
				{
					// The autopilot waits 0.7 seconds into the phase and for unease below 0.35
					// before acting, then leaves once AutoTakes things are out.
					if (Taken.Count >= AutoTakes) leave = true;
					else { _chosen = Best(); take = true; }
				}
			}
			else
			{
				// Adding Count − 1 instead of subtracting 1 wraps index 0 to the last index
				// without a negative remainder.
				if (input.Left) _chosen = (_chosen + _inside.Count - 1) % _inside.Count;
				if (input.Right) _chosen = (_chosen + 1) % _inside.Count;
				// A negative cursor x is treated as no cursor.
				if (input.Mouse.x >= 0 && input.MouseMoved)
				{
					// Whatever the cursor's over, roughly.
					for (int i = 0; i < _inside.Count; i++)
					{
						Vector2 at = RestOnBoard(i);
						Vector2Int size = PurseArt.SizeOf(_inside[i].Look);
						// Moves the cursor into purse height, using the same 42 pixel offset as
						// the hand's height in Reach and Draw, plus the bob.
						float cy = input.Mouse.y - 42 - _bob;
						// Each hit box is the thing's size padded by 3; where boxes overlap, the
						// later index wins.
						if (Mathf.Abs(input.Mouse.x - at.x) <= size.x * 0.5f + 3 && cy >= at.y - 3 && cy <= at.y + size.y + 3)
							_chosen = i;
					}
				}
				take = input.Confirm || input.Click;
			}

			HandTo(RestOnBoard(_chosen).x, Hover, dt);
			if (leave) { Finish(); return; }
			if (take)
			{
				_reachFrom = _handY.X;
				To(Phase.Reach);
			}
		}

		private void Reach(float dt)
		{
			Vector2 at = RestOnBoard(_chosen);
			float k = Mathf.Clamp01(_phaseT / 0.4f);
			// Over 0.4 seconds the hand eases from its starting height to just above the thing's
			// top, while its x chases the thing at rate dt × 18. The height is set directly, so
			// the spring's vertical speed is zeroed.
			_handX.X = Mathf.Lerp(_handX.X, at.x, Mathf.Clamp01(dt * 18f));
			_handY.X = Mathf.Lerp(_reachFrom, 42f + at.y - 1f, Ease.Smooth(k));
			_handY.V = 0f;
			if (k < 1f) return;

			// Once the reach completes, the thing passes from the purse to the hand; both parallel
			// lists lose the same index.
			_held = _inside[_chosen];
			_heldAt = at;
			Audio.GameSounds.UI(_held.Look == Trinket.Coins ? "World/Coins/Clink" : "World/Purse/Rustle", 0.5f, 1f);
			_inside.RemoveAt(_chosen);
			_rest.RemoveAt(_chosen);
			// The aim starts where the thing sat, so the first Draw frame doesn't jump.
			_wantX = _autoX = at.x;
			_mouseSteer = false;
			To(Phase.Draw);
		}

		private void Draw(float dt, in GameInput input)
		{
			// Holding raises the thing, Alt lets it go back into the purse, and Back lets it go
			// and also leaves.
			bool confirm = input.Holding || input.MouseHeld;
			bool leave = input.Alt;
			bool give_back = input.Back;
			Vector2Int size = PurseArt.SizeOf(_held.Look);

			// --- where the object wants to be, across
			if (Autopilot)
			{
				// The autopilot aims at the purse's middle at the thing's mid height and follows
				// it with the exponential lag AutoLag. Lower skill adds a wobble of up to 3
				// pixels.
				float mid = RowX(_heldAt.y + size.y * 0.5f);
				_autoX += (mid - _autoX) * (1f - Mathf.Exp(-dt / Mathf.Max(0.01f, AutoLag)));
				_wantX = _autoX + (Mathf.Sin(_t * 2.7f) * 0.6f + Mathf.Sin(_t * 5.3f + 1f) * 0.4f) * (1f - _skill) * 3f;
				// Unease above 0.62 stops the raising for 0.7 seconds, refreshed on every frame it
				// stays that high.
				_autoT = _unease > 0.62f ? 0.7f : Mathf.Max(0f, _autoT - dt);
				confirm = _autoT <= 0f;
			}
			else
			{
				if (input.Mouse.x >= 0 && input.MouseMoved) _mouseSteer = true;
				if (Mathf.Abs(input.Steer) > 0.01f) _mouseSteer = false;
				// The mouse keeps control until keyboard steer is used; a lost cursor holds the
				// last aim.
				_wantX = _mouseSteer
					? (input.Mouse.x >= 0 ? input.Mouse.x : _wantX)
					: _heldAt.x + input.Steer * KeySpeed * dt;
			}

			// At 60 frames a second the thing moves at most 1.25 pixels a frame toward the aim.
			float x = Mathf.MoveTowards(_heldAt.x, _wantX, HandSpeed * dt);
			// Rise is per second and only applies while the player holds.
			if (confirm) _heldAt.y -= _held.Rise * dt;

			// Every row of the object that pokes through a side wall pushes it
			// back inside, and counts as pressing on that wall.
			float half = size.x * 0.5f;
			float pl = 0f, pr = 0f;
			int lo = int.MaxValue, hi = int.MinValue;
			for (int r = 0; r < size.y; r++)
			{
				float ry = _heldAt.y + r;
				// Rows above purse height 1 are not checked against the walls.
				if (ry < 1f) continue;
				float rd = RowX(ry), inner = PurseArt.Inner(in _shape, ry);
				float edgeL = rd - inner - (x - half);
				float edgeR = x + half - (rd + inner);
				if (edgeL <= 0f && edgeR <= 0f) continue;
				pl = Mathf.Max(pl, edgeL);
				pr = Mathf.Max(pr, edgeR);
				lo = Mathf.Min(lo, Mathf.FloorToInt(ry));
				hi = Mathf.Max(hi, Mathf.CeilToInt(ry));
			}
			x += pl - pr;

			bool into = pl > 0f || pr > 0f;
			// Only the first frame of contact adds this jolt.
			if (into && !_touching)
			{
				// Each new bump against the wall startles the mark a little.
				_unease += 0.04f + (_held.Metal ? 0.03f : 0f);
				_scrape = 1f;
			}
			_touching = into;
			// Press is 1 on contact and rises 0.3 per pixel that the aim pushes further into that
			// wall, capped at 2.
			_pressL = pl > 0f ? Mathf.Min(2f, 1f + Mathf.Max(0f, x - _wantX) * 0.3f) : 0f;
			_pressR = pr > 0f ? Mathf.Min(2f, 1f + Mathf.Max(0f, _wantX - x) * 0.3f) : 0f;
			_pressFrom = lo;
			_pressTo = hi;

			_heldAt.x = x;
			_handX.X = x;
			_handY.X = 42f + _heldAt.y - 1f;

			// --- done with it
			if (_heldAt.y + size.y < -1f)
			{
				Out();
				return;
			}
			// Drop sends play back to Choose; when leaving, Finish then ends the game with nothing
			// in hand.
			if (leave || give_back) { Drop(); if (give_back) Finish(); }
		}

		private void Out()
		{
			// The flight starts from the thing's middle in canvas terms and ends at the next free
			// slot. The take is recorded, and the best remaining thing is picked for the return to
			// Choose.
			_flying = _held;
			Audio.GameSounds.UI("World/Item/Pick", 0.7f, 1f);
			_flyFrom = new Vector2(_heldAt.x, 42f + _bob + _heldAt.y + PurseArt.SizeOf(_held.Look).y * 0.5f);
			_flyTo = PurseArt.SlotAt(Taken.Count);
			_flyT = 0f;
			_pop = 1f;
			Taken.Add(_held);
			// Only coin heaps add to the coin tally.
			_coin += _held.Look == Trinket.Coins ? _held.Worth : 0;
			_held = null;
			_touching = false;
			_pressL = _pressR = 0f;
			_chosen = Best();
			To(Phase.Choose);
		}

		private void Drop()
		{
			// Puts the thing back at the purse's bottom under where it was let go, then raises it
			// a pixel at a time until it fits, going no higher than 4 below the neck's end.
			// Letting go costs unease, and the dropped thing, now last, becomes the pick.
			_inside.Add(_held);
			Vector2Int size = PurseArt.SizeOf(_held.Look);
			float y = _shape.Depth - 3f - size.y;
			// x becomes an offset from the purse's middle at that height, clamped to half the
			// belly.
			float x = Mathf.Clamp(_heldAt.x - RowX(y), -_shape.Belly * 0.5f, _shape.Belly * 0.5f);
			while (y > _shape.NeckAt + _shape.NeckLen + 4
			       && PurseArt.Inner(in _shape, y + size.y) < Mathf.Abs(x) + size.x * 0.5f + 1.5f) y--;
			_rest.Add(new Vector2(x, y));
			Audio.GameSounds.UI(_held.Look == Trinket.Coins ? "World/Drop/Coins" : (_held.Metal ? "World/Drop/Metal" : "World/Purse/Rustle"), 0.6f, 1f);
			_unease += _held.Metal ? 0.08f : 0.05f;
			_held = null;
			_touching = false;
			_pressL = _pressR = 0f;
			_chosen = _inside.Count - 1;
			To(Phase.Choose);
		}

		// -------------------- the hand

		private void HandTo(float x, float y, float dt)
		{
			// Both axes use the same spring constants, so the hand moves alike across and up.
			_handX.Step(x, 160f, 16f, dt);
			_handY.Step(y, 160f, 16f, dt);
		}

		// -------------------- how jumpy they are

		private void Feel(float dt)
		{
			// How much of a touch the purse's material passes on.
			float material = _kind == PurseKind.Rag ? 0.35f
				: _kind == PurseKind.Pouch ? 0.42f
				: _kind == PurseKind.Girdle ? 0.5f
				: _kind == PurseKind.Fine ? 0.6f : 0.7f;
			// How sensitive the mark is; a deep sleeper less so.
			float wearer = _mark == Wearer.Walking ? 0.85f
				: _mark == Wearer.Asleep ? Mathf.Lerp(1.35f, 0.55f, _sleep)
				: 1f;
			// How fast the unease settles again once nothing touches.
			float sleep = _mark == Wearer.Walking ? 0.08f
				: _mark == Wearer.Asleep ? Mathf.Lerp(0.07f, 0.14f, _sleep)
				: 0.06f;

			if (_phase == Phase.Caught) _unease = 1f;
			else if (_touching)
			{
				// Pressing harder against the wall makes it worse.
				float press = Mathf.Max(_pressL, _pressR);
				// For example, a Pouch on a standing mark at skill 0.5 with press 1 gains 0.42 × 1
				// × 0.925 × 0.75 ≈ 0.29 unease per second.
				_unease += material * wearer * Mathf.Lerp(1.25f, 0.6f, _skill) * (0.45f + 0.3f * press) * dt;
			}
			else _unease = Mathf.Max(0f, _unease - sleep * dt);
			_unease = Mathf.Clamp01(_unease);

			// Each mutter fires once on rising past its mark and rearms only after unease falls
			// below a lower one.
			if (_unease > 0.55f && !_hummed) { _hummed = true; Mutter(_mark == Wearer.Asleep ? "mm..?" : "Hm?"); }
			else if (_unease < 0.3f) _hummed = false;
			if (_unease > 0.82f && !_warned) { _warned = true; Mutter(_mark == Wearer.Asleep ? "wha..." : "Eh?!"); }
			else if (_unease < 0.6f) _warned = false;

			// Full unease catches the thief only in Choose, Reach and Draw.
			if (_unease >= 1f && _phase != Phase.Caught && _phase != Phase.Coming && _phase != Phase.Ending) Catch();

			// Caught flings the purse open past 1 and Ending opens it (a sleeper's slowly, up to
			// 0.6). Otherwise it narrows as unease climbs past 0.4 and widens by 0.08 during the
			// lurch warning.
			if (_phase == Phase.Caught) _openTarget(1.1f);
			else if (_phase == Phase.Ending) _openTarget(_mark == Wearer.Asleep ? Mathf.Min(0.6f, _phaseT) : 0.5f);
			else if (_mark == Wearer.Asleep)
			{
				// A sleeper's purse stays shut, but twitches open now and then
				// once they're stirring.
				_open.Step(_unease > 0.45f && Mathf.Sin(_t * 13f) > 0.65f ? 0.12f + _unease * 0.15f : 0f, 220f, 14f, dt);
				return;
			}
			else _openTarget(0.5f - 0.2f * Ease.Smooth((_unease - 0.4f) / 0.4f) + (_lurchState == 1 ? 0.08f : 0f));
			void _openTarget(float t) { _open.Step(t, 220f, 14f, dt); }
		}

		private void Catch()
		{
			// Kicks the purse open through the spring's speed and shakes the view.
			Caught = true;
			Audio.GameSounds.UI("Foley/Body/Bump", 1f, 1f);
			Mutter("Thief!");
			_flash = 1f;
			_shake = 1.2f;
			_open.V += 4f;
			if (_held != null)
			{
				// Whatever was in hand falls back into the purse.
				_inside.Add(_held);
				// x 0 is the purse's middle; adding to both lists keeps them parallel, without the
				// fit check that Drop uses.
				_rest.Add(new Vector2(0, _shape.Depth - 3f - PurseArt.SizeOf(_held.Look).y));
				_held = null;
			}
			_touching = false;
			To(Phase.Caught);
		}

		// -------------------- time

		private void Clock(float dt)
		{
			// Time runs only in Choose, Reach and Draw.
			if (_phase == Phase.Coming || _phase == Phase.Caught || _phase == Phase.Ending) return;
			_left = Mathf.Max(0f, _left - dt);

			// Warns once, when under 4 seconds remain.
			if (_left < 4f && !_hurried)
			{
				_hurried = true;
				Mutter(_mark == Wearer.Walking ? "Right..." : _mark == Wearer.Asleep ? "mm.." : "Well...");
			}
			if (_left > 0f) return;

			// Time's up. With something in hand, that's being caught;
			// otherwise the mark simply moves on.
			TimedOut = true;
			if (_held != null) { Catch(); return; }
			_touching = false;
			To(Phase.Ending);
		}

		private void Mutter(string words)
		{
			_said = words;
			_saidAge = 0f;
		}

		// -------------------- phases and picks

		private void To(Phase phase)
		{
			_phase = phase;
			_phaseT = 0f;
		}

		private int Best()
		{
			// The highest Worth wins and ties go to the earliest; the result is -1 for an empty
			// purse.
			int best = -1;
			for (int i = 0; i < _inside.Count; i++)
				if (best < 0 || Worth(_inside[i]) > Worth(_inside[best])) best = i;
			return best;
		}

		private static int Worth(PurseThing thing)
		{
			// Fill leaves dice with Worth 0, so they are ranked as 24 here.
			return thing.Look == Trinket.Die ? 24 : thing.Worth;
		}

		/// <summary>A pile of one tier: denars, groschen or florins.</summary>
		public static PurseThing Heap(int tier, int pieces, int seed)
		{
			// The tier indexes Money.Coins from the other end, so tier 0 reads entry 2.
			tier = Mathf.Clamp(tier, 0, 2);
			return new PurseThing
			{
				Look = Trinket.Coins,
				Tier = tier,
				Pieces = pieces,
				Worth = pieces * Money.Coins[2 - tier].Item2,
				Name = tier == 1 ? "Groschen" : tier == 0 ? "Denars" : "Florins",
				Seed = seed
			};
		}

		/// <summary>What a purse of the given kind holds, rolled from the seed.</summary>
		public static List<PurseThing> Fill(PurseKind kind, int seed)
		{
			// Every roll comes from one seeded source in call order, so reordering any roll
			// changes every later thing.
			System.Random r = new System.Random(seed);
			// Next's upper bound is exclusive, so the +1 makes most reachable.
			int Roll(int least, int most) { return r.Next(least, most + 1); }
			PurseThing Coins(int tier, int pieces) { return Heap(tier, pieces, r.Next()); }
			PurseThing Trinket_(Trinket look, int tier, int groschen, string name)
			{
				// A trinket's Worth is its groschen figure times 4.
				return new PurseThing { Look = look, Tier = tier, Worth = groschen * 4, Name = name, Seed = r.Next() };
			}
			PurseThing ADie(float quality)
			{
				return new PurseThing { Look = Trinket.Die, Die = Die.Any(r, quality, r.NextDouble() < 0.2), Seed = r.Next() };
			}

			List<PurseThing> things = new List<PurseThing>();
			switch (kind)
			{
				case PurseKind.Rag:
					things.Add(Coins(0, Roll(2, 10)));
					if (r.NextDouble() < 0.6) things.Add(ADie(0.15f));
					things.Add(r.NextDouble() < 0.5 ? Trinket_(Trinket.Comb, 0, 1, "Bone comb") : Trinket_(Trinket.FireSteel, 0, 1, "Fire-steel"));
					break;
				case PurseKind.Pouch:
					things.Add(r.NextDouble() < 0.5 ? Coins(0, Roll(4, 16)) : Coins(1, Roll(2, 5)));
					things.Add(Trinket_(Trinket.FireSteel, 0, 1, "Fire-steel"));
					if (r.NextDouble() < 0.6) things.Add(ADie(0.3f));
					if (r.NextDouble() < 0.5) things.Add(Trinket_(Trinket.Key, 0, 2, "Iron key"));
					break;
				case PurseKind.Girdle:
					things.Add(Coins(1, Roll(2, 6)));
					if (r.NextDouble() < 0.5) things.Add(Coins(0, Roll(1, 8)));
					things.Add(Trinket_(Trinket.Key, 0, 2, "Iron key"));
					if (r.NextDouble() < 0.6) things.Add(ADie(0.4f));
					things.Add(r.NextDouble() < 0.5 ? Trinket_(Trinket.Comb, 0, 2, "Bone comb") : Trinket_(Trinket.Ring, 0, 4, "Bronze ring"));
					break;
				case PurseKind.Fine:
					things.Add(Coins(1, Roll(6, 14)));
					things.Add(Coins(0, Roll(4, 12)));
					things.Add(Trinket_(Trinket.Ring, 1, 12, "Silver ring"));
					if (r.NextDouble() < 0.6) things.Add(Trinket_(Trinket.Letter, 0, 3, "Sealed letter"));
					else things.Add(Trinket_(Trinket.Key, 0, 2, "Iron key"));
					break;
				default:
					things.Add(Coins(2, Roll(1, 3)));
					things.Add(Coins(1, Roll(8, 15)));
					things.Add(Trinket_(Trinket.Ring, 2, 40, "Gold ring"));
					things.Add(Trinket_(Trinket.Seal, 0, 15, "Signet seal"));
					if (r.NextDouble() < 0.5) things.Add(ADie(0.9f));
					break;
			}
			// Dice take their name from the rolled die and carry no Worth.
			foreach (PurseThing thing in things)
			{
				if (thing.Look == Trinket.Die)
				{
					thing.Name = thing.Die.Name;
					thing.Worth = 0;
				}
			}
			return things;
		}

		// -------------------- laying the things out

		/// <summary>
		/// Rows from the bottom up, as many across as the belly allows; each
		/// thing is raised until it fits between the walls.
		/// </summary>
		private void Lay()
		{
			// Each row holds floor(1.25 × belly / 12) things, at least 1 and at most n, spaced
			// evenly and centred with ±1 pixel of jitter. Each row sits 12 higher, with up to 2
			// more of random lift. For example, belly 40 gives space 50 and 4 per row, so 6 things
			// make rows of 4 and 2.
			_rest.Clear();
			int n = _inside.Count;
			float space = _shape.Belly * 1.25f;
			int per = Mathf.Max(1, Mathf.Min(n, Mathf.FloorToInt(space / 12f)));
			for (int i = 0; i < n; i++)
			{
				int back = i / per;
				int across = i % per;
				int count = Mathf.Min(per, n - back * per);
				Vector2Int s = PurseArt.SizeOf(_inside[i].Look);
				float x = (across - (count - 1) * 0.5f) * (space / per) + ((float)_random.NextDouble() - 0.5f) * 2f;
				float y = _shape.Depth - 3f - s.y - back * 12f - (float)_random.NextDouble() * 2f;
				// Raises a thing a pixel at a time until it clears both walls, but no higher than
				// 4 below the neck's end.
				while (y > _shape.NeckAt + _shape.NeckLen + 4
				       && PurseArt.Inner(in _shape, y + s.y) < Mathf.Abs(x) + s.x * 0.5f + 1.5f) y--;
				_rest.Add(new Vector2(x, y));
			}
		}

		/// <summary>Across, at the given height, where the middle of the purse is.</summary>
		private float RowX(float y)
		{
			// The purse's middle across at height y depends on the current body and swing.
			return 84f + PurseArt.Offset(in _shape, y, _body, _swing);
		}

		private Vector2 RestOnBoard(int i)
		{
			// The y stays in purse height; only x becomes canvas x.
			return new Vector2(RowX(_rest[i].y) + _rest[i].x, _rest[i].y);
		}

		// -------------------- the end

		private void Finish()
		{
			// The guard makes Finished fire once. Any held thing is dropped back first, which sets
			// the phase to Choose before Done.
			if (Done) return;
			if (_held != null) Drop();
			Done = true;
			Finished?.Invoke(this);
		}

		// -------------------- drawing

		public PixelPaint Paint()
		{
			// While the newest take is still flying, it is left out of the shown list and its
			// coins out of Coin, so it counts only on landing.
			PurseThing[] taken = Taken.ToArray();
			if (_flyT < 1f && taken.Length > 0) Array.Resize(ref taken, taken.Length - 1);

			Vector2[] rest = _rest.ToArray();
			string caption;
			string leftKey = null, leftWhat = null, midKey = null, midWhat = null, rightKey = null, rightWhat = null;
			switch (_phase)
			{
				case Phase.Caught: caption = _mark == Wearer.Asleep ? "They woke - caught!" : "Caught!"; break;
				case Phase.Ending: caption = _mark == Wearer.Asleep ? "They're waking" : "They moved on"; break;
				case Phase.Reach:
				case Phase.Draw:
				{
					caption = _held != null ? _held.Name : (_inside.Count > _chosen && _chosen >= 0 ? _inside[_chosen].Name : PurseArt.NameOf(_kind));
					leftKey = Core.Controls.SideCap; leftWhat = "Steer";
					midKey = _confirmKey; midWhat = "Hold: draw";
					rightKey = _altKey; rightWhat = "Let go";
					break;
				}
				default:
				{
					caption = _chosen >= 0 && _chosen < _inside.Count ? _inside[_chosen].Name : PurseArt.NameOf(_kind);
					leftKey = Core.Controls.SideCap; leftWhat = "Choose";
					midKey = _confirmKey; midWhat = "Reach in";
					rightKey = Core.Controls.BackCap; rightWhat = "Leave";
					break;
				}
			}
			// During the flight back in Choose, the caption shows what was gained.
			if (_flyT < 1f && _phase == Phase.Choose && _flying != null)
				caption = _flying.Look == Trinket.Coins ? "+" + Money.Short(_flying.Worth) : _flying.Name + "!";

			// Chosen is hidden during Draw, Caught and Ending.
			PurseArt.View view = new PurseArt.View
			{
				Kind = _kind,
				Mark = _mark,
				Seed = _seed,
				T = _t,
				Body = _body,
				Swing = _swing,
				Bob = _bob,
				Inside = _inside.ToArray(),
				Rest = rest,
				Chosen = _phase == Phase.Choose || _phase == Phase.Coming || _phase == Phase.Reach ? _chosen : -1,
				Held = _held,
				HeldAt = _heldAt,
				Hand = new Vector2(_handX.X, _handY.X),
				Pinching = _held != null,
				HandShown = _handShown,
				PressLeft = _pressL,
				PressRight = _pressR,
				PressFrom = _pressFrom,
				PressTo = _pressTo,
				Unease = _unease,
				Open = _open.X,
				Gaze = _gaze,
				Asleep = _mark == Wearer.Asleep,
				Caught = _phase == Phase.Caught,
				// As a share of the full time.
				TimeLeft = _left / Mathf.Max(0.01f, _time),
				Hurried = _left < 4f,
				Said = _said,
				SaidAge = _saidAge,
				Taken = taken,
				Coin = _coin - (_flyT < 1f && _flying != null && _flying.Look == Trinket.Coins ? _flying.Worth : 0),
				Flying = _flyT < 1f ? _flying : null,
				FlyFrom = _flyFrom,
				FlyTo = _flyTo,
				FlyT = _flyT,
				Scrape = _scrape,
				Pop = _pop,
				Flash = _flash,
				Shake = _shake,
				Caption = caption,
				KeyA = leftKey,
				DoesA = leftWhat,
				KeyB = midKey,
				DoesB = midWhat,
				KeyC = rightKey,
				DoesC = rightWhat,
			};
			return PurseArt.Paint(in view);
		}

		/// <summary>
		/// The explicit interface member forwards to the public Step.
		/// </summary>
		void IPixelGame.Step(float dt, in GameInput input) { Step(dt, in input); }
	}
}
