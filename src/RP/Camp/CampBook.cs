using System;
using System.Collections.Generic;
using RP.Items;

namespace RP.Camp
{
    // The sim's camp things. One owner, because the camp is one: a fire that cooks also ages its
    // pot, and `Cooking` and `Keeping` each holding their own copy of these fires is how they would
    // drift apart. The view holds the BookObjects and asks here.
    public sealed class CampBook
    {
        readonly Dictionary<uint, CampfireState> _fires = new Dictionary<uint, CampfireState>();
        uint _next = 1;

        // Scratch for `CannotLay`, reused so a per-frame check doesn't allocate a list each time.
        readonly List<(Footprint, float)> _taken = new();

        // Scratch for reading the stacks of one kind out of a bag.
        static readonly List<ItemStack> Scratch = new List<ItemStack>();

        // How long a cook keeps turning what is on the fire once it is nearly done, by who owns it.
        public static Func<ulong, float> Watch;

        public const float Apart = 2.5f;

        // What a spit and a pot can be made of.
        public static readonly string[] Spits = { "WillowWithies", "Gridiron" };
        public static readonly string[] Pots  = { "ClayCookingPot", "IronCauldron" };
        public const string Candle = "TallowCandle";

        // How far apart two fires must stand.
        public const float FireGap = 1.5f;
        public const string Salt = "Salt";
        public const int SaltCures = 4;

        // Where water comes from.
        public static readonly string[] Water = { "Bucket", "Waterskin", "HronWaterskin" };

        // What lights it, and what catches the spark.
        public static readonly string[] Strikers = { "FlintAndSteel", "BowDrill" };
        public static readonly string[] Tinder = { "TinderFungus", "CharCloth", "BirchBark" };
        public const string Stone = "Stone";
        public const int RackHolds = 6;

        // How long a body smokes on a rack, by what it is.
        public static double SmokeMinutes(FoodEntry e) =>
            e == null ? 0 : e.Kind == FoodKind.Fish ? 360 : e.Kind == FoodKind.Dairy ? 240 : 720; // meat and hide, and anything else that cures

        public IReadOnlyDictionary<uint, CampfireState> Fires => _fires;
        public CampfireState Get(uint id) => _fires.TryGetValue(id, out var f) ? f : null;
        /// <summary>
        /// Counting restarts at 1, so the first fire laid after a clear is numbered from the start
        /// again.
        /// </summary>
        public void Clear() { _fires.Clear(); _next = 1; }
        public void Put(CampfireState s)
        {
            // Id 0 is never given out, since ids count from 1, so a state carrying it is not
            // stored.
            if (s == null || s.Id == 0) return;
            _fires[s.Id] = s;
            // The hearth takes bit 31 and so cannot fall inside `_next` however far it counts:
            // it is a hash of where it stands, not a place in the sequence.
            if (!IsHearthId(s.Id)) _next = Math.Max(_next, s.Id + 1);
        }
        public uint NextId => _next;
        public bool Remove(uint id) => _fires.Remove(id);

        // What would be laid at `x, y` if it were laid now.
        public static Footprint FootprintAt(float x, float y) =>
            new Footprint(x, y, 1f, 0.7f, false);

        // Why a fire will not lay at `x, y` under the same rules it is laid by — the ground under it
        // and the fires already here.
        public string CannotLay(ICampGround g, float x, float y,
            IEnumerable<(Footprint, float)> others = null)
        {
            // The scratch list is shared between calls, so it is cleared before each use.
            _taken.Clear();
            // Every fire already standing keeps `FireGap` clear, and the caller's extra footprints
            // bring their own gaps.
            foreach (var b in _fires.Values) _taken.Add((FootprintAt(b.X, b.Y), FireGap));
            if (others != null) _taken.AddRange(others);
            return Place.Why(g, FootprintAt(x, y), _taken);
        }

        // A stick of it into a fire of its own. It needs the stick in hand, which is the cost that
        // keeps this from being the way to make fire everywhere.
        public CampfireState Lay(IItemStore bag, ulong actor, string wood, float x, float y,
            double now, ICampGround g, out string why, IEnumerable<(Footprint, float)> others = null)
        {
            // A bundle of the good wood is both kinds; what it lays as is the sticks.
            wood = CampfireState.Bare(wood);
            why = !CampfireState.Lays(wood) ? "There is no wood on it."
                : bag == null || bag.Count(wood) <= 0 ? "There is no wood on it."
                : CannotLay(g, x, y, others);
            if (why != null) return null;
            // The wood is taken only after every check has passed, so a refused lay costs nothing.
            bag.Take(wood, 1);
            var f = new CampfireState
            {
                Id = _next++,
                X = x,
                Y = y,
                // the wood it was made of is the fuel
                Fuel = CampfireState.FuelOf(wood),
                AsOf = now,
                LaidAt = now,
                Owner = actor,
                // a fire out in the open is wind and rain; one taken up under a shelter is not
                Sheltered = g != null && g.Sheltered(x, y),
            };
            _fires[f.Id] = f;
            return f;
        }

        // A hearth is addressed by where it stands and not by where it happens to be listed, so the
        // same spot always gives the same id. The high bit keeps it apart from the laid fires' ids.
        public static bool IsHearthId(uint id) => (id & 0x8000_0000u) != 0;

        public static uint HearthId(float x, float y)
        {
            // Positions are snapped to quarter units before hashing, so 10.1 and 10.05 both become
            // 40 and give the same id. Small drift in where a building reports its hearth still
            // finds the same fire.
            int qx = (int)Math.Round(x * 4), qy = (int)Math.Round(y * 4);
            // FNV-1a over the four bytes of each snapped coordinate, low byte first, x before y.
            // Changing the order or the snap changes every hearth id, and saved hearths would no
            // longer be found.
            uint h = 2166136261u;
            foreach (int v in new[] { qx, qy })
                for (int i = 0; i < 4; i++) { h ^= (uint)((v >> (i * 8)) & 255); h *= 16777619u; }
            // Setting bit 31 puts every hearth id at 2^31 or above, while laid fires count up from
            // 1.
            return h | 0x8000_0000u;
        }

        // The hearth of a building exists once its building does, and every system asks this one,
        // so it is the same fire for all of them.
        public CampfireState Hearth(float x, float y, double now)
        {
            uint id = HearthId(x, y);
            if (_fires.TryGetValue(id, out var existing)) return existing;
            var h = new CampfireState
            {
                Id = id,
                Kind = CampKind.Hearth,
                X = x,
                Y = y,
                Lit = true,
                Fuel = 600,
                AsOf = now,
                LaidAt = now,
                Sheltered = true,
            };
            _fires[id] = h;
            return h;
        }

        // A candle is a kind of fire, so a second model of one is how a candle stops being able to
        // burn something. It is lit from a fire close by, or with flint and tinder.
        public CampfireState StandCandle(IItemStore bag, ulong actor, float x, float y,
            double now, ICampGround g, bool lightNear, out string why)
        {
            why = null;
            if (bag == null || bag.Count(Candle) <= 0) why = "There is no wood on it.";
            else if (g != null && (g.OutsideWorld(x, y) || g.InWater(x, y) || g.Blocked(x, y)))
                why = "There is no room for a fire here.";
            // The fire to light it comes from what else is burning, or from the tinder it could start.
            string tinder = null;
            // This runs only when no fire is close by; a candle lit from a fire needs no kit at
            // all.
            if (why == null && !lightNear && LightKit(bag, out _, out tinder) != null)
                why = "You need flint and steel, or a fire close by, to light it.";
            if (why == null)
                foreach (var fire in _fires.Values)
                {
                    float dx = fire.X - x, dy = fire.Y - y;
                    // 0.36 is 0.6 squared, so a candle needs 0.6 clear of the centre of every fire
                    // in the book, hearths and other candles included.
                    if (dx * dx + dy * dy < 0.36f)   // a candle may stand where a fire would not
                        why = "There is no room for a fire here.";
                }
            if (why != null) return null;
            bag.Take(Candle, 1);
            // Tinder is spent only when there was no fire to light it from.
            if (!lightNear) bag.Take(tinder, 1);
            var f = new CampfireState
            {
                Id = _next++,
                Kind = CampKind.Candle,
                X = x,
                Y = y,
                Lit = true,
                Fuel = 300,
                AsOf = now,
                LaidAt = now,
                Owner = actor,
                // in the open under a tree it is still wind; under a roof or in a doorway it is not
                Sheltered = g != null && (g.Sheltered(x, y) || g.Indoors(x, y)),
            };
            _fires[f.Id] = f;
            return f;
        }

        // The same kind, out.
        public string TakeCandle(CampfireState f, IItemStore bag, double now)
        {
            if (f == null || !f.IsCandle || !_fires.ContainsKey(f.Id)) return "Something is already on it.";
            // Fuel is read before the candle leaves the book.
            double left = f.FuelAt(now);
            _fires.Remove(f.Id);
            // More than half of the starting 300 has to be left for the candle to come back to the
            // bag.
            if (left > 150) bag.Give(Candle, 1);   // not quite spent, so it is worth keeping
            return null;
        }

        static string First(IItemStore bag, string[] ids)
        {
            if (bag == null) return null;
            foreach (var id in ids)
                if (bag.Count(id) > 0 || bag.HasTool(id)) return id;
            return null;
        }

        // The striker and the tinder a fire is lit with, and why there isn't a kit. Separate from
        // the lighting so a candle that will not stand costs nothing.
        public static string LightKit(IItemStore bag, out string striker, out string tinder)
        {
            // The first striker in list order wins, so flint and steel is used ahead of a bow
            // drill when both are carried.
            striker = First(bag, Strikers);
            tinder = First(bag, Tinder);
            if (striker == null) return "You need flint, steel and tinder.";
            if (tinder == null) return "You have nothing dry to catch the spark.";
            return null;
        }

        // A drill is slower than flint and steel.
        public static float LightSeconds(string striker) => striker == "BowDrill" ? 12f : 4f;

        // Laying out the wood is not lighting it: lighting takes the striker and spends the tinder.
        public string Light(CampfireState f, IItemStore bag, double now, float rain)
        {
            if (f == null) return "There is no wood on it.";
            // The fire is stepped to now first, so `CannotLight` judges its present state and not
            // the state it was last left in.
            f.Step(now, rain);
            string b = f.CannotLight(now, rain);
            string k = LightKit(bag, out _, out string tinder);
            // Both checks run before anything is spent, so a fire that will not light costs no
            // tinder. The fire's own reason is reported ahead of a missing kit.
            if (b != null || k != null) return b ?? k;
            bag.Take(tinder, 1);
            f.Light(now, rain);
            return null;
        }

        public string Feed(CampfireState f, IItemStore bag, string wood, double now, float rain)
        {
            wood = CampfireState.Bare(wood);
            double v = CampfireState.FuelOf(wood);
            if (f == null || v <= 0 || bag == null || bag.Count(wood) <= 0)
                return "There is no wood on it.";
            // Without settling first, fuel burned since `AsOf` would be added back on top of the
            // new wood.
            f.Step(now, rain);               // settle first, so this is added on what is actually left
            // This compares the fuel left after settling, before the stick goes in. A fire just
            // under 599 still takes one whole stick.
            if (f.FuelAt(now) >= 599) return "It will take no more wood.";
            bag.Take(wood, 1);
            f.AddFuel(now, v);
            // Feeding an ember turns it back into a fire — but only shortly after it went out, and
            // only while it is not soaked.
            if (!f.Lit && f.OutAt >= 0 && now - f.OutAt < 10 && f.Wet < 0.5f) f.Light(now, rain);
            return null;
        }

        // Put out with water: it needs something to carry it in.
        public string Douse(CampfireState f, IItemStore bag, double now)
        {
            if (f == null) return "There is no wood on it.";
            if (First(bag, Water) == null) return "You need water for the pot.";
            f.Douse(now);
            return null;
        }

        // Kicked apart rather than poured on. Always allowed.
        public string Kick(CampfireState f, double now)
        {
            if (f == null) return "There is no wood on it.";
            f.Kick(now);
            return null;
        }

        // The six stones laid around it, once.
        public string Ring(CampfireState f, IItemStore bag, double now)
        {
            if (f == null || f.Ring) return "Something is already on it.";
            // The ring's cost is `RackHolds` stones, so it moves with the rack's size.
            if (bag == null || bag.Count(Stone) < RackHolds) return "You need six stones for a ring.";
            // Settled on the fire as it was before the stones go, so the wood that burned in the
            // open is counted as it burned.
            f.Settle(now);
            bag.Take(Stone, RackHolds);
            f.Ring = true;
            return null;
        }

        // ---------- food, put ON it ----------

        // How long it had to go, so a joint that has hung a day still goes off once it ought to.
        static float WorstSpent(List<ItemStack> taken, double now)
        {
            float spent = 0;
            foreach (var s in taken) spent = Math.Max(spent, Freshness.Spent(s.Id, s.Tag, now));
            return spent;
        }

        // What can be put on something raw. Food that has been cooked has no business on a spit or in
        // a pot, so only the raw stacks are counted.
        public static int RawCount(IFoodBag bag, string id)
        {
            if (bag == null) return 0;
            // `Scratch` is overwritten by every `Stacks` call, so its contents have to be used
            // before the next one.
            bag.Stacks(id, Scratch);
            int n = 0;
            foreach (var s in Scratch)
                if (IsRaw(s.Tag)) n += s.Count;
            return n;
        }

        /// <summary>
        /// A tag that is not food counts as raw, and so does food whose `Fare` is 0.
        /// </summary>
        public static bool IsRaw(ItemTag tag) => !tag.IsFood || tag.Fare == 0;

        public static List<ItemStack> TakeRaw(IFoodBag bag, string id, int count)
        {
            var taken = new List<ItemStack>();
            bag.Stacks(id, Scratch);
            var raw = new List<ItemTag>();
            foreach (var s in Scratch)
                if (IsRaw(s.Tag) && !raw.Contains(s.Tag)) raw.Add(s.Tag);
            // Oldest first by `MadeAt`. Stacks whose tag is not food sort as 0 and go ahead of
            // every food stack.
            raw.Sort((a, b) => (a.IsFood ? a.MadeAt : 0).CompareTo(b.IsFood ? b.MadeAt : 0));
            foreach (var tag in raw)
            {
                if (count <= 0) break;
                // A take can return less than asked, so `count` comes down by what actually came
                // out.
                foreach (var s in bag.Take(id, count, tag))
                {
                    taken.Add(s);
                    count -= s.Count;
                }
            }
            return taken;
        }

        public string PutOnSpit(CampfireState f, IFoodBag bag, ulong actor, string food, double now)
        {
            food = CampfireState.Bare(food);
            var fe = FoodBook.Of(food);
            // Only what roasts goes on a spit.
            if (f == null || fe == null || !fe.Roasts) return "Something is already on it.";
            if (f.Spit != null) return "Something is already on it.";
            string tool = First(bag, Spits);
            if (tool == null) return "You need a willow rod or a gridiron for a spit.";
            // A spit holds at most two.
            int count = Math.Min(2, RawCount(bag, food));
            if (count <= 0) return "Something is already on it.";
            var taken = TakeRaw(bag, food, count);
            int n = 0;
            foreach (var s in taken) n += s.Count;
            // A willow rod is used up on the spit; a gridiron is kept.
            if (tool == "WillowWithies") bag.Take(tool, 1);
            f.Spit = new CampCooking { Item = food, Count = n, Spent = WorstSpent(taken, now), Owner = actor, Tool = tool };
            return null;
        }

        public string TakeOffSpit(CampfireState f, IItemStore bag, double now, out Doneness stage)
        {
            stage = Doneness.Raw;
            if (f?.Spit == null) return "Something is already on it.";
            var c = f.Spit;
            f.Spit = null;
            stage = Cookery.Stage(c.Done);
            if (stage == Doneness.Lost) return "It has burnt to nothing.";
            var e = FoodBook.Of(c.Item);
            // Stage 0, or a food the book does not know, comes off as it went on.
            if ((byte)stage == 0 || e == null)
            {
                // barely warm: it comes back raw, aged since it was caught
                var mt = e ?? FoodBook.Of(c.Item);
                bag.Give(c.Item, c.Count, mt != null ? Tagged(mt, 0, c.Spent, now) : ItemTag.None);
                return null;
            }
            byte fare = Fare.Of(Cookery.CookOf(stage), Kept.None);
            // A roast may turn into a different item; without `RoastsInto` it keeps its own id.
            string id = e.RoastsInto ?? c.Item;
            var fe = FoodBook.Of(id) ?? e;
            bag.Give(id, c.Count, Tagged(fe, fare, c.Spent, now));
            return null;
        }

        // What a body is worth once it is cooked: its way of being eaten, and how long ago it
        // was caught.
        public static ItemTag Tagged(FoodEntry e, byte fare, float spent, double now) =>
            ItemTag.None.WithFood(Freshness.MadeFrom(e, fare, spent, now), fare);

        public string PutInPot(CampfireState f, IFoodBag bag, ulong actor, string food, double now)
        {
            food = CampfireState.Bare(food);
            var fe = FoodBook.Of(food);
            if (f == null || !Cookery.Potted(food) || bag == null
                || (fe.Raw ? RawCount(bag, food) : bag.Count(food)) <= 0) return "Something is already on it.";
            // The first thing potted brings the pot, which needs water at hand. The pot leaves the
            // bag here and comes back in `LadleOut`.
            if (f.Pot == null)
            {
                string pot = First(bag, Pots);
                if (pot == null) return "You need a pot.";
                if (First(bag, Water) == null) return "You need water for the pot.";
                bag.Take(pot, 1);
                f.Pot = new CampCooking { Item = pot, Count = 1, Owner = actor };
            }
            var c = f.Pot;
            int n = 0;
            foreach (var i in c.In) n += i.Count;
            // Six is the limit across every kind in the pot, not per kind.
            if (n >= 6) return "Something is already on it.";
            // A raw body goes in carrying its tag.
            var taken = fe.Raw ? TakeRaw(bag, food, 1) : bag.Take(food, 1);
            if (taken.Count == 0) return "Something is already on it.";
            // The pot keeps the worst freshness of what went into it.
            c.Spent = Math.Max(c.Spent, WorstSpent(taken, now));
            // A kind already in the pot is counted up instead of being added a second time.
            for (int i = 0; i < c.In.Count; i++)
                if (c.In[i].Id == food)
                {
                    c.In[i] = new Cookery.Into(food, c.In[i].Count + 1);
                    return null;
                }
            c.In.Add(new Cookery.Into(food, 1));
            return null;
        }

        public string LadleOut(CampfireState f, IItemStore bag, double now, out Doneness stage, out string dish, out int bowls)
        {
            stage = Doneness.Raw;
            dish = null;
            bowls = 0;
            if (f?.Pot == null) return "Something is already on it.";
            var c = f.Pot;
            f.Pot = null;
            stage = Cookery.Stage(c.Done);
            // The pot comes back whatever state its contents are in.
            bag.Give(c.Item, 1);
            // Stage 0 gives everything back raw, each item carrying the pot's worst `Spent` and
            // not its own.
            if ((byte)stage == 0)
                foreach (var i in c.In)
                {
                    var fe = FoodBook.Of(i.Id);
                    // Not cooked yet: what went in comes back out as it was.
                    bag.Give(i.Id, i.Count, fe != null ? Tagged(fe, 0, c.Spent, now) : ItemTag.None);
                }
            else if (stage == Doneness.Lost) return "It has burnt to nothing.";
            else
            {
                dish = Cookery.Dish(c.In, out bowls);
                if (dish == null) { bag.Take(c.Item, 1); f.Pot = c; return "That is too little for a pot."; }
                byte fare = Fare.Of(Cookery.CookOf(stage), Kept.None);
                var fe = FoodBook.Of(dish);
                bag.Give(dish, bowls, fe != null ? Tagged(fe, fare, c.Spent, now) : ItemTag.None);
            }
            return null;
        }

        // ---------- drying and smoking a body ----------

        // What can be hung: anything raw, or anything the data gives a smoked form.
        public string Hang(CampfireState f, IFoodBag bag, ulong actor, string food, double now)
        {
            food = CampfireState.Bare(food);
            var fe = FoodBook.Of(food);
            // Only the raw stacks are counted, so a cooked dish is not put up to be smoked. See `RawCount`.
            if (f == null || fe == null || (!fe.Raw && fe.SmokesInto == null)
                || RawCount(bag, food) <= 0) return "Something is already on it.";
            if (f.Rack != null && f.Rack.Item != food) return "Something is already on it.";   // one food per rack
            // A rack with 4 on it and 5 raw in the bag takes 2 more.
            int n = Math.Min(RackHolds - (f.Rack?.Count ?? 0), RawCount(bag, food));
            if (n <= 0) return "Something is already on it.";
            var taken = TakeRaw(bag, food, n);
            int g = 0;
            foreach (var s in taken) g += s.Count;
            float spent = WorstSpent(taken, now);
            // A new rack starts from the hung food's worst freshness.
            if (f.Rack == null) f.Rack = new CampCooking { Item = food, Count = g, Spent = spent, Owner = actor };
            else
            {
                f.Rack.Count += g;
                // the oldest in the rack is what it dries and smokes into, and what comes off rots by
                f.Rack.Spent = Math.Max(f.Rack.Spent, spent);
                f.Rack.Done = Math.Min(f.Rack.Done, 0);   // thicker now: it has to be done again
            }
            return null;
        }

        public string TakeDown(CampfireState f, IItemStore bag, double now, out bool smoked)
        {
            smoked = false;
            if (f?.Rack == null) return "Something is already on it.";
            var c = f.Rack;
            f.Rack = null;
            var fe = FoodBook.Of(c.Item);
            if (fe == null) return null;
            // Below 0.999 is the same threshold `Tick` snaps up to 1, so anything short of it
            // comes off unsmoked.
            if (c.Done < 0.999f)
            {
                // Not done: what has been dried is still raw in every way that matters.
                bag.Give(c.Item, c.Count, Tagged(fe, 0, c.Spent, now));
                return null;
            }
            smoked = true;
            if (fe.SmokesInto != null)
            {
                var smoked_fe = FoodBook.Of(fe.SmokesInto);
                // Each body yields at least one smoked piece. Three bodies with a `SmokedCount` of
                // 4 give 12.
                int n = c.Count * Math.Max(1, fe.SmokedCount);
                bag.Give(fe.SmokesInto, n, smoked_fe != null ? Tagged(smoked_fe, 0, c.Spent, now) : ItemTag.None);
                return null;
            }
            byte fare = Fare.Of(Cook.Raw, Kept.Smoked);
            bag.Give(c.Item, c.Count, Tagged(fe, fare, c.Spent, now));
            return null;
        }

        // ---------- salt ----------

        // What salt keeps: raw food, and a whole hide.
        public static bool Cures(FoodEntry e) => e != null && (e.Raw || e.Kind == FoodKind.Hide);

        // How much can be salted right now, so a guard in the sim agrees with what the interface offers.
        public static int Saltable(IFoodBag bag)
        {
            int n = 0;
            foreach (var e in FoodBook.All)
                if (Cures(e)) n += RawCount(bag, e.Id);
            return n;
        }

        public static int SaltFood(IFoodBag bag, double now)
        {
            if (bag == null || bag.Count(Salt) <= 0) return 0;
            var skip = new List<(FoodEntry, ItemStack, float)>();
            foreach (var e in FoodBook.All)
                if (Cures(e))
                {
                    bag.Stacks(e.Id, Scratch);
                    foreach (var s in Scratch)
                        if (IsRaw(s.Tag) && s.Count > 0) skip.Add((e, s, Freshness.Spent(e.Id, s.Tag, now)));
                }
            if (skip.Count == 0) return 0;
            // What salt preserves: the most aged first.
            skip.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            bag.Take(Salt, 1);
            // One salt cures up to `SaltCures` bodies across stacks. With aged stacks of 3 and 2,
            // the 3 are cured and then 1 of the 2.
            int left = SaltCures, done = 0;
            byte fare = Fare.Of(Cook.Raw, Kept.Salted);
            foreach (var (e, s, spent) in skip)
            {
                if (left <= 0) break;
                int taken = 0;
                foreach (var t in bag.Take(e.Id, Math.Min(left, s.Count), s.Tag)) taken += t.Count;
                if (taken <= 0) continue;
                // The stack's own tag is kept and only its food part is rewritten, so anything
                // else on the tag survives the salting.
                bag.Give(e.Id, taken, s.Tag.WithFood(Freshness.MadeFrom(e, fare, spent, now), fare));
                left -= taken;
                done += taken;
            }
            return done;
        }

        // ---------- time ----------

        public CampChange Tick(CampfireState f, float seconds, double now, float rain)
        {
            if (f == null) return CampChange.None;
            // Read before `Step`, which moves `AsOf` on. The rack's progress below is measured
            // over this same stretch from the old `AsOf` to now.
            double AsOf0 = f.AsOf;
            bool wasLit = f.Lit;
            // A step that reports a change marks the fire both changed and out. A lit flag that
            // flips during the step also counts as a change.
            CampChange c = f.Step(now, rain) ? CampChange.State | CampChange.Out : CampChange.None;
            if (wasLit != f.Lit) c |= CampChange.State;

            // Heat depends on both the lit flag and the fuel left, so a fire that is lit but empty
            // gives no heat and cooks nothing.
            float heat = Cookery.Heat(f.Lit, f.FuelAt(now));
            if (heat > 0)
            {
                // A fire with heat in it cooks what is on it.
                c |= CookOn(f.Spit, seconds, heat, FoodBook.Of(f.Spit?.Item), false);
                c |= CookOn(f.Pot, seconds, heat, /* the pot is its own fare */ null, true);
                // Drying and smoke go on for as long as the fire gives heat.
                if (f.Rack != null)
                {
                    double min = SmokeMinutes(FoodBook.Of(f.Rack.Item));
                    float was = f.Rack.Done;
                    // Progress is elapsed time over the smoking time. With fish at 360, 36 elapsed
                    // adds 0.1. The result is capped at 1, and a food with no smoking time makes
                    // no progress.
                    f.Rack.Done = (float)Math.Min(1, f.Rack.Done + (min > 0 ? Math.Max(0, now - AsOf0) / min : 0));
                    // Snapping to exactly 1 keeps this in step with the 0.999 test in `TakeDown`,
                    // so what shows as done here also comes off as smoked.
                    if (f.Rack.Done > 0.999f) f.Rack.Done = 1;
                    if (was < 1 && f.Rack.Done >= 1) c |= CampChange.Stage;
                }
            }

            if (f.Gone(now)) c |= CampChange.Gone;
            return c;
        }

        static CampChange CookOn(CampCooking c, float seconds, float heat, FoodEntry e, bool pot)
        {
            if (c == null) return CampChange.None;
            // A pot always needs 80 of cooking. A spit's need depends on the food and on how many
            // are on it.
            float need = pot ? 80f : Cookery.SpitSeconds(e, c.Count);
            var was = Cookery.Stage(c.Done);
            float heating = Cookery.Cooked(seconds, heat, need);
            // Once it is nearly done, how fast it goes on depends on whether its cook is watching it.
            if (c.Done >= 0.75f && Watch != null) heating *= Watch(c.Owner);
            // `Done` keeps climbing past fully cooked and is stopped at 3.01, so the stage can
            // still move on from cooked.
            c.Done = Math.Min(3.01f, c.Done + heating);
            return Cookery.Stage(c.Done) != was ? CampChange.Stage : CampChange.None;
        }

        // ---------- reads, for the rest of the game ----------

        // Open fires near a point, nearest first: what a body warms itself on. Burning only —
        // coals warm nothing.
        public void LitNear(float x, float y, float within, double now, List<CampfireState> into)
        {
            into.Clear();
            foreach (var f in _fires.Values)
            {
                float dx = f.X - x, dy = f.Y - y;
                // Squared distances are compared, so no square root is taken.
                if (dx * dx + dy * dy <= within * within && f.Burning(now)) into.Add(f);
            }
            into.Sort((a, b) =>
                ((a.X - x) * (a.X - x) + (a.Y - y) * (a.Y - y)).CompareTo(
                    (b.X - x) * (b.X - x) + (b.Y - y) * (b.Y - y)));
        }

        // Where people sit for a fire: on a ring around it, one to a seat.
        public static void SitSpots(CampfireState f, int count, List<(float x, float y)> into)
        {
            into.Clear();
            if (f == null || count <= 0) return;
            for (int i = 0; i < count; i++)
            {
                // The first seat sits at minus a quarter turn, and the seats are spaced evenly
                // from there.
                double a = -Math.PI / 2 + i * 2 * Math.PI / count;
                // The ring is 1.1 wide and 0.88 deep. With four seats they land at (0,-0.88),
                // (1.1,0), (0,0.88) and (-1.1,0) from the fire.
                into.Add((f.X + (float)Math.Cos(a) * 1.1f, f.Y + (float)Math.Sin(a) * 1.1f * 0.8f));
            }
        }
    }

    // A food bag over an item bag, so food is counted in the same bag as everything else.
    public sealed class FoodItemBag : IFoodBag
    {
        public readonly ItemBag Bag;

        /// <summary>
        /// A null bag is replaced by an empty one, so every call below has a bag to go to.
        /// </summary>
        public FoodItemBag(ItemBag bag) { Bag = bag ?? new ItemBag((System.Func<string, int>)null, 0); }

        public int Count(string id) => Bag.Count(id);
        public int Count(string id, ItemTag tag) => Bag.Count(id, tag);
        public bool HasTool(string id) => Bag.HasTool(id);
        public List<ItemStack> Take(string id, int count, ItemTag? only = null) => Bag.Take(id, count, only);
        public int Give(string id, int count, ItemTag tag = default) => Bag.Give(id, count, tag);

        // The stacks of one kind, for settling freshness across them.
        public void Stacks(string id, List<ItemStack> into)
        {
            // The list is cleared first, so it holds only this kind afterwards.
            into.Clear();
            foreach (var s in Bag.Stacks)
                if (s.Id == id) into.Add(s);
        }
    }

    // What is on a fire, whether it is being cooked over it or left there to dry and smoke.
    public sealed class CampCooking
    {
        public string Item;
        public int Count;

        // The worst freshness of what went in, measured from when each body was caught rather than
        // from when it came off the fire.
        public float Spent;
        public float Done;
        public ulong Owner;

        // What the spit is made of.
        public string Tool;

        public readonly List<Cookery.Into> In = new List<Cookery.Into>();
        public CampCooking Copy()
        {
            var c = new CampCooking
            {
                Item = Item,
                Count = Count,
                Spent = Spent,
                Done = Done,
                Owner = Owner,
                Tool = Tool,
            };
            // The contents list is copied into the new object, so adding to the copy's pot leaves
            // the original's unchanged.
            c.In.AddRange(In);
            return c;
        }
    }
}
