using System;
using System.Collections.Generic;
using RP.Crafting;
using RP.Items;

namespace RP.Weapons
{
    /// <summary>What can be worked from which parts, what it becomes, and what it costs - the
    /// world's judgement of a forged weapon, over a <see cref="PartsBook"/>.</summary>
    public static class WeaponRules
    {
        /// <summary>Why a build will not be worked - a <see cref="FitReason"/> code - or null when
        /// it fits.</summary>
        public static string Check(PartsBook book, WeaponBuild b)
        {
            // A null build counts as a missing part.
            if (b == null) return FitReason.Missing;
            // Any kind but Hafted is checked as a sword.
            return b.Kind == BuildKind.Hafted ? CheckHafted(book, b) : CheckSword(book, b);
        }

        static string CheckSword(PartsBook book, WeaponBuild b)
        {
            if (!b.Blade.IsSet) return FitReason.NoBlade;
            BladeFrame frame = book.Frame(b.Blade.Id);
            if (frame == null)
                return book.SlotOf(b.Blade.Id).HasValue ? FitReason.WrongSlot : FitReason.Unknown;
            // The first failing slot, in this order, decides the reason, and later slots go
            // unchecked.
            foreach (PartSlot slot in new[] { PartSlot.Guard, PartSlot.Grip, PartSlot.Pommel })
            {
                PartRef r = b[slot];
                if (!r.IsSet) return FitReason.Missing;
                PartSlot? at = book.SlotOf(r.Id);
                if (!at.HasValue) return FitReason.Unknown;
                if (at != slot) return FitReason.WrongSlot;
                // Tang is tested before the blade's list of allowed parts, so a part of the wrong
                // tang reports the tang.
                if (book.Part(r.Id).Tang != frame.Tang)
                    return frame.Tang == "flat" ? FitReason.FlatTang : FitReason.NarrowTang;
                if (!frame.Allowed(slot).ContainsKey(r.Id))
                {
                    switch (slot)
                    {
                        case PartSlot.Grip: return FitReason.GripFit;
                        case PartSlot.Guard: return FitReason.GuardFit;
                        default: return FitReason.PommelBalance;
                    }
                }
            }
            // The scabbard is optional. It only has to be a scabbard, not to suit the blade.
            if (b.Scabbard.IsSet)
            {
                PartSlot? at = book.SlotOf(b.Scabbard.Id);
                if (!at.HasValue) return FitReason.Unknown;
                if (at != PartSlot.Scabbard) return FitReason.WrongSlot;
            }
            return null;
        }

        static string CheckHafted(PartsBook book, WeaponBuild b)
        {
            if (!b.Head.IsSet) return FitReason.NoHead;
            if (!b.Haft.IsSet) return FitReason.Missing;
            PartSlot? headAt = book.SlotOf(b.Head.Id);
            PartSlot? haftAt = book.SlotOf(b.Haft.Id);
            if (!headAt.HasValue || !haftAt.HasValue) return FitReason.Unknown;
            if (headAt != PartSlot.Head || haftAt != PartSlot.Haft) return FitReason.WrongSlot;
            // The rules run first to give the specific reason. A pair that no rule forbids still
            // needs a hafting in the book.
            string why = HaftingRule(book, b.Head.Id, b.Haft.Id);
            if (why == null)
            {
                if (book.HaftingOf(b.Head.Id, b.Haft.Id) != null) return null;
                why = FitReason.NoPattern;
            }
            return why;
        }

        /// <summary>Whether a head goes on a haft by the rules of sockets, langets and length; null
        /// when nothing forbids it.</summary>
        public static string HaftingRule(PartsBook book, string headId, string haftId)
        {
            HeadDef head = book.Head(headId);
            HaftDef haft = book.Haft(haftId);
            if (head == null || haft == null) return FitReason.Unknown;
            // Socket and langet heads take only their own hafts. A plain head refuses both of
            // those hafts, and only then is length weighed.
            if (head.Socket == "socket") return haft.For == "socket" ? null : FitReason.SpearSocket;
            if (head.Socket == "langets") return haft.For == "langets" ? null : FitReason.NeedsLangets;
            if (haft.For == "socket") return FitReason.ShaftTooSlender;
            if (haft.For == "langets") return FitReason.LangetsForWarHeads;
            if (head.Light && haft.Long) return FitReason.TooLight;
            if (head.Kind == "pick" && !haft.Long) return FitReason.PickNeedsLong;
            return null;
        }

        /// <summary>The prefab a build becomes: its hafting's for a hafted weapon, its blade frame's
        /// for a sword.</summary>
        public static string PrefabOf(PartsBook book, WeaponBuild b)
        {
            if (b == null) return null;
            // This is null when the book has no hafting for the pair.
            if (b.Kind == BuildKind.Hafted) return book.HaftingOf(b.Head.Id, b.Haft.Id)?.Prefab;
            return book.Frame(b.Blade.Id)?.Prefab;
        }

        /// <summary>The build's quality, capped by its material's rule, 0-100.</summary>
        public static int QualityOf(PartsBook book, WeaponBuild b)
        {
            if (b == null) return 0;
            MaterialRule rule = b.Iron ? book.Iron : book.Steel;
            // Clamped to 0-100 and to the cap, so quality 90 under a cap of 70 gives 70.
            return Math.Max(0, Math.Min(Math.Min(100, rule.QCap), b.Quality));
        }

        /// <summary>What the build is worth: its parts' prices, the main part at the capped
        /// quality, times the book's assembly factor.</summary>
        public static int Price(PartsBook book, WeaponBuild b, ItemDefs items)
        {
            if (b == null || items == null) return 0;
            PartSlot main = b.Kind == BuildKind.Hafted ? PartSlot.Head : PartSlot.Blade;
            double sum = 0;
            foreach (PartSlot slot in WeaponBuild.SlotsOf(b.Kind))
            {
                PartRef r = b[slot];
                if (!r.IsSet) continue;
                ItemTag tag = r.Tag;
                // Only the main part is repriced. Its tag keeps flags, doc id and maker and zeroes
                // the rest.
                if (slot == main && tag.HasQuality)
                    tag = new ItemTag(tag.Flags, QualityOf(book, b), tag.DocId, tag.Maker, 0u, 0, 0u, 0u, 0u, 0);
                sum += items.PriceAt(r.Id, tag);
            }
            // The sum is rounded once, after the factor. 101 at 1.25 is 126.25, giving 126, and a
            // half goes away from zero.
            return (int)Math.Round(sum * book.AssemblyPriceFactor, MidpointRounding.AwayFromZero);
        }

        /// <summary>A sword made to fit: each hilt part that does not fit the blade swapped for the
        /// blade's default, a scabbard that is none swapped for the first one by name. The build
        /// itself when it already fits; null when it cannot be mended.</summary>
        public static WeaponBuild Mend(PartsBook book, WeaponBuild b)
        {
            if (b == null) return null;
            // A fitting build comes back as the argument itself, so changes to the result reach
            // it.
            if (Check(book, b) == null) return b;
            BladeFrame frame = b.Kind == BuildKind.Sword ? book.Frame(b.Blade.Id) : null;
            // Only a sword with a known blade can be mended.
            if (frame == null) return null;
            WeaponBuild c = b.Clone();
            PartSlot[] slots = { PartSlot.Guard, PartSlot.Grip, PartSlot.Pommel };
            for (int i = 0; i < slots.Length; i++)
            {
                PartRef r = c[slots[i]];
                HiltPart part = book.Part(r.Id);
                bool fits = part != null && part.Slot == slots[i] && part.Tang == frame.Tang
                            && frame.Allowed(slots[i]).ContainsKey(r.Id);
                // frame.Default is indexed in the order guard, grip, pommel. The old part's tag
                // goes onto the replacement.
                if (!fits) c[slots[i]] = new PartRef(frame.Default[i], r.Tag);
            }
            if (c.Scabbard.IsSet && book.SlotOf(c.Scabbard.Id) != PartSlot.Scabbard)
            {
                string first = null;
                // The ordinally smallest id is taken, whatever the order of book.Scabbards. With
                // none, the scabbard is dropped.
                foreach (string s in book.Scabbards)
                    if (first == null || string.CompareOrdinal(s, first) < 0) first = s;
                c.Scabbard = first == null ? default : new PartRef(first, c.Scabbard.Tag);
            }
            // The build is checked again because the blade's defaults need not fit either.
            return Check(book, c) == null ? c : null;
        }

        /// <summary>Why an anvil's parts will not be worked for this recipe, or null when they fit.</summary>
        public static string Fit(PartsBook book, Recipe r, IReadOnlyDictionary<string, ItemStack> parts)
        {
            WeaponBuild b = WeaponBuild.FromParts(parts);
            // No blade and head, or both, read as a missing part.
            if (b == null) return FitReason.Missing;
            // The recipe's Result asks for a kind. A build of the other kind is refused with the
            // code for the part that kind lacks.
            if (r != null && r.Result == "hafted" && b.Kind != BuildKind.Hafted) return FitReason.NoHead;
            if (r != null && r.Result == "composed" && b.Kind != BuildKind.Sword) return FitReason.NoBlade;
            return Check(book, b);
        }

        /// <summary>What an anvil's parts make - the build's text, its prefab and its price - or
        /// null when they do not fit.</summary>
        public static AssemblyMade Assemble(PartsBook book, ItemDefs items, IReadOnlyDictionary<string, ItemStack> parts)
        {
            WeaponBuild b = WeaponBuild.FromParts(parts);
            // The reason is not kept here; Fit gives it for the same parts.
            if (b == null || Check(book, b) != null) return null;
            return new AssemblyMade { Build = b.ToText(), Thing = PrefabOf(book, b), Price = Price(book, b, items) };
        }
    }
}
