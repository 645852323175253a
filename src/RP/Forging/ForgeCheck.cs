using UnityEngine;

namespace RP.Forging
{
    /// <summary>
    /// Decides whether a finished session's reported quality may stand:
    /// the record must be the session issued, stay under the cap, take a plausible time,
    /// and hold no charge faster than a hand. Replay runs the received seed against the
    /// received commands and returns the recomputed result.
    /// </summary>
    public static class ForgeCheck
    {
        public const int MaxReplaySeconds = 1800; // no session runs past this: a file cannot buy replay time
        /// <summary>
        /// Ticks of tolerance added to the time since the last Fire or strike before a charge
        /// counts as too fast.
        /// </summary>
        public const int ChargeSlackTicks = 2;

        /// <summary>
        /// The transport-independent part: everything about the record that does not
        /// need the owner's input record (that part is <see cref="Held"/>, which the
        /// transports run against what the client reported).
        /// </summary>
        public static bool Plausible(ForgeRecord r, ForgeSession issued, ForgeConfig config,
            double serverElapsedSeconds, double rttSeconds, out string why)
        {
            why = null;
            Template tpl = null;
            // The checks run in order and the first failure names the reason. tpl is set only when
            // the first check passes, which the later checks rely on.
            if (r == null || issued == null || !config.Templates.TryGetValue(issued.Template ?? "", out tpl)) why = "unknown template";
            else if (r.Template != issued.Template || r.Seed != issued.Seed || r.Skill != issued.Skill ||
                     r.RecipeCap != issued.RecipeCap || r.HasOil != issued.HasOil) why = "not the forging issued";
            else if (r.Q > config.QualityCap(issued.Skill, issued.RecipeCap) || r.Q > r.QRaw) why = "quality over the cap";
            else if (!r.Aborted && System.Math.Min(serverElapsedSeconds, r.Ticks / (double)config.TickRate)
                < 0.9 * config.MinSeconds[tpl.Kind] - rttSeconds) why = "too quick"; // the automagical macro
            else if (r.Q > 0 && r.Blows <= 0) why = "no blows";
            else
            {
                int prev = -1, blows = 0;
                foreach (var c in r.Log)
                {
                    // Ticks must never go backwards or past the claimed end.
                    if (c.Tick < prev || c.Tick > r.Ticks) { why = "log out of order"; break; }
                    prev = c.Tick;
                    if (c.Kind == ForgeCommandKind.Strike) blows++;
                }
                if (why == null && blows < r.Blows) why = "blows not in the log";
                if (why == null) Held(r, config, out why);
            }
            return why == null;
        }

        /// <summary>
        /// The part that needs the owner's input record: hands the server saw.
        /// A charge the player was holding cannot have exceeded what their hands
        /// mapped - outside spares a few slack ticks for the real-time curve rounding.
        /// </summary>
        public static bool Held(ForgeRecord r, ForgeConfig config, out string why)
        {
            why = null;
            int last = 0;
            foreach (var c in r.Log)
            {
                // Any Fire command, in or out, restarts the clock.
                if (c.Kind == ForgeCommandKind.Fire) last = c.Tick; // the fire relit: a fresh clock per heat
                if (c.Kind != ForgeCommandKind.Strike) continue;
                if (c.B < 0 || c.B > config.MaxChargeMs) { why = "charge out of reach"; return false; }
                // A charge the player was holding for N ticks cannot have exceeded what
                // their hands mapped - outside spares a few slack ticks for the real-time
                // curve's rounding. A wild charge is the same number through a wild-power
                // curve, so the reach bounds it too.
                if (ChargeTicks(c.B, config) > c.Tick - last + ChargeSlackTicks) { why = "charged faster than a hand"; return false; }
                // Each strike starts the next charge's clock. Example: 1500 ms at 20 ticks a
                // second is 30 ticks, so with 25 ticks since the clock and 2 of slack the strike
                // is refused.
                last = c.Tick;
            }
            return true;
        }

        /// <summary>A charge's hold time, in whole ticks.</summary>
        public static int ChargeTicks(int ms, ForgeConfig config) => ms * config.TickRate / 1000;

        /// <summary>
        /// Run the session to its end: inputs in their order, ticks in between,
        /// bounded by MaxReplaySeconds. Returns the simulation's own
        /// result: the quality the check compares to what the client reported.
        /// </summary>
        public static ForgeResult Replay(ForgeRecord r, ForgeSession issued, ForgeConfig config)
        {
            var sim = r == null || issued == null ? null : issued.Start(config);
            if (sim == null) return null;
            int i = 0;
            // Never runs past the claimed end or MaxReplaySeconds; a negative claim runs no ticks.
            int limit = System.Math.Max(0, System.Math.Min(r.Ticks, MaxReplaySeconds * config.TickRate));
            while (sim.Stage != ForgeStage.Done && sim.Ticks < limit)
            {
                while (i < r.Log.Count && r.Log[i].Tick <= sim.Ticks) sim.Apply(r.Log[i++]);
                if (sim.Stage == ForgeStage.Done) break;
                sim.Tick();
            }
            while (i < r.Log.Count && sim.Stage != ForgeStage.Done) sim.Apply(r.Log[i++]);
            // An unfinished replay reports the state it reached.
            return sim.Result ?? sim.Compute();
        }
    }
}
