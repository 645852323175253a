using System;
using System.Collections.Generic;
using Core;
using Net;
using Net.Chat;
using Net.Wire;
using UI.Pixel;
using UnityEngine;
using World;

namespace Modes.Rp
{
    // Night. While it lasts every playing person can vote to sleep through it,
    // and once more than half of those in the game have chosen to, the clock
    // runs on to morning.
    public static class RpNightVote
    {
        // How long the morning takes. Long enough to read as night going by, short
        // enough that nobody wants to take it back.
        public const float RaceSeconds = 8f;

        public const int MorningHour = 8;

        /// <summary>
        /// While a vote is open the tally is sent again at least this often, even if unchanged, so
        /// a client that missed an earlier send catches up.
        /// </summary>
        private const float TellEvery = 5f;

        /// <summary>
        /// Case is ignored so one account counts once however it is spelled, matching how On
        /// compares accounts.
        /// </summary>
        private static readonly HashSet<string> For = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scratch list, because removing from For while enumerating it would throw.
        /// </summary>
        private static readonly List<string> Gone = new List<string>();

        private static bool _open;
        private static bool _toldOpen;
        /// <summary>
        /// -1 can never equal a real tally, so the first Tell always sends.
        /// </summary>
        private static int  _toldYes = -1, _toldNeeded = -1;
        private static float _tellAt;

        // What this player sees of it.
        private static bool _shownOpen, _mine;
        private static int  _yes, _needed;
        private static Popups.HeldHint _hint;

        // More than half of the players in the game; nobody when there are none.
        public static int Needed(int players)
        {
            // 1 player needs 1, 4 need 3, 5 need 3. Zero keeps Tick from ending the night with
            // nobody in the game.
            return players <= 0 ? 0 : players / 2 + 1;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            For.Clear();
            _mine = _shownOpen = _toldOpen = _open = false;
            _toldYes = _toldNeeded = -1;
            _tellAt = 0f;
            _yes = _needed = 0;
            _hint = null;
        }

        public static void RegisterNet()
        {
            Requests.Handle(122, OnVote);
            NetEvents.On(123, OnVotes, false);
        }

        // Leaving: a vote can't wait on somebody who has gone.
        public static void Left()
        {
            For.Clear();
            _open = _toldOpen = false;
            _toldYes = _toldNeeded = -1;
            Show(false, 0, 0);
        }

        // By day, or already fast-forwarding, there is nothing to decide and any
        // votes left over are set aside.
        public static void Tick()
        {
            WorldClock clock = WorldClock.Instance;
            if (clock == null) return;

            if (clock.Period != DayPeriod.Night || clock.IsFastForwarding)
            {
                // Votes are dropped only on the change from open to closed, so the next night
                // starts from none.
                if (_open) { _open = false; For.Clear(); }
                Tell(false);
                return;
            }

            _open = true;

            // Votes of those who are no longer in the game stop counting.
            Gone.Clear();
            foreach (string account in For)
                if (!On(account)) Gone.Add(account);
            foreach (string account in Gone) For.Remove(account);

            int needed = Needed(Players());
            // needed > 0 stops an empty vote from passing when no players are counted.
            if (needed > 0 && For.Count >= needed)
            {
                clock.Race(clock.MinutesUntil(MorningHour, 0), RaceSeconds);
                // Cleared before Tell, so the broadcast reports the vote closed with no votes.
                For.Clear();
                _open = false;
                ChatServer.Current?.Notice("Server", "The valley sleeps through the night.");
                Tell(true);
                return;
            }

            Tell(false);
        }

        private static int Players()
        {
            int n = 0;
            foreach (PlayerSlot p in Roster.All)
                if (p != null && !string.IsNullOrEmpty(p.Account)) n++;
            return n;
        }

        // Without this a vote once cast would stand after its player has left.
        private static bool On(string account)
        {
            foreach (PlayerSlot p in Roster.All)
                if (p != null && string.Equals(p.Account, account, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static void Tell(bool now)
        {
            int yes = For.Count;
            int needed = _open ? Needed(Players()) : 0;
            // Skips sending only when nothing has changed and, while open, the resend time has not
            // yet come.
            if (!now && _open == _toldOpen && yes == _toldYes && needed == _toldNeeded
                && (!_open || Time.unscaledTime < _tellAt))
                return;

            _toldOpen = _open;
            _toldYes = yes;
            _toldNeeded = needed;
            _tellAt = Time.unscaledTime + TellEvery;

            // The player on this machine is shown the tally directly.
            if (Authority.HasLocalPlayer) Show(_open, yes, needed);
            if (!Authority.Online) return;

            BitWriter w = BitWriter.Rent();
            w.Bool(_open);
            // Counts go out as one byte each, so the tally shown tops out at 255.
            w.U8((byte)Mathf.Clamp(yes, 0, 255));
            w.U8((byte)Mathf.Clamp(needed, 0, 255));
            NetEvents.ToAll(123, w);
            w.Return();
        }

        private static Deny OnVote(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            bool yes = args.Bool();
            return Cast(who, yes) ? Deny.None : Deny.NotAllowed;
        }

        private static bool Cast(PlayerSlot who, bool yes)
        {
            // Votes are refused outside an open night and from slots with no account.
            if (!_open || who == null || string.IsNullOrEmpty(who.Account)) return false;
            if (yes) For.Add(who.Account); else For.Remove(who.Account);
            return true;
        }

        private static void OnVotes(uint tick, ref BitReader r)
        {
            bool open = r.Bool();
            int yes = r.U8(), needed = r.U8();
            Show(open, yes, needed);
        }

        // Toggles this player's vote: counted here where the game is decided,
        // otherwise sent to the server.
        public static void Keys()
        {
            // Only acts while this player is being shown an open vote.
            if (!_shownOpen || !Controls.Down(Control.Vote)) return;

            _mine = !_mine;
            Hint();
            if (Authority.Decides)
            {
                Cast(Roster.Local, _mine);
                return;
            }

            BitWriter w = BitWriter.Rent();
            w.Bool(_mine);
            Requests.Send(122, w);
            w.Return();
        }

        private static void Show(bool open, int yes, int needed)
        {
            // Closing clears this player's own vote, so the next night starts unvoted.
            if (!open) _mine = false;
            bool changed = open != _shownOpen || yes != _yes || needed != _needed;

            _shownOpen = open;
            _yes = yes;
            _needed = needed;

            if (changed) Hint();
        }

        private static void Hint()
        {
            _hint?.Done();
            _hint = null;
            if (!_shownOpen) return;

            string tally = _yes + "/" + _needed;
            _hint = _mine
                ? Popups.Hint(Loc.F("Sleeping through the night: {0}. Take it back with", tally), () => new[] { Controls.Cap(Control.Vote) }, "")
                : Popups.Hint(Loc.F("Night. Vote to sleep through it ({0}):", tally), () => new[] { Controls.Cap(Control.Vote) }, "");
        }
    }
}
