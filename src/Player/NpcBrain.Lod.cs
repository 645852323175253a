using System;
using UnityEngine;
using Core;
using World;

namespace Player
{
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
        public SimLod Lod { get; set; }
        /// <summary>
        /// Counts as engaged while fighting, scripted, dead, riding, or under a driver that isn't a
        /// quiet one.
        /// </summary>
        public bool LodEngaged => Engaged || IsScripted || !IsAlive || Riding != null ||
                                  (Driver != null && !SimLod.IsQuietDriver(Driver));
        public float LodReach => 0f;
        /// <summary>
        /// False without a Lod. Any tier other than the near tier counts as far.
        /// </summary>
        private bool FarByTier => Lod != null && Lod.Tier != Core.SimTier.Active;

        // ==================================== the mind plan =========================================
        // The activity plan (NpcMindPlan) this man runs, supplied by PlanFor and driven through INpcMind.

        /// <summary>The name of the kit this man runs.</summary>
        public string KitName { get; set; }

        /// <summary>The activity the plan currently holds this man on is one of his own (its Ours is
        /// negative) and the plan has such activities.</summary>
        public bool DoingOwn => _mindPlan != null && _mindPlan.HasOwn && _doing >= 0
                                && _doing < _mindPlan.Activities.Length
                                && _mindPlan.Activities[_doing].Ours < 0;

        /// <summary>
        /// Runs at subsystem registration, before any scene loads in each play session. This holds
        /// even when domain reload is off, and in that case static fields would otherwise keep last
        /// session's values.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetPlans()
        {
            PlanFor = null; // a plan source from an earlier play session must not carry over
            // Bumping the counter makes every brain's _planMade stale, so each one asks PlanFor
            // again on its next refresh.
            PlansMade++;
        }

        public NpcMindPlan MindPlan => _mindPlan;

        // Every two seconds, or at once after the plans changed, asks PlanFor for his plan and switches
        // to it if it differs; without a plan source he drops his plan.
        private void RefreshPlan()
        {
            // With no plan source his plan is dropped only once. Later calls return at once.
            if (PlanFor == null) { if (_mindPlan != null) Replan(null); return; }
            // Unless the plans changed, he asks again only once the two-second timer has run out.
            if (_planMade == PlansMade && Time.time < _nextPlanLook) return;
            _planMade = PlansMade;
            _nextPlanLook = Time.time + 2f;

            NpcMindPlan plan = PlanFor(this);
            // The check compares references, so a fresh plan object with the same content still
            // causes a Replan.
            if (plan != _mindPlan) Replan(plan);
        }

        private void Replan(NpcMindPlan plan)
        {
            // The name is read while the old plan is still current, because _mindPlan is replaced
            // just below.
            string was = _doing >= 0 ? NpcMinds.Name(this, _doing) : null;
            int old = _doing;
            NpcMindPlan oldPlan = _mindPlan;
            _mindPlan = plan;
            // He keeps his activity if the new plan has one of the same name; otherwise the old activity
            // is ended under the plan that started it.
            int same = was != null ? NpcMinds.Find(this, was) : -1;
            // The old plan is put back for a moment so End runs against the activity table that
            // started the old activity, then the new plan is restored. Swapping these steps would
            // end the wrong activity.
            if (old >= 0 && same < 0)
            {
                _mindPlan = oldPlan;
                NpcMinds.End(this, old);
                _mindPlan = plan;
            }
            // -1 when the new plan has no activity of that name, so he holds no activity until the
            // plan picks one.
            _doing = same;
            int n = NpcMinds.Count(this);
            // The score array is only reallocated when its size changes. At the same size the old
            // scores stay in place under the new plan's indices.
            if (_scores.Length != n) _scores = new float[n];
        }

        /// <summary>The plan's most recent score for activity <paramref name="activity"/>; 0 for an
        /// activity outside the scores.</summary>
        public float ScoreOf(int activity) => activity < 0 || activity >= _scores.Length ? 0f : _scores[activity];

        NpcMindPlan INpcMind.Plan => _mindPlan;
        /// <summary>
        /// _doingSince only moves when the activity really changes, so setting the same one again
        /// keeps its start time.
        /// </summary>
        int INpcMind.Doing { get => _doing; set { if (value != _doing) _doingSince = Time.time; _doing = value; } }
        void INpcMind.Scored(int activity, float score)
        {
            if (activity < 0) return;
            // The array grows on demand, so an index past the current length extends it instead of
            // throwing. Negative indices are ignored above.
            if (activity >= _scores.Length) Array.Resize(ref _scores, activity + 1);
            _scores[activity] = score;
        }
        void INpcMind.DecideIn(float seconds) => _nextDecide = Time.time + seconds;

        float INpcMind.Now => Time.time;
        State INpcMind.Current => Current;
        NpcCare INpcMind.CareStep => (NpcCare)_care;
        bool INpcMind.Clutching => Clutching;
        bool INpcMind.Downed => Downed;
        bool INpcMind.Frightened => Frightened;
        bool INpcMind.Fighting => Fighting;
        bool INpcMind.Busy => Busy;
        bool INpcMind.IsArmed => IsArmed;
        bool INpcMind.WillFight => WillFight;
        bool INpcMind.WillArm => WillArm;
        bool INpcMind.Committed => Committed;
        float INpcMind.Courage => Courage;
        float INpcMind.ByAggression(float wary, float eager) => ByAggression(wary, eager);
        float INpcMind.ByDiscipline(float rabble, float drilled) => ByDiscipline(rabble, drilled);
        float INpcMind.ByLoyalty(float cold, float devoted) => ByLoyalty(cold, devoted);
        bool INpcMind.Gushing => Gushing() != null;
        bool INpcMind.FightsOnBleeding => FightsOnBleeding;
        bool INpcMind.HasWounds => Wounds != null;
        bool INpcMind.NeedsDressing => Wounds != null && Wounds.NeedsDressing;
        float INpcMind.Bleeding => Wounds != null ? Wounds.Bleeding : 0f;
        float INpcMind.BloodLost => Wounds != null ? Wounds.BloodLost : 0f;
        /// <summary>
        /// Without a health component he reports 100.
        /// </summary>
        float INpcMind.Health => Health != null ? Health.Health : 100f;
        bool INpcMind.HasBandage => Bandaging.HasBandage;
        bool INpcMind.HasTarget => Target != null;
        float INpcMind.DistanceToTarget => DistanceToTarget;
        int INpcMind.Pack => Pack;
        bool INpcMind.ThreatWithin(float metres) => ThreatNear(metres) != null;
        bool INpcMind.EnemyAbout(float metres) => EnemyAbout(metres);
        bool INpcMind.Cornered() => Cornered();
        bool INpcMind.FetchTooLate => FetchTooLate;
        bool INpcMind.Dreading => Dreading;
        float INpcMind.SinceDread => Time.time - _dreadSince;
        int INpcMind.FriendsOnTarget => FriendsOn(Target);
        bool INpcMind.TargetOpen() => TargetOpen();
        bool INpcMind.TargetLooksTired => TargetLooksTired;
        bool INpcMind.FightOnTopOfIt() => FightOnTopOfIt();
        bool INpcMind.HasAttackSlot() => HasAttackSlot(false);
        bool INpcMind.AnyoneDown() => AnyoneDown();
        bool INpcMind.BandAtWork => BandAtWork;
        /// <summary>
        /// Holds only while the caller is alive and before the call runs out.
        /// </summary>
        bool INpcMind.Called => _calledBy != null && _calledBy.IsAlive && Time.time < _calledUntil;
        bool INpcMind.HasSuspect => _suspect != null;
        bool INpcMind.WantedLying => _wanted != null && !_wanted.IsEquipped;
        bool INpcMind.HasUpgrade => _upgrade != null;
        bool INpcMind.Arming { get => _arming; set => _arming = value; }
        bool INpcMind.PatchedLately => Time.time < _nextPatchUp;
        bool INpcMind.CareLookWait => Time.time < _nextCareLook;
        bool INpcMind.FindCare(bool urgentOnly) => FindCare(out _helpFriend, out _helpBody, urgentOnly);
        NpcCareChoice INpcMind.CareChoice { get => _careChoice; set => _careChoice = value; }
        float INpcMind.CorneredDistance => corneredDistance;
        float INpcMind.CareBreaksAt => careBreaksAt;
        float INpcMind.DangerRange => dangerRange;
        float INpcMind.PatchUpBleeding => patchUpBleeding;
        float INpcMind.HelpCourage => HelpCourage;
        void INpcMind.HoldWound() => StartClutch();
        void INpcMind.LetGoOfWound() { _holding = null; CleanupCare(); }
        void INpcMind.CleanupCare() => CleanupCare();
        void INpcMind.PatchUpIn(float seconds) => _nextPatchUp = Time.time + seconds;
        void INpcMind.StartWithdraw() => StartWithdraw();
        bool INpcMind.BeginBandaging() => Bandaging.Begin(null, Player.Bandaging.Tool.Bandage);
    }
}
