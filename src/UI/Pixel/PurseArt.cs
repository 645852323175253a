using System;
using UnityEngine;
using Games;
using static UI.Pixel.GameArt;

namespace UI.Pixel
{
  /// <summary>
  ///   The purse screen, painted as pixel art. The purse hangs from a belt
  ///   in the middle of the plate, with what is in it lying inside, and the
  ///   player's hand reaches in over it. The panel on the right shows the
  ///   wearer's face and eye, an unease bar, how she stands and an
  ///   hourglass of the time left. Below it, a tray holds what has been
  ///   taken. Key hints run along the foot.
  /// </summary>
  public static class PurseArt
  {
    // ─── geometry ─────────────────────────────────────────────────────

    /// <summary>Size of the plate in pixels.</summary>
    public const int W = 252, H = 170;
    
    /// <summary>Centre line of the purse.</summary>
    public const int Cx = 84;
    
    /// <summary>Top of the belt.</summary>
    public const int BeltY = 20;

    /// <summary>Top of the mouth; everything from here down is the purse.</summary>
    public const int MouthY = 42;

    /// <summary>
    /// The panel spans 172..245, leaving 6 px at the right. The eye box is 6..47, the unease bar
    /// 52..56 and the hourglass 59..69. The tray is 76..129, with its note from 134.
    /// </summary>
    const int PanelX = 172, PanelW = 74;
    const int EyeY = 6, EyeH = 42;
    const int TrayY = 76, TrayH = 54;

    // ─── the purse's profile ─────────────────────────────────────────
    //
    // Inner is the half-width of the opening at a depth; Outer is the
    // half-width of the wall around it.

    public struct Shape
    {
      /// <summary>
      /// Style 0 is the drawstring pouches and 1 is the girdle and dyed purses, which have straight
      /// sides and a notched hem; anything else is drawn as the silk purse. Neck and Belly are
      /// half-widths in pixels, and NeckAt and NeckLen are rows. Square runs from 0 (round bottom)
      /// to 1 (flat). Depth is the rows of opening, and Wall is the thickness around and below it.
      /// </summary>
      public int Style;
      public float Neck, Belly, Frill, NeckAt, NeckLen, Square;
      public int Depth, Wall;
    }

    /// <summary>
    /// Styles 1 and 2 leave Frill and NeckAt at 0, which is what makes Inner skip the frill for
    /// them.
    /// </summary>
    public static Shape ShapeOf(PurseKind kind)
    {
      switch (kind)
      {
        case PurseKind.Rag:    return new Shape { Style = 0, Neck = 14.5f, Belly = 26f, Frill = 5f, NeckAt = 6f,  NeckLen = 6f, Square = .20f, Depth = 66, Wall = 4 };
        case PurseKind.Pouch:  return new Shape { Style = 0, Neck = 12f,   Belly = 25f, Frill = 5f, NeckAt = 6f,  NeckLen = 8f, Square = .25f, Depth = 70, Wall = 5 };
        case PurseKind.Girdle: return new Shape { Style = 1, Neck = 10.5f, Belly = 30f,              NeckLen = 8f, Square = .85f, Depth = 64, Wall = 6 };
        case PurseKind.Fine:   return new Shape { Style = 1, Neck = 9f,    Belly = 28f,              NeckLen = 9f, Square = .70f, Depth = 66, Wall = 6 };
        default:               return new Shape { Style = 2, Neck = 8f,    Belly = 24f,              NeckLen = 10f, Square = .30f, Depth = 72, Wall = 5 };
      }
    }

    public static string NameOf(PurseKind kind)
    {
      switch (kind)
      {
        case PurseKind.Rag: return "Linen pouch";
        case PurseKind.Pouch: return "Leather pouch";
        case PurseKind.Girdle: return "Girdle purse";
        case PurseKind.Fine: return "Dyed purse";
        default: return "Silk purse";
      }
    }

    /// <summary>Tray slots, two rows of four, in screen coords.</summary>
    public static Vector2 SlotAt(int k) => new Vector2(184 + (k % 4) * 17, 89 + (k / 4) * 19);

    /// <summary>Inner half-width of the opening at screen-depth y (0..Depth).</summary>
    public static float Inner(in Shape s, float y)
    {
      // Above the mouth this returns the top width plus 3, wider than any row inside.
      if (y < 0) return s.Neck + s.Frill + 3f;
      // From Depth down the opening is closed. Callers treat a width under 0.5 as solid wall.
      if (y >= s.Depth) return 0f;

      // Over the first NeckAt rows the frill eases from Neck + Frill down to Neck. Styles 1 and 2
      // leave NeckAt at 0, so this never runs for them and their neck band starts at row 0.
      if (y < s.NeckAt) return s.Neck + s.Frill * (1f - Smooth(y / s.NeckAt));
      float mouthEnd = s.NeckAt + s.NeckLen;
      if (y < mouthEnd) return s.Neck;
      // Below the neck band the body widens to Belly over `swell` rows. Style 0 swells over 35% of
      // what is left: Rag has mouthEnd 12 and Depth 66, so 54 × 0.35 ≈ 18.9 rows.
      return Body(in s, y, mouthEnd, s.Style == 1 ? 7f : s.Style == 2 ? 22f : (s.Depth - mouthEnd) * 0.35f, s.Neck);
    }

    static float Body(in Shape s, float y, float top, float swell, float from)
    {
      // Smooth clamps, so past top + swell the width holds at Belly.
      float w = from + (s.Belly - from) * Smooth((y - top) / swell);
      float t = (y - top) / (s.Depth - top);
      // The tail is the bottom share of the depth that rounds off: 42% at Square 0 and 14% at
      // Square 1. For Pouch, at Square 0.25, it is 0.42 − 0.28 × 0.25 = 0.35.
      float tail = Mathf.Lerp(.42f, .14f, s.Square);
      if (t > 1f - tail)
      {
        float u = (t - (1f - tail)) / tail;
        // Square blends a round bottom (a quarter circle) with a flat one (1 − u⁵ stays near 1
        // until close to the end). Both reach 0 at u = 1, so every profile closes at Depth.
        w *= Mathf.Lerp(
          Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)),
          1f - Mathf.Pow(u, 5f), s.Square);
      }
      return w;
    }

    static float Outer(in Shape s, float y)
    {
      int end = s.Depth + s.Wall;
      // The wall runs Wall rows past the opening, so 0..Depth+Wall is squeezed onto 0..Depth
      // before the inner profile is read. For Rag, end is 70, so y = 35 reads the profile at 33.
      // At y = 70 it reads 66, where Inner is 0 and only the wall's width remains.
      float yy = Mathf.Clamp(y, 0f, end) * s.Depth / end;
      if (s.Style == 1)
      {
        // The top rows of a girdle-style purse pull in a little.
        float flare = (y < 3f ? (3f - y) * 0.8f : 0f);
        // Girdle-style sides are not the opening plus a wall. Body with a swell of 0.01 is at
        // Belly from the first row, so the sides run straight until the tail. The flare takes 2.4
        // px off row 0, 1.6 off row 1 and 0.8 off row 2.
        return Body(in s, yy, 0f, 0.01f, s.Belly) + s.Wall - flare;
      }
      return Inner(in s, yy) + s.Wall;
    }

    /// <summary>
    ///   Sideways shift of the purse at a depth: the body offset plus a
    ///   swing that grows with depth.
    /// </summary>
    public static float Offset(in Shape s, float y, float body, float swing)
    {
      // The swing pivots 22 rows above the mouth, which is the belt top (MouthY − BeltY = 22), so
      // g is 0 there and 1 at the bottom of the opening. For Depth 66 the mouth gets 22/88 = 0.25
      // of the swing, and y = 44 gets 0.75.
      float g = (22f + y) / (22f + s.Depth);
      return body + swing * g;
    }

    static float Smooth(float t)
    {
      t = Mathf.Clamp01(t);
      return t * t * (3f - 2f * t);
    }

    // ─── palette ───────────────────────────────────────────────────────

    static readonly Color32 Black = new Color32(18, 12, 11, 255);
    static readonly Color32 Shade = new Color32(0, 0, 0, 110);

    struct Stuff
    {
      public Color32[] Tone;       // dark -> lit, five steps
      public Color32 Lining;
      public Color32 Work, WorkLight;
    }

    static Color32 C(int rgb) => new Color32((byte)(rgb >> 16), (byte)((rgb >> 8) & 255), (byte)(rgb & 255), 255);
    static Color32[] Ramp(params int[] rgb) { var o = new Color32[rgb.Length]; for (int i = 0; i < rgb.Length; i++) o[i] = C(rgb[i]); return o; }

    static Stuff StuffOf(PurseKind kind)
    {
      switch (kind)
      {
        case PurseKind.Rag: return Linen;
        case PurseKind.Pouch: return Plain;
        case PurseKind.Girdle: return Cowhide;
        case PurseKind.Fine: return Madder;
        default: return Silk;
      }
    }

    static readonly Stuff Linen   = new Stuff { Tone = Ramp(0x2C261E, 0x5A5040, 0x7E725C, 0x9C8E72, 0xB8AA8A), Lining = C(0x2A241C), Work = C(0x5E5040), WorkLight = C(0xC8B896) };
    static readonly Stuff Plain   = new Stuff { Tone = Ramp(0x1E1009, 0x452816, 0x643C22, 0x80502E, 0x9C683E), Lining = C(0x24160E), Work = C(0x3A2214), WorkLight = C(0xB4864E) };
    static readonly Stuff Cowhide = new Stuff { Tone = Ramp(0x170C07, 0x341D12, 0x4C2C1A, 0x663C24, 0x80502E), Lining = C(0x1E120C), Work = C(0xB08A5A), WorkLight = C(0xD8B47E) };
    static readonly Stuff Madder  = new Stuff { Tone = Ramp(0x1E0807, 0x4A1412, 0x6A1E1A, 0x8A2C24, 0xA84234), Lining = C(0x200C0A), Work = C(0x3A0C0A), WorkLight = C(0xD8B468) };
    static readonly Stuff Silk    = new Stuff { Tone = Ramp(0x0C1020, 0x18223E, 0x26365E, 0x344A7E, 0x4A64A0), Lining = C(0x2E0E12), Work = C(0xC8962E), WorkLight = C(0xFFE08A) };

    static readonly Color32[] BeltTone = Ramp(0x140B07, 0x2A180E, 0x3E2414, 0x52321C, 0x684226);
    static readonly Color32[] Iron     = Ramp(0x18181C, 0x44444C, 0x6E6E78, 0x9A9AA4, 0xD0D0D8);
    static readonly Color32[] Gilt     = Ramp(0x3A2408, 0x7A5418, 0xB8862C, 0xE8C058, 0xFFF0A8);
    static readonly Color32[] Brass    = Ramp(0x2E1C0C, 0x6A4A1E, 0xA8803A, 0xD4B066, 0xF2E2A8);
    static readonly Color32[] Hemp     = Ramp(0x2A2014, 0x5A4A2E, 0x857048, 0xA89066);
    static readonly Color32[] Thong    = Ramp(0x140A06, 0x3A2414, 0x5A3A22, 0x7A5232);
    static readonly Color32[] Skin     = Ramp(0x4A2418, 0x8A4E36, 0xB8775A, 0xD89C7A, 0xEEC0A0);
    static readonly Color32[] Wool     = Ramp(0x1A1410, 0x352A20, 0x4C3E30, 0x635242, 0x7C6A56);

    // ─── assembly ──────────────────────────────────────────────────────

    public struct View
    {
      public PurseKind Kind;
      public Wearer Mark;
      public int Seed;
      public float T;

      public float Body, Swing, Bob;

      /// <summary>What lies in the purse, and where each lies (x from the centre line, y in depth).</summary>
      public PurseThing[] Inside;
      public Vector2[] Rest;
      public int Chosen;
      public PurseThing Held;
      public Vector2 HeldAt;

      /// <summary>Your hand, screen coords.</summary>
      public Vector2 Hand;
      public bool Pinching;
      public float HandShown;       // 0..1 arrive/leave

      /// <summary>How far the fabric is pressed out on each side, and over which rows.</summary>
      public float PressLeft, PressRight;
      public int PressFrom, PressTo;

      /// <summary>Vigilance 0..1, and whether the wearer has caught you.</summary>
      public float Unease;
      public float Open;            // lid wariness 0 (shut) .. 1 (fully awake)
      public float Gaze;            // the iris's lean
      public bool Asleep, Caught;
      public float TimeLeft;
      public bool Hurried;
      public string Said;
      public float SaidAge;

      /// <summary>What has been taken, shown on the tray.</summary>
      public PurseThing[] Taken;
      public int Coin;

      public PurseThing Flying;
      public Vector2 FlyFrom, FlyTo;
      public float FlyT;

      /// <summary>Motes shaken loose at the press, 0..1.</summary>
      public float Scrape;
      public float Pop;
      public float Flash;
      public float Shake;

      public string Caption;
      public string KeyA, DoesA, KeyB, DoesB, KeyC, DoesC;
    }

    public static PixelPaint Paint(in View v)
    {
      var p = new PixelPaint(W, H);
      var s = ShapeOf(v.Kind);
      var stuff = StuffOf(v.Kind);
      int bob = Mathf.RoundToInt(v.Bob);
      // A fast sideways jolt of up to 3 px per unit of Shake, rounded to whole pixels. It moves
      // the belt, purse, things and hand, but not the panel.
      int shake = Mathf.RoundToInt(Mathf.Sin(v.T * 75f) * v.Shake * 3f);

      // Marks which plate pixels show the lining. Purse fills it, and the hand layer is clipped to
      // it below the mouth.
      var mouthMask = new bool[W * H];

      // Order matters. The belt comes first, then the back loops, then the body over them, then
      // what lies inside. This way the purse covers the loop ends and things sit on the lining.
      Belt(p, in v, bob, shake);
      BehindHangings(p, in v, in s, in stuff, bob, shake);
      Purse(p, in v, in s, in stuff, bob, shake, mouthMask);

      // Things lying in the purse.
      for (int k = 0; v.Inside != null && k < v.Inside.Length; k++)
      {
        // Empty slots are skipped. Rest is read at the same index, so it must be at least as long
        // as Inside.
        if (v.Inside[k] == null) continue;
        var size = SizeOf(v.Inside[k].Look);
        float depth = v.Rest[k].y;
        // Rest.x is measured from the swung centre line at that depth, so things sway with the
        // purse. Rest.y is the depth of the thing's top edge, not its middle.
        int x = Mathf.RoundToInt(Cx + shake + Offset(in s, depth, v.Body, v.Swing) + v.Rest[k].x - size.x * 0.5f);
        int y = MouthY + bob + Mathf.RoundToInt(depth);
        // The chosen thing is lit only while nothing is held; the rest are dimmed to 0.78.
        bool chosen = k == v.Chosen && v.Held == null;
        Thing(p, v.Inside[k], x, y, chosen ? 1f : 0.78f);
        // The outline blinks, on for 0.55 s of every 0.8 s.
        if (chosen && Mathf.Repeat(v.T, 0.8f) < 0.55f) Outline(p, v.Inside[k], x, y, Gilt[3]);
      }

      // The thing in the hand, with the hand, on a layer of its own.
      var top = new PixelPaint(W, H);
      if (v.Held != null)
      {
        var size = SizeOf(v.Held.Look);
        // HeldAt.x is already a screen x, unlike Rest.x, while HeldAt.y is still a depth below the
        // mouth.
        int x = Mathf.RoundToInt(v.HeldAt.x - size.x * 0.5f) + shake;
        int y = MouthY + bob + Mathf.RoundToInt(v.HeldAt.y);
        Thing(top, v.Held, x, y, 1f);
      }
      // At HandShown 0 the hand is not drawn. As HandShown rises to 1, the hand slides down from
      // 50 px above its spot.
      if (v.HandShown > 0f)
        Hand(top, v.Hand + new Vector2(shake, bob - (1f - v.HandShown) * 50f), v.Pinching);

      // Below the mouth the layer only shows inside the opening, tinted by
      // the lining; the hangings then close over it, and the part above the
      // mouth is drawn on top.
      int mouthBase = MouthY + bob;
      // Below the mouth, the hand layer shows only where mouthMask is set, so the wall hides the
      // hand. The lining tint grows from 0.12 at the mouth to 0.42 a full Depth down.
      for (int y = mouthBase; y < H; y++)
      for (int x = 0; x < W; x++)
      {
        var px = top.Px[y * W + x];
        if (px.a != 0 && mouthMask[y * W + x])
          p.Blend(x, y, Color32.Lerp(px, stuff.Lining, 0.12f + Mathf.Clamp01((y - mouthBase) / (float)s.Depth) * 0.3f));
      }
      // Drawn after the masked layer, so rims, cords and straps cover the hand inside the purse.
      // It comes before the part above the mouth so that the wrist lies over them.
      Hangings(p, in v, in s, in stuff, bob, shake);
      for (int y = 0; y < mouthBase; y++)
      for (int x = 0; x < W; x++)
        if (top.Px[y * W + x].a > 0) p.Blend(x, y, top.Px[y * W + x]);

      // Motes at the pressed rows.
      if (v.Scrape > 0f && v.PressFrom <= v.PressTo)
        Motes(p, in v, in s, bob, shake);

      // The eye and its tray.
      Eye(p, in v);
      Cloth(p, in v);

      // A flying thing arcs from where it left, with a glint there.
      if (v.Flying != null && v.FlyT < 1f)
      {
        float t = Smooth(v.FlyT);
        // The thing eases along a straight line and lifts by a half sine, 24 px high at
        // mid-flight.
        var end = Vector2.Lerp(v.FlyFrom, v.FlyTo, t) + new Vector2(0, -Mathf.Sin(t * Mathf.PI) * 24f);
        var size = SizeOf(v.Flying.Look);
        Thing(p, v.Flying, Mathf.RoundToInt(end.x - size.x * 0.5f), Mathf.RoundToInt(end.y - size.y * 0.5f), 1f);
        // The glint shows over the first 30% of the flight and shrinks as it goes.
        if (v.FlyT < 0.3f) Glint(p, Mathf.RoundToInt(v.FlyFrom.x), Mathf.RoundToInt(v.FlyFrom.y), 1f - v.FlyT / 0.3f);
      }

      Foot(p, in v);

      // One red flash over everything drawn.
      if (v.Flash > 0f)
        for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++)
          if (p.Px[y * W + x].a > 0)
            p.Blend(x, y, new Color32(0xD0, 0x30, 0x24, (byte)(v.Flash * 80f)));

      return p;
    }

    static void Belt(PixelPaint p, in View v, int bob, int shake)
    {
      int y = BeltY + bob;
      int nail = Mathf.RoundToInt(v.Body) + shake;
      for (int x = 4; x < 164; x++)
      {
        // e is 0 at both ends (x = 4 and 163) and reaches 1 at 16 px in, so the belt dithers in at
        // each end.
        float e = Mathf.Min(x - 4, 163 - x) / 16f;
        for (int row = 0; row < 9; row++)
        {
          if (e < 1f && !Dither(x, y + row, e)) continue;
          var tone = row == 0 || row == 8 ? BeltTone[0] : row == 7 ? BeltTone[1]
            : row == 1 ? BeltTone[4]
            : BeltTone[(PixelPaint.Hash((x - nail) / 3, row, 9) > 0.8f) ? 2 : 3];
          // Studs go every 4 px counted from the nail, so they move with the body. The double
          // modulo keeps the phase positive left of the nail.
          if ((row == 2 || row == 6) && ((x - nail) % 4 + 4) % 4 == 0) tone = C(0xB08A5A);
          p.Set(x, y + row, tone);
        }
        if (e < 1f && !Dither(x, y + 9, e)) continue;
        p.Blend(x, y + 9, Shade);
      }
    }

    // ─── the body of the purse ─────────────────────────────────────────

    /// <summary>
    ///   Drop shadow first, then the body row by row: the lining inside the
    ///   opening (marked in `inside`), and the wall around it, shaded by its
    ///   distance from the edges and patterned by its kind. The pressed rows
    ///   are widened by the press on each side.
    /// </summary>
    static void Purse(PixelPaint p, in View v, in Shape s, in Stuff stuff, int bob, int shake, bool[] inside)
    {
      int total = s.Depth + s.Wall;

      // Ground shadow first.
      for (int y = 0; y < total; y++)
      {
        // The ground shadow is the outer profile shifted 3 px right and 3 px down.
        float w = Outer(in s, y);
        float mid = Cx + shake + Offset(in s, y, v.Body, v.Swing) + 3f;
        for (int x = Mathf.FloorToInt(mid - w); x <= Mathf.CeilToInt(mid + w); x++)
          if (!Notched(in s, x - mid + 3f, y)) p.Blend(x, MouthY + bob + y + 3, Shade);
      }

      for (int y = 0; y < total; y++)
      {
        float outer = Outer(in s, y);
        float inn = y < s.Depth ? Inner(in s, y) : 0f;
        float xOff = Cx + shake + Offset(in s, y, v.Body, v.Swing);
        int row = MouthY + bob + y;

        // Rows PressFrom..PressTo are pushed out; when PressFrom > PressTo, no row is.
        bool hole = y >= v.PressFrom && y <= v.PressTo;
        float dl = hole ? v.PressLeft : 0f, dr = hole ? v.PressRight : 0f;

        // The press moves both the outer and the inner edge, so the wall keeps its thickness where
        // it bulges.
        int x0 = Mathf.RoundToInt(xOff - outer - dl), x1 = Mathf.RoundToInt(xOff + outer + dr);
        float intL = xOff - inn - dl, intR = xOff + inn + dr;

        for (int x = x0; x <= x1; x++)
        {
          if (Notched(in s, x - xOff, y)) continue;
          // Rows where the opening is under half a pixel wide are solid wall.
          bool isIn = inn > 0.5f && x > intL && x < intR;
          if (isIn)
          {
            // The mask is written only for on-plate pixels, since an x off the edge would index
            // into the next row.
            if (p.In(x, row)) inside[row * W + x] = true;
            p.Set(x, row, Lining(in stuff, x - xOff, y, inn, s, v.Seed));
            continue;
          }

          float fromOut = x < xOff ? x - x0 : x1 - x;
          float fromIn = inn > 0.5f ? (x < xOff ? intL - x : x - intR) : 99f;
          bool anyBelow = y == total - 1 || Notched(in s, x - xOff, y + 1);
          // Light falls from the left. Tone 0 is the outline on the outer edge and on the last
          // row, or the row above a notch. Tone 1 runs along the opening. Tone 4 is the top row,
          // row 1 of girdle-style purses and the second pixel in on the left. After that, tone 3
          // is the left half and 2 the right.
          int tone = fromOut < 1f || anyBelow ? 0 : fromIn < 1f ? 1
            : y == 0 || (y == 1 && s.Style == 1) || (fromOut < 2 && x < xOff) ? 4
            : x < xOff ? 3 : 2;

          var c = stuff.Tone[tone];

          // The kind's own pattern, in the fabric.
          c = Work(v.Kind, in stuff, c, tone, x - Mathf.RoundToInt(xOff), y, fromOut, fromIn, in s);
          p.Set(x, row, c);
        }
      }
    }

    static bool Notched(in Shape s, float dx, int y)
    {
      if (s.Style != 1) return false;
      int total = s.Depth + s.Wall;
      // Only girdle-style purses are notched. Their bottom rows are cut away within 8 px of the
      // centre line, up to 4 rows deep at the centre. At dx = 4 the fall is 3, so the last 3 rows
      // go.
      float fall = 4f * Mathf.Clamp01(1f - dx * dx / 64f);
      return y > total - 1 - fall;
    }

    /// <summary>
    ///   The lining seen through the opening: a vein of brighter stuff that
    ///   wanders across it, darker near the top and at the sides, lighter
    ///   towards the bottom.
    /// </summary>
    static Color32 Lining(in Stuff stuff, float dx, int y, float inner, in Shape s, int seed)
    {
      if (y == 0) return stuff.Tone[1]; // the brim, in shadow

      // Two sines of the offset from the centre, phased by the seed, so each purse has its own
      // vein.
      float vein = Mathf.Sin(dx * 0.32f + seed) * 0.6f + Mathf.Sin(dx * 0.11f - seed * 0.7f) * 0.4f;
      float floor = Mathf.Clamp01(1f - y / 12f);
      // The lining is darkened by up to 0.5 in the top 12 rows and at the sides past 60% of the
      // half-width. It is lightened by up to 0.25 through the lower half.
      float depth = 0.45f + vein * 0.22f - floor * 0.5f
        + Mathf.Clamp01((y - s.Depth * 0.5f) / (s.Depth * 0.5f)) * 0.25f
        - Mathf.Clamp01(Mathf.Abs(dx) / Mathf.Max(1f, inner) - 0.6f) * 0.5f;

      var shadow = Color32.Lerp(stuff.Lining, Black, 0.45f);
      var shine = Color32.Lerp(stuff.Lining, stuff.Tone[2], 0.35f);

      // Above 0.6 the lining dithers towards shine and is fully shine at 0.85. Below 0.6 it
      // dithers from shadow up to lining.
      if (depth > 0.6f)
      {
        if (!Dither(Mathf.RoundToInt(dx) + 64, y, Mathf.Clamp01((depth - 0.6f) / 0.25f)))
          return stuff.Lining;
        return shine;
      }
      if (!Dither(Mathf.RoundToInt(dx) + 64, y, Mathf.Clamp01(depth / 0.6f))) return shadow;
      return stuff.Lining;
    }

    /// <summary>
    ///   The pattern each kind carries on its wall. `dx,y` is the spot from
    ///   the centre line and the top; fromOut and fromIn say how far it is
    ///   from the outer and inner edges. Outline tones are left alone.
    /// </summary>
    static Color32 Work(PurseKind kind, in Stuff stuff, Color32 c, int tone, int dx, int y, float fromOut, float fromIn, in Shape s)
    {
      // Tones 0 and 1 are the outline and the opening's edge, and patterns never touch them.
      if (tone <= 1) return c;
      switch (kind)
      {
        case PurseKind.Rag:
          // A coarse weave, and a patch low on the left.
          if ((dx + y) % 2 == 0 && PixelPaint.Hash(dx, y, 5) > 0.55f) return stuff.Tone[tone - 1];
          // The patch sits left of dx −16, between 55% and 82% of the depth, with a light stripe
          // every third row.
          if (dx < -16 && y > s.Depth * 0.55f && y < s.Depth * 0.82f)
            return (y % 3 == 0 && fromOut > 1) ? stuff.WorkLight : stuff.Work;
          break;
        case PurseKind.Pouch:
          // Worn nap at the neck.
          if (y < s.NeckAt + 2f) return (dx & 2) != 0 ? c : stuff.Tone[Mathf.Max(1, tone - 1)];
          // A stitch line a little in from the edge.
          if (Mathf.Abs(fromOut - 2.5f) < 0.5f && y % 3 == 0) return stuff.WorkLight;
          break;
        case PurseKind.Girdle:
          // A dark stitch line in from the edge, every other row.
          if (Mathf.Abs(fromOut - 2.5f) < 0.5f && y % 2 == 0) return stuff.Work;
          break;
        case PurseKind.Fine:
          // A bright line at the edge, and small stitched stars.
          if (Mathf.Abs(fromOut - 1.5f) < 0.5f && y % 2 == 0) return stuff.WorkLight;
          // Stars sit on a 6 px grid, with every other column of cells dropped by 3 rows. The +6
          // and modulo keep remainders non-negative left of the centre line, where C# % goes
          // negative.
          int sd = ((dx % 6) + 6) % 6;
          int sy = (((y + (dx / 6 & 1) * 3) % 6) + 6) % 6;
          if ((sd == 2 && (sy == 1 || sy == 3)) || (sy == 2 && (sd == 1 || sd == 3))) return stuff.Work;
          break;
        default:
          // A ribbed neck, a pale edge stitch, then a diagonal lattice.
          if (y < s.NeckLen + 6f)
          {
            if ((dx & 1) != 0) return c;
            return stuff.Tone[Mathf.Max(1, tone - 1)];
          }
          // td and tu are 0 on the two diagonals through every sixth pixel, which together form
          // the lattice.
          int td = ((dx + y) % 6 + 6) % 6, tu = ((dx - y) % 6 + 6) % 6;
          // The pale stitch goes on every fourth row within 2 px of the outer edge.
          if (fromOut < 2 && y % 4 == 0) return C(0xF4F0E4);
          if (td != 0 && tu != 0) return c;
          return tone >= 3 ? stuff.Work : stuff.WorkLight;
      }
      return c;
    }

    // ─── hangings: loops, labels, the drawstring ───────────────────────

    static void BehindHangings(PixelPaint p, in View v, in Shape s, in Stuff stuff, int bob, int shake)
    {
      // The girdle and dyed purses hang from two loops behind them.
      if (v.Kind != PurseKind.Girdle && v.Kind != PurseKind.Fine) return;
      // The loops run up to the belt over the unswung body, starting at the mouth Belly − 5 out on
      // each side. They are drawn before the purse so its body covers their lower ends.
      float xf = Cx + shake + Offset(in s, 0f, v.Body, v.Swing);
      float back = Cx + shake + v.Body;
      int my = MouthY + bob, by = BeltY + bob;
      for (int side = -1; side <= 1; side += 2)
      {
        float ex = s.Belly - 5f;
        Loop(p, xf + side * ex, back + side * ex, my, by, in stuff);
      }
    }

    static void Hangings(PixelPaint p, in View v, in Shape s, in Stuff stuff, int bob, int shake)
    {
      float xf = Cx + shake + Offset(in s, 0f, v.Body, v.Swing);
      float back = Cx + shake + v.Body;
      int my = MouthY + bob, by = BeltY + bob;

      // Where the drawstring passes through, and how far out its eyelets sit.
      float drawY = s.NeckAt + s.NeckLen * 0.5f;
      float ax = Cx + shake + Offset(in s, drawY, v.Body, v.Swing);
      float half = s.Neck + s.Wall;

      float top = Outer(in s, 0f);

      switch (v.Kind)
      {
        case PurseKind.Rag:
          Rim(p, xf, top, Inner(in s, 0f), my, in stuff, frayed: true);
          var label = new Vector2(back, by + 4);
          Cord(p, new Vector2(xf - top + 2, my + 1), label, Hemp);
          Cord(p, new Vector2(xf + top - 2, my + 1), label, Hemp);
          Blob(p, label, 3, Hemp);
          // The loose end hangs 11 px below the knot and swings against the purse.
          Cord(p, label, label + new Vector2(4f - v.Swing * 0.3f, 11f), Hemp);
          break;

        case PurseKind.Pouch:
          Rim(p, xf, top, Inner(in s, 0f), my, in stuff, frayed: false);
          int holeY = my + Mathf.RoundToInt(drawY);
          Holes(p, ax, half, holeY);
          Cord(p, new Vector2(ax - half + 1, holeY), new Vector2(back - 6, by + 2), Thong);
          Cord(p, new Vector2(ax + half - 1, holeY), new Vector2(back + 6, by + 2), Thong);
          // The seal hangs 13 px under the eyelets, also swinging against the purse.
          var seal = new Vector2(ax + half + 3f - v.Swing * 0.4f, holeY + 13);
          Cord(p, new Vector2(ax + half - 1, holeY), seal, Thong);
          Blob(p, seal + new Vector2(0, 2), 2, Ramp(0x6A5E48, 0xB8AB8C, 0xD8CCB0, 0xF4ECD8));
          break;

        case PurseKind.Girdle:
        case PurseKind.Fine:
          // A stitched seam across the rim, outside the opening.
          float inWidth = Inner(in s, 2f) + 1f;
          for (int x = Mathf.RoundToInt(xf - top) + 1; x < Mathf.RoundToInt(xf + top); x++)
            if (Mathf.Abs(x - xf) > inWidth) p.Set(x, my + 2, (x & 1) == 0 ? stuff.WorkLight : stuff.Tone[0]);

          // A strap with an iron buckle on the girdle purse; a gilt one and
          // tassels on the dyed purse.
          float sx = xf + top - 9f;
          if (v.Kind == PurseKind.Girdle)
            Strap(p, sx, my + 1, 18 + Mathf.RoundToInt(Mathf.Abs(v.Swing) * 0.3f), in stuff, Iron);
          else
          {
            Strap(p, sx, my + 1, 15, in stuff, Gilt);
            Tassels(p, in v, in s, bob, shake, Ramp(0x3A0C0A, 0x8A2C24, 0xC84A3A), Gilt);
          }
          break;

        // A gilt band round the mouth with knobs at its ends, a chain of
        // links up to the belt, and tassels.
        default:
          // The band's five rows start three rows above the mouth and overlap the rim. It reaches
          // 3 px past the wall on each side.
          const int band = 3;
          int bandY = my - band;
          int bx0 = Mathf.RoundToInt(xf - top - band), bx1 = Mathf.RoundToInt(xf + top + band);
          for (int x = bx0; x <= bx1; x++)
          {
            p.Set(x, bandY, Gilt[0]); p.Set(x, bandY + 1, Gilt[4]); p.Set(x, bandY + 2, Gilt[3]);
            p.Set(x, bandY + 3, Gilt[1]); p.Set(x, bandY + 4, Gilt[0]);
          }
          Blob(p, new Vector2(bx0 - 2, bandY + 2), 2, Gilt);
          Blob(p, new Vector2(bx1 + 2, bandY + 2), 2, Gilt);
          Blob(p, new Vector2(xf, bandY - 2), 2, Gilt);

          // Links up to the belt.
          var loop = new Vector2(xf, bandY - 4);
          var knot = new Vector2(back, by + 5);
          // Links sit at 1/6, 1/2 and 5/6 of the way from the band up to the knot.
          for (int k = 0; k < 3; k++)
            Link(p, Vector2.Lerp(loop, knot, (k + 0.5f) / 3f), Gilt);
          Tassels(p, in v, in s, bob, shake, Ramp(0x0C1020, 0x26365E, 0x4A64A0), Gilt);
          break;
      }
    }

    /// <summary>
    /// Here `top` is the centre x, `rim` the half-width and `open` the opening's half-width, which
    /// is left bare.
    /// </summary>
    static void Rim(PixelPaint p, float top, float rim, float open, int my, in Stuff stuff, bool frayed)
    {
      for (int x = Mathf.RoundToInt(top - rim); x <= Mathf.RoundToInt(top + rim); x++)
      {
        if (Mathf.Abs(x - top) < open - 0.5f) continue;
        p.Set(x, my, stuff.Tone[0]);
        p.Set(x, my + 1, stuff.Tone[x < top ? 4 : 3]);
        if (frayed && PixelPaint.Hash(x, 3, 11) > 0.7f) p.Set(x, my - 1, stuff.Tone[2]);
      }
    }

    static void Holes(PixelPaint p, float mid, float half, int y)
    {
      // Three eyelets on each side, 3 rows apart and 2.5 px in from the outer edge.
      for (int s = 0; s < 2; s++)
        for (int d = -1; d <= 1; d++)
          p.Set(Mathf.RoundToInt(mid + (s == 0 ? -1 : 1) * (half - 2.5f)), y + d * 3, Black);
    }

    static void Loop(PixelPaint p, float bottom, float topX, int my, int by, in Stuff stuff)
    {
      for (int y = by - 3; y <= my + 2; y++)
      {
        // t is 0 three rows above the belt and 1 at the mouth. It is clamped, so the two rows past
        // the mouth stay at the bottom end.
        var t = (y - (by - 3f)) / (my - (by - 3f));
        int x0 = Mathf.RoundToInt(Mathf.Lerp(topX, bottom, Mathf.Clamp01(t)) - 4f);
        for (int d = 0; d < 8; d++)
        {
          Color32 tone = d == 0 || d == 7 ? stuff.Tone[0] : d == 1 ? stuff.Tone[4] : stuff.Tone[3];
          // The three rows above the belt, where the loop folds over it, are flat.
          if (y <= by - 1) tone = d == 0 || d == 7 ? stuff.Tone[0] : stuff.Tone[2];
          p.Set(x0 + d, y, tone);
        }
        p.Blend(x0 + 8, y, Shade);
      }
    }

    static void Strap(PixelPaint p, float x, int y, int length, in Stuff stuff, Color32[] metal)
    {
      int mid = Mathf.RoundToInt(x);
      for (int r = 0; r < length; r++)
      {
        p.Set(mid - 2, y + r, stuff.Tone[0]);
        p.Set(mid - 1, y + r, stuff.Tone[4]);
        p.Set(mid, y + r, stuff.Tone[3]);
        p.Set(mid + 1, y + r, stuff.Tone[2]);
        p.Set(mid + 2, y + r, stuff.Tone[0]);
        p.Blend(mid + 3, y + r, Shade);
      }
      int by = y + length;
      p.Fill(mid - 3, by, 7, 6, metal[0]);
      p.Fill(mid - 2, by + 1, 5, 4, metal[3]);
      p.Fill(mid - 1, by + 2, 3, 2, metal[1]);
      p.Set(mid - 2, by + 1, metal[4]);
    }

    static void Tassels(PixelPaint p, in View v, in Shape s, int bob, int shake, Color32[] thread, Color32[] knot)
    {
      // Tassels hang at 90% of the depth, 2 px inside the outer edge on each side, with three
      // threads each.
      float drawY = s.Depth * 0.9f;
      float back = Cx + shake + Offset(in s, drawY, v.Body, v.Swing);
      float outer = Outer(in s, drawY);
      for (int side = -1; side <= 1; side += 2)
      {
        var at = new Vector2(back + side * (outer - 2), MouthY + bob + drawY + 2);
        float sway = -v.Swing * 0.3f;
        for (int s0 = -1; s0 <= 1; s0++)
          Cord(p, at + new Vector2(s0, 2), at + new Vector2(s0 * 1.5f + sway, 12), thread);
        Blob(p, at, 2, knot);
      }
    }

    /// <summary>A line of cord, screen coords.</summary>
    static void Cord(PixelPaint p, Vector2 a, Vector2 b, Color32[] tone)
    {
      // 1.5 steps per pixel of length leave no gaps on diagonals, and a zero-length cord still
      // sets its pixel. The ramp needs at least two tones.
      int steps = Mathf.CeilToInt(Vector2.Distance(a, b) * 1.5f) + 1;
      for (int i = 0; i <= steps; i++)
      {
        var at = Vector2.Lerp(a, b, i / (float)steps);
        int x = Mathf.RoundToInt(at.x), y = Mathf.RoundToInt(at.y);
        // The top two tones alternate in a checker, with the darkest one pixel to the right.
        p.Set(x, y, (x + y & 1) == 0 ? tone[tone.Length - 1] : tone[tone.Length - 2]);
        p.Set(x + 1, y, tone[0]);
      }
    }

    static void Blob(PixelPaint p, Vector2 at, int r, Color32[] tone)
    {
      for (int dy = -r; dy <= r; dy++)
      for (int dx = -r; dx <= r; dx++)
      {
        float d = dx * dx + dy * dy;
        if (d > r * r + 0.5f) continue;
        // Edge pixels take the darkest tone, and the upper-left of the inside takes the brightest.
        int tn = d > (r - .6f) * (r - .6f) ? 0 : dx + dy < -r * .6f ? tone.Length - 1 : tone.Length - 2;
        p.Set(Mathf.RoundToInt(at.x) + dx, Mathf.RoundToInt(at.y) + dy, tone[Mathf.Clamp(tn, 0, tone.Length - 1)]);
      }
    }

    /// <summary>One small chain link, a ring of eight pixels.</summary>
    static void Link(PixelPaint p, Vector2 at, Color32[] tone)
    {
      int x = Mathf.RoundToInt(at.x), y = Mathf.RoundToInt(at.y);
      p.Set(x - 1, y - 1, tone[3]);
      p.Set(x, y - 1, tone[4]);
      p.Set(x + 1, y - 1, tone[2]);
      p.Set(x - 1, y, tone[3]);
      p.Set(x + 1, y, tone[1]);
      p.Set(x - 1, y + 1, tone[2]);
      p.Set(x, y + 1, tone[1]);
      p.Set(x + 1, y + 1, tone[0]);
    }

    /// <summary>A few pale motes at the inner edge of the pressed side.</summary>
    static void Motes(PixelPaint p, in View v, in Shape s, int bob, int shake)
    {
      float mid = (v.PressFrom + v.PressTo) * 0.5f;
      float centre = Cx + shake + Offset(in s, mid, v.Body, v.Swing);
      float inner = Inner(in s, mid);
      for (int k = 0; k < 4; k++)
      {
        // Motes go to whichever side is pressed harder; a tie picks the right.
        float side = v.PressLeft > v.PressRight ? -1f : 1f;
        // As Scrape rises to 1, the spread shrinks from 6 px to 0 while the motes grow denser, so
        // they gather at the inner edge.
        float spread = (1f - v.Scrape) * 6f;
        int x = Mathf.RoundToInt(centre + side * (inner - 1f - spread * PixelPaint.Hash(k, 1, 7)));
        int y = MouthY + bob + Mathf.RoundToInt(mid - spread * PixelPaint.Hash(k, 2, 7) * 1.5f + k - 2f);
        if (Dither(x, y, v.Scrape)) p.Set(x, y, C(0xD8C8A8));
      }
    }

    /// <summary>A small cross of light that shrinks as `t` falls.</summary>
    static void Glint(PixelPaint p, int x, int y, float t)
    {
      // r runs from 5 at t = 1 down to 2. Below t = 0.5 the arm tips are dropped.
      int r = Mathf.RoundToInt(2f + t * 3f);
      Color32 c = Color32.Lerp(GoldLight, Color.white, t);
      for (int d = -r; d <= r; d++)
      {
        if (Mathf.Abs(d) > r - 1 && t < 0.5f) continue;
        p.Set(x + d, y, c);
        p.Set(x, y + d, c);
      }
    }

    // ─── hands ─────────────────────────────────────────────────────────
    //
    // Rows run from the wrist (top) to the fingertips. 'o' is the outline,
    // digits are Skin tones and '.' is empty.

    static readonly string[] HandClosed = {
      ".........o........",
      "....ooooo1ooo.....",
      "...o311111333o....",
      "...o133333211o....",
      "...o133333211o....",
      "...o133333211o....",
      "...o333333211o....",
      "...o333333221o....",
      "..o3333333321o....",
      "..o33333333321o...",
      "..o33333333332o...",
      ".o3333333333322o..",
      ".o33333333333222o.",
      ".o33333333333222o.",
      ".o33333333333221o.",
      ".o333333333332211o",
      ".o33333333333211o.",
      ".o33333333333211o.",
      ".o23333333332211o.",
      "o111133332222111o.",
      ".ooo11122111111o..",
      "...o11o11111111o..",
      "....oo.o11o111o...",
      "......o111o111o...",
      ".......oooo111o...",
      "..........o11o....",
      "...........oo.....",
      ".................."
    };

    static readonly string[] HandOpen = {
      "..................",
      "....ooooooo.......",
      "...o1331132o......",
      "...o3333321o......",
      "...o3333321o......",
      "...o3333322o......",
      "...o33333321o.....",
      "...o33333321o.....",
      "...o33333332o.....",
      "..o333333333o.....",
      "..o3333333333o....",
      ".o133333333333o...",
      ".o3333333333332o..",
      ".o33333333333321o.",
      ".o33333333333221o.",
      ".o33333333332111o.",
      ".o33333333321111o.",
      ".o33333333211o11o.",
      ".o1333333321oo11o.",
      "..o13333321o.o11o.",
      "...oo122221o.o11o.",
      ".....o11211o.o11o.",
      "......oo111o.o11o.",
      "........o21o.o11o.",
      "........o21o..oo..",
      ".........o21o.....",
      ".........o111o....",
      "..........o111o...",
      "...........oooo...",
      ".................."
    };

    /// <summary>
    ///   The point of each frame that is placed on the spot being pinched.
    /// </summary>
    static readonly Vector2 ClosedPinch = new Vector2(12.2f, 25.1f);
    /// <summary>
    /// Pinch points are in frame pixels from the top-left corner and measured to pixel edges, so
    /// 12.2 lies in column 12.
    /// </summary>
    static readonly Vector2 OpenPinch = new Vector2(14.1f, 25.8f);

    const int HandFade = 9;

    /// <summary>
    ///   Your hand, placed so its pinch point lands on `pinch`, with its
    ///   first `fade` rows dithered in. With a shadow colour, only its
    ///   silhouette is blended in that colour.
    /// </summary>
    public static void Hand(PixelPaint p, Vector2 pinch, bool closed, bool flipX = false, bool flipY = false, int fade = HandFade, Color32? shadow = null)
    {
      string[] rows = closed ? HandClosed : HandOpen;
      Vector2 from = closed ? ClosedPinch : OpenPinch;
      int pw = rows[0].Length, ph = rows.Length;
      // Flips mirror the pinch point as pw − x (edges), while pixels mirror as pw − 1 − c
      // (indices). Both put the same spot under `pinch`.
      int x0 = Mathf.RoundToInt(pinch.x - (flipX ? pw - from.x : from.x));
      int y0 = Mathf.RoundToInt(pinch.y - (flipY ? ph - from.y : from.y));
      for (int r = 0; r < ph; r++)
      for (int c = 0; c < pw; c++)
      {
        char ch = rows[r][c];
        int x = x0 + (flipX ? pw - 1 - c : c);
        int y = y0 + (flipY ? ph - 1 - r : r);
        if (ch == '.') continue;
        // The first `fade` rows thin out towards the wrist. With 9 rows, row 0 draws about 6% of
        // its pixels and row 8 about 94%. A fade of 0 draws every row solid.
        if (r < fade && !Dither(x, y, (r + 0.5f) / fade)) continue;
        if (shadow.HasValue) p.Blend(x, y, shadow.Value);
        else p.Set(x, y, ch == 'o' ? Skin[0] : Skin[ch - '0']);
      }
    }

    /// <summary>
    ///   Where the wrist of a hand pinching at `pinch` ends up, with the
    ///   same flips as Hand.
    /// </summary>
    public static Vector2 HandWrist(Vector2 pinch, bool closed, bool flipX = false, bool flipY = false)
    {
      Vector2 from = closed ? ClosedPinch : OpenPinch;
      // For the closed hand unflipped, the wrist lies at (8.5 − 12.2, 2 − 25.1) = (−3.7, −23.1)
      // from the pinch.
      Vector2 wrist = new Vector2(closed ? 8.5f : 7.5f, 2f);
      // Both sheets are 18 wide, so the open sheet's width serves for both; only the heights
      // differ.
      int pw = HandOpen[0].Length, ph = closed ? HandClosed.Length : HandOpen.Length;
      float dx = (flipX ? pw - wrist.x : wrist.x) - (flipX ? pw - from.x : from.x);
      float dy = (flipY ? ph - wrist.y : wrist.y) - (flipY ? ph - from.y : from.y);
      return pinch + new Vector2(dx, dy);
    }

    // ─── things ────────────────────────────────────────────────────────

    public static Vector2Int SizeOf(Trinket look)
    {
      switch (look)
      {
        // Three 6×4 coins at (0,4), (6,4) and (3,1) fill exactly 12×8.
        case Trinket.Coins: return new Vector2Int(12, 8);
        case Trinket.Ring: return new Vector2Int(10, 10);
        case Trinket.Key: return new Vector2Int(7, 19);
        case Trinket.Die: return new Vector2Int(9, 9);
        case Trinket.Seal: return new Vector2Int(9, 13);
        case Trinket.Comb: return new Vector2Int(16, 7);
        case Trinket.FireSteel: return new Vector2Int(14, 7);
        // Each size must match its sheet, since placing, the outline canvas and the tray all
        // centre by it. The default fits the 13×10 letter.
        default: return new Vector2Int(13, 10);
      }
    }

    static Color32[] MetalOf(int tier)
    {
      switch (tier)
      {
        case 0: return Ramp(0x3A1A0C, 0x7A4220, 0xB06A34, 0xD89A5A, 0xF4C890);
        case 1: return Ramp(0x2A2A32, 0x6A6C76, 0xA4A6B0, 0xD2D4DC, 0xF6F6FA);
        default: return Gilt;
      }
    }

    /// <summary>
    ///   A trinket at its own size, top-left at (x, y), dimmed by `light`.
    /// </summary>
    public static void Thing(PixelPaint p, PurseThing thing, int x, int y, float light)
    {
      switch (thing.Look)
      {
        case Trinket.Coins:
          // Three coins: two below, one on top.
          var m = MetalOf(thing.Tier);
          Rows(p, CoinRows, x + 0, y + 4, m, light, thing);
          Rows(p, CoinRows, x + 6, y + 4, m, light, thing);
          Rows(p, CoinRows, x + 3, y + 1, m, light, thing);
          break;
        case Trinket.Ring: RingThing(p, thing, x, y, light); break;
        case Trinket.Key: Rows(p, KeyRows, x, y, Iron, light, thing); break;
        case Trinket.Die: DieThing(p, thing, x, y, light); break;
        case Trinket.Seal: Rows(p, SealRows, x, y, Brass, light, thing); break;
        case Trinket.Comb: Rows(p, CombRows, x, y, Ramp(0x4A3E2A, 0x8A7A5A, 0xB4A47E, 0xD8CCAA, 0xF4ECD4), light, thing); break;
        case Trinket.FireSteel: Rows(p, SteelRows, x, y, Iron, light, thing); break;
        default: Rows(p, LetterRows, x, y, Ramp(0x6A5A40, 0xA8986E, 0xC8B890, 0xE4D8B4, 0xF8F0DC), light, thing); break;
      }
    }

    static readonly string[] CoinRows = {
      ".0000.",
      "034431",
      "023321",
      ".1111."
    };

    static readonly string[] KeyRows = {
      "..222..",
      ".2...2.",
      "2.....1",  // round head
      "3.....1",
      "2.....1",
      ".1...1.",
      "..131..",
      "...3...",
      "...2...",
      "...3...",
      "...2...",
      "...3...",
      "...2...",
      "...32..",
      "...3.1.",
      "...321.",
      "...2.1.",
      "...221.",
      "...1..."
    };

    static readonly string[] SealRows = {
      "...000...",
      "..03420..",   // knob
      "..02310..",
      "...010...",
      "...020...",
      "...010...",
      "...020...",
      "..00200..",
      ".0234320.",   // plate top
      "023444320",   // lit face
      "012333210",
      ".0111110.",   // plate bottom
      "..00000.."
    };

    static readonly string[] CombRows = {
      ".00000000000000.",  // spine
      "0344444444444430",
      "0233333333333320",
      "01.1.1.1.1.1.1.0",  // teeth
      "02.2.2.2.2.2.2.0",
      "01.1.1.1.1.1.1.0",
      ".0.0.0.0.0.0.0.."
    };

    static readonly string[] SteelRows = {
      "..0000000000..",
      ".034444444430.",
      "02210000001220",
      "021........120",
      "01..........10",
      ".0..........0.",
      ".............."
    };

    /// <summary>A folded letter with a red seal.</summary>
    static readonly string[] LetterRows = {
      "0000000000000",
      "0444444444440",
      "0423333333240",
      "0432333332340",
      "0433233323340",
      "04333rRr33340",
      "04333rrr33340",
      "0433333333340",
      "0422222222240",
      "0000000000000"
    };

    /// <summary>
    ///   A die seen face-on, lit from the upper left, showing five pips.
    /// </summary>
    static void DieThing(PixelPaint p, PurseThing thing, int x, int y, float light)
    {
      var d = thing.Die ?? Games.Die.Bone;
      var t = d.Tones;
      int last = t.Length - 1;
      for (int py = 0; py < 9; py++)
      for (int px = 0; px < 9; px++)
      {
        // The corners are cut. Pips go at the four (2|6, 2|6) crossings and the centre.
        if ((px == 0 || px == 8) && (py == 0 || py == 8)) continue;
        // Indices are capped at the ramp's last tone, so a die ramp shorter than five still draws.
        var c = px == 0 || py == 0 ? t[Mathf.Min(4, last)] :  // lit upper-left edges
          px == 8 || py == 8 ? t[Mathf.Min(1, last)] :         // shadow edges
          t[Mathf.Min(3, last)];
        if ((px == 2 || px == 6) && (py == 2 || py == 6) || (px == 4 && py == 4)) c = d.Pip;
        p.Set(x + px, y + py, Dim(c, light));
      }
    }

    static Color32 Dim(Color32 c, float light) =>
      light >= 1f ? c : Color32.Lerp(Black, c, light);

    /// <summary>Draws a row sheet: '.' is empty, digits pick a tone, R is red
    /// and r a darker red.</summary>
    static void Rows(PixelPaint p, string[] rows, int x, int y, Color32[] tone, float light, PurseThing thing)
    {
      for (int rr = 0; rr < rows.Length; rr++)
        for (int cc = 0; cc < rows[rr].Length; cc++)
        {
          char ch = rows[rr][cc];
          if (ch == '.') continue;
          Color32 c = ch == 'R' ? C(0xD04A3A)
            : ch == 'r' ? C(0x8A1C1C)
            : tone[Mathf.Clamp(ch - '0', 0, tone.Length - 1)];
          p.Set(x + cc, y + rr, Dim(c, light));
        }
    }

    /// <summary>
    ///   A ring: dark outer and inner rims, metal between, a bright upper-left
    ///   arc, and a stone on top above the lowest tier.
    /// </summary>
    static void RingThing(PixelPaint p, PurseThing thing, int x, int y, float light)
    {
      var tone = MetalOf(thing.Tier);
      const int S = 10;
      // The centre sits at row 5.5, low in the 10 px box, which leaves the top rows for the stone.
      var mid = new Vector2(4.5f, 5.5f);
      for (int py = 0; py < S; py++)
      for (int px = 0; px < S; px++)
      {
        var d = new Vector2(px, py) - mid;
        float r = d.magnitude;
        // The ring lies between radius 2.5 and 4.6, and its rims below 3 and above 4.1 are dark.
        if (r > 4.6f || r < 2.5f) continue;
        // Which way the light goes now.
        float upper = -(d.x + d.y) / r;
        int i = r > 4.1f || r < 3f ? 0 : upper > .5f ? 4 : upper > -.2f ? 3 : 2;
        p.Set(x + px, y + py, Dim(tone[i], light));
      }

      // The stone, at the top; the lowest tier has none.
      if (thing.Tier == 0) return;

      // A negative Seed gives a negative remainder, so it takes the last colour.
      var stone = thing.Seed % 3 == 0 ? C(0xB02030) : thing.Seed % 3 == 1 ? C(0x2A4AC0) : C(0x229A4A);
      p.Fill(x + 3, y, 4, 3, Dim(Color32.Lerp(stone, Black, .4f), light));
      p.Fill(x + 4, y, 2, 2, Dim(stone, light));
      p.Set(x + 4, y, Dim(Color32.Lerp(stone, Color.white, .7f), light));
    }

    /// <summary>An outline one pixel out, marking the chosen thing.</summary>
    static void Outline(PixelPaint p, PurseThing thing, int x, int y, Color32 c)
    {
      var size = SizeOf(thing.Look);
      var scratch = new PixelPaint(size.x + 2, size.y + 2);
      Thing(scratch, thing, 1, 1, 1f);
      for (int py = 0; py < scratch.H; py++)
        for (int pxx = 0; pxx < scratch.W; pxx++)
          if (scratch.Get(pxx, py).a <= 0 && (scratch.Get(pxx - 1, py).a > 0 || scratch.Get(pxx + 1, py).a > 0 || scratch.Get(pxx, py - 1).a > 0 || scratch.Get(pxx, py + 1).a > 0))
            p.Set(x - 1 + pxx, y - 1 + py, c);
    }

    // ─── the eye and its tray ──────────────────────────────────────────

    static void Eye(PixelPaint p, in View v)
    {
      int x = PanelX, y = EyeY;
      PixelDraw.Shadow(p, x, y, PanelW, EyeH, 2);
      p.Fill(x, y, PanelW, EyeH, C(0x1A1210));
      p.Frame(x, y, PanelW, EyeH, C(0x5A4030), 1);

      // The wearer's face fills the panel: skin as a lit ground, her
      // shoulders, her brow, and the eye.
      var skin = SkinOf(v.Seed);
      // cx is the panel's middle (74 / 2 = 37), while cy sits two rows below its middle.
      int cx = x + 37, cy = y + 21 + 2;
      float open = Mathf.Max(0f, v.Open);
      float lids = 8.5f * open;
      float uneasy = Mathf.Clamp01(v.Unease);
      // The brow starts to drop at unease 0.3 and is fully down at 0.8, and being caught adds 0.4.
      // Asleep, it never drops.
      float yawn = v.Asleep ? 0f : Smooth((uneasy - 0.3f) / 0.5f) + (v.Caught ? 0.4f : 0f);

      // The ground, lit from the left.
      for (int py = y + 1; py < y + EyeH - 1; py++)
      for (int px = x + 1; px < x + PanelW - 1; px++)
      {
        float ux = (px - cx) / 30f, uy = (py - cy) / 18f;
        // lit is highest left of centre and falls to the right and below. Above 0.62 it is flat
        // tone 3, and from 0.3 to 0.62 it dithers 2 into 1.
        float lit = 0.75f - ux * 0.35f - Mathf.Max(0f, uy) * 0.3f - ux * ux * 0.2f;
        int tone = lit > 0.62f ? 3 : Dither(px, py, Mathf.Clamp01((lit - 0.3f) / 0.32f)) ? 2 : 1;
        p.Set(px, py, skin[tone]);
      }

      // Shoulders.
      for (int py = cy - 10; py <= cy + 8; py++)
      for (int px = cx - 22; px <= cx + 22; px++)
      {
        // An ellipse reaching 22 px each side and 10 rows up and down, centred a row above cy,
        // dithered thinner towards its rim.
        float asym = (px - cx) / 22f * ((px - cx) / 22f) + ((py - cy + 1) / 10f) * ((py - cy + 1) / 10f);
        if (asym < 1f && Dither(px, py, (1f - asym) * 0.6f)) p.Set(px, py, skin[1]);
      }

      // The brow, which lowers as she grows uneasy.
      for (int px = cx - 19; px <= cx + 17; px++)
      {
        float u = (px - cx) / 18f;
        // Only the part right of u = −0.2 lowers, most at the right end. Fully uneasy and caught
        // (1.4), it sinks 8 px there.
        int fy = Mathf.RoundToInt(cy - 12 - (1 - u * u) * 3f + Mathf.Clamp01(u + 0.2f) * yawn * 6f);
        p.Set(px, fy, skin[0]);
        p.Set(px, fy + 1, C(0x2A1810));
        p.Set(px, fy + 2, px % 2 == 0 ? C(0x2A1810) : skin[0]);
      }

      // Shut, a lid line with lashes; open, an iris that follows her gaze.
      if (lids < 0.8f)
      {
        // lids under 0.8, an Open below about 0.094, count as shut.
        for (int px = cx - 16; px <= cx + 16; px++)
        {
          float u = (px - cx) / 17f;
          int lt = cy + Mathf.RoundToInt((1 - u * u) * 2.5f);
          p.Set(px, lt, C(0x2A1810));
          p.Set(px, lt - 1, skin[4]);
          // Lashes.
          if (px % 4 == 0 && Mathf.Abs(u) < 0.85f) p.Set(px - 1, lt + 1, C(0x2A1810));
        }
      }
      else
      {
        var iris = IrisOf(v.Seed);
        // Unease pulls the iris back to the centre; at 0, Gaze leans it up to 9 px. Asleep, it
        // stays centred.
        float look = v.Asleep ? 0f : v.Gaze * (1f - uneasy) * 9f;
        // Caught, the pupil narrows from 2.6 to 1.6.
        float r = v.Caught ? 1.6f : 2.6f;
        for (int py = cy - 10; py <= cy + 9; py++)
        for (int px = cx - 17; px <= cx + 17; px++)
        {
          float u = (px - cx) / 17f;
          if (Mathf.Abs(u) >= 1f) continue;
          // over and under are the lid edges, in rows from cy. Fully open (lids 8.5), the middle
          // of the eye sits at −9.5 and about +7.1.
          float over = -lids * Mathf.Pow(1 - u * u, .8f) - 1f;
          float under = lids * .72f * Mathf.Pow(1 - u * u, .9f) + 1f;
          int ydy = py - cy;
          if (ydy < over || ydy > under) continue;

          float dx = px - cx - look, dy = ydy + 1;
          float dist = Mathf.Sqrt(dx * dx + dy * dy);
          Color32 c = Mathf.Abs(u) > .75f || ydy < over + 1.5f ? C(0xB8A898) : C(0xECE4D8);
          if (dist < 6.2f) c = dist > 5.2f ? Color32.Lerp(iris, Black, .5f) : dx + dy < -2 ? Color32.Lerp(iris, Color.white, .25f) : iris;
          if (dist < r) c = Black;
          // The catchlight stays 2 px up and left of the iris centre.
          if (Mathf.Abs(dx + 2) < .6f && Mathf.Abs(dy + 2) < .6f) c = Color.white;
          p.Set(px, py, c);
        }
        // Lids over them.
        for (int px = cx - 17; px <= cx + 17; px++)
        {
          float u = (px - cx) / 17f;
          float over = -lids * Mathf.Pow(1 - u * u, .8f) - 1f;
          float under = lids * .72f * Mathf.Pow(1 - u * u, .9f) + 1f;
          p.Set(px, cy + Mathf.FloorToInt(over), C(0x2A1810));
          p.Set(px, cy + Mathf.FloorToInt(over) - 1, C(0x2A1810));
          p.Set(px, cy + Mathf.CeilToInt(under), skin[1]);
        }
      }

      // Rising z's while she sleeps.
      if (v.Asleep && lids < 0.8f && uneasy < 0.7f)
        for (int s = 0; s < 3; s++)
        {
          // The three z's are a third of a cycle apart. A cycle takes about 2.2 s, and each z is
          // hidden in its last tenth.
          float t = Mathf.Repeat(v.T * .45f + s / 3f, 1f);
          int sx = cx + 14 + Mathf.RoundToInt(t * 12), sy = cy - 6 - Mathf.RoundToInt(t * 14);
          if (t < .9f) PixelText.Draw(p, "z", PixelArt.Body, sx, sy, Color32.Lerp(PixelUI.PaperLight, skin[3], t), 0, PixelText.Align.Left, skin[0]);
        }

      // The last thing she said, on a plaque in the panel's corner.
      if (!string.IsNullOrEmpty(v.Said) && v.SaidAge < 1.6f)
      {
        int sw = PixelText.Width(v.Said, PixelArt.Body) + 8;
        int sx = x + PanelW - sw - 3, sy = y + 3;
        p.Fill(sx, sy, sw, 12, PixelUI.InkDark);
        p.Fill(sx + 1, sy + 1, sw - 2, 10, PixelUI.PaperLight);
        PixelText.Draw(p, v.Said, PixelArt.Body, sx + 4, sy + 3, v.Caught ? PixelUI.Blood : PixelUI.InkDark, 0, PixelText.Align.Left, null);
      }

      // Unease bar and wearer line below.
      int by = y + EyeH + 4;
      p.Fill(x, by, PanelW, 5, Black);
      p.Fill(x + 1, by + 1, PanelW - 2, 3, C(0x2A1E18));
      // The bar is PanelW − 2 = 72 px. Colour goes by place on the bar, not by unease, so the last
      // 20% is always BloodLight.
      int fill = Mathf.RoundToInt(uneasy * (PanelW - 2));
      for (int i = 0; i < fill; i++)
      {
        float t = i / (float)(PanelW - 2);
        var colour = t > .8f ? PixelUI.BloodLight : t > .5f ? Gold : GoldLight;
        p.VLine(x + 1 + i, by + 1, 3, colour);
      }

      // How the wearer stands, beside an hourglass of the time left.
      string wears;
      switch (v.Mark)
      {
        case Wearer.Walking: wears = "Walking"; break;
        case Wearer.Asleep: wears = "Asleep"; break;
        default: wears = "Standing"; break;
      }
      // The hourglass takes the left 14 px, and the wearer line is centred in the rest.
      Hourglass(p, x + 3, by + 7, v.TimeLeft, v.Hurried, v.T);
      int wearsW = PixelText.Width(wears, PixelArt.Body);
      PixelText.Draw(p, wears, PixelArt.Body, x + 14 + (PanelW - 14 - wearsW) / 2, by + 8, C(0xB8A890), 0, PixelText.Align.Left, Black);
    }

    /// <summary>
    ///   Half-widths of the nine sand rows: wide at both ends, pinched at
    ///   the waist.
    /// </summary>
    static readonly int[] Bulb = { 2, 2, 2, 1, 0, 1, 2, 2, 2 };

    /// <summary>
    /// A 9×11 glass. Sand rows 0..3 are the upper bulb, row 4 is the waist and rows 5..8 are the
    /// lower bulb.
    /// </summary>
    static void Hourglass(PixelPaint p, int x, int y, float left, bool hurried, float t)
    {
      // Hurried, the frame flashes BloodLight for 0.25 s of every 0.5 s.
      var frame = hurried && Mathf.Repeat(t, 0.5f) < 0.25f ? PixelUI.BloodLight : C(0x8AA4AC);
      Color32 lit = C(0xE0C080), done = C(0xB08848), out_ = C(0x2A2420);

      for (int k = 0; k <= 8; k++)
      {
        p.Set(x + k, y, k == 0 || k == 8 ? Oak[1] : Oak[4]);
        p.Set(x + k, y + 10, k == 0 || k == 8 ? Oak[0] : Oak[2]);
      }
      for (int r = 1; r <= 9; r++) { p.Set(x, y + r, Oak[3]); p.Set(x + 8, y + r, Oak[1]); }

      int total = 0;
      // Each bulb holds 5 + 5 + 5 + 3 = 18 grains.
      for (int r = 0; r < 4; r++) total += Bulb[r] * 2 + 1;
      int drop = Mathf.RoundToInt(Mathf.Clamp01(left) * total);
      int fall = total - drop;

      var amount = new int[9];
      // Upper sand settles from the waist up, lower sand from the bottom up. At TimeLeft 0.5 each
      // bulb has 9: upper rows 3, 2 and 1 take 3, 5 and 1, and lower rows 8 and 7 take 5 and 4.
      for (int r = 3; r >= 0 && drop > 0; r--) { amount[r] = Mathf.Min(drop, Bulb[r] * 2 + 1); drop -= amount[r]; }
      for (int r = 8; r >= 5 && fall > 0; r--) { amount[r] = Mathf.Min(fall, Bulb[r] * 2 + 1); fall -= amount[r]; }

      for (int r = 0; r < 9; r++)
      {
        int half = Bulb[r], rowY = y + 1 + r;
        p.Set(x + 4 - half - 1, rowY, frame);
        p.Set(x + 4 + half + 1, rowY, r < 4 ? Color32.Lerp(frame, Color.white, 0.4f) : frame);

        // Sand is lit, settled at the very bottom, and empty glass is dark.
        for (int c = -half; c <= half; c++)
        {
          // A partly filled row lights from the centre out: 1 or 2 grains show one pixel, and 3 or
          // 4 show three.
          bool sand = amount[r] > 0 && Mathf.Abs(c) * 2 < amount[r];
          p.Set(x + 4 + c, rowY, sand ? (r >= 5 && r == 8 ? done : lit) : out_);
        }
      }

      // One falling grain.
      if (left > 0f && left < 1f)
      {
        // While time runs but has not run out, a grain sits in the waist. A flickering stream
        // falls from it to the first filled lower row.
        p.Set(x + 4, y + 5, lit);
        for (int r = 5; r < 9 && amount[r] == 0; r++)
          if (((r + Mathf.FloorToInt(t * 12f)) & 1) == 0) p.Set(x + 4, y + 1 + r, lit);
      }
    }

    /// <summary>
    /// The low two bits of the seed pick the skin and the next two pick the iris, so the two vary
    /// apart. &amp; keeps both in 0..3 for a negative seed too.
    /// </summary>
    static Color32[] SkinOf(int seed) => (seed & 3) switch
    {
      0 => Ramp(0x4A2A1C, 0x8A5A40, 0xB47E5E, 0xD8A482, 0xF0C8A8),
      1 => Ramp(0x3E2216, 0x7A4A32, 0xA06A4C, 0xC48E6C, 0xE0B090),
      2 => Ramp(0x52321E, 0x966648, 0xC0906A, 0xDCB08A, 0xF4D2B2),
      _ => Ramp(0x2E1810, 0x5E3A28, 0x825638, 0xA47252, 0xC89474),
    };
    static Color32 IrisOf(int seed) => (seed >> 2 & 3) switch
    {
      0 => C(0x5A3A20), 1 => C(0x3A6A9A), 2 => C(0x4E6A3A), _ => C(0x6A6A72),
    };

    // ─── the tray: what has been taken ─────────────────────────────────

    static void Cloth(PixelPaint p, in View v)
    {
      int x = PanelX, y = TrayY;
      var cloth = Ramp(0x4A4234, 0x7A705C, 0x9A8E74, 0xB4A88A, 0xCABE9E);
      PixelDraw.Shadow(p, x, y, PanelW, TrayH, 2);
      for (int py = y; py < y + TrayH; py++)
      for (int px = x; px < x + PanelW; px++)
      {
        bool edge = px == x || py == y || px == x + PanelW - 1 || py == y + TrayH - 1;
        // Tone 0 is the edge. Elsewhere it is tone 3, with a hashed speckle of tone 2.
        int tone = edge ? 0 : (px + py & 1) == 0 && PixelPaint.Hash(px, py, 3) > 0.6f ? 2 : 3;
        // A checked ring just inside the edge.
        if (!edge && (px - x == 2 || py - y == 2 || x + PanelW - 1 - px == 2 || y + TrayH - 1 - py == 2))
          if ((px + py & 1) == 0) tone = 1;
        p.Set(px, py, cloth[tone]);
      }

      for (int k = 0; v.Taken != null && k < v.Taken.Length; k++)
      {
        if (v.Taken[k] == null) continue;
        var size = SizeOf(v.Taken[k].Look);
        // Slots sit 17 px apart across and 19 down, so slot 5 is at (201, 108). Null entries keep
        // their place.
        var at = SlotAt(k);
        int tx = Mathf.RoundToInt(at.x) - size.x / 2;
        int ty = Mathf.RoundToInt(at.y) - size.y / 2;

        // A soft shadow to the right of each.
        for (int qy = 0; qy < size.y; qy++)
          p.Blend(tx + size.x, ty + qy + 1, new Color32(0, 0, 0, 60));

        Thing(p, v.Taken[k], tx, ty, 1f);
      }

      // With coin, the sum shows; with nothing taken, "Nothing yet"; with things but no coin, the
      // note is blank.
      string note = v.Coin > 0 ? Games.Money.Short(v.Coin) : (v.Taken == null || v.Taken.Length == 0 ? "Nothing yet" : "");
      int nw = PixelText.Width(note, PixelArt.Body);
      PixelText.Draw(p, note, PixelArt.Body, x + (PanelW - nw) / 2, y + TrayH + 4, v.Coin > 0 ? Gold : C(0xB8A890), 0, PixelText.Align.Left, Black);
    }

    // ─── foot ──────────────────────────────────────────────────────────

    static void Foot(PixelPaint p, in View v)
    {
      int y = H - 19;
      PixelText.Draw(p, v.Caption ?? NameOf(v.Kind), PixelArt.Body, 8, y + 3, v.Caught ? PixelUI.BloodLight : PixelUI.PaperLight, 0, PixelText.Align.Left, Black);

      int right = W - 6;
      // Hints go right to left: C nearest the edge, then B and A, with 8 px gaps.
      right = Hint(p, v.KeyC, v.DoesC, right, y);
      right = Hint(p, v.KeyB, v.DoesB, right - 8, y);
      Hint(p, v.KeyA, v.DoesA, right - 8, y);
    }

    static int Hint(PixelPaint p, string key, string does, int right, int y)
    {
      // An empty key draws nothing and returns right + 8, which cancels the caller's gap.
      if (string.IsNullOrEmpty(key)) return right + 8;
      int dw = PixelText.Width(does, PixelArt.Body), kw = ButtonCap.Width(key, 19, 10);
      int x = right - dw - 4 - kw;
      ButtonCap.Draw(p, x, y, kw, key, 1);
      PixelText.Draw(p, does, PixelArt.Body, right - dw, y + 3, PixelUI.PaperLight, 0, PixelText.Align.Left, Black);
      // The left edge of this hint becomes the next one's right edge.
      return x;
    }
  }
}
