using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;

namespace Modes.Rp
{
	/// <summary>
	/// A diplomatic letter, kept as the text of a written item.
	///
	///  kind - `alliance` (a leader's offer), `sealed` (the alliance of both), `end` (a renouncement),
	///         `conduct` (a safe-conduct).
	///  from - the faction whose letter this is.
	///  by   - the account that wrote it.
	/// </summary>
	public sealed class FactionLetter
	{
		/// <summary>
		/// These kind strings are stored in each item's "k" field, so changing one stops existing
		/// letters from matching.
		/// </summary>
		public const string Alliance = "alliance";
		public const string Sealed = "sealed";
		public const string End = "end";
		public const string Ended = "ended";
		public const string Conduct = "conduct";

		public string Kind = "";
		public string From = "";
		public string FromName = "";
		public string To = "";
		public string ToName = "";
		//  Conduct names its bearer by account and by name.
		public string For = "";
		public string ForName = "";
		public string By = "";
		/// <summary>
		/// This is UntilDay × 1440, the first minute of the next day. UntilDay 5 gives 7200, and
		/// minute 7200 is already day 6.
		/// </summary>
		public double Until;    //  Conduct's: the world minute it runs out
		public int UntilDay;    //  ...and the day it runs out at the end of
		public string Title = "";
		public string Body = "";
	}

	/// <summary>
	/// Faction letters: how they are written, read from an item, checked and handed out.
	/// </summary>
	public static class FactionLetters
	{
		public const string ItemId = "item/WrittenCharter";

		//  Letter texts in English; `Say` puts them in a language that has words for them.
		public const string AllianceTitle  = "Alliance offered to {0}";
		public const string AllianceBody   = "We, {0}, leader of {1}, offer {2} friendship and alliance, to stand by one another against all who would do either of us harm. Should {2} take this up, let its leader set the seal of {2} beside ours.";
		public const string SealedTitle    = "Alliance of {0} and {1}";
		public const string SealedBody     = "{0} and {1} stand together in friendship and alliance, sealed by both.";
		public const string EndTitle       = "Renouncing the alliance with {0}";
		public const string EndBody        = "We, {0}, leader of {1}, renounce the alliance between {1} and {2}. From the day this letter reaches the leader of {2}, we are bound to {2} no longer.";
		public const string ConductTitle   = "Safe-conduct for {0}";
		public const string ConductBody    = "We, {1}, of {2}, make known to all who see this letter that {0} may come and go freely and unharmed through the gates and lands of {2} until the end of day {3}.";

		/// <summary>
		/// Clears the caches when the subsystem registers, so cached letters and tables do not
		/// outlive a play session when domain reload is off.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			Read.Clear();
			Words.Clear();
		}

		//
		//  The item and the clock's days
		//

		public static ItemData Item => Saving.Content.Item(ItemId);

		/// <summary>
		/// With no clock, Now is 0 and so Today is 1.
		/// </summary>
		public static double Now => World.WorldClock.Instance != null ? World.WorldClock.Instance.TotalMinutes : 0;

		/// <summary>The day, counted from one: minutes 0..1439 are day 1.</summary>
		public static int Today => (int)(Now / 1440d) + 1;

		//
		//  Letters read from item instances, kept per instance until its version changes.
		//

		static readonly System.Collections.Generic.Dictionary<uint, (ushort, FactionLetter)> Read
			= new System.Collections.Generic.Dictionary<uint, (ushort, FactionLetter)>();

		/// <summary>
		/// Results are cached per instance together with its version, so a rewrite that bumps the
		/// version is read again. A null result is cached too, so an item that is not a letter is
		/// not parsed again until its version changes.
		/// </summary>
		public static FactionLetter Of(Net.Wire.InstanceId id)
		{
			// Only unique instances can carry a letter.
			if (!Net.Items.InstanceTable.IsUnique(id) || !Net.Items.Instances.TryGet(id, out var data)) return null;
			if (Read.TryGetValue(id.Value, out var hit) && hit.Item1 == data.Version) return hit.Item2;
			var l = Parse(data);
			Read[id.Value] = (data.Version, l);
			return l;
		}

		/// <summary>
		/// A letter from an instance's bytes, or null where the instance is not a faction letter or
		/// does not read.
		/// </summary>
		public static FactionLetter Parse(Net.Items.InstanceData data)
		{
			if (data == null || data.Kind != Net.Items.InstanceKind.Text || data.Type != ItemId
					|| data.Data == null || data.Data.Length == 0) return null;
			try
			{
				var root = JObject.Parse(System.Text.Encoding.UTF8.GetString(data.Data));
				// A charter without "fa" is an ordinary written charter, not a faction letter.
				if (!(root["fa"] is JObject fa)) return null;
				return new FactionLetter
				{
					Kind = (string)fa["k"] ?? "",
					From = (string)fa["from"] ?? "",
					FromName = (string)fa["fromName"] ?? "",
					To = (string)fa["to"] ?? "",
					ToName = (string)fa["toName"] ?? "",
					For = (string)fa["for"] ?? "",
					ForName = (string)fa["forName"] ?? "",
					By = (string)fa["by"] ?? "",
					Until = (double?)fa["until"] ?? 0,
					UntilDay = (int?)fa["untilDay"] ?? 0,
					Title = (string)root["title"] ?? "",
					Body = (string)root["body"] ?? "",
				};
			}
			catch (JsonReaderException) { return null; }
		}

		/// <summary>Every letter a character holds: `(row, letter)` pairs.</summary>
		public static void In(CharacterInventory inv, List<(StackKey, FactionLetter)> into)
		{
			// The list is cleared even when inv is null, so a caller can reuse one list.
			into.Clear();
			if (inv == null) return;
			foreach (var key in inv.Rows)
			{
				var l = key.IsUnique ? Of(key.Inst) : null;
				if (l != null) into.Add((key, l));
			}
		}

		/// <summary>Whether a character holds an unexpired safe-conduct of the faction, made out to them.</summary>
		public static bool Carries(Character who, string faction, FactionBook book)
		{
			var slot = Net.Roster.ByBody(who);
			// The faction must still be in the book; a conduct from a faction the book no longer
			// has does not count.
			if (slot == null || string.IsNullOrEmpty(slot.Account) || faction == null || book?.Get(faction) == null) return false;
			var inv = CharacterInventory.Of(who);
			if (inv == null) return false;
			var now = Now;
			foreach (var key in inv.Rows)
			{
				var l = key.IsUnique ? Of(key.Inst) : null;
				// The comparison is strict, so the letter is spent from its Until minute on. A
				// letter with no stored until reads as 0 and never counts.
				if (l == null || l.Kind != FactionLetter.Conduct || l.From != faction || !(l.Until > now)) continue;
				// The bearer is matched by account, ignoring case; a conduct held by anyone else
				// gives nothing.
				if (string.Equals(l.For, slot.Account, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		//
		//  The letters themselves
		//

		/// <summary>The alliance letter: the faction's leader's offer, and a request for the other's.</summary>
		public static FactionLetter OfAlliance(Faction from, Faction to, Net.PlayerSlot by, string lang) => new FactionLetter
		{
			Kind = FactionLetter.Alliance, From = from.Id, FromName = from.Name, To = to.Id, ToName = to.Name,
			By = by.Account,
			Title = Say(lang, AllianceTitle, to.Name),
			Body = Say(lang, AllianceBody, Net.CharacterName.Of(by), from.Name, to.Name),
		};

		/// <summary>The renouncement letter, written by the leader renouncing.</summary>
		public static FactionLetter OfEnding(Faction from, Faction to, Net.PlayerSlot by, string lang) => new FactionLetter
		{
			Kind = FactionLetter.End, From = from.Id, FromName = from.Name, To = to.Id, ToName = to.Name,
			By = by.Account,
			Title = Say(lang, EndTitle, to.Name),
			Body = Say(lang, EndBody, Net.CharacterName.Of(by), from.Name, to.Name),
		};

		/// <summary>The Conduct letter: `whom` may pass through `from`'s lands for `days` days.</summary>
		/// <remarks>The bearer is named by account as well as by name.</remarks>
		public static FactionLetter OfConduct(Faction from, Net.PlayerSlot by, Net.PlayerSlot whom, int days, string lang)
		{
			// For example, Today 3 and days 2 give until day 5, with Until at 7200. Days 0 runs to
			// the end of today.
			var until = Today + days;
			return new FactionLetter
			{
				Kind = FactionLetter.Conduct, From = from.Id, FromName = from.Name,
				For = whom.Account, ForName = Net.CharacterName.Of(whom), By = by.Account,
				Until = until * 1440d, UntilDay = until,
				Title = Say(lang, ConductTitle, Net.CharacterName.Of(whom)),
				Body = Say(lang, ConductBody, Net.CharacterName.Of(whom), Net.CharacterName.Of(by), from.Name, until),
			};
		}

		/// <summary>The sealed letter both leaders carry after the seal: the two names, and not an offer.</summary>
		public static FactionLetter Sealing(FactionLetter offer, string lang) => new FactionLetter
		{
			Kind = FactionLetter.Sealed, From = offer.From, FromName = offer.FromName,
			To = offer.To, ToName = offer.ToName, By = offer.By,
			Title = Say(lang, SealedTitle, offer.FromName, offer.ToName),
			Body = Say(lang, SealedBody, offer.FromName, offer.ToName),
		};

		//
		//  Render, write, spawn
		//

		/// <summary>A written letter into `to`'s hand - false if it could not be made or given.</summary>
		public static bool Give(Net.PlayerSlot to, FactionLetter letter, string author, string seal)
		{
			var item = Item;
			var inv = to?.Body != null ? CharacterInventory.Of(to.Body) : null;
			if (item == null || inv == null) return false;
			// The instance is created first; false comes back if it cannot be made or the
			// inventory does not take it.
			var id = Net.Items.Instances.Table.Create(ItemId, Net.Items.InstanceKind.Text,
				Encode(letter, author, seal, Today));
			if (id.IsNone) return false;
			return inv.AddItem(new StackKey(item, id), 1).Item1;
		}

		/// <summary>A letter's words rewritten in place.</summary>
		public static bool Rewrite(Net.Wire.InstanceId id, FactionLetter letter)
		{
			if (!Net.Items.Instances.TryGet(id, out var data)) return false;
			//  Author, seal and day are kept; a sealed letter's seal is the two faction names.
			var author = ""; var seal = ""; var day = Today;
			try
			{
				var root = JObject.Parse(System.Text.Encoding.UTF8.GetString(data.Data));
				author = (string)root["author"] ?? "";
				seal = (string)root["seal"] ?? "";
				day = (int?)root["day"] ?? day;
			}
			catch (JsonReaderException) { }
			// A sealed letter's seal is always replaced by the two names, whatever was stored
			// before.
			if (letter.Kind == FactionLetter.Sealed) seal = letter.FromName + ", " + letter.ToName;
			return Net.Items.Instances.Table.Rewrite(id, Encode(letter, author, seal, day));
		}

		static byte[] Encode(FactionLetter l, string author, string seal, int day)
		{
			// "to" is written only when To is set, and "for" and "until" only when For is set.
			// Parse reads an absent field as "" or 0.
			var fa = new JObject { ["k"] = l.Kind, ["from"] = l.From, ["fromName"] = l.FromName, ["by"] = l.By };
			if (!string.IsNullOrEmpty(l.To)) { fa["to"] = l.To; fa["toName"] = l.ToName; }
			if (!string.IsNullOrEmpty(l.For)) { fa["for"] = l.For; fa["forName"] = l.ForName; fa["until"] = l.Until; fa["untilDay"] = l.UntilDay; }
			var root = new JObject
			{
				["title"] = Clip(l.Title, 60), ["body"] = Clip(l.Body, 600),
				["author"] = author ?? "", ["seal"] = seal ?? "",
				["day"] = day, ["fa"] = fa,
			};
			return System.Text.Encoding.UTF8.GetBytes(root.ToString(Formatting.None));
		}

		static string Clip(string s, int most) => s == null ? "" : s.Length <= most ? s : s.Substring(0, most);

		//
		//  Words
		//

		/// <summary>
		/// A text in the given language, or its English where that language has no word for it.
		/// </summary>
		public static string Say(string lang, string english, params object[] parts)
			=> String.Format(In(lang, english), parts);

		static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Words
			= new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

		static string In(string lang, string english)
		{
			if (string.IsNullOrEmpty(lang) || lang == "en") return english;
			// Each language's table is loaded once and kept, including the empty one for a
			// language with no asset.
			if (!Words.TryGetValue(lang, out var table)) Words[lang] = table = Load(lang);
			// Keys are the exact English constants (ordinal), so editing a constant leaves its
			// translations unused; an empty translation falls back to English.
			return table.TryGetValue(english, out var to) && !string.IsNullOrEmpty(to) ? to : english;
		}

		static System.Collections.Generic.Dictionary<string, string> Load(string lang)
		{
			var table = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
			var asset = Modding.ModResources.Load<TextAsset>("Text/" + lang + "/factions");
			if (asset == null) return table;
			try
			{
				if (!(JObject.Parse(asset.text)["text"] is JArray rows)) return table;
				foreach (var row in rows)
				{
					var en = (string)row["en"]; var to = (string)row["to"];
					// A later row with the same English text replaces an earlier one.
					if (!string.IsNullOrEmpty(en)) table[en] = to;
				}
			}
			catch (JsonReaderException e) { Debug.LogWarning($"[factions] Text/{lang}/factions does not read: {e.Message}"); }
			return table;
		}
	}
}
