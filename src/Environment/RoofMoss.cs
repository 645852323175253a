using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
  /// <summary>
  /// The growth a roof grows from its own pixels : drips hanging from every low lip, green where
  /// the wet is, a tufted mat on thatch, and spots of lichen where it is dry.
  /// </summary>
  public static class RoofMoss
  {
    // The colours it is drawn with : one light -> dark ramp
    static readonly Color32 Lit   = new Color32(104, 126, 056, 255);
    static readonly Color32 Mid   = new Color32(078, 100, 044, 255);
    static readonly Color32 Dark  = new Color32(054, 074, 034, 255);
    static readonly Color32 Deep  = new Color32(040, 056, 028, 255);
    // young green at the tip, the maroon of the old stems
    static readonly Color32 Tip   = new Color32(146, 154, 070, 255);
    static readonly Color32 Stalk = new Color32(118, 078, 044, 255);
    // the grey and ochre lichen of dry stone
    static readonly Color32 LichenGrey  = new Color32(164, 168, 142, 255);
    static readonly Color32 LichenOchre = new Color32(178, 134, 064, 255);

    /// <summary>
    /// How wet it is there : the amount, how low under the overhang, which way it faces, and a
    /// patchy variation across the roof.
    /// </summary>
    public static float Wet(float amount, float low, float north, float u, float v, int seed)
    {
      // Example: amount 1, low 1, north 1 and noise 0.5 give 1 × 1.6 × 1.0 = 1.6, so wet can
      // exceed 1. Grow caps it where it must.
      return amount * (0.12f + low * 0.88f)
        * (1f + Mathf.Max(0f, north) * 0.6f - Mathf.Max(0f, -north) * 0.3f)
        * (0.35f + Smooth(u / 21f, v / 15f, 47, seed) * 1.3f);
    }

    /// <summary>
    /// Every row that is darker than those around it, and from which the growth hangs : kept far
    /// enough apart that they do not pile up in one.
    /// </summary>
    public static int[] Laps(Color32[] all, int stride, RectInt piece)
    {
      var width = piece.width;
      var height = piece.height;
      var light = new float[height];
      var brightness = 0f;
      for (var v = 0; v < height; v++)
      {
        for (var u = 0; u < width; u++) light[v] += Light(all[(piece.y + v) * stride + piece.x + u]);
        // Max(1, …) keeps a zero-width or zero-height piece from dividing by zero.
        light[v] /= Mathf.Max(1, width);
        brightness += light[v];
      }
      brightness /= Mathf.Max(1, height);
      var laps = new List<int>();
      for (var v = 0; v < height; v++)
      {
        // A lap is a row no brighter than either neighbour and at most 80% of the mean. Neighbours
        // wrap, as the piece tiles.
        if (light[v] > brightness * 0.8f || light[v] > light[(v + 1) % height]
          || light[v] > light[(v + height - 1) % height])
          continue;
        // Minima under 4 rows apart merge into the darker one.
        if (laps.Count > 0 && v - laps[laps.Count - 1] < 4)
        {
          if (light[v] < light[laps[laps.Count - 1]]) laps[laps.Count - 1] = v;
          continue;
        }
        laps.Add(v);
      }
      // The same 4-row rule across the wrap from last back to first. On a tie the first stays.
      if (laps.Count > 1 && laps[0] + height - laps[laps.Count - 1] < 4)
        laps.RemoveAt(light[laps[0]] <= light[laps[laps.Count - 1]] ? laps.Count - 1 : 0);
      // A flat or empty piece still gets one lip at row 0, so Grow always has one.
      if (laps.Count == 0) laps.Add(0);
      return laps.ToArray();
    }

    /// <summary>
    /// One texel : the roof's own, darkened by the wet, with drips hanging from the nearest lip, a
    /// mat of growth on thatch, a green pool elsewhere, or a spot of lichen.
    /// </summary>
    public static Color32 Grow(Color32 colour, int[] laps, int tall, bool thatch, float u, float v, float wet,
      float low, int seed)
    {
      var a = Mathf.FloorToInt(u);
      var b = Mathf.FloorToInt(v);
      colour = Mix(colour, Deep, Mathf.Min(1f, wet) * low * 0.12f);
      // Row within the tile, kept in [0, tall) even for negative v.
      var descent = (b % tall + tall) % tall;
      var d = int.MaxValue;
      foreach (var lap in laps)
      {
        var gap = descent - lap;
        // Wraps the gap into [-tall/2, tall/2), so a lip across the tile seam still counts as
        // nearest. d is negative above a lip.
        if (gap >= tall / 2) gap -= tall;
        else if (gap < -tall / 2) gap += tall;
        if (Mathf.Abs(gap) < Mathf.Abs(d)) d = gap;
      }
      // v0 is the lip's own row. Seeding rolls with it makes every texel of one drip agree.
      var v0 = b - d;
      // Drips hanging from the nearest lip : a few per stretch, more and bigger where it is wetter
      var under = false;
      var drips = Mathf.FloorToInt(u / 6f);
      var off = Mathf.Clamp01((Smooth(u / 15f, v / 11f, 49, seed) - 0.28f) / 0.22f);
      var hold = Mathf.Clamp01(wet * 1.5f - 0.05f) * off;
      // Slots are 6 wide and a drip can be 5.6 wide with its centre anywhere in its slot, so the
      // neighbouring slots are checked too.
      for (var i = drips - 1; i <= drips + 1; i++)
      {
        if (Roll(v0, i, 61, seed) >= hold) continue;
        var centre = (i + Roll(v0, i, 62, seed)) * 6f;
        var width = 2f + Roll(v0, i, 63, seed) * 2.2f + Mathf.Min(wet, 1f) * 1.4f;
        var span = 2.2f + Roll(v0, i, 64, seed) * 1.8f + Mathf.Min(wet, 1f) * 1.2f;
        var off2 = (a + 0.5f - centre) / width;
        // The row just above the lip (d = -1) gives 0.
        var up = (d + 1f) / span;
        if (up < 0f)
        {
          // just short of a drip the stone is shaded
          if (up > -1.2f / span && Mathf.Abs(off2) < 0.8f) under = true;
          continue;
        }
        // An ellipse whose edge is jittered per texel.
        if (off2 * off2 + up * up + (Roll(a, b, 65, seed) - 0.5f) * 0.35f > 1f) continue;
        // specks of stalk and tip in the lower part of a drip
        var speck = Roll(a, b, 66, seed);
        if (up > 0.5f && speck < 0.025f) return Stalk;
        if (up > 0.5f && speck < 0.09f) return Tip;
        if (up < 0.35f || off2 > 0.55f) return Dark;
        return off2 < -0.2f && up > 0.3f ? Lit : Mid;
      }
      if (under) colour = Shade(colour, 0.72f);
      // on thatch, a tufted mat of growth where it is wet
      if (thatch)
      {
        var tuft = Smooth(u / 6f, v / 5f, 53, seed) * 0.6f + Smooth(u / 2.5f, v / 2.5f, 57, seed) * 0.4f;
        var patch = Mathf.Clamp01((wet * off - 0.62f + (tuft - 0.5f) * 0.6f) / 0.2f);
        if (patch > 0f)
        {
          var lightness = Light(colour);
          var ramp = lightness > 130f ? Lit : lightness > 95f ? Mid : lightness > 65f ? Dark : Deep;
          colour = Mix(colour, ramp, patch * 0.75f);
        }
        return colour;
      }
      // Elsewhere : a plain green that gathers where it is wettest
      var pool = Mathf.Clamp01((wet * off - 0.68f + (Smooth(u / 4f, v / 3f, 59, seed) - 0.5f) * 0.5f) / 0.2f);
      if (pool > 0f)
      {
        var lightness = Light(colour);
        var ramp = lightness > 120f ? Lit : lightness > 85f ? Mid : lightness > 55f ? Dark : Deep;
        return Mix(colour, ramp, pool * 0.75f);
      }
      // ...and spots of lichen, fewer the wetter it is not
      var yard = Mathf.FloorToInt(u / 9f);
      for (var i = yard - 1; i <= yard + 1; i++)
      {
        // Only reached without drip or pool. A spot's chance is a quarter of the wet.
        if (Roll(v0, i, 71, seed) >= wet * 0.25f) continue;
        var spot = (i + Roll(v0, i, 72, seed)) * 9f;
        var basis = 3f + Roll(v0, i, 73, seed) * 3f;
        var half = 0.9f + Roll(v0, i, 74, seed) * 0.9f;
        var ox = a + 0.5f - spot;
        var oy = d + 0.5f - basis;
        if (ox * ox + oy * oy > half * half) continue;
        return Mix(colour, Roll(v0, i, 75, seed) < 0.3f ? LichenOchre : LichenGrey, 0.55f);
      }
      return colour;
    }

    static float Roll(int a, int b, int c, int seed)
    {
      // 24 bits of the hash over 2^24 give [0, 1).
      return (Fence.Hash((uint)(a * 73856093 ^ b * 19349663 ^ (seed + c) * 83492791)) & 0xFFFFFF) / 16777216f;
    }

    static float Smooth(float x, float y, int c, int seed)
    {
      var ix = Mathf.FloorToInt(x);
      var iy = Mathf.FloorToInt(y);
      var fx = x - ix;
      var fy = y - iy;
      // Smoothstep, so the value noise has no creases at cell edges.
      fx = fx * fx * (3f - 2f * fx);
      fy = fy * fy * (3f - 2f * fy);
      var v00 = Roll(ix, iy, c, seed);
      var v10 = Roll(ix + 1, iy, c, seed);
      var v01 = Roll(ix, iy + 1, c, seed);
      var v11 = Roll(ix + 1, iy + 1, c, seed);
      return Mathf.Lerp(Mathf.Lerp(v00, v10, fx), Mathf.Lerp(v01, v11, fx), fy);
    }

    static Color32 Shade(Color32 colour, float by)
    {
      // Min guards against a factor above 1.
      return new Color32((byte)Mathf.Min(255f, colour.r * by), (byte)Mathf.Min(255f, colour.g * by),
        (byte)Mathf.Min(255f, colour.b * by), colour.a);
    }

    static Color32 Mix(Color32 colour, Color32 to, float share)
    {
      share = Mathf.Clamp01(share);
      // Alpha is always forced opaque.
      return new Color32((byte)Mathf.Lerp(colour.r, to.r, share), (byte)Mathf.Lerp(colour.g, to.g, share),
        (byte)Mathf.Lerp(colour.b, to.b, share), 255);
    }

    static float Light(Color32 colour)
    {
      return colour.r * 0.3f + colour.g * 0.55f + colour.b * 0.15f;
    }
  }
}
