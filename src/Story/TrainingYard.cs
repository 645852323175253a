using System;
using System.Collections;
using System.Collections.Generic;
using Core;
using Dialogue;
using Player;
using UI.Pixel;
using UnityEngine;
using UnityEngine.Splines;

namespace Story
{
    /// <summary>
    /// A training yard that teaches fighting. The trainer stands inside the yard's outline; once the yard is open
    /// and the player steps in holding one of the rack's weapons, he walks them through locking on, blocking,
    /// striking his openings, parrying and getting their breath back, then fights a short bout with them. The
    /// lesson's quest stages are its steps; the bout's result goes to a story flag.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    public class TrainingYard : MonoBehaviour
    {
        /// <summary>One of the training weapons the trainer carries: the name the dialogue uses, and the pickup.</summary>
        [Serializable]
        public class Choice
        {
            [Tooltip("What the dialogue calls it in $lesson_weapon: spear, sword, mace.")]
            public string id;

            [Tooltip("One of the training weapons the trainer carries (under his WeaponHolder) - handed over by <<lesson open <id>>>.")]
            public WeaponPickup pickup;
        }

        [Tooltip("The training weapons to choose from, as the dialogue names them.")]
        public List<Choice> rack = new List<Choice>();

        [Tooltip("Who teaches. He stands in the yard and waits for the player.")]
        public NpcBrain trainer;

        [Tooltip("What the trainer says: a node per step (lesson_lock, lesson_guard...), each read as $lesson_weapon has it.")]
        public DialogueScript lines;

        [Tooltip("The lesson's quest: its stages are the steps, their objectives the notes at the top of the screen.")]
        public Quest quest;

        [Tooltip("A story flag set when the bout is over: 1 the player won it, 0 not (h01_fight_result).")]
        public string resultFlag = "h01_fight_result";

        [Tooltip("Open from the start, without <<lesson open>> in a conversation first.")]
        public bool openFromStart;

        [Header("Pace")]
        [Tooltip("How much slower than his real blows his first ones in the drill are drawn back.")]
        [Min(1f)] public float slowest = 2.6f;

        [Tooltip("How much slower his last ones are, once the player has it.")]
        [Min(1f)] public float quickest = 1.15f;

        [Tooltip("How well he fights in the bout at the end (0-1).")]
        [Range(0f, 1f)] public float boutSkill = 0.35f;

        [Tooltip("Clean hits that end the bout, by either of them.")]
        [Min(1)] public int boutTouches = 3;

        // ---------------------------------------------------------------

        const string SlowWho = "lesson";

        /// <summary>The quest stage names in order: stage n is "s" + n.</summary>
        static readonly string[] Stages = { "come", "lock", "guard", "openings", "parry", "breath", "bout" };

        /// <summary>The quest objective each progress note counts towards.</summary>
        static readonly Dictionary<string, string> Notes = new Dictionary<string, string>
        {
            ["come"] = "s1_o1",
            ["lock"] = "s2_o1",
            ["block"] = "s3_o1",
            ["hit"] = "s4_o1",
            ["parry"] = "s5_o1",
            ["breath"] = "s6_o1",
            ["bout"] = "s7_o1",
        };

        /// <summary>Every enabled training yard.</summary>
        public static readonly List<TrainingYard> All = new List<TrainingYard>();

        Coroutine _run;
        PlayerMovement _player;
        Choice _choice;
        string _stage;
        Popups.HeldHint _hint;
        bool _slowed;
        float _nextBark;
        int _blocks;
        int _ripostes;
        int _hits;
        int _theirHits;
        float _lastHit;
        float _lastTheirHit;
        float _riposteUntil;
        bool _winded;

        /// <summary>
        /// -1 means no skill is saved. Bout sets it and Stop restores from it.
        /// </summary>
        float _oldSkill = -1f;
        /// <summary>
        /// These start at negative infinity so the time checks against them fail until the first
        /// press or break.
        /// </summary>
        float _guardPressedAt = Mathf.NegativeInfinity;
        float _brokenAt = Mathf.NegativeInfinity;
        readonly Dictionary<string, int> _mistakes = new Dictionary<string, int>();

        Rect _bounds;
        SplineContainer _spline;
        readonly List<Vector2> _outline = new List<Vector2>();
        bool _stale = true;

        void Begin(PlayerMovement player, Choice choice)
        {
            _player = player;
            _choice = choice;
            // Counters start at zero for each lesson. The lesson_skip and lesson_again answers are
            // cleared so the dialogue decides them afresh.
            _blocks = _ripostes = _hits = _theirHits = 0;
            DialogueManager.Memory.Set("lesson_weapon", DialogueValue.Of(choice.id));
            DialogueManager.Memory.Set("lesson_skip", DialogueValue.Of(false));
            DialogueManager.Memory.Set("lesson_again", DialogueValue.Of(false));
            Spar.Begin(player, trainer);
            Progress("come");
            player.Blocked += OnBlocked;
            trainer.Blocked += OnGuarded;
            // Every subscription made here is removed in Stop.
            Damagable.AnyDamaged += OnDamaged;
            if (player.Stamina != null) player.Stamina.GuardBroken += OnGuardBroken;
            _run = StartCoroutine(Lesson());
        }

        /// <summary>Turn it off: the lesson's event hooks removed, his drill and skill restored, the hint gone and the
        /// time-scale restored. Safe to call anytime.</summary>
        public void Stop()
        {
            if (_run != null) StopCoroutine(_run);
            _run = null;
            if (_player != null)
            {
                _player.Blocked -= OnBlocked;
                if (_player.Stamina != null) _player.Stamina.GuardBroken -= OnGuardBroken;
            }

            if (trainer != null)
            {
                trainer.Blocked -= OnGuarded;
                trainer.Drill = null;
                // _oldSkill is 0 or above only while the bout has his skill swapped, so a bout
                // that is cut short still gets his skill back.
                if (_oldSkill >= 0f) trainer.skill = _oldSkill;
            }

            _oldSkill = -1f;
            // The damage hook is static, so it is removed here even when _player is gone.
            // OnDisable calls Stop for the same reason.
            Damagable.AnyDamaged -= OnDamaged;
            Spar.End(_player, trainer);
            // Passing null closes the current hint.
            ShowHint(null, null, null);
            Slow(false);
            _stage = null;
        }

        /// <summary>The lesson from his greeting to his verdict.</summary>
        IEnumerator Lesson()
        {
            yield return Say("lesson_begin");
            // The dialogue may let the player skip the drills and go straight to the bout.
            bool skipped = Remembered("lesson_skip");
            if (!skipped) yield return Basics();
            bool won = false;
            yield return Bout(w => won = w);
            // Only a bout lost after skipping offers the drills again. A second loss is final.
            if (skipped && !won)
            {
                // Lost after skipping: the player may ask for the drills and a second bout.
                yield return Say("lesson_skip_lost");
                if (Remembered("lesson_again"))
                {
                    yield return Basics();
                    yield return Bout(w => won = w);
                }
            }

            // The result flag, like the bout's memory values, is set before his closing line
            // plays.
            if (!string.IsNullOrEmpty(resultFlag)) StoryFlags.Set(resultFlag, won ? 1 : 0);
            trainer.Drill = new NpcBrain.DrillOrders { Partner = _player };
            yield return Say("lesson_end");
            if (quest != null) QuestLog.Complete(quest);
            DialogueManager.Memory.Set("lesson_done", DialogueValue.Of(true));
            TakeBack();
            Stop();
            Open = false;
        }

        /// <summary>The drills in turn: lock on, block his blows, strike his openings, parry, and get the breath
        /// back once winded.</summary>
        IEnumerator Basics()
        {
            yield return Step("lock", "lesson_lock", "Press", "to keep your eyes on him",
                () => new[] { Controls.Cap(Control.CombatMode) },
                () => _player.InCombatMode && _player.ManualLock == trainer,
                Hold(null), "lock");

            // Blocking: four blows met at guard, drawn back slower at first and quicker as the player gets them;
            // his first blows come from one lane, and time slows to help during the first few.
            _blocks = 0;
            int from = trainer.DrillBlows;
            yield return Step("guard", "lesson_guard", "Move", "to where his blow comes from", Aim,
                () =>
                {
                    // The first blow comes from lane 0 until one is blocked; after that his lane
                    // is left free. Pace goes from slowest to quickest over four blocks: with the
                    // defaults, 0 blocks draws his blows back 2.6 times slower and 2 blocks 1.875
                    // times.
                    Drill(true, _blocks == 0 ? 0 : (int?)null, null, Pace(_blocks / 4f));
                    // Slow motion helps only during the first two blocks and the first five blows
                    // of this step, whichever ends first.
                    SlowForGuard(_blocks < 2 && trainer.DrillBlows - from < 5);
                    return _blocks >= 4;
                }, null);
            Slow(false);

            // The openings: find where his guard is not, and hit there.
            _hits = 0;
            yield return Step("openings", "lesson_openings", "Aim", "where his guard is not",
                () => new[] { AimCap(), Controls.Cap(Control.Attack) },
                () => _hits >= 3, Hold(0));

            // Parrying: meet his blow just as it lands, then strike back in time.
            _ripostes = 0;
            _riposteUntil = 0f;
            from = trainer.DrillBlows;
            yield return Step("parry", "lesson_parry", "Press", "just as his blow comes",
                () => new[] { Controls.Cap(Control.Guard) },
                () =>
                {
                    int shown = trainer.DrillBlows - from;
                    // With the defaults his blows start at 2.455 (learnt 0.1) and speed up to 2.02
                    // after one riposte.
                    Drill(true, null, null, Pace(0.1f + _ripostes * 0.3f));
                    // Slow motion is used only before the first riposte, for his first three
                    // blows.
                    SlowForParry(_ripostes == 0 && shown < 3);
                    WatchParryPress();
                    if (_riposteUntil > 0f && Time.time > _riposteUntil)
                    {
                        _riposteUntil = 0f;
                        Bark("lesson_riposte_slow");
                    }

                    // The step ends after two ripostes or ten blows shown. Fewer than two ripostes
                    // gets the lesson_parry_enough line below.
                    return _ripostes >= 2 || shown >= 10;
                }, null);
            Slow(false);
            DialogueManager.Memory.Set("lesson_parried", DialogueValue.Of(_ripostes));
            if (_ripostes < 2) yield return Say("lesson_parry_enough");

            // Winded: each blow caught costs breath; once low, step away and draw it back.
            _winded = false;
            // After 40 seconds without getting winded the step ends anyway and the recovery part
            // is skipped. The breath objective still counts below.
            float since = Time.time;
            yield return Step("breath", "lesson_breath", "Every blow you catch costs breath", "",
                null, () =>
                {
                    Drill(true, null, null, quickest);
                    // This is set after Drill, which would otherwise put the pause back at 0.8 for
                    // the quickest pace.
                    trainer.Drill.Pause = 0.35f;
                    // A broken guard also sets _winded (OnGuardBroken), so either one ends the
                    // drill. Each block here costs 18 stamina (OnBlocked).
                    _winded |= _player.Stamina != null && _player.Stamina.Fraction < 0.2f;
                    return _winded || Time.time - since > 40f;   // going easy on a player who won't flinch
                }, null);
            if (_winded)
            {
                // A fresh order with only Partner and Distance replaces the striking drill while
                // the player recovers to 90 percent stamina.
                trainer.Drill = new NpcBrain.DrillOrders { Partner = _player, Distance = 4f };
                Bark("lesson_winded");
                ShowHint("Step back and get your breath", "", null);
                while (_player.Stamina != null && _player.Stamina.Fraction < 0.9f) yield return Frame();
                ShowHint(null, null, null);
            }

            Progress("breath");
            Drill(false, null, null, 0f);
            yield return Wait(0.8f);
        }

        /// <summary>The bout at boutSkill, until either of them lands boutTouches clean hits; its outcome and the
        /// most frequent mistake go to the dialogue memory, and won is handed back.</summary>
        IEnumerator Bout(Action<bool> result)
        {
            yield return Say("lesson_bout");
            SetStage("bout");
            // Both start and end the bout at full health.
            Heal();
            _hits = _theirHits = 0;
            _mistakes.Clear();
            trainer.Drill = null;
            // His skill is saved in _oldSkill so Stop can restore it if the bout is cut short.
            _oldSkill = trainer.skill;
            trainer.skill = boutSkill;
            trainer.Attack(_player);
            while (_hits < boutTouches && _theirHits < boutTouches) yield return Frame();
            trainer.Calm();
            trainer.skill = _oldSkill;
            _oldSkill = -1f;
            Progress("bout");
            Heal();
            // The player wins only by reaching boutTouches. The loop above also ends when he
            // reaches it.
            bool won = _hits >= boutTouches;
            DialogueManager.Memory.Set("lesson_bout", DialogueValue.Of(won ? "won" : "lost"));
            DialogueManager.Memory.Set("lesson_tip", DialogueValue.Of(Tip()));
            trainer.Drill = new NpcBrain.DrillOrders { Partner = _player };
            result(won);
        }

        /// <summary>The mistake the player made most often in the bout, or "none".</summary>
        string Tip()
        {
            string tip = "none";
            int most = 0;
            // Only a strictly larger count replaces the tip, so on a tie the first kind enumerated
            // stays. No mistakes gives "none".
            foreach (var mistake in _mistakes)
                if (mistake.Value > most) { most = mistake.Value; tip = mistake.Key; }
            return tip;
        }

        /// <summary>Counts one mistake of the given kind.</summary>
        void Mistake(string kind)
        {
            _mistakes[kind] = _mistakes.TryGetValue(kind, out int count) ? count + 1 : 1;
        }

        /// <summary>True when the dialogue memory holds true for the name.</summary>
        static bool Remembered(string name) => DialogueManager.Memory.Get(name).AsBool;

        /// <summary>One step: the quest stage, his line, his orders, the hint with its keys, and then a wait until
        /// the step is done; the objective, if any, is counted.</summary>
        IEnumerator Step(string stage, string talk, string before, string after, Func<string[]> keys,
            Func<bool> done, NpcBrain.DrillOrders orders, string objective = null)
        {
            // Orders are set before his line so he stands ready while it plays. They are set again
            // after it, replacing anything that changed them during the conversation.
            if (orders != null) trainer.Drill = orders;
            else Drill(false, null, null, 0f);
            SetStage(stage);
            yield return Say(talk);
            if (orders != null) trainer.Drill = orders;
            ShowHint(before, after, keys);
            while (!done()) yield return Frame();
            ShowHint(null, null, null);
            if (objective != null) Progress(objective);
            // Strikes stop between steps, with a 0.8 second gap before the next one.
            Drill(false, null, null, 0f);
            yield return Wait(0.8f);
        }

        /// <summary>One frame together: keeps both of them standing, and waits while the player is outside the
        /// yard or in a conversation.</summary>
        IEnumerator Frame()
        {
            // As a do-while, at least one frame always passes. The step then stays paused while
            // the player is outside the yard or a conversation runs. Both characters are kept
            // above about a third of their health every frame.
            do
            {
                KeepUp(_player);
                KeepUp(trainer);
                yield return null;
            } while (_player != null && (!Inside(_player.transform.position) || DialogueManager.InConversation));
        }

        IEnumerator Wait(float seconds)
        {
            // This counts scaled time, so the wait stretches while time is slowed.
            for (float t = 0f; t < seconds; t += Time.deltaTime) yield return null;
        }

        /// <summary>Plays a node of the lines as a conversation, once no other is running, and waits for its end.</summary>
        IEnumerator Say(string node)
        {
            // A missing node is skipped without waiting, so the lesson goes on silently.
            if (lines == null || !lines.HasNode(node)) yield break;
            while (DialogueManager.InConversation) yield return null;
            // The hint and slow motion are cleared before he talks.
            ShowHint(null, null, null);
            Slow(false);
            Conversation talk = DialogueManager.Play(lines, node, false, null, (Vector2)trainer.transform.position);
            while (talk != null && !talk.IsOver) yield return null;
        }

        /// <summary>A short remark of his, at most one every 2.5 seconds and never over a conversation.</summary>
        void Bark(string node)
        {
            // A remark is dropped, not queued, when it comes too soon or during a conversation.
            // The cooldown starts only when a remark actually plays.
            if (lines == null || Time.time < _nextBark || DialogueManager.InConversation || !lines.HasNode(node)) return;
            _nextBark = Time.time + 2.5f;
            DialogueManager.Play(lines, node, true, null, (Vector2)trainer.transform.position);
        }

        NpcBrain.DrillOrders Hold(int? guard) => new NpcBrain.DrillOrders { Partner = _player, Guard = guard };

        /// <summary>Sets his drill orders; a windupScale above 0 draws his blows back by that much, with a longer
        /// pause between them the slower they are.</summary>
        void Drill(bool strikes, int? lane, int? guard, float windupScale, bool feints = false)
        {
            NpcBrain.DrillOrders orders = trainer.Drill;
            if (orders == null) trainer.Drill = orders = new NpcBrain.DrillOrders { Partner = _player };
            orders.Strikes = strikes;
            orders.Lane = lane;
            orders.Guard = guard;
            orders.Feints = feints;
            if (windupScale > 0f && trainer.DrillWeapon is MeleeWeapon weapon)
            {
                orders.Windup = weapon.FreshWindup * windupScale;
                // Pause maps the scale onto 0.8-2 seconds: quickest gives 0.8, slowest gives 2,
                // and 1.875 with the defaults gives 1.4. A scale of 0 leaves Windup and Pause as
                // they were.
                orders.Pause = Mathf.Lerp(0.8f, 2f, Mathf.InverseLerp(quickest, slowest, windupScale));
            }
        }

        /// <summary>His windup scale for how much the player has learnt (0-1).</summary>
        float Pace(float learnt) => Mathf.Lerp(slowest, quickest, Mathf.Clamp01(learnt));

        void SetStage(string stage)
        {
            _stage = stage;
            if (quest == null) return;
            // Stage name to quest stage: "guard" is third in Stages, so it becomes "s3". The stage
            // is set only when the quest is not already on it.
            int index = quest.StageIndex("s" + (Array.IndexOf(Stages, stage) + 1));
            if (index >= 0 && QuestLog.StageOf(quest) != index) QuestLog.SetStage(quest, index);
        }

        void Progress(string objective)
        {
            // Notes is keyed by the progress names ("block", "hit"), not the stage names. An
            // unknown name counts nothing.
            if (quest != null && Notes.TryGetValue(objective, out string note)) QuestLog.AddProgress(quest, note, 1);
        }

        void ShowHint(string before, string after, Func<string[]> keys)
        {
            // Any hint already shown is closed first. A null before only clears.
            _hint?.Done();
            _hint = null;
            // Null keys become an empty list, so the popup always gets a key function.
            if (before != null) _hint = Popups.Hint(before, keys ?? Array.Empty<string>, after ?? "");
        }

        static string AimCap()
        {
            if (!MenuInput.Pad) return ButtonCap.Mouse(ButtonCap.MouseButton.Left, ButtonCap.Mark.Move);
            return Pad.Cap(PadButton.RightStick, ButtonCap.Mark.Move);
        }

        static string[] Aim() => new[] { AimCap() };

        void OnBlocked(bool parried)
        {
            switch (_stage)
            {
                case "guard":
                    // Partial blocks do not count towards the four. He calls out the side his blow
                    // came from instead.
                    if (_player.LastBlockWasPartial)
                    {
                        SideBark(HisLane());
                        return;
                    }

                    _blocks++;
                    Progress("block");
                    return;
                case "parry":
                    if (parried)
                    {
                        // A parry opens the riposte window and drops slow motion, so the strike
                        // back happens at normal speed.
                        _riposteUntil = Time.time + 1.6f;
                        Slow(false);
                        return;
                    }

                    // This was a plain block rather than a parry. If the guard was pressed less
                    // than 0.8 seconds before, the press was too early; otherwise he asks for the
                    // press.
                    Bark(Time.time - _guardPressedAt < 0.8f ? "lesson_parry_early" : "lesson_parry_press");
                    return;
                case "breath":
                    if (_player.Stamina != null) _player.Stamina.Spend(18f);
                    return;
            }
        }

        void WatchParryPress()
        {
            if (!Controls.Down(Control.Guard)) return;
            _guardPressedAt = Time.time;
            // A block within the last 0.35 seconds that was not a parry counts as pressed too
            // late.
            if (Time.time - _player.LastBlockTime < 0.35f && !_player.LastBlockWasParry) Bark("lesson_parry_late");
        }

        void OnGuarded(bool parried)
        {
            if (_stage == "openings") Bark("lesson_guarded");
            else if (_stage == "bout") Mistake("guarded");
        }

        void OnGuardBroken()
        {
            _brokenAt = Time.time;
            if (_stage == "breath") _winded = true;
            else if (_stage == "bout") Mistake("breath");
        }

        void OnDamaged(Damagable hurt, Character by, float amount)
        {
            if (hurt == null || _player == null) return;
            if (hurt.Owner == trainer && by == _player)
            {
                // Hits closer together than 0.4 seconds count once, so several damage events from
                // one blow are not counted as several touches.
                if (Time.time - _lastHit < 0.4f) return;
                _lastHit = Time.time;
                _hits++;
                MeleeWeapon weapon = Melee;
                switch (_stage)
                {
                    case "openings":
                        Progress("hit");
                        // He covers where he was just hit, so the player has to find the next opening.
                        if (trainer.Drill != null && weapon != null) trainer.Drill.Guard = weapon.StrikeLane;
                        break;
                    case "parry":
                        // A hit counts as a riposte only inside the 1.6 second window that a parry
                        // opened. The first such hit uses the window up.
                        if (_riposteUntil > 0f && Time.time <= _riposteUntil)
                        {
                            _riposteUntil = 0f;
                            _ripostes++;
                            Progress("parry");
                        }

                        break;
                }

                return;
            }

            if (hurt.Owner == _player && by == trainer)
            {
                // The same 0.4 second grouping applies to his hits on the player.
                if (Time.time - _lastTheirHit < 0.4f) return;
                _lastTheirHit = Time.time;
                _theirHits++;
                string why = WhyHit();
                if (_stage == "bout")
                {
                    Mistake(why);
                    return;
                }

                if (_stage == "guard" || _stage == "parry" || _stage == "breath") TellWhy(why);
            }
        }

        /// <summary>The lesson weapon's melee part, if any.</summary>
        MeleeWeapon Melee => _choice != null && _choice.pickup != null ? _choice.pickup.Weapon as MeleeWeapon : null;

        /// <summary>The lane his blow comes from.</summary>
        int HisLane()
        {
            if (trainer.Drill != null) return trainer.DrillLane;
            MeleeWeapon weapon = trainer.DrillWeapon;
            return weapon != null ? weapon.StrikeLane : 0;
        }

        /// <summary>Why his blow got through: broken guard, guard still recovering, not locked on, wrong side,
        /// or a plain trade.</summary>
        string WhyHit()
        {
            // These are checked in order: a guard broken in the last 1.5 seconds wins over
            // everything else, and "trade" is what remains when none applies.
            if (Time.time - _brokenAt < 1.5f) return "breath";
            if (_player.GuardRecovering) return "button";
            if (_player.ManualLock != trainer) return "unlocked";
            if (_player.Stance != HisLane()) return "side";
            return "trade";
        }

        void TellWhy(string why)
        {
            switch (why)
            {
                case "side":
                    SideBark(HisLane());
                    break;
                case "button":
                    Bark(_stage == "parry" ? "lesson_parry_early" : "lesson_hit_button");
                    break;
                case "unlocked":
                    Bark("lesson_hit_unlocked");
                    break;
                case "breath":
                    break;
                default:
                    Bark("lesson_hit");
                    break;
            }
        }

        void SideBark(int lane)
        {
            // Lane -1 is left, 1 is right, and anything else is top.
            DialogueManager.Memory.Set("lesson_lane", DialogueValue.Of(lane == -1 ? "left" : lane == 1 ? "right" : "top"));
            Bark("lesson_hit_side");
        }

        /// <summary>Slows time while he winds up a slow enough blow and the player stands on the wrong side.</summary>
        void SlowForGuard(bool help)
        {
            // Time slows only while he winds up a blow of 0.45 seconds or more and the player's
            // stance is not his lane.
            bool slow = help && trainer.DrillWinding && trainer.DrillWeapon != null
                && trainer.DrillWeapon.Windup >= 0.45f && _player.Stance != trainer.DrillLane;
            if (slow != _slowed) Slow(slow);
        }

        /// <summary>Slows time while he winds up a slow enough blow and the guard is not held.</summary>
        void SlowForParry(bool help)
        {
            MeleeWeapon weapon = trainer.DrillWeapon;
            // Time slows only for blows winding up 0.8 seconds or more, and only while the guard
            // is not yet held.
            bool slow = help && weapon != null && trainer.DrillWinding && weapon.Windup >= 0.8f
                && !Controls.Held(Control.Guard);
            if (slow != _slowed) Slow(slow);
        }

        void Slow(bool slow)
        {
            // The state changes only on a switch, so TimeScale gets one Set and one Reset under
            // the SlowWho key.
            if (slow == _slowed) return;
            _slowed = slow;
            if (slow) TimeScale.Set(0.2f, SlowWho);
            else TimeScale.Reset(SlowWho);
        }

        /// <summary>Refills a living character whose health dropped below a third or so.</summary>
        static void KeepUp(Character who)
        {
            Damagable health = who != null ? who.Health : null;
            // Health is refilled only below 35 percent and only while above 0, so a dead character
            // is left alone.
            if (health != null && health.stats != null && health.Health > 0f && health.Health < health.MaxHealth * 0.35f)
                health.stats.SetHealth(health.MaxHealth, false);
        }

        /// <summary>Refills both of them, if alive.</summary>
        void Heal()
        {
            Damagable mine = _player != null ? _player.Health : null;
            Damagable his = trainer != null ? trainer.Health : null;
            if (mine != null && mine.stats != null && mine.Health > 0f) mine.stats.SetHealth(mine.MaxHealth, false);
            if (his != null && his.stats != null && his.Health > 0f) his.stats.SetHealth(his.MaxHealth, false);
        }

        /// <summary>True while the training yard is open (<<lesson open>> or openFromStart).</summary>
        public bool Open { get; private set; }

        /// <summary>The running lesson, if any.</summary>
        public bool Running => _run != null;

        void OnEnable()
        {
            All.Add(this);
            // Or-ed in so that re-enabling the yard does not close one that a command opened.
            Open |= openFromStart;
            _spline = GetComponent<SplineContainer>();
            // Spline.Changed fires for every spline, so OnSplineChanged filters for this yard's
            // own.
            Spline.Changed += OnSplineChanged;
            Shaped();
            Outlined();
        }

        void OnDisable()
        {
            All.Remove(this);
            Spline.Changed -= OnSplineChanged;
            Stop();
        }

        /// <summary>
        /// Inspector edits mark the outline for resampling in the next LateUpdate.
        /// </summary>
        void OnValidate() => _stale = true;

        /// <summary>Give a fresh yard an outline: a closed rectangle ten by eight units with linear knots. An
        /// outline already drawn is left alone.</summary>
        void Shaped()
        {
            // A spline with three or more knots is kept as drawn. Otherwise the first spline is
            // cleared and given the default rectangle.
            if (_spline == null || (_spline.Splines.Count > 0 && _spline.Spline.Count >= 3)) return;
            Spline spline = _spline.Splines.Count > 0 ? _spline.Spline : _spline.AddSpline();
            spline.Clear();
            spline.Add(new Unity.Mathematics.float3(-5, -4, 0), TangentMode.Linear);
            spline.Add(new Unity.Mathematics.float3(5, -4, 0), TangentMode.Linear);
            spline.Add(new Unity.Mathematics.float3(5, 4, 0), TangentMode.Linear);
            spline.Add(new Unity.Mathematics.float3(-5, 4, 0), TangentMode.Linear);
            spline.Closed = true;
        }

        /// <summary>Marks the outline stale when one of the yard's own splines changed.</summary>
        void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            if (_spline == null || _spline.Splines == null) return;
            foreach (Spline own in _spline.Splines)
                if (own == spline) _stale = true;
        }

        /// <summary>Samples the yard's spline into an outline polygon, a point about every quarter unit, and its
        /// bounds. Without an outline the yard covers nothing.</summary>
        void Outlined()
        {
            _stale = false;
            _outline.Clear();
            if (_spline != null && _spline.Splines.Count > 0 && _spline.Spline.Count >= 3)
            {
                // About one sample per quarter unit, clamped to 8-4000. The default 10-by-8
                // rectangle has a perimeter of 36, which gives 144 points. t runs from 0 up to but
                // not including 1, because on a closed spline t = 1 is the start point again.
                int steps = Mathf.Clamp(Mathf.RoundToInt(_spline.CalculateLength(0) / 0.25f), 8, 4000);
                for (int i = 0; i < steps; i++)
                    _outline.Add((Vector3)_spline.EvaluatePosition(0, (float)i / steps));
            }

            // With fewer than three points the bounds are emptied and Inside returns false
            // everywhere.
            if (_outline.Count < 3) { _bounds = default; return; }
            Vector2 min = _outline[0], max = _outline[0];
            foreach (Vector2 at in _outline) { min = Vector2.Min(min, at); max = Vector2.Max(max, at); }
            _bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>True when the point lies within the yard's outline.</summary>
        public bool Inside(Vector2 at)
        {
            // Points outside the sampled bounds are rejected before the per-edge test. With fewer
            // than three points the yard contains nothing.
            if (_outline.Count < 3 || !_bounds.Contains(at)) return false;
            bool inside = false;
            for (int i = 0, j = _outline.Count - 1; i < _outline.Count; j = i++)
            {
                Vector2 a = _outline[i], b = _outline[j];
                // Even-odd ray cast to the right: each outline edge that straddles the point's
                // height and crosses to its right flips the result. The straddle test guarantees
                // a.y != b.y, so the division never divides by zero.
                if ((a.y > at.y) != (b.y > at.y) &&
                    at.x < (b.x - a.x) * (at.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }

            return inside;
        }

        void LateUpdate()
        {
            // Re-sample the outline when the yard moved or its spline changed.
            if (transform.hasChanged)
            {
                // The engine does not clear hasChanged, so it is cleared here to resample once per
                // move.
                transform.hasChanged = false;
                _stale = true;
            }

            if (_stale) Outlined();
        }

        /// <summary>The rack's choice the player holds, if any - the one the lesson will be about.</summary>
        Choice Held(PlayerMovement player)
        {
            CharacterInventory inventory = player != null ? player.GetComponent<CharacterInventory>() : null;
            WeaponPickup held = inventory != null ? inventory.CurrentWeaponHeld : null;
            // The held weapon is matched by reference against the rack's pickups.
            return held != null ? rack.Find(c => c != null && c.pickup == held) : null;
        }

        /// <summary>Begins the lesson once the player stands in the open yard, out of conversation, holding one
        /// of the rack's weapons.</summary>
        void Update()
        {
            // A completed quest keeps the lesson from starting again.
            if (!Open || Running || trainer == null || !trainer.IsAlive
                || QuestLog.StatusOf(quest) == QuestStatus.Completed) return;
            PlayerMovement player = PlayerMovement.Local;
            if (player == null || DialogueManager.InConversation || !Inside(player.transform.position)) return;
            Choice held = Held(player);
            // The lesson starts only while the player holds a rack weapon; that weapon is the one
            // the lesson is about.
            if (held != null) Begin(player, held);
        }

        /// <summary>Hands the rack weapon with the given id to the player, the trainer letting go of it first.
        /// Does nothing if there is no such weapon or the player already holds it.</summary>
        public void Give(string id)
        {
            // Ids match ignoring case.
            Choice choice = rack.Find(c => c != null && c.pickup != null &&
                string.Equals(c.id, id, StringComparison.OrdinalIgnoreCase));
            CharacterInventory player = CharacterInventory.Instance;
            if (choice == null || player == null || player.CurrentWeaponHeld == choice.pickup) return;
            CharacterInventory theirs = trainer != null ? trainer.GetComponentInChildren<CharacterInventory>() : null;
            // The trainer lets go first; equipping waits a frame in Hand.
            if (theirs != null) theirs.LetGo(choice.pickup);
            StartCoroutine(Hand(player, choice.pickup));
        }

        /// <summary>Equips the weapon on the inventory a frame later, once the letting go has taken effect;
        /// inHand: whether it ends up held.</summary>
        static IEnumerator Hand(CharacterInventory into, WeaponPickup pickup, bool inHand = true)
        {
            yield return null;
            if (into != null && pickup != null) into.EquipDirect(pickup, inHand);
        }

        /// <summary>Puts the lesson weapon back when the lesson is over: off the player and onto the trainer, not
        /// in his hand. Does nothing if it is not equipped or he already carries it.</summary>
        void TakeBack()
        {
            CharacterInventory player = CharacterInventory.Instance;
            CharacterInventory theirs = trainer != null ? trainer.GetComponentInChildren<CharacterInventory>() : null;
            WeaponPickup weapon = _choice != null ? _choice.pickup : null;
            // Only a weapon that is still equipped and not already in one of his slots is taken
            // back.
            if (player == null || theirs == null || weapon == null || !weapon.IsEquipped || theirs.SlotOf(weapon) >= 0) return;
            player.LetGo(weapon);
            StartCoroutine(Hand(theirs, weapon, inHand: false));
        }

        /// <summary>Draws the yard's outline in the editor.</summary>
        void OnDrawGizmos()
        {
            if (_outline.Count < 3) return;
            Gizmos.color = new Color(0.9f, 0.6f, 0.2f, 0.8f);
            for (int i = 0, j = _outline.Count - 1; i < _outline.Count; j = i++)
                Gizmos.DrawLine(_outline[j], _outline[i]);
        }

        /// <summary>The dialogue command for the yard nearest the player: <<lesson open <weapon>>> opens it, hands
        /// over the named weapon and starts its quest if not yet taken; <<lesson stop>> ends the lesson and
        /// closes it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Commands()
        {
            DialogueManager.RegisterCommand("lesson", (conversation, command) =>
            {
                // Nearest by squared distance to the local player, or to the world origin when
                // there is none.
                TrainingYard near = Nearest(PlayerMovement.Local != null ? (Vector2)PlayerMovement.Local.transform.position : Vector2.zero);
                if (near == null) { Debug.LogWarning("[TrainingYard] <<lesson>>: no training yard in the scene."); return false; }
                // A command with no argument means open.
                switch (command.Arg(0, "open").ToLowerInvariant())
                {
                    case "open":
                        near.Open = true;
                        near.Give(command.Arg(1));
                        // The quest is started and tracked only if not yet taken, so opening again
                        // does not restart it.
                        if (near.quest != null && QuestLog.StatusOf(near.quest) == QuestStatus.NotTaken)
                        {
                            QuestLog.Start(near.quest, 0);
                            Hud.Track(near.quest);
                        }

                        break;
                    case "stop":
                        near.Stop();
                        near.Open = false;
                        break;
                    default: Debug.LogWarning("[TrainingYard] " + command + ": open or stop."); break;
                }

                return false;
            });
        }

        /// <summary>The training yard whose position is nearest to a point.</summary>
        static TrainingYard Nearest(Vector2 at)
        {
            TrainingYard found = null;
            float best = float.MaxValue;
            foreach (TrainingYard yard in All)
            {
                // Null entries get the largest gap and are never picked.
                float gap = yard != null ? ((Vector2)yard.transform.position - at).sqrMagnitude : float.MaxValue;
                if (gap < best) { best = gap; found = yard; }
            }

            return found;
        }
    }
}
