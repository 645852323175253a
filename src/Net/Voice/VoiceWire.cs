using Net.Wire;

namespace Net.Voice
{
    /// <summary>The voice messages: a client's frame up to the server, and the server's relay down to listeners.</summary>
    /// <remarks>
    /// The server relays rather than mixes. A mixed frame would be one that could be sent to somebody who
    /// could not have heard the originals. Relaying keeps the same check per listener.
    /// </remarks>
    public static class VoiceWire
    {
        /// <summary>The most voice bytes one frame may carry.</summary>
        public const int MaxBytes = 1100;

        // Who may be heard from how far away.
        public const float WhisperRange = 2.5f;
        public const float TalkRange = 14f;
        /// <summary>
        /// Whisper at 2.5, Talk at 14 and Shout at 60 are world units, compared against body
        /// positions.
        /// </summary>
        public const float ShoutRange = 60f;

        // How loud a frame may ask to be played; the wire caps gain at this.
        public const float MaxGain = 2f;

        // ----- Client -> server ------------------------------------------------
        // The speaker's body is looked up by the server, not carried here.

        /// <summary>Gain as written on the wire.</summary>
        public static byte GainByte(float gain) =>
            (byte)System.Math.Round(System.Math.Max(0f, System.Math.Min(MaxGain, gain)) * 100f);

        /// <summary>Back from the wire.</summary>
        public static float GainOf(byte b) => System.Math.Min(MaxGain, b / 100f);

        // Who may be heard from how far away, by how loud the speaker is trying to be.
        public static float RangeOf(Effort effort)
        {
            // An unexpected effort value hears at Talk range.
            switch (effort)
            {
                case Effort.Whisper:
                    return WhisperRange;
                case Effort.Shout:
                    return ShoutRange;
                default:
                    return TalkRange;
            }
        }

        /// <summary>Our own voice, going to the server to be relayed.</summary>
        public static void WriteUp(BitWriter w, Effort effort, float gain, ushort seq, byte[] data, int count)
        {
            // A longer payload is cut to MaxBytes, and the length field always matches the bytes
            // written.
            count = System.Math.Min(count, MaxBytes);
            // The kind byte comes first; ReadUp and ReadDown start after it.
            w.U8(9);
            w.U8((byte)effort);
            // Gain travels in hundredths, so 1.234 goes out as 123 and arrives as 1.23. The
            // ceiling of 2 becomes 200, which fits in a byte.
            w.U8(GainByte(gain));
            w.U16(seq);
            w.U16((ushort)count);
            w.Bytes(data, 0, count);
        }

        /// <summary>What the server reads off a client's frame.</summary>
        public static int ReadUp(ref BitReader r, out Effort effort, out float gain, out ushort seq, byte[] into)
        {
            // An effort byte above 2 reads as Talk.
            effort = Clamp(r.U8());
            gain = GainOf(r.U8());
            seq = r.U16();

            int len = (int)r.U16();
            // The length is checked before the copy, so an into buffer of MaxBytes is never
            // overrun.
            if (len > MaxBytes)
                throw new WireException($"{len} bytes of voice");

            r.Bytes(into, 0, len);
            return len;
        }

        // What the server sends: everything above, plus whose voice it is.
        /// <summary>What the server passes on. The body id is its word for where the speaker is.</summary>
        public static void WriteDown(BitWriter w, ulong peer, uint bodyId, Effort effort, float gain, ushort seq,
            byte[] data, int count)
        {
            count = System.Math.Min(count, MaxBytes);
            w.U8(9);
            w.U64(peer);
            w.U32(bodyId);
            w.U8((byte)effort);
            w.U8(GainByte(gain));
            w.U16(seq);
            w.U16((ushort)count);
            w.Bytes(data, 0, count);
        }

        /// <summary>What a client hears and plays through the speaker aimed at its body.</summary>
        public static int ReadDown(ref BitReader r, out ulong peer, out uint bodyId, out Effort effort,
            out float gain, out ushort seq, byte[] into)
        {
            // The peer and body lead, then the same tail as a client's frame, in WriteDown's
            // order.
            peer = r.U64();
            bodyId = r.U32();
            return ReadUp(ref r, out effort, out gain, out seq, into);
        }

        private static Effort Clamp(byte b) => b <= 2 ? (Effort)b : Effort.Talk;

        /// <summary>Whether a frame is newer than the last one passed on, across wrap-around.</summary>
        /// <remarks>16-bit arithmetic: newer means less than half the sequence space ahead.</remarks>
        public static bool Newer(ushort seq, ushort last) => (short)(seq - last) > 0;
    }
}
