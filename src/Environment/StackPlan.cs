/*
 * Lays one pile of goods on the ground, centred at a point and turned by an angle. It registers
 * the pile with the plan and fills it with parts chosen by its kind, settings and the roll. It
 * writes the pile's height back and, for a workplace, adds the work around it. Most kinds stack
 * rows and tiers through the local Tiers function, and Goods lays its rows through LayRow. Both
 * raise a shared running top that becomes the pile's height, and Scatter drops loose things
 * nearby. Every random choice comes from the one roll, in call order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// The process: the piles of things that are the whole of this patch of ground - the stack of
    /// wood, the rounds under their roof, the stones, the barrels. Not a building, not a spot: an
    /// amount, set on the ground it is for.
    /// </summary>
    public static class StackPlan
    {
        /// <summary>
        /// Lay a pile at a point: how much, how neat, along or across the way.
        /// </summary>
        public static void Lay(GenPlan plan, StackSettings s, GenRoll roll, Vector2 at, float turn = 0f, string name = "Stack")
        {
            // The size is clamped to at least 0.5 by 0.4, so a zero or negative setting still
            // gives a small pile rather than no room for parts.
            var size = new Vector2(Mathf.Max(0.5f, s.size.x), Mathf.Max(0.4f, s.size.y));
            var across = Geo.Dir(turn);
            // In local coordinates x runs along the turn's direction and y along the direction a
            // quarter-turn on. Positive y is the back of the pile and negative y its front.
            var back = Geo.Dir(turn + 90f);
            Vector2 At(float x, float y) => at + across * x + back * y;

            // The pile itself: a thing on the ground, named for what is on it.
            int pile = plan.Pile(name, at, Geo.Box(at, size.x * 0.92f, size.y * 0.85f, turn), 1f,
                                 Material(s.kind), s.kind != StackKind.Hay || s.tidy > 0.3f);
            // The running height of the pile, starting at 0.2. Most branches only raise it through
            // Max, but the cairn and plank-stack branches overwrite it outright.
            float top = 0.2f;

            // Lays tiers of one part family, reading size, shape, tidiness and pile from the
            // enclosing method and raising top through the closure. One pick fixes the spacing for
            // every tier, but each part is picked again, so sizes may mix.
            void Tiers(string[] family, int tiers, float liftEach, float squeeze = 0.85f, float shrink = 1f)
            {
                string pick = GenParts.Any(roll, family);
                // If the family yields nothing, the call lays nothing and leaves top as it was.
                if (pick == null) return;

                float gap = GenParts.W(pick) * squeeze;
                float wide = Mathf.Max(0.25f, GenParts.D(pick) * 0.9f);
                // The number of rows front to back. Single always gives one. For example, a depth
                // of 1.2 with wide 0.45 gives floor(2.67) = 2 rows.
                int face = s.shape == StackShape.Single ? 1 : Mathf.Max(1, Mathf.FloorToInt(size.y / wide));
                // Jitter grows as tidiness falls, up to 0.18 at tidy 0 and none at tidy 1.
                float drift = (1f - s.tidy) * 0.18f;

                for (int t = 0; t < tiers; t++)
                {
                    // Each tier is drawn in from both ends. A heap loses half a gap per tier, and
                    // other shapes lose 0.15 gap times untidiness. For a heap with gap 0.4 at tier
                    // 2, the narrowing is 0.4 and the span is size.x minus 0.8.
                    float narrowing = (s.shape == StackShape.Heap ? 0.5f : 0.15f * (1f - s.tidy)) * gap * t * shrink;
                    float span = size.x - narrowing * 2f;
                    // There is always at least one part per tier, even when narrowing has made the
                    // span zero or negative.
                    int along = Mathf.Max(1, Mathf.FloorToInt(span / gap));
                    // AgainstWall and Heap lose one row per tier, down to one, while other shapes
                    // keep every row on every tier.
                    int through = s.shape == StackShape.AgainstWall ? Mathf.Max(1, face - t) : s.shape == StackShape.Heap ? Mathf.Max(1, face - t) : face;

                    // A heap over its width rolls off rather than building on whole: the next layer
                    // is drawn back in, and runs out once there is no room for it.
                    if (t > 0 && s.shape == StackShape.Heap && along * through <= 1 && roll.Chance(0.5f)) break;

                    for (int f = 0; f < through; f++)
                    {
                        // AgainstWall packs rows from the back edge forward, so its shrinking
                        // tiers step down toward the front. Heap centres its rows on the pile.
                        // Other shapes fill from the front edge back.
                        float fy = s.shape == StackShape.AgainstWall ? size.y * 0.5f - wide * (f + 0.5f)
                            : s.shape == StackShape.Heap ? -through * wide * 0.5f + wide * (f + 0.5f)
                            : -size.y * 0.5f + wide * (f + 0.5f);
                        for (int a = 0; a < along; a++)
                        {
                            // Tier 0 is always full. Upper tiers skip parts at 0.12 times
                            // untidiness, plus 0.2 for a heap. At tidy 0.5 a heap skips about 0.26
                            // of them.
                            if (t > 0 && roll.Chance(0.12f * (1f - s.tidy) + (s.shape == StackShape.Heap ? 0.2f : 0f))) continue;
                            // Parts are centred on the tier's span. Odd tiers of a heap shift by a
                            // quarter gap so they sit across the joins below.
                            Vector2 c = At(-span * 0.5f + gap * (a + 0.5f) + (t % 2) * gap * 0.25f * (s.shape == StackShape.Heap ? 1f : 0f), fy) + roll.Jitter(drift);

                            // The family is compared by reference, so only the GenParts.Crate
                            // array itself qualifies. Its top tier takes a full crate 40% of the
                            // time, falling back to the first pick if that family yields nothing.
                            string meaning = t == tiers - 1 && family == GenParts.Crate && roll.Chance(0.4f)
                                ? GenParts.Any(roll, GenParts.CrateFull) ?? pick : GenParts.Any(roll, family);
                            // Lift scales with the chosen part's own height. For example, tier 2
                            // with liftEach 0.75 on a part 0.4 high is lifted 0.6.
                            float lift = t * liftEach * (meaning != null ? GenParts.H(meaning) : 1f);
                            plan.Part(pile, meaning, c, lift, layer: t, flip: roll.Chance(0.5f));
                            top = Mathf.Max(top, lift + GenParts.H(meaning));
                        }
                    }
                }
            }

            switch (s.kind)
            {
                case StackKind.SplitWood:
                    // A tidy split-wood stack is a single row of fixed parts with a stake at each
                    // end. An untidy one uses the split family with loose pieces in front.
                    if (s.tidy > 0.45f)
                    {
                        Tiers(new[] { "IGC7", "IGC7", "drevo 4" }, 1, 0f, 0.8f, 1f);
                        foreach (int side in new[] { -1, 1 })
                            plan.Part(pile, GenParts.Any(roll, GenParts.Stake) ?? "IGC370", At(side * size.x * 0.5f, -size.y * 0.25f), layer: 1);
                        // A cordwood stack is added only where that asset exists and the pile is
                        // wider than 2.4, and then only half the time.
                        if (GenSizes.Has("Cordwood_Stack") && size.x > 2.4f && roll.Chance(0.5f))
                            plan.Part(pile, "Cordwood_Stack", At(roll.Range(-0.3f, 0.3f), size.y * 0.3f), flip: false);
                    }
                    else
                    {
                        Tiers(GenParts.Split, 1, 0f, 0.7f, 1f);
                        // Loose pieces fall in a strip 0.3 beyond the front edge, up to half the
                        // width either side.
                        Scatter(plan, roll, GenParts.SplitLoose, At(0f, -size.y * 0.5f - 0.3f), size.x * 0.5f, 0.35f, 5);
                    }
                    // Split wood always reports at least 1.1 high, whatever its parts give.
                    top = Mathf.Max(top, 1.1f);
                    break;

                case StackKind.Rounds:
                    Tiers(GenParts.Rounds, s.tiers, 0.75f, 0.9f);
                    break;

                case StackKind.Brushwood:
                    // This call only tests whether the fagot family yields anything, though it
                    // still uses a roll. Fagots then get one tier more than the setting.
                    if (GenParts.Any(roll, GenParts.Fagot) != null) Tiers(new[] { "Fagot_Lying" }, s.tiers + 1, 0.45f, 0.8f);
                    else Tiers(GenParts.Twigs, 2, 0.3f, 0.6f);
                    break;

                case StackKind.Stones:
                    // An untidy stone pile over 1.8 wide, with the asset present, becomes one
                    // cairn part instead of tiers, with a fixed height of 0.8.
                    if (s.tidy < 0.5f && size.x > 1.8f && GenSizes.Has("Cairn"))
                    {
                        plan.Part(pile, size.x > 3.5f ? GenParts.First("Cairn", "Cairn_Long") : roll.Pick("Cairn", "Cairn_Small"), at);
                        top = 0.8f;
                    }
                    else Tiers(GenParts.Stone, s.tiers, 0.55f, 0.8f, 1.4f);
                    // Pebbles are scattered in both stone cases.
                    Scatter(plan, roll, GenParts.Pebbles, at, size.x * 0.6f, size.y * 0.6f, 4);
                    break;

                case StackKind.Barrels:
                    // Barrels stack at most 2 tiers, crates 3 and sacks 2, whatever the setting.
                    Tiers(GenParts.Barrel, Mathf.Min(2, s.tiers), 0.72f, 0.95f);
                    break;

                case StackKind.Crates:
                    Tiers(GenParts.Crate, Mathf.Min(3, s.tiers), 0.78f, 0.95f);
                    break;

                case StackKind.Sacks:
                    // A wide sack pile, over 1.4, usually gets a heap of sacks set toward the back
                    // before the stacked sacks.
                    if (size.x > 1.4f && roll.Chance(0.7f))
                        plan.Part(pile, GenParts.Any(roll, GenParts.SackHeap), At(roll.Range(-0.2f, 0.2f) * size.x, size.y * 0.15f), flip: false);
                    Tiers(GenParts.Sack, Mathf.Min(2, s.tiers), 0.5f, 0.8f);
                    break;

                case StackKind.Hay:
                    Tiers(GenParts.Hay, 1, 0f, 0.6f);
                    // Only a workplace hay pile wider than 2.5 gets this extra part, set 0.7
                    // beyond its right end.
                    if (s.workplace && GenSizes.Has("IGC395") && size.x > 2.5f)
                        plan.Part(pile, roll.Pick("IGC395", "IGC396"), At(size.x * 0.5f + 0.7f, size.y * 0.3f), flip: false);
                    break;

                case StackKind.Timber:
                {
                    // Racks are rows set one behind another, not stacked. A depth of 1.0 gives
                    // floor(2.2) = 2 racks, clamped to between 1 and 3.
                    int racks = s.shape == StackShape.Single ? 1 : Mathf.Clamp(Mathf.FloorToInt(size.y / 0.45f), 1, 3);
                    string rack = s.shape == StackShape.Heap ? "LogPile_Low" : "LogPile";
                    // The courses, each one lying with a gap, and beams on the last rack now and again.
                    for (int r = 0; r < racks; r++)
                    {
                        // The last rack may be beams, 30% of the time when present. Racks after
                        // the first are always low, and the first is low only for a heap.
                        string pick = r == racks - 1 && GenSizes.Has("Beams_Stack") && roll.Chance(0.3f) ? "Beams_Stack" : (r > 0 ? "LogPile_Low" : rack);
                        // The count is rounded, not floored, and parts are spread evenly over the
                        // full width. Their spacing therefore need not match their width.
                        int along = Mathf.Max(1, Mathf.RoundToInt(size.x / (GenParts.W(pick) * 0.9f)));
                        for (int a = 0; a < along; a++)
                            plan.Part(pile, pick, At(-size.x * 0.5f + (a + 0.5f) * size.x / along, size.y * 0.5f - 0.25f - r * 0.45f) + roll.Jitter(0.06f), flip: roll.Chance(0.5f));
                        // Because racks stand side by side, the height is that of the tallest
                        // single part, with no lift.
                        top = Mathf.Max(top, GenParts.H(pick));
                    }
                    break;
                }

                case StackKind.Planks:
                    if (GenSizes.Has("Planks_Stack"))
                    {
                        float width = GenParts.W("Planks_Stack") * 0.95f;
                        int along = Mathf.Max(1, Mathf.FloorToInt(size.x / width));
                        // Racks step 0.4 forward from 0.2 inside the back edge.
                        int racks = s.shape == StackShape.Single ? 1 : Mathf.Clamp(Mathf.FloorToInt(size.y / 0.4f), 1, 3);
                        for (int r = 0; r < racks; r++)
                            for (int a = 0; a < along; a++)
                                plan.Part(pile, "Planks_Stack", At(-size.x * 0.5f + (a + 0.5f) * size.x / along, size.y * 0.5f - 0.2f - r * 0.4f), flip: roll.Chance(0.5f));
                        // Top is set, not raised, to one plank stack's height.
                        top = GenParts.H("Planks_Stack");
                    }
                    else Tiers(GenParts.Plank, s.tiers + 2, 0.1f, 0.9f);
                    break;

                case StackKind.Baskets:
                    // One roll decides whether the whole pile is full baskets or empty ones.
                    Tiers(roll.Chance(0.5f) ? GenParts.BasketFull : GenParts.Basket, Mathf.Min(2, s.tiers), 0.55f, 0.95f);
                    break;

                case StackKind.Pots:
                    Tiers(GenParts.Pot, 1, 0f, 0.9f);
                    Scatter(plan, roll, GenParts.Jug, At(0f, -size.y * 0.5f), size.x * 0.4f, 0.2f, 2);
                    break;

                case StackKind.Goods:
                {
                    // Whatever is put by to be sold: the barrels at the back, the crates in the
                    // middle, the sacks at the front. The same rows tidy or not.
                    float rack = size.y / 3f;
                    LayRow(plan, pile, roll, GenParts.Barrel, At(0f, rack), size.x, 2, 0.72f, s.tidy, across, ref top);
                    LayRow(plan, pile, roll, GenParts.Crate, At(0f, 0f), size.x * 0.85f, Mathf.Min(2, s.tiers), 0.78f, s.tidy, across, ref top);
                    // Sacks lie in one tier with no lift, in the narrowest row.
                    LayRow(plan, pile, roll, GenParts.Sack, At(0f, -rack), size.x * 0.7f, 1, 0f, s.tidy, across, ref top);
                    break;
                }

                case StackKind.Charcoal:
                    Tiers(GenParts.Coal, s.tiers, 0.35f, 0.75f, 1.2f);
                    Scatter(plan, roll, new[] { "kamienky 1", "kamienky 3", "kamienky 4" }, at, size.x * 0.6f, size.y * 0.6f, 4);
                    break;
            }

            // The height is written only after every kind has raised or set top.
            plan.piles[pile].height = top;

            // The work around the pile is added only once the pile is complete.
            if (!s.workplace) return;

            switch (s.kind)
            {
                case StackKind.SplitWood:
                case StackKind.Rounds:
                {
                    // The chopping block at the front, with the stack by it: the work of the yard.
                    Vector2 block = At(size.x * 0.5f + 0.9f, -size.y * 0.5f - 0.5f);
                    // Put places the block on its own rather than as part of the pile.
                    plan.Put(GenSizes.Has("ChoppingBlock") ? "ChoppingBlock" : "IGC52", block);
                    // The worker stands 0.55 in front of the block, needs the block and an axe,
                    // and works by day only.
                    plan.Spot("chop", GenUse.Work, block + new Vector2(-0.05f, -0.55f), 90f, GenPosture.Stand, GenTask.Chop)
                        .Work(new Vector2(0.05f, 0.5f), 0.35f).Needs("block", "axe").At(GenWhen.Day);
                    Scatter(plan, roll, GenParts.SplitLoose, block + new Vector2(0.2f, 0.1f), 0.7f, 0.4f, 3);
                    plan.Ground("woodyard", "Chips", Geo.Round(block + new Vector2(-0.4f, 0f), 1.6f, 0.9f, 8, roll, 0.15f), 0.6f);
                    break;
                }
                case StackKind.Timber:
                    // On timber the seat is just in front of the front edge, raised 0.35,
                    // somewhere across the middle of the width.
                    plan.Spot("seat", GenUse.Sit, At(roll.Range(-0.3f, 0.3f) * size.x, -size.y * 0.5f - 0.15f), 270f, GenPosture.Sit, GenTask.Rest)
                        .Raised(0.35f).From(new Vector2(0f, -0.35f));
                    break;
            }
        }

        /// <summary>
        /// One row laid along a pile: its full rows run its width, each tier above a little
        /// shorter, an untidy pile with gaps between.
        /// </summary>
        private static void LayRow(GenPlan plan, int pile, GenRoll roll, string[] family, Vector2 centre, float span, int tiers, float liftEach, float tidy, Vector2 across, ref float top)
        {
            // The first pick sets the spacing for the whole row, while each part is picked again.
            string pick = GenParts.Any(roll, family);
            if (pick == null) return;
            float width = GenParts.W(pick) * 0.92f;
            int along = Mathf.Max(1, Mathf.FloorToInt(span / width));
            for (int t = 0; t < tiers; t++)
            {
                // Each tier has one part fewer, down to one, and is recentred on its own count.
                // Five parts below gives four above, set half a width in from each end.
                for (int n = Mathf.Max(1, along - t), i = 0; i < n; i++)
                {
                    // Upper tiers drop parts at 0.3 times untidiness, so a tidy row is always
                    // whole.
                    if (t > 0 && roll.Chance(0.3f * (1f - tidy))) continue;
                    string meaning = GenParts.Any(roll, family);
                    float lift = t * liftEach * GenParts.H(meaning);
                    plan.Part(pile, meaning, centre + across * (-n * width * 0.5f + width * (i + 0.5f)) + roll.Jitter((1f - tidy) * 0.1f),
                        lift: lift, layer: t + (family == GenParts.Sack ? 4 : 0));
                    top = Mathf.Max(top, lift + GenParts.H(meaning));
                }
            }
        }

        /// <summary>
        /// Things fallen where they are used: the scatter of chips and cones, the odds and ends.
        /// </summary>
        public static void Scatter(GenPlan plan, GenRoll roll, string[] family, Vector2 at, float rx, float ry, int count)
        {
            // Count is the number of tries, and a null pick is skipped, so fewer parts may appear.
            // The spread is along the world axes and is not turned with the pile.
            for (int i = 0; i < count; i++)
            {
                string meaning = GenParts.Any(roll, family);
                if (meaning != null) plan.Put(meaning, at + new Vector2(roll.Range(-rx, rx), roll.Range(-ry, ry)), roll.Chance(0.5f));
            }
        }

        /// <summary>
        /// What the pile is of.
        /// </summary>
        private static GenMaterial Material(StackKind kind)
        {
            // Stones are stone, sacks and hay are cloth, charcoal and pots are earth, and every
            // other kind is wood.
            switch (kind)
            {
                case StackKind.Stones: return GenMaterial.Stone;
                case StackKind.Sacks:
                case StackKind.Hay: return GenMaterial.Cloth;
                case StackKind.Charcoal: return GenMaterial.Earth;
                case StackKind.Pots:
                    return GenMaterial.Earth;
                default: return GenMaterial.Wood;
            }
        }
    }
}
