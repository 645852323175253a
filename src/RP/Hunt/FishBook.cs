namespace RP.Hunt
{
    public static class FishBook
    {
        /// <summary>
        /// Order counts: Roll walks this list in order and falls back on its last entry. River,
        /// Brook and Pond weigh a species by water; Worm, Bread and FishBait weigh it by bait.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<Fish> All =
            new System.Collections.Generic.List<Fish>
            {
                new Fish { Id = "Barbel",       Least = 0.5f,  Most = 2.8f, Strength = 0.85f, Stamina = 0.8f,
                    River = 30f, Brook = 4f,  Pond = 0f,  Worm = 1.2f, Bread = 0.6f, FishBait = 0.1f },
                new Fish { Id = "Grayling",     Least = 0.2f,  Most = 0.8f, Strength = 0.45f, Stamina = 0.45f, Leaps = true,
                    River = 22f, Brook = 18f, Pond = 0f,  Worm = 1f,   Bread = 0.2f, FishBait = 0.05f },
                new Fish { Id = "RoachOnWithy", Least = 0.08f, Most = 0.35f,Strength = 0.15f, Stamina = 0.2f,
                    River = 18f, Brook = 6f,  Pond = 35f, Worm = 1f,   Bread = 1.4f, FishBait = 0f   },
                new Fish { Id = "Pike",         Least = 0.8f,  Most = 5f,   Strength = 0.75f, Stamina = 0.55f, Dashes = true,
                    River = 12f, Brook = 0f,  Pond = 20f, Worm = 0.15f, Bread = 0f, FishBait = 4f   },
                new Fish { Id = "FreshFish",    Least = 0.2f,  Most = 0.9f, Strength = 0.55f, Stamina = 0.5f,  Leaps = true, Dashes = true,
                    River = 4f,  Brook = 45f, Pond = 0f,  Worm = 1.1f, Bread = 0.2f, FishBait = 0.3f },
                new Fish { Id = "PondCarp",     Least = 0.8f,  Most = 4f,   Strength = 0.8f,  Stamina = 0.9f,
                    River = 3f,  Brook = 0f,  Pond = 40f, Worm = 0.8f, Bread = 1.6f, FishBait = 0f   },
                new Fish { Id = "Burbot",       Least = 0.3f,  Most = 1.4f, Strength = 0.4f,  Stamina = 0.35f, Night = true,
                    River = 24f, Brook = 8f,  Pond = 2f,  Worm = 1f,   Bread = 0.1f, FishBait = 1.8f },
            };

        /// <summary>Bait IDs the bag is searched for, best first.</summary>
        public static readonly string[] Baits = { "WormPot", "RoachOnWithy", "BreadSlice", "RyeLoaf" };

        /// <summary>How long a waiting line stays live before the fish have seen the last of it.</summary>
        public const float Patience = 60f;
        /// <summary>The mean wait for a bite at a full rate of bites.</summary>
        public const float MeanBite = 16f;

        /// <summary>
        /// The match is exact and case-sensitive. An unknown id gives null, which FishFight reads
        /// as no fish and SizeOf as the middle of a range.
        /// </summary>
        public static Fish Of(string id)
        {
            foreach (var f in All) if (f.Id == id) return f;
            return null;
        }

        /// <summary>The catch-bag bait an item id counts as, or <see cref="Bait.None"/>.</summary>
        public static Bait BaitOf(string itemId)
        {
            // RoachOnWithy is both a species and a bait item; as bait it counts as fish bait. Null
            // and unknown ids fall to None.
            switch (itemId)
            {
                case "WormPot": return Bait.Worm;
                case "BreadSlice": case "RyeLoaf": return Bait.Bread;
                case "RoachOnWithy": return Bait.Fish;
                default: return Bait.None;
            }
        }

        /// <summary>How many casts that take the bait one bait item lasts.</summary>
        public static int CastsIn(string itemId)
        {
            switch (itemId)
            {
                case "WormPot": return 10;
                case "RoachOnWithy": return 3;
                case "RyeLoaf": return 6;
                case "BreadSlice": return 2;
                default: return 1;
            }
        }

        public static Water WaterOf(bool still, float width)
        {
            if (still) return Water.Pond;
            return width < 4f ? Water.Brook : Water.River;
        }

        public static bool IsNight(float hour)
        {
            // The night wraps midnight, hence the or. Any hour at or past 19, even one past 24,
            // counts as night.
            return hour >= 19f || hour < 5f;
        }

        /// <summary>Multiplier on a species by the clock: night fish bite by night, the rest in the
        /// morning and at dusk, and little at noon.</summary>
        public static float HourFactor(Fish f, float hour)
        {
            var night = IsNight(hour);
            // Night species get 2.5 at night, 0.08 from 8:00 to 17:00, and 0.6 in between (5 to 8
            // and 17 to 19).
            if (f.Night) return night ? 2.5f : hour >= 8f && hour < 17f ? 0.08f : 0.6f;
            if (night) return 0.12f;
            // This branch covers hours before 8:30, and from 16:00 (MeanBite, read here as an
            // hour) until night at 19:00.
            if (hour < 8.5f || hour >= MeanBite) return 1.6f; // dusk and the early cool morning
            if (hour >= 11f && hour < 14f) return 0.6f; // the noon doldrums
            return 1f;
        }

        /// <summary>A dry day is as good as any; a light rain brings the fish up on the feed,
        /// and a heavy fall keeps them waiting it out.</summary>
        public static float RainFactor(float rain)
        {
            // Up to 0.05 counts as dry, under 0.5 is light rain, and 0.5 or more is heavy.
            if (rain <= 0.05f) return 1f;
            return rain < 0.5f ? 1.15f : 0.75f;
        }

        /// <summary>Rolls one cast: the species, its weight and when it bites, or no catch at all.</summary>
        /// <param name="hour">Hours of the day (0..24).</param>
        public static Catch Roll(Water water, Bait bait, float hour, float rain, System.Random roll)
        {
            // With no bait or no generator, this returns the default Catch, an empty cast.
            if (bait == Bait.None || roll == null) return default;

            // The total is measured against 90, a full rate of bites, and then stepped by the weather.
            var total = 0f;
            foreach (var f in All) total += Weight(f, water, bait, hour);
            // Without this return, the floored rate could still roll a bite here, and the pick
            // below would fall to the last species.
            if (total <= 0f) return default;
            // A total of 90 in light rain gives rate 1.15 and a mean wait near 14 s. A total of 45
            // on a dry day gives 0.5 and 32 s. The 0.05 floor caps the mean wait at 320 s.
            var rate = total / 90f * RainFactor(rain);

            // An exponential wait with the mean of a patient cast: a good hour bites in seconds, a
            // bad one keeps an angler standing.
            var wait = (float)(-System.Math.Log(1.0 - roll.NextDouble()) * MeanBite / System.Math.Max(0.05f, rate));
            // An exponential wait with a mean of MeanBite/rate. 1 - NextDouble lies in (0,1], so
            // the log never sees zero. At rate 1 a cast stays empty about 2% of the time
            // (e^-3.75); at rate 0.25, about 39%.
            if (wait > Patience) return default;

            var pick = (float)roll.NextDouble() * total;
            // This covers float rounding leaving the pick a hair above 0 after the last weight.
            var chosen = All[All.Count - 1];
            foreach (var f in All)
            {
                var weight = Weight(f, water, bait, hour);
                // Without the skip, a pick of exactly 0 would land on the first species even where
                // its weight is 0.
                if (weight <= 0f) continue;
                if ((pick -= weight) <= 0f) { chosen = f; break; }
            }

            // More small fish than big, as a river is: the square keeps the top of the range rare.
            var u = roll.NextDouble();
            // A Barbel (0.5 to 2.8) with u = 0.5 weighs 0.5 + 2.3 × 0.25 = 1.075; half of all
            // catches fall in the bottom quarter of the range.
            var weightKg = chosen.Least + (chosen.Most - chosen.Least) * (float)(u * u);

            // The bite never comes sooner than 3 s after the cast.
            return new Catch
            {
                Id = chosen.Id,
                Weight = (float)System.Math.Round(weightKg, 2),
                BiteAfter = System.Math.Max(3f, wait),
            };
        }

        /// <summary>
        /// A zero in any factor keeps the species out of this cast.
        /// </summary>
        public static float Weight(Fish f, Water water, Bait bait, float hour)
        {
            return f.In(water) * f.On(bait) * HourFactor(f, hour);
        }
    }

    /// <summary>
    /// One cast played out tick by tick: Waiting, Biting, Fighting, then an end state. All chance
    /// comes from the seed, so the same seed, ticks and inputs play out the same.
    /// </summary>
    public sealed class FishFight
    {
        /// <summary>How long a bite may be left before it is missed.</summary>
        public const float StrikeWindow = 0.9f;
        /// <summary>How long the float dips for a nibble.</summary>
        public const float NibbleFor = 0.25f;
        /// <summary>Seconds of too much load before the line parts.</summary>
        public const float SnapAfter = 0.35f;
        /// <summary>Seconds of slack line before the hook comes out.</summary>
        public const float SlackAfter = 1.6f;

        public readonly Catch Catch;
        public readonly Fish Fish;

        /// <summary>When the float dips before the bite, decided when the cast is thrown.</summary>
        private readonly float[] _nibbles;
        /// <summary>
        /// These are set only when there is a fish and stay 0 otherwise.
        /// </summary>
        private readonly float _strength;
        private readonly float _stamina;
        /// <summary>
        /// _line divides Tension, so a 0.5 line doubles the load of a 1.
        /// </summary>
        private readonly float _line;        // how much load the line takes
        private readonly System.Random _roll;

        public const float Weeds = 1f;

        public Cast State { get; private set; }
        public float T { get; private set; }

        // ── what the client is drawn and sounds by, per tick

        /// <summary>Seconds of fight so far - the clock a stamina bar runs down by.</summary>
        public float Fought { get; private set; }
        /// <summary>The rod, 0..1: raised by winding, lowered when not.</summary>
        public float Rod { get; private set; }
        /// <summary>Line loaded against the rig, 0..1.  Past 1 for long enough it lets go.</summary>
        public float Tension { get; private set; }
        /// <summary>What the fish itself is doing on the line.</summary>
        public float Pull { get; private set; }
        /// <summary>How far off the true line it is: 0 is on it, ±1 is across the water, where the
        /// line snags and parts.</summary>
        public float Across { get; private set; }
        /// <summary>Which way the rod is turned across the line, -1..1, eased toward what is asked.</summary>
        public float Lean { get; private set; }
        /// <summary>Set while the rod is leant hard against a running fish.</summary>
        public bool Turning { get; private set; }
        /// <summary>Set with Snapped when the line ran too far across.</summary>
        public bool Snagged { get; private set; }
        public bool Running { get { return _surge > 0f; } }
        public bool Leaping { get { return _leap > 0f; } }
        public bool Dipping { get { return State == Cast.Waiting && _nibble > 0f; } }

        /// <summary>Whether the bait was taken on this cast.</summary>
        public bool BaitTaken
        {
            // A miss takes the bait only once the bite has come; striking while still waiting does
            // not.
            get { return (State == Cast.Missed && _bitten) || State == Cast.Snapped || State == Cast.Slipped || State == Cast.Landed; }
        }

        /// <summary>Whether the cast took hook and line with it.</summary>
        public bool HookLost { get { return State == Cast.Snapped; } }
        /// <summary>
        /// This relies on the order of Cast: every state from Landed on ends the cast, and Step
        /// does nothing after it.
        /// </summary>
        public bool Over { get { return State >= Cast.Landed; } }

        private int _nextNibble;
        private float _nibble;
        private float _surge;
        private float _leap;
        private float _calm;
        private float _over;  // seconds the tension has been past 1
        private float _slack; // seconds his line has gone slack for
        private bool _bitten;

        /// <summary>Which way across the line the fish runs, -1 or 1.</summary>
        public int Heading { get; private set; } = 1;

        /// <summary>How far the fish still is to be brought in: 1 at the strike, landed near 0.</summary>
        public float Distance { get; private set; } = 1f;

        /// <summary>How much fight is left in the fish: 1 at the strike.</summary>
        public float Wind { get; private set; } = 1f;

        public FishFight(Catch c, int seed, float line = 1f)
        {
            Catch = c;
            Fish = c.None ? null : FishBook.Of(c.Id);
            _roll = new System.Random(seed);
            _line = System.Math.Max(0.3f, line);

            if (Fish != null)
            {
                // A big one runs harder and outlasts a small one of the same species.
                var t = Fish.Most > Fish.Least ? (c.Weight - Fish.Least) / (Fish.Most - Fish.Least) : 0.5f;
                // t runs from 0 at Least to 1 at Most, so strength scales ×0.65 to ×1.2 and
                // stamina ×0.7 to ×1.3. The 0.15 floor keeps Wind's divisor off zero.
                _strength = Clamp(Fish.Strength * (0.65f + 0.55f * t), 0.1f, 1.2f);
                _stamina = Clamp(Fish.Stamina * (0.7f + 0.6f * t), 0.15f, 1.3f);
            }

            var count = _roll.Next(0, 4);
            var wait = c.None ? FishBook.Patience : c.BiteAfter;
            _nibbles = new float[count];
            // Nibbles fall in [0, wait - 1.2), so a bite after 10 s has its nibbles in the first
            // 8.8 s. They are sorted so Wait can walk them in order.
            for (int i = 0; i < count; i++) _nibbles[i] = (float)(_roll.NextDouble() * System.Math.Max(0.5f, wait - 1.2f));
            System.Array.Sort(_nibbles);
            _calm = 1f + (float)_roll.NextDouble();
        }

        public void Step(float dt, bool lift, bool strike)
        {
            Step(dt, lift, strike, 0f);
        }

        /// <summary>One tick of the cast.</summary>
        /// <param name="lift">Winding in.</param>
        /// <param name="strike">Setting the hook while a fish has the bait.</param>
        /// <param name="lean">Which way the rod is turned across the line, -1..1.</param>
        public void Step(float dt, bool lift, bool strike, float lean)
        {
            if (Over || dt <= 0f) return;
            dt = System.Math.Min(dt, 0.1f); // a frame that hitched for a second must not play out a second

            T += dt;
            switch (State)
            {
                case Cast.Waiting: Wait(dt, strike); break;
                case Cast.Biting: Bite(strike); break;
                case Cast.Fighting: Play(dt, lift, lean); break;
            }
        }

        private void Wait(float dt, bool strike)
        {
            _nibble = System.Math.Max(0f, _nibble - dt);
            // This is a while, not an if, because several nibbles can fall in one tick.
            while (_nextNibble < _nibbles.Length && T >= _nibbles[_nextNibble])
            {
                _nibble = 0.25f;
                _nextNibble++;
            }

            if (strike) { State = Cast.Missed; return; }
            if (Catch.None) { if (T >= FishBook.Patience) State = Cast.Empty; return; }
            // _bitten lets BaitTaken count a later miss.
            if (T >= Catch.BiteAfter) { State = Cast.Biting; _bitten = true; }
        }

        private void Bite(bool strike)
        {
            if (strike) { State = Cast.Fighting; Rod = 0.5f; return; }
            if (T >= Catch.BiteAfter + 0.9f) State = Cast.Missed;
        }

        private void Play(float dt, bool lift, float lean)
        {
            Fought += dt;
            // The rod rises 1.3 a second while winding and falls 1.6 otherwise; from the strike's
            // 0.5 it tops out in about 0.4 s.
            Rod = Clamp(Rod + ((lift ? 1.3f : -1.6f) * dt), 0f, 1f);

            // The sideways lean of the rod eases toward what is asked.
            lean = Clamp(lean, -1f, 1f);
            Lean += Clamp(lean - Lean, -3f * dt, 3f * dt);

            _surge = System.Math.Max(0f, _surge - dt);
            _leap = System.Math.Max(0f, _leap - dt);

            _calm -= dt;
            if (_calm <= 0f && _surge <= 0f)
            {
                // A new run or leap once the fish has rested; it mostly heads on to the side it is on.
                double head = _roll.NextDouble();
                if (Fish.Leaps && head < 0.35) _leap = 0.5f;
                else _surge = Fish.Dashes ? 0.6f + (float)_roll.NextDouble() * 0.6f
                                          : 1.2f + (float)_roll.NextDouble() * 1.4f;
                double r = _roll.NextDouble();
                // A centred fish picks either side at even odds; otherwise it keeps its side 68%
                // of the time. The rest after it lasts 0.86 to 2.43 s when fresh and 3 to 8.5 s
                // when spent.
                Heading = Across == 0 ? (r < 0.5 ? -1 : 1) : (r < 0.68 ? System.Math.Sign(Across) : -System.Math.Sign(Across));

                // A fresh fish rests less between runs.
                _calm = (1.2f + (float)_roll.NextDouble() * 2.2f) / (0.4f + Wind);
            }

            // The fish's pull: full on a run, less on a leap, little at rest, and less as it tires.
            var reach = NibbleFor + 0.75f * Wind;
            // NibbleFor is the 0.25 floor here. A strength 0.8 fish, fresh and running, pulls 0.8;
            // spent and resting, it pulls 0.06.
            Pull = _strength * reach * (_surge > 0f ? 1f : _leap > 0f ? 0.8f : 0.3f);

            // Leaning against a run turns the fish and wears the run down; leaning with it lets it run on.
            float toward = _surge > 0f ? Lean * Heading : 0f;
            Turning = toward < -0.35f;
            // SnapAfter (0.35) doubles as the lean threshold here.
            bool across = toward > SnapAfter;
            if (Turning) _surge = System.Math.Max(0f, _surge - dt);

            float drift = _surge > 0f ? Heading * (0.3f + 0.65f * Pull) * (Turning ? -0.45f : across ? 1.25f : 1f) : 0f;
            float pull = (Lean * SnapAfter - Across) * (NibbleFor + SnapAfter * Rod);
            Across = Clamp(Across + (drift + pull) * dt, -1.05f, 1.05f);

            // Load on the line, eased while leaning with a run.
            Tension = (Rod * 0.55f + Pull * (NibbleFor + Rod * 0.85f)) * (across ? 0.75f : 1f) / _line;

            // Winding brings the fish in; its pull takes line back.
            float gone = Rod * NibbleFor - Pull * 0.26f;
            // Full rod and no pull bring in 0.25 a second, so landing takes about 4 s at best. A
            // pull above 0.96 × Rod takes line back out.
            Distance = Clamp(Distance - gone * dt, 0f, 1.15f);

            // The fish tires, faster under load and against a turn.
            Wind = System.Math.Max(0f, Wind - dt * (0.04f + Tension * 0.12f + (Turning ? 0.09f : 0f)) / _stamina);

            // Run too far across the line, it snags and parts.
            if (System.Math.Abs(Across) >= 1f && Distance > 0.08f) { Snagged = true; State = Cast.Snapped; return; }

            // Too much load for too long parts the line.
            _over = Tension > 1f ? _over + dt : System.Math.Max(0f, _over - dt * 2f);
            // Load builds this count at 1 a second and drains it at 2, so brief spikes are
            // forgiven.
            if (_over >= SnapAfter) { State = Cast.Snapped; return; }

            // Slack for too long, or slack as a leap ends, and the hook comes out.
            bool sliced = Tension < 0.18f;
            _slack = sliced ? _slack + dt : System.Math.Max(0f, _slack - dt * 2f);
            // Slack in the last 0.25 s of a leap throws the hook at once.
            if (_slack >= SlackAfter || (sliced && _leap > 0f && _leap < NibbleFor))
            {
                State = Cast.Slipped;
                return;
            }

            // Brought all the way in, it is landed.
            if (Distance <= 0.02f)
            {
                // This is checked last, so a snag, snap or slip in the same tick wins over the
                // landing.
                State = Cast.Landed;
            }
        }

        /// <summary>Winding, striking, and which way the rod is turned across the line, all from the
        /// fight's own reading instead of the angler's input.</summary>
        public static void Angler(FishFight f, out bool lift, out bool strike)
        {
            float lean;
            Angler(f, out lift, out strike, out lean);
        }

        /// <summary>
        /// Leaning -Heading makes toward -1, so a scripted fight always turns a run. Its strike at
        /// +0.15 s falls inside the 0.9 s window.
        /// </summary>
        public static void Angler(FishFight f, out bool lift, out bool strike, out float lean)
        {
            // Lean against the way a running fish heads.
            lean = f.State == Cast.Fighting && f.Running ? -f.Heading : 0f;
            // Strike a moment after the bite.
            strike = f.State == Cast.Biting && f.T >= f.Catch.BiteAfter + 0.15f;
            lift = false;

            if (f.State != Cast.Fighting) return;

            // Running or leaping, wind only while the line is light.
            if (f.Running || f.Leaping) { lift = f.Tension < 0.3f; return; }

            // Otherwise wind while the tension allows.
            lift = f.Tension < 0.8f;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            if (v < lo) return lo;
            return v > hi ? hi : v;
        }
    }
}
