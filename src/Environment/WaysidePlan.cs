/*
 * Lays a single wayside place around the origin, chosen by kind. Each case puts its main part at
 * zero and adds the spots where people stand, kneel or lean. Springs, washing places and wrecks go
 * through their own helpers. Only springs read how much the place is used. Kinds not listed add
 * nothing.
 */
using System;
using UnityEngine;

namespace Environment
{
    public static class WaysidePlan
    {
        public static void Lay(GenPlan plan, WaysideSettings s, GenRoll roll)
        {
            switch (s.kind)
            {
                // Any kind without a case below returns with nothing laid.
                default: return;

                case WaysideKind.Spring:
                case WaysideKind.SpringShrine:
                    // Both spring kinds share one layout, and the shrine version adds a place to
                    // pray.
                    Spring(plan, s, roll, shrine: s.kind == WaysideKind.SpringShrine);
                    break;

                case WaysideKind.BoundaryStone:
                    plan.Put("BoundaryStone_Cross", Vector2.zero);
                    // The empty second Needs value asks for no tool.
                    plan.Spot("look", GenUse.Any, new Vector2(0.2f, -0.7f), 90f, GenPosture.Stand, GenTask.Rest)
                        .Needs("boundary stone", "").At(GenWhen.Day);
                    break;

                case WaysideKind.BoundaryMound:
                    plan.Put("BoundaryStone_Mound", Vector2.zero);
                    // The watching spot leans and asks for a stake.
                    plan.Spot("watch", GenUse.Watch, new Vector2(0.75f, -0.45f), 270f, GenPosture.Lean, GenTask.Rest)
                        .Leaning(2).Needs("stake", "").At(GenWhen.Day);
                    break;

                // --------- the place people come to wash --------------------------------
                case WaysideKind.Washing:
                    Washing(plan, s, roll);
                    break;

                case WaysideKind.LimePit:
                    plan.Put("LimePit_Old", Vector2.zero);
                    plan.Spot("slake", GenUse.Work, new Vector2(0.25f, -0.95f), 90f, GenPosture.Stand, GenTask.Stir)
                        .Work(new Vector2(0f, 0.55f), 0.2f).Needs("lime pit", "hoe").At(GenWhen.Day);
                    // A bucket stands to the right of the pit, turned at random.
                    plan.Put(GenParts.Any(roll, GenParts.Bucket) ?? "IGC331", new Vector2(1.35f, -0.55f), roll.Chance(0.5f));
                    break;

                case WaysideKind.Wreck:
                    Wreck(plan, roll);
                    break;
            }
        }

        /// <summary>
        /// The spring and who uses it: the cup, the place to drink on your knees, the place they wash.
        /// </summary>
        private static void Spring(GenPlan plan, WaysideSettings s, GenRoll roll, bool shrine)
        {
            plan.Put(shrine ? "Spring_Shrine" : "Spring_Cup", Vector2.zero);
            // The drinking spot kneels 0.8 in front of the spring. It has no At call, so unlike
            // the washing spot it is open at any time.
            plan.Spot("drink", GenUse.Drink, new Vector2(0f, -0.8f), 90f, GenPosture.Kneel, GenTask.Drink)
                .Work(new Vector2(0f, 0.45f), 0.1f).Needs("spring", "cup");

            if (shrine) plan.Spot("pray", GenUse.Pray, new Vector2(-0.55f, -0.5f), 90f, GenPosture.Kneel, GenTask.Pray)
                .Work(new Vector2(0f, 0.6f), 1f).Needs("shrine", "");

            // Above a use of 0.35, the spring gains a tub, a washing spot and trodden ground.
            if (s.used > 0.35f)
            {
                // The tub stands 1.5 to the left or right, chosen by the roll.
                Vector2 at = new Vector2(roll.Chance(0.5f) ? 1.5f : -1.5f, -0.75f);
                plan.Put(GenParts.Any(roll, GenParts.Tub) ?? "vyrivka", at);
                plan.Spot("wash", GenUse.Work, at + new Vector2(0f, -0.5f), 90f, GenPosture.Kneel, GenTask.Scrub)
                    .Work(new Vector2(0f, 0.45f), 0.3f).Needs("tub", "").At(GenWhen.Day);
                // The trodden patch widens with use, to 2.5 at use 1. Its last value falls from
                // 0.495 at use 0.35 to 0.3 at use 1.
                plan.Ground("dirt", "Trodden at the spring", Geo.Round(new Vector2(0f, -1.1f), 1.5f + s.used, 0.75f, 9, roll, 0.15f), 0.6f - s.used * 0.3f);
            }
        }

        /// <summary>
        /// Washing: the line or the fence, and what there is to do it with beside it.
        /// </summary>
        private static void Washing(GenPlan plan, WaysideSettings s, GenRoll roll)
        {
            // A line is chosen 60% of the time. Otherwise a hurdle fence stands at the origin.
            bool line = roll.Chance(0.6f);
            plan.Put(line ? "Washing_Line" : "Washing_Hurdle", Vector2.zero);

            // Despite its name, this is a sideways distance: 1.6 beside a line and 1.1 beside a
            // hurdle.
            float y = line ? 1.6f : 1.1f;
            float x = roll.Chance(0.5f) ? y : -y;
            plan.Put(GenParts.Any(roll, GenParts.Tub) ?? "vyrivka", new Vector2(x, -0.65f));
            // The basket goes on the side opposite the tub, at 0.6 of the distance.
            plan.Put(GenParts.Any(roll, GenParts.Basket) ?? "kos", new Vector2(-x * 0.6f, -0.5f), roll.Chance(0.5f));

            // The washing spot kneels 0.5 in front of the tub.
            plan.Spot("wash", GenUse.Work, new Vector2(x, -0.65f) + new Vector2(0f, -0.5f), 90f, GenPosture.Kneel, GenTask.Scrub)
                .Work(new Vector2(0f, 0.45f), 0.3f).Needs("tub", "").At(GenWhen.Day);
            // Hanging is done standing, a quarter of the way out on the basket's side, with the
            // basket needed.
            plan.Spot("hang washing", GenUse.Work, new Vector2(-x * 0.25f, -0.45f), 90f, GenPosture.Stand, GenTask.Rest)
                .Work(new Vector2(0f, 0.4f), 1.1f).Needs("washing line", "basket").At(GenWhen.Day);
        }

        /// <summary>
        /// An overturned wagon and what it was carrying, made into a place.
        /// </summary>
        private static void Wreck(GenPlan plan, GenRoll roll)
        {
            plan.Put("Wagon_Overturned", Vector2.zero);
            // The spilled load lands 2.6 to 3.2 to the right and in front of the wagon, turned up
            // to 30 degrees either way.
            plan.Put("Load_Spilled", new Vector2(roll.Range(2.6f, 3.2f), roll.Range(-1.6f, -1.1f)), turn: roll.Range(-30f, 30f));
            // The wheel lands on the left, at any angle.
            plan.Put(GenSizes.Has("Wheel_Broken") ? "Wheel_Broken" : "IGC47", new Vector2(roll.Range(-3.4f, -2.6f), roll.Range(-1.4f, -0.8f)), turn: roll.Range(0f, 360f));
            plan.Spot("look", GenUse.Any, new Vector2(0.5f, -1.6f), 90f, GenPosture.Stand, GenTask.Rest);
            // The search spot kneels just in front of the spilled load's range, and only by day.
            plan.Spot("search", GenUse.Work, new Vector2(2.8f, -2.1f), 90f, GenPosture.Kneel, GenTask.Dig).Work(new Vector2(0f, 0.5f), 0.2f).Needs("load", "").At(GenWhen.Day);
        }
    }
}
