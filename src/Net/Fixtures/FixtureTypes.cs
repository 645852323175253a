using System;
using Net.Wire;

namespace Net.Fixtures
{
    /// <summary>What a fixture is; rides the wire and the save as one byte.</summary>
    public enum FixtureKind : byte
    {
        None = 0,
        Lock = 1,
        Tree = 2,
    }

    /// <summary>A lock's state in its fixture flags.</summary>
    [Flags]
    public enum FixtureFlags : ushort
    {
        None = 0,
        Locked = 1,
        Held = 2,
    }

    /// <summary>A thing in the world, named by a stable key, whose small state the world process keeps and tells everybody.</summary>
    public interface INetFixture
    {
        WorldKey Key { get; }
        FixtureKind Kind { get; }
        ushort Capture();
        void Apply(ushort flags, byte extra);
    }

    /// <summary>A fixture with an extra byte of state beside its flags.</summary>
    public interface INetFixtureExtra
    {
        byte CaptureExtra();
    }

    /// <summary>Where fixtures register and report their changes.</summary>
    public interface IFixtures
    {
        void Register(INetFixture f);
        void Unregister(INetFixture f);
        void Changed(INetFixture f);
        /// <summary>The state known for a key; false, with zeros, for a key not known.</summary>
        bool TryGet(WorldKey key, out ushort flags, out byte extra);
    }
}
