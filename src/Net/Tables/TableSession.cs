using System.Collections.Generic;
using Net.Wire;

namespace Net.Tables
{
    /// One seat of a running table.
    public struct TableSeat
    {
        /// Who sits here: a human, an NPC or nobody.
        public SeatKind Kind;
        /// The peer holding this seat.
        public ulong Peer;
        /// The account a human seat answers to.
        public string Account;
        /// Which NPC sits here.
        public uint Npc;

        public void Write(BitWriter w)
        {
            w.Bits((byte)Kind, 2);
            w.U64(Peer);
            // The account name is capped at 128 bytes on the wire.
            w.Str8(Account ?? "", 128);
            w.VarU(Npc);
        }

        public static TableSeat Read(ref BitReader r) => new()
        {
            Kind = (SeatKind)(byte)r.Bits(2),
            Peer = r.U64(),
            Account = r.Str8(128),
            Npc = r.VarU(),
        };
    }

    /// A running table on the host: its setup, seats, coins and log.
    public sealed class TableSession
    {
        /// Which of the host's tables this is.
        public WorldKey Key;
        public TableSetup Setup;
        public int Seed;
        public TableSeat[] Seats;
        public TableLedger Ledger;
        public TableLog Log;
        /// Whose turn is out, and until when - see <see cref="Awaiting"/>.
        public Awaiting? Waiting;
        /// Peers watching rather than playing.
        public readonly List<ulong> Watchers = new();

        public TableSession(WorldKey key, TableSetup setup, int seed, TableLog log = null)
        {
            Key = key;
            Setup = setup;
            Seed = seed;
            Seats = new TableSeat[setup.Seats];
            Ledger = new TableLedger(setup.Seats);
            Log = log ?? new TableLog();
            for (int i = 0; i < setup.Seats; i++)
            {
                ref TableSeat seat = ref Seats[i];
                // A seat starts with the setup's kind, or Npc when none is given. Peer, Account
                // and Npc start at their defaults.
                seat.Kind = setup.Kinds?[i] ?? SeatKind.Npc;
                Ledger.Sit(i, setup.Coins?[i] ?? 0);
            }
        }

        /// The snapshot body: key, setup, seed, the seats, the wait, the round state and the log
        /// from the round's start.
        public void WriteState(BitWriter w, float clock = 0f)
        {
            w.U64(Key.Value);
            // Setup.Write throws when the setup breaks the wire's limits.
            Setup.Write(w);
            w.U32((uint)Seed);
            // The seat count is sent again and must equal the setup's on read.
            w.Bits((uint)Seats.Length, 3);
            foreach (var seat in Seats) seat.Write(w);
            // The wait goes as time left against clock, so the reader must pass its own clock.
            Awaiting.WriteOptional(w, Waiting, clock);
            var rs = Log.RoundState;
            w.VarU((uint)(rs?.Length ?? 0));
            if (rs != null) w.Bytes(rs, 0, rs.Length);
            // Only the log from the round's start is sent.
            Log.Write(w, Log.RoundStart);
        }

        public static TableSession ReadState(ref BitReader r, float clock = 0f)
        {
            var key = new WorldKey(r.U64());
            TableSetup setup = TableSetup.Read(ref r);
            int seed = (int)r.U32();
            int seats = (int)r.Bits(3);
            if (seats != setup.Seats) throw new WireException($"table state: {seats} seats for a setup of {setup.Seats}");
            var fresh = new TableSeat[seats];
            for (int i = 0; i < seats; i++) fresh[i] = TableSeat.Read(ref r);
            Awaiting? waiting = Awaiting.ReadOptional(ref r, clock);
            uint roundN = r.VarU();
            // A round state above 1024 bytes is refused before anything is allocated.
            if (roundN > 1024) throw new WireException($"table state: a round state of {roundN} bytes");
            byte[] roundState = null;
            if (roundN > 0) { roundState = new byte[(int)roundN]; r.Bytes(roundState, 0, (int)roundN); }
            // The constructor seats the ledger from the setup's coins. The seats read here then
            // replace the ones it built.
            return new TableSession(key, setup, seed, TableLog.ReadLog(ref r, roundState)) { Seats = fresh, Waiting = waiting };
        }
    }
}
