/*
 * Draws 40×60 pixel playing cards for whichever deck the static Pack holds, and caches each
 * result. Of starts from Blank paper, adds a Daus, court or pip layout, then lays the Border over
 * it last. Back builds a back from an inset-based field pattern and a centre emblem. BackRead adds
 * edge pricks for marked decks. Every drawing step reads Pack, so Back(CardDeck) swaps it in and
 * out around the call. Nothing here ever removes a cache entry.
 */
using Games;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace UI.Pixel
{
  /// <summary>
  /// Pixel playing cards, forty by sixty: paper, an ink rule and a frame,
  /// with suit signs, scenes and court figures on the face and the deck's
  /// pattern on the back.
  /// </summary>
  public static class CardArt
  {
    /// <summary>
    /// Many offsets below are fixed to these sizes, for example the 180° turns (31 - x, 50 - y, 35
    /// - x, 56 - y) and the Border rules at columns 2 and 37.
    /// </summary>
    public const int W = 40, H = 60;

    /// <summary>
    /// How a face is laid out. Split mirrors the top half of a court into
    /// the bottom and folds the pip cards; Whole draws one upright figure.
    /// </summary>
    public enum Look
    {
      /// <summary>
      /// Split is checked in two places: Of uses it to mirror courts with Turn, and Numbers uses it
      /// to draw the fold line.
      /// </summary>
      Split,
      Whole
    }

    /// <summary>
    /// Read on every draw, so changing Pack changes the layout of later faces; cached faces are
    /// told apart only by Pack.Name.
    /// </summary>
    static Look Deck => Pack.Look;

    /// <summary>The deck these cards are drawn from. Tavern stock by default.</summary>
    public static CardDeck Pack = CardDeck.Tavern;

    /// <summary>
    /// Any stock other than Fresh or Aged, such as the Greasy stock Blank tests for, takes the
    /// default arm.
    /// </summary>
    static Color32 Paper => Pack.Stock switch
    {
      CardDeck.Paper.Fresh => new Color32(0xFA, 0xF4, 0xE6, 0xFF),
      CardDeck.Paper.Aged => new Color32(0xF4, 0xE8, 0xCC, 0xFF),
      _ => new Color32(0xEC, 0xDC, 0xB6, 0xFF)
    };

    /// <summary>
    /// The speckle shade that Blank scatters over the paper; it uses the same stock switch as
    /// Paper.
    /// </summary>
    static Color32 PaperFleck => Pack.Stock switch
    {
      CardDeck.Paper.Fresh => new Color32(0xF0, 0xE8, 0xD4, 0xFF),
      CardDeck.Paper.Aged => new Color32(0xE6, 0xD6, 0xB2, 0xFF),
      _ => new Color32(0xD6, 0xC0, 0x94, 0xFF)
    };

    /// <summary>Ink, frame and gilt shared by every card.</summary>
    static readonly Color32
      Line = new Color32(0x2A, 0x1A, 0x12, 0xFF),
      Frame = new Color32(0xB4, 0x96, 0x68, 0xFF),
      Numeral = new Color32(0x2A, 0x1A, 0x12, 0xFF),
      Gold = new Color32(0xE0, 0xB0, 0x40, 0xFF),
      GoldLight = new Color32(0xF8, 0xE4, 0x90, 0xFF),
      GoldDark = new Color32(0x9A, 0x6C, 0x22, 0xFF),
      Jewel = new Color32(0xC0, 0x30, 0x2A, 0xFF);

    // The signs, row by row. Ink() gives each letter its colour by suit.
    static readonly string[]
      Heart = { ".kkk.kkk.", "kllmkmmmk", "klsmmmmdk", "klmmmmmdk", "kmmmmmmdk", ".kmmmmdk.", "..kmmdk..", "...kdk...", "....k...." },
      Bell = { "....k....", "...kmk...", "..klmmk..", ".klsmmdk.", ".klmmmdk.", ".kmmmmdk.", "kllmmmmdk", "kbbbbbbbk", ".kkkokkk.", "....o...." },
      Leaf = { "....k....", "...kmk...", "..klmmk..", ".klsmmdk.", "klllvmmdk", "kllmvmmdk", "klmmvmmdk", ".kmmkmdk.", "..kkvkk..", "....v...." };

    /// <summary>
    /// Small suit marks for the corner of a whole court card, one per suit
    /// in the suits' order.
    /// </summary>
    static readonly string[][] Minis =
    {
    new[] { ".CCC.", "CxCxC", ".nnn.", ".nnN.", "..N.." },        // Acorns
    new[] { "..m..", ".mmm.", "mmmmd", "mm.md", "..v.." },        // Leaves
    new[] { "mm.mm", "mmmmm", "mmmmd", ".mmd.", "..d.." },        // Hearts
    new[] { "..m..", ".mmm.", ".mmm.", "mmmmd", "bbbbb" }         // Bells
    };

    /// <summary>The Acorns sign.</summary>
    static readonly string[] Acorn = { "....c....", "..kkCkk..", ".kCCxCCk.", "kCxCxCxCk",
      ".kkkkkkk.", ".klsnnNk.", ".klnnnNk.", "..knnNk..", "...kNk...", "....k...." };

    /// <summary>The scene signs. One key reads for all of them.</summary>
    static readonly Dictionary<char, Color32> SceneInk = new Dictionary<char, Color32>
    {
      {'#', new Color32(0x2A,0x1A,0x12,0xFF)}, {'w', new Color32(0x8A,0x5A,0x30,0xFF)},
      {'W', new Color32(0xB8,0x84,0x4E,0xFF)}, {'s', new Color32(0x7A,0x84,0x94,0xFF)},
      {'S', new Color32(0xC4,0xCC,0xD6,0xFF)}, {'r', new Color32(0xB8,0x30,0x28,0xFF)},
      {'R', new Color32(0xE8,0x5A,0x44,0xFF)}, {'b', new Color32(0x3E,0x5C,0x96,0xFF)},
      {'B', new Color32(0x6A,0x8C,0xC0,0xFF)}, {'g', new Color32(0x44,0x88,0x30,0xFF)},
      {'G', new Color32(0x7C,0xB8,0x54,0xFF)}, {'y', new Color32(0xE0,0xB0,0x40,0xFF)},
      {'Y', new Color32(0xF8,0xE4,0x90,0xFF)}, {'f', new Color32(0xF0,0xC8,0xA0,0xFF)},
      {'p', new Color32(0x6A,0x2A,0x6A,0xFF)}, {'P', new Color32(0xA0,0x50,0xA0,0xFF)},
      {'k', new Color32(0xF4,0xA0,0xB8,0xFF)}, {'o', new Color32(0xF0,0x80,0x30,0xFF)},
      {'O', new Color32(0xFC,0xD8,0x60,0xFF)}, {'n', new Color32(0x5E,0x3A,0x1E,0xFF)},
      {'v', new Color32(0x3C,0x7A,0xA8,0xFF)}, {'V', new Color32(0x8C,0xC0,0xE4,0xFF)},
      {'x', new Color32(0xFB,0xF6,0xEA,0xFF)}
    };

    /// <summary>The scenes behind the pips of the seven to the ten.</summary>
    static readonly string[]
      Crossbow = { "....##.....", "...#SS#....", "..#S##S#...", ".#S#ww#S#..", "#S#.#w#.#S#", "##..#w#..##", "....#w#....", "....#W#....", "....#w#....", "....#w#....", "...#WWw#...", "...#www#...", "....###...." },
      Dancers = { "..##...###..", ".#ff#.#fff#.", ".#ff#.#fff#.", "..##...#f#..", ".#bb#..#r#..", "#bBbb##rRr#.", "#bbb#ffrRrr#", ".#bb#.#rRrr#", ".#bb#.#rrRr#", ".#n#n#rrrrr#", ".#n#n#######", "..#.#......." },
      Bridge = { "...###.......", "..#GgG#......", ".#GGgGG#.....", ".#gGgGg#.....", "..#ggg#......", "...#n#.......", "...#n#.###...", ".###########.", "#WWWWWWWWWWW#", "#w#w#w#w#w#w#", "#vVvvVvvVvvV#", ".#vvVvvvVvv#.", "..#########.." },
      Pennant = { "#Y#.........", "#y##########", "#n#RRRRRRRR#", "#n#RrrrrrrR#", "#n#RrxxxxrR#", "#n#RrxxxxrR#", "#n#RrrrrrrR#", "#n#RRRRRR#..", "#n#RRRRR#...", "#n######....", "#n#.........", "#n#.........", "###........." };

    /// <summary>The seasons on the lowest card of each suit.</summary>
    static readonly string[]
    Spring = {"....kk.....kk....","...kxxk.k.kxxk...","..kkxk.kxk.kxkk..",".kxkk.kxxxk.kkxk.",".kkk#kkxkk#.kkk..","..kk.#nkk#n#kk...","...k..#n##n#.....","......#nnn#......",".......#nn#......",".......#nn#......","......#nnn#......","......#nnn#......","....GG#nnn#GG....","..GGgGGGGGGGgGG..",".GgGGGgGGGGGGgGG.","#################"},
    Summer = {"..Y..Y..Y..Y.....",".YyY.YyYYyY.Y....","..yYyYyYyYyYyY...","...YyYyYyYyYy....","....#y#y#y#y#....","....#y#y#y#y#....",".....#y#y#y#.....",".....#yyyyy#.....","....#rRrRrRr#....",".....#yyyyy#.....","....#y#y#y#y#....","...#y#.#y#.#y#...","..#y#..#y#..#y#..",".#y#...#y#...#y#.","###....###....###"},
    Autumn = {"........#n#..GGG.",".......#n#..GgGGG","....######.GgGGg.","...#PpP#PpP#GG...","..#PpppPpppP#....","..#ppPpppPppP#...",".#PpppPpppPpp#...",".#ppPpppPpppP#...","..#PpppPpppP#....","..#ppPpppPpp#....","...#PpppPpp#.....","....#ppPpp#......",".....#pPp#.......","......#p#........",".......#........."},
    Winter = {"x.......O.....x..","......OoO........",".....OoOoO...x...","..x.OoOOOoO......","....oOoOoOo......","...oOoOOOoOo..x..","...ooOoOoOoo.....","....ooOOOoo......","..#nnnnnnnnn#....",".#wwWwwwwWwww#...","..#nnnnnnnnn#....",".#wWwwwwWwwww#...","..###########....","x...x..x...x...x."};

    /// <summary>Faces already drawn, by suit, rank, power and deck.</summary>
    static readonly Dictionary<string, PixelPaint> Made = new Dictionary<string, PixelPaint>();

    /// <summary>Backs already drawn, by deck.</summary>
    static readonly Dictionary<string, PixelPaint> Backs = new Dictionary<string, PixelPaint>();

    /// <summary>Marked backs already drawn, by deck, suit and rank.</summary>
    static readonly Dictionary<string, PixelPaint> MarkedBacks = new Dictionary<string, PixelPaint>();

    /// <summary>The face of a card; with a chosen trump suit the frame shows its power.</summary>
    public static PixelPaint Of(Card card, Suit? chosen = null)
    {
      // With a trump chosen, the seven of that suit is forced to Wild and every other card asks
      // PowerOf; with no trump the power is None and the frame stays plain.
      var power = chosen != null
        ? card.Suit == chosen.Value && card.Rank == Rank.Seven ? Karnoffel.Power.Wild : Karnoffel.PowerOf(card, chosen.Value, false)
        : Karnoffel.Power.None;
      // The key holds the suit, rank and power as integers plus the deck name, so two decks that
      // share a name also share faces.
      var key = $"{(int) card.Suit}/{(int) card.Rank}/{(int) power}/{Pack.Name}";

      // A face is drawn only once per key; later calls get the stored one.
      if (Made.TryGetValue(key, out var made)) return made;

      var p = Blank();
      var suit = card.Suit;
      var split = Deck == Look.Split;

      // The Daus has four signs: two upright at y 5 and two turned at y 45. Its season scene is
      // centred at 20, 30, and any suit not named in the switch gets Winter.
      if (card.Rank == Rank.Daus)
      {
        Sign(p, suit, 6, 5);
        Sign(p, suit, 25, 5);
        SignTurned(p, suit, 6, 45);
        SignTurned(p, suit, 25, 45);
        Scene(p, suit switch
        {
          Suit.Hearts => Spring,
          Suit.Bells => Summer,
          Suit.Leaves => Autumn,
          _ => Winter
        }, 20, 30);
      }
      else if (card.Rank >= Rank.Unter && card.Rank <= Rank.King)
      {
        // Court rows 0–24 drawn at y 4 end on row 28, above the fold at row 29. The sign must be
        // drawn before Turn so the mirror copies it into the bottom half.
        if (split)
        {
          Court(p, card.Rank, suit, 6, 4, 24);
          if (card.Rank == Rank.Ober) Sign(p, suit, 25, 7);
          else if (card.Rank == Rank.King) Sign(p, suit, 24, 17);
          else Sign(p, suit, 4, 18);
          Turn(p);
        }
        else
        {
          // A whole court draws every row of the figure from 6, 6 and adds the small corner mark
          // at 4, 4; nothing is mirrored.
          Court(p, card.Rank, suit, 6, 6);
          Mini(p, suit, 4, 4);
          if (card.Rank == Rank.Ober) Sign(p, suit, 25, 9);
          else if (card.Rank == Rank.King) Sign(p, suit, 24, 19);
          else Sign(p, suit, 7, 35);
        }
      }
      else
      {
        Numbers(p, card);
      }

      // Border comes last so its rules lie over anything drawn before. Any power makes it gilt,
      // and a power at or above Crowns adds corner jewels, which depends on the order of the Power
      // enum.
      Border(p, power != Karnoffel.Power.None, power >= Karnoffel.Power.Crowns);
      Made[key] = p;
      return p;
    }

    /// <summary>
    /// Letters a suit does not list fall to that suit's default shade; for example Heart's 'd' and
    /// 'b' get the deep red. Suits other than Hearts, Bells and Leaves use the last arm. The '.'
    /// letter never reaches here because every caller skips it.
    /// </summary>
    static Color32 Ink(Suit suit, char c) => suit switch
    {
      Suit.Hearts => c switch
      {
        'k' => new Color32(0x5A, 0x14, 0x14, 0xFF),
        's' => new Color32(0xFF, 0xB4, 0x9C, 0xFF),
        'l' => new Color32(0xF0, 0x6A, 0x50, 0xFF),
        'm' => new Color32(0xCC, 0x3A, 0x2C, 0xFF),
        _ => new Color32(0x96, 0x22, 0x1E, 0xFF)
      },
      Suit.Bells => c switch
      {
        'k' => new Color32(0x4A, 0x30, 0x08, 0xFF),
        's' => new Color32(0xFC, 0xF0, 0xB8, 0xFF),
        'l' => new Color32(0xF4, 0xD0, 0x70, 0xFF),
        'm' => new Color32(0xDC, 0xA2, 0x38, 0xFF),
        'b' => new Color32(0xB0, 0x30, 0x2A, 0xFF),
        'o' => new Color32(0x3A, 0x26, 0x10, 0xFF),
        _ => new Color32(0xA0, 0x6C, 0x1A, 0xFF)
      },
      Suit.Leaves => c switch
      {
        'k' => new Color32(0x18, 0x3A, 0x14, 0xFF),
        's' => new Color32(0xC6, 0xE8, 0x96, 0xFF),
        'l' => new Color32(0x8C, 0xC8, 0x60, 0xFF),
        'm' => new Color32(0x4A, 0x9A, 0x34, 0xFF),
        'v' => new Color32(0x24, 0x5A, 0x1C, 0xFF),
        _ => new Color32(0x2E, 0x6A, 0x24, 0xFF)
      },
      _ => c switch
      {
        'k' => new Color32(0x3A, 0x24, 0x10, 0xFF),
        'c' => new Color32(0x4A, 0x30, 0x16, 0xFF),
        'C' => new Color32(0x8E, 0x5E, 0x2E, 0xFF),
        'x' => new Color32(0x5E, 0x3C, 0x1C, 0xFF),
        's' => new Color32(0xFA, 0xE2, 0xA0, 0xFF),
        'l' => new Color32(0xF0, 0xCC, 0x78, 0xFF),
        'n' => new Color32(0xD0, 0xA0, 0x48, 0xFF),
        _ => new Color32(0xA0, 0x70, 0x2C, 0xFF)
      }
    };

    /// <summary>
    /// Any suit other than Hearts, Bells or Leaves gets the Acorn sign.
    /// </summary>
    static string[] SignRows(Suit suit) => suit switch
    {
      Suit.Hearts => Heart,
      Suit.Bells => Bell,
      Suit.Leaves => Leaf,
      _ => Acorn
    };

    /// <summary>
    /// Each letter other than '.' fills a scale×scale block. With scale 2, the letter at row 1,
    /// column 3 covers x+6..x+7 and y+2..y+3.
    /// </summary>
    public static void Sign(PixelPaint p, Suit suit, int x, int y, int scale = 1)
    {
      var rows = SignRows(suit);
      for (var row = 0; row < rows.Length; row++)
        for (var col = 0; col < rows[row].Length; col++)
          if (rows[row][col] != '.')
            p.Fill(x + col * scale, y + row * scale, scale, scale, Ink(suit, rows[row][col]));
    }

    /// <summary>The sign upside down, for the lower half of a card.</summary>
    static void SignTurned(PixelPaint p, Suit suit, int x, int y)
    {
      // Turns the sign by 180°: the column goes to x + 8 - col because the signs are nine wide,
      // and the row goes to y + 9 - row.
      var rows = SignRows(suit);
      // Ten rows are assumed, so the nine-row Heart comes out one row lower. Drawn at y 45, it
      // fills rows 46–54.
      const int tall = 10;
      for (var row = 0; row < rows.Length; row++)
        for (var col = 0; col < rows[row].Length; col++)
          if (rows[row][col] != '.')
            p.Set(x + 8 - col, y + tall - 1 - row, Ink(suit, rows[row][col]));
    }

    static void Mini(PixelPaint p, Suit suit, int x, int y)
    {
      // Indexes Minis by the suit's integer value, so the array must follow the Suit enum's order.
      var rows = Minis[(int) suit];
      for (var row = 0; row < rows.Length; row++)
        for (var col = 0; col < rows[row].Length; col++)
          if (rows[row][col] != '.')
            p.Set(x + col, y + row, Ink(suit, rows[row][col]));
    }

    /// <summary>
    /// Last caps which rows are drawn, so the split face can stop at row 24. The default of 99
    /// draws every row of any figure shorter than that. Colours come from CardCourts.Ink, not from
    /// Ink.
    /// </summary>
    static void Court(PixelPaint p, Rank rank, Suit suit, int x, int y, int last = 99)
    {
      var rows = CardCourts.Of(rank);
      for (var row = 0; row < rows.Length && row <= last; row++)
        for (var col = 0; col < rows[row].Length; col++)
          if (rows[row][col] != '.')
            p.Set(x + col, y + row, CardCourts.Ink(suit, rows[row][col]));
    }

    /// <summary>Draws a scene centred on cx, cy.</summary>
    static void Scene(PixelPaint p, string[] rows, int cx, int cy)
    {
      // Integer halving centres the scene. Crossbow is 11 wide and 13 tall, so at 20, 30 it starts
      // at 15, 24 and spans x 15–25 and y 24–36.
      var left = cx - rows[0].Length / 2;
      var top = cy - rows.Length / 2;
      for (var row = 0; row < rows.Length; row++)
        for (var col = 0; col < rows[row].Length; col++)
          if (rows[row][col] != '.' && SceneInk.TryGetValue(rows[row][col], out var ink))
            p.Set(left + col, top + row, ink);
    }

    /// <summary>The numeral in the corners of a pip card.</summary>
    static string Roman(Rank rank) => rank switch
    {
      Rank.Three => "III", Rank.Four => "IV", Rank.Five => "V", Rank.Six => "VI",
      Rank.Seven => "VII", Rank.Eight => "VIII", Rank.Nine => "IX",
      Rank.Banner => "X", _ => ""
    };

    /// <summary>
    /// The pips of the upper half as x, y. Lone marks the seven and nine,
    /// which add a pip at the top middle; middle marks the three and five,
    /// which add one at the centre.
    /// </summary>
    static List<Vector2Int> Upper(int n, out bool lone, out bool middle)
    {
      // Only the upper-half pips are listed; Numbers mirrors each one into the lower half. Counts
      // work out as 3 = 1+1+centre, 4 = 2+2, 5 = 2+2+centre, 6 = 3+3, 7 = 3+3+top, 8 = 4+4, 9 =
      // 4+4+top, and 10 = 5+5.
      var shown = new List<Vector2Int>();
      lone = n == 7 || n == 9;
      middle = n == 3 || n == 5;

      switch (n)
      {
        case 3:
          shown.Add(new Vector2Int(15, 6));
          break;
        case 4:
        case 5:
          shown.Add(new Vector2Int(6, 13));
          shown.Add(new Vector2Int(25, 6));
          break;
        case 6:
        case 7:
          shown.Add(new Vector2Int(6, 12));
          shown.Add(new Vector2Int(6, 19));
          shown.Add(new Vector2Int(25, 5));
          break;
        // Any count not matched above also lands here.
        default:     // 8, 9, 10
          shown.Add(new Vector2Int(6, 12));
          shown.Add(new Vector2Int(6, 19));
          shown.Add(new Vector2Int(25, 5));
          shown.Add(new Vector2Int(25, 12));
          // The ten's fifth upper pip sits at 16, 5, the same spot as the lone top pip of the
          // seven and nine.
          if (n == 10) shown.Add(new Vector2Int(16, 5));
          break;
      }
      return shown;
    }

    static void Numbers(PixelPaint p, Card card)
    {
      // Banner counts as ten. Every other rank takes its integer value plus two, so a rank whose
      // value is 5 gets seven pips.
      var n = card.Rank == Rank.Banner ? 10 : (int) card.Rank + 2;
      var suit = card.Suit;
      var shown = Upper(n, out var lone, out var middle);

      // The fold is drawn first, so the scene and pips drawn after it can cover it.
      if (Deck == Look.Split) Fold(p);

      // The scene goes down before the pips so the pips lie on top of it.
      if (n >= 7)
        Scene(p, n switch
        {
          7 => Crossbow,
          8 => Dancers,
          9 => Bridge,
          _ => Pennant
        }, 20, 30);

      foreach (var at in shown) Sign(p, suit, at.x, at.y);
      if (lone) Sign(p, suit, 16, 5);
      // Mirrors each upper pip through the card's centre. The pip at 6, 12 covers x 6–14 and y
      // 12–21; its turned twin at 25, 38 covers x 25–33 and y 38–47.
      for (var i = shown.Count - 1; i >= 0; i--)
        SignTurned(p, suit, 31 - shown[i].x, 50 - shown[i].y);
      // The centre pip of the three and five is drawn after both halves and is not mirrored.
      if (middle) Sign(p, suit, 15, 25);

      // Roman gives "" for ranks it does not list. The label is one pixel wider than the text and
      // ten pixels tall.
      var numeral = Roman(card.Rank);
      var label = new PixelPaint(PixelText.Width(numeral, PixelArt.Body) + 1, 10);
      PixelText.Draw(label, numeral, PixelArt.Body, 0, 0, Numeral, 0, PixelText.Align.Left, null);
      // The upright numeral goes in the top-left corner. The loop below copies it turned by 180°,
      // so label pixel 0, 0 lands on 35, 56. Only pixels with alpha above zero are copied, so the
      // paper shows through.
      p.Paste(label, 4, 3);
      for (var y = 0; y < label.H; y++)
        for (var x = 0; x < label.W; x++)
        {
          var c = label.Get(x, y);
          if (c.a > 0) p.Set(35 - x, 56 - y, c);
        }
    }

    /// <summary>Copies the top half, turned about, into the bottom half.</summary>
    static void Turn(PixelPaint p)
    {
      // Rows 30–59 are overwritten from rows 29–0 with x reversed; for example pixel 0, 30 takes
      // the colour of 39, 29. Every source row lies above 30, so no source is changed before it is
      // read. The bottom half's paper and flecks become a mirror of the top.
      for (var y = 30; y < H; y++)
        for (var x = 0; x < W; x++)
          p.Px[y * W + x] = p.Px[(H - 1 - y) * W + (W - 1 - x)];
      Fold(p);
    }

    static void Fold(PixelPaint p)
    {
      // A frame-coloured line on row 29, from x 3 to 36.
      for (var x = 3; x < 37; x++) p.Set(x, 29, Frame);
    }

    static PixelPaint Blank()
    {
      var p = new PixelPaint(W, H);
      for (var y = 0; y < H; y++)
        for (var x = 0; x < W; x++)
        {
          // The outermost ring is ink. Inside it, a pixel becomes a fleck when Hash(x, y, 5) is
          // above the stock's threshold: 0.9 for Greasy, 0.94 for Aged, 0.97 otherwise. A lower
          // threshold lets more pixels fleck.
          var edge = x == 0 || y == 0 || x == W - 1 || y == H - 1;
          var clean = Pack.Stock == CardDeck.Paper.Greasy ? 0.9f : Pack.Stock == CardDeck.Paper.Aged ? 0.94f : 0.97f;
          var inset = Mathf.Min(Mathf.Min(x, W - 1 - x), Mathf.Min(y, H - 1 - y));
          // On any stock but Fresh, the ring one pixel in is also worn wherever Hash(x, y, 9) is
          // above 0.45.
          var worn = Pack.Stock != CardDeck.Paper.Fresh && inset == 1 && PixelPaint.Hash(x, y, 9) > 0.45f;
          p.Set(x, y, edge ? Line : worn || PixelPaint.Hash(x, y, 5) > clean ? PaperFleck : Paper);
        }
      p.Round(3);
      return p;
    }

    /// <summary>
    /// Rules run along rows 2 and 57 for x 4–35 and along columns 2 and 37 for y 4–55, with a pixel
    /// at each inner corner. Gilt adds a light line outside the top and left and a dark one outside
    /// the bottom and right.
    /// </summary>
    static void Border(PixelPaint p, bool gilt = false, bool great = false)
    {
      var rule = gilt ? Gold : Frame;
      for (var x = 4; x < 36; x++)
      {
        p.Set(x, 2, rule);
        p.Set(x, 57, rule);
        if (gilt)
        {
          p.Set(x, 1, GoldLight);
          p.Set(x, 58, GoldDark);
        }
      }
      for (var y = 4; y < 56; y++)
      {
        p.Set(2, y, rule);
        p.Set(37, y, rule);
        if (gilt)
        {
          p.Set(1, y, GoldLight);
          p.Set(38, y, GoldDark);
        }
      }
      foreach (var corner in new[] { new Vector2Int(3, 3), new Vector2Int(36, 3), new Vector2Int(3, 56), new Vector2Int(36, 56) })
      {
        p.Set(corner.x, corner.y, rule);
        // The jewel replaces the corner pixel and gets dark gold one step outward on each axis.
        // The corner at 3, 3 gets 2, 3 and 3, 2; the corner at 36, 56 gets 37, 56 and 36, 57.
        if (great)
        {
          p.Set(corner.x, corner.y, Jewel);
          p.Set(corner.x + (corner.x < 20 ? -1 : 1), corner.y, GoldDark);
          p.Set(corner.x, corner.y + (corner.y < 30 ? -1 : 1), GoldDark);
        }
      }
    }

    /// <summary>The back of the given deck, or of the current one when none is given.</summary>
    public static PixelPaint Back(CardDeck pack)
    {
      // Back(), Field and Emblem all read the static Pack. The given deck is swapped in for the
      // call and the previous one put back; a null deck draws the current one.
      var was = Pack;
      Pack = pack ?? was;
      var back = Back();
      Pack = was;
      return back;
    }

    public static PixelPaint Back()
    {
      // Backs are cached by deck name only.
      if (Backs.TryGetValue(Pack.Name, out var made)) return made;

      var p = new PixelPaint(W, H);
      for (var y = 0; y < H; y++)
        for (var x = 0; x < W; x++)
        {
          var inset = Mathf.Min(Mathf.Min(x, W - 1 - x), Mathf.Min(y, H - 1 - y));
          // Inset 0 is ink, insets 1–2 are paper, and from inset 3 inward Field picks the pattern.
          p.Set(x, y, inset == 0 ? Line : inset <= 2 ? Paper : Field(x, y, inset));
        }
      Emblem(p);
      p.Round(3);
      Backs[Pack.Name] = p;
      return p;
    }

    static Color32 Field(int x, int y, int inset)
    {
      // In every pattern, inset 3 is a frame ring around the field.
      switch (Pack.Back)
      {
        case CardDeck.Pattern.Diamonds:
        {
          var dark = new Color32(0x24, 0x46, 0x2C, 0xFF);
          var light = new Color32(0x36, 0x62, 0x3C, 0xFF);
          if (inset == 3) return Gold;
          // Since inset is at least 3, across runs 0–4 and down runs 0–6. At 7, 9 both are 0, so
          // the pixel is light, a diamond centre. At 3, 3 the sum is 4·3 + 6·2 = 24 > 12, so the
          // pixel is dark.
          var across = Mathf.Abs((x - 3) % 8 - 4);
          var down = Mathf.Abs((y - 3) % 12 - 6);
          return across * 3 + down * 2 > 12 ? dark : light;
        }
        case CardDeck.Pattern.Plain:
        {
          var wood = new Color32(0x7A, 0x52, 0x30, 0xFF);
          var groove = new Color32(0x5E, 0x3C, 0x22, 0xFF);
          // Grooves at insets 3 and 5 frame the plain wood.
          return inset == 3 || inset == 5 ? groove : wood;
        }
        case CardDeck.Pattern.Gilt:
        {
          var red = new Color32(0x8A, 0x1E, 0x22, 0xFF);
          var deep = new Color32(0x6A, 0x14, 0x18, 0xFF);
          // Gold rings sit at insets 3 and 6. Between them the colour switches every two steps of
          // x + y, and inside, deep red diagonals fall where x + y is a multiple of four.
          if (inset == 3 || inset == 6) return Gold;
          if (inset == 4 || inset == 5) return (x + y) / 2 % 2 != 0 ? GoldDark : GoldLight;
          return (x + y) % 4 != 0 ? red : deep;
        }
        case CardDeck.Pattern.Stars:
        {
          var night = new Color32(0x1E, 0x26, 0x46, 0xFF);
          var dusk = new Color32(0x16, 0x1C, 0x34, 0xFF);
          if (inset == 3) return Gold;
          // Each band of ten rows shifts the 10×10 star cells by five columns. A star is a plus
          // sign with arms one pixel long around the cell's 5, 5, with a light centre. In band 0,
          // 5, 5 is a centre; in band 1, centres fall at x 10, 20 and 30.
          var across = (x + y / 10 % 2 * 5) % 10;
          var down = y % 10;
          var star = across == 5 && down >= 4 && down <= 6 || down == 5 && across >= 4 && across <= 6;
          if (!star) return y % 2 != 0 || x % 3 != 0 ? night : dusk;
          return across != 5 || down != 5 ? Gold : GoldLight;
        }
        default:
        {
          var blue = new Color32(0x3D, 0x58, 0x78, 0xFF);
          var lattice = new Color32(0x6A, 0x88, 0xA8, 0xFF);
          if (inset == 3) return new Color32(0xB0, 0x2C, 0x26, 0xFF);
          // Adding H keeps x - y + H positive, because C#'s % keeps the sign of a negative
          // operand. Lattice lines are the diagonals where either sum is a multiple of six. Knots,
          // where both sums leave 3, sit in the middle of each diamond cell.
          var onLine = (x + y) % 6 == 0 || (x - y + H) % 6 == 0;
          var knot = (x + y) % 6 == 3 && (x - y + H) % 6 == 3;
          if (onLine) return lattice;
          return knot ? new Color32(0xF6, 0xD8, 0x6A, 0xFF) : blue;
        }
      }
    }

    /// <summary>The device in the middle of a back.</summary>
    static void Emblem(PixelPaint p)
    {
      const int cx = 20, cy = 30;
      var ring = new Color32(0xB0, 0x2C, 0x26, 0xFF);

      switch (Pack.Back)
      {
        case CardDeck.Pattern.Plain:
          for (var dy = -8; dy <= 8; dy++)
            for (var dx = -2; dx <= 2; dx++)
            {
              // Draws a 5×17 upright bar, then reuses each pixel in a crossbar at rows 25–29.
              // dy·3/4 truncates, so the crossbar spans x 14–26 and several dy land on the same
              // column. The left half is lighter and the rim is ink.
              var c = Mathf.Abs(dx) == 2 || Mathf.Abs(dy) == 8
                ? Line
                : dx < 0 ? new Color32(0xC8, 0x9A, 0x5C, 0xFF) : new Color32(0xA8, 0x7A, 0x44, 0xFF);
              p.Set(cx + dx, cy + dy, c);
              p.Set(cx + dy * 3 / 4, cy - 3 + dx, c);
            }
          return;
        case CardDeck.Pattern.Diamonds:
        case CardDeck.Pattern.Stars:
          for (var dy = -6; dy <= 6; dy++)
            for (var dx = -6; dx <= 6; dx++)
            {
              var ax = Mathf.Abs(dx);
              var ay = Mathf.Abs(dy);
              // Inside the diamond |dx| + |dy| ≤ 6, only the axes (within one pixel) and the
              // diagonals are drawn, giving an eight-armed star. Pixels within two steps of the
              // centre are light gold.
              if (ax + ay <= 6 && (ax <= 1 || ay <= 1 || ax == ay))
                p.Set(cx + dx, cy + dy, ax + ay <= 2 ? GoldLight : Gold);
            }
          return;
        default:
          for (var dy = -6; dy <= 6; dy++)
            for (var dx = -6; dx <= 6; dx++)
            {
              // A disc of radius 6.4 with an ink rim beyond 5.5. Between 3.8 and 5.5 the ring is
              // red, or dark gold on the Gilt back; inside that is gold, and light gold within
              // 1.8.
              var r = Mathf.Sqrt(dx * dx + dy * dy);
              if (r <= 6.4f)
                p.Set(cx + dx, cy + dy, r > 5.5f ? Line
                  : r > 3.8f ? Pack.Back == CardDeck.Pattern.Gilt ? GoldDark : ring
                  : r > 1.8f ? Gold : GoldLight);
            }
          return;
      }
    }

    /// <summary>
    /// The back as a marked deck shows it: pricks at the edges give away
    /// the suit and roughly the rank. Unmarked decks show the plain back.
    /// </summary>
    public static PixelPaint BackRead(Card card)
    {
      // An unmarked deck returns the shared plain back.
      if (!Pack.Marked) return Back();

      var key = $"{Pack.Name}/{(int) card.Suit}/{(int) card.Rank}";
      if (MarkedBacks.TryGetValue(key, out var made)) return made;

      var p = new PixelPaint(W, H);
      // The pixels are copied into a new paint, so the pricks do not touch the cached plain back.
      Array.Copy(Back().Px, p.Px, p.Px.Length);
      var mark = Ink(card.Suit, 'm');
      var rim = Ink(card.Suit, 'k');
      // The suit's prick moves eight columns per suit value: values 0–3 give x 7, 15, 23 and 31 on
      // row 1. It is repeated turned at 39 - x on row 58, so value 0 also marks 32, 58.
      var x = 7 + (int) card.Suit * 8;
      Prick(p, x, 1, mark, rim);
      Prick(p, 39 - x, 58, mark, rim);
      // Ranks at or above Unter get three pricks. Otherwise Banner and Daus get two and the rest
      // get one. The pricks run down the left edge at y 10, 15 and 20.
      var pricks = card.Rank >= Rank.Unter ? 3 : card.Rank == Rank.Banner || card.Rank == Rank.Daus ? 2 : 1;
      for (var i = 0; i < pricks; i++)
        Prick(p, 1, 10 + i * 5, mark, rim);
      MarkedBacks[key] = p;
      return p;
    }

    static void Prick(PixelPaint p, int x, int y, Color32 mark, Color32 rim)
    {
      // A 2×2 prick: two mark pixels on top, then a rim pixel on the left and a mark pixel on the
      // right below them.
      p.Set(x, y, mark);
      p.Set(x + 1, y, mark);
      p.Set(x, y + 1, rim);
      p.Set(x + 1, y + 1, mark);
    }
  }
}
