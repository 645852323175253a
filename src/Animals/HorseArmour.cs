/*
 * Turns a horse's look into a set of armour measurements and adds the matching armour shapes to a
 * horse shape. Of is the single source: it starts from one default piece set and lets the armour
 * skin override fields, and the queries below rebuild that set from the look each time instead of
 * keeping state. Neck writes neck geometry into an existing set, Trunk and Head add ellipsoids and
 * limbs, and Over hides the tack straps that the chosen pieces cover. Part numbers from 6 up
 * belong to the armour, and Under maps each to the strap beneath it.
 */
using UnityEngine;
namespace Animals {
    public static class HorseArmour {
        /// <summary>
        /// One step on a 31-unit grid; rivet spacing is given in whole steps, so 3 * Pixel is about
        /// 0.097.
        /// </summary>
        private const float Pixel = 1f / 31f;
        /// <summary>The piece set for this look.</summary>
        public static ArmourMarks Of(HorseLook look) {
            // Scale is 1 for a horse of width 1.275 and grows in proportion, so lacing widens with
            // the body.
            float scale = HorseModel.Width(look) / 1.275f;
            // These are the defaults shared by every skin: a plate chanfron reaching 0.86 along
            // the head, with a keel and one badge. Fields not named here keep their initial values
            // unless a case below sets them.
            var a = new ArmourMarks {on = true,
                peytralBack = 0.26f, peytralTop = 0.95f, peytralLow = 0.58f,
                    crupperFront = -0.13f, crupperLow = 0.61f, flankTop = 0.88f, flankLow = 0.62f,
                    tailHole = 0.05f,
                dock = new Vector3(-0.53f, 0.87f, 0f),
                crinetFrom = 0f, crinetTo = 0.97f, crinetDown = 0.03f,
                chanfronFrom = -0.04f, chanfronTo = 0.86f, cheekLow = -0.04f, noseLow = -0.04f,
                chanfron = 0.016f, chanfronIs = Stuff.Plate, keel = true, badge = 1};{
            // Each case only overrides the defaults, so a skin with no case keeps them as they
            // are.
            switch (look.armourSkin) {
                case ArmourSkin.Leather:
                    a.chanfron = 0.020f; a.chanfronIs = Stuff.Boiled;
                    // Ending the chanfron at 0.62 leaves the noseband showing, because Over only
                    // hides it from 0.80 on.
                    a.chanfronTo = 0.62f; a.cheekLow = a.noseLow = -0.03f;
                    a.peytral = 0.025f; a.peytralIs = Stuff.Boiled;
                    a.peytralLow = 0.60f;
                    a.laced = 0.1f * scale;
                    a.rivetStep = 3f * Pixel;
                    break;
                case ArmourSkin.Mail:
                    a.cheekLow = a.noseLow = -0.07f; a.badge = 2;
                    a.crinet = 0.012f; a.crinetIs = Stuff.Mail; a.crinetDown = 0.300f;
                    a.lamesFrom = 0.8f; a.lames = 3;
                    a.peytral = 0.030f; a.peytralIs = Stuff.Quilt;
                    a.peytralLow = 0.58f;
                    break;
                case ArmourSkin.Plate:
                    a.chanfronTo = 0.90f; a.cheekLow = -0.11f; a.noseLow = -0.03f;
                    a.crinet = 0.014f; a.crinetIs = Stuff.Plate; a.crinetDown = 0.300f;
                    // Plate lames start where the crinet starts, at 0, instead of at 0.8 as for
                    // mail.
                    a.lamesFrom = a.crinetFrom; a.lames = 6;
                    a.peytral = 0.022f; a.peytralIs = Stuff.Plate;
                    a.crupper = 0.022f; a.crupperIs = Stuff.Plate;
                    a.ridge = true; a.rivetStep = 3f * Pixel;
                    break;                
                case ArmourSkin.Tourney:
                    a.chanfron = 0.02f; a.chanfronIs = Stuff.Boiled;
                    a.chanfronTo = 0.85f; a.cheekLow = a.noseLow = -0.05f;
                    // Tourney drops the keel and badge and adds the hourt. It does not set a
                    // peytral thickness, so the chest checks below see this skin through hourt.
                    a.keel = false;
                    a.badge = 0; a.hourt = true;
                    a.peytralIs = Stuff.Quilt;
                    a.peytralBack = 0.22f;
                    a.peytralLow = 0.45f;
                    a.peytralTop = 1.3f;
                    break;
                }
                // The thickest of five pieces. For Plate, the peytral and crupper at 0.022 beat
                // the crinet at 0.014 and the chanfron at 0.016, so most is 0.022 unless flanchard
                // is larger.
                a.most = Mathf.Max(Mathf.Max(a.peytral, a.flanchard),
                    Mathf.Max(Mathf.Max(a.crupper, a.crinet), a.chanfron));
                return a;
            }
        }
        // The neck between the poll and the chest.
        public static void Neck(ref ArmourMarks a, Vector3 root, Vector3 poll,
            Vector3 n0, Vector3 r0, Vector3 n1, Vector3 r1, Vector3 n2, Vector3 r2, Vector3 n3, Vector3 r3) {
            a.neckFrom = root;
            // The 0.01 floor keeps the division on the next line finite when the poll and root
            // coincide.
            a.neckLength = Mathf.Max((poll - root).magnitude, 0.01f);
            a.neckAlong = (poll - root) / a.neckLength;
            a.neck0 = n0; a.neck1 = n1; a.neck2 = n2; a.neck3 = n3;
            // Each r is the run of the neck at one station, and Over turns it into the upward
            // normal stored beside the matching neck point.
            a.over0 = Over(r0); a.over1 = Over(r1); a.over2 = Over(r2); a.over3 = Over(r3);
        }
        static Vector3 Over(Vector3 runs) {
            // Crossing the horizontal perpendicular (-z, 0, x) with runs gives the direction at
            // right angles to runs inside the vertical plane that holds it. A vertical runs makes
            // that perpendicular zero, and so the result is zero too.
            var a = Vector3.Cross(new Vector3(-runs.z, 0f, runs.x).normalized, runs).normalized;
            // Flipped so the normal always points up.
            return a.y < 0f ? -a : a;
        }
        public static void Trunk(HorseShape shape, HorseLook look) {
            float scale = HorseModel.Width(look) / 1.275f;
            switch (look.armourSkin) {
                case ArmourSkin.Plate:
                    // Side -1 and then +1 mirrors each boss across the midline by negating z, and
                    // only the z offset is widened by scale.
                    for (int side = -1; side <= 1; side += 2) {
                        var facing = new Vector3(BossFaces.x, BossFaces.y, side * BossFaces.z).normalized;
                        shape.Ellipsoid(new Vector3(Boss.x, Boss.y, side * Boss.z * scale),
                            new Vector3(0.048f, 0.05f, 0.05f), 
                            Vector3.Cross(facing, Vector3.up), Vector3.up, Stuff.BevelLow, blend: 0.0040f, 9);
                    }
                    // A single boss on the midline, not mirrored.
                    shape.Ellipsoid(new Vector3(-0.28f, 1.006f, 0f),
                        new Vector3(0.04f, 0.045f, 0.04f), Stuff.BevelLow, blend: 0.0040f, 10);
                    break;

                case ArmourSkin.Tourney:
                    // With five HourtAt entries, side runs from -4 to 4 and gives nine pads: the
                    // centre entry once and each other entry on both sides.
                    for (int side = -(HourtAt.Length - 1); side < HourtAt.Length; side++) {
                        int steps = Mathf.Abs(side);
                        // Side 0 counts as positive, which changes nothing because its z and
                        // facing z are both 0.
                        float sideways = side < 0 ? -1f : 1f;
                        var at = new Vector3(HourtAt[steps].x, HourtAt[steps].y, 
                            sideways * HourtAt[steps].z * scale);
                        var facing = new Vector3(HourtFaces[steps].x, 0f, sideways * HourtFaces[steps].z).normalized;

                        // Each pad sits 0.015 out along its facing. Its depth shrinks from 0.070
                        // at the centre to 0.050 at the last entry, so steps 2 gives 0.060.
                        shape.Ellipsoid(at + facing * 0.015f,
                            new Vector3(0.075f, 0.170f, Mathf.Lerp(0.070f, 0.050f, steps / (HourtAt.Length - 1f))),
                            Vector3.Cross(Vector3.up, facing), Vector3.up, Stuff.Padding, blend: 0.03f, 9);
                    }
                    break;
            }
        }
        public static void Head(HorseShape shape, HorseLook look, HorseModel.HeadFrame head) {
            // Only the tourney skin adds pieces to the head.
            if (look.armourSkin != ArmourSkin.Tourney)
                return;
            Vector3 poll = head.poll, along = head.along, front = head.front;
            float length = head.length;
            // Three points at 2%, 36% and 72% of the head length, pushed forward so that the two
            // limbs run as a ridge down the face.
            Vector3 root = poll + along * (0.02f * length) + front * 0.098f,
                    mid = poll + along * (0.36f * length) + front * 0.112f,
                    brow = poll + along * (0.72f * length) + front * 0.088f;
            shape.Limb(root, mid, 0.014f, 0.016f, Stuff.Arms, blend: 0.006f, flat: 1f, 8);
            shape.Limb(mid, brow, 0.016f, 0.012f, Stuff.Arms, blend: 0.006f, flat: 1f, 8);
        }
        /// <summary>
        /// A chanfron always hides the browband, but it hides the noseband only when it reaches
        /// 0.80. The default 0.86, Plate 0.90 and Tourney 0.85 reach that; Leather at 0.62 does
        /// not.
        /// </summary>
        public static void Over(ref TackMarks t, in ArmourMarks a) {
            if (a.peytral > 0f || a.hourt)
                t.breast = false;
            if (a.crupper > 0f)                 
                t.crupper = t.haunch = false;   
            if (a.chanfron > 0f) {
                t.browband = false;
                if (a.chanfronTo >= 0.80f) t.noseband = false;
            }
        }
        /// <summary>
        /// How far any plate stands proud of the surface it is being laid over.
        /// </summary>
        public static float Swell(HorseLook look) {
            // An unarmoured horse adds nothing to the surface.
            if (!look.armour)
                return 0f;
            var a = Of(look);
            // Only the peytral, flanchard and crupper count here; the crinet and chanfron do not.
            return Mathf.Max(a.peytral, Mathf.Max(a.flanchard, a.crupper));
        }
        /// <summary>How far the body's forward armour stands proud of the surface beneath it.</summary>
        public static float Front(HorseLook look) {
            // A fixed 0.7, and only for the tourney skin.
            return look.armour && look.armourSkin == ArmourSkin.Tourney ? 0.7f : 0f;
        }

        public static bool RigidFore(HorseLook look) {
            // Each check rebuilds the piece set with Of, and a hourt alone is enough to make the
            // front rigid.
            return look.armour && (Of(look).peytral > 0f || Of(look).flanchard > 0f || Of(look).hourt);
        }
        public static bool RigidHind(HorseLook look) {
            return look.armour && (Of(look).crupper > 0f || Of(look).flanchard > 0f);
        }
        public static bool Chest(HorseLook look) => look.armour && (Of(look).peytral > 0f || Of(look).hourt);

        public static bool CoversMane(HorseLook look) => look.armour && Of(look).crinet > 0f;
        /// <summary>
        /// Of sets chanfronFrom to -0.04 for every skin, so this holds whenever armour is on.
        /// </summary>
        public static bool CoversForelock(HorseLook look) => look.armour && Of(look).chanfronFrom < 0.02f;
        public static bool EarCups(HorseLook look) => look.armour &&
            (look.armourSkin == ArmourSkin.Mail || look.armourSkin == ArmourSkin.Plate);
        public static bool Plume(HorseLook look) => look.armour && look.armourSkin == ArmourSkin.Tourney;

        // Which parts the armour owns.
        public static bool Is(int part) { return part >= 6; }
        public static bool OnTrunk(int part) {
            return part == 6 || part == 9 || part == 10; }
        /// <summary>The strap beneath an armour part.</summary>
        public static int Under(int part) {
            if (part < 6)
                return part;
            // Part 7 lies over strap 1 and part 8 over strap 2. Every other armour part, including
            // the trunk parts 6, 9 and 10, maps to strap 0.
            return part == 7 ? 1 : part == 8 ? 2 : 0;
        }
        /// <summary>
        /// Boss centre on the positive side. Trunk negates z for the other side and scales it by
        /// width.
        /// </summary>
        static readonly Vector3 Boss = new Vector3(0.5f, 0.745f, 0.155f);
        static readonly Vector3 BossFaces = new Vector3(0.55f, -0.05f, 0.83f);

        /// <summary>The hourt at each girth, first one first.</summary>
        static readonly Vector3[] HourtAt = { 
            new Vector3(0.59f, 0.76f, 0f),
            new Vector3(0.55f, 0.76f, 0.111f),
            new Vector3(0.47f, 0.76f, 0.168f),
            new Vector3(0.37f, 0.76f, 0.197f), 
            new Vector3(0.29f, 0.76f, 0.21f) };
        /// <summary>
        /// The horizontal facing of each hourt pad, paired by index with HourtAt. It swings from
        /// straight forward at the centre toward sideways at the last pad.
        /// </summary>
        static readonly Vector3[] HourtFaces = { new Vector3(1f, 0f, 0f), new Vector3(0.78f, 0f, 0.62f), 
            new Vector3(0.45f, 0f, 0.89f), new Vector3(0.20f, 0f, 0.98f), new Vector3(0.1f, 0f, 1f)};
    }
}
