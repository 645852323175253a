using System.Collections.Generic;
using Core;
using static Core.Enums;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Player
{
	public partial class NpcBrain : Character, ISimLodBody, INpcMind
	{
		/// <summary>
		/// Confirm a strike coming and wind the answering blow up to meet it.
		/// </summary>
		/// <param name="arrive">Seconds until the blow lands.</param>
		private void MeetWithBlow(float arrive)
		{
			_committed = true;
			EnterAttack();
			// An answer must arrive when the blow does. One wound up for seconds before a
			// quick blade gets there is not a counter, it is a wasted swing. Wind up to the
			// moment he actually lands.
			_timer = _windup = UnityEngine.Mathf.Clamp(arrive, MinWindup, UnityEngine.Mathf.Max(MinWindup, 0.8f));
			_comboLeft = 0;
			_delayLeft = 0;
			_feintPlanned = false;
			// The answer holds its aim for a moment after it is due to land.
			_meetChargeUntil = UnityEngine.Time.time + _timer + 0.3f;
		}

		/// <summary>
		/// Whether this character is an NPC who is chivalrous or of noble rank.
		/// </summary>
		private static bool OfRank(Character who)
		{
			// Only NPCs can be of rank. Any other character is not.
			return who is NpcBrain b && (b.chivalry > 0f || b.station == NpcKit.Rank.Noble);
		}

		/// <summary>
		/// How recently this man has been seen holding back, fading over
		/// <see cref="intentFade"/> seconds, and zero when he has never been seen doing so.
		/// </summary>
		public float Intent
		{
			get
			{
				// Exponential fade: 0.8 stored, two intentFade later, reads about 0.11. The zero
				// check skips the Exp.
				return _intent <= 0f ? 0f : _intent *
					Mathf.Exp(-(Time.time - _intentAt) / intentFade);
			}
		}

		/// <summary>
		/// How much will it takes to hold this man back from a finish — his chivalry, worn
		/// down while he has recently been seen yielding.
		/// </summary>
		public float Restraint
		{
			get
			{
				// Intent of about 0.74 or more (1 / 1.35) wipes out restraint entirely. For
				// example, chivalry 1 at Intent 0.4 gives 0.46.
				return chivalry * Mathf.Clamp01(1f - Intent * 1.35f);
			}
		}

		/// <summary>
		/// Note that this man was seen holding back. Spreads to chivalrous allies who are
		/// after the same target, at reduced strength.
		/// </summary>
		private void ShowIntent(float amount)
		{
			// A man without chivalry neither records intent nor passes it on.
			if (chivalry <= 0f || amount <= 0f)
			{
				return;
			}

			Seen(amount);

			if (Target == null)
			{
				return;
			}

			foreach (NpcBrain other in NpcSquad.After(Target))
			{
				if (other != this && other.chivalry > 0f && other.IsAlive && Factions.AreAllies(this, other))
				{
					// Allies get 70%, added through Seen to their own faded value.
					other.Seen(amount * 0.7f);
				}
			}
		}

		private void Seen(float amount)
		{
			// Adds to the faded value, not the stored one, and restarts the fade from now, capped
			// at 1. For example, a stored 0.6 faded to 0.3 plus 0.3 is stored as 0.6 again.
			_intent = Mathf.Clamp01(Intent + amount);
			_intentAt = Time.time;
		}

		/// <summary>
		/// Answered the moment his opponent is seen going down: a man of rank with enough
		/// restraint grants quarter and says so.
		/// </summary>
		private void WatchForQuarter()
		{
			bool downNow = chivalry > 0f && Target != null && Target.IsDown;

			// Quarter is decided only on the frame he is first seen down, so changes in Restraint
			// while the man stays down do not reopen the choice.
			if (downNow && !_sawDown)
			{
				_quarter = Restraint > QuarterAbove && OfRank(Target);
				if (_quarter)
				{
					// Granting quarter counts as holding back, so it raises Intent and lowers his
					// Restraint the next time someone goes down.
					Seen(0.3f);
					Speak("spare", true);
				}
			}

			// Tracking the last frame lets only the first frame down trigger the choice.
			_sawDown = downNow;
			if (!downNow)
			{
				// Up again — the quarter lapses.
				_quarter = false;
			}
		}

		/// <summary>
		/// Whether this fight is currently being held off, not pressed.
		/// </summary>
		private bool Sparing => _quarter && Target != null && Target.IsDown;

		/// <summary>
		/// Whether this man knows his opponent is pulling away from him faster than he can
		/// follow.
		/// </summary>
		private bool Outpaced => _outpaced && Target != null;

		/// <summary>
		/// Measured: how fast the distance to his opponent is opening, against this man's
		/// own stride.
		/// </summary>
		private void WatchPace()
		{
			bool fleeing = false;
			if (Target != null && !Ranged && !Target.IsRolling && !TargetLooksTired &&
				Practised >= 0.25f)
			{
				Vector2 toTarget = SeenPosition - (Vector2)transform.position;
				float distance = toTarget.magnitude;
				if (distance > AttackDistance + 0.5f)
				{
					float stride = FlatOut * (1f + pursuitBoost);
					float separating = -Vector2.Dot(SeenVelocity, toTarget / distance);
					fleeing = stride - separating < FeetMoved;
				}
			}

			// Builds while he pulls away, drains twice as fast.
			_outpacedFor = Mathf.Clamp(_outpacedFor + (fleeing ? MindDelta : -2f * MindDelta), 0f, 0.6f);
			// Hysteresis: the flag sets at 0.4 and clears only at 0, and keeps its value in
			// between. With MindDelta 0.1 it takes four ticks to set, and from the 0.6 cap three
			// ticks to drain.
			if (_outpacedFor >= 0.4f)
			{
				_outpaced = true;
			}
			else if (_outpacedFor <= 0f)
			{
				_outpaced = false;
			}
		}

		/// <summary>
		/// That blow was turned aside. Called for the attacker whose swing was guarded, so
		/// that an NPC remembers being answered.
		/// </summary>
		public static void Countered(Character attacker)
		{
			if (attacker is NpcBrain brain && brain.Target != null)
			{
				brain.NoteAnswered();
			}
		}

		/// <summary>
		/// He was met and turned aside. The memory decays as it builds.
		/// </summary>
		private void NoteAnswered()
		{
			// Each answer adds 1 to the decayed memory, capped at 4.
			_answers = Mathf.Min(4f, _answers * 0.8f + 1f);
			_answeredAt = Time.time;
			// After each new answer the opponent must be seen pulling away again.
			_offAfterAnswer = false;
		}

		/// <summary>
		/// Clears everything learned about how his opponent answers and runs.
		/// </summary>
		private void ForgetAnswers()
		{
			_answers = 0f;
			// Negative infinity makes Time.time minus this infinite, which fails both the HueReach
			// window and the four second check in WatchAnswers.
			_answeredAt = float.NegativeInfinity;
			_offAfterAnswer = false;
			_outpacedFor = 0f;
			_outpaced = false;
		}

		/// <summary>
		/// His opponent answers him and then gets out of reach — recently, and often enough
		/// for this man's practice to have noticed.
		/// </summary>
		private bool AnswersAndRuns
		{
			get
			{
				// At Practised 0 this needs 2.5 answers. With the 0.8 decay a run goes 1, 1.8,
				// 2.44, 2.95, so it takes four quick answers.
				return _offAfterAnswer && Time.time - _answeredAt < HueReach
					&& _answers >= Mathf.Lerp(2.5f, PressStep, Practised);
			}
		}

		/// <summary>
		/// Whether to stand and wait out an opponent who answers and runs, rather than
		/// chase him.
		/// </summary>
		private bool WaitsThemOut()
		{
			if (Ranged || Target == null || !AnswersAndRuns)
			{
				return false;
			}

			return Time.time >= _punishUntil && !TargetOpen() && !TargetLooksTired &&
				!OnHookOpening && !Pinned && !RushTheHealer();
		}

		/// <summary>
		/// Notes an opponent who, soon after answering, has put distance between them.
		/// </summary>
		private void WatchAnswers()
		{
			// He is watched only within 4 s of the last answer, and the flag latches until the
			// next one.
			if (Target == null || _offAfterAnswer || Time.time - _answeredAt > 4f)
			{
				return;
			}

			if (DistanceToTarget > AttackDistance + 2f)
			{
				_offAfterAnswer = true;
			}
		}

		/// <summary>
		/// Runs down an opponent rolling away from him, if he is skilled enough to read it
		/// and has the wind for it.
		/// </summary>
		private void FollowTheRoll()
		{
			if (Ranged || Target == null || !Fighting || Downed || !IsArmed || IsStaggered || IsKnockedBack || skill < 0.4f)
			{
				return;
			}

			// At most one attempt per roll, and none before this man's reaction time has passed.
			if (_followedRoll == _theirRollAt || Time.time < _theirRollAt + _theirRollReact)
			{
				return;
			}

			// Only while he is still rolling or within 0.3 s of coming up.
			if (!_theyRolling && Time.time - _theirRollEndAt > 0.3f)
			{
				return;
			}

			if (Current != State.Chase && Current != State.Circle && Current != State.BackOff)
			{
				return;
			}

			// The roll is marked as followed before the range, direction and chance checks, so a
			// failed roll of the dice is not retried for the same roll.
			_followedRoll = _theirRollAt;
			Vector2 toTarget = (Vector2)Target.transform.position - (Vector2)transform.position;
			float distance = toTarget.magnitude;
			// The roll must carry him away from this man. The 0.1 floor also guards the division.
			if (distance < 0.1f || Vector2.Dot(Target.RollDirection, toTarget / distance) < 0.3f ||
				distance > AttackDistance + WadeReach)
			{
				return;
			}

			// Unless perfect, the chance is skill times PressStep.
			if ((!perfect && Random.value > Mathf.Clamp01(skill) * PressStep) ||
				!CanAffordSwing() || (Stamina != null && Stamina.Winded))
			{
				return;
			}

			_committed = true;
			_punishUntil = Time.time + 1.1f;
			_runDownUntil = Time.time + 1.1f;
			EnterChase();
		}

		/// <summary>
		/// Roughly where his rolling opponent will come up.
		/// </summary>
		private Vector2 RollLanding()
		{
			// Remaining roll distance, discounted to 0.6. For example, speed 8, duration 0.5 and
			// progress 0.25 give 8 × 0.5 × 0.75 × 0.6 = 1.8.
			float ahead = Target.rollSpeed * Target.rollDuration * (1f - Target.RollProgress) * 0.6f;
			return SeenPosition + Target.RollDirection * ahead;
		}

		private static bool Shoots(ProceduralWeapon weapon)
		{
			return weapon != null && weapon.IsRanged;
		}

		/// <summary>
		/// Whether the weapon is drawn, loaded and aimed, ready to loose.
		/// </summary>
		private static bool ShotReady(ProceduralWeapon weapon)
		{
			if (weapon is BowWeapon bow)
			{
				return bow.IsPullingBack;
			}

			if (weapon is Firearms.Firearm gun)
			{
				return gun.IsDrawn && gun.Loaded && !gun.IsReloading;
			}

			return weapon is CrossbowWeapon crossbow && crossbow.IsAiming;
		}

		/// <summary>
		/// Whether the weapon has a shot in it.
		/// </summary>
		private static bool Nocked(ProceduralWeapon weapon)
		{
			if (weapon is BowWeapon bow)
			{
				return bow.ArrowReady;
			}

			if (weapon is Firearms.Firearm gun)
			{
				return gun.Loaded;
			}

			return weapon is CrossbowWeapon crossbow && crossbow.Loaded;
		}

		private bool IsShooter(Character other)
		{
			return Shoots(WeaponOf(other));
		}

		private static float ReloadTime(CrossbowWeapon crossbow)
		{
			return (crossbow.Spanned ? 0f : crossbow.spanDuration + 0.4f) + crossbow.loadDuration + QuarterAbove;
		}

		/// <summary>
		/// Whether his opponent will close inside bow range before the crossbow is
		/// spanned and loaded again.
		/// </summary>
		private bool SpanTooLate(CrossbowWeapon crossbow, float distance)
		{
			if (crossbow.Loaded || Target == null || IsShooter(Target))
			{
				return false;
			}

			Vector2 away = (Vector2)transform.position - SeenPosition;
			float closing = away.sqrMagnitude > 0.0001f ? Vector2.Dot(SeenVelocity, away.normalized) : 0f;
			// For the held crossbow already reloading, only the time left on it counts. Otherwise
			// it is a full reload.
			float needed = crossbow == _weapon && crossbow.IsReloading
				? Mathf.Max(0f, _reloadDoneAt - Time.time)
				: ReloadTime(crossbow);
			// The room left before he is inside bow range, against the ground covered while
			// reloading at the faster of his seen closing speed and spanClosing. For example,
			// distance 12, bowRange.y 8, closing 2 and 3 s needed gives 4 < 6, which is too late.
			return distance - bowRange.y < Mathf.Max(closing, spanClosing) * needed;
		}

		/// <summary>
		/// Keeps the held crossbow in order: times the reload, lowers an idle aim, and
		/// spans it when on edge outside a fight.
		/// </summary>
		private void MindCrossbow()
		{
			if (!(_weapon is CrossbowWeapon crossbow))
			{
				_wasReloading = false;
				return;
			}

			// Stamped once, on the frame the reload starts.
			if (crossbow.IsReloading && !_wasReloading)
			{
				_reloadDoneAt = Time.time + ReloadTime(crossbow);
			}

			_wasReloading = crossbow.IsReloading;
			// Lowers an aim no longer held, except on the frame the bolt was loosed, when
			// TickCrossbow has just let go of the attack.
			if (crossbow.IsAiming && !AttackHeld && _looseFrame != Time.frameCount)
			{
				crossbow.Lower();
			}

			if (!Fighting && !Frightened && Edgy && !crossbow.Loaded && !crossbow.IsReloading && !crossbow.IsSheathed)
			{
				SecondaryPressed = true;
			}
		}

		/// <summary>
		/// Spans an empty crossbow, backing off or making for a spot to do it from.
		/// Returns whether this took the turn.
		/// </summary>
		private bool SpanCrossbow(float distance)
		{
			if (!(Weapon is CrossbowWeapon crossbow) || crossbow.Loaded || Target == null)
			{
				return false;
			}

			if (SpanTooLate(crossbow, distance) && CarriesAWeapon)
			{
				if (!GiveGround(distance))
				{
					Walk(AwayFromTarget(), chaseSpeed);
				}

				return true;
			}

			Vector2 here = transform.position;
			Vector2 spot = SpanSpot(distance);
			float toSpot = Vector2.Distance(here, spot);
			// A crossbow spanned at no less than 0.3 speed may be spanned walking, so he may start
			// before reaching the spot and arrives with looser tolerance.
			bool onTheMove = crossbow.spanSpeedMultiplier >= 0.3f;
			bool there = toSpot < (onTheMove ? 0.5f : 1f);
			if (!crossbow.IsReloading && (there || (onTheMove && distance >= spanRoom)))
			{
				if (_inventory == null || !_inventory.HandsBusy)
				{
					SecondaryPressed = true;
				}
			}

			// He stops within 0.3, tighter than either arrival tolerance, so spanning can begin
			// before he halts.
			if (toSpot > 0.3f)
			{
				MoveAlong(spot, chaseSpeed);
			}
			else
			{
				MoveInput = Vector2.zero;
				// Holding position is marked as cover only for a cover spot, not for standing
				// behind a shield-bearer.
				if (_behind == null && _hasSpanCover)
				{
					_inCover = true;
					_tacticsFrame = Time.frameCount;
				}
			}

			return true;
		}

		/// <summary>
		/// Where to span from: behind a pavise or a big shield, in cover, where he stands
		/// if there is room, or else back and toward a friend.
		/// </summary>
		private Vector2 SpanSpot(float distance)
		{
			Vector2 here = transform.position;
			Vector2 them = Target.transform.position;
			if (PaviseCovers(Target))
			{
				_behind = null;
				return PaviseLee;
			}

			if (Time.time >= _nextSpanLook)
			{
				// The search for a shield-bearer or cover runs at most once a second. In between,
				// the last result stands.
				_nextSpanLook = Time.time + 1f;
				_behind = NpcTactics.ShieldFor(this, Target, spanCover);
				_hasSpanCover = false;
				if (_behind == null && NpcTactics.Sheltered(them, here, true))
				{
					_spanCover = here;
					_hasSpanCover = true;
				}
				else if (_behind == null && NpcTactics.FindCover(here, them, coverRadius, out Vector2 cover) &&
					Vector2.Distance(cover, them) >= distance - 0.5f)
				{
					_spanCover = cover;
					_hasSpanCover = true;
				}
			}

			if (_behind != null)
			{
				// Checked every frame, not only on the one second search.
				if (!_behind.IsAlive || !Shield.Big(_behind) ||
					Vector2.Distance((Vector2)_behind.transform.position, them) < closeIn + 1f)
				{
					_behind = null;
				}
			}

			if (_behind != null)
			{
				_tacticsFrame = Time.frameCount;
				return NpcTactics.Lee(_behind, them, SlotBehind(_behind));
			}

			if (_hasSpanCover)
			{
				return _spanCover;
			}

			if (distance >= spanRoom)
			{
				return here;
			}

			Vector2 away = AwayFromTarget();
			Character friend = NearestFriend(10f);
			if (friend != null)
			{
				Vector2 toFriend = ((Vector2)friend.transform.position - here).normalized;
				// He leans toward a friend only if the friend does not lie clearly toward the
				// enemy.
				if (Vector2.Dot(toFriend, away) > -0.2f)
				{
					away = (away + toFriend * 0.6f).normalized;
				}
			}

			// He steps out to spanRoom, at least 1. For example, spanRoom 6 at distance 4 steps 2.
			return here + away * Mathf.Max(1f, spanRoom - distance);
		}

		/// <summary>
		/// Aims a loaded crossbow and looses when the shot is clear and the moment is right.
		/// </summary>
		private void TickCrossbow(CrossbowWeapon crossbow, float distance)
		{
			if (!crossbow.Loaded)
			{
				EnterBackOff();
				return;
			}

			AttackHeld = true;
			if (!crossbow.IsAiming)
			{
				return;
			}

			bool tooClose = distance < rangedTooClose + 1f;
			// Before the aim timer runs out he holds fire, unless the enemy is already too close.
			if (_timer > 0f && !tooClose)
			{
				return;
			}

			_drawHeld += Time.deltaTime;
			bool clear = ClearShot() && BoltClear();
			bool shielded = !tooClose && ShieldInTheWay(distance);
			bool now = tooClose || ShotMoment(Mathf.Lerp(0.3f, 2f, Mathf.Clamp01(skill)), shielded);
			if (clear && now)
			{
				LeadShot(crossbow.boltSpeed, crossbow.arrowPrefab);
				AttackHeld = false;
				// Stamped so MindCrossbow does not lower the crossbow on the same frame it fired.
				_looseFrame = Time.frameCount;
				EnterBackOff();
				return;
			}

			// After 3 s of a blocked or waiting draw he gives up the shot and closes in.
			if (_drawHeld > 3f)
			{
				EnterChase();
				return;
			}

			if (!clear || shielded)
			{
				SidestepForShot();
			}
		}

		/// <summary>
		/// Whether no ally stands in the bolt's path to the target. If one does, notes
		/// which side of the line he is on.
		/// </summary>
		private bool BoltClear()
		{
			if (Target == null)
			{
				return false;
			}

			Vector2 from = transform.position;
			Vector2 to = Target.transform.position;
			// A circle around the midpoint wide enough to hold the whole line plus SidearmAt.
			IReadOnlyList<Character> near = Around((from + to) * 0.5f, Vector2.Distance(from, to) * 0.5f + SidearmAt);
			Vector2 line = to - from;
			float length = line.magnitude;
			if (length < 0.01f)
			{
				return true;
			}

			Vector2 along = line / length;
			for (int i = 0; i < near.Count; i++)
			{
				Character other = near[i];
				if (other == null || other == this || other == Target || !other.IsAlive ||
					!Factions.AreAllies(faction, other.faction) || WeaponDamage.Allied(this, other))
				{
					continue;
				}

				Vector2 offset = (Vector2)other.transform.position - from;
				float ahead = Vector2.Dot(offset, along);
				// Only allies from just ahead of him to 3 beyond the target count.
				if (ahead < 0.3f || ahead > length + 3f)
				{
					continue;
				}

				// Cross product with the unit line gives his signed distance from the line. The
				// sign picks which way to sidestep.
				float side = offset.x * along.y - offset.y * along.x;
				if (Mathf.Abs(side) < other.Radius + 0.6f)
				{
					_shotSide = -Mathf.Sign(side);
					return false;
				}
			}

			return true;
		}

		public string ActivityName
		{
			get
			{
				return NpcMinds.Name(this, _doing);
			}
		}

		private void Decide(bool now = false)
		{
			// Passing now skips only the decide timer.
			if (!IsAlive || _paused || IsScripted || (!now && Time.time < _nextDecide))
			{
				return;
			}

			RefreshPlan();
			NpcMinds.Decide(this);
		}

		/// <summary>
		/// Whether an ally he can see nearby is down.
		/// </summary>
		private bool AnyoneDown()
		{
			IReadOnlyList<Character> near = Around((Vector2)transform.position, CareRange);
			for (int i = 0; i < near.Count; i++)
			{
				if (near[i] is NpcBrain other && other != this && other.Downed && Factions.AreAllies(this, other) &&
					Vector2.Distance((Vector2)other.transform.position, (Vector2)transform.position) < CareRange &&
					_senses != null && _senses.CanSeePoint((Vector2)other.transform.position))
				{
					return true;
				}
			}

			return false;
		}

		private bool ConsiderRegroup()
		{
			return NpcMinds.FallBack(this);
		}

		/// <summary>
		/// How many hostiles within range are engaged with him.
		/// </summary>
		private int EnemiesNear(float within)
		{
			// The query is padded by 1, then filtered by the exact distance.
			IReadOnlyList<Character> near = Around((Vector2)transform.position, within + 1f);
			int count = 0;
			for (int i = 0; i < near.Count; i++)
			{
				Character other = near[i];
				if (other == null || other == this || !other.IsAlive || !Factions.CanHarm(this, other))
				{
					continue;
				}

				// An NPC counts if he is after this man. Anyone else counts only if he is this
				// man's own target.
				bool engaged = other is NpcBrain brain ? brain.Target == this : other == Target;
				if (engaged && Vector2.Distance((Vector2)other.transform.position, (Vector2)transform.position) < within)
				{
					count++;
				}
			}

			return count;
		}

		/// <summary>
		/// The nearest armed, steady ally who does not lie toward the enemy.
		/// </summary>
		private Character FriendToFallBackOn()
		{
			IReadOnlyList<Character> near = Around((Vector2)transform.position, RingFar);
			Character best = null;
			// Starting at RingFar keeps only friends strictly nearer than that.
			float bestDistance = RingFar;
			Vector2 here = transform.position;
			// With no target, away is zero and every ally passes the direction test.
			Vector2 away = Target != null ? (here - (Vector2)Target.transform.position).normalized : Vector2.zero;
			for (int i = 0; i < near.Count; i++)
			{
				if (!(near[i] is NpcBrain friend) || friend == this || !friend.IsAlive || friend.Downed ||
					friend.Frightened || !friend.IsArmed || !Factions.AreAllies(this, friend))
				{
					continue;
				}

				Vector2 toFriend = (Vector2)friend.transform.position - here;
				if (Vector2.Dot(toFriend.normalized, away) >= -0.3f && toFriend.magnitude < bestDistance)
				{
					bestDistance = toFriend.magnitude;
					best = friend;
				}
			}

			return best;
		}

		private void EnterRegroup()
		{
			if (_weapon != null)
			{
				_weapon.Windup = 0f;
			}

			_comboLeft = 0;
			Current = State.Regroup;
			_timer = 4f;
			_steering.Clear();
			if (_regroupTo is NpcBrain friend && Target != null)
			{
				friend.CalledIn((Vector2)transform.position, Target);
			}
		}

		private void TickRegroup()
		{
			// Regrouping ends once any of these holds, and no new regroup is looked for during the
			// next 3 s.
			if (Target == null || _regroupTo == null || !_regroupTo.IsAlive || _timer <= 0f || Pack > 1 ||
				Vector2.Distance((Vector2)transform.position, (Vector2)_regroupTo.transform.position) < 2f)
			{
				_committed = false;
				_nextRegroupLook = Time.time + 3f;
				EnterChase();
				return;
			}

			AimAt(Target);
			MoveAlong((Vector2)_regroupTo.transform.position, chaseSpeed);
			IsSprinting = Vector2.Distance((Vector2)transform.position, (Vector2)Target.transform.position) > 2.5f;
		}

		/// <summary>
		/// Notices doors left open or forced nearby: quietly shuts his own, and looks into
		/// a forced one if it is his or he is a soldier.
		/// </summary>
		private void MindDoors()
		{
			if (Time.time < _nextDoorLook)
			{
				return;
			}

			// The look timer is randomised and advances even when he is busy, so nearby NPCs do
			// not all check on the same frame.
			_nextDoorLook = Time.time + 1.2f + Random.value * 0.5f;
			if (Fighting || Frightened || Downed || Current == State.Flee || Current == State.Care)
			{
				return;
			}

			Vector2 here = transform.position;
			if (_doorToLock != null)
			{
				bool doneLooking = Current != State.Investigate || Time.time - _doorSince > 8f;
				// His own door is done once shut. A forced one is done once it is no longer
				// forced, even if someone else dealt with it.
				bool stillOpen = _doorQuiet ? _doorToLock.LeftOpen : _doorToLock.Forced;
				if (((_doorToLock.Middle - here).sqrMagnitude < 1.6f * 1.6f && (doneLooking || _doorQuiet)) || !stillOpen)
				{
					if (stillOpen)
					{
						_doorToLock.relock?.Invoke();
						if (!_doorQuiet)
						{
							BarkCaller.Remark(this, "relocked", false);
						}
					}

					_doorToLock = null;
					_doorQuiet = false;
					return;
				}

				if (_doorQuiet)
				{
					if (Time.time - _doorSince > 20f && !WalkToDoor(_doorToLock))
					{
						// He gives up on a door he cannot reach after 20 s and clears its notice
						// time so it can be picked up again at once.
						_doorToLock.noticedAt = -1000f;
						_doorToLock = null;
						_doorQuiet = false;
					}
				}
				else if (Current != State.Investigate && Time.time - _doorSince > 20f)
				{
					EnterInvestigate(_doorToLock.Middle, false);
				}

				return;
			}

			Doorways.Near(here, 7f, DoorsNear);
			foreach (Doorways.Way way in DoorsNear)
			{
				bool leftOpen = way.LeftOpen;
				if (!leftOpen && !way.Forced)
				{
					continue;
				}

				// Any door noticed in the last 300 s is skipped, and noticedAt is kept on the
				// door, so it is shared by everyone.
				if (Time.time - way.noticedAt < 300f || !NavGrid.SightLine(here, way.Middle))
				{
					continue;
				}

				bool ours = (way.owner is Environment.Building building && building.Covers(Home)) ||
					Environment.PrivateArea.Theirs(this, way.Middle);
				bool soldier = faction == Core.Enums.Faction.Soldier;
				if (leftOpen)
				{
					if (!ours || !WalkToDoor(way))
					{
						continue;
					}

					way.noticedAt = Time.time;
					_doorToLock = way;
					_doorQuiet = true;
					_doorSince = Time.time;
					return;
				}

				// A stranger who is no soldier only remarks on it and marks it noticed.
				if (!ours && !soldier)
				{
					way.noticedAt = Time.time;
					BarkCaller.Remark(this, "door_unlocked", false);
				}
				else
				{
					way.noticedAt = Time.time;
					_doorToLock = way;
					_doorSince = Time.time;
					_edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor);
					BarkCaller.Remark(this, "door_unlocked", true);
					EnterInvestigate(NavGrid.Place(way.Inside, 1f, out Vector2 inside) ? inside : way.Inside, false);
					return;
				}
			}
		}

		private bool WalkToDoor(Doorways.Way way)
		{
			// He will only walk to a door from Idle or Patrol and never on an errand, and he
			// switches to Patrol to do it.
			if (OnErrand || (Current != State.Idle && Current != State.Patrol))
			{
				return false;
			}

			Current = State.Patrol;
			_target = NavGrid.Place(way.Inside, 1f, out Vector2 spot) ? spot : way.Inside;
			_timer = walkTimeout;
			_steering.Clear();
			return true;
		}

		public DrillOrders Drill
		{
			get
			{
				return _drill;
			}
			set
			{
				_drill = value;
				_drillWinding = false;
				// A new order starts from rest and waits one Pause before the first blow. Clearing
				// it also drops any windup in progress.
				_drillWait = value != null ? value.Pause : 0f;
				if (value == null && _weapon != null)
				{
					_weapon.Windup = 0f;
				}
			}
		}

		public int DrillBlows { get; private set; }

		public bool DrillWinding => _drill != null && _drillWinding;

		public int DrillLane => _drillLane;

		public MeleeWeapon DrillWeapon => _weapon as MeleeWeapon;

		/// <summary>
		/// Runs a sparring drill against the partner in the orders. Returns whether a drill
		/// took the turn.
		/// </summary>
		private bool Drilled()
		{
			DrillOrders orders = _drill;
			if (orders == null || !IsAlive || orders.Partner == null)
			{
				return false;
			}

			Character partner = orders.Partner;
			Vector2 toPartner = (Vector2)partner.transform.position - (Vector2)transform.position;
			float distance = toPartner.magnitude;
			if (_inventory != null && _inventory.CurrentWeaponHeld == null)
			{
				int slot = BestCarried(0f, out _);
				if (slot >= 0)
				{
					_inventory.DrawSlot(slot, false);
				}
			}

			_weapon = _inventory != null && _inventory.CurrentWeaponHeld != null ? _inventory.CurrentWeaponHeld.Weapon : _weapon;
			if (_weapon != null)
			{
				_weapon.KeepDrawn();
			}

			AimAt(partner);
			LookDirection = toPartner;
			IsSprinting = false;
			float gap = distance - orders.Distance;
			// He moves only when off the set distance by more than 0.35, closing if too far and
			// backing off if too close. Speed scales with the gap up to 1, so a 0.5 gap moves at
			// half circleSpeed.
			MoveInput = Mathf.Abs(gap) > 0.35f && distance > 0.0001f
				? OnGround(toPartner / distance * Mathf.Sign(gap) * circleSpeed * Mathf.Clamp01(Mathf.Abs(gap)), 0f)
				: Vector2.zero;
			if (IsStaggered || AwaitingSwing())
			{
				BlockHeld = false;
				return true;
			}

			MeleeWeapon melee = _weapon as MeleeWeapon;
			// The wait is reset on every frame of a swing, so Pause counts from when the swing
			// ends.
			if (_weapon != null && (_weapon.IsAttacking || _weapon.IsLockedOut))
			{
				BlockHeld = false;
				_drillWait = orders.Pause;
				return true;
			}

			if (_drillWinding && melee != null)
			{
				BlockHeld = false;
				_drillLeft -= Time.deltaTime;
				// Windup is the fraction of the drill windup used up. With Windup 1 and 0.4 left
				// it is 0.6, exactly the feint point. The 0.05 floor keeps a zero windup from
				// dividing by zero.
				melee.Windup = 1f - Mathf.Clamp01(_drillLeft / Mathf.Max(0.05f, orders.Windup));
				// At most one feint per blow. A feint redraws from a wrong lane and restarts the
				// windup.
				if (orders.Feints && !_drillFeinted && melee.Windup >= 0.6f)
				{
					_drillFeinted = true;
					if (melee.Feint())
					{
						DrawFrom(WrongLane(_drillLane), orders);
						return true;
					}
				}

				// A full windup is held until he is within reach, so the blow never lands short.
				if (_drillLeft <= 0f && distance <= AttackDistance + 0.4f)
				{
					_drillWinding = false;
					DrillBlows++;
					PressForBlow();
				}

				return true;
			}

			if (orders.Guard.HasValue)
			{
				Stance = orders.Guard.Value;
			}

			BlockHeld = orders.Guard.HasValue;
			if (orders.Strikes && melee != null)
			{
				_drillWait -= Time.deltaTime;
				if (_drillWait <= 0f && distance <= AttackDistance + 1f)
				{
					_drillFeinted = false;
					// With no set lane, Random.Range on ints picks -1, 0 or 1.
					DrawFrom(orders.Lane ?? Random.Range(-1, 2), orders);
				}
			}

			return true;
		}

		private void DrawFrom(int lane, DrillOrders orders)
		{
			_drillWinding = true;
			_drillLane = lane;
			_drillLeft = orders.Windup;
			Stance = lane;
			if (_weapon is MeleeWeapon melee)
			{
				melee.WantLane = lane;
				melee.Windup = 0f;
			}
		}

		/// <summary>
		/// How many swings his opponent has thrown in the last second and a half.
		/// </summary>
		private int StringCount
		{
			get
			{
				// Old times are pruned on each read.
				_theirSwingTimes.RemoveAll(t => Time.time - t > 1.5f);
				return _theirSwingTimes.Count;
			}
		}

		/// <summary>
		/// Watches his opponent's swings and guard to learn his habits.
		/// </summary>
		private void WatchDuel()
		{
			if (Target == null || Ranged)
			{
				return;
			}

			if (WeaponOf(Target) is MeleeWeapon theirs && theirs.IsAttacking)
			{
				// A swing is counted once, detected by a change of weapon or AttackId.
				if (theirs != _watchedSwing || theirs.AttackId != _watchedSwingId)
				{
					_watchedSwing = theirs;
					_watchedSwingId = theirs.AttackId;
					_theirSwingTimes.Add(Time.time);
					for (int i = 0; i < _theirLanes.Length; i++)
					{
						// Older lanes fade by 0.85 per new swing. Lanes -1 to 1 map to slots 0 to
						// 2.
						_theirLanes[i] *= 0.85f;
					}

					_theirLanes[Mathf.Clamp(theirs.StrikeLane + 1, 0, 2)]++;
				}
			}

			bool recovering = Target.GuardRecovering;
			if (recovering && !_sawRecovering)
			{
				// Counted on the first frame of each guard recovery only.
				_parryHabit = Mathf.Min(4f, _parryHabit * 0.8f + 1f);
			}

			_sawRecovering = recovering;
			WatchAnswers();
			WatchPace();
		}

		/// <summary>
		/// The lane his opponent strikes from most, if he clearly favours one.
		/// </summary>
		private int? FavouriteLane()
		{
			float total = _theirLanes[0] + _theirLanes[1] + _theirLanes[2];
			if (total < 2f)
			{
				return null;
			}

			int best = 0;
			for (int i = 1; i < 3; i++)
			{
				if (_theirLanes[i] > _theirLanes[best])
				{
					best = i;
				}
			}

			// For example, counts of 3, 1 and 1 give 0.6 for slot 0, which is lane -1. Totals
			// under 2 say nothing.
			if (_theirLanes[best] / total <= 0.45f)
			{
				return null;
			}

			return best - 1;
		}

		/// <summary>
		/// From 1 up to 1.9 at full skill with a parry habit of 3 or more.
		/// </summary>
		private float FeintHabit => 1f + Mathf.Min(_parryHabit, 3f) * 0.3f * Mathf.Clamp01(skill);

		/// <summary>
		/// Whether he is alone against his opponent.
		/// </summary>
		private bool Dueling
		{
			get
			{
				if (Target == null)
				{
					return false;
				}

				if (Time.time >= _nextDuelLook)
				{
					// Cached for half a second.
					_nextDuelLook = Time.time + 0.5f;
					_dueling = NpcSquad.After(Target).Count <= 1;
				}

				return _dueling;
			}
		}

		private bool AlreadyRolled(ProceduralWeapon incoming)
		{
			// Keeps one swing from being rolled against twice.
			return incoming == _rolledWeapon && incoming.AttackId == _rolledSwing;
		}

		private void Rolled(ProceduralWeapon incoming, int id)
		{
			_rolledWeapon = incoming;
			_rolledSwing = id;
		}

		private float UnderFire
		{
			get
			{
				// Two or more swings within 1.5 s raise this to as much as 1.7, scaled by skill.
				if (StringCount < 2)
				{
					return 1f;
				}

				return Mathf.Lerp(1f, 1.7f, Mathf.Clamp01(skill));
			}
		}
	}
}
