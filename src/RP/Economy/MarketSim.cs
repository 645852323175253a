using System;
using System.Collections.Generic;
using RP.Items;
using RP.Util;

namespace RP.Economy
{
    /// <summary>One row of the trace.</summary>
    public sealed class EconomyEvent
    {
        public EconomyEventKind Kind;
        public ulong Actor;            // a miner's stable id (0 = the world)
        public string Trader;          // the trader id (null for the miner's own rows)
        public string Item, Reason;
        public int Count;              // qty (the item count)
        public long Value;             // the money moved
        public ItemTag Tag;
        /// <summary>
        /// Trim removes the trailing space a null Reason leaves. A null Trader still leaves a
        /// double space inside.
        /// </summary>
        public override string ToString() => $"{Kind} actor={Actor} {Trader} {Item}x{Count} {Value}d {Reason}".Trim();
    }

    public sealed class MarketOutcome
    {
        public bool Ok;
        public string Reason;          // the denial reason, on Ok==false
        /// <summary>
        /// Both stay 0 on a denial, because Deny sets only Ok and Reason.
        /// </summary>
        public int Count, Total;       // what cleared; the money that left the miner's hands
        public readonly List<EconomyEvent> Events = new List<EconomyEvent>();

        /// <summary>
        /// Deny marks this outcome failed and returns it, so a caller can end with one return. The
        /// Denied event carries no count or value.
        /// </summary>
        internal MarketOutcome Deny(string reason, ulong actor, string trader, string item)
        {
            Ok = false; Reason = reason;
            Events.Add(new EconomyEvent { Kind = EconomyEventKind.Denied, Actor = actor, Trader = trader, Item = item, Reason = reason });
            return this;
        }
    }

    /// <summary>One haggle's context: the NPC's mood and the miner's skill.</summary>
    public struct HaggleContext
    {
        public double Mood;  // the customer half
        public double Skill; // the miner half
        public HaggleContext(double mood, double skill) { Mood = mood; Skill = skill; }
        public static HaggleContext Generous => new HaggleContext(1, 1);
    }
}
