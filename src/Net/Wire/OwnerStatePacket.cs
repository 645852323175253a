/*
 * Carries an owning client's state for up to four bodies, plus up to four small opaque payloads,
 * acks, clock ticks and per-body timing of presses and guard changes. OwnerBody stores each timing
 * as an age in sixteenths of a tick before the packet's now tick, one byte per press kind, with a
 * bitmask of which are set. OwnerStatePacket is reused: Clear empties it, and Add and Ride fill
 * it. OwnerStateCodec writes only nonzero owner fields and reads them back, rejecting server
 * fields, unknown bits and duplicates. Its Bytes predicts the size and must follow Write's layout
 * field for field.
 */
using System;
using UnityEngine;

namespace Net.Wire
{
    public struct OwnerBody
    {
        public NetId Id;
        public EntityState State;
        public byte GuardBits;
        public byte GuardDirection;
        public ushort Timed;
        /// <summary>
        /// PressAges holds one age byte per press kind 0 to 7, with kind k in bits 8k to 8k+7.
        /// Timed bit k marks that byte set and bit 8 (GuardTimed) marks GuardAge, so AllTimed
        /// covers nine bits.
        /// </summary>
        public ulong PressAges;
        public byte GuardAge;
        public const int GuardTimed = 8;
        public const ushort AllTimed = 511;

        public GuardSample Guard {
            get { return GuardSample.FromWire(GuardBits, GuardDirection, State.Stance); }
        }

        public double PressTick(int kind, double nowTick) {
            // An untimed kind, or a now tick that is not positive, gives NaN. E.g. age byte 40
            // with now 200 gives 200 - 2.5 = 197.5.
            if ((Timed & (1 << kind)) == 0 || !(nowTick > 0)) return double.NaN;
            return nowTick - ((PressAges >> (8 * kind)) & 0xFF) / 16.0;
        }

        public double GuardChangedTick(double nowTick) {
            if ((Timed & (1 << GuardTimed)) == 0 || !(nowTick > 0)) return double.NaN;
            return nowTick - GuardAge / 16.0;
        }

        public bool TimePress(int kind, double tick, double nowTick) {
            if (!OwnerStateCodec.Age(tick, nowTick, out var age)) return false;
            int shift = 8 * kind;
            // The kind's byte is cleared before the new age is OR-ed in, so an earlier age is
            // replaced.
            PressAges = (PressAges & ~((ulong)0xFF << shift)) | ((ulong)age << shift);
            Timed |= (ushort)(1 << kind);
            return true;
        }

        public bool TimeGuard(double tick, double nowTick) {
            if (!OwnerStateCodec.Age(tick, nowTick, out var age)) return false;
            GuardAge = age;
            Timed |= 1 << GuardTimed;
            return true;
        }
    }

    public sealed class OwnerStatePacket
    {
        public ushort Seq;
        public ushort SnapAck;
        public uint AckBits;
        public ushort ClientTimeMs;
        public double RenderTick;
        public double NowTick;
        public const int MaxBodies = 4;
        public readonly OwnerBody[] Bodies = new OwnerBody[MaxBodies];
        public const int MaxRiders = 4;
        public const int MaxRiderBytes = 96;
        public readonly byte[][] Riders =
            { new byte[MaxRiderBytes], new byte[MaxRiderBytes], new byte[MaxRiderBytes], new byte[MaxRiderBytes] };
        public readonly int[] RiderLengths = new int[MaxRiders];
        public int RiderCount;

        public ushort CorrectionAck;
        public int Count;
        /// <summary>
        /// Only the counts are reset; old entries are overwritten later by Add and Ride.
        /// </summary>
        public void Clear() { Count = 0; RiderCount = 0; }

        /// <summary>Adds one owned body with its state and guard, nothing timed yet; the entry is returned to time its presses.</summary>
        public ref OwnerBody Add(NetId id, in EntityState state, in GuardSample guard) {
            if (Count >= MaxBodies) throw new InvalidOperationException("At most " + MaxBodies + " bodies in one owner state");
            // Replacing the whole entry also clears Timed and any ages left from an earlier use.
            ref OwnerBody b = ref Bodies[Count++];
            b = new OwnerBody { Id = id, State = state, GuardBits = (byte)guard.Bits, GuardDirection = guard.Direction };
            return ref b;
        }

        /// Queues bytes to ride along with the next packet. False if there is no room for them.
        public bool Ride(byte[] bytes, int length) {
            if (RiderCount >= MaxRiders || bytes == null || length <= 0 || length > MaxRiderBytes
                || length > bytes.Length) return false;
            // The bytes are copied into the packet's own buffers, so the caller's array can be
            // reused at once.
            System.Buffer.BlockCopy(bytes, 0, Riders[RiderCount], 0, length);
            RiderLengths[RiderCount++] = length;
            return true;
        }
    }

    public static class OwnerStateCodec
    {
        public const StateField OwnerFields = StateField.Pos | StateField.Vel | StateField.Move
            | StateField.Aim | StateField.Flags | StateField.Stance | StateField.Presses | StateField.Ref1
            | StateField.Ref2 | StateField.Aux | StateField.Look;

        public const int RenderTickScale = 256;

        public const int AgeScale = 16;

        public static bool Age(double tick, double nowTick, out byte age) {
            age = 0;
            double back = nowTick - tick;
            // The tick may be at most a sixteenth of a tick after now, which rounds to age 0. NaN,
            // a now tick that is not positive, or an age that rounds above 255 sixteenths is
            // refused. E.g. 2.5 ticks back becomes 40.
            if (!(nowTick > 0) || double.IsNaN(tick) || !(back > -0.0625)) return false;
            double ticks = Math.Floor(Math.Max(0, back) * AgeScale + 0.5);
            if (ticks > 255) return false;
            age = (byte)ticks;
            return true;
        }

        public static void Write(BitWriter w, OwnerStatePacket p)
        {
            if (p.Count < 0 || p.Count > OwnerStatePacket.MaxBodies)
                throw new ArgumentOutOfRangeException("p", "0 to " + OwnerStatePacket.MaxBodies + " bodies");
            // Layout: type byte, sequence, snapshot ack, ack bits, client time, render and now
            // ticks in 1/256 tick, correction ack, body count, bodies, then riders.
            w.U8(Msg.OwnerState);
            w.U16(p.Seq);
            w.U16(p.SnapAck);
            w.U32(p.AckBits);
            w.U16(p.ClientTimeMs);
            w.U32(EncodeTick(p.RenderTick));
            w.U32(EncodeTick(p.NowTick));
            w.U16(p.CorrectionAck);
            w.U8((byte)p.Count);
            for (int i = 0; i < p.Count; i++)
            {
                ref OwnerBody b = ref p.Bodies[i];
                if (b.Id.IsNone) throw new ArgumentException("An owner state body needs its NetId", "p");
                EntityState s = b.State;
                // Normalizing and diffing against a default state sends only owner fields that are
                // not zero, and the 16-bit mask tells Read which ones follow.
                StateCodec.Normalize(ref s);
                var fields = StateCodec.ExactDiff(in s, default(EntityState)) & OwnerFields;
                w.VarU(b.Id.Value);
                w.U16((ushort)fields);
                StateCodec.WriteFields(w, in s, default(EntityState), fields, true);
                // Guard bits are cut to six bits; Read rejects anything above 63.
                w.U8((byte)(b.GuardBits & 63));
                w.U8(b.GuardDirection);
                WriteTimes(w, in b);
            }

            if (p.RiderCount < 0 || p.RiderCount > OwnerStatePacket.MaxRiders)
                throw new ArgumentOutOfRangeException("p", "0 to " + OwnerStatePacket.MaxRiders + " riders");
            w.U8((byte)p.RiderCount);
            for (int i = 0; i < p.RiderCount; i++)
            {
                w.U8((byte)p.RiderLengths[i]);
                w.Bytes(p.Riders[i], 0, p.RiderLengths[i]);
            }
        }

        static void WriteTimes(BitWriter w, in OwnerBody b) {
            // Mask bits 0 to 7 are each followed by one age byte in bit order, and bit 8 then adds
            // the guard age byte.
            uint mask = (uint)(b.Timed & OwnerBody.AllTimed);
            w.VarU(mask);
            for (int bit = 0; bit < 8; bit++) {
                if (((int)mask & (1 << bit)) != 0) w.U8((byte)(b.PressAges >> (8 * bit)));
            }
            if ((mask & (1 << OwnerBody.GuardTimed)) != 0) w.U8(b.GuardAge);
        }

        /// <summary>
        /// Ages not named in the mask are zeroed, so nothing from an earlier read survives.
        /// </summary>
        static void ReadTimes(ref BitReader r, ref OwnerBody b) {
            uint mask = r.VarU();
            if (mask > OwnerBody.AllTimed) throw new WireException("Unknown timed bits " + mask);
            b.Timed = (ushort)mask;
            b.PressAges = 0;
            b.GuardAge = 0;
            for (int bit = 0; bit < 8; bit++) {
                if (((int)mask & (1 << bit)) != 0) b.PressAges |= (ulong)r.U8() << (8 * bit);
            }
            if ((mask & (1 << OwnerBody.GuardTimed)) != 0) b.GuardAge = r.U8();
        }

        static int TimesBits(in OwnerBody b) {
            uint mask = (uint)(b.Timed & OwnerBody.AllTimed);
            int bits = StateCodec.VarUBits(mask);
            for (int bit = 0; bit <= 8; bit++)
                if (((int)mask & (1 << bit)) != 0) bits += 8;
            return bits;
        }

        /// <summary>
        /// Read begins at Seq, so the reader must already be past the message-type byte that Write
        /// puts first. It refills the given packet in place. It throws WireException on more than
        /// four bodies, id 0, a repeated id, server-only fields, guard bits over 63, unknown timed
        /// bits, or a rider of 0 or over 96 bytes.
        /// </summary>
        public static void Read(ref BitReader r, OwnerStatePacket into)
        {
            into.Seq = r.U16();
            into.SnapAck = r.U16();
            into.AckBits = r.U32();
            into.ClientTimeMs = r.U16();
            into.RenderTick = r.U32() / (double)RenderTickScale;
            into.NowTick = r.U32() / (double)RenderTickScale;
            into.CorrectionAck = r.U16();
            int n = r.U8();
            if (n > OwnerStatePacket.MaxBodies)
                throw new WireException("Owner state with " + n + " bodies");

            into.Count = 0;
            for (int i = 0; i < n; i++)
            {
                uint id = r.VarU();
                if (id == 0)
                    throw new WireException("Owner state body without an id");
                for (int k = 0; k < i; k++)
                    if (into.Bodies[k].Id.Value == id) throw new WireException("Owner state names a body twice");

                var fields = (StateField)r.U16();
                if ((fields & ~OwnerFields) != 0)
                    throw new WireException("Owner state carries server fields " + (ushort)(fields & ~OwnerFields));
                var state = default(EntityState);
                StateCodec.ReadFields(ref r, ref state,
                    fields, true);
                int gb = r.U8();
                if (gb > 63) throw new WireException("Unknown guard bits " + gb);
                ref OwnerBody b = ref into.Bodies[into.Count++];
                b.Id = new NetId(id);
                b.State = state;
                b.GuardBits = (byte)gb;
                b.GuardDirection = r.U8();
                ReadTimes(ref r, ref b);
            }

            int riders = r.U8();
            if (riders > OwnerStatePacket.MaxRiders)
                throw new WireException("Owner state with " + riders + " riders");
            into.RiderCount = 0;
            for (int i = 0; i < riders; i++)
            {
                int len = r.U8();
                if (len == 0 || len > OwnerStatePacket.MaxRiderBytes)
                    throw new WireException("Owner state rider of " + len + " bytes");
                r.Bytes(into.Riders[i], 0, len);
                into.RiderLengths[i] = len;
                into.RiderCount++;
            }
        }

        public static int Bytes(OwnerStatePacket p)
        {
            // Header bits in Write's order, ending with the body count byte and the rider count
            // byte.
            int bits = 8 + 16 + 16 + 32 + 16 + 32 + 32 + 16 + 8 + 8;
            for (int i = 0; i < p.RiderCount; i++) bits += 8 + 8 * p.RiderLengths[i];
            for (int i = 0; i < p.Count; i++)
            {
                EntityState s = p.Bodies[i].State;
                StateCodec.Normalize(ref s);
                StateField fields = StateCodec.ExactDiff(in s, default(EntityState)) & OwnerFields;
                // Each body costs its varint id, the 16-bit mask, its fields, two guard bytes and
                // its timing bits.
                bits += StateCodec.VarUBits(p.Bodies[i].Id.Value) + 16
                    + StateCodec.FieldBits(in s, default(EntityState), fields, true) + 2 * 8 + TimesBits(in p.Bodies[i]);
            }
            // Bits are rounded up to whole bytes, e.g. 83 bits gives 11.
            return (bits + 7) >> 3;
        }

        public static uint EncodeTick(double tick) {
            if (!(tick > 0)) return 0;
            // Ticks are stored in 1/256 tick and rounded, so 100.5 becomes 25728. A tick that is
            // not positive, or NaN, gives 0, and values past the uint range saturate.
            double scaled = Math.Floor(tick * RenderTickScale + 0.5);
            return scaled >= uint.MaxValue ? uint.MaxValue : (uint)scaled;
        }

        public static sbyte SampleDt(double ownerSampleTick, uint snapshotTick, float tickHz = 25f) {
            // The tick difference is turned into milliseconds at the given rate and halved, so
            // each unit is 2 ms. E.g. one tick at 25 Hz is 40 ms, which gives 20. The result is
            // clamped to ±127, about ±254 ms.
            double halfTicks = Math.Floor((ownerSampleTick - snapshotTick) * 1000.0 / tickHz / 2.0 + 0.5);
            return (sbyte)Math.Max(-127, Math.Min(127, halfTicks));
        }
    }
}
