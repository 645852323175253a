using System;
using System.Collections.Generic;

namespace Net.Tables
{
    /// What a peer's half of a table does.
    public sealed class TableReplica : ITableAuthority
    {
        public readonly TableLog Log;
        private int next;
        public Awaiting? Waiting;
        /// Decisions received from the host and not yet replayed.
        public int Ahead => Log.Count - next;
        public readonly Queue<TableAct> Outbox = new();

        /// Set when the log no longer matches what the game asks for; the replica then stops.
        public bool Desynced { get; private set; }
        /// Why it desynced, in a line.
        public string Problem { get; private set; }
        /// The last act sent, so the same act is not queued twice.
        private TableAct? sent;

        /// Adds a decision from the host to the log.
        public bool Receive(in Decision d) => Log.Add(d);

        public TableReplica(TableLog log = null) => Log = log ?? new TableLog();

        public bool Recorded => true;
        public System.Random House => null;
        /// <summary>
        /// The cast wraps like the log's seqs. For example, FirstSeq 65530 with next 10 gives 4.
        /// </summary>
        public ushort NextSeq => (ushort)(Log.FirstSeq + next);

        /// Replays the log: the next decision must be for this seat and kind and allowed here,
        /// or the replica desyncs.
        public bool Decide(ITableSeats table, int seat, DecisionKind kind, Func<int> ai, out int value)
        {
            value = 0;
            // Nothing clears Desynced, so a replica that desyncs never replays again.
            if (Desynced || next >= Log.Count) return false;   // hold until the host's next decision arrives
            Decision d = Log[next];
            if (d.Seat != seat || d.Kind != kind)
                return Desync($"asked for seat {seat} {kind} at #{d.Seq}, the log has {d}");
            // House decisions have no seat to check against, so only the value's validity is
            // checked.
            if (Decisions.ByHouse(kind) ? !Decisions.Valid(kind, d.Value) : !table.Legal(seat, kind, d.Value))
                return Desync($"the log's {d} is not possible here");
            // Next advances only after both checks, so a desync leaves it on the entry that
            // failed.
            next++;
            value = d.Value;
            return true;
        }

        private bool Desync(string problem)
        {
            Desynced = true;
            Problem = problem;
            return false;
        }

        /// A human's act, queued for the host once per decision.
        public void Act(ITableSeats table, int seat, DecisionKind kind, int value)
        {
            var a = new TableAct(NextSeq, seat, kind, value);
            // Only an identical act for the same decision is dropped. A changed value is sent
            // again.
            if (sent is { } s && s.ExpectSeq == a.ExpectSeq && s.Seat == seat && s.Kind == kind && s.Value == value)
                return;   // already sent
            sent = a;
            Outbox.Enqueue(a);
        }

        /// Drops the replayed part of the log at the end of a round.
        public void Round(ITableSeats table)
        {
            // NextSeq is read before trimming, and next restarts at 0 because it counts from
            // FirstSeq. Received decisions not yet replayed stay.
            Log.TrimBefore(NextSeq);
            next = 0;
        }
    }
}
