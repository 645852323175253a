using System;
using Net.Wire;
using UnityEngine;

namespace Net.Combat
{
    /// <summary>
    /// A knock to a body: the shove, how long its guard stays broken, how long it is stunned, and whether the blow wrenched it.
    /// </summary>
    public struct KnockWord
    {
        /// <summary>The high rim: a longer shove is cut to this length (its square is 1600), and any time past five seconds to that.</summary>
        public const float MostPush = 40f, MostSeconds = 5f;
        public uint Body;
        public Vector2 Push;
        public float GuardBreak, Stun;
        public bool Wrench;
        public void Write(BitWriter w)
        {
            w.U32(Body);
            // Sane runs here and again on read, so neither end trusts the other: a NaN or infinite
            // push becomes zero, and a longer one is cut to MostPush, e.g. (60, 80), length 100,
            // becomes (24, 32).
            CombatCodec.Small(w, Sane(Push));
            w.F16(Seconds(GuardBreak));
            w.F16(Seconds(Stun));
            w.Bool(Wrench);
        }
        public static KnockWord Read(ref BitReader r)
        {
            KnockWord k = new KnockWord { Body = r.U32() };
            k.Push = Sane(CombatCodec.Small(ref r));
            k.GuardBreak = Seconds(r.F16());
            k.Stun = Seconds(r.F16());
            k.Wrench = r.Bool();
            // The whole word is read before the body is checked. A zero body is refused outright.
            if (k.Body == 0) throw new WireException("Bad knock body");
            return k;
        }

        private static Vector2 Sane(Vector2 v) => float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.x) || float.IsInfinity(v.y)
            ? Vector2.zero : v.sqrMagnitude > 40f * 40f ? v.normalized * MostPush : v;

        /// <summary>
        /// NaN becomes 0, and anything else is held to 0–5 seconds: -1 gives 0, 7.5 gives 5.
        /// </summary>
        private static float Seconds(float s) => float.IsNaN(s) ? 0f : Math.Max(0f, Math.Min(MostSeconds, s));
    }

    /// <summary>
    /// A guard broken: the body, the hand, the swing's sequence number and why.
    /// </summary>
    public struct VoidWord
    {
        public uint Body;
        public BlowHand Hand;
        public byte Seq;
        public VoidWhy Why;

        /// <summary>
        /// Seq travels in 4 bits, so it wraps at 16: 17 arrives as 1. Hand and Why get 2 bits each.
        /// </summary>
        public void Write(BitWriter w) { w.U32(Body); w.Bits((byte)Hand, 2); w.Bits(Seq & 15u, 4); w.Bits((byte)Why, 2); }
        public static VoidWord Read(ref BitReader r)
        {
            VoidWord v = new VoidWord { Body = r.U32() };
            uint h = r.Bits(2);
            v.Seq = (byte)r.Bits(4);
            uint why = r.Bits(2);
            // Two bits could carry 0–3, but only 0 and 1 are accepted for hand and why.
            if (v.Body == 0 || h > 1 || why > 1) throw new WireException("Bad void");
            v.Hand = (BlowHand)(byte)h;
            v.Why = (VoidWhy)(byte)why;
            return v;
        }
    }

    /// <summary>
    /// A shield bashed: the body that felt the shield shove it, and how long ago.
    /// </summary>
    public struct BashWord
    {
        public uint Body;
        /// <summary>Milliseconds since the bash. Capped at a second.</summary>
        public ushort AgeMs;

        public void Write(BitWriter w) { w.U32(Body); w.U16(AgeMs); }
        public static BashWord Read(ref BitReader r)
        {
            BashWord b = new BashWord { Body = r.U32(), AgeMs = r.U16() };
            if (b.Body == 0) throw new WireException("Bad bash body");
            return b;
        }
        /// <summary>
        /// Seconds to milliseconds, held to 0–1000 and truncated: 0.25 gives 250, 3 gives 1000, NaN
        /// and negatives give 0.
        /// </summary>
        public static ushort Ms(float seconds) => (ushort)(float.IsNaN(seconds) ? 0 : Math.Max(0f, Math.Min(1000f, seconds * 1000f)));
    }

    /// <summary>
    /// Breath, told at the tick it happened at.
    /// </summary>
    public struct BreathWord
    {
        public uint Body;
        public double Tick;
        public float Value;
        public bool Winded;

        public void Write(BitWriter w) { w.U32(Body); CombatCodec.Tick(w, Tick); w.F32(float.IsNaN(Value) ? 0f : Math.Max(0f, Value)); w.Bool(Winded); }
        public static BreathWord Read(ref BitReader r)
        {
            BreathWord b = new BreathWord { Body = r.U32(), Tick = CombatCodec.Tick(ref r), Value = r.F32(), Winded = r.Bool() };
            // The writer only scrubs NaN and negatives, but the reader refuses anything infinite
            // or above 10000.
            if (b.Body == 0 || float.IsNaN(b.Value) || float.IsInfinity(b.Value) || b.Value < 0f || b.Value > 10000f) throw new WireException("Bad breath");
            return b;
        }
    }
}
