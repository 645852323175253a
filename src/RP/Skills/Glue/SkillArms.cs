using System;
using System.Collections.Generic;
using Alpha;
using Core;
using static Core.Enums;
using Firearms;
using Net;
using Net.Combat;
using Player;
using UI.Pixel;
using UnityEngine;

namespace RP.Skills.Glue
{
    // The bridge between what a soul knows and what the blows do. Everything here is
    // neutral while the skill set is off: no number moves, and every caller can leave its
    // call where it is.
    public static class SkillArms
    {
        static readonly Dictionary<ProceduralWeapon, WeaponFamily> Families = new Dictionary<ProceduralWeapon, WeaponFamily>();
        static readonly Dictionary<Character, int> On = new Dictionary<Character, int>();
        static readonly List<Character> Dead = new List<Character>();
        static readonly Dictionary<Character, Action<bool>> Hooked = new Dictionary<Character, Action<bool>>();
        static float _noteAt;
        static EntityId _id;

        // A body this answers true for guards as if untrained and cannot parry.
        public static Func<Character, bool> Untried;

        public static WeaponFamily FamilyOf(ProceduralWeapon w)
        {
            if (w == null || !w.IsWeapon) return WeaponFamily.None;
            if (Families.TryGetValue(w, out var cached)) return cached;
            // The cache is keyed by weapon instance and wiped whole past 2048 entries rather than
            // trimmed.
            if (Families.Count > 2048) Families.Clear();           // forged blades come and go
            return Families[w] = WeaponFamilies.Of(w.gameObject.name, w is BowWeapon, w is CrossbowWeapon || w is Firearm, w is PiercingWeapon || w.WoundType == WeaponType.Spear,
                                                   w.WoundType == WeaponType.Blunt, w.Size == WeaponSize.Small);
        }

        public static bool Held(Character body, out SkillId skill, out int level)
        {
            // The defaults on a false return are Swords at level 0; callers should check the
            // result before using them.
            skill = SkillId.Swords; level = 0;
            var f = FamilyOf(ProceduralWeapon.Wielded(body));
            if (f == WeaponFamily.None) return false;
            skill = SkillRules.Of(f);
            level = SkillWorld.Level(body, skill);
            return true;
        }

        public static bool Knows(Character body, Technique t)
        {
            // Every technique counts as known while the skill set is off, for non-players, and
            // with no weapon in hand.
            if (!SkillWorld.On || !(body is PlayerMovement) || !Held(body, out var skill, out int level)) return true;
            // A technique that belongs to another skill is never refused by this one.
            if (!Techniques.For(skill, t)) return true;            // not this skill's at all
            return SkillWorld.Rules.Techniques.Knows(level, t);
        }

        public static bool Try(Character body, Technique t)
        {
            if (Knows(body, t)) return true;
            // The refusal stands either way; the note only goes to the local player, never
            // headless, and at most once every 6 seconds of unscaled time.
            if (PlayerMovement.Mine(body) && !Headless.Active && Time.unscaledTime >= _noteAt && Held(body, out var skill, out int level))
            {
                _noteAt = Time.unscaledTime + 6f;
                Popups.Objective(Loc.T("Not learned yet"), Loc.F("{0}: {1} at {2}", Loc.T(Techniques.En(t)), Loc.T(SkillNames.En(skill)),
                                 SkillWorld.Rules.Techniques.At(t)), false, 0, 0);
            }
            return false;
        }

        public static float Windup(Character body)
        {
            // 1 is the neutral multiplier whenever the skill set does not apply.
            if (!SkillWorld.On || !(body is PlayerMovement) || !Held(body, out _, out int level)) return 1f;
            return (float)SkillEffects.WindupMul(level);
        }

        public static float Recover(Character body)
        {
            if (!SkillWorld.On || !(body is PlayerMovement) || !Held(body, out _, out int level)) return 1f;
            return (float)SkillEffects.RecoverMul(level);
        }

        public static GuardOutcome Meet(Character victim, ref bool parrying)
        {
            if (victim == null) return GuardOutcome.Holds;
            // This runs even while the skill set is off: such a body is judged at guard level 0
            // and its parry is cancelled.
            if (Untried != null && Untried(victim)) { parrying = false; return SkillEffects.Guard(0, UnityEngine.Random.value, UnityEngine.Random.value); }
            if (!SkillWorld.On) return GuardOutcome.Holds;
            int pts = GuardPoints(victim);
            if (parrying)
            {
                if (Knows(victim, Technique.Parry) && SkillEffects.Parry(pts, UnityEngine.Random.value)) return GuardOutcome.Holds;
                // Clearing the flag tells the caller the blow met a plain guard instead.
                parrying = false;                                 // not learned, or the timing was off
            }
            return SkillEffects.Guard(pts, UnityEngine.Random.value, UnityEngine.Random.value);
        }

        public static void Meet(Character victim, ref Defence d)
        {
            // Nothing changes unless a raised guard met the blow and there is a rule to judge it
            // by: the skill set on, or an Untried body.
            if (!d.guarded || !d.met || victim == null || (!SkillWorld.On && (Untried == null || !Untried(victim)))) return;   // a guard that did not meet the blow, or nothing to judge it by
            bool parry = d.parried;
            switch (Meet(victim, ref parry))
            {
                // Slips keeps the guard but undoes the meeting, Beaten drops the guard, and Holds
                // leaves the defence as it was.
                case GuardOutcome.Slips: d.met = false; break;
                case GuardOutcome.Beaten: d.guarded = false; break;
            }
            // Written back so a failed or unlearned parry no longer counts as one.
            d.parried = parry;
        }

        /// <summary>
        /// A player's guard points are the wielded skill's level, or 0 with a bow, a crossbow or
        /// nothing in hand. Other bodies take SkillWorld.NpcLevel.
        /// </summary>
        public static int GuardPoints(Character body) => body is PlayerMovement ? (Held(body, out var fam, out int lv) && fam != SkillId.Archery && fam != SkillId.Crossbows ? lv : 0) : SkillWorld.NpcLevel(body);

        // A bow or crossbow shot from a player is turned off its aim by the skill's stray angle.
        public static ArrowFlight Stray(ArrowFlight aimed, Character archer, ProceduralWeapon weapon, int seed)
        {
            if (!SkillWorld.On || !(archer is PlayerMovement)) return aimed;
            var f = FamilyOf(weapon);
            if (f != WeaponFamily.Bow && f != WeaponFamily.Crossbow) return aimed;
            double deg = SkillEffects.Stray(SkillWorld.Level(archer, SkillRules.Of(f)), seed);
            if (deg == 0) return aimed;
            // A 2D rotation by deg degrees; positive turns anticlockwise, so 90 takes a velocity
            // of (1,0) to (0,1). Speed is unchanged.
            float r = (float)(deg * Math.PI / 180.0), c = Mathf.Cos(r), s = Mathf.Sin(r);
            var v = aimed.Velocity;
            aimed.Velocity = new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);   // rotate
            return aimed;
        }

        // The statics outlive a play session when the domain is not reloaded; start clean.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            On.Clear(); Hooked.Clear(); Families.Clear(); _id = default; _noteAt = 0;
        }

        // The id the breath effect is added and removed under.
        internal static void Owner(EntityId id) => _id = id;

        // Keeps one body's stamina cost effect in step with the breath discount of the skill
        // it wields; nothing is touched while the percentage stays the same.
        internal static void Carry(Character body, ActorSkills skills)
        {
            if (body == null || skills == null) return;
            var f = FamilyOf(ProceduralWeapon.Wielded(body));
            // The discount in whole percent, so BreathMul 0.85 gives -15. Rounding keeps tiny
            // changes from re-adding the effect.
            int pct = f == WeaponFamily.None ? 0 : Mathf.RoundToInt((float)(SkillEffects.BreathMul(skills.Level(SkillRules.Of(f))) - 1) * 100f);   // whole percent: no flutter
            if (On.TryGetValue(body, out int cur) && cur == pct) return;
            if (body.TryGetComponent<CharacterStats>(out var st))
            {
                // Removed before adding, so a body carries at most one effect under this id.
                st.RemoveEffect(_id);
                if (pct != 0) st.AddEffect(EffectType.StaminaCostMultiplier, pct, _id);
            }
            // Recorded even for a body without CharacterStats, so it is not retried every tick.
            On[body] = pct;
        }

        // Lifts the effect from every body it was put on.
        internal static void Drop()
        {
            if (On.Count == 0) return;
            foreach (var kv in On)
                if (kv.Key != null && kv.Key.TryGetComponent<CharacterStats>(out var st)) st.RemoveEffect(_id);
            On.Clear();
        }

        // Forgets bodies that have been destroyed.
        internal static void Prune()
        {
            Dead.Clear();
            // Destroyed Unity objects compare equal to null. They are gathered first because the
            // dictionaries cannot change while being enumerated.
            foreach (var body in On.Keys) if (body == null) Dead.Add(body);
            foreach (var body in Hooked.Keys) if (body == null) Dead.Add(body);
            foreach (var body in Dead) { On.Remove(body); Hooked.Remove(body); }
        }

        // Every landed blow may teach the attacker.
        internal static void Hook()
        {
            // Removing before adding keeps a repeated Hook from subscribing twice.
            Damagable.AnyDamaged -= Landed;
            Damagable.AnyDamaged += Landed;
        }

        // One guard subscription per body.
        internal static void Listen(PlayerMovement body)
        {
            if (body == null || Hooked.ContainsKey(body)) return;
            // The delegate is kept per body; the ContainsKey check keeps a body from being
            // subscribed twice.
            Action<bool> on = parried => Guarded(body, parried);
            body.Blocked += on;
            Hooked[body] = on;
        }

        // A block, a slipped block or a parry teaches the wielded skill; archery and
        // crossbows have no guard to train.
        static void Guarded(PlayerMovement body, bool parried)
        {
            if (!Authority.Decides || !SkillWorld.On || !Held(body, out var skill, out _) || skill == SkillId.Archery || skill == SkillId.Crossbows) return;
            var s = Roster.ByBody(body);
            if (s != null) SkillWorld.Practise(s, skill, SkillWorld.Base(parried ? "parry" : body.LastBlockWasPartial ? "blockSlipped" : "block"));
        }

        // A blow that landed from a player's body: against another body it teaches by that
        // body's guard. Decides only, same as the rest.
        static void Landed(Damagable victim, Character attacker, float damage)
        {
            if (!Authority.Decides || !SkillWorld.On || victim == null || damage <= 0) return;
            // Hurting one's own body teaches nothing.
            if (!(attacker is PlayerMovement pm) || victim.Owner == attacker) return;
            var s = Roster.ByBody(pm);
            if (s == null || !Held(pm, out var skill, out int lvl)) return;
            var archery = skill == SkillId.Archery || skill == SkillId.Crossbows;
            var body = victim.Owner;
            if (body != null)
            {
                // The gain scales with the struck body's guard points.
                SkillWorld.Practise(s, skill, SkillWorld.Base(archery ? "shotHit" : "blowLanded") * SkillPractice.Against(GuardPoints(body)));
                return;
            }
            // A target no body owns: a shot teaches unless it hit a training dummy; anything
            // else is drill, and drill only teaches the low levels.
            if (archery && victim.GetComponent<TrainingDummy>() == null) SkillWorld.Practise(s, skill, SkillWorld.Base("shotHit") * SkillPractice.Against(30));
            else if (lvl < 20) SkillWorld.Practise(s, skill, SkillWorld.Base("drill"));
        }
    }
}
