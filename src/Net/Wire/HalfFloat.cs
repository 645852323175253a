/*
 * Converts between float and IEEE binary16 bit patterns through FloatBits, for the F16 reads and
 * writes. FromFloat rebiases the exponent, sends overflow to infinity and tiny values to signed
 * zero or subnormals, rounding dropped bits to nearest even; ToFloat widens back exactly.
 */
namespace Net.Wire
{
    /// <summary>
    /// IEEE 754 binary16.
    ///
    /// The target has no half type, so the two conversions live here.
    /// Rounds to nearest, ties to even.
    /// </summary>
    public static class HalfFloat
    {
        public static ushort FromFloat(float value)
        {
            uint fu = new FloatBits { F = value }.U;
            uint sign = (fu >> 16) & 0x8000u;
            int exp = (int)((fu >> 23) & 0xFF);
            uint frac = fu & 0x7FFFFFu;

            if (exp == 0xFF)
                return (ushort)(sign | 0x7C00u | (frac != 0 ? 0x200u : 0));

            int halfExp = exp - 127 + 15;
            if (halfExp >= 31)
                return (ushort)(sign | 0x7C00u);

            if (halfExp <= 0)
            {
                // Below -10 the value rounds to signed zero; otherwise the implicit one is
                // restored and shifted into the subnormal field.
                if (halfExp < -10)
                    return (ushort)sign;
                frac |= 0x800000u;
                int shift = 14 - halfExp;
                uint q = frac >> shift;
                uint rem = frac & ((1u << shift) - 1);
                uint half = 1u << (shift - 1);
                if (rem > half || (rem == half && (q & 1) != 0))
                    q++;
                return (ushort)(sign | q);
            }

            uint r = sign | ((uint)halfExp << 10) | (frac >> 13);
            uint dropped = frac & 0x1FFFu;
            // Rounding up may carry into the exponent, so 65520 becomes infinity.
            if (dropped > 0x1000u || (dropped == 0x1000u && (r & 1) != 0))
                r++;
            return (ushort)r;
        }

        public static float ToFloat(ushort h)
        {
            uint sign = (uint)(h & 0x8000) << 16;
            int exp = (h >> 10) & 0x1F;
            uint frac = (uint)(h & 0x3FF);

            if (exp == 0)
            {
                if (frac == 0)
                    return new FloatBits { U = sign }.F;
                // Subnormal: normalise into a float exponent.
                exp = 1;
                // Shifts until the hidden bit 0x400 appears, lowering exp once per shift, so
                // starting from 1 yields the right float exponent.
                while ((frac & 0x400) == 0)
                {
                    frac <<= 1;
                    exp--;
                }
                frac &= 0x3FF;
            }
            else if (exp == 0x1F)
            {
                return new FloatBits { U = sign | 0x7F800000u | (frac << 13) }.F;
            }
            return new FloatBits { U = sign | (uint)((exp - 15 + 127) << 23) | (frac << 13) }.F;
        }
    }
}
