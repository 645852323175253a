/*
 * Holds nine fixed pixel regions of one sprite sheet, each given as x, y, width and height; they
 * are static and readonly, so every caller shares the same values.
 */
using UnityEngine;

namespace Environment
{
  /// <summary>
  /// Rectangles of the natural-rock sheet: nine blobs.
  /// </summary>
  public static class RockArt
  {
    /// <summary>
    /// Earth covers x 1 to 160 and y 35 to 124, the largest area of the nine.
    /// </summary>
    public static readonly RectInt Earth    = new(1, 35, 160, 90);
    public static readonly RectInt Grass    = new(1, 1, 96, 32);
    public static readonly RectInt Dirt     = new(99, 1, 128, 32);
    public static readonly RectInt Tufts    = new(229, 3, 88, 30);
    public static readonly RectInt Moss     = new(163, 41, 106, 84);
    public static readonly RectInt Face     = new(347, 78, 154, 47);
    public static readonly RectInt FaceTall = new(271, 53, 74, 72);
    public static readonly RectInt CapBig   = new(319, 7, 68, 26);
    public static readonly RectInt Cap      = new(389, 14, 74, 19);
  }
}
