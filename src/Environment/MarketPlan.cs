using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Environment
{
    // One stall: its trade, which way it opens, and whether it is a booth of boards
    // rather than trestles under an awning.
    [Serializable]
    public class StallSettings
    {
        public Trade trade;
        [Tooltip("Open toward the front (the open side toward the view) or toward the back.")]
        public bool opensBack;
        [Tooltip("A booth of boards with a roof, built to stay, in place of trestles and an awning.")]
        public bool booth;
    }

    [Serializable]
    public class MarketSettings
    {
        public MarketKind kind = MarketKind.MarketTown;
        [Tooltip("The square, world units: along it and across it.")]
        public Vector2 size = new(40f, 18f);
        [Tooltip("How full it is: 1 a fair day, low an ordinary morning.")]
        [Range(0f, 1f)] public float busy = 0.8f;
        [Tooltip("A well in the square.")]
        public bool well = true;
        [Tooltip("The trades there, in rows of their own. Empty: those of its kind.")]
        public List<Trade> trades = new();
        [Tooltip("Plank booths with roofs among the stalls. Off where the square lies turned: the booths are the pack's, drawn one way only.")]
        public bool booths = true;
        [Tooltip("Its ground trodden to dirt. Off where the square has its own.")]
        public bool trodden = true;
        // Whether a point is free ground; null where anything goes.
        [NonSerialized] public System.Func<Vector2, bool> fits;
    }

    public static class MarketPlan
    {
        public static readonly Trade[] FairTrades =
        {
            Trade.Vegetables, Trade.Pots, Trade.Bread, Trade.Meat, Trade.Leather, Trade.Ironware, Trade.Cloth,
        };
        /// <summary>
        /// A trade listed twice gets two runs in Sequence, so Cloth shows up twice as often here.
        /// </summary>
        public static readonly Trade[] TownTrades =
        {
            Trade.Bread, Trade.Meat, Trade.Cloth, Trade.Cloth, Trade.Salt, Trade.Ironware, Trade.Leather, Trade.Pots, Trade.Vegetables,
        };
        public static readonly Trade[] MiningTrades =
        {
            Trade.Bread, Trade.Meat, Trade.MiningTools, Trade.Ironware, Trade.Salt, Trade.Cloth, Trade.Leather, Trade.Vegetables, Trade.Pots,
        };

        // The trades laid on the ground rather than on a stall: vegetables and pots.
        public static bool Ground(Trade t) => t == Trade.Vegetables || t == Trade.Pots;

        // The height of a stall's boards.
        const float TableTop = 0.55f;

        // A stall, with its owner: its frame, the goods laid over it, a seller on the open
        // side and a browser on the other, his claim on it. Returns the width it takes.
        public static float Stall(GenPlan plan, StallSettings s, GenRoll roll, Vector2 at,
                                  string name, int n = 1)
        {
            // Ground trades return here, before any booth choice, so their booth flag is ignored.
            if (Ground(s.trade))
                return GroundSeller(plan, s.trade, roll, at, s.opensBack, name, n);
            float toward = s.opensBack ? -1f : 1f;
            bool booth = s.booth && GenSizes.Has("IGC386");
            string frame = booth ? roll.Pick("IGC386", "IGC387")
                                 : GenParts.First("TentRoof", new[] { s.trade == Trade.Cloth ? "Stall_Red" : "Stall_Linen" });
            // A booth is never turned, which is why booths are only offered to stalls opening
            // front.
            float flip = s.opensBack && !booth ? 180f : 0f;
            // Salt and iron sometimes under a bare frame, without its awning.
            if (!booth && (s.trade == Trade.Salt || s.trade == Trade.Ironware || s.trade == Trade.MiningTools)
                && roll.Chance(0.5f))
                frame = GenParts.First(frame, new[] { "Stall_Bare" });
            float span = GenParts.W(frame);
            // The depth is at least 0.35, so a thin frame still puts the seller and the browser
            // clear of it. For example, D 0.2 gives deep 0.35, and the seller stands 0.625 out.
            float deep = Mathf.Max(0.35f, GenParts.D(frame));
            int pile = plan.Pile(name, at, Geo.Box(at, span * 0.85f, deep, 0f), 2f, GenMaterial.Wood, true);
            plan.Part(pile, frame, at, 0f, 0, false, flip);
            // Only the plain awning frame gets a table. When no table piece is found, IGC131 is
            // used.
            if (frame == "TentRoof") plan.Part(pile, GenParts.Any(roll, GenParts.Table) ?? "IGC131",
                                               at + new Vector2(0f, 0.1f), 0f, 1, false, 0f);
            // Under a booth's roof the goods lie low, in a row behind the frame.
            float shelf = booth ? 0f : TableTop;
            // The row goes behind the booth, at half its depth plus 0.35. For example, deep 1.0
            // puts it 0.85 back.
            Vector2 row = booth ? at + new Vector2(0f, -deep * 0.5f - 0.35f) : at;
            Goods(plan, pile, s.trade, roll, row, span * 0.75f, shelf, booth);
            // The seller stands on the open side, up to a quarter span off centre. For example,
            // span 2 and deep 1 give x within ±0.5 and y 0.95 out.
            Vector2 man = at + new Vector2(roll.Range(-0.25f, 0.25f) * span, toward * (deep * 0.5f + 0.45f));
            // The work offset points back at the boards, at table height.
            plan.Spot("sell", GenUse.Sell, man, toward > 0f ? 270f : 90f, GenPosture.Stand, GenTask.Rest)
                .Needs("stall", "").Hours(7f, 17f).At(GenWhen.Day).Work(new Vector2(0f, -toward * 0.45f), TableTop);
            if (roll.Chance(0.5f))
                plan.Put(GenParts.Any(roll, GenParts.Stool), man + new Vector2(span * 0.35f, toward * 0.15f), false, 0f);
            // The browser stands on the far side from the seller, facing the other way.
            Vector2 look = at + new Vector2(roll.Range(-0.3f, 0.3f) * span, -toward * (deep * 0.5f + 0.4f));
            plan.Spot("browse", GenUse.Any, look, toward > 0f ? 90f : 270f,
                      GenPosture.Lean, GenTask.Rest).Leaning(2).Hours(7f, 17f).At(GenWhen.Day).Raised(TableTop);
            Extras(plan, s.trade, roll, at, span, deep, toward);
            // This box is moved 0.35 toward the open side, so the seller's spot falls inside it
            // and the browser's lies just outside.
            plan.Ground("private", name, Geo.Box(at + new Vector2(0f, toward * 0.35f), span + 0.6f, deep + 1.1f, 0f), 0.3f);
            plan.Mark("owner", name + " owner", man);
            // Square moves along the row by this width.
            return span;
        }

        // The goods over a stall's boards: the trade's first piece in a row where the pack
        // ships it and it is wide enough, else the trade's pieces mixed; a booth adds two
        // baskets or crates beneath.
        private static void Goods(GenPlan plan, int pile, Trade t, GenRoll roll, Vector2 board, float span, float top, bool booth)
        {
            void Row(string[] family, int count, float lift)
            {
                // Pieces are spread evenly with centres at (i+0.5)/count. For example, span 1.5
                // and count 3 put them at -0.5, 0 and 0.5. A null pick leaves a gap.
                for (int i = 0; i < count; i++)
                {
                    string g = GenParts.Any(roll, family);
                    if (g != null) plan.Part(pile, g,
                        board + new Vector2(-span * 0.5f + span * (i + 0.5f) / count + roll.Range(-0.05f, 0.05f), roll.Range(-0.04f, 0.04f)),
                        lift, 2, roll.Chance(0.5f));
                }
            }
            string[] family = t switch
            {
                Trade.Cloth => new[] { "Cloth_Bolts", "IGC23" },
                Trade.Bread => new[] { "chleba", "chleba", "jedlo 2" },
                Trade.Meat => new[] { "jedlo 9", "jedlo 10", "jedlo 9" },
                Trade.Salt => new[] { "Salt_Blocks", "IGC27" },
                Trade.Ironware => new[] { "Iron_Goods", "kladivo", "IGC113" },
                Trade.Leather => new[] { "medvedia koza 3", "medvedia koza 5" },
                Trade.MiningTools => new[] { "Mining_Tools", "kladivo", "tyc" },
                _ => GenParts.Pot,
            };
            string pick = family[0];
            // This takes the one-piece row. For example, span 1.8 with a piece 0.6 wide gives 3.
            if (GenSizes.Has(pick) && GenParts.W(pick) > 0.5f)
            {
                int count = Mathf.Max(1, Mathf.RoundToInt(span / GenParts.W(pick)));
                Row(new[] { pick }, count, top);
            }
            else
                Row(family, Mathf.Max(2, Mathf.RoundToInt(span / 0.35f)), top);
            if (booth)
                Row(t == Trade.Bread ? GenParts.Basket : GenParts.Crate, 2, 0f);
        }

        // The articles a trade sets about its stall.
        private static void Extras(GenPlan plan, Trade t, GenRoll roll, Vector2 at,
                                   float w, float d, float toward)
        {
            // Set 0.45 past either end of the frame, chosen at random, and nudged toward the open
            // side.
            Vector2 side = at + new Vector2((w * 0.5f + 0.45f) * (roll.Chance(0.5f) ? 1f : -1f), toward * 0.2f);
            switch (t)
            {
                case Trade.Meat:
                    // Meat hung to dry beside it, a chopping block before it and the one
                    // who works it.
                    plan.Put(GenSizes.Has("susenie mesa") ? "susenie mesa" : "IGC128", side, false, 0f);
                    // The block stands 0.9 out, past the seller at 0.45, and the chopper stands
                    // 0.45 beyond it.
                    plan.Put("IGC52", at + new Vector2(-w * 0.3f, toward * (d * 0.5f + 0.9f)), false, 0f);
                    plan.Spot("chop", GenUse.Work, at + new Vector2(-w * 0.3f, toward * (d * 0.5f + 1.35f)),
                              toward > 0f ? 270f : 90f, GenPosture.Stand, GenTask.Chop).Needs("block", "cleaver").At(GenWhen.Day).NotIdle();
                    break;
                case Trade.Leather:
                    plan.Put(GenParts.First("IGC339", new[] { "Pelts_Rack" }), side, false, 0f);
                    break;
                case Trade.Ironware:
                case Trade.MiningTools:
                    plan.Put(roll.Pick("opravar", "opravar 2"), side, false, 0f);
                    break;
                case Trade.Bread:
                    plan.Put(GenParts.Any(roll, GenParts.Basket), side, false, 0f);
                    break;
                case Trade.Cloth:
                    if (roll.Chance(0.5f)) plan.Put(GenParts.Any(roll, GenParts.Chest),
                        at + new Vector2(w * 0.3f, toward * (d * 0.5f + 0.8f)), false, 0f);
                    break;
                case Trade.Salt:
                    plan.Put(GenParts.Any(roll, GenParts.Barrel), side, false, 0f);
                    break;
            }
        }

        // The ground trades' sellers: pots or full baskets laid out on the ground, straw
        // under the pots where the pack ships it, and the one selling sat on a stool by
        // them on the open side.
        private static float GroundSeller(GenPlan plan, Trade t, GenRoll roll, Vector2 at,
                                          bool opensBack, string name, int n)
        {
            float toward = opensBack ? -1f : 1f;
            // The width is rolled, not taken from a frame, and it is returned so the row moves on
            // by it.
            float span = roll.Range(1.4f, 2.1f);
            int pile = plan.Pile(name, at, Geo.Box(at, span, 0.6f, 0f), 0.5f, GenMaterial.Earth, false);
            string[] picks = t == Trade.Pots ? GenParts.Pot : GenParts.BasketFull;
            // One piece per 0.45 gives 3 to 5 pieces. Odd ones are set 0.12 back on another layer,
            // so they stagger into two ranks.
            for (int i = 0, count = Mathf.RoundToInt(span / 0.45f); i < count; i++)
                plan.Part(pile, GenParts.Any(roll, picks), at + new Vector2(-span * 0.5f + span * (i + 0.5f) / count, roll.Range(-0.15f, 0.15f) - (i % 2) * 0.12f),
                    0f, i % 2 != 0 ? 1 : 0, roll.Chance(0.5f));
            if (t == Trade.Pots && GenSizes.Has("Hay_Bed"))
                plan.Part(pile, "Hay_Bed", at, 0f, -1);
            Vector2 man = at + new Vector2(roll.Range(-0.3f, 0.3f) * span, toward * TableTop);
            plan.Put(GenParts.Any(roll, GenParts.Stool), man, false, 0f);
            plan.Spot("sell", GenUse.Sell, man, toward > 0f ? 270f : 90f, GenPosture.Sit, GenTask.Rest)
                .Needs("baskets", "").Hours(6f, 13f).At(GenWhen.Day).From(new Vector2(0.35f, 0f));
            // The box spans -0.45 to 0.95 from the line, which covers the seller at 0.55.
            plan.Ground("private", name, Geo.Box(at + new Vector2(0f, toward * 0.25f), span + 0.4f, 1.4f, 0f), 0.3f);
            plan.Mark("owner", name + " owner", man);
            return span;
        }

        // Whether the ground about a point is free: the point and the four corners of its
        // room. Anything goes where the square keeps no plan.
        private static bool Room(MarketSettings s, Vector2 c, float hx, float hy)
        {
            if (s.fits == null) return true;
            return s.fits(c)
                && s.fits(c + new Vector2(-hx, -hy))
                && s.fits(c + new Vector2(hx, -hy))
                && s.fits(c + new Vector2(hx, hy))
                && s.fits(c + new Vector2(-hx, hy));
        }

        public static void Square(GenPlan plan, MarketSettings s, GenRoll roll)
        {
            // Floors of 12 by 8 keep the 3.5 end margins and the row offsets inside the square.
            float L = Mathf.Max(12f, s.size.x), A = Mathf.Max(8f, s.size.y);
            // Stall rows: one along each edge, and two by the middle where there is room.
            List<(float z, bool backOut)> rows = new()
            {
                (A * 0.5f - 2.2f, false), (-A * 0.5f + 1.6f, true),
            };
            if (A >= 16f) // a square broad enough to spare a middle row
            {
                rows.Add((1.5f, true));
                rows.Add((-0.9f, false));
            }

            var sequence = Sequence(s, roll);
            // Trade only advances when a stall is laid, so a skipped spot doesn't skip a trade. n
            // numbers the names.
            int trade = 0, n = 0;

            // Rolled even when there is no well. The stalls then just don't avoid it.
            Vector2 well = new(roll.Range(-0.15f, 0.15f) * L, roll.Range(-0.1f, 0.1f) * A);

            foreach (var (z, backOut) in rows)
            {
                float x = -L * 0.5f + 3.5f;
                while (x < L * 0.5f - 3.5f)
                {
                    Trade t = sequence[trade % sequence.Count];
                    bool isGround = Ground(t);

                    // Open ground sometimes, the well's stead always, and wherever the
                    // stall's room is taken.
                    if (!roll.Chance(s.busy * 0.85f + 0.1f)
                        || (Vector2.Distance(new(x, z), well) < 3.2f && s.well)
                        || !Room(s, new(x + 1f, z + (backOut ? -0.4f : 0.4f)), 1.5f, 1.3f))
                    { x += roll.Range(1.4f, 2.6f); continue; }
                    trade++;

                    StallSettings spec = new() { trade = t, opensBack = backOut };
                    // A booth only for bread and meat, open toward the view, where the
                    // square allows booths and is not a fair.
                    bool canBooth = !isGround && !backOut && s.booths
                        && s.kind != MarketKind.FairOpenField
                        && (t == Trade.Bread || t == Trade.Meat);
                    spec.booth = canBooth && roll.Chance(0.6f);
                    // ++n runs before the last argument is read, so the name and n match.
                    float w = Stall(plan, spec, roll, new(x + 1f, z), string.Format("Stall {0} ({1})", ++n, t), n);
                    x += w + roll.Range(0.6f, 1.4f) + (isGround ? 0.4f : 0f);
                }
            }

            Furnish(plan, s, roll, L, A, well);
        }

        // Stalls at places given: the square's trades in their rotation, opening back
        // where the place lies below the line, now and then a booth.
        public static void Along(GenPlan plan, MarketSettings s, GenRoll roll, IList<Vector2> places)
        {
            var sequence = Sequence(s, roll);
            for (int i = 0; i < places.Count; i++)
            {
                Trade t = sequence[i % sequence.Count];
                // A place below the line opens back, and so never gets a booth.
                bool back = places[i].y < 0f;
                StallSettings spec = new() { trade = t, opensBack = back };
                bool canBooth = !Ground(t) && !back && s.booths
                    && s.kind != MarketKind.FairOpenField
                    && (t == Trade.Bread || t == Trade.Meat);
                spec.booth = canBooth && roll.Chance(0.5f);
                Stall(plan, spec, roll, places[i], string.Format("Stall {0} ({1})", i + 1, t), i + 1);
            }
        }

        // The square's trade rotation: meat and bread folk flanking a run of the rest,
        // so a row of stalls reads as a market and not a parade of one goods. Overridden
        // by what the square asks for outright.
        private static List<Trade> Sequence(MarketSettings s, GenRoll roll)
        {
            // An explicit list wins. Otherwise the kind picks the list.
            Trade[] trades = s.trades is { Count: > 0 } ? s.trades.ToArray()
                : s.kind == MarketKind.FairOpenField ? FairTrades
                : s.kind == MarketKind.MiningTown ? MiningTrades : TownTrades;
            List<Trade> wanted = new(), rest = new();
            foreach (Trade t in trades)
                (t == Trade.Meat || t == Trade.Bread ? wanted : rest).Add(t);
            int run = s.kind == MarketKind.FairOpenField ? 1 : 2;
            List<Trade> sequence = new();
            // Which of meat and bread leads is the roll's; the other closes the row.
            bool meatFirst = roll.Chance(0.5f);
            if (wanted.Contains(meatFirst ? Trade.Meat : Trade.Bread))
                for (int i = 0; i < run + 1; i++) sequence.Add(meatFirst ? Trade.Meat : Trade.Bread);
            foreach (Trade t in rest) for (int i = 0; i < run; i++) sequence.Add(t);
            if (wanted.Contains(meatFirst ? Trade.Bread : Trade.Meat))
                for (int i = 0; i < run + 1; i++) sequence.Add(meatFirst ? Trade.Bread : Trade.Meat);
            if (sequence.Count == 0) sequence.Add(Trade.Vegetables);
            return sequence;
        }

        // What is left of a square's ground once the stalls are down: the well, a cart or
        // two with what they unloaded, a watcher, benches, trodden dirt and litter. Each
        // checks its room first and draws nothing where it is taken.
        private static void Furnish(GenPlan plan, MarketSettings s, GenRoll roll,
                                    float L, float A, Vector2 well)
        {
            // The stalls already kept 3.2 clear of this point.
            if (s.well && Room(s, well, 1.6f, 1.2f))
            {
                plan.Put(GenSizes.Has("Well") ? "Well" : "IGC61", well, false, 0f);
                plan.Ground("mud", "Mud at the well",
                            Geo.Round(well + new Vector2(0f, -0.5f), 1.6f, 0.8f, 9, roll, 0.15f), 0.2f);
                plan.Spot("draw water", GenUse.Drink, well + new Vector2(0.9f, -0.7f),
                          135f, GenPosture.Stand, GenTask.Rest).At(GenWhen.Day);
            }

            // A parked cart at either end, the busier the square the likelier, with a
            // horse's tether, a stack of what it brought and its carter sitting by.
            foreach (int side in new[] { -1, 1 })
            {
                // 0.4 to 0.9 per end, depending on busy.
                if (!roll.Chance(0.4f + s.busy * 0.5f)) continue;
                Vector2 cart = new(side * (L * 0.5f - 1.6f), roll.Range(-0.25f, 0.25f) * A);
                // The probe is centred 0.8 below the cart and reaches 2.4 below, so it also covers
                // the stack at 1.4 and the carter at 2.1.
                if (!Room(s, cart + new Vector2(0f, -0.8f), 1.6f, 1.6f)) continue;
                plan.Put(GenParts.Any(roll, GenParts.Cart), cart, side > 0, 0f);
                plan.Mark("tether", "Cart horse", cart + new Vector2(side * 1.8f, -0.3f));
                // The stack is shifted 0.4 toward the middle of the square.
                StackPlan.Lay(plan, new StackSettings
                {
                    kind = roll.Pick(StackKind.Sacks, StackKind.Barrels, StackKind.Goods),
                    size = new(1.8f, 0.9f),
                    tiers = 2, tidy = 0.4f,
                    workplace = false,
                }, roll, cart + new Vector2(-side * 0.4f, -1.4f), 0f, "Unloaded");
                plan.Spot("carter", GenUse.Sit, cart + new Vector2(-side * 0.4f, -2.1f), 270f,
                          GenPosture.Sit, GenTask.Rest).Raised(0.35f).At(GenWhen.Day);
            }

            // One keeping watch from the corner.
            if (Room(s, new Vector2(-L * 0.5f + 1.2f, A * 0.5f - 0.8f), 0.3f, 0.3f))
                plan.Spot("watch", GenUse.Watch, new Vector2(-L * 0.5f + 1.2f, A * 0.5f - 0.8f), 315f,
                          GenPosture.Stand, GenTask.Rest).At(GenWhen.Day).NotIdle();

            // Benches along the far edge, somewhere to sit a while.
            for (int i = 0; i < 2; i++)
            {
                Vector2 bench = new(roll.Range(-0.4f, 0.4f) * L, A * 0.5f - 0.6f);
                if (!Room(s, bench, 0.8f, 0.4f)) continue;
                plan.Put(GenParts.Any(roll, GenParts.Bench), bench, false, 0f);
                plan.Spot("bench", GenUse.Sit, bench + new Vector2(roll.Range(-0.3f, 0.3f), -0.05f), 270f,
                          GenPosture.Sit, GenTask.Rest).From(new Vector2(0f, -0.4f));
            }

            // Inset 1 from each edge.
            if (s.trodden)
                plan.Ground("dirt", "Trodden square", Geo.Box(Vector2.zero, L - 2f, A - 2f, 0f), 0.25f);

            // Four patches, anywhere within 90% of the length and 80% of the width.
            for (int i = 0; i < 4; i++)
                StackPlan.Scatter(plan, roll, new[] { "listie 1", "listie 2", "IGC390", "lajno" },
                                  new(roll.Range(-0.45f, 0.45f) * L, roll.Range(-0.4f, 0.4f) * A), 1f, 0.6f, 1);
        }
    }
}
