/*
 * Tests a client's claims about reach, position, timing, facing and amounts against server-side
 * numbers. Each check is a standalone static predicate or clamp with no shared state. Distances
 * are compared as squared lengths, and negative slack inputs are floored at zero. Times are tick
 * counts, converted from seconds with a tick rate that defaults to 25 Hz.
 */
using System;
using UnityEngine;

namespace Net.Wire
{
    /// The server's judgment of a claim it did not simulate.
    public static class ClaimChecks
    {
        /// <summary>
        /// ReachSlack is added to the reach radius in Reaches, PositionSlack is the radius
        /// StoodThere allows, and NumberSlack multiplies the cap in Clamp.
        /// </summary>
        public const float ReachSlack = 0.6f;
        public const float PositionSlack = 1f;
        public const float NumberSlack = 1.3f;
        /// <summary>How old a point in time claim may be and still be believed.</summary>
        public const float MostRenderLagSeconds = 1f;

        public static bool Reaches(Vector2 attacker, Vector2 victim, float reach, float victimRadius,
            float speed, float delaySeconds, float oneWaySeconds)
        {
            // Reach grows by how far the attacker can move during delay plus one-way time. E.g.
            // reach 1.5, victimRadius 0.5, speed 4, delay 0.1 and oneWay 0.05 give 1.5+0.5+0.6+0.6
            // = 3.2, so the squared distance must be at most 10.24.
            float radius = reach + victimRadius + ReachSlack
                + Math.Max(0, speed) * Math.Max(0, delaySeconds + oneWaySeconds);
            return (attacker - victim).sqrMagnitude <= radius * radius;
        }

        public static bool StoodThere(Vector2 claimed, Vector2 server)
            => (claimed - server).sqrMagnitude <= PositionSlack * PositionSlack;

        /// <summary>
        /// The age limit in ticks is seconds times rate, e.g. 0.2 s at 25 Hz allows 5 ticks back. A
        /// claim may lead now by at most one tick.
        /// </summary>
        public static bool Fresh(double nowTick, double claimTick, float maxAgeSeconds, float tickHz = 25f)
            => nowTick - claimTick <= maxAgeSeconds * tickHz && claimTick <= nowTick + 1;

        public static bool FreshForLag(double nowTick, double claimTick, double renderLagTicks,
            float slackSeconds, float tickHz = 25f)
        {
            // NaN is tested first because Math.Min and Math.Max pass NaN through. Lag is capped at
            // MostRenderLagSeconds, which is 25 ticks at the default rate. E.g. a lag of 3 ticks
            // plus 0.1 s of slack accepts claims up to 5.5 ticks old.
            double slack = double.IsNaN(renderLagTicks) ? 0 : Math.Max(0, Math.Min(renderLagTicks, MostRenderLagSeconds * tickHz));
            return claimTick <= nowTick + 1 && nowTick - claimTick <= slack + Math.Max(0, slackSeconds) * tickHz;
        }

        public static bool ContactYoung(double nowTick, double contactTick,
            float oneWaySeconds, float jitterSeconds, double slackTicks, float tickHz)
        {
            // A NaN or infinite contact tick never counts as young.
            if (double.IsNaN(contactTick) || double.IsInfinity(contactTick)) return false;
            double window = (Math.Max(0, oneWaySeconds) + Math.Max(0, jitterSeconds)) * tickHz + Math.Max(0, slackTicks);
            return nowTick - contactTick <= window;
        }

        public static double ViewTick(double nowTick, double viewTick, double contactTick, double mostBackTicks)
        {
            // The view tick is kept between mostBackTicks before now and the contact tick, or now
            // if that is earlier or the contact is NaN. E.g. now 100, contact 98, back 10 and view
            // 85 give 90. If the contact is older than that floor, the contact tick itself is
            // returned.
            double ceiling = Math.Min(nowTick, double.IsNaN(contactTick) ? nowTick : contactTick);
            double floor = nowTick - Math.Max(0, mostBackTicks);
            if (double.IsNaN(viewTick) || double.IsInfinity(viewTick)) return ceiling;
            return Math.Max(Math.Min(floor, ceiling), Math.Min(ceiling, viewTick));
        }

        public static bool ContactReaches(Vector2 attacker, Vector2 victim, float reach, float radii,
            float slack, float victimSpeed, float tickHz)
        {
            // Victim speed divided by tick rate is how far the victim moves in one tick; a rate
            // below 1 counts as 1.
            float r = Math.Max(0f, reach) + Math.Max(0f, radii) + Math.Max(0f, slack) + Math.Max(0f, victimSpeed) / Math.Max(1f, tickHz);
            return (attacker - victim).sqrMagnitude <= r * r;
        }

        public static bool InArc(Vector2 aim, Vector2 toVictim, float halfArcDegrees, float slackDegrees)
        {
            // Vectors shorter than 0.01 carry no usable direction, so the arc test passes.
            if (aim.sqrMagnitude < 0.0001f || toVictim.sqrMagnitude < 0.0001f) return true;
            return DefenceTimeline.AngleBetween(aim, toVictim) <= Math.Max(0f, halfArcDegrees) + Math.Max(0f, slackDegrees);
        }

        public static float Clamp(float value, float most)
        {
            // The negated comparison maps NaN to 0 along with zero and negatives. E.g. most 10
            // caps at 13, so 14 becomes 13.
            if (!(value > 0f)) return 0f;
            float cap = Math.Max(0f, most) * NumberSlack;
            return value <= cap ? value : cap;
        }
    }
}
