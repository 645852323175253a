using System.Collections.Generic;
using System.Globalization;
using UI.Pixel;
using UnityEngine;

namespace Modding
{
	// The page's own words and measurements, apart from the screen so it can be weighed and drawn without
	// one. The screen owns the input.
	public sealed class ModsJoinSheet
	{
		// How one mod on the list stands.
		public enum Need : byte
		{
			Ready,    // here, and the same file as the server's
			Get,      // missing - on the Workshop, will be downloaded
			Getting,  // being downloaded now
			Reading,  // downloaded, waiting to be read in
			Failed,   // the download from the Workshop failed
			Update,   // here, but a different version
			Stale,    // downloaded, but not the server's version or can't be loaded - the host's to fix
			Missing,  // not on the Workshop - nothing here can mend it
			NoSteam,  // it's on the Workshop but Steam isn't running, so nothing can be got
		}

		/// <summary>
		/// Part runs 0..1. Bytes is whether Steam gave a total. Workshop 0 means no Workshop item.
		/// </summary>
		public struct Line { public string Name, Words; public Need Need; public ulong Workshop; public float Part; public bool Bytes; }

		public const int Width = 380;
		public const int RowH = 24;
		/// <summary>
		/// Rows on screen at once. Longer lists scroll.
		/// </summary>
		public const int Shown = 6;
		/// <summary>
		/// The ids NetArt.Clicked reports for a click on the hints.
		/// </summary>
		public const int HintChoose = 1, HintBack = 2;

		public readonly List<Mods.ServerMod> Server = new List<Mods.ServerMod>();
		public readonly List<Line> Lines = new List<Line>();
		public readonly List<string> Off = new List<string>();
		public readonly List<RectInt> RowRects = new List<RectInt>();
		/// <summary>
		/// 0 main, 1 Workshop page, 2 Back. Filled in by Paint.
		/// </summary>
		public readonly RectInt[] Buttons = new RectInt[3];
		public readonly List<Hint> Hints = new List<Hint>();
		public readonly List<(RectInt, int)> Hits = new List<(RectInt, int)>();
		/// <summary>
		/// -1 means no row, so the focus is on Buttons[Button].
		/// </summary>
		public int Row = -1;
		public bool Auto;
		public int Button;
		public int Top;
		/// <summary>
		/// Counts Bar calls and drives the sweep of bars whose size isn't known yet.
		/// </summary>
		private static int Frames;

		// One line per server mod: whether it's here, and what the Workshop has of it. Then the loaded mods
		// the server doesn't run, which get switched off to join.
		public void Weigh()
		{
			Lines.Clear(); Off.Clear();
			IReadOnlyList<Mods.Found> installed = Mods.Installed;
			foreach (Mods.ServerMod m in Server)
			{
				Mods.Found you = null;
				// With duplicate ids, the last installed match wins.
				foreach (Mods.Found f in installed) if (f.Id == m.Id) you = f;

				Line l = new Line { Name = string.IsNullOrEmpty(m.Title) ? m.Id : m.Title, Workshop = m.Workshop };
				Workshop.Getting get = m.Workshop != 0 ? Workshop.Find(m.Workshop) : null;
				// The branch order matters. Ready needs a clean load and the same hash. A running
				// download outranks every state after it.
				if (you != null && you.Problem == null && you.Hash == m.Hash) { l.Need = Need.Ready; l.Words = Core.Loc.T("Here"); }
				else if (get != null && !get.Over) { l.Need = Need.Getting; l.Part = get.Part; l.Bytes = get.Total != 0; l.Words = get.Total > 0 ? Core.Loc.F("{0}  -  {1} of {2}", Percent(get.Part), Size(get.Bytes), Size(get.Total)) : Core.Loc.T("Waiting for Steam to start it"); }
				// Checked before "was taken from the Workshop", so a failed download reads as failed.
				else if (get != null && get.State == Workshop.Fetch.Failed) { l.Need = Need.Failed; l.Words = Core.Loc.F("Steam couldn't get it: {0}", get.Problem); }
				else if (get != null && get.State == Workshop.Fetch.Done && Workshop.Arrived) { l.Need = Need.Reading; l.Words = Core.Loc.T("Down - reading it in"); }
				else if (get != null && get.State == Workshop.Fetch.Done) { l.Need = Need.Stale; l.Words = you != null && you.Problem != null ? Core.Loc.F("Downloaded, but it can't be loaded: {0}", you.Problem) : Core.Loc.T("The Workshop has another version than the server runs - its host has to update it"); }
				else if (m.Workshop == 0) { l.Need = Need.Missing; l.Words = you != null ? Core.Loc.T("Yours is another version, and it isn't on the Workshop - ask the host for theirs") : Core.Loc.T("Not on the Workshop - ask the host for it"); }
				else if (!Core.Steam.Ready) { l.Need = Need.NoSteam; l.Words = Core.Loc.T("On the Workshop, but Steam isn't running - start Steam to get it"); }
				else if (you != null) { l.Need = Need.Update; l.Words = you.Problem != null ? Core.Loc.F("Yours can't be loaded ({0}) - the Workshop's will be downloaded", you.Problem) : Core.Loc.T("Yours is another version - the server's will be downloaded"); }
				else { l.Need = Need.Get; l.Words = Core.Loc.T("On the Workshop - will be downloaded"); }
				Lines.Add(l);
			}
			// Off holds the display text of loaded mods whose id the server doesn't list.
			foreach (Mods.Mod mod in Mods.Loaded) if (!Server.Exists(s => s.Id == mod.Id)) Off.Add(mod.Text);
		}

		/// <summary>
		/// True on an empty list, so a server with no mods is ready at once.
		/// </summary>
		public bool AllReady => Lines.TrueForAll(l => l.Need == Need.Ready);
		public bool Coming => Lines.Exists(l => l.Need == Need.Getting || l.Need == Need.Reading);
		/// <summary>
		/// Exactly the states MainPressed asks the Workshop for.
		/// </summary>
		public bool Gettable => Lines.Exists(l => l.Need == Need.Get || l.Need == Need.Update || l.Need == Need.Failed);
		// Something here that isn't the player's to mend.
		public bool Blocked => Lines.Exists(l => l.Need == Need.Missing || l.Need == Need.Stale || l.Need == Need.NoSteam);

		/// <summary>
		/// Floors, so 0.999 shows "99%" and "100%" only at 1.
		/// </summary>
		private static string Percent(float part) => Mathf.FloorToInt(part * 100f).ToString() + "%";
		/// <summary>
		/// Below 1 MiB it shows whole KB, at least 1: 0 bytes gives "1 KB" and 3000 gives "3 KB".
		/// 5242880 gives "5.0 MB", with a dot in every culture.
		/// </summary>
		public static string Size(ulong bytes) => bytes < 1048576 ? Mathf.Max(1, Mathf.RoundToInt(bytes / 1024f)).ToString() + " KB" : (bytes / 1048576f).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

		// The first button's name and whether a press on it does anything now.
		public (string, bool) Main()
		{
			// A server with no mods: joining means switching yours off.
			if (AllReady) return (Server.Count == 0 ? "Turn mine off and join" : "Join", true);
			// Checked before Gettable, so a running wait can always be stopped.
			if (Auto && Coming) return ("Stop waiting", true);
			if (Gettable && !Blocked) return ("Get them and join", true);
			// Some lines can't be mended here, but the rest can still be fetched.
			if (Gettable) return ("Get what can be got", true);
			// A press here just turns the automatic join on, if nothing is blocked.
			if (Coming) return ("Join once down", true);
			// Only blocked lines are left and nothing is downloading.
			return ("Can't join", false);
		}

		// The Workshop item the Workshop page button opens - the selected row if there is one, else the first
		// line that isn't already here.
		public ulong PageOf()
		{
			// A selected row gives its own id, even 0, with no fallback.
			if (Row >= 0 && Row < Lines.Count) return Lines[Row].Workshop;
			// The first line that needs getting and has a page, else any with a Workshop item at all.
			foreach (Line l in Lines) if (l.Need != Need.Ready && l.Workshop != 0) return l.Workshop;
			foreach (Line l in Lines) if (l.Workshop != 0) return l.Workshop;
			return 0;
		}

		public void Paint(PixelPaint p, Vector2Int size, Vector2Int mouse)
		{
			p.Fill(0, 0, p.W, p.H, NetArt.Dark);
			RowRects.Clear(); Hits.Clear();

			// Room for at least one row when there are no lines, and at most Shown.
			int shown = Mathf.Min(Shown, Mathf.Max(1, Lines.Count));
			int w = Mathf.Min(Width, size.x - 12);
			int offLine = Off.Count > 0 ? 18 : 0;
			// Title and text, rows, gap, off line, status, buttons, gap, hints. Three lines and
			// nothing off give 40+72+6+0+16+18+10+24 = 186.
			int h = 40 + shown * RowH + 6 + offLine + 16 + 18 + 10 + RowH;
			// Centred, but never above 4px from the top when taller than the surface.
			RectInt sheet = new RectInt((size.x - w) / 2, Mathf.Max(4, (size.y - h) / 2), w, h);
			NetArt.Sheet(p, sheet);

			int y = NetArt.Title(p, "Server mods", sheet);
			int left = sheet.x + 14, right = sheet.xMax - 14;
			string said = Server.Count == 0 ? Core.Loc.T("This server runs no mods - yours have to be off to join.") : Server.Count == 1 ? Core.Loc.T("This server runs 1 mod. Yours have to match it to join.") : Core.Loc.F("This server runs {0} mods. Yours have to match them to join.", Server.Count);
			TypedText.Draw(p, TypedText.Fit(said, PixelArt.Body, right - left), PixelArt.Body, left, y, MapInk.InkLight);
			y += 14;

			// Scrolls just enough to keep the selected row on screen: Row 7 with Top 0 gives Top
			// 2.
			if (Row >= 0)
			{
				if (Row < Top) Top = Row;
				else if (Row >= Top + Shown) Top = Row - Shown + 1;
			}
			for (int i = Top; i < Lines.Count && i < Top + Shown; i++)
			{
				Line l = Lines[i];
				RectInt band = new RectInt(left - 4, y, right - left + 8, RowH - 2);
				RowRects.Add(band);
				bool sel = i == Row;
				NetArt.RowGround(p, band, sel, true, true);
				Mark(p, left + 6, y + 6, l.Need);
				int tx = left + 18;
				Color32 tag = Tint(l.Need);
				// The name on the left, the tag measured and set against the right edge.
				TypedText.DrawLine(p, TypedText.Fit(l.Name, PixelArt.Body, right - tx - 70), PixelArt.Body, tx, y + 3, NetArt.RowInk(sel, true));
				string label = Core.Loc.T(Tag(l.Need)); int lw = TypedText.Width(label, PixelArt.Body);
				TypedText.DrawLine(p, label, PixelArt.Body, right - 4 - lw, y + 3, tag);
				if (l.Need == Need.Getting)
				{
					int barW = 90;
					Bar(p, tx, y + 15, barW, l.Part, l.Bytes);
					TypedText.DrawLine(p, TypedText.Fit(l.Words, PixelArt.Body, right - tx - barW - 10), PixelArt.Body, tx + barW + 6, y + 13, MapInk.InkLight);
				}
				else TypedText.DrawLine(p, TypedText.Fit(l.Words, PixelArt.Body, right - tx - 4), PixelArt.Body, tx, y + 13, l.Need == Need.Ready ? MapInk.InkLight : tag);
				y += RowH;
			}
			if (Lines.Count > Shown)
			{
				// For example "3 - 8 of 10".
				string more = Core.Loc.F("{0} - {1} of {2}", Top + 1, Mathf.Min(Lines.Count, Top + Shown), Lines.Count);
				TypedText.Draw(p, more, PixelArt.Body, right - TypedText.Width(more, PixelArt.Body), y - 2, MapInk.InkFaint);
			}
			y += 6;

			if (Off.Count > 0)
			{
				p.HLine(left, y - 3, right - left, MapInk.InkFaint);
				PixelText.Draw(p, "Switched off to join:", PixelArt.Body, left, y + 2, MapInk.InkLight);
				int tw = PixelText.Width("Switched off to join:", PixelArt.Body) + 6;
				TypedText.Draw(p, TypedText.Fit(string.Join(", ", Off), PixelArt.Body, right - left - tw), PixelArt.Body, left + tw, y + 2, MapInk.Ink);
				y += offLine;
			}

			(string status, Color32 tone) = Status();
			TypedText.Draw(p, TypedText.Fit(status, PixelArt.Body, right - left), PixelArt.Body, left, y, tone);
			y += 16;

			(string main, bool ok) = Main();
			string[] lab = { main, "Workshop page", "Back" };
			const int gap = 6;
			int bw = 150;
			// The other two buttons split what's left: 352 wide gives (352-150-12)/2 = 95 each.
			int bw2 = (right - left - bw - gap * 2) / 2;
			for (int i = 0; i < 3; i++)
			{
				int x = i == 0 ? left : left + bw + gap + (i - 1) * (bw2 + gap);
				RectInt r = new RectInt(x, y, i == 0 ? bw : bw2, 18);
				Buttons[i] = r;
				// Back is always enabled. The page button is enabled only when there's a page. A
				// button shows selected only while no row is.
				NetArt.Button(p, r, lab[i], Row < 0 && Button == i, i == 2 || (i == 0 ? ok : PageOf() != 0), main: i == 0);
			}

			Hints.Clear();
			bool pad = MenuInput.Pad;
			// With a row selected, Enter opens that row's Workshop page, so the hint says so.
			Hints.Add(new Hint(pad ? Core.Pad.Cap(Core.PadButton.South) : "Enter", Row >= 0 ? "Workshop page" : "Choose", HintChoose));
			Hints.Add(new Hint(pad ? Core.Pad.Cap(Core.PadButton.East) : "Esc", "Back", HintBack));
			// Sits in the last RowH the height reserved.
			NetArt.Hints(p, left, sheet.yMax - 22, right - left, Hints, Hits, mouse);
		}

		public (string, Color32) Status()
		{
			int here = 0, coming = 0, blocked = 0;
			foreach (Line l in Lines)
			{
				if (l.Need == Need.Ready) here++;
				else if (l.Need == Need.Getting || l.Need == Need.Reading) coming++;
				// Nothing to fetch and nothing yours to fix - it's the host's mod that's off, or Steam isn't here.
				else if (l.Need == Need.Missing || l.Need == Need.Stale || l.Need == Need.NoSteam) blocked++;
			}
			// Bytes of the server's mods still downloading.
			ulong bytes = 0, total = 0;
			// Only unfinished downloads of this server's mods count. If no total is known, no size
			// is shown.
			foreach (Workshop.Getting g in Workshop.Gettings)
				if (!g.Over && Server.Exists(x => x.Workshop == g.Id)) { bytes += g.Bytes; total += g.Total; }
			// The order matters: a blocked mod is named even while others download.
			if (AllReady) return (Server.Count == 0 ? Core.Loc.T("Your mods go off and you join.") : Core.Loc.T("Everything is here. Your mods switch to the server's and you join."), PixelUI.Moss);
			if (blocked > 0) return (blocked == 1 ? Core.Loc.T("1 mod can't be got from here - see why above.") : Core.Loc.F("{0} mods can't be got from here - see why above.", blocked), PopupArt.Rubric);
			if (coming > 0) return ((Auto ? Core.Loc.T("Downloading - you join by yourself once everything is down.") : Core.Loc.T("Downloading.")) + (total > 0 ? "  " + Core.Loc.F("{0} of {1}", Size(bytes), Size(total)) : ""), PopupArt.GiltDark);
			return (Core.Loc.F("{0} of {1} here. The rest come from the Workshop - no restart needed.", here, Lines.Count), MapInk.Ink);
		}

		private static string Tag(Need n)
		{
			switch (n)
			{
				case Need.Ready: return "Ready";
				case Need.Get: return "To download";
				case Need.Getting: return "Downloading";
				case Need.Reading: return "Loading";
				case Need.Update: return "To update";
				case Need.Failed: return "Failed";
				case Need.Stale: return "Wrong version";
				case Need.NoSteam: return "No Steam";
				// Covers Missing.
				default: return "Missing";
			}
		}
		private static Color32 Tint(Need n)
		{
			switch (n)
			{
				case Need.Ready: return PixelUI.Moss;
				case Need.Get:
				case Need.Getting:
				case Need.Reading:
				case Need.Update: return PopupArt.GiltDark;
				// Failed, Stale, Missing and NoSteam.
				default: return PopupArt.Rubric;
			}
		}

		// A mark per line - ticked, downloading, or blocked.
		public static void Mark(PixelPaint p, int x, int y, Need n)
		{
			if (n == Need.Ready)
			{
				// A check mark, 7px wide.
				int[] ty = { 4, 5, 6, 5, 4, 3, 2 };
				for (int i = 0; i < ty.Length; i++) { p.Set(x + i, y + ty[i], PixelUI.Moss); p.Set(x + i, y + ty[i] + 1, PixelUI.Moss); }
			}
			else if (n == Need.Get || n == Need.Getting || n == Need.Reading || n == Need.Update)
			{
				p.VLine(x + 3, y, 6, PopupArt.GiltDark);
				// An arrow: a 6px stem, then rows 7, 5, 3 and 1 wide, centred on x+3.
				for (int i = 0; i < 4; i++) p.HLine(x + i, y + 4 + i, 7 - i * 2, PopupArt.GiltDark);
			}
			else
			{
				// A 7px cross; Failed also lands here.
				for (int i = 0; i < 7; i++) { p.Set(x + i, y + i, PopupArt.Rubric); p.Set(x + 6 - i, y + i, PopupArt.Rubric); }
			}
		}

		// A small progress bar. `known` false is a download whose size Steam hasn't told yet, drawn as a
		// sweep rather than a bar.
		public static void Bar(PixelPaint p, int x, int y, int w, float part, bool known)
		{
			p.Frame(x, y, w, 5, NetArt.Edge); p.Fill(x + 1, y + 1, w - 2, 3, MapInk.ParchmentShade);
			if (known)
			{
				// Over the inner width: w 90 and part 0.5 gives 44px.
				int got = Mathf.RoundToInt((w - 2) * Mathf.Clamp01(part));
				p.Fill(x + 1, y + 1, got, 3, PopupArt.Gilt); p.HLine(x + 1, y + 1, got, PopupArt.GiltLight);
				return;
			}
			// Moves one pixel every two calls. A 16px band enters on the left, leaves on the
			// right, and repeats every w+16 steps.
			int sweep = (Frames++ / 2) % (w + 16);
			int a = Mathf.Max(x + 1, x + sweep - 16), b = Mathf.Min(x + w - 1, x + sweep);
			// Nothing is drawn while the band is wholly outside the bar.
			if (b > a) p.Fill(a, y + 1, b - a, 3, PopupArt.Gilt);
		}
	}
}
