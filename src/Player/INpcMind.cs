/*
 * Declares the queries and actions an NPC's decision logic works through, and marks the interface
 * NoModNode. Bool and float properties and predicate methods read the NPC's state and
 * surroundings, while void methods act. Only Doing, Arming and CareChoice can be set; every other
 * member is read-only or a call. The care, defence and activity members use the NpcCare,
 * NpcCareChoice and NpcDefence enums and int activity numbers.
 */
using Modding.Graphs;

namespace Player
{
    [NoModNode]
    public interface INpcMind
    {
        NpcMindPlan Plan { get; }
        /// <summary>
        /// Doing holds an activity as an int, the same type Scored takes for its activity, and
        /// unlike most members it can be written.
        /// </summary>
        int Doing { get; set; }
        void Scored(int activity, float score);
        /// <summary>
        /// DecideIn, PatchUpIn, LookForCareIn and RegroupLookIn all take a float count of seconds.
        /// </summary>
        void DecideIn(float seconds);
        float Now { get; }
        NpcMindOwn Own { get; }
        NpcBrain.State Current { get; }
        NpcCare CareStep { get; }
        bool Clutching { get; }
        bool Downed { get; }
        bool Frightened { get; }
        bool Fighting { get; }
        bool Busy { get; }
        bool IsArmed { get; }
        bool WillFight { get; }
        bool WillArm { get; }
        bool Committed { get; }
        float Courage { get; }
        /// <summary>
        /// ByAggression, ByDiscipline and ByLoyalty each take two floats named for the two ends of
        /// one trait and return a float.
        /// </summary>
        float ByAggression(float wary, float eager);
        float ByDiscipline(float rabble, float drilled);
        float ByLoyalty(float cold, float devoted);
        bool Gushing { get; }
        bool FightsOnBleeding { get; }
        bool HasWounds { get; }
        bool NeedsDressing { get; }
        float Bleeding { get; }
        float BloodLost { get; }
        float Health { get; }
        bool HasBandage { get; }
        bool HasTarget { get; }
        float DistanceToTarget { get; }
        int Pack { get; }
        bool ThreatWithin(float metres);
        bool EnemyAbout(float metres);
        bool Cornered();
        bool FetchTooLate { get; }
        bool Dreading { get; }
        float SinceDread { get; }
        int FriendsOnTarget { get; }
        bool TargetOpen();
        bool TargetLooksTired { get; }
        bool FightOnTopOfIt();
        bool HasAttackSlot();
        bool AnyoneDown();
        bool BandAtWork { get; }
        bool Called { get; }
        bool HasSuspect { get; }
        bool WantedLying { get; }
        bool HasUpgrade { get; }
        bool Arming { get; set; }
        bool PatchedLately { get; }
        bool CareLookWait { get; }
        bool FindCare(bool urgentOnly);
        /// <summary>
        /// CareChoice numbers differ from CareStep's: NpcCareChoice.Withdraw is 1 and
        /// NpcCare.Withdraw is 0, so casting one to the other by value gives a different name.
        /// </summary>
        NpcCareChoice CareChoice { get; set; }
        float CorneredDistance { get; }
        float CareBreaksAt { get; }
        float DangerRange { get; }
        float PatchUpBleeding { get; }
        float HelpCourage { get; }
        void HoldWound();
        void LetGoOfWound();
        void CleanupCare();
        void PatchUpIn(float seconds);
        void StartWithdraw();
        bool BeginBandaging();
        void CareForSelf();
        void LookForCareIn(float seconds);
        void ForgetCall();
        void GoHelp();
        void DropBlow();
        void Flee();
        void SeekUpgrade();
        bool LooseWeaponInSight();
        /// <summary>
        /// BestCarried returns an int of the same type RatherFetchLoose takes as carried, so the
        /// result of one can be passed to the other.
        /// </summary>
        int BestCarried();
        bool RatherFetchLoose(int carried);
        void FetchLoose();
        void BackAway();
        void Startle();
        void Commit();
        void Chase();
        void LeaveFight();
        void TakeUpCase();
        void StopFacing();
        void BackToDay();
        bool HostileToTake();
        void TakeHostile();
        bool GrudgeInSight { get; }
        bool LetsGrudgeBe { get; }
        void TakeGrudge();
        bool AttackerInSight();
        bool LetsAttackerBe { get; }
        bool Pressed { get; }
        void TakeAttacker();
        void LookAgain();
        bool KnowsThreat { get; }
        bool ThreatWorthIt { get; }
        bool BandLetsThreat { get; }
        bool LetsThreatBe { get; }
        bool IsLawman { get; }
        bool ThreatForTheLaw { get; }
        void ConfrontThreat();
        void TakeThreat();
        void Shout();
        bool ScaredByWeapons { get; }
        void MindDrawnSteel();
        bool Ranged { get; }
        bool RegroupLookWait { get; }
        void RegroupLookIn(float seconds);
        /// <summary>
        /// EnemiesNear returns a count, unlike ThreatWithin and EnemyAbout, which give only a bool
        /// for a radius in metres.
        /// </summary>
        int EnemiesNear(float metres);
        bool HurtBadly { get; }
        bool FindFriendToFallBackOn();
        float BornCourage { get; }
        float Skill { get; }
        float Steel { get; }
        float WadingIn { get; }
        void Regroup();
        /// <summary>
        /// Random is a method, so each call can return a new float, while the other numbers here
        /// are properties.
        /// </summary>
        float Random();
        float ComboChance { get; }
        float ArcherPress { get; }
        float PressTired { get; }
        int MaxCombo { get; }
        bool PreyIsArcher { get; }
        float ComboBonus { get; }
        int ComboLeft { get; }
        bool CanAffordSwing();
        bool Sparing { get; }
        void EndString();
        void NextBlow();
        void BackOff();
        float Release { get; }
        bool ArmedToGuard { get; }
        bool Perfect { get; }
        float TimingError { get; }
        float Dazed { get; }
        bool GuardUp { get; }
        float DodgeChance { get; }
        float BlockChance { get; }
        float ParryChance { get; }
        float ReadRhythm { get; }
        bool TheirsIsHook { get; }
        bool HasShield { get; }
        bool ShieldParries { get; }
        bool CanStepClear();
        bool ParriesAll(bool armed);
        bool TrustsHarness();
        void StrikeAsItLands();
        float MinWindup { get; }
        float TradeEdge { get; }
        bool TradeBack();
        float StepOutChance();
        bool BeatenToIt();
        float UnderFire { get; }
        bool ComesAtAGap();
        float LaneRead { get; }
        /// <summary>
        /// MeetBlow takes the defence as an NpcDefence, where None is 0 and Guard through Dodge are
        /// 1 to 4.
        /// </summary>
        void MeetBlow(NpcDefence how, float at);
        float Hour { get; }
        float SinceDoing { get; }
        bool BodyNear(float metres);
        void GoToBody();
        bool OnErrand { get; }
        void StandStill();
    }
}
