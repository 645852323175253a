using System;
using Net.Wire;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// Which loose this is: the shooter and his count of them. Small enough to send every time,
    /// and to remember.
    /// </summary>
    public readonly struct ShotKey : IEquatable<ShotKey>
    {
        /// <summary>
        /// Zero is reserved for "no one" here; see IsNone.
        /// </summary>
        public readonly uint Shooter;
        /// <summary>
        /// Zero is reserved for "no loose". Shots.Next skips it when the count wraps past 65535.
        /// </summary>
        public readonly ushort Loose;
        /// <summary>
        /// The arrow's place within its volley, 0 to 7 as sent.
        /// </summary>
        public readonly byte Index;

        public ShotKey(uint shooter, ushort loose, byte index)
        {
            Shooter = shooter;
            Loose = loose;
            Index = index;
        }

        /// <summary>
        /// Shooter zero is no one, loose zero is no loose: nothing keys from either.
        /// </summary>
        public bool IsNone => Shooter == 0 || Loose == 0;

        /// <summary>One number for the dictionary: 32 bits shooter, 16 loose, 8 index.</summary>
        public ulong Packed => ((ulong)Shooter << 24) | ((ulong)Loose << 8) | Index;

        /// <summary>
        /// Writes 7 bytes and does no check of its own; only Read refuses a key with no shooter or
        /// no loose.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.U32(Shooter);
            w.U16(Loose);
            w.U8(Index);
        }

        public static ShotKey Read(ref BitReader r)
        {
            var key = new ShotKey(r.U32(), r.U16(), r.U8());
            // A key read off the wire therefore never IsNone.
            if (key.IsNone) throw new WireException("Invalid shot key");
            return key;
        }

        /// <summary>
        /// Equality matches Packed, because the three fields fill disjoint bits. For example, 1/2/3
        /// packs to 0x1000203.
        /// </summary>
        public bool Equals(ShotKey other) => Shooter == other.Shooter && Loose == other.Loose && Index == other.Index;
        public override bool Equals(object obj) => obj is ShotKey key && Equals(key);
        public override int GetHashCode() => Packed.GetHashCode();
        public override string ToString() => $"{Shooter}/{Loose}/{Index}";
    }

    /// <summary>
    /// One arrow on its way, in the wire's own numbers: the ground, the height, the velocity
    /// and the rise. Bounded, so a garbled datagram is refused before it is believed.
    /// </summary>
    public struct ArrowFlight
    {
        /// <summary>
        /// MostSpeed bounds Rise here, and through its square, 160000, the velocity too.
        /// </summary>
        public const float MostSpeed = 400f;
        public const float MostHeight = 64f;
        public const float MostPlace = 1000000f;

        public Vector2 Ground;
        public float Height;
        public Vector2 Velocity;
        public float Rise;

        public void Write(BitWriter w)
        {
            CombatCodec.Place(w, Ground);
            w.F32(Height);
            w.F32(Velocity.x);
            w.F32(Velocity.y);
            w.F32(Rise);
        }

        public static ArrowFlight Read(ref BitReader r)
        {
            var f = new ArrowFlight { Ground = CombatCodec.Place(ref r), Height = r.F32(), Velocity = new Vector2(r.F32(), r.F32()), Rise = r.F32() };
            // Every flight read off the wire has passed Sane, so callers never see NaN, infinity
            // or out-of-range values.
            if (!Sane(in f)) throw new WireException("Invalid arrow flight");
            return f;
        }

        /// <summary>True when a flight could be a flight.</summary>
        public static bool Sane(in ArrowFlight f) =>
            Finite(f.Ground.x) && Finite(f.Ground.y) &&
            Math.Abs(f.Ground.x) < MostPlace && Math.Abs(f.Ground.y) < MostPlace &&
            Finite(f.Height) && f.Height >= 0f && f.Height <= MostHeight &&
            Finite(f.Velocity.x) && Finite(f.Velocity.y) && f.Velocity.sqrMagnitude <= 400f * 400f &&
            Finite(f.Rise) && Math.Abs(f.Rise) <= MostSpeed;

        /// <summary>
        /// NaN fails every comparison, so without this check a NaN could slip through any bound
        /// that is written as a negation.
        /// </summary>
        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    }

    /// <summary>
    /// The request word: this body's loose number, the tick it was loosed at, how far behind
    /// he saw the world, the aimed flight and how many arrows. One packet.
    /// </summary>
    public struct LooseWord
    {
        public const int MostArrows = 8;
        /// <summary>
        /// At 256ths of a tick, 255 ticks encode as 65280, which still fits in a U16.
        /// </summary>
        public const float MostLag = 255f;

        public uint Body;
        public ushort Loose;
        public double Tick;
        public float Lag;
        public ArrowFlight Flight;
        public byte Count;

        public void Write(BitWriter w)
        {
            w.U32(Body);
            w.U16(Loose);
            CombatCodec.Tick(w, Tick);
            // The lag in 256ths of a tick, capped at MostLag.
            w.U16((ushort)Math.Max(0d, Math.Min(65535d, Math.Round((double)((float.IsNaN(Lag) ? 0f : Math.Min(Lag, MostLag)) * 256f)))));
            Flight.Write(w);
            w.U8(Count);
        }

        public static LooseWord Read(ref BitReader r)
        {
            // A lag of 2.5 ticks is sent as 640 and read back as 2.5. A negative or NaN lag
            // arrives as 0.
            var w = new LooseWord { Body = r.U32(), Loose = r.U16(), Tick = CombatCodec.Tick(ref r), Lag = r.U16() / 256f };
            w.Flight = ArrowFlight.Read(ref r);
            w.Count = r.U8();
            // Count is held to 1..8; a zero body, loose or count refuses the whole word.
            if (w.Body == 0 || w.Loose == 0 || w.Count == 0 || w.Count > MostArrows) throw new WireException("Invalid loose");
            return w;
        }
    }

    /// <summary>
    /// The word to everyone who could see the loose: the same shot, and how far the
    /// weapon spreads and how hard it varies.
    /// </summary>
    public struct ShotWord
    {
        public const float MostSpread = 90f;

        public uint Shooter;
        public ushort Loose;
        public double Tick;
        public ArrowFlight Flight;
        public byte Count;
        public float Spread;
        public float Variance;

        public void Write(BitWriter w)
        {
            w.U32(Shooter);
            w.U16(Loose);
            CombatCodec.Tick(w, Tick);
            Flight.Write(w);
            w.U8(Count);
            w.F16(Spread);
            w.F16(Variance);
        }

        public static ShotWord Read(ref BitReader r)
        {
            var w = new ShotWord { Shooter = r.U32(), Loose = r.U16(), Tick = CombatCodec.Tick(ref r) };
            w.Flight = ArrowFlight.Read(ref r);
            w.Count = r.U8();
            w.Spread = r.F16();
            w.Variance = r.F16();
            // The negated comparisons also refuse NaN. Spread must be 0..90 degrees and variance
            // 0..1, the same bounds Tell clamps to before sending.
            if (w.Shooter == 0 || w.Loose == 0 || w.Count == 0 || w.Count > LooseWord.MostArrows || !(w.Spread >= 0f) || w.Spread > MostSpread || !(w.Variance >= 0f) || w.Variance > 1f)
                throw new WireException("Invalid shot");
            return w;
        }
    }

    /// <summary>
    /// The word for a landing the judge decided: which arrow, and the word that lets every client
    /// deal it the same way.
    /// </summary>
    public struct HitWord
    {
        public ShotKey Key;
        public ArrowWord Word;

        public void Write(BitWriter w)
        {
            Key.Write(w);
            Word.Write(w);
        }

        /// <summary>
        /// A hit naming no shooter or no loose throws here, before the arrow word is read.
        /// </summary>
        public static HitWord Read(ref BitReader r) => new HitWord { Key = ShotKey.Read(ref r), Word = ArrowWord.Read(ref r) };
    }
}
