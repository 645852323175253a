// Stand-in for Unity.Profiling's ProfilerCounterValue<T>: a named number the game sets, which recorders read (each frame's end, when it flushes then).
using System;
using System.Runtime.CompilerServices;
using Unity.Profiling.LowLevel;

namespace Unity.Profiling
{
    public readonly struct ProfilerCounterValue<T> where T : unmanaged
    {
        private readonly ProfilerMetric _metric;

        public ProfilerCounterValue(string name)
            : this(ProfilerCategory.Scripts, name, ProfilerMarkerDataUnit.Undefined, ProfilerCounterOptions.None)
        {
        }

        public ProfilerCounterValue(ProfilerCategory category, string name, ProfilerMarkerDataUnit dataUnit)
            : this(category, name, dataUnit, ProfilerCounterOptions.None)
        {
        }

        public ProfilerCounterValue(ProfilerCategory category, string name, ProfilerMarkerDataUnit dataUnit, ProfilerCounterOptions counterOptions)
        {
            ProfilerMetrics.Touch();
            _metric = ProfilerMetrics.Get(name, category, true);
            _metric.Unit = dataUnit;
            _metric.DataType = TypeOf();
            _metric.FlushEachFrame = (counterOptions & ProfilerCounterOptions.FlushOnEndOfFrame) != 0;
            _metric.ResetOnFlush = (counterOptions & ProfilerCounterOptions.ResetToZeroOnFlush) != 0;
        }

        public T Value
        {
            get { return _metric == null ? default : FromBits(_metric.Value); }
            set
            {
                if (_metric != null)
                {
                    _metric.Value = ToBits(value);
                }
            }
        }

        /// <summary>Hands the value to the recorders now, whatever the flush option.</summary>
        public void Sample()
        {
            _metric?.SampleValue();
        }

        private static ProfilerMarkerDataType TypeOf()
        {
            if (typeof(T) == typeof(float))
            {
                return ProfilerMarkerDataType.Float;
            }
            if (typeof(T) == typeof(double))
            {
                return ProfilerMarkerDataType.Double;
            }
            if (typeof(T) == typeof(int))
            {
                return ProfilerMarkerDataType.Int32;
            }
            if (typeof(T) == typeof(uint))
            {
                return ProfilerMarkerDataType.UInt32;
            }
            if (typeof(T) == typeof(ulong))
            {
                return ProfilerMarkerDataType.UInt64;
            }
            return ProfilerMarkerDataType.Int64;
        }

        /// <summary>The value as the recorders keep it: a float or double as its bits, an integer as itself.</summary>
        private static long ToBits(T value)
        {
            if (typeof(T) == typeof(float))
            {
                return BitConverter.SingleToInt32Bits(Unsafe.As<T, float>(ref value));
            }
            if (typeof(T) == typeof(double))
            {
                return BitConverter.DoubleToInt64Bits(Unsafe.As<T, double>(ref value));
            }
            if (typeof(T) == typeof(int))
            {
                return Unsafe.As<T, int>(ref value);
            }
            if (typeof(T) == typeof(uint))
            {
                return Unsafe.As<T, uint>(ref value);
            }
            if (Unsafe.SizeOf<T>() == 8)
            {
                return Unsafe.As<T, long>(ref value);
            }
            long bits = 0;
            Unsafe.CopyBlockUnaligned(ref Unsafe.As<long, byte>(ref bits), ref Unsafe.As<T, byte>(ref value), (uint)Math.Min(8, Unsafe.SizeOf<T>()));
            return bits;
        }

        private static T FromBits(long bits)
        {
            if (typeof(T) == typeof(float))
            {
                float f = BitConverter.Int32BitsToSingle((int)bits);
                return Unsafe.As<float, T>(ref f);
            }
            if (typeof(T) == typeof(double))
            {
                double d = BitConverter.Int64BitsToDouble(bits);
                return Unsafe.As<double, T>(ref d);
            }
            T value = default;
            Unsafe.CopyBlockUnaligned(ref Unsafe.As<T, byte>(ref value), ref Unsafe.As<long, byte>(ref bits), (uint)Math.Min(8, Unsafe.SizeOf<T>()));
            return value;
        }
    }
}
