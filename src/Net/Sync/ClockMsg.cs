using System;
using Net.Wire;

namespace Net.Sync
{
    /// <summary>
    /// The world clock on the wire: what it reads, the rate it runs at, whether it is
    /// paused or racing, its base rate and speed, and the race it still has to run.
    /// </summary>
    public struct ClockMsg
    {
        /// <summary>The clock's total minutes.</summary>
        public double Minutes;

        /// <summary>Minutes a real second the clock runs at now.</summary>
        public float Rate;

        public ClockFlags Flags;

        /// <summary><c>minutesPerSecond</c>, without <see cref="Speed"/>.</summary>
        public float PerSecond;

        /// <summary><c>SpeedMultiplier</c>.</summary>
        public float Speed;

        /// <summary>Minutes the race still has to run - zero once there is none.</summary>
        public float RaceLeft;

        /// <summary>The largest rate, speed or race a message may carry.</summary>
        public const float MostRate = 1e6f;

        public bool Paused => (Flags & ClockFlags.Paused) != 0;
        /// <summary>
        /// A Racing flag with no race left does not count as racing.
        /// </summary>
        public bool Racing => (Flags & ClockFlags.Racing) != 0 && RaceLeft > 0.0;

        /// <summary>The rate once the race is over: zero while paused, else <see cref="PerSecond"/> times <see cref="Speed"/>.</summary>
        public float RateAfterRace => Paused ? 0f : PerSecond * Speed;

        public void Write(BitWriter w)
        {
            // Minutes go as the raw 64-bit pattern of the double, so no precision is lost.
            w.U64((ulong)BitConverter.DoubleToInt64Bits(Minutes));
            w.F32(Rate);

            // A race with nothing left is not sent as one.
            var flags = Flags & (ClockFlags.Paused | ClockFlags.Racing);
            // NaN also fails this test, so a NaN race drops the Racing flag.
            if (!(RaceLeft > 0)) flags &= ~ClockFlags.Racing;

            w.U8((byte)flags);
            w.F32(PerSecond);
            w.F32(Speed);
            // RaceLeft is on the wire only when Racing is set. Read depends on this field order.
            if ((flags & ClockFlags.Racing) != 0) w.F32(RaceLeft);
        }

        /// <exception cref="WireException">Minutes or rates that are not finite, non-negative and bounded.</exception>
        public static ClockMsg Read(ref BitReader r)
        {
            var m = new ClockMsg
            {
                Minutes = BitConverter.Int64BitsToDouble((long)r.U64()),
                Rate = r.F32(),
                Flags = (ClockFlags)r.U8(),
                PerSecond = r.F32(),
                Speed = r.F32(),
            };
            // This tests the raw byte before masking. That matches Write, which only ever sets the
            // known bits.
            if ((m.Flags & ClockFlags.Racing) != 0) m.RaceLeft = r.F32();

            // Only the known flags are kept.
            m.Flags &= ClockFlags.Paused | ClockFlags.Racing;

            if (double.IsNaN(m.Minutes) || double.IsInfinity(m.Minutes) || m.Minutes < 0)
                throw new WireException("Clock at " + m.Minutes + " minutes");
            Check(m.Rate, "rate");
            Check(m.PerSecond, "minutes per second");
            Check(m.Speed, "speed");
            // RaceLeft is 0 when it was not sent, which passes the check.
            Check(m.RaceLeft, "race");
            return m;
        }

        private static void Check(float v, string what)
        {
            if (float.IsNaN(v) || float.IsInfinity(v) || v < 0 || v > MostRate) throw new WireException("Clock " + what + ' ' + v);
        }

        public override string ToString() =>
            Minutes.ToString("0.###") + " min x" + Rate.ToString("0.###") + "/s"
            + (Paused ? " paused" : "")
            + (Racing ? " racing " + RaceLeft.ToString("0.#") + " min" : "")
            + " (base " + PerSecond.ToString("0.###") + ", speed " + Speed.ToString("0.###") + ')';
    }
}
