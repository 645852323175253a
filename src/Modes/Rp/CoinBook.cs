using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Interaction;
using Net;
using Net.Admin;
using Net.Npcs;
using Net.Wire;
using Player;
using RP.Economy;
using Saving;
using World;
using Games;
using UnityEngine;

namespace Modes.Rp
{
    /// <summary>The coin book: the coins the game makes, the coins that leave it, the coins that change hands,
    /// and what merchants are holding, kept day by day.</summary>
    public static class CoinBook
    {
        public const string LedgerSection = "coinledger";
        public const string PursesSection = "purses";
        public const string SoldSection = "soldlately";
        public const string EconomyCommand = "economy";

        /// <summary>Plugs the ledger, the purse book and the recent sales in at load, and registers their commands.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // The hooks are set before the first scene loads. Without a world clock the day is 0
            // and the minute count is 0.
            CoinLedger.Shared.Today = () => Today();
            // Each ledger log line also carries what the merchants hold at that moment.
            CoinLedger.Shared.Log = line => Debug.Log(line + "; " + MerchantsHold());
            CoinLedger.Shared.Warn = line => Debug.LogWarning(line);
            PurseBook.Shared.Today = () => Today();
            SoldLately.Shared.Minutes = () => WorldClock.Instance != null ? WorldClock.Instance.TotalMinutes : 0;
            Stores.Register(new Ledger());
            Stores.Register(new Purses());
            Stores.Register(new Sold());
            CommandTable.Register("ledger", PlayerRoles.Gm, "ledger [days] | ledger purses - coin made and gone by source, today and the days before (the last 30 are kept); every merchant's coin",
                Command);
            CommandTable.Register(EconomyCommand, PlayerRoles.Player, "economy [days] - the coin ledger's last game days (3 unless said) and every merchant's purse, with the coin held for jobs and for goods left with merchants (GM/dev)",
                Economy);
        }

        /// <summary><c>/economy</c>: the coin made and gone over the last days, the coin held for jobs and for goods
        /// left with merchants, and every merchant's purse.</summary>
        private static string Economy(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // The command is registered at player level, so the GM or dev check is made here.
            if (!RpCommands.Gm(ctx)) return "Only a GM or a dev may do that.";
            int days = 3;
            // A word that does not parse leaves days at 0 and gets the usage line, as does zero or
            // less.
            if (args.Count > 0 && (!int.TryParse(args[0], out days) || days < 1)) return "economy [days]";
            CoinLedger ledger = CoinLedger.Shared;
            // Clamped to the days the ledger keeps. With today 10 and 3 days, the loop below
            // covers days 8, 9 and 10.
            days = Mathf.Clamp(days, 1, ledger.KeepDays);
            int today = Today();
            // A negative Since shows as 0. The "+#,0;-#,0;0" format signs the balance: 1,500 made
            // and 2,000 gone prints "-500"; equal totals print "0".
            var sb = new System.Text.StringBuilder($"[economy] day {today}: since day {Mathf.Max(0, ledger.Since)} {ledger.MadeTotal:#,0} d made, {ledger.GoneTotal:#,0} d gone, "
                + $"{ledger.MadeTotal - ledger.GoneTotal:+#,0;-#,0;0} d with the players");
            for (int day = today - days + 1; day <= today; day++)
            {
                CoinDay d = ledger.Day(day);
                // Unlike /ledger, a day with no record still gets a line here.
                sb.Append('\n').Append(d != null ? ledger.Line(d) + (day == today ? " (so far)" : "") : $"day {day}: nothing made or gone");
            }
            long held = 0;
            // Only taken jobs count as held. The sum is a long so many int payments cannot
            // overflow it.
            foreach (RP.Jobs.Job job in JobsNet.Board.All) if (job.State == RP.Jobs.JobState.Taken) held += job.Pay;
            sb.Append('\n').Append($"held for jobs under way {held:#,0} d; held for sellers of goods left with merchants {PlayerTradeNet.Shelves.Held:#,0} d "
                + $"in {PlayerTradeNet.Shelves.Lots} lot(s)");
            sb.Append('\n').Append(PurseList());
            return sb.ToString();
        }

        /// <summary>
        /// Runs before Boot and clears the shared books, since statics can outlive a play session
        /// when the editor skips domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            CoinLedger.Shared.Clear();
            PurseBook.Shared.Clear();
        }

        private static int Today() => WorldClock.Instance != null ? WorldClock.Instance.Day : 0;

        /// <summary>The account whose body earned the coin, when a player earned it; null otherwise.</summary>
        private static string AccountOf(Character who) => who is PlayerMovement pm ? Roster.ByBody(pm)?.Account : null;

        /// <summary>Coin the game made for <paramref name="to"/> by <paramref name="source"/>.</summary>
        public static void Made(string source, int denars, Character to = null) { if (denars > 0 && Authority.Decides) CoinLedger.Shared.Made(source, denars, AccountOf(to)); }

        /// <summary>Coin the game took off <paramref name="from"/> for <paramref name="source"/>.</summary>
        public static void Gone(string source, int denars, Character from = null) { if (denars > 0 && Authority.Decides) CoinLedger.Shared.Gone(source, denars, AccountOf(from)); }

        /// <summary>Coin that changed hands, neither made nor gone.</summary>
        public static void Moved(string source, int denars) { if (denars > 0 && Authority.Decides) CoinLedger.Shared.Moved(source, denars); }

        /// <summary>Value in whole denars of an item; 0 for one with no price.</summary>
        public static int WorthOf(string id)
        {
            // The first matching entry wins; an id not listed is worth 0.
            foreach ((string itemId, int denars) in Money.Coins) if (itemId == id) return denars;
            return 0;
        }

        /// <summary>The key that names an NPC's purse, or null when the body keeps none (a player or a bandit).
        /// A tracked NPC is keyed by its track, a placed one by its save id, anyone else by name and home position.</summary>
        public static string PurseKeyOf(Character who)
        {
            // Players and bandits keep no purse and get null.
            if (who == null || who is PlayerMovement || who.faction == Core.Enums.Faction.Bandit) return null;
            string track = NpcNet.TrackOf(who.gameObject)?.Key;
            if (!string.IsNullOrEmpty(track)) return track;
            string id = SaveId.Of(who.gameObject);
            if (!string.IsNullOrEmpty(id)) return "s:" + id;
            // An NpcBrain is keyed by its home, not where it stands, so its key holds while it
            // wanders.
            Vector2 at = who is NpcBrain brain ? brain.Home : (Vector2)who.transform.position;
            // The position is rounded to cells of 4 units. A home at (9.9, 0.4) gives "@2,0", so
            // small shifts keep the same key.
            return "n:" + who.name + "@" + Mathf.RoundToInt(at.x / 4f) + "," + Mathf.RoundToInt(at.y / 4f);
        }

        /// <summary>Coin currently held in merchants' purses, in total and in how many purses.</summary>
        private static string MerchantsHold()
        {
            long held = 0;
            int purses = 0;
            foreach (MerchantState state in MerchantState.Known) { held += state.Purse; purses++; }
            return $"merchants hold {held:#,0} d in {purses} purse(s)";
        }

        private static string PurseList()
        {
            var sb = new System.Text.StringBuilder("[ledger] ").Append(MerchantsHold());
            var rows = new List<MerchantState>(MerchantState.Known); // ordinal, not culture: stable across machines and engines
            rows.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            foreach (MerchantState state in rows)
                sb.Append('\n').Append(state.Key).Append(" (").Append(state.Kind.Id).Append(state.Kind.Place.Length > 0 ? "@" + state.Kind.Place : "").Append("): ")
                  .Append(state.Purse).Append(" d of ").Append(state.Kind.Purse).Append(" a day, most ").Append(state.Kind.PurseMax).Append(", day ").Append(state.Day);
            return sb.ToString();
        }

        private static string Command(in CommandContext ctx, IReadOnlyList<string> args)
        {
            CoinLedger ledger = CoinLedger.Shared;
            int days = 2;
            // "purses" is checked before the number, so it is never read as a bad day count.
            if (args.Count > 0 && args[0] == PursesSection) return PurseList();
            if (args.Count > 0 && (!int.TryParse(args[0], out days) || days < 1)) return "ledger [days]";
            days = Mathf.Clamp(days, 1, ledger.KeepDays);
            int today = Today();
            var sb = new System.Text.StringBuilder();
            for (int day = today - days + 1; day <= today; day++)
            {
                CoinDay d = ledger.Day(day);
                // Days with nothing made or gone are left out. Only if all are empty is the totals
                // line shown.
                if (d == null) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(ledger.Line(d)).Append(day == today ? " (so far)" : "");
            }
            return sb.Length > 0
                ? sb.ToString()
                : $"[ledger] no coin made or gone in the last {days} day(s); since day {Mathf.Max(0, ledger.Since)} "
                + $"{ledger.MadeTotal - ledger.GoneTotal:+#,0;-#,0;0} d";
        }

        /// <summary>The coin book's ledger in the common saving list.</summary>
        private sealed class Ledger : IStoreSection
        {
            public string Key => LedgerSection;
            public JToken Capture()
            {
                // Only the deciding side saves the ledger; elsewhere the section is null.
                if (!Authority.Decides) return null;
                // Roll runs before Capture, so the save holds the ledger as rolled.
                CoinLedger.Shared.Roll();
                return CoinLedger.Shared.Capture();
            }
            /// <summary>
            /// Only phase 0 restores; later phases do nothing.
            /// </summary>
            public void Restore(JToken data, int phase) { if (phase == 0) CoinLedger.Shared.Restore(data); }
        }

        /// <summary>The recent sales in the common saving list.</summary>
        private sealed class Sold : IStoreSection
        {
            public string Key => SoldSection;
            public JToken Capture() => Authority.Decides ? SoldLately.Shared.Capture() : null;
            public void Restore(JToken data, int phase) { if (phase == 0) SoldLately.Shared.Restore(data); }
        }

        /// <summary>The purse book in the common saving list.</summary>
        private sealed class Purses : IStoreSection
        {
            public string Key => PursesSection;
            public JToken Capture() => Authority.Decides ? PurseBook.Shared.Capture() : null;
            public void Restore(JToken data, int phase) { if (phase == 0) PurseBook.Shared.Restore(data); }
        }
    }
}
