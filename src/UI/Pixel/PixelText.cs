using System.Collections.Generic;
using System.Text;
using Core;
using UnityEngine;

namespace UI.Pixel
{
	// One character: where its ink sits inside the sheet, and where it lands with this much air around it.
	public readonly struct PixelGlyph
	{
		public readonly char C;
		public readonly short X, Y, W, H;
		public readonly short Left, Top, Advance;

		public PixelGlyph(char c, int x, int y, int w, int h, int left, int top, int advance)
		{
			C = c;
			X = (short)x;
			Y = (short)y;
			W = (short)w;
			H = (short)h;
			Left = (short)left;
			Top = (short)top;
			Advance = (short)advance;
		}
	}

	// One weight of pixel type, drawn straight off a glyph sheet.
	public sealed class PixelFace
	{
		public readonly int Stroke, Caps, Over, Under, Space;
		internal Dictionary<char, bool[]> Drawn;
		private readonly Dictionary<char, PixelGlyph> _glyphs = new Dictionary<char, PixelGlyph>();
		private readonly HashSet<char> _accented = new HashSet<char>();
		private int _ascender = -1;

		internal static readonly List<PixelFace> All = new List<PixelFace>();

		public PixelFace(int stroke, int caps, int over, int under, int space, PixelGlyph[] glyphs)
		{
			Stroke = stroke;
			Caps = caps;
			Over = over;
			Under = under;
			Space = space;
			foreach (PixelGlyph g in glyphs) _glyphs[g.C] = g;
			All.Add(this);
		}

		internal void Add(PixelGlyph g, bool accented = false)
		{
			_glyphs[g.C] = g;
			if (accented) _accented.Add(g.C);
		}

		internal bool Accented(char c)
		{
			return _accented.Contains(c);
		}

		// The top of the tallest plain ASCII letter or digit above the line, never less than the cap height.
		public int Ascender
		{
			get
			{
				// This is computed once; glyphs added later through Add do not change it.
				if (_ascender < 0)
				{
					_ascender = Caps;
					foreach (PixelGlyph g in _glyphs.Values)
					{
						if (g.C < 128 && char.IsLetterOrDigit(g.C)) _ascender = Mathf.Max(_ascender, g.Top);
					}
				}
				return _ascender;
			}
		}

		// Where a character's top sits against the line. Accented and non-ASCII letters are held to the
		// ascender.
		public int TopFor(char c)
		{
			PixelGlyph g = Glyph(c);
			return _accented.Contains(c) || c > 127 && char.IsLetter(c) ? Mathf.Min(g.Top, Ascender) : g.Top;
		}

		// The distance from one line of text to the next.
		public int Line => Caps + Under + 3 * Stroke;

		public bool Has(char c)
		{
			return _glyphs.ContainsKey(c);
		}

		// Falls back to the decomposed base letter, then to '?', then to an empty glyph.
		public PixelGlyph Glyph(char c)
		{
			if (_glyphs.TryGetValue(c, out PixelGlyph g)) return g;
			if (c > 127)
			{
				// This call is made only for its effect; the lookup is then retried.
				PixelUI.GlyphPixels(out int _);
				if (_glyphs.TryGetValue(c, out g)) return g;
			}
			string n = char.IsSurrogate(c) ? "" : c.ToString().Normalize(NormalizationForm.FormD);
			// FormD puts the base letter first, so 'é' falls back to 'e'.
			if (n.Length > 0 && _glyphs.TryGetValue(n[0], out g)) return g;
			return _glyphs.TryGetValue('?', out g) ? g : default;
		}
	}

	// One string, any face.
	public static class PixelText
	{
		public enum Align
		{
			Left,
			Middle,
			Right
		}

		// The width of the localised text without its trailing stroke.
		public static int Width(string text, PixelFace face)
		{
			return WidthAsIs(Loc.T(text ?? ""), face);
		}

		// Floored at zero so an empty string has no drift to clear.
		private static int WidthAsIs(string text, PixelFace face)
		{
			int w = 0;
			foreach (char c in text) w += face.Glyph(c).Advance;
			// For two glyphs of advance 5 with Stroke 1 the width is 9.
			return Mathf.Max(0, w - face.Stroke);
		}

		// How far the text reaches above the line: the cap height or the tallest character in it.
		public static int Top(string text, PixelFace face)
		{
			return Reach(Loc.T(text ?? ""), face);
		}

		private static int Reach(string line, PixelFace face)
		{
			int t = face.Caps;
			foreach (char c in line) t = Mathf.Max(t, face.TopFor(c));
			return t;
		}

		// Splits the localised text into lines no wider than wrap; the result is cached.
		public static List<string> Wrap(string text, PixelFace face, int wrap)
		{
			// Wrap hands back one shared static list that is cleared on every call, so a caller
			// must copy the lines before calling Wrap again.
			Lines.Clear();
			text = Loc.T(text ?? "");
			// Unwrapped single-line text skips the cache.
			if (wrap <= 0 && text.IndexOf('\n') < 0)
			{
				Lines.Add(text);
				return Lines;
			}

			var key = (text, face, wrap);
			if (Wrapped.TryGetValue(key, out string[] cached))
			{
				Lines.AddRange(cached);
				return Lines;
			}

			string[] words;
			foreach (string paragraph in text.Split('\n'))
			{
				if (wrap <= 0)
				{
					Lines.Add(paragraph);
					continue;
				}

				var line = "";
				words = paragraph.Split(' ');
				foreach (string word in words)
				{
					string next = line.Length == 0 ? word : line + " " + word;
					// A word wider than wrap still takes a line of its own and is never split.
					if (line.Length > 0 && WidthAsIs(next, face) > wrap)
					{
						Lines.Add(line);
						line = word;
					}
					else line = next;
				}
				Lines.Add(line);
			}

			// Once the cache holds more than 512 entries it is emptied wholesale.
			if (Wrapped.Count > 512) Wrapped.Clear();
			Wrapped[key] = Lines.ToArray();
			return Lines;
		}

		private static readonly List<string> Lines = new List<string>();
		private static readonly Dictionary<(string, PixelFace, int), string[]> Wrapped =
			new Dictionary<(string, PixelFace, int), string[]>();

		public static Vector2Int Measure(string text, PixelFace face, int wrap = 0)
		{
			List<string> lines = Wrap(text, face, wrap);
			int width = 0;
			foreach (string l in lines) width = Mathf.Max(width, WidthAsIs(l, face));
			// Wrap always yields at least one line, because Split never returns an empty array.
			// With Caps 7, Under 2 and Stroke 1, Line is 12, so two lines of plain caps measure 7
			// + 12 + 2 = 21.
			int height = Reach(lines[0], face) + (lines.Count - 1) * face.Line + face.Under;
			return new Vector2Int(width, height);
		}

		// Draws each line one Line below the last. Returns the height from y to the bottom of the last
		// line's descenders.
		public static int Draw(PixelPaint paint, string text, PixelFace face, int x, int y, Color32 colour, int wrap = 0, Align align = Align.Left, Color32? shadow = null)
		{
			List<string> lines = Wrap(text, face, wrap);
			Color32[] px = PixelUI.GlyphPixels(out int size);
			int baseline = y + Reach(lines[0], face);
			// With no wrap the column has no width, so Middle centres on x and Right ends at x.
			int column = wrap > 0 ? wrap : 0;

			foreach (string line in lines)
			{
				int width = WidthAsIs(line, face);
				int start = x + align switch
				{
					Align.Middle => (column - width) / 2,
					Align.Right => column - width,
					_ => 0
				};

				foreach (char c in line)
				{
					PixelGlyph g = face.Glyph(c);
					if (g.W > 0)
					{
						// The shadow is painted first, one stroke lower, so the text lands on top
						// of it.
						if (shadow != null) paint.Mask(px, size, g.X, g.Y, g.W, g.H, start + g.Left, baseline - g.Top + face.Stroke, shadow.Value);
						paint.Mask(px, size, g.X, g.Y, g.W, g.H, start + g.Left, baseline - g.Top, colour);
					}
					start += g.Advance;
				}

				baseline += face.Line;
			}

			// This undoes the step past the last line and adds its descenders.
			return baseline - face.Line + face.Under - y;
		}
	}
}
