using UnityEngine;

namespace Net.Wire.Sim {
    /// <summary>The bot tuning/knobs, with a constructor that mirrors a <see cref="SimWorldConfig"/>
    /// (so bots arrive already tuned to the scenario).</summary>
    public sealed partial class SimBotConfig {
        /// <summary>Bot config tuned to a scenario's world.</summary>
        public static SimBotConfig For(SimWorldConfig w) {
            SimBotConfig c = new() {
                Area = w.Area, Tavern = w.Tavern,
                ChestSlots = w.ChestSlots, Fixtures = w.Fixtures,
                PickReach = w.PickReach, ChestReach = w.ChestReach,
            };

            int n = w.Chests;
            // For builds a fresh array on every call, but Clone copies only the reference, so
            // clones of one config share this array.
            c.ChestSpots = new Vector2[n];
            // Zero chests leave an empty array rather than null.
            for (int i = 0; i < n; i++) c.ChestSpots[i] = w.ChestSpot(i);
            return c;
        }

        /// <summary>A shallow copy, for giving each bot slot its own roaming knobs.</summary>
        public SimBotConfig Clone() => (SimBotConfig)MemberwiseClone();
    }
}
