using System;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// Quantization for hot state (aim, motion). Serialization is owned by the wire layer;
    /// this class only reduces floats to compact ints.
    /// </summary>
    public static class Quant
    {
        // Position: 1/64 unit per step inside +/-33,554,431 units (arena size), 4 bytes.
        public const int PosPerUnit = 64;
        public const int VelPerUnit = 16;
        public const short VelMost = 511;
        public const int AimDistPerUnit = 4;
        public const int AimDistMost = 63;
        public const int AimAngles = 1024;

        /// <summary>Snaps to the nearest 1/PosPerUnit of a unit, negatives too.</summary>
        public static int Pos(float v)
        {
            // Adding 0.5 and flooring rounds halves upward, negatives included. For example, 0.01
            // units gives 0.64 + 0.5, which floors to 1.
            double snapped = Math.Floor(v * PosPerUnit + 0.5);
            // Saturates instead of letting the cast overflow on out-of-range or infinite input.
            return snapped >= int.MaxValue ? int.MaxValue
                : snapped <= int.MinValue ? int.MinValue : (int)snapped;
        }

        /// <summary>Reads back the value Pos encoded, as a unit.</summary>
        public static float Pos(int q) => q / (float)PosPerUnit;

        /// <summary>Snaps to the nearest 1/VelPerUnit of a unit per second, saturating at VelMost.</summary>
        public static short Vel(float v)
        {
            double snapped = Math.Floor(v * VelPerUnit + 0.5);
            // Symmetric clamp: 40 u/s gives 640 and saturates to 511, about 31.94 u/s.
            return (short)(snapped > VelMost ? VelMost : snapped < -VelMost ? -VelMost : snapped);
        }

        /// <summary>Reads back the value Vel encoded, as units per second.</summary>
        public static float Vel(short q) => q / (float)VelPerUnit;

        /// <summary>Angle chosen from 1024 evenly spaced directions (10 bits).</summary>
        public static ushort Aim(Vector2 dir, float distance)
        {
            int angle = AngleSteps(dir, AimAngles);
            // Quarter-unit steps, capped at 63, which is 15.75 units.
            int dist = (int)Math.Floor(distance * AimDistPerUnit + 0.5);
            if (dist < 0) dist = 0; else if (dist > AimDistMost) dist = AimDistMost;
            // The angle takes the top 10 bits and the distance the low 6; 1023 << 6 | 63 is 65535,
            // which fits.
            return (ushort)((angle << 6) | dist);
        }

        public static void Aim(ushort q, out Vector2 dir, out float distance)
        {
            dir = FromSteps(q >> 6, AimAngles);
            // AimDistMost is 0x3F, so it doubles as the 6-bit distance mask.
            distance = (q & AimDistMost) / (float)AimDistPerUnit;
        }

        /// <summary>Angle from the 256 evenly spaced directions (8 bits). Resolution is 1.4 degrees.</summary>
        public static byte Angle8(Vector2 dir) => (byte)AngleSteps(dir, 256);

        public static Vector2 Angle8(byte a) => FromSteps(a, 256);

        /// <summary>
        /// Move direction (unit circle, x/y each in [-1,1]) into one byte: low nibble x, high
        /// nibble y, each a signed 4-bit step of 1/7. Both axes use 15-level signed steps
        /// from -1.0 to 1.0; diagonal inputs such as up-left are preserved on the wire.
        /// </summary>
        public static byte Move(Vector2 move)
        {
            int sx = Seventh(move.x);
            int sy = Seventh(move.y);
            // Two's-complement nibbles: -7 is stored as 0x9.
            return (byte)((sx & 0xF) | ((sy & 0xF) << 4));
        }

        public static Vector2 Move(byte q)
        {
            int sx = Nibble(q & 0xF);
            int sy = Nibble(q >> 4);
            // A unit diagonal of 0.707 encodes as 5 and reads back as 0.714.
            return new Vector2(sx / 7f, sy / 7f);
        }

        /// <summary>A [0,1] fraction in one byte (channel level, backlock, hit progress).</summary>
        public static byte Unit(float v01)
        {
            // NaN fails the comparison and encodes as 0.
            if (!(v01 > 0f)) return 0;
            if (v01 >= 1f) return 255;
            // 0.5 gives 127.5 + 0.5, which floors to 128.
            return (byte)Math.Floor(v01 * 255f + 0.5f);
        }

        /// <summary>Reads back the value Unit encoded: a [0,1] fraction.</summary>
        public static float Unit(byte b) => b / 255f;

        /// <summary>Signed movement lane, biased into one byte (-3..3 -> 0..6).</summary>
        public static byte Lane(int lane) => (byte)(Math.Clamp(lane, -3, 3) + 3);

        /// <summary>Reads back the value Lane encoded: the signed lane, -3 to 3.</summary>
        public static int Lane(byte q) => Math.Min(q, (byte)6) - 3;

        /// <summary>Nearest of `steps` evenly spaced directions, the top step wrapping back to 0.</summary>
        static int AngleSteps(Vector2 dir, int steps)
        {
            // A zero vector encodes as step 0, which decodes as +x.
            if (dir.x == 0f && dir.y == 0f) return 0;
            double f = Math.Atan2(dir.y, dir.x) / (2 * Math.PI);
            if (f < 0) f += 1.0;
            int q = (int)Math.Floor(f * steps + 0.5);
            // Rounding up from just under a full turn lands on `steps`, which wraps to 0.
            return q < steps ? q : q - steps;
        }

        /// <summary>Angle to a unit direction: the inverse of AngleSteps' rounding.</summary>
        static Vector2 FromSteps(int a, int steps)
        {
            double ang = a * (2 * Math.PI / steps);
            return new Vector2((float)Math.Cos(ang), (float)Math.Sin(ang));
        }

        static int Seventh(float v)
        {
            int q = (int)Math.Floor(v * 7f + 0.5f);
            return q < -7 ? -7 : (q > 7 ? 7 : q);
        }

        /// <summary>
        /// Sign-extends the nibble: 0x9 reads back as -7.
        /// </summary>
        static int Nibble(int n) => n < 8 ? n : n - 16;
    }
}
