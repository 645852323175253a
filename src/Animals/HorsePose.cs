/*
 * Eleven float settings for a horse's pose. As a struct it is copied whole, and its default leaves
 * every setting at zero.
 */
namespace Animals
{
    public struct HorsePose
    {
        public float neck;
        public float turn;
        public float nod;
        public float bend;
        public float breathe;
        public float pitch;
        public float roll;
        public float arch;
        public float fall;
        public float sit;
        public float lower;
    }
}
