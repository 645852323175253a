using System;
using Net.Wire;

namespace Net.Wire.Sim
{
    /// <summary>
    /// The payloads of the six reliable record kinds and the two entity events.
    /// Everything here speaks BitWriter/BitReader and nothing else, so the game's
    /// LogicServer writes exactly these bytes and this rig's client decodes exactly what the
    /// server wrote; a record kind, field order, or width changed on one
    /// side only breaks both because both call these functions.
    /// </summary>
    public static class SimRecords
    {
        /// <summary>The most cosmetic opaque bytes a spawn or YourBody may carry.</summary>
        public const int MaxBlob = 255;

        // ---------------------------------------------------------------- Entity spawn.

        /// <summary>
        /// Writes one Entity spawn's payload: id, kind, spawn tick, binding, the entity's whole
        /// initial state, and its cosmetic blob (empty for worlds that carry none). The blob's
        /// length is an argument rather than an array's length so a caller can hand over a pooled
        /// buffer without copying it into a right-sized array.
        /// </summary>
        public static void WriteSpawn(BitWriter w, NetId id, EntityKind kind, uint tick, in Binding binding, in EntityState state, byte[] blob, int blobLength)
        {
            // The length must be 0 to MaxBlob, and a null or short array is allowed only when the
            // length is 0. The check runs before anything is written, so a rejected call leaves
            // the writer untouched.
            if (blobLength < 0 || blobLength > MaxBlob || (blobLength > 0 && (blob == null || blob.Length < blobLength))) throw new ArgumentOutOfRangeException(nameof(blobLength));
            w.VarU(id.Value); w.U8((byte)kind); w.U32(tick);
            Binding b = binding;
            b.Write(w);
            EntityState s = state;
            // Normalize takes its argument by ref, and an in parameter can't be passed by ref, so
            // it runs on the local copy.
            StateCodec.Normalize(ref s);
            StateCodec.WriteFull(w, in s);
            // The length goes out as a varint ahead of the raw bytes, so an empty blob costs only
            // that one varint.
            w.VarU((uint)blobLength);
            for (int i = 0; i < blobLength; i++) w.U8(blob[i]);
        }

        /// <summary>Reads it, validating what can be validated without the catalog: the id and the blob length.</summary>
        public static SpawnRecord ReadSpawn(ref BitReader r)
        {
            // Initializers run in source order, so the fields are read exactly in WriteSpawn's
            // order: id, kind, tick, binding, state. Kind is not checked against the catalog here.
            var s = new SpawnRecord
            {
                Id = new NetId(r.VarU()),
                Kind = (EntityKind)r.U8(),
                Tick = r.U32(),
                Binding = Binding.Read(ref r),
                State = StateCodec.ReadFull(ref r)
            };
            // Entity 0 is "no entity" (NetId), so a spawn of 0 would plant a view under it.
            if (s.Id.IsNone) throw new WireException("Spawn of entity 0");
            // The blob bytes are read and dropped, but they still have to be consumed so the next
            // field or record starts in the right place.
            uint blob = r.VarU();
            // The cap is checked before the skip loop, so a corrupt length can't walk the reader
            // through billions of bytes.
            if (blob > MaxBlob) throw new WireException("Spawn blob of " + blob + " bytes");
            for (uint i = 0; i < blob; i++) r.U8();
            // This cast can't overflow because blob is at most MaxBlob.
            s.BlobBytes = (int)blob;
            return s;
        }

        // ---------------------------------------------------------------- Entity despawn.

        /// <summary>Writes one Entity despawn's payload: the id and why it left.</summary>
        public static void WriteDespawn(BitWriter w, NetId id, DespawnReason why)
        {
            w.VarU(id.Value); w.U8((byte)why);
        }

        /// <summary>Reads it and returns the id; the reason comes back through the out parameter.</summary>
        public static NetId ReadDespawn(ref BitReader r, out DespawnReason why)
        {
            var id = new NetId(r.VarU());
            byte reason = r.U8();
            // Only reasons 1 through 5 decode, and 0 is rejected. The reason is checked before the
            // id, so a record bad in both reports the reason.
            if (reason < 1 || reason > 5) throw new WireException("Unknown despawn reason " + reason);
            if (id.IsNone) throw new WireException("Despawn of entity 0");
            why = (DespawnReason)reason;
            return id;
        }

        // ---------------------------------------------------------------- Your body.

        /// <summary>
        /// Writes one Your body payload: the body's id, its position at the
        /// instant the message describes (fixed-point hundredths, exactly as entity state carries
        /// it, so the client can keep those exact bytes for its links and as its received
        /// position), and the body's own cosmetic blob, which the client adopts as its view's
        /// re-applicable appearance bytes so the predicted body looks like the server's body
        /// without waiting for a spawn. Entity state deliberately carries no appearance, so
        /// this is the only channel a body's paint travels on; the blob's length is an argument
        /// rather than an array's so a caller can hand over a pooled buffer, as WriteSpawn does.
        /// </summary>
        public static void WriteYourBody(BitWriter w, NetId id, int x, int y, byte[] appearance, int appearanceLength)
        {
            if (appearanceLength < 0 || appearanceLength > MaxBlob || (appearanceLength > 0 && (appearance == null || appearance.Length < appearanceLength))) throw new ArgumentOutOfRangeException(nameof(appearanceLength));
            w.VarU(id.Value);
            // A negative coordinate goes out as its two's-complement bits, and ReadYourBody casts
            // back to int, so -150 round-trips as -150.
            w.U32((uint)x);
            w.U32((uint)y);
            w.VarU((uint)appearanceLength);
            for (int i = 0; i < appearanceLength; i++) w.U8(appearance[i]);
        }

        /// <summary>
        /// Reads it: the id comes back through the return value, the position through the out
        /// parameters, and the blob's length through the last out parameter (its bytes are
        /// skipped; the caller adopts them into its view).
        /// </summary>
        public static NetId ReadYourBody(ref BitReader r, out int x, out int y, out int appearanceBytes)
        {
            var id = new NetId(r.VarU());
            x = (int)r.U32();
            y = (int)r.U32();
            uint blob = r.VarU();
            // Every field is read before either check, so both failures leave the reader at the
            // same point.
            if (id.IsNone) throw new WireException("YourBody without a body");
            if (blob > MaxBlob) throw new WireException("YourBody appearance of " + blob + " bytes");
            for (uint i = 0; i < blob; i++) r.U8();
            appearanceBytes = (int)blob;
            return id;
        }

        // ---------------------------------------------------------------- Reply.

        /// <summary>Writes one Reply's payload: the request seq and the fate.</summary>
        public static void WriteReply(BitWriter w, ushort seq, Deny result)
        {
            w.U16(seq); w.U8((byte)result);
        }

        /// <summary>Reads it back, validating that the fate is in the catalog.</summary>
        public static ushort ReadReply(ref BitReader r, out Deny result)
        {
            ushort seq = r.U16();
            byte fate = r.U8();
            // Any fate from 0 up to Unsupported's value decodes. A Deny value placed above
            // Unsupported would be rejected here.
            if (fate > (byte)Deny.Unsupported) throw new WireException("Unknown reply result " + fate);
            result = (Deny)fate;
            return seq;
        }

        // ---------------------------------------------------------------- Entity events.

        /// <summary>
        /// Writes one Entity event's head inside a batch body: the kind byte and the tick as a
        /// varint delta against the batch's tick. A tick before the batch's tick clamps to a zero
        /// delta rather than corrupting the stream.
        /// </summary>
        public static void WriteEventHead(BitWriter w, byte kind, uint tick, uint batchTick)
        {
            w.U8(kind);
            // The delta can't go negative. With a batch tick of 100, tick 103 writes 3 and tick 97
            // writes 0, which reads back as 100.
            w.VarU(tick >= batchTick ? tick - batchTick : 0);
        }

        /// <summary>Reads the head back, returning the kind and filling in the tick.</summary>
        public static byte ReadEventHead(ref BitReader r, uint batchTick, out uint tick)
        {
            byte kind = r.U8();
            // The delta is added as read, with no bound against the batch tick.
            tick = batchTick + r.VarU();
            return kind;
        }

        // ---------------------------------------------------------------- Requests.

        /// <summary>
        /// Starts one client request message as the client's first sends do: resets the
        /// writer and writes the Message kind byte (Request), the seq, and the
        /// request's own kind byte. Every client request is this frame with a different kind; the
        /// rig's bots use it to honor their channel's ack window, which reads the
        /// seq back out of the head bytes of a reliable request message.
        /// </summary>
        public static void BeginRequest(BitWriter w, ushort seq, byte kind)
        {
            // Reset comes first so the Message kind is the first byte and nothing from an earlier
            // message survives.
            w.Reset();
            w.U8(Net.Wire.Msg.Request);
            // The ack window reads the seq from these head bytes, so it must stay right after the
            // kind byte and stay 16 bits.
            w.U16(seq);
            w.U8(kind);
        }

        /// <summary>
        /// Reads the head BeginRequest wrote back out of a request message, after DecodeHeader
        /// positioned the reader at the body: the seq through the out parameter, the request's
        /// kind byte through the return value, leaving the reader at the request's arguments.
        /// </summary>
        public static byte ReadRequestHead(ref BitReader r, out ushort seq)
        {
            // The reader must already be past the Message kind byte. Only seq and the request kind
            // are read here.
            seq = r.U16();
            return r.U8();
        }

        /// <summary>
        /// Fills a cosmetic blob's bytes from a seed by xorshift. The rig measures blob
        /// declarations, not paint: the soak's spawns and bodies carry these bytes across the wire
        /// and into the client's retained-blob path, and a real sprite's bytes would only cost
        /// artist time without testing anything the rig's own tracker doesn't already measure.
        /// </summary>
        public static void FillBlob(byte[] into, int length, uint seed)
        {
            // For seed 0 the start state is the added constant rather than 0, and a zero xorshift
            // state would emit only zeros. The same seed and length always give the same bytes.
            // into must hold at least length bytes.
            uint x = seed * 2654435761u + 0x9E3779B9u;
            for (int i = 0; i < length; i++)
            {
                x ^= x << 13; x ^= x >> 17; x ^= x << 5;
                // Only the low byte of each step is kept.
                into[i] = (byte)x;
            }
        }
    }
}
