/*
 * Lays out a working yard of one of seven trades inside a W-by-D rectangle centred on the origin,
 * where each piece is placed at its offset from that centre. Lay clamps the size, picks the side
 * the layout leans toward, and dispatches on the kind to one private layout method. That method
 * puts parts, work and rest spots, stacks, scatter and ground patches into the GenPlan. Lay then
 * adds the shared yard ground and an optional household mark.
 */
using UnityEngine;

namespace Environment
{
  /* Everything here is working tools and the pile it works through. */
  public static class WorkyardPlan
  {
    /// <summary>
    /// Precondition: plan, s and roll are used without null checks. A kind not matched by the
    /// switch still gets the yard ground and household mark, and nothing else.
    /// </summary>
    public static void Lay(GenPlan plan, WorkyardSettings s, GenRoll roll)
    {
      // The floors keep every layout's fixed offsets inside the rectangle. For example, a size of
      // (3, 6) becomes W = 5, D = 6.
      float W = Mathf.Max(5f, s.size.x), D = Mathf.Max(4f, s.size.y);
      // A waterSide of zero counts as +1. Only Tannery and Stamps receive this sign; the other
      // layouts roll their own side.
      int ws = s.waterSide >= 0 ? 1 : -1;
      switch (s.kind)
      {
        case Workyard.Smithy: Smithy(plan, s, roll, W, D); break;
        case Workyard.Tannery: Tannery(plan, s, roll, W, D, ws); break;
        case Workyard.Sawpit: Sawpit(plan, s, roll, W, D); break;
        case Workyard.Pottery: Pottery(plan, s, roll, W, D); break;
        case Workyard.Carpenter: Carpenter(plan, s, roll, W, D); break;
        case Workyard.OreSorting: Ore(plan, s, roll, W, D); break;
        case Workyard.StampMill: Stamps(plan, s, roll, W, D, ws); break;
      }
      // Laid after the trade's own ground patches, as a full W-by-D box.
      plan.Ground("private", "Yard", Geo.Box(Vector2.zero, W, D), 0.3f);
      // Placed just inside the far (+y) edge, with x drawn from ±0.3W, so for W = 8 it falls
      // between -2.4 and 2.4.
      if (s.household) plan.Mark("household", "Household", new Vector2(roll.Range(-0.3f, 0.3f) * W, D * 0.5f - 0.6f));
    }

    /// <summary>
    /// Shorthand for a block-shaped, unrotated stack whose workplace flag defaults to false.
    /// </summary>
    static void Stack(GenPlan plan, GenRoll roll, StackKind kind, Vector2 at, Vector2 size, int tiers, float tidy, string name, bool work = false)
    {
      StackPlan.Lay(plan, new StackSettings { kind = kind, size = size, tiers = tiers, tidy = tidy, shape = StackShape.Block, workplace = work }, roll, at, 0f, name);
    }

    /* A smith's yard: anvil and tub and hammers out, a grindstone and charcoal where it's worked. */
    static void Smithy(GenPlan plan, WorkyardSettings s, GenRoll roll, float W, float D)
    {
      // This side sign is rolled locally, so the smithy ignores s.waterSide. Every x offset below
      // is multiplied by it to mirror the whole layout.
      float ws = roll.Chance(0.5f) ? 1f : -1f;
      // The anvil sits 1.2 in from the far edge, and the tub is 1.6 nearer the front. Most other
      // pieces hang off these two points.
      Vector2 anvil = new Vector2(ws * W * 0.15f, D * 0.5f - 1.2f);
      Vector2 tub = anvil + new Vector2(-ws * 0.2f, -1.6f);
      // Indoors, the anvil, tub and their pieces are not put, and the smith, striker and bellows
      // spots are skipped. The tub position is still computed, because the grindstone, ash patch
      // and scatter below are placed from it.
      if (!s.indoor)
      {
        plan.Put("IGC316", anvil, false);                                 // anvil
        plan.Put("IGC300", anvil + new Vector2(ws * 1.15f, 0.15f), ws < 0f);
        plan.Put(roll.Chance(0.7f) ? "IGC309" : "IGC41", tub, false);     // tub or bucket of water
        plan.Put(roll.Pick("opravar", "opravar 2"), anvil + new Vector2(-ws * 1.4f, 0.4f), false);
        // The smith and striker are both placed relative to the tub, 0.5 behind and 0.55 in front
        // of it, facing 270 and 90 so they face each other. Only the striker is NotIdle.
        plan.Spot("smith", GenUse.Work, tub + new Vector2(0f, 0.5f), 270f, GenPosture.Stand, GenTask.Hammer)
          .Work(new Vector2(0f, -0.45f), 0.45f).Needs("anvil", "hammer").At(GenWhen.Day).Hours(6f, 18f);
        plan.Spot("striker", GenUse.Work, tub + new Vector2(0f, -0.55f), 90f, GenPosture.Stand, GenTask.Hammer)
          .Work(new Vector2(0f, 0.5f), 0.45f).Needs("anvil", "sledge").At(GenWhen.Day).Hours(6f, 18f).NotIdle();
        plan.Spot("bellows", GenUse.Work, anvil + new Vector2(ws * 1.15f, -0.5f), 90f, GenPosture.Stand, GenTask.Stir)
          .Needs("bellows", "").At(GenWhen.Day).NotIdle();
      }
      // The grindstone and its grind spot are placed whether indoors or not.
      plan.Put("IGC320", tub + new Vector2(-ws * 1.1f, 0.3f), false);     // grindstone
      plan.Put("IGC317", anvil + new Vector2(-ws * 2.6f, -0.4f), ws > 0f);
      plan.Spot("grind", GenUse.Work, anvil + new Vector2(-ws * 2.6f, -0.95f), 90f, GenPosture.Stand, GenTask.Scrub)
        .Needs("grindstone", "").At(GenWhen.Day);
      Stack(plan, roll, StackKind.Charcoal, anvil + new Vector2(ws * 2.6f, -0.2f), new Vector2(1.4f, 0.8f), 2, 0.3f, "Charcoal");
      plan.Put("IGC326", anvil + new Vector2(ws * 2.4f, -1.3f), false);
      /* A horse is tethered outside to be shod. */
      Vector2 outside = new Vector2(-ws * W * 0.3f, -D * 0.5f + 1.4f);
      // Here and at the farrier spot, the flag and heading follow the side sign, so the layout
      // stays consistent when mirrored.
      plan.Put("IGC338", outside, ws > 0f);
      plan.Mark("tether", "Horse to shoe", outside + new Vector2(0f, -0.7f));
      plan.Spot("farrier", GenUse.TendAnimal, outside + new Vector2(ws * 0.9f, -0.9f), ws > 0f ? 180f : 0f,
        GenPosture.Kneel, GenTask.Hammer).Needs("horse", "hammer").At(GenWhen.Day).NotIdle();
      // 60% of smithies get a lying or broken wheel near the +x or -x edge, depending on the side.
      if (roll.Chance(0.6f))
        plan.Put(roll.Pick("Wheel_Lying", "Wheel_Broken"), new Vector2(ws * W * 0.35f, -D * 0.1f), false);
      StackPlan.Scatter(plan, roll, new[] { "kamienky 1", "kamienky 2", "dreveny fragment 22" }, tub, 1.2f, 0.6f, 4);
      // The bench part and its sit spot share an x. The spot is 0.05 lower, and From gives a 0.4
      // approach offset toward the yard.
      plan.Put(GenParts.Any(roll, GenParts.Bench), new Vector2(-ws * W * 0.35f, D * 0.5f - 0.5f), false);
      plan.Spot("bench", GenUse.Sit, new Vector2(-ws * W * 0.35f, D * 0.5f - 0.55f), 270f, GenPosture.Sit, GenTask.Rest)
        .From(new Vector2(0f, -0.4f));
      // The trodden dirt is a rough 10-point round, offset slightly toward the far edge. The ash
      // patch sits around the tub.
      plan.Ground("dirt", "Smithy yard", Geo.Round(new Vector2(0f, D * 0.1f), W * 0.45f, D * 0.42f, 10, roll, 0.15f), 0.1f);
      plan.Ground("ash", "Ash and scale", Geo.Round(tub + new Vector2(0f, 0.6f), 1.6f, 1.1f, 8, roll, 0.15f), 0f);
    }

    /* A tannery along with its yard: tan pits in a row, a shaving beam, racks for what's drying,
       the water and the bark - which is why the flies are there. */
    static void Tannery(GenPlan plan, WorkyardSettings s, GenRoll roll, float W, float D, int ws)
    {
      // The pits, water barrel, bucket, fly swarm and mud are all shifted toward the water side by
      // 0.18W. The beam, racks and bark go to the opposite side.
      float downhill = ws * W * 0.18f;
      // The returned name is compared with "Tub" below, which decides between random tubs and pit
      // parts.
      string pit = GenParts.First("Tub", "Tan_Pit");
      // per is the number of pit tiers down the yard: for D = 6, floor(3.75) - 1 = 2; for D = 8,
      // it is 4. A small yard such as D = 4 gives 1, which is clamped up to 2. rows fixes two
      // side-by-side columns.
      int rows = 2, per = Mathf.Clamp(Mathf.FloorToInt(D / 1.6f) - 1, 2, 4);
      for (int r = 0; r < per; r++)
        for (int c = 0; c < rows; c++)
        {
          // Each tier steps 1.35 down from 1.3 inside the far edge. Each column steps 1.5 toward
          // the water side.
          Vector2 at = new Vector2(downhill + ws * c * 1.5f, D * 0.5f - 1.3f - r * 1.35f);
          // With pit parts, only the first tier may take the name chosen from Tan_Pit or Lime_Pit.
          // Every later tier is a Tan_Pit.
          string part = pit == "Tub" ? GenParts.Any(roll, GenParts.Tub) : (r == 0 ? GenParts.First("Tan_Pit", "Lime_Pit") : "Tan_Pit");
          plan.Put(part, at, roll.Chance(0.5f));
          // Only the first column's even tiers get a kneeling spot, on the far side from the
          // water. For per = 4, that means tiers 0 and 2.
          if (c == 0 && r % 2 == 0)
            plan.Spot("pits", GenUse.Work, at + new Vector2(-ws * 0.8f, 0f), ws > 0 ? 0f : 180f, GenPosture.Kneel, GenTask.Stir)
              .Needs("pit", "hook").At(GenWhen.Day).Hours(6f, 18f);
        }
      Vector2 beam = new Vector2(-ws * W * 0.1f, D * 0.05f);
      plan.Put(GenParts.First("Trestle", "FleshingBeam"), beam, ws < 0);
      // The heading is 0 or 180 by side. The work point offset is mirrored by ws, so it lands back
      // on the beam.
      plan.Spot("flesh", GenUse.Work, beam + new Vector2(-ws * 0.9f, -0.3f), ws > 0 ? 0f : 180f, GenPosture.Stand, GenTask.Scrub)
        .Work(new Vector2(ws * 0.55f, 0.25f), 0.5f).Needs("beam", "fleshing knife").At(GenWhen.Day).Hours(6f, 18f);
      // For W = 8, floor(3.2) gives three racks along the edge away from the water, each 1.5 lower
      // than the last.
      int racks = Mathf.Clamp(Mathf.FloorToInt(W / 2.5f), 2, 4);
      for (int i = 0; i < racks; i++)
        plan.Put(roll.Chance(0.7f) ? "IGC339" : GenParts.First("IGC339", "Pelts_Rack"),
          new Vector2(-ws * W * 0.42f, D * 0.4f - i * 1.5f), roll.Chance(0.5f));
      Vector2 bark = new Vector2(-ws * W * 0.25f, -D * 0.32f);
      // Falls back to a brushwood stack labelled as bark when GenSizes does not report a
      // Bark_Heap.
      if (GenSizes.Has("Bark_Heap")) plan.Put("Bark_Heap", bark, false);
      else Stack(plan, roll, StackKind.Brushwood, bark, new Vector2(1.8f, 0.9f), 2, 0.3f, "Oak bark");
      plan.Put(GenParts.Any(roll, GenParts.BarrelWater), new Vector2(downhill, -D * 0.35f), false);
      plan.Put(GenParts.Any(roll, GenParts.Bucket), new Vector2(downhill + ws * 0.8f, -D * 0.38f), false);
      StackPlan.Scatter(plan, roll, GenParts.Hide, beam + new Vector2(0f, -1.2f), 1.2f, 0.4f, 2);
      plan.Put("Fly Swarm", new Vector2(downhill, 0f), false);            // the tell is here whatever the worker
      // Unlike the dirt patch below, the mud patch passes no final number.
      plan.Ground("mud", "Tannery mud", Geo.Round(new Vector2(downhill, D * 0.1f), W * 0.3f, D * 0.42f, 10, roll, 0.15f));
      plan.Ground("dirt", "Yard", Geo.Round(new Vector2(-ws * W * 0.2f, 0f), W * 0.32f, D * 0.4f, 9, roll, 0.15f), 0.2f);
    }

    /* The saw-pit: two sawyers working the log, logs in for sawing, boards stacked to season,
       fresh boards out when it's busy. */
    static void Sawpit(GenPlan plan, WorkyardSettings s, GenRoll roll, float W, float D)
    {
      // Both choices of centre piece share this point. The same GenSizes check sets the top
      // sawyer's raised height: 0.55 over a pit, 0.4 over a trestle.
      Vector2 bench = new Vector2(0f, D * 0.05f);
      bool pit = GenSizes.Has("Sawpit");
      plan.Put(pit ? "Sawpit" : "Trestle", bench, false);
      // The top sawyer and the pit man stand 0.57 apart, facing 270 and 90, and both need the same
      // pit saw. Only the pit man is NotIdle.
      plan.Spot("top sawyer", GenUse.Work, bench + new Vector2(-0.3f, 0.12f), 270f, GenPosture.Stand, GenTask.Scrub)
        .Raised(pit ? 0.55f : 0.4f).Work(new Vector2(0.1f, -0.2f), 0.3f).Needs("pit saw", "saw").At(GenWhen.Day).Hours(6f, 18f);
      plan.Spot("pit man", GenUse.Work, bench + new Vector2(-0.3f, -0.45f), 90f, GenPosture.Stand, GenTask.Scrub)
        .Work(new Vector2(0.1f, 0.2f), 0.8f).Needs("pit saw", "saw").At(GenWhen.Day).Hours(6f, 18f).NotIdle();
      Stack(plan, roll, StackKind.Timber, new Vector2(-W * 0.3f, D * 0.32f), new Vector2(3.2f, 1.2f), 3, 0.7f, "Logs to saw");
      Stack(plan, roll, StackKind.Planks, new Vector2(W * 0.28f, D * 0.3f), new Vector2(2.4f, 1f), 2, 0.9f, "Boards seasoning");
      // The third stack appears only when busy is above 0.4. A value of exactly 0.4 gets no fresh
      // boards.
      if (s.busy > 0.4f)
        Stack(plan, roll, StackKind.Planks, new Vector2(W * 0.3f, -D * 0.2f), new Vector2(1.6f, 0.8f), 1, 0.6f, "Fresh boards");
      StackPlan.Scatter(plan, roll, GenParts.Plank, new Vector2(0f, -D * 0.3f), W * 0.25f, 0.4f, 2);   // cut-off ends
      plan.Ground("woodyard", "Sawdust", Geo.Round(bench, 2.6f, 1.3f, 10, roll, 0.15f), 0.8f);
      plan.Ground("dirt", "Trodden", Geo.Round(new Vector2(0f, D * 0.1f), W * 0.45f, D * 0.42f, 10, roll, 0.15f), 0.35f);
    }

    /* A potter's yard: the kiln with brushwood and split wood, the wheel by the clay,
       ware drying on the racks and more stacked for market. */
    static void Pottery(GenPlan plan, WorkyardSettings s, GenRoll roll, float W, float D)
    {
      // A locally rolled side, as in the smithy: the kiln goes to one side and the wheel to the
      // other.
      float ws = roll.Chance(0.5f) ? 1f : -1f;
      Vector2 kiln = new Vector2(ws * W * 0.28f, D * 0.25f);
      plan.Put(GenParts.First("IGC1001", "Kiln_Pottery"), kiln, false);
      // The stoker has hours from 5 to 22 but no At call, unlike the daytime spots elsewhere.
      plan.Spot("stoke", GenUse.Work, kiln + new Vector2(0f, -1.2f), 90f, GenPosture.Kneel, GenTask.Stir)
        .Needs("kiln", "").Hours(5f, 22f).NotIdle();
      Stack(plan, roll, StackKind.Brushwood, kiln + new Vector2(ws * 0.2f, 1.6f), new Vector2(2.2f, 0.8f), 2, 0.6f, "Brushwood for the firing");
      Stack(plan, roll, StackKind.SplitWood, kiln + new Vector2(-ws * 2.2f, 1.2f), new Vector2(2f, 0.6f), 1, 0.7f, "Kiln wood");
      Vector2 wheel = new Vector2(-ws * W * 0.25f, D * 0.2f);
      if (GenSizes.Has("PotterWheel")) plan.Put("PotterWheel", wheel, ws > 0f);
      else plan.Put("IGC1041", wheel, false);
      // The spot sits 0.35 toward the kiln side of the wheel. The work offset of -ws * 0.35 brings
      // the work point back onto the wheel.
      plan.Spot("potter", GenUse.Work, wheel + new Vector2(ws * 0.35f, 0.08f), ws > 0f ? 180f : 0f, GenPosture.Sit, GenTask.Stir)
        .Raised(0.3f).Work(new Vector2(-ws * 0.35f, -0.05f), 0.4f).Needs("wheel", "").At(GenWhen.Day).Hours(6f, 18f);
      // The clay heap is put only when GenSizes reports it, with no fallback. The tub beside it is
      // always put.
      if (GenSizes.Has("Clay_Heap")) plan.Put("Clay_Heap", wheel + new Vector2(-ws * 1.6f, -0.6f), false);
      plan.Put(GenParts.Any(roll, GenParts.Tub), wheel + new Vector2(-ws * 0.9f, -0.9f), false);
      string rack = GenParts.First("IGC1027", "Pots_Drying");   // the bench of pots put up to dry
      // The two racks sit on the far edge 1.9 apart. For W = 8 and ws = 1, they are at x = -0.4
      // and x = 1.5.
      for (int i = 0; i < 2; i++) plan.Put(rack, new Vector2(-ws * (W * 0.05f - i * 1.9f), D * 0.42f), roll.Chance(0.5f));
      // Laid through StackPlan.Lay directly rather than Stack, so no tiers value is set here.
      StackPlan.Lay(plan, new StackSettings { kind = StackKind.Pots, shape = StackShape.Block, size = new Vector2(2.2f, 0.9f), tidy = 0.8f, workplace = false },
        roll, new Vector2(0f, -D * 0.25f), 0f, "Ware for market");
      StackPlan.Scatter(plan, roll, new[] { "fragmenty 1", "fragmenty 3", "fragmenty 4", "tanier 4" }, new Vector2(ws * W * 0.38f, -D * 0.3f), 0.7f, 0.4f, 6);
      plan.Ground("dirt", "Clay-trodden yard", Geo.Round(new Vector2(0f, D * 0.05f), W * 0.44f, D * 0.42f, 10, roll, 0.15f), 0.15f);
      plan.Ground("ash", "Ash by the kiln", Geo.Round(kiln + new Vector2(0f, -0.9f), 1.3f, 0.7f, 8, roll, 0.15f));
    }

    /* A joiner's yard: trestle and workbench, timber and boards stacked, a ladder by the bench,
       off-cuts round the trestle. */
    static void Carpenter(GenPlan plan, WorkyardSettings s, GenRoll roll, float W, float D)
    {
      float ws = roll.Chance(0.5f) ? 1f : -1f;
      Vector2 trestle = new Vector2(ws * W * 0.1f, -D * 0.05f);
      plan.Put("Trestle", trestle, roll.Chance(0.5f));
      // The x offset of 0.2 is not multiplied by ws, so the hewing spot sits to the same side of
      // the trestle either way.
      plan.Spot("hew", GenUse.Work, trestle + new Vector2(0.2f, -0.55f), 90f, GenPosture.Stand, GenTask.Chop)
        .Work(new Vector2(0f, 0.45f), 0.5f).Needs("trestle", "broadaxe").At(GenWhen.Day).Hours(6f, 18f);
      Vector2 bench = new Vector2(-ws * W * 0.28f, D * 0.3f);             // the joiner's workbench
      plan.Put("IGC134", bench, false);
      plan.Spot("bench", GenUse.Work, bench + new Vector2(0f, -0.55f), 90f, GenPosture.Stand, GenTask.Hammer)
        .Work(new Vector2(0f, 0.45f), 0.55f).Needs("workbench", "mallet").At(GenWhen.Day).Hours(6f, 18f);
      Stack(plan, roll, StackKind.Timber, new Vector2(ws * W * 0.25f, D * 0.33f), new Vector2(3f, 1.1f), 2, 0.6f, "Beams");
      Stack(plan, roll, StackKind.Planks, new Vector2(-ws * W * 0.3f, -D * 0.25f), new Vector2(2.2f, 0.9f), 2, 0.8f, "Boards");
      // The ladder stands 1.4 beyond the workbench on the outer side.
      plan.Put(GenParts.Any(roll, GenParts.Ladder), bench + new Vector2(-ws * 1.4f, 0.2f), false);
      plan.Put("ChoppingBlock", new Vector2(ws * W * 0.33f, -D * 0.3f), false);
      StackPlan.Scatter(plan, roll, GenParts.Scraps, trestle + new Vector2(0f, -0.3f), 1.4f, 0.5f, 6);
      plan.Ground("woodyard", "Shavings", Geo.Round(trestle, 2.2f, 1.2f, 9, roll, 0.15f), 0.6f);
      plan.Ground("dirt", "Yard", Geo.Round(Vector2.zero, W * 0.45f, D * 0.42f, 10, roll, 0.15f), 0.3f);
    }

    /* The ore-sorting floor: the ore heap, hands picking it over at the tables, a knocking stone
       for breaking it, baskets ready to carry it off. */
    static void Ore(GenPlan plan, WorkyardSettings s, GenRoll roll, float W, float D)
    {
      Vector2 ore = new Vector2(0f, D * 0.3f);
      if (GenSizes.Has("Ore_Heap")) plan.Put("Ore_Heap", ore, false);
      else Stack(plan, roll, StackKind.Stones, ore, new Vector2(2.6f, 1.2f), 3, 0.2f, "Ore tipped out");
      // This is the only part in the file put with a constant true flag. Its position is not
      // mirrored.
      plan.Put("IGC144", ore + new Vector2(2f, -0.3f), true);             // barrow off to one side
      // For W = 10 there are 3 tables, centred in equal slots at x = -5 + 10 * (c + 0.5) / 3,
      // which gives -3.33, 0 and 3.33. A W below 6.4 gets one table at the centre.
      int tables = Mathf.Clamp(Mathf.FloorToInt(W / 3.2f), 1, 3);
      for (int c = 0; c < tables; c++)
      {
        Vector2 at = new Vector2(-W * 0.5f + W * (c + 0.5f) / tables, -D * 0.05f);
        plan.Put(GenParts.First("IGC1031", "Ore_Table"), at, false);       // the dressing bench the ore is picked out on
        // side takes -1 and then 1, giving two raised seated sorters per table, 0.45 either side
        // of the table's centre line.
        for (int side = -1; side <= 1; side += 2)
          plan.Spot("sort", GenUse.Work, at + new Vector2(side * 0.45f, -0.45f), 90f, GenPosture.Sit, GenTask.Scrub)
            .Raised(0.3f).Work(new Vector2(0f, 0.4f), 0.55f).Needs("sorting table", "").At(GenWhen.Day).Hours(6f, 17f);
        plan.Put(GenParts.Any(roll, GenParts.Bench), at + new Vector2(0f, -0.5f), false); // rough bench for the sorters
      }
      // The variable is named kindling, but it holds the knocking stone's position, which the
      // break-ore spot and pebble scatter share.
      Vector2 kindling = new Vector2(-W * 0.3f, D * 0.25f);
      plan.Put("kamen 2", kindling, false);                                // the knocking stone
      plan.Spot("break ore", GenUse.Work, kindling + new Vector2(0f, -0.5f), 90f, GenPosture.Kneel, GenTask.Hammer)
        .Work(new Vector2(0f, 0.4f), 0.25f).Needs("knocking stone", "hammer").At(GenWhen.Day).Hours(6f, 17f);
      StackPlan.Scatter(plan, roll, GenParts.Pebbles, kindling, 0.8f, 0.4f, 4);
      // Three carrying pieces in a row, 0.7 apart. Each is a random basket or IGC304 with even
      // odds.
      for (int cl = 0; cl < 3; cl++)
        plan.Put(roll.Chance(0.5f) ? GenParts.Any(roll, GenParts.Basket) : "IGC304", new Vector2(W * 0.3f + cl * 0.7f, -D * 0.33f), false);
      plan.Put(GenSizes.Has("Halda_Old") ? "Halda_Old" : "Cairn", new Vector2(W * 0.38f, D * 0.3f), false); // the spoil heap
      // A watch spot near the front corner, facing 45 degrees into the yard.
      plan.Spot("overseer", GenUse.Watch, new Vector2(-W * 0.42f, -D * 0.25f), 45f, GenPosture.Stand, GenTask.Rest)
        .At(GenWhen.Day).Hours(6f, 17f).NotIdle();
      // The sorting floor is a plain box slightly smaller than the yard, not a rough round.
      plan.Ground("dirt", "Sorting floor", Geo.Box(new Vector2(0f, D * 0.05f), W * 0.9f, D * 0.85f));
    }

    /* The stamp mill and the washing troughs it feeds: ore at one end, troughs where the mud comes
       off the stones, a water barrel. Indoors the stamps themselves are left out. */
    static void Stamps(GenPlan plan, WorkyardSettings s, GenRoll roll, float W, float D, int ws)
    {
      Vector2 front = new Vector2(ws * W * 0.3f, D * 0.15f);
      // Indoors the battery is not put, but the feed spot and the ore beside it are still laid at
      // the same point.
      if (!s.indoor) plan.Put(GenSizes.Has("Stamp_Battery") ? "Stamp_Battery" : "Mill_Hopper", front, false); // stamps in a battery
      plan.Spot("feed stamps", GenUse.Work, front + new Vector2(-ws * 1.3f, 0.2f), ws > 0 ? 0f : 180f, GenPosture.Stand, GenTask.Dig)
        .Needs("stamps", "shovel").Hours(5f, 21f);
      // The ore sits 2.6 back from the stamps, away from the water side. The feeder stands between
      // the two.
      Vector2 bins = front + new Vector2(-ws * 2.6f, 0.5f);
      if (GenSizes.Has("Ore_Heap")) plan.Put("Ore_Heap", bins, false);
      else Stack(plan, roll, StackKind.Stones, bins, new Vector2(2f, 1f), 2, 0.2f, "Ore for the stamps");
      // For D = 6, floor(2.5) gives 2 troughs, stepping 1.4 toward the front. A D below 4.8 still
      // gets one.
      int troughs = Mathf.Clamp(Mathf.FloorToInt(D / 2.4f), 1, 3);
      for (int k = 0; k < troughs; k++)
      {
        Vector2 at = new Vector2(ws * W * 0.12f, -D * 0.15f - k * 1.4f);
        plan.Put("WashTrough", at, ws < 0);
        plan.Spot("wash", GenUse.Work, at + new Vector2(0f, -0.55f), 90f, GenPosture.Stand, GenTask.Scrub)
          .Work(new Vector2(0f, 0.4f), 0.45f).Needs("washing trough", "rake").At(GenWhen.Day).Hours(6f, 18f);
      }
      plan.Put("IGC144", new Vector2(-ws * W * 0.35f, -D * 0.1f), false); // barrow up to the feed-hole
      plan.Put(GenParts.Any(roll, GenParts.BarrelWater), front + new Vector2(ws * 1.4f, -1.1f), false);
      // The slimes patch is centred under the troughs' column, reaching toward the front edge.
      plan.Ground("mud", "Slimes", Geo.Round(new Vector2(ws * W * 0.12f, -D * 0.25f), W * 0.25f, D * 0.3f, 9, roll, 0.15f));
      plan.Ground("dirt", "Floor", Geo.Round(new Vector2(0f, D * 0.1f), W * 0.45f, D * 0.4f, 9, roll, 0.15f), 0.05f);
    }
  }
}
