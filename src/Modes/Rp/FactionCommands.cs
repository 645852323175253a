using System;
using System.Collections.Generic;
using Net.Admin;
using Net.Wire;
using UnityEngine;

namespace Modes.Rp
{
	/// <summary>
	/// The faction commands - rank, faction and alliance - registered with the admin command table.
	/// They answer only while the RP world decides (`FactionWorld.Deciding`), and every act on a
	/// faction needs its leader or a GM (`RpCommands.Rules`).
	/// </summary>
	public static class FactionCommands
	{
		/// <summary>
		/// Every command returns this while FactionWorld.Deciding is false.
		/// </summary>
		const string NotHere = "Factions are kept in the RP world only.";

		/// <summary>Registers the faction commands.</summary>
		public static void Register()
		{
			CommandTable.Register("rank", PlayerRoles.Player,
				"rank <player> <none|member|captain|commander|leader> [faction] - a member's rank; leader hands the leadership over", Rank);
			CommandTable.Register("faction", PlayerRoles.Player,
				"faction list | info [faction] | add <player> [faction] | remove <player> [faction] - the factions; take in or put out", Faction);
			CommandTable.Register("alliance", PlayerRoles.Player,
				"alliance end <faction> [faction2] - break an alliance", Alliance);
		}

		static FactionBook Book => FactionWorld.Book;

		//  rank <player> <none|member|captain|commander|leader> [faction]
		//
		//  Leader hands the leadership over; every other rank is a placing.

		static string Rank(in CommandContext ctx, IReadOnlyList<string> args)
		{
			// The world is checked before the arguments, so outside the RP world even a bare
			// command gets NotHere.
			if (!FactionWorld.Deciding) return NotHere;
			if (args.Count < 2)
				return "rank <player> <none|member|captain|commander|leader> [faction]";
			// The faction is found first because permission is judged on it and Who searches its
			// members and askers. A caller who does not rule it is refused before the rank word or
			// player is read.
			var faction = FactionFor(in ctx, args.Count > 2 ? args[2] : null, out var why);
			if (faction == null) return why;
			if (!RpCommands.Rules(in ctx, faction.Id))
				return "Only the faction's leader or a GM may do that.";
			if (!RankFrom(args[1], out var rank)) return "A rank is none, member, captain, commander or leader.";
			if (!Who(args[0], faction, out var account, out var name)) return $"Nobody called {args[0]}.";
			//  The leadership is handed over by Book.Crown; every other rank is set by Book.Place.
			var said = rank == FactionRank.Leader
				? Book.Crown(faction.Id, account, name)
				: Book.Place(faction.Id, account, rank);
			// A non-null answer from the book is its refusal, passed on as it is; nothing below
			// runs then.
			if (said != null) return said; //  refused
			// Ranked and then MaybeGone follow every rank change, and the remove branch below does
			// the same; the add branch does neither.
			FactionWorld.Ranked(faction, account, rank);
			FactionWorld.MaybeGone(faction.Id);
			return rank == FactionRank.None
				? $"{name} is put out of {faction.Name}."
				: $"{name} is {FactionWorld.RankName(rank).ToLowerInvariant()} of {faction.Name} now.";
		}

		//  faction list | info [faction] | add <player> [faction] | remove <player> [faction]
		//
		//  Without a faction named, the caller's own is meant.

		static string Faction(in CommandContext ctx, IReadOnlyList<string> args)
		{
			if (!FactionWorld.Deciding) return NotHere;
			// No argument at all means list.
			var sub = args.Count > 0 ? args[0].ToLowerInvariant() : "list";
			if (sub == "list") return List();
			if (sub == "info")
			{
				var faction = FactionFor(in ctx, args.Count > 1 ? args[1] : null, out var why);
				if (faction == null) return why;
				//  only those who rule the faction may see its detail
				if (!RpCommands.Rules(in ctx, faction.Id)) return "Only the faction's leader or a GM may do that.";
				return Info(faction);
			}
			if (sub != "add" && sub != "remove")
				return "faction list | info [faction] | add <player> [faction] | remove <player> [faction]";
			if (args.Count < 2) return $"faction {sub} <player> [faction]";
			// For add and remove, args[1] is the player, so the faction is args[2].
			var f = FactionFor(in ctx, args.Count > 2 ? args[2] : null, out var reason);
			if (f == null) return reason;
			if (!RpCommands.Rules(in ctx, f.Id)) return "Only the faction's leader or a GM may do that.";
			if (!Who(args[1], f, out var who, out var name)) return $"Nobody called {args[1]}.";
			if (sub == "add")
			{
				var said = Book.Admit(f.Id, who, name);
				if (said != null) return said;
				FactionNet.Said(Net.Roster.ByAccount(who), "{0} took you in.", f.Name);
				return $"{name} is one of {f.Name} now.";
			}
			// Only "remove" reaches here; every other word has returned above.
			var out_ = Book.Expel(f.Id, who);
			if (out_ != null) return out_;
			FactionWorld.Ranked(f, who, FactionRank.None);
			FactionWorld.MaybeGone(f.Id);
			return $"{name} is put out of {f.Name}.";
		}

		//  alliance end <faction> [faction2] - faction2, or the caller's own, breaks with faction

		static string Alliance(in CommandContext ctx, IReadOnlyList<string> args)
		{
			if (!FactionWorld.Deciding) return NotHere;
			if (args.Count < 2 || !args[0].Equals("end", StringComparison.OrdinalIgnoreCase))
				return "alliance end <faction> [faction2]";
			// The first faction named is the other side. Permission is checked only on the second,
			// or on the caller's own, so one side's leader ends the alliance alone.
			var them = Named(args[1]);
			if (them == null) return $"There is no faction {args[1]}.";
			var us = FactionFor(in ctx, args.Count > 2 ? args[2] : null, out var why);
			if (us == null) return why;
			if (!RpCommands.Rules(in ctx, us.Id)) return "Only the faction's leader or a GM may do that.";
			var said = Book.Unally(them.Id, us.Id);
			if (said != null) return said;
			FactionWorld.AlliesTold("The alliance of {0} and {1} is ended.", them, us);
			return $"The alliance of {them.Name} and {us.Name} is ended.";
		}

		//
		//  Words
		//

		static string List()
		{
			var all = new System.Text.StringBuilder();
			foreach (var f in Book.All)
			{
				// Shows the leader's held name, else the raw Leader value, else "none".
				var leader = f.Member(f.Leader)?.Name;
				all.Append(f.Id).Append(" - ").Append(f.Name).Append(": ")
					.Append(f.Members.Count).Append(f.Members.Count == 1 ? " member" : " members")
					.Append(", leader ").Append(string.IsNullOrEmpty(leader) ? f.Leader ?? "none" : leader).Append('\n');
			}
			// TrimEnd drops the last newline.
			return all.Length > 0 ? all.ToString().TrimEnd() : "No factions.";
		}

		static string Info(Faction f)
		{
			var sb = new System.Text.StringBuilder();
			sb.Append(f.Name).Append(" (").Append(f.Id).Append("): ")
				.Append(f.Members.Count).Append(f.Members.Count == 1 ? " member" : " members");
			// Counts down from Leader to Member, highest first, so this relies on FactionRank's
			// values rising from Member to Leader. A member whose rank lies outside that range is
			// not listed.
			for (var rank = FactionRank.Leader; rank >= FactionRank.Member; rank--)
			{
				var names = new List<string>();
				foreach (var m in f.Members.Values)
					if (m.Rank == rank)
						names.Add((string.IsNullOrEmpty(m.Name) ? m.Account : m.Name)
							+ (Net.Roster.ByAccount(m.Account) != null ? " (here)" : ""));
				if (names.Count > 0)
					sb.Append('\n').Append(FactionWorld.RankName(rank)).Append(": ").Append(string.Join(", ", names));
			}
			if (f.Asks.Count > 0)
			{
				var names = new List<string>();
				foreach (var a in f.Asks) names.Add(string.IsNullOrEmpty(a.Name) ? a.Account : a.Name);
				sb.Append("\nAsking to join: ").Append(string.Join(", ", names));
			}
			if (f.Allies.Count > 0)
			{
				var names = new List<string>();
				// An ally the book no longer has is shown by its id.
				foreach (var id in f.Allies) names.Add(Book.Get(id)?.Name ?? id);
				sb.Append("\nAllies: ").Append(string.Join(", ", names));
			}
			return sb.ToString();
		}

		/// <summary>A faction the command names, else the caller's own.</summary>
		static Faction FactionFor(in CommandContext ctx, string named, out string why)
		{
			// On return, why is null exactly when a faction is returned.
			why = null;
			if (!string.IsNullOrEmpty(named))
			{
				var f = Named(named);
				why = f == null ? $"There is no faction {named}." : null;
				return f;
			}
			var slot = RpCommands.Caller(in ctx);
			// Without a caller slot there is no own faction, so the faction must be named.
			var own = slot != null ? Book.Of(slot.Account) : null;
			why = own == null ? "Name the faction." : null;
			return own;
		}

		static Faction Named(string named)
		{
			// The word is tried as an id, then as the id IdFor derives from it, then as a display
			// name ignoring case; the first match wins.
			var f = Book.Get(named) ?? Book.Get(FactionBook.IdFor(named));
			if (f != null) return f;
			foreach (var x in Book.All)
				if (string.Equals(x.Name, named, StringComparison.OrdinalIgnoreCase)) return x;
			return null;
		}

		static bool RankFrom(string word, out FactionRank rank)
		{
			switch ((word ?? "").ToLowerInvariant())
			{
				case "none": rank = FactionRank.None; return true;
				case "member": rank = FactionRank.Member; return true;
				case "captain": rank = FactionRank.Captain; return true;
				case "commander": rank = FactionRank.Commander; return true;
				case "leader": rank = FactionRank.Leader; return true;
				// Any other word fails; None is set only because an out parameter must be
				// assigned.
				default: rank = FactionRank.None; return false;
			}
		}

		/// <summary>
		/// Who a word names: someone on the roster, by character name, player name or account; then a
		/// member of the faction; then one asking to join it; else a written account, `platform:id`.
		/// </summary>
		static bool Who(string word, Faction f, out string account, out string name)
		{
			account = name = null;
			if (string.IsNullOrEmpty(word)) return false;
			// The roster is searched first, so someone here now wins over a member who holds the
			// same name.
			foreach (var p in Net.Roster.All)
			{
				if (p == null || string.IsNullOrEmpty(p.Account)) continue;
				if (Same(Net.CharacterName.Of(p), word) || Same(p.Name, word) || Same(p.Account, word))
				{ account = p.Account; name = Net.CharacterName.Of(p); return true; }
			}
			foreach (var m in f.Members.Values)
				if (Same(m.Name, word) || Same(m.Account, word))
				{ account = m.Account; name = string.IsNullOrEmpty(m.Name) ? m.Account : m.Name; return true; }
			//  Asking to join, whether or not they are here now.
			foreach (var a in f.Asks)
				if (Same(a.Name, word) || Same(a.Account, word)) { account = a.Account; name = a.Name; return true; }
			//  An account word stands for itself, shown by its held name where one is known.
			if (word.IndexOf(':') > 0) { account = word; name = Net.CharacterName.OfAccount(word) ?? word; return true; }
			return false;
		}

		/// <summary>
		/// An empty or null a never matches, not even an empty b.
		/// </summary>
		static bool Same(string a, string b) =>
			!string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	}
}
