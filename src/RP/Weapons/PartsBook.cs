/*
 * Builds an in-memory catalogue of weapon parts from an art JSON document and a rules JSON
 * document. Every inconsistency is recorded as a line in Problems instead of stopping the load.
 * Parse fills the tables in a fixed order: art settings and sprites, then hilt parts, scabbards,
 * heads, hafts and tuning rules, then blade frames that merge art with their rules entry, then
 * haftings. Check runs only after every table is full, because it looks parts up across them. The
 * lookups, SlotOf and Prefabs then read those tables, and PartRef pairs a part id with an item
 * tag.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;
using RP.Util;

namespace RP.Weapons
{
	/// <summary>
	/// The weapon parts a build can use, read from two data files: the art
	/// (sprites, frames and where each part sits on a frame) and the rules
	/// (what each part does and what fits with what).
	///
	///   WeaponParts/weaponparts.json   the art
	///   parts.json                     the rules
	///
	/// Everything inconsistent between the two is listed in Problems.
	/// </summary>
	public sealed class PartsBook
	{
		public const string ArtFile = "WeaponParts/weaponparts.json";
		public const string RulesFile = "parts.json";

		/// <summary>Fingerprint of both files and the part ids.</summary>
		public ulong Hash { get; private set; }
		public IdTable PartIds { get; private set; } = new IdTable(Array.Empty<string>());

		/// <summary>
		/// Heads and hafts alone do not count: without a frame or a listed hafting the book is
		/// empty.
		/// </summary>
		public bool IsEmpty => Frames.Count == 0 && Haftings.Count == 0;

		/// <summary>
		/// Each lookup tests for a null key first, since Dictionary.TryGetValue throws on one; an
		/// unknown id also gives null.
		/// </summary>
		public BladeFrame Frame(string blade) => blade != null && Frames.TryGetValue(blade, out BladeFrame f) ? f : null;
		public HiltPart Part(string id) => id != null && Hilt.TryGetValue(id, out HiltPart p) ? p : null;
		public PartSprite Sprite(string name) => name != null && Sprites.TryGetValue(name, out PartSprite s) ? s : null;
		public HeadDef Head(string id) => id != null && Heads.TryGetValue(id, out HeadDef h) ? h : null;
		public HaftDef Haft(string id) => id != null && Hafts.TryGetValue(id, out HaftDef h) ? h : null;
		/// <summary>The listed hafting for a head on a haft. Null when the pair is not listed.</summary>
		public Hafting HaftingOf(string head, string haft)
		{
			// Linear scan with ordinal string equality; when a pair is listed twice, the first
			// entry wins.
			foreach (Hafting h in Haftings)
				if (h.Head == head && h.Haft == haft)
					return h;
			return null;
		}
		/// <summary>Which socket a part id fits. Null when the book knows no such part.</summary>
		public PartSlot? SlotOf(string id)
		{
			if (id == null) return null;
			// Tables are tried in this order, so an id present in more than one answers for the
			// first; a frame id that is also a hilt id reports Blade.
			if (Frames.ContainsKey(id)) return PartSlot.Blade;
			if (Hilt.TryGetValue(id, out HiltPart p)) return p.Slot;
			if (Scabbards.Contains(id)) return PartSlot.Scabbard;
			if (Heads.ContainsKey(id)) return PartSlot.Head;
			if (Hafts.ContainsKey(id)) return PartSlot.Haft;
			return null;
		}

		/// <summary>Every prefab a frame or a hafting names, each once.</summary>
		public IEnumerable<string> Prefabs()
		{
			// Frame prefabs come first, then hafting prefabs; the set drops repeats by exact
			// ordinal match, so a prefab shared by two frames is yielded once.
			HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
			foreach (BladeFrame f in Frames.Values)
				if (seen.Add(f.Prefab))
					yield return f.Prefab;
			foreach (Hafting h in Haftings)
				if (seen.Add(h.Prefab))
					yield return h.Prefab;
		}

		public int Ppu = 40;
		public double PivotX = 0.5, PivotY = 0.5;
		public string Folder = "RP/WeaponParts";
		public string[] DrawOrder = { "guard", "blade", "grip", "pommel" };
		public string[] DrawOrderSheathed = { "guard", "scabbard", "grip", "pommel" };

		public readonly Dictionary<string, BladeFrame> Frames = new Dictionary<string, BladeFrame>(StringComparer.Ordinal);
		public readonly Dictionary<string, PartSprite> Sprites = new Dictionary<string, PartSprite>(StringComparer.Ordinal);
		public readonly Dictionary<string, HiltPart> Hilt = new Dictionary<string, HiltPart>(StringComparer.Ordinal);
		public readonly HashSet<string> Scabbards = new HashSet<string>(StringComparer.Ordinal);
		public readonly Dictionary<string, HeadDef> Heads = new Dictionary<string, HeadDef>(StringComparer.Ordinal);
		public readonly Dictionary<string, HaftDef> Hafts = new Dictionary<string, HaftDef>(StringComparer.Ordinal);
		public readonly List<Hafting> Haftings = new List<Hafting>();

		/// <summary>
		/// Steel keeps MaterialRule's own defaults and Iron starts from the values shown;
		/// material.steel and material.iron in the rules override them field by field.
		/// </summary>
		public MaterialRule Steel = new MaterialRule();
		public MaterialRule Iron = new MaterialRule { Dmg = 0.92, QCap = 60, DullRate = 2.0 };
		public QualityRules Quality = new QualityRules();
		public double AssemblyPriceFactor = 1.15;
		public Bound Damage = new Bound(0.7, 1.35), Poise = new Bound(0.7, 1.35),
			Windup = new Bound(0.8, 1.25), Recovery = new Bound(0.8, 1.25),
			Swing = new Bound(0.8, 1.25), HandGuard = new Bound(0.0, 0.5),
			ArmorPierce = new Bound(0.0, 0.75);

		/// <summary>
		/// Filled by Parse and Check; entries here never stop parsing, so the book is still
		/// returned with whatever did load.
		/// </summary>
		public readonly List<string> Problems = new List<string>();

		/// <param name="artJson">WeaponParts/weaponparts.json. Null or empty counts as missing.</param>
		/// <param name="rulesJson">parts.json. Null or empty counts as missing; the defaults are used.</param>
		public static PartsBook Parse(string artJson, string rulesJson)
		{
			// Null or empty text becomes a null object, which the other overload records as
			// missing; malformed JSON makes JObject.Parse throw instead of adding a problem.
			return Parse(string.IsNullOrEmpty(artJson) ? null : JObject.Parse(artJson),
				string.IsNullOrEmpty(rulesJson) ? null : JObject.Parse(rulesJson));
		}

		/// <summary>Knows nothing of files or resources.</summary>
		public static PartsBook Parse(JObject art, JObject rules)
		{
			PartsBook b = new PartsBook();
			// A missing document is recorded and replaced by an empty object, so every read below
			// falls back to its default.
			if (art == null) b.Problems.Add(ArtFile + " is missing");
			if (rules == null) b.Problems.Add(RulesFile + " is missing");
			art = art ?? new JObject();
			rules = rules ?? new JObject();

			b.Ppu = Js.Int(art, "ppu", 40);
			// The pivot is taken only from an exactly two-element array; any other shape keeps the
			// current values.
			if (art["pivot"] is JArray pv && pv.Count == 2) { b.PivotX = (double)pv[0]; b.PivotY = (double)pv[1]; }
			b.Folder = Js.Str(art, "folder", b.Folder);
			List<string> draw = Js.Strings(art, "drawOrder");
			List<string> sheathed = Js.Strings(art, "drawOrderSheathed");
			if (draw.Count > 0) b.DrawOrder = draw.ToArray();
			if (sheathed.Count > 0) b.DrawOrderSheathed = sheathed.ToArray();

			foreach (KeyValuePair<string, JToken> kv in Js.Obj(art, "sprites"))
			{
				PartSprite s = new PartSprite { Name = kv.Key, W = Js.Int(kv.Value, "w", 0), H = Js.Int(kv.Value, "h", 0) };
				if (kv.Value["anchor"] is JArray a && a.Count == 2) { s.AnchorX = (double)a[0]; s.AnchorY = (double)a[1]; }
				// Mask stays null unless the key holds an array; Inside reports a null mask for
				// any sprite a frame uses.
				if (kv.Value["mask"] is JArray) s.Mask = Js.Strings(kv.Value, "mask").ToArray();
				b.Sprites[kv.Key] = s;
			}
			// Guards, grips and pommels share one table keyed by id, so an id repeated across
			// sections keeps the last section's entry and slot.
			foreach ((string section, PartSlot slot) in new[] { ("guards", PartSlot.Guard), ("grips", PartSlot.Grip), ("pommels", PartSlot.Pommel) })
			{
				foreach (KeyValuePair<string, JToken> kv in Js.Obj(rules, section))
				{
					// HandGuard is read only for guards; other slots get -1.
					b.Hilt[kv.Key] = new HiltPart
					{
						Id = kv.Key, Slot = slot,
						Tang = Js.Str(kv.Value, "tang", "narrow"),
						HandGuard = slot == PartSlot.Guard ? Js.Dbl(kv.Value, "handGuard", 0.3) : -1,
						Windup = Js.Dbl(kv.Value, "windup", 1), Recovery = Js.Dbl(kv.Value, "recovery", 1),
						Dmg = Js.Dbl(kv.Value, "dmg", 1), Poise = Js.Dbl(kv.Value, "poise", 1),
						BalanceCm = Js.Dbl(kv.Value, "balanceCm", 0), Nagel = Js.Bool(kv.Value, "nagel", false),
					};
				}
			}
			foreach (KeyValuePair<string, JToken> kv in Js.Obj(rules, "scabbards")) b.Scabbards.Add(kv.Key);
			foreach (KeyValuePair<string, JToken> kv in Js.Obj(rules, "heads"))
			{
				b.Heads[kv.Key] = new HeadDef
				{
					Id = kv.Key, Socket = Js.Str(kv.Value, "socket", "eye"),
					Kind = Js.Str(kv.Value, "kind", "axe"),
					Light = Js.Bool(kv.Value, "light", false), Tool = Js.Bool(kv.Value, "tool", false),
				};
			}
			foreach (KeyValuePair<string, JToken> kv in Js.Obj(rules, "hafts"))
				b.Hafts[kv.Key] = new HaftDef { Id = kv.Key, For = Js.Str(kv.Value, "for", "eye"), Long = Js.Bool(kv.Value, "long", false) };

			JToken material = rules["material"];
			// Each material is rebuilt from its previous values, so a file that sets only dullRate
			// keeps the current dmg and qCap.
			if (material?["steel"] != null) b.Steel = Material(material["steel"], b.Steel);
			if (material?["iron"] != null) b.Iron = Material(material["iron"], b.Iron);
			JToken q = rules["quality"];
			if (q != null)
			{
				QualityRules rq = b.Quality;
				// Only keys holding exactly two numbers change their pair; all others keep the
				// values already in Quality.
				Pair(q, "dmg", ref rq.DmgA, ref rq.DmgB);
				Pair(q, "keenCap", ref rq.KeenA, ref rq.KeenB);
				Pair(q, "toughness", ref rq.ToughA, ref rq.ToughB);
				Pair(q, "price", ref rq.PriceA, ref rq.PriceB);
				Pair(q, "toolSpeed", ref rq.ToolA, ref rq.ToolB);
				rq.ApBonusAbove = Js.Int(q, "apBonusAbove", rq.ApBonusAbove);
				rq.ApBonus = Js.Dbl(q, "apBonus", rq.ApBonus);
				rq.Reference = Js.Int(q, "reference", rq.Reference);
			}
			b.AssemblyPriceFactor = Js.Dbl(rules, "assemblyPriceFactor", b.AssemblyPriceFactor);
			JToken bounds = rules["bounds"];
			// A missing bounds section, or a key without a two-element array, keeps the current
			// bound.
			b.Damage = BoundOf(bounds, "damage", b.Damage);
			b.Poise = BoundOf(bounds, "poise", b.Poise);
			b.Windup = BoundOf(bounds, "windup", b.Windup);
			b.Recovery = BoundOf(bounds, "recovery", b.Recovery);
			b.Swing = BoundOf(bounds, "swing", b.Swing);
			b.HandGuard = BoundOf(bounds, "handGuard", b.HandGuard);
			b.ArmorPierce = BoundOf(bounds, "armorPierce", b.ArmorPierce);

			foreach (KeyValuePair<string, JToken> kv in Js.Obj(art, "frames"))
			{
				JToken f = kv.Value;
				BladeFrame fr = new BladeFrame
				{
					Id = kv.Key, Prefab = Js.Str(f, "prefab", null), PrefabSprite = Js.Str(f, "prefabSprite", null), Tier = Js.Str(f, "tier", "MUST"),
					AxisX = Js.Dbl(f, "axisX", 0),
					Blade = PlaceOf(f["blade"]), Scabbard = PlaceOf(f["scabbard"]),
					Hands = Js.Int(f, "hands", 1), Dmg = Js.Dbl(f, "dmg", 0), Poise = Js.Dbl(f, "poise", 0),
					Windup = Js.Dbl(f, "windup", 0), Recovery = Js.Dbl(f, "recovery", 0), Swing = Js.Dbl(f, "swing", 1), Ap = Js.Dbl(f, "ap", 0),
					SingleEdged = Js.Bool(f, "singleEdged", false),
				};
				// Canvas size is set only from a two-element array; otherwise W and H stay as they
				// were, and Check reports a non-positive size.
				if (f["canvas"] is JArray cv && cv.Count == 2) { fr.W = (int)cv[0]; fr.H = (int)cv[1]; }
				foreach (KeyValuePair<string, JToken> s in Js.Obj(f, "guards")) fr.Guards[s.Key] = PlaceOf(s.Value);
				foreach (KeyValuePair<string, JToken> s in Js.Obj(f, "grips")) fr.Grips[s.Key] = PlaceOf(s.Value);
				foreach (KeyValuePair<string, JToken> s in Js.Obj(f, "pommels")) fr.Pommels[s.Key] = PlaceOf(s.Value);
				List<string> def = Js.Strings(f, "default");
				// The default hilt must be exactly three ids, which Check reads by slot index; any
				// other count is reported and Default is left unchanged.
				if (def.Count == 3) fr.Default = def.ToArray(); else b.Problems.Add(kv.Key + ": no default hilt");
				if (f["edge"] is JArray edgeArr)
				{
					// only rows of exactly four numbers are taken
					List<sbyte> e = new List<sbyte>();
					// Rows of another length are skipped, and each kept row adds four entries, so
					// Edge.Length is a multiple of four. For example, [[3,5,1,0],[2,2]] gives
					// {3,5,1,0}.
					foreach (JToken row in edgeArr)
						if (row is JArray rr && rr.Count == 4)
							for (int i = 0; i < 4; i++) e.Add((sbyte)(int)rr[i]);
					fr.Edge = e.ToArray();
				}

				// A frame with no rules entry is reported but still kept, with the art stats and
				// the fallback name, tang and balance.
				JToken r = rules["blades"]?[kv.Key];
				if (r == null) b.Problems.Add(kv.Key + ": not in " + RulesFile + " blades");
				fr.Name = Js.Str(r, "name", fr.Prefab);
				fr.Tang = Js.Str(r, "tang", "narrow");
				fr.BalanceCm = Js.Dbl(r, "balanceCm", 10);
				// Each base stat falls back to the art value, so a base block with only dmg keeps
				// the art poise, windup and the rest; BaseCorrected records that the block was
				// present.
				JToken stats = r?["base"];
				if (stats != null)
				{
					fr.Dmg = Js.Dbl(stats, "dmg", fr.Dmg); fr.Poise = Js.Dbl(stats, "poise", fr.Poise);
					fr.Windup = Js.Dbl(stats, "windup", fr.Windup); fr.Recovery = Js.Dbl(stats, "recovery", fr.Recovery);
					fr.Swing = Js.Dbl(stats, "swing", fr.Swing); fr.Ap = Js.Dbl(stats, "ap", fr.Ap);
					fr.BaseCorrected = true;
				}
				b.Frames[kv.Key] = fr;
			}
			// The reverse check: a rules blade without a frame is reported but not loaded.
			foreach (KeyValuePair<string, JToken> kv in Js.Obj(rules, "blades"))
				if (!b.Frames.ContainsKey(kv.Key)) b.Problems.Add(RulesFile + " blade " + kv.Key + " has no frame in " + ArtFile);
			foreach (JToken h in Js.Arr(art, "hafted"))
				b.Haftings.Add(new Hafting { Head = Js.Str(h, "head", null), Haft = Js.Str(h, "haft", null), Prefab = Js.Str(h, "prefab", null) });

			// Check needs every table filled, so it runs only after all parsing.
			b.Check();
			List<string> ids = new List<string>();
			ids.AddRange(b.Frames.Keys);
			ids.AddRange(b.Hilt.Keys);
			ids.AddRange(b.Scabbards);
			ids.AddRange(b.Heads.Keys);
			ids.AddRange(b.Hafts.Keys);
			b.PartIds = new IdTable(ids);
			// Hashing starts at the 64-bit FNV offset basis and folds in each document's compact
			// serialisation, so source whitespace does not change it; a missing document
			// contributes an empty object. The id table's hash is folded in last.
			ulong h0 = Fnv.AddId(Fnv.AddId(14695981039346656037UL, art.ToString(Newtonsoft.Json.Formatting.None)), rules.ToString(Newtonsoft.Json.Formatting.None));
			b.Hash = Fnv.Add(h0, b.PartIds.Hash);
			return b;
		}

		static MaterialRule Material(JToken t, MaterialRule def) => new MaterialRule { Dmg = Js.Dbl(t, "dmg", def.Dmg), QCap = Js.Int(t, "qCap", def.QCap), DullRate = Js.Dbl(t, "dullRate", def.DullRate) };
		/// <summary>
		/// Writes through ref, so the caller's fields change in place; a missing key or an array of
		/// the wrong length leaves both untouched.
		/// </summary>
		static void Pair(JToken t, string key, ref double a, ref double b) { if (t?[key] is JArray p && p.Count == 2) { a = (double)p[0]; b = (double)p[1]; } }
		static Bound BoundOf(JToken t, string key, Bound def) => t?[key] is JArray a && a.Count == 2 ? new Bound((double)a[0], (double)a[1]) : def;
		/// <summary>
		/// An absent key or a JSON null gives the default Placement; Inside reports a placement
		/// whose IsSet is false as missing.
		/// </summary>
		static Placement PlaceOf(JToken t) => t != null && t.Type != JTokenType.Null ? new Placement(Js.Str(t, "sprite", null), Js.Int(t, "x", 0), Js.Int(t, "y", 0)) : default;

		/// <summary>
		/// Checks every frame's placements, hilt parts, defaults and edge pixels,
		/// and every listed hafting, against the rules.
		/// </summary>
		void Check()
		{
			foreach (BladeFrame f in Frames.Values)
			{
				if (string.IsNullOrEmpty(f.Prefab)) Problems.Add(f.Id + ": no prefab");
				if (f.W <= 0 || f.H <= 0) Problems.Add(f.Id + ": no canvas");
				Inside(f, "blade", f.Blade);
				Inside(f, "scabbard", f.Scabbard);
				foreach (PartSlot slot in new[] { PartSlot.Guard, PartSlot.Grip, PartSlot.Pommel })
					foreach (KeyValuePair<string, Placement> kv in f.Allowed(slot))
					{
						// Each allowed hilt part is tested in turn and stops at the first failure:
						// it must have rules, sit in the slot it is listed under, and match the
						// blade's tang. A grip listed under guards, for example, reports the slot
						// mismatch and skips the tang test.
						Inside(f, kv.Key, kv.Value);
						HiltPart hp = Part(kv.Key);
						if (hp == null) Problems.Add(f.Id + ": " + kv.Key + " has no rules in " + RulesFile);
						else if (hp.Slot != slot) Problems.Add(f.Id + ": " + kv.Key + " is a " + hp.Slot + ", listed as a " + slot);
						else if (hp.Tang != f.Tang) Problems.Add(f.Id + ": " + kv.Key + " is made for a " + hp.Tang + " tang, the blade has a " + f.Tang + " one");
					}
				for (int i = 0; i < 3; i++)
				{
					// Default index i is checked against slot value i + 1, so Default[0] pairs
					// with the slot whose value is 1; a null or unlisted id is reported.
					PartSlot slot = (PartSlot)(i + 1);
					if (f.Default[i] == null || !f.Allowed(slot).ContainsKey(f.Default[i])) Problems.Add(f.Id + ": the default " + slot + " " + f.Default[i] + " is not one it takes");
				}
				// Steps over whole groups of four; only the first two of each group are tested, as
				// x against W and y against H.
				for (int i = 0; i + 3 < f.Edge.Length; i += 4)
					if (f.Edge[i] < 0 || f.Edge[i] >= f.W || f.Edge[i + 1] < 0 || f.Edge[i + 1] >= f.H)
						Problems.Add(f.Id + ": edge pixel " + f.Edge[i] + "," + f.Edge[i + 1] + " off the canvas");
			}
			foreach (Hafting h in Haftings)
			{
				if (Head(h.Head) == null) Problems.Add("hafted: " + h.Head + " has no rules in " + RulesFile + " heads");
				if (Haft(h.Haft) == null) Problems.Add("hafted: " + h.Haft + " has no rules in " + RulesFile + " hafts");
				if (string.IsNullOrEmpty(h.Prefab)) Problems.Add("hafted: " + h.Head + " + " + h.Haft + " makes no prefab");
				// HaftingRule returns a refusal text or null; it is consulted only when both ids
				// are known, and called again to put the reason into the message.
				if (Head(h.Head) != null && Haft(h.Haft) != null && WeaponRules.HaftingRule(this, h.Head, h.Haft) != null)
					Problems.Add("hafted: " + h.Head + " + " + h.Haft + " is listed but the fitting rules refuse it: " + WeaponRules.HaftingRule(this, h.Head, h.Haft));
			}
		}

		void Inside(BladeFrame f, string what, Placement p)
		{
			// An unset placement or an unknown sprite returns early, because the checks below need
			// the sprite's width and height.
			if (!p.IsSet) { Problems.Add(f.Id + ": no " + what); return; }
			PartSprite s = Sprite(p.Sprite);
			if (s == null) { Problems.Add(f.Id + ": " + what + " uses sprite " + p.Sprite + ", which " + ArtFile + " does not list"); return; }
			// Trim('#','.') empties a row made only of those characters, so any leftover marks a
			// bad row. With W = 3, '#.#' passes, while '#x#' leaves 'x' and is reported.
			if (s.Mask == null) Problems.Add(f.Id + ": " + what + " sprite " + p.Sprite + " has no mask (a dedicated server could not shape its grindstone)");
			else if (s.Mask.Length != s.H || Array.Exists(s.Mask, row => row == null || row.Length != s.W || row.Trim('#', '.').Length > 0))
				Problems.Add(f.Id + ": " + what + " sprite " + p.Sprite + "'s mask is not " + s.W + "x" + s.H + " of '#' and '.'");
			// The sprite must lie wholly inside the canvas. For a 10x20 sprite at 5,0 on a 12x40
			// canvas, 5 + 10 = 15 exceeds 12, so it is reported.
			if (p.X < 0 || p.Y < 0 || p.X + s.W > f.W || p.Y + s.H > f.H)
				Problems.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1} ({2} {3}x{4} at {5},{6}) leaves the {7}x{8} canvas",
					f.Id, what, p.Sprite, s.W, s.H, p.X, p.Y, f.W, f.H));
		}
	}

	/// <summary>
	/// A part id together with the item tag it carries.
	/// </summary>
	public readonly struct PartRef : IEquatable<PartRef>
	{
		public readonly string Id;
		public readonly RP.Items.ItemTag Tag;
		public PartRef(string id, RP.Items.ItemTag tag = default) { Id = id; Tag = tag; }
		public bool IsSet => !string.IsNullOrEmpty(Id);
		/// <summary>
		/// A bare string converts to a PartRef with the default tag.
		/// </summary>
		public static implicit operator PartRef(string id) => new PartRef(id);
		/// <summary>
		/// Both the id and the tag must match, so the same id with two tags counts as two parts.
		/// </summary>
		public bool Equals(PartRef o) => Id == o.Id && Tag == o.Tag;
		public override bool Equals(object obj) => obj is PartRef o && Equals(o);
		/// <summary>
		/// A null id hashes as 0, then is combined with the tag hash by multiplying by 31.
		/// </summary>
		public override int GetHashCode() => (Id?.GetHashCode() ?? 0) * 31 + Tag.GetHashCode();
		/// <summary>
		/// Untagged refs print as the bare id, tagged ones as id@tag.
		/// </summary>
		public override string ToString() => Tag.IsNone ? Id : Id + "@" + Tag;
	}
}
