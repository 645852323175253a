/*
 * One pixel's result: a filled flag, depth, light, normal, stuff and a part number.
 */
using UnityEngine;

namespace Animals
{
    public struct RayPixel
    {
        public bool filled;
        public float depth;
        public float light;
        public Vector3 normal;
        public Stuff stuff;
        public int part;
    }
}
