/*
 * Registers three chat commands before the first scene loads: treasurykey relocks a faction's
 * chest and puts the new key in a player's bag, treasury where reports where a chest is and who
 * carries it, and bounty lists posted bounties or takes some down. Each handler returns its whole
 * reply as one string, and every refusal is a returned message rather than an exception.
 * FactionFor decides which faction a command is about. RpCommands.Rules or RpCommands.Gm then
 * gates the action before any chest or bounty is touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Net.Admin;
using UnityEngine;

namespace Net.Items
{
    // The one-line entries: the chest's lock, the chest's seat, and the
    // open bounties with their takedown. Registered for the Player role;
    // each command checks the caller's rights itself.
    public static class BountyCommands
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            CommandTable.Register("treasurykey", Net.Wire.PlayerRoles.Player,
                "treasurykey [player] [faction] - change the faction chest's lock; a fresh key to you or the player", TreasuryKey);
            CommandTable.Register("treasury", Net.Wire.PlayerRoles.Player,
                "treasury where [faction] - where the faction's chest is now", Where);
            CommandTable.Register("bounty", Net.Wire.PlayerRoles.Player,
                "bounty list | bounty clear <player> [faction] - the open bounties; take one down, its coin back to the treasury", Bounty);
        }

        // The faction a command concerns: the named one, else the caller's
        // own.
        static string FactionFor(in CommandContext ctx, string named)
        {
            // A named faction is trimmed and lowercased, so " Guild" and "guild" resolve to the
            // same key.
            if (!string.IsNullOrEmpty(named)) return named.Trim().ToLowerInvariant();
            var body = Modes.Rp.RpCommands.Caller(in ctx)?.Body;
            var mine = body != null ? Modes.Rp.FactionQuery.FactionOf(body) : null;
            // Without a name this falls back to the caller's own faction, else a fixed default, so
            // the result is never null; the rights check that follows decides whether the caller
            // may act on it.
            return !string.IsNullOrEmpty(mine) ? mine : "sasov";
        }

        /// <summary>
        /// A word is a faction if the treasury rows hold it or a chest exists for it, both looked
        /// up lowercased.
        /// </summary>
        static bool IsFaction(string word)
            => !string.IsNullOrEmpty(word) && (Interaction.Treasury.Rows.ContainsKey(word.ToLowerInvariant())
               || Interaction.Treasury.Of(word.ToLowerInvariant()) != null);

        static string TreasuryKey(in CommandContext ctx, IReadOnlyList<string> args)
        {
            string faction = null, named = null;
            foreach (var a in args)
            {
                // Arguments may come in either order: the first word that names a faction becomes
                // the faction, the first other word becomes the player, and later words are
                // ignored. "treasurykey ana guild", where guild is a faction, gives faction guild
                // and player ana.
                if (faction == null && IsFaction(a)) faction = a; else if (named == null) named = a;
            }
            var f = FactionFor(in ctx, faction);
            // Rights are checked on the resolved faction before the chest is looked up, so a
            // refused caller learns nothing about the chest.
            if (!Modes.Rp.RpCommands.Rules(in ctx, f)) return "Only the faction's leader or a GM may do that.";
            var chest = Interaction.Treasury.Of(f);
            if (chest == null) return f + " has no chest here.";
            if (chest.Disbanded) return f + " is disbanded; its chest is nobody's.";
            Player.Character keeper;
            string who;
            if (named != null)
            {
                var target = PlayerRef.Find(named, Roster.All, out string why);
                // The finder's own reason is preferred; a player found without a body gets the
                // generic message.
                if (target == null || target.Body == null) return why ?? named + " has no body here now.";
                keeper = target.Body; who = target.Name;
            }
            else
            {
                var me = Modes.Rp.RpCommands.Caller(in ctx);
                if (me == null || me.Body == null) return "Name a player to give the key to.";
                keeper = me.Body; who = me.Name;
            }
            // RekeyFor reports failure as false, and the reply then names no keeper.
            if (!chest.RekeyFor(keeper)) return "The lock could not be changed.";
            return chest.title + "'s chest has a new lock; old keys no longer fit. The new key is in " + who + "'s bag.";
        }

        static string Where(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // A bare "treasury" or any other first word gets the usage line; "where" matches
            // case-insensitively.
            if (args.Count < 1 || !string.Equals(args[0], "where", StringComparison.OrdinalIgnoreCase))
                return "Usage: treasury where [faction]";
            var f = FactionFor(in ctx, args.Count > 1 ? args[1] : null);
            if (!Modes.Rp.RpCommands.Rules(in ctx, f)) return "Only the faction's leader or a GM may do that.";
            var at = Interaction.Treasury.SeatOf(f);
            if (at == null) return f + " has no chest.";
            var chest = Interaction.Treasury.Of(f);
            var title = chest != null ? chest.title : f;
            var carry = "";
            if (chest != null && chest.Carried)
            {
                var carrier = chest.Carrier;
                var slot = Roster.ByBody(carrier);
                // The carrier is named by roster name, else by the object's name, else "somebody".
                carry = ", carried by " + (slot != null ? slot.Name : (carrier != null ? carrier.name : "somebody"));
            }
            // Only x and y of the seat are printed, with one decimal in the invariant culture, so
            // the separator is a dot whatever the machine's locale.
            return title + "'s chest is at " + at.Value.x.ToString("0.0", CultureInfo.InvariantCulture)
                + ", " + at.Value.y.ToString("0.0", CultureInfo.InvariantCulture) + carry + ".";
        }

        static string Bounty(in CommandContext ctx, IReadOnlyList<string> args)
        {
            string sub = args.Count > 0 ? args[0].ToLowerInvariant() : "list";
            if (sub == "list") return List();
            if (sub != "clear" || args.Count < 2) return "Usage: bounty list | bounty clear <player> [faction]";
            // An explicit third argument wins. Without one, a GM gets a null faction and anyone
            // else gets their own faction.
            var faction = args.Count > 2 ? args[2].Trim().ToLowerInvariant() : (Modes.Rp.RpCommands.Gm(in ctx) ? null : FactionFor(in ctx, null));
            // A null faction is allowed only to a GM; any named faction needs Rules on that
            // faction.
            if (faction == null ? !Modes.Rp.RpCommands.Gm(in ctx) : !Modes.Rp.RpCommands.Rules(in ctx, faction))
                return "Only the faction's leader or a GM may do that.";
            // The target is resolved to an account, so bounties on players who are offline can
            // still be cleared.
            var target = AccountOf(args[1]);
            if (target == null) return "No bounty is posted on " + args[1] + ".";
            int n = BountyNet.Clear(target, faction, out int refund, out string name);
            if (n == 0) return "No bounty is posted on " + args[1] + (faction != null ? " by " + faction : "") + ".";
            // With n = 1 the reply reads "1 bounty", and with n = 3 it reads "3 bounties".
            return string.Format("Took down {0} {1} on {2}; {3} back to the treasury.",
                n, n == 1 ? "bounty" : "bounties", name, Games.Money.Short(refund));
        }

        // A named player's account, online or gone - the bounty may be
        // posted on someone whose body stands elsewhere right now.
        static string AccountOf(string word)
        {
            // A roster match wins and yields its account.
            var slot = PlayerRef.Find(word, Roster.All, out _);
            if (slot != null) return slot.Account;
            // Otherwise the first posted bounty whose target name matches case-insensitively, or
            // whose target Bounties.Same accepts, gives the account.
            foreach (var b in Interaction.Bounties.All)
                if (string.Equals(b.TargetName, word, StringComparison.OrdinalIgnoreCase) ||
                    Interaction.Bounties.Same(b.Target, word)) return b.Target;
            return null;
        }

        static string List()
        {
            if (Interaction.Bounties.All.Count == 0) return "No bounties are posted.";
            // Without a world clock, 0 is passed as the current time to DaysLeft.
            double now = World.WorldClock.Instance != null ? World.WorldClock.Instance.TotalMinutes : 0;
            var lines = new List<string>();
            foreach (var b in Interaction.Bounties.All)
            {
                int days = Interaction.Bounties.DaysLeft(b, now);
                lines.Add(string.Format("#{0} {1} ({2}): {3} from {4}, {5} {6} left",
                    b.Id, b.TargetName, b.Target, Games.Money.Short(b.Denars), b.By, days, days == 1 ? "day" : "days"));
            }
            return string.Join("\n", lines);
        }
    }
}
