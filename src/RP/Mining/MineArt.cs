using System;
using UnityEngine;
using UI.Pixel;

namespace RP.Mining
{
  /// <summary>
  /// The mine drawn in chunky 8x8 pixel cells. Ground and ore tiles are baked
  /// once and stamped per cell; light comes per pixel through a callback.
  /// </summary>
  public static class MineArt
  {
    public const int Tile = 8;

    public static readonly Color32 Black = C(0x0A0807);
    public static readonly Color32 Wall = C(0x120E0C);
    public static readonly Color32 WallTex = C(0x1A1512);
    public static readonly Color32 Post = C(0x7A5A34);
    public static readonly Color32 PostDark = C(0x5A4026);
    public static readonly Color32 Cap = C(0x6A4A2A);
    public static readonly Color32 Nail = C(0x9A9AA2);
    public static readonly Color32 Rail = C(0x8A6A3E);
    public static readonly Color32 Rung = C(0x6E5230);
    public static readonly Color32 Dust = C(0xB8B0A0);
    public static readonly Color32 CrackRed = C(0x7A1A14);
    public static readonly Color32 CrackDark = C(0x1A0A08);
    public static readonly Color32 Hood = C(0xE8E4D8);
    public static readonly Color32 Skin = C(0xC89878);
    public static readonly Color32 Smock = C(0x3A3530);
    public static readonly Color32 Leather = C(0x6A4A2A);
    public static readonly Color32 Legs = C(0x2A2622);
    public static readonly Color32 Boot = C(0x1C1612);
    public static readonly Color32 LampGlow = C(0xF0C840);
    public static readonly Color32 Iron = C(0x8A8A92);
    public static readonly Color32 Haft = C(0x7A5A34);

    /// <summary>
    /// Takes 0xRRGGBB; each byte cast keeps the low 8 bits, and alpha is always opaque.
    /// </summary>
    public static Color32 C(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 0xFF);

    // hash by (x,y,seed)
    static float H(int x, int y, int seed) => PixelPaint.Hash(x, y, seed);

    static Color32[] Bake(CellKind kind, int variant)
    {
      var px = new Color32[Tile * Tile];
      // Each kind and variant gets its own noise seed, e.g. kind 2, variant 1 gives 69.
      int seed = (int)kind * 31 + variant * 7;
      for (int y = 0; y < Tile; y++) for (int x = 0; x < Tile; x++)
      {
        // n varies per pixel, n2 per 2x2 block (x >> 1, y >> 1), which gives coarser blotches.
        float n = H(x, y, seed), n2 = H(x >> 1, y >> 1, seed + 3);
        Color32 c;
        switch (kind)
        {
          case CellKind.Soil:
            c = n > .86f ? C(0x5A4030) : n2 > .70f ? C(0x46331F) : C(0x3B2A1E);
            if (H(x, y, seed + 9) > .97f) c = C(0x6A6670);    // stone inclusion
            break;
          case CellKind.Clay: case CellKind.ClayPocket:
            c = n2 > .65f ? C(0x847458) : C(0x7A6A50);
            // One pale pixel whose column is 2 to 5, shifted by variant.
            if (x == 2 + variant && y == 2) c = C(0xA4947A);
            break;
          case CellKind.Rock:
            c = n > .9f ? C(0x6A6670) : n < .08f ? C(0x2E2B33) : n2 > .6f ? C(0x524E5A) : C(0x4A4650);
            break;
          case CellKind.HardRock:
            c = n > .94f ? C(0x58546A) : n < .05f ? C(0x24222A) : C(0x383540);
            break;
          case CellKind.DeepRock:
            c = n > .96f ? C(0x3C4A66) : n2 > .7f ? C(0x302E38) : C(0x2C2A33);
            break;
          case CellKind.Rubble:
            // Fallen ground: larger chunky faces
            float h = H(x >> 1, y >> 1, seed + 5);
            c = h > .66f ? C(0x5A4030) : h > .33f ? C(0x4A4650) : C(0x3A3640);
            // Parity of x ^ y limits the dark pits to a checkerboard half of the pixels.
            if (((x ^ y) & 1) == 0 && n > .8f) c = C(0x262228);
            break;
          case CellKind.Bedrock:
            c = n > .9f ? C(0x26242C) : C(0x1C1A20);
            break;
          case CellKind.Air:
            c = n > .85f ? WallTex : Wall;  // speckled back wall
            break;
          default:
            c = C(0x4A4650);
            break;
        }
        px[y * Tile + x] = c;
      }
      return px;
    }

    // Ore plates: coloured specks over the ground, transparent elsewhere.
    static Color32[] BakeOre(CellKind kind, int variant)
    {
      var px = new Color32[Tile * Tile];
      int seed = (int)kind * 57 + variant * 13;
      for (int y = 0; y < Tile; y++) for (int x = 0; x < Tile; x++)
      {
        float n = H(x, y, seed), n2 = H(x >> 1, y >> 1, seed + 1);
        var c = new Color32(0, 0, 0, 0);
        switch (kind)
        {
          case CellKind.IronOre:
            if (n2 > .55f) c = n > .5f ? C(0xB06A30) : C(0x8A4A22);
            break;
          case CellKind.CopperOre:
            if (n2 > .6f) c = C(0x3F8A5A);
            if (n > .9f) c = C(0xC8A040);
            break;
          case CellKind.Galena:
            if (n2 > .55f) c = ((x + y) & 1) == 0 ? C(0x8A94A8) : C(0x6A7488);
            if (n > .95f) c = C(0xFFFFFF);
            break;
          case CellKind.GoldQuartz:
            // a diagonal quartz band with gold flecks in it
            if (Mathf.Abs(y - 3 - (x + variant) % 3 + 1) <= 1) c = C(0xD8D4C8);
            // Gold only replaces pixels already inside the band; everything else stays
            // transparent.
            if (n > .9f && c.a > 0) c = C(0xF0C840);
            break;
          case CellKind.Pyrite:
            if (n2 > .6f) if ((x & 1) == 0 || (y & 1) == 0) c = n > .6f ? C(0xE0C868) : C(0xC8B050);
            break;
          case CellKind.Amethyst:
            // Geode: a dark ring around a purple core.
            int dx = x * 2 - 7, dy = y * 2 - 7;
            int d = dx * dx + dy * dy;
            if (d < 50)
            {
              if (d < 20) c = n > .5f ? C(0xB08AD8) : C(0x8A5AB0);
              else c = C(0x2A2030);
            }
            break;
          case CellKind.ClayPocket:
            if (n2 > .4f) c = n > .7f ? C(0xA49070) : C(0x8E7C5C);
            break;
        }
        px[y * Tile + x] = c;
      }
      return px;
    }

    static Color32[][] _ground;
    static Color32[][] _ore;
    static void Ensure()
    {
      // Baked once, on the first cell drawn.
      if (_ground != null) return;
      // 16 kinds times 4 variants, indexed kind * 4 + variant; CellKind values must stay below 16.
      // _ore slots of non-ore kinds stay null.
      _ground = new Color32[64][];
      _ore = new Color32[64][];  // ore cells also get an ore plate over the ground
      for (int k = 0; k < 16; k++) for (int v = 0; v < 4; v++)
        {
          _ground[k * 4 + v] = Bake((CellKind)k, v);
          if (Cell.IsOre((CellKind)k)) _ore[k * 4 + v] = BakeOre((CellKind)k, v);
        }
    }

    // strong light warms the colour, dim light cools it
    public static Color32 Lit(Color32 c, float b)
    {
      // At or below 0.30 the light is cool: red and green lose more, blue gains, e.g. blue 100 at
      // 0.2 gives 25.
      if (b <= .30f)
        return new((byte)(c.r * b * .85f), (byte)(c.g * b * .92f), (byte)Mathf.Min(255f, (c.b * b * 1.15f + 2)), 0xFF);
      // Red and green gains can exceed 255, e.g. red 255 at full light gives about 296, so they
      // are capped before the byte cast would wrap.
      return new((byte)Mathf.Min(255f, (c.r * b * 1.12f + 10 * b)),
        (byte)Mathf.Min(255f, (c.g * b * 1.02f + 4 * b)), (byte)(c.b * b * .86f), 0xFF);
    }

    // plain darkening by b
    static Color32 Shade(Color32 c, float b)
      => b >= .999f ? c : new((byte)(c.r * b), (byte)(c.g * b), (byte)(c.b * b), 0xFF);

    // Ordered dither of a light level to quarter steps.
    static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
    /// <summary>
    /// Rounds b to a multiple of 0.25 with a 4x4 Bayer offset between about -0.47 and +0.47. At b
    /// 0.3, 3 of 16 pixels round up to 0.5 and the rest to 0.25.
    /// </summary>
    public static float Step(float b, int x, int y)
      => Mathf.Clamp01(Mathf.Round(b * 4f + (Bayer[(y & 3) * 4 + (x & 3)] + .5f) / 16f - .5f) / 4f);

    /// <summary>One 8x8 cell. Open faces of solid cells get a darker 1px rim;
    /// light(x,y) gives the level per pixel, 0 or less leaves the pixel as it is.</summary>
    public static void Cell8(PixelPaint p, int sx, int sy, byte value, CellKind ground, int index,
      bool openLeft, bool openRight, bool openUp, bool openDown,
      Func<int, int, float> light, float sparkle)
    {
      Ensure();
      var kind = Cell.Kind(value);
      // & 3 keeps the variant in 0..3 for any product.
      int variant = (int)(PixelPaint.Hash(index, index >> 5, 11) * 4) & 3;
      bool ore = Cell.IsOre(kind);
      // An ore cell draws the given ground kind underneath, then its ore plate on top.
      var gKind = ore ? ground : kind;
      var g = _ground[(byte)gKind * 4 + variant];
      var ov = ore ? _ore[(byte)kind * 4 + variant] : null;
      bool solid = kind != CellKind.Air;
      for (int y = 0; y < 8; y++)
      {
        int py = sy + y;
        // The unsigned compare rejects negative and too-large rows in one test.
        if ((uint)py >= (uint)p.H) continue;
        for (int x = 0; x < 8; x++)
        {
          int px2 = sx + x;
          if ((uint)px2 >= (uint)p.W) continue;
          float b = light(px2, py);
          if (b <= 0) continue;  // unlit: the pixel is left as it is
          var c = g[y * 8 + x];
          if (ov != null && ov[y * 8 + x].a > 0)
          {
            // The glint seed follows sparkle, so the glinting pixels move as sparkle changes.
            c = ov[y * 8 + x];
            // ore glint on a few well-lit pixels
            if (sparkle > 0f && b > .5f && PixelPaint.Hash(index * 8 + x, y, (int)(sparkle * 3)) > .93f) c = C(0xFFF8E0);
          }
          // The rim is darkened before lighting, so it takes the same light level as the rest of
          // the cell.
          if (solid && (openLeft && x == 0 || openRight && x == 7 || openUp && y == 0 || openDown && y == 7))
            c = Shade(c, .62f);
          p.Px[py * p.W + px2] = Lit(c, b);
        }
      }
    }

    /// <summary>One cell of open sky: a vertical gradient, with cloud tufts
    /// along the third row.</summary>
    public static void Sky(PixelPaint p, int sx, int sy, int row, int index)
    {
      var top = C(0x4A5A6C);
      var low = C(0x9A8C80);
      for (int y = 0; y < 8; y++)
      {
        // The gradient spans 24 pixels, three rows; rows from 3 down stay at the low colour. Row
        // 1, y 4 gives 12/24, halfway.
        float f = Mathf.Clamp01((row * 8 + y) / 24f);
        var c = Color32.Lerp(top, low, f);
        for (int x = 0; x < 8; x++) p.Set(sx + x, sy + y, c);
      }
      // cloud tufts on the third sky row only
      if (row == 2)
        for (int x = 0; x < 8; x++)
        {
          int h = 2 + (int)(PixelPaint.Hash(index * 8 + x, 0, 21) * 2);
          for (int y = 8 - h; y < 8; y++) p.Set(sx + x, sy + y, C(0x3E4A3A));
        }
    }

    /// <summary>Turf along the top edge of the ground.</summary>
    public static void Grass(PixelPaint p, int sx, int sy, int index, float b)
    {
      for (int x = 0; x < 8; x++)
      {
        // Each column is 1 or 2 pixels tall.
        int h = 1 + ((PixelPaint.Hash(index * 8 + x, 1, 23) > .6f) ? 1 : 0);
        for (int y = 0; y < h; y++)
          p.Set(sx + x, sy + y, Shade(y == 0 ? C(0x6A7A3A) : C(0x4A5A2A), b));
      }
    }

    /// <summary>One cell of the shaft mouth: a dark-to-warm fill between two
    /// gantry legs, with a crossbar on the top cell.</summary>
    public static void Mouth(PixelPaint p, int sx, int sy, bool top)
    {
      var deep = C(0x2A2622);
      var warm = C(0x5A5048);
      for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++)
          p.Set(sx + x, sy + y, Color32.Lerp(deep, warm, (top ? y : y + 8) / 16f));
      // gantry legs at each side
      for (int y = 0; y < 8; y++)
      {
        p.Set(sx + 0, sy + y, PostDark);
        p.Set(sx + 1, sy + y, Post);
        p.Set(sx + Tile - 2, sy + y, Post);
        p.Set(sx + Tile - 1, sy + y, PostDark);
      }
      if (top)
      {
        // crossbar at the ground
        p.Fill(sx - 1, sy, Tile + 2, 2, Cap);
        p.HLine(sx - 1, sy + 2, Tile + 2, PostDark);
      }
    }

    /// <summary>One timber prop cell: a two-pixel post with a shadow line; the
    /// top cell also gets a cap and a nail. A ghost is a translucent preview.</summary>
    public static void PropCell(PixelPaint p, int sx, int sy, bool topOfPost, float b, bool ghost = false)
    {
      // A ghost is drawn in translucent green through Blend, unshaded by b.
      var wood = ghost ? new Color32(120, 200, 120, 150) : Shade(Post, b);
      var dark = ghost ? wood : Shade(PostDark, b);
      for (int y = 0; y < 8; y++)
      {
        Put(p, sx + 3, sy + y, dark, ghost);
        Put(p, sx + 4, sy + y, wood, ghost);
      }
      if (!topOfPost) return;
      var cap = ghost ? wood : Shade(Cap, b);
      for (int x = 0; x < 8; x++)
      {
        Put(p, sx + x, sy, cap, ghost);
        // The ends of the cap's second row use the dark wood.
        Put(p, sx + x, sy + 1, x is 0 or 7 ? (ghost ? wood : dark) : cap, ghost);
      }
      // Only a real prop gets the nail.
      if (!ghost) p.Set(sx + 4, sy + 1, Shade(Nail, b));
    }

    static void Put(PixelPaint p, int x, int y, Color32 c, bool blend)
    { if (blend) p.Blend(x, y, c); else p.Set(x, y, c); }

    /// <summary>One ladder column cell: two rails with rungs.</summary>
    public static void LadderCell(PixelPaint p, int sx, int sy, float b)
    {
      var rail = Shade(Rail, b);
      var rung = Shade(Rung, b);
      for (int y = 0; y < 8; y++)
      {
        p.Set(sx + 1, sy + y, rail);
        p.Set(sx + 6, sy + y, rail);
        // Rungs at rows 1, 4 and 7.
        if (y % 3 == 1) for (int x = 2; x <= 5; x++) p.Set(sx + x, sy + y, rung);
      }
    }

    static readonly string[][] Cracks = {
      new[] { "........", "...#....", "...#....", "....#...", "........", "........", "........", "........" },
      new[] { "........", "...#....", "..##....", "....#...", "....##..", "......#.", "........", "........" },
      new[] { ".#......", "..##..#.", "..##.#..", "....##..", "...###..", ".##...#.", "#.....#.", "........" },
      new[] { ".#...#..", "#.##.##.", "..##.#..", "##.###.#", "...###..", ".##..##.", "#..#..#.", ".#...#.." },
    };

    /// <summary>Cracks in four stages by progress out of 1000.</summary>
    public static void Crack(PixelPaint p, int sx, int sy, int progress)
    {
      if (progress <= 0) return;
      // Out of 1000: 1 to 249 is stage 0, 250 is stage 1, 999 is stage 3; values of 1000 and over
      // stay at stage 3.
      int stage = Mathf.Clamp(progress * 4 / 1000, 0, 3);
      var pat = Cracks[stage];
      for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++)
          if (pat[y][x] == '#') p.Set(sx + x, sy + y, Black);
    }

    /// <summary>A small pile of loosened material in the item's chip colour.</summary>
    public static void Heap(PixelPaint p, int sx, int sy, string item, float b)
    {
      var c = Shade(Chip(item), b);
      // hi is the darker tone, shaded at 60% of b.
      var hi = Shade(Chip(item), b * .6f);
      p.HLine(sx + 1, sy + Tile - 1, 6, hi);
      p.HLine(sx + 2, sy + Tile - 2, 4, c);
      p.Set(sx + 3, sy + Tile - 3, c);
      p.Set(sx + 4, sy + Tile - 3, hi);
    }

    /// <summary>
    /// Unlisted items get grey.
    /// </summary>
    public static Color32 Chip(string item) => item switch
    {
      "IronOre" => C(0xB06A30),
      "CopperOre" => C(0x3F8A5A),
      "SilverOre" => C(0xA8B0C0),
      "LeadOre" => C(0x6A7488),
      "GoldOre" => C(0xF0C840),
      "NativeSilver" => C(0xE8ECF0),
      "Pyrite" => C(0xC8B050),
      "Amethyst" => C(0x8A5AB0),
      "PottersClay" => C(0x8E7C5C),
      "Stone" => C(0x6A6670),
      "Firewood" => C(0x7A5A34),
      _ => C(0x9A9A9A),
    };

    // The miner at pixel scale: hood, skin, smock, belt, lamp, legs and boots.
    // Rows read top to bottom.
    static readonly string[] Body = {
      "..HHH.", ".HHHHH", ".HHHSS", ".HHHHS", "DDDDDD", "BDDDDD", "BDYDDD", "BDDDD.", ".L..L.", ".K..K.",
    };
    static readonly string[] Walk2 = {
      // the walking frame: legs and boots drawn together
      "..HHH.", ".HHHHH", ".HHHSS", ".HHHHS", "DDDDDD", "BDDDDD", "BDYDDD", "BDDDD.", "..LL..", "..KK..",
    };

    /// <summary>The miner standing on (fx, fy), mirrored for facing, or lying
    /// on his side when down. A swing from 0 to 1 draws the pickaxe arcing
    /// along digDir.</summary>
    public static void Miner(PixelPaint p, int fx, int fy, int facing, int frame, float b, Color32 hood, bool lampLit, float swing, Vector2 digDir, bool down)
    {
      // Odd frames draw the walking pose.
      var rows = frame % 2 == 1 ? Walk2 : Body;
      // Ten rows from fy - 10, so the boots sit on row fy - 1.
      int top = fy - Body.Length;
      // Centres the 6-wide sprite on fx.
      int x0 = fx - Body[0].Length / 2;
      // lying down: hood, smock and boots in a 10x3 strip
      if (down)
      {
        for (int i = 0; i < 10; i++)
        {
          for (int y = 0; y < 3; y++)
          {
            var c = i < 3 ? hood : i < 8 ? Smock : Boot;
            p.Set(fx - 5 + i, fy - 3 + y, Shade(c, b));
          }
        }
        return;
      }
      for (int i = 0; i < rows.Length; i++)
        {
          var row = rows[i];
          for (int j = 0; j < Body[0].Length; j++)
          {
            // Facing left reads each row from the right, which mirrors the sprite.
            char col = row[facing < 0 ? Body[0].Length - 1 - j : j];
            Color32 c;
            switch (col)
            {
              case 'H': c = hood; break;
              case 'S': c = Skin; break;
              case 'D': c = Smock; break;
              case 'B': c = Leather; break;
              case 'L': c = Legs; break;
              case 'K': c = Boot; break;
              case 'Y': c = lampLit ? LampGlow : C(0x5A5040); break;
              // Any other character, such as '.', leaves the pixel as it is.
              default: continue;
            }
            // A lit lamp is not shaded, so it shows at full colour in any light.
            p.Set(x0 + j, top + i, col == 'Y' && lampLit ? c : Shade(c, b));
          }
        }
      // the pickaxe: a haft with an iron head, rotated away from the dig
      // direction by the swing arc
      if (swing >= 0f)
      {
        // With no usable dig direction the pick points the way the miner faces.
        var d = digDir.sqrMagnitude > .01f ? digDir.normalized : new Vector2(facing, 0);
        // The arc is 0 at swing 0 and 1 and peaks at 0.9 radians at swing 0.5.
        float arc = Mathf.Sin(swing * Mathf.PI) * .9f;
        var hand = Rotate(d, facing * -arc);
        for (int i = 0; i <= 6; i++)
        {
          // Seven pixels out from the hand at row top + 5: the first five are haft, the last two
          // iron.
          var pp = new Vector2(fx + facing, top + 5f) + hand * i;
          p.Set(Mathf.RoundToInt(pp.x), Mathf.RoundToInt(pp.y), Shade(i < 5 ? Haft : Iron, b));
        }
        var tip = new Vector2(fx + facing, top + 5f) + hand * 6;
        // a blunt head: three pixels across
        var perp = new Vector2(-hand.y, hand.x);
        // One iron pixel on each side of the tip, across the haft, makes the head three wide.
        p.Set(Mathf.RoundToInt(tip.x + perp.x), Mathf.RoundToInt(tip.y + perp.y), Shade(Iron, b));
        p.Set(Mathf.RoundToInt(tip.x - perp.x), Mathf.RoundToInt(tip.y - perp.y), Shade(Iron, b));
      }
    }

    static Vector2 Rotate(Vector2 v, float a)
    {
      return new Vector2(v.x * Mathf.Cos(a) - v.y * Mathf.Sin(a), v.x * Mathf.Sin(a) + v.y * Mathf.Cos(a));
    }
  }
}
