using System;
using Net.Wire;

namespace Net.Sync
{
    /// <summary>
    /// The weather on the wire: the weather it turns to and the one it turns from, the
    /// turn's counter, the blend's length and progress, how wet the ground is, and whether
    /// the weather is locked.
    /// </summary>
    public struct WeatherMsg
    {
        /// <summary>The most bytes a name takes on the wire.</summary>
        public const int NameBytes = 64;

        /// <summary>What the weather is turning to, and once it stops, is.</summary>
        public string Name;

        /// <summary>What it was turning from.</summary>
        public string From;

        /// <summary>A counter telling a new turn from the same one told again.</summary>
        public ushort Turn;

        /// <summary>How long the turn is meant to take, in minutes.</summary>
        public float BlendMinutes;

        /// <summary>How far the turn has run, 0 to 1.</summary>
        public float Progress;

        /// <summary>How wet the ground is.</summary>
        public float Wet;

        public bool Locked;

        public void Write(BitWriter w)
        {
            // The field order here must match Read exactly.
            w.Str8(Name, NameBytes);
            w.Str8(From, NameBytes);
            w.U16(Turn);
            w.F32(BlendMinutes);
            // Progress takes 16 bits. 0.5 is written as 32768 and reads back as about 0.500008.
            w.U16(Unit16(Progress));
            w.U8(Quant.Unit(Wet));
            // Only bit 0 of this byte is read back.
            w.U8(Locked ? (byte)1 : (byte)0);
        }

        /// <exception cref="WireException">A weather with no name, or a blend that is not a finite, non-negative number of minutes.</exception>
        public static WeatherMsg Read(ref BitReader r)
        {
            var m = new WeatherMsg
            {
                Name = r.Str8(NameBytes),
                From = r.Str8(NameBytes),
                Turn = r.U16(),
                BlendMinutes = r.F32(),
                Progress = r.U16() / 65535f,
                Wet = Quant.Unit(r.U8()),
                Locked = (r.U8() & 1) != 0,
            };

            // Only Name must be present. From may be empty.
            if (string.IsNullOrEmpty(m.Name)) throw new WireException("Weather without a name");
            if (float.IsNaN(m.BlendMinutes) || float.IsInfinity(m.BlendMinutes) || m.BlendMinutes < 0) throw new WireException("Weather blend of " + m.BlendMinutes + " minutes");

            return m;
        }

        /// <remarks>Rounded to the nearest step.</remarks>
        private static ushort Unit16(float v01)
        {
            // NaN and negatives are written as 0. The negated test is what catches NaN.
            if (!(v01 > 0)) return 0;
            if (v01 >= 1) return ushort.MaxValue;
            return (ushort)Math.Floor(v01 * 65535f + 0.5f);
        }

        public override string ToString() =>
            Name + (Locked ? " (locked)" : "") + " from " + From + ", turn " + Turn + ", " + Progress.ToString("P0") + " of " + BlendMinutes.ToString("0.#") + " min, wet " + Wet.ToString("0.##");
    }

    /// <summary>A lightning strike on the wire: where it strikes, on the x/y plane.</summary>
    public struct StrikeMsg
    {
        public float X;
        public float Y;

        public void Write(BitWriter w)
        {
            w.F32(X);
            w.F32(Y);
        }

        /// <exception cref="WireException">A position that is not a finite number within 10000 of the origin on each axis.</exception>
        public static StrikeMsg Read(ref BitReader r)
        {
            var m = new StrikeMsg { X = r.F32(), Y = r.F32() };

            // Each axis must be finite and within ±10000.
            if (float.IsNaN(m.X) || float.IsInfinity(m.X) || float.IsNaN(m.Y) || float.IsInfinity(m.Y) || Math.Abs(m.X) > 10000 || Math.Abs(m.Y) > 10000)
                throw new WireException("Strike at (" + m.X + ", " + m.Y + ")");

            return m;
        }
    }
}
