// Stand-in for Unity.Profiling's small types: ProfilerCategory, the marker data units and types, and the counter and recorder options.
using System;

namespace Unity.Profiling
{
    /// <summary>The group a marker or counter is shown under; two with the same name are the same.</summary>
    public readonly struct ProfilerCategory : IEquatable<ProfilerCategory>
    {
        private readonly string _name;

        public ProfilerCategory(string categoryName)
        {
            _name = categoryName ?? "";
        }

        public string Name
        {
            get { return _name ?? "Scripts"; }
        }

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Animation => new ProfilerCategory("Animation");
        public static ProfilerCategory Audio => new ProfilerCategory("Audio");
        public static ProfilerCategory Video => new ProfilerCategory("Video");
        public static ProfilerCategory Particles => new ProfilerCategory("Particles");
        public static ProfilerCategory Lighting => new ProfilerCategory("Lighting");
        public static ProfilerCategory Network => new ProfilerCategory("Network");
        public static ProfilerCategory Loading => new ProfilerCategory("Loading");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Input => new ProfilerCategory("Input");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");

        public bool Equals(ProfilerCategory other) => Name == other.Name;

        public override bool Equals(object obj) => obj is ProfilerCategory other && Equals(other);

        public override int GetHashCode() => Name.GetHashCode();

        public override string ToString() => Name;
    }

    public enum ProfilerMarkerDataUnit : byte
    {
        Undefined = 0,
        TimeNanoseconds = 1,
        Bytes = 2,
        Count = 3,
        Percent = 4
    }

    [Flags]
    public enum ProfilerCounterOptions : ushort
    {
        None = 0,
        FlushOnEndOfFrame = 1 << 1,
        ResetToZeroOnFlush = 1 << 2
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1 << 0,
        WrapAroundWhenCapacityReached = 1 << 3,
        SumAllSamplesInFrame = 1 << 4,
        /// <summary>
        /// Here Default includes StartImmediately; in Unity, Default holds only
        /// WrapAroundWhenCapacityReached and SumAllSamplesInFrame, and only
        /// ProfilerRecorder.StartNew adds StartImmediately.
        /// </summary>
        Default = StartImmediately | WrapAroundWhenCapacityReached | SumAllSamplesInFrame
    }
}

namespace Unity.Profiling.LowLevel
{
    public enum ProfilerMarkerDataType : byte
    {
        InstanceId = 1,
        Int32 = 2,
        UInt32 = 3,
        Int64 = 4,
        UInt64 = 5,
        Float = 6,
        Double = 7
    }
}
