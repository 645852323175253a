/*
 * Builds the rows the character card's skill list draws from: Fill empties the given list and,
 * while the skill set is on, adds three headed groups, each filled by Group with one row per skill
 * id. Each row carries the level with its title, a bar value, a highlight for the skill of the
 * weapon in hand, a note and, where one exists, the next technique to learn. Note and Learned
 * share one static StringBuilder; a note is written into it piece by piece and copied out as a
 * string at the end.
 */
using System.Collections.Generic;
using System.Text;
using Core;
using UI.Pixel;
using UnityEngine;

namespace RP.Skills.Glue
{
    // Everything the character card's skill list draws, built from the data alone.
    public static class SkillPage
    {
        static readonly Color32 Grain = new Color32(192, 138, 52, 255);
        static readonly StringBuilder Words = new StringBuilder();

        public static void Fill(List<StatGroup> into, ActorSkills skills, WeaponFamily held)
        {
            // Cleared before the off check, so a null sheet or the skill set being off leaves the
            // list empty rather than stale.
            into.Clear();
            if (skills == null || !SkillWorld.On) return;   // nothing to show while off
            var r = SkillWorld.Rules;
            // Null when nothing is wielded, so no row in any group matches it.
            SkillId? inHand = held == WeaponFamily.None ? (SkillId?)null : SkillRules.Of(held);
            // One group per heading, each in its own colour.
            into.Add(Group("Weapons", SkillNames.Arms, skills, r, inHand, PixelUI.Blood));
            into.Add(Group("Crafts", SkillNames.Crafts, skills, r, inHand, Grain));
            into.Add(Group("The land", SkillNames.Land, skills, r, inHand, PixelUI.Moss));
        }

        static StatGroup Group(string heading, SkillId[] ids, ActorSkills skills, SkillRules rules, SkillId? inHand, Color32 colour)
        {
            var g = new StatGroup(heading);
            foreach (var id in ids)
            {
                int lv = skills.Level(id);
                long xp = skills.Xp(id);
                // Share of the way through the current level: xp past the level's threshold over
                // the cost of the next, clamped to 0..1, and 0 from level 100 on. If level 40
                // starts at 1000 xp and the next costs 200, 1100 xp gives 0.5.
                float within = lv >= 100 ? 0f : Mathf.Clamp01((float)(xp - SkillRules.XpForLevel(lv)) / SkillRules.CostToNext(lv));
                var title = rules.Title(id, lv);
                // The bar runs 0..1 over levels 0 to 100 with progress folded in, so level 40
                // halfway gives 0.405; the last argument is 1 only on the row of the skill in
                // hand.
                var v = g.Add(SkillNames.En(id), lv + " " + Loc.T(title.Item2), (lv + within) / 100f, colour, inHand == id ? 1 : 0);
                v.Note = Note(id, lv, within, rules);
                // Under is set only when the rules find a later technique that belongs to this
                // skill.
                if (rules.Techniques.Next(lv, t => Techniques.For(id, t), out var next, out int at)) v.Under = Loc.F("Next: {0} at {1}", Loc.T(Techniques.En(next)), at);
            }
            return g;
        }

        // A fraction as a whole percent.
        static int Pct(double x) => Mathf.RoundToInt((float)(x * 100.0));

        static string Note(SkillId id, int level, float within, SkillRules rules)
        {
            Words.Clear();
            // The first line is always progress or mastery; each skill-specific line follows after
            // its own newline.
            Words.Append(level >= 100 ? Loc.T("Mastered.") : Loc.F("{0}% of the way to the next level.", Mathf.RoundToInt(within * 100f)));
            switch (id)
            {
                case SkillId.Swords: case SkillId.Daggers: case SkillId.Hafted: case SkillId.Polearms:
                    // The parry chance is shown only once Parry is known at this level.
                    Words.Append('\n').Append(rules.Techniques.Knows(level, Technique.Parry) ? Loc.F("A raised guard holds {0}% of blows whole; a parry takes {1}% of the time.", Pct(SkillEffects.Holds(level)), Pct(SkillEffects.Parries(level))) : Loc.F("A raised guard holds {0}% of blows whole; no parrying yet.", Pct(SkillEffects.Holds(level))));
                    Words.Append('\n').Append(Loc.F("Breath spent: {0}%. Blows drawn back in {1}% of the time.", Pct(SkillEffects.BreathMul(level)), Pct(SkillEffects.WindupMul(level))));
                    Learned(id, level, rules);
                    break;
                case SkillId.Archery: case SkillId.Crossbows:
                    // Invariant culture keeps the decimal point fixed whatever the machine's
                    // locale.
                    Words.Append('\n').Append(Loc.F("Shots stray up to {0} degrees off the mark.", SkillEffects.StrayDegrees(level).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case SkillId.Cooking:
                    Words.Append('\n').Append(Loc.F("Once done, what is over the fire burns at {0}% of the pace.", Pct(SkillEffects.CookWatch(level))));
                    break;
                case SkillId.Smithing: case SkillId.Armouring:
                    Words.Append('\n').Append(Loc.F("Best work: quality {0}. Work takes {1}% of the time.", SkillRules.QualityCap(level), Pct(SkillRules.TimeMul(level))));
                    // Falls linearly with level as 1 - level/150, so level 60 shows 60%.
                    Words.Append('\n').Append(Loc.F("Cracks at the forge {0}% as often.", Pct(1.0 - level / 150.0)));
                    break;
                case SkillId.Leatherwork:
                    Words.Append('\n').Append(Loc.F("Best work: quality {0}. Work takes {1}% of the time.", SkillRules.QualityCap(level), Pct(SkillRules.TimeMul(level))));
                    break;
                case SkillId.Woodcutting:
                    Words.Append('\n').Append(Loc.F("Fells a tree in {0}% of the strokes.", Pct(SkillRules.WoodHitsMul(level))));
                    break;
                case SkillId.Husbandry:
                    Words.Append('\n').Append(Loc.F("What the herd gives: {0}%.", Pct(SkillRules.HusbandryYieldMul(level))));
                    break;
            }
            return Words.ToString();
        }

        // Names every technique of this skill known at this level on a line of its own.
        static void Learned(SkillId id, int level, SkillRules rules)
        {
            int from = Words.Length;
            for (int i = 0; i < Techniques.Count; i++)
            {
                var t = (Technique)i;
                if (!Techniques.For(id, t) || !rules.Techniques.Knows(level, t)) continue;
                Words.Append(Words.Length == from ? "" : ", ").Append(Loc.T(Techniques.En(t)));
            }
            if (Words.Length == from) return;
            // The names were appended at the tail only to be joined; they are copied out and cut
            // off so the newline and label can go before them.
            string names = Words.ToString(from, Words.Length - from);
            Words.Length = from;
            Words.Append('\n').Append(Loc.F("Learned: {0}", names));
        }
    }
}
