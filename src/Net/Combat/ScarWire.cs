/*
 * Encodes shield wound marks for the wire by rounding each field to a fixed step, so one mark
 * costs 14 bytes, plus two more for its age inside a list. Exact applies the same rounding
 * locally, so the sender can hold the very values a peer decodes. WriteAll and ReadAll frame a
 * list of marks with content and health, and they carry each mark's age instead of its time, so
 * the reader rebuilds At against its own clock. TearWord and BreakWord are small standalone
 * records built on the same pieces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Net.Wire;

namespace Net.Combat
{
    /// <summary>One place for wound-mark wire precision.</summary>
    public static class ScarWire
    {
        public const int Most = 64;

        public const byte Uncounted = 255;

        /// <summary>
        /// Positions go in eighths in a signed 16-bit value, about ±4096; Px turns 10.3 into
        /// round(82.4) = 82, which reads back as 10.25.
        /// </summary>
        private const float PixelStep = 8f;

        /// <summary>
        /// Direction components in 1/127 steps fit a signed byte, from -127 to 127.
        /// </summary>
        private const float WayStep = 127f;

        private const float WearStep = 16f;

        private static short Px(float v)
        {
            // Math.Round rounds halves to even, and the clamp pins values past the field's range
            // at its ends.
            return (short)Math.Max(-32767, Math.Min(32767, (int)Math.Round(v * PixelStep)));
        }

        private static sbyte Wy(float v)
        {
            return (sbyte)Math.Max(-127, Math.Min(127, (int)Math.Round(v * WayStep)));
        }

        private static byte St(float v)
        {
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v * 255f)));
        }

        private static ushort Wr(float v)
        {
            return (ushort)Math.Max(0, Math.Min(65535, (int)Math.Round(v * WearStep)));
        }

        private static Vector2 Unit(Vector2 way)
        {
            // Vectors shorter than 0.0001 become zero, lengths within 0.02 of 1 pass unchanged,
            // and any other length is scaled to 1.
            float len = (float)Math.Sqrt(way.x * way.x + way.y * way.y);
            if (len < 0.0001f)
            {
                return Vector2.zero;
            }
            if (!(Math.Abs(len - 1f) <= 0.02f))
            {
                return way / len;
            }
            return way;
        }

        /// <summary>Put a mark the way a peer will get it.</summary>
        public static Player.ShieldScar Exact(Player.ShieldScar s)
        {
            // Each field makes the same round trip that Write and Read give it, so the result
            // equals what a peer decodes; Kind, Tear, Seed and At are left as they are.
            s.Pixel = new Vector2(Px(s.Pixel.x) / PixelStep, Px(s.Pixel.y) / PixelStep);
            Vector2 way = Unit(s.Way);
            s.Way = new Vector2(Wy(way.x) / WayStep, Wy(way.y) / WayStep);
            s.Strength = St(s.Strength) / 255f;
            s.Wear = Wr(s.Wear) / WearStep;
            return s;
        }

        public static void Write(BitWriter w, in Player.ShieldScar s)
        {
            Vector2 way = Unit(s.Way);
            w.U16((ushort)Px(s.Pixel.x));
            w.U16((ushort)Px(s.Pixel.y));
            w.U8((byte)Wy(way.x));
            w.U8((byte)Wy(way.y));
            // Kind takes the low seven bits, and the tear flag takes the top bit.
            w.U8((byte)((byte)s.Kind | (s.Tear ? 128 : 0)));
            w.U8(St(s.Strength));
            w.U16(Wr(s.Wear));
            w.U32((uint)s.Seed);
        }

        public static Player.ShieldScar Read(ref BitReader r)
        {
            var s = new Player.ShieldScar
            {
                Pixel = new Vector2((short)r.U16() / PixelStep, (short)r.U16() / PixelStep),
                Way = new Vector2((sbyte)r.U8() / WayStep, (sbyte)r.U8() / WayStep),
            };
            var byt = r.U8();
            s.Kind = (Player.WoundKind)(byt & 127);
            s.Tear = (byt & 128) != 0;
            s.Strength = r.U8() / 255f;
            s.Wear = r.U16() / WearStep;
            s.Seed = (int)r.U32();
            if (!Enum.IsDefined(typeof(Player.WoundKind), s.Kind))
            {
                throw new WireException("Bad shield mark");
            }
            return s;
        }

        /// <summary>Write the marks, each with its age in tenths of a second.</summary>
        public static void WriteAll(BitWriter w, ushort content, float health, IReadOnlyList<Player.ShieldScar> scars, float now)
        {
            // At most 64 marks are written and any beyond are dropped; a null list writes a count
            // of 0.
            int most = Math.Min(Most, scars?.Count ?? 0);
            w.U16(content);
            w.F32(health);
            w.U8((byte)most);
            for (int i = 0; i < most; i++)
            {
                Write(w, scars[i]);
                // Age in tenths of a second, clamped to 0..65535: a mark at 9.0 with now at 12.0
                // sends 30, and one stamped after now sends 0.
                w.U16((ushort)Math.Max(0, Math.Min(65535, (int)Math.Round((now - scars[i].At) * 10))));
            }
        }

        public static void ReadAll(ref BitReader r, out ushort content, out float health, List<Player.ShieldScar> into, float now)
        {
            content = r.U16();
            health = r.F32();
            var most = r.U8();
            // The count and health are checked before into is cleared, so a rejected record leaves
            // the list untouched.
            if (most > Most || float.IsNaN(health) || float.IsInfinity(health))
            {
                throw new WireException("Bad shield marks");
            }
            into.Clear();
            for (int i = 0; i < most; i++)
            {
                var s = Read(ref r);
                // At is rebuilt from the reader's own now: an age of 30 with now at 100.0 gives At
                // 97.0.
                s.At = now - r.U16() / 10f;
                into.Add(s);
            }
        }
    }

    /// <summary>A shield tear as its own small record.</summary>
    public struct TearWord
    {
        public uint Bearer;

        public byte Index;

        public Player.ShieldScar Scar;

        public Vector2 Toward;

        public void Write(BitWriter w)
        {
            w.U32(Bearer);
            w.U8(Index);
            ScarWire.Write(w, Scar);
            CombatCodec.Small(w, Toward);
        }

        public static TearWord Read(ref BitReader r)
        {
            var t = new TearWord
            {
                Bearer = r.U32(),
                Index = r.U8(),
                Scar = ScarWire.Read(ref r),
                Toward = CombatCodec.Small(ref r),
            };
            // A zero bearer or a mark without the tear bit is refused; a Toward component outside
            // ±8, or NaN, is zeroed instead of refused.
            if (t.Bearer == 0 || !t.Scar.Tear)
            {
                throw new WireException("Bad torn shield");
            }
            if (!(Math.Abs(t.Toward.x) <= 8f) || !(Math.Abs(t.Toward.y) <= 8f))
            {
                t.Toward = Vector2.zero;
            }
            return t;
        }
    }

    /// <summary>A shield break also has a small record.</summary>
    public struct BreakWord
    {
        public uint Bearer;

        public Vector2 Direction;

        public void Write(BitWriter w)
        {
            w.U32(Bearer);
            CombatCodec.Small(w, Direction);
        }

        public static BreakWord Read(ref BitReader r)
        {
            var b = new BreakWord
            {
                Bearer = r.U32(),
                Direction = CombatCodec.Small(ref r),
            };
            if (b.Bearer == 0)
            {
                throw new WireException("Bad broken shield");
            }
            // As with tears, a direction component beyond ±8, or NaN, becomes zero rather than
            // failing the record.
            if (!(Math.Abs(b.Direction.x) <= 8f) || !(Math.Abs(b.Direction.y) <= 8f))
            {
                b.Direction = Vector2.zero;
            }
            return b;
        }
    }
}
