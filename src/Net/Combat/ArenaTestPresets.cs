/*
 * Maps preset indices to a label and matching NetConditions; any index other than 1 to 4 means no
 * impairment.
 */
using Net.Wire;

namespace Net.Combat
{
    public static class ArenaTestPresets
    {
        public const int Count = 5;
        public static string Name(int i)
        {
            switch (i) { case 1: return "+25 ms uplink"; case 2: return "+50 ms uplink"; case 3: return "+100 ms uplink"; case 4: return "+50 ms uplink, jitter/loss"; default: return "No added impairment"; }
        }
        public static NetConditions Conditions(int i)
        {
            // The labelled uplink delay is half the round trip: preset 3, "+100 ms uplink", gives
            // RttMs 200, and preset 4 reuses preset 2's delay with 20 ms jitter and 3% loss added.
            return new NetConditions { RttMs = i == 1 ? 50 : i == 2 || i == 4 ? 100 : i == 3 ? 200 : 0, JitterMs = i == 4 ? 20 : 0, LossPct = i == 4 ? 3f : 0f };
        }
    }
}
