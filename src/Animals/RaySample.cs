/*
 * Same layout as RayPixel, with hit and back in place of filled and depth.
 */
using UnityEngine;

namespace Animals
{
    public struct RaySample
    {
        public bool hit;
        public float back;
        public float light;
        public Vector3 normal;
        public Stuff stuff;
        public int part;
    }
}
