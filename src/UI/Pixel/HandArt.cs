/*
 * Draws hand poses from character-grid sprites into a PixelPaint target. Draw looks up a pose's
 * sprite by its enum value and offsets it so the sprite's anchor lands on the given point. It then
 * writes each non-transparent character either as a skin swatch or as a blend with a shadow
 * colour. A band of rows at the wrist end is thinned with GameArt.Dither, counted from the top or
 * the bottom depending on WristBelow. Cup reads a per-pose number from the same table, so the Pose
 * enum and the Sprites array must share one ordering.
 */
using UnityEngine;

namespace UI.Pixel {

/// Hand poses as pixel sprites.
public static class HandArt {
    /// <summary>
    /// Each value is the index of its sprite in Sprites. Entries there must stay in this order, and
    /// a new pose needs its sprite at the matching position.
    /// </summary>
    public enum Pose {
        Rest = 0,
        /// <summary>
        /// Left-hand variants such as RestLeft and PinchLeft have their own grids and anchors,
        /// because Draw never mirrors a sprite.
        /// </summary>
        RestLeft = 1,
        Pinch = 2,
        PinchLeft = 3,
        Palm = 4,
        /// <summary>
        /// Cup and CupUp are the only poses whose sprites set a nonzero Cup value, 7.7; every other
        /// pose reports zero.
        /// </summary>
        Cup = 5,
        /// <summary>
        /// RestUp, PointUp and CupUp are the poses whose sprites set WristBelow, so their fade band
        /// starts at the last row instead of the first.
        /// </summary>
        RestUp = 6,
        PointUp = 7,
        CupUp = 8
    }

    /// `o` draws in swatch 0; the digits pick their own swatch.
    static readonly Color32[] Skin = {
        new Color32(74, 36, 24, 255),   // 0 outline
        new Color32(138, 78, 54, 255),  // 1 dark #8A4E36
        new Color32(184, 119, 90, 255), // 2 shade #B8775A
        new Color32(216, 156, 122, 255),// 3 base #D89C7A
        new Color32(238, 192, 160, 255) // 4 lit
    };

    /// <summary>
    /// One pose's artwork: a character grid, the point in that grid that is placed on the draw
    /// position, and the two per-pose settings read by Draw and Cup.
    /// </summary>
    struct Sprite {
        /// <summary>
        /// Offset in grid units (columns, rows) that is subtracted from the draw point before
        /// rounding, so fractional values are allowed and decide which whole pixel the sprite
        /// starts on.
        /// </summary>
        public Vector2 Anchor;
        /// <summary>
        /// When false, the fade band is counted from row 0; when true, it is counted from the last
        /// row upward.
        /// </summary>
        public bool WristBelow;
        /// Cup value of the pose; zero where there is none.
        public float Cup;
        /// <summary>
        /// One string per pixel row and one character per pixel: '.' is transparent, 'o' is the
        /// outline, and a digit names a Skin index. Widths differ between sprites (26, 17 or 20
        /// characters).
        /// </summary>
        public string[] Rows;
    }

    /// <summary>
    /// Listed in Pose order, with nine entries for the nine enum values; Draw and Cup both index
    /// this array by casting the pose to int.
    /// </summary>
    static readonly Sprite[] Sprites = {
        new Sprite {
            // Rest leaves WristBelow false and Cup zero by default, so it fades from row 0 and
            // Cup(Pose.Rest) returns 0.
            Anchor = new Vector2(9.3f, 33.2f), Rows = new[] {
                "..........................",
                "......oooooooo............",
                ".....o31111113o...........",
                ".....o333333211o..........",
                ".....o13333321o...........",
                ".....o13333321o...........",
                ".....o333333211o..........",
                ".....o333333211o..........",
                "....o3333333211o..........",
                "....o33333332111o.........",
                "...o1333333321111o........",
                "...o33333333221111o.......",
                "...o33333333221111o.......",
                "...o333333332221111o......",
                "...o333333333221111o......",
                "...o3333333332211111o.....",
                "...o33333333322111111o....",
                "...o333333332221ooo111o...",
                "..o1333333322221o..o111o..",
                "..o3223333322211o...o111o.",
                "..o32o3223211211o....oooo.",
                "..o3oo321321121o..........",
                "..o2oo32o321o111o.........",
                ".o32oo2oo321o22o..........",
                ".o2oo32oo32oo22o..........",
                ".o2oo32oo32oo32o..........",
                ".o1oo22oo32oo31o..........",
                "..o.o2o.o31oo31o..........",
                "...o32o.o21oo31o..........",
                "...o31o.o21oo31o..........",
                "...o2o..o21oo21o..........",
                "...o1o..o2o.o21o..........",
                "....o..o12o.o2o...........",
                ".......o31o..o............",
                "........oo................",
                ".........................."}
        },
        new Sprite {
            Anchor = new Vector2(16.7f, 33.2f), Rows = new[] {
                "..........................",
                "............ooooooo.......",
                "...........o1111113o......",
                "..........o13333322o......",
                "...........o3333322o......",
                "...........o33333221o.....",
                "..........o133333211o.....",
                "..........o133332211o.....",
                "..........o3333322211o....",
                ".........o33333322211o....",
                "........o333333322221o....",
                ".......o33333333222211o...",
                ".......o33333333222211o...",
                "......o333333333222211o...",
                ".....o1333333333222211o...",
                ".....o3133333333322211o...",
                "....o13113333333322211o...",
                "...o131ooo333333222111o...",
                "..o131o..o333333221111o...",
                ".o331o...o3333322111111o..",
                ".oooo....o1322221111o11o..",
                ".........o1211221111oo1o..",
                ".........o121o221o11oo1o..",
                "..........o31o321oo1oo11o.",
                "..........o32oo21oo11oo1o.",
                "..........o32oo31oo11oo1o.",
                "..........o32oo31oo11oo1o.",
                "..........o32oo31o.o1o.o..",
                "..........o31oo21o.o11o...",
                "..........o31oo21o.o11o...",
                "..........o31oo31o.o11o...",
                "..........o11o.o2o..o1o...",
                "...........o2o.o2o...o....",
                "............o..o21o.......",
                "................oo........",
                ".........................."}
        },
        new Sprite {
            Anchor = new Vector2(11.6f, 20.8f), Rows = new[] {
                ".........o.......",
                "....ooooo1oo.....",
                "...o31111133o....",
                "...o33333321o....",
                "...o33333221o....",
                "...o33333221o....",
                "...o33333221o....",
                "..o133333221o....",
                "..o3333332211o...",
                ".o13333332211o...",
                ".o333333322111o..",
                ".o3333333321111o.",
                ".o3333333322111o.",
                ".o3333333322211o.",
                ".o33333333222111o",
                "o13333333322111o.",
                "o13333333322111o.",
                ".o133333332211o..",
                "..oo3333322211o..",
                "...o1222211111o..",
                "....ooo111111o...",
                "......o11oo11o...",
                ".......oo.o11o...",
                "...........oo....",
                "................."}
        },
        new Sprite {
            Anchor = new Vector2(5.6f, 20.8f), Rows = new[] {
                ".................",
                ".....oooooooo....",
                "....o11111133o...",
                "....o33333321o...",
                "....o13333321o...",
                "....o33333221o...",
                "....o33333221o...",
                "....o333332211o..",
                "...o3333332211o..",
                "...o33333322111o.",
                "..o333333222211o.",
                ".o3333333222211o.",
                ".o3333333322211o.",
                "o13333333322211o.",
                "o13333333322211o.",
                ".o33333333222111o",
                ".o13333333222111o",
                "..o333333222111o.",
                "..o1333322111oo..",
                "..o1322221111o...",
                "...o211111ooo....",
                "...o11oo1o.......",
                "...o11o.o........",
                "....oo...........",
                "................."}
        },
        new Sprite {
            Anchor = new Vector2(16.7f, 32.8f), Rows = new[] {
                ".................o........",
                "............ooooo1oo......",
                "...........o33333321o.....",
                "..........o133333321o.....",
                "...........o33333321o.....",
                "...........o33333332o.....",
                "...........o33333333o.....",
                "..........o333333333o.....",
                "..........o3333333332o....",
                ".........o33333333332o....",
                "........o3333322333321o...",
                ".......o13333212233321o...",
                ".......o33332111233332o...",
                "......o333221111233332o...",
                "......o332111111233332o...",
                ".....o3321111111133332o...",
                ".....o3211111111133332o...",
                "...oo32ooo1111112333331o..",
                "..o132o..o1111112333332o..",
                ".o331o...o1111123333333o..",
                ".o21o....o1111233332o33o..",
                "..oo.....o1112333233oo3o..",
                ".........o1122232o33oo3o..",
                "..........o12o132oo3oo33o.",
                "..........o23oo33oo33oo3o.",
                "..........o33oo33oo33oo3o.",
                "..........o33oo33oo13o.o2o",
                "..........o33oo33o.o3o..o.",
                "..........o33oo33o.o33o...",
                "..........o33oo33o.o33o...",
                "..........o33o.o3o..o3o...",
                "..........o13o.o3o...o....",
                "...........o3o.o32o.......",
                "............o..o32o.......",
                "................oo........",
                ".........................."}
        },
        new Sprite {
            Anchor = new Vector2(14f, 19.5f), Cup = 7.7f, Rows = new[] {
                ".................",
                "....ooo..........",
                "..oo321o.........",
                ".o33321o.........",
                ".o33321o.........",
                ".o33332o.........",
                ".o333331o........",
                ".o333333o........",
                ".o3333333o.......",
                ".o3333333o.......",
                ".o13333332o......",
                "..o3333332o......",
                "..o3333332o......",
                "..o3333332o......",
                "..o3333331o......",
                "..o3311331o......",
                "..o3131331o......",
                "..o3331133o......",
                "..o133oo33o......",
                "..o133oo133o.....",
                "...o13o.o33o.....",
                "...o13o..oo1o....",
                "....o11o...o.....",
                ".....o3o.........",
                ".....o13o........",
                "......o33oo......",
                "......o1231oo....",
                ".......oo1211oo..",
                ".........oo1111o.",
                "...........ooooo.",
                "................."}
        },
        new Sprite {
            Anchor = new Vector2(16.7f, 3f), WristBelow = true, Rows = new[] {
                "..........................",
                "................oo........",
                "............o..o32o.......",
                "...........o3o.o3o...o....",
                "..........o13o.o3o..o3o...",
                "..........o33oo33o.o13o...",
                "..........o33oo33o.o32o...",
                "..........o33oo33o.o3o....",
                "..........o33oo33o.o3o.o..",
                "..........o33oo32oo33oo1o.",
                "..........o33oo32oo32oo2o.",
                "..........o33oo32oo31oo2o.",
                "..........o33o332o13oo22o.",
                ".........o333o332o32oo3o..",
                ".........o3333333332oo3o..",
                ".oooo....o3333333332o32o..",
                ".o333o...o3333333332232o..",
                "..o333o..o333333332232o...",
                "...o133ooo333333332222o...",
                "....o33333333333322221o...",
                ".....o3333333333333221o...",
                ".....o1333333333333321o...",
                "......o333333333333321o...",
                ".......o33333333333211o...",
                ".......o33333333333211o...",
                "........o333333333321o....",
                ".........o33333333211o....",
                "..........o3333333211o....",
                "..........o333333321o.....",
                "..........o133333331o.....",
                "...........o33333321o.....",
                "...........o3333332o......",
                "..........o13333332o......",
                "...........o1111111o......",
                "............ooooooo.......",
                ".........................."}
        },
        new Sprite {
            Anchor = new Vector2(8.5f, 2.9f), WristBelow = true, Rows = new[] {
                "....................",
                "........o...........",
                ".......o3o..........",
                ".......o3o..........",
                "......o13o..........",
                "......o33o..........",
                "......o33o..........",
                "......o33o..........",
                "......o32o..........",
                "......o32o..........",
                "......o32o..........",
                "......o32o..........",
                "...o..o33o..........",
                "..o3o.o33ooo........",
                ".o33o.o33333ooo.....",
                ".o33oo133333333o....",
                ".o33oo3333333333oo..",
                ".o33oo333333333321o.",
                ".o33333333333322221o",
                ".o33333333333332221o",
                "..o333333333333321o.",
                "..o333333333333321o.",
                "...o33333333333321o.",
                "...o23333333333211o.",
                "....o1333333333211o.",
                ".....o13333333321o..",
                "......o3333333321o..",
                "......o1333333321o..",
                ".......o33333331o...",
                ".......o33333331o...",
                ".......o33333321o...",
                ".......o33333321o...",
                ".......o11111111o...",
                "........oooooooo....",
                "...................."}
        },
        new Sprite {
            Anchor = new Vector2(3f, 11.8f), WristBelow = true, Cup = 7.7f, Rows = new[] {
                ".................",
                ".ooooo...........",
                ".o3333oo.........",
                "..oo1333oo.......",
                "....oo1333o......",
                "......oo33o......",
                "........o32o.....",
                ".........o2o.....",
                ".........o32o....",
                ".....ooo..o31o...",
                ".....o22o.o32o...",
                ".....o121oo321o..",
                "......o21oo321o..",
                "......o2111311o..",
                "......o1111311o..",
                "......o1211211o..",
                "......o1211111o..",
                "......o1211111o..",
                "......o1211111o..",
                "......o1211111o..",
                "......o11111111o.",
                ".......o1111111o.",
                ".......o1111111o.",
                "........o111111o.",
                "........o132111o.",
                ".........o13321o.",
                ".........o33331o.",
                ".........o13332o.",
                ".........o133oo..",
                "..........ooo....",
                "................."}
        }
    };

    /// Rows from the wrist end that are dithered out.
    const int Fade = 12;

    /// `shadow` blends every drawn pixel with that colour instead of the skin swatches.
    public static void Draw(PixelPaint p, Pose pose, Vector2 at, int fade = Fade, Color32? shadow = null) {
        // The enum value is used directly as an array index, so a Pose cast from an integer
        // outside 0 to 8 throws IndexOutOfRangeException rather than drawing nothing.
        var sp = Sprites[(int)pose];
        var rows = sp.Rows.Length;
        // Rounding happens after subtracting the anchor. For Rest, with anchor (9.3, 33.2) drawn
        // at (100, 50), x = round(90.7) = 91 and y = round(16.8) = 17, so grid cell (0, 0) goes to
        // pixel (91, 17).
        var x = Mathf.RoundToInt(at.x - sp.Anchor.x);
        // Row r of the grid is written at y + r, so the anchor's y is measured in rows from the
        // sprite's first row.
        var y = Mathf.RoundToInt(at.y - sp.Anchor.y);
        for (var r = 0; r < rows; r++) {
            var text = sp.Rows[r];
            // `fade` measures from whichever end is the wrist.
            var up = sp.WristBelow ? rows - 1 - r : r;
            // Columns run to each row's own length, so a shorter row simply draws fewer pixels.
            for (var c = 0; c < text.Length; c++) {
                var code = text[c];
                // Transparent cells are skipped before the fade and shadow checks, so a shadow
                // keeps the same silhouette as the skin drawing.
                if (code == '.') continue;
                // Only rows within `fade` of the wrist end are tested, and a pixel there is
                // dropped whenever GameArt.Dither returns false. The value passed rises away from
                // the wrist: with the default 12, the wrist row passes 0.5/12 ≈ 0.04 and the row
                // 11 away passes 11.5/12 ≈ 0.96. A fade of zero or less makes `up < fade` false
                // for every row, so nothing is dithered and the division is never evaluated.
                if (up < fade && !GameArt.Dither(x + c, y + r, (up + .5f) / fade)) continue;
                // The shadow branch runs after both the transparency and dither checks, so it
                // reproduces the sprite's outline and faded wrist. No skin swatch is written for
                // that pixel.
                if (shadow.HasValue) {
                    p.Blend(x + c, y + r, shadow.Value);
                    continue;
                }
                // Subtracting '0' turns a digit character into its number, for example '3' (51)
                // minus '0' (48) gives 3, the base tone. A '0' cell would resolve to the same
                // outline colour as 'o'.
                p.Set(x + c, y + r, code == 'o' ? Skin[0] : Skin[code - '0']);
            }
        }
    }

    /// The pose's cup value; zero where it has none.
    public static float Cup(Pose pose) => Sprites[(int)pose].Cup;
}
}
