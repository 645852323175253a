using System;
using System.Collections.Generic;

namespace RP.Forging
{
    /// <summary>A bot that plays the forge to the end of the minigame, to measure it.
    /// It heats, strikes, anneals a worked dish, quenches and tempers, and nothing else.</summary>
    public sealed class ForgeAutopilot
    {
        /// <summary>Ticks to wait after a blow before picking the next one.</summary>
        public int Recover = 12;

        /// <summary>A gap to the goal smaller than this counts as finished.</summary>
        public double Done = 0.18;
        /// <summary>How far past the goal a blow is allowed to take the bar.</summary>
        public double Undershoot = 0.3;
        /// <summary>Share of the remaining gap a light blow aims for.</summary>
        public double Approach = 0.75;

        /// <summary>Of the full charge, the most a blow is held for.</summary>
        public double MostCharge = 0.97;

        /// <summary>
        /// Milliseconds charged so far, -1 when no charge is held.
        /// </summary>
        public int ChargeMs { get; private set; } = -1;

        public int AimColumn
        {
            get { return _held >= 0 ? _holdColumn : -1; }
        }

        /// <summary>After this many blows the run is finished regardless.</summary>
        public int MaxBlows = 900;

        int _wait;
        /// <summary>
        /// -1 when no charge is held, else the ticks charged so far.
        /// </summary>
        int _held = -1;
        bool _annealing;

        // The charge it decided on, and the column, so that it is held until it is spent rather
        // than re-chosen each tick.
        int _holdColumn, _holdFor;

        /// <summary>
        /// Commands are appended to into; stages other than these three add nothing.
        /// </summary>
        public void Step(ForgeSim sim, List<ForgeCommand> into)
        {
            switch (sim.Stage)
            {
                case ForgeStage.Shaping: Shape(sim, into); return;
                case ForgeStage.Quench: Quench(sim, into); return;
                case ForgeStage.Temper: Tempering(sim, into); return;
            }
        }

        /// <summary>Hold the blade in the fire until it reads the wanted heat, then take it out
        /// and idle the bellows.</summary>
        static void Heat(ForgeSim sim, List<ForgeCommand> into, double want, bool bellows)
        {
            if (!sim.InFire) into.Add(ForgeCommand.Fire(true));
            if (sim.BellowsOn != bellows) into.Add(ForgeCommand.Bellows(bellows));
            if (sim.Heat >= want)
            {
                into.Add(ForgeCommand.Bellows(false));
                into.Add(ForgeCommand.Fire(false));
            }
        }

        void Shape(ForgeSim sim, List<ForgeCommand> into)
        {
            // With lo 900 and hi 1000 the aim is 985; with lo 1000 and hi 1100 it is 1040.
            sim.IdealRange(out double lo, out double hi);

            // Heat towards the top of the ideal range, capped at 990 °C or 40 above the start of
            // the range, whichever is higher.
            double want = Math.Min(lo + (hi - lo) * 0.85, Math.Max(lo + 40, 990));
            // Below this the bar goes back into the fire.
            double floor = lo + 12;

            // A dish worked past its limit is annealed before it is struck again.
            if (sim.IsDish && (sim.BlowsSinceAnneal >= sim.Config.WorkHardenAfter || _annealing))
            {
                // Latched so the anneal runs to its end once started; it clears only when
                // BlowsSinceAnneal is back to 0.
                _annealing = true;
                double aimAt = sim.Config.AnnealHeat + 60;
                if (sim.InFire)
                {
                    if (sim.Heat >= aimAt) { into.Add(ForgeCommand.Bellows(false)); into.Add(ForgeCommand.Fire(false)); }
                }
                else if (!sim.AnnealArmed && sim.BlowsSinceAnneal > 0)
                {
                    // Back into the fire only while the anneal is not armed and there are blows
                    // left to undo.
                    Heat(sim, into, aimAt, true);
                }

                if (sim.BlowsSinceAnneal == 0) _annealing = false;
                return;
            }

            // A charge being held builds up until it reaches what was decided, then strikes.
            if (_held >= 0 && !sim.InFire)
            {
                _held += 1;
                // Integer division truncates: at TickRate 50, 7 ticks give 140 ms, so the strike
                // carries the time of the whole ticks.
                ChargeMs = _held * 1000 / sim.Config.TickRate;
                if (_held >= _holdFor)
                {
                    into.Add(ForgeCommand.Strike(_holdColumn, ChargeMs));
                    _held = -1;
                    ChargeMs = -1;
                    _wait = Recover;
                }
                return;
            }
            // A held charge reaches here only when the bar is in the fire, so that charge is
            // dropped rather than struck.
            _held = -1;
            ChargeMs = -1;

            if (sim.InFire) { Heat(sim, into, want, true); return; }
            if (sim.Heat < floor)
            {
                Heat(sim, into, want, true);
                return;
            }

            // Let a strike recover before picking the next one.
            if (_wait > 0) { _wait -= 1; return; }

            if (sim.Blows >= MaxBlows) { into.Add(ForgeCommand.Finish()); return; }
            if (!Pick(sim, out int col, out double power)) { into.Add(ForgeCommand.Finish()); return; }

            // A charge that would let the bar cool below the floor while it builds is not
            // started: the blade is heated first.
            int need = Math.Min(sim.Config.ChargeFor(power),
                (int)(sim.Config.FullChargeMs * MostCharge)) * sim.Config.TickRate / 1000;
            // need is the charge in ticks, capped at MostCharge of the full charge: FullChargeMs
            // 1000 and TickRate 50 give at most 970 ms, or 48 ticks. need / TickRate is its length
            // in seconds.
            if (sim.Heat + sim.Config.OutOfFire * need / sim.Config.TickRate < floor)
            {
                Heat(sim, into, want, true);
                return;
            }

            _holdColumn = col;
            _holdFor = need;
            _held = 0;
            ChargeMs = 0;
            // need is 0 when the charge is shorter than one tick.
            if (need == 0)
            {
                // Nothing to charge: the blow is struck at once.
                into.Add(ForgeCommand.Strike(col, 0));
                _held = -1;
                ChargeMs = -1;
                _wait = Recover;
            }
        }

        /// <summary>Where the next blow goes and how hard it is; false when nothing is left worth a blow.</summary>
        bool Pick(ForgeSim sim, out int column, out double power)
        {
            ForgeConfig c = sim.Config;
            column = -1;
            power = 0;
            int n = sim.H.Length;
            double move = sim.Config.BandAt(sim.Heat).Move;

            double[] goal = new double[n];
            for (int i = 0; i < n; i++)
                goal[i] = sim.IsDish ? sim.Template.At((i + 0.5) / n) : sim.TargetAt(i);

            if (sim.IsDish)
            {
                // In the coldest bands a dish still moves at least this much per blow.
                if (sim.Config.BandIndex(sim.Heat) <= 1) move = Math.Max(move, c.DishColdMove);

                // Worked metal gets half the force.
                double force = sim.BlowsSinceAnneal >= sim.Config.WorkHardenAfter ? 0.5 : 1;
                int falloff = sim.Config.DishFalloff;

                // The column furthest from its goal wins, as long as the blow does not push any
                // column it spreads into too far past its own goal.
                double worst = Done;
                for (int i = 0; i < n; i++)
                {
                    double need = goal[i] - sim.H[i];
                    // Only gaps above Done are considered; on a tie the lower column keeps the
                    // blow.
                    if (need <= worst) continue;

                    double limit = double.MaxValue;
                    for (int d = -falloff; d <= falloff; d++)
                    {
                        int j = i + d;
                        if (j < 0 || j >= n) continue;
                        // Share of the blow reaching a column d away: with falloff 2 it is 1, 2/3
                        // and 1/3.
                        double up = 1 - Math.Abs(d) / (double)(falloff + 1);
                        // The most power column j takes without rising more than 0.85 past its
                        // goal. It is negative once j is already that far over, and the tap check
                        // then rules the blow out.
                        limit = Math.Min(limit, (goal[j] - sim.H[j] + 0.85) / up);
                    }

                    double wanted = c.BlowThin * move * force;
                    double p = Math.Min(
                        Math.Min(c.FullPower, limit / wanted),
                        Math.Max(c.TapPower, need * Approach / wanted));
                    if (p < c.TapPower) continue;

                    worst = need;
                    column = i;
                    power = p;
                }
                return column >= 0;
            }

            // A column is judged on the contact of a blow's face around it: it is worth a blow
            // only if all of that contact is still above the goal, and the one with the most left
            // on average is taken.
            int face = sim.Config.Face;
            // Columns i - reach to i + reach, clipped at the ends: face 3 covers 3 columns, face 4
            // covers 5.
            int reach = face / 2;
            double quit = Done;
            for (int i = 0; i < n; i++)
            {
                double worst = double.MaxValue;
                double sum = 0;
                int seen = 0;
                for (int j = Math.Max(0, i - reach); j <= Math.Min(n - 1, i + reach); j++)
                {
                    // A goal below 1 is judged as 1.
                    double gap = sim.H[j] - Math.Max(1, goal[j]);
                    worst = Math.Min(worst, gap);
                    sum += gap;
                    seen += 1;
                }
                if (worst <= Done * 0.5) continue;
                // The average must beat the best so far, which starts at Done; on a tie the lower
                // column is kept.
                if (sum / seen <= quit) continue;

                double perKeep = c.BlowThin * move;
                // Capped so the thinnest contact ends at most Undershoot past its goal; a light
                // blow aims at Approach of that gap.
                double q = Math.Min(Math.Min(c.FullPower, (worst + Undershoot) / perKeep),
                    Math.Max(c.TapPower, worst * Approach / perKeep));
                if (q < c.TapPower) continue;

                quit = sum / seen;
                column = i;
                power = q;
            }
            return column >= 0;
        }

        /// <summary>Heat into the quench range, then quench.</summary>
        static void Quench(ForgeSim sim, List<ForgeCommand> into)
        {
            sim.Config.QuenchRange(sim.Skill, out double lo, out double hi);
            // With lo 800 and hi 900 the aim is 855: the blade leaves the fire at 870, goes back
            // in below 810, and is quenched only from 810 to 875. Above that it waits to cool.
            double want = lo + (hi - lo) * 0.55;
            if (sim.InFire)
            {
                if (sim.BellowsOn) into.Add(ForgeCommand.Bellows(false));
                // Out of the fire a little above the aim.
                if (sim.Heat >= want + 15) into.Add(ForgeCommand.Fire(false));
                return;
            }
            if (sim.Heat < lo + 10) { into.Add(ForgeCommand.Fire(true)); return; }
            if (sim.Heat <= want + 20) into.Add(ForgeCommand.Quench(sim.HasOil));
        }

        static void Tempering(ForgeSim sim, List<ForgeCommand> into)
        {
            Temper[] targets = sim.Config.TemperTargets[sim.Template.Kind];
            // Plunged once the temper is one of the targets, when there are none, or once it has gone grey.
            if (targets.Length == 0 || Array.IndexOf(targets, sim.TemperNow) >= 0 || sim.TemperNow == Temper.Grey)
                into.Add(ForgeCommand.Plunge());
        }
    }
}
