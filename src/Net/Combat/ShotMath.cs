using System;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// The part of a loose that both sides compute and so never has to be sent. Seed: one number
    /// stands for the whole fan. The scatter is a pure function of it and the arrow's
    /// index — so every machine has the same fan and none of them carried it in.
    /// </summary>
    public static class ShotMath
    {
        /// <summary>Mixes the shooter's id and loose number into a seed that is never zero.</summary>
        public static int Seed(uint body, ushort loose)
        {
            // The uint products wrap, and every input bit reaches the seed.
            var h = body * 0x9E3779B1u + loose * 0x85EBCA77u + 0x165667B1u;
            h = Mix(h);
            // Mix maps zero only to zero, so the zero case is taken as 1. The seed may be
            // negative.
            return h == 0 ? 1 : (int)h;
        }

        /// <summary>
        /// The aimed flight turned by what this seed gives this arrow: spread as an angle either
        /// side of the line, variance as a share of the speed up or down. Same seed, same index:
        /// the same flight, on server, owner and every puppet; and zero spread and zero variance
        /// is the aimed flight.
        /// </summary>
        public static ArrowFlight Scattered(in ArrowFlight aimed, int seed, int index, float spread, float variance)
        {
            var f = aimed;
            if (spread > 0f)
            {
                // Unit lies in -1..1, so the turn stays within the spread either side: a spread of
                // 10 with a unit of 0.5 turns the flight by 5 degrees.
                var angle = spread * Unit(seed, index, 0x1) * (Math.PI / 180.0);
                var cos = (float)Math.Cos(angle);
                var sin = (float)Math.Sin(angle);
                f.Velocity = new Vector2(aimed.Velocity.x * cos - aimed.Velocity.y * sin, aimed.Velocity.x * sin + aimed.Velocity.y * cos);
            }
            if (variance > 0f)
            {
                // A variance of 0.2 with a unit of -0.5 gives a scale of 0.9, applied to both
                // velocity and rise.
                var scale = 1f + variance * Unit(seed, index, 0x2);
                f.Velocity *= scale;
                f.Rise *= scale;
            }
            return f;
        }

        /// <summary>How far into its flight an arrow loosed earlier has got, by now (catch-up with a cap).</summary>
        public static float Age(double now, double tick, float hz, float most)
        {
            if (!(hz > 0f) || double.IsNaN(now) || double.IsNaN(tick)) return 0f;
            // For example, 6 ticks at 60 Hz is 0.1 s. A stamp in the future gives 0, and the
            // result never exceeds most.
            return (float)Math.Max(0.0, Math.Min(most, (now - tick) / hz));
        }

        /// <summary>A number between minus one and one, the same for everyone holding the same inputs.</summary>
        private static float Unit(int seed, int index, uint salt) => (Mix(unchecked((uint)seed ^ (uint)(index * 0x27D4EB2D)) ^ salt * 0x165667B1u) & 0xFFFFFF) / 8388607.5f - 1f;
        /// <summary>
        /// Each xor-shift and odd multiply is invertible, so Mix is a one-to-one map on uint.
        /// </summary>
        private static uint Mix(uint h)
        {
            // The low 24 bits, 0..16777215, divided by 8388607.5 and less 1, give -1..1. Salts 1
            // and 2 keep the angle and scale apart.
            h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16;
            return h;
        }
    }

    /// <summary>
    /// One shooter's loose numbers, in the order the bow looses them. A loose that is not next in
    /// line is refused; a fresh start at one is let through.
    /// </summary>
    public sealed class LooseGate
    {
        /// <summary>No more than this worth of looses, at once, after a quiet patch.</summary>
        public const float Burst = 3f;
        private double _tick = double.NegativeInfinity;
        private double _received = double.NegativeInfinity;
        private float _tokens = Burst;
        private ushort _last;
        private bool _any;

        public ushort Last => _last;

        /// <summary>True if this number is the one after the last accepted.</summary>
        public bool Next(ushort n)
        {
            if (n == 0) return false;
            var expect = unchecked((ushort)(_last + 1));
            // After 65535 the gate expects 1, the same skip that Shots.Next makes.
            if (expect == 0) expect = 1;
            // If the last was 7, then 8 or 1 passes and 7 or 9 fails. A repeated 1 never passes.
            var ok = !_any || n == expect || (n == 1 && _last != 1);
            if (ok) { _any = true; _last = n; }
            return ok;
        }

        /// <summary>
        /// True if this loose is sooner after the last one than the bow allows: the burst starts
        /// full and refills at the rate the bow allows.
        /// </summary>
        public bool Quick(double tick, double received, float leastGap, float hz)
        {
            if (!(leastGap > 0f) || !(hz > 0f)) return false;
            // The tick gap is in the client's time; anything under 90% of the least gap is too
            // quick.
            if ((tick - _tick) / hz < leastGap * .9) return true;
            return Tokens(received, leastGap) < 1f;
        }

        /// <summary>Accepts one: the bucket is topped up to when it arrived, then one of it is spent.</summary>
        public void Took(double tick, double received, float leastGap)
        {
            // Quick has already demanded one whole token, so the balance stays at zero or above.
            _tokens = Tokens(received, leastGap) - 1f;
            _tick = tick;
            _received = received;
        }
        private float Tokens(double received, float leastGap)
        {
            if (double.IsNegativeInfinity(_received)) return Burst;
            var seconds = Math.Max(0.0, received - _received);
            // Refills run at one token per least gap, floored at 0.05 s. A gap of 0.5 refills two
            // a second, up to three.
            return (float)Math.Min((double)Burst, _tokens + seconds / Math.Max(.05, leastGap));
        }
    }
}
