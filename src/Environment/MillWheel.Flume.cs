using UnityEngine;

namespace Environment
{
    public partial class MillWheel : MonoBehaviour
    {
        /// <summary>
        /// The flume of an overshot wheel: a board trough carrying the water in over the top of the
        /// wheel from the side it comes from, headRace long past the rim, stood on trestles down to
        /// the ground, the water showing along its top.
        /// </summary>
        public Canvas Flume()
        {
            int r = R;
            int axle = Axle;
            int from = From;
            int head = Mathf.RoundToInt(headRace / Pixel);
            // The trough's bottom clears the rim by two pixels; its sides are four boards high.
            int bottom = axle + r + 2;
            int top = bottom + 4;
            // It ends over the wheel's middle, where the water drops off it into the buckets.
            int near = 0;
            int far = from * (r + head);
            int west = Mathf.Min(near, far), east = Mathf.Max(near, far);
            var canvas = new Canvas(west - 2, -1, east + 3, top + 3);
            for (int x = west; x <= east; x++)
            {
                // The boards, lit along their top edge and dark along the bottom.
                for (int y = bottom; y <= top; y++)
                    canvas.Put(x, y, y == top ? WoodLit : y == bottom ? WoodDark : Roll(x / 4, y, 31) < 0.3f ? WoodDark : Wood);
                // The water in it shows along the top, broken here and there by light.
                canvas.Put(x, top + 1, Water[Roll(x / 2, 0, 37) < 0.2f ? 3 : 2]);
                // Past the rim, a trestle every 24 pixels stands down to the ground.
                int out_ = Mathf.Abs(x);
                if (out_ > r + 4 && (out_ - r) % 24 == 0)
                    for (int y = 0; y < bottom; y++)
                    {
                        canvas.Put(x, y, WoodDark);
                        canvas.Put(x + 1, y, Wood);
                    }
            }
            return canvas;
        }
    }
}
