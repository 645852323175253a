/*
 * Packs the woodcutting messages into the bit stream and reads them back in the same order. The
 * messages carry a tree's grid key plus swing numbers, fall direction, side, or wood gained.
 * Direction-like values are reduced to their sign and sent in two bits. Refusal bytes are turned
 * into the shared denial enum, into player text, and into a decision on whether to show that text.
 * TreeFixture carries a tree's packed view as fixture flags plus an extra byte and rebuilds the
 * view on Apply.
 */
using RP.Woodcutting;
using Net.Fixtures;
using Net.Wire;

namespace Net.Crafting
{
    public static class TreeWire
    {
        public const int MostGained = 16;

        /// <summary>
        /// Coordinates use signed variable-length ints.
        /// </summary>
        public static void WriteKey(BitWriter w, TreeKey key) { w.VarS(key.X); w.VarS(key.Y); }
        public static TreeKey ReadKey(ref BitReader r) { int x = r.VarS(), y = r.VarS(); return new TreeKey(x, y); }

        public static void WriteBlow(BitWriter w, TreeKey key, uint swing) { WriteKey(w, key); w.VarU(swing); }
        public static TreeKey ReadBlow(ref BitReader r, out uint swing) { var k = ReadKey(ref r); swing = r.VarU(); return k; }

        public static void WriteTreeEvent(BitWriter w, TreeKey key, sbyte side, int a)
        {
            WriteKey(w, key);
            // Only the sign survives: negative is sent as 1, positive as 2 and zero as 0, so -5
            // reads back as -1.
            w.Bits(side < 0 ? 1u : side > 0 ? 2u : 0, 2);
            // Negative amounts are sent as 0.
            w.VarU((uint)System.Math.Max(0, a));
        }
        public static TreeKey ReadTreeEvent(ref BitReader r, out sbyte side, out int a)
        {
            var k = ReadKey(ref r);
            uint s = r.Bits(2);
            // The unused code 3 reads back as 0.
            side = s == 1 ? (sbyte)-1 : s == 2 ? (sbyte)1 : (sbyte)0;
            // Widening to long lets a value above int.MaxValue be clamped to it.
            a = (int)System.Math.Min(int.MaxValue, (long)r.VarU());
            return k;
        }

        public static void WriteFall(BitWriter w, TreeKey key, sbyte dir, bool slow, Net.Wire.NetId shouter)
        {
            WriteKey(w, key);
            w.Bits(dir < 0 ? 1u : dir > 0 ? 2u : 0, 2);
            w.Bool(slow);
            w.VarU(shouter.Value);
        }
        public static TreeKey ReadFall(ref BitReader r, out sbyte dir, out bool slow, out Net.Wire.NetId shouter)
        {
            var k = ReadKey(ref r);
            uint d = r.Bits(2);
            dir = d == 1 ? (sbyte)-1 : d == 2 ? (sbyte)1 : (sbyte)0;
            slow = r.Bool();
            shouter = new Net.Wire.NetId(r.VarU());
            return k;
        }

        public static void WriteGained(BitWriter w, TreeKey key, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, int>> wood)
        {
            WriteKey(w, key);
            // A null list sends zero entries, and a longer list is cut to its first 16.
            int n = wood == null ? 0 : System.Math.Min(MostGained, wood.Count);
            w.VarU((uint)n);
            for (int i = 0; i < n; i++)
            {
                w.Str8(wood[i].Key ?? "", 255);
                w.VarU((uint)System.Math.Max(0, wood[i].Value));
            }
        }
        public static TreeKey ReadGained(ref BitReader r, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> wood)
        {
            // The output list is cleared first, so it holds only this message's entries; a throw
            // partway through leaves it partly filled.
            wood.Clear();
            var k = ReadKey(ref r);
            uint n = r.VarU();
            if (n > MostGained) throw new WireException($"Gained: {n} kinds of wood");
            for (int i = 0; i < n; i++)
            {
                string name = r.Str8(255);
                uint count = r.VarU();
                // A count above 10000 rejects the whole message.
                if (count > 10000) throw new WireException($"Gained: {count} of {name}");
                wood.Add(new System.Collections.Generic.KeyValuePair<string, int>(name, (int)count));
            }
            return k;
        }

        public static FellDeny ReadRefusal(ref BitReader r)
        {
            // A message with no refusal byte left counts as no refusal.
            if (r.BitsLeft < 8) return FellDeny.None;
            byte b = r.U8();
            // Bytes above 6 are treated as no refusal instead of being cast.
            return b > 6 ? FellDeny.None : (FellDeny)b;
        }

        public static Deny ToDeny(FellDeny why) => why switch
        {
            FellDeny.None => Deny.None,
            FellDeny.TooFar => Deny.TooFar,
            FellDeny.TooSoon => Deny.TooSoon,
            FellDeny.NoTree => Deny.Gone,
            _ => Deny.NotAllowed,
        };

        /// <summary>
        /// Refusals with no text give null.
        /// </summary>
        public static string Words(FellDeny why) => why switch
        {
            FellDeny.Protected => "This tree is not to be felled.",
            FellDeny.NoTool => "You need an axe for that.",
            FellDeny.TooFar => "Too far away.",
            FellDeny.NotStanding => "It is already down.",
            _ => null,
        };

        public static bool WorthSaying(FellDeny why, bool inCombat, bool axeInHand)
        {
            // A protected tree is mentioned only out of combat and with an axe in hand, and a
            // missing tool only out of combat. Any other refusal is mentioned whenever it has
            // text.
            switch (why)
            {
                case FellDeny.Protected: return !inCombat && axeInHand;
                case FellDeny.NoTool: return !inCombat;
                default: return Words(why) != null;
            }
        }
    }

    public sealed class TreeFixture : INetFixture, INetFixtureExtra
    {
        public readonly TreeKey Tree;
        public TreeView View;

        public System.Action<TreeFixture> Applied;

        /// <summary>
        /// Cached once from the tree's key at construction.
        /// </summary>
        private readonly WorldKey _key;

        public TreeFixture(TreeKey tree, TreeView view = default) { Tree = tree; View = view; _key = tree.WorldKey; }

        public WorldKey Key => _key;
        public FixtureKind Kind => FixtureKind.Tree;

        public ushort Capture()
        {
            // Pack yields both values; Capture and CaptureExtra each call it and keep one of them.
            View.Pack(out var flags, out _);
            return flags;
        }

        public byte CaptureExtra()
        {
            View.Pack(out _, out byte extra);
            return extra;
        }

        public void Apply(ushort flags, byte extra)
        {
            // Replaces the view with the unpacked one, then notifies the Applied listener if one
            // is set.
            View = TreeView.Unpack(flags, extra);
            Applied?.Invoke(this);
        }
    }
}
