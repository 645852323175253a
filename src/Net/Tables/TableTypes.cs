/*
 * Declares the contract between tables and whatever decides their moves: decision kinds, event and
 * request codes, seat and table kinds, and two interfaces. Each method of ITableAuthority takes
 * the ITableSeats it works on, so one authority object is not tied to a single table.
 */
using System;

namespace Net.Tables
{
    /// <summary>
    /// Values sit in two blocks, 0 to 4 and 16 to 23, with 5 to 15 unassigned.
    /// </summary>
    public enum DecisionKind : byte
    {
        None = 0,
        Shuffle = 1,
        Roll = 2,
        Suspicion = 3,
        PackOffer = 4,
        Card = 16,
        Suit = 17,
        Stake = 18,
        Cover = 19,
        Throw = 20,
        Stand = 21,
        Dice = 22,
        Again = 23,
    }

    /// <summary>
    /// Tables use event codes 80-83. Other modules use 1-12 (core), 192-196 (Zenrilin), 216-217 (mods)
    /// and 240-246 (test sim). A new code must not collide with these.
    /// </summary>
    public static class EvTables
    {
        public const byte TableState = 80;
        public const byte Decision = 81;
        public const byte Seated = 82;
        public const byte Settle = 83;
    }

    public interface ITableAuthority
    {
        bool Recorded { get; }
        Random House { get; }
        /// <summary>
        /// The AI choice comes as a delegate, so the authority can call it only when it needs a
        /// value; the chosen value comes back through the out parameter.
        /// </summary>
        bool Decide(ITableSeats table, int seat, DecisionKind kind, Func<int> ai, out int value);
        void Act(ITableSeats table, int seat, DecisionKind kind, int value);
        void Round(ITableSeats table);
    }

    public interface ITableSeats
    {
        int SeatCount { get; }
        bool IsHuman(int seat);
        bool Legal(int seat, DecisionKind kind, int value);
        float Clock { get; }
        byte[] RoundState();
    }

    public static class ReqTables
    {
        /// <summary>
        /// These request numbers reuse 80 to 83, the same numbers EvTables gives its events.
        /// </summary>
        public const byte Sit = 80;
        public const byte Leave = 81;
        public const byte Act = 82;
        public const byte Watch = 83;
    }

    public enum SeatKind : byte
    {
        Empty = 0,
        Human = 1,
        Npc = 2,
        House = 3,
    }

    public enum TableKind : byte
    {
        Hazard = 0,
        Karnoffel = 1,
        Prsi = 2,
        Ambsace = 3,
    }
}
