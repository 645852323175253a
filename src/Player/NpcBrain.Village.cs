/*
 * Drives a village NPC's moment-to-moment behaviour: reading and choosing melee lanes, walking,
 * patrolling, investigating and idling, what it knows of a player's deeds and reputation, carrying
 * grudges across saves and reconnects, shoving in a fight, and chatting with other NPCs. TickIdle
 * runs a chain of handlers, and the first one that returns true owns the frame. When none does and
 * the idle timer runs out, StartWalk chooses a destination, and Pause returns the NPC to Idle with
 * a fresh timer. One Chat object is shared by both of the NPCs in a conversation. Grudges against
 * a player who leaves are parked under an account name and reattached when that player rejoins.
 */
using Core;
using static Core.Enums;
using Life;
using Story;
using Newtonsoft.Json.Linq;
using UnityEngine;


namespace Player
{

    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {

        /// <summary>
        /// Only runs against a melee target who is coming at this NPC, and not while it is
        /// attacking. Random rolls happen only when the observed lane changes. The correct read
        /// lands after a skill-based delay, for example skill 0.5 gives Lerp(0.6, 0.16, 0.5) =
        /// 0.38s before the random factor and Dazed. Until then the stance follows a guess.
        /// </summary>
        void ReadStance()
        {
            MeleeWeapon reach;
            if (!Fighting || Target == null || Ranged || Current == State.Attack
                || !((reach = WeaponOf(Target) as MeleeWeapon) != null) || !ComingAtMe(reach)) return;
            // While the opponent is swinging, the lane being struck counts; otherwise the lane it
            // is preparing.
            int seen = reach.IsAttacking ? reach.StrikeLane : reach.NextLane;
            if (seen != _readLane)
            {
                _readLane = seen;
                _readAt = perfect
                    ? Time.time
                    : Time.time + Mathf.Lerp(0.6f, 0.16f, Mathf.Clamp01(skill)) * UnityEngine.Random.Range(0.75f, TakeFrom) * Dazed;
                System.Nullable<int> weakSpot = WeakLane();
                // The lane is read correctly with chance LaneRead. Failing that, the weak lane is
                // picked 60% of the time if it differs from the seen lane, and otherwise some
                // other lane.
                _readAs = UnityEngine.Random.value < LaneRead ? seen
                    : weakSpot.HasValue && weakSpot.Value != seen && UnityEngine.Random.value < 0.6f ? weakSpot.Value : WrongLane(seen);
                System.Nullable<int> favouriteLane = FavouriteLane();
                _guessAs = favouriteLane.HasValue && UnityEngine.Random.value < Mathf.Clamp01(skill) * 0.7f
                    ? favouriteLane : weakSpot;
            }
            // Before the read time, the guess is used if one exists; with no guess, Stance keeps
            // its previous value.
            if (Time.time >= _readAt) Stance = _readAs;
            else if (_guessAs.HasValue) Stance = _guessAs.Value;
        }

        /// <summary>
        /// Picks this NPC's own attack lane in -1..1 and decides whether to aim at the head. With
        /// no target, the opponent's stance counts as 0.
        /// </summary>
        void ChooseLane()
        {
            var melee = _weapon as MeleeWeapon;
            if (melee == null) return;
            int theirs = Target != null ? Target.Stance : 0;
            // With a skill-scaled chance it deliberately avoids the opponent's stance; otherwise
            // Range(-1, 2) on ints gives -1, 0 or 1 uniformly.
            int lane = UnityEngine.Random.value < Mathf.Lerp(FeetMoved, 0.85f, Mathf.Clamp01(skill)) ? WrongLane(theirs)
                : UnityEngine.Random.Range(-1, 2);
            lane = VaryLane(lane, theirs);
            float wound = HeadWorth(Player.Wounds.KindFor(melee.WoundType));
            // The head-aim chance is a product of terms: skill, the lane (centre uses FetchDetour,
            // sides 0.8), headAimScale and the wound weight, so a weight of 0 rules head aiming
            // out.
            _aimHead = UnityEngine.Random.value
                < Mathf.Lerp(QuarterAbove, 0.5f, Mathf.Clamp01(skill)) * (lane == 0 ? FetchDetour : 0.8f) * headAimScale * wound;
            // For wounds weighted above 1.5, a side lane against a side stance may be turned into
            // the centre lane, and that choice is also stored in _lastLane.
            if (_aimHead && wound > 1.5f && lane != 0 && theirs != 0
                && UnityEngine.Random.value < Practised * 0.5f) lane = _lastLane = 0;
            Stance = lane;
            melee.WantLane = lane;
        }

        /// <summary>
        /// Returns a lane in -1..1 other than right. Range(-1, 1) yields -1 or 0, and values at or
        /// above right move up one; for right = 0, -1 stays -1 and 0 becomes 1.
        /// </summary>
        static int WrongLane(int right)
        {
            int lane = UnityEngine.Random.Range(-1, 1);
            return lane < right ? lane : lane + 1;
        }

        /// <summary>
        /// The spot is shifted by this NPC's Spread direction first, so several NPCs sent to one
        /// spot spread out. If neither the shifted nor the raw spot snaps onto the navmesh within 2
        /// units, the raw spot is used.
        /// </summary>
        void EnterInvestigate(Vector2 spot, bool polite = false)
        {
            Current = State.Investigate;
            _peekAt = null;
            if (Core.NavPath.TryPlaceOnMesh(spot + Spread * PressStep, out Vector2 placed, 2f)
                || Core.NavPath.TryPlaceOnMesh(spot, out placed, 2f)) spot = placed;
            _target = polite ? Politely(spot) : spot;
            _timer = walkTimeout;
            _steering.Clear();
        }

        /// <summary>
        /// Unit vector at an angle taken from the hash code in degrees; a negative hash gives a
        /// negative angle, which is still a valid direction.
        /// </summary>
        Vector2 Spread { get { float a = (GetHashCode() % 360) * Mathf.Deg2Rad; return new Vector2(Mathf.Cos(a), Mathf.Sin(a)); } }

        /// <summary>
        /// Walks to the target and lingers there; once _timer reaches zero, SearchOn may keep the
        /// NPC busy, otherwise its memory is cleared and it goes idle.
        /// </summary>
        void TickInvestigate()
        {
            if (Away(_target) <= arriveDistance * 2f)
            {
                // Arriving cuts the remaining walk timeout down to investigateTime, so the
                // lingering phase lasts at most that long.
                if (_timer > investigateTime) _timer = investigateTime;
                MoveInput = Vector2.zero;
                // Turns toward _peekAt when one is set, unless the NPC is standing on it, which
                // would give no usable direction.
                if (_peekAt != null && ((Vector2)_peekAt - (Vector2)transform.position).sqrMagnitude > 0.01f)
                    _idleFacing = ((Vector2)_peekAt - (Vector2)transform.position).normalized;
                SetFacingOverride(_idleFacing);
            }
            else
            {
                MoveAlong(_target, InvestigateSpeed);
                ClearFacingOverride();
                if (MoveInput.sqrMagnitude > 0.0001f) _idleFacing = MoveInput.normalized;
            }

            if (_timer > 0f) return;
            if (SearchOn()) return;
            _memory.Forget();
            Pause();
        }

        /// <summary>
        /// Returning home takes priority, and spotting a body can interrupt the walk. Both arriving
        /// and timing out end the walk.
        /// </summary>
        void TickPatrol()
        {
            if (_goingBack)
            {
                TickGoingBack();
                return;
            }
            if (NoticeBodies()) return;
            bool arrived = Away(_target) <= arriveDistance;
            // The errand is cleared before Pause so that Pause uses the normal random pause
            // instead of the short errand pause.
            if (arrived && _errand != null) _errand = null;
            if (_timer <= 0f || arrived)
            {
                Pause();
                Stand();
                return;
            }
            MoveAlong(_target, _errand != null ? _errandSpeed : walkSpeed);
            ClearFacingOverride();
            if (MoveInput.sqrMagnitude > 0.0001f) _idleFacing = MoveInput.normalized;
        }

        /// <summary>
        /// The order of handlers is their priority: bodies, spots, chat, pavise, then band.
        /// </summary>
        void TickIdle()
        {
            if (NoticeBodies()) return;
            if (MindSpot()) return;
            if (MindChat()) return;
            if (FetchPavise()) return;
            if (MindBand()) return;
            Stand();
            if (_timer <= 0f) StartWalk();
        }

        void Stand()
        {
            MoveInput = Vector2.zero;
            // Facing is layered: a glance modifies the idle facing, social facing wraps that, and
            // spot facing is applied last.
            SetFacingOverride(SpotFacing(SocialFacing(Glancing(_idleFacing))));
        }

        /// <summary>
        /// Occasionally turns the NPC's gaze aside for a short time. It is skipped while on a spot,
        /// chatting or asleep.
        /// </summary>
        Vector2 Glancing(Vector2 ahead)
        {
            if (OnSpot || _chat != null || Asleep) return ahead;
            if (Time.time >= _nextGlance)
            {
                // Edgy NPCs glance 2.5 times as often, and awareness scales the interval further.
                _nextGlance = Time.time + UnityEngine.Random.Range(4f, 9f) * (Edgy ? 0.4f : 1f) * ByAwareness(TakeFrom, 0.7f);
                _glanceUntil = Time.time + UnityEngine.Random.Range(0.8f, TakeReach);
                // The glance direction is rotated from ahead by a random angle between HuntReach
                // and 130 degrees, to the left or the right.
                _glance = (Vector2)(Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(HuntReach, 130f)
                    * (UnityEngine.Random.value < 0.5f ? 1f : -1f)) * (Vector3)ahead);
                if (this.faction == Faction.Soldier)
                {
                    Vector2 from = transform.position;
                    // Soldiers test five more candidates, up to 150 degrees, and keep whichever
                    // gives the smallest Watch.Along result within 6 units.
                    float best = Watch.Along(from, _glance.normalized, 6f);
                    for (int i = 0; i < 5; i++)
                    {
                        Vector2 l = (Vector2)(Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(HuntReach, 150f)
                            * (UnityEngine.Random.value < 0.5f ? 1f : -1f)) * (Vector3)ahead);
                        float alongIt = Watch.Along(from, l.normalized, 6f);
                        if (alongIt < best) { best = alongIt; _glance = l; }
                    }
                }
            }
            return Time.time < _glanceUntil ? _glance : ahead;
        }

        /// <summary>
        /// Destinations in priority order: a torch to fetch, a pending errand, a spot, then the
        /// patrol route or a wander point.
        /// </summary>
        void StartWalk()
        {
            if (TorchToFetch(out Vector2 fetchSpot))
            {
                Current = State.Patrol;
                _target = fetchSpot;
                _timer = walkTimeout;
                _steering.Clear();
                return;
            }
            if (_errand != null)
            {
                BeginErrand();
                return;
            }
            if (GoToSpot()) return;
            Current = State.Patrol;
            _timer = walkTimeout;
            _steering.Clear();
            // _spots wins over patrolPoints. Because SetPatrol resets _waypoint to -1, the first
            // walk goes to index 0 and later walks wrap around.
            if (_spots != null && _spots.Length > 0)
            {
                _waypoint = (_waypoint + 1) % _spots.Length;
                _target = _spots[_waypoint];
            }
            else if (patrolPoints != null && patrolPoints.Length > 0)
            {
                _waypoint = (_waypoint + 1) % patrolPoints.Length;
                Transform point = patrolPoints[_waypoint];
                // A destroyed or missing patrol Transform falls back to a wander point instead of
                // stopping the route.
                if (point != null) _target = point.position;
                else _target = WanderSpot();
            }
            else _target = WanderSpot();
        }

        void BeginErrand()
        {
            Current = State.Patrol;
            _target = _errand.Value;
            _steering.Clear();
            // Adds twice the expected travel time to walkTimeout; for example, 10 units at
            // maxSpeed 2 and speed 0.5 adds 10 / 1 * 2 = 20s. The 0.1 floor prevents division by
            // zero.
            _timer = walkTimeout + Vector2.Distance(transform.position, _target)
                / Mathf.Max(0.1f, maxSpeed * _errandSpeed) * 2f;
        }

        void Pause()
        {
            Current = State.Idle;
            // With an errand pending, the pause lasts only 0.05s, so the next idle tick calls
            // StartWalk and begins the errand almost at once.
            _timer = _errand != null ? 0.05f : UnityEngine.Random.Range(pauseRange.x, pauseRange.y);
            _steering.Clear();
            _wanted = null;
        }

        /// <summary>
        /// OnOccupied fires only when moving from unoccupied to occupied, so repeated calls do not
        /// fire it again.
        /// </summary>
        public void Occupy()
        {
            if (!_paused) OnOccupied();
            _paused = true;
            Pause();
            MoveInput = Vector2.zero;
        }

        public void Deoccupy()
        {
            if (_paused) OnDeoccupied();
            _paused = false;
        }

        public void SetHome(Vector2 point) => _home = point;
        public Vector2 Home => _home;

        public bool Sees(Character other)
            => _senses != null && other != null && _senses.Sees(other);

        /// <summary>
        /// Speed is a fraction of maxSpeed clamped to 0.1..1. From any state other than Idle or
        /// Patrol, the errand waits until StartWalk picks it up.
        /// </summary>
        public void Travel(Vector2 destination, float speed)
        {
            _errand = destination;
            _sentTo = destination;
            _errandSpeed = Mathf.Clamp(speed, 0.1f, 1f);
            if (Current == State.Idle || Current == State.Patrol) BeginErrand();
        }

        /// <summary>
        /// Only the pending errand is dropped; a walk already under way keeps its target until it
        /// arrives or times out.
        /// </summary>
        public void CancelTravel() => _errand = null;

        public bool OnErrand => _errand != null;

        public void SetIdleFacing(Vector2 direction)
        {
            if (direction.sqrMagnitude > 0.0001f) _idleFacing = direction.normalized;
        }

        /// <summary>
        /// Pausing an idle or patrolling NPC makes the new route apply on its next walk. This
        /// overload leaves patrolPoints in place, but _spots takes precedence over them.
        /// </summary>
        public void SetPatrol(Vector2[] spots)
        {
            _spots = spots;
            _waypoint = -1;
            if (Current == State.Patrol || Current == State.Idle) Pause();
        }

        public void SetPatrol(Transform[] points)
        {
            // _spots is cleared because StartWalk would otherwise keep preferring it.
            patrolPoints = points;
            _spots = null;
            _waypoint = -1;
            if (Current == State.Patrol || Current == State.Idle) Pause();
        }

        /// <summary>
        /// -2 marks a value that has not been looked up yet; a looked-up result below zero means no
        /// village was found.
        /// </summary>
        int _village = -2;
        int _hearsFrom = -2;
        Vector2 _villageFor = new Vector2(float.NaN, float.NaN);
        float _villageAt = -1f;

        public int Village
        {
            get
            {
                LookForVillage();
                return _village;
            }
        }

        public int HearsFrom
        {
            get
            {
                LookForVillage();
                return _hearsFrom;
            }
        }

        /// <summary>
        /// Results are cached for 10 seconds while home stays within 2 units (squared distance
        /// under 4) of where the lookup was done.
        /// </summary>
        void LookForVillage()
        {
            if (_village != -2 && Time.time < _villageAt
                && (_home - _villageFor).sqrMagnitude < 4f) return;
            _villageFor = _home;
            _villageAt = Time.time + 10f;
            _village = Law.Reputation.VillageAt(_home, GateSeek);
            if (_village < 0 && Post != null) _village = Law.Reputation.VillageAt(Post.At, GateSeek);
            // The village that rumours come from is the NPC's own village, or else the nearest one
            // within HearsWithin of its post or home.
            _hearsFrom = _village >= 0 ? _village : Law.Reputation.NearestVillage(Post != null ? Post.At : _home, HearsWithin);
        }

        /// <summary>
        /// Keeps only the worst deed seen per character, compared with Rank.
        /// </summary>
        public void Learned(Character who, Law.Deed deed)
        {
            if (who == null || who == this || deed == Law.Deed.None) return;
            // Above 16 entries, keys for destroyed characters are pruned; live ones are never
            // evicted.
            if (_sawDo.Count > 16) Prune(_sawDo);
            if (!_sawDo.TryGetValue(who, out Law.Deed kept) || Rank(deed) > Rank(kept)) _sawDo[who] = deed;
        }

        public Law.Known HeardOf(Character who)
        {
            // Only players have a reputation, and with reputation off nothing is known.
            if (!(who is PlayerMovement) || !Law.Reputation.On) return default;
            return Law.Reputation.Heard(HearsFrom, who);
        }

        public bool Shuns(Character who)
        {
            if (who == null || who == this) return false;
            // A player is shunned for any deed seen directly, a heard reputation of 0.3 or more,
            // or a personal wrong.
            return who is PlayerMovement && Law.Reputation.On && (_sawDo.ContainsKey(who) || HeardOf(who).Any >= 0.3f || Acquaintance.Wronged(this, who));
        }

        bool KnowsRecord(Character who)
        {
            // When reputation is off, or for non-players, the record counts as known, so callers
            // use the full justice record.
            if (!Law.Reputation.On || !(who is PlayerMovement)) return true;
            return _suspect == who || _sawDo.ContainsKey(who) || _toldOf.Contains(who) || HeardOf(who).Any >= FeetMoved;
        }

        bool KnowsWanted(Character who) => Law.Justice.Wanted(who) && KnowsRecord(who);

        Law.Rung OpeningFor(Character who, Law.Offence charge, bool lawman)
        {
            // If the record is unknown, the opening depends on the charge alone, without the
            // character's history.
            return KnowsRecord(who) ? Law.Justice.Opening(who, charge, lawman) : Law.Offences.Opening(charge, lawman);
        }

        /// <summary>
        /// Bandits never react to this. Lawmen also need the offence the player is known for to be
        /// violent.
        /// </summary>
        bool HeardViolent(Character who)
        {
            if (!(who is PlayerMovement) || faction == Faction.Bandit || !Law.Reputation.On) return false;
            if (!((_sawDo.TryGetValue(who, out Law.Deed saw) && Rank(saw) >= Rank(Law.Deed.Hurt))
                || HeardOf(who).Blood >= 0.6f)) return false;
            return !IsLawman || Law.Offences.Violent(Law.Justice.KnownFor(who));
        }

        bool OnlyHeardOf(Character who)
            => !IsLawman && Courage >= suspicionCourage
                && (!_reputation.TryGetValue(who, out float felt) || felt < wantedToFear);

        /// <summary>
        /// Reacts to a player with a known record by turning to face them, speaking a rumour and
        /// possibly calling a guard.
        /// </summary>
        void MindRumour(Character who, Vector2 at)
        {
            if (!(who is PlayerMovement) || !Law.Reputation.On) return;
            float now = Time.time;
            if (_nextRumour.TryGetValue(who, out float due) && now < due) return;
            Law.Deed known = HeardOf(who).Worst(0.3f);
            if (_sawDo.TryGetValue(who, out Law.Deed mine) && Rank(mine) > Rank(known)) known = mine;
            if (known == Law.Deed.None) return;

            if (_nextRumour.Count > 16) Prune(_nextRumour);
            // The 90–180s cooldown is set before the lawman branch, so lawmen are rate-limited as
            // well.
            _nextRumour[who] = now + UnityEngine.Random.Range(90f, 180f);

            Vector2 around = at - (Vector2)transform.position;
            if (around.sqrMagnitude > 0.0001f) LookToward(around.normalized);

            if (IsLawman)
            {
                if (!Law.Justice.Wanted(who)) Speak("rumour_watch");
                return;
            }

            bool spoke = Speak(RumourOf(known));
            if (Law.Justice.Wanted(who))
            {
                Law.Offence charge = Law.Justice.KnownFor(who);
                // Falls back to Theft when the player is wanted but no specific offence is known.
                if (Law.Justice.CallGuard(who, charge != Law.Offence.None ? charge : Law.Offence.Theft, at, this) != null)
                    SayAfter(spoke, "call_guard");
            }
        }

        /// <summary>
        /// Refusal holds every time the guest is shunned, but the spoken line repeats at most once
        /// every 20 seconds.
        /// </summary>
        bool Refuses(Character guest)
        {
            if (!Shuns(guest)) return false;
            if (Time.time >= _nextRefusal)
            {
                _nextRefusal = Time.time + 20f;
                Speak("rumour_refuse", interrupt: true);
            }
            return true;
        }

        /// <summary>
        /// Anything below Stole, including PickedLock, maps to the lock-picking rumour; MindRumour
        /// filters out None before calling this.
        /// </summary>
        static string RumourOf(Law.Deed deed)
        {
            switch (deed)
            {
                case Law.Deed.KilledGuard: return "rumour_guardkiller";
                case Law.Deed.Killed: return "rumour_killer";
                case Law.Deed.Hurt: return "rumour_violent";
                case Law.Deed.Stole: return "rumour_thief";
                default: return "rumour_lockpick";
            }
        }

        /// <summary>
        /// Severity order used to keep the worst of two deeds; None ranks 0.
        /// </summary>
        static int Rank(Law.Deed deed)
        {
            switch (deed)
            {
                case Law.Deed.KilledGuard: return 5;
                case Law.Deed.Killed: return 4;
                case Law.Deed.Hurt: return 3;
                case Law.Deed.Stole: return 2;
                case Law.Deed.PickedLock: return 1;
                default: return 0;
            }
        }

        static void Prune<T>(System.Collections.Generic.Dictionary<Character, T> kept)
        {
            PruneBuffer.Clear();
            // Destroyed Unity objects compare equal to null. The keys are collected first because
            // removing entries while enumerating the keys would throw. PruneBuffer is a shared
            // static list.
            foreach (Character found in kept.Keys) if (found == null) PruneBuffer.Add(found);
            foreach (Character found in PruneBuffer) kept.Remove(found);
            PruneBuffer.Clear();
        }

        void ForgetDeeds()
        {
            _sawDo.Clear();
            _toldOf.Clear();
            _nextRumour.Clear();
        }

        /// <summary>
        /// Online, grudges are saved by account. Offline, only a grudge against a player owned by
        /// this machine is saved, as the seconds remaining.
        /// </summary>
        protected override void SaveMore(JObject o)
        {
            SaveMind(o);
            if (Net.Authority.Online) { SaveGrudgeByAccount(o); return; }
            if (Grudging && PlayerMovement.Mine(_grudge)) o["grudge"] = Saving.Saves.Round(_grudgeUntil - Time.time);
        }
        protected override void LoadMore(JToken data)
        {
            LoadMind(data);
            if (data["grudge"] == null) return;
            float left = (float)data["grudge"];
            string account = (string)data["grudgeAccount"];
            // Restoring is deferred to the Late save phase so that player bodies exist by then.
            if (account != null) { Saving.SaveWorld.Then(Saving.SavePhase.Late, () => LoadGrudgeByAccount(account, left)); return; }
            Saving.SaveWorld.Then(Saving.SavePhase.Late, () =>
            {
                PlayerMovement local = PlayerMovement.Local;
                // Offline, the grudge is given to the local player only if justice still counts
                // that player as violent.
                if (local != null && Law.Justice.Violent(local)) { _grudge = local; _grudgeUntil = Time.time + left; }
            });
        }

        /// <summary>
        /// Saves a live grudge against a player if that player's account can be found; otherwise
        /// saves a grudge parked after a disconnect, if time remains on it.
        /// </summary>
        void SaveGrudgeByAccount(JObject o)
        {
            if (Grudging && _grudge is PlayerMovement)
            {
                string account = Net.Roster.ByBody(_grudge)?.Account;
                if (account != null) { o["grudge"] = Saving.Saves.Round(_grudgeUntil - Time.time); o["grudgeAccount"] = account; }
                return;
            }
            // A parked grudge keeps counting down from when it was parked.
            float left = _grudgeLeft - (Time.time - _grudgeLeftAt);
            if (_grudgeAccount != null && left > 0f) { o["grudge"] = Saving.Saves.Round(left); o["grudgeAccount"] = _grudgeAccount; }
        }

        void LoadGrudgeByAccount(string account, float left)
        {
            PlayerMovement body = Net.Roster.ByAccount(account)?.Body;
            // If the player is not present, the grudge is parked under the account until Rejoined.
            if (body == null) { _grudgeAccount = account; _grudgeLeft = left; _grudgeLeftAt = Time.time; return; }
            _grudgeAccount = null;
            if (!Law.Justice.Violent(body)) return;
            _grudge = body;
            _grudgeUntil = Time.time + left;
        }

        /// <summary>
        /// Parks each NPC's active grudge against the departing body under its account, with the
        /// time remaining.
        /// </summary>
        public static void Departing(PlayerMovement body, string account)
        {
            if (body == null || string.IsNullOrEmpty(account)) return;
            foreach (Character c in Character.All)
                if (c is NpcBrain kid && kid.Grudging && kid._grudge == body)
                {
                    kid._grudgeAccount = account;
                    kid._grudgeLeft = kid._grudgeUntil - Time.time;
                    kid._grudgeLeftAt = Time.time;
                }
        }

        public static void Rejoined(PlayerMovement body, string account)
        {
            if (body == null || string.IsNullOrEmpty(account)) return;
            foreach (Character c in Character.All)
                if (c is NpcBrain kid && kid._grudgeAccount != null && string.Equals(kid._grudgeAccount, account, System.StringComparison.OrdinalIgnoreCase))
                {
                    float left = kid._grudgeLeft - (Time.time - kid._grudgeLeftAt);
                    kid._grudgeAccount = null;
                    if (left <= 0f || !Law.Justice.Violent(body)) continue;
                    kid._grudge = body;
                    kid._grudgeUntil = Time.time + left;
                }
        }

        /// <summary>
        /// Asks for a shove while blocking in melee range, if stamina allows. "In range" means a
        /// gap of at most 0.45 between the two bodies' edges.
        /// </summary>
        void MaybeShove()
        {
            if (!BlockHeld || Target == null || !Fighting || Ranged || Time.time < _nextShove
                || !Target.IsAlive || Target.IsDown) return;
            if (Stamina != null && !Stamina.infinite && (Stamina.Winded || Stamina.Current < Reserve + 15f)) return;
            if (Vector2.Distance(transform.position, Target.transform.position) - Radius - Target.Radius > 0.45f) return;
            bool cornered = Pinned;
            // The cooldown is set before the chance roll, so a failed roll still waits. A pinned
            // NPC retries sooner and its chance is scaled by TakeFrom.
            _nextShove = Time.time + (cornered
                ? UnityEngine.Random.Range(0.8f, 1.5f)
                : UnityEngine.Random.Range(1.5f, 3f));
            if (UnityEngine.Random.value > Mathf.Lerp(QuarterAbove, 0.7f, Mathf.Clamp01(skill))
                * (cornered ? TakeFrom : 1f)) return;
            ShoveAsked = true;
            AttackPressed = true;
        }

        BodyLanguage Body => _body != null ? _body : (_body = GetComponentInChildren<BodyLanguage>());

        public bool Speaking => _chat != null && _chat.Started && _chat.Speaker == this;
        public bool Listening => _chat != null && _chat.Started && _chat.Speaker != this;
        public float LaughedAt => _chat != null ? _chat.LaughAt : -10f;
        public NpcBrain TalkingWith => _chat != null && _chat.Started ? _chat.Other(this) : null;

        /// <summary>
        /// The quarrel check runs in both directions, and the partner must be idle, free and not
        /// already chatting.
        /// </summary>
        bool Chatty(NpcBrain other)
            => other != null && other != this && other.IsAlive && other._chat == null
                && other.Target == null && other.Current == State.Idle
                && !other.OnSpot && !other.OnErrand && !other._paused && !other.IsScripted
                && !Quarrel(other) && !other.Quarrel(this) && !Core.Factions.StartsFightsWith(other, this);

        /// <summary>
        /// Starts or continues a chat. New searches are throttled to once every 4–10s and gated by
        /// chatChance. The nearest eligible NPC within reach, measured by squared distance, is
        /// chosen.
        /// </summary>
        bool MindChat()
        {
            if (_chat != null) return TickChat();
            if (Time.time < _nextChatLook || Target != null || Edgy || OnErrand || _paused || IsScripted) return false;
            _nextChatLook = Time.time + UnityEngine.Random.Range(4f, 10f);
            if (UnityEngine.Random.value >= chatChance) return false;
            bool freeToTalk = FreeForSpots;
            if (!freeToTalk && _schedule != null && _schedule.Current?.activity != null
                && _schedule.Current.activity.Hushed) return false;
            float reach = freeToTalk ? 4f : FetchDetour;
            NpcBrain other = null;
            float best = reach * reach;
            foreach (Character c in Character.All)
                if (c is NpcBrain kid && Chatty(kid))
                {
                    float d = ((Vector2)kid.transform.position - (Vector2)transform.position).sqrMagnitude;
                    if (d < best) { best = d; other = kid; }
                }
            if (other == null) return false;
            var chat = new Chat
            {
                A = this, B = other,
                Until = Time.time + UnityEngine.Random.Range(chatFor.x, chatFor.y),
                WaitUntil = Time.time + 8f,
            };
            // Both NPCs hold the same Chat object, so each one's TickChat sees the same speaker
            // and timers.
            _chat = other._chat = chat;
            float distance = Mathf.Sqrt(best);
            // A partner farther than 1.1 units is approached in the Patrol state, to 0.8 units
            // from them, with a timeout scaled like an errand's.
            if (distance > 1.1f)
            {
                Vector2 them = other.transform.position;
                Current = State.Patrol;
                _target = them + ((Vector2)transform.position - them).normalized * 0.8f;
                _steering.Clear();
                _timer = walkTimeout + distance / Mathf.Max(0.1f, maxSpeed * walkSpeed) * 2f;
                return true;
            }
            return TickChat();
        }

        /// <summary>
        /// Returns true while the chat owns this NPC's frame. It ends the chat if the partner is
        /// gone or has switched to another chat, the time is up, or the chat has not started within
        /// 8s.
        /// </summary>
        bool TickChat()
        {
            Chat chat = _chat;
            NpcBrain other = chat.Other(this);
            if (other == null || !other.IsAlive || other._chat != chat || Time.time > chat.Until
                || (!chat.Started && Time.time > chat.WaitUntil))
            {
                EndChat();
                return false;
            }
            if (!chat.Started)
            {
                // The chat starts only when both NPCs are within 1.25 units and idle; the walker
                // becomes idle when TickPatrol's arrival calls Pause.
                if (Vector2.Distance(transform.position, other.transform.position) <= 1.25f
                    && Current == State.Idle && other.Current == State.Idle)
                {
                    chat.Started = true;
                    chat.Speaker = UnityEngine.Random.value < 0.5f ? chat.A : chat.B;
                    chat.TurnUntil = Time.time + UnityEngine.Random.Range(2f, 5f);
                    BarkCaller.Remark(chat.Speaker, "chat");
                }
                else
                {
                    Stand();
                    return true;
                }
            }
            if (Vector2.Distance(transform.position, other.transform.position) > 2f)
            {
                EndChat();
                return false;
            }
            // Both participants tick the shared chat; the frame stamp makes turn-taking advance
            // once per frame, not twice.
            if (chat.Frame != Time.frameCount)
            {
                chat.Frame = Time.frameCount;
                if (Time.time >= chat.TurnUntil)
                {
                    bool laughing = UnityEngine.Random.value < QuarterAbove;
                    if (laughing) chat.LaughAt = Time.time;
                    NpcBrain was = chat.Speaker;
                    // The turn passes to the other NPC 75% of the time. When someone laughs, the
                    // previous speaker makes the laugh bark.
                    chat.Speaker = UnityEngine.Random.value < 0.75f ? chat.Other(chat.Speaker) : chat.Speaker;
                    chat.TurnUntil = Time.time + UnityEngine.Random.Range(TakeReach, 5.5f);
                    if (laughing) BarkCaller.Remark(was, "laugh");
                    else BarkCaller.Remark(chat.Speaker, chat.Speaker != was ? "chat_reply" : "chat");
                }
            }
            MoveInput = Vector2.zero;
            SetFacingOverride((Vector2)other.transform.position - (Vector2)transform.position);
            return true;
        }

        /// <summary>
        /// Detaches both participants only if they still refer to this chat. The farewell bark only
        /// follows a chat that ran its full length, and only the caller gets the longer cooldown.
        /// </summary>
        void EndChat()
        {
            Chat chat = _chat;
            if (chat == null) return;
            if (chat.Started && Time.time > chat.Until) BarkCaller.Remark(this, "chat_end");
            if (chat.A != null && chat.A._chat == chat) chat.A._chat = null;
            if (chat.B != null && chat.B._chat == chat) chat.B._chat = null;
            _nextChatLook = Time.time + UnityEngine.Random.Range(20f, HuntReach);
        }

        void MindChatInterruptions()
        {
            if (_chat == null) return;
            // The initiator walking to a chat that has not started yet is exempt from the rule
            // that it must be idle.
            bool walking = !_chat.Started && Current == State.Patrol && _chat.A == this;
            if (Target != null || OnErrand || OnSpot || (Current != State.Idle && !walking)) EndChat();
        }

        /// <summary>
        /// Schedules a wave back 0.5–1.2s later. It is ignored while a wave back is already pending
        /// or within the greeting cooldown.
        /// </summary>
        public void WavedAt(Character by)
        {
            if (by == null || Body == null || Target != null || _chat != null || OnSpot
                || Quarrel(by) || Edgy || Shuns(by)) return;
            if ((Current != State.Idle && Current != State.Patrol) || Time.time < _greetedUntil
                || _waveBackAt >= 0f) return;
            _waveBackAt = Time.time + UnityEngine.Random.Range(0.5f, 1.2f);
            _waveBackTo = by;
        }
    }
}
