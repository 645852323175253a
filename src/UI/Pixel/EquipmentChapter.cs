namespace UI.Pixel
{
	using Core;
	using System.Collections.Generic;
	using UnityEngine;

	/// <summary>
	/// What the Eren has worn and wielded, dressed to the left. The body is drawn as it
	/// stands - armour over skin - with what each part turns away at the right. Weapons
	/// are arranged on the lower left. Pick one or a piece of armour and its page slides
	/// in.
	/// </summary>
	public class EquipmentChapter : Chapter
	{
		/// <summary>
		/// Group draws each member's name as the label over its slots, so renaming a member changes
		/// what the page says.
		/// </summary>
		public enum Place
		{
			Head,
			Body,
			Hands,
			Feet,
		}

		public float Health;
		public float MaxHealth;
		public float Stamina;
		public float MaxStamina;

		/// <summary>
		/// Roughly how fed the Eren is, 0 to 1, or below 0 to say nothing.
		/// </summary>
		public float Fullness = -1f;

		/// <summary>
		/// A worn piece's code is Piece plus its index here across all places, not its position
		/// within its own group.
		/// </summary>
		public readonly List<GearView> Worn = new List<GearView>();
		/// <summary>
		/// A weapon's code is its index, so there must be fewer than Piece weapons or the higher
		/// ones would be read as worn pieces.
		/// </summary>
		public GearView[] Weapons = System.Array.Empty<GearView>();
		/// <summary>
		/// SlotKeys and SlotPlaces run by weapon index; a slot past the end of either gets no text.
		/// </summary>
		public string[] SlotKeys = System.Array.Empty<string>();
		public string[] SlotPlaces = System.Array.Empty<string>();
		/// <summary>
		/// 0 shows the body page and 1 the skills; the tabs, and so this choice, only count while
		/// Skills is not empty.
		/// </summary>
		private int _bodyTab;

		/// <summary>
		/// What part of the body shields each kind kills by, 0 none at all and 1 the lot,
		/// head, body, arms and legs down, cuts then thrusts then blows then arrows.
		/// </summary>
		public readonly float[] Spared = new float[16];

		/// <summary>
		/// Whatever the body is worth beyond what armour turns, a burden at hand and one a
		/// limb over, what wears an Eren down at arms and legs when nought answers it,
		/// sickness, and how badly hurt it is to carry things about.
		/// </summary>
		public readonly StatGroup About = new StatGroup("Besides");

		/// <summary>
		/// What an Eren takes pains over that a stat cannot say, and the craft learnt for each.
		/// </summary>
		public readonly List<StatGroup> Skills = new List<StatGroup>();

		/// <summary>
		/// Drawn in a place's single slot when nothing is worn there; a place with no entry gets a
		/// plain empty slot.
		/// </summary>
		public readonly Dictionary<Place, PixelPaint> Ghosts = new Dictionary<Place, PixelPaint>();

		/// <summary>
		/// Self for the body page, a weapon index, or Piece plus a worn index; Find turns any of
		/// these back into the thing.
		/// </summary>
		public int Chosen = Self;
		public bool Looking;
		/// <summary>
		/// Set afresh in every Left and read by Right, so Left has to run first in a frame for the
		/// hover preview to be current.
		/// </summary>
		private int _under = Nothing;
		private BodySketch.Part _part = BodySketch.Part.None;

		/// <summary>
		/// Where an Eren's time has gone.
		/// </summary>
		private static readonly string[] BodyTabs = new string[] {"Body", "Skills"};

		/// <summary>
		/// Spares lights a row when (int)_part equals its index, so these rows must follow
		/// BodySketch.Part's order.
		/// </summary>
		private static readonly string[] Parts = new string[] {"Head", "Body", "Arms", "Legs"};
		private static readonly string[] Kinds = new string[] {"Cuts", "Thrusts", "Blows", "Arrows"};

		/// <summary>
		/// Raw grain, the amber the game's items carry, used for Fullness so it cannot be
		/// mistaken for anything else on the gauges.
		/// </summary>
		private static readonly Color32 Grain = new Color32(192, 138, 52, 255);
		private static readonly Color32 GrainLight = new Color32(232, 196, 116, 255);

		/// <summary>
		/// Never an index into Weapons and below Piece, so Find gives null for it.
		/// </summary>
		public const int Self = -1;
		public const int Piece = 100;

		/// <summary>
		/// Nothing is being pointed at.
		/// </summary>
		public const int Nothing = int.MinValue;
		/// <summary>
		/// Slots step by Cell but are Box wide, leaving 3 pixels between neighbours.
		/// </summary>
		private const int Cell = 27;
		private const int Box = 24;

		public override string Name => "Equipment";

		public override RectInt Tab => PixelArt.TabShirt;

		public override int PadPage => Looking ? 1 : 0;

		/// <summary>
		/// Every opening starts on the body page, whatever was chosen before.
		/// </summary>
		public override void Opened()
		{
			Chosen = Self;
			Looking = false;
		}

		/// <summary>
		/// True means the step back was taken here. Leaving a piece's page stops there only while
		/// Pointing; otherwise the choice also falls back to the body in the same step.
		/// </summary>
		public override bool Back()
		{
			if (Looking)
			{
				// A piece's page showing: back to the body it stands over.
				Looking = false;

				if (Pointing)
				{
					return true;
				}
			}

			if (Chosen == Self)
			{
				return false;
			}

			Chosen = Self;
			return true;
		}

		private void Choose(int what)
		{
			Chosen = what;
			// Something with no deeds opens no page of its own, and choosing the body always
			// closes one.
			Looking = what != Self && Deeds(what) > 0;
		}

		private int Deeds(int what)
		{
			GearView carried = Find(what);
			return carried?.Deeds.Count ?? 0;
		}

		/// <summary>
		/// The carried thing a code stands for, whether it is worn or wielded.
		/// </summary>
		public GearView Find(int what)
		{
			// Codes from Piece up are worn pieces. Anything else out of range, Self and Nothing
			// included, or an empty weapon slot, gives null.
			if (what >= Piece)
			{
				int piece = what - Piece;
				return piece < Worn.Count ? Worn[piece] : null;
			}

			return what >= 0 && what < Weapons.Length ? Weapons[what] : null;
		}

		/// <summary>
		/// Spared holds four kinds per part, at part * 4 + kind in the order of Parts and Kinds:
		/// arms against blows is 2 * 4 + 2 = 10. A part's cover is the plain mean, so 0.8, 0.4, 0.2
		/// and 0 give 0.35.
		/// </summary>
		private float Covered(int part) =>
			(Spared[part * 4] + Spared[part * 4 + 1] + Spared[part * 4 + 2] + Spared[part * 4 + 3]) / 4f;

		public override void Left(Pen pen)
		{
			pen.Title("Equipment");
			// Cleared before the hit tests, so nothing pointed at last frame lingers.
			_under = Nothing;
			_part = BodySketch.Part.None;

			// The body is dressed at the left, drawn over how it stands, with what each part
			// turns away running down its right. Weapons are arranged below that, spaced out.
			int top = pen.Y + 4;
			// The body is 85 pixels wide and 11 * 16 = 176 high, centred across the page.
			int left = pen.X + (pen.Width - 85) / 2;
			RectInt body = new RectInt(left, top, 85, 11 * 16);

			// Where the pointer stands on the body decides which part is lit.
			if (pen.Mouse != null)
			{
				Vector2Int at = pen.Mouse.Value;
				_part = BodySketch.At(at.x - left, at.y - top);
			}

			if (_part != BodySketch.Part.None)
			{
				// Pointing at any part of the body previews the body page on the right.
				_under = Self;
			}

			float[] covered = {Covered(0), Covered(1), Covered(2), Covered(3)};
			BodySketch.Draw(pen.Paint, left, top, covered, _part);

			// Clicking the body itself goes back to its own page.
			pen.Click(body, () => Choose(Self));
			pen.Drop(body, Self);

			// BodySketch's points are offsets from the body's top left corner.
			Vector2Int mouth = new Vector2Int(left, top);

			// Each group stands where it is worn, out at the side, with leaders to the point
			// a thing is worn at. Work that runs long simply reaches further along.
			int below = Group(pen, Place.Head, left - 10, top + 2, false, mouth + BodySketch.HeadSide);

			// Hands start at top + 92, or 6 below the head group if that runs lower, so a long
			// head group pushes them down instead of overlapping; the feet do the same under the
			// body group.
			Group(pen, Place.Hands, left - 10, Mathf.Max(top + 92, below + 6), false, mouth + BodySketch.Hand);

			below = Group(pen, Place.Body, left + 85 + 10, top + 8 + 20, true, mouth + BodySketch.Chest);

			Group(pen, Place.Feet, left + 85 + 10, Mathf.Max(top + 138, below + 6), true, mouth + BodySketch.Foot);

			pen.Y = body.yMax + 12;

			Carried(pen);
		}

		private int Group(Pen pen, Place place, int inner, int y, bool right, Vector2Int on)
		{
			List<int> held = new List<int>();

			// What is worn in this place.
			for (int i = 0; i < Worn.Count; i++)
			{
				if (Worn[i].Place == place)
				{
					held.Add(i);
				}
			}

			// The place stands over it, the slots follow.
			string label = place.ToString();
			int width = PixelText.Width(label, PixelArt.Body);
			PixelText.Draw(pen.Paint, label, PixelArt.Body, right ? inner : inner - width, y, PixelUI.InkFaint);

			y += PixelArt.Body.Line + 1;

			// An unworn place still keeps its slots, so a finger is known to be empty
			// rather than lost.
			int shown = Mathf.Max(1, held.Count);

			for (int i = 0; i < shown; i++)
			{
				// Three slots to a row, the fourth starting a second row, each growing away from
				// the body on its side.
				int row = i % 3;
				int line = i / 3;
				int x = right ? inner + row * Cell : inner - Box - row * Cell;
				RectInt slot = new RectInt(x, y + line * Cell, Box, Box);

				if (held.Count == 0)
				{
					Ghosts.TryGetValue(place, out PixelPaint ghost);
					pen.Slot(slot, null, null, false, null, ghost, 0f, "Nothing worn");
					continue;
				}

				int what = Piece + held[i];
				GearView carried = Worn[held[i]];

				if (pen.Over(slot))
				{
					_under = what;
				}

				// What is under a dragged piece stays where it is, the drop takes it on.
				bool dragging = pen.Dragging == what;

				pen.Slot(slot, dragging ? null : carried.Icon, null, Chosen == what, () => Choose(what), dragging ? carried.Icon : null);

				// Worn pieces pick up as well: taking one off through the bag needs room the
				// body may not have, through here it always does.
				pen.Grab(slot, what, carried.Icon);
			}

			// A leader from the point the body is worn at out to the edge of the group, so
			// which part belongs to which side and which piece is not left to guess.
			Leader(pen.Paint, new Vector2Int(right ? inner - 2 : inner + 1, y + 12), on);

			// Four pieces take two rows, so this gives y + 54.
			return y + ((shown - 1) / 3 + 1) * Cell;
		}

		/// <summary>
		/// Leaders stop at anything already drawn on the way, the body, the edges or a slot,
		/// rather than running clean across a slot and looking like it.
		/// </summary>
		private static void Leader(PixelPaint p, Vector2Int from, Vector2Int to)
		{
			// Steps is the longer of the two spans and every second one is painted, giving a
			// dotted line; a zero-length leader paints one dot at its start.
			int steps = Mathf.Max(Mathf.Abs(to.x - from.x), Mathf.Abs(to.y - from.y));

			for (int i = 0; i <= steps; i += 2)
			{
				float at = steps > 0 ? (float)i / steps : 0f;
				int x = Mathf.RoundToInt(Mathf.Lerp(from.x, to.x, at));
				int y = Mathf.RoundToInt(Mathf.Lerp(from.y, to.y, at));

				// Only Ink and InkDark stop it; any other colour is painted over.
				if (PixelDraw.Same(p.Get(x, y), PixelUI.InkDark) || PixelDraw.Same(p.Get(x, y), PixelUI.Ink))
				{
					break;
				}

				p.Set(x, y, PixelUI.PaperDeep);
			}
		}

		/// <summary>
		/// The weapons carried, spaced out along the bottom of the page, with the hand or
		/// place each is carried in kept under it.
		/// </summary>
		private void Carried(Pen pen)
		{
			int filled = 0;

			foreach (GearView weapon in Weapons)
			{
				if (weapon != null)
				{
					filled++;
				}
			}

			pen.Heading("Weapons", $"{filled}/{Weapons.Length}");

			// n slots of 34 with gaps of 12 are centred, so three weapons take 126 pixels and step
			// by 46.
			int left = pen.X + (pen.Width - Weapons.Length * 34 - (Weapons.Length - 1) * 12) / 2;

			for (int i = 0; i < Weapons.Length; i++)
			{
				GearView weapon = Weapons[i];
				RectInt slot = new RectInt(left + i * 46, pen.Y, 34, 34);
				int what = i;

				// Empty slots never set _under, so pointing at one keeps the current page; they
				// still take drops below.
				if (weapon != null && pen.Over(slot))
				{
					_under = what;
				}

				// What is under a dragged weapon stays where it is and shows fallen behind
				// it, so the drop has somewhere to go and the putting down reads true.
				bool dragging = weapon != null && pen.Dragging == what;

				pen.Slot(slot, dragging ? null : weapon?.Icon, weapon?.Tally, weapon != null && Chosen == what, weapon != null ? () => Choose(what) : null, dragging ? weapon.Icon : null, weapon?.Turn ?? 0);

				if (weapon != null)
				{
					pen.Grab(slot, what, weapon.Icon, weapon.Turn);
				}

				pen.Drop(slot, what);

				// The place a thing sits in goes under it, so which hand or which stance a
				// weapon is held in is said rather than left to be guessed from where it
				// lies. The code is the key bound to the slot.
				bool inHand = weapon != null && weapon.InHand;
				string key = i < SlotKeys.Length ? SlotKeys[i] : null;
				// "in hand" replaces the slot's own place name while the weapon is held.
				string place = inHand ? "in hand" : i < SlotPlaces.Length ? SlotPlaces[i] : null;

				// Both labels are centred on the slot: 42 pixels from slot.x - 4 and 50 from
				// slot.x - 8 share slot.x + 17 as their middle.
				PixelText.Draw(pen.Paint, key, PixelArt.Body, slot.x - 4, slot.yMax + 4, PixelUI.InkDark, Box + 18, PixelText.Align.Middle);
				PixelText.Draw(pen.Paint, place, PixelArt.Body, slot.x - 8, slot.yMax + 4 + PixelArt.Body.Line, inHand ? PixelUI.InkDark : PixelUI.InkFaint, Box + 26, PixelText.Align.Middle);
			}

			pen.Y += 34 + 4 + PixelArt.Body.Line * 2;
		}

		public override void Right(Pen pen)
		{
			// The thing under the pointer previews in place of the chosen one, except while a
			// piece's own page is open.
			int page = _under != Nothing && !Looking ? _under : Chosen;
			GearView carried = Find(page);

			// A code that finds nothing, such as an index beyond the current lists, drops back to
			// the body and clears the choice.
			if (page != Self && carried == null)
			{
				Chosen = page = Self;
				Looking = false;
			}

			if (page == Self)
			{
				if (Skills.Count > 0)
				{
					// With no skills the body page shows, whatever _bodyTab holds.
					pen.Tabs(BodyTabs, _bodyTab, i => _bodyTab = i);

					if (_bodyTab == 1)
					{
						Practised(pen);
						return;
					}
				}

				Yourself(pen);
				return;
			}

			// The last argument says whether this is a hover preview rather than the chosen thing.
			ItemCard.Draw(pen, carried, page != Chosen);
		}

		/// <summary>
		/// What an Eren has got good at, with craft between rank and the next, and what they
		/// have learnt for each trade.
		/// </summary>
		private void Practised(Pen pen)
		{
			pen.Title("Skills");

			PixelFace face = PixelArt.Body;
			int nameWidth = 0;
			int valueWidth = 0;
			// A first pass over every group finds the widest name and value, each with 6 pixels
			// spare, and the tallest rise above the baseline, so every row shares one baseline and
			// one gauge column.
			int top = face.Caps;

			foreach (StatGroup group in Skills)
			{
				foreach (StatView stat in group.Stats)
				{
					nameWidth = Mathf.Max(nameWidth, PixelText.Width(stat.Name, face) + 6);
					valueWidth = Mathf.Max(valueWidth, PixelText.Width(stat.Value, face) + 6);
					top = Mathf.Max(top, Mathf.Max(PixelText.Top(stat.Name, face), PixelText.Top(stat.Value, face)));
				}
			}

			// Everything sits on the same line, so the gauges and the reading below them
			// reach across the column rather than running to wherever each name happens to
			// end.
			int below = top - face.Caps + face.Line + 1;

			foreach (StatGroup group in Skills)
			{
				pen.Heading(group.Heading);

				foreach (StatView stat in group.Stats)
				{
					int top2 = pen.Y;
					int baseline = top2 + top;
					// If top equals Caps, below is Line + 1; text under the gauge adds one more
					// line.
					int height = below + (stat.Under != null ? face.Line : 0);

					// The whole entry is where the mouse rests, so naming what a skill is for
					// is one thing rather than two.
					if (stat.Note != null && pen.Over(new RectInt(pen.X - 2, top2 - 1, pen.Width + 4, height)))
					{
						pen.Paint.Fill(pen.X - 2, top2 - 1, pen.Width + 4, height, PixelUI.PaperLight);
						pen.Tip(stat.Note);
					}

					PixelText.Draw(pen.Paint, stat.Name, face, pen.X, baseline - PixelText.Top(stat.Name, face), stat.Sign > 0 ? PixelUI.Moss : PixelUI.Ink);

					int shown = PixelText.Width(stat.Value, face);
					PixelText.Draw(pen.Paint, stat.Value, face, pen.X + pen.Width - shown, baseline - PixelText.Top(stat.Value, face), stat.Sign > 0 ? PixelUI.Moss : PixelUI.InkDark);

					// A negative Fill means no gauge, leaving the gap between name and value
					// empty.
					if (stat.Fill >= 0f)
					{
						PixelDraw.Gauge(pen.Paint, pen.X + nameWidth, baseline - face.Caps, pen.Width - nameWidth - valueWidth, stat.Fill, stat.Colour);
					}

					if (stat.Under != null)
					{
						PixelText.Draw(pen.Paint, stat.Under, face, pen.X + nameWidth, baseline + face.Line - 1 - PixelText.Top(stat.Under, face), PixelUI.InkFaint);
					}

					pen.Y += height;
				}

				pen.Gap(4);
			}
		}

		/// <summary>
		/// How fed an Eren stands, in a word, since saying so as a percentage is not how
		/// anything else here says it.
		/// </summary>
		private static string Fed(float fullness)
		{
			// Only called with Fullness at or above 0, so exactly 0 reads Starving, 0.3 Fed and
			// 0.65 Well fed.
			if (fullness <= 0f)
			{
				return "Starving";
			}

			if (fullness < 0.3f)
			{
				return "Hungry";
			}

			return fullness < 0.65f ? "Fed" : "Well fed";
		}

		private void Yourself(Pen pen)
		{
			pen.Title("Body and armour");

			// Counts round up, so 0.2 health reads 1 rather than 0; a maximum of 0 gives an empty
			// bar instead of dividing by zero.
			pen.Bar("Health", Mathf.CeilToInt(Health) + " / " + Mathf.CeilToInt(MaxHealth), MaxHealth > 0f ? Health / MaxHealth : 0f, PixelUI.Blood, PixelUI.BloodLight);
			pen.Bar("Stamina", Mathf.CeilToInt(Stamina) + " / " + Mathf.CeilToInt(MaxStamina), MaxStamina > 0f ? Stamina / MaxStamina : 0f, PixelUI.Moss, PixelUI.MossLight);

			if (Fullness >= 0f)
			{
				pen.Bar("Fullness", Fed(Fullness), Mathf.Clamp01(Fullness), Grain, GrainLight);
			}

			pen.Gap(4);
			pen.Heading("What the armour spares you");

			Spares(pen);

			// The rest of the body's worth, said anyway, since the post carries it whether
			// or not it fits of an Eren.
			if (About.Stats.Count > 0)
			{
				pen.Gap(4);
				pen.Heading(About.Heading);

				foreach (StatView stat in About.Stats)
				{
					// Positive signs show in Moss, negative in Blood, zero with no override; the
					// cast gives the conditional a nullable type so null can be its last branch.
					pen.Stat(stat.Name, stat.Value, stat.Fill, stat.Colour, 0, stat.Sign > 0 ? PixelUI.Moss : stat.Sign < 0 ? (Color32?)PixelUI.Blood : null);
				}
			}

			if (Worn.Count == 0)
			{
				pen.Gap(4);
				pen.Text("You wear nothing that would stop a blow.", PixelUI.InkFaint);
			}
		}

		private void Spares(Pen pen)
		{
			// Columns under each kind, rows under each part, the fraction in the whole.
			int label = 0;

			foreach (string part in Parts)
			{
				label = Mathf.Max(label, PixelText.Width(part, PixelArt.Body) + 8);
			}

			// After a label column as wide as the widest part name plus 8, the rest splits into
			// four columns; any remainder is left at the right.
			int width = (pen.Width - label) / Kinds.Length;
			int height = PixelArt.Body.Caps + 8;

			for (int i = 0; i < Kinds.Length; i++)
			{
				PixelText.Draw(pen.Paint, Kinds[i], PixelArt.Body, pen.X + label + i * width, pen.Y, PixelUI.Ink, width, PixelText.Align.Middle);
			}

			pen.Y += PixelArt.Body.Line + 2;

			for (int part = 0; part < Parts.Length; part++)
			{
				int y = pen.Y;

				if ((int)_part == part)
				{
					pen.Paint.Fill(pen.X - 2, y - 2, pen.Width + 4, height + 3, PixelUI.PaperLight);
				}

				PixelText.Draw(pen.Paint, Parts[part], PixelArt.Body, pen.X, y + 4, (int)_part == part ? PixelUI.InkDark : PixelUI.Ink);

				for (int kind = 0; kind < Kinds.Length; kind++)
				{
					float spared = Spared[part * 4 + kind];
					RectInt cell = new RectInt(pen.X + label + kind * width + 3, y, width - 6, height);

					// None of it is left to be inferred from an empty gap.
					int level = spared < 0.02f ? -1 : Mathf.Min(3, (int)(spared * 4f));
					Color32 paper = level switch
					{
						0 => PixelUI.PaperShade,
						1 => PixelUI.PaperDeep,
						2 => PixelUI.PageStack,
						3 => PixelUI.Ink,
						_ => PixelUI.Paper,
					};

					// Dark where most is spared, light where little is, so the same fraction
					// reads the same whatever kind it is under.
					Color32 border = level >= 2 ? PixelUI.InkDark : PixelUI.PaperDeep;

					pen.Paint.Slab(cell.x, cell.y, cell.width, cell.height, border);
					pen.Paint.Slab(cell.x + 1, cell.y + 1, cell.width - 2, cell.height - 2, paper);

					// The figure where there is one to say, and the dash where there is none,
					// so a blank cell is no longer the only way to mean "nothing".
					string figure = level >= 0 ? Mathf.RoundToInt(spared * 100) + "%" : "-";

					// Light figures on the two dark levels so they stay legible.
					PixelText.Draw(pen.Paint, figure, PixelArt.Body, cell.x, cell.y + 4, level >= 2 ? PixelUI.PaperLight : level < 0 ? PixelUI.InkFaint : PixelUI.InkDark, cell.width, PixelText.Align.Middle);
				}

				pen.Y += height + 3;
			}

			pen.Y += 2;
		}
	}
}
