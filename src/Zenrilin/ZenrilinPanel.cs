using System.Collections.Generic;

using Core;

using UI.Pixel;

using UnityEngine;



namespace Zenrilin
{

/// <summary>
/// The game master's panels, drawn with the game's own pixel-art tools: the
/// paper sheets, the ink font, the key caps along the foot of the screen and
/// the marks on the ground. Painting also records what can be clicked, so the
/// caller can ask what the mouse is over.
/// </summary>
public sealed class ZenrilinPanel
{
	/// <summary>
	/// A word in the player's language, looked up in the game master's
	/// catalogue, falling back to the English it came from.
	/// </summary>
	public static string Z(string english) => Loc.In("zenrilin", english);

	/// <summary>
	/// The click targets of the last frame painted, and the areas its sheets
	/// cover.
	/// </summary>
	public readonly List<Hit> Hits = new List<Hit>();

	/// <summary>
	/// The sheets' areas, kept apart from Hits so Over can tell the mouse is on paper even where
	/// nothing takes a click.
	/// </summary>
	public readonly List<RectInt> Solid = new List<RectInt>();



	/// <summary>
	/// What one frame shows: the picked tab, its rows and where it stands,
	/// the picked entry, every choice's current value and every mark.
	/// </summary>
	public sealed class View
	{
		public Tab Tab;

		public readonly List<string> Entries = new List<string>();

		/// <summary>
		/// Picked is -1 when nothing is picked; the hints check for 0 or more. Scroll is the index
		/// of the first entry shown.
		/// </summary>
		public int Scroll, Picked = -1, Selected;

		public string Side = "", Faction = "", Arms = "", Skill = "", Kit = "";

		public int Count = 1;

		public bool CanPilot, WatchOnly, Hidden, Bolting;

		public int Men;

		public string SelectedLine = "", Hour = "", Weather = "";

		public string Said;

		public string PilotName = "";

		public readonly List<Area> Areas = new List<Area>();

		public readonly List<Mark> Marks = new List<Mark>();

		public readonly List<Vector2Int> Ghosts = new List<Vector2Int>();

		public bool Piloting;

		public bool CanCommand;

		public string Player = "", Item = "", BanFor = "", RestartIn = "";

		public string CommandFaction = "", Rank = "";

		public int ItemCount = 1;

		/// <summary>
		/// The command waiting for its confirming press, drawn armed by Pair_.
		/// </summary>
		public Cmd? Confirm;

		public string Turned = "";

		public bool CanSave, CanForget;

		public bool KeysShown;

		/// <summary>
		/// The trigger's settings as shown on its sheet.
		/// </summary>
		public string TShape = "", TSize = "";

		public string TWho = "", TDo = "", TWhat = "", TRepeat = "", TDelay = "";

		public bool CanPlaceTrigger, CanForgetTrigger, PlacingTrigger;

		/// <summary>
		/// The picked trigger's area, or none when nothing picked has one.
		/// </summary>
		public RectInt? Box;

		public readonly List<(string Key, string Verb)> KeyLines = new List<(string, string)>();
	}



	/// <summary>
	/// A ring or rectangle drawn on the ground.
	/// </summary>
	public struct Area
	{
		public Vector2Int At, Half;

		public bool Box, Picked, Ghost;

		public string Label;
	}


	/// <summary>
	/// What a target's Value means depends on its Act. Entry carries the row's index in Entries,
	/// and a Choice arrow carries -1 or 1. Order carries the ZenrilinOrder's own value rather than its
	/// place in Orders, and Command carries a Cmd. Hour is an index into ZenrilinPalette.Hours. Weather
	/// is an index into ZenrilinPalette.Weathers, where one past the end means Chance.
	/// </summary>
	public enum Act : byte
	{
		None, Tab, Entry, Side, Faction, Arms, Skill, Kit, Count, Order,

		Pilot, Delete, Hour, Weather, Home, Leave, Player, Item, ItemCount,

		BanFor, RestartIn, CommandFaction, Rank, Command, Turn, SaveGroup,

		ForgetGroup, TrigShape, TrigSize, TrigWho, TrigDo, TrigWhat,

		TrigRepeat, TrigDelay, TrigPlace, TrigForget, Bolt,

	}

	/// <summary>
	/// A server command the Server tab can send.
	/// </summary>
	public enum Cmd : byte
	{
		/// <summary>
		/// A Cmd travels as Hit.Value and is compared with View.Confirm, so reordering these
		/// members changes the values the caller receives.
		/// </summary>
		Kick, Ban, Jail, Free, ToCamera, GoTo, Heal, Whois, Give, TakeIn,

		PutOut, SetRank, ClearBounty, Announce, Save, Restart, CancelRestart,
	}

	/// <summary>
	/// One click target: where it is, what it does, and the value it carries.
	/// </summary>
	public struct Hit
	{
		public RectInt At;

		public Act Act;

		public int Value;
	}



	/// <summary>
	/// What one mark says: where it stands, what it is, whose side it is on,
	/// whether it is picked, whether the master made it, whether it is dead,
	/// whether he is piloting it, whether it sits at the edge, and its name.
	/// </summary>
	public struct Mark
	{
		public Vector2Int At;

		public ZenrilinMark.What Is;

		public byte Side;

		public bool Selected, Made, Dead, Piloted, Edge;

		public string Name;
	}

	// The sheets' measures, in the native pixels Paint draws in.
	public const int SheetW = 150, RowH = 13, HeadH = 15, ListRows = 10,
		ValueW = 70;

	/// <summary>
	/// The palette's tabs.
	/// </summary>
	public enum Tab : byte { People, Beasts, Weapons, Armour, Items, Groups, Triggers, Server }

	/// <summary>
	/// Indexed by (int)Tab, so this array must keep the enum's order and length.
	/// </summary>
	public static readonly string[] TabNames =
		{ "People", "Beasts", "Weapons", "Armour", "Items", "Groups", "Triggers", "Server" };
	public static readonly ZenrilinOrder[] Orders =
		{ ZenrilinOrder.Move, ZenrilinOrder.Attack, ZenrilinOrder.Guard, ZenrilinOrder.Hold, ZenrilinOrder.Follow, ZenrilinOrder.Routine };


	// The map's inks.

	public static readonly Color32 Ink = MapInk.Ink, InkLight = MapInk.InkLight,
		InkFaint = MapInk.InkFaint, Shade = MapInk.ParchmentShade;
	static readonly Color32 Dark = new(27, 18, 17, 255);

	/// <summary>
	/// The shadow under captions drawn straight on the ground.
	/// </summary>
	static readonly Color32 Shadow = new(0, 0, 0, 200);

	/// <summary>
	/// The captions on the ground: off-white, so they read on any ground.
	/// </summary>
	static readonly Color32 Pale = new(238, 226, 204, 255);


	// The marks' inks, one per side.

	static readonly Color32[] SideInk =
	{
		new(154, 146, 134, 255), new(230, 194, 122, 255), new(92, 154, 72, 255), new(76, 126, 216, 255),
		new(208, 58, 44, 255),
	};


	public bool Over(Vector2Int mouse)
	{
		foreach (var s in Solid) if (s.Contains(mouse)) return true;

		return false;
	}


	public bool HitAt(Vector2Int mouse, out Hit hit)
	{
		// Searched from the last one added back, so a target recorded later wins over one beneath
		// it. The Palette's list area is added before its rows, so a click on a row gives Entry
		// and a click below the last row gives None.
		for (int i = Hits.Count - 1; i >= 0; i--)
			if (Hits[i].At.Contains(mouse)) { hit = Hits[i]; return true; }

		hit = default;

		return false;
	}

	Hit? _hover;



	public void Paint(PixelPaint p, View v, Vector2Int size, Vector2Int mouse)
	{
		// Both lists are rebuilt on every call, so they only describe the last frame. A call with
		// a null painter records the same sheets and targets without drawing them.
		_hover = HitAt(mouse, out var over) ? over : null;
		Hits.Clear();
		Solid.Clear();

		// The ground under everything first, so the sheets and the marks sit
		// on top of it. Areas are not drawn while piloting.
		if (p != null && !v.Piloting) foreach (var a in v.Areas) Area_(p, a);
		if (p != null) Marks(p, v, size);


		// In piloting, the sheets are gone and the bar says whose body this
		// is.
		if (v.Piloting)
		{
			// Piloting stops here: no sheets, top bar or click targets are recorded, and only
			// PilotBar's box counts as Solid.
			PilotBar(p, v, size);
			if (p != null) Foot(p, size, PilotKeys);
			return;
		}


		// The picked trigger's area.
		if (p != null && v.Box is RectInt box)
			p.Frame(box.x, box.y, box.width, box.height, PopupArt.GiltLight, 0);


		// The ghosts' glyphs are the last thing on the ground.
		if (p != null) foreach (var g in v.Ghosts) Ghost(p, g, v.Tab);


		Top(p, v, size);


		// Hidden draws none of the sheets.
		if (!v.Hidden)
		{
			// The Server sheet takes the Palette's place at the same corner.
			if (v.Tab == Tab.Server) Server(p, v, new Vector2Int(6, 6));
			else Palette(p, v, new Vector2Int(6, 6));

			Orders_(p, v, new Vector2Int(size.x - 6 - SheetW, 6));
		}


		if (p != null)
		{
			Said(p, v, size);

			Foot(p, size, v.Hidden ? HiddenKeys : CameraKeys);
		}

		// The key list, on top of everything.
		if (v.KeysShown)
		{
			KeyList(p, v, size);
		}
	}



	/// <summary>
	/// The list of keys: the key's text right-aligned in the left column, the
	/// verb in the right one.
	/// </summary>
	void KeyList(PixelPaint p, View v, Vector2Int size)
	{
		int keyW = 0, verbW = 0;

		foreach (var (key, verb) in v.KeyLines)
		{
			keyW = Mathf.Max(keyW, PixelText.Width(key, PixelArt.Body));
			verbW = Mathf.Max(verbW, PixelText.Width(verb, PixelArt.Body));
		}

		// The width adds 8 on the left, 12 between the columns and 10 on the right. The height
		// allows 26 for the heading and 6 below the last 12-pixel line.
		int w = keyW + verbW + 30, h = 26 + v.KeyLines.Count * 12 + 6;

		// Raised 8 above centre, but never closer than 4 to the top.
		var box = new RectInt((size.x - w) / 2, Mathf.Max(4, (size.y - h) / 2 - 8),
			w, h);

		// Recorded before the null check, so a pass without painting still knows the list covers
		// this area.
		Solid.Add(box);

		if (p is null) return;

		PauseArt.PaperAt(p, box);

		PixelText.Draw(p, Z("Keys"), PixelArt.Caps, box.x + 8, box.y + 6, PopupArt.Rubric);

		int y = box.y + HeadH + 7;

		foreach (var (key, verb) in v.KeyLines)
		{
			PixelText.Draw(p, key, PixelArt.Body, box.x + 8 + keyW - PixelText.Width(key, PixelArt.Body), y, Ink);
			PixelText.Draw(p, verb, PixelArt.Body, box.x + 8 + keyW + 12, y, InkLight);
			y += 12;
		}
	}



	/// <summary>
	/// Whether the mouse was over the target with this action and value when
	/// the frame began.
	/// </summary>
	bool Hovered(Act act, int value) => _hover is Hit h && h.Act == act && h.Value == value;


	void Add(RectInt at, Act act, int value) => Hits.Add(new Hit { At = at, Act = act, Value = value });


	void Palette(PixelPaint p, View v, Vector2Int at)
	{
		bool piece = v.Tab == Tab.People;
		bool group = v.Tab == Tab.Groups;
		bool trig = v.Tab == Tab.Triggers;
		int head = (piece || trig) ? 7 : 2;

		// Worked for People: 13 * 7 + 189 = 280, room for the five extra choices and the hint.
		// Groups get 13 * 2 + 189 + 16 = 231, and Triggers 13 * 7 + 189 + 29 = 309.
		int h = RowH * head + 189 + (group ? 16 : trig ? 29 : 0), w = SheetW,
			rows = ListRows;


		var box = new RectInt(at.x, at.y, w, h);

		Solid.Add(box);
		if (p != null) PauseArt.PaperAt(p, box);


		// fw is the sheet's inner width, 150 - 150 + 138 = 138, with six pixels of margin on each
		// side.
		int x = at.x + 6, fw = w - SheetW + 138, y = at.y + 5;

		Heading(p, Z("Put down"), v.Men > 0 ? ZenrilinWords.Count(v.Men) : null, x, y, fw,

			PopupArt.Rubric);

		y += HeadH;


		Choice(p, Z("Palette"), Z(TabNames[(int)v.Tab]), Act.Tab, x, y, fw);

		y += RowH;


		var list = new RectInt(x, y, fw, rows * RowH);

		// One None target over the whole list, so the empty rows under a short list still take a
		// click, only with nothing to do.
		Add(list, Act.None, 0);


		for (int i = 0; i < rows; i++)
		{
			// Scroll is expected to be 0 or more; only the upper end is checked here, by stopping
			// at the end of Entries.
			int entry = v.Scroll + i;

			if (entry >= v.Entries.Count) break;


			var row = new RectInt(x, y + i * RowH, fw, RowH);

			Add(row, Act.Entry, entry);


			bool picked = entry == v.Picked, hover = Hovered(Act.Entry, entry);

			if (p != null)
			{
				if (picked || hover) p.Fill(row.x, row.y, row.width, row.height - 1, Shade);

				if (picked) p.VLine(row.x, row.y + 1, row.height - 3, PopupArt.Rubric);

				PixelText.Draw(p, v.Entries[entry], PixelArt.Body, row.x + 4, row.y + 2,

					picked ? PopupArt.Rubric : hover ? InkLight : Ink);

			}
		}


		if (p != null && v.Entries.Count > rows)
		{
			// The scroll bar, worked for 40 entries: track 126, bar max(6, 126 * 10 / 40) = 31. At
			// the last scroll of 30 the slide is (126 - 31) * 30 / 30 = 95, so the bar ends at the
			// track's foot.
			int track = RowH * rows - 4;

			int bar = Mathf.Max(6, track * rows / v.Entries.Count);

			int slide = (track - bar) * v.Scroll / Mathf.Max(1, v.Entries.Count - rows);


			p.VLine(x + fw - 1, y + 2, track, InkFaint);

			p.VLine(x + fw - 1, y + 2 + slide, bar, Ink);
		}


		y += RowH * rows + 6;


		// The settings below the list depend on the tab.
		if (trig)
		{
			Heading(p, Z("The trigger"), null, x, y, fw, Ink);
			y += HeadH;

			Choice(p, Z("Shape"), Z(v.TShape), Act.TrigShape, x, y, fw);
			y += RowH;
			Choice(p, Z("Size"), v.TSize, Act.TrigSize, x, y, fw);
			y += RowH;
			Choice(p, Z("Who"), v.TWho, Act.TrigWho, x, y, fw);
			y += RowH;
			Choice(p, Z("Does"), Z(v.TDo), Act.TrigDo, x, y, fw);
			y += RowH;
			Choice(p, Z("With"), v.TWhat, Act.TrigWhat, x, y, fw);
			y += RowH;
			Choice(p, Z("Goes off"), Z(v.TRepeat), Act.TrigRepeat, x, y, fw);
			y += RowH;
			Choice(p, Z("After"), v.TDelay, Act.TrigDelay, x, y, fw);
			y += RowH;

			// The two buttons take half the row each.
			int bw = (fw - 4) / 2;
			Button(p, Z("Put it down"), Act.TrigPlace, 0,
				new RectInt(x, y, bw, RowH), v.CanPlaceTrigger, v.PlacingTrigger);
			Button(p, Z("Take away"), Act.TrigForget, 0,
				new RectInt(x + bw + 4, y, bw, RowH), v.CanForgetTrigger, false);
			y += 16;


			if (p != null)
			{
				string hint = v.PlacingTrigger
					? "Click the ground where it goes"
					: "Pick one to take it away";

				PixelText.Draw(p, hint, PixelArt.Body, x + 2, y + 2, InkLight);
			}

			return;
		}


		// The group's own settings: which way it faces when a click puts it
		// down, and saving or forgetting the one picked.
		if (group)
		{
			Heading(p, Z("The group"), null, x, y, fw, Ink);
			y += HeadH;

			Choice(p, Z("Turned"), v.Turned, Act.Turn, x, y, fw);
			y += RowH;

			int bw = (fw - 4) / 2;
			Button(p, Z("Save the picked"), Act.SaveGroup, 0,
				new RectInt(x, y, bw, RowH), v.CanSave, false);
			Button(p, Z("Forget it"), Act.ForgetGroup, 0,
				new RectInt(x + bw + 4, y, bw, RowH), v.CanForget, false);
			y += 16;

			if (p != null)
			{
				string hint = v.Picked >= 0
					? "Q and E turn it, a click puts it down"
					: "Pick a group to put down";

				PixelText.Draw(p, hint, PixelArt.Body, x + 2, y + 2, InkLight);
			}

			return;
		}


		Heading(p, piece ? "Who they are" : "How many", null, x, y, fw, Ink);

		y += HeadH;


		if (piece)
		{
			Choice(p, Z("Side"), Z(v.Side), Act.Side, x, y, fw);

			y += RowH;


			Choice(p, Z("Faction"), string.IsNullOrEmpty(v.Faction) ? "None" : v.Faction,

				Act.Faction, x, y, fw);

			y += RowH;


			Choice(p, Z("Arms"), string.IsNullOrEmpty(v.Arms) ? "None" : v.Arms,

				Act.Arms, x, y, fw);

			y += RowH;


			Choice(p, Z("Skill"), Z(v.Skill), Act.Skill, x, y, fw);

			y += RowH;


			// The loadout a person is put down in, or their own.
			Choice(p, Z("Loadout"), string.IsNullOrEmpty(v.Kit) ? "Their own" : v.Kit,
				Act.Kit, x, y, fw);

			y += RowH;
		}


		// How many are put down at once.
		Choice(p, Z("Count"), ZenrilinWords.Count(v.Count), Act.Count, x, y, fw);
		y += RowH;


		if (p != null)
		{
			string hint = v.Picked >= 0 ? "Click the ground to put it down"

				: "Pick something to put down";

			PixelText.Draw(p, hint, PixelArt.Body, x + 2, y + 2, InkLight);
		}
	}



	/// <summary>
	/// The Server tab: commands done to a player, to a faction, and to the
	/// world. Its buttons are off unless commanding is allowed and the master
	/// is not only watching.
	/// </summary>
	void Server(PixelPaint p, View v, Vector2Int at)
	{
		// 311 holds the Server tab's rows: they end 303 below the sheet's top, leaving an 8-pixel
		// foot.
		int h = 311, w = SheetW;


		var box = new RectInt(at.x, at.y, w, h);

		Solid.Add(box);

		if (p != null) PauseArt.PaperAt(p, box);


		int x = at.x + 6, fw = w - SheetW + 138, y = at.y + 5;

		// Every command needs online. Player commands also need a player, and faction commands
		// also need a faction. Announce, Save and Restart need only online.
		bool online = v.CanCommand && !v.WatchOnly;
		bool pickedPlayer = online && !string.IsNullOrEmpty(v.Player);
		bool pickedFaction = pickedPlayer && !string.IsNullOrEmpty(v.CommandFaction);

		Heading(p, Z("Players"), online ? null : "Online only", x, y, fw, PopupArt.Rubric);
		y += HeadH;


		// The tab, the player, the commands done to one player, the ban's
		// length, the item to hand them, and Give.
		Choice(p, Z("Palette"), Z(TabNames[(int)v.Tab]), Act.Tab, x, y, fw);
		y += RowH;

		Choice(p, Z("Player"), string.IsNullOrEmpty(v.Player) ? "Nobody" : v.Player, Act.Player, x, y, fw);
		y += RowH;


		Pair_(p, v, Cmd.Kick, "Kick", Cmd.Ban, "Ban", x, y, fw, pickedPlayer);
		y += 16;

		Choice(p, Z("Ban for"), v.BanFor, Act.BanFor, x, y, fw);
		y += RowH;

		Pair_(p, v, Cmd.Jail, "Jail", Cmd.Free, "Free", x, y, fw, pickedPlayer);
		y += 16;

		Pair_(p, v, Cmd.ToCamera, "To the camera", Cmd.GoTo, "Go to them", x, y, fw, pickedPlayer);
		y += 16;

		Pair_(p, v, Cmd.Heal, "Heal", Cmd.Whois, "Who is it", x, y, fw, pickedPlayer);
		y += 16;

		Choice(p, Z("Item"), string.IsNullOrEmpty(v.Item) ? "None" : v.Item, Act.Item, x, y, fw);
		y += RowH;

		Choice(p, Z("Count"), ZenrilinWords.Count(v.ItemCount), Act.ItemCount, x, y, fw);
		y += RowH;

		Button(p, Z("Give"), Act.Command, (int)Cmd.Give, new RectInt(x, y, fw, RowH),
			pickedPlayer && !string.IsNullOrEmpty(v.Item), false);
		y += 20;


		// Factions: taking a player in and putting one out, and the rank.
		Heading(p, Z("Factions"), null, x, y, fw, Ink);
		y += HeadH;

		Choice(p, Z("Faction"), string.IsNullOrEmpty(v.CommandFaction) ? "None" : v.CommandFaction,
			Act.CommandFaction, x, y, fw);
		y += RowH;

		Pair_(p, v, Cmd.TakeIn, "Take in", Cmd.PutOut, "Put out", x, y, fw, pickedFaction);
		y += 16;

		Choice(p, Z("Rank"), Z(v.Rank), Act.Rank, x, y, fw);
		y += RowH;

		Pair_(p, v, Cmd.SetRank, "Set rank", Cmd.ClearBounty, "Clear bounty", x, y, fw, pickedFaction);
		y += 20;


		// The server itself: a word for all, saving the world, and the
		// restart's clock.
		Heading(p, Z("World"), null, x, y, fw, Ink);
		y += HeadH;

		Pair_(p, v, Cmd.Announce, "Announce", Cmd.Save, "Save the world", x, y, fw, online);
		y += 16;

		Choice(p, Z("Restart"), v.RestartIn, Act.RestartIn, x, y, fw);
		y += RowH;

		Pair_(p, v, Cmd.Restart, "Restart", Cmd.CancelRestart, "Cancel restart", x, y, fw, online);
	}



	/// <summary>
	/// Two command buttons side by side, each shown armed while it waits for
	/// its confirming press.
	/// </summary>
	void Pair_(PixelPaint p, View v, Cmd a, string aLabel, Cmd b, string bLabel, int x, int y, int w, bool on)
	{
		// For a 138-pixel width, this gives two buttons of 67 with a 4-pixel gap.
		int half = (w - 4) / 2;

		Button(p, Z(aLabel), Act.Command, (int)a, new RectInt(x, y, half, RowH), on,
			v.Confirm == a);

		Button(p, Z(bLabel), Act.Command, (int)b, new RectInt(x + half + 4, y, half, RowH), on,
			v.Confirm == b);
	}


	// The sheet on the right: what is picked, the orders for it, and the way
	// back to the master's own body.
	void Orders_(PixelPaint p, View v, Vector2Int at)
	{
		// 143 holds the rows below: 5 + 15 + 30 + 52 + 16 + 13 = 131, leaving a 12-pixel foot.
		int h = 143, w = SheetW;


		var box = new RectInt(at.x, at.y, w, h);

		Solid.Add(box);

		if (p != null) PauseArt.PaperAt(p, box);


		int x = at.x + 6, fw = w - SheetW + 138, y = at.y + 5;

		Heading(p, Z("Picked"), ZenrilinWords.Count(v.Selected), x, y, fw, PopupArt.Rubric);

		y += HeadH;


		if (p != null)
		{
			string said = v.Selected > 0 ? v.SelectedLine : "Click or drag over people to pick them";

			PixelText.Draw(p, said, PixelArt.Body, x + 2, y + 2, v.Selected > 0 ? Ink : InkLight, fw - 4);
		}

		y += 30;


		bool on = v.Selected > 0 && !v.WatchOnly;

		// The orders, two to a row, then taking over and taking away.
		int bw = (w - SheetW + 138 - 4) / 2;

		for (int i = 0; i < Orders.Length; i++)
		{
			int col = i % 2, row = i / 2;

			// The value is the ZenrilinOrder itself cast to a byte, not i.
			Button(p, Z(ZenrilinWords.OrderName(Orders[i])), Act.Order, (byte)Orders[i],
				new RectInt(x + col * (bw + 4), y + row * 16, bw, RowH), on);
		}


		// Six orders make three rows of 16, plus 4 to set the next buttons apart.
		y += 52;

		Button(p, "Take over", Act.Pilot, 0, new RectInt(x, y, bw, RowH), on && v.CanPilot);

		Button(p, "Take away", Act.Delete, 0, new RectInt(x + bw + 4, y, bw, RowH), on);



		// The last row, always enabled.
		y += 16;

		Button(p, "Back to my body", Act.Home, 0, new RectInt(x, y, w - SheetW + 138, RowH), true);
	}



	/// <summary>
	/// The bar along the top of the screen: the title, the current hour and
	/// weather, and the buttons that set them.
	/// </summary>
	void Top(PixelPaint p, View v, Vector2Int size)
	{
		// 324 keeps the two 150-pixel sheets and their 6-pixel margins clear (2 * 150 + 4 * 6).
		// With the sheets hidden, only 6 pixels are kept at each edge, and the bar is never wider
		// than 340. The weather row has two more buttons than the palette has weathers: Chance,
		// then Lightning.
		int w = Mathf.Min(340, size.x - (v.Hidden ? 12 : 324)), hours = ZenrilinPalette.Hours.Length,
			weathers = ZenrilinPalette.Weathers.Length + 2;


		var box = new RectInt((size.x - w) / 2, 6, w, 56);

		Solid.Add(box);


		if (p != null)
		{
			PauseArt.PaperAt(p, box);

			PixelText.Draw(p, "Game master", PixelArt.Caps, box.x + 8, box.y + 6, PopupArt.Rubric);


			// The weather at the right edge, the hour to its left.

			int right = box.xMax - 8;

			if (!string.IsNullOrEmpty(v.Weather))
			{
				right -= PixelText.Width(v.Weather, PixelArt.Body);

				PixelText.Draw(p, v.Weather, PixelArt.Body, right, box.y + 7, InkLight);

				right -= 10;
			}

			PixelText.Draw(p, v.Hour, PixelArt.Body, right - PixelText.Width(v.Hour, PixelArt.Body),

				box.y + 7, Ink);
		}


		// The hour choices across one row.
		int row = box.y + 20, gap = 3, wide = (w - 16 - gap * (hours - 1)) / hours;

		// With w 340 and six hours, each button is (340 - 16 - 3 * 5) / 6 = 51 pixels wide.
		for (int i = 0; i < hours; i++)
		{
			Button(p, ZenrilinWords.Hour(ZenrilinPalette.Hours[i]), Act.Hour, i,

				new RectInt(box.x + 8 + i * (wide + gap), row, wide, RowH), !v.WatchOnly);
		}


		// The weathers of the palette, then Chance, then Lightning last.
		row += 16;

		int wideWind = (w - 16 - gap * (weathers - 1)) / weathers;

		for (int i = 0; i < weathers; i++)
		{
			var at = new RectInt(box.x + 8 + i * (wideWind + gap), row, wideWind, RowH);

			// Lightning is its own act, Bolt, not a Weather index, and is shown armed while
			// Bolting is set.
			if (i == weathers - 1) Button(p, Z("Lightning"), Act.Bolt, 0, at, !v.WatchOnly, v.Bolting);

			else
			{
				// Index Weathers.Length is Chance, so its Weather value is one past the palette's
				// last weather.
				string name = i < ZenrilinPalette.Weathers.Length

					? ZenrilinPalette.Weathers[i] : Z("Chance");

				Button(p, name, Act.Weather, i, at, !v.WatchOnly);
			}
		}
	}



	/// <summary>
	/// The bar of piloting: the name of the body the master holds.
	/// </summary>
	void PilotBar(PixelPaint p, View v, Vector2Int size)
	{
		string who = string.IsNullOrEmpty(v.PilotName) ? "Taken over" : v.PilotName;

		int w = Mathf.Max(160, PixelText.Width(who, PixelArt.Caps) + 24);

		var box = new RectInt((size.x - w) / 2, 6, w, 34);

		Solid.Add(box);

		if (p is null) return;


		PauseArt.PaperAt(p, box);

		PixelText.Draw(p, who, PixelArt.Caps, box.x + (w - PixelText.Width(who, PixelArt.Caps)) / 2,

			box.y + 6, PopupArt.Rubric);

		PixelText.Draw(p, "Played by the game master", PixelArt.Body,

			box.x + (w - PixelText.Width("Played by the game master", PixelArt.Body)) / 2,

			box.y + 20, InkLight);


		// The last line said still shows while piloting.
		Said(p, v, size);
	}

	/// <summary>
	/// A sheet's heading: small caps in the ink it is meant in, a rule out to
	/// wherever the value leaves off, the value in the light ink pinned to the
	/// right edge.
	/// </summary>
	static void Heading(PixelPaint p, string label, string value, int x, int y, int w,
		Color32 ink)
	{
		if (p is null) return;

		int cy = y + 3;

		PixelText.Draw(p, label, PixelArt.Caps, x + 2, cy, ink);

		int end = PixelText.Width(label, PixelArt.Caps);

		int gap = string.IsNullOrEmpty(value) ? 0 : PixelText.Width(value, PixelArt.Body) + 6;

		// The rule starts 8 past the label and ends 6 short of the value. The value is drawn so
		// its right end sits 2 pixels in from the sheet's inner edge.
		p.HLine(x + end + 8, cy + 6, w - end - 10 - gap, InkFaint);

		if (gap > 0)
			PixelText.Draw(p, value, PixelArt.Body, x + w - gap + 4, cy + 1, InkLight);
	}


	/// <summary>
	/// One choice of a sheet: its name on the left, the current value on the
	/// right between two arrows, the left one stepping back and the right one
	/// stepping on.
	/// </summary>
	void Choice(PixelPaint p, string label, string value, Act act, int x, int y, int w)
	{
		var at = new RectInt(x, y, w, RowH);

		int vx = at.xMax - ValueW;

		// Only the arrows are targets. The left 14 pixels of the value column step back with -1
		// and the right 14 step on with 1. The value between them takes no click.
		Add(new RectInt(vx, y, 14, RowH), act, -1);

		Add(new RectInt(at.xMax - 14, y, 14, RowH), act, 1);


		if (p is null) return;


		bool hover = Hovered(act, -1) || Hovered(act, 1);

		if (hover) p.Fill(at.x, at.y, at.width, at.height - 1, Shade);


		PixelText.Draw(p, label, PixelArt.Body, x + 3, y + 2, Ink);


		// 50 of the 70-pixel value column, leaving room for the two arrows.
		string shown = Fit(value ?? "", 50);

		int vw = PixelText.Width(shown, PixelArt.Body);

		PixelText.Draw(p, shown, PixelArt.Body, vx + (ValueW - vw) / 2, y + 2,

			hover ? PopupArt.Rubric : Ink);


		Arrow(p, vx + 4, y + 6, -1, Hovered(act, -1));

		Arrow(p, at.xMax - 5, y + 6, 1, Hovered(act, 1));

	}

	/// <summary>
	/// A framed button: clickable only when on, shaded when hovered or armed,
	/// its label shortened to fit.
	/// </summary>

	void Button(PixelPaint p, string label, Act act, int value, RectInt at, bool on,
		bool armed = false)
	{
		// A button that is off records no target, so a click on it finds whatever was recorded
		// beneath it, if anything.
		if (on) Add(at, act, value);

		if (p is null) return;


		bool hover = on && Hovered(act, value);

		if (hover || armed)
			p.Fill(at.x + 1, at.y, at.width - 2, at.height - 1, Shade);


		p.Frame(at.x + 1, at.y, at.width - 2, at.height - 1,

			armed ? PopupArt.Rubric : on ? Ink : InkFaint, 1);


		string shown = Fit(label, at.width - 4);

		int w = PixelText.Width(shown, PixelArt.Body);

		PixelText.Draw(p, shown, PixelArt.Body, at.x + (at.width - w) / 2, at.y + 2,

			!on ? InkFaint : hover || armed ? PopupArt.Rubric : Ink);

	}


	// A word wider than its room is cut short and ended with two dots.

	static string Fit(string text, int width)
	{
		if (PixelText.Width(text, PixelArt.Body) <= width) return text;


		string kept = Loc.T(text);

		// Cuts a character at a time but keeps at least one, so a very narrow room still gets one
		// character and the dots, even if that is wider than asked.
		while (kept.Length > 1 && PixelText.Width(kept + "..", PixelArt.Body) > width)
			kept = kept.Substring(0, kept.Length - 1);


		return kept + "..";
	}



	static void Arrow(PixelPaint p, int x, int y, int way, bool hover)
	{
		var c = hover ? PopupArt.Rubric : InkLight;

		// Three strokes of 5, 3 and 1 pixels, each one step toward way, so the tip lies two pixels
		// in that direction.
		for (int i = 0; i < 3; i++)
			p.VLine(x + way * i, y - (2 - i), (2 - i) * 2 + 1, c);
	}



	/// <summary>
	/// The marks on the ground: a pin for the master's own body, a diamond in
	/// the side's colour for everything else, and the names on top.
	/// </summary>
	static void Marks(PixelPaint p, View v, Vector2Int size)
	{
		// While piloting, only the piloted mark and the master's own body
		// are drawn.

		foreach (var m in v.Marks)
			if (!v.Piloting || m.Piloted || m.Is == ZenrilinMark.What.OwnBody) Mark_(p, m);


		// The names on top, where nothing else is drawn after them.
		foreach (var m in v.Marks)
			if (!string.IsNullOrEmpty(m.Name) && !m.Edge)
			{
				// While piloting, only the master's own body is named, even though the piloted
				// mark is drawn.
				if (v.Piloting && m.Is != ZenrilinMark.What.OwnBody) continue;

				int w = PixelText.Width(m.Name, PixelArt.Body);

				var ink = m.Is == ZenrilinMark.What.OwnBody ? PopupArt.RubricLight : Pale;

				// The own body's name sits 22 above, to clear the pin's head; other names sit 14
				// above.
				PixelText.Draw(p, m.Name, PixelArt.Body,

					m.At.x - w / 2, m.At.y - (m.Is == ZenrilinMark.What.OwnBody ? 22 : 14), ink,

					shadow: Shadow);

			}
	}



	static void Mark_(PixelPaint p, Mark m)
	{
		int cx = m.At.x, cy = m.At.y;


		// The own body is a pin and skips the side colours, the fading, the gilt dot and the
		// brackets.
		if (m.Is == ZenrilinMark.What.OwnBody) { Pin(p, cx, cy); return; }


		// The side's own colour, or the beast's brown; a dead body is
		// faded, so the fallen read apart from the standing.
		var ink = m.Is == ZenrilinMark.What.Beast ? new Color32(168, 124, 88, 255)

			: SideInk[Mathf.Clamp(m.Side, 0, SideInk.Length - 1)];

		// A Side past the last ink takes the last one. A dead mark's ink is halved and lifted by
		// 40, at alpha 200, e.g. (208, 58, 44) becomes (144, 69, 62).
		if (m.Dead) ink = new Color32((byte)(ink.r / 2 + 40), (byte)(ink.g / 2 + 40),

			(byte)(ink.b / 2 + 40), 200);


		int r = m.Is == ZenrilinMark.What.Piece ? 3 : 2;

		// A Dark diamond of Manhattan radius r + 1 goes down first, then the side's diamond of
		// radius r over it, leaving a one-pixel dark rim. Pieces get r 3; anything else gets 2.
		for (int dy = -r - 1; dy <= r + 1; dy++)
			for (int dx = -r - 1; dx <= r + 1; dx++)
				if (Mathf.Abs(dx) + Mathf.Abs(dy) <= r + 1) p.Set(cx + dx, cy + dy, Dark);

		for (int dy = -r; dy <= r; dy++)
			for (int dx = -r; dx <= r; dx++)
				if (Mathf.Abs(dx) + Mathf.Abs(dy) <= r) p.Set(cx + dx, cy + dy, ink);


		// One the master made is dotted above in gilt.

		if (m.Made)
		{
			p.Set(cx, cy - r - 3, PopupArt.GiltLight);

		}


		// Brackets for the picked, and for the piloted in the rubric.
		if (m.Selected || m.Piloted)
			Brackets(p, cx, cy, r + 4, m.Piloted ? PopupArt.RubricLight : PopupArt.GiltLight);

	}



	// A map pin: a drop on a stem, the head coloured and the stem dark.
	static void Pin(PixelPaint p, int x, int y)
	{
		for (int dy = -9; dy <= 0; dy++)
		{
			// Integer division truncates toward zero. So dy 0, -1 and -2 give half 1, and dy -3
			// gives 2. The dark outline is then 5, 5, 5 and 7 wide at the tip and 9 above; the
			// fill below gives 1, 1, 3, then 5.
			int half = dy > -4 ? (dy + 1) / -2 + 1 : 3;

			p.HLine(x - half - 1, y + dy, half * 2 + 3, Dark);
		}


		for (int dy = -8; dy <= -1; dy++)
		{
			int half = dy > -4 ? (dy + 1) / -2 : 2;

			p.HLine(x - half, y + dy, half * 2 + 1, PopupArt.Rubric);
		}


		p.Set(x - 2, y - 10, PopupArt.GiltLight);

		p.Set(x, y - 11, PopupArt.GiltLight);

		p.Set(x + 2, y - 10, PopupArt.GiltLight);


		p.HLine(x - 2, y - 9, 5, PopupArt.Gilt);
	}



	static void Brackets(PixelPaint p, int x, int y, int r, Color32 c)
	{
		// Each corner gets two 3-pixel arms meeting at the corner pixel, r out from the centre on
		// both axes.
		for (int i = 0; i < 3; i++)
		{
			p.Set(x - r + i, y - r, c); p.Set(x - r, y - r + i, c);

			p.Set(x + r - i, y - r, c); p.Set(x + r, y - r + i, c);

			p.Set(x - r + i, y + r, c); p.Set(x - r, y + r - i, c);

			p.Set(x + r - i, y + r, c); p.Set(x + r, y + r - i, c);
		}
	}

	/// <summary>
	/// A ghost of what a click would put down, in pale gold, shaped by the
	/// tab: a person, a group's square, a beast, or a block for the rest.
	/// </summary>
	static void Ghost(PixelPaint p, Vector2Int g, Tab tab)
	{
		var c = new Color32(230, 194, 122, 220);

		// Two faint shadow lines.
		for (int dx = -6; dx <= 6; dx++)
		{
			p.Set(g.x + dx, g.y + 3, new Color32(0, 0, 0, 120));

			p.Set(g.x + dx, g.y - 11, new Color32(0, 0, 0, 60));
		}


		if (tab == Tab.People)
		{
			p.Fill(g.x - 1, g.y - 9, 3, 3, c);   // Head

			p.Fill(g.x - 3, g.y - 5, 7, 4, c);   // Shoulders

			p.Fill(g.x - 2, g.y - 1, 2, 2, c);   // Legs

			p.Fill(g.x + 1, g.y - 1, 2, 2, c);

		}

		else if (tab == Tab.Groups)
		{
			// A small square outline.
			for (int i = -2; i <= 2; i++)
			{
				p.Set(g.x + i, g.y - 3, c); p.Set(g.x + i, g.y + 3, c);
				p.Set(g.x - 3, g.y + i, c); p.Set(g.x + 3, g.y + i, c);
			}

		}

		else if (tab == Tab.Beasts) { p.Fill(g.x - 5, g.y - 5, 10, 4, c); p.Fill(g.x + 4, g.y - 8, 3, 4, c); p.Fill(g.x - 4, g.y - 1, 1, 2, c); p.Fill(g.x + 3, g.y - 1, 1, 2, c); }
		else p.Fill(g.x - 3, g.y - 3, 6, 6, c);


		p.HLine(g.x - 4, g.y + 1, 9, new Color32(0, 0, 0, 90));

	}

	/// <summary>
	/// A dotted ring or rectangle on the ground around its centre, with its
	/// label above.
	/// </summary>
	static void Area_(PixelPaint p, Area a)
	{
		var ink = a.Picked ? PopupArt.RubricLight

			: a.Ghost ? new Color32(230, 194, 122, 150) : PopupArt.GiltLight;


		// Both radii are at least 2, so a zero or negative Half still gives a visible mark.
		int rx = Mathf.Max(2, a.Half.x), ry = Mathf.Max(2, a.Half.y);

		if (a.Box)
		{
			for (int x = -rx; x <= rx; x += 2)
			{
				p.Set(a.At.x + x, a.At.y - ry, ink);

				p.Set(a.At.x + x, a.At.y + ry, ink);
			}


			for (int y = -ry; y <= ry; y += 2)
			{
				p.Set(a.At.x - rx, a.At.y + y, ink);

				p.Set(a.At.x + rx, a.At.y + y, ink);
			}
		}
		else
		{
			// Every other point of the ring, at least sixteen in all.
			int points = Mathf.Clamp(rx * 3, 16, 400);


			// Stepping by 2 draws every other point. An rx of 20 gives 60 points and 30 dots, and
			// the clamp keeps the count between 8 and 200 dots.
			for (int i = 0; i < points; i += 2)
			{
				float t = i * Mathf.PI * 2f / points;

				p.Set(a.At.x + Mathf.RoundToInt(Mathf.Cos(t) * rx),

					a.At.y + Mathf.RoundToInt(Mathf.Sin(t) * ry), ink);
			}
		}


		if (string.IsNullOrEmpty(a.Label)) return;


		int w = PixelText.Width(a.Label, PixelArt.Body);

		PixelText.Draw(p, a.Label, PixelArt.Body, a.At.x - w / 2, a.At.y - ry - 11,

			ink, shadow: Shadow);
	}

	/// <summary>
	/// The key bar, centred along the foot of the screen: a cap for each key,
	/// the verb next to it.
	/// </summary>
	static void Foot(PixelPaint p, Vector2Int size, (string Key, string Verb)[] hints)
	{
		int y = size.y - 16;


		// Measured first so the bar can be centred. It stays centred only while KeyCap advances by
		// the same width KeyCapWidth reports.
		int w = 0;

		foreach (var (key, verb) in hints)
			w += PauseArt.KeyCapWidth(key) + 3 + PixelText.Width(verb, PixelArt.Body) + 9;


		int x = (size.x - w) / 2;

		foreach (var (key, verb) in hints)
		{
			x += PauseArt.KeyCap(p, x, y, key, false) + 3;

			PixelText.Draw(p, verb, PixelArt.Body, x, y + 2, Pale, shadow: Shadow);

			x += PixelText.Width(verb, PixelArt.Body) + 9;
		}
	}

	/// <summary>
	/// The last line said, centred above the key bar.
	/// </summary>
	static void Said(PixelPaint p, View v, Vector2Int size)
	{
		if (string.IsNullOrEmpty(v.Said)) return;


		int w = PixelText.Width(v.Said, PixelArt.Body);

		PixelText.Draw(p, v.Said, PixelArt.Body,

			(size.x - w) / 2, size.y - 34, PopupArt.RubricLight, shadow: Shadow);

	}



	// The key bar's hints: with the camera, with the sheets hidden, and while
	// piloting.


	static readonly (string Key, string Verb)[] CameraKeys =
	{
		("WASD", Z("Move")), ("Wheel", Z("Zoom")), (Z("Right"), Z("Order")),
		(Z("Del"), "Take away"), ("R", "Take over"), ("M", "Map"),
		("Space", "Your body"), ("H", Z("Hide")), ("F2", Z("Leave")),
		("F1", Z("Keys")),
	};


	static readonly (string Key, string Verb)[] HiddenKeys =
		{ ("WASD", Z("Move")), ("Wheel", Z("Zoom")), ("H", Z("Show")), ("F2", Z("Leave")) };

	static readonly (string Key, string Verb)[] PilotKeys = { ("F2", "Back to the camera") };
}

}
