namespace UI.Pixel
{
	using Core;
	using System.Collections.Generic;
	using UnityEngine;

	/// <summary>
	/// What is asked of the Eren: the quests on the left with the one chosen on the right.
	/// </summary>
	public class QuestsChapter : Chapter
	{
		/// <summary>
		/// Rows report a click only through Choose; Chosen, and so the lit row, changes only when
		/// something sets it.
		/// </summary>
		public readonly List<QuestView> Quests = new List<QuestView>();
		/// <summary>
		/// -1 or any index outside Quests shows the prompt on the right.
		/// </summary>
		public int Chosen = -1;
		public System.Action<int> Choose;

		public override string Name => "Quests";

		public override RectInt Tab => PixelArt.TabQuest;

		/// <summary>
		/// Two lines, the title and the next step, plus 6.
		/// </summary>
		private static int OpenRow => PixelArt.Body.Line * 2 + 6;

		/// <summary>
		/// A settled quest needs less height, since there is only its name to say and nothing
		/// left for anyone to do.
		/// </summary>
		private static int ShutRow => PixelArt.Body.Line + 4;

		public override void Left(Pen pen)
		{
			pen.Title("Quests");

			if (Quests.Count == 0)
			{
				Empty(pen, "Nothing to be done yet.");
				return;
			}

			// Going is what is asked; settled is there to be looked back over, not read
			// again day after day.
			Group(pen, "Under way", q => !q.Finished && !q.Failed);

			pen.Gap(6);

			// A failed quest is shut just as a finished one is, so it is back here with the
			// rest rather than left among the quests still owed something.
			Group(pen, "Behind you", q => q.Finished || q.Failed);
		}

		private void Group(Pen pen, string heading, System.Func<QuestView, bool> which)
		{
			// Only drawn at all when something falls here, so neither heading appears with
			// nothing under it.
			int count = Quests.FindAll(q => which(q)).Count;

			if (count == 0)
			{
				return;
			}

			pen.Heading(heading, count.ToString());

			// The index into the whole of Quests is kept, so Chosen, the seal seed and the click
			// never refer to the position within the group.
			for (int i = 0; i < Quests.Count; i++)
			{
				if (!which(Quests[i]))
				{
					continue;
				}

				QuestView quest = Quests[i];
				bool done = quest.Finished || quest.Failed;
				// The row starts 3 pixels above the text so the lit band frames it.
				RectInt row = new RectInt(pen.X, pen.Y - 3, pen.Width, done ? ShutRow : OpenRow);

				// The one chosen stays lit, so which is on the right is always plain.
				bool chosen = i == Chosen;
				bool pointed = pen.Over(row);

				if (chosen)
				{
					pen.Paint.Fill(row.x, row.y, row.width, row.height, PixelUI.PaperShade);
					pen.Paint.HLine(row.x, row.y, row.width, PixelUI.PaperDeep);
					pen.Paint.VLine(row.x, row.y, row.height, PixelUI.PaperDeep);
				}
				else if (pointed)
				{
					pen.Paint.Fill(row.x, row.y, row.width, row.height, PixelUI.PaperLight);
				}

				if (chosen)
				{
					// A 2 pixel bar down the left edge, drawn over the fill.
					pen.Paint.Fill(row.x, row.y, 2, row.height, PixelUI.Blood);
				}

				int left = pen.X + 12;

				// A going quest stands under its trade's wax, so whom each one is owed to
				// reads without a word being spent. A settled quest gets a spent seal
				// instead, a broken one where it failed.
				if (quest.Colour >= 0 && !done)
				{
					// Seeded by list index, the wax keeps its shape from frame to frame but
					// changes if the list is reordered. A negative Colour means no trade.
					QuestTab.Wax(pen.Paint, left, pen.Y + PixelArt.Body.Line / 2 + 2, 5f, quest.Colour, i * 5 + 1);
				}
				else if (done)
				{
					Spent(pen.Paint, left, pen.Y + 3, i * 5 + 1, quest.Failed);
				}
				else
				{
					// An arrow where there is no trade for the quest to point at.
					pen.Paint.Piece(PixelArt.ArrowLeft, left - 5, pen.Y - 2, true);
				}

				int text = pen.X + 24;
				int width = pen.Width - 26;

				PixelText.Draw(pen.Paint, Fit(quest.Title, width), PixelArt.Body, text, pen.Y, done ? PixelUI.InkFaint : PixelUI.InkDark);

				// A failed quest is struck through rather than just greyed, so nobody
				// reads it as still owed.
				if (done)
				{
					if (quest.Failed)
					{
						pen.Paint.HLine(text - 1, pen.Y + PixelArt.Body.Caps / 2 + 1, PixelText.Width(quest.Title, PixelArt.Body) + 2, PixelUI.InkFaint);
					}
				}
				else if (!string.IsNullOrEmpty(quest.Next))
				{
					PixelText.Draw(pen.Paint, Fit(quest.Next, width), PixelArt.Body, text, pen.Y + PixelArt.Body.Line + 1, PixelUI.Ink);
				}

				int at = i;
				pen.Click(row, () => Choose?.Invoke(at));

				pen.Y += row.height + 1;
			}
		}

		/// <summary>
		/// A settled quest's seal, grey and faint over its own wax. Broken with a score
		/// across it where it failed rather than done.
		/// </summary>
		private static void Spent(PixelPaint page, int cx, int cy, int seed, bool broken)
		{
			// Drawn on a 15 by 15 scratch first, so each pixel can be faded, or skipped where
			// broken, before it meets the page.
			PixelPaint mark = new PixelPaint(15, 15);
			QuestTab.Wax(mark, 7, 7, 4.2f, 3, seed);

			for (int y = 0; y < 15; y++)
			{
				for (int x = 0; x < 15; x++)
				{
					Color32 px = mark.Px[y * 15 + x];

					if (px.a == 0)
					{
						continue;
					}

					// Skips pixels where x - 7 equals (y - 7) / 2, a slanted gap through the
					// centre; the division truncates toward zero.
					if (broken && Mathf.Abs(x - 7 - (y - 7) / 2) == 0)
					{
						continue;
					}

					// 45% of the seal's alpha: 255 becomes 114.
					px.a = (byte)(px.a * 0.45f);

					page.Blend(cx - 7 + x, cy - 7 + y, px);
				}
			}
		}

		private static string Fit(string text, int width)
		{
			// Localised before measuring, so the width tested is the one drawn; null counts as
			// empty.
			text = Loc.T(text ?? "");

			if (PixelText.Width(text, PixelArt.Body) <= width)
			{
				return text;
			}

			// At least one character is kept, so a very narrow width can still overflow. TrimEnd
			// keeps a space from sitting before the dots.
			while (text.Length > 1 && PixelText.Width(text + "...", PixelArt.Body) > width)
			{
				text = text.Substring(0, text.Length - 1);
			}

			return text.TrimEnd() + "...";
		}

		public override void Right(Pen pen)
		{
			QuestView quest = Chosen >= 0 && Chosen < Quests.Count ? Quests[Chosen] : null;

			if (quest == null)
			{
				Empty(pen, "Choose a quest to read it.");
				return;
			}

			pen.Title(quest.Title);

			// What was asked, the line that a person would have said.
			if (!string.IsNullOrEmpty(quest.Description))
			{
				Initialled(pen, quest.Description);
			}

			// A settled quest is shut rather than left with its last line standing where
			// an asking would be, so there is no way to read it as still owed something.
			if (quest.Finished || quest.Failed)
			{
				pen.Gap(6);
				Close(pen, quest.Finished ? "Completed" : "Failed", quest.Finished ? PixelUI.InkDark : PixelUI.Blood);

				Behind(pen, quest);
				return;
			}

			// Where things stand, set apart from what was asked, so the two can never be
			// read as one thing said twice, with the rule over it.
			if (!string.IsNullOrEmpty(quest.Stage) || !string.IsNullOrEmpty(quest.StageText))
			{
				pen.Gap(2);
				PixelDraw.Rule(pen.Paint, pen.X, pen.Y, pen.Width);
				// The rule, with 11 pixels below it.
				pen.Y += 11;

				// A heading for where things stand, so it reads as another part of the
				// journal rather than more of what was asked.
				if (!string.IsNullOrEmpty(quest.Stage))
				{
					// Draw returns the height it used, which the pen moves past.
					pen.Y += PixelText.Draw(pen.Paint, quest.Stage, PixelArt.Caps, pen.X, pen.Y, PixelUI.Blood, pen.Width) + 5;
				}

				if (!string.IsNullOrEmpty(quest.StageText))
				{
					pen.Text(quest.StageText, PixelUI.InkDark);
				}
			}

			pen.Gap(3);

			foreach (ObjectiveView objective in quest.Objectives)
			{
				Objective(pen, objective);
			}

			Behind(pen, quest);
		}

		/// <summary>
		/// What was asked out but already done, under its own heading and struck through, so
		/// the work behind a long quest is still there to be looked back over.
		/// </summary>
		private static void Behind(Pen pen, QuestView quest)
		{
			if (quest.Behind.Count == 0)
			{
				return;
			}

			pen.Gap(6);
			pen.Heading("Done so far");

			foreach (string done in quest.Behind)
			{
				Struck(pen, done);
			}
		}

		/// <summary>
		/// Sets the first letter of what was asked in the large face and the rest at the
		/// ordinary size beside and after it.
		/// </summary>
		private static void Initialled(Pen pen, string text)
		{
			text = Loc.T(text).Trim();

			PixelFace face = PixelArt.Display;
			PixelFace body = PixelArt.Body;

			// A short line is nothing to open with, and spends more height than it saves.
			if (PixelText.Wrap(text, body, pen.Width).Count < 3)
			{
				pen.Text(text, PixelUI.InkDark);
				return;
			}

			// Only reached with three or more wrapped lines, so the text is never empty here.
			string initial = text.Substring(0, 1);
			int indent = PixelText.Width(initial, face) + 3;

			// How many lines the initial stands over, with the rest of the first line set
			// alongside it rather than falling back to the gutter.
			int rows = Mathf.CeilToInt((face.Caps + 2f) / body.Line);
			// Split on single spaces; the rest of the first word comes first, and a word too wide
			// for the row is still set whole.
			List<string> spare = new List<string>(text.Substring(1).Split(' '));
			int below = pen.Y;

			for (int i = 0; i < rows && spare.Count > 0; i++)
			{
				string line = spare[0];
				spare.RemoveAt(0);

				while (spare.Count > 0 && PixelText.Width(line + " " + spare[0], body) <= pen.Width - indent)
				{
					line += " " + spare[0];
					spare.RemoveAt(0);
				}

				PixelText.Draw(pen.Paint, line, body, pen.X + indent, below, PixelUI.InkDark);
				below += body.Line;
			}

			// The initial in red over a shadow of itself.
			int resting = pen.Y;
			// The shadow sits one pixel right of the red letter, both one pixel down.
			PixelText.Draw(pen.Paint, initial, face, pen.X + 1, pen.Y + 1, PixelDraw.Darker(PixelUI.Blood));
			PixelText.Draw(pen.Paint, initial, face, pen.X, pen.Y + 1, PixelUI.Blood);

			// Whichever runs further, the lines set beside the initial or the full height of
			// the figure standing over them.
			pen.Y = Mathf.Max(below, resting + face.Line - 3) + 1;

			if (spare.Count > 0)
			{
				pen.Text(string.Join(" ", spare), PixelUI.InkDark);
			}
			else
			{
				pen.Gap(4);
			}
		}

		/// <summary>
		/// An objective hanging off its own little box. A finished one carries a tick, and
		/// its count is set a stretch along so a count like "3/3" is not mistaken for part
		/// of the words.
		/// </summary>
		private static void Objective(Pen pen, ObjectiveView objective)
		{
			// A Needed of 0 or less counts as done from the start.
			bool done = objective.Done >= objective.Needed;
			PixelFace face = PixelArt.Body;

			int box = pen.X + 1;
			int line = pen.Y - 1;

			Box(pen.Paint, box, line, done ? PixelUI.InkFaint : PixelUI.InkDark);

			if (done)
			{
				Tick(pen.Paint, box, line);
			}

			// A count only shows when more than one is needed, and its width plus 6 is kept clear
			// of the words.
			string count = objective.Needed > 1 ? objective.Done + "/" + objective.Needed : null;
			int counted = count != null ? PixelText.Width(count, face) + 6 : 0;

			int text = pen.X + 14;
			int width = pen.Width - 14 - counted;

			// The words are measured before they are drawn, because a done thing is struck
			// through its own lines afterwards and a dash that overshoots the wrap reads as
			// one it had nothing to do with.
			string words = Loc.T(objective.Text);
			Color32 ink = done ? PixelUI.InkFaint : PixelUI.InkDark;
			List<string> wrapped = PixelText.Wrap(words, face, width);
			int height = PixelText.Draw(pen.Paint, words, face, text, pen.Y, ink, width);

			if (done)
			{
				for (int i = 0; i < wrapped.Count; i++)
				{
					pen.Paint.HLine(text - 1, pen.Y + i * face.Line + face.Caps / 2 + 1, PixelText.Width(wrapped[i], face) + 2, PixelUI.InkFaint);
				}
			}

			if (count != null)
			{
				PixelText.Draw(pen.Paint, count, face, pen.X + pen.Width - counted + 6, pen.Y, done ? PixelUI.InkFaint : PixelUI.Ink);
			}

			// At least 9 so the 9 pixel box never reaches the next objective.
			pen.Y += Mathf.Max(height, 9) + 3;

			// The optional mark goes once the objective is done.
			if (objective.Optional && !done)
			{
				pen.Y += PixelText.Draw(pen.Paint, "optional", face, text, pen.Y, PixelUI.InkFaint) + 3;
			}

			pen.Y += 2;
		}

		/// <summary>
		/// Something asked out but already done, crossed through and grey: its own little
		/// tick, then the words with a dash through them, so what is behind the quest still
		/// reads as behind it.
		/// </summary>
		private static void Struck(Pen pen, string text)
		{
			PixelFace face = PixelArt.Body;
			int left = pen.X + 14;

			Tick(pen.Paint, pen.X + 1, pen.Y - 1, PixelUI.InkFaint);

			int height = PixelText.Draw(pen.Paint, text, face, left, pen.Y, PixelUI.InkFaint, pen.Width - 14);
			// Only the first line gets a dash, capped at the width the words may wrap to.
			pen.Paint.HLine(left - 1, pen.Y + face.Caps / 2 + 1, Mathf.Min(PixelText.Width(text, face), pen.Width - 14) + 2, PixelUI.InkFaint);

			pen.Y += Mathf.Max(height, 9) + 4;
		}

		/// <summary>
		/// An empty square the tick is drawn inside.
		/// </summary>
		private static void Box(PixelPaint p, int x, int y, Color32 ink)
		{
			// A 9 by 9 square with its corners left open, each side starting one pixel in.
			p.HLine(x + 1, y, 7, ink);
			p.HLine(x + 1, y + 8, 7, ink);
			p.VLine(x, y + 1, 7, ink);
			p.VLine(x + 8, y + 1, 7, ink);
		}

		/// <summary>
		/// A tick laid over whatever the box already holds, in red unless another ink is
		/// given.
		/// </summary>
		private static void Tick(PixelPaint p, int x, int y, Color32? ink = null)
		{
			Color32 mark = ink ?? PixelUI.Blood;

			// A short stroke of three down to (x + 4, y + 6), then a long one two pixels thick up
			// to x + 9, one past the box's right side at x + 8.
			for (int i = 0; i < 3; i++)
			{
				p.Set(x + 2 + i, y + 4 + i, mark);
			}

			for (int i = 0; i < 6; i++)
			{
				p.Set(x + 4 + i, y + 6 - i, mark);
				p.Set(x + 4 + i, y + 5 - i, mark);
			}
		}

		/// <summary>
		/// A settled quest shut in the rules and small capitals a printed work has at
		/// the foot of its last page, in place of the asking that no longer stands.
		/// </summary>
		private static void Close(Pen pen, string word, Color32 ink)
		{
			string text = Loc.T(word);
			int width = PixelText.Width(text, PixelArt.Caps);
			int left = pen.X + (pen.Width - width) / 2;

			// The rule sits through the middle of the small capitals, which draw from their
			// own cap height down, so pen.Y is where they draw and half their height below it
			// is the middle of the word itself.
			int at = pen.Y;
			int through = at + PixelArt.Caps.Caps / 2 + 1;

			// Rules of 26 pixels either side, each kept 8 pixels clear of the word.
			pen.Paint.HLine(left - 34, through, 26, PixelUI.PaperDeep);
			pen.Paint.HLine(left + width + 8, through, 26, PixelUI.PaperDeep);
			PixelText.Draw(pen.Paint, text, PixelArt.Caps, left, at, ink);
			pen.Y += PixelArt.Caps.Line + 4;
		}
	}
}
