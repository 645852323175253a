using System;
using System.Runtime.CompilerServices;

namespace Net.Wire
{
    /// <summary>A stable 64-bit key: a hashed stable name, or a world item's place.</summary>
    public readonly struct WorldKey : IEquatable<WorldKey>
    {
        /// <summary>
        /// Value 0 is reserved for None; Of never produces it from an empty or null name.
        /// </summary>
        public readonly ulong Value;

        public static readonly WorldKey None = default;

        /// <summary>Space reserved for world items.</summary>
        private const ulong PlaceTag = 1UL << 63;

        /// <summary>Quarter-unit cell bits per axis.</summary>
        private const int CellBits = 28;

        /// <summary>
        /// 28 one bits; a cell is stored as its low 28 bits in two's complement.
        /// </summary>
        private const ulong CellMask = (1UL << CellBits) - 1;
        /// <summary>
        /// 2^27 - 1 = 134217727 quarter-units, about 33.5 million world units either side of zero.
        /// </summary>
        private const int CellMost = (1 << (CellBits - 1)) - 1;

        /// <summary>Quarter-unit cells per world unit.</summary>
        public const int PlacePerUnit = 4;

        public WorldKey(ulong value) => Value = value;

        public bool IsNone => Value == 0;

        /// <summary>
        /// Null and empty names both map to None rather than to the hash of an empty string.
        /// </summary>
        public static WorldKey Of(string stableKey) =>
            string.IsNullOrEmpty(stableKey) ? None : new WorldKey(Fnv.Hash64(stableKey));

        /// <summary>Key for a world item from its prefab identity and coordinates.</summary>
        public static WorldKey Place(byte kind, float x, float y)
            => PlaceCell(kind, Snap(x), Snap(y));

        /// <summary>The item of the same prefab that is <paramref name="dx"/>, <paramref name="dy"/> away.</summary>
        public static WorldKey Neighbour(WorldKey placeKey, int dx, int dy)
        {
            // The tag bit is not checked, so any key splits into numbers here.
            Unplace(placeKey, out var kind, out var qx, out var qy);
            // The sum is not saturated; PlaceCell keeps only its low 28 bits, so stepping past the
            // edge lands on the opposite edge.
            return PlaceCell(kind, qx + dx, qy + dy);
        }

        /// <summary>Split a world item key into its prefab identity and cell.</summary>
        public static void Unplace(WorldKey placeKey, out byte kind, out int qx, out int qy)
        {
            ulong raw = placeKey.Value;
            // Kind is six bits (56..61); bit 62 is left zero by PlaceCell.
            kind = (byte)((raw >> 56) & 0x3F);
            // Signed restores the sign: shifting left 36 then arithmetically right 36 turns
            // 0xFFFFFFF back into -1.
            qx = Signed((raw >> CellBits) & CellMask);
            qy = Signed(raw & CellMask);
        }

        /// <summary>
        /// The cell index for a world coordinate. Round to nearest quarter-unit
        /// cell, and saturate at the mark's 28-bit limit.
        /// </summary>
        public static int Snap(float v)
        {
            // Rounds half up in quarter units: Snap(0.125) = floor(1.0) = 1, Snap(-0.125) =
            // floor(0) = 0, Snap(1.1) = floor(4.9) = 4.
            double q = Math.Floor((double)v * PlacePerUnit + 0.5);
            // Saturating keeps far coordinates on the edge cell instead of wrapping into the other
            // sign.
            if (q > CellMost) return CellMost;
            if (q < -CellMost) return -CellMost;
            return (int)q;
        }

        /// <summary>
        /// Layout: bit 63 tag, bits 56..61 kind, bits 28..55 x, bits 0..27 y. The tag is always
        /// set, so a place key is never None.
        /// </summary>
        private static WorldKey PlaceCell(byte kind, int qx, int qy)
            => new(PlaceTag
                | ((ulong)(kind & 0x3F) << 56)
                | (((uint)qx & CellMask) << CellBits)
                |  ((uint)qy & CellMask));

        /// <summary>Sign-extend the low <see cref="CellBits"/> bits of a coordinate.</summary>
        private static int Signed(ulong cell)
            => (int)((long)(cell << (64 - CellBits)) >> (64 - CellBits));

        public bool Equals(WorldKey other) => Value == other.Value;
        public override bool Equals(object obj) => obj is WorldKey o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(WorldKey a, WorldKey b) => a.Value == b.Value;
        public static bool operator !=(WorldKey a, WorldKey b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "key:none" : $"key:{Value:x16}";
    }

    /// <summary>A 16-bit content id; <see cref="NoneValue"/> is none.</summary>
    public readonly struct ContentId : IEquatable<ContentId>
    {
        /// <summary>
        /// default(ContentId) is content 0, not None; use None explicitly for "no content".
        /// </summary>
        public readonly ushort Value;
        public static readonly ContentId None = new ContentId(NoneValue);
        public const ushort NoneValue = 0xFFFF;

        public ContentId(ushort value) => Value = value;

        public bool IsNone => Value == NoneValue;

        public bool Equals(ContentId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ContentId o && Equals(o);
        public override int GetHashCode() => Value;
        public static bool operator ==(ContentId a, ContentId b) => a.Value == b.Value;
        public static bool operator !=(ContentId a, ContentId b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "content:none" : $"content:{Value}";
    }

    /// <summary>
    /// An <b>instance</b> id: unique among the instances of the <b>current
    /// run</b>. Zero is none.
    /// </summary>
    public readonly struct InstanceId : IEquatable<InstanceId>
    {
        /// <summary>
        /// Ids compare by value only; they carry nothing that would tell two runs apart.
        /// </summary>
        public readonly uint Value;

        public static readonly InstanceId None = default;

        public InstanceId(uint value) => Value = value;

        public bool IsNone => Value == 0;

        public bool Equals(InstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is InstanceId o && Equals(o);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(InstanceId a, InstanceId b) => a.Value == b.Value;
        public static bool operator !=(InstanceId a, InstanceId b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "inst:none" : $"inst:{Value}";
    }
}
