/*
 * Lays out a temporary camp in a GenPlan around the origin, where the fire stands. Lay hands off
 * to one private method per camp kind, which places that kind's shelters, beds, stock, beasts and
 * lookouts. Lay then sets the seats round the fire and three ground patches sized by Reach. The
 * kind methods share helpers: Arc gives jittered points on a flattened ellipse, Beds turns points
 * into beds with night sleep spots, Tethers lays a beast line, and Watch adds a standing lookout.
 * Every random choice draws from the one GenRoll handed down from Lay.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// A temporary camp: fire and fireside, sleeping rolls, what the kind carries, beasts, the
    /// watch - laid from one campfire.
    /// The brigands' camp the player comes upon most; camps of woodcutters, carters,
    /// charcoal-burners, merchants and soldiers the same frame differently used.
    /// </summary>
    public static class CampPlan
    {
        public static void Lay(GenPlan plan, CampSettings s, GenRoll roll)
        {
            // The fire is fixed at the origin, and every kind's layout places its things by
            // coordinates round that same point.
            var fire = Vector2.zero;
            // Clamped to at least one, so a settings value of zero or below still gives the fire
            // one seat.
            var people = Mathf.Max(1, s.people);
            // The radius of the seat ring: 10 people give 1.25 + 0.6 = 1.85.
            var camp = 1.25f + people * 0.06f;                // a camp's crew grows it, not doubles it

            // No default branch: a kind not listed here gets only the fire and the ground.
            switch (s.kind)
            {
                case CampKind.CharcoalBurners: Burners(plan, s, roll); break;
                case CampKind.Woodcutters:     Woodcutters(plan, s, roll); break;
                case CampKind.Carters:         Carters(plan, s, roll); break;
                case CampKind.Bandits:         Bandits(plan, s, roll); break;
                case CampKind.Soldiers:        Soldiers(plan, s, roll); break;
                case CampKind.Caravan:         Caravan(plan, s, roll); break;
            }
            // Seats are capped at 8 for soldiers and 6 for every other kind, so 12 soldiers get 8
            // seats. Bandits pass small, which leaves out the pot and the cook spot.
            Fire(plan, roll, fire, Mathf.Min(people, s.kind == CampKind.Soldiers ? 8 : 6), camp,
                 small: s.kind == CampKind.Bandits);

            // The ground: the camp's plot, ash round the fire, and the trodden middle.
            plan.Ground("private", "Camp", Geo.Round(Vector2.zero, Reach(s) + 1.5f, (Reach(s) + 1.5f) * 0.75f, 12, null, 0.15f), 0.3f);
            // Unlike the other two patches, the ash is not scaled by Reach; it is always about 0.9
            // by 0.5 round the fire.
            plan.Ground("ash", "Ash round the fire", Geo.Round(fire, 0.9f, 0.5f, 8, roll, 0.15f), 0f);
            // Camps settled above 0.5 get dirt, others woodyard. The last value falls as settled
            // rises: 0.7 at settled 0 and 0.3 at settled 1.
            plan.Ground(s.settled > 0.5f ? "dirt" : "woodyard", "Trodden camp", Geo.Round(Vector2.zero, Reach(s) * 0.85f, Reach(s) * 0.6f, 11, roll, 0.15f), 0.3f + (1f - s.settled) * 0.4f);
        }

        /// <summary>
        /// The facing of the direction from `from` to `to`, turned a further 90 degrees; the kind
        /// methods pass it as the turn for shelters that point toward the camp's middle.
        /// </summary>
        static float Toward(Vector2 from, Vector2 to) => Geo.Facing(to - from) + 90f;

        /// <summary>
        /// The half-width of the trodden middle; the camp plot is drawn 1.5 wider. Only soldiers
        /// grow with the crew: 12 soldiers give 6 + 4.2 = 10.2.
        /// </summary>
        static float Reach(CampSettings s) => s.kind switch
        {
            CampKind.Soldiers => 6f + s.people * 0.35f,
            CampKind.Caravan  => 6f,
            CampKind.Carters  => 5f,
            CampKind.CharcoalBurners => 6f,
            _ => 4f,
        };

        /// <summary>The camp fire and the fireside: the game's own fire pit, a pot over it, seats
        /// round it - having the company round a fire is what a camp is.</summary>
        public static void Fire(GenPlan plan, GenRoll roll, Vector2 at, int seats, float ring, bool small = false)
        {
            // Uses the Campfire prefab when GenSizes has one, otherwise any fire pit part.
            plan.Put(GenSizes.Has("Campfire") ? "Campfire" : GenParts.Any(roll, GenParts.FirePit), at);
            // Small fires get only the pit: no pot over it and no cook spot.
            if (!small)
            {
                plan.Put(roll.Chance(0.6f) ? "IGC328" : GenParts.Any(roll, GenParts.Cauldron), at + new Vector2(0.15f, 0.35f));
                plan.Spot("cook", GenUse.Cook, at + new Vector2(0.75f, 0.55f), 200f, GenPosture.Kneel, GenTask.Stir)
                    .Work(new Vector2(-0.6f, -0.2f), 0.3f).Needs("pot", "ladle");
            }
            // A random starting bearing, so the first seat is not always in the same place.
            var start = roll.Range(0f, 360f);
            for (var i = 0; i < seats; i++)
            {
                // Seats are spread evenly and each is nudged up to 12 degrees either way; with 6
                // seats they sit 60 degrees apart.
                var d = Geo.Dir(start + i * 360f / seats + roll.Range(-12f, 12f));
                // The 0.62 on y flattens the ring into an ellipse, the same factor Arc uses.
                var at2 = at + new Vector2(d.x * ring, d.y * ring * 0.62f);
                // Only every other place can get a seat: 40% a round, 30% the IGC4 part, 30%
                // nothing. Every place still gets a fire spot.
                if (i % 2 == 0)
                {
                    var seat = roll.Chance(0.4f) ? GenParts.Any(roll, GenParts.Rounds)
                        : roll.Chance(0.5f) ? "IGC4" : null;
                    if (seat != null) plan.Put(seat, at2, roll.Chance(0.5f));
                }
                // The sitter faces the fire, the point the loop's places are spread round.
                plan.Spot("fire", GenUse.Sit, at2, Geo.Facing(at - at2), GenPosture.Sit, GenTask.WarmHands)
                    .Raised(0.25f).Work((at - at2) * 0.6f, 0.3f)
                    .Needs("fire").NoHold().From(d * 0.3f);
            }
        }

        // ---------- The plans each kind carries ----------

        static void Beds(GenPlan plan, GenRoll roll, List<Vector2> places, float headAway = -1f)
        {
            // A camp lies in bedrolls where it has them, small tents where it does not.
            var roll2 = GenParts.Any(roll, GenParts.Bedroll);
            // One bed and one night sleep spot for each point; an empty list lays nothing.
            foreach (var at in places)
            {
                // roll2 only tests whether any bedroll part exists; each bed picks its own part
                // afresh, so beds in one camp can differ. Where none exists, each place gets one
                // of two tent parts.
                if (roll2 != null) plan.Put(GenParts.Any(roll, GenParts.Bedroll), at, roll.Chance(0.5f));
                else plan.Put(roll.Pick("IGC390", "IGC373"), at);
                // A headAway of zero or more gives every bed the same heading; the default of -1
                // makes each bed pick 0 or 180 on its own.
                var head = headAway >= 0f ? headAway : (roll.Chance(0.5f) ? 0f : 180f);
                plan.Spot("sleep", GenUse.Sleep, at, head, GenPosture.Lie, GenTask.Rest).At(GenWhen.Night);
            }
        }

        /// <summary>
        /// Returns n points from angle `from` to `to` on an ellipse of radius r flattened by 0.62,
        /// each jittered up to 6 degrees. With 200 to 340 and n = 3 the base angles are 200, 270
        /// and 340. A single point goes to the middle angle, which also keeps i / (n - 1) from
        /// dividing by zero. n of zero or less gives an empty list.
        /// </summary>
        static List<Vector2> Arc(Vector2 c, float r, float from, float to, int n, GenRoll roll)
        {
            var points = new List<Vector2>();
            for (var i = 0; i < n; i++)
            {
                var a = Mathf.Lerp(from, to, n == 1 ? 0.5f : (float)i / (n - 1)) + roll.Range(-6f, 6f);
                var d = Geo.Dir(a);
                points.Add(c + new Vector2(d.x * r, d.y * r * 0.62f));
            }
            return points;
        }

        /// <summary>A tether line: the game's picket line where one stands, the uprights it is
        /// made of where one does not; the beasts marked along it with their numbered names.</summary>
        static void Tethers(GenPlan plan, GenRoll roll, Vector2 from, Vector2 to, int beasts, string what)
        {
            // No beasts, no line: neither rope, uprights, marks, tend spot nor mud.
            if (beasts <= 0) return;
            // The rope or picket line sits at the midpoint between the two ends.
            plan.Put(GenParts.First("IGC370", "Picket_Line"), (from + to) * 0.5f);            // the rope between the uprights
            // Without the picket line prefab, the uprights are laid at both ends as well.
            if (!GenSizes.Has("Picket_Line"))
            {
                plan.Put("IGC370", from);
                plan.Put("IGC370", to);
            }
            // Marks are spread evenly from end to end, 0.6 below the line, named like "Horse 1"
            // and "Horse 2"; a single beast stands at the middle.
            for (var i = 0; i < beasts; i++)
                plan.Mark("tether", what + " " + (i + 1), Vector2.Lerp(from, to, beasts == 1 ? 0.5f : (float)i / (beasts - 1)) + new Vector2(0f, -0.6f));
            plan.Spot("tend beasts", GenUse.TendAnimal, from + new Vector2(-0.6f, -0.8f), 0f, GenPosture.Stand, GenTask.Rest)
                .Needs("tether line").At(GenWhen.Day);
            // Trodden under them.
            plan.Ground("mud", "Trodden by the beasts",
                Geo.Round((from + to) * 0.5f + new Vector2(0f, -0.6f), (to - from).magnitude * 0.6f + 0.6f, 0.8f, 8, roll, 0.15f), 0.1f);
        }

        static void Watch(GenPlan plan, GenRoll roll, Vector2 at, GenWhen when, string name = "watch")
        {
            // Geo.Facing(at) is the facing of the line from the camp's origin out through the
            // post, so the lookout looks away from the camp.
            plan.Spot(name, GenUse.Watch, at, Geo.Facing(at), GenPosture.Stand, GenTask.Rest)
                .At(when).NotIdle();
        }

        static void Burners(GenPlan plan, CampSettings s, GenRoll roll)
        {
            // Picks the side the kiln stands on; the items laid with -side go on the opposite side
            // of the kiln, toward the fire.
            var side = roll.Chance(0.5f) ? 1f : -1f;
            var kiln = new Vector2(side * 6f, 1.5f);
            plan.Put(roll.Chance(0.75f) ? "Milier_Smoking" : "Milier_Ladder", kiln);
            plan.Spot("tend kiln", GenUse.Work, kiln + new Vector2(-side * 3.4f, -1.2f), Geo.Facing(new Vector2(side, 0.4f)), GenPosture.Stand, GenTask.Sweep)
                .Needs("kiln", "rake").Hours(0f, 0f).NotIdle();
            Watch(plan, roll, kiln + new Vector2(0f, -3.2f), GenWhen.Night, "watch kiln");
            plan.Put(GenParts.Any(roll, GenParts.Ladder), kiln + new Vector2(-side * 3.1f, 0.6f));
            plan.Put(GenParts.Any(roll, GenParts.BarrelWater), kiln + new Vector2(-side * 3.3f, -0.4f));
            plan.Put("lopata", kiln + new Vector2(-side * 3f, -0.9f));             // the shovel for earthing the kiln
            var lodge = new Vector2(-side * 2.6f, 2.2f);
            plan.Put(GenParts.First("IGC392", "Koliba", "LeanTo_Boughs"), lodge, turn: Toward(lodge, Vector2.zero));
            // Up to three beds by the lodge. A crew of zero gives Arc no points, so no beds.
            var n = Mathf.Min(s.people, 3);
            Beds(plan, roll, Arc(lodge, 0.5f, 200f, 340f, n, roll));
            // Two woodpiles, three when settled is above 0.5, spaced 2.8 apart along x on the
            // kiln's side.
            for (var i = 0; i < 2 + (s.settled > 0.5f ? 1 : 0); i++)
                plan.Put(roll.Chance(0.7f) ? "Cordwood_Stack" : "Cordwood_Rounds",
                    new Vector2(side * (2.2f + i * 2.8f), -2.6f - roll.Range(0f, 0.5f)), roll.Chance(0.5f));          // the wood going in
            // An old burned kiln appears only in camps settled above 0.6, and then 60% of the
            // time.
            if (s.settled > 0.6f && roll.Chance(0.6f))
                plan.Put("Milier_Burned", new Vector2(side * 6.5f, -5.5f));
            // Stones scattered beside the kiln.
            StackPlan.Scatter(plan, roll, new[] { "kamienky 3", "kamienky 4", "kamienky 5" },
                kiln + new Vector2(-side * 2.6f, -2f), 1.2f, 0.6f, 5);
        }

        static void Woodcutters(GenPlan plan, CampSettings s, GenRoll roll)
        {
            var tent = new Vector2(roll.Range(-0.6f, 0.6f), 2.3f);
            plan.Put(GenParts.First("IGC392", "LeanTo_Boughs", "LeanTo_Hides"), tent, turn: Toward(tent, Vector2.zero));
            // GetRange keeps only as many of the two lodge places as there are people, all heading
            // 0.
            Beds(plan, roll, new List<Vector2> { tent + new Vector2(-0.45f, 0.15f), tent + new Vector2(0.5f, 0.2f) }.GetRange(0, Mathf.Min(2, s.people)), 0f);
            // The crew beyond two sleeps on the arc, at most four more, so at most six beds in
            // all.
            if (s.people > 2) Beds(plan, roll, Arc(Vector2.zero, 2.7f, 200f, 340f, Mathf.Min(s.people - 2, 4), roll));
            plan.Put(roll.Chance(0.5f) ? "LogPile" : "LogPile_Low", new Vector2(4.2f, 0.6f));     // the timber pile going up
            plan.Put("Cordwood_Stack", new Vector2(-4f, 1.2f));
            var block = new Vector2(-2.8f, -1.6f);
            plan.Put("ChoppingBlock", block);
            plan.Spot("split", GenUse.Work, block + new Vector2(0f, -0.55f), 90f, GenPosture.Stand, GenTask.Chop)
                .Work(new Vector2(0f, 0.5f), 0.35f).Needs("block", "axe").At(GenWhen.Day);
            // Always three stumps, scattered in a strip south of the camp.
            for (var i = 0; i < 3; i++)
                plan.Put(roll.Chance(0.7f) ? "Stump_Fresh" : "Stump_Old",
                    new Vector2(roll.Range(-5f, 5f), roll.Range(-3.5f, -2.2f)));        // fellings in sight
            plan.Put(GenParts.Any(roll, GenParts.Tub), tent + new Vector2(1.6f, -0.5f));
            plan.Ground("woodyard", "Chips", Geo.Round(block, 1.6f, 0.9f, 8, roll, 0.15f), 0.5f);
        }

        static void Carters(GenPlan plan, CampSettings s, GenRoll roll)
        {
            // One wagon per two people, between 1 and 4: 7 people give 3 wagons.
            var wagons = Mathf.Clamp(s.people / 2, 1, 4);
            var side = roll.Chance(0.5f) ? 1f : -1f;
            for (var i = 0; i < wagons; i++)
            {
                // Wagons are centred on x = 0 and spaced 4.2 apart: 3 wagons stand at -4.2, 0 and
                // 4.2.
                var at = new Vector2(-wagons * 2.1f + i * 4.2f + 2.1f, 3f + roll.Range(-0.3f, 0.3f));
                plan.Put(roll.Pick("IGC62", "Sacks_Cart", "IGC327"), at, roll.Chance(0.5f));
                Beds(plan, roll, new List<Vector2> { at + new Vector2(roll.Range(-0.6f, 0.6f), -1.1f) });
            }
            var line = 5.4f;
            // The line runs behind the wagons, from -2 to 2 times the wagon count, with at least
            // one beast even when beasts is 0.
            Tethers(plan, roll, new Vector2(-wagons * 2f, line), new Vector2(wagons * 2f, line),
                Mathf.Max(1, s.beasts), "Draught beast");
            StackPlan.Lay(plan, new StackSettings { kind = StackKind.Goods, size = new Vector2(2.2f, 1.1f), tiers = 2, tidy = 0.6f, workplace = false },
                roll, new Vector2(side * 4.2f, -0.6f), 0f, "Load off the wagon");
            plan.Put("IGC357", new Vector2(-side * 4.4f, -0.3f), side > 0f);
            Watch(plan, roll, new Vector2(side * 2.4f, -2.6f), GenWhen.Night, "watch");
            // Each wagon already has one bed, so the arc holds the rest, up to four: 7 people and
            // 3 wagons give 4 more.
            var crew = Mathf.Max(0, s.people - wagons);
            Beds(plan, roll, Arc(Vector2.zero, 2.6f, 200f, 340f, Mathf.Min(crew, 4), roll));
        }

        static void Bandits(GenPlan plan, CampSettings s, GenRoll roll)
        {
            // The first lean-to is always laid; the second only for more than three people.
            plan.Put(GenParts.First("IGC392", "LeanTo_Hides"), new Vector2(-1.8f, 2.4f), turn: Toward(new Vector2(-1.8f, 2.4f), Vector2.zero));
            if (s.people > 3) plan.Put(GenParts.First("IGC393", "LeanTo_Boughs"), new Vector2(2f, 2.6f), true, Toward(new Vector2(2f, 2.6f), Vector2.zero));
            // Beds use angles 20 to 160, where the other kinds use 200 to 340; at most six.
            Beds(plan, roll, Arc(Vector2.zero, 2.4f, 20f, 160f, Mathf.Min(s.people, 6), roll));
            // Loot goes on a random side; the IGC337 part and the spilled load use -loot.x, so
            // they fall on the other side.
            var loot = new Vector2(roll.Chance(0.5f) ? 3.4f : -3.4f, 0.6f);
            // A prefab loot pile when GenSizes has one, otherwise a goods stack with tidy at only
            // 0.1.
            if (GenSizes.Has("Loot_Pile")) plan.Put("Loot_Pile", loot, turn: Toward(loot, Vector2.zero));
            else StackPlan.Lay(plan, new StackSettings { kind = StackKind.Goods, size = new Vector2(2f, 1f), tiers = 2, tidy = 0.1f, workplace = false },
                roll, loot, 0f, "Loot");
            plan.Put(GenParts.Any(roll, GenParts.Chest), loot + new Vector2(0.4f, -1.1f));
            plan.Put("IGC337", new Vector2(-loot.x * 0.6f, -1.8f));
            if (GenSizes.Has("Load_Spilled"))
                plan.Put("Load_Spilled", new Vector2(-loot.x * 1.3f, roll.Range(-3.4f, -2.6f)), false, roll.Range(0f, 360f));
            if (s.settled > 0.5f && GenSizes.Has("Pelts_Rack"))
                plan.Put("Pelts_Rack", new Vector2(loot.x * 0.4f, 4.4f), turn: Toward(new Vector2(loot.x * 0.4f, 4.4f), Vector2.zero));
            // One to three watches round the camp, day and night.
            for (var i = Mathf.Clamp(s.people / 3, 1, 3); i > 0; i--)
            {
                // Each watch takes its own random bearing on an ellipse 6.5 by 4.5. Their count is
                // people / 3, clamped to 1..3.
                var w = Geo.Dir(roll.Range(0f, 360f));
                Watch(plan, roll, new Vector2(w.x * 6.5f, w.y * 4.5f), GenWhen.Anytime, "watch");
            }
            // At most three horses; with beasts 0 Tethers lays nothing.
            Tethers(plan, roll, new Vector2(-4.6f, -2.4f), new Vector2(-2.4f, -3.2f), Mathf.Min(s.beasts, 3), "Horse");
            // Whatever they did not carry off lies scattered.
            StackPlan.Scatter(plan, roll, new[] { "fragmenty 3", "flasa 1", "pohar 1", "pohar 10", "kosti" }, Vector2.zero, 3f, 1.6f, 4);
        }

        static void Soldiers(GenPlan plan, CampSettings s, GenRoll roll)
        {
            // One tent per three people, between 1 and 8.
            var tents = Mathf.Clamp(s.people / 3, 1, 8);
            for (var i = 0; i < tents; i++)
            {
                var row = i % 2;
                // Tents alternate between two rows, the second 2.6 further north and shifted 2.2
                // east. Each pair moves 4.4: for i = 3, x = -tents * 1.1 + 4.4 + 2.2.
                var at = new Vector2(-tents * 1.1f + (i / 2) * 2.2f * 2 + row * 2.2f, 3.6f + row * 2.6f);
                plan.Put(GenParts.Any(roll, GenParts.Tent), at, roll.Chance(0.5f));
                // Each tent gets two beds in front, both heading 90.
                Beds(plan, roll, new List<Vector2> { at + new Vector2(-0.4f, -1.4f), at + new Vector2(0.5f, -1.5f) }, 90f);
            }
            // The captain's pavilion stands past the tent rows; x is reused for the stores wagon,
            // the stores, the sentries and the horse line. Four tents give x = 8.2.
            var x = tents * 1.2f + 3.4f;
            var cap = new Vector2(x, 4.6f);
            plan.Put(GenParts.Any(roll, GenParts.Pavilion), cap);
            plan.Spot("captain", GenUse.Sleep, cap + new Vector2(0f, 0.3f), 0f, GenPosture.Lie, GenTask.Rest).At(GenWhen.Night).NotIdle();
            plan.Put(roll.Pick("prapor 1", "prapor 2"), cap + new Vector2(-1.6f, -1.2f));
            plan.Spot("guard the captain", GenUse.Watch, cap + new Vector2(-1f, -1.8f), 270f, GenPosture.Stand, GenTask.Rest).NotIdle();
            plan.Put("IGC337", new Vector2(-x * 0.5f, 1.2f));
            plan.Put("IGC337", new Vector2(x * 0.3f, 1.4f), true);
            plan.Put(roll.Pick("IGC62", "IGC327"), new Vector2(-x - 1.5f, 2.5f));   // the stores wagon
            if (GenSizes.Has("Loot_Pile")) plan.Put("Loot_Pile", cap + new Vector2(2.4f, -0.6f), turn: Toward(cap + new Vector2(2.4f, -0.6f), Vector2.zero));
            if (s.settled > 0.4f && GenSizes.Has("Washing_Line"))
            {
                var line = new Vector2(-x * 0.4f, 8.6f);
                plan.Put("Washing_Line", line);
                plan.Spot("hang washing", GenUse.Work, line + new Vector2(0.4f, -0.45f), 90f, GenPosture.Stand, GenTask.Rest)
                    .Work(new Vector2(0f, 0.4f), 1.1f).Needs("washing line").At(GenWhen.Day);
            }
            // The stores beside the wagon: barrels stacked tidily.
            StackPlan.Lay(plan, new StackSettings { kind = StackKind.Barrels, size = new Vector2(1.8f, 0.9f), tiers = 2, tidy = 0.8f, workplace = false },
                roll, new Vector2(-x - 1.3f, 0.4f), 0f, "Stores");
            // A second fire for more than 8 people, since the main fire seats at most 8 soldiers.
            if (s.people > 8) Fire(plan, roll, new Vector2(-x * 0.6f, -0.4f), 6, 1.5f);
            // Sentries at the four points of the camp, facing out.
            var r = x + 3f;
            // West and east sentries stand at x = -(x + 3) and x + 3 with y = 2; south and north
            // ones at x = 0 with y = -4 and 8.
            foreach (var d in new[] { new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(0f, -1f), new Vector2(0f, 1f) })
                Watch(plan, roll, new Vector2(d.x * r, d.y * 6f + 2f), GenWhen.Anytime, "watch");
            // At least two horses, on a line from -x to x at y 9 behind the tents.
            Tethers(plan, roll, new Vector2(-x, 9f), new Vector2(x, 9f), Mathf.Max(2, s.beasts), "Horse");
        }

        static void Caravan(GenPlan plan, CampSettings s, GenRoll roll)
        {
            // One wagon per two people, between 2 and 5.
            var wagons = Mathf.Clamp(s.people / 2, 2, 5);
            // Angles 30 to 330 leave a gap between the first and last wagons. Each wagon's stack
            // sits at 0.72 of its position, on the inner side of the ring.
            foreach (var at in Arc(Vector2.zero, 5f, 30f, 330f, wagons, roll))
            {
                // Wagons with positive x are flipped.
                plan.Put(roll.Pick("IGC62", "IGC62", "Sacks_Cart"), at, at.x > 0f);
                StackPlan.Lay(plan, new StackSettings { kind = roll.Pick(StackKind.Goods, StackKind.Barrels, StackKind.Sacks),
                    size = new Vector2(1.6f, 0.8f), tiers = 2, tidy = 0.8f, workplace = false }, roll, at * 0.72f, 0f, "Bales and casks");
            }
            var cap = new Vector2(0f, 3.4f);
            plan.Put(GenParts.Any(roll, GenParts.Pavilion), cap);
            plan.Spot("merchant", GenUse.Sleep, cap + new Vector2(0f, 0.3f), 0f, GenPosture.Lie, GenTask.Rest).At(GenWhen.Night).NotIdle();
            plan.Put(GenParts.Any(roll, GenParts.Chest), cap + new Vector2(1.2f, -0.9f));
            // Everyone but the merchant sleeps on the arc, at most six.
            Beds(plan, roll, Arc(Vector2.zero, 2.6f, 200f, 340f, Mathf.Min(Mathf.Max(0, s.people - 1), 6), roll));
            Watch(plan, roll, new Vector2(-6.4f, -1.5f), GenWhen.Night, "watch");
            Watch(plan, roll, new Vector2(6.4f, 1f), GenWhen.Night, "watch");
            // At least two packhorses, whatever beasts says.
            Tethers(plan, roll, new Vector2(-4f, -5.6f), new Vector2(4f, -5.6f), Mathf.Max(2, s.beasts), "Packhorse");
        }
    }
}
