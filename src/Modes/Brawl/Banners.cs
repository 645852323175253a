/*
 * Paints the cosmetic banners players wear, keeps the table that says how each one unlocks, and
 * answers lookups by id, index and player. Each table entry carries a painter delegate; Draw finds
 * the entry by index, and Into runs the painter and then draws a black one-pixel frame. Entries
 * flagged Moves are repainted straight into the target on each call with the clock t. The others
 * are painted once, at t = 0, into an offscreen page cached by index and size, and that page is
 * blended in on later calls. The painters share clipping and weave helpers (Put, Dye, Cloth, Trim,
 * Motif). A few keep static scratch or cache state that persists between calls, and the load hooks
 * clear some of it.
 */
using System;
using System.Collections.Generic;
using Core;
using Net;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    // Every banner a player can wear: its id, how it unlocks and the painter that draws it.
    public static class Banners
    {
        /// <summary>
        /// One wearable banner. Draw and the unlock checks only read these fields; they never
        /// change them.
        /// </summary>
        public sealed class Banner
        {
            /// <summary>
            /// Key that IndexOf matches ordinally. Grants are also checked against this exact
            /// string, so renaming an Id breaks saved choices and direct grants.
            /// </summary>
            public string Id;
            /// <summary>
            /// Shown to players, and also passed with Level to Grants.LevelOf, so the level that is
            /// checked and displayed comes from that call, not from Level alone.
            /// </summary>
            public string Name;
            /// <summary>
            /// Compared with the player's level only when Rank is negative; ranked entries ignore
            /// it.
            /// </summary>
            public int Level;        // 1 is free.
            /// <summary>
            /// When set, Open compares it with Ranked.RankOf(division), and Locked uses it as an
            /// index into RankArt.Names.
            /// </summary>
            public int Rank = -1;    // Ranked tier that opens it; -1 means the level does.
            /// <summary>
            /// True makes Draw call the painter with the live clock on every call and skip the
            /// cache. False means the painter runs once with t = 0, so any motion it has would
            /// freeze.
            /// </summary>
            public bool Moves;
            /// <summary>
            /// Draws the field inside the given rectangle of the given target at time t. It does
            /// not draw the outer frame, because Into adds that afterwards.
            /// </summary>
            public Action<PixelPaint, RectInt, float> Paint;
        }

        /// <summary>
        /// The position in this array is the banner's index. It is used as the cache key, it is
        /// what Shown returns, and out-of-range indices fall back to position 0. Reordering entries
        /// changes which banner an index means.
        /// </summary>
        public static readonly Banner[] All =
        {
            new Banner { Id = "Linen", Name = "Undyed linen", Level = 1,
                Paint = (p, r, t) => Linen(p, r, t) },
            new Banner { Id = "Hron", Name = "The Hron at dusk", Level = 1,
                Paint = (p, r, t) => Hron(p, r, t) },
            new Banner { Id = "Leaves", Name = "Fallen leaves", Level = 3,
                Paint = (p, r, t) => Leaves(p, r, t) },
            new Banner { Id = "Woad", Name = "Woad and madder", Level = 5,
                Paint = (p, r, t) => Paly(p, r, t) },
            new Banner { Id = "Checky", Name = "Checky", Level = 8,
                Paint = (p, r, t) => Checky(p, r, t) },
            new Banner { Id = "Iron", Name = "Black iron", Level = 12,
                Paint = (p, r, t) => Iron(p, r, t) },
            new Banner { Id = "Blades", Name = "Crossed blades", Level = 16,
                Paint = (p, r, t) => Blades(p, r, t) },
            new Banner { Id = "Embers", Name = "Embers", Level = 20, Moves = true,
                Paint = (p, r, t) => Embers(p, r, t) },
            new Banner { Id = "Purple", Name = "Royal purple", Level = 30,
                Paint = (p, r, t) => Purple(p, r, t) },
            new Banner { Id = "Gilded", Name = "Gilded", Level = 50, Moves = true,
                Paint = (p, r, t) => Gilded(p, r, t) },
            new Banner { Id = "AlphaBanner", Name = "Alpha tester", Level = 1,
                Paint = (p, r, t) => Alpha(p, r, t) },
            new Banner { Id = "DevBanner", Name = "Developer", Level = 1, Moves = true,
                Paint = (p, r, t) => Dev(p, r, t) },
            new Banner { Id = "MaulBanner", Name = "Maul Master", Level = 1, Moves = true,
                Paint = (p, r, t) => Maul(p, r, t) },
            new Banner { Id = "Inlay", Name = "Bone and brass", Level = 1, Moves = true,
                Paint = (p, r, t) => Inlay(p, r, t) },
            new Banner { Id = "Momiji", Name = "Maple and waves", Level = 40, Moves = true,
                Paint = (p, r, t) => Momiji(p, r, t) },
            new Banner { Id = "Kranok", Name = "Red and gold", Level = 1, Moves = true,
                Paint = (p, r, t) => Kranok(p, r, t) },
            new Banner { Id = "SkillIssue", Name = "Skill issue", Level = 1, Rank = 4, Moves = true,
                Paint = (p, r, t) => Scribe(p, r, t) },
            new Banner { Id = "Heresy", Name = "The chained book", Level = 1, Moves = true,
                Paint = (p, r, t) => Heresy(p, r, t) },
            new Banner { Id = "NakedMaul", Name = "Naked maulman", Level = 1, Moves = true,
                Paint = (p, r, t) => Naked(p, r, t) },
        };

        /// <summary>
        /// Matches the Id of All[0], the same entry that At and Shown fall back to.
        /// </summary>
        public const string Default = "Linen";

        // Still banners, painted once per index and size.
        static readonly Dictionary<(int, int, int), PixelPaint> Kept = new();

        /// <summary>
        /// Rasterised once into _heresyWord, then scaled and coloured on each frame by HeresyWord.
        /// </summary>
        const string HeresyName = "HERESY";
        /// <summary>
        /// Created on the first HeresyWord call and kept between calls; HeresyReset clears it when
        /// the subsystem is registered.
        /// </summary>
        static PixelPaint _heresyWord;

        /// <summary>
        /// Length of one Scribe loop in units of t; the phase wraps back to zero after it.
        /// </summary>
        const float ScribeRound = 7.5f;
        /// <summary>
        /// The writing fills the first 3.4 units of each loop, with written going from 0 to 1 over
        /// that span.
        /// </summary>
        const float ScribeWrites = 3.4f;
        /// <summary>
        /// The shine sweep across the finished writing starts at phase 3.8 and takes 1.2 units to
        /// cross.
        /// </summary>
        const float ScribeGlint = 3.8f;
        /// <summary>
        /// The dissolve starts at phase 5.6 and is complete one unit later, because fade is clamped
        /// to 1.
        /// </summary>
        const float ScribeFades = 5.6f;
        /// <summary>
        /// Divisor for the distances the pen travels between words, so those hops use up less of
        /// the writing clock than inked strokes of the same length.
        /// </summary>
        const float ScribeAir = 2.5f;
        /// <summary>
        /// Holds, for each pixel of the current Scribe frame, how far along the writing it was
        /// inked, or -1 if it is not inked yet. It grows to fit the largest banner area seen and is
        /// refilled at the start of every Scribe call.
        /// </summary>
        static float[] _scribeLaid;

        /// <summary>
        /// Character grid drawn with Motif in Alpha, using keys r, R, l and s; dots and any
        /// character without a key stay clear. It is 11 columns wide, and Alpha centres it
        /// vertically using its 13 rows.
        /// </summary>
        static readonly string[] Seal =
        {
            "...rrrrr...",
            "..rRRRRRr..",
            ".rRRllRRRr.",
            "rRRlRRlRRRr",
            "rRRlRRlRRRr",
            "rRRllllRRRr",
            "rRRlRRlRRRr",
            "rRRlRRlRRRr",
            ".rRRRRRRRr.",
            "..rRRRRRr..",
            "...rrrrr...",
            "....s.s....",
            "...s...s...",
        };

        /// <summary>
        /// Read directly by Pearl, which paints only the B and s characters. It is 15 columns by 13
        /// rows, and Inlay offsets it by Drops.Length / 2 = 6 rows to centre it on a band.
        /// </summary>
        static readonly string[] Drops =
        {
            "s.............s",
            ".sBB.......BBs.",
            ".BBBBs...sBBBB.",
            ".BBBBB...BBBBB.",
            "..BBBB...BBBB..",
            "...ss.....ss...",
            "...............",
            "...ss.....ss...",
            "..BBBB...BBBB..",
            ".BBBBB...BBBBB.",
            ".BBBBs...sBBBB.",
            ".sBB.......BBs.",
            "s.............s",
        };

        /// <summary>
        /// The tints Pearl blends between in a cycle; the sheen index wraps modulo this length.
        /// </summary>
        static readonly Color32[] Nacre = { C(0xF4D6DE), C(0xD6F0E2), C(0xD4E2F6), C(0xF6ECD0) };

        /// <summary>
        /// Leaf grid drawn with Motif in Momiji using keys r, R and s. Falling leaves swap between
        /// this and MapleEdge to look as if they turn over.
        /// </summary>
        static readonly string[] Maple =
        {
            ".r.r.",
            "rrRrr",
            ".rRr.",
            "r.s.r",
        };

        static readonly string[] MapleEdge =
        {
            "rRr",
            ".s.",
        };

        /// <summary>
        /// Digit codes index BannerArt.KranokInk, and dots are skipped. Kranok scales the grid up
        /// by u, so it is 5 or 10 pixels square.
        /// </summary>
        static readonly string[] KranokFlower =
        {
            "..1..",
            ".121.",
            "12321",
            ".121.",
            "..1..",
        };

        /// <summary>
        /// Three rows of digit codes, six columns wide, tiled along the top and bottom bands. The
        /// bottom band reads each row right to left and stacks the rows upward, so it mirrors the
        /// top band in both directions.
        /// </summary>
        static readonly string[] KranokTeeth =
        {
            "222222",
            "1112..",
            ".10...",
        };

        /// <summary>
        /// Light x positions for Heresy, with room for 24 lights. Only the first `lights` entries
        /// of the current call are read, so values left from a previous frame do no harm.
        /// </summary>
        static readonly float[] HeresyX = new float[24];
        /// <summary>
        /// Light y positions, indexed the same way as HeresyX.
        /// </summary>
        static readonly float[] HeresyY = new float[24];
        /// <summary>
        /// Falloff coefficient per light, stored as 6 / reach² by Light.
        /// </summary>
        static readonly float[] HeresyR = new float[24];
        /// <summary>
        /// Strength per light, already scaled by the flicker for this frame.
        /// </summary>
        static readonly float[] HeresyI = new float[24];
        /// <summary>
        /// A 2x2 ordered dither, indexed by (x &amp; 1) &lt;&lt; 1 | (y &amp; 1). It nudges the
        /// light level before it is quantised, so neighbouring pixels step up at different points.
        /// </summary>
        static readonly float[] HeresyDither = { 0f, 0.5f, 0.75f, 0.25f };
        /// <summary>
        /// Window pane colours; Heresy picks one per glass cell with a hash.
        /// </summary>
        static readonly Color32[] HeresyGlass = { C(0x24385A), C(0x5A2030), C(0x6A5020), C(0x2A4A38) };

        /// <summary>
        /// Three sky tones that NakedBack dithers from top to bottom; the last one is also the haze
        /// the wood line fades into.
        /// </summary>
        static readonly Color32[] NakedSky = { C(0xD6D8CC), C(0xC2C8BE), C(0xAAB4AC) };
        /// <summary>
        /// Trunk and foliage tones that NakedBack picks per cell with a hash.
        /// </summary>
        static readonly Color32[] NakedWood = { C(0x9A5A26), C(0xB87A2C), C(0x7A4A22), C(0x6A6230), C(0xC08A34), C(0x8A3E22) };
        /// <summary>
        /// Boulder tones ordered from tone 0 to tone 4, matching the light steps in NakedBack.
        /// </summary>
        static readonly Color32[] NakedStone = { C(0x2E3034), C(0x4A4D52), C(0x686C70), C(0x878B8C), C(0xA6A8A4) };
        /// <summary>
        /// Leaf colours shared by the scattered ground leaves in NakedBack and the falling leaves
        /// in Naked.
        /// </summary>
        static readonly Color32[] NakedLeaf = { C(0xD0802A), C(0xB8442C), C(0xE0B040) };
        /// <summary>
        /// Background pages for Naked, keyed by width and height. It is emptied outright once it
        /// holds more than 16.
        /// </summary>
        static readonly Dictionary<(int, int), PixelPaint> NakedKept = new();

        /// <summary>
        /// Nib picture drawn above the pen tip in Scribe, using the characters g, # and o. Its
        /// bottom row sits at the pen point, and it is scaled by 1 or 2.
        /// </summary>
        static readonly string[] ScribePen =
        {
            "......#",
            ".....#o",
            "....#o#",
            "...#o#.",
            "..#o#..",
            ".#gg#..",
            "#gg#...",
            "g#.....",
        };

        /// <summary>
        /// Tile drawn by Velvet. '#' darkens the cloth, 'o' is drawn in a fixed colour, and
        /// anything else leaves the plain cloth.
        /// </summary>
        static readonly string[] Pomegranate =
        {
            "....#....",
            "...###...",
            "..#####..",
            ".##o#o##.",
            "##o#o#o##",
            "###o#o###",
            ".##o#o##.",
            "..#####..",
            "...###...",
            "....#....",
        };

        /// <summary>
        /// Linear search that returns the first entry whose Id matches exactly, including case, or
        /// -1. A null or unknown id gives -1, which At and Shown turn into entry 0.
        /// </summary>
        public static int IndexOf(string id)
        {
            for (var i = 0; i < All.Length; i++) if (string.Equals(All[i].Id, id, StringComparison.Ordinal)) return i;
            return -1;
        }

        // Out of range clamps to the first.
        public static Banner At(int index) => index < 0 || index >= All.Length ? All[0] : All[index];
        /// <summary>
        /// Never returns null: an unknown id gives -1, which At clamps to All[0].
        /// </summary>
        public static Banner Of(string id) => At(IndexOf(id));

        // A dev grant or a direct grant opens anything; otherwise the rank or the level has to be met,
        // and the grant gate still has its say.
        public static bool Open(Banner b, int level, System.Collections.Generic.ICollection<string> grants, int division = -1)
        {
            // A null banner counts as locked.
            if (b is null) return false;
            // A developer grant, or a grant naming this Id, opens the banner before rank, level or
            // Grants.Opens are looked at. A null grants collection skips the Contains check.
            if (Grants.HoldsDev(grants) || grants is not null && grants.Contains(b.Id)) return true;
            // A ranked banner needs a known division (0 or more) whose rank reaches Rank. Any
            // other banner needs the level given by Grants.LevelOf. Both must then also pass
            // Grants.Opens. For example, SkillIssue with Rank 4 stays locked for a player whose
            // division is -1, whatever their level.
            return (b.Rank >= 0 ? division >= 0 && Ranked.RankOf(division) >= b.Rank
                                : level >= Grants.LevelOf(b.Name, b.Level, grants)) && Grants.Opens(grants, b.Id);
        }

        /// <summary>
        /// Text for why a banner is closed, chosen in this order: the alpha banner's fixed label,
        /// then the grant owner for given banners, then the rank name, then the level from
        /// Grants.LevelOf. Ranked labels index RankArt.Names by Rank, so Rank has to be a valid
        /// index there.
        /// </summary>
        public static string Locked(Banner b, System.Collections.Generic.ICollection<string> grants) =>
            b.Id == "AlphaBanner" ? "Alpha testers only"
            : Grants.Given(b.Id) ? Grants.Whose(b.Id)
            : b.Rank >= 0 ? Loc.F("Ranked: {0}", Loc.T(RankArt.Names[b.Rank]))
            : Loc.F("Level {0}", Grants.LevelOf(b.Name, b.Level, grants));

        // The banner a player actually shows: the one worn if it is open to them, else the first.
        public static int Shown(PlayerSlot who)
        {
            // The worn id comes from Progression; if it is unknown, i is -1.
            var i = IndexOf(Progression.BannerOf(who));
            // Falls back to index 0 when the worn banner is unknown or no longer open under the
            // player's current level, grants and rank.
            return i >= 0 && Open(All[i], Progression.LevelOf(who), Grants.Of(who), Progression.RankOf(who)) ? i : 0;
        }

        /// <summary>
        /// Runs when Unity registers subsystems, so cached pages do not carry over between play
        /// sessions when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Only the still-banner cache is emptied here; the Heresy and Naked statics have their
            // own reset hooks.
            Kept.Clear();
        }

        // Moving banners are painted every call; still ones come from the cache.
        public static void Draw(PixelPaint p, RectInt r, int index, float t)
        {
            // Smaller than 4 pixels on either side draws nothing. This also keeps the inset trims
            // and frame from overlapping into nonsense.
            if (r.width < 4 || r.height < 4) return;
            // An out-of-range index quietly draws entry 0.
            var b = At(index);
            // Moving banners are painted directly into p at this call's time and never touch the
            // cache.
            if (b.Moves) { Into(p, r, b, t); return; }

            // The key includes both dimensions, so the same banner shown at two sizes takes two
            // cache pages.
            if (!Kept.TryGetValue((index, r.width, r.height), out var page))
            {
                // Once there are more than 64 pages the whole cache is dropped instead of evicting
                // one page, so it holds at most 65 at a time.
                if (Kept.Count > 64) Kept.Clear();
                // A fresh page the size of the rectangle, painted at the origin with t = 0 so the
                // result does not depend on where or when it is first drawn.
                page = new PixelPaint(r.width, r.height);
                Into(page, new RectInt(0, 0, r.width, r.height), b, 0f);
                Kept[(index, r.width, r.height)] = page;
            }

            // Cached pages are blended pixel by pixel through Blend, whereas moving banners write
            // straight into the target.
            for (var y = 0; y < page.H; y++)
                for (var x = 0; x < page.W; x++)
                    p.Blend(r.x + x, r.y + y, page.Px[y * page.W + x]);
        }

        // Everything gets the border last, so a motif can sit anywhere without earning its own edge.
        static void Into(PixelPaint p, RectInt r, Banner b, float t)
        {
            // The painter runs first, and the frame is drawn over whatever it left on the outer
            // pixels.
            b.Paint(p, r, t);
            Edge(p, r);
        }

        /// <summary>
        /// Turns a 0xRRGGBB integer into an opaque colour; the byte casts drop any higher bits. For
        /// example, C(0x123456) gives channels 0x12, 0x34, 0x56 with alpha 255.
        /// </summary>
        static Color32 C(int hex) => new((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);

        /// <summary>
        /// Adds the same offset to all three channels, clamps each to 0..255 and keeps alpha. A
        /// channel of 20 shaded by -34 becomes 0.
        /// </summary>
        static Color32 Shade(Color32 c, int by) => new(
            (byte)Mathf.Clamp(c.r + by, 0, 255), (byte)Mathf.Clamp(c.g + by, 0, 255), (byte)Mathf.Clamp(c.b + by, 0, 255), c.a);

        // Stripes weave rather than march: a second, slower wave bends them so cloth does not look ruled.
        static int Fold(int x, float t = 0f)
        {
            // The sum of two sines ranges over about ±1.6. Only the peaks beyond ±0.9 shift the
            // shade, so most columns stay at 0. At x = 0 and t = 0 the wave is 0 + 0.6 × sin(1.3)
            // ≈ 0.58, giving 0.
            var wave = Mathf.Sin(x * 0.19f + t) + 0.6f * Mathf.Sin(x * 0.071f + 1.3f + t * 0.5f);
            // Returns -1, 0 or +1, which callers multiply by their own step size.
            return wave > 0.9f ? 1 : wave < -0.9f ? -1 : 0;
        }

        static void Put(PixelPaint p, RectInt r, int x, int y, Color32 c)
        {
            // The exclusive xMax and yMax bounds let painters place motifs partly outside the
            // banner; anything off the edge is dropped. Loops that already stay inside r call Set
            // directly.
            if (x < r.x || y < r.y || x >= r.xMax || y >= r.yMax) return;
            p.Set(x, y, c);
        }

        // A field of worked cloth, its weave running in vertical bands.
        static void Cloth(PixelPaint p, RectInt r, Color32 c, int step = 12, float t = 0f)
        {
            // Fold depends only on the column, so each column gets a single tint and the shading
            // forms vertical bands. Step sets how far a band moves from the base colour.
            for (var x = r.x; x < r.xMax; x++)
            {
                // The fold is measured from r.x, so the weave lines up the same way wherever the
                // banner is placed.
                var tint = Shade(c, Fold(x - r.x, t) * step);
                for (var y = r.y; y < r.yMax; y++) p.Set(x, y, tint);
            }
        }

        /// <summary>
        /// Gives one clipped pixel the same column shading as Cloth, so motifs drawn on cloth
        /// follow its weave. With the default t of 0 it matches still cloth, not the shifted weave
        /// Kranok uses.
        /// </summary>
        static void Dye(PixelPaint p, RectInt r, int x, int y, Color32 c, int step = 12, float t = 0f) =>
            Put(p, r, x, y, Shade(c, Fold(x - r.x, t) * step));

        /// <summary>
        /// Draws a one-pixel frame on the outermost rows and columns with unclipped Set calls;
        /// Draw's 4-pixel minimum keeps the frame meaningful.
        /// </summary>
        static void Edge(PixelPaint p, RectInt r)
        {
            var k = PixelUI.Black;
            for (var x = r.x; x < r.xMax; x++) { p.Set(x, r.y, k); p.Set(x, r.yMax - 1, k); }
            for (var y = r.y; y < r.yMax; y++) { p.Set(r.x, y, k); p.Set(r.xMax - 1, y, k); }
        }

        /// <summary>
        /// A rectangle of one-pixel lines inset pixels in from each side, drawn through Dye so it
        /// carries the weave shading. Several Trims at growing insets stack into a multi-line
        /// border.
        /// </summary>
        static void Trim(PixelPaint p, RectInt r, Color32 c, int inset = 2)
        {
            for (var x = r.x + inset; x < r.xMax - inset; x++) { Dye(p, r, x, r.y + inset, c); Dye(p, r, x, r.yMax - 1 - inset, c); }
            for (var y = r.y + inset; y < r.yMax - inset; y++) { Dye(p, r, r.x + inset, y, c); Dye(p, r, r.xMax - 1 - inset, y, c); }
        }

        // Rows of text where a character missing from the key is clear.
        static void Motif(PixelPaint p, RectInt r, string[] rows, int x, int y, Dictionary<char, Color32> key)
        {
            // Grid row and column map to y and x offsets from the given top-left. Characters
            // without a key are skipped, and Put drops whatever falls outside r.
            for (var row = 0; row < rows.Length; row++)
                for (var col = 0; col < rows[row].Length; col++)
                    if (key.TryGetValue(rows[row][col], out var c)) Put(p, r, x + col, y + row, c);
        }

        // ---------- Static ----------

        // Undyed cloth: a close weave with flecks, and a woad selvedge stripe at each end.
        static void Linen(PixelPaint p, RectInt r, float t)
        {
            // Base colour for the weave and for the flecks that follow.
            var paper = C(0xD9C7A4);
            // Lays the whole field before the flecks and stripes are drawn over it.
            Cloth(p, r, paper, 10);
            // Flecks go wherever the position hash falls below 0.07. Because the hash uses offsets
            // from r, the pattern stays fixed relative to the banner.
            for (var y = r.y; y < r.yMax; y++)
                for (var x = r.x; x < r.xMax; x++)
                    if (PixelPaint.Hash(x - r.x, y - r.y, 7) < 0.07f) Dye(p, r, x, y, C(0xC8B38E), 10);

            // Two-pixel stripes sit at columns 6 and 7 from the left and at xMax-8 and xMax-7 on
            // the right. On a banner 100 wide that means columns 6, 7, 92 and 93.
            for (var y = r.y; y < r.yMax; y++)
                for (var e = 0; e < 2; e++)
                {
                    Dye(p, r, r.x + 6 + e, y, PixelUI.Woad, 8);
                    Dye(p, r, r.xMax - 8 + e, y, PixelUI.Woad, 8);
                }
        }

        // The river at dusk: a banded sky, the sun, two ranges of hills, the water line and reeds.
        static void Hron(PixelPaint p, RectInt r, float t)
        {
            // Colours ordered from the top of the sky downward.
            Color32[] sky = { C(0x3B2F4A), C(0x6B3F52), C(0xA65A4A), C(0xD88A52), C(0xEAB36A) };

            var h = r.height;
            for (var y = 0; y < h; y++)
            {
                // The row's position from 0 at the top to 1 at the bottom; the Max guards a
                // one-row rectangle.
                var along = y / (float)Mathf.Max(1, h - 1);
                // Multiplying by 1.6 × 5 = 8 runs through all five bands in the upper part of the
                // banner, and the clamp holds the last band below that. With h = 40 and y = 10,
                // along is 0.256, which times 8 is 2.05, so band 2.
                var band = Mathf.Clamp(Mathf.FloorToInt(along * 1.6f * sky.Length), 0, sky.Length - 1);
                for (var x = 0; x < r.width; x++)
                {
                    var c = band;
                    // On checkerboard pixels in the last 30% of each band, the next band's colour
                    // shows through, softening the boundary. The bottom band has no next band, so
                    // it is excluded.
                    if (band < sky.Length - 1 && ((x + y) & 1) == 0 && along * 1.6f * sky.Length % 1f > 0.7f) c++;
                    p.Set(r.x + x, r.y + y, sky[c]);
                }
            }

            // The sun sits two thirds of the way across and five eighths of the way down.
            var mx = r.x + r.width * 2 / 3;
            // Together with mx this is the disc centre. The test dx² + dy² ≤ 18 gives a radius of
            // about 4.2, which fits within the 9x9 loop.
            var my = r.y + h * 5 / 8;
            for (var dy = -4; dy <= 4; dy++)
                for (var dx = -4; dx <= 4; dx++)
                    if (dx * dx + dy * dy <= 18) Put(p, r, mx + dx, my + dy, C(0xF6D79A));

            for (var x = 0; x < r.width; x++)
            {
                // The far ridge sits around 58% of the height, with a long wave of ±10% and a
                // small ripple.
                var far = (int)(h * 0.58f + Mathf.Sin(x * 0.045f + 0.8f) * h * 0.1f + Mathf.Sin(x * 0.13f) * 2f);
                // The dark near ridge sits around 72% of the height. The reed loop below repeats
                // this formula to find the ridge top, so the two have to change together.
                var dark = (int)(h * 0.72f + Mathf.Sin(x * 0.03f + 2.4f) * h * 0.12f + Mathf.Sin(x * 0.21f + 1f) * 1.5f);
                // Both ridges are filled down to the bottom, with the dark one drawn over the far
                // one.
                for (var y = far; y < h; y++) Put(p, r, r.x + x, r.y + y, C(0x4A3646));
                for (var y = dark; y < h; y++) Put(p, r, r.x + x, r.y + y, C(0x2A1F2C));
                // The water line sits around 86% of the height and wobbles by ±2 pixels.
                var near = (int)(h * 0.86f + Mathf.Sin(x * 0.06f) * 2f);
                // Skips the water line when its second row would fall off the bottom.
                if (near < h - 1)
                {
                    // Each column gets two water pixels, and every fourth column has the lighter
                    // lower pixel, like glints on the water.
                    Put(p, r, r.x + x, r.y + near, C(0xC77A4E));
                    Put(p, r, r.x + x, r.y + near + 1, (x & 3) == 0 ? C(0xEAB36A) : C(0x8A4F45));
                }
            }

            // Reed tufts standing on the near hills.
            for (var x = 5; x < r.width - 3; x += 7 + (int)(PixelPaint.Hash(x, 1, 3) * 6f))
            {
                // Recomputes the dark ridge at this x and starts the tuft 5 rows above it. Row y
                // of the tuft spans ±y/2, so the tuft widens downward into the hill.
                var top = (int)(h * 0.72f + Mathf.Sin(x * 0.03f + 2.4f) * h * 0.12f + Mathf.Sin(x * 0.21f + 1f) * 1.5f) - 5;
                for (var y = 0; y < 6; y++)
                    for (var d = -y / 2; d <= y / 2; d++) Put(p, r, r.x + x + d, r.y + top + y, C(0x2A1F2C));
            }
        }

        // Small russet leaves with a dark stem, scattered over brown cloth.
        static void Leaves(PixelPaint p, RectInt r, float t)
        {
            // A brown weave under the leaves.
            Cloth(p, r, C(0x8A5A2B), 10);

            // A single key is reused for every leaf; its entries are overwritten before each Motif
            // call.
            var key = new Dictionary<char, Color32>();
            // A three-by-three leaf: a blade keyed 'a' and a stem keyed 's'.
            string[] leaf =
            {
                ".a.",
                "aaa",
                ".s.",
            };
            // Leaf colours, picked per leaf from the hash.
            Color32[] russet = { C(0xD88A2E), C(0xB8442C), C(0xE0B040), C(0x9A6A2A) };
            // Leaves are placed on a 6-wide, 5-tall grid starting one pixel before the rectangle,
            // so leaves along the top and left edges are cut off by the clipping.
            for (var y = r.y - 1; y < r.yMax; y += 5)
                for (var x = r.x - 1; x < r.xMax; x += 6)
                {
                    // One hash per grid cell decides whether the leaf is drawn, its colour and its
                    // offset. With h = 0.3 the leaf is drawn in colour (int)12 % 4 = 0, moved
                    // right (int)2.7 % 4 = 2 and down (int)5.1 % 3 = 2.
                    var h = PixelPaint.Hash(x - r.x, y - r.y, 11);
                    // Cells hashing above 0.55 stay bare, so only part of the grid carries leaves.
                    if (h > 0.55f) continue;
                    key['a'] = russet[(int)(h * 40) % russet.Length];
                    key['s'] = C(0x4E3218);
                    Motif(p, r, leaf, x + (int)(h * 9) % 4, y + (int)(h * 17) % 3, key);
                }

            // A dark line two pixels in frames the leaves.
            Trim(p, r, C(0x5E3B1A));
        }

        // Paly: woad and madder pales split by thin gold lines.
        static void Paly(PixelPaint p, RectInt r, float t)
        {
            // Colour of the even-numbered pales.
            var woad = C(0x3F5F8A);
            var madder = C(0xA8322E);
            var fess = C(0xD8B060);
            // The pale width is half the height but at least 6. For h = 40 that is 20: columns 0,
            // 20, 40 and so on are gold lines, columns 1 to 19 are woad, and columns 21 to 39 are
            // madder.
            var band = Mathf.Max(6, r.height / 2);

            for (var x = r.x; x < r.xMax; x++)
            {
                // Even-numbered pales use woad and odd ones madder. The first column of each pale
                // is replaced by the gold line.
                var idx = (x - r.x) / band;
                var rowed = (x - r.x) % band == 0;
                for (var y = r.y; y < r.yMax; y++)
                    Dye(p, r, x, y, rowed ? fess : (idx & 1) == 0 ? woad : madder, 14);
            }
        }

        // Chequy in two tones.
        static void Checky(PixelPaint p, RectInt r, float t)
        {
            // The light square colour.
            var club = C(0xE8DCC0);
            var cloth = C(0x2D4A3A);
            // Squares are a quarter of the height, at least 4 pixels.
            var cell = Mathf.Max(4, r.height / 4);

            // Addition binds tighter than &, so the parity of the summed cell coordinates chooses
            // the colour. With cell 10, the pixel at (15, 5) gives 1 + 0 = 1, so cloth.
            for (var y = r.y; y < r.yMax; y++)
                for (var x = r.x; x < r.xMax; x++)
                    Dye(p, r, x, y, ((x - r.x) / cell + (y - r.y) / cell & 1) == 0 ? club : cloth);

            // A red bar across the middle with a dark keel above and below.
            var ch = r.y + r.height / 2;
            // Six rows, dy from -3 to 2 around the centre row; the first and last of these use the
            // darker keel colour.
            for (var dy = -3; dy < 3; dy++)
                for (var x = r.x; x < r.xMax; x++)
                    Dye(p, r, x, ch + dy, dy == -3 || dy == 2 ? C(0x6E1F1C) : C(0xA8322E));
        }

        // Iron plates with dark seams, a lit edge and rivets.
        static void Iron(PixelPaint p, RectInt r, float t)
        {
            // A dull weave under the plates.
            Cloth(p, r, C(0x34363C), 8);
            // Plates are as wide as the banner is tall, but at least 16 pixels.
            var strike = Mathf.Max(16, r.height);
            for (var x = r.x; x < r.xMax; x++)
            {
                // Column position within the plate: column 0 is the seam, column 1 and row 1 are
                // the lit edge, and the rest gets sparse pits.
                var seam = (x - r.x) % strike;
                for (var y = r.y; y < r.yMax; y++)
                {
                    var across = y - r.y;
                    if (seam == 0) p.Set(x, y, C(0x1B1C20));
                    else if (seam == 1 || across == 1) p.Set(x, y, C(0x55585F));
                    else if (PixelPaint.Hash(x - r.x, across, 5) < 0.04f) p.Set(x, y, C(0x3E3A38));
                }

                // A rivet column three pixels into each plate, one rivet every 6 rows from 4 rows
                // down; each rivet is a light pixel over a dark one.
                if (seam == 3)
                    for (var y = r.y + 4; y < r.yMax - 3; y += 6)
                    {
                        Put(p, r, x, y, C(0x8B8E94));
                        Put(p, r, x, y + 1, C(0x1B1C20));
                    }
            }
        }

        // Two swords crossed in a saltire, each with a guard and a pommel.
        static void Blades(PixelPaint p, RectInt r, float t)
        {
            // A weave under the swords.
            Cloth(p, r, C(0x5E1A1A), 12);
            // A trim two pixels in, drawn before the swords so the blades can cross over it.
            Trim(p, r, C(0xC79A4B), 2);

            // Crossing point at the centre of the banner.
            var lx = r.x + r.width / 2;
            var ly = r.y + r.height / 2;
            // The blade length is capped at 22 and kept 6 pixels short of the height. For h = 40
            // it is 22, so i runs from -11 to 11.
            var reach = Mathf.Min(r.height - 6, 22);
            var steel = C(0xD8DCE0);
            var fuller = C(0x8B8E94);
            var shine = C(0xE6C27A);
            var shade = C(0x3A2416);

            // sign = -1 and +1 draw the two diagonals as mirror images about the centre column.
            for (var sign = -1; sign <= 1; sign += 2)
            {
                // Each step moves one pixel down and one pixel sideways according to sign. The
                // first five steps from the top end use the dark colour and form the grip.
                for (var i = -reach / 2; i <= reach / 2; i++)
                {
                    var x = lx + i * sign;
                    var y = ly + i;
                    // With reach 22, steps -11 to -7 are the grip.
                    var edge = i < -reach / 2 + 5;
                    Put(p, r, x, y, edge ? shade : steel);
                    // A second pixel beside each blade pixel gives two-pixel width, offset the
                    // same way as the diagonal leans.
                    Put(p, r, x + sign, y, edge ? shade : fuller);
                }

                // Crossguard and a two-pixel pommel.
                var gx = lx - (reach / 2 - 4) * sign;
                // The guard is centred four steps from the top end and drawn at right angles to
                // its blade, seven pixels long.
                var gy = ly - (reach / 2 - 4);
                for (var i = -3; i <= 3; i++) Put(p, r, gx + i * sign, gy - i, shine);
                // The pommel is two pixels placed one step past the top end of each blade.
                Put(p, r, lx - (reach / 2 + 1) * sign, ly - (reach / 2 + 1), shine);
                Put(p, r, lx - (reach / 2 + 1) * sign + sign, ly - (reach / 2 + 1), shine);
            }

            // Fringe along the bottom.
            for (var x = r.x + 6; x < r.xMax - 6; x += 9)
                for (var i = 0; i < 2 + (int)(PixelPaint.Hash(x, 0, 9) * 3); i++)
                    Put(p, r, x, r.yMax - 4 - i, C(0x8A1414));
        }

        // Banded dark slag glowing from below, with sparks rising off a stateless clock.
        static void Embers(PixelPaint p, RectInt r, float t)
        {
            // Each row gets a slag colour from its depth, darkest at the top.
            for (var y = r.y; y < r.yMax; y++)
            {
                // Depth from 0 at the top to 1 at the bottom.
                var a = (float)(y - r.y) / Mathf.Max(1, r.height - 1);
                // Bands change at 50%, 70% and 85% down, with the hottest colour at the bottom.
                var c = a > 0.85f ? C(0x9A3A14) : a > 0.7f ? C(0x5A1E10) : a > 0.5f ? C(0x2E1410) : C(0x1A1110);
                for (var x = r.x; x < r.xMax; x++)
                {
                    var lick = c;
                    // In the lower 40%, checkerboard pixels lighten by 18 where a sine travelling
                    // with t peaks, so the glow appears to flicker.
                    if (a > 0.6f && ((x + y) & 1) == 0 && Mathf.Sin(x * 0.3f + t * 2f) > 0.4f) lick = Shade(c, 18);
                    p.Set(x, y, lick);
                }
            }

            // One spark for every four columns.
            for (var i = 0; i < r.width / 4; i++)
            {
                // A fixed hash per spark gives each one its own speed and starting phase.
                var speed = PixelPaint.Hash(i, 3, 21);
                // Height risen, wrapping at h + 4 so a spark clears the top before it starts again
                // at the bottom. The speed × 100 offset keeps the sparks out of step.
                var life = (t * (6f + speed * 10f) + speed * 100f) % (r.height + 4);
                // A hashed column plus a sideways drift of ±2.
                var x = r.x + (int)(PixelPaint.Hash(i, 5, 21) * r.width + Mathf.Sin(t * 1.5f + i) * 2f);
                var y = r.yMax - 1 - (int)life;
                // Sparks cool as they rise. For h = 40 they use the brightest colour below 16
                // pixels up, the middle one up to 28, and the dark one above that.
                var c = life < r.height * 0.4f ? C(0xF6D06A) : life < r.height * 0.7f ? C(0xE08A2E) : C(0x9A3A14);
                Put(p, r, x, y, c);
            }
        }

        // Purple cloth with a lattice of saltires and a gold stud where the lines meet.
        static void Purple(PixelPaint p, RectInt r, float t)
        {
            // Cloth colour under the lattice.
            var weave = C(0x4A2060);
            var ink = C(0x6A3A80);
            // Size of each lattice cell in pixels.
            const int L = 8;

            Cloth(p, r, weave, 14);
            for (var y = r.y; y < r.yMax; y++)
                for (var x = r.x; x < r.xMax; x++)
                {
                    // Position within the current 8x8 cell.
                    var lx = (x - r.x) % L;
                    var ly = (y - r.y) % L;
                    // Pixels on the cell's main diagonal or its mirror diagonal form an X in every
                    // cell, and these join into a continuous lattice across cells.
                    if (lx == ly || lx == L - 1 - ly) Dye(p, r, x, y, ink, 14);
                    // At each cell corner, where the diagonals of four cells meet, a stud is drawn
                    // with a four-pixel cross around it; Dye clips any parts outside the
                    // rectangle.
                    if (lx == 0 && ly == 0)
                    {
                        Dye(p, r, x, y, C(0xE6C27A), 12);
                        Dye(p, r, x + 1, y, C(0xC79A4B), 12);
                        Dye(p, r, x - 1, y, C(0xC79A4B), 12);
                        Dye(p, r, x, y + 1, C(0xC79A4B), 12);
                        Dye(p, r, x, y - 1, C(0xC79A4B), 12);
                    }
                }

            // Two trims, at insets 2 and 3, make a double border.
            Trim(p, r, C(0xC79A4B), 2);
            Trim(p, r, C(0x8A642A), 3);
        }

        // Gold cloth with a wave line and curls, and a bar of light running across it.
        static void Gilded(PixelPaint p, RectInt r, float t)
        {
            // A gold weave with strong shading.
            Cloth(p, r, C(0xC79A4B), 16);

            for (var x = r.x; x < r.xMax; x++)
            {
                // A sine line around the middle row with an amplitude of h/4 and a period of about
                // 25 columns (2π / 0.25).
                var y = r.y + r.height / 2 + (int)(Mathf.Sin((x - r.x) * 0.25f) * (r.height / 4f));
                Dye(p, r, x, y, C(0x8A642A), 16);
                // Every 12 columns, at column offset 3, a curl is drawn.
                if ((x - r.x) % 12 == 3)
                {
                    // Where the wave is below the middle (sine positive) the curl points up, and
                    // otherwise down, so curls lean toward the centre line.
                    var d = Mathf.Sin((x - r.x) * 0.25f) > 0f ? -1 : 1;
                    Dye(p, r, x, y + d, C(0x8A642A), 16);
                    Dye(p, r, x + 1, y + d * 2, C(0x8A642A), 16);
                    Dye(p, r, x + 2, y + d * 2, C(0xA8322E), 16);
                    Dye(p, r, x + 1, y + d * 3, C(0xA8322E), 16);
                }
            }

            // A three-pixel diagonal highlight sweeping across, read off the clock.
            var run = t * 60f % (r.width * 3f) - r.height;
            // Each row shifts the bar one pixel right, giving a 45-degree slant three pixels wide
            // with a brighter centre column.
            for (var y = r.y; y < r.yMax; y++)
                for (var d = 0; d < 3; d++)
                    Put(p, r, r.x + (int)run + d + (y - r.y), y, d == 1 ? C(0xFFF2C0) : C(0xF0D890));

            // A trim two pixels in.
            Trim(p, r, C(0xA8322E), 2);
        }

        // Parchment with lines of writing, a diagonal band, a wax seal and a year in numerals.
        static void Alpha(PixelPaint p, RectInt r, float t)
        {
            // Parchment base colour.
            var parch = C(0xE6D2A6);
            Cloth(p, r, parch, 8);

            // Writing lines every 4 rows. They stop 22 pixels before the right edge, leaving room
            // for the seal and numerals. Hashing x / 3 groups pixels into three-wide runs that
            // look like words.
            for (var y = r.y + 5; y < r.yMax - 4; y += 4)
                for (var x = r.x + 6; x < r.xMax - 22; x++)
                    if (PixelPaint.Hash(x / 3, y, 13) > 0.25f) Dye(p, r, x, y, C(0xB59A70), 8);

            // A trim one pixel in, drawn before the band and seal so both can pass over it.
            Trim(p, r, C(0x5E3B32), 1);

            // A diagonal from the top-left corner to the bottom-right, three pixels thick, with y
            // = x × height / width.
            for (var x = r.x; x < r.xMax; x++)
            {
                var y = r.y + (x - r.x) * r.height / Mathf.Max(1, r.width);
                for (var d = 0; d < 3; d++) Dye(p, r, x, y + d, C(0xA8322E), 8);
            }

            // Colour key for the Seal grid.
            var key = new Dictionary<char, Color32>
            {
                ['r'] = C(0x6E1F1C), ['R'] = C(0xA8322E), ['l'] = C(0xE8A080), ['s'] = C(0x8A2A24),
            };
            // The seal's left edge is 18 pixels in from the right, and it is centred vertically.
            Motif(p, r, Seal, r.xMax - 18, r.y + (r.height - Seal.Length) / 2, key);

            // The numerals are right-aligned to column xMax - 22, three rows down.
            PixelText.Draw(p, "MCDXXXVIII", PixelArt.Body, r.xMax - 22 - PixelText.Width("MCDXXXVIII", PixelArt.Body), r.y + 3, C(0x3A2618));
        }

        // Pale cloth with a diagonal lattice, gold trims and a dark diamond holding a flashing cross,
        // with a glint running round the edge.
        static void Dev(PixelPaint p, RectInt r, float t)
        {
            // Pale base colour.
            var field = C(0xECEAE4);
            Cloth(p, r, field, 10);

            // Two sets of diagonals, ten pixels apart. Adding 1000 keeps the left operand
            // positive, because C# % keeps the sign of the dividend, so the backward diagonals
            // stay evenly spaced for row offsets below about 1000.
            for (var y = r.y; y < r.yMax; y++)
                for (var x = r.x; x < r.xMax; x++)
                    if ((x - r.x + (y - r.y)) % 10 == 0 || (x - r.x - (y - r.y) + 1000) % 10 == 0)
                        Dye(p, r, x, y, C(0xDCD6C8), 10);

            // Two trims, at insets 2 and 3.
            Trim(p, r, C(0xC79A4B), 2);
            Trim(p, r, C(0xE6C27A), 3);

            var cx = r.x + r.width / 2;
            var cy = r.y + r.height / 2;
            // Half the diamond's height, capped at 10 and kept 4 pixels short of half the banner's
            // height. A banner 8 high gives 0, and the diamond shrinks to a single pixel.
            var arm = Mathf.Min(r.height / 2 - 4, 10);
            // d = |x| / 2 + |y| with integer division makes the diamond twice as wide as it is
            // tall. For arm 10 it spans 41 columns by 21 rows, and pixels where d equals arm form
            // its gold outline.
            for (var y = -arm; y <= arm; y++)
                for (var x = -arm * 2; x <= arm * 2; x++)
                {
                    var d = Mathf.Abs(x) / 2 + Mathf.Abs(y);
                    if (d <= arm) Put(p, r, cx + x, cy + y, d == arm ? C(0xC79A4B) : C(0x1B1A1E));
                }

            // The centre flashes for the first 12% of each 2-unit cycle, from t = 0 to 0.24 in
            // every two units.
            var centre = Mathf.Repeat(t * 0.5f, 1f) < 0.12f ? C(0xFFF6D0) : C(0xE6C27A);
            // The cross arms are half the diamond's height, at least 2 pixels.
            var half = Mathf.Max(2, arm / 2);
            for (var i = -half; i <= half; i++) { Put(p, r, cx + i, cy, centre); Put(p, r, cx, cy + i, centre); }
            // Four diagonal pixels around the centre thicken the middle of the cross.
            Put(p, r, cx + 1, cy + 1, centre); Put(p, r, cx - 1, cy - 1, centre);
            Put(p, r, cx + 1, cy - 1, centre); Put(p, r, cx - 1, cy + 1, centre);

            // The glint is drawn after everything else so it lies over the trims.
            Glint(p, r, t);
        }

        // A short bright run along the top edge, mirrored along the bottom.
        static void Glint(PixelPaint p, RectInt r, float t)
        {
            // One full lap measured as the perimeter.
            var loop = 2 * (r.width + r.height);
            // Advances 40 pixels per unit of t; the Max guards the modulo against zero.
            var lap = (int)(t * 40f) % Mathf.Max(1, loop);
            // For the first width steps the glint runs left to right, and after that right to
            // left, restarting from the right every width steps until the lap ends. With a width
            // of 100 and h of 40 the lap is 280: steps 0 to 99 go forward, 100 to 199 go back, and
            // 200 to 279 go back again as far as column 21.
            var x = lap < r.width ? r.x + lap : r.xMax - 1 - (lap - r.width) % r.width;
            for (var i = 0; i < 3; i++)
            {
                // Three pixels on the row two pixels in from the top.
                Put(p, r, x + i, r.y + 2, C(0xFFF6D0));
                // The bottom copy is mirrored about the centre, so the two run in opposite
                // directions.
                Put(p, r, r.xMax - 1 - (x - r.x) - i, r.yMax - 3, C(0xFFF6D0));
            }
        }

        // A great maul driven head-down into the ground under a red dusk, glowing cracks running off
        // it and sparks rising, with its name beside it.
        static void Maul(PixelPaint p, RectInt r, float t)
        {
            // Most sizes are scaled from the height.
            var b = r.height;
            // The ground takes 30% of the height at the bottom, at least 6 rows.
            var ground = r.yMax - Mathf.Max(6, b * 3 / 10);

            // Three bands of dusk sky, darkest at the top.
            for (var y = r.y; y < r.yMax; y++)
            {
                var a = (y - r.y) / (float)Mathf.Max(1, b - 1);
                var c = a < 0.35f ? C(0x2A0E10) : a < 0.7f ? C(0x461416) : C(0x5A1A18);
                for (var x = r.x; x < r.xMax; x++)
                {
                    var aa = c;
                    // In the zones around the 35% and 70% band edges, checkerboard pixels take the
                    // next band's colour to soften the step.
                    if (a > 0.3f && a < 0.4f || a > 0.65f && a < 0.75f)
                        if (((x + y) & 1) == 0) aa = a < 0.5f ? C(0x461416) : C(0x5A1A18);
                    // Dye gives the sky a faint weave.
                    Dye(p, r, x, y, aa, 8);
                }
            }

            // The ground rows overwrite the sky with Set; the first row is a lighter horizon line
            // and the rest are speckled by hash.
            for (var y = ground; y < r.yMax; y++)
                for (var x = r.x; x < r.xMax; x++)
                {
                    var c = y == ground ? C(0x6E5040)
                        : PixelPaint.Hash(x - r.x, y - r.y, 17) < 0.12f ? C(0x4A362E) : C(0x2E221E);
                    p.Set(x, y, c);
                }

            // The head's height is 40% of the banner's height, clamped to 7..20. For h = 40: tall
            // 16, wide 28 and grip 2.
            var tall = Mathf.Clamp(b * 2 / 5, 7, 20);
            // The head is just under twice as wide as it is tall.
            var wide = tall * 2 - tall / 4;
            // The handle is twice as thick on large banners.
            var grip = b >= 40 ? 2 : 1;
            // The maul stands three fifths of the way across.
            var cx = r.x + r.width * 3 / 5;
            // Places the head so its bottom row sits on the ground line.
            var top = ground + 1 - tall;
            // A slow pulse between 0.7 and 1.0 that scales the heat of the cracks.
            var breath = 0.85f + 0.15f * Mathf.Sin(t * 1.4f);
            // Heat colours from cool to hottest, indexed by crack heat.
            var heat = new[] { C(0x3A1410), C(0x8A3020), C(0xD06A2A), C(0xF0B050), C(0xFFF0B0) };

            // A larger font on banners at least 40 tall.
            var font = b >= 40 ? PixelArt.Display : PixelArt.Body;
            // The word is right-aligned to end six pixels left of the head.
            var tx = cx - wide / 2 - 6 - PixelText.Width("MAULESTER", font);
            // Centred vertically in the sky above the ground.
            var ty = r.y + (ground - r.y - font.Over) / 2 + 1;
            // The word is skipped when it would crowd the left edge or the top.
            if (tx > r.x + 4 && ty > r.y + 2)
                PixelText.Draw(p, "MAULESTER", font, tx, ty, C(0x6A2622));

            // The scorched patch round the head.
            var shadow = wide + b / 2;
            // The scorch spreads across the head width plus half the height. fall grows with
            // distance from the maul and with depth: below 0.5 it is solid, and up to 0.9 only
            // checkerboard pixels are drawn, giving a ragged edge.
            for (var y = ground + 1; y < r.yMax; y++)
                for (var x = cx - shadow; x <= cx + shadow; x++)
                {
                    var fall = Mathf.Abs(x - cx) / (float)shadow + (y - ground) * 0.04f;
                    if (fall < 0.5f || fall < 0.9f && ((x + y) & 1) == 0)
                        Put(p, r, x, y, fall < 0.35f ? C(0x5A2A1A) : C(0x40261C));
                }

            // The cracks are kept between the row under the ground line and four rows above the
            // bottom.
            var low = ground + 1;
            var high = r.yMax - 4;

            // A glowing crack that wanders off to one side, cooling as it goes, and forks once.
            void Fissure(int x, int row, int side, int len, int seed, float hot, bool down)
            {
                // Steps once per unit of length. Hashes keyed by step and seed make the path fixed
                // for a given seed, so the crack does not jitter between frames.
                for (var dx = 0; dx < len; dx++)
                {
                    // Random value used to choose between moving down and moving sideways.
                    var rung = PixelPaint.Hash(dx, seed, 29);
                    // Surface cracks advance sideways on most steps; downward cracks do so less
                    // often.
                    var fork = PixelPaint.Hash(dx, seed, 31) < (down ? 0.25f : 0.9f);
                    // Downward cracks drop a row on 85% of steps and surface cracks on 22%. A
                    // crack that does not drop always moves sideways.
                    var step = rung < (down ? 0.85f : 0.22f);
                    if (fork || !step) x += side;
                    if (step) row++;
                    else if (!down && rung > 0.85f) row--;
                    // A downward crack ends once it passes the lowest allowed row.
                    if (down && row > high) return;

                    // Keeps the crack within the soil band. The Max covers banners so short that
                    // high falls below low.
                    row = Mathf.Clamp(row, low, Mathf.Max(low, high));

                    // Heat falls linearly along the crack, scaled by the starting heat and the
                    // pulse.
                    var k = hot * breath * (1f - dx / (float)len);
                    // Heat picks a colour from the ramp; 0.5 × 5 gives index 2.
                    Put(p, r, x, row, heat[Mathf.Clamp((int)(k * heat.Length), 0, heat.Length - 1)]);
                    // The pixel beside the crack is lit when hot and dark when cool.
                    var edge = k > 0.5f ? C(0x8A3020) : C(0x140C0A);
                    // Downward cracks put the edge pixel beside them; surface cracks put it above,
                    // unless that would reach the ground line.
                    if (down) Put(p, r, x - side, row, edge);
                    else if (row - 1 > ground) Put(p, r, x, row - 1, edge);

                    // At a third of its length a crack longer than 6 forks once. The fork is half
                    // as long, inherits the heat at that point, runs the other way between
                    // downward and surface, and has a new seed. Because the length halves each
                    // time, the recursion ends.
                    if (dx == len / 3 && len > 6) Fissure(x, row, side, len / 2, seed + 7, k, !down);
                }
            }

            // Surface cracks run out from both sides of the head, two each, or three on large
            // banners.
            for (var i = -1; i <= 1; i += 2)
                for (var n = 0; n < 2 + (b >= 40 ? 1 : 0); n++)
                {
                    // The lengths grow with n and vary by hash, so the cracks on each side are
                    // uneven.
                    var len = wide / 2 + 8 + n * 7 + (int)(PixelPaint.Hash(n, i + 2, 23) * 8);
                    // Each crack starts just inside the edge of the head, one row lower for each
                    // n.
                    Fissure(cx + i * (wide / 2 - 1), low + n, i, len, n * 5 + i + 3, 1f, false);
                }

            // Downward cracks alternate sides and spread outward from under the head as n grows.
            for (var n = 0; n < 2 + (b >= 40 ? 1 : 0); n++)
            {
                var side = (n & 1) == 0 ? -1 : 1;
                // The length covers the whole soil band plus 6, so these end by going past the
                // lowest row, not by running out of length.
                Fissure(cx + side * (wide / 8 + n * wide / 6), low, side, high - low + 6, n * 11 + 50, 1f, true);
            }

            // Sparks rising off the strike.
            var span = (float)Mathf.Max(1, ground - r.y);
            // One spark per 14 columns, at least 4.
            for (var n = 0; n < Mathf.Max(4, r.width / 14); n++)
            {
                // A fixed hash per spark for its speed and starting phase.
                var rate = PixelPaint.Hash(n, 3, 41);
                // Height above the ground, wrapping at span.
                var rise = (t * (3f + rate * 4f) + rate * 50f) % span;
                var life = rise / span;
                // Sparks disappear in the top tenth of their climb, before they wrap.
                if (life > 0.9f) continue;
                // Spread across the head width plus the height, centred on the maul, with a ±2
                // sway.
                var x = cx + (int)((PixelPaint.Hash(n, 5, 41) - 0.5f) * (wide + b))
                    + (int)(Mathf.Sin(t * 0.9f + n * 1.7f) * 2f);
                // Colours cool in thirds as the spark rises.
                Put(p, r, x, ground - (int)rise, life < 0.3f ? C(0xF6D06A) : life < 0.6f ? C(0xE08A2E) : C(0x9A3A14));
            }

            // The handle, wrapped at the top, with an end cap and a collar above the head.
            var handle = r.y + 3;
            // The handle runs from three rows below the top down to the head.
            for (var y = handle; y < top; y++)
            {
                // The top third, at least 4 rows, is the wrapped grip with alternating dark
                // stripes; below it is bare wood with a lit left column.
                var wrap = y < handle + Mathf.Max(4, (top - handle) / 3);
                var ink = wrap ? ((y & 1) == 0 ? C(0x5A3A22) : C(0x3A2416)) : C(0xB08050);
                var cap = wrap ? C(0x2A1A10) : C(0x6E4A2A);
                for (var dx = -grip; dx < grip; dx++)
                    Put(p, r, cx + dx, y, dx == -grip && !wrap ? C(0xC8A070) : ink);
                // A darker column on the right side shades the handle.
                Put(p, r, cx + grip, y, cap);
            }
            // A cap one row above the handle.
            for (var dx = -grip; dx <= grip; dx++)
                Put(p, r, cx + dx, handle - 1, C(0x8B8E94));
            // A collar with a lit left side and a dark right side over the last tall / 2 rows (at
            // least 3) above the head.
            for (var y = top - Mathf.Max(3, tall / 2); y < top; y++)
            {
                Put(p, r, cx - grip - 1, y, C(0x55585F));
                Put(p, r, cx + grip + 1, y, C(0x1B1C20));
            }

            // The head: a bevelled iron block with a centre groove, rivets and a worn lower edge.
            var left = cx - wide / 2;
            // Scans the head's rectangle, top-left at (left, top).
            for (var j = 0; j < tall; j++)
                for (var i = 0; i < wide; i++)
                {
                    // Skips the pixels whose distance to any corner is under 2, cutting three
                    // pixels from each corner to give a bevel.
                    if (i + j < 2 || wide - 1 - i + j < 2 || i + tall - 1 - j < 2 || wide - 1 - i + tall - 1 - j < 2) continue;
                    var c = C(0x44464C);
                    // Top and left edges are lit, bottom and right edges are dark, and the second
                    // row and column are a mid highlight. A groove runs through the centre three
                    // columns, its left column lit. Other pixels get sparse pits.
                    if (j == 0 || i == 0) c = C(0x8B8E94);
                    else if (j == tall - 1 || i == wide - 1) c = C(0x1B1C20);
                    else if (i == 1 || j == 1) c = C(0x6A6D74);
                    else if (Mathf.Abs(i - wide / 2) <= 1) c = i == wide / 2 - 1 ? C(0x8B8E94) : C(0x2A2B30);
                    else if (PixelPaint.Hash(i, j, 31) < 0.06f) c = C(0x34363C);
                    Put(p, r, left + i, top + j, c);
                }
            // Rivets three pixels either side of the groove, spaced tall / 3 rows apart (at least
            // 3).
            for (var j = 2; j < tall - 2; j += Mathf.Max(3, tall / 3))
            {
                Put(p, r, left + wide / 2 - 3, top + j, C(0xC8CCD2));
                Put(p, r, left + wide / 2 + 3, top + j, C(0xC8CCD2));
            }
            // The second-to-last row alternates two rust colours along the worn lower edge.
            for (var i = 2; i < wide - 2; i++)
                Put(p, r, left + i, top + tall - 2, (i & 1) == 0 ? C(0x8A3A24) : C(0x5A2A1E));

            // The trim and glint are drawn last so they cover the sky and ground.
            Trim(p, r, C(0xC79A4B), 2);
            Glint(p, r, t);
        }

        // Dark cloth inside a twisting rope border, with rows of pearl pairs and bone inlays that a
        // shine runs along.
        static void Inlay(PixelPaint p, RectInt r, float t)
        {
            // Dark base for the velvet-like field.
            var field = C(0x312F33);
            var fleck = C(0x232125);
            var rope = C(0xB89854);
            var ropeDark = C(0x604A2A);
            var ropeLight = C(0xF0D890);
            // A low-contrast weave.
            Cloth(p, r, field, 8);

            // Hashing y / 3 stretches each fleck into a three-row streak.
            for (var y = r.y; y < r.yMax; y++)
                for (var x = r.x; x < r.xMax; x++)
                    if (PixelPaint.Hash(x - r.x, (y - r.y) / 3, 41) < 0.05f) Dye(p, r, x, y, fleck, 6);

            // The rope pattern shifts one step per 1/6 of a time unit.
            var twist = (int)(t * 6f);
            for (var x = r.x + 1; x < r.xMax - 1; x++)
                for (var q = 0; q < 2; q++)
                {
                    // The top rope shifts forward with the clock and the bottom rope shifts back,
                    // so they appear to twist in opposite directions.
                    var upper = (x - r.x + q + twist) % 3;
                    // Adding 3 and taking % 3 again keeps the value in 0..2, because subtracting
                    // twist can make the C# remainder negative.
                    var lower = ((x - r.x + q - twist) % 3 + 3) % 3;
                    // Each rope is two rows. The light strand sits in the top row above and in the
                    // bottom row below, so both ropes are lit from the outside.
                    Put(p, r, x, r.y + 1 + q, upper == 0 ? ropeDark : upper == 1 && q == 0 ? ropeLight : rope);
                    Put(p, r, x, r.yMax - 2 - q, lower == 0 ? ropeDark : lower == 1 && q == 1 ? ropeLight : rope);
                }

            // Colours for the lens-shaped inlays.
            var bone = C(0x7E7034);
            var boneLight = C(0xA8964C);
            var boneEdge = C(0x1A191C);
            var shine = C(0xFFF0B8);
            // The height inside the two rope borders.
            var inner = r.height - 6;
            // One band of pearls per 17 rows of that height, at least one. For h = 60 the inner
            // height is 54, which gives 3 bands: rows 3 to 21, 21 to 39 and 39 to 57 from the top.
            var rows = Mathf.Max(1, inner / 17);
            for (var v = 0; v < rows; v++)
            {
                // Band edges come from integer division, so the bands share the inner height
                // without gaps.
                var y0 = r.y + 3 + inner * v / rows;
                var y1 = r.y + 3 + inner * (v + 1) / rows;
                var cy = (y0 + y1) / 2;
                var half = (y1 - y0) / 2;
                // Pearl pairs repeat every 22 columns. Odd bands start 11 columns earlier so the
                // rows are staggered like brickwork.
                for (var x = r.x + 2 - (v % 2 == 1 ? 11 : 0); x < r.xMax - 1; x += 22)
                {
                    // A wave moving across and down the bands that brightens the pearls as it
                    // passes.
                    var lit = Mathf.Sin(t * 2.2f - (x - r.x) * 0.07f - v * 0.9f);
                    // The pearl grid is drawn with its top six rows above the band centre, so it
                    // sits centred on the band.
                    Pearl(p, r, x, cy - Drops.Length / 2, t, Mathf.Clamp01(lit));
                    // Near the peak of the wave a white sparkle appears, and just at the peak it
                    // grows into a small cross.
                    if (lit > 0.96f)
                    {
                        // The sparkle's column within the pearl is hashed, so it stays put.
                        var gx = x + 2 + (int)(PixelPaint.Hash(x, v, 59) * 3f);
                        var gy = cy - 4;
                        Put(p, r, gx, gy, Color.white);
                        if (lit > 0.985f)
                        {
                            Put(p, r, gx - 1, gy, shine);
                            Put(p, r, gx + 1, gy, shine);
                            Put(p, r, gx, gy - 1, shine);
                            Put(p, r, gx, gy + 1, shine);
                        }
                    }

                    // A band of light moves down through the inlay and wraps over its height plus
                    // 8 rows, with the phase changing across the width.
                    var band = cy - half - 3 + (int)((t * 12f + (x - r.x) * 0.25f) % (2 * half + 8));
                    // The inlay is a lens: its half-width tapers from round(2.6) = 3 at the centre
                    // row to 0 at the tips, with a dark edge pixel on each side.
                    for (var dy = -half; dy <= half; dy++)
                    {
                        var spread = Mathf.RoundToInt(2.6f * (1f - Mathf.Abs(dy) / (float)Mathf.Max(1, half)));
                        var near = Mathf.Abs(cy + dy - band);
                        for (var dx = -spread - 1; dx <= spread + 1; dx++)
                        {
                            // The centre column is lighter except near the tips.
                            var c = Mathf.Abs(dx) > spread ? boneEdge : dx == 0 && Mathf.Abs(dy) < half - 2 ? boneLight : bone;
                            // Pixels within one row of the light band are pulled toward the shine
                            // colour, strongest on the centre pixel.
                            if (Mathf.Abs(dx) <= spread && near <= 1)
                                c = near == 0 && dx == 0 ? shine : Color32.Lerp(c, shine, near == 0 ? 0.6f : 0.3f);
                            // The inlay sits 18 columns into the 22-column repeat, to the right of
                            // the 15-column pearl pair.
                            Put(p, r, x + 18 + dx, cy + dy, c);
                        }
                    }
                }
            }
        }

        // Pearls with a drifting mother-of-pearl sheen; `lit` brightens them.
        static void Pearl(PixelPaint p, RectInt r, int x0, int y0, float t, float lit)
        {
            // Base colours for the inner pixels and the rim pixels.
            var body = C(0xECE4CE);
            var rim = C(0xB4AC94);
            for (var y = 0; y < Drops.Length; y++)
                for (var x = 0; x < Drops[y].Length; x++)
                {
                    var k = Drops[y][x];
                    // Only the pearl characters are painted.
                    if (k != 'B' && k != 's') continue;
                    // The sheen position drifts diagonally over time through the four Nacre
                    // entries.
                    var f = (x * 0.35f + y * 0.5f + t * 1.4f) % Nacre.Length;
                    // Blends the two neighbouring tints by the fractional part, wrapping past the
                    // last one.
                    var sheen = Color32.Lerp(Nacre[(int)f], Nacre[((int)f + 1) % Nacre.Length], f % 1f);
                    // The sheen's share rises from 25% to 70% as lit goes from 0 to 1.
                    var c = Color32.Lerp(k == 'B' ? body : rim, sheen, 0.25f + 0.45f * lit);
                    // Lit pearl bodies are also whitened by up to 35%.
                    if (k == 'B') c = Color32.Lerp(c, Color.white, 0.35f * lit);
                    Put(p, r, x0 + x, y0 + y, c);
                }
        }

        // A red sun over rolling waves, drifting clouds, a maple branch and falling leaves.
        static void Momiji(PixelPaint p, RectInt r, float t)
        {
            // Most sizes scale with the height.
            var h = r.height;
            var pale = C(0xEFE3C8);
            var warm = C(0xE8B890);
            // Two sky tones, split at 42% of the height.
            for (var y = r.y; y < r.yMax; y++)
            {
                // Depth from 0 to 1. Checkerboard pixels shift the split by 0.08, dithering rows
                // 34% to 42%.
                var a = (y - r.y) / (float)Mathf.Max(1, h - 1);
                for (var x = r.x; x < r.xMax; x++)
                    p.Set(x, y, a + (((x + y) & 1) == 0 ? 0.08f : 0f) > 0.42f ? warm : pale);
            }

            // The sun's radius is a third of the height, clamped to 4..12.
            var sun = Mathf.Clamp(h / 3, 4, 12);
            var sx = r.x + r.width * 2 / 3;
            // Centred two thirds across and just above the sea line.
            var sy = r.y + h * 3 / 5 - sun / 3;
            for (var dy = -sun; dy <= sun; dy++)
                for (var dx = -sun; dx <= sun; dx++)
                    if (dx * dx + dy * dy <= sun * sun + sun) Put(p, r, sx + dx, sy + dy, C(0xC8382A));

            // Two clouds drifting at different speeds.
            for (var n = 0; n < 2; n++)
            {
                // The second cloud is ten pixels longer.
                var len = r.width / 3 + n * 10;
                // Clouds at 30% and 50% of the height.
                var cy = r.y + h * (n == 0 ? 3 : 5) / 10;
                // Wraps over width plus length and subtracts the length, so each cloud enters
                // fully from off the left edge. The second cloud starts 55% of the width further
                // along.
                var cx = r.x + (int)Mathf.Repeat(t * (2f + n) + n * r.width * 0.55f, r.width + len) - len;
                // Three rows; the top and bottom rows are one pixel shorter at each end to round
                // the ends.
                for (var row = 0; row < 3; row++)
                    for (var i = row == 1 ? 0 : 1; i < (row == 1 ? len : len - 1); i++)
                        Put(p, r, cx + i, cy + row, row == 0 ? C(0xF0D890) : C(0xD8B060));
            }

            // Wave radius, a fifth of the height and at least 4.
            var wave = Mathf.Max(4, h / 5);
            // The sea starts three fifths of the way down, the same line the sun's centre is
            // measured from.
            var sea = r.y + h * 3 / 5;
            var deep = C(0x1A2A52);
            var blue = C(0x2F4A7E);
            var foam = C(0xDFE6EA);
            // Rows of waves, each wave / 2 lower than the one before, are added until one falls
            // below the banner.
            for (var n = 0; sea + wave + n * wave / 2 - wave < r.yMax; n++)
            {
                // Each row's crest bobs ±1 pixel, out of step with its neighbours.
                var crest = sea + wave + n * (wave / 2) + Mathf.RoundToInt(Mathf.Sin(t * 1.8f - n * 0.9f));
                // Rows drift in alternating directions at speeds of 4 to 6, wrapping over the 2 ×
                // wave spacing so the pattern tiles seamlessly.
                var drift = (int)Mathf.Repeat(t * (4f + n % 3) * ((n & 1) == 0 ? 1 : -1), 2 * wave);
                // Wave centres are 2 × wave apart, with odd rows offset by wave. The range reaches
                // past both edges so no gap opens while drifting.
                for (var ox = r.x - 2 * wave + (n & 1) * wave - drift; ox < r.xMax + 2 * wave; ox += 2 * wave)
                    for (var y = crest - wave; y <= crest; y++)
                        for (var x = ox - wave; x <= ox + wave; x++)
                        {
                            // Only the upper half-disc of each wave is drawn, from crest - wave
                            // down to crest.
                            var d = Mathf.Sqrt((x - ox) * (x - ox) + (y - crest) * (y - crest));
                            if (d > wave + 0.4f) continue;
                            // Counts rings inward from the rim: ring 0 is deep, every third ring
                            // from 1 is foam, and the rest are blue. With wave 8, a distance of 7
                            // gives (int)1.4 = 1, which is foam.
                            var ring = (int)(wave + 0.4f - d);
                            Put(p, r, x, y, ring == 0 ? deep : ring % 3 == 1 ? foam : blue);
                        }
            }

            // The sun's glitter on the water.
            var clock = (int)(t * 8f);
            // Glitter fills the rows from two below the sea line to one above the bottom.
            for (var y = sea + 2; y < r.yMax - 1; y++)
            {
                // The glitter column narrows slightly with depth below the sea line.
                var half = sun - (y - sea) * sun / Mathf.Max(1, 2 * (r.yMax - sea));
                for (var x = sx - half; x <= sx + half; x++)
                {
                    // The hash is reseeded by the clock, so the glitter flickers.
                    var g = PixelPaint.Hash(x, y, clock);
                    if (g < 0.18f) Put(p, r, x, y, g < 0.06f ? C(0xFFF2C0) : C(0xF0A060));
                }
            }

            // The branch reaches a third of the width, at most 48 pixels.
            var reach = Mathf.Min(r.width / 3, 48);
            var twig = C(0x3A2416);
            var key = new Dictionary<char, Color32>
            {
                ['r'] = C(0xB8302A), ['R'] = C(0xE0583A), ['s'] = twig,
            };

            for (var i = 0; i < reach; i++)
            {
                // The sway grows toward the tip, up to ±1.4 pixels.
                var sway = Mathf.Sin(t * 1.6f) * 1.4f * i / reach;
                // A parabola sagging from the top-left corner. With reach 48 and h 60 the drop is
                // 15, and i = 24 gives 576 × 15 / 2304 = 3 rows down.
                var y = r.y + 1 + i * i * Mathf.Max(3, h / 4) / (reach * reach) + Mathf.RoundToInt(sway);
                Put(p, r, r.x + i, y, twig);
                // The first half of the branch is two pixels thick.
                if (i < reach / 2) Put(p, r, r.x + i, y + 1, twig);
                // A leaf hangs every 7 pixels at i % 7 == 4, with alternate leaves one row lower.
                if (i % 7 == 4) Motif(p, r, Maple, r.x + i - 2, y + 1 + ((i / 7) & 1), key);
            }

            // One falling leaf per 22 columns, at least 3.
            for (var n = 0; n < Mathf.Max(3, r.width / 22); n++)
            {
                var rate = PixelPaint.Hash(n, 7, 61);
                // Each leaf falls at its own hashed speed and wraps over the height plus 6,
                // starting four rows above the top.
                var fall = (t * (3f + rate * 3f) + rate * 80f) % (h + 6);
                // Leaves drift right as they fall and sway ±3.
                var x = r.x + (int)(PixelPaint.Hash(n, 9, 61) * r.width + fall * 0.6f + Mathf.Sin(t * 1.3f + n * 2.1f) * 3f);
                var y = r.y - 4 + (int)fall;
                // Switches to the edge-on frame for part of each sway cycle, so the leaf seems to
                // turn.
                Motif(p, r, Mathf.Sin(t * 2.5f + n * 1.7f) > -0.3f ? Maple : MapleEdge, x, y, key);
            }

            // A small red seal in the top corner.
            if (r.width >= 100)
            {
                // A 6x6 seal placed ten pixels in from the right and four pixels down, shown only
                // on banners at least 100 wide.
                var kx = r.xMax - 10;
                var ky = r.y + 4;
                for (var y = 0; y < 6; y++)
                    for (var x = 0; x < 6; x++)
                    {
                        // Fixed pale cells inside the one-cell border, with the rest in the seal
                        // colour.
                        var ink = (x == 2 || y == 2 && x > 0 && x < 5 || y == 4 && x > 2) && x > 0 && x < 5 && y > 0 && y < 5;
                        Put(p, r, kx + x, ky + y, ink ? C(0xEFE3C8) : C(0xB02A20));
                    }
            }
        }

        // Red cloth with toothed bands top and bottom that a shine runs along, two roundels and a
        // row of small flowers between them, one of which lights in turn.
        static void Kranok(PixelPaint p, RectInt r, float t)
        {
            // The weave drifts, a quarter turn of phase per time unit, so the cloth shimmers.
            Cloth(p, r, C(0x8D0902), 10, t * Mathf.PI / 4f);

            // Palette that the digit codes index.
            var ink = BannerArt.KranokInk;
            // Art is doubled on banners at least 40 tall.
            var u = r.height >= 40 ? 2 : 1;
            // The shine travels over the width plus 24, so it starts and ends 12 pixels off each
            // edge.
            var span = r.width + 24;
            // The top band's shine moves left to right once every 8 units.
            var start = Mathf.Repeat(t / 8f, 1f) * span - 12f;
            // The bottom band's shine runs right to left, half a cycle behind the top one.
            var wrap = r.xMax - Mathf.Repeat(t / 8f + 0.5f, 1f) * span + 12f - r.x;

            var teeth = KranokTeeth[0].Length;
            for (var x = r.x + 1; x < r.xMax - 1; x++)
            {
                // Each art row covers u pixel rows.
                for (var y = 0; y < KranokTeeth.Length * u; y++)
                {
                    // The tile column for this pixel, with columns u pixels wide.
                    var col = (x - r.x) / u % teeth;
                    // The top band reads the row forward, the bottom band reads it mirrored, and
                    // dots leave the cloth showing.
                    var a = KranokTeeth[y / u][col];
                    var b = KranokTeeth[y / u][teeth - 1 - col];
                    // Codes are digits, so subtracting '0' indexes the palette. Pixels within 4 of
                    // the shine are brightened.
                    if (a != '.') Put(p, r, x, r.y + 1 + y, Shone(ink[a - '0'], x - r.x - start));
                    // The bottom band grows upward from the row above the frame.
                    if (b != '.') Put(p, r, x, r.yMax - 2 - y, Shone(ink[b - '0'], x - r.x - wrap));
                }
            }

            // The largest roundel that fits between the bands.
            var roundels = BannerArt.KranokRoundels;
            // Starts with the first roundel so there is always a pick.
            var pick = roundels[0];
            // Takes the last roundel in list order whose row count fits within the height minus 4.
            foreach (var g in roundels) if (g.Length <= r.height - 4) pick = g;
            // The row count, used as the size in both directions.
            var size = pick.Length;
            // Roundels are centred vertically.
            var cy = r.y + (r.height - size) / 2;
            var mid = r.y + r.height / 2;

            // Roundels are centred at one sixth and five sixths of the width.
            var left = r.x + r.width / 6 - size / 2;
            var right = r.x + r.width * 5 / 6 - size / 2;

            // The flower grid is 5 × u pixels square, with a gap of 5 × u between flowers.
            var flower = KranokFlower.Length * u;
            var gap = 5 * u;
            var from = left + size + gap;
            var to = right - gap;
            // How many flowers plus gaps fit between the roundels. With a width of 200, u = 2 and
            // a 30-row roundel: from is 58, to is 141, count is (83 + 10) / 20 = 4, and first is
            // 58 + (83 - 70) / 2 = 64.
            var count = Mathf.Max(0, (to - from + gap) / (flower + gap));
            var first = from + (to - from - (count * (flower + gap) - gap)) / 2;
            // Cycles through count + 3 slots every 4 units. The three slots past the last flower
            // light nothing, so there is a pause before the cycle repeats.
            var lit = count > 0 ? (int)(Mathf.Repeat(t / 4f, 1f) * (count + 3)) : -1;
            for (var k = 0; k < count; k++)
                for (var y = 0; y < flower; y++)
                    for (var x = 0; x < flower; x++)
                    {
                        var code = KranokFlower[y / u][x / u];
                        if (code == '.') continue;
                        var c = ink[code - '0'];
                        // The lit flower's centre code turns white and its other pixels turn half
                        // white.
                        if (k == lit) c = code == '3' ? (Color32)Color.white : Color32.Lerp(c, Color.white, 0.5f);
                        Put(p, r, first + k * (flower + gap) + x, mid - flower / 2 + y, c);
                    }

            // The second roundel is drawn 2.1 units ahead in time, so its shine and flicker are
            // out of step with the first.
            Kranok(p, r, pick, left, cy, t);
            Kranok(p, r, pick, right, cy, t + 2.1f);
        }

        static Color32 Shone(Color32 c, float off)
        {
            // Within 1.5 pixels of the shine a colour is 60% white, within 4 pixels 25%, and
            // beyond that unchanged.
            if (Mathf.Abs(off) < 1.5f) return Color32.Lerp(c, Color.white, 0.6f);
            if (Mathf.Abs(off) < 4f) return Color32.Lerp(c, Color.white, 0.25f);
            return c;
        }

        // One roundel with a diagonal shine and a flicker in its upper half.
        static void Kranok(PixelPaint p, RectInt r, string[] art, int x0, int y0, float t)
        {
            // Same palette as the bands.
            var ink = BannerArt.KranokInk;
            var period = art.Length;
            // The flicker hash is reseeded five times per time unit.
            var shift = (int)(t * 5f);
            // The diagonal shine crosses the roundel once every 4 units, starting half a roundel
            // before it and travelling 2.5 × 1.5 roundel widths, so part of each cycle is off the
            // art.
            var wrap = Mathf.Repeat(t / 4f, 1f) * 2.5f * (period + period / 2) - period / 2;
            for (var y = 0; y < period; y++)
                for (var x = 0; x < art[y].Length; x++)
                {
                    var code = art[y][x];
                    if (code == '.') continue;
                    var n = code - '0';
                    var c = ink[n];
                    // Only codes 0 to 2 catch the shine.
                    if (n <= 2)
                    {
                        // Distance to the shine, measured along x + y/2, so the band slants.
                        var off = Mathf.Abs(x + y * 0.5f - wrap);
                        if (off < 1.5f) c = Color32.Lerp(c, Color.white, off < 0.6f ? 0.7f : 0.35f);
                    }
                    // Code-1 pixels in the upper half flicker to code 0 wherever the hash falls
                    // under 0.15.
                    if (n == 1 && y < period / 2 && PixelPaint.Hash(x, y, shift) < 0.15f) c = ink[0];
                    Put(p, r, x0 + x, y0 + y, c);
                }
        }

        // ---------- The chained book ----------

        static int HeresyWrap(int a, int n) => (a % n + n) % n;

        /// <summary>
        /// Multiplies two sines at different rates, giving an irregular flicker between 0.84 and
        /// 1.0. The seed sets each light's phase.
        /// </summary>
        static float HeresyFlicker(float t, int seed) =>
            0.92f + 0.08f * Mathf.Sin(t * 7.3f + seed * 2.3f) * Mathf.Sin(t * 3.1f + seed * 1.7f);

        // Warms a colour by the light falling on it, in six dithered steps.
        static Color32 HeresyLit(Color32 c, float light, int x, int y)
        {
            // The dither adds between -0.05 and +0.025 to the light level. It is then clamped and
            // rounded down to sixths, so the light falls in visible dithered steps.
            var a = Mathf.Floor(Mathf.Clamp01(light + (HeresyDither[(x & 1) << 1 | y & 1] - 0.5f) * 0.1f) * 6f) / 6f;
            // Red gains the most and blue the least, warming the colour. At full light red is
            // multiplied by 3.8. A red channel of 40 at a = 0.5 becomes 96.
            return new Color32((byte)Mathf.Min(255f, c.r * (1f + 2.8f * a)), (byte)Mathf.Min(255f, c.g * (1f + 1.7f * a)),
                (byte)Mathf.Min(255f, c.b * (1f + 0.6f * a)), 255);
        }

        // A candlelit chapel: stone pillars and stained-glass windows, an altar with a chained book
        // and a sword standing in it, rays and sparks off the book, and the word above.
        static void Heresy(PixelPaint p, RectInt r, float t)
        {
            // The number of lights added this call. Light and LightAt read only this many array
            // entries.
            var lights = 0;
            // Counts chain links so their colours alternate; each chain resets it.
            var links = 0;

            var h = r.height;
            var w = r.width;
            // Large banners, 40 or more tall, get thicker details throughout.
            var big = h >= 40;
            // The floor takes the bottom eighth of the height, at least 2 rows.
            var floor = r.yMax - Mathf.Max(2, h / 8);
            // On wide banners the altar moves to five eighths of the width.
            var cx = r.x + (w >= 120 ? w * 5 / 8 : w / 2);
            // The spacing between pillars: 40 for banners under 20 tall, 2h + 16 for large ones
            // and 60 in between.
            var bay = h < 20 ? 40 : big ? h * 2 + 16 : 60;
            var pillar = Mathf.Max(3, h / 7);
            // The altar's width is 90% of the height, clamped to 14..46.
            var altarW = Mathf.Clamp(h * 9 / 10, 14, 46);
            var altarH = Mathf.Max(4, h / 4);
            var slab = big ? 3 : 1;
            // The altar stands on the floor, and the book sits on the altar.
            var altarTop = floor - altarH;
            var altarX = cx - altarW / 2;
            var bookW = altarW * 5 / 8;
            var bookH = Mathf.Max(3, h / 8);
            var bookTop = altarTop - bookH;
            var bookX = cx - bookW / 2;
            // The row where wall sconces hang, two fifths of the way down.
            var sconce = r.y + h * 2 / 5;
            // A slow pulse from 0.6 to 1.0 shared by the book's light and its rays.
            var glow = 0.8f + 0.2f * Mathf.Sin(t * 2.1f);

            // The book's light goes in first, followed by one for each group of altar candles.
            Light(cx, bookTop - 1, h * 0.5f, 0.9f * glow);
            Light(altarX - (big ? 7 : 4), floor - (big ? 8 : 4), h * 0.3f, 0.5f * HeresyFlicker(t, 1));
            Light(altarX + altarW + (big ? 6 : 3), floor - (big ? 8 : 4), h * 0.3f, 0.5f * HeresyFlicker(t, 2));
            // Bays are at cx + bay/2 + n × bay. Bays more than one spacing outside the banner get
            // no light, which keeps the total well under the 24-light capacity.
            for (var n = -8; n <= 8; n++)
            {
                var at = cx + bay / 2 + n * bay;
                if (at < r.x - bay || at > r.xMax + bay) continue;
                // Mapping negative n to -1 - n makes the pattern symmetric about the altar: the
                // bays just left and right of it both count as even. Even bays get a high sconce
                // light and odd bays a low floor light.
                if ((n >= 0 ? n : -1 - n) % 2 == 0) Light(at, sconce - 2, h * 0.75f, 0.95f * HeresyFlicker(t, n + 20));
                else Light(at, floor - 3, h * 0.4f, 0.55f * HeresyFlicker(t, n + 40));
            }

            // Floor, pillars, brick and windows, all lit.
            var course = Mathf.Max(4, h / 6);
            var brick = big ? 14 : 9;
            var capital = r.y + (big ? 3 : 1);
            var plinth = floor - (big ? 3 : 2);
            var pane = Mathf.Max(2, h / 9);
            var archTop = r.y + Mathf.Max(2, h / 7);
            var sill = r.y + h * 11 / 20;
            // Every background pixel is classified as floor, pillar, brick or window, then lit.
            for (var y = r.y; y < r.yMax; y++)
                for (var x = r.x; x < r.xMax; x++)
                {
                    var row = y - r.y;
                    Color32 c;
                    // The floor's top row is a lighter edge. Joint lines slope five columns per
                    // row, every 16 or 11 columns.
                    if (y >= floor)
                        c = y == floor ? C(0x3E3944) : HeresyWrap(x - cx + (y - floor) * 5, big ? 16 : 11) == 0 ? C(0x100E14) : C(0x1C1820);
                    else
                    {
                        // The pillar column lines up with the sconce positions, so each pillar is
                        // centred on one.
                        var col = HeresyWrap(x - cx - bay / 2 + pillar / 2, bay);
                        if (col < pillar)
                        {
                            // Pillars have a lit left column and a dark right column.
                            c = col == 0 ? C(0x45404C) : col == pillar - 1 ? C(0x15121A) : C(0x302B36);
                            // Capital and plinth rows run across the pillar, with a shadow line
                            // under the capital.
                            if (y == capital || y == plinth) c = C(0x4C4654);
                            else if (y == capital + 1) c = C(0x15121A);
                        }
                        else
                        {
                            // Course lines run every course rows, and alternate courses shift
                            // their joints by half a brick.
                            c = row % course == 0 || HeresyWrap(x - cx + (row / course & 1) * (brick / 2), brick) == 0 ? C(0x141118)
                                : PixelPaint.Hash(x - cx, row, 71) < 0.07f ? C(0x2A2530) : C(0x221D27);
                            // The nearest window centre, cx + which × bay, halfway between
                            // pillars.
                            var which = Mathf.FloorToInt((x - cx + bay / 2f) / bay);
                            var off = Mathf.Abs(x - (cx + which * bay));
                            // The window widens one column per row below the arch top until it
                            // reaches the pane width, which gives a pointed arch.
                            var half = Mathf.Min(pane, y - archTop);
                            // which == 0 skips the window behind the altar.
                            if (which != 0 && y >= archTop && y <= sill && off <= half)
                            {
                                // The outline and sill.
                                if (off == half || y == sill) c = C(0x3A3440);
                                else
                                {
                                    // Lead lines run down the centre when the pane is at least 3
                                    // wide, and across every 4 rows.
                                    var lead = off == 0 && pane >= 3 || (y - archTop) % 4 == 0;
                                    // Glass colours are hashed in 2x4 cells. The +64 keeps the
                                    // offset positive so the integer division groups cells evenly
                                    // on both sides.
                                    var glass = (int)(PixelPaint.Hash((x - cx - which * bay + 64) / 2, (y - archTop) / 4, which + 9) * 4f) % 4;
                                    // Glass is drawn at full colour without the candlelight, so
                                    // the windows glow against the lit stone.
                                    p.Set(x, y, lead ? C(0x0C0A10) : HeresyGlass[glass]);
                                    continue;
                                }
                            }
                        }
                    }
                    // All other pixels take the summed light at their position.
                    p.Set(x, y, HeresyLit(c, LightAt(x, y), x, y));
                }

            // The altar.
            for (var y = altarTop; y < floor; y++)
            {
                // Row within the altar.
                var fy = y - altarTop;
                var top = fy < slab;
                // The slab rows run the full width. Below them the body is inset by 1, or by 3 on
                // large banners except in the bottom two rows, which leaves a base.
                var inset = top ? 0 : big && y < floor - 2 ? 3 : 1;
                for (var x = altarX + inset; x < altarX + altarW - inset; x++)
                    Lit(x, y, top ? (fy == 0 ? C(0x6A6470) : C(0x48424E))
                        : fy == slab ? C(0x121016)
                        : x == altarX + inset ? C(0x45404C)
                        : x == altarX + altarW - inset - 1 ? C(0x15121A) : C(0x2C2732), 0.6f);
            }
            // Large banners get a dark notch on the altar front, widening from one pixel to seven.
            if (big)
                for (var y = altarTop + slab + 2; y < floor - 2; y++)
                {
                    var spread = Mathf.Min(3, y - (altarTop + slab + 2));
                    for (var x = cx - spread; x <= cx + spread; x++) Put(p, r, x, y, C(0x121016));
                }

            // Three candles on each side of the altar.
            var step = big ? 4 : 2;
            var thick = big ? 2 : 1;
            // Three candles per side. The left group steps right and the right group steps left,
            // so the two are mirror images.
            for (var n = 0; n < 3; n++)
            {
                // The heights are fixed per position: the middle candle is tallest.
                var tall = big ? (n == 0 ? 6 : n == 1 ? 10 : 4) : (n == 0 ? 2 : n == 1 ? 4 : 3);
                HeresyCandle(p, r, altarX - (big ? 12 : 6) + n * step, floor - 1, tall, thick, t, n);
                HeresyCandle(p, r, altarX + altarW + (big ? 10 : 5) - n * step, floor - 1, tall, thick, t, n + 3);
            }

            // The book, its spine, pages, clasps and a hanging ribbon.
            var spine = big ? 2 : 1;
            // The book is bookH rows by bookW columns, with its top-left at (bookX, bookTop).
            for (var y = 0; y < bookH; y++)
                for (var x = 0; x < bookW; x++)
                {
                    // A lit top edge, a dark bottom edge, and a dark spine on the left. The
                    // fore-edge column is page-coloured, and the page rows alternate two tones.
                    var c = y == 0 ? C(0x7A5236) : y == bookH - 1 ? C(0x2E1C14) : big && y == 1 ? C(0x5E3E2A)
                        : x < spine ? C(0x4E3222) : x == bookW - 1 ? C(0x9A8660) : (y & 1) == 1 ? C(0xD8C8A0) : C(0xB8A47C);
                    // The corners of the spine end and the fore-edge end get gold clasps.
                    if ((y == 0 || y == bookH - 1) && (x < spine || x >= bookW - spine)) c = y == 0 ? C(0xE6C27A) : C(0x8A642A);
                    // A clasp strap at three quarters of the width.
                    if (x == bookW * 3 / 4) c = y == 0 ? C(0xE6C27A) : C(0xC79A4B);
                    Put(p, r, bookX + x, bookTop + y, c);
                }

            // A ribbon hangs down the altar front from beneath the book, two rows long, or six on
            // large banners.
            var tail = big ? 6 : 2;
            for (var y = 0; y < tail; y++)
                for (var x = 0; x < thick; x++)
                    Put(p, r, bookX + bookW / 3 + x, altarTop + y, y == tail - 1 && (x == 0 || !big) ? C(0x6E1F1C) : C(0xA8322E));

            // A chain from each altar corner up and over to the middle of the book.
            var hook = big ? 3 : 2;
            // How far down the altar side each chain starts.
            var drop = big ? 7 : 3;
            for (var side = -1; side <= 1; side += 2)
            {
                // Posts stand just outside the altar, and the corners just outside the book.
                var post = side < 0 ? altarX - 1 : altarX + altarW;
                var corner = side < 0 ? bookX - 1 : bookX + bookW;
                // Resetting the count makes both chains start on the same link colour.
                links = 0;
                // Each chain climbs the altar side, runs along the altar top to the book's side,
                // climbs that, and crosses the top of the book to the hook near the centre.
                for (var y = altarTop + drop; y >= altarTop; y--) Link(post, y);
                // The book is narrower than the altar, so stepping by -side moves x toward the
                // corner.
                var x = post - side;
                while (x != corner) { Link(x, altarTop - 1); x -= side; }
                for (var y = altarTop - 1; y >= bookTop - 1; y--) Link(corner, y);
                for (x = corner - side; x != cx + side * hook; x -= side) Link(x, bookTop - 1);
                // The last link is raised one row to hook over the clasp.
                Link(cx + side * hook, bookTop - 2);
            }

            // Rays fanning up off the book.
            var clock = (int)(t * 8f);
            // More rays on large banners.
            var rays = big ? 11 : 7;
            // Ray length is about a third of the height.
            var ray = h / 3.2f;
            for (var n = 0; n < rays; n++)
            {
                // The rays fan evenly from a little below the right horizontal to a little below
                // the left.
                var angle = Mathf.PI * (-0.05f + 1.1f * (n + 0.5f) / rays);
                // The length varies per ray. It is scaled by the pulse, and on some clock steps it
                // drops to 60% so the rays flicker.
                var len = ray * (0.55f + 0.45f * PixelPaint.Hash(n, 3, 83)) * glow * (PixelPaint.Hash(n, clock / 2, 85) < 0.25f ? 0.6f : 1f);
                var dx = Mathf.Cos(angle);
                var dy = Mathf.Sin(angle);
                for (var i = 1; i <= (int)len; i++)
                {
                    var f = i / len;
                    // Past 40% of its length a ray is dashed, and the gaps move with the clock.
                    if (f > 0.4f && (i + clock + n) % 3 == 0) continue;
                    // Y is subtracted so the rays rise above the book.
                    Put(p, r, cx + Mathf.RoundToInt(dx * i), bookTop - Mathf.RoundToInt(dy * i),
                        f < 0.35f ? C(0xFFF0B0) : f < 0.7f ? C(0xF6D06A) : C(0xE08A2E));
                }
            }

            // The word is drawn only on banners at least 20 tall and 70 wide, centred in the space
            // above the book.
            if (h >= 20 && w >= 70)
                HeresyWord(p, r, cx, r.y + Mathf.Max(2, (bookTop - r.y - PixelArt.Title.Caps * (big ? 2 : 1)) / 2), big ? 2 : 1, t);

            // A sword standing in the book, leaning slightly: blade, guard, grip, pommel.
            var guard = big ? 2 : 1;
            // The blade, guard, grip and pommel lengths are in rows.
            var grip = big ? 5 : 2;
            var pommel = big ? 3 : 1;
            // The blade fills whatever height is left above the book, clamped to 3 rows up to a
            // third of the height.
            var blade = Mathf.Clamp(bookTop - r.y - (big ? 3 : 2) - guard - grip - pommel, 3, h / 3);
            // The sword leans one column right for every lean rows.
            var lean = big ? 4 : 3;
            var up = 0;
            var bright = C(0xE6C27A);
            var gold = C(0xC79A4B);
            var dark = C(0x8A642A);
            var gem = C(0xD0402E);
            // up carries on across all four loops, so the guard, grip and pommel stack on top of
            // the blade along the same lean.
            for (var i = 0; i < blade; i++, up++)
            {
                var x = cx + up / lean;
                var y = bookTop - up;
                // Small banners draw a one-pixel blade; large ones draw three columns, lit on the
                // left and dark on the right.
                if (!big) Put(p, r, x, y, C(0xE0E4E8));
                else
                {
                    Put(p, r, x, y, i == 0 ? C(0xF0F2F4) : C(0xB8BCC4));
                    if (i > 0) Put(p, r, x - 1, y, C(0xF0F2F4));
                    if (i > 2) Put(p, r, x + 1, y, C(0x70747C));
                }
            }
            // The guard spans 5 or 9 columns, with a gem at the centre of its first row and dark
            // tips.
            for (var i = 0; i < guard; i++, up++)
                for (var d = big ? -4 : -2; d <= (big ? 4 : 2); d++)
                    Put(p, r, cx + up / lean + d, bookTop - up,
                        d == 0 && i == 0 ? gem : Mathf.Abs(d) == (big ? 4 : 2) ? dark : i == 0 ? gold : bright);
            // The grip alternates colours on each row.
            for (var i = 0; i < grip; i++, up++)
            {
                var x = cx + up / lean;
                var y = bookTop - up;
                var odd = (i & 1) == 1;
                if (!big) Put(p, r, x, y, odd ? dark : gold);
                else
                {
                    Put(p, r, x - 1, y, odd ? gold : bright);
                    Put(p, r, x, y, odd ? dark : gold);
                    Put(p, r, x + 1, y, odd ? C(0x604A2A) : dark);
                }
            }
            // On large banners the pommel's middle row is wider and holds a gem.
            for (var i = 0; i < pommel; i++, up++)
            {
                var x = cx + up / lean;
                var y = bookTop - up;
                var half = big && i == 1 ? 2 : 1;
                for (var d = -half; d <= half; d++)
                    Put(p, r, x + d, y, big && i == 1 && d == 0 ? gem : d < 0 ? bright : d == 0 ? gold : dark);
            }

            // Sparks thrown up off the book, falling back under their own weight.
            for (var n = 0; n < (big ? 12 : 6); n++)
            {
                // A fixed hash per spark for its speed and phase.
                var seed = PixelPaint.Hash(n, 7, 87);
                // Each spark's cycle runs from 0 to 1.
                var life = Mathf.Repeat(t * (0.5f + seed * 0.4f) + seed * 9f, 1f);
                // Sparks are hidden for the last fifth of the cycle, before they restart at the
                // book.
                if (life > 0.8f) continue;
                // Launch angles between 18 and 162 degrees from the horizontal, so all go upward.
                var angle = Mathf.PI * (0.1f + 0.8f * PixelPaint.Hash(n, 9, 87));
                var dist = h * (0.35f + 0.3f * PixelPaint.Hash(n, 11, 87));
                // The height subtracts 0.45h × life², so the sparks rise and then fall back along
                // a parabola.
                Put(p, r, cx + Mathf.RoundToInt(Mathf.Cos(angle) * dist * life),
                    bookTop - 1 - Mathf.RoundToInt(Mathf.Sin(angle) * dist * life - h * 0.45f * life * life),
                    life < 0.3f ? C(0xFFF0B0) : life < 0.55f ? C(0xF6D06A) : C(0xE08A2E));
            }

            // Wall sconces in alternate bays, floor candles in the others.
            for (var n = -8; n <= 8; n++)
            {
                // Same bays and the same even/odd split as the lights added at the start, so each
                // light sits on its sconce or candles.
                var at = cx + bay / 2 + n * bay;
                if (at < r.x - bay || at > r.xMax + bay) continue;
                if ((n >= 0 ? n : -1 - n) % 2 == 0)
                {
                    // The sconce bracket is three or seven rows below the sconce row.
                    for (var y = 0; y < (big ? 7 : 3); y++)
                        for (var x = 0; x < thick; x++)
                            Put(p, r, at - x, sconce + y, x == 0 && big ? C(0x2A1A10) : C(0x5A3A22));
                    // A dark cup under the flame.
                    for (var x = big ? -2 : -1; x <= 1; x++) Put(p, r, at + x, sconce, C(0x0E0C12));
                    // The same seed offset as its light (n + 20), although the flame and light use
                    // different flicker functions.
                    HeresyFlame(p, r, at - (big ? 1 : 0), sconce - 1, big ? 8 : 3, big ? 5 : 1, t, n + 20);
                }
                else
                    for (var k = 0; k < 2; k++)
                    {
                        // Two candles either side of the pillar in odd bays, the second one taller
                        // and further out.
                        var tall = big ? 5 + k * 3 : 2 + k;
                        HeresyCandle(p, r, at - pillar / 2 - (big ? 3 : 2) - k * (step + 1), floor - 1, tall, thick, t, n * 4 + k + 50);
                        HeresyCandle(p, r, at + pillar / 2 + (big ? 3 : 2) + k * (step + 1), floor - 1, tall, thick, t, n * 4 + k + 52);
                    }
            }

            // Embers drifting up from the floor.
            var height = h + 4f;
            // One ember per 9 columns, at least 5.
            for (var n = 0; n < Mathf.Max(5, w / 9); n++)
            {
                var seed = PixelPaint.Hash(n, 3, 93);
                // Each ember climbs at its own hashed speed and phase.
                var climb = Mathf.Repeat(t * (4f + seed * 6f) + seed * 100f, height);
                var life = climb / height;
                // Embers drift right as they climb, a quarter pixel per row, and sway ±2.
                var x = r.x + (int)(PixelPaint.Hash(n, 5, 93) * w + Mathf.Sin(t * 1.2f + n * 1.7f) * 2f + climb * 0.25f);
                Put(p, r, x, r.yMax - 1 - (int)climb, life < 0.35f ? C(0xF6D06A) : life < 0.65f ? C(0xE08A2E) : C(0x9A3A14));
            }

            // Records a light if there is room. The 24-entry capacity bounds the count; any extra
            // lights are dropped.
            void Light(float x, float y, float reach, float strength)
            {
                if (lights >= HeresyX.Length) return;
                HeresyX[lights] = x;
                HeresyY[lights] = y;
                // Storing 6 / reach² means a pixel at distance reach gets strength / 7.
                HeresyR[lights] = 6f / (reach * reach);
                HeresyI[lights++] = strength;
            }

            // Sums every light's contribution as strength / (1 + d² × coefficient). There is no
            // cap, so overlapping lights can exceed 1; HeresyLit clamps the result.
            float LightAt(int x, int y)
            {
                var sum = 0f;
                for (var i = 0; i < lights; i++)
                {
                    var dx = x - HeresyX[i];
                    var dy = y - HeresyY[i];
                    sum += HeresyI[i] / (1f + (dx * dx + dy * dy) * HeresyR[i]);
                }
                return sum;
            }

            // share scales the light for surfaces that should stay darker, such as the altar at
            // 0.6.
            void Lit(int x, int y, Color32 c, float share = 1f) =>
                Put(p, r, x, y, HeresyLit(c, LightAt(x, y) * share, x, y));

            // Link colours alternate on each call through the shared counter.
            void Link(int x, int y) =>
                Put(p, r, x, y, (links++ & 1) == 0 ? C(0x8B8E94) : C(0x3C3E46));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void HeresyReset()
        {
            // Forces the word to be rasterised again on the next HeresyWord call.
            _heresyWord = null;
        }

        // The word in a fiery gradient with a dark halo, scaled by `s`, sparks breaking off its top.
        static void HeresyWord(PixelPaint p, RectInt r, int cx, int top, int s, float t)
        {
            // The Title font is used for both measuring and drawing.
            var f = PixelArt.Title;
            // The word is drawn once, in white at scale 1. Its width allows for the font stroke
            // and its height is the cap height, so only its alpha is read later.
            if (_heresyWord == null)
            {
                _heresyWord = new PixelPaint(PixelText.Width(HeresyName, f) + f.Stroke, f.Caps);
                PixelText.Draw(_heresyWord, HeresyName, f, 0, 0, new Color32(255, 255, 255, 255), 0, PixelText.Align.Left);
            }

            // The scaled size in target pixels.
            var wide = _heresyWord.W * s;
            var tall = _heresyWord.H * s;
            // Nearest-neighbour lookup of the source pixel. Anything outside the word counts as
            // off, which lets the loops look one pixel past the edges.
            bool On(int u, int v) => v >= 0 && v < tall && u >= 0 && u < wide && _heresyWord.Px[v / s * _heresyWord.W + u / s].a > 0;
            // Centres the word on cx, ignoring the extra stroke width.
            var x0 = cx - (wide - f.Stroke * s) / 2;

            // The loops extend one pixel beyond the word on every side so the dark halo can be
            // drawn there.
            for (var v = -1; v <= tall; v++)
                for (var u = -1; u <= wide; u++)
                    if (On(u, v))
                    {
                        // Position from top to bottom, setting the colour: brightest at the top,
                        // deepest at the bottom.
                        var at = (float)v / (tall - 1);
                        var c = at < 0.15f ? C(0xFFF2C0)
                              : at < 0.4f  ? C(0xF0D070)
                              : at < 0.65f ? C(0xE0A040)
                              : at < 0.85f ? C(0xC87028)
                              :              C(0xA84420);

                        // Lit on the upper-left edges, shaded on the lower-right ones.
                        if (s > 1 && (!On(u - 1, v) || !On(u, v - 1))) c = Shade(c, 30);
                        else if (s > 1 && (!On(u + 1, v) || !On(u, v + 1))) c = Shade(c, -34);

                        // Word pixels are drawn here; pixels that touch the word in any of eight
                        // directions get the halo.
                        Put(p, r, x0 + u, top + v, c);
                    }
                    else if (On(u - 1, v) || On(u + 1, v) || On(u, v - 1) || On(u, v + 1)
                             || On(u - 1, v - 1) || On(u + 1, v - 1) || On(u - 1, v + 1) || On(u + 1, v + 1))
                        Put(p, r, x0 + u, top + v, C(0x5A1410));

            // The spark pattern changes 7 times per time unit.
            var clock = (int)(t * 7f);
            // Over each column of the word's top row, a short column of sparks rises whose height
            // comes from the hash and a travelling sine.
            for (var u = 0; u < wide; u++)
                if (On(u, 0))
                {
                    var rate = PixelPaint.Hash(u / s, clock, 97) * (0.6f + 0.4f * Mathf.Sin(u * 0.7f + t * 5f));
                    // At most 4 sparks when scaled and 2 otherwise, cooling upward.
                    for (var n = 0; n < (int)(rate * (s > 1 ? 5f : 2.6f)); n++)
                        Put(p, r, x0 + u, top - 2 - n, n == 0 ? C(0xF6A040) : n == 1 ? C(0xE0602A) : C(0xB8382A));
                }
        }

        static void HeresyFlame(PixelPaint p, RectInt r, int x, int foot, int tall, int wide, float t, int seed)
        {
            // On 35% of flicker steps the flame gains a row.
            if (PixelPaint.Hash(seed, (int)(t * 9f), 91) < 0.35f) tall = tall + 1;
            // Only flames wider than one pixel lean, by up to one pixel, and only in their upper
            // 40%.
            var lean = wide > 1 ? Mathf.RoundToInt(Mathf.Sin(t * 5f + seed * 1.9f) * 0.9f) : 0;
            for (var i = 0; i < tall; i++)
            {
                var fade = i / (float)tall;
                // A width profile: a narrower base row, full width below 45%, narrower again up to
                // 75%, then a single-pixel tip.
                var half = wide <= 1 ? 0
                    : i == 0 || fade >= 0.45f && fade < 0.75f ? wide / 2 - 1
                    : fade < 0.45f ? wide / 2 : 0;
                // Edge pixels and height bands set the colours, with a white core low in flames at
                // least two rows tall.
                for (var d = -half; d <= half; d++)
                    Put(p, r, x + d + (fade >= 0.6f ? lean : 0), foot - i,
                        half > 0 && Mathf.Abs(d) == half ? (fade < 0.45f ? C(0xE08A2E) : C(0xB8442C))
                        : fade < 0.5f && d == 0 && tall >= 2 ? C(0xFFF0B0)
                        : fade < 0.5f ? C(0xF6D06A)
                        : fade < 0.75f ? C(0xE08A2E)
                        : C(0xB8442C));
            }
        }

        // A wax candle with its flame on top.
        static void HeresyCandle(PixelPaint p, RectInt r, int x, int foot, int tall, int wide, float t, int seed)
        {
            // Candles two wide have a lit left column. One-pixel candles have a lighter top row.
            for (var i = 0; i < tall; i++)
                for (var d = 0; d < wide; d++)
                    Put(p, r, x + d, foot - i, wide > 1
                        ? (d == 0 ? C(0xE8DCC0) : C(0xB8A888))
                        : i == tall - 1 ? C(0xE8DCC0) : C(0xC8B898));
            // The flame sits on the candle top; the seed offset keeps neighbouring candles
            // flickering out of step.
            HeresyFlame(p, r, x, foot - tall, wide > 1 ? 3 : 1, 1, t, seed + 7);
        }

        // ---------- The naked maulman ----------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void NakedReset()
        {
            // Drops cached backgrounds when Unity registers subsystems.
            NakedKept.Clear();
        }

        // A figure with a maul over a cached landscape of wood, rocks and grass; the grass sways,
        // the head bobs, an eye winks, a gleam crosses the maul head and leaves drift down.
        static void Naked(PixelPaint p, RectInt r, float t)
        {
            var w = r.width;
            var h = r.height;
            // Large banners use the big figure art.
            var big = h >= 40;
            // The ground line is three fifths of the way down, the same as NakedBack uses.
            var ground = r.y + h * 3 / 5;
            // On narrower banners the figure sits slightly right of centre.
            var cx = r.x + (w >= 120 ? w * 5 / 8 : w / 2 + (big ? 5 : 3));

            // The landscape is painted once per size, at the origin, and copied on later calls.
            if (!NakedKept.TryGetValue((w, h), out var back))
            {
                // Once there are more than 16 sizes the cache is emptied outright.
                if (NakedKept.Count > 16) NakedKept.Clear();
                back = new PixelPaint(w, h);
                NakedBack(back, new RectInt(0, 0, w, h));
                NakedKept[(w, h)] = back;
            }

            // Copied with Set, so the background replaces whatever was under the banner.
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    p.Set(r.x + x, r.y + y, back.Px[y * w + x]);

            var root = C(0x5E6E32);
            var stalk = C(0x44542A);
            var tip = C(0x86964A);
            // One grass tuft per 7 columns, at least 3, at hashed positions below the ground line.
            for (var n = 0; n < Mathf.Max(3, w / 7); n++)
            {
                var gx = r.x + (int)(PixelPaint.Hash(n, 3, 109) * w);
                // The Max guards a ground band too thin to place tufts in.
                var gy = ground + 2 + (int)(PixelPaint.Hash(n, 5, 109) * Mathf.Max(1, r.yMax - ground - 3));
                var tall = (big ? 3 : 2) + (int)(PixelPaint.Hash(n, 7, 109) * 2f);
                // The tuft tip sways one pixel either way.
                var sway = Mathf.RoundToInt(Mathf.Sin(t * 1.8f + n * 1.3f));
                for (var k = 0; k < tall; k++)
                {
                    Put(p, r, gx + (k == tall - 1 ? sway : 0), gy - k, k == tall - 1 ? tip : stalk);
                    // Large banners add a second stalk two columns over that sways the other way.
                    if (big && k < tall - 1) Put(p, r, gx + 2 - (k == tall - 2 ? sway : 0), gy - k, k > 0 ? stalk : root);
                }
            }

            // The marks array holds positions in art coordinates. Entries 0 to 3 are the two grip
            // points, 4 and 5 the wink point, and 7 the first row that does not bob.
            var art = big ? NakedArt.Big : NakedArt.Small;
            var marks = big ? NakedArt.BigMarks : NakedArt.SmallMarks;
            var wide = art[0].Length;
            // The art is centred on cx.
            var x0 = cx - wide / 2;
            var y0 = r.y + (big ? 3 : 2);
            var neck = marks[7];
            // The head rises one row for part of each bob cycle.
            var bob = Mathf.Sin(t * 1.5f) > 0.35f ? 1 : 0;

            // Rows from neck down stay in place.
            for (var row = neck; row < art.Length; row++) NakedRow(p, r, art[row], 0, wide, x0, y0 + row);
            // When the head rises, the row above the neck is also drawn in its resting place, so
            // no gap opens at the neck.
            if (bob > 0) NakedRow(p, r, art[neck - 1], 0, wide, x0, y0 + neck - 1);
            // Rows above the neck are drawn one row higher while bobbing.
            for (var row = 0; row < neck; row++) NakedRow(p, r, art[row], 0, wide, x0, y0 + row - bob);

            // The wink shows for 0.2 units out of every 4.
            if (Mathf.Repeat(t + 1.1f, 4f) < 0.2f)
            {
                var ex = x0 + marks[4];
                var ey = y0 + marks[5] - bob;
                Put(p, r, ex, ey, Color.white);
                if (big)
                {
                    Put(p, r, ex + 1, ey, C(0xFFF0D8));
                    Put(p, r, ex - 1, ey, C(0xFFF0D8));
                    Put(p, r, ex, ey + 1, C(0xFFF0D8));
                    Put(p, r, ex, ey - 1, C(0xFFF0D8));
                }
            }

            // The shaft runs through both hands and past them.
            var hx0 = x0 + marks[0];
            // Grip points in banner coordinates.
            var hy0 = y0 + marks[1];
            var hx1 = x0 + marks[2];
            var hy1 = y0 + marks[3];
            // The shaft line runs through both grips, with dx and dy the unit direction from the
            // second grip toward the first.
            var len = Mathf.Sqrt((hx0 - hx1) * (hx0 - hx1) + (hy0 - hy1) * (hy0 - hy1));
            var dx = (hx0 - hx1) / len;
            var dy = (hy0 - hy1) / len;
            // The head sits 42% of the grip spacing beyond the first grip.
            var headX = hx0 + dx * len * 0.42f;
            var headY = hy0 + dy * len * 0.42f;
            // The butt end reaches 16% beyond the second grip.
            var endX = hx1 - dx * len * 0.16f;
            var endY = hy1 - dy * len * 0.16f;
            var wood = C(0x9A7044);
            var woodLight = C(0xC8A26C);
            var woodDark = C(0x4E3320);
            // Steps one column at a time from the head's column to the butt's column, taking y
            // from the line's slope dy/dx.
            for (var x = Mathf.RoundToInt(headX); x <= Mathf.RoundToInt(endX); x++)
            {
                var y = Mathf.RoundToInt(endY + (x - endX) * dy / dx);
                // Two or three pixels thick: a lit top on large banners, the wood, and a dark
                // underside.
                if (big) Put(p, r, x, y - 1, woodLight);
                Put(p, r, x, y, wood);
                Put(p, r, x, y + 1, woodDark);
            }

            // The maul head, square to the shaft, with a gleam passing over it.
            var across = big ? 5.5f : 2.6f;
            // Half-thickness along the shaft and half-length across it, in pixels.
            var along = big ? 10.5f : 4.8f;
            var iron = C(0x3C4048);
            var lit = C(0xB4BAC2);
            var shadow = C(0x16171C);
            var pit = C(0x5C616A);
            // The gleam line moves over six head lengths every 1 / 0.35 units, so it crosses the
            // head for only part of each cycle.
            var gleam = Mathf.Repeat(t * 0.35f, 1f) * 6f * along - along;
            // The bounding square searched around the head centre.
            var reach = (int)(along + across) + 1;
            for (var y = (int)headY - reach; y <= (int)headY + reach; y++)
                for (var x = (int)headX - reach; x <= (int)headX + reach; x++)
                {
                    var fu = x - headX;
                    var fv = y - headY;
                    // a is the distance along the shaft and b the distance across it. Together
                    // they test a rectangle turned to lie square to the shaft.
                    var a = fu * dx + fv * dy;
                    var b = -fu * dy + fv * dx;
                    if (Mathf.Abs(a) > across || Mathf.Abs(b) > along) continue;
                    var c = iron;
                    // The outermost pixel of the rim is lit if it faces up and left, and shadowed
                    // otherwise.
                    if (Mathf.Abs(a) > across - 1f || Mathf.Abs(b) > along - 1f)
                        c = -fu * 0.5f - fv * 0.85f > 0f ? lit : shadow;
                    else if (big && Mathf.Abs(Mathf.Abs(b) - along * 0.45f) < 0.6f) c = shadow;
                    else if (PixelPaint.Hash(x - r.x, y - r.y, 113) < 0.1f) c = pit;
                    // A slanted gleam band half-whitens the pixels it crosses.
                    if (Mathf.Abs(b + a * 0.5f - gleam) < 0.8f) c = Color32.Lerp(c, Color.white, 0.5f);
                    Put(p, r, x, y, c);
                }

            // The hands go back over the shaft.
            var grip = big ? 4 : 2;
            // The hand pixels are copied from the art over the shaft, within a window of ±grip
            // around each grip point, so the fingers wrap the shaft. The first hand moves with the
            // head bob.
            for (var k = 0; k < 2; k++)
            {
                var gx = marks[k * 2];
                var gy = marks[k * 2 + 1];
                var lift = k == 0 ? bob : 0;
                for (var row = Mathf.Max(0, gy - grip); row < Mathf.Min(art.Length, gy + grip + 1); row++)
                    NakedRow(p, r, art[row], Mathf.Max(0, gx - grip), Mathf.Min(wide, gx + grip + 1), x0, y0 + row - lift);
            }

            // One leaf per 40 columns, at least 2.
            for (var n = 0; n < Mathf.Max(2, w / 40); n++)
            {
                var rate = PixelPaint.Hash(n, 7, 133);
                // The leaves fall and wrap over the height plus 6, drifting right as they go.
                var fall = (t * (5f + rate * 4f) + rate * 80f) % (h + 6);
                var x = r.x + (int)(PixelPaint.Hash(n, 9, 133) * w + fall * 0.5f + Mathf.Sin(t * 1.3f + n * 2.1f) * 3f);
                var y = r.y - 3 + (int)fall;
                var c = NakedLeaf[n % 3];
                Put(p, r, x, y, c);
                // A second pixel flips sides over time, so the leaf flutters.
                Put(p, r, x + (Mathf.Sin(t * 3f + n) > 0f ? 1 : -1), y + 1, c);
            }
        }

        static void NakedRow(PixelPaint p, RectInt r, string row, int from, int to, int x0, int y)
        {
            // Draws only the columns from from up to to, so the hand windows can redraw part of a
            // row.
            for (var x = from; x < to; x++)
            {
                var code = row[x];
                // Letter codes index NakedArt.Ink from 'a'; dots stay clear.
                if (code != '.') Put(p, r, x0 + x, y, NakedArt.Ink[code - 'a']);
            }
        }

        // Sky, a wood line fading into haze, a grassy floor and a row of mossy boulders.
        static void NakedBack(PixelPaint p, RectInt r)
        {
            var w = r.width;
            var h = r.height;
            // Sizes in the landscape are scaled against a height of 52.
            var scale = h / 52f;
            // Must match the ground line Naked uses, so the grass tufts and figure line up with
            // it.
            var ground = r.y + h * 3 / 5;
            var soil = C(0x7C6A42);
            var soilDark = C(0x5E4E2E);
            var grass = C(0x5E6E32);
            var grassDark = C(0x44542A);
            var moss = C(0x566A30);
            var mossLight = C(0x7C8C40);

            for (var y = r.y; y < r.yMax; y++)
                for (var x = r.x; x < r.xMax; x++)
                {
                    var row = y - r.y;
                    // The column in scaled units, so the patterns stretch with size.
                    var u = (x - r.x) / scale;
                    var even = ((x + y) & 1) == 0;
                    Color32 c;
                    if (y >= ground)
                    {
                        // Two sines make drifting bands of grass, with bare soil where the sum is
                        // low.
                        var wave = Mathf.Sin(u * 0.09f + (y - ground) / scale * 0.5f) + Mathf.Sin(u * 0.031f + 1.7f);
                        if (y == ground) c = C(0x33321F);
                        else if (wave > 1.1f) c = grassDark;
                        else if (wave > 0.45f || wave > 0.2f && even) c = grass;
                        else if (PixelPaint.Hash(x - r.x, row, 107) < 0.08f) c = soilDark;
                        else c = soil;
                        // About one ground pixel in 170 becomes a fallen leaf.
                        if (y > ground + 1 && PixelPaint.Hash(x - r.x, row, 127) < 0.006f)
                            c = NakedLeaf[(int)(PixelPaint.Hash(x - r.x, row, 129) * 3f) % 3];
                    }
                    else
                    {
                        // The wood line's top edge sits around 20% of the height, with a slow
                        // wave, a fast one and a hashed ragged step.
                        var edge = h * (0.2f + 0.05f * Mathf.Sin(u * 0.08f) + 0.03f * Mathf.Sin(u * 0.23f + 1f))
                            + PixelPaint.Hash((int)(u / 2f), 0, 115) * 2f * scale;
                        if (row < edge)
                        {
                            // The sky steps through three tones, dithered at each boundary.
                            var a = row / Mathf.Max(1f, h * 0.25f);
                            c = a > 0.7f || a > 0.55f && even ? NakedSky[2] : a > 0.3f || a > 0.15f && even ? NakedSky[1] : NakedSky[0];
                        }
                        else
                        {
                            // Wood colours are picked per hashed 3x3 scaled cell.
                            c = NakedWood[(int)(PixelPaint.Hash((int)(u / 3f), (int)(row / scale / 3f), 117) * NakedWood.Length) % NakedWood.Length];
                            if (PixelPaint.Hash(x - r.x, row, 119) < 0.25f) c = Color32.Lerp(c, C(0x3A2A1C), 0.35f);
                            // The wood fades toward the haze less the further it lies below its
                            // edge, but always keeps at least 15% haze.
                            c = Color32.Lerp(c, NakedSky[2], Mathf.Max(0.15f, 0.6f - (row - edge) / Mathf.Max(1f, h * 0.4f)));
                        }
                    }
                    p.Set(x, y, c);
                }

            // The number of boulders grows with the width-to-height ratio, plus 2 so the edges are
            // covered.
            var count = (int)(w / (h * 0.42f)) + 2;
            for (var k = 0; k < count; k++)
            {
                // Every third boulder is 25% larger.
                var rx = h * (0.2f + 0.2f * PixelPaint.Hash(k, 1, 121)) * (k % 3 == 0 ? 1.25f : 1f);
                var ry = rx * (0.72f + 0.25f * PixelPaint.Hash(k, 2, 121));
                // Spread evenly across the width with hashed jitter, starting half a step before
                // the left edge.
                var ox = r.x + (k - 0.5f + PixelPaint.Hash(k, 3, 121) * 0.6f) * ((float)w / (count - 1));
                // The centres sit just above the ground line, and only rows above the ground are
                // drawn, so each boulder is cut flat at the bottom.
                var oy = ground - ry * 0.2f;
                for (var y = Mathf.Max(r.y, (int)(oy - ry) - 1); y < ground; y++)
                    for (var x = Mathf.Max(r.x, (int)(ox - rx) - 1); x < Mathf.Min(r.xMax, (int)(ox + rx) + 2); x++)
                    {
                        var ax = (x - ox) / rx;
                        var ay = (y - oy) / ry;
                        var d2 = ax * ax + ay * ay;
                        if (d2 > 1f) continue;
                        // Light from the upper left plus a dome term, with noise and checkerboard
                        // dither.
                        var light = -ax * 0.45f - ay * 0.6f + Mathf.Sqrt(1f - d2) * 0.35f
                            + (PixelPaint.Hash(x - r.x, y - r.y, 123) - 0.5f) * 0.12f + ((x + y) & 1) * 0.07f;
                        // Five tones, stepped at fixed light levels.
                        var tone = light > 0.78f ? 4 : light > 0.5f ? 3 : light > 0.2f ? 2 : light > -0.1f ? 1 : 0;
                        // The outer rim of the ellipse is darkened one tone.
                        if (d2 > 0.9f && tone > 1) tone--;
                        var c = NakedStone[tone];
                        // Sparse hashed streaks inside the rim are darker by two tones.
                        if (d2 < 0.8f && PixelPaint.Hash((int)((x - ox) / 3f + (y - oy) / 4f) + k * 13, (int)((y - oy) / 5f), 131) < 0.05f)
                            c = NakedStone[Mathf.Max(0, tone - 2)];
                        var cap = PixelPaint.Hash((x - r.x) / 2, k, 103);
                        // The top of each boulder gets a moss cap with a ragged hashed edge. The
                        // bottom rows are darkened to sit the boulder on the grass.
                        if (ay < -0.5f - cap * 0.35f) c = ay < -0.8f && ax < 0.2f && cap < 0.6f ? mossLight : moss;
                        else if (y >= ground - Mathf.Max(1, h / 14)) c = tone < 3 ? NakedStone[0] : NakedStone[1];
                        p.Set(x, y, c);
                    }
            }
        }

        // ---------- Skill issue ----------

        // The words are written out stroke by stroke with a nib, then a shine sweeps across them and
        // they dissolve before the loop starts again.
        static void Scribe(PixelPaint p, RectInt r, float t)
        {
            // The velvet field is drawn first, and the writing goes on top of it.
            Velvet(p, r);

            // Each word is a short[] of x, y pairs in a design space. The layout assumes that
            // space is 118 units wide and 21 units between baselines.
            var words = ScribeStrokes.Words;
            var pitch = 21;
            // Scale to fit both the height (within the lesser of h - 12 and half the height) and
            // the width minus 30. With w = 200 and h = 60: min(48, 30) / 21 = 1.43 and 170 / 118 =
            // 1.44, so s = 1.43.
            var s = Mathf.Min(Mathf.Min(r.height - 12f, r.height * 0.5f) / pitch, (r.width - 30f) / 118f);
            // Below 0.4 the writing would be illegible, so only the velvet is drawn.
            if (s < 0.4f) return;
            // Ink is clipped to this rectangle, five pixels in, so it stays inside the trims.
            var page = new RectInt(r.x + 5, r.y + 5, r.width - 10, r.height - 10);

            // The writing is centred horizontally, with its baseline 12 × s below the top of the
            // centred text box.
            var ox = r.x + (r.width - 118f * s) / 2f;
            var oy = r.y + (r.height - pitch * s) / 2f + 12f * s;

            // The full length of the writing, hops between words at the pen's air speed.
            var total = 0f;
            // Total length to write: each word's ink length plus the air hops between words,
            // divided by ScribeAir. It matches the path the loop below walks.
            for (var i = 0; i < words.Length; i++)
            {
                if (i > 0) total += Gap(words[i - 1], words[i]) * s / ScribeAir;
                total += Run(words[i]) * s;
            }

            // Time within the current loop.
            var phase = Mathf.Repeat(t, ScribeRound);
            var written = Mathf.Clamp01(phase / ScribeWrites);
            // How far along that total the pen has got at this moment.
            var reach = written * total;

            // When each cell was inked; below zero is not yet.
            var area = r.width * r.height;
            // The buffer only grows, so it is reused across frames.
            if (_scribeLaid == null || _scribeLaid.Length < area) _scribeLaid = new float[area];
            // The whole area is reset every call, since the writing is rebuilt from the start each
            // frame.
            for (var i = 0; i < area; i++) _scribeLaid[i] = -1f;

            // Nib width, at least one pixel.
            var nib = Mathf.Max(1f, s * 1.5f);
            // The edge of a broad nib, at 40 degrees, with y negated.
            var north = new Vector2(Mathf.Cos(40f * Mathf.Deg2Rad), -Mathf.Sin(40f * Mathf.Deg2Rad));

            // laid tracks distance consumed so far. at is the pen's lift off the page, from 0 to
            // 1.
            float laid = 0, at = 0;
            // Where the pen rests if nothing has been written yet.
            Vector2 pen = Point(words[0], 0, ox, oy, s);
            for (var i = 0; i < words.Length && laid < reach; i++)
            {
                var w = words[i];
                if (i > 0)
                {
                    // The hop starts at the last point of the previous word, the same one Gap
                    // measures from.
                    var from = Point(words[i - 1], words[i - 1].Length / 2 - 1, ox, oy, s);
                    var to = Point(w, 0, ox, oy, s);
                    var hop = Vector2.Distance(from, to) / ScribeAir;

                    // If the current moment falls inside this hop, the pen is placed part-way
                    // along it, lifted in an arc, and writing stops here.
                    if (laid + hop >= reach)
                    {
                        var part = hop > 0f ? (reach - laid) / hop : 1f;
                        pen = Vector2.Lerp(from, to, part);
                        at = Mathf.Sin(part * Mathf.PI);
                        laid = reach;
                        break;
                    }

                    // Otherwise the hop is used up in full.
                    laid += hop;
                }

                at = 0f;
                pen = Point(w, 0, ox, oy, s);
                // Stamps the word's first point, so single-point words still leave a mark.
                Stamp(r, pen, north, nib, laid);
                for (var node = 1; node < w.Length / 2 && laid < reach; node++)
                {
                    var a1 = Point(w, node - 1, ox, oy, s);
                    var b1 = Point(w, node, ox, oy, s);
                    var len = Vector2.Distance(a1, b1);
                    // Steps 0.35 pixels at a time, adding to laid only the length actually
                    // covered, including the shorter last step. The sum then matches Run times s.
                    for (var u = 0f; u < len && laid < reach; laid += Mathf.Min(0.35f, len - u), u += 0.35f)
                    {
                        pen = Vector2.Lerp(a1, b1, u / len);
                        Stamp(r, pen, north, nib, laid);
                    }
                    // The pen sits at the end of a segment only when the segment was fully
                    // written.
                    if (laid < reach) pen = b1;
                }
            }

            // Rises from 0 to 1 between phase 5.6 and 6.6.
            var fade = Mathf.Clamp01(phase - ScribeFades);
            // The sweep moves from -pitch × s to 118 × s across the text in 1.2 units, starting at
            // phase 3.8.
            var sweep = (phase - ScribeGlint) / 1.2f * (118 + pitch) * s - pitch * s;
            // The ink gradient runs from the top of the letters to 9 × s below the baseline.
            var inkFrom = Mathf.FloorToInt(oy - 12f * s);
            var inkTo = Mathf.CeilToInt(oy + 9f * s);

            // A drop shadow first, then the ink with the fresh trail and the sweeping shine.
            for (var pass = 0; pass < 2; pass++)
                for (var y = 0; y < r.height; y++)
                {
                    // Lightest ink at the top of the letters, darker toward the bottom.
                    var dry = Mathf.InverseLerp(inkFrom, inkTo, r.y + y);
                    var ink = dry < 0.35f ? C(0xF2D48A)
                        : dry < 0.7f ? C(0xD9AC58)
                        : C(0xB0802F);

                    for (var x = 0; x < r.width; x++)
                    {
                        var dries = _scribeLaid[y * r.width + x];
                        // Pixels the pen has not reached stay as velvet.
                        if (dries < 0f) continue;
                        // As fade rises, more pixels drop out in the order given by HudArt.Bayer,
                        // so the writing dissolves.
                        if (fade * 16f > HudArt.Bayer(r.x + x, r.y + y) + 0.5f) continue;

                        // The first pass draws a shadow one pixel down and right. The second pass
                        // draws the ink over it.
                        if (pass == 0) { Put(p, page, r.x + x + 1, r.y + y + 1, C(0x1A0406)); continue; }

                        var c = ink;
                        // Slanted distance from the sweep line.
                        var across = Mathf.Abs(x - (ox - r.x) + y * 0.6f - sweep);
                        // While writing, ink laid within 5 × s of the pen tip shows as a bright
                        // wet trail. After writing, the sweep shine takes over.
                        if (reach - dries < 5f * s && written < 1f) c = C(0xFFF4CC);
                        else if (across < 1.5f * Mathf.Max(1f, s)) c = C(0xFFFBE8);
                        else if (across < 3.5f * Mathf.Max(1f, s)) c = C(0xF8E2A4);

                        Put(p, page, r.x + x, r.y + y, c);
                    }
                }

            // The pen leaves quickly after writing ends, so it is not drawn past this phase.
            if (phase > 3.7f) return;

            // The pen rides the tip of the writing, lifting between words and flying off when done.
            var size = s >= 1.4f ? 2 : 1;
            // After writing ends the pen flies up and right at 30 pixels per unit.
            var lift = phase > ScribeWrites ? (phase - ScribeWrites) * 30f : 0f;
            var nibX = Mathf.RoundToInt(pen.x + lift);
            // The picture's bottom row sits at the pen point, raised by up to 2 × s during hops.
            var nibTop = Mathf.RoundToInt(pen.y - at * 2f * s - lift) - ScribePen.Length * size + 1;

            // The picture is scaled by 1 or 2.
            for (var y = 0; y < ScribePen.Length * size; y++)
                for (var x = 0; x < ScribePen[0].Length * size; x++)
                {
                    var g = ScribePen[y / size][x / size];
                    if (g != '.') Put(p, page, nibX + x, nibTop + y,
                        g == 'g' ? C(0xC79A4B) : g == '#' ? C(0x3A2A22) : C(0xF6E6CC));
                }
        }

        /// <summary>
        /// Converts pair i of a word to banner coordinates.
        /// </summary>
        static Vector2 Point(short[] w, int i, float ox, float oy, float s) => new(ox + w[i * 2] * s, oy + w[i * 2 + 1] * s);

        static float Run(short[] w)
        {
            float d = 0;
            // Sums straight-line distances between consecutive pairs in design units. A
            // single-point word has length 0.
            for (var i = 1; i < w.Length / 2; i++) d += Mathf.Sqrt((w[i * 2] - w[i * 2 - 2]) * (w[i * 2] - w[i * 2 - 2])
                                                                + (w[i * 2 + 1] - w[i * 2 - 1]) * (w[i * 2 + 1] - w[i * 2 - 1]));
            return d;
        }

        static float Gap(short[] a, short[] b)
        {
            // The last pair of the first word.
            var ex = a[^2];
            var ey = a[^1];
            // Straight-line distance from there to the first pair of the next word.
            return Mathf.Sqrt((b[0] - ex) * (b[0] - ex) + (b[1] - ey) * (b[1] - ey));
        }

        // Lays a nib across its own edge. Only the first mark to reach a cell counts.
        static void Stamp(RectInt r, Vector2 at, Vector2 edge, float nib, float when)
        {
            // Samples the nib's width every half pixel, centred on the pen point.
            for (var u = -nib / 2f; u <= nib / 2f + 0.01f; u += 0.5f)
            {
                var x = Mathf.RoundToInt(at.x + edge.x * u) - r.x;
                var y = Mathf.RoundToInt(at.y + edge.y * u) - r.y;
                // Cells already marked keep their earlier value. Later strokes crossing old ink do
                // not renew it, so the wet trail marks only new ink.
                if (x >= 0 && y >= 0 && x < r.width && y < r.height && _scribeLaid[y * r.width + x] < 0f)
                    _scribeLaid[y * r.width + x] = when;
            }
        }

        // Dark red velvet with a pomegranate pattern, darkening downwards, inside gold and green trims.
        static void Velvet(PixelPaint p, RectInt r)
        {
            for (var y = r.y; y < r.yMax; y++)
            {
                // Position from top to bottom.
                var a = (float)(y - r.y) / Mathf.Max(1, r.height - 1);
                // Brightness offset running from +8 at the top to -12 at the bottom.
                var c = Mathf.RoundToInt(Mathf.Lerp(8, -12, a));
                for (var x = r.x; x < r.xMax; x++)
                {
                    var cx = x - r.x;
                    var cy = y - r.y;
                    // The tile sits in 14-column strips. Odd strips are shifted 6 rows, giving a
                    // half-drop repeat every 12 rows. The -1 leaves one blank row.
                    var off = (cy + (cx / 14 % 2 == 1 ? 6 : 0)) % 12 - 1;
                    // Two blank columns before the tile within each strip.
                    var px = cx % 14 - 2;
                    // Anything outside the tile reads as '.'.
                    var seed = px >= 0 && off >= 0 && off < Pomegranate.Length && px < Pomegranate[off].Length
                        ? Pomegranate[off][px] : '.';
                    // 'o' cells get a fixed colour with no weave or gradient. Others carry the
                    // weave, the gradient, and -14 for '#' cells.
                    var tint = seed == 'o' ? C(0x6E4A22)
                        : Shade(C(0x5C1018), Fold(cx, 0f) * 10 + c + (seed == '#' ? -14 : 0));
                    p.Set(x, y, tint);
                }
            }

            // Three trims, at insets 2, 3 and 4.
            Trim(p, r, C(0x8A642A), 2);
            Trim(p, r, C(0xC79A4B), 3);
            Trim(p, r, C(0x2A0609), 4);

            // A dotted line over the inset-3 trim, every other pixel.
            for (var x = r.x + 4; x < r.xMax - 4; x += 2) { Put(p, r, x, r.y + 3, C(0xF0DCA8)); Put(p, r, x, r.yMax - 4, C(0xF0DCA8)); }
            for (var y = r.y + 4; y < r.yMax - 4; y += 2) { Put(p, r, r.x + 3, y, C(0xF0DCA8)); Put(p, r, r.xMax - 4, y, C(0xF0DCA8)); }

            // A small bright cross at each corner of the dotted line.
            foreach (var f in new[] { (r.x + 3, r.y + 3), (r.xMax - 4, r.y + 3), (r.x + 3, r.yMax - 4), (r.xMax - 4, r.yMax - 4) })
            {
                Put(p, r, f.Item1, f.Item2, C(0xFFF2C4));
                Put(p, r, f.Item1 - 1, f.Item2, C(0xE6C27A));
                Put(p, r, f.Item1 + 1, f.Item2, C(0xE6C27A));
                Put(p, r, f.Item1, f.Item2 - 1, C(0xE6C27A));
                Put(p, r, f.Item1, f.Item2 + 1, C(0xE6C27A));
            }
        }
    }
}
