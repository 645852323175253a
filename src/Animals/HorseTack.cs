using UnityEngine;

namespace Animals
{
    /// <summary>
    /// A horse's tack as data: <see cref="Of"/> reads the saddle's cut, <see cref="Marks"/>
    /// the straps and cloths painted on the coat, and <see cref="Tree"/> the saddle's frame.
    /// </summary>
    public static class HorseTack
    {
        /// <summary>How far tack parts sit into the coat.</summary>
        private const float Sits = 0.012f;
        /// <summary>
        /// Used as the War breastplate's half width, nearly twice Strap, so that strap reads
        /// heavier.
        /// </summary>
        private const float Pixel = 0.032258064f;

        /// <summary>Half the width of a breastplate strap.</summary>
        private const float Strap = 0.017741935f;

        /// <summary>This saddle's cut, from one switch's table.</summary>
        public static TackCut Of(Saddle saddle)
        {
            // Riding and any saddle without a case fall to default, which has trapezoid stirrups.
            switch (saddle)
            {
                case Saddle.Bohemian:
                    // This matches the default cut except for a shorter leather (0.31 against
                    // 0.33) and the Bohemian iron.
                    return Cut(new Vector3(0.15f, 0.93f, 0), 0.31f, Stirrup.Bohemian,
                        new Vector3(0.245f, 1.10f, 0), false, 0.10f, 1.15f,
                        new Vector3(0.04f, 1.046f, 0), new Vector3(0.27f, 1.205f, 0));
                // steel jambs and a plate foot, with a curb
                case Saddle.War:
                    return Cut(new Vector3(0.15f, 0.93f, 0), 0.38f, Stirrup.Plated,
                        new Vector3(0.26f, 1.17f, 0), true, 0.14f, 1.25f,
                        new Vector3(0.04f, 1.061f, 0), new Vector3(0.30f, 1.301f, 0));
                case Saddle.Court:
                    return Cut(new Vector3(0.15f, 0.93f, 0), 0.36f, Stirrup.Plated,
                        new Vector3(0.27f, 1.15f, 0), false, 0.14f, 1.19f,
                        new Vector3(0.05f, 1.046f, 0), new Vector3(0.32f, 1.262f, 0));
                // round stirrups
                case Saddle.Hungarian:
                    return Cut(new Vector3(0.14f, 0.94f, 0), 0.28f, Stirrup.Round,
                        new Vector3(0.25f, 1.15f, 0), false, 0.14f, 1.20f,
                        new Vector3(0.03f, 1.063f, 0), new Vector3(0.312f, 1.272f, 0));
                // no stirrups or reins, only a lead
                case Saddle.Pack:
                    // Stirrups and reins stay unset, so bar, hook, seat, hands and leather are
                    // left at their defaults. Only lead, maneFrom and top are given.
                    return new TackCut { lead = 0.45f, maneFrom = 0.06f, top = 1.13f };
                // no stirrups or reins
                case Saddle.Harness:
                    return new TackCut { maneFrom = 0.2f, top = 1.12f };
                default:
                    return Cut(new Vector3(0.15f, 0.93f, 0), 0.33f, Stirrup.Trapezoid,
                        new Vector3(0.245f, 1.10f, 0), false, 0.10f, 1.15f,
                        new Vector3(0.04f, 1.046f, 0), new Vector3(0.27f, 1.205f, 0));
            }
        }

        /// <summary>Standing tack carries stirrups and reins.</summary>
        private static TackCut Cut(Vector3 bar, float leather, Stirrup iron, Vector3 hook,
            bool curb, float maneFrom, float top, Vector3 seat, Vector3 hands)
        {
            // Every standing cut shares the 0.88 rein value. Only the arguments vary per saddle.
            return new TackCut
            {
                stirrups = true, reins = true, curb = curb, bar = bar, leather = leather,
                iron = iron, hook = hook, rein = 0.88f, maneFrom = maneFrom, top = top,
                seat = seat, hands = hands,
            };
        }

        /// <summary>This saddle's coat marks, by switch, like the cut: flap, saddle cloth,
        /// girth, breastplate, crupper and bridle straps. Parts taken off are cleared by
        /// <see cref="Leave"/>.</summary>
        public static TackMarks Marks(Saddle saddle)
        {
            // Every saddle starts from these base marks and its case only overrides fields. A
            // saddle with no case below keeps just these, with no flap or cloth shape set.
            var m = new TackMarks
            {
                on = true, girthX = 0.200f, girthLean = -0.042f, girthHalf = 0.03f,
                seamBelow = 0.99f, rimAbove = 9f, rimIn = Stuff.Brass,
                breast = true, breastX = 0.210f, breastY = 0.88f, breastLow = 0.735f,
                breastHalf = Strap, crupper = true, crupperFrom = -0.12f,
                bridle = true, browband = true, noseband = true,
                flap = Stuff.Leather, cloth = Stuff.Cloth,
            };
            switch (saddle)
            {
                // a rounded, tapered flap with brass trim over a saddle cloth
                case Saddle.Riding:
                    Flap(ref m, 0.250f, -0.160f, 0.74f, 0.05f, 0.06f);
                    m.flapTrim = 0.035f; m.flapTrimIn = Stuff.Brass;
                    Cloth(ref m, 0.255f, -0.165f, 0.72f, 0.06f);
                    m.rimAbove = 1.10f;
                    break;
                case Saddle.Bohemian:
                    Flap(ref m, 0.230f, -0.120f, 0.80f, 0.04f, 0f);
                    Cloth(ref m, 0.290f, -0.250f, 0.70f, 0.015f);
                    // The cut number sets the cloth's edge shape. War uses 2.
                    m.clothCut = 1;
                    m.rimAbove = 1.10f;
                    break;
                // a cut cloth, spangled harness, drops on the breastplate and both haunches
                case Saddle.War:
                    Flap(ref m, 0.240f, -0.130f, 0.80f, 0.02f, 0f);
                    Cloth(ref m, 0.310f, -0.280f, 0.58f, 0.015f);
                    m.clothCut = 2; m.spangled = true;
                    // Three drops hang on the breastplate and it is widened to Pixel.
                    m.breastHalf = Pixel; m.breastDrops = 3;
                    m.crupperFrom = -0.15f;
                    Haunch(ref m, -0.15f, 0.90f, 0.81f, 3); // three breeching drops, both haunches
                    m.rimAbove = 1.19f;
                    break;
                // a bone flap over a bordered cloth, with drops
                case Saddle.Court:
                    Flap(ref m, 0.250f, -0.130f, 0.82f, 0.04f, 0f);
                    // Flap sets only the shape, so the material stays Leather unless it is changed
                    // here.
                    m.flap = Stuff.Bone;
                    Cloth(ref m, 0.300f, -0.270f, 0.60f, 0.02f);
                    m.clothBorder = 0.035f; m.breastDrops = 3;
                    Haunch(ref m, -0.13f, 0.90f, 0.81f, 3);
                    break;
                // a pointed, bordered cloth with the girth over it, no browband or noseband
                case Saddle.Hungarian:
                    // There is no Flap call, so a Hungarian saddle never sets the flap shape
                    // fields.
                    Cloth(ref m, 0.290f, -0.170f, 0.66f, 0.06f);
                    m.clothPoint = 0.11f; m.clothBorder = 0.035f;
                    // Over replaces the girth's x, lean and half width from the initializer. Here
                    // it moves the girth forward from 0.200 to 0.070.
                    Over(ref m, 0.070f, -0.050f, 0.016f);
                    m.breastX = 0.220f; m.breastLow = 0.74f;
                    m.crupperFrom = -0.17f;
                    m.browband = false; m.noseband = false;
                    break;
                // a padded flap, the girth over it, breeching instead of a crupper, no bridle
                case Saddle.Pack:
                    Flap(ref m, 0.220f, -0.170f, 0.80f, 0.04f, 0f);
                    m.flap = Stuff.Padding;
                    Over(ref m, 0.030f, 0f, 0.018f);
                    m.breastX = 0.200f; m.breastY = 0.86f; m.breastLow = 0.75f;
                    m.crupper = false;
                    // Breeching with no drops stands in for the crupper. Leave with Crupper still
                    // clears it through haunch.
                    Haunch(ref m, -0.170f, 0.86f, 0.72f, 0);
                    // This matches Spots, which draws no bit ring for a pack saddle.
                    m.bridle = false;
                    break;
                // a padded flap, the girth over it, breeching and no breastplate
                case Saddle.Harness:
                    Flap(ref m, 0.120f, -0.060f, 0.86f, 0.03f, 0f);
                    m.flap = Stuff.Padding;
                    Over(ref m, 0.050f, 0f, 0.020f); // the traces ride over the wither
                    m.breast = false; m.crupper = false;
                    Haunch(ref m, -0.150f, 0.84f, 0.70f, 0);
                    break;
            }
            return m;
        }

        /// <summary>Strips the given parts off the marks: breastplate, crupper (with the
        /// breeching), browband, noseband, cloth (with its spangles) and girth.</summary>
        public static void Leave(ref TackMarks tack, TackParts parts)
        {
            // Each flag is tested on its own, so one call can strip any mix of parts. A value of
            // zero strips nothing.
            if ((parts & TackParts.Breast) != 0) tack.breast = false;
            // Stripping the crupper also clears haunch. A pack or harness horse has no crupper,
            // but this still strips its breeching.
            if ((parts & TackParts.Crupper) != 0) tack.crupper = tack.haunch = false;
            if ((parts & TackParts.Browband) != 0) tack.browband = false;
            if ((parts & TackParts.Noseband) != 0) tack.noseband = false;
            if ((parts & TackParts.Cloth) != 0)
            {
                // Cloth is removed by zeroing its front and back. Hem, rounding, cut and border
                // stay set but go unused without them.
                tack.clothFront = tack.clothBack = 0f;
                tack.spangled = false; // the spangles ride on the cloth
            }
            // Only the width is zeroed, so girthOver and the girth position stay as they were.
            if ((parts & TackParts.Girth) != 0) tack.girthHalf = 0f;
        }

        private static void Flap(ref TackMarks tack, float front, float back, float hem, float rounded, float taper)
        {
            tack.flapFront = front; tack.flapBack = back; tack.flapHem = hem;
            tack.flapRound = rounded; tack.flapTaper = taper;
        }

        private static void Cloth(ref TackMarks tack, float front, float back, float hem, float rounded)
        {
            tack.clothFront = front; tack.clothBack = back; tack.clothHem = hem;
            tack.clothRound = rounded;
        }

        private static void Haunch(ref TackMarks tack, float x, float y, float low, int drops)
        {
            tack.haunch = true; tack.haunchX = x; tack.haunchY = y;
            tack.haunchLow = low; tack.haunchDrops = drops;
        }

        private static void Over(ref TackMarks tack, float x, float lean, float half)
        {
            tack.girthOver = true; tack.girthX = x; tack.girthLean = lean; tack.girthHalf = half;
        }

        /// <summary>A saddle arch: an ellipsoid tilted by <paramref name="lean"/> degrees.</summary>
        private static void Arch(HorseShape shape, float x, float y, float thick, float high,
            float wide, float lean, Stuff stuff)
        {
            // Lean is negated for both axes, so the pommel at +15 and the cantle at -20 tilt
            // opposite ways.
            shape.Ellipsoid(new Vector3(x, y, 0), new Vector3(thick, high, wide),
                HorseShape.Turn(Vector3.right, -lean), HorseShape.Turn(Vector3.up, -lean),
                stuff, Sits, 5);
        }

        /// <summary>The saddle's framework, by switch: seat pad, arches, bars, bows and
        /// panniers, scaled across by the horse's width.</summary>
        public static void Tree(HorseShape shape, HorseLook look)
        {
            // This scales only the across (z) sizes. At a width of 1.275, rib is 1 and the listed
            // widths apply. At 1.53, rib is 1.2 and the pommel's 0.090 becomes 0.108.
            float rib = HorseModel.Width(look) / 1.275f;
            switch (look.saddle)
            {
                // a pad with a pommel and a cantle arch
                case Saddle.Riding:
                // Riding and Bohemian share one frame.
                case Saddle.Bohemian:
                    shape.Ellipsoid(new Vector3(0.045f, 0.985f, 0), new Vector3(0.180f, 0.06f, 0.125f * rib),
                        Stuff.Padding, Sits, 5);
                    Arch(shape, 0.190f, 1.050f, 0.05f, 0.075f, 0.090f * rib, 15f, Stuff.Leather);
                    Arch(shape, -0.085f, 1.060f, 0.05f, 0.085f, 0.130f * rib, -20f, Stuff.Leather);
                    break;
                // taller arches and leather bars down each side
                case Saddle.War:
                    shape.Ellipsoid(new Vector3(0.045f, 0.99f, 0), new Vector3(0.17f, 0.07f, 0.13f * rib),
                        Stuff.Padding, Sits, 5);
                    Arch(shape, 0.215f, 1.100f, 0.045f, 0.120f, 0.130f * rib, 8f, Stuff.Leather);
                    Arch(shape, -0.100f, 1.120f, 0.045f, 0.130f, 0.140f * rib, -12f, Stuff.Leather);
                    // s is -1 then +1, and only z is multiplied by it, so each bar is mirrored
                    // across the midline.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        shape.Limb(new Vector3(0.232f, 1.100f, s * 0.105f * rib),
                            new Vector3(0.228f, 0.925f, s * 0.165f * rib), 0.030f, 0.022f, Stuff.Leather, Sits, 1f, 5);
                        shape.Limb(new Vector3(-0.115f, 1.190f, s * 0.115f * rib),
                            new Vector3(0f, 1.075f, s * 0.125f * rib), 0.026f, 0.018f, Stuff.Leather, Sits, 1f, 5);
                    }
                    break;
                // a low bone pommel with a brass knob, and a brass roll each side behind
                case Saddle.Court:
                    shape.Ellipsoid(new Vector3(0.050f, 0.985f, 0), new Vector3(0.175f, 0.06f, 0.12f * rib),
                        Stuff.Wicker, Sits, 5);
                    Arch(shape, 0.212f, 1.080f, 0.028f, 0.075f, 0.085f * rib, 10f, Stuff.Bone);
                    shape.Ellipsoid(new Vector3(0.245f, 1.153f, 0), new Vector3(0.032f, 0.026f, 0.050f * rib),
                        HorseShape.Turn(Vector3.right, 25f), HorseShape.Turn(Vector3.up, 25f), Stuff.Brass, Sits, 5);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // The up axis leans out by s * 0.55, so each roll tilts outward on its own
                        // side.
                        shape.Ellipsoid(new Vector3(-0.100f, 1.035f, s * 0.070f * rib),
                            new Vector3(0.024f, 0.040f, 0.060f * rib),
                            Vector3.right, new Vector3(-0.2f, 1.0f, s * 0.55f), Stuff.Brass, Sits, 5);
                    }
                    break;
                // a felt pad, wooden bows front and back, iron knobs on their ends
                case Saddle.Hungarian:
                    shape.Ellipsoid(new Vector3(0.040f, 0.990f, 0), new Vector3(0.175f, 0.072f, 0.135f * rib), Stuff.Felt, Sits, 5);
                    shape.Limb(new Vector3(0.205f, 1.000f, 0), new Vector3(0.238f, 1.155f, 0),
                        0.030f, 0.022f, Stuff.Wood, Sits, 0.7f, 5);
                    shape.Ellipsoid(new Vector3(0.243f, 1.168f, 0), new Vector3(0.024f, 0.022f, 0.030f * rib),
                        Stuff.Iron, Sits, 5);
                    shape.Limb(new Vector3(-0.085f, 1.000f, 0), new Vector3(-0.150f, 1.150f, 0),
                        0.030f, 0.030f, Stuff.Wood, Sits, 1f, 5);
                    shape.Ellipsoid(new Vector3(-0.152f, 1.152f, 0), new Vector3(0.026f, 0.020f, 0.070f * rib),
                        Stuff.Iron, Sits, 5);
                    break;
                // a blanket, two pairs of wooden bows and a pannier hung each side
                case Saddle.Pack:
                    shape.Ellipsoid(new Vector3(0.030f, 0.975f, 0), new Vector3(0.200f, 0.05f, 0.15f * rib), Stuff.Felt, Sits, 5);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // Each bow rises from s * 0.090 to -s * 0.035, crossing the midline, so
                        // each pair meets in an X above the back.
                        shape.Limb(new Vector3(0.150f, 0.975f, s * 0.090f * rib), new Vector3(0.150f, 1.130f, -s * 0.035f * rib),
                            0.016f, 0.014f, Stuff.Wood, 0.004f, 1f, 5);
                        shape.Limb(new Vector3(-0.100f, 0.975f, s * 0.090f * rib), new Vector3(-0.100f, 1.130f, -s * 0.035f * rib),
                            0.016f, 0.014f, Stuff.Wood, 0.004f, 1f, 5);
                        // The 0.070 is added after rib scaling, so the basket keeps its clearance
                        // at any width. At rib 1 its centre sits at 0.300 and its inner face near
                        // 0.225.
                        shape.Ellipsoid(new Vector3(0.020f, 0.800f, s * (0.230f * rib + 0.070f)), new Vector3(0.170f, 0.13f, 0.075f), Stuff.Wicker, 0.03f, 5);
                    }
                    break;
                // a back pad, side pads and the traces running along each side
                case Saddle.Harness:
                    shape.Ellipsoid(new Vector3(0.050f, 0.965f, 0), new Vector3(0.10f, 0.040f, 0.13f * rib), Stuff.Padding, Sits, 5);
                    for (int s = -1; s <= 1; s += 2)
                    {
                        shape.Ellipsoid(new Vector3(0.050f, 0.830f, s * 0.200f * rib), new Vector3(0.030f, 0.035f, 0.020f), Stuff.Padding, 0.004f, 5);
                        // The traces run from 0.5 forward to -0.62 back and splay from 0.150 to
                        // 0.190 of rib.
                        shape.Limb(new Vector3(0.500f, 0.740f, s * 0.150f * rib), new Vector3(-0.620f, 0.710f, s * 0.190f * rib),
                            0.024f, 0.022f, Stuff.Leather, 0.004f, 1f, 5);
                    }
                    break;
            }
        }

        /// <summary>The bit ring on one side of the head.</summary>
        public static Vector3 Ring(HorseModel.HeadFrame head, float side)
        {
            // Side is -1 or +1. The ring sits 80% of the head length from the poll; for a length
            // of 0.5 that is 0.4 along, 0.045 back from the front and 0.062 out.
            return head.poll + head.along * (0.8f * head.length) - head.front * 0.045f + head.side * (side * 0.062f);
        }

        /// <summary>The shank of the cheek hardware, reaching forward and down off the ring.</summary>
        public static Vector3 Shank(HorseModel.HeadFrame head, float side)
        {
            // These offsets are fixed and do not scale with head length, unlike the ring's
            // position along the head.
            return Ring(head, side) + head.along * 0.074f - head.front * 0.065f;
        }

        /// <summary>Where the cheek pieces meet under the chin, on the head's midline.</summary>
        public static Vector3 Chin(HorseModel.HeadFrame head)
        {
            // There is no side term, so the point lies on the midline at 0.66 of the length,
            // behind the rings at 0.8.
            return head.poll + head.along * (0.66f * head.length) - head.front * 0.080f;
        }

        /// <summary>The bridle's metalwork in paint: an iron bit ring each side (none on a
        /// pack horse), brass studs on the dress bridles, and a brass boss on the breast
        /// where it shows.</summary>
        public static void Spots(HorseShape shape, HorsePose pose, HorseLook look, HorseModel.HeadFrame head)
        {
            // Only these three dress bridles get the brass studs. The Hungarian gets only the
            // breast boss below.
            bool dressed = look.saddle == Saddle.Bohemian || look.saddle == Saddle.War || look.saddle == Saddle.Court;
            for (int s = -1; s <= 1; s += 2)
            {
                var side = head.side * s;
                // A pack horse has no bridle in its marks, so no ring is drawn. A harness horse
                // still gets one.
                if (look.saddle != Saddle.Pack)
                {
                    shape.Dot(Ring(head, s), 0.014f, Stuff.Iron, side);
                }
                if (dressed)
                {
                    // The studs sit at 0.09 and 0.58 of the head length, just inside the ring's
                    // 0.062 to 0.09 out.
                    shape.Dot(head.poll + head.along * (0.09f * head.length) - head.front * 0.030f + side * 0.09f, Sits, Stuff.Brass, side);
                    shape.Dot(head.poll + head.along * (0.58f * head.length) - head.front * 0.044f + side * 0.068f, Sits, Stuff.Brass, side);
                }
            }
            // only where the breast shows: not under a drape, chest armour or a stripped breastplate
            if ((dressed || look.saddle == Saddle.Hungarian) && !look.drape && !HorseArmour.Chest(look) && (look.unseen & TackParts.Breast) == 0) shape.Dot(HorseModel.Curved(pose, new Vector3(0.598f, 0.715f, 0)), look.saddle == Saddle.Hungarian ? 0.02f : 0.014f, Stuff.Brass, Vector3.right);
        }

        /// <summary>The stirrup's bars, one profile per stirrup shape, with a radius per bar.</summary>
        public static Vector4[] Bars(Stirrup iron, out float[] radii)
        {
            switch (iron)
            {
                // These are shared static arrays, so a caller that writes into one changes that
                // bar set for every stirrup of the shape.
                case Stirrup.Bohemian: radii = BohemianRadii; return BohemianBars;
                case Stirrup.Plated: radii = PlatedRadii; return PlatedBars; // foot plate + two jambs
                case Stirrup.Round: radii = RoundRadii; return RoundBars;
                default: radii = TrapezoidRadii; return TrapezoidBars;
            }
        }

        /// <summary>How tall the stirrup iron is.</summary>
        public static float Tall(Stirrup iron)
        {
            switch (iron)
            {
                // Each height equals the lowest y in that shape's bars: 0.100, 0.110, 0.085 and
                // 0.095. Keep them in step when a profile changes.
                case Stirrup.Bohemian: return 0.100f;
                case Stirrup.Plated: return 0.11f;
                case Stirrup.Round: return 0.085f;
                default: return 0.095f;
            }
        }

        /// <summary>
        /// Each Vector4 is one bar from (x, y) to (z, w), with y growing downward. This top bar
        /// spans 0.03 and the bottom bar 0.09, and the bottom y of 0.095 must match Tall's default.
        /// </summary>
        private static readonly Vector4[] TrapezoidBars =
        {
            new Vector4(-0.015f, 0f, 0.015f, 0f),          // the top bar
            new Vector4(-0.015f, 0f, -0.045f, 0.095f),   // inner rail, widening down
            new Vector4(0.015f, 0f, 0.045f, 0.095f),     // outer rail
            new Vector4(-0.045f, 0.095f, 0.045f, 0.095f)    // bottom bar
        };

        /// <summary>The branched iron: a stem, two branches, a jamb and the foot bar.</summary>
        private static readonly Vector4[] BohemianBars =
        {
            new Vector4(-0.030f, 0f, 0.012f, -0.004f), // the stem
            new Vector4(-0.030f, 0f, -0.030f, 0.100f), // one branch, straight down
            new Vector4(0.012f, -0.004f, 0.052f, 0.055f), // the other, splaying
            new Vector4(0.052f, 0.055f, 0.045f, 0.100f), // its jamb
            new Vector4(-0.030f, 0.100f, 0.045f, 0.100f), // the foot bar
        };

        /// <summary>The plated iron: a horizontal plate and two jambs.</summary>
        private static readonly Vector4[] PlatedBars =
        {
            new Vector4(-0.045f, 0.008f, 0.045f, 0.008f),
            new Vector4(-0.042f, 0.020f, -0.020f, 0.110f),
            new Vector4(0.042f, 0.020f, 0.020f, 0.110f),
            new Vector4(-0.020f, 0.110f, 0.020f, 0.110f)
        };

        /// <summary>The round stirrups.</summary>
        private static readonly Vector4[] RoundBars =
        {
            new Vector4(-0.015f, 0f, 0.015f, 0f),            // the top bar
            new Vector4(-0.015f, 0f, -0.040f, 0.035f),         // the sides widening out
            new Vector4(0.015f, 0f, 0.040f, 0.035f),
            new Vector4(-0.040f, 0.035f, -0.040f, 0.075f),     // and running straight down
            new Vector4(0.040f, 0.035f, 0.040f, 0.075f),
            new Vector4(-0.045f, 0.085f, 0.045f, 0.085f)
        };

        /// <summary>
        /// Each radii array pairs index by index with its bar array and must keep the same length.
        /// Here the plated foot plate and the round iron's bottom bar get 0.9, the others 0.5.
        /// </summary>
        private static readonly float[] TrapezoidRadii = { 0.5f, 0.5f, 0.5f, 0.5f };
        /// <summary>The branched iron's five bars (above).</summary>
        private static readonly float[] BohemianRadii = { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f };
        private static readonly float[] PlatedRadii = { 0.9f, 0.5f, 0.5f, 0.5f };
        private static readonly float[] RoundRadii = { 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.9f };
    }
}
