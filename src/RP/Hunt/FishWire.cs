/*
 * Writes and reads the two fishing replies, begin and finish. Each Read mirrors its Write field
 * for field, so any change to a layout must be made on both sides.
 */
using Net.Wire;

namespace RP.Hunt
{
    /// <summary>
    /// The fishing wire. The host makes the draw - the fish and the weight - when the line goes
    /// in and sends back the <b>seed</b> it was made from, so both sides play the same board;
    /// the client then reports how the fight ended, and the host replies with the fish on the
    /// line - or nothing.
    /// </summary>
    public static class FishWire
    {
        /// <summary>Begin - U8 word; on success also U32 seed, Str8 the fish's id, F32 weight, F32 bite-after.</summary>
        public static void WriteBegun(BitWriter w, byte word, Catch c, int seed)
        {
            w.U8(word);
            // A refusal carries only the word; ReadBegun stops at the same point and leaves the
            // catch at default and the seed at 0.
            if (word != FishWords.None) return;
            // The signed seed travels as U32 and is cast back on read, so a seed of -1 goes out as
            // 4294967295 and comes back as -1.
            w.U32((uint)seed);
            // A null id is sent as an empty string, capped at 32, and both readers turn an empty
            // id back into null.
            w.Str8(c.Id ?? "", 32);
            w.F32(c.Weight);
            w.F32(c.BiteAfter);
        }

        public static byte ReadBegun(ref BitReader r, out Catch c, out int seed)
        {
            c = default;
            seed = 0;
            byte word = r.U8();
            if (word != FishWords.None) return word;
            seed = (int)r.U32();
            string id = r.Str8(32);
            c = new Catch { Id = id.Length > 0 ? id : null, Weight = r.F32(), BiteAfter = r.F32() };
            return word;
        }

        /// <summary>Finish - U8 word, then the fish's id and weight if it was caught.</summary>
        public static void WriteEnded(BitWriter w, byte word, Catch c)
        {
            w.U8(word);
            // Unlike the begin reply, this one always has all three fields; for any word but 6 the
            // id is empty and the weight is 0, and BiteAfter is never sent.
            w.Str8(word == 6 ? (c.Id ?? "") : "", 32);
            w.F32(word == 6 ? c.Weight : 0f);
        }

        public static byte ReadEnded(ref BitReader r, out Catch c)
        {
            byte word = r.U8();
            string id = r.Str8(32);
            c = new Catch { Id = id.Length > 0 ? id : null, Weight = r.F32() };
            return word;
        }

        /// <summary>An outcome of the fight.</summary>
        public static bool Valid(byte outcome) => outcome <= 7;
    }
}
