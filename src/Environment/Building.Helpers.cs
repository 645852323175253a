using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    public partial class Building : MonoBehaviour
    {
        /// <summary>Raised each time it has been drawn again and its pieces stand new.</summary>
        public event Action Rebuilt;

        /// <summary>The openings in its walls: doors and windows, as the walls lay them.</summary>
        readonly List<Hole> _holes = new List<Hole>();

        /// <summary>How high the floor of a raised building stands at a place in the world, the highest
        /// of those over it; 0 where none is.</summary>
        public static float FloorAt(Vector2 world)
        {
            float most = 0f;
            foreach (Building b in Floors)
            {
                if (b == null || !b.isActiveAndEnabled || !b.Covers(world)) continue;
                most = Mathf.Max(most, b.FloorWorld(0));
            }
            return most;
        }

        /// <summary>Whether one of its storeys has its floor at a height, within a little.</summary>
        public bool FloorAt(float height)
        {
            foreach (Plan plan in _plans)
                if (Mathf.Abs(FloorWorld(plan.level) - height) <= .12f) return true;
            return false;
        }

        /// <summary>The height in the world of storey level's floor; the ground floor's for a storey it lacks.</summary>
        private float FloorWorld(int level)
        {
            Plan plan = level > 0 ? PlanOf(level) : null;
            return _lift + (_raise + (plan != null ? plan.up : 0)) * Pixel;
        }

        /// <summary>A colour times a shade, brighter ones held at white; alpha kept.</summary>
        private static Color32 Shade(Color32 colour, float by)
        {
            return new Color32((byte)Mathf.Clamp(colour.r * by, 0f, 255f), (byte)Mathf.Clamp(colour.g * by, 0f, 255f),
                (byte)Mathf.Clamp(colour.b * by, 0f, 255f), colour.a);
        }

        /// <summary>A colour taken share of the way to another; alpha kept.</summary>
        private static Color32 Mix(Color32 colour, Color32 to, float share)
        {
            share = Mathf.Clamp01(share);
            return new Color32((byte)(colour.r + (to.r - colour.r) * share), (byte)(colour.g + (to.g - colour.g) * share),
                (byte)(colour.b + (to.b - colour.b) * share), colour.a);
        }

        /// <summary>How light a colour is, 0 to 255, as the eye weighs its channels.</summary>
        private static float Light(Color32 colour) => colour.r * .299f + colour.g * .587f + colour.b * .114f;

        /// <summary>A roll of 0 to 1 for a place and a salt, the same each time for the same seed.</summary>
        private float Roll(int a, int salt) => Roll(a, 0, salt);

        /// <summary>A roll of 0 to 1 for a cell and a salt, the same each time for the same seed.</summary>
        private float Roll(int a, int b, int salt)
        {
            // The low 24 bits divided by 2^24 give a value in [0, 1).
            return (Fence.Hash((uint)((a * 73856093) ^ (b * 19349663) ^ ((seed * 7919 + salt) * 83492791))) & 0xFFFFFF) / 16777216f;
        }

        /// <summary>Noise blended smoothly between the rolls of the cells around a point.</summary>
        private float Smooth(float x, float y, int salt)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float tx = x - ix, ty = y - iy;
            // Smoothstep weights, so the noise has no creases at cell edges.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            return Mathf.Lerp(Mathf.Lerp(Roll(ix, iy, salt), Roll(ix + 1, iy, salt), tx),
                              Mathf.Lerp(Roll(ix, iy + 1, salt), Roll(ix + 1, iy + 1, salt), tx), ty);
        }

        /// <summary>A part of the kit, copied out once and kept by its rectangle.</summary>
        private Cut Take(RectInt where)
        {
            if (_cuts.TryGetValue(where, out Cut piece)) return piece;
            piece = new Cut { w = where.width, h = where.height, pixels = new Color32[where.width * where.height] };
            if (_kitPixels != null)
                for (int r = 0; r < piece.h; r++)
                    for (int c = 0; c < piece.w; c++)
                    {
                        int at = (where.y + r) * _kitWidth + where.x + c;
                        piece.pixels[r * piece.w + c] = at >= 0 && at < _kitPixels.Length ? _kitPixels[at] : default;
                    }
            _cuts[where] = piece;
            return piece;
        }

        /// <summary>A part's colour repeated over the plane at u, v. Mirrored, each repeat across is
        /// turned about so neighbours meet; down the part it wraps.</summary>
        private static Color32 Tile(Cut piece, float u, float v, bool mirrored)
        {
            if (piece.w <= 0 || piece.h <= 0) return default;
            int x = Mathf.FloorToInt(u), y = Mathf.FloorToInt(v);
            int m;
            if (mirrored)
            {
                m = ((x % (piece.w * 2)) + piece.w * 2) % (piece.w * 2);
                if (m >= piece.w) m = piece.w * 2 - 1 - m;
            }
            else m = ((x % piece.w) + piece.w) % piece.w;
            return piece.At(m, ((y % piece.h) + piece.h) % piece.h);
        }

        /// <summary>The kit part a wall of this kind is laid from.</summary>
        private Cut Of(Wall wall)
        {
            switch (wall)
            {
                case Wall.RoughStone: return Take(BuildingArt.Fill);
                case Wall.PaleStone: return Take(BuildingArt.PaleStone);
                case Wall.Brick: return Take(BuildingArt.Brick);
                case Wall.Logs: return Take(BuildingArt.Logs);
                default: return Take(BuildingArt.Planks);
            }
        }

        /// <summary>Whether a wall of this kind is masonry.</summary>
        private static bool Stone(Wall wall) => wall is Wall.RoughStone or Wall.PaleStone or Wall.Brick;

        /// <summary>The mean colour of a wall kind's part, worked out once a build.</summary>
        private Color32 Average(Wall wall)
        {
            if (_averages.TryGetValue(wall, out Color32 kept)) return kept;
            Cut piece = Of(wall);
            long r = 0, g = 0, b = 0;
            int n = 0;
            foreach (Color32 p in piece.pixels)
            {
                if (p.a == 0) continue;
                r += p.r; g += p.g; b += p.b; n++;
            }
            Color32 mean = n > 0 ? new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255) : new Color32(128, 128, 128, 255);
            _averages[wall] = mean;
            return mean;
        }
    }
}
