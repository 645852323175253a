/*
 * Encodes and decodes the care view, the market listing and notices passed between the husbandry
 * server and its clients. Each Read method mirrors its Write method field for field. Optional
 * blocks are gated by a value already sent: animal fields appear only for non-pen targets, pen
 * fields only for a nonzero pen, and market line details only for a nonzero animal. Strings go
 * through a helper with a length limit of 64 that turns null into empty and back. Readers cap list
 * lengths and throw WireException when a count is too large, while the writers send whatever count
 * they hold.
 */
using System;
using System.Collections.Generic;
using RP.Husbandry;
using Net.Wire;

namespace Net.Crafting
{
    public static class HusbandryWire
    {
        public static void WriteTarget(BitWriter w, CareTarget t)
        {
            w.Bool(t.IsPen);
            w.VarU(t.Id);
        }

        public static CareTarget ReadTarget(ref BitReader r) =>
            new CareTarget { IsPen = r.Bool(), Id = r.VarU() };

        private static void Str(BitWriter w, string s) => w.Str8(s ?? "", 64);
        /// <summary>
        /// Empty strings read back as null, so null and "" cannot be told apart after a round trip.
        /// </summary>
        private static string Str(ref BitReader r) { var s = r.Str8(64); return string.IsNullOrEmpty(s) ? null : s; }

        public static void WriteView(BitWriter w, CareView v)
        {
            w.Bool(v.Exists);
            WriteTarget(w, v.Target);
            // A missing target sends only its existence flag and the target.
            if (!v.Exists) return;
            w.Bool(v.Mine);
            w.Bool(v.Owned);
            Str(w, v.OwnerName);
            if (!v.Target.IsPen)
            {
                Str(w, v.Kind);
                Str(w, v.Species);
                Str(w, v.Look);
                w.Bool(v.Female);
                w.Bool(v.Young);
                w.Bool(v.Carrying);
                w.U8(v.Hunger); w.U8(v.Thirst); w.U8(v.Comfort); w.U8(v.Health); w.U8(v.Condition);
                w.U8((byte)v.Stage);
                w.VarU((uint)v.DueInMinutes);
                w.VarU((uint)v.AgeDays);
                // GrownInMinutes is shifted up by one so that -1 can travel as an unsigned 0, and
                // anything below -1 is sent as -1. For example, 30 goes out as 31 and reads back
                // as 30.
                w.VarU((uint)(Math.Max(-1, v.GrownInMinutes) + 1));
                w.VarU((uint)v.ExtraMeat);
                w.Bool(v.Led); w.Bool(v.LedByMe);
                // Negative days are sent as 0.
                w.VarU(checked((uint)Math.Max(0, v.ShearInDays)));
                w.VarU(v.PenHere);
            }
            w.VarU(v.Pen);
            // Pen id 0 means no pen, so the whole pen block is skipped.
            if (v.Pen != 0)
            {
                w.Bool(v.Shelter); w.Bool(v.Pasture); w.Bool(v.Bedded);
                w.U8(v.Water); w.U8(v.WaterMost);
                w.U8(v.FeedUnits); w.U8(v.FeedMost);
                w.U8(v.Bedding); w.U8(v.BeddingMost);
                w.U8(v.Eggs);
                w.U8(v.Beasts); w.U8(v.BeastsMost);
                w.VarU((uint)v.FeedIn.Count);
                foreach (var (name, n) in v.FeedIn) { Str(w, name); w.VarU((uint)n); }
                w.Bool(v.Leftovers);
                w.VarU((uint)v.Eats.Count);
                foreach (var f in v.Eats) Str(w, f);
                w.U8(v.Muck);
                Counts(w, v.NestIn);
                Counts(w, v.Stored);
            }
            w.VarU((uint)v.Options.Count);
            foreach (var o in v.Options)
            {
                w.U8((byte)o.Action);
                Str(w, o.Item);
                w.VarU(checked((uint)Math.Max(0, o.Have)));
                // Seconds go out as rounded tenths, with negatives sent as 0; 2.34 s is sent as
                // 23.
                w.VarU((uint)Math.Max(0.0, Math.Round(o.Seconds * 10f)));
                // Reason strings travel as one-byte codes through HusbandryDeny.
                w.U8(HusbandryDeny.Code(o.Reason));
                w.VarU(checked((uint)Math.Max(0, o.ReadyInMinutes)));
                Str(w, o.Needs);
            }
        }

        public static CareView ReadView(ref BitReader r)
        {
            var v = new CareView { Exists = r.Bool(), Target = ReadTarget(ref r) };
            if (!v.Exists) return v;
            v.Mine = r.Bool();
            v.Owned = r.Bool();
            v.OwnerName = Str(ref r);
            if (!v.Target.IsPen)
            {
                v.Kind = Str(ref r);
                v.Species = Str(ref r);
                v.Look = Str(ref r);
                v.Female = r.Bool();
                v.Young = r.Bool();
                v.Carrying = r.Bool();
                v.Hunger = r.U8(); v.Thirst = r.U8(); v.Comfort = r.U8(); v.Health = r.U8(); v.Condition = r.U8();
                v.Stage = (AnimalStage)r.U8();
                v.DueInMinutes = (int)r.VarU();
                v.AgeDays = (int)r.VarU();
                // Reverses the +1 shift. Doing the subtraction in long lets an unsigned 0 become
                // -1 instead of wrapping.
                v.GrownInMinutes = (int)Math.Min(int.MaxValue, (long)r.VarU() - 1);
                v.ExtraMeat = (int)r.VarU();
                v.Led = r.Bool(); v.LedByMe = r.Bool();
                v.ShearInDays = (int)r.VarU();
                v.PenHere = r.VarU();
            }
            v.Pen = r.VarU();
            if (v.Pen != 0)
            {
                v.Shelter = r.Bool(); v.Pasture = r.Bool(); v.Bedded = r.Bool();
                v.Water = r.U8(); v.WaterMost = r.U8();
                v.FeedUnits = r.U8(); v.FeedMost = r.U8();
                v.Bedding = r.U8(); v.BeddingMost = r.U8();
                v.Eggs = r.U8();
                v.Beasts = r.U8(); v.BeastsMost = r.U8();
                // These caps (64 feeds, 16 eaten, 64 options, 32 counts) limit how many entries a
                // malformed message can make the reader add.
                uint nFeed = r.VarU(); if (nFeed > 64) throw new WireException("too many feeds");
                for (int i = 0; i < nFeed; i++) v.FeedIn.Add((Str(ref r), (int)r.VarU()));
                v.Leftovers = r.Bool();
                uint nEats = r.VarU(); if (nEats > 16) throw new WireException("too many feeds eaten");
                for (int i = 0; i < nEats; i++) v.Eats.Add(Str(ref r));
                v.Muck = r.U8();
                ReadCounts(ref r, v.NestIn);
                ReadCounts(ref r, v.Stored);
            }
            uint n = r.VarU();
            if (n > 64) throw new WireException("too many options");
            // Initializer members are read in the order they were written: action, item, have,
            // tenths of seconds, reason code, ready minutes, needs.
            for (int i = 0; i < n; i++)
                v.Options.Add(new CareOption
                {
                    Action = (CareAction)r.U8(), Item = Str(ref r),
                    Have = (int)r.VarU(), Seconds = r.VarU() / 10f,
                    Reason = HusbandryDeny.Of(r.U8()), ReadyInMinutes = (int)r.VarU(), Needs = Str(ref r),
                });
            return v;
        }

        private static void Counts(BitWriter w, List<(string Name, int Count)> list)
        {
            w.VarU((uint)list.Count);
            // Each name is followed by its count, with negatives sent as 0.
            foreach (var (name, n) in list) { Str(w, name); w.VarU(checked((uint)Math.Max(0, n))); }
        }
        private static void ReadCounts(ref BitReader r, List<(string Name, int Count)> into)
        {
            uint n = r.VarU();
            if (n > 32) throw new WireException("too many kinds of things");
            for (int i = 0; i < n; i++) into.Add((Str(ref r), (int)r.VarU()));
        }

        public static void WriteLines(BitWriter w, List<LivestockLine> lines)
        {
            w.VarU((uint)lines.Count);
            foreach (var l in lines)
            {
                Str(w, l.Kind);
                w.VarU(l.Animal);
                w.VarU(checked((uint)Math.Max(0, l.Price)));
                w.U8(HusbandryDeny.Code(l.Reason));
                if (l.Animal != 0)
                {
                    w.VarU(l.Pen);
                    w.U8(l.Condition);
                    w.Bool(l.Carrying);
                    w.Bool(l.Young);
                }
            }
        }

        public static List<LivestockLine> ReadLines(ref BitReader r)
        {
            uint n = r.VarU();
            if (n > 256) throw new WireException("too many lines");
            // The list is presized from the count already checked, which is at most 256.
            var lines = new List<LivestockLine>((int)n);
            for (int i = 0; i < n; i++)
            {
                var l = new LivestockLine { Kind = Str(ref r), Animal = r.VarU(), Price = (int)r.VarU(), Reason = HusbandryDeny.Of(r.U8()) };
                // Pen, condition and the two flags are present only when the line names an animal,
                // matching the writer.
                if (l.Animal != 0) { l.Pen = r.VarU(); l.Condition = r.U8(); l.Carrying = r.Bool(); l.Young = r.Bool(); }
                lines.Add(l);
            }
            return lines;
        }

        /// <summary>
        /// Market data for one actor: the lines for sale, the actor's own animals with quotes, the
        /// actor's pens with their room, and the purse.
        /// </summary>
        public sealed class MarketView
        {
            public readonly List<LivestockLine> ForSale = new List<LivestockLine>();
            public readonly List<LivestockLine> Yours = new List<LivestockLine>();
            public readonly List<(uint Pen, int Room)> Pens = new List<(uint, int)>();
            public int Purse;
        }
        public static void WriteMarket(BitWriter w, MarketView m)
        {
            WriteLines(w, m.ForSale);
            WriteLines(w, m.Yours);
            w.VarU((uint)m.Pens.Count);
            foreach (var (pen, room) in m.Pens) { w.VarU(pen); w.VarU((uint)Math.Max(0, room)); }
            // A negative purse is sent as 0.
            w.VarU((uint)Math.Max(0, m.Purse));
        }

        public static void WriteNotice(BitWriter w, HusbandryNotice n)
        {
            w.U8((byte)n.Kind);
            Str(w, n.What);
            w.VarU(checked((uint)Math.Max(0, n.Count)));
            // Count and Value are floored at 0 before the checked conversion to unsigned.
            w.VarU(checked((uint)Math.Max(0, n.Value)));
        }

        public static HusbandryNotice ReadNotice(ref BitReader r) => new HusbandryNotice
        { Kind = (HusbandryEventKind)r.U8(), What = Str(ref r), Count = (int)r.VarU(), Value = (int)r.VarU() };

        public static MarketView ReadMarket(ref BitReader r)
        {
            var m = new MarketView();
            m.ForSale.AddRange(ReadLines(ref r));
            m.Yours.AddRange(ReadLines(ref r));
            uint n = r.VarU();
            // At most 64 pens are accepted, and each pen id is followed by its room.
            if (n > 64) throw new WireException("too many pens");
            for (int i = 0; i < n; i++) m.Pens.Add((r.VarU(), (int)r.VarU()));
            m.Purse = (int)r.VarU();
            return m;
        }
    }
}
