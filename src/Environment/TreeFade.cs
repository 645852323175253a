using System;

namespace Environment
{
    /// Works out how far a 2D tree fades when it stands near a viewer's feet or along their line of view.
    /// Only distance counts, not line of sight.
    public static class TreeFade
    {
        /// The shown share used when the viewer sets none.
        public const float LeftDefault = 0.12f;

        /// Showing nothing of a tree.
        public const float Unseen = 0.003921569f;

        /// The reach at which things start and stop fading.
        public const float Inner = 0.3f, Outer = 1.8f;

        /// The distance from a spot to a tree standing at its foot. Sideways it is counted past the tree's
        /// half width. Upwards it is counted outside the band from just under the foot to just under the top,
        /// and stretched by 1.25.
        public static float From(float spotX, float spotY, float footX, float footY, float wide, float top)
        {
            // With spotX 2, footX 0 and wide 0.7 this gives 1.3. A spot within the half width
            // gives 0.
            float across = MathF.Max(MathF.Abs(spotX - footX) - wide, 0f);
            // Vertical gap to the band from footY + 0.5 up to footY + top - 0.2, scaled by 1.25.
            // With footY 0, top 3 and spotY -1 it is max(1.5, -3.8, 0) * 1.25 = 1.875.
            float up = MathF.Max(MathF.Max(footY + 0.5f - spotY, spotY - (footY + top - 0.2f)), 0f) * 1.25f;
            return MathF.Sqrt(across * across + up * up);
        }

        /// Where a viewer stands and looks, as plain numbers, so a tool with no idea of players can use
        /// this too.
        public readonly struct Viewer : IEquatable<Viewer>
        {
            public readonly bool On;
            public readonly float FeetX, FeetY, LookX, LookY, SeeX, SeeY, Beside, View;

            public Viewer(float feetX, float feetY, float lookX, float lookY, float seeX, float seeY, float beside, float view)
            {
                On = true;
                FeetX = feetX;
                FeetY = feetY;
                LookX = lookX;
                LookY = lookY;
                SeeX = seeX;
                SeeY = seeY;
                Beside = beside;
                View = view;
            }

            /// How much of a fully faded tree is shown: SeeY when SeeX is set, else the default.
            public float Left => SeeX > 1f / 1000f ? SeeY : LeftDefault;

            public bool Equals(Viewer o) => On == o.On && FeetX == o.FeetX && FeetY == o.FeetY && LookX == o.LookX &&
                                            LookY == o.LookY && SeeX == o.SeeX && SeeY == o.SeeY && Beside == o.Beside && View == o.View;

            public override bool Equals(object obj) => obj is Viewer a && Equals(a);

            /// <summary>
            /// Only the feet are hashed. Equal viewers still get equal hashes, which is all that is
            /// required.
            /// </summary>
            public override int GetHashCode() => FeetX.GetHashCode() * 397 ^ FeetY.GetHashCode();
        }

        private static float SmoothStep(float a, float b, float x)
        {
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        /// How much the tree fades for the viewer, from 0 to 1. The viewer's feet, the middle of their look
        /// and the end of their look are each measured against the tree, and the nearest of the three counts.
        public static float Gives(in Viewer v, float footX, float footY, float reach, float top)
        {
            // A default(Viewer) has On false, because only the constructor sets it, so it never
            // fades anything.
            if (!v.On) return 0f;
            // Reach is floored at 0.4, so even a thin tree has a half width of at least 0.28 plus
            // Beside. For example, reach 1 gives 0.7 + Beside.
            float wide = MathF.Max(reach, 0.4f) * 0.7f + v.Beside;
            float mostNear = MathF.Min(From(v.FeetX, v.FeetY, footX, footY, wide, top), MathF.Min(From(v.FeetX + v.LookX * 0.5f, v.FeetY + v.LookY * 0.5f, footX, footY, wide, top),
                From(v.FeetX + v.LookX, v.FeetY + v.LookY, footX, footY, wide, top)));
            // The tree is fully faded within View * Inner and not faded from View + Outer on. With
            // View 1 that is full within 0.3 and none from 2.8.
            return 1f - SmoothStep(v.View * Inner, v.View + Outer, mostNear);
        }

        /// <summary>
        /// A fade of 0 shows all of the tree and a fade of 1 shows Left. With Left 0.12 and a fade
        /// of 0.5 it shows 0.56.
        /// </summary>
        public static float Shows(in Viewer v, float gives) => 1f + (v.Left - 1f) * gives;

        /// How much of a felled tree's stump is shown for the given fade.
        public static float Stump(float gives) => Clamp01(gives);

        /// The rectangle around the viewer where any tree could fade. Trees can be tested against it before
        /// their own extent is known. topMost is the most any tree reaches above its foot.
        public static void Around(in Viewer v, float reachMost, float topMost, out float left, out float low, out float right, out float high)
        {
            // far is where Gives reaches 0. near uses the largest reach, so it bounds every tree's
            // half width.
            float far = v.View + Outer, near = MathF.Max(reachMost, 0.4f) * 0.7f + v.Beside;
            // The three measured spots lie between the feet and the feet plus the look, so the
            // ends of that span bound them.
            float a0 = MathF.Min(v.FeetX, v.FeetX + v.LookX), a1 = MathF.Max(v.FeetX, v.FeetX + v.LookX);
            float b0 = MathF.Min(v.FeetY, v.FeetY + v.LookY), b1 = MathF.Max(v.FeetY, v.FeetY + v.LookY);
            left = a0 - near - far;
            right = a1 + near + far;
            // This reverses From above the band. The gap is far / 1.25 because From stretches
            // height by 1.25, and topMost with the 0.2 gives the band's top. The result bounds the
            // tree's foot.
            low = b0 - MathF.Max(topMost, 0f) + 0.2f - far / 1.25f;
            // This reverses From below the band, where the band starts at footY + 0.5.
            high = b1 - 0.5f + far / 1.25f;
        }
    }
}
