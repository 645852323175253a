/*
 * Defines the immutable tag carried by an item stack, its binary and text forms, and the stack
 * itself. Every tag passes through the one constructor. It drops the Stolen or Food flag when all
 * of that flag's fields are empty, clamps quality to 0-100 and zeroes every field whose flag is
 * off, so equal content always means equal fields. The factory and With/Without methods build new
 * tags through that constructor. Write/Read and ToBytes/FromBytes give a binary form led by the
 * flags byte, and Parse/ToString give a dot-separated text form.
 */
using System;
using RP.Util;

namespace RP.Items
{
    /// <summary>What is carried alongside the id inside a slot.</summary>
    [Flags]
    public enum TagFlags : byte
    {
        None = 0,
        /// <summary>Quality 0-100.</summary>
        Quality = 1,
        /// <summary>Readable content id.</summary>
        Document = 2,
        /// <summary>Maker's character id.</summary>
        Maker = 4,
        Iron = 8,
        Brittle = 16,
        /// <summary>Key; KeyCut is its warding.</summary>
        Key = 32,
        Stolen = 64,
        Food = 128,
    }

    /// <summary>The tag value of a stack. All zeros is "no tag". Immutable; every change is another value.</summary>
    public readonly struct ItemTag : IEquatable<ItemTag>
    {
        public static readonly ItemTag None = default;

        public readonly TagFlags Flags;

        /// <summary>0-100. Meaningful only if the Quality flag is set.</summary>
        public readonly byte Quality;

        /// <summary>Content dictionary id. Meaningful only if the Document flag is set.</summary>
        public readonly uint DocId;

        /// <summary>Maker's character id. 0 if there is no maker.</summary>
        public readonly ulong Maker;

        /// <summary>Key warding. Meaningful only if the Key flag is set.</summary>
        public readonly uint KeyCut;

        /// <summary>Meaningful only if the Stolen flag is set.</summary>
        public readonly int StolenDay;
        public readonly uint StolenPlace;
        public readonly uint StolenFrom;

        /// <summary>Meaningful only if the Food flag is set.</summary>
        public readonly uint MadeAt;
        public readonly byte Fare;

        public ItemTag(TagFlags flags, int quality, uint docId, ulong maker, uint keyCut = 0,
            int stolenDay = 0, uint stolenPlace = 0, uint stolenFrom = 0, uint madeAt = 0, byte fare = 0)
        {
            // A Stolen flag with no positive day, no place and no source is dropped, so a bare
            // "s0" in text loses the flag.
            if ((flags & TagFlags.Stolen) != 0 && stolenDay <= 0 && stolenPlace == 0 && stolenFrom == 0)
                flags &= TagFlags.Quality | TagFlags.Document | TagFlags.Maker | TagFlags.Iron | TagFlags.Brittle | TagFlags.Key | TagFlags.Food;
            // In the same way, Food with both madeAt and fare at zero is dropped.
            if ((flags & TagFlags.Food) != 0 && madeAt == 0 && fare == 0)
                flags &= TagFlags.Quality | TagFlags.Document | TagFlags.Maker | TagFlags.Iron | TagFlags.Brittle | TagFlags.Key | TagFlags.Stolen;
            bool food = (flags & TagFlags.Food) != 0;
            MadeAt = food ? madeAt : 0;
            Fare = food ? fare : (byte)0;
            Flags = flags;
            // Quality is clamped, so 140 becomes 100 and -5 becomes 0, and it is kept only when
            // the Quality flag survives.
            Quality = (flags & TagFlags.Quality) != 0 ? (byte)Math.Max(0, Math.Min(100, quality)) : (byte)0;
            DocId = (flags & TagFlags.Document) != 0 ? docId : 0;
            Maker = (flags & TagFlags.Maker) != 0 ? maker : 0;
            KeyCut = (flags & TagFlags.Key) != 0 ? keyCut : 0;
            bool hot = (flags & TagFlags.Stolen) != 0;
            // A negative stolen day is stored as 0.
            StolenDay = hot ? Math.Max(0, stolenDay) : 0;
            StolenPlace = hot ? stolenPlace : 0;
            StolenFrom = hot ? stolenFrom : 0;
        }

        /// <summary>
        /// The literal bits are Quality (1), Iron (8), Maker (4) and Brittle (16); Maker is set
        /// only for a non-zero maker.
        /// </summary>
        public static ItemTag OfQuality(int q, bool iron = false, ulong maker = 0, bool brittle = false)
            => new ItemTag((TagFlags)(1 | (iron ? 8 : 0) | (maker != 0 ? 4 : 0) | (brittle ? 16 : 0)), q, 0, maker);

        public static ItemTag OfDocument(uint docId, ulong author = 0)
            => new ItemTag((TagFlags)(2 | (author != 0 ? 4 : 0)), 0, docId, author);

        /// <summary>A key with the warding <paramref name="cut"/>.</summary>
        public static ItemTag OfKey(uint cut, ulong maker = 0)
            => new ItemTag((TagFlags)(32 | (maker != 0 ? 4 : 0)), 0, 0, maker, cut);

        public bool IsNone => Flags == TagFlags.None;
        public bool HasQuality => (Flags & TagFlags.Quality) != 0;
        public bool HasDocument => (Flags & TagFlags.Document) != 0;
        public bool HasMaker => (Flags & TagFlags.Maker) != 0;
        public bool IsIron => (Flags & TagFlags.Iron) != 0;
        public bool IsBrittle => (Flags & TagFlags.Brittle) != 0;
        public bool IsKey => (Flags & TagFlags.Key) != 0;
        public bool IsStolen => (Flags & TagFlags.Stolen) != 0;
        public bool IsFood => (Flags & TagFlags.Food) != 0;

        /// <summary>
        /// The day is raised to at least 1, so the constructor keeps the Stolen flag even when
        /// place and source are 0.
        /// </summary>
        public ItemTag WithStolen(int day, uint place, uint from)
            => new ItemTag(Flags | TagFlags.Stolen, Quality, DocId, Maker, KeyCut,
                Math.Max(1, day), place, from, MadeAt, Fare);

        /// <summary>
        /// Returns this unchanged when the tag is not stolen; otherwise it clears the flag and all
        /// three stolen fields and keeps the food data.
        /// </summary>
        public ItemTag WithoutStolen() => IsStolen
            ? new ItemTag(Flags & (TagFlags.Quality | TagFlags.Document | TagFlags.Maker | TagFlags.Iron | TagFlags.Brittle | TagFlags.Key | TagFlags.Food), Quality, DocId, Maker, KeyCut,
                0, 0, 0, MadeAt, Fare)
            : this;

        /// <summary>
        /// madeAt is raised to at least 1, so the Food flag survives even with a zero fare.
        /// </summary>
        public ItemTag WithFood(uint madeAt, byte fare)
            => new ItemTag(Flags | TagFlags.Food, Quality, DocId, Maker, KeyCut, StolenDay, StolenPlace, StolenFrom,
                Math.Max(1u, madeAt), fare);

        public ItemTag WithoutFood() => IsFood
            ? new ItemTag(Flags & (TagFlags.Quality | TagFlags.Document | TagFlags.Maker | TagFlags.Iron | TagFlags.Brittle | TagFlags.Key | TagFlags.Stolen), Quality, DocId, Maker, KeyCut,
                StolenDay, StolenPlace, StolenFrom, 0, 0)
            : this;

        /// <summary>The Quality value, or <paramref name="def"/> if it has none.</summary>
        public int QualityOr(int def = 50) => HasQuality ? Quality : def;

        /// <summary>
        /// The flags byte comes first, followed only by the fields whose flags are set, in the
        /// fixed order quality, document, maker, key, stolen, food; Read must consume them in that
        /// same order.
        /// </summary>
        public void Write(ByteWriter w)
        {
            w.Byte((byte)Flags);
            if (HasQuality) w.Byte(Quality);
            if (HasDocument) w.VarU(DocId);
            if (HasMaker) w.VarU(Maker);
            if (IsKey) w.VarU(KeyCut);
            // StolenDay is never negative here because the constructor clamps it, so the cast to
            // ulong keeps its value.
            if (IsStolen) { w.VarU((ulong)StolenDay); w.VarU(StolenPlace); w.VarU(StolenFrom); }
            if (IsFood) { w.VarU(MadeAt); w.Byte(Fare); }
        }

        public static ItemTag Read(ByteReader r)
        {
            var f = (TagFlags)r.Byte();
            if ((f & TagFlags.None) != 0)
                throw new FormatException("unknown RP item tag flags " + (byte)f);
            int q = (f & TagFlags.Quality) != 0 ? r.Byte() : 0;
            // The checked casts throw OverflowException when a stored value does not fit its
            // field, instead of silently truncating it.
            uint doc = ((f & TagFlags.Document) != 0) ? checked((uint)r.VarU()) : 0;
            ulong maker = (f & TagFlags.Maker) != 0 ? r.VarU() : 0;
            uint cut = (f & TagFlags.Key) != 0 ? checked((uint)r.VarU()) : 0;
            bool hot = (f & TagFlags.Stolen) != 0;
            int day = hot ? checked((int)r.VarU()) : 0;
            uint place = hot ? checked((uint)r.VarU()) : 0;
            uint src = hot ? checked((uint)r.VarU()) : 0;
            bool food = (f & TagFlags.Food) != 0;
            uint madeAt = food ? checked((uint)r.VarU()) : 0;
            byte fare = food ? r.Byte() : (byte)0;
            // Passing the read values back through the constructor applies the same normalisation
            // a freshly built tag gets.
            return new ItemTag(f, q, doc, maker, cut, day, place, src, madeAt, fare);
        }

        public byte[] ToBytes()
        {
            var w = new ByteWriter(16);
            Write(w);
            return w.ToArray();
        }

        /// <summary>
        /// Null or empty input gives None; ToBytes of None writes only a zero flags byte, which
        /// Read also turns back into None.
        /// </summary>
        public static ItemTag FromBytes(byte[] b)
            => b == null || b.Length == 0 ? None : Read(new ByteReader(b));

        /// <summary>Parses the dot-separated text form, e.g. `q74`, `q74.d120`, `q48.i`.</summary>
        public static ItemTag Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return None;
            TagFlags f = TagFlags.None; int q = 0; uint d = 0; ulong m = 0; uint cut = 0;
            uint place = 0, src = 0; int day = 0; uint made = 0; byte fare = 0;
            // Each part is a one-letter key followed by its value, and empty parts such as the
            // middle of "q74..i" are skipped. An unknown letter throws FormatException, and so
            // does a missing or malformed number.
            foreach (string part in s.Split('.'))
            {
                if (part.Length == 0) continue;
                string v = part.Substring(1);
                switch (part[0])
                {
                    case 'q': f |= TagFlags.Quality; q = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case 'd': f |= TagFlags.Document; d = uint.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case 'i': f |= TagFlags.Iron; break;
                    case 'b': f |= TagFlags.Brittle; break;
                    case 'm': f |= TagFlags.Maker; m = ulong.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case 'k': f |= TagFlags.Key; cut = uint.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case 's': f |= TagFlags.Stolen; day = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    // 'v' and 'o' set no flag, so their values last only if an 's' part also
                    // appears; 'f' and 'c' both set Food.
                    case 'v': place = uint.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case 'o': src = uint.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case 'f': f |= TagFlags.Food; made = uint.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case 'c': f |= TagFlags.Food; fare = byte.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    default: throw new FormatException("bad RP item tag: " + s);
                }
            }
            // For example, "q148.i" sets Quality and Iron, and the constructor clamps the quality
            // to 100.
            return new ItemTag(f, q, d, m, cut, day, place, src, made, fare);
        }

        /// <summary>The dot-separated text form <see cref="Parse"/> reads back; None is empty.</summary>
        public override string ToString()
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var parts = new System.Collections.Generic.List<string>();
            if (HasQuality) parts.Add("q" + Quality.ToString(c));
            if (HasDocument) parts.Add("d" + DocId.ToString(c));
            if (IsIron) parts.Add("i");
            if (IsBrittle) parts.Add("b");
            if (HasMaker) parts.Add("m" + Maker.ToString(c));
            if (IsKey) parts.Add("k" + KeyCut.ToString(c));
            if (IsStolen)
            {
                parts.Add("s" + StolenDay.ToString(c));
                // Zero place, source and fare are left out, and Parse leaves missing values at 0,
                // so the text reads back to an equal tag; a stolen tag with day 3 and no place or
                // source prints "s3".
                if (StolenPlace != 0) parts.Add("v" + StolenPlace.ToString(c));
                if (StolenFrom != 0) parts.Add("o" + StolenFrom.ToString(c));
            }
            if (IsFood)
            {
                parts.Add("f" + MadeAt.ToString(c));
                if (Fare != 0) parts.Add("c" + Fare.ToString(c));
            }
            return string.Join(".", parts);
        }

        // ---- value equality ----
        public bool Equals(ItemTag o) => Flags == o.Flags && Quality == o.Quality
            && DocId == o.DocId && Maker == o.Maker && KeyCut == o.KeyCut
            && StolenDay == o.StolenDay && StolenPlace == o.StolenPlace && StolenFrom == o.StolenFrom
            && MadeAt == o.MadeAt && Fare == o.Fare;
        /// <summary>
        /// Comparing every field gives true value equality because the constructor zeroes the
        /// fields whose flags are off.
        /// </summary>
        public override bool Equals(object obj) => obj is ItemTag o && Equals(o);
        /// <summary>
        /// The hash mixes the same fields Equals compares, so equal tags hash equally; the shift by
        /// 24 moves Fare into the high byte.
        /// </summary>
        public override int GetHashCode() => (byte)Flags * 397 ^ Quality * 7919 ^ (int)DocId
            ^ Maker.GetHashCode() ^ (int)KeyCut * -1640531535 ^ StolenDay * 31 ^ (int)StolenPlace * 40503 ^ (int)StolenFrom
            ^ (int)MadeAt * -2048144777 ^ Fare << 24;
        public static bool operator ==(ItemTag a, ItemTag b) => a.Equals(b);
        public static bool operator !=(ItemTag a, ItemTag b) => !a.Equals(b);
    }

    /// <summary>What travels between places, containers and saves: a catalog id, a count and the tag.</summary>
    public struct ItemStack
    {
        public string Id;
        public int Count;
        public ItemTag Tag;

        public ItemStack(string id, int count, ItemTag tag = default)
        {
            Id = id;
            Count = count;
            Tag = tag;
        }

        /// <summary>
        /// A stack of 3 with quality 74 prints its id followed by "x3[q74]", and an untagged stack
        /// drops the bracketed part.
        /// </summary>
        public override string ToString() => Tag.IsNone ? $"{Id}x{Count}" : $"{Id}x{Count}[{Tag}]";
    }
}
