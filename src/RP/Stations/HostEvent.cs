/*
 * Holds one host-side station happening as public fields (actor, station, owner, item, count, tag,
 * quality, value, reason and named part stacks), with a one-line text form.
 */
using System.Collections.Generic;
using RP.Items;

namespace RP.Stations
{
    /// <summary>something that happened at a station on the host</summary>
    public struct HostEvent
    {
        public HostEventKind Kind;
        public ulong Actor;
        public ulong Station;
        public ulong Owner;
        public string Item;
        public int Count;
        public ItemTag Tag;
        public int Quality;
        public int Value;
        public string Reason;
        public Dictionary<string, ItemStack> Parts;

        /// <summary>
        /// A null or empty Reason would leave a trailing space; Trim removes it.
        /// </summary>
        public override string ToString() => $"{Kind} actor={Actor} {Item}x{Count} {Reason}".Trim();
    }
}
