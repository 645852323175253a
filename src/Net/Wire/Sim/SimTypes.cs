/*
 * Declares the data used by the test simulation: a struct holding one entity's whole simulated
 * state, world-wide counters, a spawn record, role, despawn and timeline enums, and its own event
 * and request codes. ISimBotProbe lets a caller receive interpolated samples from a bot.
 */
using UnityEngine;

namespace Net.Wire.Sim
{
    /// <summary>
    /// No member is 0, so a zero-initialized DespawnReason holds no named reason.
    /// </summary>
    public enum DespawnReason : byte
    {
        OutOfInterest = 1,
        Destroyed = 2,
        Died = 3,
        Taken = 4,
        Baked = 5,
    }

    public static class EvTestSim
    {
        public const byte Fixture = 240;
        public const byte FixtureTable = 241;
        public const byte Bag = 242;
        public const byte BagFull = 243;
        public const byte Container = 244;
        public const byte ContainerFull = 245;
        public const byte ContainerClosed = 246;
    }

    public interface ISimBotProbe
    {
        /// <summary>
        /// The sample comes by readonly reference, so the struct is not copied for the call and the
        /// probe cannot change it.
        /// </summary>
        void Sampled(SimBot bot, uint id, double renderTick, in InterpSample sample);
    }

    public enum PlayerTimeline : byte
    {
        OwnerTime = 0,
        Playback = 1,
    }

    /// <summary>
    /// Request codes reuse 240 to 245, which EvTestSim also uses for events.
    /// </summary>
    public static class ReqTestSim
    {
        public const byte PickUp = 240;
        public const byte Drop = 241;
        public const byte Put = 242;
        public const byte Take = 243;
        public const byte Open = 244;
        public const byte Close = 245;
    }

    /// <summary>
    /// SimEntity carries both Role and Kind, and their numbers differ: SimRole.Player is 0 while
    /// EntityKind.Player is 1, so casting one to the other by value gives a different name.
    /// </summary>
    public struct SimEntity
    {
        public uint Id;
        public SimRole Role;
        public EntityKind Kind;
        public bool Live;
        public ulong Peer;
        public Vector2 Pos;
        public Vector2 Vel;
        public Vector2 Goal;
        public float Speed;
        public float Accel;
        public byte Mode;
        public double Until;
        public bool InCrowd;
        public double TeleportUntil;
        public bool Jumped;
        public ushort Flags;
        public ushort Brain;
        public byte Look;
        public byte Stance;
        public byte Health;
        public byte Stamina;
        public uint Weapon;
        public uint Aux;
        public ushort Content;
        public uint Amount;
        public Binding Binding;
        public byte BlobBytes;
        public uint BlobSeed;
    }

    public enum SimRole : byte
    {
        Player = 0,
        Npc = 1,
        Animal = 2,
        Item = 3,
        Prop = 4,
    }

    /// <summary>
    /// Every counter is a long except MaxSnapshotBytes, which is an int.
    /// </summary>
    public struct SimWorldStats
    {
        public long Snapshots;
        public long SnapshotBytes;
        public long BudgetLimited;
        public long Records;
        public long FullRecords;
        public int MaxSnapshotBytes;
        public long Spawns;
        public long Despawns;
        public long DespawnsGone;
        public long Teleports;
        public long Churned;
        public long Minted;
        public long FixtureFlips;
        public long Requests;
        public long Granted;
        public long Denied;
        public long RepeatRequests;
        public long DenyGone;
        public long DenyTooFar;
        public long DenyNoRoom;
        public long DenyNotAllowed;
        public long DenyOther;
        public long OwnerStates;
        public long StaleOwnerStates;
        public long Corrections;
        public long Reports;
        public long SampleDtClamped;
        public long ServerFrames;
        public long Ticks;
        public long Left;
        public long ProtocolErrors;
        public long OtherLeaves;
        public long HandlerErrors;
    }

    /// <summary>
    /// This SpawnRecord adds BlobBytes as an int to the fields of the Net.Replication one, while
    /// SimEntity stores BlobBytes as a byte.
    /// </summary>
    public struct SpawnRecord
    {
        public NetId Id;
        public EntityKind Kind;
        public uint Tick;
        public Binding Binding;
        public EntityState State;
        public int BlobBytes;
    }
}
