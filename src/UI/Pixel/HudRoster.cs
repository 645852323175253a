using UnityEngine;
using Core;
using Player;

namespace UI.Pixel
{
	/// <summary>Five numbered slots for the inventory in use plus the quick-use item and its key cap.</summary>
	/// <remarks>
	/// An empty slot is painted as a dashed outline with its key number. Filled slots are
	/// painted unselected first with the selected one raised over them, each with a
	/// subscript key number. A diamond marker slides under the selected slot's centre. A
	/// round black-ringed disc at the row's right end shows the quick-use item, with a
	/// count tag at its corner and its key cap centred above it. The lift, the marker,
	/// the tag and the item slide are spring-driven; the strip as a whole fades out after
	/// three seconds without change.
	/// </remarks>
	public sealed class WeaponRow
	{
		/// <summary>How many weapon slots the row shows—fixed at five, matching the art.</summary>
		public const int Count = 5;

		/// <summary>Pixel height of the painted image.</summary>
		public const int Height = 36;

		/// <summary>What <see cref="Step"/> reads from the world.</summary>
		public struct Reading
		{
			/// <summary>The five slots, in press order.</summary>
			public Slot[] Slots;

			/// <summary>Key number per slot, as drawn.</summary>
			public int[] Keys;

			/// <summary>The quick-use item's icon, or null when it has none.</summary>
			public PixelPaint Item;

			/// <summary>How many of it carried; 1 draws no tag.</summary>
			public int ItemCount;

			/// <summary>Identifies it, so a restock does not slide and a swap does.</summary>
			public int ItemId;

			/// <summary>What is pressed to use it, drawn above its icon while it shows.</summary>
			public string ItemKey;
		}

		/// <summary>One slot, as the world sees it.</summary>
		public struct Slot
		{
			/// <summary>Its art; null for an empty slot.</summary>
			public PixelPaint Icon;

			/// <summary>The slot is selected, so it is raised and gilt-framed.</summary>
			public bool Out;

			/// <summary>Which rest size the slot takes.</summary>
			public int Place;
		}

		/// <summary>The rest size of each place in the strip, in pixels.</summary>
		private static readonly int[] Sizes = new int[] { 21, 21, 19, 17, 17 };

		/// <summary>Each slot's current size, taken from its place at <see cref="Step"/> time.</summary>
		private readonly int[] _sizes = (int[])Sizes.Clone();
		private readonly HudArt.Spring[] _lift = new HudArt.Spring[Count];
		private readonly HudArt.Spring[] _swing = new HudArt.Spring[Count];
		private readonly float[] _lit = new float[Count];
		private readonly bool[] _out = new bool[Count];

		/// <summary>Each slot's key number.</summary>
		private readonly int[] _keys = new int[] { 1, 2, 3, 4, 5 };

		/// <summary>The visible picture per slot; null turns the slot into an outlined, dashed nook.</summary>
		private readonly PixelPaint[] _icons = new PixelPaint[Count];

		private HudArt.Spring _shown;
		private HudArt.Spring _mark;
		private HudArt.Spring _slide;
		private HudArt.Spring _bump;

		private float _markShown;
		/// <summary>
		/// Starts far past the 3 s window, so the strip stays hidden until Wake or a change.
		/// </summary>
		private float _awake = 99f;
		/// <summary>
		/// Guarantees the first reading differs; since _started is still false, no slide follows.
		/// </summary>
		private int _itemId = int.MinValue;

		private PixelPaint _item;
		private PixelPaint _itemBefore;
		private int _itemCount;
		private string _itemKey;
		private bool _started;
		private PixelPaint _kept;

		/// <summary>How far the strip is shown, 0 gone to 1 present.</summary>
		public float Shown { get { return Mathf.Clamp01(_shown.Value); } }

		/// <summary>The strip's width at rest, every slot and gap struck out here.</summary>
		public static int Width
		{
			get
			{
				// At rest: 3 + (95 + 5 × 3) + 6 + 19 + 6 = 144.
				int w = 3;
				foreach (int size in Sizes) w += size + 3;
				return w + 6 + Disc + 6;
			}
		}

		/// <summary>Shows the strip again, restarting its fade-out timer.</summary>
		public void Wake() { _awake = 0f; }

		/// <summary>The x at which slot <paramref name="i"/> starts, end to end at rest.</summary>
		private int SlotX(int i)
		{
			// Slots sit end to end with a 3 px gap before each. At rest, SlotX(2) = 3 + 21 + 3 +
			// 21 + 3 = 51, and SlotX(Count) = 113 lies just past the fifth slot's gap.
			int x = Gap;
			for (int s = 0; s < i; s++) x += _sizes[s] + Gap;
			return x;
		}

		/// <summary>Takes in the reading, eases every slot's lift and swing and the marker, and
		/// resets the strip's timer on any change worth showing.</summary>
		public void Step(float dt, in Reading r)
		{
			int cursor = -1;
			for (int i = 0; i < Count; i++)
			{
				// A missing or short array reads a default Slot: no icon, not selected.
				Slot s = r.Slots != null && i < r.Slots.Length ? r.Slots[i] : default(Slot);
				// Without keys, the previous numbers stay.
				if (r.Keys != null && i < r.Keys.Length) _keys[i] = r.Keys[i];
				// An out-of-range Place keeps the slot's previous size.
				if (r.Slots != null && i < r.Slots.Length && s.Place >= 0 && s.Place < Sizes.Length)
					_sizes[i] = Sizes[s.Place];
				// Icons are compared by reference, so a new PixelPaint instance counts as a change
				// even if it looks the same. The _started guard stops the first reading from
				// flashing.
				if (_started && ReferenceEquals(s.Icon, _icons[i]) == false) { _awake = 0f; _lit[i] = 1f; _swing[i].Speed += 500f; }
				if (_started && s.Out != _out[i]) { _awake = 0f; _lit[i] = 1f; _swing[i].Speed += s.Out ? -900f : 520f; }
				_icons[i] = s.Icon;
				_out[i] = s.Out;
				// Only the first selected slot steers the marker, though every selected slot is
				// raised.
				if (s.Out && cursor < 0) cursor = i;
			}

			// The quick-use item changes places rather than lerping, so a swap slides the old
			// one out and the new one in and a restock merely bumps the number.
			if (r.ItemId != _itemId)
			{
				// The slide restarts at 1 and eases to 0 in Step.
				if (_started) { _awake = 0f; _itemBefore = _item; _slide = new HudArt.Spring(1f); }
				_itemId = r.ItemId;
			}
			else if (_started && r.ItemCount != _itemCount) { _awake = 0f; _bump.Speed -= 60f; }
			_item = r.Item;
			_itemCount = r.ItemCount;
			_itemKey = r.ItemKey;

			// The marker opens resting at the slot it marks.
			if (!_started)
			{
				_started = true;
				// With nothing selected, the marker rests at SlotX(0) = 3.
				_mark = new HudArt.Spring(cursor >= 0 ? SlotX(cursor) + _sizes[cursor] / 2 : SlotX(0));
			}

			_awake += dt;
			// Shows quickly (stiffness 4) and fades slowly (1.2); the clamp removes overshoot.
			bool up = _awake < 3f;
			_shown.Step(up ? 1f : 0f, dt, up ? 4f : 1.2f, 1f);
			_shown.Value = Mathf.Clamp01(_shown.Value);

			for (int i = 0; i < Count; i++)
			{
				_lift[i].Step(_out[i] ? 5f : 0f, dt, 3.4f, 0.42f);
				_swing[i].Step(0f, dt, 3.8f, 0.3f);
				_lit[i] = Mathf.Max(0f, _lit[i] - dt * 4f);
			}
			// With no cursor the marker holds its place while fading over 0.2 s.
			if (cursor >= 0) _mark.Step(SlotX(cursor) + _sizes[cursor] / 2, dt, 3f, 0.55f);
			_markShown = Mathf.MoveTowards(_markShown, cursor >= 0 ? 1f : 0f, dt * 5f);
			_slide.Step(0f, dt, 2.6f, 0.7f);
			_bump.Step(0f, dt, 6f, 0.35f);
		}

		/// <summary>Bottom edge of the slots; everything's baseline.</summary>
		private const int Baseline = 28;

		/// <summary>The cell between neighbouring slots, rest size or grown.</summary>
		private const int Gap = 3;

		/// <summary>The quick-use item's round field's diameter.</summary>
		private const int Disc = 19;

		/// <summary>Paints every card, the marker and the item disc.</summary>
		/// <remarks>
		/// Unselected cards come first and the selected one over them; then the marker's
		/// diamond, then the disc.
		/// </remarks>
		public PixelPaint Paint()
		{
			PixelPaint p = PixelPaint.Fresh(ref _kept, Width, Height);

			// Pass 0 paints the unselected cards and pass 1 the selected ones, so a raised card
			// overlaps its neighbours.
			for (int pass = 0; pass < 2; pass++)
				for (int i = 0; i < Count; i++)
					if (_out[i] == (pass == 1)) Card(p, i);

			if (_markShown > 0.05f)
			{
				// The marker's top is at row 31. Half grows from 1 to 2 as it appears, so at full
				// size the bottom edge sits on row 34.
				int mx = Mathf.RoundToInt(_mark.Value), my = Baseline + 3;
				int half = _markShown > 0.6f ? 2 : 1;
				for (int row = 0; row <= half; row++)
				{
					for (int c = -row; c <= row; c++)
						p.Set(mx + c, my + row, row == 0 ? PopupArt.GiltLight : PopupArt.Gilt);
					p.Set(mx - row - 1, my + row, PixelUI.Black);
					p.Set(mx + row + 1, my + row, PixelUI.Black);
				}
				p.HLine(mx - half - 1, my + half + 1, 2 * half + 3, PixelUI.Black);
				p.Set(mx, my - 1, PixelUI.Black);
			}

			ItemDisc(p);
			return p;
		}

		/// <summary>One card: a dashed outline when empty, otherwise its framed, tilted icon,
		/// with the key number in its corner.</summary>
		private void Card(PixelPaint p, int i)
		{
			int s = _sizes[i];
			int sx = SlotX(i);
			int lift = Mathf.RoundToInt(_lift[i].Value);
			// For a 21 px card lifted 5, the top is row 2.
			int cy = Baseline - s - lift;
			PixelPaint icon = _icons[i];
			if (icon == null)
			{
				for (int d = 0; d < s; d++)
				{
					// Every other pixel along all four edges gives the dashed nook.
					if ((d & 1) != 0) continue;
					p.Set(sx + d, cy, PixelUI.PageStack);
					p.Set(sx + d, cy + s - 1, PixelUI.PageStack);
					p.Set(sx, cy + d, PixelUI.PageStack);
					p.Set(sx + s - 1, cy + d, PixelUI.PageStack);
				}
				HudArt.Number(p, _keys[i], sx + s - 5, cy + 2, PixelUI.PageStack);
				return;
			}

			// The shadow sits at the card's resting height, so lifting the card leaves its shadow
			// on the ground.
			HudArt.Cast(p, sx + 1, Baseline - s + 2, s, s);

			bool selected = _out[i];
			// _lit falls at 4 per second from 1, so the gilt ring lasts 0.125 s.
			Color32 ring = _lit[i] > 0.5f ? PopupArt.GiltLight : PixelUI.Black;
			p.Slab(sx, cy, s, s, PixelUI.Paper, 1);
			p.Frame(sx, cy, s, s, ring, 1);
			p.HLine(sx + 1, cy + 1, s - 2, PixelUI.PaperLight);
			p.HLine(sx + 1, cy + s - 2, s - 2, PixelUI.PaperShade);
			if (selected)
			{
				p.Frame(sx + 1, cy + 1, s - 2, s - 2, PopupArt.Gilt, 1);
				p.HLine(sx + 2, cy + s - 2, s - 4, PopupArt.GiltDark);
			}

			PixelPaint art = new PixelPaint(s - 6, s - 6);
			PixelDraw.Icon(art, icon, 0, 0, art.W, art.H, false, -45f + _swing[i].Value, 0);
			HudArt.Outlined(p, art, sx + 3, cy + 3, PixelUI.InkDark);
			HudArt.Number(p, _keys[i], sx + s - 5, cy + 2, selected ? PopupArt.Rubric : PixelUI.Ink);
		}

		/// <summary>The round disc at the row's right end, black-ringed and banded light to
		/// shade, holding the quick-use item, its count tag and its key cap; with no item
		/// it is a dotted ring.</summary>
		private void ItemDisc(PixelPaint p)
		{
			// At rest cx = 113 + 3 + 9 = 125 and cy = 28 - 9 - 1 = 18.
			int cx = SlotX(Count) + Gap + Disc / 2;
			int cy = Baseline - Disc / 2 - 1;
			float radius = Disc / 2f;

			p.Set(SlotX(Count) - 1, cy + 1, PixelUI.Black);
			if (_item == null && _itemBefore == null)
			{
				// Twelve dots, 30° apart.
				for (int d = 0; d < 24; d += 2)
				{
					float a = d / 24f * Mathf.PI * 2f;
					p.Set(cx + Mathf.RoundToInt(Mathf.Cos(a) * (radius - 0.5f)),
						cy + Mathf.RoundToInt(Mathf.Sin(a) * (radius - 0.5f)),
						PixelUI.PageStack);
				}
				return;
			}

			HudArt.Cast(p, cx - (int)radius + 1, cy - (int)radius + 2, Disc, Disc);
			for (int dy = -(int)radius - 1; dy <= (int)radius + 1; dy++)
				for (int dx = -(int)radius - 1; dx <= (int)radius + 1; dx++)
				{
					// Distance is measured from pixel centres. The outer 1.2 px is the black ring,
					// the top three rows are light and the bottom three are shade.
					float d = Mathf.Sqrt((dx + 0.5f) * (dx + 0.5f) + (dy + 0.5f) * (dy + 0.5f));
					if (d > radius) continue;
					Color32 c = d > radius - 1.2f ? PixelUI.Black
						: dy < -radius + 3f ? PixelUI.PaperLight
						: dy > radius - 3f ? PixelUI.PaperShade : PixelUI.Paper;
					p.Set(cx + dx, cy + dy, c);
				}

			float t = _slide.Value;
			int side = 13;
			// Slide t eases from 1 to 0. The old icon moves from 0 to -19 px (out to the left)
			// while the new one moves from +19 to 0 (in from the right); both are clipped to the
			// disc.
			if (_itemBefore != null && t > 0.02f) Through(p, _itemBefore, cx, cy, radius - 1.5f, Mathf.RoundToInt((t - 1f) * Disc), side);
			if (_item != null) Through(p, _item, cx, cy, radius - 1.5f, Mathf.RoundToInt(t * Disc), side);
			// The old icon is dropped once the slide has settled. Until then it also keeps the
			// empty dotted ring from showing.
			if (t < 0.02f) _itemBefore = null;

			// The tag shows only for counts above 1, and the bump spring nudges it vertically.
			if (_item != null && _itemCount > 1)
			{
				int countW = HudArt.NumberWidth(_itemCount);
				int tx = cx + (int)radius - countW + 1;
				int ty = cy + (int)radius - 5 + Mathf.RoundToInt(_bump.Value);
				p.Slab(tx - 2, ty - 2, countW + 4, 9, PixelUI.Black, 1);
				p.Slab(tx - 1, ty - 1, countW + 2, 7, PopupArt.Rubric, 1);
				p.HLine(tx, ty - 1, countW, PopupArt.RubricLight);
				HudArt.Number(p, _itemCount, tx, ty, PixelUI.PaperLight);
			}

			if (_item != null && !string.IsNullOrEmpty(_itemKey))
			{
				// Pad glyphs sit 11 rows above the disc's top and keyboard caps 8.
				if (ButtonCap.IsPad(_itemKey))
				{
					int c = ButtonCap.Width(_itemKey);
					ButtonCap.Draw(p, cx - c / 2, cy - (int)radius - 11, c, _itemKey, 1, false);
				}
				else
				{
					PauseArt.KeyCap(p, cx - PauseArt.KeyCapWidth(_itemKey) / 2, cy - (int)radius - 8, _itemKey, false);
				}
			}
		}

		/// <summary>Blits an icon onto the disc's plate with its edge cut at the disc's round
		/// line, shifted <paramref name="dx"/> along so it slides off rather than fades.</summary>
		private static void Through(PixelPaint p, PixelPaint icon, int cx, int cy, float r, int dx, int size)
		{
			PixelPaint art = new PixelPaint(size, size);
			// The icon is drawn 2 px smaller, leaving a 1 px margin for its outline; size 13 gives
			// an 11 px glyph.
			PixelPaint glyph = new PixelPaint(size - 2, size - 2);
			PixelDraw.Icon(glyph, icon, 0, 0, glyph.W, glyph.H, false, 0f, 0);
			HudArt.Outlined(art, glyph, 1, 1, PixelUI.InkDark);

			int x0 = cx - size / 2 + dx, y0 = cy - size / 2;
			for (int y = 0; y < size; y++)
				for (int x = 0; x < size; x++)
				{
					Color32 c = art.Px[y * size + x];
					int px = x0 + x, py = y0 + y;
					float fx = px + 0.5f - cx, fy = py + 0.5f - cy;
					if (c.a > 0 && fx * fx + fy * fy <= r * r) p.Set(px, py, c);
				}
		}
	}

	/// <summary>
	/// Carry-load chit beside the item row: a sack icon, the kilogram figure and the
	/// carry state's word, as wide as its text needs.
	/// </summary>
	/// <remarks>
	/// Shown only while carrying more than a light load, so a light walk draws nothing
	/// at all. The state word inks in brass when laden, ochre when heavily laden and
	/// pulses towards ember when overloaded; a worsening state other than from light
	/// gives the chit a one-beat jolt. The icon is an 11x11 sack that sags once the
	/// load is heavy.
	/// </remarks>
	public sealed class CarryTag
	{
		/// <summary>Chit height in design units.</summary>
		public const int Height = 16;

		/// <summary>Padding inside the chit's left edge before the icon.</summary>
		private const int Pad = 4;

		private const int SackW = 11;

		/// <summary>Gap between the kilogram figure and its state word.</summary>
		private const int Gap = 4;

		private static readonly string[] Sack = new string[]
		{
			"....t.t....",
			".....t.....",
			"....###....",
			"...#####...",
			"..##+####..",
			".#+++#####.",
			".#++##o###.",
			"###########",
			"####o######",
			".#########.",
			"..#######..",
		};

		private static readonly string[] Sagging = new string[]
		{
			"...........",
			"....t.t....",
			".....t.....",
			"...#####...",
			"..##+####..",
			".#+++#####.",
			"##++##o####",
			"###########",
			"####o######",
			"###########",
			".#########.",
		};

		private static readonly Color32 Sacking = new Color32(168, 130, 88, 255);
		private static readonly Color32 SackLight = new Color32(207, 171, 120, 255);
		private static readonly Color32 Seam = new Color32(110, 80, 52, 255);
		private static readonly Color32 Cord = new Color32(216, 193, 123, 255);
		private static readonly Color32 Ochre = new Color32(224, 160, 82, 255);
		private static readonly Color32 Ember = new Color32(236, 128, 98, 255);
		private HudArt.Spring _shown;
		private HudArt.Spring _jolt; // a one-beat knock, born when the state gets worse

		private float _kg;
		private float _time;
		private Player.CarryState _state;
		private Player.CarryState _was;

		private PixelPaint _kept;
		public float Shown { get { return Mathf.Clamp01(_shown.Value); } }
		public Player.CarryState State { get { return _state; } }

		/// <summary>Reads the carry state from <paramref name="kg"/>, jolts the chit when the
		/// state worsens and eases it in while carrying and out otherwise.</summary>
		public void Step(float dt, float kg)
		{
			_time += dt;
			_kg = Mathf.Max(0f, kg);
			_state = Player.CarryLoad.StateOf(_kg);

			// A higher CarryState value counts as worse. Rising out of Light is shown by the chit
			// easing in, so it does not jolt.
			if (_state > _was && _was != Player.CarryState.Light) _jolt.Speed += 26f;
			_was = _state;

			bool carrying = _state != Player.CarryState.Light;
			_shown.Step(carrying ? 1f : 0f, dt, carrying ? 3f : 2f, carrying ? 0.6f : 1f);
			// Allows up to 8% overshoot from the underdamped spring; Shown still reports at most
			// 1.
			_shown.Value = Mathf.Clamp(_shown.Value, 0f, 1.08f);
			_jolt.Step(0f, dt, 7f, 0.35f);
		}

		/// <summary>
		/// The state word's ink per carry state: brass when laden, ochre when heavily laden,
		/// and when overloaded a colour easing back and forth between blood red and ember.
		/// </summary>
		public static Color32 Colour(Player.CarryState state, float time = 0f)
		{
			switch (state)
			{
				case Player.CarryState.Laden: return PixelUI.Brass;
				case Player.CarryState.HeavilyLaden: return Ochre;
				case Player.CarryState.Overloaded: return PixelPaint.Mix(PixelUI.BloodLight, Ember, 0.5f + 0.5f * Mathf.Sin(time * 2.2f));
				default: return HudArt.LinenShade;
			}
		}

		public PixelPaint Paint()
		{
			string figure = Player.CarryLoad.Kilos(_kg);
			string word = Player.CarryLoad.Word(_state);
			int figw = PixelText.Width(figure, PixelArt.Body), wordw = PixelText.Width(word, PixelArt.Body);
			// With a 20 px figure and a 30 px word: 4 + 11 + 4 + 20 + 4 + 1 + 30 + 4 + 1 = 79.
			int total = Pad + SackW + Pad + figw + Gap + 1 + wordw + Pad + 1;

			PixelPaint p = PixelPaint.Fresh(ref _kept, total, Height + 2);

			// Lift is 1 at rest and ranges from 0 to 3 under the jolt.
			int lift = 1 + Mathf.Clamp(Mathf.RoundToInt(_jolt.Value), -1, 2);

			p.Slab(0, lift, total, Height, PixelUI.Black, 2);
			p.Slab(1, lift + 1, total - 2, Height - 2, HudArt.EmptyDeep, 2);
			p.HLine(3, lift + 1, total - 6, HudArt.Empty);
			p.HLine(2, lift + 2, total - 4, HudArt.Empty);

			Mark(p, _state >= Player.CarryState.HeavilyLaden ? Sagging : Sack, Pad, lift + 3);

			int baseline = lift + (Height - PixelArt.Body.Caps) / 2;
			int x = Pad + SackW + Pad;
			PixelText.Draw(p, figure, PixelArt.Body, x, baseline, HudArt.Linen);
			x += figw + 2;
			p.Set(x, baseline + PixelArt.Body.Caps / 2, HudArt.LinenShade);
			PixelText.Draw(p, word, PixelArt.Body, x + 3, baseline, Colour(_state, _time));

			float show = Shown;
			if (show < 0.999f)
				for (int y = 0; y < p.H; y++)
					for (int dx = 0; dx < p.W; dx++)
						if (show * 16f <= HudArt.Bayer(dx, y) + 0.5f)
							p.Set(dx, y, PixelUI.Clear);
			return p;
		}

		private static void Mark(PixelPaint p, string[] rows, int x, int y)
		{
			for (int yy = 0; yy < rows.Length; yy++)
				for (int xx = 0; xx < rows[yy].Length; xx++)
				{
					char c = rows[yy][xx];
					if (c == '.') continue;
					p.Set(x + xx, y + yy, c == 't' ? Cord : c == 'o' ? Seam : c == '+' ? SackLight : Sacking);
				}
			// Every clear cell, including a one-cell border around the art, gets a black outline
			// if it touches a filled cell.
			for (int yy = -1; yy <= rows.Length; yy++)
				for (int xx = -1; xx <= SackW; xx++)
				{
					if (yy >= 0 && yy < rows.Length && xx >= 0 && xx < rows[yy].Length && rows[yy][xx] != '.') continue;
					if (Filled(rows, xx - 1, yy) || Filled(rows, xx + 1, yy) || Filled(rows, xx, yy - 1) || Filled(rows, xx, yy + 1))
						p.Set(x + xx, y + yy, PixelUI.Black);
				}
		}

		private static bool Filled(string[] rows, int i, int j)
		{
			// Cord cells count as unfilled, so the ties get no outline.
			return j >= 0 && j < rows.Length && i >= 0 && i < rows[j].Length && rows[j][i] != '.' && rows[j][i] != 't';
		}

		/// <summary>
		/// Plain ink per carry state, for the state written on paper.
		/// </summary>
		public static Color32 Ink(Player.CarryState state)
		{
			switch (state)
			{
				case Player.CarryState.Laden: return PixelUI.Ink;
				case Player.CarryState.HeavilyLaden: return PixelUI.Binding;
				case Player.CarryState.Overloaded: return PixelUI.Blood;
				default: return PixelUI.InkFaint;
			}
		}

		/// <summary>
		/// A sentence naming the carried load and its state, in the same wording as the chit;
		/// gives the state back too.
		/// </summary>
		public static string Line(float kg, out Player.CarryState state)
		{
			state = Player.CarryLoad.StateOf(kg);
			return Loc.F("Carried: {0}", Player.CarryLoad.Kilos(kg)) + " - " + Loc.T(Player.CarryLoad.Word(state));
		}
	}

	/// <summary>
	/// Round clock hanging from the top edge of the screen; it opens downwards when hovered,
	/// showing the hour and the game day.
	/// </summary>
	/// <remarks>
	/// Closed, it shows a small window in which the sun crosses its day's arc, or the moon
	/// and twinkling stars at night, against a sky that changes from night to day with
	/// reddened dawns and dusks. Opening dithers it into a larger dial with an hour ring
	/// tinted by the sky of each hour, an hour hand carrying the sun or moon at its tip and
	/// a brass hub, and a ribbon beneath naming the hour's office, the time and the day.
	/// The face bounces and flashes when the hour changes, and it can retreat up behind the
	/// top edge.
	/// </remarks>
	public sealed class SunClock
	{
		/// <summary>Width of the canvas the dial hangs in.</summary>
		public const int W = 112;

		/// <summary>Design height of the canvas, top edge to the ribbon's foot.</summary>
		public const int H = 114;

		/// <summary>Closed radius.</summary>
		private const int Small = 16;

		/// <summary>Open radius.</summary>
		private const int Big = 36;

		private const int Top = 2;

		private HudArt.Spring _open;
		private HudArt.Spring _ring;   // the face bounces when an hour ticks by
		private HudArt.Spring _away;   // 0 = present, 1 = gone up behind the top edge

		private float _time;
		/// <summary>How long the face has shown the current hour.</summary>
		private float _rung = 99f;
		/// <summary>
		/// -1 means no hour has been seen yet, so the first Step neither flashes nor bounces.
		/// </summary>
		private int _hour = -1;
		private Reading _r;

		private PixelPaint _kept;

		private static readonly string[] Offices = new string[] { "Matins", "Lauds", "Prime", "Terce", "Sext", "None", "Vespers", "Compline" };
		private static readonly Color32 NightSky = new Color32(36, 44, 60, 255);
		private static readonly Color32 DuskSky = new Color32(192, 106, 72, 255);
		private static readonly Color32 DaySky = new Color32(184, 200, 196, 255);

		/// <summary>World hours; the clock turns them into "08:30" itself.</summary>
		public struct Reading
		{
			public float Hours;
			public float DayStart;
			public float NightStart;
			public int Day;
		}

		/// <summary>
		/// Lowest row the clock paints, reaching <see cref="H"/> when fully open; 0 when nothing shows.
		/// </summary>
		public int Bottom
		{
			get
			{
				float t = Mathf.Clamp01(_open.Value);
				int r = Mathf.RoundToInt(Mathf.Lerp(Small, Big, t));
				// Closed (t 0): r 16, h = 2 + 0 + 16 + 3 = 21. Open (t 1): r 36, h = 2 + 36 + 36 +
				// 3 = 77, then blended towards H as the ribbon unrolls after t 0.55.
				int h = 2 + Mathf.RoundToInt(r * Mathf.Clamp01(t * 1.3f)) + r + 3 - Raised(r);
				// Five rows or fewer count as nothing showing.
				if (h <= 5) return 0;
				if (t > 0.55f) h = Mathf.RoundToInt(Mathf.Lerp(h, H, (t - 0.55f) / 0.45f));
				return Mathf.Min(h, H);
			}
		}

		/// <summary>
		/// Padded so hovering the edge does not flicker it away; tall while open so the
		/// ribbon keeps it open.
		/// </summary>
		public RectInt HoverRect
		{
			get
			{
				float t = Mathf.Clamp01(_open.Value);
				int r = Mathf.RoundToInt(Mathf.Lerp(Small, Big, t));
				// Closed, the hover area is Small + 4 = 20 rows tall.
				int h = t > 0.5f ? H : Small + 4;
				return new RectInt(W / 2 - r - 2, 0, 2 * r + 4, h);
			}
		}

		/// <summary>
		/// Whether the clock has gone fully up out of view.
		/// </summary>
		public bool Shut { get { return _away.Value > 0.99f; } }

		/// <summary>How many rows the clock is drawn up behind the top edge.</summary>
		private int Raised(int r)
		{
			return Mathf.RoundToInt(Mathf.Clamp01(_away.Value) * (r + 3));
		}

		public void Step(float dt, in Reading r, bool hovered, bool gone = false)
		{
			hovered &= !gone;
			// The clock only retreats once it is nearly shut (open below 0.1). Gone also cancels
			// hover, so it closes first.
			_away.Step(gone && _open.Value < 0.1f ? 1f : 0f, dt, 2.2f, 1f);
			_time += dt;
			_r = r;
			int hour = Mathf.FloorToInt(r.Hours);
			if (_hour >= 0 && hour != _hour)
			{
				_rung = 0f;
				_ring.Speed += 30f;
			}
			_hour = hour;
			_rung += dt;

			_open.Step(hovered ? 1f : 0f, dt, hovered ? 2.6f : 3.2f, hovered ? 0.62f : 1f);
			_ring.Step(0f, dt, 5f, 0.25f);
		}

		/// <summary>The sky's colour at an hour: night blue warming to day, reddened around
		/// dawn and dusk.</summary>
		private Color32 Sky(float hour)
		{
			float day = _r.DayStart, night = _r.NightStart;
			// Hour differences are not wrapped at midnight. With DayStart 6 and NightStart 20,
			// daylight ramps up from 4.5 to 6 and back down from 20 to 21.5, and the dusk tint
			// peaks at 5.4 and 20.2, fading out 1.2 h either side, at most 80% strong.
			float up = Mathf.Clamp01((hour - (day - 1.5f)) / 1.5f) * (1f - Mathf.Clamp01((hour - night) / 1.5f));
			float dusk = Mathf.Max(1f - Mathf.Abs(hour - (day - 0.6f)) / 1.2f, 1f - Mathf.Abs(hour - (night + 0.2f)) / 1.2f);
			return Color32.Lerp(Color32.Lerp(NightSky, DaySky, up), DuskSky, Mathf.Clamp01(dusk) * 0.8f);
		}

		/// <summary>How far along its arc the sun, or by night the moon, stands, 0 at its rise and 1 at its set.</summary>
		private float Across(out bool sun)
		{
			// The sun rises 1.2 h before DayStart. With DayStart 6 and NightStart 20, wake is 4.8
			// and the day arc is 15.2 h, so noon gives 7.2 / 15.2 ≈ 0.47; the night arc is 8.8 h,
			// so 02:00 gives (2 + 24 - 20) / 8.8 ≈ 0.68.
			float h = _r.Hours, wake = _r.DayStart - 1.2f, sleep = _r.NightStart;
			sun = h >= wake && h < sleep;
			if (sun) return (h - wake) / (sleep - wake);
			float above = 24f - (sleep - wake);
			return (h >= sleep ? h - sleep : h + 24f - sleep) / above;
		}

		public PixelPaint Paint()
		{
			PixelPaint p = PixelPaint.Fresh(ref _kept, W, H);
			float t = Mathf.Clamp01(_open.Value);
			int r = Mathf.RoundToInt(Mathf.Lerp(Small, Big, t));
			int center = W / 2;
			// The face drops to its full radius by t ≈ 0.77 (1 / 1.3); the hour bounce adds a
			// fraction of the ring spring.
			int hy = 2 + Mathf.RoundToInt(r * Mathf.Clamp01(t * 1.3f) + Mathf.Abs(_ring.Value) * 0.12f) - Raised(r);
			int bot = hy + r;

			// The shadow pass is blended one right and two down before the face, so the face
			// covers all but its edge.
			for (int y = 2; y <= bot; y++)
				for (int x = center - r - 1; x <= center + r + 1; x++)
				{
					float fx = (x + 0.5f) - (center + 0.5f), fy = (y + 0.5f) - (hy + 0.5f);
					if (fx * fx + fy * fy > (r + 0.5f) * (r + 0.5f)) continue;
					p.Blend(x + 1, y + 2, HudArt.Shade);
				}
			for (int y = 2; y <= bot; y++)
				for (int x = center - r - 1; x <= center + r + 1; x++)
				{
					float fx = (x + 0.5f) - (center + 0.5f), fy = (y + 0.5f) - (hy + 0.5f);
					float d = Mathf.Sqrt(fx * fx + fy * fy);
					if (d > r + 0.5f) continue;
					// Where the circle is cut by the top edge, row 2 is inked black, giving the
					// face a flat rim there.
					bool ring = d > r - 0.7f || (y == 2 && hy - r < 2);
					p.Set(x, y, ring ? PixelUI.Black : Inside(x, y, fx, fy, d, r, t));
				}

			// During the first 0.6 s the marks show on alternate tenths, giving three blinks.
			if (_rung < 0.6f && ((int)(_rung * 10f) & 1) == 0)
			{
				for (int i = 0; i < 3; i++)
				{
					p.Set(center - r - 3 - i, hy + 3 + i, PixelUI.PaperLight);
					p.Set(center + r + 3 + i, hy + 3 + i, PixelUI.PaperLight);
				}
			}

			if (t > 0.55f) Ribbon(p, center, bot + 4, (t - 0.55f) / 0.45f);
			return p;
		}

		private Color32 Inside(int x, int y, float dx, float dy, float d, int r, float t)
		{
			// Each pixel switches from the closed view to the dial once t passes its Bayer
			// threshold, so opening dithers in rather than cross-fading.
			if (t * 16f <= HudArt.Bayer(x, y) + 0.5f) return Lunette(x, y, dx, dy, d, r);
			return Dial(dx, dy, d, r, t);
		}

		private Color32 Lunette(int x, int y, float dx, float dy, float d, int r)
		{
			float u = Across(out bool sun);
			float arc = r - 6f;
			// Angle runs from pi at rise (left) to 0 at set (right); y grows downward, so the arc
			// passes through the lower half, the part still visible when the closed face hangs
			// from the top edge.
			float angle = Mathf.PI * (1f - u);
			float px = dx - Mathf.Cos(angle) * arc, py = dy - Mathf.Sin(angle) * arc;
			float near = px * px + py * py;
			if (sun)
			{
				if (near < 4.5f) return near < 1.5f ? PixelUI.BrassPale : PopupArt.GiltLight;
				// atan2 * 4 / pi gives eight ray sectors per turn, drifting with time; 35% of each
				// is lit.
				if (near < 12f && Mathf.Repeat(Mathf.Atan2(py, px) * 4f / Mathf.PI + _time * 0.6f, 1f) < 0.35f) return PopupArt.Gilt;
			}
			else
			{
				// Crescent: a disc of radius √5 minus a disc of radius √3.4 shifted 1.2 px left.
				if (near < 5f && (px + 1.2f) * (px + 1.2f) + py * py > 3.4f) return PixelUI.PaperLight;
				// Roughly 3.5% of pixels are stars; each is rehashed twice a second and lit 70% of
				// the time.
				if (PixelPaint.Hash(x, y, 13) < 0.035f && PixelPaint.Hash(x, (int)(_time * 2f), 17) < 0.7f) return PixelUI.PaperLight;
			}
			Color32 s = Sky(_r.Hours);
			return Mathf.Abs(d - arc) < 0.5f && ((x + y) & 1) == 0 ? PixelDraw.Darker(s) : s;
		}

		/// <summary>The open dial: an hour ring tinted by each hour's sky, the hour hand with the
		/// sun or moon at its tip, and a brass hub.</summary>
		private Color32 Dial(float dx, float dy, float d, int r, float t)
		{
			// Angles are measured so 12 sits at the top and midnight at the bottom of a 24-hour
			// ring, with later hours running clockwise; dx and dy are pixel offsets with y growing
			// downward.
			float hours = 12f + Mathf.Atan2(dx, -dy) / (2f * Mathf.PI) * 24f;
			hours = Mathf.Repeat(hours, 24f);

			if (d > r - 7f)
			{
				float line = Mathf.Repeat(hours + 0.5f, 1f);
				if (Mathf.Repeat(hours + 0.2f, 3f) < 0.4f && d > r - 5f && d < r - 1.5f) return PopupArt.Rubric;
				if (line < 0.17f && d > r - 4f) return PixelUI.InkDark;
				Color32 s = Sky(hours);
				return d < r - 6f ? PixelUI.Black : s;
			}

			// Uses the same mapping as the ring, so the hand points at the current hour's mark.
			float angle = (_r.Hours - 12f) / 24f * 2f * Mathf.PI;
			Vector2 h = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));
			float along = dx * h.x + dy * h.y, across = Mathf.Abs(dx * h.y - dy * h.x);
			float sunDist = r - 13f;
			// Called only for its sun flag.
			Across(out bool sun);
			float px = dx - h.x * sunDist, py = dy - h.y * sunDist;
			float near = px * px + py * py;
			if (sun)
			{
				if (near < 6f) return near < 2f ? PixelUI.BrassPale : PopupArt.GiltLight;
				if (near < 16f && Mathf.Repeat(Mathf.Atan2(py, px) * 4f / Mathf.PI + _time * 0.5f, 1f) < 0.4f) return PopupArt.Gilt;
			}
			else if (near < 6.5f && (px + 1.4f) * (px + 1.4f) + py * py > 4f) return PixelUI.PaperLight;

			// The shaft runs from the hub to 2 px short of the sun.
			if (along > 0f && along < sunDist - 2f && across < 0.75f) return PopupArt.GiltDark;

			if (d < 2.2f) return d < 1.2f ? PixelUI.BrassPale : PixelUI.Brass;
			return d > r - 9f ? PixelUI.PaperShade : PixelUI.Paper;
		}

		/// <summary>The hour's office, the time and the game day in the parchment strip under the open dial.</summary>
		private void Ribbon(PixelPaint p, int cx, int y, float t)
		{
			// Eight offices of three hours each; the clamp keeps 24.0 on the last one. For example
			// 14.5 h gives slot 4, "Sext".
			int slot = Mathf.Clamp(Mathf.FloorToInt(_r.Hours / 3f), 0, 7);
			string office = Offices[slot];
			int whole = Mathf.FloorToInt(_r.Hours);
			int mins = Mathf.FloorToInt((_r.Hours - whole) * 60f);
			// 8.5 h reads "08:30". The day is shown counting from 1.
			string time = whole.ToString("00") + ":" + mins.ToString("00") + "   Day " + (_r.Day + 1);
			// Fits the longer line plus a 16 px margin.
			int w = Mathf.Max(PixelText.Width(office, PixelArt.Caps), PixelText.Width(time, PixelArt.Body)) + Small;
			int open = Mathf.RoundToInt(w * Mathf.Clamp01(PopupArt.Ease(t)));
			int h = 26;
			int x = cx - open / 2;
			if (open < 4) return;
			HudArt.Cast(p, x + 1, y + 2, open, h);
			for (int xx = 0; xx < open; xx++)
				for (int yy = 0; yy < h; yy++)
				{
					bool edge = xx == 0 || xx == open - 1 || yy == 0 || yy == h - 1;
					p.Set(x + xx, y + yy, edge ? PixelUI.Black : yy == 1 ? PixelUI.PaperLight : yy == h - 2 ? PixelUI.PaperShade : PixelUI.Paper);
				}

			// Text is drawn at full width and cropped from the centre to the unrolled width, so it
			// stays still while the ribbon opens; the crop leaves the one-pixel border alone.
			PixelPaint s = new PixelPaint(w, h);
			PixelText.Draw(s, office, PixelArt.Caps, 0, 3, PopupArt.Rubric, w, PixelText.Align.Middle);
			PixelText.Draw(s, time, PixelArt.Body, 0, 15, PixelUI.InkDark, w, PixelText.Align.Middle);
			int sx = (w - open) / 2;
			for (int yy = 0; yy < h; yy++)
				for (int xx = 1; xx < open - 1; xx++)
				{
					Color32 c = s.Get(sx + xx, yy);
					if (c.a > 0) p.Set(x + xx, y + yy, c);
				}
		}
	}
}
