/*
 * Models a blade edge's sharpness as a number from 0 to 1. It turns that number into damage
 * multipliers, wears it down per hit or by chipping, names it in words, and serializes the whole
 * edge. Edge holds the math. Callers pass it the overall sharpness and, optionally, a per-pixel
 * keenness array, which Dull and Chip change in place. EdgeState packs sharpness, metal, quality,
 * brittleness, byte-quantized keenness and a bit-packed burnt mask into a versioned buffer. Its
 * Unpack also reads version 1 buffers, which store sharpness and metal as bytes.
 */
using System;
using System.IO;

namespace RP.Sharpening
{
    public static class Edge
    {
        /// <summary>
        /// Sharpness at which every factor below equals exactly 1; a sharper edge scales damage up
        /// and a duller one scales it down.
        /// </summary>
        public const float Default = 0.8f;

        public static bool Wear = false;

        public const float ChipChance = 0.10f;
        public const float ChipLoss = 0.10f;
        public const int ChipPixels = 4;

        public static float CutFactor(float sharpness)
        {
            // Input is clamped first, so the factor stays in [0.7, 1.075]; sharpness 1 gives 1 +
            // 0.375 * 0.2 = 1.075 and sharpness 0 gives 1 - 0.3 = 0.7.
            return 1f + 0.375f * (Clamp01(sharpness) - Default);
        }

        public static float StabFactor(float sharpness)
        {
            // Same shape with a gentler slope, range [0.9, 1.025], so stabbing depends less on the
            // edge than cutting does.
            return 1f + 0.125f * (Clamp01(sharpness) - Default);
        }

        public static float BiteFactor(float sharpness)
        {
            // Steepest slope, range [0.6, 1.1].
            return 1f + 0.5f * (Clamp01(sharpness) - Default);
        }

        /// <summary>
        /// Averages the per-type factors weighted by each damage share; blunt damage always counts
        /// with factor 1.
        /// </summary>
        public static float DamageFactor(float cut, float stab, float blunt, float sharpness)
        {
            float total = cut + stab + blunt;
            // With no damage of any kind the average would divide by zero, so the neutral factor
            // is returned.
            if (total <= 0.0001f)
            {
                return 1f;
            }

            // Example: cut 10, blunt 10 at sharpness 0 gives (10 * 0.7 + 10) / 20 = 0.85.
            return (cut * CutFactor(sharpness) + stab * StabFactor(sharpness) + blunt) / total;
        }

        public static float KeenCap(int quality)
        {
            // Quality is clamped to 0..100 and mapped linearly: 0 gives 0.6, 50 gives 0.8, 100
            // gives 1.0.
            return Math.Min(1f, 0.6f + 0.004f * Math.Max(0, Math.Min(100, quality)));
        }

        public static float DullBy(EdgeHit hit)
        {
            // Sharpness lost per hit by what was struck; any kind not listed loses 0.002.
            return hit switch
            {
                EdgeHit.Plate => 0.020f,
                EdgeHit.Mail => 0.012f,
                EdgeHit.Blocked => 0.015f,
                EdgeHit.Stone => 0.050f,
                EdgeHit.WoodSword => 0.050f,
                EdgeHit.WoodAxe => 0.003f,
                _ => 0.002f,
            };
        }

        /// <summary>
        /// Subtracts the amount from the overall value and from every keenness entry in place,
        /// flooring each at 0; keen may be null.
        /// </summary>
        public static float Dull(float[] keen, float sharpness, float amount)
        {
            // A zero or negative amount changes nothing, so this path can never raise sharpness.
            if (amount <= 0f)
            {
                return sharpness;
            }

            if (keen != null)
            {
                for (int i = 0; i < keen.Length; i++)
                {
                    keen[i] = Math.Max(0f, keen[i] - amount);
                }
            }

            return Math.Max(0f, sharpness - amount);
        }

        public static float Chip(float[] keen, float sharpness, float at, int edgeLength)
        {
            // Without a keenness array, edgeLength stands in for the pixel count so the overall
            // loss still scales with edge size.
            int n = keen != null ? keen.Length : edgeLength;
            if (n <= 0)
            {
                return sharpness;
            }

            // at is a fraction along the edge; with n = 20, at 0.5 starts at pixel 10 and at 1.0
            // gives 20, clamped to 19.
            int at0 = Math.Max(0, Math.Min(n - 1, (int)(Clamp01(at) * n)));
            float gone = 0f;
            // Up to ChipPixels consecutive pixels, wrapping past the end through the modulo; an
            // edge shorter than that loses each pixel once.
            for (int i = 0; i < ChipPixels && i < n; i++)
            {
                int p = (at0 + i) % n;
                if (keen != null)
                {
                    float was = keen[p];
                    keen[p] = Math.Max(0f, was - ChipLoss);
                    // Counts only what was really removed, so pixels already near 0 add less to
                    // the loss.
                    gone += was - keen[p];
                }
                else
                {
                    gone += ChipLoss;
                }
            }

            // Spreads the total loss over the whole edge: 4 full chips of 0.1 on 40 pixels lower
            // sharpness by 0.4 / 40 = 0.01.
            return Math.Max(0f, sharpness - gone / n);
        }

        public static string Word(float sharpness)
        {
            // Thresholds: below 0.45 dull, below 0.7 serviceable, below 0.92 sharp, otherwise
            // razor.
            return sharpness < 0.45f ? "dull" : sharpness < 0.7f ? "serviceable" : sharpness < 0.92f ? "sharp" : "razor";
        }

        public static float WornFactor(float metal)
        {
            return metal < 0.7f ? 0.9f : 1f;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }
    }

    public static class EdgeState
    {
        public static byte[] Pack(float sharpness, float[] keen, bool[] burnt, float metal, int quality = 100, bool brittle = false)
        {
            using MemoryStream ms = new();
            using BinaryWriter bw = new(ms);
            // Format version; Unpack reads the float layout for any version of 2 or above.
            bw.Write((byte)2);
            bw.Write(sharpness);
            bw.Write(metal);
            // Quality is clamped into 0..100 so it fits the single byte read back on the other
            // side.
            bw.Write((byte)Math.Max(0, Math.Min(100, quality)));
            bw.Write((byte)(brittle ? 1 : 0));
            int n = keen != null ? keen.Length : 0;
            bw.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                // Each keenness is quantized to 0..255, losing at most half a step (1/510) on the
                // round trip.
                bw.Write(ToByte(keen[i]));
            }

            // One byte per 8 pixels, bit k for pixel i + k; 10 pixels need 2 bytes. A null or
            // shorter burnt array counts as not burnt.
            for (int i = 0; i < n; i += 8)
            {
                byte bits = 0;
                for (int k = 0; k < 8 && i + k < n; k++)
                {
                    if (burnt != null && i + k < burnt.Length && burnt[i + k])
                    {
                        bits |= (byte)(1 << k);
                    }
                }

                bw.Write(bits);
            }

            // Flush so anything the writer still buffers reaches the stream before ToArray copies
            // it.
            bw.Flush();
            return ms.ToArray();
        }

        public static void Unpack(byte[] data, out float sharpness, out float[] keen, out bool[] burnt, out float metal)
        {
            // Overload for callers that don't need quality or brittleness.
            Unpack(data, out sharpness, out keen, out burnt, out metal, out _, out _);
        }

        public static void Unpack(byte[] data, out float sharpness, out float[] keen, out bool[] burnt, out float metal,
            out int quality, out bool brittle)
        {
            using MemoryStream ms = new(data);
            using BinaryReader br = new(ms);
            byte v = br.ReadByte();
            // Defaults for version 1 buffers, which carry neither field.
            quality = 100;
            brittle = false;
            if (v >= 2)
            {
                sharpness = br.ReadSingle();
                metal = br.ReadSingle();
                quality = br.ReadByte();
                brittle = (br.ReadByte() & 1) != 0;
            }
            else
            {
                sharpness = br.ReadByte() / 255f;
                metal = br.ReadByte() / 255f;
            }

            int n = br.ReadUInt16();
            // A count of 0 yields null arrays rather than empty ones, mirroring Pack, which writes
            // 0 for a null keen array.
            keen = n > 0 ? new float[n] : null;
            burnt = n > 0 ? new bool[n] : null;
            for (int i = 0; i < n; i++)
            {
                keen[i] = br.ReadByte() / 255f;
            }

            for (int i = 0; i < n; i += 8)
            {
                byte bits = br.ReadByte();
                for (int k = 0; k < 8 && i + k < n; k++)
                {
                    burnt[i + k] = (bits & (1 << k)) != 0;
                }
            }
        }

        /// <summary>
        /// Clamps before scaling so out-of-range values cannot wrap around in the byte cast.
        /// </summary>
        private static byte ToByte(float v)
        {
            return (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
        }
    }
}
