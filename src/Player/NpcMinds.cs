/*
 * Picks what an NPC does by scoring a list of activities and switching only when a challenger
 * beats the running one by a margin. The list is the Plan's activities when it has them, else the
 * six shared ones; a plan activity can supply its own Score, Running, Begin and End delegates or
 * map through its Ours index to the shared Clutch, Care, Fright, Law, Engage and Routine handlers.
 * Care scoring leaves a CareChoice on the brain that CareBegin consumes, so scoring must come
 * before beginning. The other helpers choose a target, a fall-back, a combo length, the step after
 * a blow, a defence, a day block and a bark, each deferring to a Plan delegate when one is set.
 */
using System;
using UnityEngine;

namespace Player
{
    /// Character minds: the activities an NPC weighs, each scored, begun and
    /// ended either by the character's own plan or by the shared ("ours")
    /// behaviour.
    public static class NpcMinds
    {
        /// <summary>
        /// Margin added to a running activity's score before a challenger may replace it. It also
        /// serves as Routine's fixed score and as Engage's pack bonus.
        /// </summary>
        public const float Stickiness = 0.05f;
        /// <summary>
        /// Default time handed to DecideIn when no Plan overrides it. It is also used as a 0.2
        /// weight in several scores below.
        /// </summary>
        public const float Every = 0.2f;

        /// <summary>
        /// Indices into Ours, in the same order as its names, and the values a plan activity's Ours
        /// field refers to.
        /// </summary>
        public const int Clutch = 0;
        public const int Care = 1;
        public const int Fright = 2;
        public const int Law = 3;
        public const int Engage = 4;
        public const int Routine = 5;

        /// <summary>
        /// Each name sits at the index of the matching constant above, so Find on the shared list
        /// returns those constants.
        /// </summary>
        public static readonly string[] Ours =
            { "Clutch", "Care", "Fright", "Law", "Engage", "Routine" };

        /// A resident's own plan when it carries one; otherwise the ours.
        public static int Count(INpcMind brain) => brain.Plan?.Activities?.Length ?? Ours.Length;
        /// <summary>
        /// An out-of-range index gives "-" rather than throwing, for both the plan list and the
        /// shared list.
        /// </summary>
        public static string Name(INpcMind brain, int index)
        {
            var own = brain.Plan?.Activities;
            if (own != null) return index >= 0 && index < own.Length ? own[index].Name : "-";
            return index >= 0 && index < Ours.Length ? Ours[index] : "-";
        }
        /// <summary>
        /// Linear scan using an ordinal, case-sensitive comparison; with duplicate names the first
        /// index wins, and -1 means no match.
        /// </summary>
        public static int Find(INpcMind brain, string name)
        {
            int count = Count(brain);
            for (int n = 0; n < count; n++) if (string.Equals(Name(brain, n), name, StringComparison.Ordinal)) return n;
            return -1;
        }

        /// One decision. A resident's own plan that carries its own decision is
        /// stepped instead of the ours.
        public static Action<INpcMind> Deciding;
        /// <summary>
        /// The Deciding hook fires on every decision, before the Plan's own Decide or the shared
        /// one runs.
        /// </summary>
        public static void Decide(INpcMind brain)
        {
            Deciding?.Invoke(brain);
            var own = brain.Plan;
            if (own != null && own.Decide != null) { own.Decide(brain); return; }
            OursDecide(brain);
        }

        /// <summary>
        /// Shared decision step: schedule the next one, sync Doing with what is actually running,
        /// score all activities, then switch only if the best beats the incumbent plus stickiness.
        /// </summary>
        public static void OursDecide(INpcMind brain)
        {
            var own = brain.Plan;
            brain.DecideIn(own != null ? own.Every : Every);
            int running = RunningActivity(brain);
            // If the remembered activity is no longer running, such as after an outside state
            // change, it is ended before Doing is overwritten. This keeps its End from being
            // skipped.
            if (brain.Doing >= 0 && brain.Doing != running) End(brain, brain.Doing);
            brain.Doing = running;
            // The incumbent is scored with running: true, which many scorers treat differently
            // from starting fresh. No activity running gives an incumbent score of 0.
            float incumbentScore = running >= 0 ? Score(brain, running, running: true) : 0f;
            int best = -1;
            float bestScore = 0f;
            int count = Count(brain);
            for (int n = 0; n < count; n++) {
                // The running activity is recorded but never considered as best, so best is always
                // a different activity.
                if (n == running) { brain.Scored(n, incumbentScore); continue; }
                float score = Score(brain, n, running: false);
                brain.Scored(n, score);
                // Strict > means a score must exceed 0 to count, and on ties the lower index wins.
                if (score > bestScore) { best = n; bestScore = score; }
            }
            // Example: incumbent 0.6 with stickiness 0.05 gives held 0.65, so a challenger at 0.64
            // loses and 0.66 wins. An incumbent scoring 0 gives held 0, so any positive challenger
            // takes over.
            float held = incumbentScore > 0f ? incumbentScore + (own != null ? own.Stickiness : Stickiness) : 0f;
            if (best < 0 || bestScore <= held) return;
            // Doing now equals the running activity from the sync above, so this ends the
            // incumbent before the winner begins.
            if (brain.Doing >= 0) End(brain, brain.Doing);
            brain.Doing = best;
            Begin(brain, best);
        }

        public static int RunningActivity(INpcMind brain)
        {
            var own = brain.Plan;
            int count = Count(brain);
            // An own-only activity (Ours < 0) that is still running is kept first. Otherwise the
            // scan below could return an earlier activity whose running check is also true.
            if (own != null && own.HasOwn && brain.Doing >= 0 && brain.Doing < count && own.Activities[brain.Doing].Ours < 0 && Running(brain, brain.Doing)) return brain.Doing;
            // Otherwise the lowest-indexed activity that reports running is taken.
            for (int n = 0; n < count; n++) if (Running(brain, n)) return n;
            return -1;
        }
        public static float Score(INpcMind brain, int index, bool running)
        {
            // Brain.Own, when present, reweights the raw score by the activity's name. This covers
            // both plan and shared scores.
            float score = Weighed(brain, index, running);
            var own = brain.Own;
            return own != null ? own.Weigh(Name(brain, index), score) : score;
        }
        private static float Weighed(INpcMind brain, int index, bool running)
        {
            var activity = Of(brain, index);
            if (activity == null) return OursScore(brain, index, running);
            if (activity.Score != null) return activity.Score(brain, running);
            // An own activity with neither a Score delegate nor a shared mapping scores 0, so
            // scoring alone never selects it.
            return activity.Ours >= 0 ? OursScore(brain, activity.Ours, running) : 0f;
        }
        public static bool Running(INpcMind brain, int index)
        {
            var activity = Of(brain, index);
            if (activity == null) return OursRunning(brain, index);
            if (activity.Running != null) return activity.Running(brain);
            // An own-only activity without a Running delegate counts as running exactly while it
            // is the current Doing.
            return activity.Ours >= 0 ? OursRunning(brain, activity.Ours) : brain.Doing == index;
        }
        public static void Begin(INpcMind brain, int index)
        {
            var activity = Of(brain, index);
            if (activity != null && activity.Begin != null) { activity.Begin(brain); return; }
            // With no Begin delegate, a mapped activity uses the shared begin. An own-only one
            // does nothing.
            if (activity == null || activity.Ours >= 0) OursBegin(brain, activity == null ? index : activity.Ours);
        }
        public static void End(INpcMind brain, int index)
        {
            var activity = Of(brain, index);
            if (activity != null && activity.End != null) { activity.End(brain); return; }
            if (activity == null || activity.Ours >= 0) OursEnd(brain, activity == null ? index : activity.Ours);
        }
        /// <summary>
        /// Null when there is no plan list or the index is out of range. Callers then treat the
        /// index as a shared constant.
        /// </summary>
        private static NpcMindActivity Of(INpcMind brain, int index)
        {
            var own = brain.Plan?.Activities;
            return own != null && index >= 0 && index < own.Length ? own[index] : null;
        }

        /// <summary>
        /// Unknown shared indices score 0 and are never running; begin and end ignore them.
        /// </summary>
        public static float OursScore(INpcMind brain, int ours, bool running)
        {
            if (ours == Clutch) return ClutchScore(brain, running);
            if (ours == Care) return CareScore(brain, running);
            if (ours == Fright) return FrightScore(brain, running);
            if (ours == Law) return LawScore(brain, running);
            if (ours == Engage) return EngageScore(brain, running);
            if (ours == Routine) return RoutineScore(brain, running);
            return 0f;
        }
        public static bool OursRunning(INpcMind brain, int ours)
        {
            if (ours == Clutch) return ClutchRunning(brain);
            if (ours == Care) return CareRunning(brain);
            if (ours == Fright) return FrightRunning(brain);
            if (ours == Law) return LawRunning(brain);
            if (ours == Engage) return EngageRunning(brain);
            if (ours == Routine) return RoutineRunning(brain);
            return false;
        }
        public static void OursBegin(INpcMind brain, int ours)
        {
            if (ours == Clutch) ClutchBegin(brain);
            else if (ours == Care) CareBegin(brain);
            else if (ours == Fright) FrightBegin(brain);
            else if (ours == Law) LawBegin(brain);
            else if (ours == Engage) EngageBegin(brain);
            else if (ours == Routine) RoutineBegin(brain);
        }
        public static void OursEnd(INpcMind brain, int ours)
        {
            if (ours == Clutch) ClutchEnd(brain);
            else if (ours == Care) CareEnd(brain);
            else if (ours == Fright) FrightEnd(brain);
            else if (ours == Law) LawEnd(brain);
            else if (ours == Engage) EngageEnd(brain);
            else if (ours == Routine) RoutineEnd(brain);
        }

        // --- clutch ----------------------------------------------------------

        public static bool ClutchRunning(INpcMind brain) => brain.Clutching;
        public static float ClutchScore(INpcMind brain, bool running)
        {
            // Clutching only starts while Gushing, but once running it continues whether or not
            // Gushing still holds.
            if (!running && !brain.Gushing) return 0f;
            // For fighters, the threat distance is CorneredDistance + 1 when starting and
            // CorneredDistance when running. Example: with CorneredDistance 2, a threat check at 3
            // blocks starting, but only one at 2 stops it.
            if (brain.FightsOnBleeding && brain.ThreatWithin(running ? brain.CorneredDistance : brain.CorneredDistance + 1f)) return 0f;
            return 1f;
        }
        public static void ClutchBegin(INpcMind brain) => brain.HoldWound();
        public static void ClutchEnd(INpcMind brain) => brain.LetGoOfWound();

        // --- care ------------------------------------------------------------

        public static bool CareRunning(INpcMind brain) => brain.Current == NpcBrain.State.Care && brain.CareStep != NpcCare.Hold;
        public static float CareScore(INpcMind brain, bool running)
        {
            // While running, Care holds at 0.8, or 0.85 when tending. It drops to 0 when a threat
            // is within CareBreaksAt, or when self-care has an enemy about at 4.
            if (running) {
                if (brain.ThreatWithin(brain.CareBreaksAt)) return 0f;
                if (brain.CareStep == NpcCare.Self && brain.EnemyAbout(4f)) return 0f;
                return brain.CareStep == NpcCare.Tend ? 0.85f : 0.8f;
            }
            // Resets CareChoice, then leaves it on whichever of the three sub-scores is highest.
            // Strict > means ties favour Withdraw, then Self, then Help.
            brain.CareChoice = NpcCareChoice.None;
            if (brain.Downed || brain.Clutching) return 0f;
            float best = 0f;
            float withdraw = Withdraw(brain);
            if (withdraw > best) { best = withdraw; brain.CareChoice = NpcCareChoice.Withdraw; }
            float self = Self(brain);
            if (self > best) { best = self; brain.CareChoice = NpcCareChoice.Self; }
            float help = Help(brain);
            if (help > best) { best = help; brain.CareChoice = NpcCareChoice.Help; }
            return best;
        }
        public static void CareBegin(INpcMind brain)
        {
            NpcCareChoice choice = brain.CareChoice;
            // Cleared on consumption, so a later begin without fresh scoring falls through the
            // switch and does nothing.
            brain.CareChoice = NpcCareChoice.None;
            brain.ForgetCall();
            switch (choice) {
                case NpcCareChoice.Withdraw: brain.StartWithdraw(); break;
                case NpcCareChoice.Self:
                    // If bandaging can't begin, it schedules another look for care in 2 instead.
                    if (brain.BeginBandaging()) brain.CareForSelf();
                    else brain.LookForCareIn(2f);
                    break;
                case NpcCareChoice.Help: brain.GoHelp(); break;
            }
        }
        public static void CareEnd(INpcMind brain)
        {
            // Only ends that interrupt tending or self-care trigger PatchUpIn(4); CleanupCare runs
            // in every case.
            if (brain.CareStep == NpcCare.Tend || brain.CareStep == NpcCare.Self) brain.PatchUpIn(4f);
            brain.CleanupCare();
        }

        public static float Withdraw(INpcMind brain) =>
            brain.Plan?.Withdraw != null ? brain.Plan.Withdraw(brain) : OursWithdraw(brain);
        public static float Self(INpcMind brain) =>
            brain.Plan?.Self != null ? brain.Plan.Self(brain) : OursSelf(brain);
        public static float Help(INpcMind brain) =>
            brain.Plan?.Help != null ? brain.Plan.Help(brain) : OursHelp(brain);

        /// Falling back to dress a wound.
        public static float OursWithdraw(INpcMind brain)
        {
            // Withdrawal is only for an uncommitted fighter not mid-attack, with a target,
            // undressed wounds and a bandage.
            if (!brain.Fighting || brain.Current == NpcBrain.State.Attack || brain.Committed) return 0f;
            if (!brain.HasTarget || !brain.HasWounds || brain.PatchedLately || !brain.NeedsDressing || !brain.HasBandage) return 0f;
            float bleeding = brain.Bleeding;
            float health = brain.Health;
            // Example: health 60 and bleeding 3 give 20 minutes left. Bleeding at or below 0.01
            // counts as unlimited.
            float minutesLeft = bleeding > 0.01f ? health / bleeding : float.PositiveInfinity;
            // Refuses only when all three are calm: over 30 minutes left, at most 0.3 blood lost
            // and bleeding under four times PatchUpBleeding.
            if (minutesLeft > 30f && brain.BloodLost <= 0.3f && bleeding < brain.PatchUpBleeding * 4f) return 0f;
            if (brain.FriendsOnTarget < 1 || brain.TargetOpen() || brain.TargetLooksTired) return 0f;
            // Urgency grows as time runs short: 20 minutes gives (30 - 20) / 30 ≈ 0.33, adding
            // 0.05 below. Anything of 30 minutes or more adds nothing.
            float worse = Mathf.Clamp01((30f - Mathf.Min(minutesLeft, 30f)) / 30f);
            // Base 0.7, shifted one way by discipline and the other by aggression, plus up to 0.15
            // for urgency.
            return 0.7f + brain.ByDiscipline(-0.1f, 0.15f) - brain.ByAggression(-0.1f, 0.15f) + worse * 0.15f;
        }
        public static float OursSelf(INpcMind brain)
        {
            if (brain.Busy || brain.Current == NpcBrain.State.Care || brain.CareLookWait) return 0f;
            if (!brain.HasWounds || !brain.NeedsDressing || !brain.HasBandage) return 0f;
            if (brain.ThreatWithin(brain.DangerRange) || brain.EnemyAbout(10f)) return 0f;
            return 0.62f;
        }
        public static float OursHelp(INpcMind brain)
        {
            if (brain.CareLookWait || brain.BandAtWork) return 0f;
            // Help needs either a bandage to give or someone down.
            if (!brain.HasBandage && !brain.AnyoneDown()) return 0f;
            bool called = brain.Called;
            if (brain.Fighting) {
                // Breaking off counts as circling, backing off, or having no attack slot. Without
                // that, only a call lets a fighter go to help.
                bool breaking = brain.Current == NpcBrain.State.Circle || brain.Current == NpcBrain.State.BackOff || !brain.HasAttackSlot();
                if (brain.Committed || brain.Current == NpcBrain.State.Attack) return 0f;
                if (!breaking && !called) return 0f;
                if (!brain.HasTarget || brain.FriendsOnTarget < 1 || brain.Courage < brain.HelpCourage || brain.FightOnTopOfIt()) return 0f;
                // Fighting helpers need an urgent case and score from 0.62 plus loyalty, with 0.15
                // more when called.
                return !brain.FindCare(urgentOnly: true) ? 0f : 0.62f + brain.ByLoyalty(0f, 0.25f) + (called ? 0.15f : 0f);
            }
            if (brain.Frightened || brain.Current == NpcBrain.State.SeekWeapon || brain.Current == NpcBrain.State.Care) return 0f;
            if (brain.ThreatWithin(brain.DangerRange) && brain.Courage < brain.HelpCourage) return 0f;
            if (!brain.FindCare(urgentOnly: false)) return 0f;
            // Outside a fight, help scores from 0.4, plus loyalty, plus Every (0.2) when called.
            return 0.4f + brain.ByLoyalty(0f, Every) + (called ? Every : 0f);
        }

        // --- fright ----------------------------------------------------------

        public static bool FrightRunning(INpcMind brain) =>
            brain.Frightened || brain.Current == NpcBrain.State.SeekWeapon;
        public static float FrightScore(INpcMind brain, bool running)
        {
            // Running: keep seeking a lying weapon while armed or targetless. Not running: an
            // upgrade is reason to start. Either way, being cornered, or being willing but too
            // late to fetch, zeroes it.
            if (running ? (brain.Current == NpcBrain.State.SeekWeapon && brain.WantedLying && (brain.IsArmed || !brain.HasTarget))
                        : brain.HasUpgrade)
                return brain.Cornered() || (brain.WillFight && brain.FetchTooLate) ? 0f : (running ? 0.9f : 0.85f);
            // With no target, fright runs only on dread. It holds at 0.9 once running, but starts
            // at 0.6 only when SinceDread is under 0.5.
            if (!brain.HasTarget) return !brain.Dreading ? 0f : (running ? 0.9f : brain.SinceDread < 0.5f ? 0.6f : 0f);
            if (brain.Downed) return 0.95f;
            bool armed = brain.IsArmed;
            if (running) {
                if (armed && brain.Cornered()) return 0f;
                // Arming is set by FrightBegin, so an armed, willing fighter stops fleeing once
                // the weapon is in hand.
                if (armed && brain.WillFight && (brain.Current == NpcBrain.State.SeekWeapon || brain.Arming)) return 0f;
                // At 0.45, fright is low enough that Engage's starting score can overtake it when
                // the pack is 2 or more or the target is over 4 away.
                if (armed && brain.WillFight && (brain.Pack >= 2 || brain.DistanceToTarget > 4f)) return 0.45f;
                return 0.9f;
            }
            // Unarmed, fright starts at 0.8 unless the NPC is out of a fight and in Care.
            if (!armed) return brain.Fighting || brain.Current != NpcBrain.State.Care ? 0.8f : 0f;
            if (brain.Fighting) return brain.WillFight || brain.Committed || brain.Cornered() ? 0f : 0.7f;
            return !brain.WillFight ? 0.6f : 0f;
        }
        public static void FrightBegin(INpcMind brain)
        {
            brain.DropBlow();
            // Order matters: downed flees, then an upgrade is sought, then a loose weapon or a
            // carried one is weighed, and only then does the NPC back away, flee or startle.
            if (brain.Downed)            { brain.Flee(); return; }
            if (brain.HasUpgrade)        { brain.SeekUpgrade(); return; }
            // Records whether this episode is about getting armed; FrightScore reads it while
            // running.
            brain.Arming = !brain.IsArmed;
            bool lyingBelt = brain.Arming && brain.WillArm && brain.LooseWeaponInSight();
            int beltWeapon = brain.Arming ? brain.BestCarried() : -1;
            if (lyingBelt && brain.RatherFetchLoose(beltWeapon)) { brain.FetchLoose(); return; }
            if (beltWeapon >= 0 && brain.HasTarget) { brain.BackAway(); return; }
            // Fighting or targetless: back away if there is a target, otherwise flee.
            if (brain.Fighting || !brain.HasTarget) { if (brain.HasTarget) brain.BackAway(); else brain.Flee(); return; }
            brain.Startle();
        }
        public static void FrightEnd(INpcMind brain) { }

        // --- law --------------------------------------------------------------

        public static bool LawRunning(INpcMind brain) => brain.Current == NpcBrain.State.Confront;
        public static float LawScore(INpcMind brain, bool running)
        {
            // Law only applies to an upright, non-clutching NPC with a suspect but no target. 0.58
            // running over 0.55 starting gives a small hold.
            if (!brain.HasSuspect || brain.HasTarget || brain.Downed || brain.Clutching) return 0f;
            return running ? 0.58f : 0.55f;
        }
        public static void LawBegin(INpcMind brain) => brain.TakeUpCase();
        public static void LawEnd(INpcMind brain) => brain.StopFacing();

        // --- engage -------------------------------------------------------------

        public static bool EngageRunning(INpcMind brain) => brain.Fighting;
        public static float EngageScore(INpcMind brain, bool running)
        {
            if (!brain.HasTarget || brain.Downed || !brain.IsArmed) return 0f;
            // Armed, frightened and cornered gives Engage 0.95, while FrightScore returns 0 for
            // armed and cornered, so fighting takes over.
            if (brain.Frightened && brain.Cornered()) return 0.95f;
            // A running but unwilling fighter stays at 0.5 only when the target is inside
            // CorneredDistance + 1 or it is committed; otherwise 0.
            if (running) return brain.WillFight ? 0.62f + brain.ByAggression(0f, 0.1f)
                                : (brain.DistanceToTarget < brain.CorneredDistance + 1f || brain.Committed ? 0.5f : 0f);
            if (!brain.WillFight) return 0f;
            // Starting score 0.5 plus aggression, plus Stickiness (0.05) with a pack of at least
            // 2.
            return 0.5f + brain.ByAggression(0f, Every) + (brain.Pack >= 2 ? Stickiness : 0f);
        }
        public static void EngageBegin(INpcMind brain)
        {
            // Starting a fight while frightened commits the NPC before chasing.
            if (brain.Frightened) brain.Commit();
            brain.Chase();
        }
        public static void EngageEnd(INpcMind brain) => brain.LeaveFight();

        // --- routine ---------------------------------------------------------------

        public static bool RoutineRunning(INpcMind brain) =>
            brain.Current == NpcBrain.State.Idle || brain.Current == NpcBrain.State.Patrol
            || brain.Current == NpcBrain.State.Investigate;
        /// <summary>
        /// A constant 0.05 floor. With Routine running, held is 0.10, so Law's 0.55 or any score
        /// above 0.10 displaces it.
        /// </summary>
        public static float RoutineScore(INpcMind brain, bool running) => Stickiness;
        public static void RoutineBegin(INpcMind brain) => brain.BackToDay();
        public static void RoutineEnd(INpcMind brain) { }

        // --- the choice of a target ---------------------------------------------------

        /// Who the idle moment is about. A profile may decide this itself;
        /// otherwise the ours picks a hostile, a grudge, an attacker or a threat.
        public static void Whom(INpcMind brain)
        {
            if (brain.Plan?.Whom != null) { brain.Plan.Whom(brain); return; }
            OursWhom(brain);
        }
        public static void OursWhom(INpcMind brain)
        {
            // Sources are tried in order (hostile, grudge, attacker, threat, drawn steel). Each
            // step runs only while no target is set yet.
            if (!brain.HasTarget && brain.HostileToTake())                  brain.TakeHostile();
            if (!brain.HasTarget && brain.GrudgeInSight && !brain.LetsGrudgeBe) brain.TakeGrudge();
            if (!brain.HasTarget && brain.AttackerInSight())
                if (!brain.LetsAttackerBe || brain.Pressed)                brain.TakeAttacker();
            // Any target found so far, or already held, is looked at again before threat and steel
            // are considered.
            if (brain.HasTarget) brain.LookAgain();
            if (!brain.HasTarget && brain.KnowsThreat && brain.ThreatWorthIt && brain.BandLetsThreat && !brain.LetsThreatBe) {
                // A lawman who is not downed confronts a threat meant for the law instead of
                // taking it as a target.
                if (brain.IsLawman && !brain.Downed && brain.ThreatForTheLaw) brain.ConfrontThreat();
                else { brain.TakeThreat(); if (brain.WillFight) brain.Shout(); }
            }
            if (!brain.HasTarget && brain.ScaredByWeapons) brain.MindDrawnSteel();
        }

        // --- fallback --------------------------------------------------------

        public static bool FallBack(INpcMind brain) =>
            brain.Plan?.FallBack != null ? brain.Plan.FallBack(brain) : OursFallBack(brain);
        public static bool OursFallBack(INpcMind brain)
        {
            // Fall-back is only for a melee NPC with a target, on its feet, with a pack of at most
            // 1 and no pending regroup wait.
            if (brain.Ranged || !brain.HasTarget || brain.Downed || brain.RegroupLookWait || brain.Pack > 1) return false;
            // The wait is set before the remaining checks, so a refusal below still delays the
            // next attempt by 1.
            brain.RegroupLookIn(1f);
            int near = brain.EnemiesNear(3.5f);
            bool hurt = brain.HurtBadly;
            // Needs at least two enemies within 3.5, or being badly hurt.
            if (near < 2 && !hurt) return false;
            if (!brain.FindFriendToFallBackOn()) return false;
            // Example with both By terms at 0, courage and skill at 0.5, and no steel or wading
            // in: 3 near gives 0.55 + 0.2 = 0.75 and regroups; 2 near gives 0.65 and does not.
            float will = 0.55f + brain.ByDiscipline(0f, 0.35f) - brain.ByAggression(0f, Every)
                + Mathf.Min(2, near - 1) * 0.1f - (brain.BornCourage - 0.5f) * 0.3f
                - (brain.Skill - 0.5f) * Every - brain.Steel * 0.3f - brain.WadingIn * 0.3f;
            if (will <= 0.66f) return false;
            brain.Regroup();
            return true;
        }

        // --- the string ------------------------------------------------------

        public static int Blows(INpcMind brain) =>
            brain.Plan?.Blows != null ? brain.Plan.Blows(brain) : OursBlows(brain);
        public static int OursBlows(INpcMind brain)
        {
            // The chance of each extra blow: combo chance scaled by clamped skill, plus bonuses
            // against archers and tired targets, plus a flat bonus and aggression.
            float first = brain.ComboChance * Clamp01(brain.Skill)
                + (brain.PreyIsArcher ? brain.ArcherPress : 0f)
                + (brain.TargetLooksTired ? brain.PressTired : 0f)
                + brain.ComboBonus + brain.ByAggression(-0.15f, Every);
            // Extra blows are added while each draw stays under first, up to MaxCombo - 1. A
            // MaxCombo of 1 or less always gives 0.
            int count = 0;
            while (count < brain.MaxCombo - 1 && brain.Random() < first) count++;
            return count;
        }
        public static void AfterBlow(INpcMind brain)
        {
            if (brain.Plan?.AfterBlow != null) brain.Plan.AfterBlow(brain);
            else OursAfterBlow(brain);
        }
        public static void OursAfterBlow(INpcMind brain)
        {
            // && binds tighter than ||, so the string ends when the swing is unaffordable against
            // an untired target, or whenever Sparing.
            if (brain.ComboLeft > 0 && (!brain.CanAffordSwing() && !brain.TargetLooksTired || brain.Sparing)) brain.EndString();
            // ComboLeft is read again after any EndString, so what that call leaves decides
            // between NextBlow and BackOff.
            if (brain.ComboLeft > 0) brain.NextBlow();
            else brain.BackOff();
        }
        public static void Guard(INpcMind brain)
        {
            if (brain.Plan?.Guard != null) brain.Plan.Guard(brain);
            else OursGuard(brain);
        }
        public static void OursGuard(INpcMind brain)
        {
            float same = brain.Release;
            bool armed = brain.ArmedToGuard;
            // Timing noise from two draws minus one, scaled by TimingError and Dazed. It is 0 for
            // a Perfect defender.
            float jitter = brain.Perfect ? 0f : (brain.Random() + brain.Random() - 1f) * brain.TimingError * brain.Dazed;
            // Defence times are offsets from Release: dodge Release - 0.1, step-out - 0.12, guard
            // later - 0.15 (Release - 0.07), parry later - 0.1 (Release - 0.02).
            float later = same + 0.08f;
            bool up0 = brain.GuardUp;
            // A frightened or weapon-seeking NPC can only dodge, and tries nothing else if the
            // dodge roll fails.
            if (brain.Frightened || brain.Current == NpcBrain.State.SeekWeapon) {
                if (brain.Random() < brain.DodgeChance) brain.MeetBlow(NpcDefence.Dodge, same - 0.1f + jitter);
                return;
            }
            // In Care, an armed NPC only guards on a block roll; out of a fight, nothing is tried.
            if (brain.Current == NpcBrain.State.Care) { if (armed && brain.Random() < brain.BlockChance) brain.MeetBlow(NpcDefence.Guard, later - 0.15f + jitter); return; }
            if (!brain.Fighting) return;
            // A hook against a shield-bearer is stepped out of or dodged, with odds rising with
            // skill from 0.15 to 0.75, or always when Perfect.
            if (brain.TheirsIsHook && brain.HasShield && (brain.Perfect || brain.Random() < Lerp(0.15f, 0.75f, Clamp01(brain.Skill)))) {
                brain.MeetBlow(brain.CanStepClear() ? NpcDefence.StepOut : NpcDefence.Dodge, same - 0.12f + jitter); return;
            }
            // With the guard already up and armed, it always parries or guards; the parry chance
            // is raised by ReadRhythm.
            if (up0 && armed) {
                bool parry = brain.ShieldParries && brain.Random() < Clamp01(brain.ParryChance + brain.ReadRhythm);
                brain.MeetBlow(parry ? NpcDefence.Parry : NpcDefence.Guard, later - (parry ? 0.1f : 0.15f) + jitter); return;
            }
            // Trusting its harness, an armed NPC takes the blow and strikes back when it can, and
            // otherwise returns without defending.
            if (armed && !brain.ParriesAll(armed) && brain.TrustsHarness()) { if (brain.Current != NpcBrain.State.Attack && brain.HasAttackSlot() && brain.CanAffordSwing()) brain.StrikeAsItLands(); return; }
            // Example: with MinWindup 0.5, trading needs more than 0.45 before Release, unless
            // TradeEdge is at least 1.3.
            bool roomToTrade = same - brain.Now > brain.MinWindup * 0.9f || brain.TradeEdge >= 1.3f;
            if (armed && roomToTrade && brain.TradeBack()) return;
            if (!brain.ParriesAll(armed) && brain.Current != NpcBrain.State.Attack && brain.CanStepClear() && brain.Random() < brain.StepOutChance()) { brain.MeetBlow(NpcDefence.StepOut, same - 0.12f + jitter); return; }
            if (!brain.ParriesAll(armed) && (brain.Current != NpcBrain.State.Attack || brain.BeatenToIt()) && brain.Random() < brain.DodgeChance * (armed ? 0.6f : 1.4f)) { brain.MeetBlow(NpcDefence.Dodge, same - 0.1f + jitter); return; }
            // Block odds scale with UnderFire and are raised by a quarter when the blow comes at a
            // gap.
            float blockOdds = brain.BlockChance * brain.UnderFire * (brain.ComesAtAGap() ? 1.25f : 1f);
            // Caught mid-attack and beaten to it, the odds are raised to at least LaneRead.
            if (brain.Current == NpcBrain.State.Attack && brain.BeatenToIt()) blockOdds = Mathf.Max(blockOdds, brain.LaneRead);
            // A failed block roll, or being unarmed here, leaves the blow undefended.
            if (!armed || brain.Random() > blockOdds) return;
            bool parrying = brain.ShieldParries && brain.Random() < Clamp01(brain.ParryChance + brain.ReadRhythm);
            brain.MeetBlow(parrying ? NpcDefence.Parry : NpcDefence.Guard, later - (parrying ? 0.1f : 0.15f) + jitter);
        }

        // --- chosen with their needs in mind ------------------------------------------

        /// Which block of its day an NPC is at for a given hour: the profile's
        /// own answer when it has one, else the day's schedule, leaving early
        /// for the next block when travelling there takes longer than remains.
        public static int Day(INpcMind brain, INpcDay d, float hour)
        {
            if (brain != null && brain.Plan?.Day != null) return brain.Plan.Day(brain, hour);
            return OursDay(d, hour);
        }
        public static int OursDay(INpcDay d, float hour)
        {
            int held = d.HeldBlock;
            // A held block pins the schedule whatever the hour.
            if (held >= 0) return held;
            int today = d.BlockAt(hour);
            if (!d.LeaveEarly) return today;
            int later = d.BlockAfter(hour);
            // No later block, or one equal to the current, means staying put.
            if (later < 0 || later == today) return today;
            // Once the NPC is already in the later block it keeps it, so it doesn't flip back to
            // today's block.
            if (d.CurrentBlock == later) return later;
            // Example: the next block is 0.25 hours away (15 minutes). With 20 minutes of travel
            // it leaves now; with 10 minutes it stays in today's block.
            if (d.HoursUntil(later, hour) * 60f > d.TravelMinutes(later)) return today;
            return later;
        }

        /// What an NPC says in a situation — the profile's own line, else the
        /// situation itself.
        public static string Bark(INpcMind brain, string situation) =>
            brain != null && brain.Plan?.Bark != null ? brain.Plan.Bark(brain, situation) : situation;

        /// <summary>
        /// t is clamped, so the result never leaves the range from a to b.
        /// </summary>
        private static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        private static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
