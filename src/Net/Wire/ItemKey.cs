using System;

namespace Net.Wire
{
    /// <summary>
    /// What a stack in the model means: a content row, and which object.
    ///
    /// A plain item has no instance: it is a count, not one object. A bag,
    /// the store and the container speak keys, not raw (content, instance) pairs.
    /// </summary>
    public readonly struct ItemKey : IEquatable<ItemKey>
    {
        public readonly ContentId Content;
        public readonly InstanceId Instance;

        /// <summary>
        /// Leaving out the instance gives a plain key.
        /// </summary>
        public ItemKey(ContentId content, InstanceId instance = default)
        {
            Content = content;
            Instance = instance;
        }

        /// <summary>
        /// The one key a plain stack has: no instance, so every copy of the content
        /// stacks and counts as one.
        /// </summary>
        public static ItemKey Plain(ushort content) => new ItemKey(new ContentId(content), default(InstanceId));

        /// <summary>A key at a specific instance value.</summary>
        public static ItemKey Instanced(ushort content, uint instance)
            => new ItemKey(new ContentId(content), new InstanceId(instance));

        /// <summary>A key with an instance.</summary>
        public bool IsInstance => !Instance.IsNone;

        /// <summary>
        /// An instance without the high bit: one copy only. Instances with the
        /// high bit set stack like plain keys.
        /// </summary>
        public bool IsUnique => !Instance.IsNone && (Instance.Value & 0x80000000u) == 0;
        public bool IsNone => Content.IsNone;

        public void Write(BitWriter w)
        {
            w.U16(Content.Value);
            w.VarU(Instance.Value);
        }

        public static ItemKey Read(ref BitReader r)
        {
            var k = new ItemKey(new ContentId(r.U16()), new InstanceId(r.VarU()));
            // A key read off the wire always names content; a key without content ends the read.
            return k.IsNone ? throw new WireException("Item key without content") : k;
        }

        public bool Equals(ItemKey other) => Content == other.Content && Instance == other.Instance;
        public override bool Equals(object obj) => obj is ItemKey o && Equals(o);
        /// <summary>
        /// Multiplication binds before xor. For example, content 2 and instance 5 give 794 ^ 5 =
        /// 799.
        /// </summary>
        public override int GetHashCode() => Content.Value * 397 ^ (int)Instance.Value;
        public static bool operator ==(ItemKey a, ItemKey b) => a.Equals(b);
        public static bool operator !=(ItemKey a, ItemKey b) => !a.Equals(b);
        public override string ToString() => IsInstance ? Content + "#" + Instance.Value : Content.ToString();
    }
}
