using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Games
{
    /// <summary>
    /// A single die: its ramp of light, how the pips are put on, what is worn into it,
    /// and how honestly it throws.
    ///
    /// QUALITY RUNS 0 → 1 THE WHOLE WAY. A tavern bone is near the bottom of it; an
    /// ivory die with gilt pips is near the top. A fair die comes up honestly; a
    /// crooked die carries its loading in <see cref="Weights"/> and comes up that way
    /// every throw.
    /// </summary>
    public sealed class Die
    {
        public enum Pips
        {
            Drilled,   // a round hole opened with an awl, dark inside
            Carved,    // cut in, a groove around a dark floor
            Burnt,     // burnt in, so the dark sits in the pip
            Painted,   // a red or a black stroke on the face
            Inlaid,    // a smaller stone set into a hole — bone, ivory, horn
            Gilt,      // a drilled hole filled with something bright
            Ring,      // a ring grooved round a hole
            RingDot,   // a ring the whole way round, ink dot in the middle — the old cut
            Star,      // a little four-pointed star cut into the face
        }

        /// <summary>
        /// The values are powers of two so several marks combine in one Mark; None, zero, means no
        /// mark is set.
        /// </summary>
        [Flags]
        public enum Marks
        {
            None    = 0,
            Chip    = 1, // a corner knocked off, so two faces are larger than they look
            Worn    = 2, // a face rubbed flat, so one face is easier to come up on
            Crisp   = 4, // an unusually true edge
            Bristle = 8, // a hog's bristle pressed into the material, a crooked die's tell
            Cross   = 16, // a cross cut where the one belongs
        }

        public enum Stuff
        {
            Plain,
            Mottled,   // uneven light, like stale bone
            Grain,     // wood pulling the light into lines
            Speckle,   // bakelite, clay, anything granular
            Veins,     // jasper, soapstone, ivory
            Sheen,     // metal bright where it has been handled
            Glaze,     // earthenware under glass
            Translucent, // amber, horn
            Crack,     // a crack running through a face
        }

        /// <summary>The item this die is made from, by name.</summary>
        public string Item;
        public string Name;
        public string About;

        /// <summary>The faces' spots, by value. A crooked die sometimes shows us a different number.</summary>
        public int[] Spots = { 1, 2, 3, 4, 5, 6 };

        /// <summary>The ramp: one colour per value so light has something to model with.</summary>
        public Color32[] Tones;

        /// <summary>The edge wears a shade darker than the light, for bevel and contact.</summary>
        public Color32 Edge;

        /// <summary>Pip colour, and a second pip colour for pips made of two parts.</summary>
        public Color32 Pip, PipAlt;
        public Color32 One; // the ace can take its own colour — pilgrim's dies, red paint

        public Stuff Material = Stuff.Plain;
        public Pips Style = Pips.Drilled;
        public Marks Mark = Marks.None;

        /// <summary>How it bounces and how far it runs on a felt cloth.</summary>
        public float Bounce = 1f, Grip = 1f;

        /// <summary>Relative weight of turning up this die when one is picked.</summary>
        public int Rarity = 5;

        /// <summary>Where the die sits on the run from 0 to 1.</summary>
        public float Quality = 0.4f;

        /// <summary>Weight of each face, value 1..6. Null throws every face alike.</summary>
        public float[] Weights;

        /// <summary>
        /// When this die is crooked, the spread of each face's loading. <c>x</c> is the least
        /// loading, <c>y</c> the most. Null for a fair die.
        /// </summary>
        public Vector2[] Suspicion;

        /// <summary>
        /// A zero range; a face given Z gains nothing from Raises.
        /// </summary>
        static readonly Vector2 Z = Vector2.zero;

        /// <summary>
        /// Crookedness rests on Suspicion alone, not on Weights. Two-fives throws evenly yet counts
        /// as crooked, so Any does not hand it out when a fair die is asked for.
        /// </summary>
        public bool Crooked => Suspicion != null;

        /// <summary>
        /// What one throw really comes up on, as weights over the faces (index 0..5). A learned
        /// per-face loading from the item catalogue wins; otherwise the die's own weights.
        /// </summary>
        public float[] Chances
        {
            get
            {
                var read = DiceItems.Item(this)?.FaceChances;
                // A read-in table wins only when it has exactly six entries and a positive total.
                // Anything else falls back to Weights, which may itself be null, and then Roll
                // throws every face alike.
                if (read != null && read.Length == 6 && read.Sum() > 0f) return read;
                return Weights;
            }
        }

        /// <summary>Which face lands up, by <see cref="Chances"/>; every face alike if there are none.</summary>
        public int Roll(System.Random random)
        {
            // The result is a face index 0..5, not the number shown; Spots turns it into spots.
            // Two-fives rolling index 1 shows a five.
            var chances = Chances;
            if (chances == null) return random.Next(6);
            // Weights need not sum to 6, because they are scaled by their total. High man's sum to
            // 6.5, so its six comes up 1.75 / 6.5 ≈ 27% of throws instead of 1 in 6.
            float total = 0; foreach (var c in chances) total += c;
            float point = (float)random.NextDouble() * total;
            for (int f = 0; f < 6; f++)
            {
                point -= chances[f];
                if (point <= 0) return f;
            }
            // Catches rounding that leaves point just above zero after the sixth face. The loop
            // reads six entries, so a chances array shorter than six throws an index error.
            return 5;
        }

        /// <summary>
        /// The loading on a face this throw, drawn from its range, so the same die on another
        /// roll adds a different amount. Zero for a fair die.
        /// </summary>
        public float Raises(int face, System.Random random)
        {
            if (Suspicion == null) return 0f;
            var r = Suspicion[face];
            // Fair dice have no Suspicion and add nothing. The face is an index 0..5 into the six
            // ranges, and the amount is drawn evenly across that face's range. Fulham's six,
            // R(0.05, 0.12), with a draw of 0.5 adds 0.085.
            return Mathf.Lerp(r.x, r.y, (float)random.NextDouble());
        }

        /// <summary>
        /// A die near the given quality, weighted by rarity, fair or crooked as asked.
        /// </summary>
        public static Die Any(System.Random random, float quality, bool crooked = false)
        {
            float total = 0;
            var odds = new List<float>(All.Length);
            foreach (var d in All)
            {
                // A die whose honesty differs from the one asked for gets no weight. Otherwise its
                // rarity is scaled by a bell around the asked quality. Asking 0.5, Tavern bone
                // (rarity 24, quality 0.25) gets 24 × e^(−0.0625 / 0.06) ≈ 8.5, while Master's die
                // (rarity 1, quality 1) gets about 0.016.
                float chance = d.Crooked != crooked ? 0
                    : d.Rarity * Mathf.Exp(-(d.Quality - quality) * (d.Quality - quality) / 0.06f);
                odds.Add(chance);
                total += chance;
            }
            // point lands in [0, total). Taking each die's weight off in list order finds the die
            // whose share it falls in.
            float point = (float)random.NextDouble() * total;
            for (int i = 0; i < All.Length; i++)
            {
                point -= odds[i];
                if (point <= 0) return All[i];
            }
            // Reached when rounding leaves point a hair above zero after the last die.
            return TavernBone;
        }

        /// <summary>
        /// Two dice a die-seller might offer: with the given chance a loaded die, paired with
        /// itself or with a fair one; otherwise a fair die, often paired with itself.
        /// </summary>
        public static Die[] House(System.Random random, float quality, float crooked)
        {
            // crooked is a chance from 0 to 1: at 0 this branch never runs, and at 1 it always
            // does. The draws are taken in this order, so reordering them changes what a seeded
            // Random gives.
            if (random.NextDouble() < crooked)
            {
                // The crooked die is fixed here; quality only shapes the fair partner. With
                // crooked = 0.2, a pair of two Leaded aces comes 0.2 × 0.6 × 0.5 = 6% of the time.
                var the = random.NextDouble() < 0.6 ? LeadedAce : LowMan;
                return new[] { the, random.NextDouble() < 0.5 ? the : Any(random, quality, false) };
            }
            var a = Any(random, quality, false);
            // Both slots may hold the same shared instance.
            return new[] { a, random.NextDouble() < 0.6 ? a : Any(random, quality, false) };
        }

        /// <summary>The base die.</summary>
        public static Die Bone => TavernBone;

        /// <summary>
        /// First match in All order, or null when no die has that name. Every die is a single
        /// shared object, and this and the pickers return that object itself. Changing one of its
        /// fields changes that die everywhere.
        /// </summary>
        public static Die Named(string name)
        {
            foreach (var d in All) if (d.Name == name) return d;
            return null;
        }
        /// <summary>The die for an item, null for every other item.</summary>
        public static Die OfItem(string item)
        {
            // First match in All order.
            foreach (var d in All) if (d.Item == item) return d;
            return null;
        }

        // --- colours ---

        static Color32 C(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        /// <summary>
        /// Each int is 0xRRGGBB, and C keeps the low byte of each shift, so 0xA0221C gives (160,
        /// 34, 28) at full alpha. Every ramp below has five steps running darkest to lightest.
        /// </summary>
        static Color32[] Ramp(params int[] rgb) { var a = new Color32[rgb.Length]; for (int i = 0; i < rgb.Length; i++) a[i] = C(rgb[i]); return a; }
        /// <summary>
        /// Each call builds its own params array, so no two dice share a Weights array.
        /// </summary>
        static float[] W(params float[] w) => w;
        /// <summary>
        /// least and most go into x and y, the order Raises lerps between.
        /// </summary>
        static Vector2 R(float least, float most) => new Vector2(least, most);

        // Shared colours for the bone dice.
        static readonly Color32[] BoneRamp = Ramp(0x7E6C4C, 0xA8946C, 0xCAB890, 0xE2D6B4, 0xF2EAD2);
        /// <summary>
        /// These shared colours must stay above the dice that use them, or those dice would read
        /// them before they are set. The bone dice share the one BoneRamp array, so changing an
        /// entry in it recolours all of them.
        /// </summary>
        static readonly Color32 BoneEdge = C(0x3A2A1C);
        static readonly Color32 DarkPip = C(0x2A1612);
        static readonly Color32 RedPip = C(0xA0221C);

        /// <summary>
        /// Tavern bone is also the Bone default and what Any falls back on. Its weights sum to
        /// 6.00, so the ace comes 1.08 / 6 = 18%, against 16.7% for a true die.
        /// </summary>
        public static readonly Die TavernBone = new Die
        {
            Item = "DieTavernBone",
            Name = "Tavern bone",
            About = "Yellowed bone, rubbed soft by a thousand throws. Leans a hair toward the ace.",
            Tones = BoneRamp, Edge = BoneEdge, Pip = DarkPip, One = RedPip,
            Material = Stuff.Mottled, Mark = Marks.Worn,
            Rarity = 24, Quality = 0.25f,
            Weights = W(1.08f, 1.02f, 0.98f, 1.00f, 0.98f, 0.94f),
        };

        public static readonly Die CrackedBone = new Die
        {
            Item = "DieCrackedBone",
            Name = "Cracked bone",
            About = "A crack runs across two of its faces. It throws badly, and you can hear it.",
            Tones = BoneRamp, Edge = BoneEdge, Pip = DarkPip, One = RedPip,
            Material = Stuff.Crack,
            Rarity = 12, Quality = 0.12f,
            Weights = W(0.92f, 1.06f, 1.08f, 0.94f, 1.03f, 0.97f),
        };

        public static readonly Die Knucklebone = new Die
        {
            Item = "DieKnucklebone",
            Name = "Knucklebone die",
            About = "A sheep's knucklebone squared off by somebody's knife. Not very square.",
            Tones = Ramp(0x86703C, 0xB09A5C, 0xD0BC80, 0xE6D8A6, 0xF4ECCA), Edge = C(0x3E2C16),
            Pip = DarkPip, One = DarkPip,
            Material = Stuff.Mottled, Style = Pips.Carved, Mark = Marks.Worn,
            Rarity = 10, Quality = 0.18f,
            Weights = W(1.15f, 0.90f, 1.05f, 0.95f, 1.10f, 0.85f),
        };

        public static readonly Die RingBone = new Die
        {
            Item = "DieRingBone",
            Name = "Ring-and-dot die",
            About = "Bone, each pip cut as a ring around a dot, the old way.",
            Tones = Ramp(0x8A7854, 0xB2A07A, 0xD2C29C, 0xE8DEC0, 0xF8F2DE), Edge = BoneEdge,
            Pip = C(0x6A5434), One = C(0x6A5434), PipAlt = DarkPip,
            Style = Pips.RingDot,
            Rarity = 14, Quality = 0.5f,
            Weights = W(1.03f, 0.98f, 1.00f, 1.00f, 0.99f, 1.00f),
        };

        public static readonly Die PaintedBone = new Die
        {
            Item = "DiePaintedBone",
            Name = "Painted bone",
            About = "Bone with its pips painted, red and black by turns, by a careful hand.",
            Tones = Ramp(0x8A7854, 0xB4A27C, 0xD6C6A2, 0xECE2C6, 0xFAF4E2), Edge = BoneEdge,
            Pip = C(0xA82A22), One = C(0xA82A22), PipAlt = DarkPip,
            Style = Pips.Painted,
            Rarity = 8, Quality = 0.45f,
            Weights = W(1, 1.03f, 0.98f, 1.02f, 0.98f, 0.99f),
        };

        public static readonly Die Pilgrim = new Die
        {
            Item = "DiePilgrim",
            Name = "Pilgrim's die",
            About = "Bone, a cross cut where the one should be, as if that sanctified the gaming.",
            Tones = BoneRamp, Edge = BoneEdge, Pip = DarkPip, One = C(0x9A1E1A),
            Mark = Marks.Cross,
            Rarity = 5, Quality = 0.4f,
            Weights = W(0.97f, 1.02f, 1, 1.01f, 1, 1),
        };

        /// <summary>
        /// This die has no Weights, so unless the item table supplies chances every face comes
        /// alike. Rarity 1 and quality 1 make it an unlikely pick unless the asked quality is high.
        /// </summary>
        public static readonly Die Master = new Die
        {
            Item = "DieMaster",
            Name = "Master's die",
            About = "Cut by a Nuremberg dicemaker under oath of his guild, and true to the hair. An oddity.",
            Tones = Ramp(0x9A8A6A, 0xC6B896, 0xE4DABC, 0xF4EEDC, 0xFFFCF2), Edge = C(0x2E2214),
            Pip = C(0x1E120E), One = C(0x9A1E1A),
            Mark = Marks.Crisp,
            Rarity = 1, Quality = 1f,
        };

        public static readonly Die Clay = new Die
        {
            Item = "DieClay",
            Name = "Clay die",
            About = "Fired clay, white pips pressed in. Cheap, and never quite square.",
            Tones = Ramp(0x6A2A18, 0x8E3E24, 0xB25A34, 0xC8784A, 0xDC9A6A), Edge = C(0x2A120A),
            Pip = C(0xF0E4C8), One = C(0xF0E4C8),
            Material = Stuff.Speckle, Bounce = 0.9f,
            Rarity = 22, Quality = 0.15f,
            Weights = W(1.10f, 0.94f, 1.00f, 1.05f, 0.96f, 0.95f),
        };

        /// <summary>
        /// Weights sum to 6.00, so the ace comes 1.22 / 6 ≈ 20%.
        /// </summary>
        public static readonly Die ChippedClay = new Die
        {
            Item = "DieChippedClay",
            Name = "Chipped clay",
            About = "A clay die with a corner knocked off. It lands on that side more than it ought.",
            Tones = Ramp(0x5E2414, 0x82381E, 0xA4502E, 0xBC6C42, 0xD08C5E), Edge = C(0x26100A),
            Pip = C(0xEEE0C0), One = C(0xEEE0C0),
            Material = Stuff.Speckle, Mark = Marks.Chip, Bounce = 0.85f,
            Rarity = 14, Quality = 0.06f,
            Weights = W(1.22f, 0.90f, 1.02f, 1.06f, 0.94f, 0.86f),
        };

        public static readonly Die GreenGlaze = new Die
        {
            Item = "DieGreenGlaze",
            Name = "Green-glazed die",
            About = "Earthenware dipped in a green lead glaze, shiny where the light takes it.",
            Tones = Ramp(0x1E3A1A, 0x2E5A26, 0x447E34, 0x64A044, 0x94C868), Edge = C(0x0E1E0C),
            Pip = C(0x1A140C), One = C(0x1A140C),
            Material = Stuff.Glaze,
            Rarity = 8, Quality = 0.35f,
            Weights = W(1.04f, 0.97f, 1.02f, 0.98f, 1.01f, 0.98f),
        };

        public static readonly Die BrownGlaze = new Die
        {
            Item = "DieBrownGlaze",
            Name = "Brown-glazed die",
            About = "Earthenware under a treacle-brown glaze, the pips filled with pipeclay.",
            Tones = Ramp(0x3A1E0C, 0x5A3014, 0x7E4820, 0x9E6430, 0xC08A50), Edge = C(0x1C0E04),
            Pip = C(0xF0E6CC), One = C(0xF0E6CC),
            Material = Stuff.Glaze,
            Rarity = 8, Quality = 0.3f,
            Weights = W(0.98f, 1.04f, 0.97f, 1.03f, 1.00f, 0.98f),
        };

        public static readonly Die Boxwood = new Die
        {
            Item = "DieBoxwood",
            Name = "Boxwood die",
            About = "Light boxwood, close-grained, the pips burnt in. It bounces.",
            Tones = Ramp(0x6A4422, 0x8E5E30, 0xB07C44, 0xC89A5C, 0xE0B878), Edge = C(0x2A1408),
            Pip = C(0x2A1408), One = C(0x2A1408),
            Material = Stuff.Grain, Style = Pips.Burnt,
            Bounce = 1.35f, Grip = 0.8f,
            Rarity = 12, Quality = 0.45f,
            Weights = W(1.02f, 0.99f, 1.01f, 0.98f, 1.02f, 0.98f),
        };

        public static readonly Die Oak = new Die
        {
            Item = "DieOak",
            Name = "Oak die",
            About = "Dark oak, coarse in the grain, the pips gouged out with a point.",
            Tones = Ramp(0x2E1A0C, 0x4A2C16, 0x66401E, 0x80562A, 0x9C6E3C), Edge = C(0x140A04),
            Pip = C(0x100804), One = C(0x100804),
            Material = Stuff.Grain, Style = Pips.Carved,
            Bounce = 1.1f,
            Rarity = 10, Quality = 0.3f,
            Weights = W(0.96f, 1.03f, 1.02f, 0.97f, 1.05f, 0.97f),
        };

        public static readonly Die PearWood = new Die
        {
            Item = "DiePearWood",
            Name = "Pear-wood die",
            About = "Rosy pear-wood, smooth to the touch, the pips burnt dark.",
            Tones = Ramp(0x5E2E1E, 0x80422A, 0xA05A3A, 0xBC7650, 0xD4966C), Edge = C(0x2A120A),
            Pip = C(0x2A100A), One = C(0x2A100A),
            Material = Stuff.Grain, Style = Pips.Burnt,
            Bounce = 1.2f,
            Rarity = 7, Quality = 0.4f,
            Weights = W(1.01f, 1.00f, 0.98f, 1.02f, 0.99f, 1.00f),
        };

        public static readonly Die Whittled = new Die
        {
            Item = "DieWhittled",
            Name = "Whittled die",
            About = "A shepherd's die whittled from a stick on a long afternoon. Lopsided as a hayrick.",
            Tones = Ramp(0x8A6E44, 0xAE9060, 0xCAB07E, 0xDCC89A, 0xECE0BC), Edge = C(0x3E2C14),
            Pip = C(0x3E2A14), One = C(0x3E2A14),
            Material = Stuff.Grain, Style = Pips.Carved, Mark = Marks.Worn,
            Bounce = 1.25f,
            Rarity = 10, Quality = 0.04f,
            Weights = W(1.25f, 0.85f, 1.10f, 0.90f, 1.05f, 0.85f),
        };

        public static readonly Die Antler = new Die
        {
            Item = "DieAntler",
            Name = "Antler die",
            About = "Cut from a stag's antler, grey-brown and grained. A hunter's die.",
            Tones = Ramp(0x5E5248, 0x7E7064, 0xA09080, 0xBCAD9A, 0xD6C8B4), Edge = C(0x2A2018),
            Pip = C(0x2A1A12), One = C(0x8A2A20),
            Material = Stuff.Veins,
            Rarity = 8, Quality = 0.45f,
            Weights = W(1.02f, 0.98f, 1.03f, 0.97f, 1.00f, 1.00f),
        };

        public static readonly Die Horn = new Die
        {
            Item = "DieHorn",
            Name = "Horn die",
            About = "Ox horn, boiled and pressed, amber where it is thin.",
            Tones = Ramp(0x3A220E, 0x5C3816, 0x84541E, 0xAA762E, 0xCC9C4C), Edge = C(0x1A0E04),
            Pip = C(0x1A0E04), One = C(0x1A0E04),
            Material = Stuff.Translucent,
            Rarity = 6, Quality = 0.5f,
            Weights = W(0.99f, 1.01f, 1, 1, 1.02f, 0.98f),
        };

        public static readonly Die Lead = new Die
        {
            Item = "DieLead",
            Name = "Lead die",
            About = "A soldier's die, cast in a bullet mould and dented all over. Heavy and dull.",
            Tones = Ramp(0x3A3E44, 0x50555C, 0x686E76, 0x82888E, 0x9EA4AA), Edge = C(0x16181C),
            Pip = C(0x16181C), One = C(0x16181C),
            Material = Stuff.Speckle, Style = Pips.Carved,
            Bounce = 0.55f, Grip = 1.3f,
            Rarity = 9, Quality = 0.2f,
            Weights = W(1.10f, 1.00f, 1, 1, 1, 0.90f),
        };

        public static readonly Die Pewter = new Die
        {
            Item = "DiePewter",
            Name = "Pewter die",
            About = "Cast pewter, bright where it is handled. It lands dead where it falls.",
            Tones = Ramp(0x4A4E56, 0x6A707A, 0x8C929C, 0xAAB0B8, 0xCDD2D8), Edge = C(0x1E2026),
            Pip = C(0x26282E), One = C(0x26282E),
            Material = Stuff.Sheen,
            Bounce = 0.65f, Grip = 1.2f,
            Rarity = 7, Quality = 0.45f,
            Weights = W(1.00f, 1.02f, 0.99f, 1.00f, 1.01f, 0.98f),
        };

        public static readonly Die Brass = new Die
        {
            Item = "DieBrass",
            Name = "Brass die",
            About = "Cast brass, a merchant's toy, warm in the hand and heavy.",
            Tones = Ramp(0x5A3C10, 0x84601E, 0xB08A34, 0xD2B058, 0xF0D88C), Edge = C(0x261804),
            Pip = C(0x2A1C08), One = C(0x2A1C08),
            Material = Stuff.Sheen,
            Bounce = 0.7f, Grip = 1.15f,
            Rarity = 4, Quality = 0.55f,
            Weights = W(0.99f, 1.00f, 1.01f, 1.00f, 0.99f, 1.01f),
        };

        public static readonly Die Soapstone = new Die
        {
            Item = "DieSoapstone",
            Name = "Soapstone die",
            About = "Grey-green soapstone, soft enough to carve with a nail, its edges worn round.",
            Tones = Ramp(0x3E4A40, 0x56665A, 0x708272, 0x8A9C8A, 0xA6B6A4), Edge = C(0x1A221C),
            Pip = C(0x1A221C), One = C(0x1A221C),
            Material = Stuff.Speckle, Style = Pips.Carved, Mark = Marks.Worn,
            Rarity = 6, Quality = 0.35f,
            Weights = W(1.03f, 1.02f, 0.97f, 1.01f, 0.98f, 0.99f),
        };

        public static readonly Die Slate = new Die
        {
            Item = "DieSlate",
            Name = "Slate die",
            About = "Dark slate, its pips scratched and rubbed with chalk.",
            Tones = Ramp(0x1E2228, 0x2C3238, 0x3C444C, 0x4E5862, 0x66727C), Edge = C(0x0C0E12),
            Pip = C(0xDCDCD4), One = C(0xDCDCD4),
            Material = Stuff.Speckle, Style = Pips.Painted, PipAlt = C(0xDCDCD4),
            Rarity = 6, Quality = 0.3f,
            Weights = W(0.97f, 1.01f, 1.02f, 1.00f, 1.03f, 0.97f),
        };

        public static readonly Die Jasper = new Die
        {
            Item = "DieJasper",
            Name = "Red jasper die",
            About = "Polished red jasper, veined, its pips inlaid with white stone. A prelate's die.",
            Tones = Ramp(0x4A1210, 0x6E1C18, 0x942A22, 0xB4402E, 0xD06048), Edge = C(0x200606),
            Pip = C(0xF0E8DC), One = C(0xF0E8DC), PipAlt = C(0xFFFFFF),
            Material = Stuff.Veins, Style = Pips.Inlaid,
            Rarity = 3, Quality = 0.7f,
            Weights = W(1, 0.99f, 1.01f, 1, 1, 1),
        };

        public static readonly Die Amber = new Die
        {
            Item = "DieAmber",
            Name = "Amber die",
            About = "Baltic amber, honey-gold with the light through it. Something is caught inside.",
            Tones = Ramp(0x6A3208, 0x9A4E0E, 0xC87418, 0xE49A30, 0xF8C464), Edge = C(0x2E1402),
            Pip = C(0x2E1402), One = C(0x2E1402),
            Material = Stuff.Translucent,
            Rarity = 2, Quality = 0.7f,
            Weights = W(1, 1, 0.99f, 1.01f, 1, 1),
        };

        public static readonly Die Jet = new Die
        {
            Item = "DieJet",
            Name = "Jet die",
            About = "Polished black jet, the pips inlaid with bone. A rich man's die.",
            Tones = Ramp(0x0E0E14, 0x1C1C26, 0x2A2A36, 0x3C3C4A, 0x5A5A6A), Edge = C(0x050508),
            Pip = C(0xE8E4D8), One = C(0xC03028), PipAlt = C(0xFFFFFF),
            Material = Stuff.Sheen, Style = Pips.Inlaid,
            Rarity = 2, Quality = 0.8f,
            Weights = W(1, 1.01f, 1, 0.99f, 1, 1),
        };

        public static readonly Die Ivory = new Die
        {
            Item = "DieIvory",
            Name = "Ivory die",
            About = "Fine elephant ivory, the pips filled with gilt. Worth more than the stakes.",
            Tones = Ramp(0x9A8A70, 0xC8BCA0, 0xE8DFC8, 0xF8F2E2, 0xFFFFFF), Edge = C(0x4A3A24),
            Pip = C(0xC8962A), One = C(0xC0302A), PipAlt = C(0xF8E090),
            Material = Stuff.Plain, Style = Pips.Gilt,
            Rarity = 2, Quality = 0.85f,
            Weights = W(1.01f, 1.00f, 1, 1, 1, 0.99f),
        };

        public static readonly Die WalrusIvory = new Die
        {
            Item = "DieWalrusIvory",
            Name = "Walrus ivory die",
            About = "Creamy walrus tusk from the far north, veined brown, ring-and-dot pips.",
            Tones = Ramp(0x8E7A58, 0xB8A47E, 0xD8C8A4, 0xECE0C2, 0xFAF2E0), Edge = C(0x3C2C18),
            Pip = C(0x6E5434), One = C(0x6E5434), PipAlt = C(0x2A1A0E),
            Material = Stuff.Veins, Style = Pips.RingDot,
            Rarity = 2, Quality = 0.75f,
            Weights = W(1, 0.99f, 1.01f, 1, 1, 1),
        };

        public static readonly Die Starred = new Die
        {
            Item = "DieStarred",
            Name = "Starred die",
            About = "Bone, each pip cut as a little star. Made for a wedding, or a wager.",
            Tones = Ramp(0x8A7854, 0xB4A27C, 0xD6C6A2, 0xECE2C6, 0xFAF4E2), Edge = BoneEdge,
            Pip = C(0x2A1E5A), One = C(0xA0221C),
            Style = Pips.Star,
            Rarity = 3, Quality = 0.6f,
            Weights = W(0.99f, 1.01f, 1, 1, 0.99f, 1.01f),
        };

        public static readonly Die HighMan = new Die
        {
            Item = "DieHighMan",
            Name = "High man",
            About = "A bone die shaved so four, five and six come up. A shade yellow, if you look.",
            Tones = Ramp(0x8C7648, 0xB8A06C, 0xDAC690, 0xF0E2B4, 0xFCF6E0),
            Edge = BoneEdge, Pip = DarkPip, One = RedPip,
            Material = Stuff.Mottled,
            Rarity = 3, Quality = 0.4f,
            Weights = W(0.45f, 0.55f, 0.70f, 1.45f, 1.60f, 1.75f),
            Suspicion = new[] { Z, Z, Z, R(0.01f, 0.03f), R(0.02f, 0.05f), R(0.03f, 0.07f) },
        };

        public static readonly Die LowMan = new Die
        {
            Item = "DieLowMan",
            Name = "Low man",
            About = "A bone die shaved so one, two and three come up. A shade grey, if you look.",
            Tones = Ramp(0x7E7462, 0xA8A088, 0xCCC4AC, 0xE6E0CC, 0xF6F4EC),
            Edge = BoneEdge, Pip = DarkPip, One = RedPip,
            Material = Stuff.Mottled,
            Rarity = 3, Quality = 0.4f,
            Weights = W(1.75f, 1.60f, 1.45f, 0.70f, 0.55f, 0.45f),
            Suspicion = new[] { R(0.03f, 0.07f), R(0.02f, 0.05f), R(0.01f, 0.03f), Z, Z, Z },
        };

        /// <summary>
        /// Weights sum to 6.35, so the six comes 2.60 / 6.35 ≈ 41%.
        /// </summary>
        public static readonly Die Fulham = new Die
        {
            Item = "DieFulham",
            Name = "Fulham",
            About = "Lead set behind the one, so the six comes up. Heavy, and it lands dead.",
            Tones = Ramp(0x847050, 0xAE9A74, 0xD0C09A, 0xE8DEC2, 0xF8F2E4),
            Edge = BoneEdge, Pip = DarkPip, One = C(0x86201A),
            Bounce = 0.65f, Grip = 1.25f,
            Rarity = 2, Quality = 0.4f,
            Weights = W(0.35f, 0.70f, 0.85f, 0.85f, 1.00f, 2.60f),
            Suspicion = new[] { Z, Z, Z, Z, Z, R(0.05f, 0.12f) },
        };

        /// <summary>
        /// Fulham's weights reversed: the ace comes 2.60 / 6.35 ≈ 41%.
        /// </summary>
        public static readonly Die LeadedAce = new Die
        {
            Item = "DieLeadedAce",
            Name = "Leaded ace",
            About = "Lead set behind the six, so the one comes up. A crooked house's favourite.",
            Tones = Ramp(0x847050, 0xAE9A74, 0xD0C09A, 0xE8DEC2, 0xF8F2E4),
            Edge = BoneEdge, Pip = DarkPip, One = C(0xB02A22),
            Bounce = 0.65f, Grip = 1.25f,
            Rarity = 3, Quality = 0.4f,
            Weights = W(2.60f, 1.00f, 0.85f, 0.85f, 0.70f, 0.35f),
            Suspicion = new[] { R(0.05f, 0.12f), Z, Z, Z, Z, Z },
        };

        /// <summary>
        /// One and six together come 3.4 / 6.5 ≈ 52% of throws.
        /// </summary>
        public static readonly Die Flat = new Die
        {
            Item = "DieFlat",
            Name = "Flat",
            About = "Shaved thin between the one and the six, so it lands on one or the other.",
            Tones = Ramp(0x8E7A56, 0xB8A47C, 0xDACAA4, 0xF0E6CC, 0xFDFAF0),
            Edge = BoneEdge, Pip = DarkPip, One = RedPip,
            Rarity = 2, Quality = 0.4f,
            Weights = W(1.70f, 0.75f, 0.80f, 0.80f, 0.75f, 1.70f),
            Suspicion = new[] { R(0.02f, 0.05f), Z, Z, Z, Z, R(0.02f, 0.05f) },
        };

        /// <summary>
        /// The weights are even; the cheat lies in Spots. Two of the six faces show five, so a five
        /// comes 1 throw in 3.
        /// </summary>
        public static readonly Die TwoFives = new Die
        {
            Item = "DieTwoFives",
            Name = "Two-fives",
            About = "Spotted wrong on purpose: a second five where the two should be. Never turn it over in company.",
            Tones = BoneRamp, Edge = BoneEdge, Pip = DarkPip, One = RedPip,
            Spots = new[] { 1, 5, 3, 4, 5, 6 },
            Rarity = 1, Quality = 0.4f,
            Weights = W(1, 1, 1, 1, 1, 1),
            Suspicion = new[] { Z, R(0.06f, 0.16f), Z, Z, Z, Z },
        };

        public static readonly Die Bristled = new Die
        {
            Item = "DieBristled",
            Name = "Bristled die",
            About = "A hog's bristle pressed into one corner, so it will not lie on the low side. Look closely.",
            Tones = BoneRamp, Edge = BoneEdge, Pip = DarkPip, One = RedPip,
            Material = Stuff.Mottled, Mark = Marks.Bristle,
            Rarity = 2, Quality = 0.35f,
            Weights = W(0.60f, 0.70f, 0.75f, 1.20f, 1.30f, 1.45f),
            Suspicion = new[] { Z, Z, Z, R(0.01f, 0.03f), R(0.01f, 0.04f), R(0.02f, 0.05f) },
        };

        /// <summary>
        /// Weights sum to 6.5, so the six comes 2.2 / 6.5 ≈ 34%.
        /// </summary>
        public static readonly Die Quicksilver = new Die
        {
            Item = "DieQuicksilver",
            Name = "Quicksilver die",
            About = "Hollowed and filled with quicksilver. Thrown hard it finds the six; it rolls a beat too long.",
            Tones = Ramp(0x847A6A, 0xAEA494, 0xD0C8B8, 0xE6E0D4, 0xF6F4EE),
            Edge = BoneEdge, Pip = DarkPip, One = RedPip,
            Material = Stuff.Sheen,
            Bounce = 0.8f, Grip = 0.7f,
            Rarity = 1, Quality = 0.5f,
            Weights = W(0.50f, 0.60f, 0.80f, 1.00f, 1.40f, 2.20f),
            Suspicion = new[] { Z, Z, Z, Z, R(0.02f, 0.05f), R(0.04f, 0.10f) },
        };

        /// <summary>
        /// Static fields are set in the order they appear, so this list must stay below every die
        /// it names; placed above them it would hold nulls. A die left out of it is never picked by
        /// Any and never found by Named or OfItem. Its place in the list also decides which die a
        /// given random draw lands on.
        /// </summary>
        public static readonly Die[] All =
        {
            TavernBone, CrackedBone, Knucklebone, RingBone, PaintedBone, Pilgrim, Master,
            Clay, ChippedClay, GreenGlaze, BrownGlaze, Boxwood, Oak, PearWood, Whittled, Antler,
            Horn, Lead, Pewter, Brass, Soapstone, Slate, Jasper, Amber, Jet, Ivory, WalrusIvory, Starred,
            HighMan, LowMan, Fulham, LeadedAce, Flat, TwoFives, Bristled, Quicksilver,
        };
    }
}
