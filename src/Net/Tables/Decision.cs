namespace Net.Tables
{
    /// <summary>
    /// What each table decision kind means: who answers it, how long it waits, and which values it may
    /// carry.
    /// </summary>
    public static class Decisions
    {
        /// <summary>The kinds the house draws for instead of a player.</summary>
        public static bool ByHouse(DecisionKind kind) => (byte)kind < 16;

        /// <summary>How long each kind waits before the house plays it.</summary>
        public static float TurnSeconds(DecisionKind kind) => (byte)kind switch
        {
            >= 18 and <= 22 => 15f,
            _ => 25f,
        };

        /// <summary>A float's bits as a decision value, and back.</summary>
        public static int Bits(float value) => System.BitConverter.SingleToInt32Bits(value);
        public static float Float(int bits) => System.BitConverter.Int32BitsToSingle(bits);

        /// <summary>Whether a value is one this kind can carry.</summary>
        /// <remarks>A NaN suspicion fails both bounds and is refused.</remarks>
        public static bool Valid(DecisionKind kind, int value)
        {
            switch (kind)
            {
                // Two 3-bit faces, each a real face. Anything past 5 is not a roll.
                case DecisionKind.Roll:
                    // Face A is the low three bits and face B the next three, each 0 to 5. For
                    // example, 44 (binary 101100) is faces 4 and 5. The seed bits above them are
                    // not checked.
                    return (value & 7) < 6 && ((value >> 3) & 7) < 6;

                // A yes/no.
                case DecisionKind.PackOffer:
                    return value is 0 or 1;

                case DecisionKind.Suspicion:
                {
                    float s = Float(value);
                    // Both bounds are inclusive, so 0 and 2 themselves are accepted.
                    return s >= 0f && s <= 2f;
                }

                default:
                    // Any other known kind may carry any value.
                    return Known(kind);
            }
        }

        /// <returns>Whether the kind is one the wire may carry.</returns>
        public static bool Known(DecisionKind kind) =>
            (byte)kind is >= 1 and <= 4 or >= 16 and <= 23;
    }

    /// <summary>A dice roll packed into one decision value: two faces of three bits each and a seed above them.</summary>
    public static class DiceRoll
    {
        /// <summary>Bits of seed above the two faces.</summary>
        public const int SeedBits = 26;

        /// <summary>
        /// The faces take 6 bits and the seed 26, filling all 32. A seed with its top bit set makes
        /// the value negative. Faces 4 and 5 with seed 1 pack to 4 | 40 | 64 = 108.
        /// </summary>
        public static int Pack(int faceA, int faceB, int seed) =>
            (faceA & 7) | ((faceB & 7) << 3) | ((seed & ((1 << SeedBits) - 1)) << 6);

        public static void Unpack(int value, out int faceA, out int faceB, out int seed)
        {
            faceA = value & 7;
            faceB = (value >> 3) & 7;
            // The unsigned shift returns such a seed positive rather than sign-extended.
            seed = (int)((uint)value >> 6);
        }
    }

    /// <summary>Two 15-bit values packed into one decision value.</summary>
    public static class DicePick
    {
        /// <summary>The largest value each field holds.</summary>
        public const int Most = 0x7FFF;

        /// <summary>
        /// The two fields take 30 bits, so the sign bit is never set. Anything above 0x7FFF loses
        /// its high bits: 0x8001 packs as 1.
        /// </summary>
        public static int Pack(int first, int second) => (first & Most) | ((second & Most) << 15);

        public static void Unpack(int value, out int first, out int second)
        {
            first = value & Most;
            second = (value >> 15) & Most;
        }
    }
}
