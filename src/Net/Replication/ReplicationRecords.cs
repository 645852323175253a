using Net.Wire;
using UnityEngine;

namespace Net.Replication
{
    /// <summary>The replication records' bytes, so both
    /// processes write and read them the same way. Records are written
    /// at the position the caller names; each ends in a byte-aligned
    /// tail that runs to the end of the message, so read a message to
    /// its end rather than relying on byte alignment.
    /// </summary>
    public static class ReplicationRecords
    {
        /// <summary>Flag bit packed above the despawn reason code.</summary>
        public const byte DespawnNow = 0x80;
        // --- The per-kind spawn structure -----------------
        //
        // An id, its kind, the tick, the binding and a full StateCodec
        // frame, with the blob behind it.

        /// <summary>The spawn record: id, kind, tick, binding,
        /// initial state, then the blob. Caller must read the message to
        /// its end, not rely on byte alignment.</summary>
        public static void WriteSpawn(BitWriter w, in SpawnRecord s, BitWriter blob)
        {
            w.VarU(s.Id.Value);
            w.U8((byte)s.Kind);
            w.U32(s.Tick);
            var b = s.Binding;
            b.Write(w);
            var full = s.State;
            // The state is normalized before it is written.
            StateCodec.Normalize(ref full);
            StateCodec.WriteFull(w, full);
            Tail(w, blob);
        }

        public static SpawnRecord ReadSpawn(ref BitReader r, out BitReader blob)
        {
            uint rawId = r.VarU();
            // Id zero is rejected as a spawn id.
            if (rawId == 0) throw new WireException("Spawn without an id");
            var s = new SpawnRecord
            {
                Id = new NetId(rawId),
                Kind = (EntityKind)r.U8(),
                Tick = r.U32(),
                Binding = Binding.Read(ref r),
                State = StateCodec.ReadFull(ref r),
            };
            blob = Rest(ref r);
            return s;
        }

        // --- Despawn: id, reason, expiry (tick delta from the batch) --

        public static void WriteDespawn(BitWriter w, NetId id, byte reason, int dtick,
            bool now = false)
        {
            w.VarU(id.Value);
            // Reason in the low bits, the flag in the high bit.
            w.U8((byte)((reason & ~DespawnNow) | (now ? DespawnNow : 0)));
            // Signed, so an expiry can fall before the batch tick.
            w.VarS(dtick);
        }

        /// <summary>Reads a despawn and drops the flag.</summary>
        public static NetId ReadDespawn(ref BitReader r, uint batchTick,
            out byte reason, out uint tick) =>
            ReadDespawn(ref r, batchTick, out reason, out tick, out _);

        /// <summary>
        /// Also reads the flag above the reason codes.
        /// </summary>
        public static NetId ReadDespawn(ref BitReader r, uint batchTick,
            out byte reason, out uint tick, out bool now)
        {
            uint rawId = r.VarU();
            byte packed = r.U8();
            now = (packed & DespawnNow) != 0;
            reason = (byte)(packed & ~DespawnNow);
            // The sum is taken in long so a negative delta is not applied as a huge unsigned
            // value. Batch 100 with delta -3 gives tick 97.
            tick = (uint)((long)batchTick + r.VarS());
            return new NetId(rawId);
        }

        // --- Appearance: the entity id, blob after

        /// <summary>The changed fields are the blob bits (a field is
        /// either in there or is not), so only the entity identity rides
        /// in front.</summary>
        public static void WriteAppearance(BitWriter w, NetId id, BitWriter blob)
        {
            w.VarU(id.Value);
            Tail(w, blob);
        }

        public static NetId ReadAppearance(ref BitReader r, out BitReader blob)
        {
            uint rawId = r.VarU();
            blob = Rest(ref r);
            return new NetId(rawId);
        }

        // --- Events: kind, tick delta from the batch, subject, payload

        /// <summary>One event record: its kind, the tick as a delta from
        /// the batch, the subject and the payload.</summary>
        public static void WriteEvent(BitWriter w, byte kind, int dtick,
            NetId subject, BitWriter payload)
        {
            w.U8(kind);
            w.VarS(dtick);
            w.VarU(subject.Value);
            Tail(w, payload);
        }

        public static EventHead ReadEvent(ref BitReader r, uint batchTick,
            out BitReader payload)
        {
            var e = new EventHead { Kind = r.U8() };
            // Same as a despawn's tick: batch 100 with delta -3 gives 97.
            e.Tick = (uint)((long)batchTick + r.VarS());
            e.Subject = new NetId(r.VarU());
            payload = Rest(ref r);
            return e;
        }

        // --- Replies.
        // The verdict is one byte; the payload is whatever the request's
        // writer produced.

        public static void WriteReply(BitWriter w, ushort seq, Deny result,
            BitWriter payload)
        {
            w.U16(seq);
            w.U8((byte)result);
            Tail(w, payload);
        }

        public static ushort ReadReply(ref BitReader r, out Deny result,
            out BitReader payload)
        {
            ushort seq = r.U16();
            // Any byte becomes a Deny value; nothing here checks it against the defined ones.
            result = (Deny)r.U8();
            payload = Rest(ref r);
            return seq;
        }

        // --- Ownership: tells a client its connection owns an entity.

        public static void WriteOwns(BitWriter w, NetId id, bool owned)
        {
            w.VarU(id.Value);
            w.U8((byte)(owned ? 1 : 0));
        }

        public static NetId ReadOwns(ref BitReader r, out bool owned)
        {
            uint rawId = r.VarU();
            byte flag = r.U8();
            // Only 0 and 1 are accepted; any other byte marks the record as malformed.
            if (flag > 1) throw new WireException("Owns flag " + flag);
            owned = flag == 1;
            return new NetId(rawId);
        }

        /// <summary>One chunk: the section key, the part's place,
        /// and the bytes, aligned to byte so the receiver can point at
        /// them without shifting.</summary>
        public static void WriteChunk(BitWriter w, in ChunkHead h, byte[] data, int offset, int count)
        {
            w.U32(h.Section);
            w.VarU((uint)h.Part);
            w.VarU((uint)h.Parts);
            // Aligned so the data starts on a byte boundary and the receiver can hand out a byte
            // slice.
            w.Align();
            w.Bytes(data, offset, count);
        }

        public static ChunkHead ReadChunk(ref BitReader r, out BitReader bytes)
        {
            var h = new ChunkHead { Section = r.U32() };
            uint part = r.VarU(), parts = r.VarU();
            // A zero or inverted count is how a forged header asks the
            // receiver to assemble forever.
            if (parts == 0 || parts > 1024u || part >= parts)
                throw new WireException($"Join chunk {part} of {parts}");
            h.Part = (int)part;
            h.Parts = (int)parts;
            bytes = Rest(ref r);
            return h;
        }

        // --- Requests: the fixed
        // part of a client request, seq then the catalogue byte, with the
        // request's own writer filling the rest.

        public static void WriteRequest(BitWriter w, ushort seq, byte req, BitWriter args)
        {
            // Starts the message afresh: kind, seq, request, then the args.
            w.Reset();
            // Unlike the other writers, this one writes from the start of the message, so anything
            // the writer already held is discarded.
            w.U8(0x04); // the message kind
            w.U16(seq);
            w.U8(req);
            Tail(w, args);
        }

        public static ushort ReadRequest(ref BitReader r, out byte req,
            out BitReader args)
        {
            ushort seq = r.U16();
            req = r.U8();
            args = Rest(ref r);
            return seq;
        }

        static void Tail(BitWriter w, BitWriter blob)
        {
            w.Align();
            // A null or empty blob adds only the alignment padding.
            if (blob != null && blob.BitLength > 0) w.Bytes(blob.Buffer, 0, blob.ByteLength);
        }

        /// <summary>The rest of the slice the reader was built over,
        /// from the next byte boundary.</summary>
        static BitReader Rest(ref BitReader r)
        {
            // Alignment matches Tail's padding. Everything after it, to the end of the slice,
            // belongs to the tail, so a record with a tail has to be the last thing in its
            // message.
            r.Align();
            return r.Sub(r.BitsLeft >> 3);
        }
    }
}
