using System;
using System.Collections.Generic;
using Core;
using Environment;
using UnityEngine;
using World;

namespace Player
{
    /// <summary>
    /// Where everyone is, hour by hour — the whole village's day written out.
    ///
    /// Everything one person decides about a day: under what roof he sleeps, what
    /// fire he stands at in the morning, which field he works that afternoon, his
    /// place at the tavern, what he does of an evening. It is worked out from the
    /// world clock, the weather and the villager alone, with no memory of its own:
    /// asked again within the same few minutes, it gives the same answer.
    /// </summary>
    public static class VillageDay
    {
        public sealed class Choice
        {
            /// <summary>How a <see cref="Choice"/> is fulfilled.</summary>
            public enum How { Spot, Stand, Wander, Inside }

            public How Kind;
            /// <summary>The fixture whose signal is down when this is done (hearth, pew, tap…).</summary>
            public VillageBook.Place Place;
            /// <summary>One of MY spots (field, chopping block) whose signal is down.</summary>
            public Spot Own;
            /// <summary>Which of my own spots this is — so the walk knows whether to look free.</summary>
            public Spot.Task Task;
            /// <summary>For a sitting spot not on my roof — the bench by whoever's hearth.</summary>
            public VillageBook.Household Seats;
            public Vector2 At;
            public Vector2 Facing = Vector2.down;
            public float Radius;
            public bool Outdoors;
            /// <summary>World-clock hour (1 = one game hour) past which this stops being true.</summary>
            public double Until = double.MaxValue;
            public string What = "";

            /// <summary>Is `other` the same thing being done — so it may be left alone when the day decides it again?</summary>
            public bool Same(Choice other)
            {
                // At counts as the same within 0.1 units. Facing, What and Until are not compared.
                return other != null && other.Kind == Kind && other.Place == Place && other.Own == Own && other.Seats == Seats &&
                       (other.At - At).sqrMagnitude < 0.01f;
            }
        }

        /// <summary>The six parts of the village's day.</summary>
        public enum Part { Sleep, Morning, Work, Meal, Back, Evening }

        /// <summary>Game hours since the world began (day × 24 + hour) — the crowd's own clock.</summary>
        public static double Now
        {
            get
            {
                WorldClock clock = WorldClock.Instance;
                // Without a world clock, one real minute counts as one game hour.
                return clock != null ? clock.Day * 24.0 + clock.Hours : Time.time / 60.0;
            }
        }

        /// <summary>What time of day it is: 0–24.</summary>
        public static float Hour => WorldClock.Instance != null ? WorldClock.Instance.Hours : 12f;

        public static bool Sunday => WorldClock.Instance != null && WorldClock.Instance.IsSunday;
        public static bool Saturday => WorldClock.Instance != null && WorldClock.Instance.Weekday == 5;

        /// <summary>Is the weather on? (rain, or snow down to the ground.)</summary>
        public static bool Wet
        {
            get
            {
                WeatherSystem weather = WeatherSystem.Instance;
                return weather != null && (weather.Rain > 0.3f || weather.Snow > 0.5f);
            }
        }

        public static bool Dark => WorldClock.Instance != null && WorldClock.Instance.Night01 > 0.6f;

        /// <summary>One part of the day for one villager — and it is always the same answer for the same hour.</summary>
        /// <remarks>
        /// `stint` counts the places the day already sent him to during that same
        /// part (0 = the first). `last` is what he was doing before, so a job that
        /// has been going a while can carry on.
        /// </remarks>
        public static Choice Pick(Villager v, Part part, int stint, Choice last)
        {
            // Without a home, he wanders where he stands, or at the origin when he has no Brain
            // either.
            if (v?.Home == null) return Loiter(v != null && v.Brain != null ? (Vector2)v.Brain.transform.position : Vector2.zero);

            // The hour in the draw, so two people on the same seat argue it out every
            // so often rather than standing nose to nose from one hour to the next.
            System.Random roll = new System.Random(v.Seed * 31 + (int)(Now * 12) + (int)part * 977 + stint * 7919);
            switch (part)
            {
                case Part.Sleep: return Sleep(v);
                case Part.Morning: return Morning(v, roll, stint);
                case Part.Work: return Sunday ? Sabbath(v, roll) : Working(v, roll, last);
                case Part.Meal: return Meal(v);
                case Part.Back: return Sunday ? Leisure(v, roll) : Back(v, roll);
                default: return Evening(v, roll, stint, last);
            }
        }

        /// <summary>Under the roof the day allotted him — his own bed. Those without a bed stay indoors.</summary>
        private static Choice Sleep(Villager v)
        {
            VillageBook.Household home = v.Home;
            // Beds are handed out by rank, so a rank past the last bed sleeps indoors with no bed.
            return v.Rank < home.Beds.Count ? At(home.Beds[v.Rank], "asleep", false) : Indoors(home, "indoors for the night");
        }

        /// <summary>
        /// The same thing, but indoors at home — for as long as `instead` would
        /// have lasted.
        /// </summary>
        public static Choice Upstairs(Villager v, Choice instead)
        {
            // instead must not be null; its What and Until are carried over.
            Choice above = v?.Home != null ? Indoors(v.Home, instead.What) : Loiter(instead.At);
            above.Until = instead.Until;
            return above;
        }

        private static Choice Morning(Villager v, System.Random roll, int stint)
        {
            VillageBook.Household home = v.Home;

            // The first stint of the morning is at the fire indoors.
            if (stint == 0)
            {
                // The head of the house goes first to the oven, the others first to the cooking
                // hearth. Each falls back on the other.
                List<VillageBook.Place> first = v.Rank == 0 ? home.Warm : home.Cook;
                List<VillageBook.Place> second = v.Rank == 0 ? home.Cook : home.Warm;
                VillageBook.Place place = Of(first, v.Rank) ?? Of(second, v.Rank);
                if (place != null) return Lasting(At(place, "at the fire", false), roll, 15f, 35f);
            }

            if (Sunday)
            {
                VillageBook.Place oven = Of(home.Warm, v.Rank);
                return Lasting(oven != null ? At(oven, "by the oven", false) : Door(v, "at his door"), roll, 30f, 60f);
            }

            switch (home.Trade)
            {
                case VillageBook.Trade.Smith:
                    VillageBook.Place fire = Of(home.Work, v.Rank, "forge");
                    if (fire != null) return Lasting(At(fire, "lighting the forge", false), roll, 30f, 60f);
                    break;
                case VillageBook.Trade.Innkeeper:
                    VillageBook.Place cook = Of(home.Cook, v.Rank);
                    if (cook != null) return Lasting(At(cook, "at the hearth", false), roll, 30f, 60f);
                    break;
                case VillageBook.Trade.Craftsman:
                    VillageBook.Place bench = Of(home.Work, v.Rank);
                    if (bench != null) return Lasting(At(bench, "at his bench", false), roll, 40f, 70f);
                    break;
            }

            // Beasts to see to: always the second of the house, the others half the time.
            if (home.Tend.Count > 0 && (v.Rank == 1 || roll.NextDouble() < 0.5))
                return Lasting(At(Of(home.Tend, v.Rank), "seeing to the beasts", false), roll, 30f, 60f);

            if (Woodpile(v, out Choice wood) && !Wet) return Lasting(wood, roll, 25f, 50f);

            return Lasting(Wet ? Fireside(v) : Door(v, "at his door"), roll, 15f, 30f);
        }

        private static Choice Working(Villager v, System.Random roll, Choice last)
        {
            VillageBook.Household home = v.Home;
            bool wet = Wet;

            // Still so far into a job — keep to it rather than being asked anew
            // every cross-fade and standing up out of it.
            if (last != null && Fits(last, wet) && roll.NextDouble() < 0.5 && last.What != "")
                return Lasting(Again(last), roll, 40f, 100f);

            var options = new List<(Choice, float)>();
            switch (home.Trade)
            {
                case VillageBook.Trade.Smith:
                    // The anvil is the head's; the younger man keeps the forge.
                    Add(options, Of(home.Work, v.Rank, v.Rank == 0 ? "anvil" : "forge"), "at the anvil", 4.0f);
                    Add(options, Of(home.Work, v.Rank, v.Rank == 0 ? "forge" : "anvil"), "at the forge", 1.2f);
                    Add(options, Of(home.Work, v.Rank, "workbench"), "at the bench", 1.0f);
                    break;

                case VillageBook.Trade.Innkeeper:
                    // The tap is the head innkeeper's, and only from half past nine.
                    if (v.Rank == 0 && Hour >= 9.5f) Add(options, Of(home.Sell, 0, "tap"), "at the tap", 6.0f);
                    Add(options, Of(home.Cook, v.Rank), "at the hearth", 1.5f);
                    Add(options, Of(home.Tend, v.Rank), "in the stable", 0.8f);
                    if (!wet && Woodpile(v, out Choice fireside)) options.Add((fireside, 0.8f));
                    break;

                case VillageBook.Trade.Craftsman:
                    Add(options, Of(home.Work, v.Rank), "at his bench", v.Rank == 0 ? 3.0f : 2.0f);
                    Add(options, Of(home.Sell, v.Rank), "at the counter", v.Rank == 0 ? 2.0f : 3.0f);
                    break;

                default:
                    // Field moves and activates his field spot and asks the nav grid for the
                    // ground even when the weighted draw then picks something else.
                    if (!wet && Field(v, roll, out Choice field)) options.Add((field, home.Trade == VillageBook.Trade.Farmer ? 3.0f : 2.5f));
                    // A cottar without threshing of his own is sent to another farm's barn.
                    VillageBook.Place barn = Of(home.Thresh, v.Rank) ?? Hired(v);
                    Add(options, barn, "threshing", wet ? 4.0f : 1.5f);
                    Add(options, Of(home.Tend, v.Rank), "seeing to the beasts", 0.6f);
                    Add(options, Of(home.Work, v.Rank), "mending tools", wet ? 1.0f : 0.3f);
                    if (!wet && Woodpile(v, out Choice wood)) options.Add((wood, 0.8f));
                    break;
            }

            if (options.Count == 0) return Lasting(wet ? Fireside(v) : Street(v, "about the village"), roll, 30f, 60f);

            Choice chosen = Weighed(options, roll);
            // Work at his own spot (field) lasts longer: 60–140 minutes against 45–110.
            return Lasting(chosen, roll, chosen.Own != null ? 60f : 45f, chosen.Own != null ? 140f : 110f);
        }

        private static Choice Sabbath(Villager v, System.Random roll)
        {
            // Mass in the church until a little past ten, when the village has one;
            // the fire till a quarter past eight before it.
            float now = Hour, joggle = (v.Seed & 7) * 0.03f;
            // With no pews, or once Mass is over, Sunday is leisure.
            if (v.Book.Pews.Count > 0 && now < 10.3f + joggle)
            {
                if (now < 8.25f + joggle) return Until(Fireside(v), 8.25f + joggle);
                return Until(Mass(v), 10.3f + joggle);
            }
            return Leisure(v, roll);
        }

        /// <summary>His place in the nave — and past the last pew, standing behind them in rows, facing the altar.</summary>
        private static Choice Mass(Villager v)
        {
            VillageBook book = v.Book;
            if (v.Index < book.Pews.Count) return At(book.Pews[v.Index], "at Mass", false);

            // Centre of the nave, facing the altar, ranked out behind it.
            Vector2 centre = Vector2.zero, east = Vector2.zero;
            foreach (VillageBook.Place pew in book.Pews) { centre += pew.Ground; east += pew.Faces; }
            centre /= book.Pews.Count;
            // Faces the altar when there is one, else the summed pew facings. A zero vector
            // normalizes to zero in Unity, which the next line catches.
            east = (book.Altar != null ? (book.Altar.Ground - centre).normalized : east.normalized);
            if (east.sqrMagnitude < 0.01f) east = Vector2.right;
            Vector2 across = new Vector2(-east.y, east.x);
            // back counts those beyond the last pew, four to a row. Rows sit 1.1 behind the centre
            // and step back 0.85 each. Across, back % 4 gives offsets of -1.05, -0.35, 0.35 and
            // 1.05. Example: back = 5 is row 1, second place: 1.95 back and 0.35 to the left.
            int back = v.Index - book.Pews.Count;
            return new Choice
            {
                Kind = Choice.How.Stand,
                At = centre - east * (1.1f + back / 4 * 0.85f) + across * ((back % 4 - 1.5f) * 0.7f),
                Facing = east,
                What = "at Mass",
            };
        }

        private static Choice Leisure(Villager v, System.Random roll)
        {
            if (Wet)
            {
                // No green — a bench or the hearth.
                return Lasting(roll.NextDouble() < 0.5 ? Bench(v.Home, "on the bench") : Fireside(v), roll, 40f, 80f);
            }
            double pick = roll.NextDouble();
            // 45% the green, to 70% the door, the rest the street. With no green the door takes
            // the whole first 70%.
            if (v.Book.Green != null && pick < 0.45)
                return Lasting(new Choice { Kind = Choice.How.Wander, At = v.Book.Green.Value, Radius = 4.5f, Outdoors = true, What = "on the green" }, roll, 30f, 70f);
            if (pick < 0.7) return Lasting(Door(v, "at his door"), roll, 25f, 50f);
            return Lasting(Street(v, "out in the street"), roll, 25f, 50f);
        }

        private static Choice Meal(Villager v)
        {
            // Meal, the tap and Sleep are not passed through Lasting. Until stays at
            // double.MaxValue, so no time of their own ends them.
            VillageBook.Place seat = Of(v.Home.Seats, v.Rank);
            return seat != null ? At(seat, "at table", false) : Fireside(v);
        }

        /// <summary>Back from the work — to the workbench, the tap, the stable, or finished with all of it.</summary>
        private static Choice Back(Villager v, System.Random roll)
        {
            VillageBook.Household home = v.Home;
            switch (home.Trade)
            {
                // The smith and the craftsman simply go back to their work.
                case VillageBook.Trade.Smith:
                case VillageBook.Trade.Craftsman:
                    // Passing null gives no carry-on: the work is chosen afresh.
                    return Working(v, roll, null);
                // Only the head innkeeper; the others fall through to the beasts, the woodpile and
                // the door.
                case VillageBook.Trade.Innkeeper when v.Rank == 0:
                    VillageBook.Place tap = Of(home.Sell, 0, "tap");
                    if (tap != null) return At(tap, "at the tap", false);
                    break;
            }
            if (home.Tend.Count > 0 && roll.NextDouble() < 0.5)
                return Lasting(At(Of(home.Tend, v.Rank), "seeing to the beasts", false), roll, 25f, 50f);
            if (!Wet && Woodpile(v, out Choice wood) && roll.NextDouble() < 0.6) return Lasting(wood, roll, 20f, 40f);
            return Lasting(Wet ? Fireside(v) : Door(v, "at his door"), roll, 20f, 45f);
        }

        private static Choice Evening(Villager v, System.Random roll, int stint, Choice last)
        {
            VillageBook.Household home = v.Home;
            VillageBook.Household tavern = v.Book.Tavern;

            // The landlord's night is the bar itself; the others of the inn keep to
            // the hearth.
            if (home.Trade == VillageBook.Trade.Innkeeper)
            {
                if (v.Rank == 0)
                {
                    VillageBook.Place tap = Of(home.Sell, 0, "tap");
                    if (tap != null) return At(tap, "at the tap", false);
                }
                VillageBook.Place cook = Of(home.Cook, v.Rank);
                return Lasting(cook != null ? At(cook, "at the hearth", false) : Fireside(v), roll, 40f, 80f);
            }

            // Just back from the tavern — no second outing to a fire or the street.
            bool fromTavern = last != null && last.What == "at the tavern";
            // Thirst rises 1.8× on Sunday and 1.6× on Saturday: 0.4 becomes 0.72 on a Sunday. From
            // Thirst 0.56 up, Sunday always sends him. Only the first stint may go.
            float thirst = v.Thirst * (Sunday ? 1.8f : Saturday ? 1.6f : 1f);
            if (tavern != null && stint == 0 && roll.NextDouble() < thirst)
                return Lasting(Tavern(v, tavern), roll, 70f, 150f);

            // Any is checked first so Nearest runs only when there are fires. It looks within 22
            // units of his front.
            if (!fromTavern && Life.Fires.Any && !Wet && Life.Fires.Nearest(home.Front, 22f, out Vector2 hearth) && roll.NextDouble() < 0.45)
                return Lasting(ByTheFire(v, hearth), roll, 20f, 45f);

            if (!fromTavern && !Dark && !Wet && roll.NextDouble() < 0.5)
                return Lasting(roll.NextDouble() < 0.5 ? Door(v, "at his door") : Street(v, "out in the street"), roll, 20f, 40f);

            // A drink at his own table.
            VillageBook.Place late = Of(home.Drink, v.Rank);
            if (late != null && roll.NextDouble() < 0.3) return Lasting(At(late, "at the table", false), roll, 30f, 60f);

            return Lasting(roll.NextDouble() < 0.55 ? Bench(home, "on the bench") : Fireside(v), roll, 30f, 70f);
        }

        /// <summary>Where he is at the ale-house — the bar, a table, standing out front, or the bench.</summary>
        private static Choice Tavern(Villager v, VillageBook.Household tavern)
        {
            int rooms = tavern.Drink.Count + tavern.Seats.Count;
            // Places are dealt out by Index over the tables plus four extra slots. With 2 at the
            // bar and 3 seats (rooms 5, modulus 9): 0–1 bar, 2–4 seats, 5 out front, 6–8 the
            // bench.
            int pick = v.Index % Mathf.Max(1, rooms + 4);   // anyone is welcome; those who can't seat themselves stand outside
            Choice choice;
            if (pick < tavern.Drink.Count) choice = At(tavern.Drink[pick], "at the tavern", false);
            else if (pick < rooms) choice = At(tavern.Seats[pick - tavern.Drink.Count], "at the tavern", false);
            else if (pick == rooms) choice = new Choice { Kind = Choice.How.Wander, At = tavern.Front, Radius = 2.5f, Outdoors = true };
            else choice = Bench(tavern, "at the tavern");
            // Set after the branches because the out-front wander is built with no What. What ==
            // "at the tavern" is what Evening tests to know he has just come back.
            choice.What = "at the tavern";
            return choice;
        }

        private static Choice ByTheFire(Villager v, Vector2 fire)
        {
            // A bearing of Index × 67° spreads people round the fire. The 0.8 on the sine flattens
            // the ring, and the radius is 1.4. Index 1 stands at 157°.
            float bearing = (v.Index * 67f + 90f) * Mathf.Deg2Rad;
            Vector2 spot = fire + new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing) * 0.8f) * 1.4f;
            // Snapped to walkable ground within 0.8 when possible. Facing is taken after the snap,
            // so it still points at the fire.
            if (NavGrid.Place(spot, 0.8f, out Vector2 found)) spot = found;
            Vector2 facing = fire - spot;
            return new Choice { Kind = Choice.How.Stand, At = spot, Facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector2.up, Outdoors = true, What = "by the fire" };
        }

        /// <summary>The bench by the fire of a home — or the middle of the home, when it has none.</summary>
        private static Choice Bench(VillageBook.Household home, string what)
        {
            // Always the head's oven or hearth, whatever the rank of the one sitting. Seats names
            // whose bench it is.
            VillageBook.Place seat = Of(home.Warm, 0) ?? Of(home.Cook, 0);
            return new Choice { Kind = Choice.How.Spot, Seats = home, At = seat != null ? seat.Approach : home.Middle, What = what };
        }

        private static Choice At(VillageBook.Place place, string what, bool outdoors)
        {
            // A null place gives a null Choice, which is what lets Fireside and others chain
            // fallbacks with ??.
            return place != null ? new Choice { Kind = Choice.How.Spot, Place = place, At = place.Approach, Facing = place.Faces, What = what, Outdoors = outdoors } : null;
        }

        private static Choice Indoors(VillageBook.Household home, string what)
        {
            return new Choice { Kind = Choice.How.Inside, At = home.Front, What = what };
        }

        /// <summary>Somewhere to wander when the village has nothing for him.</summary>
        private static Choice Loiter(Vector2 at)
        {
            return new Choice { Kind = Choice.How.Wander, At = at, Radius = 3f, What = "about" };
        }

        private static Choice Fireside(Villager v)
        {
            VillageBook.Household home = v.Home;
            return At(Of(home.Warm, v.Rank), "by the oven", false) ??
                   At(Of(home.Cook, v.Rank), "by the hearth", false) ??
                   At(Of(home.Seats, v.Rank), "at the table", false) ??
                   Indoors(home, "indoors");
        }

        private static Choice Door(Villager v, string what)
        {
            VillageBook.Household home = v.Home;
            // Only the head of the house takes the doorway; the others wander in front.
            return home.Door != null && v.Rank == 0 ? At(home.Door, what, true) : Street(v, what);
        }

        private static Choice Street(Villager v, string what)
        {
            return new Choice { Kind = Choice.How.Wander, At = v.Home.Front, Radius = 3f, Outdoors = true, What = what };
        }

        // ---- candidates that are somebody's job rather than somewhere to sit ----

        private static bool Woodpile(Villager v, out Choice wood)
        {
            wood = null;
            if (v.Home.Woodpile == null) return false;
            Vector2 block = v.Home.Woodpile.Value;
            // Stands 1.2 below the block when walkable ground lies within 2; otherwise on the
            // block itself.
            if (!NavGrid.Place(block + Vector2.down * 1.2f, 2f, out Vector2 stand)) stand = block;
            wood = new Choice { Kind = Choice.How.Spot, Task = Spot.Task.Chop, At = stand, Facing = (block - stand).normalized, Outdoors = true, What = "splitting wood" };
            return true;
        }

        /// <summary>A stretch of field near home to hoe or glean today, worked from his own field spot.</summary>
        private static bool Field(Villager v, System.Random roll, out Choice field)
        {
            field = null;
            // The nearest field to home within reach that is ploughed or in stubble.
            if (!ValleyLand.FieldNear(v.Home.Middle, 70f,
                    kind => kind == FoliageArea.CropKind.Ploughed || kind == FoliageArea.CropKind.Stubble,
                    v.Seed / 2 + roll.Next(0, 1000), out Vector2 ground, out Vector2 lie, out FoliageArea.CropKind crop))
                return false;
            Spot spot = v.FieldPlace();
            if (spot == null) return false;

            spot.task = crop == FoliageArea.CropKind.Ploughed ? Spot.Task.Hoe : Spot.Task.Glean;
            spot.tool = crop == FoliageArea.CropKind.Ploughed ? "hoe" : "";
            // To one side of the row, along its lie.
            spot.workPoint = lie * (roll.NextDouble() < 0.5 ? 0.35f : -0.35f) + Vector2.down * 0.05f;
            // Keep the recorded angle true to the work point.
            Vector2 tool = spot.workPoint.normalized;
            spot.facing = Mathf.Atan2(tool.y, tool.x) * Mathf.Rad2Deg;
            spot.transform.position = new Vector3(ground.x, ground.y, 0f);
            spot.gameObject.SetActive(true);
            // A 12 × 12 area centred on the field spot.
            NavGrid.Want(new Rect(ground - Vector2.one * 6f, Vector2.one * 12f));

            field = new Choice { Kind = Choice.How.Spot, Own = spot, At = ground, Facing = tool, Outdoors = true,
                                 What = crop == FoliageArea.CropKind.Ploughed ? "hoeing" : "gleaning" };
            return true;
        }

        /// <summary>The barn a cottar works in — the last threshing place of the first farm that has more than one.</summary>
        private static VillageBook.Place Hired(Villager v)
        {
            if (v.Home.Trade != VillageBook.Trade.Cottar) return null;
            List<VillageBook.Household> book = v.Book.Households;
            for (int i = 0; i < book.Count; i++)
            {
                // The search starts at an offset from his seed, so cottars spread over the farms.
                // It takes only a farm with more than one threshing place, and its last place.
                VillageBook.Household farm = book[(v.Seed + i) % book.Count];
                if (farm.Thresh.Count > 1) return farm.Thresh[farm.Thresh.Count - 1];
            }
            return null;
        }

        /// <summary>His rank's place among a list — or the first one of the given kind.</summary>
        private static VillageBook.Place Of(List<VillageBook.Place> places, int rank, string kind = null)
        {
            // Without a kind, rank wraps over the list: rank 3 of two places gets index 1. With a
            // kind, the first match is returned whatever the rank, and null if none matches.
            if (places == null || places.Count == 0) return null;
            if (kind != null)
            {
                foreach (VillageBook.Place place in places) if (place.Kind == kind) return place;
                return null;
            }
            return places[rank % places.Count];
        }

        private static void Add(List<(Choice, float)> options, VillageBook.Place place, string what, float weight)
        {
            // A weight of zero or less is left out, so Weighed never sees it.
            if (place != null && weight > 0f) options.Add((At(place, what, false), weight));
        }

        private static Choice Weighed(List<(Choice, float)> options, System.Random roll)
        {
            float total = 0f;
            foreach ((Choice, float) option in options) total += option.Item2;
            // The draw lands in [0, total) and walks the weights down. With 4, 1.2 and 1 (total
            // 6.2), a draw of 5.0 passes the first and stops at the second.
            float draw = (float)roll.NextDouble() * total;
            foreach ((Choice, float) option in options)
                if ((draw -= option.Item2) <= 0f) return option.Item1;
            // Reached only when float rounding leaves draw just above zero after the last weight.
            return options[options.Count - 1].Item1;
        }

        /// <summary>A place to go on and finish — only when the weather still allows it.</summary>
        private static bool Fits(Choice c, bool wet) => !wet || !c.Outdoors;

        /// <summary>The same job again, copied afresh so it can be given a new end.</summary>
        private static Choice Again(Choice c)
        {
            return new Choice
            {
                Kind = c.Kind, Place = c.Place, Own = c.Own, Task = c.Task, Seats = c.Seats,
                At = c.At, Facing = c.Facing, Radius = c.Radius, Outdoors = c.Outdoors, What = c.What,
            };
        }

        private static Choice Lasting(Choice c, System.Random roll, float least, float most)
        {
            // Lasts a random number of minutes between least and most, from now.
            if (c != null) c.Until = In(Mathf.Lerp(least, most, (float)roll.NextDouble()));
            return c;
        }

        private static Choice Until(Choice c, float hour)
        {
            // …the hour the occasion ends — falling into line when it does.
            float now = Hour;
            // Never less than 0.05 hours (three minutes), so an hour already past still ends
            // shortly after now. Example: hour 8.25 at 8.0 gives Until = Now + 0.25.
            c.Until = Now + Mathf.Max(0.05f, hour - now);
            return c;
        }

        /// <summary>
        /// Minutes into world-clock hours: 30 minutes is 0.5.
        /// </summary>
        private static double In(float minutes) => Now + minutes / 60.0;
    }
}
