/*
 * Keeps the brawl mode's saved loadouts and the rules for what a player may wear and dye in them.
 * Reading the Saved property loads the file the first time. Load always builds the three starter
 * sets first and then lays each slot from the JSON file over them, so a missing or broken file
 * leaves the starter sets in place. Save writes every slot back by name. The level checks
 * (PieceLevel, Allowed), the dye checks (Fits) and Apply share the tables below and two lazily
 * built caches, which ResetStatics and Forget clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using Modes.Brawl;

namespace Modes.Brawl
{
    public static class Loadouts
	{
		/// <summary>
		/// Five names for girth values 0 to GirthSteps, which is the range Load clamps Girth into.
		/// </summary>
		public static readonly string[] GirthNames = { "Lean", "Slight", "Average", "Sturdy", "Stout" };
		/// <summary>
		/// Load caps the number of slots read from the file at this many; any extra slots are
		/// dropped.
		/// </summary>
		public const int Most = 12;
		/// <summary>
		/// Load always builds this many starter sets before it reads the file.
		/// </summary>
		public const int Starting = 3;
		/// <summary>
		/// Load reads at most this many entries of the carried, carriedHilts and carriedTints
		/// arrays.
		/// </summary>
		public const int MostCarried = 3;
		public const int GirthSteps = 4;
		public const string FileName = "loadouts.json";

		// The level of anything that no live level reaches.
		public const int DevLevel = int.MaxValue;

		/// <summary>
		/// Stays null until Saved is first read. ResetStatics sets it back to null so the next read
		/// loads the file again.
		/// </summary>
		private static List<Loadout> _saved;

		/// <summary>
		/// Entries are found by Id through DyeOf and not by their place in the array, so their
		/// order does not matter. Level is the player level that Allowed requires. Metal decides
		/// which plates Fits lets the dye go on.
		/// </summary>
		public static readonly Dye[] Dyes =
		{
			new Dye { Id = 1, Name = "Undyed", Colour = new Color32(232, 224, 204, 255), Level = 1 },
			new Dye { Id = 2, Name = "Russet", Colour = new Color32(122, 74, 42, 255), Level = 1 },
			new Dye { Id = 3, Name = "Woad blue", Colour = new Color32(58, 90, 140, 255), Level = 3 },
			new Dye { Id = 4, Name = "Madder red", Colour = new Color32(156, 42, 42, 255), Level = 6 },
			new Dye { Id = 5, Name = "Weld yellow", Colour = new Color32(200, 168, 56, 255), Level = 10 },
			new Dye { Id = 6, Name = "Green", Colour = new Color32(74, 106, 58, 255), Level = 14 },
			new Dye { Id = 7, Name = "Black", Colour = new Color32(42, 38, 38, 255), Level = 20 },
			new Dye { Id = 8, Name = "Kermes scarlet", Colour = new Color32(176, 30, 42, 255), Level = 35 },
			new Dye { Id = 9, Name = "Royal purple", Colour = new Color32(98, 36, 104, 255), Level = 100 },
			new Dye { Id = 10, Name = "White", Colour = new Color32(244, 242, 236, 255), Level = 50 },
			new Dye { Id = 14, Name = "Grey wool", Colour = new Color32(128, 124, 118, 255), Level = 1 },
			new Dye { Id = 15, Name = "Brown", Colour = new Color32(92, 64, 44, 255), Level = 1 },
			new Dye { Id = 32, Name = "Ochre", Colour = new Color32(176, 132, 64, 255), Level = 5 },
			new Dye { Id = 13, Name = "Tawny", Colour = new Color32(170, 98, 46, 255), Level = 8 },
			new Dye { Id = 16, Name = "Sky blue", Colour = new Color32(112, 146, 186, 255), Level = 16 },
			new Dye { Id = 18, Name = "Rose", Colour = new Color32(196, 112, 112, 255), Level = 22 },
			new Dye { Id = 17, Name = "Deep woad", Colour = new Color32(34, 52, 96, 255), Level = 24 },
			new Dye { Id = 19, Name = "Lincoln green", Colour = new Color32(44, 74, 44, 255), Level = 26 },
			new Dye { Id = 12, Name = "Murrey", Colour = new Color32(112, 32, 56, 255), Level = 30 },
			new Dye { Id = 30, Name = "Sanguine", Colour = new Color32(122, 22, 22, 255), Level = 40 },
			new Dye { Id = 11, Name = "Saffron", Colour = new Color32(226, 150, 34, 255), Level = 60 },
			new Dye { Id = 31, Name = "Orchil violet", Colour = new Color32(120, 64, 132, 255), Level = 70 },
			// The metals.
			new Dye { Id = 20, Name = "Iron", Colour = new Color32(160, 164, 170, 255), Level = 1, Metal = true },
			new Dye { Id = 21, Name = "Brass", Colour = new Color32(166, 142, 86, 255), Level = 12, Metal = true },
			new Dye { Id = 22, Name = "Silver", Colour = new Color32(208, 212, 220, 255), Level = 40, Metal = true },
			new Dye { Id = 23, Name = "Gilt", Colour = new Color32(230, 196, 96, 255), Level = 100, Metal = true },
			new Dye { Id = 24, Name = "Bright", Colour = new Color32(226, 230, 236, 255), Level = 45, Metal = true },
			new Dye { Id = 25, Name = "Blackened", Colour = new Color32(70, 70, 76, 255), Level = 45, Metal = true },
			new Dye { Id = 26, Name = "Russeted", Colour = new Color32(132, 82, 54, 255), Level = 18, Metal = true },
			new Dye { Id = 27, Name = "Blued", Colour = new Color32(74, 96, 138, 255), Level = 28, Metal = true },
			new Dye { Id = 33, Name = "Painted black", Colour = new Color32(36, 34, 36, 255), Level = 12, Metal = true },
			new Dye { Id = 29, Name = "Painted red", Colour = new Color32(150, 40, 34, 255), Level = 20, Metal = true },
			new Dye { Id = 34, Name = "Painted green", Colour = new Color32(56, 92, 54, 255), Level = 24, Metal = true },
			new Dye { Id = 28, Name = "Tinned", Colour = new Color32(214, 214, 206, 255), Level = 32, Metal = true }
		};

		// The dye with this id; null when there is none.
		public static Dye DyeOf(byte id)
		{
			// Linear scan by Id. The first match wins.
			for (int i = 0; i < Dyes.Length; i++)
				if (Dyes[i].Id == id) return Dyes[i];
			return null;
		}

		// A harness not in the table reads as 1.
		public static int HarnessLevel(int harness)
		{
			// A dev-only harness gets DevLevel, which no real level reaches.
			if (BrawlKit.DevOnly(harness)) return DevLevel;
			int v;
			// An out-of-range index, or a name missing from HarnessLevels, gives 1; for example a
			// harness named "Great bascinet" gives 40.
			return harness >= 0 && harness < BrawlKit.Harnesses.Length && HarnessLevels.TryGetValue(BrawlKit.Harnesses[harness].Name, out v) ? v : 1;
		}

		// A granted piece is open at 1 when the grants open it, and never otherwise.
		public static int PieceLevel(int piece, System.Collections.Generic.ICollection<string> grants)
		{
			// Only granted pieces reach the grants check: they are open at 1 when the grants open
			// them and DevLevel otherwise. Every other piece falls through to the table lookup.
			if (piece >= 0 && piece < BrawlKit.Pieces.Length && Grants.Given(BrawlKit.Pieces[piece]))
				return Grants.Opens(grants, BrawlKit.Pieces[piece]) ? 1 : DevLevel;
			return PieceLevel(piece);
		}

		// A piece not in the table reads as 1; an unknown or granted piece as DevLevel.
		public static int PieceLevel(int piece)
		{
			// An out-of-range index gives DevLevel, so Allowed rejects it unless dev is set.
			if (piece < 0 || piece >= BrawlKit.Pieces.Length) return DevLevel;
			if (Grants.Given(BrawlKit.Pieces[piece])) return DevLevel;
			// Built once, from PieceLevels by piece name, and kept until ResetStatics runs. For
			// example "Sallet" gives 6 and a name not in the table, such as "Hose", gives 1.
			// Granted pieces return before this point, so their entries here are never read.
			if (_pieceLevels == null)
			{
				_pieceLevels = new int[BrawlKit.Pieces.Length];
				for (int i = 0; i < _pieceLevels.Length; i++)
				{
					int v;
					_pieceLevels[i] = PieceLevels.TryGetValue(BrawlKit.Pieces[i], out v) ? v : 1;
				}
			}
			return _pieceLevels[piece];
		}

		// Dev always is.
		public static bool Allowed(int level, bool dev, System.Collections.Generic.IEnumerable<int> pieces, System.Collections.Generic.IEnumerable<byte> dyes)
		{
			if (dev) return true;
			// Fails as soon as any piece needs more than the level; at level 10 a set with
			// "Haubergeon" (12) fails.
			foreach (int piece in pieces)
				if (PieceLevel(piece) > level) return false;
			foreach (byte id in dyes)
			{
				Dye d = DyeOf(id);
				// An unknown id fails as well as a locked one; Royal purple (level 100) fails at
				// level 99.
				if (d == null || d.DevOnly || d.Level > level) return false;
			}
			return true;
		}

		// Every dye must be a known one, sit on a worn piece, and match the plate's metal or cloth.
		public static bool Fits(System.Collections.Generic.IReadOnlyList<int> pieces, System.Collections.Generic.IReadOnlyDictionary<string, byte> dyes)
		{
			// Each key is a "piece/part" string that Loadout.Split turns back into a piece index
			// and a part number. An empty map passes.
			foreach (KeyValuePair<string, byte> kv in dyes)
			{
				int piece, part;
				Dye d = DyeOf(kv.Value);
				if (d == null || !Loadout.Split(kv.Key, out piece, out part)) return false;
				bool worn = false;
				foreach (int w in pieces) worn |= w == piece;
				// Finish parts are not listed among the plates, so they only need the piece to be
				// worn and a dye whose Metal flag matches the finish.
				if (Finish.IsFinish(part))
				{
					if (worn && Finish.Metal(part) == d.Metal) continue;
					return false;
				}
				// A plate dye needs the part to be among the piece's colourable plates, which it
				// can only be when the piece is worn. Its Metal flag must equal the dye's, so, for
				// example, Iron on a cloth plate fails.
				int i = worn ? Parts(piece).FindIndex(x => x.Part == part) : -1;
				if (i < 0 || Parts(piece)[i].Metal != d.Metal) return false;
			}
			return true;
		}

		/// <summary>
		/// Each worn piece that has ClothingColors is mapped back to a piece index through its
		/// content id. Every plate index i is then looked up under the key (piece, i), and the new
		/// colours are pushed with c.Apply. Dye ids that are not in Dyes leave the plate's colour
		/// as it was.
		/// </summary>
		public static void Apply(Player.PlayerMovement body, IReadOnlyDictionary<string, byte> dyes)
		{
			// A null body or an empty dye map changes nothing.
			if (body == null || dyes == null || dyes.Count == 0) return;
			Outfit tailor = body.GetComponent<Outfit>();
			if (tailor == null) return;
			foreach (ArmorPiece worn in tailor.Worn)
			{
				ClothingColors c = worn != null ? worn.GetComponent<ClothingColors>() : null;
				if (c == null) continue;
				int p = BrawlKit.PieceOfId(Saving.Content.ThingId(c.gameObject));
				if (p < 0) continue;
				for (int i = 0; i < c.parts.Count; i++)
				{
					byte id;
					if (c.parts[i] == null || !dyes.TryGetValue(Loadout.Key(p, i), out id)) continue;
					Dye d = DyeOf(id);
					if (d != null) c.parts[i].color = d.Colour;
				}
				c.Apply();
			}
		}

		/// <summary>
		/// Clears the same state as the start-up reset, so the next read of Saved loads the file
		/// again.
		/// </summary>
		public static void Forget() { ResetStatics(); }

		// Fastenings are always metal; otherwise a plate is metal on a steel piece unless it is cloth, leather or a covering.
		public static bool IsMetal(string name, bool steel)
		{
			// Substring match on the lowercased name. A null name reads as empty, so it is neither
			// a fastening nor fabric and follows the steel flag alone.
			string n = (name ?? "").ToLowerInvariant();
			// Fastenings count as metal even on a piece that is not steel.
			if (n.Contains("rivet") || n.Contains("clasp") || n.Contains("stud") || n.Contains("buckle") || n.Contains("holder")) return true;
			bool fabric = n.Contains("cloth") || n.Contains("velvet") || n.Contains("cover") || n.Contains("plume") || n.Contains("feather") || n.Contains("cord") || n.Contains("strap") || n.Contains("lining");
			// For example "Cloth cover" on a steel piece gives false, "Plate" on a steel piece
			// gives true, and "Plate" on a non-steel piece gives false.
			return steel && !fabric;
		}

		/// <summary>
		/// Index of the selected slot. Load clamps it to the slots it read and Save writes it out.
		/// </summary>
		public static int Active { get; set; }

		public static List<Loadout> Saved
		{
			get { if (_saved == null) Load(); return _saved; }
		}
		private static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

		/// <summary>
		/// Runs as play starts, so cached loadouts, levels and parts left from an earlier play
		/// session are dropped.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			_saved = null;
			_pieceLevels = null;
			PartsCache.Clear();
		}

		/// <summary>
		/// Cycles through the three starter sets by n % 3 and names the set by n + 1; for example n
		/// = 4 gives the Spear set named "Loadout 5".
		/// </summary>
		public static Loadout Fresh(int n) { Loadout l = Plain(n % 3); l.Name = "Loadout " + (n + 1); return l; }

		// One of the three starter sets: a weapon and the starter pieces, one per layer.
		private static Loadout Plain(int i)
		{
			// Array.IndexOf gives -1 when the weapon name is not in BrawlKit.Weapons.
			Loadout l = new Loadout { Name = "Loadout " + (i + 1), Weapon = Array.IndexOf(BrawlKit.Weapons, i == 0 ? "Longsword" : i == 1 ? "Spear" : "Mace") };
			// Unknown piece names are skipped, and a piece is only added when its layer is still
			// empty, so the first name listed for a layer wins.
			foreach (string part in Starters[Mathf.Clamp(i, 0, Starters.Length - 1)])
			{
				int piece = BrawlKit.PieceIndex(part);
				if (piece >= 0 && l.On(BrawlKit.LayerOf(piece)) < 0) l.Pieces.Add(piece);
			}
			BrawlKit.Settle(l.Pieces);
			return l;
		}

		private static void Load()
		{
			// The starter sets go in before anything is read, so every early return below leaves
			// them standing.
			_saved = new List<Loadout>();
			for (int i = 0; i < Starting; i++) _saved.Add(Plain(i));
			// If something throws part way through, the slots already read stay, the list keeps
			// the size it was given, and the current and later slots keep their fallbacks.
			try
			{
				if (!File.Exists(FilePath)) return;
				JObject doc = JObject.Parse(File.ReadAllText(FilePath));
				JArray slots = doc["slots"] as JArray;
				// A missing or empty slots array keeps the three starter sets. Otherwise the list
				// is grown with Fresh sets, or trimmed, to min(slots, Most). For example 5 slots
				// add Fresh(3) and Fresh(4), and 20 slots give 12.
				if (slots == null || slots.Count == 0) return;
				while (_saved.Count < Mathf.Min(slots.Count, Most)) _saved.Add(Fresh(_saved.Count));
				while (_saved.Count > Mathf.Min(slots.Count, Most)) _saved.RemoveAt(_saved.Count - 1);
				Active = Mathf.Clamp(doc.Value<int?>("active") ?? 0, 0, _saved.Count - 1);
				for (int i = 0; i < _saved.Count; i++)
				{
					// A slot that is not a JSON object keeps its fallback set.
					JToken t = slots[i];
					JObject o = t as JObject;
					if (o != null)
					{
						Loadout l = new Loadout();
						l.Name = o.Value<string>("name") ?? "Loadout " + (i + 1);
						l.Weapon = Array.IndexOf(BrawlKit.Weapons, o.Value<string>("weapon"));
						// A weapon name that is missing or unknown keeps the weapon of the
						// fallback set.
						if (!BrawlKit.Valid(l.Weapon)) l.Weapon = _saved[i].Weapon;
						// An older slot field. It gives -1 when absent and is used only to fill in
						// pieces when there is no "pieces" list, and to read dye keys in the older
						// form.
						int harness = Array.FindIndex(BrawlKit.Harnesses, h => h.Name == o.Value<string>("harness"));
						JArray set = o["pieces"] as JArray;
						// Pieces are read by name, one per layer, with the first listed winning.
						// Without a list the harness's pieces are used, or else the fallback set's
						// pieces.
						if (set != null) foreach (JToken name in set) { int piece = BrawlKit.PieceIndex(name.ToString()); if (piece >= 0 && l.On(BrawlKit.LayerOf(piece)) < 0) l.Pieces.Add(piece); }
						else l.Pieces.AddRange(harness >= 0 ? BrawlKit.PiecesOf(harness) : _saved[i].Pieces);
						// "piece/part", or in older files the index of the piece within the harness.
						JObject dyes = o["dyes"] as JObject;
						if (dyes != null) foreach (JProperty kv in dyes.Properties())
						{
							byte id;
							// The value must parse as a byte and name a known dye; other entries
							// are skipped.
							if (!byte.TryParse(kv.Value.ToString(), out id) || DyeOf(id) == null) continue;
							string[] k = kv.Name.Split('/');
							int part;
							// A key must have exactly one slash and a numeric part after it.
							if (k.Length != 2 || !int.TryParse(k[1], out part)) continue;
							int piece = BrawlKit.PieceIndex(k[0]);
							int j;
							// A number in place of a piece name indexes the harness's own piece
							// list; for example "2/0" with a harness means part 0 of its third
							// piece.
							if (piece < 0 && harness >= 0 && int.TryParse(k[0], out j) && j >= 0 && j < BrawlKit.Harnesses[harness].Pieces.Length) piece = BrawlKit.PieceIndex(BrawlKit.Harnesses[harness].Pieces[j]);
							// A later key for the same piece and part overwrites an earlier one.
							if (piece >= 0) l.Dyes[Loadout.Key(piece, part)] = id;
						}
						BrawlKit.Settle(l.Pieces);
						l.Shield = Array.IndexOf(BrawlKit.Shields, o.Value<string>("shield"));
						JArray carried = o["carried"] as JArray;
						// A JSON null stands for an empty slot (-1), so the entries after it keep
						// their positions.
						if (carried != null) for (int j = 0; j < MostCarried && j < carried.Count; j++) l.Carried[j] = carried[j].Type == JTokenType.Null ? -1 : BrawlKit.ThingIndex(carried[j].ToString());
						string edge = o.Value<string>("edge");
						// The older "hide" and "lining" both read as the binding of the set's shield.
						l.Edge = edge == "hide" || edge == "lining" ? Points.Binding(Points.LookShield(l)) : edge == "uncovered" ? ShieldEdge.Uncovered : ShieldEdge.None;
						// Each look value defaults to 0 and is clamped into the range of its own
						// table.
						l.Girth = Mathf.Clamp(o.Value<int?>("girth") ?? 0, 0, GirthSteps);
						l.Eyes = Mathf.Clamp(o.Value<int?>("eyes") ?? 0, 0, BodyLook.Eyes.Length - 1);
						l.Skin = Mathf.Clamp(o.Value<int?>("skin") ?? 0, 0, BodyLook.SkinCount - 1);
						l.Hair = Mathf.Clamp(o.Value<int?>("hair") ?? 0, 0, HairLook.Hairs.Length - 1);
						l.Beard = Mathf.Clamp(o.Value<int?>("beard") ?? 0, 0, HairLook.Beards.Length - 1);
						l.HairColour = Mathf.Clamp(o.Value<int?>("hairColour") ?? 0, 0, HairLook.Colours.Length - 1);
						l.Hilt = Hilts.Read(o.Value<string>("hilt"));
						JArray tints = o["weaponTints"] as JArray;
						// Clamped before the byte cast, so out-of-range numbers saturate rather
						// than wrap: 300 reads as 255 and -5 as 0.
						if (tints != null) for (int j = 0; j < l.WeaponTints.Length && j < tints.Count; j++) l.WeaponTints[j] = (byte)Mathf.Clamp(tints[j].Value<int>(), 0, 255);
						l.ShieldMake = Mathf.Clamp(o.Value<int?>("shieldMake") ?? 0, 0, BucklerLook.Count - 1);
						JArray hilts = o["carriedHilts"] as JArray;
						if (hilts != null) for (int j = 0; j < MostCarried && j < hilts.Count; j++) l.CarriedHilts[j] = Hilts.Read(hilts[j].Type == JTokenType.Null ? null : hilts[j].ToString());
						JArray ctints = o["carriedTints"] as JArray;
						// Each carried item has a row of up to three tint channels; a row that is
						// not an array is skipped.
						if (ctints != null) for (int j = 0; j < MostCarried && j < ctints.Count; j++) { JArray row = ctints[j] as JArray; if (row != null) for (int c = 0; c < 3 && c < row.Count; c++) l.CarriedTints[j][c] = (byte)Mathf.Clamp(row[c].Value<int>(), 0, 255); }
						JArray stints = o["shieldTints"] as JArray;
						if (stints != null) for (int j = 0; j < l.ShieldTints.Length && j < stints.Count; j++) l.ShieldTints[j] = (byte)Mathf.Clamp(stints[j].Value<int>(), 0, 255);
						ReadArms(o["arms"] as JObject, l.Arms);
						l.Banner = Mathf.Clamp(o.Value<int?>("banner") ?? 0, 0, BackBanner.Cuts.Length - 1);
						ReadArms(o["bannerArms"] as JObject, l.BannerArms);
						// Replaces the fallback set only once the whole slot has been read.
						_saved[i] = l;
					}
				}
			}
			catch (Exception e) { Debug.LogWarning("[Loadouts] the saved loadouts do not read, so the plain ones stand: " + e.Message); }
		}

		// A set's heraldry, read off a block of the file. Anything not in it keeps what the set was given.
		private static void ReadArms(JObject from, Arms to)
		{
			// With no block, the arms keep the values the set already had.
			if (from == null) return;
			// The field is clamped into the Heraldry.Fields range, so an unknown field number
			// reads as the last one.
			to.Field = (Field)(byte)Mathf.Clamp(from.Value<int?>("field") ?? 0, 0, Heraldry.Fields.Length - 1);
			to.Emblem = (byte)Mathf.Clamp(from.Value<int?>("emblem") ?? 0, 0, byte.MaxValue);
			to.EmblemDye = (byte)Mathf.Clamp(from.Value<int?>("emblemDye") ?? 0, 0, byte.MaxValue);
			JArray tinctures = from["tinctures"] as JArray;
			// Up to three tinctures are read; any missing ones are left as they were.
			if (tinctures != null) for (int i = 0; i < 3 && i < tinctures.Count; i++) to.Tinctures[i] = (byte)Mathf.Clamp(tinctures[i].Value<int>(), 0, 255);
		}

		/// <summary>
		/// Writes the same keys that ReadArms reads.
		/// </summary>
		private static JObject WriteArms(Arms a)
		{
			JObject o = new JObject();
			o["field"] = (int)(byte)a.Field;
			o["tinctures"] = new JArray(a.Tinctures[0], a.Tinctures[1], a.Tinctures[2]);
			o["emblem"] = a.Emblem;
			o["emblemDye"] = a.EmblemDye;
			return o;
		}

		/// <summary>
		/// Going through Saved loads the file first when nothing has been read yet, so its slots
		/// are written back rather than lost.
		/// </summary>
		public static void Save()
		{
			// Dyes are written as "piece/part" rows, pieces by name.
			JArray slots = new JArray();
			foreach (Loadout l in Saved)
			{
				JObject dyes = new JObject();
				// Dye keys are rewritten with the piece's name in place of its index. Keys that do
				// not split, or whose piece is out of range, are dropped.
				foreach (KeyValuePair<string, byte> kv in l.Dyes) { int piece, part; if (Loadout.Split(kv.Key, out piece, out part) && piece >= 0 && piece < BrawlKit.Pieces.Length) dyes[BrawlKit.Pieces[piece] + "/" + part] = kv.Value; }
				JArray set = new JArray();
				// Out-of-range piece indexes are dropped, so Load never sees them.
				foreach (int piece in l.Pieces) if (piece >= 0 && piece < BrawlKit.Pieces.Length) set.Add(BrawlKit.Pieces[piece]);
				// Weapon and shield are written as null when out of range. On load a null weapon
				// falls back to the fallback set's weapon.
				slots.Add(new JObject
				{
					["name"] = l.Name,
					["weapon"] = l.Weapon >= 0 && l.Weapon < BrawlKit.Weapons.Length ? BrawlKit.Weapons[l.Weapon] : null,
					["pieces"] = set,
					["dyes"] = dyes,
					["girth"] = l.Girth,
					["eyes"] = l.Eyes,
					["skin"] = l.Skin,
					["hair"] = l.Hair,
					["beard"] = l.Beard,
					["hairColour"] = l.HairColour,
					["hilt"] = Hilts.Text(l.Hilt),
					["weaponTints"] = new JArray(l.WeaponTints[0], l.WeaponTints[1], l.WeaponTints[2]),
					["shieldMake"] = l.ShieldMake,
					["carriedHilts"] = new JArray(Array.ConvertAll(l.CarriedHilts, h => (JToken)Hilts.Text(h))),
					["carriedTints"] = new JArray(Array.ConvertAll(l.CarriedTints, t => (JToken)new JArray(t[0], t[1], t[2]))),
					["shieldTints"] = new JArray(l.ShieldTints[0], l.ShieldTints[1]),
					["shield"] = l.Shield >= 0 && l.Shield < BrawlKit.Shields.Length ? BrawlKit.Shields[l.Shield] : null,
					// None writes "none".
					["edge"] = Points.EdgeOf(l) != ShieldEdge.None ? Points.EdgeOf(l).ToString().ToLowerInvariant() : "none",
					// Prefab names; an empty slot is a null so the slots after it keep their places.
					["carried"] = new JArray(Array.ConvertAll(l.Carried, c => { string p = BrawlKit.ThingPrefab(c); return p != null ? (JToken)p : JValue.CreateNull(); })),
					["arms"] = WriteArms(l.Arms),
					["banner"] = l.Banner,
					["bannerArms"] = WriteArms(l.BannerArms)
				});
			}
			// The whole file is overwritten. Load does not read "version". A write error is logged
			// and not thrown.
			try { File.WriteAllText(FilePath, new JObject { ["version"] = 3, ["active"] = Active, ["slots"] = slots }.ToString()); }
			catch (Exception e) { Debug.LogWarning("[Loadouts] could not save: " + e.Message); }
		}

		/// <summary>
		/// Keyed by harness name and read by HarnessLevel; any harness not listed is open at 1.
		/// </summary>
		private static readonly Dictionary<string, int> HarnessLevels = new Dictionary<string, int>
		{
			{ "Visored sallet", 15 },
			{ "Hounskull bascinet", 25 },
			{ "Great bascinet", 40 },
			{ "Noble's harness", 80 }
		};

		/// <summary>
		/// Keyed by piece name and read once into _pieceLevels; any piece not listed is open at 1.
		/// </summary>
		private static readonly Dictionary<string, int> PieceLevels = new Dictionary<string, int>
		{
			{ "HatTall", 3 },
			{ "KettlehatComb", 3 },
			{ "FurHat", 4 },
			{ "RidingBoots", 4 },
			{ "KettlehatEyeslits", 5 },
			{ "DoubletMiparti", 5 },
			{ "LegsHoseMiparti", 5 },
			{ "Barbute", 6 },
			{ "Sallet", 6 },
			{ "Poulaines", 6 },
			{ "CoatSheepskin", 6 },
			{ "Spaulders", 8 },
			{ "Jupon", 8 },
			{ "Cloak", 10 },
			{ "HouppelandeScarlet", 10 },
			{ "Brigandine", 10 },
			{ "SalletTailed", 12 },
			{ "Haubergeon", 12 },
			{ "BarbuteArched", 14 },
			{ "Plume", 15 },
			{ "BarbuteY", 16 },
			{ "Rondels", 18 },
			{ "Breastplate", 18 },
			{ "SalletVisor", 20 },
			{ "Bascinet", 22 },
			{ "BascinetVisor", 25 },
			{ "MittenGauntlets", 25 },
			{ "BrigandineVelvet", 28 },
			{ "BreastplateFauld", 30 },
			{ "HounskullVisor", 34 },
			{ "Gauntlets", 36 },
			{ "HighBevor", 42 },
			{ "GreatBascinet", 45 },
			{ "GreatBascinetVisor", 48 },
			{ "Kastenbrust", 50 },
			{ "Pauldrons", 52 },
			{ "Sabatons", 55 },
			{ "NobleJupon", 80 },
			{ "NobleSabatons", 82 },
			{ "NobleGauntlets", 84 },
			{ "NobleGreatBascinet", 85 },
			{ "NobleGreatBascinetVisor", 88 },
			{ "NobleKastenbrust", 90 },
			{ "MilanGauntlets", 150 },
			{ "MilanVisor", 160 },
			{ "MilanSabatons", 165 },
			{ "MilanBascinet", 170 },
			{ "MilanCape", 175 },
			{ "MilanPauldrons", 180 },
			{ "MilanBreastplate", 190 },
			{ "MilanPlume", 195 },
			{ "MilanHorns", 200 }
		};

		/// <summary>
		/// The three starter sets, in order, for Plain(0), Plain(1) and Plain(2), whose weapons are
		/// Longsword, Spear and Mace.
		/// </summary>
		private static readonly string[][] Starters =
		{
			new[] { "ArmingCap", "MailCoif", "Kettlehat", "ShirtLinen", "Gambeson", "MailShirt", "Tabard", "Hose", "Boots", "Belt" },
			new[] { "ArmingCap", "Skullcap", "ShirtLinen", "PaddedJack", "Hose", "Boots", "Gloves" },
			new[] { "CoifLinen", "ShirtLinen", "LeatherJerkin", "TunicGrey", "LegsWraps", "Turnshoes", "Mittens" }
		};

		private static int[] _pieceLevels;
		/// <summary>
		/// Keyed by piece index. Empty lists are cached too, so a piece with no prefab or colours
		/// is not looked up again.
		/// </summary>
		private static readonly Dictionary<int, List<DyePart>> PartsCache = new Dictionary<int, List<DyePart>>();

		// A piece's colourable plates, read off its prefab, then its finishes. Cached.
		public static List<DyePart> Parts(int piece)
		{
			List<DyePart> line;
			// A hit returns the cached list itself, not a copy.
			if (PartsCache.TryGetValue(piece, out line)) return line;
			line = new List<DyePart>();
			// Milan pieces are never dyed.
			if (piece >= 0 && piece < BrawlKit.Pieces.Length && (BrawlKit.Pieces[piece].StartsWith("Milan") || BrawlKit.Pieces[piece].StartsWith("DevMilan"))) { PartsCache[piece] = line; return line; }
			// With no prefab or no ClothingColors there are no plates, but the piece's finishes
			// are still added below.
			UnityEngine.GameObject asset = Saving.Content.Prefab(BrawlKit.PieceId(piece));
			Player.ClothingColors colours = asset != null ? asset.GetComponentInChildren<Player.ClothingColors>(true) : null;
			if (colours != null)
			{
				Player.ArmorPiece plate = asset.GetComponentInChildren<Player.ArmorPiece>(true);
				// A material at or past Mail in the enum counts as steel for IsMetal.
				bool forged = plate != null && plate.material >= Player.ArmorPiece.Kind.Mail;
				for (int p = 0; p < colours.parts.Count; p++)
				{
					Player.ClothingColors.Part v = colours.parts[p];
					// Plates that are null or named with "heraldry" are skipped. Part keeps the
					// prefab's own index p, so it matches the plate index that Apply uses.
					if (v == null || (v.name ?? "").ToLowerInvariant().Contains("heraldry")) continue;
					line.Add(new DyePart { Piece = piece, Part = p, PieceName = BrawlKit.PieceName(piece), PartName = v.name ?? "", Metal = IsMetal(v.name, forged), Own = v.color });
				}
			}
			// Finishes are numbered from Finish.First, which lets Fits tell them apart from plates
			// with Finish.IsFinish.
			foreach (var k in Finish.KindsOf(piece)) line.Add(new DyePart { Piece = piece, Part = Finish.First + k.Item1, PieceName = BrawlKit.PieceName(piece), PartName = Finish.Names[k.Item1], Metal = Finish.Metal(Finish.First + k.Item1), Own = k.Item2 });
			PartsCache[piece] = line;
			return line;
		}
	}
}
