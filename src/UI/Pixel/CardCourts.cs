/*
 * Holds pixel art for the three court ranks as character grids, plus a palette that turns each
 * grid character into a colour for a given suit. Of picks the grid for a rank, and Ink resolves
 * one character of it, so the same shape is tinted differently per suit. The grids mix two kinds
 * of keys. Suit-dependent keys such as 'A' to 'D', 'E' to 'G', 'H'/'h', '4'/'5' and 'P' to 'R'
 * change with the suit, while shared keys such as '#', '1' to '3', 'Y'/'y', 'W'/'w' and 'L'/'l'
 * keep one colour across all suits.
 */
using UnityEngine;
using Games;

namespace UI.Pixel {
	/// <summary>
	/// Bunte farbige Darstellungen der Hoffiguren (28x46).
	/// </summary>
	public static class CardCourts {
		/// <summary>
		/// Grid size in characters. Each of King, Ober and Unter has H = 46 rows, and the rows use
		/// W as their width, so a row index runs 0..45 and a column index 0..27.
		/// </summary>
		public const int W = 28, H = 46;
		/// <summary>
		/// Only King and Ober have their own grid; every other Rank value, including non-court
		/// ranks, falls through to Unter. The shared static array is returned, not a copy.
		/// </summary>
		public static string[] Of(Rank rank) => rank == Rank.King ? King : rank == Rank.Ober ? Ober : Unter;

		/// <summary>
		/// Resolves one grid character to an opaque colour in two stages: first a per-suit table,
		/// then a table shared by all suits. For example, 'C' with Suit.Hearts returns from the
		/// Hearts block, while '1' with any suit misses the suit block and is answered by the
		/// shared switch below.
		/// </summary>
		public static Color32 Ink(Suit suit, char key) {
			// A Suit value outside these four cases skips straight to the shared keys, so a
			// suit-dependent key like 'A' then ends at the fallback colour.
			switch (suit) {
				case Suit.Acorns:
					switch (key) {
						case 'A': return new Color32(0xF4,0xD0,0x98,0xFF);
						case 'B': return new Color32(0xD8,0xA2,0x5C,0xFF);
						case 'C': return new Color32(0xA8,0x70,0x34,0xFF);
						case 'D': return new Color32(0x6A,0x42,0x1C,0xFF);
						case 'E': return new Color32(0x8E,0xC4,0xC0,0xFF);
						case 'F': return new Color32(0x4C,0x8A,0x90,0xFF);
						case 'G': return new Color32(0x2A,0x56,0x5E,0xFF);
						case 'H': return new Color32(0x4E,0x6A,0x8A,0xFF);
						case 'h': return new Color32(0x2A,0x3A,0x52,0xFF);
						case '4': return new Color32(0x3A,0x2A,0x22,0xFF);
						case '5': return new Color32(0x1E,0x14,0x10,0xFF);
						case 'P': return new Color32(0x5E,0x8A,0x50,0xFF);
						case 'Q': return new Color32(0x3E,0x66,0x36,0xFF);
						case 'R': return new Color32(0x24,0x42,0x22,0xFF);
					}
					// A key not defined for this suit leaves the inner switch without returning,
					// and the break hands it on to the shared lookup.
					break;
				// Each suit block defines the same fourteen keys, so a grid drawn with them
				// renders under any of the four suits.
				case Suit.Leaves:
					switch (key) {
						case 'A': return new Color32(0xC4,0xEC,0x98,0xFF);
						case 'B': return new Color32(0x82,0xBE,0x58,0xFF);
						case 'C': return new Color32(0x4A,0x8C,0x3C,0xFF);
						case 'D': return new Color32(0x26,0x5A,0x26,0xFF);
						case 'E': return new Color32(0xFA,0xDC,0x80,0xFF);
						case 'F': return new Color32(0xD8,0xA4,0x40,0xFF);
						case 'G': return new Color32(0x9A,0x6A,0x20,0xFF);
						case 'H': return new Color32(0x9A,0x3A,0x30,0xFF);
						case 'h': return new Color32(0x5E,0x1E,0x1A,0xFF);
						case '4': return new Color32(0xC0,0x86,0x48,0xFF);
						case '5': return new Color32(0x84,0x54,0x26,0xFF);
						case 'P': return new Color32(0xC4,0x52,0x40,0xFF);
						case 'Q': return new Color32(0x92,0x30,0x28,0xFF);
						case 'R': return new Color32(0x5E,0x1A,0x18,0xFF);
					}
					break;
				case Suit.Hearts:
					switch (key) {
						case 'A': return new Color32(0xFF,0xA0,0x80,0xFF);
						case 'B': return new Color32(0xEA,0x5C,0x46,0xFF);
						case 'C': return new Color32(0xBC,0x32,0x2A,0xFF);
						case 'D': return new Color32(0x7C,0x1A,0x18,0xFF);
						case 'E': return new Color32(0xFA,0xEC,0xB8,0xFF);
						case 'F': return new Color32(0xE0,0xC2,0x74,0xFF);
						case 'G': return new Color32(0xA8,0x8A,0x40,0xFF);
						case 'H': return new Color32(0x3A,0x3A,0x48,0xFF);
						case 'h': return new Color32(0x1E,0x1E,0x28,0xFF);
						case '4': return new Color32(0xD8,0xD4,0xCC,0xFF);
						case '5': return new Color32(0x9A,0x96,0x90,0xFF);
						case 'P': return new Color32(0x5A,0x5E,0x7A,0xFF);
						case 'Q': return new Color32(0x3A,0x3E,0x56,0xFF);
						case 'R': return new Color32(0x22,0x24,0x36,0xFF);
					}
					break;
				case Suit.Bells:
					switch (key) {
						case 'A': return new Color32(0xB0,0xCC,0xF4,0xFF);
						case 'B': return new Color32(0x6E,0x90,0xD4,0xFF);
						case 'C': return new Color32(0x40,0x5E,0xA4,0xFF);
						case 'D': return new Color32(0x24,0x36,0x6C,0xFF);
						case 'E': return new Color32(0xF2,0x8E,0x74,0xFF);
						case 'F': return new Color32(0xC8,0x4C,0x3C,0xFF);
						case 'G': return new Color32(0x8A,0x2A,0x22,0xFF);
						case 'H': return new Color32(0x2E,0x5A,0x34,0xFF);
						case 'h': return new Color32(0x18,0x36,0x1E,0xFF);
						case '4': return new Color32(0xF0,0xCC,0x70,0xFF);
						case '5': return new Color32(0xB8,0x8A,0x34,0xFF);
						case 'P': return new Color32(0xB0,0x7A,0x3A,0xFF);
						case 'Q': return new Color32(0x84,0x54,0x22,0xFF);
						case 'R': return new Color32(0x56,0x36,0x14,0xFF);
					}
					break;
			}
			// Because the suit switch runs first, a key added here that also exists in a suit
			// block would be shadowed for that suit. Today the two key sets do not overlap.
			switch (key) {
				case '#': return new Color32(0x26,0x16,0x10,0xFF);
				case '1': return new Color32(0xF6,0xD4,0xB0,0xFF);
				case '2': return new Color32(0xE2,0xAA,0x82,0xFF);
				case '3': return new Color32(0xB0,0x76,0x58,0xFF);
				case 'r': return new Color32(0xC0,0x50,0x44,0xFF);
				case 'Y': return new Color32(0xFF,0xF0,0xA8,0xFF);
				case 'y': return new Color32(0xE8,0xB8,0x48,0xFF);
				case 'u': return new Color32(0xA8,0x74,0x2A,0xFF);
				case 'W': return new Color32(0xFB,0xF6,0xEA,0xFF);
				case 'w': return new Color32(0xD4,0xCC,0xC0,0xFF);
				// 'k' yields the same value as '#', so either character can be used for that
				// colour.
				case 'k': return new Color32(0x26,0x16,0x10,0xFF);
				case 'L': return new Color32(0x9A,0x6A,0x3A,0xFF);
				case 'l': return new Color32(0x5E,0x3A,0x1E,0xFF);
				case 'T': return new Color32(0xE4,0xE8,0xEE,0xFF);
				case 't': return new Color32(0x8A,0x96,0xA6,0xFF);
				case 'N': return new Color32(0xA8,0x74,0x44,0xFF);
				case 'n': return new Color32(0x6E,0x44,0x24,0xFF);
				case 'm': return new Color32(0x48,0x2A,0x16,0xFF);
			}
			// Any key matched nowhere, including '.', which the grids use heavily, ends here with
			// a fully opaque 255,0,255 value instead of throwing.
			return new Color32(255, 0, 255, 255);
		}

		/// <summary>
		/// Row 0 is the first string. Characters are palette keys for Ink, and '.' is the character
		/// Ink leaves unmapped. This grid uses suit keys 'A' to 'F', '4' and '5' together with
		/// shared keys such as 'Y', 'N', 'W' and 'l'.
		/// </summary>
		public static readonly string[] King = new string[]{
			".......#..#...#...#.........",
			"......#Y##Y#.#Y#.#Y#........",
			"......#Y##YyyyYyyyY#Y#......",
			"......#y##yyryyyryy#N#......",
			"......#y##uuuuuuuuu#y#......",
			"......#y##555555555#N#......",
			"......#y##544444445#N#......",
			"......#y##511111125#N#......",
			"......#y##51#111#25#N#......",
			"......#y##511113225#N#......",
			"......#y##541111145#N#......",
			"......#y##544444445#N#......",
			"......#y##5444r4445#N#......",
			"......#y##55444445#W##......",
			"......#y##5#44444#5#W#......",
			"......#y#W#.#444#.#WWW#.....",
			"......#y#WWWW#4#WWWW#W#.....",
			"......#y#wwww#wwwwwwww#.....",
			"......#y##############......",
			"......#y#AB#CWEFWC#CCD#.....",
			"......##ABB#CWEFWC#CCDD#....",
			"......##ABC#CWEFWCC#CCD#....",
			"......#WWww#CWEFWCC#wWW#....",
			".....#122#BBCWEFWCC#1122#...",
			"....##223#BBCWEFWCCD####y#..",
			"....#N#y#BBCCWEFWCCDD#NNN#..",
			"....###y#BCCCWEFWCCCDD####..",
			".....##y#BCCCWEFWCCCCDD#....",
			".....##y#CCCCWEFWCCCCDD#....",
			".....##y#CCDCWEFWCDCCCD#....",
			"......#y#CCDCWEFWCDCCD#.....",
			"......#y#CDCCWEFWCDCCD#.....",
			"......#y#CDCCWEFWCDCCD#.....",
			"......#y#CDCCWEFWCDCCD#.....",
			"......###CDCCWEFWCDCCD#.....",
			"......#BCCDCCWEFWCDCCD#.....",
			"......#BCCDCCWEFWCDCCD#.....",
			"......#BCCDCCWEFWCDCDD#.....",
			"......#DDDDDDWWWWDDDDD#.....",
			"......#####ll###ll#####.....",
			".....#yyyyyyyyyyyyyyyyy#....",
			".....#NNnnnnnnnnnnnnnnn#....",
			".....#nmmmmmmmmmmmmmmmn#....",
			".....###################....",
			"............................",
			"............................",
		};
		/// <summary>
		/// Uses suit keys 'A' to 'F', 'H', 'h' and '5' alongside shared keys like '1' to '3', 'L',
		/// 'l' and 'W'. It has the same H by W layout as King, so the renderer needs no per-rank
		/// size.
		/// </summary>
		public static readonly string[] Ober = new string[]{
			".......##...................",
			"......#WW#..................",
			"......#WwW#.#####...........",
			".......#Ww##HHHhh#..........",
			"........#w#HHHHhhh#.........",
			".........#yyyyyyyyy#........",
			".......#hhHHHHHHHhhh#.......",
			"........#hhhhhhhhhh#........",
			"..........#5511112#.........",
			"..........#51#11#2#.........",
			"..........#5111132#.........",
			"..........#2111r33#.........",
			"...........#22113#..........",
			"............#233#.....###...",
			".........#WWWwWwww#..#112#..",
			".......#ABBCCCCCCCDD##122#..",
			".....#AABBBCCCCCCD#CD#WWw#..",
			"....#ABC#ABBCCCCCD#CD#BCD#..",
			"...#ABC#.#ABCCCCCD#CD#BCD#..",
			"...#ABC#.#ABCCDCCD#CD#BCD#..",
			"...#BCD#.#ABCCDCCD#CDDBCD#..",
			"....#BCDD#ABCCDCCD#DDDDD#...",
			".....#WWw#BBCCDCCD######....",
			"......#122#LLyLLll#.........",
			".....#yyYy#BCCDCCDD#........",
			"......#l#ABBCCDCCCDD#.......",
			"......#l#ABBCCDCCCDD#.......",
			".....#l#ABBCCCDCCCDD#.......",
			".....#l#ABBCCCDCCCDDD#......",
			".....#l#BBCCCDCCCDCDD#......",
			"....#l##BB#CC#DC#CD#DD#.....",
			"....#l#.##.##.##.##.##......",
			"....#l#...#EF#.#CD#.........",
			"...#l#....#EF#.#CD#.........",
			"...#l#....#FF#.#DD#.........",
			"...#y#....#EF#..#CD#........",
			"...###....#EF#..#CD#........",
			"..........#EF#..#CD#........",
			"..........#EF#...#CD#.......",
			"..........#EF#...#CD#.......",
			"..........#EF#...#CD#.......",
			".........#Lll#..#Lll#.......",
			".........#Llll###Lllll##....",
			"..........######.#######....",
			"............................",
			"............................",
		};
		/// <summary>
		/// Uses suit keys 'P', 'Q' and 'R' for the top of the figure and 'A' to 'F' below, plus
		/// shared keys including 'T' and 't', which appear only in this grid. This is also the grid
		/// Of returns for any rank that is neither King nor Ober.
		/// </summary>
		public static readonly string[] Unter = new string[]{
			"............................",
			"............................",
			"............................",
			"............#####...........",
			"...........#PPPQQQQ#........",
			"..........#PPQQQQQQR#.......",
			"..........#PQ111112Q#.......",
			"..........#PQ1#11#2Q#.......",
			"..........#PQ111132Q#.......",
			"..........#PQ11rr12Q#.......",
			"..........#PQQ21122Q#.......",
			".........#PPQQ2233QQR#......",
			"........#PPQQQQQQQQRR#......",
			".......#PPQQQQQQQQQQRR#.....",
			".......#PQQQQQQQQQQQQR#.....",
			".......#PQ#QQ#QQ#QQ#R#......",
			".....#AB##B##C##C##D#CD#....",
			".....#ABC#ABBCCCCCDD#BCD#...",
			"....#ABC##ABBCCCCCDD##BCD#..",
			"...#ABC#.#ABBCCCCCDD#.#BCD#.",
			"...#ABC#.#ABBCC#Y#DD#.#CDD#.",
			"...#ABC#.#ABBCC#y#DD#CDD#...",
			"...#ABC#.#lLLL#yYy##12#.....",
			"...#ABC#.#BBCCC#T#CD###.....",
			"...#ABC#.#BBCCC#T#CD#.......",
			"...#ABC#.#BBCCC#T#CD#.......",
			"...#yyy#.#BBCCC#T#DD#.......",
			"...#122#.#BBCCC#T#DD#.......",
			"...#223#.#DDDDD#t#DD#.......",
			"....###..############.......",
			"..........#EF#.#EF#.........",
			"..........#EF#.#EF#.........",
			"..........#EF#.#EF#.........",
			"..........#EF#.#EF#.........",
			"..........#EF#.#EF#.........",
			"..........#EF#..#EF#........",
			"..........#EF#..#EF#........",
			"..........#EF#..#EF#........",
			"..........#EF#..#EF#........",
			"..........#Ll#..#Ll#........",
			".........#LLll#.#LLlll#.....",
			".........######.#######.....",
			"............................",
			"............................",
			"............................",
			"............................",
		};
	}
}
