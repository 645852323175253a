using System;
using Net.Wire;
using Player;

namespace Net.Combat
{
    /// <summary>
    /// What a hit actually did to a body: what it cost, and where the cut landed.
    /// </summary>
    public struct ResultWord
    {
        public const int MostCuts = 4, MostPieces = 8, PartBytes = 32;
        public uint Body;
        public float After;
        public WoundKind? Wound;
        public float Felt;
        public bool Stopped, Soaked, Wounded, OnArmour, Killed;
        public VitalHit Vital;
        /// <summary>What the blow did past the wound; none of them is sent when all are zero.</summary>
        public float Stagger, Rung, Reel;
        public Cut[] Cuts;
        /// <summary>The armour pieces the blow touched: what it was, which one, its condition, and whether it was ruined.</summary>
        public Piece[] Pieces;

        /// <summary>The blow's flags, one byte.</summary>
        private const byte StoppedBit = 1, SoakedBit = 2, WoundedBit = 4, OnArmourBit = 8, KilledBit = 16;

        public struct Cut { public string Part; public bool Crushed; }
        public struct Piece { public ushort Content; public byte Nth, Condition; public bool Ruined; }

        public void Write(BitWriter w)
        {
            w.U32(Body);
            w.F32(Finite(After));
            // 255 stands for no wound, so a WoundKind of 255 cannot be sent.
            w.U8(Wound.HasValue ? (byte)Wound.Value : (byte)255);
            w.F16(Positive(Felt));
            byte flags = 0;
            if (Stopped) flags |= StoppedBit;
            if (Soaked) flags |= SoakedBit;
            if (Wounded) flags |= WoundedBit;
            if (OnArmour) flags |= OnArmourBit;
            if (Killed) flags |= KilledBit;
            w.U8(flags);
            w.U8((byte)Vital);
            // One bit when all three are zero. The reader then leaves them at 0.
            bool reeled = Positive(Stagger) > 0f || Positive(Rung) > 0f || Positive(Reel) > 0f;
            w.Bool(reeled);
            if (reeled) { w.F16(Positive(Stagger)); w.F16(Positive(Rung)); w.F16(Positive(Reel)); }
            // At most MostCuts cuts and MostPieces pieces are written, and the rest are dropped.
            // The reader throws on more.
            int cut = Cuts != null ? Math.Min(Cuts.Length, MostCuts) : 0;
            w.U8((byte)cut);
            // A null part is sent as the empty string, within PartBytes.
            for (int i = 0; i < cut; i++) { w.Str8(Cuts[i].Part ?? "", PartBytes); w.Bool(Cuts[i].Crushed); }
            int count = Pieces != null ? Math.Min(Pieces.Length, MostPieces) : 0;
            w.U8((byte)count);
            for (int i = 0; i < count; i++) { w.U16(Pieces[i].Content); w.U8(Pieces[i].Nth); w.U8(Pieces[i].Condition); w.Bool(Pieces[i].Ruined); }
        }

        /// <summary>Read back whole. NaN is never written, so nothing needs scrubbing here.</summary>
        public static ResultWord Read(ref BitReader r)
        {
            ResultWord w = new ResultWord { Body = r.U32(), After = r.F32() };
            byte mark = r.U8();
            w.Wound = mark == 255 ? (WoundKind?)null : (WoundKind)mark;
            w.Felt = r.F16();
            byte flags = r.U8();
            w.Stopped = (flags & StoppedBit) != 0;
            w.Soaked = (flags & SoakedBit) != 0;
            w.Wounded = (flags & WoundedBit) != 0;
            w.OnArmour = (flags & OnArmourBit) != 0;
            w.Killed = (flags & KilledBit) != 0;
            w.Vital = (VitalHit)r.U8();
            if (r.Bool()) { w.Stagger = r.F16(); w.Rung = r.F16(); w.Reel = r.F16(); }
            int cut = r.U8();
            if (cut > MostCuts) throw new WireException("A blow's result with too many parts off");
            // With a count of zero the array stays null, so callers must treat null as empty.
            if (cut > 0)
            {
                w.Cuts = new Cut[cut];
                for (int i = 0; i < cut; i++) w.Cuts[i] = new Cut { Part = r.Str8(PartBytes), Crushed = r.Bool() };
            }
            int count = r.U8();
            if (count > MostPieces) throw new WireException("A blow's result with too many pieces of armour");
            if (count > 0)
            {
                w.Pieces = new Piece[count];
                for (int i = 0; i < count; i++) w.Pieces[i] = new Piece { Content = r.U16(), Nth = r.U8(), Condition = r.U8(), Ruined = r.Bool() };
            }
            return w;
        }

        /// <summary>One piece's condition, a byte: the fraction clamped to 0–1, scaled to 255 and rounded.</summary>
        public static byte ConditionByte(float condition) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, Single.IsNaN(condition) ? 0f : condition)) * 255);

        /// <summary>A condition read back off its byte, as a fraction the way Condition is.</summary>
        public static float ConditionOf(byte condition) => condition / 255f;

        /// <summary>
        /// NaN and infinity become 0.
        /// </summary>
        private static float Finite(float v) => Single.IsNaN(v) || Single.IsInfinity(v) ? 0f : v;
        /// <summary>
        /// Negatives, NaN and infinity all become 0.
        /// </summary>
        private static float Positive(float v) => v > 0f && !Single.IsInfinity(v) ? v : 0f;
    }

    /// <summary>
    /// Watches one body's death and revival reports, letting a state stand only after it has been
    /// reported steadily for a grace.
    /// </summary>
    public struct LifeWatch
    {
        public const float Grace = 0.3f;
        public bool Watching;
        public float Seen, DeadSince, AliveSince;
        public bool AliveSeen, HasDeathSeq;
        public ushort DeathSeq;
        /// <summary>One tick's report. True once the body has been reported dead for the grace (or, never seen alive, on any later tick).</summary>
        public bool Fall(bool serverDead, bool serverAlive, float now, float grace)
        {
            // The first call starts the watch at now.
            if (!Watching) { Watching = true; Seen = now; DeadSince = AliveSince = -1f; }
            if (serverAlive) { AliveSeen = true; DeadSince = -1f; return false; }
            // A report of neither dead nor alive restarts the death clock.
            if (!serverDead) { DeadSince = -1f; return false; }
            if (DeadSince < 0f) DeadSince = now;
            // Once seen alive, dead at 1.0 with a grace of 0.3 falls from 1.3 on. Never seen
            // alive, it falls on any tick after the first.
            return AliveSeen ? now - DeadSince >= grace : now > Seen;
        }

        /// <summary>A death read in a snapshot: starts watching afresh and remembers the death's sequence.</summary>
        public void Died(ushort seq, bool hasSeq, float now)
        {
            Watching = true;
            Seen = now;
            DeadSince = AliveSince = -1f;
            DeathSeq = seq;
            HasDeathSeq = hasSeq;
        }

        /// <summary>True once the body has been reported alive for the grace. A report carrying the remembered death's sequence is the same death arrived twice and counts for nothing.</summary>
        public bool Rise(bool serverAlive, ushort seq, float now, float grace)
        {
            // Any non-alive report, or one repeating the remembered death, restarts the revival
            // clock.
            if (!serverAlive || (HasDeathSeq && seq == DeathSeq)) { AliveSince = -1f; return false; }
            if (AliveSince < 0f) AliveSince = now;
            return now - AliveSince >= grace;
        }
    }
}
