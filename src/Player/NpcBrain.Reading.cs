using UnityEngine;
using static Core.Enums;
using Core;

namespace Player
{
    /// <summary>
    /// Drives a <see cref="Character"/> with the same intent the local player has.
    /// An NPC is a player who asks himself questions instead of the screen —
    /// what is there to see, what is it doing, when should it strike, where is
    /// there shelter — and then moves, swings, blocks and rolls exactly as the
    /// player would.
    /// </summary>
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        private void MindVisor()
        {
            // Looking is throttled: the answer does not change between looks.
            if (Time.time >= _nextVisorLook)
            {
                // The result is cached, so a visor gained or lost is noticed up to a second late.
                _nextVisorLook = Time.time + 1f;
                _visor = Visor.Movable(this, false);
            }

            // Nothing here refreshes _calmSince while there is no visor or while clutching.
            if (_visor == null || Clutching)
            {
                return;
            }

            // What it sees of the threat, to mirror a player's reflex.
            float target = Target != null ? Vector2.Distance(transform.position, Target.transform.position) : float.PositiveInfinity;
            bool menaced  = Target != null && Target.IsAlive
                && (Fighting || Frightened) && IsShooter(Target);
            // With no target the distance is infinite, so pressing is false.
            bool pressing = Fighting && Target != null && Target.IsAlive && target < 7f;

            if (pressing || menaced)
            {
                // Restamped every threatening frame, so the 8 s grace counts from the last one.
                _calmSince = Time.time;
            }

            // Straining is the exception: a tired fighter away from the sidearm
            // range opens the visor to breathe.
            bool strained = Stamina != null && !Stamina.infinite && Stamina.Fraction < Mathf.Lerp(0.4f, FeetMoved, skill) && target > SidearmAt && !menaced;
            // Under threat it wants the visor shut unless strained. Without a threat it keeps a
            // shut visor for 8 s after the last threatening frame, and after that it wants it
            // open.
            bool wants    = pressing || menaced ? !strained : Time.time - _calmSince < 8f && _visor.closed;

            // Only a change of mind re-arms the delay, so repeating the same wish never pushes the
            // action back.
            if (wants != _visorWanted)
            {
                _visorWanted = wants;
                // Lerp clamps skill to 0..1. Skill 0 waits TakeFrom plus up to 0.6 s; skill 1
                // waits 0.3 to 0.9 s.
                _visorAt     = Time.time + Mathf.Lerp(TakeFrom, 0.3f, skill) + Random.Range(0f, 0.6f);
            }

            // Only between exchanges, never in the middle of one.
            bool between = Current != NpcBrain.State.Attack && Current != NpcBrain.State.Care && !Committed
                           && Time.time >= _guardUntil && (Target == null || target > TheirReachEdge + 0.5f);

            // If the moment is due but not between exchanges, _visorAt stays put and the action
            // happens at the first quiet frame.
            if (Time.time >= _visorAt && between)
            {
                if (_visor.closed == _visorWanted)
                {
                    // Parked until the next change of mind.
                    _visorAt = float.PositiveInfinity;
                }
                else
                {
                    _visor.Want(_visorWanted);
                    // If the visor has not reached the wanted state after 1.5 s, Want is asked
                    // again.
                    _visorAt = Time.time + 1.5f;
                }
            }
        }

        /// <summary>
        /// The wall it is posted on, looked up again only when the post moves or
        /// the cached answer has grown old.
        /// </summary>
        private Environment.CastleWall PostedWall()
        {
            Vector2 post = LeashHome;
            // The cache holds for 5 s while the post stays within 0.1 units (squared 0.01).
            if (Time.time < _wallPostAt && (post - _wallPostFor).sqrMagnitude < 0.01f)
            {
                return _wallPost;
            }
            _wallPostAt  = Time.time + 5f;
            _wallPostFor = post;
            Environment.Platform level = Environment.Platform.At(post);
            // A null answer is cached too, so a wall is not found again for up to 5 s.
            _wallPost = level != null ? level.GetComponentInParent<Environment.CastleWall>() : null;
            return _wallPost;
        }

        /// <summary>
        /// Once it is on a wall above the thing it is fighting, it does not
        /// come round the wall to do it the hard way: it shoots or throws stones from above.
        /// </summary>
        private bool WallStone()
        {
            // The wall is looked up only for a living target while this NPC is not downed.
            Environment.CastleWall wall = Target != null && Target.IsAlive && !Downed ? PostedWall() : null;
            if (wall == null)
            {
                return false;
            }

            Vector2 sighted = Target.transform.position;
            // Returning false hands control to the other behaviours, so any stone in hand is
            // dropped first.
            if (Target.standingHeight >= 0.5f
                || !wall.WalkNear(sighted, HuntReach, out Vector2 nearside, out float level, out float underAt))
            {
                PutStoneBack();
                return false;
            }

            Vector2 over = wall.OutOver(nearside);
            if (!WallRules.Outside(sighted, nearside, over))
            {
                PutStoneBack();
                return false;
            }

            if (Ranged)
            {
                // On its level already: it shoots, with the wall between them.
                if (DistanceToTarget <= AttackDistance + 1f)
                {
                    // Within its own shooting range it returns false and shoots the ordinary way.
                    return false;
                }
                HoldOver(nearside);
                return true;
            }

            // This is the drop the stone falls. When standing raised, it is the difference of the
            // two standing heights (3 and 0 give 3). Otherwise it is the level WalkNear reported.
            float beneath = standingHeight >= 0.5f ? standingHeight - Target.standingHeight : level;
            // Out of StoneReach for that drop: it drops any stone, but still holds the high ground
            // and aims.
            if (!WallRules.Stones(Vector2.Distance(nearside, sighted), StoneReach, beneath, 1f))
            {
                PutStoneBack();
                HoldOver(nearside);
                return true;
            }

            // ThrowStone always returns true, so once in reach the wall keeps this NPC.
            return ThrowStone(nearside);
        }

        /// <summary>
        /// Fetches, arms, aims and looses.  Two halves across several frames, because
        /// picking a rock off a floor and then throwing it are two things an NPC can only
        /// do one of at a time — see <see cref="StoneEvery"/>.
        /// </summary>
        private bool ThrowStone(Vector2 over)
        {
            if (!HeftingStone())
            {
                // During the cooldown no pile is looked for, so it holds the spot over the wall
                // instead.
                Environment.HeavyPile pile = Time.time >= _nextStone ? NearestPile(over) : null;
                if (pile == null)
                {
                    // No ammunition up here: it keeps the high ground rather than coming round.
                    HoldOver(over);
                    return true;
                }

                if (Away(pile.transform.position) > PressStep)
                {
                    MoveAlong(pile.transform.position, chaseSpeed);
                    return true;
                }

                MoveInput = Vector2.zero;
                // _stoneLoad is set only after a successful take, so HeftingStone accepts only the
                // stone taken here.
                if (Carrying != null && Carrying.Take(pile.heavy))
                {
                    _stoneLoad = pile.heavy;
                }
                else
                {
                    // The pile could not be taken from: try again later rather than
                    // standing at the pile trying the same instant once a frame.
                    _nextStone = Time.time + 2f;
                }
                // Every fetch branch returns true, so a frame spent fetching never also throws.
                return true;
            }

            if (Away(over) > 0.5f)
            {
                MoveAlong(over, chaseSpeed);
                AimAt(Target);
                return true;
            }

            // Carrying is non-null here because HeftingStone only returns true when it holds
            // _stoneLoad.
            MoveInput = Vector2.zero;
            AimAt(Target);

            // Only once there is weight enough to be worth throwing.
            if (Carrying.Heaved >= 0.95f)
            {
                // Releasing forgets the stone and starts the cooldown from StoneEvery, which gates
                // the next fetch.
                AttackReleased = true;
                _stoneLoad     = null;
                _nextStone     = Time.time + Random.Range(StoneEvery.x, StoneEvery.y);
            }
            else
            {
                // Held each frame until Heaved reaches 0.95.
                AttackHeld = true;
            }
            return true;
        }

        private void HoldOver(Vector2 over)
        {
            // It stops within 0.6 of the spot, and it aims either way.
            if (Away(over) > 0.6f)
            {
                MoveAlong(over, chaseSpeed);
            }
            else
            {
                MoveInput = Vector2.zero;
            }
            AimAt(Target);
        }

        /// <summary>
        /// The nearest throwable pile on its own level, weighing both its distance from
        /// the NPC and, more lightly, its distance from the spot it throws from.
        /// </summary>
        private Environment.HeavyPile NearestPile(Vector2 over)
        {
            Environment.HeavyPile best  = null;
            // Scores are squared distances, so 324 means 18 units straight. A pile 10 away from
            // the NPC and 12 from the throw spot scores 100 + 36 = 136. If nothing scores under
            // 324, the result is null.
            float                 score = 324f;
            Vector2               at    = transform.position;
            foreach (Environment.HeavyPile pile in Environment.HeavyPile.All)
            {
                if (pile == null || pile.heavy == null || !pile.heavy.Throwable)
                {
                    continue;
                }
                // Only piles within 0.6 of its own standing height count as on its level.
                if (Mathf.Abs(pile.Raised - standingHeight) > 0.6f)
                {
                    continue;
                }
                Vector2 p = pile.transform.position;
                // The throw spot counts at a quarter weight, so a pile near the NPC wins over one
                // near the spot.
                float s = (p - at).sqrMagnitude + (p - over).sqrMagnitude * 0.25f;
                if (s < score)
                {
                    score = s;
                    best  = pile;
                }
            }
            return best;
        }

        /// <returns>true while the pile in hand is still the right one, so the loose uses it.</returns>
        private bool HeftingStone()
        {
            if (_stoneLoad == null)
            {
                return false;
            }
            // The load changed by some other means: the record is forgotten without putting
            // anything back.
            if (Carrying == null || Carrying.Load != _stoneLoad)
            {
                _stoneLoad = null;
                return false;
            }
            if (Target == null || !Target.IsAlive || Downed)
            {
                PutStoneBack();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a stone that will not be thrown: back onto its pile when one is near,
        /// otherwise put down where it stands.
        /// </summary>
        private void PutStoneBack()
        {
            if (_stoneLoad == null)
            {
                return;
            }
            Heavy stone = _stoneLoad;
            // Cleared before the checks, so the record never outlives this call even when the hand
            // holds something else.
            _stoneLoad = null;
            if (Carrying == null || Carrying.Load != stone)
            {
                return;
            }

            // Put it back only if it is back within reach of where it was taken from — there
            // is no stored handle on the source pile.
            Vector2 at = transform.position;
            foreach (Environment.HeavyPile pile in Environment.HeavyPile.All)
            {
                // Only a pile holding this same heavy within 2 units (squared 4) gets it back.
                // Otherwise it is put down.
                if (pile != null && pile.heavy == stone && ((Vector2)pile.transform.position - at).sqrMagnitude < 4f)
                {
                    Carrying.Spend();
                    return;
                }
            }
            Carrying.PutDown();
        }

        private void SampleMotion()
        {
            if (Target == null || Time.time < _nextMotionSample)
            {
                return;
            }

            // Nothing unseen is observable.
            if (_senses != null && !_senses.Sees(Target))
            {
                // The throttle is not advanced while unseen, so the first frame back in sight
                // samples at once.
                return;
            }

            _nextMotionSample    = Time.time + 0.08f;
            _seenAt[_seenHead]   = Target.transform.position;
            _seenWhen[_seenHead] = Time.time;
            // With 8 slots at least 0.08 s apart, the ring covers about 0.64 s.
            _seenHead            = (_seenHead + 1) % 8;
            _seenCount           = Mathf.Min(_seenCount + 1, 8);
        }

        /// <summary>
        /// Velocity measured over a longer stretch than one sample, so that
        /// frame-to-frame jitter does not dominate it.
        /// </summary>
        private Vector2 SeenVelocity
        {
            get
            {
                if (_seenCount < 2)
                {
                    return Vector2.zero;
                }
                // Adding 8 keeps the index non-negative, because C# % keeps the sign of a negative
                // left side. The newest sample sits just behind _seenHead.
                int newest = (_seenHead - 1 + 8) % 8;
                int older  = newest;
                // Walks back until a sample is at least 0.3 s older than the newest, or falls back
                // to the oldest one held. At 0.08 s spacing that is about four steps back (0.32
                // s).
                for (int back = 1; back < _seenCount; back++)
                {
                    int at = (newest - back + 8) % 8;
                    older = at;
                    if (_seenWhen[newest] - _seenWhen[at] >= 0.3f)
                    {
                        break;
                    }
                }
                float span = _seenWhen[newest] - _seenWhen[older];
                // A span under 0.01 s would divide by nearly zero, so it gives no velocity.
                return span > 0.01f ? (_seenAt[newest] - _seenAt[older]) / span : Vector2.zero;
            }
        }

        /// <summary>True when the quarry changed their course within the window being judged.</summary>
        private bool Jinking
        {
            get
            {
                if (_seenCount < 4)
                {
                    return false;
                }
                int newest = (_seenHead - 1 + 8) % 8;
                int mid = -1, oldest = -1;
                for (int back = 1; back < _seenCount; back++)
                {
                    int at    = (newest - back + 8) % 8;
                    float age = _seenWhen[newest] - _seenWhen[at];
                    // The two legs each span at least 0.25 s, so the ring has to reach well over
                    // half a second back. If it does not, the result is false.
                    if (mid < 0 && age >= 0.25f)      { mid = at; }
                    else if (mid >= 0 && _seenWhen[mid] - _seenWhen[at] >= 0.25f) { oldest = at; break; }
                }
                if (mid < 0 || oldest < 0)
                {
                    return false;
                }

                Vector2 first = (_seenAt[mid] - _seenAt[oldest]) / Mathf.Max(0.01f, _seenWhen[mid] - _seenWhen[oldest]);
                Vector2 last  = (_seenAt[newest] - _seenAt[mid]) / Mathf.Max(0.01f, _seenWhen[newest] - _seenWhen[mid]);
                // Two legs both under 1 unit per second are standing still, not jinking.
                if (first.sqrMagnitude < 1f && last.sqrMagnitude < 1f)
                {
                    return false;
                }

                // The speed half catches a quarry that stopped dead rather than
                // turned, which to a pursuer is the same thing.
                return Vector2.Angle(first, last) > ScopeRange
                       || Mathf.Abs(last.magnitude - first.magnitude) > 2.5f;
            }
        }

        /// <summary>
        /// Where the quarry was last *seen*, which is the position the brain acts on.
        /// </summary>
        private Vector2 SeenPosition
        {
            get
            {
                // Before any sample it uses the true position, or its own when there is no target.
                return _seenCount > 0
                    ? _seenAt[(_seenHead - 1 + 8) % 8]
                    : Target != null ? (Vector2)Target.transform.position : (Vector2)transform.position;
            }
        }

        /// <summary>True when what was seen has that much speed away from the pursuer.</summary>
        private bool TargetGettingAway
        {
            get
            {
                if (Target == null)
                {
                    return false;
                }
                Vector2 away = SeenPosition - (Vector2)transform.position;
                // Moving away faster than 1.5 units per second. A near-zero separation returns
                // false rather than normalising a zero vector.
                return away.sqrMagnitude > 0.0001f && Vector2.Dot(SeenVelocity, away.normalized) > 1.5f;
            }
        }

        /// <summary>
        /// Running *and* facing away, not merely moving away.
        /// </summary>
        private bool TargetRunningOff
        {
            get
            {
                // A roll is not counted as running off.
                if (!TargetGettingAway || Target.IsRolling)
                {
                    return false;
                }
                Vector2 away = (SeenPosition - (Vector2)transform.position).normalized;
                // Receding at over 80% of their top speed while facing away.
                return Vector2.Dot(SeenVelocity, away) > Target.maxSpeed * 0.8f
                    && Vector2.Dot(Target.FacingVector, away) > 0f;
            }
        }

        /// <summary>
        /// Where the motion leads, not where it was: a running quarry is gone
        /// from its seen position by the time the pursuer gets there.
        /// </summary>
        private Vector2 Intercept(float lead)
        {
            Vector2 at  = SeenPosition;
            Vector2 vel = SeenVelocity;
            // A quarry under 0.5 units per second (squared 0.25) is aimed at where it stands.
            if (lead <= 0f || vel.sqrMagnitude < 0.25f)
            {
                return at;
            }
            float speed = Mathf.Max(1f, maxSpeed * (IsSprinting ? SprintPace : 1f) * chaseSpeed);
            // Flight time is capped at 1.5 s. At 6 units and speed 4 it is 1.5 s, so velocity
            // (3,0) with lead 0.5 leads by 2.25 units.
            float flight = Mathf.Min(Vector2.Distance(transform.position, at) / speed, 1.5f);
            return at + vel * (flight * lead);
        }

        /// <summary>Seconds to react to one thing.  A perfect one reacts at once.</summary>
        private float Reaction()
        {
            if (perfect) { return 0f; }
            // An NPC that has just spent itself is slower to respond.
            float tired = Stamina != null && !Stamina.infinite ? Mathf.Lerp(1.25f, 1f, Stamina.Fraction) : 1f;
            // With reactionTime (0.4, 0.2) and Practised 0.5 the base is 0.3 s. Jitter makes it
            // 0.24 to 0.39 s, and an empty stamina bar multiplies that by 1.25.
            return Mathf.Lerp(reactionTime.x, reactionTime.y, Practised) * Random.Range(0.8f, 1.3f) * Dazed * tired;
        }

        // ------------------------------------------------------------------
        // Their breath
        // ------------------------------------------------------------------

        /// <summary>True while the wielder's melee attack is being lifted but not yet swung.</summary>
        private static bool WindingUp(MeleeWeapon melee, Character wielder)
        {
            // For a wielder that is not a PlayerMovement, a Windup over 0.3 counts even without
            // IsWindingUp. A swing already out never counts.
            return !melee.IsAttacking && (melee.IsWindingUp || !(wielder is PlayerMovement) && melee.Windup > 0.3f);
        }

        // ------------------------------------------------------------------
        // The system
        // ------------------------------------------------------------------

        /// <summary>
        /// Once a frame, while fighting: what the opponent's weapon is doing and what its
        /// stamina looks like, each seen only after this character's reaction time.
        /// </summary>
        private void WatchOpponent()
        {
            if (Target != _watching)
            {
                _watching = Target;
                _seenCount = 0;
                _theirSpent = 0f;
                _watchedTheirs = null;
                _theyWinding = _theySwinging = _theyRolling = _theyGuarding = _theyDrawing = false;
                _rollHabit = 0f;
                _swingHabit = 0f;
                _sawDown = _quarter = false;
                _parryHabit = 0f;
                System.Array.Clear(_theirLanes, 0, _theirLanes.Length);
                _guardedStreak = 0;
                _parriedStreak = 0;
                ForgetAnswers();
                // Seeded with the current times, so a hit or block from before this watch is not
                // credited to it.
                _theirStruckSeen = Target != null && Target.Health != null ? Target.Health.LastStruckAt : float.NegativeInfinity;
                _theirBlockSeen  = Target != null ? Target.LastBlockTime : float.NegativeInfinity;
            }

            if (Target == null)
            {
                return;
            }

            // Sampled after the reset, so the ring never mixes two targets.
            SampleMotion();

            // Their breath and their guard.
            EstimateTheirBreath();
            WeighArmor();
            WatchForQuarter();
            JudgeLastShot();

            ProceduralWeapon theirs = WeaponOf(Target);
            if (theirs != _watchedTheirs)
            {
                // A different weapon in their hand is a different rhythm.
                _watchedTheirs = theirs;
                _theyWinding = _theySwinging = _theyDrawing = false;
            }

            float now = Time.time;
            MeleeWeapon blade = theirs as MeleeWeapon;
            if (blade != null)
            {
                bool winding = WindingUp(blade, Target);
                if (winding && !_theyWinding)
                {
                    _theirWindupAt    = now;
                    _theirWindupReact = Reaction();
                    _windupShownId    = blade.AttackId;
                    // One single delay per attack, shared by its windup and its blow.
                    _blowShownAt      = now;
                    _blowReact        = _theirWindupReact;
                    // Stamped for the next attack id, so when the swing that follows carries that
                    // id the release check below keeps this delay and the windup and blow are seen
                    // after one reaction.
                    _blowFor          = blade.AttackId + 1;
                    _lastWindupLook   = now;
                    _lastWindupValue  = blade.Windup;
                    _theirWindupRate  = 0f;
                    NoteSwingOnApproach();
                }
                else if (winding && now - _lastWindupLook >= 0.05f)
                {
                    // The lift is measured by its change over time, smoothed, because
                    // one sample is still one frame's difference.
                    float rate = (blade.Windup - _lastWindupValue) / (now - _lastWindupLook);
                    // Only rising samples feed the rate; a stall leaves the last estimate.
                    if (rate > 0f)
                    {
                        // The first positive sample is taken as is, then each new one moves it
                        // halfway.
                        _theirWindupRate = _theirWindupRate <= 0f ? rate : Mathf.Lerp(_theirWindupRate, rate, 0.5f);
                    }
                    _lastWindupLook  = now;
                    _lastWindupValue = blade.Windup;
                }
                _theyWinding = winding;

                if (blade.IsAttacking)
                {
                    // Counts a new release at swing onset or when the attack id changes mid-swing,
                    // so each attack's cost is added once.
                    if (!_theySwinging || blade.AttackId != _releaseShownId)
                    {
                        _theirReleaseAt  = now;
                        _theirSwingReact = Reaction();
                        _releaseShownId  = blade.AttackId;
                        _theirSpent += blade.staminaCost;

                        if (_blowFor != blade.AttackId)
                        {
                            _blowShownAt = now;
                            _blowReact   = _theirSwingReact;
                            _blowFor     = blade.AttackId;
                        }
                    }
                }

                if (!blade.IsAttacking && _theySwinging)
                {
                    _theirSwingEndAt = now;
                }
                _theySwinging = blade.IsAttacking;

                // Each feint's cost is added once, when FeintedAt moves forward.
                if (blade.FeintedAt > _theirFeintAt)
                {
                    _theirFeintAt = blade.FeintedAt;
                    _theirSpent += blade.feintCost;
                }
            }
            else if (Shoots(theirs))
            {
                bool rising = ShotReady(theirs);
                if (rising && !_theyDrawing)
                {
                    _theirDrawAt    = now;
                    _theirDrawReact = Reaction();
                }
                // Drawn and no longer nocked: the shot was loosed.
                if (!rising && _theyDrawing && !Nocked(theirs))
                {
                    _theirLooseAt   = now;
                    _theirLooseReact = Reaction();
                }
                _theyDrawing = rising;
            }

            bool rolled = Target.IsRolling;
            if (rolled && !_theyRolling)
            {
                _theirRollAt = now;
                _theirRollReact = Reaction();
                _theirSpent += PaviseFetch;
                NoteRollHabit();
            }
            if (!rolled && _theyRolling)
            {
                _theirRollEndAt = now;
            }
            _theyRolling = rolled;

            bool guards = Target.IsGuarding;
            if (guards && !_theyGuarding)
            {
                _theirGuardUpAt = now;
                _theirGuardReact = Reaction();
            }
            _theyGuarding = guards;

            if (Target.Stance != _theirStance)
            {
                _theirStance    = Target.Stance;
                _theirStanceAt  = now;
                _theirStanceReact = Reaction();
            }

            // Whether it blocked our own swing since it was last looked at: a block
            // costs them what the blow would have done.
            if (Target.LastBlockTime > _theirBlockSeen)
            {
                _theirBlockSeen = Target.LastBlockTime;
                // Only blocks of our own melee blow count. Parries skip the stamina charge.
                if (_weapon is MeleeWeapon mine && (mine.IsAttacking || mine.IsLockedOut))
                {
                    if (!Target.LastBlockWasParry)
                    {
                        WeaponDamage sized = mine.GetComponentInChildren<WeaponDamage>(true);
                        // Without a WeaponDamage child, PaviseFetch stands in for the damage
                        // before scaling by PowerOf.
                        TheyBlocked((sized != null ? sized.damage : PaviseFetch) * mine.PowerOf(mine.CurrentGrip, mine.Current));
                    }
                    // The guard that soaked the blow, as opposed to the parry that turned it.
                    if (!Target.LastBlockWasParry && !Target.LastBlockWasPartial)
                    {
                        // The run restarts at 1 after 6 s without a soaked blow.
                        _guardedStreak = now - _lastGuardedAt < 6f ? _guardedStreak + 1 : 1;
                        _lastGuardedAt = now;
                    }
                    if (Target.LastBlockWasParry)
                    {
                        // The run restarts at 1 after 10 s without a parry.
                        _parriedStreak = now - _lastParriedAt < 10f ? _parriedStreak + 1 : 1;
                        _lastParriedAt = now;
                    }
                }
            }

            // Our swing landed: the parries they had strung together count for less.
            if (Target.Health != null && Target.Health.LastStruckAt > _theirStruckSeen)
            {
                _theirStruckSeen = Target.Health.LastStruckAt;
                if (_weapon is MeleeWeapon mine && mine.IsAttacking)
                {
                    // A landed blow undoes two parries and one answer, floored at zero.
                    _parriedStreak = Mathf.Max(0, _parriedStreak - 2);
                    _answers       = Mathf.Max(0f, _answers - 1f);
                }
            }
        }

        /// <summary>
        /// How settled the answer to being parried is: 0 below two recent parries,
        /// rising with each further one and scaled by skill.
        /// </summary>
        private float Adapting
        {
            get
            {
                if (_parriedStreak < 2 || Time.time - _lastParriedAt > 10f)
                {
                    return 0f;
                }
                // A streak of 3 gives 0.5, times 0.3 at skill 0 and 1 at skill 1. A streak of 5 or
                // more gives the full factor.
                return Mathf.Clamp01((_parriedStreak - 1) / 4f) * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(skill));
            }
        }

        /// <summary>
        /// True when several of our swings in a row have recently been soaked by their guard.
        /// </summary>
        private bool HidingBehindGuard
        {
            get { return _guardedStreak >= 3 && Time.time - _lastGuardedAt < 6f; }
        }

        /// <summary>True while their windup has been *seen*.</summary>
        private bool SeesWindup
        {
            // Windup and swing share one shown time and delay, so one reaction covers the whole
            // attack.
            get { return _theyWinding && Time.time >= _blowShownAt + _blowReact; }
        }

        /// <summary>True while the swing they are watching is seen to be out.</summary>
        private bool SeesSwing
        {
            get { return _theySwinging && Time.time >= _blowShownAt + _blowReact; }
        }

        /// <summary>
        /// When their swing is expected to land, judged from the measured rate of the lift.
        /// </summary>
        private float ExpectedRelease
        {
            get
            {
                if (!_theyWinding || !(_watchedTheirs is MeleeWeapon weapon))
                {
                    return float.PositiveInfinity;
                }

                // A perfect fighter reads the true windup left. Others extrapolate Windup to 1 at
                // the measured rate: 0.4 lifted at 1.2 per second lands in 0.5 s.
                if (perfect && weapon.NetWindupLeft > 0f)
                {
                    return Time.time + weapon.NetWindupLeft;
                }

                // Not yet enough of the lift measured to judge it.
                return _theirWindupRate > 0.05f ? Time.time + Mathf.Max(0f, 1f - weapon.Windup) / _theirWindupRate : float.PositiveInfinity;
            }
        }

        /// <summary>Seconds since their swing was last seen out, or zero while it still is.</summary>
        private float SinceTheirSwing
        {
            get { return _theySwinging ? 0f : Time.time - _theirSwingEndAt; }
        }

        /// <summary>True for the instant their dodge has come up exposed after it was seen.</summary>
        private bool TheirRollLanding
        {
            get { return !_theyRolling && Time.time - _theirRollEndAt < 0.35f && Time.time >= _theirRollEndAt + _theirRollReact * 0.5f; }
        }

        /// <summary>True while their readied guard is seen.</summary>
        private bool SeesGuardUp
        {
            get { return _theyGuarding && Time.time >= _theirGuardUpAt + _theirGuardReact; }
        }

        /// <summary>True while their guard is on <paramref name="lane"/> and seen to be.</summary>
        private bool SeesGuardOn(int lane)
        {
            // A stance change restamps its own reaction, so a guard is seen on the new lane only
            // after that.
            return SeesGuardUp && Target.Stance == lane && Time.time >= _theirStanceAt + _theirStanceReact;
        }

        /// <summary>True while a seen draw is at full.</summary>
        private bool SeesDraw
        {
            get { return _theyDrawing && Time.time >= _theirDrawAt + _theirDrawReact; }
        }

        /// <summary>True shortly after a loose has been seen.</summary>
        private bool SeesLoose
        {
            get { return Time.time - _theirLooseAt < 0.5f && Time.time >= _theirLooseAt + _theirLooseReact; }
        }

        // ------------------------------------------------------------------
        // Their breath and how much of the blow gets through someone's armour
        // ------------------------------------------------------------------

        /// <summary>
        /// How much of a blow gets through the armour on each side, looked at every
        /// second and a half.
        /// </summary>
        private void WeighArmor()
        {
            if (Time.time < _nextArmorLook)
            {
                return;
            }
            _nextArmorLook = Time.time + 1.5f;

            // What would change how much of a blow lands on this body.
            LookAtHarness();

            ProceduralWeapon mine  = Weapon;
            ProceduralWeapon theirs = WeaponOf(Target);

            // Only melee weapons are judged against the armour.
            _mineThrough   = mine   != null && !mine.IsRanged   ? ArmorPiece.Through(Target, mine.Mix,               Player.Wounds.KindFor(mine.WoundType))   : 1f;
            // A ranged or missing weapon counts as 1, everything getting through.
            _theirsThrough = theirs != null && !theirs.IsRanged ? ArmorPiece.Through(this,   theirs.Mix, Player.Wounds.KindFor(theirs.WoundType)) : 1f;
        }

        /// <summary>
        /// How the trade would land: greater than one favours this character,
        /// less than one favours the opponent.
        /// </summary>
        private float TradeEdge
        {
            // The divisor is floored at 0.1. 0.8 through against 0.4 through gives 2.
            get { return _mineThrough / Mathf.Max(0.1f, _theirsThrough); }
        }

        /// <summary>
        /// Estimates how much stamina they have spent: sprinting while moving adds to it,
        /// and after a short pause without spending it recovers.
        /// </summary>
        private void EstimateTheirBreath()
        {
            if (Target.IsSprinting && Target.MoveInput.sqrMagnitude > 0.01f)
            {
                _theirSpent += PileReach * Time.deltaTime;
            }
            // Any rise over 0.01 restarts the 0.8 s pause before recovery.
            if (_theirSpent > _lastSpentValue + 0.01f)
            {
                _theirLastSpend = Time.time;
            }
            else if (Time.time - _theirLastSpend > 0.8f)
            {
                // Recovery runs at 16.5 per second while guarding and GateSeek otherwise.
                _theirSpent = Mathf.Max(0f, _theirSpent - (Target.IsGuarding ? 16.5f : GateSeek) * Time.deltaTime);
            }
            // The cap keeps a long chase from building a debt that would take many seconds of
            // recovery to clear.
            _theirSpent = Mathf.Min(_theirSpent, 120f);
            _lastSpentValue = _theirSpent;
        }

        /// <summary>
        /// A blocked blow costs the blocker stamina in proportion to its damage.
        /// </summary>
        private void TheyBlocked(float damage)
        {
            // At least 4 per block; 20 damage costs them 10.
            _theirSpent += Mathf.Max(4f, damage * 0.5f);
        }

        /// <summary>
        /// True when there is evidence their breath is running short: a winded stamina
        /// bar, or an estimated spend over a threshold that falls with skill.
        /// </summary>
        private bool TargetLooksTired
        {
            get
            {
                if (Target == null)
                {
                    return false;
                }
                if (Target.Stamina != null && !Target.Stamina.infinite && Target.Stamina.Winded)
                {
                    return true;
                }
                // The threshold runs from 140 at skill 0 to 75 at skill 1. The estimate is capped
                // at 120, so below about skill 0.31 only a winded stamina bar marks them as tired.
                return _theirSpent > Mathf.Lerp(140f, 75f, Mathf.Clamp01(skill));
            }
        }

        /// <summary>
        /// Logged only when the opponent's dodge came while our swing was still being
        /// lifted; otherwise the habit decays.
        /// </summary>
        private void NoteRollHabit()
        {
            // Only a dodge while in Attack with our swing still under 0.7 of its lift is logged.
            if (Current == NpcBrain.State.Attack && _weapon != null && !_weapon.IsAttacking && _weapon.Windup < 0.7f)
            {
                // Each count decays the habit by 0.8 then adds 1, capped at 4: 1, then 1.8, so two
                // early rolls in a row pass 1.5.
                _rollHabit = Mathf.Min(4f, _rollHabit * 0.8f + 1f);
            }
            else
            {
                _rollHabit *= PressStep;
            }
        }

        /// <summary>
        /// A swing begun just after we stepped in counts towards the habit of striking
        /// on approach; otherwise the habit decays.
        /// </summary>
        private void NoteSwingOnApproach()
        {
            // Only a swing begun within 0.45 s of SteppedIn counts.
            if (Time.time - _steppedInAt < 0.45f)
            {
                _swingHabit = Mathf.Min(4f, _swingHabit * 0.8f + 1f);
            }
            else
            {
                _swingHabit *= 0.95f;
            }
        }

        /// <summary>
        /// Marks the moment this character stepped in on them.
        /// </summary>
        private void SteppedIn()
        {
            _steppedInAt = Time.time;
        }

        /// <summary>True when they dodge before the swing is out often enough that dodging is a plan.</summary>
        private bool EarlyRoller
        {
            get { return _rollHabit >= 1.5f; }
        }

        /// <summary>True when they tend to be striking as they close, so the dodge is the read.</summary>
        private bool SwingsOnApproach
        {
            get { return _swingHabit >= 1.5f; }
        }

        protected override float SprintPace
        {
            get
            {
                if (Current == NpcBrain.State.Flee || (Frightened && Current == NpcBrain.State.SeekWeapon))
                {
                    return sprintMultiplier * fleeSprintShare;
                }
                return sprintMultiplier * sprintShare;
            }
        }

        public bool isPaused { get; private set; }

        public Character Target { get; private set; }

        public NpcBrain.State Current
        {
            get { return _current; }
            private set
            {
                // StateChanged fires only on a real change.
                if (_current == value)
                {
                    return;
                }
                _current = value;
                StateChanged?.Invoke();
            }
        }

        /// <summary>Whether it holds a weapon, looked up at most twice a second.</summary>
        public bool IsArmed
        {
            get
            {
                if (Time.time >= _armedCheck)
                {
                    // At most twice a second. Weapon reads this first, so it gets a refreshed
                    // value.
                    _armedCheck = Time.time + 0.5f;
                    _weapon     = ProceduralWeapon.Wielded(this);
                }
                return _weapon != null;
            }
        }

        public bool Downed
        {
            get { return _crawl != null && _crawl.IsCrawling; }
        }

        public float Courage
        {
            get
            {
                return perfect || fearless
                    ? 1f
                    : Mathf.Clamp01(courage - _shaken - _wounds + PackNerve + BandNerve - Menace);
            }
        }

        private float Menace
        {
            get
            {
                if (Target == null)
                {
                    return 0f;
                }
                // Menace can be negative: a weak target raises courage.
                return (KnownViolent(Target) ? 0.08f : 0f) - Target.Weakness * FeetMoved;
            }
        }

        private bool WillFight
        {
            get
            {
                if (Downed || !IsArmed || Spares(Target))
                {
                    return false;
                }
                float nerve = Courage + (PreyIsArcher ? archerBoldness : 0f) + RangeBoldness;
                // Once fighting, the bar drops by 0.08, so the choice does not flicker at the
                // threshold.
                return nerve >= NerveToFight - (Fighting ? 0.08f : 0f);
            }
        }

        /// <summary>A civilian leaves alone a subject of the law who does not start fights with it, unless sent after them.</summary>
        private bool Spares(Character who)
        {
            // Being sent after someone overrides sparing them.
            return who != null && who != _ordered && faction == Core.Enums.Faction.Civilian
                && Law.Justice.IsSubject(who) && !Core.Factions.StartsFightsWith(who, this);
        }

        private bool Sent
        {
            get { return Target != null && Target == _ordered && _ordered.IsAlive; }
        }

        private float RangeBoldness
        {
            get { return Ranged && Target != null && DistanceToTarget > rangedSafeDistance ? rangedBoldness : 0f; }
        }

        private bool PreyIsArcher
        {
            get { return !Ranged && Target != null && IsShooter(Target); }
        }

        private ProceduralWeapon Weapon
        {
            get
            {
                _ = IsArmed;
                return _weapon;
            }
        }

        private bool Ranged
        {
            get { return Weapon != null && Weapon.IsRanged; }
        }

        private bool WillArm
        {
            get { return !Downed && Courage >= nerveToArm; }
        }

        public bool WouldArm
        {
            get { return WillArm; }
        }

        public bool IsFighting
        {
            get { return Fighting; }
        }

        private bool Fighting
        {
            get
            {
                return Current == NpcBrain.State.Chase || Current == NpcBrain.State.Circle || Current == NpcBrain.State.Attack
                    || Current == NpcBrain.State.BackOff || Current == NpcBrain.State.Regroup;
            }
        }

        private bool Frightened
        {
            get { return Current == NpcBrain.State.Startled || Current == NpcBrain.State.Retreat || Current == NpcBrain.State.Flee; }
        }

        public bool IsFrightened
        {
            get { return Frightened; }
        }

        public bool Engaged
        {
            get
            {
                return Fighting || Frightened || Current == NpcBrain.State.Care || Current == NpcBrain.State.SeekWeapon
                    || Downed || Target != null || Current == NpcBrain.State.Confront || DoingOwn;
            }
        }

        public bool LookingAround
        {
            get { return Time.time < _lookingUntil; }
        }

        /// <summary>Turns to look towards something suspicious, when nothing more pressing is going on.</summary>
        public void Suspect(Vector2 at)
        {
            if (_paused || Fighting || Frightened || Current == NpcBrain.State.Care || Current == NpcBrain.State.SeekWeapon
                || Time.time < _nextSuspect)
            {
                return;
            }
            // At most one look every 1.5 s.
            _nextSuspect = Time.time + 1.5f;
            Vector2 toward = at - (Vector2)transform.position;
            if (toward.sqrMagnitude > 0.0001f)
            {
                LookToward(toward.normalized);
            }
        }

        protected override Character Quarry
        {
            get
            {
                return Target != null && (Current == NpcBrain.State.Chase || Current == NpcBrain.State.Attack) ? Target : null;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Subscribing to a static event, so OnDisable has to undo it, or disabled NPCs still
            // get death callbacks.
            Damagable.AnyDied += SeeDeath;
            Damagable.AnyDied += CaseDies;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            Damagable.AnyDied -= SeeDeath;
            Damagable.AnyDied -= CaseDies;
            OnLawDisabled();
        }
    }
}
