using System.Collections.Generic;

namespace RP.Forging
{
    /// <summary>
    /// The whole forging session. Four stages, Config.TickRate ticks
    /// a second, the same way on both ends. Fed only commands; everything else is emitted.
    ///
    /// Render-agnostic, like the anvil: the board draws what the events and the state
    /// say.
    /// </summary>
    public sealed class ForgeSim
    {
        /// <summary>
        /// Resolution of the prefix-sum table MapColumns builds over the outline: more samples
        /// place columns more finely, at linear cost.
        /// </summary>
        private const int ProfileSamples = 2000;

        public readonly ForgeConfig Config;
        public readonly Template Template;
        public readonly ulong Seed;
        public readonly int Skill;
        public readonly int RecipeCap;     // the recipe's own cap (munition work: 60)
        public readonly bool HasOil;       // a quench trough with oil beside the water

        public readonly double[] H;          // current thickness per column
        public readonly double[] W;          // current width per column
        public readonly bool[] ThinSpots;    // a column that has gone thin has been flagged once
        private Rng _rng;

        public ForgeStage Stage { get; private set; } = ForgeStage.Forge;
        public int Ticks { get; private set; }
        public double Heat { get; private set; }
        public bool InFire { get; private set; }
        public bool BellowsOn { get; private set; }

        // Run accounting: blows, and those struck in the ideal band.
        public int Blows { get; private set; }
        public int BlowsInBand { get; private set; }
        public int WildBlows { get; private set; }
        public int BlowsSinceAnneal { get; private set; }
        public bool AnnealArmed { get; private set; }
        public int AnnealOutTicks { get; private set; }
        private int _fireTicks;            // ticks the piece has been in the fire
        private int _whiteTicks;           // ticks held at the scaling band

        private int _band;
        private bool _burnFlawed;
        private bool _soft;                // quenched below the band's floor
        private bool _coarse;              // quenched far above the band's ceiling
        private bool _cracked;
        private bool _aborted;
        public readonly List<ForgeEvent> Events = new List<ForgeEvent>();

        public readonly List<Flaw> Flaws = new List<Flaw>();
        private Temper _temper = Temper.Grey;
        /// <summary>
        /// Six colour steps over the temper time, by integer division, held at step 5. With 120
        /// ticks of temper time, 60 ticks gives 60*6/120 = step 3. The Max(1, ...) keeps a zero
        /// temper time from dividing by zero.
        /// </summary>
        public Temper TemperNow => (Temper)System.Math.Min(5, TemperTicks * 6 / System.Math.Max(1, Config.TemperSeconds * Config.TickRate));
        public int TemperTicks { get; private set; }

        public ForgeResult Result { get; private set; }     // set once the session has ended

        // The commands that came in, for the record (and for the check's replay).
        public readonly List<ForgeCommand> Log = new List<ForgeCommand>();

        public ForgeSim(Template template, ulong seed, int skill = 0, int recipeCap = 100,
            bool hasOil = true, ForgeConfig config = null)
        {
            Config = config ?? new ForgeConfig();
            Template = template ?? Config.Templates["blade_arming"];
            Seed = seed;
            // Clamped to 0..100, so the 1 - Skill/150 crack factor stays between 1/3 and 1.
            Skill = System.Math.Max(0, System.Math.Min(100, skill));
            RecipeCap = recipeCap;
            HasOil = hasOil;
            // Every roll of the session comes from this one stream, so the live run and the replay
            // agree only if they draw in the same order.
            _rng = new Rng(Rng.Mix(seed, 0x464F524745UL)); // "FORGE": the session's rolls stream

            int cols = Config.Columns;
            H = new double[cols];
            W = new double[cols];
            ThinSpots = new bool[cols];
            if (Template.Kind == PieceKind.Dish)
            {
                for (int c = 0; c < cols; c++)
                    W[c] = Config.TargetLength / cols;      // a dish sits still: flat until heat moves it
            }
            else
            {
                // The bar starts as StartShare of the target length, split evenly across the
                // columns; blows lengthen it from there.
                double cut = Template.StartShare * Config.TargetLength / cols;
                for (int c = 0; c < cols; c++)
                {
                    H[c] = Config.StartThickness;
                    W[c] = cut;
                }
            }
            if (Template.Kind != PieceKind.Dish)
                MapColumns();         // each column gets its place along the outline

            // Taken from the starting bar, before any scale. A dish starts at thickness 0, so its
            // area is 0 and ScaleLost reports 0.
            _startArea = Area();
            Heat = Config.Ambient;
            // Seeded from the starting heat, so the first Colour event marks a real change of
            // band.
            _band = Config.BandIndex(Heat);
        }
        private double _startArea;       // scale is gone forever, so the loss is measured here
        private double _scaleArea;        // and what has been lost since the fire began
        private double[] _target;         // each column's steel target for the runout
        private double[] _final;          // where the column sits along the outline when done, 0..1

        public bool IsDish => Template.Kind == PieceKind.Dish;
        public double Length { get { double l = 0; foreach (var w in W) l += w; return l; } }
        public double Area()
        {
            double a = 0;
            for (int c = 0; c < H.Length; c++) a += H[c] * W[c];
            return a;
        }

        /// <summary>Along the outline, 0..1, of a column's mid-point - where it is judged.</summary>
        public double PosOf(int column)
        {
            // Example: widths 2, 2, 4 put column 1's mid-point at (2 + 1) / 8 = 0.375. A
            // zero-length piece answers 0.
            double acc = 0, total = Length;
            for (int c = 0; c < column; c++) acc += W[c];
            return total > 0 ? (acc + W[column] / 2) / total : 0;
        }

        /// <summary>What a column's thickness should be there - the outline for a dish, the
        /// mapped share for a blade.</summary>
        public double TargetAt(int column)
        {
            if (IsDish) return Template.At((column + 0.5) / H.Length);
            // _target exists only for a non-dish piece; the constructor fills it through
            // MapColumns.
            return _target[column];
        }

        /// <summary>The column's place along the outline when the run is finished (what Shape()
        /// judges, and what the board draws as the faint guide on a runout blade).</summary>
        public double FinalPos(int column) => IsDish ? (column + 0.5) / H.Length : _final[column];
        
        /// <summary>
        /// Places each column along the outline so a runout blade's widths agree with it,
        /// by prefix sums over the outline's samples.
        /// </summary>
        private void MapColumns()
        {
            int cols = H.Length;
            _target = new double[cols];
            _final = new double[cols];
            var pre = new double[ProfileSamples + 1];
            for (int q = 0; q < ProfileSamples; q++)
                pre[q + 1] = pre[q] + Template.At((q + 0.5) / ProfileSamples) / ProfileSamples;
            double total = pre[ProfileSamples];

            int idx = 0;
            for (int c = 0; c < cols; c++)
            {
                // Column c sits where the running area reaches (c + 0.5)/cols of the total, so
                // every column carries an equal share of metal. A uniform outline gives _final[c]
                // = (c + 0.5)/cols.
                double d = (c + 0.5) / cols * total;
                while (idx < ProfileSamples - 1 && pre[idx + 1] < d) idx++;
                double sub = pre[idx + 1] - pre[idx];
                // Interpolates linearly within the sample. A sample with no area (sub of 0) takes
                // its start.
                double fine = idx + (sub > 0 ? (d - pre[idx]) / sub : 0);
                _final[c] = fine / ProfileSamples;
                _target[c] = Template.At(_final[c]);
            }
        }

        public int ColumnAt(double x)
        {
            double acc = 0;
            for (int c = 0; c < W.Length; c++)
            {
                acc += W[c];
                // A point past the end lands in the last column, and a point below 0 lands in the
                // first.
                if (x < acc) return c;
            }
            return W.Length - 1;
        }

        /// <summary>The piece's own ideal band: the per-kind base narrowed by Smithing. This
        /// pair of numbers is what the candle paints as the glow and what every difficulty
        /// reading compares against - one source, so they never disagree.</summary>
        public void IdealRange(out double lo, out double hi) => Config.IdealRange(Template.Kind, Skill, out lo, out hi);
        /// <summary>
        /// Half-open: a heat equal to hi is outside the band.
        /// </summary>
        public bool InIdeal(double heat) { IdealRange(out var lo, out var hi); return heat >= lo && heat < hi; }

        // ------------------------------------------------------------------ commands

        public void Apply(ForgeCommand c)
        {
            // The sim stamps its own tick and overwrites any tick the caller set; the replay feeds
            // each command back at that tick.
            c.Tick = Ticks;
            // Once done, every command is denied. A denied command returns before the Log.Add
            // below, so the log holds only accepted commands.
            if (Stage == ForgeStage.Done) { Deny(c.Kind); return; }
            switch (c.Kind)
            {
                case ForgeCommandKind.Fire:
                    if (Stage == ForgeStage.Temper) { Deny(c.Kind); return; }
                    // Only a change of state does anything. Going into the fire restarts the
                    // anneal count, since the anneal counts one unbroken stretch out of the fire.
                    if (InFire != (c.A != 0))
                    {
                        InFire = c.A != 0;
                        Emit(InFire ? ForgeEventKind.InFire : ForgeEventKind.OutOfFire);
                        if (InFire) AnnealOutTicks = 0;
                    }
                    break;
                case ForgeCommandKind.Bellows:
                    BellowsOn = c.A != 0;
                    break;
                case ForgeCommandKind.Strike:
                    // A blow needs the forge stage, the piece out of the fire, an aim on the bar
                    // and a charge within 0..MaxChargeMs.
                    if (Stage != ForgeStage.Forge || InFire || c.A < 0 || c.A >= H.Length
                        || c.B < 0 || c.B > Config.MaxChargeMs) { Deny(c.Kind); return; }
                    Strike(c.A, c.B);
                    break;
                case ForgeCommandKind.Finish:
                    if (Stage != ForgeStage.Forge) { Deny(c.Kind); return; }
                    if (Template.Hardened) Stage = ForgeStage.Quench;
                    else End(); // not hardened: the piece is done at the anvil
                    break;
                case ForgeCommandKind.Quench:
                    // A = 0 is water and anything else is oil; oil is refused without an oil
                    // trough.
                    if (Stage != ForgeStage.Quench || (c.A != 0 && !HasOil)) { Deny(c.Kind); return; }
                    Quench(water: c.A == 0);
                    break;
                case ForgeCommandKind.Plunge:
                    if (Stage != ForgeStage.Temper) { Deny(c.Kind); return; }
                    _temper = TemperNow; // what the eye saw is married forever
                    Emit(ForgeEventKind.Plunged, column: -1, a: (byte)_temper);
                    End();
                    break;
                case ForgeCommandKind.Abort:
                    _aborted = true;
                    End();
                    break;
            }
            Log.Add(c);
        }

        private void Deny(ForgeCommandKind kind) =>
            Emit(ForgeEventKind.Denied, column: -1, a: (byte)kind);

        private void Emit(ForgeEventKind kind, int column = -1, int a = 0, int b = 0) =>
            Events.Add(new ForgeEvent { Kind = kind, Column = column, A = a, B = b });

        /// <summary>
        /// One blow. The charge decides the force (Config.ChargePower); a wild charge lands
        /// off the aim with a tilt; the heat's band decides how far the steel moves.
        /// </summary>
        private void Strike(int aim, int chargeMs)
        {
            var band = Config.BandAt(Heat);
            int bi = Config.BandIndex(Heat);
            double temper = band.Move;      // the band's blow weighting
            bool cold = bi <= 1;          // dull red: the system's TooCold case
            // A dish below red still moves at least Config.DishColdMove.
            if (IsDish && cold) temper = System.Math.Max(temper, Config.DishColdMove);
            double charge = Config.ChargePower(chargeMs);
            bool wild = Config.IsWild(chargeMs);
            int centre = aim, tilt = 0;
            if (wild)
            {
                // The wild zone is a distance from the aim: between the declared offsets,
                // mirrored by a coin flip, landing where it lands.
                double near = System.Math.Max(0, Config.WildOffset[0]), far = System.Math.Max(near, Config.WildOffset[1]);
                // These rolls run only on a wild blow, in this order: distance, side, tilt.
                // Changing their order or count changes every later roll of the session.
                double dist = near + (far - near) * _rng.NextDouble();
                int sign = _rng.Chance(0.5) ? -1 : 1;
                // x is the mid-point of the aimed column along the bar.
                double x = 0; for (int c = 0; c < aim; c++) x += W[c]; x += W[aim] / 2;
                double land = Length;
                // Flipping keeps the landing on the bar when only one side would leave it. The
                // clamp below covers a bar that is too short either way.
                if (x + sign * dist < 0 || x + sign * dist >= land) sign = -sign; // keep it on the iron
                centre = ColumnAt(System.Math.Max(0, System.Math.Min(land - 1e-9, x + sign * dist)));
                if (centre == aim) centre = System.Math.Max(0, System.Math.Min(H.Length - 1, aim + sign)); // never an accidental hit
                tilt = _rng.Chance(0.5) ? -1 : 1;
                charge *= Config.WildPower;
                WildBlows++;
            }
            Blows++;
            // Judged on the heat before this blow changes it.
            if (InIdeal(Heat)) BlowsInBand++;
            // a carries the heat truncated to an integer; b carries the force scaled by 1000 and
            // rounded.
            Emit(ForgeEventKind.Strike, column: centre, a: (int)Heat, b: (int)(System.Math.Round(Config.Force01(charge) * 1000)));
            if (wild) Emit(ForgeEventKind.Wild, column: centre, a: aim, b: tilt);
            if (cold) Emit(ForgeEventKind.TooCold, column: centre);
            Heat = System.Math.Max(Config.Ambient, Heat + Config.PerBlow);
            // The crack roll uses the band read before the blow, and a dish never cracks at the
            // anvil. Skill 75 halves the chance: 1 - 75/150 = 0.5.
            if (!IsDish && band.Crack > 0 && _rng.Chance(band.Crack * (1 - Skill / 150.0)))
            {
                Flaws.Add(new Flaw { Kind = FlawKind.Crack, Column = centre, Tick = Ticks });
                Emit(ForgeEventKind.Crack, column: centre);
            }
            if (IsDish) Dish(centre, charge * temper, tilt);
            else Thin(centre, charge * temper, tilt);
        }

        /// <summary>
        /// A tilted wild blow weights the columns opposite the tilt's sign by 2 - WildDent and
        /// those on its side by WildDent. The pair sums to 2, so the blow only leans: WildDent 0.5
        /// gives 1.5 and 0.5. The centre column and a straight blow take 1.
        /// </summary>
        private double Under(int offset, int tilt, int half)
        {
            if (tilt != 0 && half != 0 && offset != 0)
                return offset * tilt <= 0 ? 2 - Config.WildDent : Config.WildDent;
            return 1;
        }

        /// <summary>
        /// The blow thins each column under the face by its own depth, and the column
        /// widens to keep its area - the steel goes where it was struck.
        /// A column cannot go thinner than 1.
        /// </summary>
        private void Thin(int c, double force, int tilt = 0)
        {
            int half = Config.Face / 2;
            for (int i = System.Math.Max(0, c - half); i <= System.Math.Min(H.Length - 1, c + half); i++)
            {
                double removed = Config.BlowThin * force * Under(i - c, tilt, half);
                double nh = System.Math.Max(1, H[i] - removed);
                // Width grows by the ratio the thickness shrinks, keeping H*W. Thickness 10 at
                // width 2, thinned by 2, becomes 8 at width 2.5. At the floor of 1 nothing
                // changes, and the floor keeps the division off zero.
                if (nh < H[i]) { W[i] = W[i] * H[i] / nh; H[i] = nh; }
            }
            // Flagging: the anvil flags only outliers, and only thin ones.
            for (int i = System.Math.Max(0, c - half); i <= System.Math.Min(H.Length - 1, c + half); i++)
            {
                // Each column is flagged once, when it falls more than 1 below its target; the
                // check runs after the whole face has moved.
                if (ThinSpots[i] || H[i] >= TargetAt(i) - 1) continue;
                ThinSpots[i] = true;
                Flaws.Add(new Flaw { Kind = FlawKind.ThinSpot, Column = i, Tick = Ticks });
                Emit(ForgeEventKind.ThinSpot, column: i);
            }
        }

        /// <summary>
        /// The whole dish moves together: the blow raises the dish over a falloff around
        /// the struck column. Work-hardening tails the run: past the
        /// threshold each hit moves half.
        /// </summary>
        private void Dish(int c, double force, int tilt = 0)
        {
            // BlowsSinceAnneal is read before the increment below. The half move starts on the
            // blow after the one that reaches WorkHardenAfter, and WorkHardened is emitted once
            // per count-up.
            double raise = Config.BlowThin * force * (BlowsSinceAnneal >= Config.WorkHardenAfter ? 0.5 : 1.0);
            int reach = Config.DishFalloff;
            if (++BlowsSinceAnneal == Config.WorkHardenAfter) Emit(ForgeEventKind.WorkHardened);
            for (int off = -reach; off <= reach; off++)
            {
                int i = c + off;
                if (i < 0 || i >= H.Length) continue;
                // Linear falloff: with reach 2 the weights are 1, 2/3 and 1/3. A dish column only
                // rises; its width never changes.
                H[i] += raise * (1 - System.Math.Abs(off) / (double)(reach + 1))
                    * (off == 0 ? 1 : Under(System.Math.Sign(off), tilt, reach));
                // A dish column is flagged once, when it stands more than 1 above the outline.
                if (!ThinSpots[i] && H[i] > Template.At((i + 0.5) / H.Length) + 1)
                {
                    ThinSpots[i] = true;
                    Flaws.Add(new Flaw { Kind = FlawKind.ThinSpot, Column = i, Tick = Ticks });
                    Emit(ForgeEventKind.ThinSpot, column: i);
                }
            }
        }


        private void Quench(bool water)
        {
            Config.QuenchRange(Skill, out var lo, out var hi);
            // Read before the heat drops to ambient.
            double quenchHeat = Heat;
            InFire = false;
            BellowsOn = false;
            Heat = Config.Ambient;
            // A quench below lo ends as soft before the crack roll, so no roll is drawn.
            // Quenched's a is 0 for a sound piece, 1 for soft and 2 for cracked; b marks too hot.
            if (quenchHeat < lo)     { _soft = true; Emit(ForgeEventKind.Quenched, column: -1, a: 1); End(); return; }
            bool tooHot = quenchHeat > hi;
            double crack = (water ? Config.WaterCrack : Config.OilCrack) + (Template.Kind == PieceKind.Blade ? Config.ThinBladeExtra : 0);
            // Coarse stays set even if the piece then cracks. Example: a base of 0.1, doubled when
            // too hot, at skill 30 gives 0.2 * 0.8 = 0.16.
            if (tooHot) { crack *= Config.TooHotCrackMul; _coarse = true; }
            crack *= 1 - Skill / 150.0;
            if (_rng.Chance(crack)) { _cracked = true; Emit(ForgeEventKind.Quenched, column: -1, a: 2, b: tooHot ? 1 : 0); End(); return; }
            Emit(ForgeEventKind.Quenched, column: -1, a: 0, b: tooHot ? 1 : 0);
            Stage = ForgeStage.Temper;
            TemperTicks = 0;
        }

        // ------------------------------------------------------------------ time

        public void Tick()
        {
            // A finished session stops counting ticks, which also ends the replay's loop.
            if (Stage == ForgeStage.Done) return;
            Ticks++;

            double rate = InFire ? (BellowsOn ? Config.Bellows : Config.InFire) : Config.OutOfFire;
            if (Stage == ForgeStage.Temper) rate = Config.OutOfFire; // irrelevant until the plunge
            // Rates are per second, applied as a TickRate-th each tick and clamped to
            // Ambient..MaxHeat.
            Heat = System.Math.Max(Config.Ambient, System.Math.Min(Config.MaxHeat, Heat + rate / Config.TickRate));
            // Counts fire time for the charcoal bill in Compute.
            if (InFire) _fireTicks++;

            // The colour rung: a flash and a tone when the steel changes band.
            int band = Config.BandIndex(Heat);
            if (band != _band) { _band = band; Emit(ForgeEventKind.Colour, column: -1, a: band); }

            if (Stage == ForgeStage.Forge || Stage == ForgeStage.Quench)
            {
                var b = Config.Bands[band];
                if (b.ScalePerSec > 0 && !IsDish)
                {
                    // Scale takes ScalePerSec of the thickness per second, compounded per tick:
                    // 0.01 at 10 ticks a second multiplies by 0.999 each tick. Thickness stops at
                    // 1, and the lost area goes to ScaleLost.
                    double f = 1 - b.ScalePerSec / Config.TickRate;
                    for (int i = 0; i < H.Length; i++)
                    {
                        double nh = System.Math.Max(1, H[i] * f);
                        _scaleArea += (H[i] - nh) * W[i];
                        H[i] = nh;
                    }
                }
                if (b.BurnPerSec > 0)
                {
                    _whiteTicks++;
                    // Once per full second in a burning band, the thinner end loses BurnPerSec of
                    // its thickness, down to 0.5. On a tie, column 0 burns.
                    if (_whiteTicks % Config.TickRate == 0 && !IsDish)
                    {
                        int low = (H[0] <= H[H.Length - 1]) ? 0 : H.Length - 1; // the one that cooled first is the one left behind
                        double nh = System.Math.Max(0.5, H[low] * (1 - b.BurnPerSec));
                        _scaleArea += (H[low] - nh) * W[low];
                        H[low] = nh;
                    }
                    // The Burn flaw is recorded one second into a stay. Leaving the band clears
                    // the flag, so every later stay of a full second adds another.
                    if (_whiteTicks == Config.TickRate && !_burnFlawed)
                    {
                        _burnFlawed = true; // a sentence on the sheet and nothing more
                        Flaws.Add(new Flaw { Kind = FlawKind.Burn, Column = (H[0] <= H[H.Length - 1]) ? 0 : H.Length - 1, Tick = Ticks });
                        Emit(ForgeEventKind.Burn, column: (H[0] <= H[H.Length - 1]) ? 0 : H.Length - 1);
                    }
                }
                else
                {
                    _whiteTicks = 0;
                    _burnFlawed = false;
                }
                // Full anneal for dish: heat at the anneal mark raises
                // AnnealArmed, and the anneal time out of the fire after that wipes the
                // work-hardening.
                if (IsDish)
                {
                    // Armed stays set while the piece goes back in; going in only restarts the
                    // out-of-fire count (see Apply).
                    if (Heat >= Config.AnnealHeat) AnnealArmed = true;
                    if (AnnealArmed && !InFire)
                    {
                        AnnealOutTicks++;
                        if (AnnealOutTicks >= Config.AnnealSeconds * Config.TickRate)
                        {
                            AnnealArmed = false;
                            AnnealOutTicks = 0;
                            if (BlowsSinceAnneal > 0)
                            {
                                // Soft: work-hardening is wiped - the stretch threshold
                                // counts from the anneal, not from the fire.
                                BlowsSinceAnneal = 0;
                                Emit(ForgeEventKind.Annealed);
                            }
                        }
                    }
                }
            }
            else if (Stage == ForgeStage.Temper)
            {
                var before = TemperNow;
                TemperTicks++;
                if (TemperNow != before) Emit(ForgeEventKind.TemperColour, column: -1, a: (byte)TemperNow);
            }
        }

        /// <summary>
        /// Stops advancing once the session is done.
        /// </summary>
        public void Run(int ticks) { for (int i = 0; i < ticks; i++) Tick(); }

        // ------------------------------------------------------------------ the numbers

        /// <summary>
        /// The blows change the shape; nothing quenches it. The deficit
        /// is metal missing from the outline, bounded and symmetric - a too-long run
        /// cannot help, and the sums are taken over the absolute difference at the samples.
        /// </summary>
        public double Shape()
        {
            double target = Config.TargetLength;
            if (IsDish)
            {
                double d = 0; int n = 0;
                // The dish's own columns, sampled at each unit step.
                double col = target / H.Length;
                // Samples every unit along the target, starting at 0.5. The mean absolute
                // deviation is halved and clamped, so a mean miss of 0.6 scores 0.7 and a miss of
                // 2 or more scores 0.
                for (double x = 0.5; x < target; x += 1)
                {
                    int i = System.Math.Min(H.Length - 1, (int)(x / col));
                    d += System.Math.Abs(H[i] - Template.At(x / target));
                    n++;
                }
                return 1 - System.Math.Max(0, System.Math.Min(1, d / System.Math.Max(1, n) / 2));
            }
            // span covers the longer of bar and target: past the bar the missing metal counts, and
            // past the target the whole overhang counts.
            double have = Length, span = System.Math.Max(have, target), dev = 0;
            int samples = 0, col2 = 0;
            double acc = W[0];
            for (double x = 0.5; x < span; x += 1)
            {
                while (col2 < W.Length - 1 && x >= acc) acc += W[++col2];
                double h = x < have ? H[col2] : 0;
                double t = x < target ? Template.At(x / target) : 0;
                dev += System.Math.Abs(h - t);
                samples++;
            }
            return 1 - System.Math.Max(0, System.Math.Min(1, dev / System.Math.Max(1, samples) / 2));
        }

        /// <summary>
        /// With no blows this reads as 0.
        /// </summary>
        public double HeatCare => Blows <= 0 ? 0 : BlowsInBand / (double)Blows;

        private void End()
        {
            // Done is set before Compute, and the result is computed only here, once.
            Stage = ForgeStage.Done;
            InFire = false;
            BellowsOn = false;
            Result = Compute();
            Emit(ForgeEventKind.Done, column: -1, a: Result.Q);
        }

        public ForgeResult Compute()
        {
            var r = new ForgeResult
            {
                Cracked = _cracked,
                Aborted = _aborted,
                Soft = _soft,
                Coarse = _coarse,
                Shape = Shape(),
                HeatCare = HeatCare,
                Blows = Blows,
                Wild = WildBlows,
                Flaws = Flaws.Count,
                Temper = _temper,
                Charcoal = (_fireTicks + Config.FuelSecondsPerCharcoal * Config.TickRate - 1) / (Config.FuelSecondsPerCharcoal * Config.TickRate),
                ScaleLost = _startArea > 0 ? (int)System.Math.Round(_scaleArea * 100 / _startArea) : 0,
                Seconds = (double)Ticks / Config.TickRate,
                QCap = Config.QualityCap(Skill, RecipeCap),
            };
            if (!Template.Hardened) r.Hardening = Config.HardPerfect; // nothing to harden
            else if (_soft) r.Hardening = Config.HardSoft;
            else
            {
                // 99 stands for no match: with no temper targets the piece scores as two off.
                int d = 99;
                foreach (var t in Config.TemperTargets[Template.Kind]) d = System.Math.Min(d, System.Math.Abs((byte)t - (byte)_temper));
                r.Hardening = d == 0 ? Config.HardPerfect : d == 1 ? Config.HardOneOff : Config.HardTwoOff;
                int slip = 99;
                foreach (var t in Config.TemperTargets[Template.Kind]) slip = System.Math.Min(slip, (int)(byte)t);
                // Brittle only when tempered short of the lowest target and not already cracked.
                r.Brittle = !_cracked && (byte)_temper < slip; // the failure name that says what went wrong
            }
            // The weights sum to 1, then 10 comes off per flaw. Shape 0.8, heat care 0.5,
            // hardening 1 and one flaw give 79 - 10 = 69.
            double q = 100 * (0.55 * r.Shape + 0.20 * r.HeatCare + 0.25 * r.Hardening)
                - 10 * r.Flaws + (_coarse ? Config.TooHotQuality : 0);
            r.QRaw = (int)System.Math.Round(System.Math.Max(0, System.Math.Min(100, q)));
            // A cracked or aborted piece always scores 0; otherwise the cap applies after the
            // clamp.
            r.Q = _cracked || _aborted ? 0 : System.Math.Min(r.QRaw, r.QCap);
            r.KeenCap = _soft
                ? Config.SoftKeenCap
                : 0.6 + 0.004 * r.Q;
            return r;
        }

        /// <summary>The record the board sends: the seed and the commands, recomputable.</summary>
        public ForgeRecord Record()
        {
            // Before the end, this is the result of the state so far.
            var r = Result ?? Compute();
            var rec = new ForgeRecord
            {
                Template = Template.Id,
                Seed = Seed,
                Skill = Skill,
                RecipeCap = RecipeCap,
                HasOil = HasOil,
                Ticks = Ticks,
                Q = r.Q,
                QRaw = r.QRaw,
                Blows = r.Blows,
                Flaws = r.Flaws,
                Cracked = r.Cracked,
                Aborted = r.Aborted,
            };
            rec.Log.AddRange(Log);
            return rec;
        }

    }
    /// <summary>
    /// The finished session, as the byte string the client sends and the check replays
    /// (this is what the replay runs, and what becomes a carried issue).
    /// </summary>
    public sealed class ForgeRecord
    {
        /// <summary>
        /// Bump this whenever the layout below changes; FromBytes refuses any other value.
        /// </summary>
        public const byte Format = 2;

        public string Template;
        public ulong Seed;
        public int Skill;
        public int RecipeCap = 100;
        public bool HasOil = true;
        public int Ticks;
        public int Q, QRaw;
        public int Blows, Flaws;
        public bool Cracked, Aborted;
        public readonly List<ForgeCommand> Log = new List<ForgeCommand>();

        public byte[] ToBytes()
        {
            using (var ms = new System.IO.MemoryStream())
            using (var w = new System.IO.BinaryWriter(ms))
            {
                // Field order here is the wire layout and must match FromBytes exactly. A null
                // template writes as empty, and BinaryWriter prefixes the string with its length.
                w.Write(Format);
                w.Write(Template ?? "");
                w.Write(Seed); w.Write(Skill); w.Write(RecipeCap); w.Write(HasOil);
                w.Write(Ticks); w.Write(Q); w.Write(QRaw); w.Write(Blows); w.Write(Flaws);
                w.Write(Cracked); w.Write(Aborted);
                w.Write(Log.Count);
                // B is stored as 16 bits, so any value outside 0..65535 comes back clamped. Kind
                // is stored as one byte.
                foreach (var c in Log) { w.Write(c.Tick); w.Write((byte)c.Kind); w.Write(c.A); w.Write((ushort)System.Math.Max(0, System.Math.Min(65535, c.B))); }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static ForgeRecord FromBytes(byte[] data)
        {
            using (var ms = new System.IO.MemoryStream(data))
            using (var r = new System.IO.BinaryReader(ms))
            {
                // Versioned, so the next format breaks loudly instead of misparsing.
                byte format = r.ReadByte();
                // Data that runs short throws EndOfStreamException from the reader.
                if (format != Format) throw new System.IO.InvalidDataException(
                    $"forge record format {format}, not {Format}");
                var rec = new ForgeRecord
                {
                    Template = r.ReadString(),
                    Seed = r.ReadUInt64(), Skill = r.ReadInt32(), RecipeCap = r.ReadInt32(), HasOil = r.ReadBoolean(),
                    Ticks = r.ReadInt32(), Q = r.ReadInt32(), QRaw = r.ReadInt32(), Blows = r.ReadInt32(), Flaws = r.ReadInt32(),
                    Cracked = r.ReadBoolean(), Aborted = r.ReadBoolean(),
                };
                // A count of 0 or less reads no commands.
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                    rec.Log.Add(new ForgeCommand { Tick = r.ReadInt32(), Kind = (ForgeCommandKind)r.ReadByte(), A = r.ReadInt32(), B = r.ReadUInt16() });
                return rec;
            }
        }
    }

    /// <summary>
    /// What the client must echo to start the piece the server issued: the session's
    /// inputs (these are what the replay runs). Kept by the server
    /// between issue and finish, per client; the record must match it exactly.
    /// </summary>
    public sealed class ForgeSession
    {
        public string Template;
        public ulong Seed;
        public int Skill;
        public int RecipeCap = 100;
        public bool HasOil = true;

        /// <summary>
        /// These are the five fields Plausible compares; the record must match all of them.
        /// </summary>
        public static ForgeSession Of(ForgeSim sim) => new ForgeSession
        {
            Template = sim.Template.Id, Seed = sim.Seed, Skill = sim.Skill,
            RecipeCap = sim.RecipeCap, HasOil = sim.HasOil,
        };

        /// <summary>
        /// Returns null when the template is unknown; a null template looks up the empty key.
        /// </summary>
        public ForgeSim Start(ForgeConfig config) =>
            config.Templates.TryGetValue(Template ?? "", out var t)
                ? new ForgeSim(t, Seed, Skill, RecipeCap, HasOil, config) : null;
    }
}
