/*
 * Turns a horse's stored build, coat and tack settings into a HorseColours, a set of Tones
 * palettes held in numbered slots. Colours fills the slots in a fixed order: the coat switch
 * first, then the slots derived from the body palette and the fixed ones, then Tacked, Draped and
 * Armoured when their flags are set. Later steps read or keep slots that earlier ones wrote, so
 * that order is load-bearing. Every palette comes from the Tones helper, which pairs a step array
 * with colours given as packed 24-bit RGB ints; C and Hex convert between those ints and Color32.
 */
using System;
using UnityEngine;

namespace Animals
{
    /// <summary>
    /// A horse's build and colour: its size, coat and markings, and its tack,
    /// drape and armour, turned into the palettes it's drawn with (Colours).
    /// </summary>
    [Serializable] public class HorseLook
    {
        [Tooltip("1 is the size of the art's horse - 0.87 by default: about 1.6 m at the withers beside a person, a big riding or war horse of the 1430s.")]
        [Range(0.7f, 1.4f)]
        public float size = 0.87f;

        [Tooltip("0 a light riding horse, 1 a heavy cart horse.")]
        [Range(0f, 1f)]
        public float heavy = 0.3f;

        /// <summary>
        /// Chooses the branch of the switch in Colours; a coat with no case of its own falls to the
        /// default palettes there.
        /// </summary>
        public Coat coat;

        [Range(-1f, 1f)] public float neck;
        [Range(0.6f, 1.3f)] public float tail = 1f;
        [Range(0.5f, 1.5f)] public float mane = 1f;
        [Range(-1f, 1f)] public float head;
        public FaceMark face;
        /// <summary>
        /// Index 0 to 3 in the order the tooltip gives; Leg reads a missing index as none, so a
        /// shorter array does not throw.
        /// </summary>
        [Tooltip("Near fore, far fore, near hind, far hind.")] public LegMark[] legs = new LegMark[4];
        public bool maneLeft;
        public bool halter = true;
        [Tooltip("Saddled and bridled - or, with a pack saddle, loaded.")] public bool tack;
        public Saddle saddle;
        [Tooltip("The colour of the cloth under the saddle - Own: the saddle's own.")] public Livery livery;
        [Tooltip("A cloth draped over it, in two halves meeting at the saddle.")] public bool drape;
        public DrapeSkin drapeSkin;
        [Tooltip("The drape's field and its second colour - Own: the saddle cloth's livery, or the drape's own.")] public Livery drapeColour;
        [Tooltip("The drape's field and its second colour - Own: the saddle cloth's livery, or the drape's own.")] public Livery drapeSecond;
        [Tooltip("Armour on it - a chanfron at least.")] public bool armour;
        public ArmourSkin armourSkin;
        /// <summary>
        /// Picks the steel palette in slot 30 in Armoured; any finish besides Worn, Blackened and
        /// Russet gets the last, default set.
        /// </summary>
        [Tooltip("How its steel is kept - blackened and russeted are later in the century.")] public ArmourFinish armourFinish;
        [Tooltip("The paint on its leather, the arms on its chanfron, its plume - Own: the kind's own, or the drape's.")] public Livery armourColour;
        /// <summary>
        /// NonSerialized, so Unity leaves it out of what it saves, and a loaded look starts with
        /// its default.
        /// </summary>
        [NonSerialized] public TackParts unseen;
        /// <summary>
        /// Shared step arrays, one per kind of palette, each rising in value; most calls pass one
        /// more colour than the array has steps. Tones keeps the array itself, not a copy, so every
        /// palette built from one of these refers to the same instance.
        /// </summary>
        private static readonly float[] Folds = { 0.60f, 0.68f, 0.79f };
        private static readonly float[] Steel = { 0.50f, 0.64f, 0.80f, 0.96f, 1.08f };
        private static readonly float[] Body = { 0.50f, 0.62f, 0.75f, 0.88f };
        private static readonly float[] Hair = { 0.55f, 0.70f, 0.85f };
        private static readonly float[] Legs = { 0.60f, 0.78f };
        private static readonly float[] Brass = { 0.60f, 0.80f };
        private static readonly float[] Gilt = { 0.55f, 0.75f, 0.90f };
        private static readonly float[] Iron = { 0.55f, 0.85f };

        /// <summary>
        /// MemberwiseClone copies each field as it stands, so an array field would be shared by the
        /// copy and the original.
        /// </summary>
        public HorseLook Copy()
        {
            HorseLook c = (HorseLook)MemberwiseClone();
            // The leg markings are cloned so that editing the copy's legs leaves the original
            // alone; a null array becomes four default entries.
            c.legs = legs != null ? (LegMark[])legs.Clone() : new LegMark[4];
            return c;
        }

        /// <summary>A horse in the array always has its four; a missing one reads as none.</summary>
        public LegMark Leg(int leg) => legs != null && leg < legs.Length ? legs[leg] : LegMark.None;

        /// <summary>
        /// These three coats are also the only ones whose case in Colours sets slot 12.
        /// </summary>
        public bool Dun => coat == Coat.BayDun || coat == Coat.RedDun || coat == Coat.Grullo;

        /// <summary>
        /// These three coats are also the only ones whose case in Colours sets slot 15.
        /// </summary>
        public bool Roan => coat == Coat.StrawberryRoan || coat == Coat.BayRoan || coat == Coat.BlueRoan;

        /// <summary>The palettes this horse is drawn with: its coat, then its tack, drape and armour.</summary>
        public HorseColours Colours()
        {
            // Slots up to 39 are written, so the tones array must be at least that long; slots
            // left unset stay null, and the ??= steps below depend on that.
            HorseColours colours = new HorseColours();
            Tones[] t = colours.tones;
            // Each case sets slots 0, 1, 2 and 4 and both outlines; some also set slots 3, 7, 12,
            // 14 or 15, which otherwise get the defaults after the switch.
            switch (coat)
            {
                case Coat.Bay:
                    t[0] = Tones(Body, 4797226, 5980981, 7033924, 7757646, 8087639);
                    t[1] = Tones(Hair, 2037266, 3024160, 3550760, 4011825);
                    t[4] = Tones(Legs, 2497560, 3024160, 3419175);
                    t[2] = Tones(Legs, 3418921, 4339252, 4931131);
                    colours.outline = C(2563610);
                    colours.outlineLit = C(3680290);
                    break;
                case Coat.BloodBay:
                    t[0] = Tones(Body, 5190187, 6505014, 7623492, 8281934, 8677463);
                    t[1] = Tones(Hair, 2037266, 3024160, 3550760, 4011825);
                    t[4] = Tones(Legs, 2497560, 3024160, 3419175);
                    t[2] = Tones(Legs, 3615529, 4535860, 5193275);
                    colours.outline = C(2760219);
                    colours.outlineLit = C(3942435);
                    break;
                case Coat.LightBay:
                    t[0] = Tones(Body, 5191468, 6506551, 7625287, 8349266, 8679259);
                    t[1] = Tones(Hair, 2037266, 3024160, 3550760, 4011825);
                    t[4] = Tones(Legs, 2497560, 3024160, 3419175);
                    t[2] = Tones(Legs, 3615786, 4536373, 5193788);
                    colours.outline = C(2760731);
                    colours.outlineLit = C(3943203);
                    break;
                case Coat.SealBrown:
                    t[0] = Tones(Body, 3221027, 4141870, 4997178, 5392193, 5853001);
                    t[1] = Tones(Hair, 1644058, 2761764, 3288363, 3880241);
                    t[4] = Tones(Legs, 2104607, 2761764, 3222056);
                    t[2] = Tones(Legs, 2762022, 3485488, 3946039);
                    colours.outline = C(1906711);
                    colours.outlineLit = C(2563869);
                    break;
                case Coat.Chestnut:
                    t[0] = Tones(Body, 5913393, 7359805, 8609869, 9334361, 9730147);
                    t[1] = Tones(Hair, 5781295, 8017479, 9070935, 9927786);
                    t[4] = Tones(Legs, 6702392, 7886663, 8545361);
                    t[2] = Tones(Legs, 3878444, 4864567, 5587519);
                    colours.outline = C(3088926);
                    colours.outlineLit = C(4468263);
                    break;
                case Coat.Sorrel:
                    t[0] = Tones(Body, 6243124, 7755585, 9071699, 9861729, 10323308);
                    t[1] = Tones(Hair, 6505782, 8939858, 10190694, 11179133);
                    t[4] = Tones(Legs, 7228988, 8479309, 9203544);
                    t[2] = Tones(Legs, 4010285, 5062201, 5785409);
                    colours.outline = C(3286559);
                    colours.outlineLit = C(4731945);
                    break;
                case Coat.LiverChestnut:
                    t[0] = Tones(Body, 4008744, 5126195, 6113088, 6573896, 7034960);
                    t[1] = Tones(Hair, 3876902, 5586746, 6442567, 7101268);
                    t[4] = Tones(Legs, 4797488, 5718588, 6179395);
                    t[2] = Tones(Legs, 3090472, 3879474, 4405561);
                    colours.outline = C(2234905);
                    colours.outlineLit = C(3088928);
                    break;
                case Coat.FlaxenChestnut:
                    t[0] = Tones(Body, 5913393, 7359805, 8609869, 9334361, 9730147);
                    t[1] = Tones(Hair, 8417376, 11707535, 13616045, 15196108);
                    t[4] = Tones(Legs, 6702392, 7886663, 8545361);
                    t[2] = Tones(Legs, 3878444, 4864567, 5587519);
                    colours.outline = C(3088926);
                    colours.outlineLit = C(4468263);
                    break;
                case Coat.Black:
                    t[0] = Tones(Body, 2564642, 3353900, 4143415, 4603966, 5064517);
                    t[1] = Tones(Hair, 1644058, 2761764, 3288363, 3880241);
                    t[4] = Tones(Legs, 2894123, 3748914, 4209464);
                    t[2] = Tones(Legs, 2763052, 3486776, 3947328);
                    colours.outline = C(1775897);
                    colours.outlineLit = C(2170141);
                    break;
                case Coat.SteelGrey:
                    t[0] = Tones(Body, 3882564, 5066580, 6185317, 7171437, 7763315);
                    t[1] = Tones(Hair, 2961205, 4540234, 5592405, 6513248);
                    t[4] = Tones(Legs, 3750720, 4671821, 5263698);
                    t[2] = Tones(Legs, 3158068, 4013378, 4605515);
                    colours.outline = C(2237221);
                    colours.outlineLit = C(3026996);
                    break;
                case Coat.DappleGrey:
                    t[0] = Tones(Body, 5658976, 7303542, 8817038, 10066329, 10921123);
                    t[1] = Tones(Hair, 8092285, 11710636, 13881547, 15131355);
                    t[4] = Tones(Legs, 5132116, 6250853, 7171181);
                    t[2] = Tones(Legs, 3947584, 4934480, 5658204);
                    colours.outline = C(3026994);
                    colours.outlineLit = C(4342857);
                    break;
                case Coat.LightGrey:
                    t[0] = Tones(Body, 7697525, 9671314, 11776170, 13223358, 14209995);
                    t[1] = Tones(Hair, 9144972, 13289152, 14210252, 15196889);
                    t[4] = Tones(Legs, 7698301, 9343382, 10658466);
                    t[2] = Tones(Legs, 4999760, 6249828, 7170674);
                    colours.outline = C(4013117);
                    colours.outlineLit = C(5855321);
                    break;
                case Coat.FleaBittenGrey:
                    t[0] = Tones(Body, 8223612, 10328986, 12630964, 14012873, 15130839);
                    t[1] = Tones(Hair, 9144972, 13289152, 14210252, 15196889);
                    t[4] = Tones(Legs, 9144713, 11183520, 12433842);
                    t[2] = Tones(Legs, 4999760, 6249828, 7170674);
                    colours.outline = C(4078910);
                    colours.outlineLit = C(6118493);
                    // A single colour with no steps, replacing the slot-14 default, which would
                    // otherwise be the body palette's second colour.
                    t[14] = Tones(new float[0], 8414039);
                    break;
                case Coat.BayDun:
                    t[0] = Tones(Body, 6443327, 8022096, 9404261, 10325877, 10853250);
                    t[1] = Tones(Hair, 2037266, 3024160, 3550760, 4011825);
                    t[4] = Tones(Legs, 2497560, 3024160, 3419175);
                    t[2] = Tones(Legs, 4077361, 5129534, 5852999);
                    colours.outline = C(3353637);
                    colours.outlineLit = C(4865586);
                    // Each dun's slot 12 repeats the second colour of its own slot 1 as a single
                    // tone; other coats get slot 1 itself.
                    t[12] = Tones(new float[0], 3024160);
                    break;
                case Coat.RedDun:
                    t[0] = Tones(Body, 6835777, 8480081, 9927782, 10849397, 11376769);
                    t[1] = Tones(Hair, 5453102, 7557700, 8610901, 9401958);
                    t[4] = Tones(Legs, 6439222, 7557700, 8281679);
                    t[2] = Tones(Legs, 4207922, 5325631, 6114632);
                    colours.outline = C(3549989);
                    colours.outlineLit = C(5192755);
                    t[12] = Tones(new float[0], 7557700);
                    break;
                case Coat.Grullo:
                    t[0] = Tones(Body, 5194815, 6510672, 7826275, 8616304, 9208698);
                    t[1] = Tones(Hair, 1447709, 2434346, 3092014, 3683893);
                    t[4] = Tones(Legs, 1974052, 2565932, 3091759);
                    t[2] = Tones(Legs, 2763052, 3486776, 3947328);
                    colours.outline = C(2762276);
                    colours.outlineLit = C(3945777);
                    t[12] = Tones(new float[0], 2434346);
                    break;
                case Coat.Buckskin:
                    t[0] = Tones(Body, 7559747, 9270356, 10849899, 11837565, 12430732);
                    t[1] = Tones(Hair, 2037266, 3024160, 3550760, 4011825);
                    t[4] = Tones(Legs, 2497560, 3024160, 3419175);
                    t[2] = Tones(Legs, 4471347, 5654848, 6443849);
                    colours.outline = C(3878951);
                    colours.outlineLit = C(5719349);
                    break;
                case Coat.Palomino:
                    t[0] = Tones(Body, 7954501, 9730903, 11310959, 12364418, 12957842);
                    t[1] = Tones(Hair, 9603454, 13485752, 14275783, 15131350);
                    t[4] = Tones(Legs, 8612685, 10060643, 10982515);
                    t[2] = Tones(Legs, 4668468, 5852225, 6707018);
                    colours.outline = C(4076328);
                    colours.outlineLit = C(5982518);
                    break;
                case Coat.StrawberryRoan:
                    t[0] = Tones(Body, 6443598, 8153186, 9666680, 10653831, 11312018);
                    t[1] = Tones(Hair, 6242617, 8610901, 9861480, 10849660);
                    t[4] = Tones(Legs, 6833979, 8018506, 8742485);
                    t[2] = Tones(Legs, 4011832, 5064006, 5787472);
                    colours.outline = C(3353899);
                    colours.outlineLit = C(4865852);
                    // Each roan's slot 15 is another coat's body palette: Chestnut's here, Bay's
                    // for BayRoan, Black's for BlueRoan. Every other coat gets its own body in
                    // slot 15.
                    t[15] = Tones(Body, 5913393, 7359805, 8609869, 9334361, 9730147);
                    break;
                case Coat.BayRoan:
                    t[0] = Tones(Body, 5654855, 7102042, 8483694, 9404796, 9997446);
                    t[1] = Tones(Hair, 2037266, 3024160, 3550760, 4011825);
                    t[4] = Tones(Legs, 2497560, 3024160, 3419175);
                    t[2] = Tones(Legs, 3683380, 4669762, 5327435);
                    colours.outline = C(3024935);
                    colours.outlineLit = C(4339767);
                    t[15] = Tones(Body, 4797226, 5980981, 7033924, 7757646, 8087639);
                    break;
                case Coat.BlueRoan:
                    t[0] = Tones(Body, 4474702, 5790560, 7040882, 8158332, 8816003);
                    t[1] = Tones(Hair, 1644058, 2761764, 3288363, 3880241);
                    t[4] = Tones(Legs, 2894123, 3748914, 4209464);
                    t[2] = Tones(Legs, 2763052, 3486776, 3947328);
                    colours.outline = C(2500394);
                    colours.outlineLit = C(3487548);
                    t[15] = Tones(Body, 2564642, 3353900, 4143415, 4603966, 5064517);
                    break;
                case Coat.Perlino:
                    t[0] = Tones(Body, 9077624, 11577496, 13617077, 14867402, 15722970);
                    t[1] = Tones(Hair, 8018476, 10911550, 13214295, 14729850);
                    t[4] = Tones(Legs, 10258274, 12166268, 13351315);
                    t[2] = Tones(Legs, 8283232, 10124406, 11440522);
                    colours.outline = C(4866615);
                    colours.outlineLit = C(6971471);
                    // Perlino's slot 3 uses the same values slot 11 gets for every coat, and its
                    // slot 7 replaces the default pair.
                    t[3] = Tones(new[] { 0.55f, 0.75f }, 9798254, 11509384, 12693915);
                    t[7] = Tones(new[] { 0.93f }, 4153216, 12177634);
                    break;
                default:
                    t[0] = Tones(Body, 3024160, 3943975, 5062197, 6048834, 6706506);
                    t[1] = Tones(Hair, 2563865, 3024674, 3681833, 4274226);
                    t[4] = Tones(Legs, 3024160, 3943975, 4338218);
                    t[2] = Tones(Legs, 3024160, 3943975, 5062197);
                    colours.outline = C(2169624);
                    colours.outlineLit = C(3024160);
                    break;
            }

            // The body palette has five colours in every branch, so indexes 2 to 4 exist. Slot 13
            // drops its first two colours and repeats the last two. For Bay that gives 7033924,
            // 7757646, 7757646, 8087639 and 8087639, again on Body's steps.
            Tones body = t[0];
            t[13] = Tones(Body, Hex(body.colours[2]), Hex(body.colours[3]), Hex(body.colours[3]),
                                Hex(body.colours[4]), Hex(body.colours[4]));
            // ??= keeps whatever a coat case set and fills the rest. Slots assigned with plain =
            // are the same for every coat, except slot 13, which follows the body.
            t[12] ??= t[1];
            t[14] ??= Tones(new float[0], Hex(body.colours[1]));
            t[15] ??= body;
            t[3] ??= Tones(new[] { 0.55f, 0.75f }, 5390905, 6377023, 6969932);
            t[11] = Tones(new[] { 0.55f, 0.75f }, 9798254, 11509384, 12693915);
            t[5] = Tones(Body, 8684420, 10921124, 13289152, 14210252, 15196889);
            t[6] = Tones(new[] { 0.6f, 0.75f, 0.9f }, 4533520, 5387539, 7490831, 8280601);
            t[7] ??= Tones(new[] { 0.93f }, 2169624, 9996930);
            t[8] = Tones(new float[0], 2169624);
            t[9] = Tones(new float[0], 3024160);
            // Slot 10 holds for untacked horses only; Tacked overwrites it.
            t[10] = Tones(new[] { 0.75f }, 5920854, 9078916);

            // Tacked runs before Draped, which checks tack and livery and fills slots 18 and 19
            // only if Tacked left them null. Armoured runs last because it reads the drape's slots
            // 26 and 27, which are null when there is no drape.
            if (tack) Tacked(colours);
            if (drape) Draped(colours);
            if (armour) Armoured(colours);
            return colours;
        }

        /// <summary>
        /// Only called when tack is set. It always writes slots 16 to 25, replacing slot 10 from
        /// Colours.
        /// </summary>
        private void Tacked(HorseColours colours)
        {
            Tones[] t = colours.tones;
            // War and Court saddles get gilt fittings, and slots 10, 21 and 22 then hold one
            // shared Tones instance.
            bool grand = saddle == Saddle.War || saddle == Saddle.Court;

            t[16] = saddle switch
            {
                Saddle.Bohemian => Tones(Body, 3089953, 3550245, 4142382, 4470832, 4799282),
                Saddle.War => Tones(Body, 1841431, 2564896, 3485484, 4603449, 5261119),
                _ => Tones(Body, 3550245, 4142382, 4470832, 4799282, 5391160),
            };
            // Slot 17 varies by saddle; the Pack saddle is the only one whose palette is on Legs'
            // steps.
            t[17] = saddle switch
            {
                Saddle.Bohemian or Saddle.Court => Tones(Hair, 4464925, 6107176, 7947060, 9852736),
                Saddle.War => Tones(Hair, 1841431, 2564896, 3485484, 4603449),
                Saddle.Hungarian => Tones(Hair, 5059619, 6965807, 9004094, 11108684),
                Saddle.Pack => Tones(Legs, 5852214, 7759687, 9864538),
                _ => Tones(Hair, 2959653, 3682861, 4406070, 5195069),
            };
            // With a pack saddle, slot 18 is the same instance as slot 17 rather than a palette of
            // its own.
            t[18] = saddle == Saddle.Pack ? t[17] : Tones(Legs, 6248266, 8089691, 9931890);
            t[19] = Tones(new[] { 0.7f }, 2169366, 2563865);
            // Gilt for grand saddles, a darker brass set for the pack saddle and a brighter one
            // for the rest.
            t[22] = grand ? Tones(Gilt, 6767380, 8280601, 10780467, 13149786)
                  : !tack || saddle == Saddle.Pack ? Tones(Brass, 5387539, 7490831, 8280601)
                  : Tones(Brass, 7490831, 8280601, 10780467);
            t[10] = grand ? t[22] : Tones(Iron, 6050368, 9076061, 12826516);
            t[21] = grand ? t[22]
                  : saddle == Saddle.Hungarian ? Tones(Legs, 8881016, 11447203, 13618889)
                  : Tones(Legs, 8025188, 9406584, 11117201);
            t[25] = saddle == Saddle.Hungarian ? Tones(Hair, 7497295, 9470564, 10984577, 12367263)
                                              : Tones(Hair, 4800822, 6379336, 8089691, 9931890);
            t[23] = Tones(Hair, 4665892, 6440754, 8413506, 10386513);
            t[24] = Tones(Body, 7297854, 8022088, 10785125, 12563346, 14012600);

            // An explicit livery always wins. Otherwise each saddle has its own cloth, and Pack
            // and any other saddle get Undyed. For example, a Court saddle with livery Own gets
            // Green and so Dyed(Green, Hair).
            Livery cloth = livery != Livery.Own ? livery : saddle switch
            {
                Saddle.Bohemian or Saddle.Hungarian => Livery.Red,
                Saddle.War => Livery.Scarlet,
                Saddle.Court => Livery.Green,
                _ => Livery.Undyed,
            };
            // Only a pack saddle with no livery set gets this fixed cloth; a pack saddle with a
            // livery goes through Dyed like the rest.
            t[20] = saddle == Saddle.Pack && livery == Livery.Own
                ? Tones(Hair, 5852214, 7759687, 9864538, 11378806)
                : Dyed(cloth, Hair);
        }

        /// <summary>
        /// Only called when drape is set. It writes slots 26 to 29 and fills 18 and 19 only when
        /// Tacked has not.
        /// </summary>
        private void Draped(HorseColours colours)
        {
            Tones[] t = colours.tones;
            // Field precedence: drapeColour if set; else the saddle cloth's livery, but only on a
            // tacked horse with a livery chosen; else Scarlet for a halved drape and Blue for any
            // other.
            Livery field = drapeColour != Livery.Own ? drapeColour
                         : tack && livery != Livery.Own ? livery
                         : drapeSkin == DrapeSkin.Halved ? Livery.Scarlet : Livery.Blue;
            Livery second = drapeSecond != Livery.Own ? drapeSecond
                          : drapeSkin == DrapeSkin.Halved ? Livery.White : Livery.Yellow;
            // The two colours are never left equal. For example, Red and Red makes the second
            // White, and White and White makes it Black.
            if (second == field) second = field == Livery.White ? Livery.Black : Livery.White;

            // Slots 27 and 28 get separate Tones built from the same colour, so each can be
            // changed alone.
            t[26] = Dyed(field, Folds);
            t[27] = Dyed(second, Folds);
            t[28] = Dyed(second, Folds);
            t[29] = Tones(Legs, 7235157, 9406064, 11379850);
            // Same values Tacked gives a non-pack saddle, so an untacked drape matches a tacked
            // one here.
            t[19] ??= Tones(new[] { 0.7f }, 2169366, 2563865);
            t[18] ??= Tones(Legs, 6248266, 8089691, 9931890);
        }

        /// <summary>
        /// Only called when armour is set. It reads slots 26 and 27 from Draped, which are null on
        /// an undraped horse.
        /// </summary>
        private void Armoured(HorseColours colours)
        {
            Tones[] t = colours.tones;
            // Six colours on Steel's five steps.
            t[30] = armourFinish switch
            {
                ArmourFinish.Worn => Tones(Steel, 2762788, 4078390, 5394248, 6907228, 9209724, 11906977),
                ArmourFinish.Blackened => Tones(Steel, 1184533, 1842464, 2434859, 3356219, 4935509, 8290951),
                ArmourFinish.Russet => Tones(Steel, 2036753, 3021846, 4270110, 5781546, 7884346, 10646616),
                _ => Tones(Steel, 2829618, 4145736, 5790818, 7830656, 11119786, 14211796),
            };
            Color32[] steel = t[30].colours;
            // Slot 31 is slot 30 moved up one place with its last colour repeated: colours 1, 2,
            // 3, 4, 5 and 5.
            t[31] = Tones(Steel, Hex(steel[1]), Hex(steel[2]), Hex(steel[3]), Hex(steel[4]), Hex(steel[5]), Hex(steel[5]));
            t[33] = Tones(Steel, 1776928, 2829873, 4014148, 5527387, 8027519, 10724769);
            // Only plate armour gets gilt; every other kind gets brass.
            t[32] = armourSkin == ArmourSkin.Plate ? Tones(Gilt, 6767380, 8280601, 10780467, 13149786)
                                                   : Tones(Brass, 8280601, 10780467, 13149786);
            t[35] = Tones(Body, 4932662, 6774606, 8748391, 10590335, 12169626);
            t[36] = Tones(new[] { 0.7f }, 2762532, 3748650);
            t[37] = Tones(Legs, 5983802, 8286037, 10522735);

            Tones field = t[26];
            Tones second = t[27];
            // Own means unpainted: leather armour then defaults to Red and the other kinds to
            // Undyed.
            bool painted = armourColour != Livery.Own;
            Livery paint = painted ? armourColour
                         : armourSkin == ArmourSkin.Leather ? Livery.Red : Livery.Undyed;

            // An unpainted tourney harness takes the drape's own field palette, the same instance,
            // or red leather without a drape. Every other case goes through Leathered.
            t[34] = armourSkin != ArmourSkin.Tourney || painted
                ? Leathered(paint)
                : field ?? Leathered(Livery.Red);

            // Non-tourney armour follows the paint or the drape field; tourney armour takes White
            // when painted, else the drape's second colour, else White.
            if (armourSkin != ArmourSkin.Tourney)
                t[39] = painted ? Dyed(armourColour, Folds) : field ?? Dyed(Livery.Red, Folds);
            else
                t[39] = painted ? Dyed(Livery.White, Folds) : second ?? Dyed(Livery.White, Folds);

            // The fixed palette is used unless the armour is painted a colour other than White on
            // a kind other than Tourney; only then is it dyed to match.
            t[38] = !painted || armourColour == Livery.White || (armourSkin == ArmourSkin.Tourney && painted)
                ? Tones(Hair, 8354674, 11051926, 13617594, 15131091)
                : Dyed(armourColour, Hair);
        }

        /// <summary>
        /// Undyed, Red, Scarlet and Black have leather palettes of their own; any other colour
        /// falls through to Dyed on Body's steps.
        /// </summary>
        private static Tones Leathered(Livery colour)
        {
            return colour switch
            {
                Livery.Undyed => Tones(Body, 3548181, 5191199, 6965803, 8872506, 10648653),
                Livery.Red or Livery.Scarlet => Tones(Body, 4988697, 6892578, 8730924, 10440507, 12151634),
                Livery.Black => Tones(Body, 1972505, 2827299, 3879471, 5391678, 7496535),
                _ => Dyed(colour, Body),
            };
        }

        /// <summary>
        /// Four colours per dye. Own, Undyed and any colour not listed share the last palette, the
        /// same values as slot 25 for a non-Hungarian saddle.
        /// </summary>
        private static Tones Dyed(Livery colour, float[] steps)
        {
            return colour switch
            {
                Livery.Red => Tones(steps, 4858912, 7025448, 9061940, 10902082),
                Livery.Scarlet => Tones(steps, 4265499, 6299684, 8530731, 11026488),
                Livery.Blue => Tones(steps, 2040627, 2962761, 3951202, 5203842),
                Livery.Green => Tones(steps, 2240285, 3491371, 5136186, 7043916),
                Livery.Black => Tones(steps, 1578265, 2235940, 3090994, 4143170),
                Livery.White => Tones(steps, 7301984, 9735806, 11906714, 13617330),
                Livery.Yellow => Tones(steps, 6046745, 8216614, 10255927, 12098124),
                _ => Tones(steps, 4800822, 6379336, 8089691, 9931890),
            };
        }

        /// <summary>
        /// Packs the colour back into the int form Tones takes, dropping alpha; for example r 0x12,
        /// g 0x34, b 0x56 gives 0x123456. Colours, Tacked and Armoured use it to derive one palette
        /// from another.
        /// </summary>
        private static int Hex(Color32 c) => c.r << 16 | c.g << 8 | c.b;

        /// <summary>
        /// The byte casts keep the low 8 bits of each shift, so 0x123456 gives r 0x12, g 0x34 and b
        /// 0x56. Alpha is always 255.
        /// </summary>
        private static Color32 C(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        /// <summary>
        /// One Color32 per int, in the order given; the step array is stored as passed, so it is
        /// not copied.
        /// </summary>
        private static Tones Tones(float[] steps, params int[] rgb)
        {
            Color32[] colours = new Color32[rgb.Length];
            for (int i = 0; i < rgb.Length; i++) colours[i] = C(rgb[i]);
            return new Tones { colours = colours, steps = steps };
        }
    }
}
