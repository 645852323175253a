using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Net.Wire;

namespace Net.Tables
{
    /// What the host's half of a table does.
    public sealed class TableHost : ITableAuthority
    {
        public readonly TableLog Log;
        public bool Strict;
        /// Raised when a queued act turns out not to be allowed.
        public event Action<TableAct> ActRefused;
        /// Raised when the host starts waiting on a new decision.
        public event Action<Awaiting> Waits;

        /// Acts refused by the game's rules.
        public int Refused { get; private set; }

        /// How many decisions an act may lag behind the log and still be queued.
        public const int ActWindow = 256;
        /// How many problems are kept; the oldest goes first.
        public const int KeptProblems = 32;
        public readonly List<string> Problems = new();
        /// How long a human seat may take over a decision before the AI answers for it.
        public Func<DecisionKind, float> TurnSeconds = Decisions.TurnSeconds;
        public int TimedOut { get; private set; }

        private Awaiting? waiting;
        /// <summary>
        /// Queued acts, at most one per seat and kind.
        /// </summary>
        private readonly List<TableAct> _acts = new();
        private readonly HashSet<int> _away = new();

        public TableHost(TableLog log = null, int? houseSeed = null)
        {
            Log = log ?? new TableLog();
            // A given seed makes the house's draws repeatable. Without one, the seed comes from
            // the system's cryptographic generator.
            House = new System.Random(houseSeed ?? SecretSeed());
        }

        private static int SecretSeed()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        public bool Recorded => true;
        public System.Random House { get; }
        public Awaiting? Waiting => waiting;
        public bool Full => Log.Full;

        /// Away seats are answered by the AI.
        public void SetAway(int seat, bool away)
        {
            if (away) _away.Add(seat);
            else _away.Remove(seat);
        }

        public bool IsAway(int seat) => _away.Contains(seat);

        /// Answers a decision: the AI for the house, NPCs and away seats; otherwise a queued act
        /// the rules allow, or the AI once the seat's time has run out. False while still waiting.
        public bool Decide(ITableSeats table, int seat, DecisionKind kind, Func<int> ai, out int value)
        {
            value = 0;
            // A full log takes no more decisions, and the caller keeps waiting.
            if (Log.Full) return false;
            if (Decisions.ByHouse(kind) || !table.IsHuman(seat) || _away.Contains(seat))
            {
                value = ai();
                // The AI's answer is checked against the rules only when Strict is set, and Take
                // never checks house kinds.
                Take(table, seat, kind, value, Strict);
                return true;
            }
            for (int i = 0; i < _acts.Count; i++)
            {
                TableAct a = _acts[i];
                if (a.Seat != seat || a.Kind != kind) continue;
                // The act is dropped before it is checked, so a refused act is never tried again
                // and the seat must send a new one.
                _acts.RemoveAt(i);
                // An act whose seat and kind have had a decision since its seq is stale.
                if (Seq.Diff(a.ExpectSeq, Log.FirstSeq) < 0 || Log.HasSince(a.ExpectSeq, seat, kind)) break;
                if (table.Legal(seat, kind, a.Value))
                {
                    value = a.Value;
                    // Legal has just passed, so Take is not asked to check again.
                    Take(table, seat, kind, value, false);
                    return true;
                }
                Refused++;
                if (Strict) Problem($"#{Log.NextSeq}: refused {a} - not allowed now");
                ActRefused?.Invoke(a);
                // Only the first match is looked at, since Offer keeps one act per seat and kind.
                break;
            }
            // A new wait starts only when the decision changes, so the deadline is not pushed
            // back every tick.
            if (waiting is not { } mine || mine.Seat != seat || mine.Kind != kind || mine.Seq != Log.NextSeq)
            {
                waiting = new Awaiting(seat, kind, Log.NextSeq, table.Clock + TurnSeconds(kind));
                Waits?.Invoke(waiting.Value);
            }
            // A TurnSeconds of 0 or less lets the AI answer on the first call.
            if (table.Clock >= waiting.Value.Deadline)
            {
                value = ai();
                TimedOut++;
                Take(table, seat, kind, value, Strict);   // range by the game's rules like any other
                return true;
            }
            value = 0;
            return false;
        }

        /// Appends a decision to the log, noting a problem when checked and the rules refuse it.
        private void Take(ITableSeats table, int seat, DecisionKind kind, int value, bool check)
        {
            if (check && !Decisions.ByHouse(kind) && !table.Legal(seat, kind, value))
                Problem($"#{Log.NextSeq}: seat {seat} {kind} {value} is not allowed by the game's rules");
            Log.Append(seat, kind, value);
            // Clearing the wait lets the next decision start its own deadline.
            waiting = null;
        }

        private void Problem(string text)
        {
            // Only the newest KeptProblems entries are kept.
            if (Problems.Count >= KeptProblems) Problems.RemoveAt(0);
            Problems.Add(text);
        }

        public void Act(ITableSeats table, int seat, DecisionKind kind, int value)
            => Offer(new TableAct(Log.NextSeq, seat, kind, value));

        /// Queues a player's act for its decision; a newer act for the same seat and kind
        /// replaces the older one.
        public bool Offer(in TableAct act)
        {
            // ExpectSeq wraps: an act outside the window, from before the log's start or already
            // answered is never queued.
            int ahead = Seq.Diff(Log.NextSeq, act.ExpectSeq);
            // A house decision is never taken from a player, and an act whose seat and kind
            // already have a decision since its seq is stale.
            if (Decisions.ByHouse(act.Kind) || ahead < 0 || ahead > ActWindow
                || Seq.Diff(act.ExpectSeq, Log.FirstSeq) < 0 || Log.HasSince(act.ExpectSeq, act.Seat, act.Kind)) return false;
            for (int i = 0; i < _acts.Count; i++)
            {
                if (_acts[i].Seat == act.Seat && _acts[i].Kind == act.Kind)
                { _acts[i] = act; return true; }   // the newest answer stands
            }
            _acts.Add(act);
            return true;
        }

        public int Pending => _acts.Count;

        /// Trims the log before the round's start and marks a new round with the table's state.
        public void Round(ITableSeats table)
        {
            // The log is trimmed to the round start as it stands before the new round is marked.
            Log.TrimBefore(Log.RoundStart);
            Log.MarkRound(table.RoundState());
        }
    }
}
