/*
 * A plain value holder with no methods: an on flag, one float for each armour piece (peytral,
 * flanchard, crupper, crinet, chanfron), each matched by a Stuff field with the same name plus Is,
 * then placement numbers, a neck start, direction and length, and two sets of four points. As a
 * struct it is copied whole on assignment. Its default value leaves every flag false, every number
 * zero and every vector at the origin.
 */
using UnityEngine;

namespace Animals
{
    public struct ArmourMarks
    {
        public bool on;
        public float bend;
        public float peytral;
        public float flanchard;
        public float crupper;
        public float crinet;
        public float chanfron;
        public float most;
        public Stuff peytralIs;
        public Stuff flanchardIs;
        public Stuff crupperIs;
        public Stuff crinetIs;
        public Stuff chanfronIs;
        public float rivetStep;
        public float peytralBack;
        public float peytralTop;
        public float peytralLow;
        public float crupperFront;
        public float crupperLow;
        public float flankTop;
        public float flankLow;
        public float tailHole;
        public Vector3 dock;
        public float laced;
        public bool ridge;
        public bool hourt;
        public Vector3 neckFrom;
        public Vector3 neckAlong;
        public float neckLength;
        public Vector3 neck0;
        public Vector3 neck1;
        public Vector3 neck2;
        public Vector3 neck3;
        public Vector3 over0;
        public Vector3 over1;
        public Vector3 over2;
        public Vector3 over3;
        public float crinetFrom;
        public float crinetTo;
        public float crinetDown;
        public float lamesFrom;
        public int lames;
        public float chanfronFrom;
        public float chanfronTo;
        public float cheekLow;
        public float noseLow;
        public bool keel;
        public int badge;
    }
}
