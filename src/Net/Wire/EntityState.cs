using System;
using UnityEngine;

namespace Net.Wire
{
    /// <summary>
    /// One body's state as it crosses the wire: fixed point on the way in, floats on the way
    /// out.
    /// </summary>
    public struct EntityState
    {
        public int X, Y;
        public short VX, VY;
        public byte Move;
        public ushort Aim;
        public ushort Flags;
        public byte Stance;            // lane | grip<<3 | guard<<5
        public uint Presses;
        public uint Weapon;
        public byte Health, Stamina;
        public ushort Brain;
        public uint Ref1, Ref2;
        public uint Aux;
        public byte Look;
        public sbyte SampleDt;

        public const ushort TeleportFlag = 0x8000;
        public const ushort CombatFlag = 0x4000;
        /// <summary>Aim changes smaller than this in both halves are not sent.</summary>
        public const int AimTolerance = 2;
        /// <summary>Stamina changes smaller than this are not sent.</summary>
        public const int StaminaTolerance = 4;
        /// <summary>Windup changes smaller than this are not sent.</summary>
        public const int WindupTolerance = 2;
        /// <summary>
        /// Windup occupies bits 18 to 23 of Weapon.
        /// </summary>
        public const int WindupShift = 18;
        /// <summary>The six windup bits inside `Weapon`.</summary>
        public const uint WindupMask = 0x3Fu << WindupShift;

        public StateField Diff(in EntityState baseline)
        {
            var f = StateField.None;
            if (X != baseline.X || Y != baseline.Y) f |= StateField.Pos;
            if (VX != baseline.VX || VY != baseline.VY) f |= StateField.Vel;
            if (Move != baseline.Move) f |= StateField.Move;
            if (Aim != baseline.Aim)
            {
                // In combat every aim change is sent; otherwise only one past the tolerance.
                if (((Flags | baseline.Flags) & CombatFlag) != 0 || !AimNear(Aim, baseline.Aim)) f |= StateField.Aim;
            }
            if (Flags != baseline.Flags) f |= StateField.Flags;
            if (Stance != baseline.Stance) f |= StateField.Stance;
            if (Presses != baseline.Presses) f |= StateField.Presses;
            if (Weapon != baseline.Weapon)
            {
                // Everything outside the windup bits is sent on any change; the windup only
                // past its tolerance.
                bool windupMoved = (((Weapon & WindupMask) >> WindupShift) != ((baseline.Weapon & WindupMask) >> WindupShift))
                           && Math.Abs((int)((Weapon & WindupMask) >> WindupShift) - (int)((baseline.Weapon & WindupMask) >> WindupShift)) >= WindupTolerance;
                // Any change outside the windup bits is sent. The windup alone needs a step of at
                // least 2: 10 to 11 is held back, 10 to 12 is sent.
                if ((Weapon & ~WindupMask) != (baseline.Weapon & ~WindupMask) || windupMoved) f |= StateField.Weapon;
            }
            // Any health change is sent. Stamina needs a move of 4 or more: 100 to 97 is held
            // back. The bytes subtract as ints, so no wrap.
            if (Health != baseline.Health || Math.Abs(Stamina - baseline.Stamina) >= StaminaTolerance) f |= StateField.Vitals;
            if (Brain != baseline.Brain) f |= StateField.Brain;
            if (Ref1 != baseline.Ref1) f |= StateField.Ref1;
            if (Ref2 != baseline.Ref2) f |= StateField.Ref2;
            if (Aux != baseline.Aux) f |= StateField.Aux;
            if (Look != baseline.Look) f |= StateField.Look;
            if (SampleDt != baseline.SampleDt) f |= StateField.SampleDt;
            return f;
        }

        static bool AimNear(ushort a, ushort b)
        {
            // The upper ten bits compare circularly over 1024, so 1023 and 0 are 1 apart. The low
            // six bits compare linearly.
            int elevDistance = Math.Abs((a >> 6) - (b >> 6));
            elevDistance = Math.Min(elevDistance, 1024 - elevDistance);
            int azimDistance = Math.Abs((a & 0x3F) - (b & 0x3F));
            return elevDistance < AimTolerance && azimDistance < AimTolerance;
        }

        /// <summary>
        /// Lane in the low three bits, grip in the next two, guard in the top three.
        /// </summary>
        public static byte PackStance(int lane, int grip, int guard) =>
            (byte)(Quant.Lane(lane) | (grip & 3) << 3 | (guard & 7) << 5);
        /// <summary>
        /// Only the low three bits are read, matching PackStance.
        /// </summary>
        public static int LaneOf(byte stance) => Quant.Lane((byte)(stance & 7));
        public static int GripOf(byte stance) => (stance >> 3) & 3;
        public static int GuardOf(byte stance) => (stance >> 5) & 7;

        public Vector2 Position
        {
            get => new(Quant.Pos(X), Quant.Pos(Y));
            set { X = Quant.Pos(value.x); Y = Quant.Pos(value.y); }
        }
        public Vector2 Velocity
        {
            get => new(Quant.Vel(VX), Quant.Vel(VY));
            set { VX = Quant.Vel(value.x); VY = Quant.Vel(value.y); }
        }
    }

    /// <summary>
    /// A prefab reference that crosses the wire by a key both sides can compute: scene objects
    /// by their world key, bodies by prefab index and roster id, content by its id, herd members
    /// by herd key, member index and seed.
    /// </summary>
    public struct Binding
    {
        public BindingKind Kind;
        public ulong Key;
        public ushort Index;
        public uint Seed;

        public static Binding Local() => new() { Kind = BindingKind.Local };
        public static Binding Scene(WorldKey key) => new() { Kind = BindingKind.Scene, Key = key.Value };
        /// <summary>
        /// The roster id rides in Key and is written as 32 bits.
        /// </summary>
        public static Binding Body(ushort prefab, uint rosterId) => new() { Kind = BindingKind.Body, Index = prefab, Key = rosterId };
        public static Binding Content(ContentId content) => new() { Kind = BindingKind.Content, Index = content.Value };
        public static Binding Herd(ulong herdKey, byte member, uint seed) => new() { Kind = BindingKind.Herd, Key = herdKey, Index = member, Seed = seed };

        public void Write(BitWriter w)
        {
            // The kind byte comes first. Local writes nothing after it.
            w.U8((byte)Kind);
            switch (Kind)
            {
                case BindingKind.Scene: w.U64(Key); break;
                case BindingKind.Body: w.U16(Index); w.U32((uint)Key); break;
                case BindingKind.Content: w.U16(Index); break;
                // The member index is written as one byte; the Herd factory only accepts a byte.
                case BindingKind.Herd: w.U64(Key); w.U8((byte)Index); w.U32(Seed); break;
            }
        }
        public static Binding Read(ref BitReader r)
        {
            var b = new Binding { Kind = (BindingKind)r.U8() };
            switch (b.Kind)
            {
                case BindingKind.Local: break;
                case BindingKind.Scene: b.Key = r.U64(); break;
                case BindingKind.Body: b.Index = r.U16(); b.Key = r.U32(); break;
                case BindingKind.Content: b.Index = r.U16(); break;
                case BindingKind.Herd: b.Key = r.U64(); b.Index = r.U8(); b.Seed = r.U32(); break;
                // An unknown kind throws rather than leaving the following bits unread.
                default: throw new WireException($"Unknown binding kind {(byte)b.Kind}");
            }
            return b;
        }
    }

    /// <summary>
    /// FNV-1a, 32 and 64 bit, over the UTF-8 bytes of a string: dependency-free and stable
    /// across runtimes and architectures.
    /// </summary>
    public static class Fnv
    {
        public const uint  Offset32 = 0x811C9DC5;
        public const uint  Prime32 = 16777619u;
        public const ulong Offset64 = 14695981039346656037UL;
        public const ulong Prime64 = 0x100000001B3UL;
        public static uint Hash32(string s)
        {
            uint h = Offset32;
            // Null returns the offset basis unchanged.
            if (s == null) return h;
            for (int i = 0; i < s.Length; i++)
            {
                int n = Utf8(s, ref i, out uint b0, out uint b1, out uint b2, out uint b3);
                // UTF-8 bytes are folded in one at a time, so this equals hashing the encoded byte
                // array.
                h = (h ^ b0) * Prime32; if (n > 1) h = (h ^ b1) * Prime32; if (n > 2) h = (h ^ b2) * Prime32; if (n > 3) h = (h ^ b3) * Prime32;
            }
            return h;
        }
        public static ulong Hash64(string s)
        {
            ulong h = Offset64;
            if (s == null) return h;
            for (int i = 0; i < s.Length; i++)
            {
                int n = Utf8(s, ref i, out uint b0, out uint b1, out uint b2, out uint b3);
                h = (h ^ b0) * Prime64; if (n > 1) h = (h ^ b1) * Prime64; if (n > 2) h = (h ^ b2) * Prime64; if (n > 3) h = (h ^ b3) * Prime64;
            }
            return h;
        }
        public static ulong Hash64(byte[] b, int offset, int count)
        {
            ulong h = Offset64;
            if (b == null) return h;
            for (int i = offset; i < offset + count; i++) h = (h ^ b[i]) * Prime64;
            return h;
        }
        /// <summary>Returns the byte count and advances <paramref name="i"/> past a high+low pair.
        /// Invalid scalars use U+FFFD.</summary>
        static int Utf8(string s, ref int i, out uint b0, out uint b1, out uint b2, out uint b3)
        {
            uint c = s[i];
            b1 = b2 = b3 = 0;
            if (c >= 0xD800 && c <= 0xDFFF)
            {
                // A high half followed by a low half becomes one four-byte scalar. Any lone half
                // becomes U+FFFD, three bytes.
                if (c <= 0xDBFF && i + 1 < s.Length && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
                {
                    // The low half is consumed here.
                    uint hi = c - 0xD800, lo = (uint)s[i + 1] - 0xDC00;
                    // Example: D83D DE00 gives hi 0x3D and lo 0x200, so 0x10000 + 0xF400 + 0x200 =
                    // 0x1F600.
                    c = 0x10000 + (hi << 10) + lo;
                    // Together with the caller's loop increment this steps past the low half.
                    i++;
                }
                else c = 0xFFFD;
            }
            if (c < 0x80) { b0 = c; return 1; }
            if (c < 0x800) { b0 = 0xC0 | (c >> 6); b1 = 0x80 | (c & 0x3F); return 2; }
            if (c < 0x10000) { b0 = 0xE0 | (c >> 12); b1 = 0x80 | ((c >> 6) & 0x3F); b2 = 0x80 | (c & 0x3F); return 3; }
            b0 = 0xF0 | (c >> 18); b1 = 0x80 | ((c >> 12) & 0x3F); b2 = 0x80 | ((c >> 6) & 0x3F); b3 = 0x80 | (c & 0x3F);
            return 4;
        }
    }

    /// <summary>An admission answer: accepted, or refused with a reason.</summary>
    public struct AdmitResult
    {
        public bool Ok;
        public string Reason;

        public static AdmitResult Yes => new AdmitResult { Ok = true };
        public static AdmitResult No(string reason) => new AdmitResult { Ok = false, Reason = reason };
    }

    public readonly struct NetId : IEquatable<NetId>
    {
        public readonly uint Value;
        public static readonly NetId None;
        public NetId(uint value) => Value = value;
        /// <summary>
        /// Value 0 is None, so default(NetId) equals None.
        /// </summary>
        public bool IsNone => Value == 0;
        public bool Equals(NetId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetId id && Equals(id);
        /// <summary>
        /// The hash is the value itself, reinterpreted as int.
        /// </summary>
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetId a, NetId b) => a.Value == b.Value;
        public static bool operator !=(NetId a, NetId b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "#none" : "#" + Value;
    }
}
