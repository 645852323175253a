using System;
using RP.Items;

namespace Storage
{
    /// <summary>
    /// What moving a thing in or out of someone else's care amounts to, as something
    /// the law is told rather than asked.
    /// </summary>
    public struct LawCall
    {
        public StoreOffence Offence;

        /// <summary>How many things it is about; zero when there is nothing to be about.</summary>
        public int Count;

        /// <summary>What those things were worth.</summary>
        public int Worth;

        public bool Any => Offence != StoreOffence.None;

        /// <summary>
        /// For example "Theft x3 (30 d)".
        /// </summary>
        public override string ToString()
            => Offence == StoreOffence.None ? "none" : $"{Offence} x{Count} ({Worth} d)";
    }

    /// <summary>
    /// A property tag stamped onto what a thief walks away with: when it was taken,
    /// where, and who it was taken from.
    /// </summary>
    public struct StolenMark
    {
        /// <summary>
        /// A default mark has Any false and counts as no mark.
        /// </summary>
        public bool Any;
        public int Day;
        public uint Place;
        public uint Owner;

        public static StolenMark Of(int day, uint place, uint owner)
            => new StolenMark { Any = true, Day = day, Place = place, Owner = owner };
    }

    /// <summary>
    /// Whose a cell or a box is, and what moving a thing out of it amounts to. Pure
    /// data, so the tests drive it directly.
    /// </summary>
    public static class StorageLaw
    {
        /// <summary>Resolves an owner against the one taking; an owner with no id falls
        /// back to the area the box stands on, and no area at all is nobody's.</summary>
        public static Ownership Whose(StoreOwner owner, string takerId,
                                     Func<string, bool> hasRole,
                                     Func<string, bool> ownsArea,
                                     string groundArea)
        {
            // Owner and taker ids are compared as exact strings. A missing role or area callback
            // counts as not holding it, so the owner reads as Theirs.
            switch (owner.Kind)
            {
                case OwnerKind.Character:
                case OwnerKind.Account:
                    if (!string.IsNullOrEmpty(owner.Id))
                        return owner.Id == takerId ? Ownership.Mine : Ownership.Theirs;
                    break;
                case OwnerKind.Role:
                    if (!string.IsNullOrEmpty(owner.Id))
                        return hasRole?.Invoke(owner.Id) == true ? Ownership.Mine : Ownership.Theirs;
                    break;
                case OwnerKind.Area:
                    if (!string.IsNullOrEmpty(owner.Id))
                        return ownsArea?.Invoke(owner.Id) == true ? Ownership.Mine : Ownership.Theirs;
                    break;
            }

            // Reached for an unknown kind or an empty id.
            return string.IsNullOrEmpty(groundArea) ? Ownership.Nobodys
                : ownsArea?.Invoke(groundArea) == true ? Ownership.Mine : Ownership.Theirs;
        }

        /// <summary>Taking something out: only from someone else is it theft, by what it
        /// is worth.</summary>
        public static LawCall OnTake(Ownership whose, int notTheirs, int price)
        {
            // A negative price counts as 0. Worth is price times count: 3 items at 10 give 30.
            return whose != Ownership.Theirs || notTheirs <= 0
                ? default
                : new LawCall { Offence = StoreOffence.Theft, Count = notTheirs, Worth = Math.Max(0, price) * notTheirs };
        }

        /// <summary>Working a lock on someone else's box is the offence.</summary>
        public static LawCall OnPick(Ownership whose)
            => whose != Ownership.Theirs ? default : new LawCall { Offence = StoreOffence.Lockpicking };

        /// <summary>Whether taking from a box owned this way is stealing.</summary>
        public static bool TakingIsStealing(Ownership whose) => whose == Ownership.Theirs;

        /// <summary>FNV-1a over the place's name. Zero is read as unmarked, so an answer
        /// of zero is nudged off it.</summary>
        public static uint NameHash(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0u;
            unchecked
            {
                // The standard 32-bit FNV offset basis and prime, applied per UTF-16 char rather
                // than per byte.
                var h = 2166136261u;
                foreach (char c in name)
                {
                    h ^= c;
                    h *= 16777619u;
                }
                return h == 0u ? 1u : h;
            }
        }

        /// <summary>A stack stamped as stolen: never a key and never a document.</summary>
        public static ItemTag Marked(ItemTag tag, StolenMark mark)
        {
            // Without a mark the tag comes back unchanged.
            return mark.Any && !tag.IsKey && !tag.HasDocument ? tag.WithStolen(mark.Day, mark.Place, mark.Owner) : tag;
        }

        /// <summary>How many days a stolen stack stays hot.</summary>
        public static int StolenDays = 14;
        /// <summary>
        /// Hot while fewer than StolenDays days have passed: taken on day 10, it is hot on day 23
        /// and cool on day 24.
        /// </summary>
        public static bool Hot(ItemTag tag, int today) => tag.IsStolen && today - tag.StolenDay < StolenDays;
    }
}
