namespace Player {

    using Animation;
    using Core;
    using Environment;
    using System.Collections;
    using System.Collections.Generic;
    using Law;
    using Newtonsoft.Json.Linq;
    using System;
    using UnityEngine;
    using World;
    using Random = UnityEngine.Random;

    /// <summary>
    /// A character that plays itself.
    /// </summary>
    public partial class NpcBrain : Character, ISimLodBody, INpcMind {
        void INpcMind.CareForSelf() {
            Current = State.Care;
            _care = CareStep.Self;
        }
        void INpcMind.LookForCareIn(float seconds) => _nextCareLook = Time.time + seconds;
        void INpcMind.ForgetCall() => _calledBy = null;
        void INpcMind.GoHelp() => BeginHelp(_helpFriend, _helpBody);
        void INpcMind.DropBlow() {
            _comboLeft = 0;
            if (_weapon != null) _weapon.Windup = 0f;
        }
        void INpcMind.Flee() => EnterFlee();
        void INpcMind.SeekUpgrade() {
            EnterSeekWeapon(_upgrade);
            _upgrade = null;
            _arming = true;
        }
        bool INpcMind.LooseWeaponInSight() {
            _loose = _senses != null ? _senses.LooseWeaponNow() : null;
            return _loose != null;
        }
        int INpcMind.BestCarried() {
            if (_inventory == null) return -1;
            // With no target, carried weapons are ranked as for distance 0.
            return BestCarried(Target != null ? DistanceToTarget : 0f, out _);
        }
        /// <summary>
        /// _loose holds what the last LooseWeaponInSight call found.
        /// </summary>
        bool INpcMind.RatherFetchLoose(int carried) => _loose != null && RatherFetch(_loose, carried);
        void INpcMind.FetchLoose() => EnterSeekWeapon(_loose);
        void INpcMind.BackAway() => EnterRetreat();
        void INpcMind.Startle() => EnterStartled();
        void INpcMind.Commit() => _committed = true;
        void INpcMind.Chase() => EnterChase();
        void INpcMind.LeaveFight() {
            _comboLeft = 0;
            _awaitingSwing = false;
            _waitingSince = float.PositiveInfinity;
            _behind = null;
            _toCover = _inCover = false;
            // A blow already being swung keeps its windup.
            if (_weapon != null && !_weapon.IsAttacking) _weapon.Windup = 0f;
        }
        void INpcMind.TakeUpCase() => EnterConfront();
        void INpcMind.StopFacing() => ClearFacingOverride();
        void INpcMind.BackToDay() => AfterItAll();
        bool INpcMind.HostileToTake() {
            _whomHostile = HostileToTake();
            return _whomHostile != null;
        }
        void INpcMind.TakeHostile() {
            Target = _whomHostile;
            Shout();
            PointOut();
        }
        bool INpcMind.GrudgeInSight => GrudgeInSight() != null;
        bool INpcMind.LetsGrudgeBe => LetsBe(_grudge);
        void INpcMind.TakeGrudge() {
            Target = _grudge;
            TakeUpFight(_grudge, Offence.Assault);
            Shout();
        }
        bool INpcMind.AttackerInSight() {
            _whomAttacker = AttackerInSight();
            return _whomAttacker != null;
        }
        bool INpcMind.LetsAttackerBe => LetsBe(_whomAttacker);
        bool INpcMind.Pressed => Pressed;
        void INpcMind.TakeAttacker() => Target = _whomAttacker;
        void INpcMind.LookAgain() {
            Reconsider();
            ChooseMark();
        }
        bool INpcMind.KnowsThreat => _senses != null && _senses.Threat != null && _senses.Threat.IsAlive;
        bool INpcMind.ThreatWorthIt => _senses != null && WorthReactingTo(_senses.Threat);
        bool INpcMind.BandLetsThreat => _senses != null && BandLets(_senses.Threat);
        bool INpcMind.LetsThreatBe => _senses != null && LetsBe(_senses.Threat);
        bool INpcMind.IsLawman => IsLawman;
        bool INpcMind.ThreatForTheLaw {
            get {
                if (_senses == null) return false;
                Character threat = _senses.Threat;
                // "is object" tests the reference only, not Unity's destroyed-object equality.
                return threat is object && Justice.IsSubject(threat) && !Factions.StartsFightsWith(this, threat);
            }
        }
        void INpcMind.ConfrontThreat() {
            Character threat = _senses.Threat;
            Offence known = Justice.KnownFor(threat);
            // Offence 0 means nothing is known against them, so Assault is used.
            Confront(threat, known != 0 ? known : Offence.Assault, Rung.Threaten, true);
        }
        void INpcMind.TakeThreat() => Target = _senses.Threat;
        void INpcMind.Shout() => Shout();
        bool INpcMind.ScaredByWeapons => Factions.ScaredByWeapons(faction);
        void INpcMind.MindDrawnSteel() => MindDrawnSteel(_senses != null ? _senses.Threat : null);
        bool INpcMind.Ranged => Ranged;
        bool INpcMind.RegroupLookWait => Time.time < _nextRegroupLook;
        void INpcMind.RegroupLookIn(float seconds) => _nextRegroupLook = Time.time + seconds;
        int INpcMind.EnemiesNear(float metres) => EnemiesNear(metres);
        /// <summary>
        /// Below half health. The MaxHealth check keeps a zero from being divided by.
        /// </summary>
        bool INpcMind.HurtBadly => Health != null && Health.MaxHealth > 0f && Health.Health / Health.MaxHealth < 0.5f;
        bool INpcMind.FindFriendToFallBackOn() {
            _regroupTo = FriendToFallBackOn();
            return _regroupTo != null;
        }
        float INpcMind.BornCourage => courage;
        float INpcMind.Skill => skill;
        float INpcMind.Steel => Steel;
        float INpcMind.WadingIn => WadingIn;
        void INpcMind.Regroup() => EnterRegroup();
        float INpcMind.Random() => Random.value;
        float INpcMind.ComboChance => comboChance;
        float INpcMind.ArcherPress => archerPress;
        float INpcMind.PressTired => pressTired;
        int INpcMind.MaxCombo => maxCombo;
        bool INpcMind.PreyIsArcher => PreyIsArcher;
        float INpcMind.ComboBonus => ComboBonus;
        int INpcMind.ComboLeft => _comboLeft;
        bool INpcMind.CanAffordSwing() => CanAffordSwing();
        bool INpcMind.Sparing => Sparing;
        void INpcMind.EndString() => _comboLeft = 0;
        void INpcMind.NextBlow() {
            _comboLeft--;
            _stringNext = true;
            ChooseLane();
            FollowCombo(skill >= 0.4f);
            PlanFeint();
        }
        void INpcMind.BackOff() => EnterBackOff();
        float INpcMind.Release => _planRelease;
        bool INpcMind.ArmedToGuard => _guardArmed;
        bool INpcMind.Perfect => perfect;
        /// <summary>
        /// Runs from timingError.x at skill 0 to timingError.y at skill 1.
        /// </summary>
        float INpcMind.TimingError => Mathf.Lerp(timingError.x, timingError.y, Mathf.Clamp01(skill));
        float INpcMind.Dazed => Dazed;
        bool INpcMind.GuardUp => Time.time < _guardUntil;
        float INpcMind.DodgeChance => DodgeChance;
        float INpcMind.BlockChance => BlockChance;
        float INpcMind.ParryChance => ParryChance;
        float INpcMind.ReadRhythm => ReadRhythm;
        bool INpcMind.TheirsIsHook => _guardTheirs != null && _guardTheirs.Current == Strike.Hook;
        bool INpcMind.HasShield => Shield.On(this) != null;
        bool INpcMind.ShieldParries => ShieldParries;
        bool INpcMind.CanStepClear() => CanStepClear();
        bool INpcMind.ParriesAll(bool armed) => ParriesAll(armed);
        bool INpcMind.TrustsHarness() => TrustsHarness(_guardTheirs);
        void INpcMind.StrikeAsItLands() {
            _committed = true;
            _punishUntil = Time.time + 0.6f;
            EnterAttack();
            _delayLeft = 0f;
            _feintPlanned = false;
        }
        float INpcMind.MinWindup => MinWindup;
        float INpcMind.TradeEdge => TradeEdge;
        bool INpcMind.TradeBack() => TradeBack();
        float INpcMind.StepOutChance() => StepOutChance(_guardTheirs);
        bool INpcMind.BeatenToIt() => BeatenToIt();
        float INpcMind.UnderFire => UnderFire;
        bool INpcMind.ComesAtAGap() => ComesAtAGap(_guardTheirs);
        float INpcMind.LaneRead => LaneRead;
        void INpcMind.MeetBlow(NpcDefence how, float at) => Plan((Defence)how, at);
        float INpcMind.Hour => WorldClock.Instance != null ? WorldClock.Instance.Hours : RingFar;
        float INpcMind.SinceDoing => Time.time - _doingSince;
        bool INpcMind.BodyNear(float metres) {
            _bodyFound = null;
            // Finds the nearest dead body in sight within the given distance that has not been
            // gone to already.
            float best = metres * metres;
            Vector2 here = transform.position;
            foreach (Character body in Bodies) {
                if (body == null || body.IsAlive || _bodiesGoneTo.Contains(body)) continue;
                Vector2 at = body.transform.position;
                float d = (at - here).sqrMagnitude;
                if (d < best && _senses != null && _senses.CanSeePoint(at)) {
                    best = d;
                    _bodyFound = body;
                }
            }
            return _bodyFound != null;
        }
        void INpcMind.GoToBody() {
            if (_bodyFound == null) return;
            // Past 32 entries the memory is cleared, so bodies already visited can be gone to
            // again.
            if (_bodiesGoneTo.Count > 32) _bodiesGoneTo.Clear();
            _bodiesGoneTo.Add(_bodyFound);
            Vector2 at = _bodyFound.transform.position;
            Travel(at, walkSpeed);
        }
        bool INpcMind.OnErrand => OnErrand;
        void INpcMind.StandStill() {
            CancelTravel();
            Pause();
        }
        NpcMindOwn INpcMind.Own => _own;

        /// <summary>What this one alone has been told it prefers to do, or null.</summary>
        public NpcMindOwn MindOwn => _own;

        /// <summary>The settings a mind can hold: the traits and the number fields NpcTuning
        /// shares with this.</summary>
        public static string[] SettingNames {
            get {
                FindSettings();
                return _settingNames;
            }
        }
        /// <summary>True when the name means a setting this mind has.</summary>
        public static bool IsSetting(string name) {
            FindSettings();
            return name != null && (Array.IndexOf(Traits, name) >= 0 || _tuned.ContainsKey(name));
        }
        /// <summary>
        /// Built once, on first use. _tuned is assigned last and is the only thing tested, so
        /// _settingNames is always set by the time _tuned is. Names are matched case-sensitively.
        /// </summary>
        private static void FindSettings() {
            if (_tuned != null) return;
            var found = new Dictionary<string, System.Reflection.FieldInfo>(StringComparer.Ordinal);
            var all = new List<string>(Traits);
            foreach (var f in typeof(NpcTuning).GetFields(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) {
                // Only public float and int fields of NpcTuning count, and only those NpcBrain
                // also has with the same name and type. Traits are skipped so that no name is
                // listed twice.
                if (f.FieldType != typeof(float) && f.FieldType != typeof(int)) continue;
                var mine = typeof(NpcBrain).GetField(f.Name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (mine == null || mine.FieldType != f.FieldType) continue;
                if (Array.IndexOf(Traits, f.Name) >= 0) continue;
                found[f.Name] = mine;
                all.Add(f.Name);
            }
            _settingNames = all.ToArray();
            _tuned = found;
        }

        /// <summary>A setting's value, or NaN for a name that is not one.</summary>
        public float Setting(string name) {
            FindSettings();
            switch (name) {
                case "nerve": return courage;
                case "aggression": return _aggression;
                case "discipline": return _discipline;
                case "awareness": return _awareness;
                case "loyalty": return _loyalty;
                case "skill": return skill;
            }
            // The traits are answered by the switch above. Every other name must be one of the
            // reflected fields. Int fields come back widened to float.
            if (name == null || !_tuned.TryGetValue(name, out var f)) return float.NaN;
            var v = f.GetValue(this);
            return v is int i ? i : (float)v;
        }
        /// <summary>Set one setting on this mind alone and keep the value it replaced, so it can be put
        /// back.</summary>
        public bool SetSetting(string name, float value) {
            // Setting gives NaN for a name that is not a setting, so unknown names are turned away
            // here along with NaN and infinite values.
            var had = Setting(name);
            if (float.IsNaN(had) || float.IsNaN(value) || float.IsInfinity(value)) return false;
            var own = _own ?? (_own = new NpcMindOwn());
            // Only the first value replaced is kept, so a reset goes back to what the field held
            // before any change, not to the change before last.
            if (!own.Kind.ContainsKey(name)) own.Kind[name] = had;
            Put(name, value);
            return true;
        }
        /// <summary>Put back one setting, or every one this mind was changed on.</summary>
        public void ResetSetting(string name) {
            if (_own == null) return;
            // A null or empty name, or "everything", puts back every setting that was changed.
            if (string.IsNullOrEmpty(name) || name == "everything") {
                foreach (var kv in _own.Kind) Put(kv.Key, kv.Value);
                _own.Kind.Clear();
            } else if (_own.Kind.TryGetValue(name, out var had)) {
                Put(name, had);
                _own.Kind.Remove(name);
            }
            // Tidy drops _own once it holds nothing, so a mind with no changes has a null _own and
            // SaveMind writes nothing for it.
            Tidy();
        }
        private void Put(string name, float value) {
            switch (name) {
                // The traits are clamped to 0..1. Reflected fields are written as given, and only
                // int fields are rounded.
                case "nerve": courage = Mathf.Clamp01(value); return;
                case "aggression": _aggression = Mathf.Clamp01(value); return;
                case "discipline": _discipline = Mathf.Clamp01(value); return;
                case "awareness": _awareness = Mathf.Clamp01(value); return;
                case "loyalty": _loyalty = Mathf.Clamp01(value); return;
                case "skill": skill = Mathf.Clamp01(value); return;
            }
            if (!_tuned.TryGetValue(name, out var f)) return;
            // Mathf.RoundToInt sends halves to the even number, so 2.5 becomes 2.
            if (f.FieldType == typeof(int)) f.SetValue(this, Mathf.RoundToInt(value));
            else f.SetValue(this, value);
        }
        /// <summary>Make one activity commoner or rarer, as the mind counts it, and remember it.
        /// Times first, then plus.</summary>
        public void WeighActivity(string activity, float times, float plus) {
            if (string.IsNullOrEmpty(activity) || float.IsNaN(times) || float.IsNaN(plus)) return;
            var own = _own ?? (_own = new NpcMindOwn());
            // Times 1 and plus 0 change nothing, so the entry is removed instead of being stored.
            // With times 2 and plus 1, a count of 4 becomes 4 × 2 + 1 = 9.
            if (Mathf.Approximately(times, 1f) && Mathf.Approximately(plus, 0f)) own.Weights.Remove(activity);
            else own.Weights[activity] = (times, plus);
            Tidy();
        }
        /// <summary>Stop an activity being done, or let it back on.</summary>
        public void SwitchActivity(string activity, bool on) {
            if (string.IsNullOrEmpty(activity)) return;
            var own = _own ?? (_own = new NpcMindOwn());
            if (on) own.Off.Remove(activity);
            else own.Off.Add(activity);
            Tidy();
        }
        /// <summary>Lend this one their own brain, or take theirs back.</summary>
        public void UseBrain(string file) {
            (_own ?? (_own = new NpcMindOwn())).Brain = string.IsNullOrEmpty(file) ? null : file;
            Tidy();
            _planMade = -1;
            _nextPlanLook = 0f;
            RefreshPlan();
        }
        /// <summary>Take the next thing to do now instead of waiting out the end of the one in hand.</summary>
        public void ThinkNow() { Decide(true); }
        /// <summary>What they are doing now, by name, or "" when it is ending.</summary>
        public string DoingName => _doing < 0 ? "" : NpcMinds.Name(this, _doing);
        private void Tidy() {
            if (_own != null && _own.Empty) _own = null;
        }

        private void SaveMind(JObject o) {
            if (_own == null) return;
            var m = new JObject();
            if (_own.Kind.Count > 0) {
                var set = new JObject();
                // This saves the current value, not the value it replaced. On load it goes back
                // through SetSetting, so the kept original then becomes whatever the field held at
                // load time.
                foreach (var name in _own.Kind.Keys) set[name] = Math.Round(Setting(name), 4);
                m["set"] = set;
            }
            if (_own.Weights.Count > 0) {
                var w = new JObject();
                foreach (var kv in _own.Weights) w[kv.Key] = new JArray(Math.Round(kv.Value.Scale, 4), Math.Round(kv.Value.Shift, 4));
                m["weights"] = w;
            }
            if (_own.Off.Count > 0) m["off"] = new JArray(_own.Off as IEnumerable<string>);
            if (_own.Brain != null) m["brain"] = _own.Brain;
            o["mind"] = m;
        }
        private void LoadMind(JToken data) {
            // With no "mind" object, or one of another type, the mind is left as it is.
            if (!(data?["mind"] is JObject m)) return;
            if (m["set"] is JObject set)
                foreach (var prop in set.Properties())
                    if (prop.Value.Type == JTokenType.Float || prop.Value.Type == JTokenType.Integer)
                        SetSetting(prop.Name, (float)prop.Value);
            if (m["weights"] is JObject ws)
                foreach (var prop in ws.Properties())
                    if (prop.Value is JArray pair && pair.Count == 2)
                        WeighActivity(prop.Name, (float)pair[0], (float)pair[1]);
            if (m["off"] is JArray off)
                foreach (var item in off)
                    if (item.Type == JTokenType.String) SwitchActivity((string)item, false);
            // The brain is set directly instead of through UseBrain, so no RefreshPlan happens
            // here. Only _planMade is marked.
            if (m["brain"] is JValue be && be.Type == JTokenType.String) {
                if (_own == null) _own = new NpcMindOwn();
                _own.Brain = (string)be;
                _planMade = -1;
            }
        }

        private bool Volleying => _missile != null;

        /// <summary>Draw a carried throwing weapon when the target is in range, and throw it once it
        /// is out. True on the frame it is thrown.</summary>
        private bool Volley() {
            // Any of these drops the reference to a drawn missile, so the next call starts again
            // from drawing.
            if (_inventory == null || Downed || IsStaggered || Target == null || !Target.IsAlive) { _missile = null; return false; }
            float d = DistanceToTarget;

            if (_missile != null) {
                // While the hands are busy, the draw is still under way.
                if (_inventory.HandsBusy) return false;
                // Something else ended up in hand, so this throw is given up.
                if (_inventory.CurrentWeaponHeld != _missile) { _missile = null; return false; }
                ProceduralWeapon w = _missile.Weapon;
                // The throw takes a wider range than the draw: up to 3 past missileRange.y, so a
                // target that backs off during the draw is still thrown at. It also needs at least
                // 1.2 of distance.
                if (w == null || w.IsAttacking || d < 1.2f || d > missileRange.y + 3f) return false;
                _missile = null;
                // Cooldown before the next draw, between 0.6 and TakeFrom seconds.
                _nextMissile = Time.time + Random.Range(0.6f, TakeFrom);
                SecondaryPressed = true;
                return true;
            }

            if (Time.time < _nextMissile || _inventory.HandsBusy || d < missileRange.x || d > missileRange.y ||
                (Weapon != null && Weapon.IsAttacking)) return false;
            int slot = MissileSlot();
            if (slot < 0) return false;
            _missile = (WeaponPickup)_inventory.InSlot(slot);
            // The frame that starts the draw is not a throw, so it returns false.
            _nextMissile = Time.time + 0.5f;
            _inventory.DrawSlot(slot, false);
            return false;
        }
        /// <summary>A carried throwing weapon that is not already out, or -1 when there is none.</summary>
        private int MissileSlot() {
            // Only slots 0 to 4 are searched, and the first throwing weapon not already out wins.
            for (int i = 0; i < 5; i++) {
                WeaponPickup p = _inventory.InSlot(i) as WeaponPickup;
                if (p != null && p.Weapon != null && p.Weapon.MadeToThrow && !_inventory.IsOut(p)) return i;
            }
            return -1;
        }

        // ---- standing on a path -------------------------------------------------------------

        /// <summary>Given where they meant to go, where may they actually go now? The direction
        /// is turned through the safe turns until one is walkable a step ahead; where none is,
        /// they stand still.</summary>
        private Vector2 OnGround(Vector2 move, float lookahead = 0f) {
            float speed = move.magnitude;
            // A move that is nearly zero is handed back unchanged.
            if (speed < 0.0001f) return move;

            // Somewhere they are not allowed: the levels say the way out.
            if (Levels.Keep(this, ref move)) return move;

            // Off the navmesh entirely: nothing to steer by.
            Vector2 from = transform.position;
            if (!NavPath.TrySampleLineEnd(from, out var s)) return move;

            Vector2 dir = move / speed;
            // The probe distance never drops below QuarterAbove.
            float ahead = Mathf.Max(QuarterAbove, lookahead > 0f ? lookahead : stepLookahead);
            foreach (float t in SafeTurns) {
                // Multiplying by _safeSide mirrors every turn, so the same SafeTurns list tries
                // the side that last worked first.
                Vector2 turned = (Vector2)(Quaternion.Euler(0f, 0f, t * _safeSide) * (Vector3)dir);
                var to = new Vector3(from.x + turned.x * ahead, from.y + turned.y * ahead, s.z);
                if (NavPath.IsWalkable(s, to)) {
                    // The first probe that worked says which side to turn to first next time.
                    if (t != 0f) _safeSide = Mathf.Sign(t * _safeSide);
                    // Only the direction is turned; the speed is kept.
                    return turned * speed;
                }
            }
            // Nowhere works: stand still.
            return Vector2.zero;
        }
        
        /// <summary>Everything near enough to matter: from the crowd grid when it is in use,
        /// otherwise everyone.</summary>
        private IReadOnlyList<Character> Around(Vector2 at, float reach) {
            // The same _around list is handed back on every call, so its contents belong to the
            // latest call.
            if (!Crowd.InUse) return All;
            Crowd.Near(at, reach, _around);
            return _around;
        }

        /// <summary>Walk in a direction the caller has already decided on, turning it if a wall is
        /// there. Writes nothing beyond MoveInput.</summary>
        private void Walk(Vector2 direction, float speed) {
            // GiveWay runs before OnGround, so the step aside from a rider is itself checked
            // against walls.
            MoveInput = OnGround(GiveWay(direction.normalized * speed));
        }

        /// <summary>True for a while after backing away found nowhere to go.</summary>
        private bool Pinned => Time.time < _pinnedUntil;

        /// <summary>Back off away from the target, turning round walls. False, and pinned for a
        /// moment, when there is nowhere to go.</summary>
        private bool BackAway(float speed) {
            Vector2 away = AwayFromTarget();
            Vector2 move = OnGround(GiveWay(away * speed));
            // A move that points back toward the target counts as nowhere to go, as does no move
            // at all.
            if (move.sqrMagnitude < 0.0001f || Vector2.Dot(move, away) < 0f) {
                MoveInput = Vector2.zero;
                _pinnedUntil = Time.time + 1.5f;
                return false;
            }
            MoveInput = move;
            return true;
        }

        /// <summary>Is there room to back away from the target now? Asked without changing the
        /// side the next turn is tried on.</summary>
        private bool RoomBehind() {
            if (Target == null) return true;
            // OnGround can flip _safeSide. It is restored so this probe leaves the next real turn
            // unchanged.
            float held = _safeSide;
            Vector2 away = AwayFromTarget();
            Vector2 move = OnGround(away, stepLookahead + 0.3f);
            _safeSide = held;
            // The way out must lie within 60° of straight away from the target (cos 60° = 0.5).
            return move.sqrMagnitude > 0.0001f &&
                   Vector2.Dot(move.normalized, away) > 0.5f;
        }

        /// <summary>Are their feet where I last looked? Checked every 0.8s; while clearly moving on
        /// foot in a fight or a fright the clock only restarts.</summary>
        private void WatchFeet() {
            Vector2 here = transform.position;
            // 0.09 is 0.3 squared. While clearly moving in a fight or a fright, the baseline is
            // only reset, so being stuck is never reported then.
            if (MoveInput.sqrMagnitude > 0.09f && Riding == null &&
                !OnSpot && (Fighting || Frightened)) {
                _feetFrom = here;
                _feetLook = Time.time + 0.8f;
                return;
            }
            if (Time.time < _feetLook) return;
            // 0.0225 is 0.15 squared: less than 0.15 moved in 0.8 s counts as nowhere.
            bool nowhere = (here - _feetFrom).sqrMagnitude < 0.0225f;
            _feetFrom = here;
            _feetLook = Time.time + 0.8f;
            if (nowhere) GotNowhere();
        }

        /// <summary>They went nowhere: drop the steering and let the state in hand try something
        /// else.</summary>
        private void GotNowhere() {
            _steering.Clear();
            _stepOutUntil = 0f;
            switch (Current) {
                case State.Retreat:
                case State.BackOff:
                    _pinnedUntil = Time.time + 1.5f;
                    break;
                // Circling with nowhere left forward: stop circling.
                case State.Circle: if (!Ranged) _timer = 0f; break;
                case State.Chase:
                    if (Ranged) _firingUntil = 0f;
                    else if (Target != null && DistanceToTarget < AttackDistance + 1.5f) _committed = true;
                    break;
                case State.Flee: PickFleeSpot(); break;
                case State.Regroup: _timer = 0f; break;
            }
        }

        /// <summary>Give way to a rider bearing down on us, without stopping: keep to a free lane of
        /// the road if there is one, otherwise step aside off the rider's line.</summary>
        private Vector2 GiveWay(Vector2 move) {
            // Riders are looked for at most every 0.25 s. Between looks the last answer is reused.
            if (Time.time >= _nextWayLook) {
                _nextWayLook = Time.time + 0.25f;
                _bearingDown = BearingDown();
            }

            // The rider kept from the last look may have dismounted since.
            if (_bearingDown == null || _bearingDown.Riding == null || _bearingDown.Riding.Horse == null) return move;
            Vector2 here = transform.position;
            Vector2 their = _bearingDown.Riding.Horse.Velocity;
            // Standing still, the rider's line stands in for their own.
            Vector2 line = move.sqrMagnitude > 0.0001f ? move : -their;

            Vector2 away;
            // A free lane closer than 0.2 (0.04 squared) is not worth moving to.
            if (Road.Lane(here, line, 1f, out var free) && (free - here).sqrMagnitude > 0.04f) {
                away = (free - here).normalized;
            } else {
                // Perpendicular to the rider's velocity, taken on the side we already stand on.
                Vector2 kept = new Vector2(-their.y, their.x);
                Vector2 kn = kept.normalized;
                Vector2 a = here - (Vector2)_bearingDown.transform.position;
                away = Vector2.Dot(kn, a) >= 0f ? kn : -kn;
            }
            // Keeps 0.3 of the intended direction. Speed is at least walkSpeed, so giving way
            // never means stopping, even from a standstill.
            return (move.normalized * 0.3f + away).normalized * Mathf.Max(move.magnitude, walkSpeed);
        }

        /// <summary>Another rider close and coming toward us, or null.</summary>
        private Character BearingDown() {
            // 7.5 gathers a little beyond the 7 tested below.
            var around = Around(transform.position, 7.5f);
            Vector2 here = transform.position;

            foreach (Character c in around) {
                if (c == null || c == this) continue;
                if (c.Riding == null || c.Riding.Horse == null) continue;

                Vector2 their = c.Riding.Horse.Velocity;
                float speed = their.magnitude;
                // Walking, or nearly: there is no room being taken.
                if (speed < 2.5f) continue;
                Vector2 toUs = here - (Vector2)c.transform.position;
                float dist = toUs.magnitude;
                if (dist > 7f || dist < 0.01f) continue;

                // Coming toward us, not merely passing or overtaking.
                if (Vector2.Dot(their / speed, toUs / dist) < 0.75f) continue;

                // The cross product divided by speed is our distance from the rider's line of
                // travel. The first rider that will pass within TakeFrom is returned, not the
                // nearest.
                float detour = Mathf.Abs(their.x * toUs.y - their.y * toUs.x) / speed;
                if (detour < TakeFrom) return c;
            }
            return null;
        }
    }
}
