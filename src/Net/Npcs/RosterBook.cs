/*
 * Reads a JSON roster into RosterEntry objects, each with a schedule of RosterBlock items sorted
 * by start hour. Parse walks the "npcs" array and calls Read for each object, and Read calls Block
 * for each schedule item. Any entry or block that breaks a rule is dropped with a message added to
 * problems, which may be null. Missing or wrongly typed fields fall back to the defaults written
 * in the Str, Num and Point calls.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Net.Npcs
{
	/// <summary>One block of a roster creature's day; Start is the hour the block becomes current.</summary>
	public sealed class RosterBlock
	{
		public float Start;
		public string Type = "stand";   // stand | guard | wander | patrol | inside | free | spot
		public readonly List<Vector2> Points = new List<Vector2>();
		public Vector2 At;
		public float Radius = 2f;
		public string Facing = "Down";
		public string Spot = "";

		public static readonly string[] Types = { "stand", "guard", "wander", "patrol", "inside", "free", "spot" };
	}

	public sealed class RosterEntry
	{
		public uint Id;
		/// <summary>
		/// For example, id 12 gives "r:12".
		/// </summary>
		public string Key => "r:" + Id;
		public string Prefab = "body/NPC";
		public string Name = "";
		public string Speaker = "";
		public string Faction = "Civilian";
		public string Side = "";
		public Vector2 At;
		public float Facing = 270f;
		public readonly List<string> Clothes = new List<string>();
		public string Weapon = "";
		public string OffHand = "";
		public readonly List<string> Carried = new List<string>();
		public string Kit = "";
		public int Look;
		public string Arms = "";
		public float Wander = 3f;
		public string BarkRole = "";
		public readonly List<RosterBlock> Schedule = new List<RosterBlock>();

		public static readonly string[] Factions = { "Neutral", "Player", "Civilian", "Soldier", "Bandit" };
	}

	public static class RosterBook
	{
		/// <summary>Parses the roster; problems name every skipped creature.</summary>
		public static List<RosterEntry> Parse(string json, List<string> problems)
		{
			var result = new List<RosterEntry>();
			JObject root;
			// A null string is parsed as empty text, which fails and ends up in the catch branch.
			try { root = JObject.Parse(json ?? ""); }
			catch (Exception error) { problems?.Add("roster: not JSON (" + error.Message + ")"); return result; }
			if (!(root["npcs"] is JArray npcs)) { problems?.Add("roster: no \"npcs\" list"); return result; }
			var seen = new HashSet<uint>();
			var index = 0;
			foreach (var token in npcs)
			{
				// The count is 1-based and also counts non-objects, so the number in a message
				// matches the item's position in the array.
				index++;
				if (!(token is JObject o)) { problems?.Add($"roster #{index}: not an object"); continue; }
				var entry = Read(o, index, problems);
				if (entry == null) continue;
				// With duplicate ids the first entry wins, and later ones are reported and
				// skipped.
				if (!seen.Add(entry.Id)) { problems?.Add($"roster #{index}: id {entry.Id} twice - the second is skipped"); continue; }
				result.Add(entry);
			}
			return result;
		}

		private static RosterEntry Read(JObject o, int index, List<string> problems)
		{
			// The id must be an integer token from 1 to 0xFFFFFFFF so it fits a uint. A float such
			// as 3.0, a string, or 0 is rejected.
			if (o["id"] == null || o["id"].Type != JTokenType.Integer || (long) o["id"] <= 0 || (long) o["id"] > 0xFFFFFFFFL)
			{ problems?.Add($"roster #{index}: needs a whole \"id\" above 0"); return null; }
			var entry = new RosterEntry
			{
				Id = (uint) (long) o["id"],
				Prefab = Str(o, "prefab", "body/NPC"),
				Name = Str(o, "name", ""),
				Speaker = Str(o, "speaker", ""),
				Faction = Str(o, "faction", "Civilian"),
				Side = Str(o, "side", ""),
				At = Point(o["at"]),
				Facing = Num(o, "facing", 270f),
				Weapon = Str(o, "weapon", ""),
				OffHand = Str(o, "offHand", ""),
				Kit = Str(o, "kit", ""),
				Look = (int) Num(o, "look", 0f),
				Arms = Str(o, "arms", ""),
				Wander = Math.Max(0f, Num(o, "wander", 3f)),
				BarkRole = Str(o, "barkRole", "")
			};
			// Faction must match one of the listed names exactly, including case, because it is
			// not lowercased the way block types are.
			if (Array.IndexOf(RosterEntry.Factions, entry.Faction) < 0)
			{ problems?.Add($"roster {entry.Id}: faction \"{entry.Faction}\" is none of {string.Join(", ", RosterEntry.Factions)}"); return null; }
			if (o["clothes"] is JArray clothes)
				foreach (var token in clothes) { if (token.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string) token)) entry.Clothes.Add(((string) token).Trim()); }
			if (o["carried"] is JArray carried)
				foreach (var token in carried) { if (token.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string) token)) entry.Carried.Add(((string) token).Trim()); }
			if (o["schedule"] is JArray day)
			{
				foreach (var token in day)
				{
					var block = Block(token as JObject, entry.Id, problems);
					if (block != null) entry.Schedule.Add(block);
				}
				// Blocks are ordered by start hour. List.Sort is not stable, so blocks that share
				// a start hour may come out in any order.
				entry.Schedule.Sort((a, b) => a.Start.CompareTo(b.Start));
			}
			return entry;
		}

		private static RosterBlock Block(JObject o, uint id, List<string> problems)
		{
			if (o == null) { problems?.Add($"roster {id}: a block that is not an object"); return null; }
			var block = new RosterBlock
			{
				Start = Num(o, "start", 0f),
				Type = Str(o, "type", "stand").ToLowerInvariant(),
				At = Point(o["at"]),
				Radius = Math.Max(0f, Num(o, "radius", 2f)),
				Facing = Str(o, "facing", "Down"),
				Spot = Str(o, "spot", "")
			};
			// The test is written as a negation so that NaN fails too. A start of exactly 24 is
			// rejected.
			if (!(block.Start >= 0f && block.Start < 24f)) { problems?.Add($"roster {id}: a block at {block.Start} h - the day runs 0 to 24"); return null; }
			if (Array.IndexOf(RosterBlock.Types, block.Type) < 0)
			{ problems?.Add($"roster {id}: block type \"{block.Type}\" is none of {string.Join(", ", RosterBlock.Types)}"); return null; }
			if (o["points"] is JArray points)
				foreach (var token in points) block.Points.Add(Point(token));
			// A patrol must have at least one point, and a spot block must name a spot.
			if (block.Type == "patrol" && block.Points.Count == 0) { problems?.Add($"roster {id}: a patrol with no points"); return null; }
			if (block.Type == "spot" && string.IsNullOrEmpty(block.Spot)) { problems?.Add($"roster {id}: a spot block with no spot id"); return null; }
			return block;
		}

		private static string Str(JObject o, string name, string otherwise)
			=> o[name] == null || o[name].Type != JTokenType.String ? otherwise : ((string) o[name]).Trim();

		private static float Num(JObject o, string name, float otherwise)
		{
			var t = o[name];
			// Only numeric tokens count, so a string such as "3" falls back to the default.
			return t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer) ? otherwise : (float) (double) t;
		}

		private static Vector2 Point(JToken t)
		{
			// Missing or one-element arrays give (0, 0), and elements after the second are
			// ignored.
			if (!(t is JArray a) || a.Count < 2) return Vector2.zero;
			return new Vector2(Coord(a[0]), Coord(a[1]));
		}

		private static float Coord(JToken t)
			=> t.Type == JTokenType.Float || t.Type == JTokenType.Integer ? (float) (double) t : 0f;
	}
}
