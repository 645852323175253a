using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    public partial class NpcBrain
    {
        // ---------------------------------------------------------------- notice

        void LostThem(Vector2 lastKnown)
        {
            // The memory lasts at least seven seconds per search spot so the trail outlives the
            // sweep, e.g. 4 spots keep it for at least 28 s.
            _memory.Saw(lastKnown, Mathf.Max(Grudging ? GrudgeTime : MemoryDuration, searchSpots * 7f));
            _edgyUntil = Time.time + edgyFor;
            // No sweep at all unless he is a searcher or lost the foe mid-fight.
            _searchLeft = WillSearch || _lostFighting ? searchSpots : 0;

            EnterInvestigate(lastKnown, polite: false);

            if (_senses == null) return;
            foreach (Character ally in _senses.Allies)
            {
                // Only idle searchers are drawn in; anyone fighting, frightened or already caring
                // is left to it.
                if (ally is NpcBrain around && around.WillSearch && !around.Fighting && !around.Frightened && around.Current != State.Care)
                    around.QueueNotice(NoticeKind.Search, lastKnown, null, 0f);
            }
        }

        /// <summary>
        /// Joins a sweep of the ground around a point.
        /// </summary>
        void JoinSearch(Vector2 around)
        {
            _edgyUntil = Time.time + edgyFor;
            // A joiner takes half the spots, never fewer than one: 5 gives 2, and 1 gives 1 where
            // integer division alone would give 0.
            _searchLeft = Mathf.Max(1, searchSpots / 2);
            // Spread within half the search radius so joiners do not all head for the same point.
            EnterInvestigate(around + Random.insideUnitCircle * searchRadius * 0.5f, polite: false);
        }

        /// <summary>
        /// The next spot to search — a hideout first, and only then a point.
        /// `false` once the searches are spent.
        /// </summary>
        bool SearchOn()
        {
            if (_searchLeft <= 0 || !_memory.HasTrail) return false;
            // Spent before the spot is found, so a failed try still uses up a search.
            _searchLeft--;

            // Example: lost 4 s ago gives 3 + 4 * 2.5 = 13, then clamped to at most 2.5 search
            // radii.
            float since = Mathf.Max(0, Time.time - _lostAt);
            // Where he could have got to since, really — on foot, roughly.
            float went = Mathf.Clamp(3f + since * 2.5f, 4f, searchRadius * 2.5f);
            Core.NavGrid.Hideouts(_memory.LastKnown, went, _lostHeading, transform.position, 1, Hideouts);
            if (Hideouts.Count > 0)
            {
                Core.NavGrid.Looked(Hideouts[0]);
                EnterInvestigate(Hideouts[0], polite: false);
                return true;
            }

            // Lean along the lost heading only when it is over 0.5 long; otherwise the spot is
            // purely random.
            Vector2 lean = _lostHeading.sqrMagnitude > 0.25f ? _lostHeading.normalized : Vector2.zero;
            for (int tries = 0; tries < 6; tries++)
            {
                // The last three tries shrink the offset to 70%, pulling spots toward the last
                // known point when wider ones miss the mesh.
                Vector2 spot = _memory.LastKnown + (lean * searchRadius * 0.6f + Random.insideUnitCircle * searchRadius)
                    * (tries < 3 ? 1f : 0.7f);
                if (Core.NavPath.TryPlaceOnMesh(spot, out Vector2 onMesh, 0.6f))
                {
                    EnterInvestigate(onMesh, polite: false);
                    return true;
                }
            }
            // Six misses end the sweep even with searches left.
            return false;
        }

        float InvestigateSpeed => Edgy || Grudging ? chaseSpeed * 0.75f : walkSpeed;

        bool Busy => Fighting || Frightened || Current == State.SeekWeapon;

        /// <summary>
        /// Picks who to help: the neediest allied friend in reach, weighed by
        /// distance, or failing that a freshly fallen ally's body.
        /// </summary>
        bool FindCare(out Character friend, out Transform body, bool urgentOnly)
        {
            Vector2 at = transform.position;
            float range = CareRange;
            float best = 0f;
            friend = null;
            body = null;
            // A call counts only while the caller lives and for the window set in ComeHelp.
            bool called = _calledBy != null && _calledBy.IsAlive && Time.time < _calledUntil;

            for (int i = 0; i < All.Count; i++)
            {
                Character f = All[i];
                if (f == null || f == this || !f.IsAlive) continue;
                if (!Core.Factions.AreAllies(this, f)) continue;
                float d = Vector2.Distance(at, (Vector2)f.transform.position);
                // The one who called is reached from half as far again.
                if (d > range * (called && f == _calledBy ? 1.5f : 1f)) continue;
                // Worth going for: down or bleeding.
                bool dropped = f is NpcBrain nb ? nb.Downed : f.GetComponentInChildren<Crawl>() is { IsCrawling: true };
                float bleeding = f.Wounds != null && f.Wounds.NeedsDressing ? f.Wounds.Bleeding : 0f;
                // He is bandaging himself; that alone does not make him taken.
                bool dressed = f.Bandaging != null && f.Bandaging.Active && f.Bandaging.Patient == f;
                if (!dropped && bleeding <= 0f) continue;
                // Someone else tending or dragging them already has them.
                if (Bandaging.IsTended(f) && !dressed) continue;
                if (Dragging.IsDragged(f)) continue;
                // A friend still on his feet and busy fighting is not interrupted.
                if (!dropped && f is NpcBrain sheFights && sheFights.Busy) continue;
                // Bleeding alone needs a bandage in hand; a downed friend is gone to even without
                // one.
                if (!dropped && !Bandaging.HasBandage) continue;
                // Seen means: he called, he is within 3, or he is in sight.
                bool seen = called && f == _calledBy || d <= 3f || _senses != null && _senses.CanSeePoint(f.transform.position);
                if (!seen) continue;
                bool urgent = dropped || bleeding >= patchUpBleeding * 2f;
                // In the urgent pass only the downed or heavy bleeders count, and only when out of
                // the target's reach.
                if (urgentOnly && (!urgent || !OutOfTheirReach(f.transform.position))) continue;

                // Example: downed, bleeding twice the patch-up rate, 4 away: (3 + 2) / (1 + 1) =
                // 2.5. The bleeding term is capped at 4.
                float score = ((dropped ? 3f : 0f) + Mathf.Min(bleeding / Mathf.Max(0.01f, patchUpBleeding), 4f)
                              + (f == _calledBy && called ? 3f : 0f)) / (1f + d * 0.25f);
                // Scores here are always above zero, so anyone who passes the checks beats the
                // starting best of 0.
                if (score > best) { best = score; friend = f; body = null; }
            }

            // A fallen ally's body, only when nothing is urgent and there is no target.
            if (!urgentOnly && Target == null)
            foreach (Fallen fallen in Dead)
            {
                // A body is only noticed for DeadNoticed seconds after the fall.
                if (fallen.who == null || Time.time - fallen.at > DeadNoticed) continue;
                if (!Core.Factions.AreAllies(this, fallen.who)) continue;
                Transform torso = TorsoOf(fallen.who);
                if (torso == null || _knownDead.Contains(torso)) continue;
                // A body anyone is over — or one carried off — is not his to take.
                if (Bandaging.IsTended(torso) || Dragging.IsDragged(torso)) continue;
                float d = Vector2.Distance(at, torso.position);
                if (d > range) continue;
                if (_senses == null || !_senses.CanSeePoint(torso.position)) continue;

                // A body at his feet scores 1.5, which outweighs a nearby friend bleeding at the
                // patch-up rate, who scores 1.
                float score = 1.5f / (1f + d * 0.25f);
                if (score > best) { best = score; friend = null; body = torso; }
            }

            return friend != null || body != null;
        }

        /// <summary>
        /// Whether a point is clear of the target's reach. With no target it is open.
        /// </summary>
        bool OutOfTheirReach(Vector2 at)
        {
            // The 1.5 is a margin beyond their reach plus their size.
            return Target == null
                   || Vector2.Distance(at, Target.transform.position) > TheirReach + Target.Radius + 1.5f;
        }

        void BeginHelp(Character friend, Transform body)
        {
            if (friend == null && body == null) return;
            // Drop any wound-up blow so it is not released while caring.
            if (_weapon != null) _weapon.Windup = 0f;
            _careFor = friend;
            _careBody = body;
            _care = CareStep.GoTo;
            // Time budget for reaching the patient; TickGoToCare gives up when it runs out.
            _careTimer = RingFar;
            Current = State.Care;
            _steering.Clear();
        }

        /// <summary>
        /// With nobody left it falls back to his own spot.
        /// </summary>
        Vector2 CarePoint => _careBody != null ? (Vector2)_careBody.position
            : _careFor != null ? (Vector2)_careFor.transform.position
            : (Vector2)transform.position;

        void TickCare()
        {
            TickCareStep();
            FaceThreatWhileCaring();
        }

        /// <summary>
        /// Keeps facing a nearby threat while caring, and backs away from it
        /// while holding a wound.
        /// </summary>
        void FaceThreatWhileCaring()
        {
            Character threat = Target != null && Target.IsAlive ? Target : ThreatNearPoint(transform.position, dangerRange);
            if (threat == null) return;
            Vector2 d = (Vector2)threat.transform.position - (Vector2)transform.position;
            // Against his target the safe line is their reach edge; against anyone else it is both
            // bodies plus FetchDetour.
            float out_ = Target == threat ? TheirReachEdge : Radius + threat.Radius + FetchDetour;
            // Beyond a unit past that line, or standing on top of him, the threat is ignored.
            if (d.sqrMagnitude > (out_ + 1f) * (out_ + 1f) || d.sqrMagnitude < 0.0001f) return;
            SetFacingOverride(d);
            // Backing off only while holding a wound untended; a downed man cannot.
            if (_care == CareStep.Hold && !Bandaging.IsTended(this) && d.sqrMagnitude < out_ * out_ && !Downed)
                MoveInput = OnGround(-d.normalized * walkSpeed * 0.8f, 0f);
        }

        void TickCareStep()
        {
            // Every step shares one countdown; each step sets its own budget on entry.
            _careTimer -= Time.deltaTime;
            switch (_care)
            {
                case CareStep.Withdraw: TickWithdraw(); break;
                case CareStep.Self:
                    MoveInput = Vector2.zero;
                    if (!Bandaging.Active && !Bandaging.IsTended(this)) EndCare();
                    break;
                case CareStep.GoTo: TickGoToCare(); break;
                case CareStep.Hold: TickHold(); break;
                case CareStep.Drag: TickDrag(); break;
                // Tending ends once the bandaging does.
                default:
                    MoveInput = Vector2.zero;
                    if (!Bandaging.Active) EndCare();
                    break;
            }
        }

        void TickGoToCare()
        {
            // Ends when the patient is gone or the approach took too long.
            if ((_careBody == null && (_careFor == null || !_careFor.IsAlive)) || _careTimer <= 0f) { EndCare(); return; }
            Vector2 to = CarePoint;

            if (Vector2.Distance(transform.position, to) > 0.65f)
            {
                MoveAlong(to, chaseSpeed);
                // Sprints only when more than 3 away.
                IsSprinting = Vector2.Distance(transform.position, to) > 3f;
                return;
            }

            MoveInput = Vector2.zero;
            Character enemy = ThreatNearPoint(to, dangerRange);
            // A downed one under threat is dragged clear first.
            bool down = _careBody != null || _careFor is NpcBrain dn && dn.Downed;
            // Drag only when the enemy is close to the patient with nothing sheltering them.
            if (down && enemy != null && Vector2.Distance(enemy.transform.position, to) < dangerRange
                     && !NpcTactics.Sheltered(enemy.transform.position, to, false))
            {
                // If the grab fails he tends where they lie.
                if (_careBody != null ? Dragging.Grab(_careBody) : Dragging.Grab(_careFor))
                {
                    _dragTo = DragDestination(enemy);
                    _care = CareStep.Drag;
                    // At most 7 s of hauling.
                    _careTimer = 7f;
                    _steering.Clear();
                    return;
                }
            }
            StartTending();
        }

        /// <summary>
        /// Where a hauled body goes: cover from the threat, or away from it.
        /// </summary>
        Vector2 DragDestination(Character enemy)
        {
            Vector2 at = transform.position;
            Vector2 from = enemy.transform.position;
            if (NpcTactics.FindCover(at, from, dragDistance, out Vector2 cover)) return cover;
            Vector2 away = at - from;
            // Standing on the enemy leaves no away; a random way is taken.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Random.insideUnitCircle.normalized;
            Vector2 spot = at + away * dragDistance;
            // Off the mesh the raw spot is still used.
            return Core.NavPath.TryPlaceOnMesh(spot, out Vector2 onMesh, 1f) ? onMesh : spot;
        }

        /// <summary>
        /// Drags the body clear of the threat. Lets go on arrival or when the time
        /// runs out, and tends it if it is still close.
        /// </summary>
        void TickDrag()
        {
            // Lets go when the grip is lost, time is up, or within 0.3 of the spot.
            if (!Dragging.Active || _careTimer <= 0f
                || Vector2.Distance(transform.position, _dragTo) < 0.3f)
            {
                Dragging.Release();
                MoveInput = Vector2.zero;
                // Tends only if the patient is still within 1; CarePoint follows a body being
                // hauled.
                if (Vector2.Distance(transform.position, CarePoint) < 1f) { StartTending(); return; }
                EndCare();
                return;
            }
            MoveAlong(_dragTo, chaseSpeed);
        }

        void StartTending()
        {
            bool began = _careBody != null
                ? this.Bandaging.BeginOnDead(_careBody)
                : this.Bandaging.Begin(_careFor, Player.Bandaging.Tool.Bandage);
            if (!began) { EndCare(); return; }
            _care = CareStep.Tend;
        }

        void EndCare()
        {
            CleanupCare();
            Pause();
        }

        /// <summary>
        /// Drops the tending and any hold on a body, and forgets who was cared for.
        /// </summary>
        void CleanupCare()
        {
            if (Bandaging.Active) Bandaging.Stop();
            if (Dragging.Active) Dragging.Release();
            _careFor = null;
            _careBody = null;
            // Waits a second before looking for care again; ComeHelp zeroes this to look at once.
            _nextCareLook = Time.time + 1f;
        }

        /// <summary>
        /// A fallen ally's body has been found: it shakes him and puts him on edge.
        /// The body is remembered so it is not noticed again.
        /// </summary>
        void Understood(Transform body)
        {
            if (body != null) _knownDead.Add(body);
            // Example: allyDeathShake 0.4 adds 0.2, never past 1.
            _shaken = Mathf.Min(1f, _shaken + allyDeathShake * 0.5f);
            _edgyUntil = Time.time + edgyFor;
        }

        bool FightOnTopOfIt() => NpcSquad.Pressed(this, careBreaksAt);

        /// <summary>His nearer squad-mates who are on `enemy`.</summary>
        int FriendsOn(Character enemy) => NpcSquad.Friends(this, enemy, 4f);

        /// <summary>
        /// Breaks away from `Target` to cover, or away from it, before tending
        /// his own wounds.
        /// </summary>
        void StartWithdraw()
        {
            if (Target == null) return;
            Vector2 from = transform.position;
            Vector2 away = Target.transform.position;
            if (!NpcTactics.FindCover(from, away, patchUpDistance, out _withdrawTo))
            {
                Vector2 o = from - away;
                o = o.sqrMagnitude > 0.0001f ? o.normalized : Random.insideUnitCircle.normalized;
                Vector2 spot = from + o * patchUpDistance;
                _withdrawTo = Core.NavPath.TryPlaceOnMesh(spot, out var goHere, 1f) ? goHere : spot;
            }
            if (_weapon != null) _weapon.Windup = 0f;
            // No follow-up blows are left queued.
            _comboLeft = 0;
            _care = CareStep.Withdraw;
            // At most 5 s walking away.
            _careTimer = 5f;
            Current = State.Care;
            _steering.Clear();
        }

        /// <summary>
        /// Walks to the withdraw spot facing the target, and once there or far
        /// enough away begins bandaging himself.
        /// </summary>
        void TickWithdraw()
        {
            Vector2 at = transform.position;
            // With no target he is far by definition and bandages at once.
            bool far = Target == null || Vector2.Distance(at, Target.transform.position) > patchUpDistance;

            // Reaching the spot, getting far enough or running out of time each ends the walk.
            if (Vector2.Distance(at, _withdrawTo) > 0.3f && !far && _careTimer > 0f)
            {
                MoveAlong(_withdrawTo, chaseSpeed);
                if (Target != null) SetFacingOverride((Vector2)Target.transform.position - at);
            }
            else
            {
                MoveInput = Vector2.zero;
                // The Self step that follows waits for this bandaging to finish.
                if (this.Bandaging.Begin(null, Player.Bandaging.Tool.Bandage))
                    _care = CareStep.Self;
                else
                    EndCare();
            }
        }

        // ------------------------------------------------------ points-blank clutch

        /// <summary>Holding his own wound.</summary>
        bool Clutching => Current == State.Care && _care == CareStep.Hold;

        bool FightsOnBleeding => WillFight && Courage >= clutchNerve;

        Wounds.Wound Gushing()
        {
            // No clutching while downed or while someone tends him.
            if (Downed || Wounds == null || Bandaging.IsTended(this))
                return null;
            return Wounds.Gushing(clutchBleeding);
        }

        void StartClutch()
        {
            if (Gushing() is not { } wound) return;
            // Drops any tending or hauling before taking hold of the wound.
            Bandaging.Stop();
            Dragging.Release();
            if (_weapon != null) _weapon.Windup = 0f;
            // One who will not fight on bleeding lets go of his weapon when no
            // threat is close.
            if (!FightsOnBleeding && ThreatNear(corneredDistance + 1f) == null)
                GetComponentInChildren<ActiveRagdoll>()?.Disarm();
            _comboLeft = 0;
            _careFor = null;
            _careBody = null;
            _holding = wound;
            _care = CareStep.Hold;
            // First call comes 0.3 to 0.8 s after grabbing the wound.
            _nextCall = Time.time + UnityEngine.Random.Range(0.3f, 0.8f);
            Current = State.Care;
            _steering.Clear();
        }

        void TickHold()
        {
            // Starts at clutchBleeding but lets go only below half of it, so he does not flicker
            // in and out of holding.
            if (_holding == null || _holding.dressed || _holding.Bleeding < clutchBleeding * 0.5f || Downed)
            {
                _holding = null;
                EndCare();
                return;
            }
            // While someone tends him he holds still.
            if (Bandaging.IsTended(this)) { MoveInput = Vector2.zero; return; }
            this.Bandaging.Clutch(_holding);

            // Keep away from the enemy and close to a friend.
            Vector2 at = transform.position;
            Character enemy = ThreatNearPoint(at, dangerRange);
            Character friend = NearestFriend(CareRange * 1.5f);
            Vector2 push = Vector2.zero;
            // Unit pulls from enemy and friend are summed; if they cancel he stands still.
            if (enemy != null && Vector2.Distance(enemy.transform.position, at) < dangerRange)
                push += (at - (Vector2)enemy.transform.position).normalized;
            // Beyond 1.2 he moves toward the friend; closer than that he stays put.
            if (friend != null && Vector2.Distance(friend.transform.position, at) > 1.2f)
                push += ((Vector2)friend.transform.position - at).normalized;
            if (push.sqrMagnitude > 0.01f)
                MoveAlong(at + push.normalized * 2f, walkSpeed * 0.6f);
            else
                MoveInput = Vector2.zero;

            if (Time.time >= _nextCall)
            {
                // Later calls every 2.5 to 4 s.
                _nextCall = Time.time + UnityEngine.Random.Range(2.5f, 4f);
                CallForHelp();
            }
        }

        Character NearestFriend(float within)
        {
            Character best = null;
            // Only friends strictly nearer than the limit count.
            float bestD = within;
            for (int i = 0; i < All.Count; i++)
            {
                Character f = All[i];
                if (f == null || f == this || !f.IsAlive) continue;
                if (!Core.Factions.AreAllies(this, f)) continue;
                float d = Vector2.Distance(f.transform.position, transform.position);
                if (d < bestD) { bestD = d; best = f; }
            }
            return best;
        }

        void CallForHelp()
        {
            var voice = GetComponentInChildren<HumanVoice>();
            if (voice != null) voice.Scream();
            else Noise.Make(transform.position, SeesViolence, NoiseKind.Scream, this);

            // Someone already coming to him: no need to ask anyone else.
            for (int i = 0; i < All.Count; i++)
                if (All[i] is NpcBrain nb && nb != this && nb.Current == State.Care && nb._careFor == this)
                    return;

            // The nearest allied helper who can and will come.
            NpcBrain best2 = null;
            // Matches the half-again range FindCare allows the one who called.
            float bestD = CareRange * 1.5f;
            for (int i = 0; i < All.Count; i++)
            {
                if (All[i] is not NpcBrain h || h == this || !h.IsAlive || h.Downed || h.Clutching) continue;
                if (!Core.Factions.AreAllies(this, h)) continue;
                if (!h.Bandaging.HasBandage || h.Frightened) continue;
                // A helper still walking to someone else can be turned; one tending, dragging or
                // holding cannot.
                if (h.Current == State.Care && h._care != CareStep.GoTo) continue;
                if (h.Courage < h.HelpCourage || h.FightOnTopOfIt()) continue;
                float d = Vector2.Distance(h.transform.position, transform.position);
                if (d >= bestD) continue;
                bestD = d; best2 = h;
            }
            if (best2 != null) best2.ComeHelp(this);
        }

        void ComeHelp(Character friend)
        {
            _calledBy = friend;
            // FindCare honours the call for these 6 s.
            _calledUntil = Time.time + 6f;
            _nextCareLook = 0f;
            React();
        }

        /// <summary>Give up the hand's work quietly when no longer caring.</summary>
        void LeftCare()
        {
            // Still caring: the hands stay busy.
            if (Current == State.Care) return;
            if (Bandaging.Active) Bandaging.Stop();
            if (Dragging.Active) Dragging.Release();
        }

        /// <summary>
        /// His blow was stopped, parried or otherwise. Counts blocks in a row and
        /// may answer with a quick riposte, or close in when out of reach.
        /// </summary>
        void OnBlockedBlow(bool parried)
        {
            if (Target != null)
            {
                var w = WeaponOf(Target);
                // Their attack is noted even when the block was partial or he cannot answer.
                if (w != null) _metSwing = w.AttackId;
            }

            if (parried)
                _theirSpent += 10f;

            if (LastBlockWasPartial)
                return;

            if (Target == null || Ranged || !IsArmed || Downed || !Fighting)
                return;

            // Blocks within 1.5 s of the last add to the streak; otherwise it starts again at 1.
            _blockedStreak = Time.time - _lastBlockedAt < 1.5f ? _blockedStreak + 1 : 1;
            _lastBlockedAt = Time.time;

            // A winded man does not answer a blow that was merely stopped.
            if (Stamina != null && Stamina.Winded && !parried) return;
            float reachOut = Mathf.Max(AttackDistance * 1.3f, TheirReach + Radius + Target.Radius + 0.3f);
            float closing = Vector2.Distance(transform.position, Target.transform.position);
            if (closing > reachOut) return;
            // Skill scales his chance at a riposte; a parry gives the better one.
            float skill_ = Mathf.Clamp01(skill);
            // Example, skill 0.5: a parry gives 0.915; a block with riposteChance 0.3,
            // riposteBuild 0.1 and a streak of 3 gives 0.195 + 0.14 = 0.335.
            float ripChance = parried
                ? Mathf.Lerp(0.85f, 0.98f, skill_)
                : riposteChance * Mathf.Lerp(0.3f, 1f, skill_) + riposteBuild * (_blockedStreak - 1) * Mathf.Lerp(0.4f, 1f, skill_);
            // Capped below certainty unless a master strike is ready or he is perfect.
            if (!MasterStrikeReady && !perfect && UnityEngine.Random.value > Mathf.Min(parried ? 0.98f : 0.95f, ripChance))
                return;

            // Out of striking distance: close in and keep the punish window open.
            if (closing > AttackDistance * FetchDetour) { _committed = true; _punishUntil = Time.time + 0.6f; _blockedStreak = 0; EnterChase(); return; }

            EnterAttack();
            float recover = (_weapon as MeleeWeapon)?.RiposteSeconds(parried) ?? 0f;
            float reaction = perfect ? 0f : Mathf.Lerp(riposteDelay.x, riposteDelay.y, skill_) * UnityEngine.Random.Range(0.85f, 1.15f);
            // The windup is the largest of reaction, floor and the weapon's recovery, then scaled
            // by HurtHands, e.g. 0.2, 0.15, 0.3 gives 0.3 * HurtHands.
            _timer = _windup = Mathf.Max(reaction, QuickWindupFloor, recover) * HurtHands;   // quick — no telegraph
            _delayLeft = 0f;
            _feintPlanned = false;
            // One who adapts varies the timing of his answer.
            float learn = Adapting;
            if (learn > 0f && UnityEngine.Random.value < learn * 0.6f)
            {
                // Even odds of a delay before the blow or a longer windup.
                if (UnityEngine.Random.value < 0.5f) _delayLeft = UnityEngine.Random.Range(QuarterAbove, 0.25f + learn * 0.4f);
                else _timer = _windup *= UnityEngine.Random.Range(1.3f, 1.3f + learn * PressStep);
            }
            // After a parry he may press with one or two more blows.
            if (parried)
            {
                // Never more follow-ups than maxCombo allows after this first blow.
                _comboLeft = Mathf.Min(maxCombo - 1, UnityEngine.Random.value < Mathf.Lerp(0.4f, PressStep, skill_)
                    ? (UnityEngine.Random.value < Mathf.Lerp(0.3f, 0.7f, skill_) ? 2 : 1) : 0);
            }
            else _comboLeft = UnityEngine.Random.value < skill_ * 0.5f ? 1 : 0;
            // Extends past the windup by FeetMoved, keeping Committed true meanwhile.
            _riposteUntil = Time.time + _windup + FeetMoved;
            _blockedStreak = 0;
        }

        /// <summary>
        /// Whether a friend is between him and `Target` within his weapon's arc,
        /// and which way to step aside. `wide` uses a cutting weapon's own arc.
        /// </summary>
        bool FriendInTheWay(out Vector2 stepAside, bool wide = false)
        {
            stepAside = Vector2.zero;
            if (Reckless || InLine) return false;
            ProceduralWeapon weapon = Weapon;
            if (weapon == null || Target == null) return false;

            Vector2 at = transform.position;
            Vector2 toTarget = (Vector2)Target.transform.position - at;
            if (toTarget.sqrMagnitude < 0.0001f) return false;
            toTarget.Normalize();
            // 0.3 of slack past the weapon's reach.
            float reach = weapon.Reach + 0.3f;

            // Gathered wide, then cut to reach plus each friend's size.
            IReadOnlyList<Character> around = Around(transform.position, weapon.Reach + 1f);
            for (int i = 0; i < around.Count; i++)
            {
                Character f = around[i];
                if (f == null || f == this || f == Target || !f.IsAlive) continue;
                if (!Core.Factions.AreAllies(this, f)) continue;
                Vector2 toFriend = (Vector2)f.transform.position - at;
                float dist = toFriend.magnitude;
                if (dist > reach + f.Radius || dist < 0.0001f) continue;
                // A thrust, or a man overwhelmed, needs only a narrow lane.
                float arc = weapon is PiercingWeapon || Overwhelming ? 20f
                    : wide && weapon is MeleeWeapon melee ? melee.cutArc : 75f;
                // The angle is unsigned, so the arc counts on both sides of the line to the
                // target.
                if (Vector2.Angle(toTarget, toFriend) > arc) continue;
                // Positive when the friend is left of the line to the target; he steps to the
                // other side. Dead on the line, Mathf.Sign(0) gives 1.
                float side = toTarget.x * toFriend.y - toTarget.y * toFriend.x;
                stepAside = new Vector2(toTarget.y, -toTarget.x) * Mathf.Sign(side);
                // The first friend found in the arc decides.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mid-attack with a melee weapon: swinging, wound up past `commitFrom`,
        /// or inside a riposte.
        /// </summary>
        bool Committed
        {
            get
            {
                ProceduralWeapon weapon = Weapon;
                return Current == State.Attack && weapon != null && !weapon.IsRanged
                       && (weapon.IsAttacking || weapon.Windup >= commitFrom || Time.time < _riposteUntil);
            }
        }

        /// <summary>His own brace, or an attack under way. See `committedPoise`.</summary>
        public override float PoiseTaken => Braced || Committed ? committedPoise : 1f;

        // --------------------------------------------------------- meeting a charge

        /// <summary>
        /// Meets an enemy sprinting at him: once he has seen the run and reacted,
        /// he answers with a blow, steps out of the line, or braces his guard.
        /// </summary>
        void TryMeetCharge()
        {
            if (Ranged || !WillFight || Downed || Target == null || IsRolling || Time.time < _nextChargeRoll) return;
            if (Current == State.Attack || !Target.IsSprinting || Target.rb == null)
            {
                // Resetting makes any new run need a fresh reaction.
                _chargeSeenAt = float.NegativeInfinity;
                return;
            }

            Vector2 run = transform.position - Target.transform.position;
            float distance = run.magnitude;
            if (distance > chargeSense || distance < 0.3f) return;
            // Only the part of their velocity coming straight at him counts.
            float closing = Vector2.Dot(SeenVelocity, run / distance);
            if (closing < chargeSpeed)
            {
                _chargeSeenAt = float.NegativeInfinity;
                return;
            }

            // He has to see the run coming, and take his time to react.
            if (float.IsNegativeInfinity(_chargeSeenAt))
            {
                _chargeSeenAt = Time.time;
                _chargeReact = Reaction();
            }
            if (Time.time < _chargeSeenAt + _chargeReact) return;

            // The cooldown applies even when he fails to read the run.
            _nextChargeRoll = Time.time + 0.8f;
            float skill_ = Mathf.Clamp01(skill);
            if (UnityEngine.Random.value > chargeRead * Mathf.Lerp(0.3f, 1f, skill_)) return;

            // Example: 5 away, attack distance 2, closing at 6: he is reached in 0.5 s.
            float strikeAfter = Mathf.Max(0f, distance - AttackDistance) / closing;
            bool swingReady = IsArmed && _weapon is MeleeWeapon && CanAffordSwing()
                              && strikeAfter >= MinWindup * 0.8f;
            float roll = UnityEngine.Random.value;

            // A spear always meets it; otherwise the swing is a chance by skill.
            if (swingReady && (_weapon is PiercingWeapon || roll < Mathf.Lerp(0.25f, 0.7f, skill_)))
            {
                MeetWithBlow(strikeAfter);
                return;
            }

            // Out of the line — the charge commits to where he was.
            if (CanStep && UnityEngine.Random.value < skill_)
            {
                // Unit sideways to the line of the run.
                Vector2 away = new Vector2(-run.y, run.x) / distance;
                Step(UnityEngine.Random.value < 0.5f ? away : -away);
                return;
            }

            // Otherwise he braces and holds his guard through the run.
            _guardUntil = Time.time + UnityEngine.Random.Range(blockHold.x, blockHold.y) * 1.5f;
            // Parries only above skill 0.125; at full skill the chance is 0.7.
            _parryThis = UnityEngine.Random.value < Mathf.Clamp01(skill_ * 0.8f - 0.1f);
        }
    }
}
