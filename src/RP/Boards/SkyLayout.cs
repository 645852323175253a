namespace RP.Boards
{
    using global::UI.Pixel;
    using UnityEngine;

    // Where the sky's furnishing goes: sun, moon, stars and clouds.
    public sealed class SkyLayout
    {
        public RectInt Area;
        public int Horizon;
        public int DawnX;
        public int DuskX;
        public int Seed;

        // The lit room the sky is seen through, painted at x + OffX,
        // y + OffY. Its sky is the room's material SkyMat.
        public LitRoom Room;
        public int SkyMat;
        public int OffX;
        public int OffY;

        // Bit mask of the room's materials (below 31) that a window may also
        // show besides its sky.
        public int Through;

        // Whether the point lies in the area and on the room's sky material.
        public bool IsSky(int x, int y)
        {
            // Area is in the painted frame. The room is sampled back in its own coordinates by
            // taking the offset off.
            return Area.Contains(new Vector2Int(x, y))
                && Room.MatAt(x - OffX, y - OffY) == SkyMat;
        }

        // What the window shows: its sky, or a material let through by the
        // Through mask.
        public bool InView(int x, int y)
        {
            if (!Area.Contains(new Vector2Int(x, y)))
            {
                return false;
            }
            int mat = Room.MatAt(x - OffX, y - OffY);
            // C# keeps only the low five bits of an int shift count. The mat < 31 check keeps
            // materials 31 and up away from the sign bit, and stops 32 from wrapping round to bit
            // 0.
            return mat == SkyMat || mat < 31 && (Through & 1 << mat) != 0;
        }

        // Where the moon goes; -1,-1 when there is none.
        public Vector2Int Moon = new Vector2Int(-1, -1);
        public int Stars = 16;
        public int Clouds = 4;
        public int SunRadius = 5;
        public float SunClimb = 0.75f;
        public float CloudScale = 1f;
    }
}
