/*
 * A plain bundle of settings passed as one value. It holds four ints first, then two more ints, a
 * run of floats, two vectors, and a Carriage and a Marking. Its default value is all zeros.
 */
using UnityEngine;

namespace Animals
{
    public struct PaintSetup
    {
        public int x0;
        public int y0;
        public int w;
        public int h;
        public int sub;
        public int blobs;
        public float scale;
        public float c;
        public float s;
        public Vector3 dir;
        public Vector3 light;
        public float start;
        public float hitAt;
        public float least;
        public float across;
        public float half;
        public float ground;
        public float span;
        public Carriage carry;
        public Marking marking;
    }
}
