using WorldLight;

namespace Environment
{
    /// <summary>The roof a plan's build is grown with, as GenBuild.roof holds it: a HeightVolume.RoofShape by number.</summary>
    public static class GenRoof
    {
        /// <summary>Up to a point: a cone on a round build.</summary>
        public const int Cone = (int)HeightVolume.RoofShape.Peak;

        /// <summary>No roof: a wall alone.</summary>
        public const int None = (int)HeightVolume.RoofShape.None;
    }
}
