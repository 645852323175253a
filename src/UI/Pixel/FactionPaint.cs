using System.Collections.Generic;
using Core;
using Modes.Brawl;
using Modes.Rp;
using UnityEngine;

namespace UI.Pixel {
	/// <summary>
	/// A titled panel of scrolling rows with keyboard marks, an optional note, and a small chooser
	/// of acts that can ask before running one. <see cref="Shield"/> draws arms at thumbnail size,
	/// cached by key and size.
	/// </summary>
	public static class FactionPaint {
		public struct Row {
			public RowKind Kind;
			public string Label, Right;
			/// <summary>True when Label is typed text, drawn as given rather than translated.</summary>
			public bool Typed;
			public bool Faint;
			public PixelPaint Icon;
			/// <summary>0 none, 1 good, otherwise unknown.</summary>
			public byte Pip;
			/// <summary>A step's current choice, between its arrows.</summary>
			public string Value;
			/// <summary>Shows before the current choice: a heraldry colour to pick nearest the wanted
			/// one, without the reader needing to know its name.</summary>
			public Color32? Swatch;
		}
		public enum RowKind : byte { Plain, Header, Box, Step, Button, }
		/// <summary>
		/// Pixel heights per kind. Rows are drawn one pixel shorter than this, which leaves a gap
		/// between them. The scroll fitting and the panel height both sum these same values.
		/// </summary>
		public static int HeightOf(RowKind kind) => kind switch {
			RowKind.Header => 15,
			RowKind.Box => 20,
			RowKind.Button => 24,
			_ => 16,
		};

		public struct View {
			public string Title, Sub;
			public PixelPaint Shield;
			public IReadOnlyList<Row> Rows;
			/// <summary>The keyboard's row, pointer and key agree.</summary>
			public int Row;
			public int Top;
			/// <summary>A note wrapped beneath the rows, at most five lines.</summary>
			public string Note;
			/// <summary>A short message near the foot, in the rubric.</summary>
			public string Said;
			/// <summary>The chooser on the right, open while its acts stand.</summary>
			public bool Menu;
			public bool Asking;
			public int LitAct;
			public int Asked;
			public IReadOnlyList<Act> Acts;
			public string MenuTitle;
			public TextLine Name;
			public bool Caret;
			public Arms Preview;
			public bool Pad;
		}

		public struct Act {
			public string Label;
			public bool Ask;
			public bool Danger;
			public System.Action Run;
		}

		/// <summary>Laid-out pieces, for the pointer.</summary>
		public sealed class Drawn {
			public readonly List<RectInt> Rows = new();
			public readonly Dictionary<int, (RectInt, RectInt)> Arrows = new();
			public RectInt Box, Sheet;
			public RectInt Yes, No;
			public readonly List<RectInt> Acts = new();
			public readonly List<(RectInt, int)> Hits = new();
			public readonly List<Hint> Hints = new();
		}

		public const int HintChoose = 1, HintBack = 2;
		const int Width = 300, PreviewW = 64, PreviewH = 78, NoteLines = 5;
		/// <summary>
		/// Sums the heights of rows from..to, with to exclusive. It stops at the list's end, so an
		/// overlong to is harmless.
		/// </summary>
		static int Span(IReadOnlyList<Row> rows, int from, int to) {
			int h = 0;
			for (int i = from; i < to && i < rows.Count; i++) {
				h += HeightOf(rows[i].Kind);
			}
			return h;
		}

		public static void Paint(PixelPaint p, Vector2Int size, Vector2Int mouse, ref View v, Drawn drawn) {
			p.Fill(0, 0, p.W, p.H, NetArt.Dark);
			drawn.Hits.Clear();
			drawn.Rows.Clear();
			drawn.Arrows.Clear();
			drawn.Acts.Clear();
			drawn.Box = default;
			var rows = v.Rows;
			bool wide = v.Preview != null;
			// A preview widens the panel by 84. The width is still capped at the screen less a 16
			// px margin.
			int width = Mathf.Min(Width + (wide ? PreviewW + 20 : 0), size.x - 16);
			var note = string.IsNullOrEmpty(v.Note)
				? null
				: new List<string>(TypedText.Wrap(v.Note, PixelArt.Body, width - 28, 0));
			// The note is cut to five lines, and the foot height is taken from the cut count.
			if (note != null && note.Count > NoteLines) {
				note.RemoveRange(NoteLines, note.Count - NoteLines);
			}
			int foot = note != null ? note.Count * PixelArt.Body.Line + 6 : 0;
			// Heading, rows, note and hints must all stay inside the frame on a short screen, so
			// the middle scrolls rather than running off the bottom.
			int head = 26 + (string.IsNullOrEmpty(v.Sub) ? 0 : 14);
			const int hintsH = 48;
			// The floor of 48 always leaves room for at least two of the tallest rows (24), even
			// if the panel then runs past a very short screen.
			int avail = Mathf.Max(48, size.y - 8 - head - hintsH - foot);
			if (v.Row < v.Top) {
				v.Top = v.Row;
			}
			// Max(0, ...) keeps an empty list at Top 0 instead of clamping to -1.
			v.Top = Mathf.Clamp(v.Top, 0, Mathf.Max(0, rows.Count - 1));
			// Moves Top down until the rows from Top to the keyboard's row fit. It stops at that
			// row even if that row alone is too tall.
			while (v.Top < v.Row && Span(rows, v.Top, v.Row + 1) > avail) {
				v.Top++;
			}
			int end = v.Top, used = 0;
			// end is exclusive. Only whole rows are shown, never a part of one.
			while (end < rows.Count && used + HeightOf(rows[end].Kind) <= avail) {
				used += HeightOf(rows[end++].Kind);
			}
			// The body is at least 16 so an empty list keeps a line. With a preview it is at least
			// 82. Example: head 26, three plain rows 48, no note, hints 48 gives 122.
			int h = head + Mathf.Max(used, wide ? PreviewW + 18 : 16) + foot + hintsH;
			// With the chooser open, the panel shifts 70 left so the 160-wide chooser fits at its
			// right.
			var panel = new RectInt((size.x - width) / 2 - (v.Menu ? 70 : 0),
				Mathf.Max(4, (size.y - h) / 2), width, h);
			drawn.Sheet = panel;
			NetArt.Sheet(p, panel);
			// The title leaves 60 px rather than 30 when the shield icon sits at the right.
			int y = NetArt.Title(p, TypedText.Fit(v.Title ?? "", PixelArt.Caps, width - (v.Shield != null ? 60 : 30)), panel);
			if (v.Shield != null) {
				PixelDraw.Icon(p, v.Shield, panel.xMax - 30, panel.y + 5, 18, 22, false, 0, 0);
			}
			if (!string.IsNullOrEmpty(v.Sub)) {
				TypedText.DrawLine(p, TypedText.Fit(v.Sub, PixelArt.Body, width - 28), PixelArt.Body,
					panel.x + 14, y, MapInk.InkLight);
				y += 14;
			}
			int textW = panel.width - 20 - (wide ? PreviewH : 0);
			if (wide) {
				PixelDraw.Icon(p, Shield(v.Preview, PreviewW, PreviewH), panel.xMax - 10 - PreviewW,
					y + 2, PreviewW, PreviewH, false, 0, 0);
			}
			for (int i = 0; i < rows.Count; i++) {
				if (i < v.Top || i >= end) {
					// drawn.Rows keeps one entry per row index, so pointer hits map straight to
					// row numbers. Hidden rows and headers get an empty rect.
					drawn.Rows.Add(default);
					continue;
				}
				var row = rows[i];
				var box = new RectInt(panel.x + 10, y, textW, HeightOf(row.Kind) - 1);
				// A header is never lit, even when the keyboard's row points at it.
				bool lit = i == v.Row && row.Kind != RowKind.Header;
				DrawRow(p, box, i, row, lit, ref v, drawn);
				drawn.Rows.Add(row.Kind == RowKind.Header ? default : box);
				y += HeightOf(row.Kind);
			}
			if (rows.Count == 0) {
				y += 16;
			}
			// The portrait sits at the heading's right, so a short list must not end above it.
			if (wide) {
				y = Mathf.Max(y, panel.y + head + PreviewH + 4);
			}
			if (end < rows.Count || v.Top > 0) {
				// Counts the hidden rows. Example: 20 rows, Top 3, end 12 gives 11 more.
				PixelText.Draw(p, Loc.F("{0} more", rows.Count - (end - v.Top)), PixelArt.Body, panel.x,
					y - 2, MapInk.InkFaint, panel.width - 14, PixelText.Align.Right);
			}
			if (note != null) {
				y += 4;
				p.HLine(panel.x + 14, y, panel.width - 28, MapInk.InkFaint);
				y += 4;
				foreach (string line in note) {
					TypedText.DrawLine(p, line, PixelArt.Body, panel.x + 14, y, MapInk.Ink);
					y += PixelArt.Body.Line;
				}
			}
			if (!string.IsNullOrEmpty(v.Said)) {
				TypedText.DrawLine(p, TypedText.Fit(v.Said, PixelArt.Body, panel.width - 28), PixelArt.Body,
					panel.x + 14, panel.yMax - 38, PopupArt.Rubric);
			}
			var hints = drawn.Hints;
			hints.Clear();
			hints.Add(new Hint(v.Pad ? Pad.Cap(PadButton.South) : "Enter", "Choose", HintChoose));
			hints.Add(new Hint(v.Pad ? Pad.Cap(PadButton.East) : "Esc", "Back", HintBack));
			NetArt.Hints(p, panel.x + 14, panel.yMax - 22, panel.width - 28, hints, drawn.Hits, mouse);
			if (v.Menu && v.Acts != null) {
				// Passed with in, because the chooser only reads the view.
				PaintMenu(p, panel, in v, drawn);
			}
		}

		static void DrawRow(PixelPaint p, RectInt r, int index, Row row, bool lit, ref View v, Drawn drawn) {
			var ink = NetArt.RowInk(lit, !row.Faint);
			switch (row.Kind) {
				case RowKind.Header:
					int hx = TypedText.DrawLine(p, Loc.T(row.Label ?? ""), PixelArt.Body, r.x + 4, r.y + 4,
						PopupArt.Rubric);
					// Max(0, ...) keeps the rule's width from going negative when the label fills
					// the row.
					p.HLine(r.x + 10 + hx, r.y + 9, Mathf.Max(0, r.width - 14 - hx), MapInk.InkFaint);
					return;
				case RowKind.Box: {
					NetArt.RowGround(p, r, lit, true, true);
					int lw = NetArt.RowWords(p, row.Label, r.x + 10, r, ink, false);
					// The text box starts at least 46 px in, so short labels line their boxes up.
					// It then runs to 4 px from the row's right edge.
					var slot = new RectInt(r.x + 10 + Mathf.Max(lw + 8, 46), r.y + 1, 0, 16);
					slot.width = r.xMax - 4 - slot.x;
					NetArt.Box(p, slot, lit);
					NetArt.BoxText(p, slot, v.Name, lit && v.Caret, NetArt.CaretOn);
					// Paint resets Box each frame, so it stays empty when no Box row is visible.
					drawn.Box = slot;
					return;
				}
				case RowKind.Step: {
					NetArt.RowGround(p, r, lit, true, true);
					NetArt.RowWords(p, row.Label, r.x + 10, r, ink, false);
					// The step zone is at most 140 px and shrinks on narrow rows.
					int zone = Mathf.Min(140, r.width - 90);
					int zx = r.xMax - zone - 4;
					// With a swatch, the arrows draw no value text. The name is drawn beside the
					// swatch instead.
					NetArt.Arrows(p, zx, r.y + 1, zone, row.Swatch.HasValue ? "" : row.Value, ink, lit,
						out var less, out var more);
					const int swatch = 10;
					if (row.Swatch is Color32 colour) {
						string name = Loc.T(row.Value ?? "");
						int nw = TypedText.Width(name, PixelArt.Body);
						// Centres swatch and name between the 12 px arrows. Example: zone 140,
						// name 40 gives swx = zx + 43. A long name pins it left.
						int swx = zx + 12 + Mathf.Max(0, (zone - 24 - nw - swatch - 4) / 2);
						p.Slab(swx, r.y + 3, swatch, swatch, NetArt.Edge, 1);
						p.Fill(swx + 1, r.y + 4, swatch - 2, swatch - 2, colour);
						TypedText.DrawLine(p, name, PixelArt.Body, swx + swatch + 4, NetArt.RowTextY(r), ink);
					}
					drawn.Arrows[index] = (less, more);
					return;
				}
				case RowKind.Button: {
					int bw = Mathf.Max(110, PixelText.Width(row.Label, PixelArt.Caps) + 24);
					var b = new RectInt(r.x + (r.width - bw) / 2, r.y + 3, bw, 18);
					NetArt.Button(p, b, row.Label, lit, !row.Faint, true, false);
					return;
				}
			}
			NetArt.RowGround(p, r, lit, !row.Faint, true);
			int x = r.x + 10;
			if (row.Pip != 0) {
				// Pip 1 is good. Any other nonzero value is drawn as unknown.
				NetArt.Pip(p, x, r.y + 6, row.Pip == 1 ? NetQuality.Grade.Good : NetQuality.Grade.Unknown);
				x += 9;
			}
			if (row.Icon != null) {
				PixelDraw.Icon(p, row.Icon, x, r.y + 1, 11, 13, false, 0, 0);
				x += 15;
			}
			string right = string.IsNullOrEmpty(row.Right) ? null : Loc.T(row.Right);
			int rightW = right != null ? TypedText.Width(right, PixelArt.Body) + 8 : 0;
			// The label is fitted to leave the right-hand text plus an 8 px gap.
			int tw = r.xMax - 4 - rightW - x;
			string label = row.Typed ? row.Label ?? "" : Loc.T(row.Label ?? "");
			TypedText.DrawLine(p, TypedText.Fit(label, PixelArt.Body, tw), PixelArt.Body, x,
				NetArt.RowTextY(r), ink);
			if (right != null) {
				TypedText.DrawLine(p, right, PixelArt.Body, r.xMax - 4 - TypedText.Width(right, PixelArt.Body),
					NetArt.RowTextY(r), lit ? ink : MapInk.InkLight);
			}
		}

		/// <summary>A small sheet of acts at the list's right.</summary>
		static void PaintMenu(PixelPaint p, RectInt list, in View v, Drawn drawn) {
			var acts = v.Acts;
			// Height is heading 26, plus 16 per act, plus 8, plus 38 while asking. Example: three
			// acts while asking gives 120.
			int w = 160, h = 26 + acts.Count * 16 + 8 + (v.Asking ? 38 : 0);
			// Clamped so the chooser stays on the canvas vertically.
			var at = new RectInt(list.xMax + 4, Mathf.Max(4, Mathf.Min(list.y + 10, p.H - h - 4)), w, h);
			NetArt.Sheet(p, at);
			int y = NetArt.Title(p, TypedText.Fit(v.MenuTitle ?? "", PixelArt.Caps, w - 40), at);
			for (int i = 0; i < acts.Count; i++) {
				var row = new RectInt(at.x + 8, y, at.width - 16, 15);
				// While asking, the lit row follows the asked act, not LitAct.
				bool lit = v.Asking ? i == v.Asked : i == v.LitAct;
				NetArt.RowGround(p, row, lit, true, !v.Asking);
				// The trailing dots mark acts that ask before running.
				string label = TypedText.Fit(Loc.T(acts[i].Label ?? "") + (acts[i].Ask ? "..." : ""),
					PixelArt.Body, row.width - 10 - 4);
				TypedText.DrawLine(p, label, PixelArt.Body, row.x + 10, NetArt.RowTextY(row),
					NetArt.RowInk(lit, true));
				drawn.Acts.Add(row);
				y += 16;
			}
			// An Asked index outside the list draws no question.
			if (v.Asking && v.Asked >= 0 && v.Asked < acts.Count) {
				string prompt = TypedText.Fit(Loc.F("{0}?", Loc.T(acts[v.Asked].Label ?? "")),
					PixelArt.Body, w - 20);
				TypedText.DrawLine(p, prompt, PixelArt.Body, at.x + 10, y + 4, PopupArt.Rubric);
				drawn.No = new RectInt(at.x + 10, y + 16, 66, 18);
				drawn.Yes = new RectInt(at.x + 84, y + 16, 66, 18);
				// LitAct -2 lights Yes. Any other value lights No.
				NetArt.Button(p, drawn.No, "No", !(v.LitAct == -2), true);
				NetArt.Button(p, drawn.Yes, "Yes", v.LitAct == -2, true, false, acts[v.Asked].Danger);
			}
		}

		static readonly Dictionary<string, PixelPaint> Shields = new Dictionary<string, PixelPaint>();

		/// <summary>
		/// Runs on each entry to play mode, also when domain reload is off, so shields from an
		/// earlier session are not reused.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics() {
			Shields.Clear();
		}

		/// <summary>
		/// The arms as a little shield, for the dress form, the town hall and the standard's preview.
		/// Cached by the arms' key and the size asked for.
		/// </summary>
		public static PixelPaint Shield(Arms arms, int w, int h) {
			if (arms == null) {
				return null;
			}
			// Example key: the arms' key followed by "|64x78". Arms that change without a new Key
			// get the older cached shield.
			string key = arms.Key + "|" + w + "x" + h;
			if (Shields.TryGetValue(key, out var hit)) {
				return hit;
			}
			var p = new PixelPaint(w, h);
			// A French shield: straight top and sides, then a callipers to the point. Inside this is
			// field, edge, boss and charge, so the arms never bleed into the ground around them.
			bool[] inside = new bool[w * h];
			bool In(int x, int y) {
				return x >= 0 && y >= 0 && x < w && y < h && inside[y * w + x];
			}
			float cx = w / 2f;
			// Above 42% of the height the sides are straight.
			float brow = h * 0.42f;
			for (int y = 0; y < h; y++) {
				float t = y < brow ? 0f : (y + .5f - brow) / (h - brow);
				// An ellipse quadrant tapered by up to 10%. At 64x78 the last row has a half-width
				// of about 4.3, so the point is roughly 8 px across.
				float half = cx * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t)) * (1f - .1f * t);
				for (int x = 0; x < w; x++) {
					inside[y * w + x] = Mathf.Abs(x + .5f - cx) <= half;
				}
			}
			var field = Heraldry.KindOf(arms.Field);
			var emblem = arms.Emblem != 0 ? Heraldry.EmblemOf(arms.Emblem) : null;
			var dye = FactionLook.Colour(arms.EmblemDye);
			float size = Mathf.Min(w, h) * .62f;
			float hx = w * .5f, hy = h * .45f;
			for (int y = 0; y < h; y++) {
				for (int x = 0; x < w; x++) {
					if (!In(x, y)) {
						continue;
					}
					// A pixel with any of its four neighbours outside the shield is drawn as edge.
					if (!In(x - 1, y) || !In(x + 1, y) || !In(x, y - 1) || !In(x, y + 1)) {
						p.Set(x, y, NetArt.Edge);
						continue;
					}
					// A touch of depth down the shield: a charge set into a larger shield, not a
					// flat sticker. The outline keeps the sharp read of an emblem at this size.
					int reach = !In(x - 2, y) || !In(x + 2, y) || !In(x, y - 2) || !In(x, y + 2) ? 1 : 3;
					float px = (x + .5f) / w, py = (y + .5f) / h;
					// Clamped so the tincture index stays within the field's slot count.
					int slot = Mathf.Min(Heraldry.SlotAt(arms.Field, px, py, reach), field.Slots - 1);
					var colour = FactionLook.Colour(arms.Tinctures[slot]);
					if (emblem != null) {
						float ex = (x + .5f - hx) / (size * .5f);
						float ey = (y + .5f - hy) / (size * .5f);
						// The emblem is tested only inside a square of side size, centred at 45%
						// of the height. At 64x78 that side is about 40 px.
						if (Mathf.Abs(ex) <= 1 && Mathf.Abs(ey) <= 1 && emblem.Covers(ex, ey)) {
							colour = dye;
						}
					}
					// Shading runs from 1.08 at the top left to 0.92 at the bottom right. Min(255,
					// ...) stops brightened channels from wrapping the byte.
					float shade = 1.08f - .16f * ((px + py) * .5f);
					p.Set(x, y, new Color32((byte)Mathf.Min(255, colour.r * shade),
						(byte)Mathf.Min(255, colour.g * shade), (byte)Mathf.Min(255, colour.b * shade), 255));
				}
			}
			Shields[key] = p;
			return p;
		}
	}
}
