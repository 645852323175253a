/*
 * Turns a tree's outward state into a 16-bit flags word plus one byte and back, so it can travel
 * compactly; Unpack rebuilds the fields and Equals compares them. The extra byte holds stage in
 * bits 0-1, growth in bits 2-3, a positive fall direction in bit 4, the notch side in bits 5-6 (1
 * left, 2 right, 0 none) and Loose in bit 7. The flags word holds left depth in bits 0-3, Creaking
 * in 4, Slow in 5, FelledFlag in 6, right depth in bits 7-10 and FellAs in bits 13-14.
 */
using System;

namespace RP.Woodcutting
{
    /// <summary>
    /// What a tree looks like from outside: stage, growth, fall, notch and cut depths in 1/16ths,
    /// packed into a flags word and one extra byte.
    /// </summary>
    public struct TreeView : IEquatable<TreeView>
    {
        public TreeStage Stage;
        public Growth Growth;
        public sbyte FallDir;
        public sbyte NotchSide;
        public bool Loose;
        public bool Creaking;
        public bool Slow;
        public byte DepthLeft;
        public byte DepthRight;
        public Growth FellAs;

        /// <summary>
        /// Bit 6 of the flags word; Pack sets it for every stage other than Standing, not only
        /// Felled.
        /// </summary>
        public const ushort FelledFlag = 64;

        public bool IsDefault => Stage == TreeStage.Standing && DepthLeft == 0 && DepthRight == 0 && NotchSide == 0 && !Creaking && !Loose;

        public void Pack(out ushort flags, out byte extra)
        {
            extra = (byte)(((byte)Stage & 3)
                           | (((byte)Growth & 3) << 2)
                           | (FallDir > 0 ? 16 : 0)
                           | ((NotchSide < 0 ? 1 : NotchSide > 0 ? 2 : 0) << 5)
                           | (Loose ? 128 : 0));
            // Depths are masked to four bits, so only 0-15 survive; Q keeps record depths inside
            // that range.
            flags = (ushort)((DepthLeft & 15)
                             | (Creaking ? 16 : 0)
                             | (Slow ? 32 : 0)
                             | (Stage != TreeStage.Standing ? (int)FelledFlag : 0)
                             | ((DepthRight & 15) << 7)
                             | (((byte)FellAs & 3) << 13));
        }

        public static TreeView Unpack(ushort flags, byte extra)
        {
            var view = new TreeView
            {
                Stage = (TreeStage)(byte)Math.Min(2, extra & 3),
                Growth = Growths.Of((extra >> 2) & 3),
                Loose = (extra & 128) != 0,
                Creaking = (flags & 16) != 0,
                Slow = (flags & 32) != 0,
                FellAs = (Growth)(byte)Math.Min(2, (flags >> 13) & 3),
                DepthLeft = (byte)(flags & 15),
                DepthRight = (byte)((flags >> 7) & 15),
            };
            var side = (extra >> 5) & 3;
            view.NotchSide = side == 1 ? (sbyte)-1 : side == 2 ? (sbyte)1 : (sbyte)0;
            // FallDir carries only its sign in bit 4: a standing tree reads 0, any other reads +1
            // when the bit is set and -1 otherwise.
            view.FallDir = view.Stage == TreeStage.Standing ? (sbyte)0 : (extra & 16) != 0 ? (sbyte)1 : (sbyte)-1;
            return view;
        }

        /// <summary>
        /// Caps the grown height by the size the tree fell at; for example FellAs Sapling, grown 5
        /// and saplingTall 2 gives 2.
        /// </summary>
        public float TallAsFelled(float grown, float saplingTall, float youngTall)
        {
            if (FellAs == Growth.Sapling) return Math.Min(grown, saplingTall);
            if (FellAs == Growth.Young) return Math.Min(grown, youngTall);
            return grown;
        }

        /// <summary>
        /// Depths are sixteenths, so a DepthLeft of 4 reads back as 0.25.
        /// </summary>
        public float Depth(sbyte side) => (side < 0 ? DepthLeft : DepthRight) / 16f;

        public bool Equals(TreeView o) =>
            Stage == o.Stage && Growth == o.Growth && FallDir == o.FallDir && NotchSide == o.NotchSide
            && Loose == o.Loose && Creaking == o.Creaking && Slow == o.Slow
            && DepthLeft == o.DepthLeft && DepthRight == o.DepthRight && FellAs == o.FellAs;

        public override bool Equals(object obj) => obj is TreeView other && Equals(other);

        public override int GetHashCode()
        {
            // Equal views pack to the same bits, so the hash follows Equals.
            Pack(out var flags, out var extra);
            return flags | (extra << 16);
        }

        public override string ToString() =>
            string.Format("{0}{1}{2} fall {3} notch {4}",
                          Stage,
                          Stage == TreeStage.Felled ? "/" + Growth : "",
                          FellAs != Growth.Stump ? " fell as " + FellAs : "",
                          Side.Name(FallDir),
                          Side.Name(NotchSide))
            + string.Format("{0}{1}{2} cuts {3}/{4}",
                            Loose ? " loose" : "",
                            Creaking ? " creaking" : "",
                            Slow ? " slow" : "",
                            DepthLeft,
                            DepthRight);
    }
}
