using UnityEngine;

namespace Modding.Bench.Flow
{
    /// <summary>One crisp axis-aligned box to fill, in panel pixels, with an alpha that multiplies the colour's.</summary>
    public struct Bar
    {
        public float X0, Y0, X1, Y1;
        public float Alpha;
    }

    /// <summary>One drawn part of a stepped route: a straight run from A to B, or a corner from A round B to C.</summary>
    public struct Piece
    {
        public Vector2 A, B, C;
        public bool Corner;
    }
}
