/*
 * Declares the wire format's shared vocabulary: message, record, event and request codes, protocol
 * limits, the enums and structs carried in packets, and the interfaces the networking code uses to
 * send data, test movement against the world and look up connected players. INetPipe is the
 * transport boundary: data goes out through Send on a chosen Channel and comes in through Drain,
 * while Pump advances it with a time the caller supplies. Most enums keep 0 as None, so a
 * zero-initialized field reads as no value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Net.Wire
{
    public enum AuthMode : byte
    {
        Key = 0,
        None = 1,
    }

    public struct BagDelta
    {
        public ItemKey Key;
        public uint Count;
    }

    public struct BagRow
    {
        public ItemKey Key;
        public uint Count;
        public bool Dimmed;
        public bool Ghost;
    }

    public enum BindingKind : byte
    {
        Local = 0,
        Scene = 1,
        Body = 2,
        Content = 3,
        Herd = 4,
    }

    /// <summary>
    /// Protocol's MaxReliable and MaxUnreliable give separate size limits named for these two
    /// channels.
    /// </summary>
    public enum Channel : byte
    {
        Reliable = 0,
        Unreliable = 1,
    }

    public struct ClockAction
    {
        public ClockStep Step;
        public double Minutes;
        public float Rate;
    }

    public enum ClockStep : byte
    {
        None = 0,
        Restore = 1,
        Advance = 2,
    }

    public struct ContainerDelta
    {
        public int Slot;
        public ItemKey Key;
        public uint Count;
    }

    public enum ContainerOwnerKind : byte
    {
        None = 0,
        Account = 1,
        Role = 2,
        Npc = 3,
    }

    /// <summary>
    /// AfterOwnerSeq has the same ushort type as MoveInput.Seq, so both share the range 0 to 65535.
    /// </summary>
    public struct Correction
    {
        public int X;
        public int Y;
        public ushort AfterOwnerSeq;
        public CorrectionReason Reason;
    }

    public enum CorrectionReason : byte
    {
        None = 0,
        Speed = 1,
        Wall = 2,
        Bounds = 3,
        Frozen = 4,
        Teleport = 5,
        Jail = 6,
        Admin = 7,
    }

    public struct DefenceResult
    {
        public bool PerfectDodge;
        public bool Evaded;
        public bool Guarded;
        public bool Met;
        public bool Parried;
    }

    public enum EntityKind : byte
    {
        None = 0,
        Player = 1,
        Npc = 2,
        Animal = 3,
        Horse = 4,
        Thing = 5,
        Item = 6,
        Prop = 7,
        Bundle = 8,
        Projectile = 9,
        Tank = 10,
    }

    public static class EvCore
    {
        public const byte Notice = 1;
        public const byte Vitals = 2;
        public const byte Standing = 3;
        public const byte Emote = 4;
        public const byte Mended = 5;
        public const byte Boss = 6;
        public const byte Pluck = 7;
        public const byte Clock = 10;
        public const byte Weather = 11;
        public const byte Strike = 12;
    }

    /// <summary>
    /// Mods take event codes 216-217, which lie between the Zenrilin and test sim ranges.
    /// </summary>
    public static class EvMods
    {
        public const byte Message = 216;
        public const byte Note = 217;
    }

    /// <summary>
    /// Both fields share offset 0, so writing F and reading U gives the float's raw IEEE 754 bits,
    /// e.g. 1.0f reads as 0x3F800000, with no arithmetic conversion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FloatBits
    {
        [FieldOffset(0)]
        public float F;
        [FieldOffset(0)]
        public uint U;
    }

    /// <summary>
    /// Bits combine: a guard that is also parrying is Guarding|Parrying = 3, so a test needs a
    /// mask, not equality.
    /// </summary>
    [Flags]
    public enum GuardBits : byte
    {
        None = 0,
        Guarding = 1,
        Parrying = 2,
        FullBlock = 4,
        Evading = 8,
        PerfectDodge = 16,
        BlockHeld = 32,
    }

    public interface IConnectedPlayers
    {
        int Players { get; }
        /// <summary>
        /// Follows the Try pattern: on a false return the out values carry no found player.
        /// </summary>
        bool TryFind(string account, out ulong peer, out string keyHash);
    }

    public interface IMoveWorld
    {
        bool Blocked(Vector2 from, Vector2 to, float radius);
    }

    public interface INetPipe
    {
        bool IsServer { get; }
        ulong LocalPeer { get; }
        /// <summary>
        /// Send takes a slice given by offset and length, so the caller can send part of a larger
        /// buffer without copying it out.
        /// </summary>
        void Send(ulong to, Channel ch, byte[] data, int offset, int length);
        /// <summary>
        /// Drain writes into a list the caller owns, so the same list can be reused across calls.
        /// </summary>
        int Drain(List<Packet> into);
        event Action<ulong> Connected;
        event Action<ulong, string> Disconnected;
        Func<ulong, byte[], int, AdmitResult> Approver { set; }
        int RttMs(ulong peer);
        void Kick(ulong peer, string reason);
        void Pump(double nowSeconds);
    }

    public struct InterpSample
    {
        public Vector2 Pos;
        public Vector2 Vel;
        public float LookDegrees;
        public EntityState Discrete;
        public uint Tick;
        public bool Extrapolated;
        public bool Snapped;
    }

    [Flags]
    public enum JoinFlags : byte
    {
        None = 0,
        WantsGm = 1,
        Spectator = 2,
    }

    public enum JoinIdKind : byte
    {
        None = 0,
        Steam = 1,
        Name = 2,
    }

    /// <summary>
    /// Roles is a flag set, while WantsGm and Spectator are plain bools, the same two choices
    /// JoinFlags holds as bits 1 and 2.
    /// </summary>
    public struct JoinInfo
    {
        public ulong Peer;
        public string Account;
        public string Name;
        public string Locale;
        public PlayerRoles Roles;
        public bool WantsGm;
        public bool Spectator;
    }

    /// <summary>
    /// Seq is a ushort, so it runs 0 to 65535; ClientSeconds and ServerSeconds keep two separate
    /// times side by side.
    /// </summary>
    public struct MoveInput
    {
        public Vector2 Pos;
        public ushort Seq;
        public double ClientSeconds;
        public double ServerSeconds;
        public bool SaysTaken;
        public ushort Taken;
    }

    public enum MoveOutcome : byte
    {
        Accepted = 0,
        Clamped = 1,
        Corrected = 2,
        Stale = 3,
    }

    /// <summary>
    /// Msg and Rec both use the numbers 1 to 9, so a code byte has to be read against the right
    /// list.
    /// </summary>
    public static class Msg
    {
        public const byte Batch = 1;
        public const byte Snapshot = 2;
        public const byte OwnerState = 3;
        public const byte Request = 4;
        public const byte Ready = 5;
        public const byte Admin = 6;
        public const byte Chat = 7;
        public const byte Ping = 8;
        public const byte Voice = 9;
    }

    public struct OwnVitals
    {
        public byte Health;
        public byte MaxHealthQuarter;
        public byte Stamina;
        public byte Bleed;
        public ushort Impairment;
    }

    /// <summary>
    /// Long counters hold totals past int's limit of 2,147,483,647.
    /// </summary>
    public struct PeerStats
    {
        public long MessagesIn;
        public long BytesIn;
        public long MessagesOut;
        public long BytesOut;
        public long Batches;
        public long Records;
        public long Dropped;
        public long VoiceDropped;
    }

    /// <summary>
    /// Roles combine as bits: Gm|Admin is 12, so a role check must mask, not compare.
    /// </summary>
    [Flags]
    public enum PlayerRoles : byte
    {
        None = 0,
        Player = 1,
        Helper = 2,
        Gm = 4,
        Admin = 8,
        Dev = 16,
    }

    /// <summary>
    /// Kinds is the number of press codes, 0 through 7, so an array indexed by code needs length 8;
    /// MostBetweenSamples is a limit, not a code, even though its value equals GripSwitch.
    /// </summary>
    public static class Press
    {
        public const int AttackDown = 0;
        public const int AttackUp = 1;
        public const int OffDown = 2;
        public const int Secondary = 3;
        public const int Special = 4;
        public const int Feint = 5;
        public const int Roll = 6;
        public const int GripSwitch = 7;
        public const int Kinds = 8;
        public const int MostBetweenSamples = 7;
    }

    /// <summary>
    /// At TickHz 25 a tick lasts 40 ms, and at MaxTickHz 240 about 4.17 ms; MaxUnreliable is 1150
    /// bytes and MaxReliable 16384 bytes, or 16 KiB.
    /// </summary>
    public static class Protocol
    {
        public const uint Magic = 942883138u;
        public const ushort Version = 21;
        public const int MaxUnreliable = 1150;
        public const int MaxReliable = 16384;
        public const int TickHz = 25;
        public const int MaxTickHz = 240;
        public const ushort NgoProtocolVersion = 1438;
    }

    public static class Rec
    {
        public const byte Welcome = 1;
        public const byte Kick = 2;
        public const byte YourBody = 3;
        public const byte Owns = 4;
        public const byte Spawn = 5;
        public const byte Despawn = 6;
        public const byte Appearance = 7;
        public const byte Event = 8;
        public const byte Reply = 9;
        public const byte AdminReply = 10;
        public const byte Chat = 11;
        public const byte JoinChunk = 12;
    }

    public enum RefTag : byte
    {
        None = 0,
        Entity = 1,
        Fixture = 2,
    }

    /// <summary>
    /// Bytes is a per-struct int while TotalBytes is a long.
    /// </summary>
    public struct ReplicationStats
    {
        public int Bytes;
        public int Records;
        public int FullRecords;
        public int Pending;
        public int InInterest;
        public int Entered;
        public int Left;
        public bool BudgetLimited;
        public float Tokens;
        public long TotalBytes;
        public int Packets;
    }

    public static class ReqCore
    {
        public const byte Interact = 1;
        public const byte Peek = 2;
        public const byte Respawn = 3;
        public const byte ReadInstance = 4;
        public const byte Loadout = 5;
        public const byte Emote = 6;
        public const byte Pluck = 7;
    }

    /// <summary>
    /// Phases are numbered in order from None (not yet connected) to Ended.
    /// </summary>
    public enum SessionPhase : byte
    {
        None = 0,
        Connected = 1,
        Welcomed = 2,
        Ready = 3,
        Ended = 4,
    }

    /// <summary>
    /// The fifteen bits from Pos (1) to SampleDt (16384) sum to All = 32767, or 0x7FFF, so the top
    /// bit of the ushort belongs to no field.
    /// </summary>
    [Flags]
    public enum StateField : ushort
    {
        None = 0,
        Pos = 1,
        Vel = 2,
        Move = 4,
        Aim = 8,
        Flags = 16,
        Stance = 32,
        Presses = 64,
        Weapon = 128,
        Vitals = 256,
        Brain = 512,
        Ref1 = 1024,
        Ref2 = 2048,
        Aux = 4096,
        Look = 8192,
        SampleDt = 16384,
        All = 32767,
    }
}
