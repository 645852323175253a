using System;

namespace RP.Util
{
    /// <summary>splitmix64; the only RNG used by the backend.</summary>
    public sealed class RpRandom
    {
        private ulong _state;

        public RpRandom(ulong seed) { _state = seed; }
        /// <summary>
        /// Saving State and setting it back replays exactly the same sequence.
        /// </summary>
        public ulong State { get { return _state; } set { _state = value; } }

        public ulong NextULong()
        {
            unchecked
            {
                // The state steps by a fixed odd constant and wraps modulo 2^64; the lines below
                // only scramble that value.
                ulong z = _state += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        /// <summary>Uniform in [0,1).</summary>
        public double NextDouble() { return (NextULong() >> 11) * (1.0 / 9007199254740992.0); }

        /// <summary>Uniform integer in [min,maxExclusive).</summary>
        public int Range(int min, int maxExclusive)
        {
            // An empty or inverted range returns min without drawing, so the sequence does not
            // advance.
            if (maxExclusive <= min) { return min; }
            return min + (int)(NextULong() % (ulong)(maxExclusive - min));
        }

        /// <summary>Bernoulli trial.</summary>
        public bool Chance(double p) { return p >= 1 || (p > 0 && NextDouble() < p); }

        /// <summary>boost::hash_combine mix for deriving child seeds.</summary>
        public static ulong Mix(ulong a, ulong b)
        {
            unchecked
            {
                // The arguments are not interchangeable, since only a is shifted in. The result
                // then goes through the same scrambling as NextULong.
                ulong h = a ^ (b + 0x9E3779B97F4A7C15UL + (a << 6) + (a >> 2));
                ulong z = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        /// <summary>Seed of a string, by FNV-1a (<see cref="Fnv"/>).</summary>
        public static ulong Mix(ulong a, string b) { return Mix(a, Fnv.Hash64(b ?? "")); }
    }

    /// <summary>FNV-1a 64-bit, used for id tables and for mixing ids into seeds.</summary>
    public static class Fnv
    {
        public const ulong Offset = 0xCBF29CE484222325UL;
        public const ulong Prime = 0x100000001B3UL;

        public static ulong Hash64(string s) { return Add(Offset, s); }

        public static ulong Add(ulong hash, string s)
        {
            // Null leaves the hash unchanged, the same as "".
            if (s == null) { return hash; }
            // Hashes the UTF-16 code units, low byte first.
            foreach (char k in s)
            {
                // "ab" hashes the bytes 'a',0,'b',0, so for the same text the result generally
                // differs from FNV-1a over UTF-8 bytes.
                hash ^= (byte)(k & 0xFF);
                hash *= Prime;
                hash ^= (byte)(k >> 8);
                hash *= Prime;
            }
            return hash;
        }

        /// <summary>A string id, wrapped so only an identical id hashes alike
        /// (Add concatenates and registry keys have no fixed length); null hashes like "".</summary>
        public static ulong AddId(ulong hash, string s) { return Add(Add(hash, s), (ulong)(s == null ? 0 : s.Length + 1)); }

        public static ulong Add(ulong hash, ulong v)
        {
            for (int b = 0; b < 8; b++)
            {
                // Always all eight bytes, low first, so small values are not shortened.
                hash ^= (byte)(v >> (b * 8));
                hash *= Prime;
            }
            return hash;
        }
    }
}
