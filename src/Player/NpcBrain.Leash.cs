using Law;
using UnityEngine;
using static Core.Enums;

namespace Player
{
    // Speaking, the leash that keeps a brain on its own ground, and the calls it passes on.
    public partial class NpcBrain
    {
        /// <summary>Says a bark for the situation. Interrupting, it speaks even while it should be quiet.</summary>
        bool Speak(string situation, bool interrupt = false) => BarkCaller.Remark(this, situation, interrupt);

        /// <summary>
        /// Says the situation once the line just spoken is over (MindLaw speaks it when due), or at
        /// once when nothing was said.
        /// </summary>
        void SayAfter(bool said, string situation)
        {
            if (!said)
            {
                Speak(situation, true);
                return;
            }
            _sayNext = situation;
            _sayNextAt = Time.time + 2.5f;
        }

        /// <summary>Struck within leashPressed seconds: it fights back past its ground.</summary>
        bool Pressed => Time.time - _blowAt < leashPressed;

        /// <summary>The post its town is held from, the one whose reach covers its home; looked up every 5 s.</summary>
        HomePost Post
        {
            get
            {
                if (Time.time < _nextPostLook) return _post;
                _nextPostLook = Time.time + 5f;
                _post = null;
                float best = float.MaxValue;
                foreach (HomePost post in FindObjectsByType<HomePost>(FindObjectsSortMode.None))
                {
                    float d = Vector2.Distance(post.At, _home);
                    if (d <= post.Range && d < best) { best = d; _post = post; }
                }
                return _post;
            }
        }

        /// <summary>Where its ground is reckoned from: a guard keeping the law from its post, anybody else from home.</summary>
        public Vector2 LeashHome => IsLawman && Post != null ? Post.At : _home;

        /// <summary>How far from LeashHome it goes after anybody.</summary>
        float LeashReach
        {
            get
            {
                if (IsLawman)
                {
                    // Its whole village and the margin past it, when that reaches further than the post's ground.
                    float village = Post != null ? Post.Range + leashVillageMargin : 0f;
                    return Mathf.Max(leashGuard, village);
                }
                return faction switch
                {
                    Faction.Soldier => leashSoldier,
                    Faction.Bandit => leashBandit,
                    _ => leashCivilian,
                };
            }
        }

        /// <summary>
        /// It lets be someone the law has in hand (its own suspect below the attack rung, or one who
        /// has yielded), and whoever it gave up on while they keep off its ground.
        /// </summary>
        bool LetsBe(Character who)
        {
            if (who == null) return false;
            float now = Time.time;
            if (who == _backFrom && now < _letBeUntil
                && Vector2.Distance(who.transform.position, LeashHome) > LeashReach) return true;
            if (!Justice.IsSubject(who)) return false;
            if (who == _suspect) return _case.Rung < Rung.Attack;
            var record = Justice.Find(who);
            return record != null && record.Yielded(now, Justice.Tuning);
        }

        /// <summary>
        /// Every half second in a fight: a foe led it past its ground, and it was not pressed, so it
        /// gives him up and goes back.
        /// </summary>
        void MindLeash()
        {
            float now = Time.time;
            if (now < _nextLeashLook || _goingBack) return;
            _nextLeashLook = now + 0.5f;
            if (Target == null || !Fighting || Pressed || Band != null) return;
            Vector2 home = LeashHome;
            if (Vector2.Distance(transform.position, home) <= LeashReach) return;

            _backFrom = Target;
            _letBeUntil = now + leashLetBe;
            Target = null;
            _memory.Forget();
            _goingBack = true;
            _backTo = home;
            _nextLookBack = now + Random.Range(2f, 4f);
            Current = State.Patrol;
        }

        /// <summary>Walks back to its ground, looking over its shoulder now and then at whom it left.</summary>
        void TickGoingBack()
        {
            float now = Time.time;
            if (Away(_backTo) <= arriveDistance)
            {
                _goingBack = false;
                Pause();
                return;
            }
            if (now >= _nextLookBack && _backFrom != null)
            {
                _nextLookBack = now + Random.Range(3f, 6f);
                _lookBackUntil = now + 0.8f;
            }
            MoveAlong(_backTo, walkSpeed);
            if (now < _lookBackUntil && _backFrom != null)
            {
                Vector2 back = (Vector2)_backFrom.transform.position - (Vector2)transform.position;
                if (back.sqrMagnitude > 0.0001f) LookToward(back.normalized);
            }
            else ClearFacingOverride();
        }

        /// <summary>
        /// A call about somebody under the law that it has no fight with: a lawman answers it, for
        /// what he is known for; anybody else goes to look, if not busy.
        /// </summary>
        void CalledAbout(Notice notice)
        {
            if (IsLawman && notice.about.IsAlive)
            {
                Offence charge = Justice.KnownFor(notice.about);
                if (charge != Offence.None)
                {
                    AnswerCall(notice.about, charge, notice.at);
                    return;
                }
            }
            if (Fighting || Frightened || Current == State.SeekWeapon || Current == State.Care || OnErrand) return;
            EnterInvestigate(notice.at, true);
        }

        /// <summary>
        /// A shot that went past, from somebody under the law it has no fight with: it is put on
        /// edge, looks his way and says so; the law books the shot.
        /// </summary>
        void ShotPast(Vector2 passedAt, Character shooter)
        {
            _edgyUntil = Mathf.Max(_edgyUntil, Time.time + edgyFor);
            Vector2 toward = (Vector2)shooter.transform.position - (Vector2)transform.position;
            if (toward.sqrMagnitude > 0.0001f) LookToward(toward.normalized);
            BarkCaller.Remark(this, BarkCaller.ShotAt(this, shooter), true);
            Justice.ShotPast(shooter, null);
        }

        /// <summary>
        /// The facts the law weighs a blow by: whether it is judged at all (a striker under the law
        /// on somebody it protects from him), who was at whom, how heavy it was, and the accidents he
        /// already has standing. The aim is the one the blow was meant for, when the caller knows it.
        /// </summary>
        static BlowFacts Facts(Character victim, Character attacker, bool landed, float damage, Character aimedAt)
        {
            var brain = victim as NpcBrain;
            Character aim = aimedAt != null ? aimedAt : attacker.AimTarget != null ? attacker.AimTarget : attacker.FaceLock;
            Character theirs = brain != null && brain.IsFighting ? brain.Target : null;
            float most = victim.Health != null ? victim.Health.MaxHealth : 0f;
            return new BlowFacts
            {
                Judged = Justice.IsSubject(attacker) && Justice.Protects(victim, attacker),
                AtWar = Core.Factions.AtWar(victim, attacker),
                VictimEnforcing = brain != null && brain.Enforcing(attacker),
                VictimStarted = Justice.StartedBy(victim, attacker),
                AlreadyFighting = theirs == attacker,
                // Both were at the same foe: the victim's, whom the striker was at or who was at him.
                SharedEnemy = theirs != null && theirs != attacker
                    && (attacker.AimTarget == theirs || theirs is NpcBrain foe && foe.Target == attacker),
                DamageShare = most > 0f ? damage / most : 0f,
                Aimed = aim == victim,
                Landed = landed,
                Accidents = Justice.AccidentsOf(attacker),
            };
        }

        /// <summary>
        /// A blow struck, landed or met: the law weighs one by a man under it and books what it
        /// makes of it - an accident, a warning, or an assault reported to any who saw it.
        /// </summary>
        public static void Struck(Character victim, Character attacker, bool landed, float damage, Character aimedAt = null)
        {
            if (Net.Authority.IsClient || victim == null || attacker == null || victim == attacker) return;
            // The facts are read before the blow goes on the ledger, so it does not count as who started it.
            var facts = Facts(victim, attacker, landed, damage, aimedAt);
            Justice.NoteBlow(attacker, victim);
            switch (Blows.Judge(in facts, Justice.Tuning))
            {
                case BlowVerdict.Accident:
                    Justice.Accident(attacker);
                    break;
                case BlowVerdict.Warning:
                    Justice.Warned(attacker);
                    break;
                case BlowVerdict.Assault:
                    // The first blow of a fight is the assault; the rest are noted on the record.
                    if (Justice.AssaultOnce(attacker, victim))
                        Justice.Report(Offence.Assault, attacker, victim, victim.transform.position);
                    else
                        Justice.StruckAgain(attacker);
                    break;
            }
        }

        /// <summary>The suspect of its case died: the case is closed.</summary>
        void CaseDies(Damagable dead)
        {
            if (dead == null || _suspect == null || dead.Owner != _suspect) return;
            Close();
        }

        /// <summary>
        /// Greets a player it knows by the name it knows him by. False when it does not know him
        /// or the line could not be said, and the plain greeting is left to BarkCaller.
        /// </summary>
        public bool GreetKnown(Character player)
        {
            if (!Life.Acquaintance.On || player == null) return false;
            string name = Life.Acquaintance.NameFor(this, player);
            return !string.IsNullOrEmpty(name) && BarkCaller.RemarkNamed(this, "greet_known", name, player);
        }

        /// <summary>Who this person is to the village's memory: his name and his home, made once.</summary>
        public string LifeKey
        {
            get
            {
                if (_lifeKeyMade) return _lifeKey;
                _lifeKeyMade = true;
                // The key it was spawned under, or else its name and home.
                _lifeKey = Net.Npcs.NpcNet.KeyOf(this) ?? $"{name}@{Mathf.RoundToInt(_home.x)},{Mathf.RoundToInt(_home.y)}";
                return _lifeKey;
            }
        }

        /// <summary>
        /// The day about it, looked at once a second while nothing else holds it: fires near by, and
        /// at night a lawman in his village calls each hour once for the whole village.
        /// </summary>
        void MindLife()
        {
            if (Fighting || Frightened || Downed || Asleep || Current == State.Confront) return;
            MindFires();
            float now = Time.time;
            if (now < _nextLifeLook) return;
            _nextLifeLook = now + 1f;

            var clock = World.WorldClock.Instance;
            if (!IsLawman || clock == null || clock.Night01 <= 0.5f) return;
            int village = Village;
            if (village < 0 || !Reputation.InVillage(village, transform.position)) return;
            int hour = Mathf.FloorToInt(clock.Hours);
            if (HourCalled.TryGetValue(village, out int called) && called == hour) return;
            HourCalled[village] = hour;
            BarkCaller.Remark(this, "watch_hour");
        }

        /// <summary>
        /// A body found: whoever last struck it is reported for murder, and the nearest guard is
        /// called, the call said after the cry.
        /// </summary>
        void TellTheWatch(Character body, Vector2 at)
        {
            Character killer = body != null && body.Health != null ? body.Health.LastAttacker : null;
            if (killer == null || killer == this || !Justice.IsSubject(killer)) return;
            Justice.Report(Offence.Murder, killer, body, at, 0, this);
            if (Justice.CallGuard(killer, Offence.Murder, at, this) != null) SayAfter(true, "call_guard");
        }
    }
}
