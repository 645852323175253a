/*
 * A plain value struct of tack settings grouped by piece: the saddle flap and its trim, the cloth,
 * the girth, the breast strap, the crupper and haunch straps, then rim and seam values and bridle
 * flags. Nine booleans switch pieces or details on. Three ints (clothCut, breastDrops,
 * haunchDrops) hold whole numbers, and every other number is a float. Stuff fields go with the
 * flap, its trim, the cloth and the rim. Its default has every flag false and every number zero.
 */
namespace Animals
{
    public struct TackMarks
    {
        public bool on;
        public float bend;
        public float flapFront;
        public float flapBack;
        public float flapHem;
        public float flapRound;
        public float flapTaper;
        public float flapTrim;
        public Stuff flap;
        public Stuff flapTrimIn;
        public float clothFront;
        public float clothBack;
        public float clothHem;
        public float clothRound;
        public float clothPoint;
        public float clothBorder;
        public Stuff cloth;
        public int clothCut;
        public bool spangled;
        public float girthX;
        public float girthLean;
        public float girthHalf;
        public bool girthOver;
        public bool breast;
        public float breastX;
        public float breastY;
        public float breastLow;
        public float breastHalf;
        public int breastDrops;
        public bool crupper;
        public bool haunch;
        public float crupperFrom;
        public float haunchX;
        public float haunchY;
        public float haunchLow;
        public int haunchDrops;
        public float rimAbove;
        public float seamBelow;
        public Stuff rimIn;
        public bool bridle;
        public bool browband;
        public bool noseband;
    }
}
