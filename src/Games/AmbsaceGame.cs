using System.Collections.Generic;
using Net.Tables;
using Net.Wire;
using UI.Pixel;
using UnityEngine;

namespace Games
{
	/// <summary>
	/// Ambsace - each player, in turn, throws two dice and adds the throw to a running total,
	/// and after each throw may stand on it or throw on. An ace ends the player's round: a
	/// single ace or two aces at once (an Ambsace) mark the player Dead.
	///
	/// When everyone has stood or died, the highest standing total collects the pot. If every
	/// player is Dead, they all throw again. If exactly one player is still alive, that player
	/// wins the pot without standing. Tied players throw again to settle it.
	/// </summary>
	public sealed class AmbsaceGame : DiceGame
	{
		/// <summary>
		/// Entry cost each seat pays at the start of a round; seats with fewer coins sit Out for
		/// that round.
		/// </summary>
		readonly int _stake;

		enum Phase { Ante, Aim, Rolling, Read, Decide, Paying, Again, Over }

		Phase _phase;
		float _phaseT;
		int _turn;

		enum State { Out, Throwing, Stood, Dead }

		int _first;
		readonly State[] _state;
		readonly int[] _total;
		readonly float[] _nerve;
		readonly float[] _glow;
		readonly List<int> _lap;
		readonly System.Func<int> _aiStand;

		/// <summary>
		/// The local seat is always first. At most four seats, with empty names skipped, and an AI
		/// seat is added when fewer than two remain.
		/// </summary>
		static string[] Seats(string[] names)
		{
			var list = new List<string>(4) { "You" };
			for (int i = 0; names != null && i < names.Length && list.Count < 4; i++)
				if (!string.IsNullOrEmpty(names[i])) list.Add(names[i]);
			if (list.Count < 2) list.Add("Matej");
			return list.ToArray();
		}

		/// <summary>
		/// You and up to three others by name (a networked table takes its seats from the
		/// setup), each paying stake to enter a round; the house pair and the others' pairs as
		/// for every dice table.
		/// </summary>
		public AmbsaceGame(string[] names, int seed, int stake = 3, Die[] house = null, Die[] theirs = null, TableSeating seating = null)
			: base(320, 200, seating?.Setup?.Names ?? Seats(names), seed, house, theirs, seating)
		{
			_stake = Mathf.Max(1, stake);
			int n = Names.Length;
			_state = new State[n];
			_total = new int[n];
			_nerve = new float[n];
			_glow = new float[n];
			_lap = new List<int>(n);
			// How far each seat dares throw on; drawn from the rules so every table agrees.
			for (int i = 0; i < n; i++) _nerve[i] = (float)Rules.NextDouble();
			_aiStand = AiStand;
			To(Phase.Ante);
		}

		/// <summary>
		/// Maps a seat's view index to a table slot (0-3). Two players sit opposite in slots 0 and
		/// 2. Three use slots 0, 1 and 3, so view 2 lands in slot 3.
		/// </summary>
		int Place(int seat)
		{
			int v = View(seat);
			return Names.Length == 2 ? (v == 0 ? 0 : 2) : Names.Length == 3 ? (v == 0 ? 0 : v == 1 ? 1 : 3) : v;
		}

		protected override Vector2 SeatAt(int seat)
		{
			switch (Place(seat))
			{
				case 0: return new Vector2(160, 182);
				case 1: return new Vector2(40, 110);
				case 2: return new Vector2(160, 30);
				default: return new Vector2(280, 110);
			}
		}

		protected override Vector2 PotAt => new Vector2(160, 146);

		/// <summary>Where each seat's pair lies in the hand, on the table's edge before its slot.</summary>
		protected override Vector2 HandAt(int seat)
		{
			switch (Place(seat))
			{
				case 0: return new Vector2(206, 166);
				case 1: return new Vector2(72, 100);
				case 2: return new Vector2(122, 28);
				default: return new Vector2(248, 100);
			}
		}

		protected override Vector2 BubbleAt(int seat, out bool tailDown)
		{
			int place = Place(seat);
			// Only slot 2 has its bubble tail pointing up.
			tailDown = place != 2;
			switch (place)
			{
				case 0: return new Vector2(160, 150);
				case 1: return new Vector2(46, 66);
				case 2: return new Vector2(160, 41);
				default: return new Vector2(274, 66);
			}
		}

		Vector2Int SlateAt(int seat)
		{
			switch (Place(seat))
			{
				case 0: return new Vector2Int(96, 154);
				case 1: return new Vector2Int(4, 128);
				case 2: return new Vector2Int(196, 3);
				default: return new Vector2Int(TableW - 46, 128);
			}
		}

		void To(Phase phase)
		{
			_phase = phase;
			_phaseT = 0;
		}

		int Count(State state)
		{
			int n = 0;
			for (int i = 0; i < Names.Length; i++) if (_state[i] == state) n++;
			return n;
		}

		bool Alive(int seat) => _state[seat] == State.Throwing || _state[seat] == State.Stood;

		protected override bool Legal(int seat, DecisionKind kind, int value)
		{
			if (kind != DecisionKind.Stand) return base.Legal(seat, kind, value);
			// Only the seat whose turn it is may stand, and only with 0 (throw on) or 1 (stand).
			return seat == _turn && (value == 0 || value == 1);
		}

		protected override bool CanPlayOn => !HumansBroke(_stake);

		protected override void Play(float dt, in GameInput input)
		{
			Rolls(dt);
			// Glow fades at 1.2 per second, so a full glow of 1 is gone in about 0.83 s.
			for (int i = 0; i < _glow.Length; i++) _glow[i] = Mathf.MoveTowards(_glow[i], 0, dt * 1.2f);

			if (Choosing(dt, input)) return;

			_phaseT += dt;
			switch (_phase)
			{
				case Phase.Ante:
					if (_phaseT > 0.4f) Ante();
					break;
				case Phase.Aim:
					if (_phaseT > 0.5f) InTray = false;
					if (_phaseT > 0.5f && Aim(dt, input, _turn)) To(Phase.Rolling);
					break;
				case Phase.Rolling:
					if (Landed && _phaseT > 0.3f) To(Phase.Read);
					break;
				case Phase.Read:
					if (_phaseT > 0.35f) Read();
					break;
				case Phase.Decide:
					Deciding(input);
					break;
				case Phase.Paying:
					// Waits for the payout to finish and for at least 1.8 s before offering
					// another round.
					if (_phaseT > 1.8f && !Paying)
					{
						if (!HumansBroke(_stake))
							To(Phase.Again);
						else
						{
							Announce(LocalSeat >= 0 ? "Your purse is empty" : "Their purses are empty", PixelUI.BloodLight, 2.5f);
							To(Phase.Over);
						}
					}
					break;
				case Phase.Again:
					// Only the host may start the next round - shown as such, everywhere.
					if (Heard)
					{
						if (IsLocal(Lead)) Hints.Add((input.ConfirmKey ?? ConfirmKey, "Play again"));
						Hints.Add((Core.Controls.BackCap, "Leave"));
					}
					if (input.Back) { Done = true; break; }
					// Autopilot confirms for the host after 1.2 s, so unattended tables keep
					// going.
					if (IsLocal(Lead) && (input.Confirm || (Autopilot && _phaseT > 1.2f))) Act(Lead, DecisionKind.Again, 1);
					if (Decide(Lead, DecisionKind.Again, () => 1, out _))
					{
						To(Phase.Ante);
						RoundStarts();
					}
					break;
				case Phase.Over:
					Finished = true;
					if (Heard) Hints.Add((input.ConfirmKey ?? ConfirmKey, "Leave"));
					if (input.Confirm || input.Back) Done = true;
					break;
			}
		}

		void Ante()
		{
			int solvent = 0;
			for (int i = 0; i < Names.Length; i++) if (Coins[i] >= _stake) solvent++;
			// A round needs at least two seats able to cover the stake. This also means the loop
			// below always finds a Throwing seat.
			if (HumansBroke(_stake) || solvent < 2)
			{
				Announce(HumansBroke(_stake) ? (LocalSeat >= 0 ? "Your purse is empty" : "Their purses are empty") : "Nobody left to play", PixelUI.BloodLight, 2.5f);
				To(Phase.Over);
				return;
			}

			for (int i = 0; i < Names.Length; i++)
			{
				_total[i] = 0;
				_state[i] = Coins[i] >= _stake ? State.Throwing : State.Out;
				if (_state[i] == State.Throwing) Pay(i, -1, _stake);
			}

			int first = _first;
			while (_state[first] != State.Throwing) first = Next(first);
			// The opening seat moves on by one each round, skipping seats that are Out.
			_first = Next(first);
			InTray = false;
			StartLap(first);
		}

		/// <summary>
		/// Callers must make sure at least one seat is Throwing, or _lap[0] fails.
		/// </summary>
		void StartLap(int from)
		{
			_lap.Clear();
			// Every player still throwing gets a turn this lap, in seat order from `from`.
			for (int i = 0; i < Names.Length; i++)
			{
				int seat = (from + i) % Names.Length;
				if (_state[seat] == State.Throwing) _lap.Add(seat);
			}
			_turn = _lap[0];
			Turn();
		}

		void Turn()
		{
			// A suspected human ends the game at their next turn.
			if (IsHuman(_turn) && Suspected()) { To(Phase.Over); return; }
			Ready();
			To(Phase.Aim);
		}

		void Read()
		{
			int a = Thrown.Rolled[0], b = Thrown.Rolled[1];
			_glow[_turn] = 1f;

			// Two aces = Ambsace: same death as one ace, but announced differently.
			if (a == 1 || b == 1)
			{
				bool ambsace = a == 1 && b == 1;
				// A dead total is zeroed, so it can never win or count as best in Stands.
				_total[_turn] = 0;
				_state[_turn] = State.Dead;
				Announce(ambsace ? "Ambsace!" : "An ace!", PixelUI.BloodLight, 1.2f);
				if (!IsHuman(_turn)) Say(_turn, ambsace ? "Two aces. Of course." : (Fx.Next(2) == 0 ? "Dead. Again." : "Curse the ace!"), 1.8f);
				NextInLap();
			}
			else
			{
				_total[_turn] += a + b;
				// If nobody else is still in, there is nothing left to decide.
				bool otherThrowing = false;
				for (int i = 0; i < Names.Length; i++) otherThrowing |= i != _turn && Alive(i);

				// With no other seat Throwing or Stood, the turn passes on without a choice, and
				// EndLap pays this seat as last alive.
				if (!otherThrowing) { NextInLap(); return; }

				bool decideMe = IsLocal(_turn) && !Autopilot;
				// Under autopilot the local seat submits the AI's choice itself, and Decide below
				// picks it up like any other answer.
				if (IsLocal(_turn) && Autopilot) Act(_turn, DecisionKind.Stand, Stands(_turn) ? 1 : 0);

				if (!decideMe && Decide(_turn, DecisionKind.Stand, _aiStand, out int stands))
					Stood(_turn, stands, 1.6f);
				else
					To(Phase.Decide);
			}
		}

		void Deciding(in GameInput input)
		{
			bool mine = IsLocal(_turn) && !Autopilot;

			if (mine)
			{
				Hints.Add((input.ConfirmKey ?? ConfirmKey, "Throw on"));
				Hints.Add((input.AltKey ?? AltKey, $"Stand on {_total[_turn]}"));
				if (input.Alt) Act(_turn, DecisionKind.Stand, 1);
				else if (input.Confirm) Act(_turn, DecisionKind.Stand, 0);
			}

			if (Decide(_turn, DecisionKind.Stand, _aiStand, out int stands))
				Stood(_turn, stands, mine ? 1.4f : 1.6f);
		}

		void Stood(int seat, int stands, float hold)
		{
			if (stands != 0)
			{
				_state[seat] = State.Stood;
				Say(seat, $"I stand on {_total[seat]}.", hold);
			}
			NextInLap();
		}

		bool Stands(int seat)
		{
			// Never stand at or below the best standing total; stand if nobody else is still
			// throwing. Otherwise stand once the total reaches a threshold set by the seat's nerve.
			int best = 0, throwing = 0;
			for (int i = 0; i < Names.Length; i++)
			{
				if (i == seat) continue;
				if (_state[i] == State.Stood) best = Mathf.Max(best, _total[i]);
				else if (_state[i] == State.Throwing) throwing++;
			}

			if (_total[seat] <= best) return false;
			if (throwing == 0) return true;
			// Threshold example: nerve 0.5 gives 12 + 8 = 20.
			return _total[seat] >= 12 + Mathf.RoundToInt(_nerve[seat] * 16f);
		}

		void NextInLap()
		{
			// Continue this lap, if there is more of it to go through.
			int i = _lap.IndexOf(_turn);
			if (i + 1 < _lap.Count) { _turn = _lap[i + 1]; Turn(); return; }

			EndLap();
		}

		void EndLap()
		{
			int thrown = Count(State.Throwing) + Count(State.Stood);
			// The next lap starts after the last seat of this lap. StartLap skips anyone not
			// Throwing.
			int nextTurn = Next(_lap[_lap.Count - 1]);

			// Exactly one player is Throwing or Stood, or all have died - special-cased here:
			if (thrown == 1)
			{
				// A lone survivor takes the pot - no need to play out the lap alone.
				for (int i = 0; i < Names.Length; i++)
					if (Alive(i)) Win(i, true);
				return;
			}

			if (thrown == 0)
			{
				// Everyone died - reset and restart the lap rather than paying, so the pot
				// carries on.
				foreach (int i in _lap) { _state[i] = State.Throwing; _total[i] = 0; }
				Announce("All dead - again!", PixelUI.PaperLight, 1.6f);
				foreach (int i in _lap) if (!IsHuman(i)) { Say(i, "Ha! Nobody, then.", 1.6f); break; }
				StartLap(nextTurn);
				return;
			}

			// Someone is still throwing - start the next lap for them.
			if (Count(State.Throwing) > 0) { StartLap(nextTurn); return; }

			// Otherwise everyone standing is in. Find the high total among Stood players (if
			// nobody was left alive they fell through into the all-dead branch above, so
			// there is at least one Stood player here).
			int high = -1;
			var tied = new List<int>();
			for (int i = 0; i < Names.Length; i++)
			{
				if (_state[i] != State.Stood) continue;
				// Example: stood totals 18, 22, 22. The first 22 clears the list, and tied ends as
				// the two 22s with high = 22.
				if (_total[i] > high) { high = _total[i]; tied.Clear(); }
				if (_total[i] == high) tied.Add(i);
			}

			// A single winner - highest total, uncontested.
			if (tied.Count == 1) { Win(tied[0], false); return; }

			// A tie for the prize - the tied players throw again to settle it. The others play
			// nothing further this round (Dead), and have already paid in to the pot.
			for (int i = 0; i < Names.Length; i++)
			{
				if (tied.Contains(i)) { _state[i] = State.Throwing; _total[i] = 0; }
				else if (_state[i] == State.Stood) _state[i] = State.Dead;
			}
			Announce($"Tied on {high}!", GameArt.GoldLight, 1.6f);
			StartLap(nextTurn);
		}

		void Win(int seat, bool alone)
		{
			_glow[seat] = 1f;
			if (IsLocal(seat)) Announce(alone ? "Last alive - you win" : $"You win on {_total[seat]}", GameArt.Gold, 2.2f);
			else
			{
				Announce(alone ? Names[seat] + " is last alive" : $"{Names[seat]} wins on {_total[seat]}", PixelUI.PaperLight, 2.2f);
				if (!IsHuman(seat)) Say(seat, Fx.Next(2) == 0 ? "Mine!" : "The bones know me.", 1.8f);
			}
			// -1 is the pot here, just as it is the payee at the ante.
			Pay(-1, seat, Pot);
			To(Phase.Paying);
		}

		protected override void WriteRound(BitWriter w)
		{
			base.WriteRound(w);
			// Two bits per seat index and per State cover the four-seat cap and the four states.
			// Field order must match ReadRound.
			w.Bits((uint)_turn, 2);
			w.Bits((uint)_first, 2);
			for (int i = 0; i < Names.Length; i++) { w.VarU((uint)_total[i]); w.Bits((uint)_state[i], 2); }
		}

		protected override void ReadRound(ref BitReader r)
		{
			base.ReadRound(ref r);
			_turn = SeatOf((int)r.Bits(2), false);
			_first = SeatOf((int)r.Bits(2), false);
			for (int i = 0; i < Names.Length; i++)
			{
				uint t = r.VarU();
				// Rejects absurd totals from the wire before they reach game state.
				if (t > 100000) throw new WireException($"ambsace round: a total of {t}");
				_total[i] = (int)t;
				_state[i] = (State)r.Bits(2);
			}
			// A received round resumes from Ante locally.
			To(Phase.Ante);
		}

		int AiStand() => Stands(_turn) ? 1 : 0;

		/// <summary>The dice being chosen, each seat's slate with its total (or out, or dead), the pairs and the tray, and your strength while you throw.</summary>
		protected override void Draw(PixelPaint p)
		{
			DrawChoosing(p);
			for (int i = 0; i < Names.Length; i++)
			{
				Vector2Int at = SlateAt(i);
				string value = _state[i] == State.Out ? "out" : _state[i] == State.Dead ? "dead" : _total[i] > 0 ? _total[i].ToString() : "-";
				string label = _state[i] == State.Stood ? "Stood" : IsLocal(i) ? "You" : Names[i];
				GameArt.Slate(p, at.x, at.y, label, value, _glow[i], i == _turn && _phase != Phase.Over ? GameArt.GoldLight : (Color32?)null);
			}
			DrawDice(p, _turn);
			if (_phase == Phase.Aim && IsLocal(_turn)) Meter(p);
		}
	}
}
