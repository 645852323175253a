/*
 * Identifies a target either as an entity by NetId or as a fixture by WorldKey, with RefTag
 * recording which lookup applies. Each constructor falls back to the None tag when given a none
 * value. On the wire this is a 2-bit tag followed by a VarU id or a 64-bit key. Read mirrors Write
 * and throws on the one tag value it does not know.
 */
namespace Net.Wire
{
    /// <summary>A target on the wire; the tag chooses the lookup space.</summary>
    public readonly struct TargetRef : System.IEquatable<TargetRef>
    {
        public readonly RefTag Tag;
        public readonly NetId Id;
        public readonly WorldKey Key;

        public TargetRef(NetId id)
        {
            // A none id gets the None tag, so Write sends only the two tag bits.
            Tag = id.IsNone ? RefTag.None : RefTag.Entity;
            Id = id;
            Key = WorldKey.None;
        }

        public TargetRef(WorldKey key)
        {
            Tag = key.IsNone ? RefTag.None : RefTag.Fixture;
            Id = NetId.None;
            Key = key;
        }

        public void Write(BitWriter w)
        {
            // Two bits allow four tag values. None is followed by no payload.
            w.Bits((byte)Tag, 2);
            if (Tag == RefTag.Entity) w.VarU(Id.Value);
            else if (Tag == RefTag.Fixture) w.U64(Key.Value);
        }

        public static TargetRef Read(ref BitReader r)
        {
            switch ((RefTag)(byte)r.Bits(2))
            {
                case RefTag.None:    return default;
                case RefTag.Entity:  return new TargetRef(new NetId(r.VarU()));
                case RefTag.Fixture: return new TargetRef(new WorldKey(r.U64()));
                // The fourth 2-bit value has no meaning, so reading it aborts the whole message.
                default: throw new WireException("Unknown target tag");
            }
        }

        /// <summary>
        /// All three fields are compared, so an entity and a fixture reference are never equal even
        /// when their raw numbers match.
        /// </summary>
        public bool Equals(TargetRef other) => Tag == other.Tag && Id == other.Id && Key == other.Key;
        public override bool Equals(object obj) => obj is TargetRef o && Equals(o);
        public override int GetHashCode() => ((byte)Tag * 397) ^ Id.GetHashCode() ^ Key.GetHashCode();
        public static bool operator ==(TargetRef a, TargetRef b) => a.Equals(b);
        public static bool operator !=(TargetRef a, TargetRef b) => !a.Equals(b);
        public override string ToString() => Tag == RefTag.Entity ? Id.ToString() : Tag == RefTag.Fixture ? Key.ToString() : "none";
    }
}
