using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    // How an NPC fights as part of his band's line: every man has a slot in it (NpcBand.Slot) and one of
    // three intentions — hold his slot, press forward past it, or give ground behind it.
    public partial class NpcBrain
    {
        // Someone reported a body at 'at'. A man who isn't already busy fighting or confronting answers,
        // looks toward the teller, stays edgy for a while and goes to investigate.
        public void HeardOfBody(Vector2 at, NpcBrain teller)
        {
            // A dead man, one already fighting, or one confronting ignores the report, and nothing
            // below runs.
            if (!IsAlive || Engaged || Current == State.Confront) return;
            if (teller != null) LookToward(((Vector2)teller.transform.position - (Vector2)transform.position).normalized);
            BarkCaller.Remark(this, "report_body_reply", true);
            // Max keeps a longer edginess already running; a new report can only extend it.
            _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor);
            EnterInvestigate(at);
        }

        // Every few seconds a man glances at the nearest fire within 8 m. A lawman at night asks about a
        // fire inside his village that isn't an NPC's own, once per fire cell every five minutes; anyone
        // else may remark on a fire close by.
        private void MindFires()
        {
            if (!Life.Fires.Any || Time.time < _nextFireLook) return;
            // The next glance falls 3 to 5 s away at random, spreading the glances of men who look
            // at the same moment.
            _nextFireLook = Time.time + Random.Range(3f, 5f);

            Vector2 me = transform.position;
            Vector2 at;
            if (!Life.Fires.Nearest(me, 8f, out at)) return; // nothing within range — stay put

            var clock = World.WorldClock.Instance;
            // Without a world clock it counts as day: a lawman never asks and others use the day
            // remark.
            bool night = clock != null && clock.Night01 > 0.5f;

            if (IsLawman)
            {
                int v = Village;
                // A lawman who stays silent here makes no other fire remark either, since he
                // returns before the general remark.
                if (!night || v < 0 || !Law.Reputation.InVillage(v, at) || RP.Hunt.NpcFires.IsNpcFire(at)) return;
                // Fires are keyed to a 4 m grid, so nearby fires in one cell share one question.
                // (9.9, 2.1) falls in cell (2, 1).
                var key = new Vector2Int(Mathf.RoundToInt(at.x / 4f), Mathf.RoundToInt(at.y / 4f));
                if (FireSpoken.TryGetValue(key, out float asked) && Time.time < asked) return; // asked about it, recently
                // Clearing wholesale past 64 entries also forgets recent questions, so a fire may
                // be asked about again early.
                if (FireSpoken.Count > 64) FireSpoken.Clear();
                FireSpoken[key] = Time.time + 300f;
                LookToward((at - me).normalized);
                BarkCaller.Remark(this, "watch_fire");
                return;
            }

            // Others only remark now and then, and only on a fire close by.
            if ((at - me).sqrMagnitude > PaviseFetch || Random.value > 0.3f) return;
            LookToward((at - me).normalized);
            BarkCaller.Remark(this, night ? "fire_night" : "fire_day");
        }

        // He stands in the line with at least one rank ahead of him.
        internal bool BehindInLine => Band != null && LineWeight >= 0.3f && Band.RankOf(this) >= 1;
        // Reach of his melee weapon; nothing when unarmed or holding a ranged weapon.
        internal float WeaponReach => Weapon != null && !Weapon.IsRanged ? Weapon.Reach : 0f;

        // What he means to do in the line right now.
        public Intention Doing { get; private set; }

        // The spot the line wants this man at right now: a step ahead of his slot pressing, behind it
        // giving ground, on it holding.
        private Vector2 LinePoint
        {
            get
            {
                Vector2 slot = Band.Slot(this);
                if (Doing == Intention.Press) return slot + Band.Facing * PressStep;
                if (Doing == Intention.Give) return slot - Band.Facing * 1.2f;
                return slot;
            }
        }

        // ---- Choosing an intention ------------------------------------------------------------------

        // Four times a second he weighs pressing, giving ground and holding. A press runs out after its
        // time and is followed by a rest; otherwise he switches only for a clearly better option after
        // holding the current one a while, or at once when his target is open to a step.
        private void MindIntention()
        {
            if (Time.time < _nextIntentLook) return;
            _nextIntentLook = Time.time + 0.25f;

            // When a press times out he drops straight to holding without the 2 s wait. PressScore
            // then stays at -1 until the rest ends, apart from an open target.
            if (Doing == Intention.Press && Time.time >= _intentUntil)
            {
                Become(Intention.Hold); // his moment's gone — he's back at his own feet, winded
                // The rest runs from 5 s unpractised to 2.5 s fully practised. Stamina scales it
                // from FetchDetour when empty to 1 when full. It is halved for a long reach while
                // the band opens, and cut to 0.35 at full offense. Practised 0.5, infinite
                // stamina, no opening, no offense gives 3.75 s.
                _restUntil = Time.time + Mathf.Lerp(5f, 2.5f, Practised)
                    * (Stamina != null && !Stamina.infinite ? Mathf.Lerp(FetchDetour, 1f, Stamina.Fraction) : 1f)
                    * (LongReach && Band.Opening ? 0.5f : 1f) * Mathf.Lerp(1f, 0.35f, Mathf.Clamp01(Band.Offense));
                return;
            }

            float press = PressScore(), give = GiveScore();
            float hold = 0.5f + ByDiscipline(0f, QuarterAbove); // he needs more reason to go than to stand
            // Ties go to holding: press must beat both others outright, and give must beat hold
            // outright.
            var best = press > give && press > hold ? Intention.Press : give > hold ? Intention.Give : Intention.Hold;
            float top = Mathf.Max(press, Mathf.Max(give, hold));
            float now = Doing == Intention.Press ? press : Doing == Intention.Give ? give : hold;
            bool turning = best == Intention.Press && TargetOpenInStep();
            // A switch needs the best option to beat the current one by more than 0.25 after at
            // least 2 s on it. Pressing an open target skips both conditions.
            if (best != Doing && (turning || (top > now + 0.25f && (Time.time - _intentSince) >= 2f)))
                Become(best);
        }

        // The band's leader (someone other than himself) is currently on the given intention.
        private bool LeaderDoing(Intention doing) => Band.Leader != null && Band.Leader != this && Band.Leads(Band.Leader) && Band.Leader.Doing == doing;

        // The intention his own situation suggests: give ground when winded or retreating, press when
        // engaging a target within reach or wading in, else hold. Kept for a moment after a change.
        private Intention Leading()
        {
            if (Time.time - _intentSince < 1.5f) return Doing; // eyes on the man in front of him — no flailing
            if (GettingBreath || Current == State.Retreat || Current == State.Regroup) return Intention.Give;
            bool atHim = Target != null && DistanceToTarget < AttackDistance + 1f;
            bool setUp = Current == State.Attack || Current == State.Chase || Current == State.BackOff;
            if (atHim && setUp || WadingIn > 0.3f) return Intention.Press;
            return Intention.Hold;
        }

        private void Become(Intention next)
        {
            Doing = next;
            _intentSince = Time.time;
            // Zeroing the timer makes FromPlace choose a new spot for the new intention on its
            // next call.
            _nextPlaceLook = 0f;
            if (next == Intention.Press)
            {
                // A press lasts 1.5 s at Aggression 0 up to 4 s at 1, and doubles at full band
                // offense. Aggression 0.5 with Offense 0.5 gives 2.75 × 1.5 = 4.125 s.
                float chase = Mathf.Lerp(1.5f, 4f, Aggression) * (1f + Mathf.Clamp01(Band.Offense));
                _intentUntil = Time.time + chase;
            }
        }

        // His target is staggered, recovering his guard or healing, and within a press step of his reach.
        private bool TargetOpenInStep() =>
            Target != null && (Target.IsStaggered || Target.GuardRecovering || TargetHealing) &&
            DistanceToTarget <= AttackDistance + PressStep + 0.3f;

        // How much he wants to press: temperament, practice and nerve, neighbours and the leader already
        // pressing, local odds, steel, stamina, an open target and the band's mood. Resting or winded men
        // don't press (a practised man may still take an open target while resting).
        private float PressScore()
        {
            bool exposed = TargetOpenInStep();
            // While resting, each weighing gives him a chance equal to his practice of still
            // pressing an open target.
            if (Time.time < _restUntil && !(exposed && Random.value < Practised)) return -1f;
            if (Target == null || (Stamina != null && Stamina.Winded)) return -1f;
            float score = 0.25f + Aggression * 0.35f + Practised * FeetMoved
                          + (Courage - 0.5f) * 0.4f;
            score += Neighbours(Intention.Press);
            float odds = LocalOdds();
            // Steel damps how much the odds sway him: at Steel 1 only 40% of the odds term is
            // left. A man below 0.35 practice also loses QuarterAbove outright.
            score += odds * Mathf.Lerp(0.5f, QuarterAbove, Practised) * (1f - Steel * 0.6f)
                   - (Practised < 0.35f ? QuarterAbove : 0f);
            score += Steel * 0.4f;
            if (Stamina != null && !Stamina.infinite) score += (Stamina.Fraction - 0.5f) * 0.4f;
            if (exposed) score += Mathf.Lerp(QuarterAbove, 0.8f, Practised);
            if (Band.Surging) score += QuarterAbove;
            score += Band.Offense * 0.4f;
            if (LeaderDoing(Intention.Press)) score += 0.3f;
            if (BehindInLine && LongReach) score += 0.3f; // a long weapon behind the front rank reaches past it
            // A band opening with poles: long reach goes in, short reach holds back.
            if (Band.Opening && Band.HasPoles) score += LongReach ? 0.35f : -0.25f;
            return score;
        }

        // How much he wants to give ground: fatigue, wounds, how exposed he stands, comrades falling nearby,
        // low nerve and practice, neighbours and the leader already giving, less the band's offense and
        // his steel. An unpractised man's score is scaled by TakeFrom.
        private float GiveScore()
        {
            float tired = Stamina != null && !Stamina.infinite ? 1f - Stamina.Fraction : 0f;
            float hurt = Health != null && Health.MaxHealth > 0f ? 1f - Health.Health / Health.MaxHealth : 0f;
            var near = Around(transform.position, 5f);
            float body = Exposure(transform.position, near) + (Target != null && DistanceToTarget <= TheirReachEdge ? 1f : 0f);
            // Only threats beyond the first count: with body at 1 or less this term is zero.
            float giveScore = tired * 0.7f + Mathf.Max(0f, body - 1f) * 0.25f * (1f - Steel * 0.7f) - Steel * 0.3f
                + Band.FallsNear(transform.position, 3f, 5f) * 0.3f
                + (0.5f - Courage) * 0.6f + (1f - Practised) * FeetMoved
                + Mathf.Max(0f, hurt - 0.5f) * 0.8f + Neighbours(Intention.Give) - 0.1f
                - Band.Offense * 0.3f
                + (LeaderDoing(Intention.Give) ? 0.25f : 0f);
            if (Practised < 0.35f) giveScore *= TakeFrom;
            return giveScore;
        }

        // Band members within 2.5 m already on the given intention: the leader counts more than the rest,
        // and the total is capped.
        private float Neighbours(Intention doing)
        {
            float score = 0f;
            Vector2 here = transform.position;
            foreach (var m in Band.Members)
            {
                if (m == this || m.Doing != doing) continue;
                if (((Vector2)m.transform.position - here).sqrMagnitude > 6.25f) continue; // 2.5 m
                score += m == Band.Leader ? 0.3f : 0.18f;
            }

            // The leader plus two others give 0.66, capped to 0.5.
            return Mathf.Min(score, 0.5f);
        }

        // The odds around him: allies (himself included) against enemies, from -1 to 1.
        private float LocalOdds()
        {
            var near = Around(transform.position, SidearmAt);
            int ours = 0, theirs = 0;
            for (int i = 0; i < near.Count; i++)
            {
                var m = near[i];
                if (m == null || m == this || !m.IsAlive || m.IsDown) continue;
                if (Core.Factions.AreAllies(this, m)) ours++;
                else if (Core.Factions.CanHarm(this, m)) theirs++;
            }

            // He counts himself among ours. Alone against three gives (1 - 3) / 4 = -0.5; two
            // allies against three gives 0.
            return Mathf.Clamp((ours + 1f - theirs) / Mathf.Max(1, ours + 1 + theirs), -1f, 1f);
        }

        // --- Holding the line ------------------------------------------------------------------------
        // How strongly he keeps to the line, refreshed four times a second.
        public float LineWeight
        {
            // The getter caches its result, so every read within a quarter second returns the same
            // value.
            get { if (Time.time >= _nextLineLook) { _nextLineLook = Time.time + 0.25f; _lineWeight = WorkOutLineWeight(); } return _lineWeight; }
        }

        private float WorkOutLineWeight()
        {
            if (Band == null || !Band.Fights || Ranged || Reckless || Band.OrderFor(this) == NpcBand.Order.Rout || Band.Leads(this)) return 0f; // routers, archers, reckless men and the leader keep their own bearing
            float off = Vector2.Distance(transform.position, Band.Slot(this));
            // Full weight within 3 m of his slot, fading to none at 7 m. Member count scales from
            // none at two to full at five. FrontHeld 1, 5 m off, four members gives 0.5 × 0.67 ≈
            // 0.33.
            return Band.FrontHeld * Mathf.Clamp01(1f - (off - 3f) / 4f) * Mathf.InverseLerp(2f, 5f, Band.Members.Count); // fades as he strays from his slot, and a band of two has no line to form
        }

        // How far from his slot the line lets him reach for an enemy.
        private float LineReach => (Weapon != null ? Weapon.Reach : unarmedRange) + 1.2f + (1f - LineWeight) * 3f;

        // The enemy is close enough to his slot for the line to engage.
        internal bool InLineReach(Character enemy) => enemy != null && Band != null && Vector2.Distance(Band.Slot(this), enemy.transform.position) <= Mathf.Max(LineReach, 8f) + 0.6f;
        // Picks the best enemy among those the band has seen, near his slot: nearer is better, beyond line
        // reach costs, open or turned-away enemies and ones an ally nearby is already fighting score more,
        // and his current target is favoured.
        private Character LineTarget()
        {
            Vector2 slot = Band.Slot(this), me = transform.position;
            float probe = Mathf.Max(LineReach, 8f);
            Character pick = null;
            float best = float.MinValue;
            var seen = Band.Seen; // every enemy any of them has seen
            for (int i = 0; i < seen.Count; i++)
            {
                var e = seen[i];
                if (e == null || !e.IsAlive || e.IsDown || !Core.Factions.CanHarm(this, e)) continue;
                Vector2 ep = e.transform.position;
                float towardSlot = Vector2.Distance(slot, ep);
                if (towardSlot > probe) continue;
                // Each metre from him costs 1, each metre from his slot 0.5, and beyond line reach
                // a flat 3 more.
                float score = -Vector2.Distance(me, ep) - towardSlot * 0.5f - (towardSlot > LineReach ? 3f : 0f); // nearest reasonable reach
                if (e.IsStaggered || e.GuardRecovering) { if (towardSlot <= LineReach) score += 1.5f; } // an open enemy within line reach
                Vector2 them = me - ep;
                // The guard avoids normalizing a zero vector when they stand on the same point.
                if (them.sqrMagnitude > 0.0001f) score += (1f - Vector2.Dot(e.FacingVector, them.normalized)) * 0.4f; // one that isn't facing him
                // 6.25 is 2.5 squared, so the ally must stand within 2.5 m of him.
                if (e is NpcBrain them2 && them2.Target is NpcBrain meant && meant != this && Core.Factions.AreAllies(this, meant) && ((Vector2)meant.transform.position - me).sqrMagnitude < 6.25f) score += 0.6f; // one already fighting an ally near him — pile on
                if (e == Target) score += FetchDetour;
                if (score > best) { best = score; pick = e; }
            }
            return pick;
        }

        // Four times a second, unless committed or attacking: he keeps a live target he took recently
        // while it stays near his slot, otherwise he takes the line's pick.
        private void MindLineTarget()
        {
            if (Time.time < _nextLineTarget || Committed || Current == State.Attack) return;
            _nextLineTarget = Time.time + 0.25f;
            if (Target != null && Target.IsAlive && !Target.IsDown && Time.time - _lineTargetSince < 3f)
            {
                // A target taken within 3 s is kept out to the probe plus 1 m, wider than the 0.6
                // m of InLineReach. A target near the edge isn't dropped and retaken each tick.
                if (Vector2.Distance(Band.Slot(this), Target.transform.position) <= Mathf.Max(LineReach, 8f) + 1f) return;
            }
            var pick = LineTarget();
            // React runs and the hold timer restarts only when the target really changes.
            if (pick == Target) return;
            Target = pick;
            _lineTargetSince = Time.time;
            React();
        }

        // Turns his movement toward the spot the line wants him at. Without line weight, a target, or while
        // not chasing, circling or backing off, the movement stays as it was. Twice a second the spot is
        // chosen again; if the duelling movement wins, it stays as it was.
        private Vector2 FromPlace(Vector2 move)
        {
            float w = LineWeight;
            // Marks the duelling movement as current, so until the next choice of spot he keeps
            // duelling rather than walking to a stale spot.
            if (w < 0.05f || Target == null || (Current != State.Chase && Current != State.Circle && Current != State.BackOff)) { _placeIsDuel = true; return move; }
            Vector2 me = transform.position;
            // The duelling spot lies ahead along his current move, at twice its length clamped to
            // 0.4–1.5 m. When he stands still it is his own position.
            Vector2 ahead = move.sqrMagnitude > 0.0001f ? me + move.normalized * Mathf.Clamp(move.magnitude * 2f, 0.4f, 1.5f) : me;
            if (Time.time >= _nextPlaceLook) { _nextPlaceLook = Time.time + 0.5f; _place = ChoosePlace(ahead, w, out _placeIsDuel); }
            if (_placeIsDuel) return move; // the duelling movement as it was
            // Walk to the chosen spot, slowing as he gets close, and stop inside it; once there, he only
            // moves again when he drifts a little further off (hysteresis).
            Vector2 toPlace = _place - me;
            float dist = toPlace.magnitude;
            if (dist < (_atPlace ? 0.45f : QuarterAbove)) { _atPlace = true; return Vector2.zero; }
            _atPlace = false;
            // Speed runs from circleSpeed at the spot to chaseSpeed 2 m out, and fades to zero
            // within 0.67 m. At 0.5 m off he uses the Lerp at 0.25, times 0.75.
            return (toPlace / dist) * Mathf.Lerp(circleSpeed, chaseSpeed, Mathf.Clamp01(dist / 2f)) * Mathf.Clamp01(dist * 1.5f);
        }

        // Scores candidate spots — the duelling spot, his line point and spots around it, where he stands,
        // his last chosen spot, spots at fighting distance from his target, and spots behind a nearby big
        // shield for a long weapon — by distance from his line point, fighting distance to the target,
        // exposure to enemies and crowding by allies. Returns the best; isDuel when it's the duelling spot.
        private Vector2 ChoosePlace(Vector2 duel, float w, out bool isDuel)
        {
            Vector2 slot = LinePoint, me = transform.position, em = Target.transform.position;
            Vector2 to = slot - me, outward = Band.Facing, across = new Vector2(outward.y, -outward.x);
            float keep = Doing == Intention.Press ? AttackDistance * (LongReach ? PressStep : 0.85f) // pressing: close in
                : Doing == Intention.Give ? TheirReachEdge + 1f // giving ground: just out of their reach
                                                     : LongReach ? Mathf.Max(TheirReachEdge, AttackDistance * PressStep) // a long weapon holds at its own reach
                                                     : Mathf.Lerp(Mathf.Max(TheirReachEdge, AttackDistance * 0.6f), AttackDistance * 0.85f, Mathf.Clamp01(Band.Offense)); // closing in with the band's offense
            Spots.Clear();
            // The duelling spot must stay at index 0. It alone skips the walkability test, it gets
            // the line-weight bonus, and isDuel is read from index 0.
            Spots.Add(duel);
            Spots.Add(slot);
            Spots.Add(slot + outward * 0.6f); // a little ahead of it
            Spots.Add(slot - outward * 0.5f); // a little behind it
            Spots.Add(slot + across * 0.6f);  // either side
            Spots.Add(slot - across * 0.6f);
            Spots.Add(me);
            Spots.Add(_place); // and the spot he's already on
            // When the line point sits on the target, the band's reversed facing is used instead,
            // avoiding a zero-length normalize.
            Vector2 to0 = slot - em; to0 = to0.sqrMagnitude > 0.0001f ? to0.normalized : -outward; // from his man toward the line
            Spots.Add(em + to0 * keep);
            Spots.Add(em + (Vector2)(Quaternion.Euler(0f, 0f, GateSeek) * (Vector3)to0) * keep); // or at an angle to it
            Spots.Add(em + (Vector2)(Quaternion.Euler(0f, 0f, -30f) * (Vector3)to0) * keep);
            var near = Around(me, 6f); // what's around him — one snapshot, scored everywhere below
            if (LongReach && !Shield.Big(this)) // a long weapon reaches over the shoulder of a nearby big shield
            {
                Character shield = NearestShield(me, near);
                if (shield != null) { Vector2 sp = shield.transform.position; Spots.Add(sp - outward * PressStep + across * 0.45f); Spots.Add(sp - outward * PressStep - across * 0.45f); }
            }

            int best = 0; float bestScore = float.MinValue;
            for (int i = 0; i < Spots.Count; i++)
            {
                Vector2 spot = Spots[i];
                // Every spot but the duelling one must be walkable. The duelling spot is always
                // scored, so a pick always exists.
                if (i > 0 && !Core.NavGrid.Walkable(spot)) continue;
                // Distance from the line point costs quadratically, scaled by line weight. With w
                // = 1, 1 m off costs 1.2 and 2 m off costs 4.8.
                float score = -1.2f * w * (spot - slot).sqrMagnitude
                    - 1f * Mathf.Abs(Vector2.Distance(spot, em) - keep) // keeping his distance
                    - 0.8f * w * Exposure(spot, near) // open to other enemies
                    - 2f * Crowding(spot, near);      // never back in among his own
                // At w = 0 the duelling spot gains 3; at w = 1 it gains nothing.
                if (i == 0) score += 3f * (1f - w); // the duelling spot wins more the less he keeps to the line
                if ((spot - _place).sqrMagnitude < 0.09f) score += 0.6f; // ~0.3 m: he's on it already (hysteresis)
                if (score > bestScore) { bestScore = score; best = i; }
            }
            isDuel = best == 0;
            return Spots[best];
        }

        // How exposed a spot is to enemies other than his target: one for each enemy whose melee reach
        // (0.8 m unarmed or ranged) plus both bodies and a margin covers the spot, fading over 0.8 m beyond.
        private float Exposure(Vector2 spot, IReadOnlyList<Character> near)
        {
            float s = 0f;
            for (int i = 0; i < near.Count; i++)
            {
                var m = near[i];
                if (m == null || m == Target || m == this || !m.IsAlive || m.IsDown || !Core.Factions.CanHarm(m, this)) continue;
                var w = WeaponOf(m);
                float reach = (w != null && !w.IsRanged ? w.Reach : 0.8f) + m.Radius + Radius + QuarterAbove;
                float d = Vector2.Distance(m.transform.position, spot);
                // With a reach of 2, an enemy 2.4 m from the spot adds 0.5.
                if (d < reach) s += 1f; else if (d < reach + 0.8f) s += (reach + 0.8f - d) / 0.8f;
            }

            return s;
        }

        // How crowded a spot is by allies standing within 0.75 m of it.
        private float Crowding(Vector2 spot, IReadOnlyList<Character> near)
        {
            float s = 0f;
            for (int i = 0; i < near.Count; i++)
            {
                var m = near[i];
                if (m == null || m == this || !m.IsAlive || m.IsDown || !Core.Factions.AreAllies(this, m)) continue;
                float d = Vector2.Distance(m.transform.position, spot);
                // An ally 0.375 m from the spot adds 0.5.
                if (d < 0.75f) s += (0.75f - d) / 0.75f;
            }

            return s;
        }

        /// <summary>
        /// Nearest living allied NPC with a big shield in the snapshot, within 3 m of here; null
        /// when none.
        /// </summary>
        private Character NearestShield(Vector2 here, IReadOnlyList<Character> near)
        {
            Character best = null;
            float bestSq = 9f; // 3 m
            for (int i = 0; i < near.Count; i++)
            {
                if (!(near[i] is NpcBrain n) || n == this || !n.IsAlive || n.IsDown || !Core.Factions.AreAllies(this, n) || !Shield.Big(n)) continue;
                float s = ((Vector2)n.transform.position - here).sqrMagnitude;
                if (s < bestSq) { bestSq = s; best = n; }
            }

            return best;
        }
    }
}
