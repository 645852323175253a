using UnityEngine;

namespace Player
{
    /// <summary>
    /// What a blow does to the haft it strikes - how deep an edge bites, how tough each wood
    /// is, and what a given depth means for the haft: a notch, a lodged tip, a cut, a snap.
    /// Every rolled outcome takes its dice as an argument (or null, falling back to
    /// <see cref="UnityEngine.Random"/>) so it's testable against a seeded
    /// <see cref="System.Random"/> rather than the global state.
    /// </summary>
    public static class Breakage
    {
        /// <summary>A struck blow's force, heft, sharpness and angle.</summary>
        public struct Blow
        {
            /// <summary>How hard this blow lands, 0-1.</summary>
            public float force;
            /// <summary>The weapon's heft, 0-1.</summary>
            public float heft;
            /// <summary>An edged weapon's sharpness.</summary>
            public float keen;
            /// <summary>How square-on the blow lands.</summary>
            public float square;

            /// <summary>An axe head bites deeper and is likelier to lodge.</summary>
            public bool axe;

            /// <summary>A blunt weapon - nothing cuts, so force and heft decide the
            /// snap on their own, not how deep it went.</summary>
            public bool blunt;
        }

        /// <summary>What a blow did to the haft.</summary>
        public enum Haft : byte
        {
            /// <summary>It barely marked the haft - nothing worth showing for it.</summary>
            Glance,

            /// <summary>A notch in the wood - visible, not fatal.</summary>
            Notched,

            /// <summary>Deep enough that the tip is stuck for a moment.</summary>
            Lodged,

            /// <summary>Through - the notches so far and this blow's depth together reach the
            /// wood's toughness.</summary>
            Cut,

            /// <summary>The haft itself broke.</summary>
            Snapped,
        }

        /// <summary>How readily a wood gives to a blow - hornbeam least, aspen most.</summary>
        public static float Soft(WoodKind wood) => wood switch
        {
            WoodKind.Hornbeam => 0.7f,
            WoodKind.Oak => 0.9f,
            WoodKind.Beech => 0.95f,
            WoodKind.Fir => 1.4f,
            WoodKind.Aspen => 1.5f,

            // Ash and anything unknown fall back to 1.
            _ => 1f,
        };

        /// <summary>How much a wood resists being cut through or snapped - hornbeam at 1,
        /// down to aspen at 0.45; ash and anything unknown at 1.</summary>
        public static float Tough(WoodKind wood) => wood switch
        {
            WoodKind.Hornbeam => 1f,
            WoodKind.Oak => 0.85f,
            WoodKind.Beech => 0.7f,
            WoodKind.Fir => 0.5f,
            WoodKind.Aspen => 0.45f,
            _ => 1f,
        };

        /// <summary>The wood a haft defaults to when none was chosen for it - hornbeam for a
        /// blunt weapon that isn't an axe, ash everywhere else.</summary>
        public static WoodKind Usual(Core.Enums.WeaponType type, bool axe) => type == Core.Enums.WeaponType.Blunt && !axe
            ? WoodKind.Hornbeam
            : WoodKind.Ash;

        /// <summary>How deep a blow bites - 0-1, 0 for anything blunt. For an edged one: its
        /// force, scaled up by heft, times its sharpness (more for an axe), times the square of
        /// how square-on it lands, times how soft the wood is.</summary>
        public static float Depth(in Blow b, WoodKind wood)
        {
            // A blunt blow has depth 0, so OnHaft decides it by force and heft alone.
            if (b.blunt) return 0f;

            // Heft scales force from 0.45 to 1.2. With force 1, heft 1, keen 1 and an axe,
            // square-on into ash: 0.2 × 1.2 × 1.35 = 0.324, or 0.24 without the axe. The most one
            // blow reaches is about 0.63, in aspen.
            float energy = Mathf.Clamp01(b.force) * Mathf.Lerp(0.45f, 1.2f, Mathf.Clamp01(b.heft));
            float keen = Mathf.Clamp(b.keen, 0f, 1.3f) * (b.axe ? 1.35f : 1f);
            // Squared, so an off-square blow falls off fast: 0.5 keeps a quarter.
            float square = b.square * b.square;
            return Mathf.Clamp01(0.2f * energy * keen * square * Soft(wood));
        }

        /// <summary>
        /// Runs <see cref="Depth"/> against the haft's <paramref name="wood"/> and returns what
        /// the blow did to it. A blunt blow snaps it or glances, likelier the more worn and
        /// notched it is. An edged one glances when shallow, cuts through once the notches plus
        /// this depth reach the wood's toughness, may snap once past 0.6 deep, and otherwise
        /// lodges or notches.
        /// <paramref name="dice"/> is injected for determinism, falling back to Unity's own random state.
        /// </summary>
        public static Haft OnHaft(in Blow b, WoodKind wood, float notched, float whole, System.Random dice, out float depth)
        {
            depth = Depth(in b, wood);
            float tough = Tough(wood);

            if (b.blunt)
            {
                // Below 0.5 of force times heft, the term blow × 0.9 − 0.45 is 0 or less and never
                // snaps. Force 1 and heft 1 on an unworn, unnotched haft give 0.45 in hornbeam,
                // and 1 (certain) in aspen.
                float blow = Mathf.Clamp01(b.force) * b.heft;
                // The more worn and notched the haft, the more a blunt blow tells.
                float give = 1f + (1f - whole) + notched;
                return Roll(dice) < Mathf.Clamp01((blow * 0.9f - 0.45f) * give / tough) ? Haft.Snapped : Haft.Glance;
            }

            // Too shallow to count: a glance, whatever the notches so far.
            if (depth < 0.08f) return Haft.Glance;

            // Cut is tested before any roll. Ash (1) notched 0.8 and struck 0.24 deep is cut
            // outright.
            if (notched + depth >= tough)
                return Haft.Cut;

            // The deeper it already is, the likelier the next hit snaps it, scaled by this blow's force.
            float deep = notched + depth;
            // Dice are drawn only along the path taken, so a seeded sequence advances by a
            // different count per outcome. At deep 0.8, force 1, in ash: 0.2 × 1.2 = 0.24.
            if (deep > 0.6f && Roll(dice) < (deep - 0.6f) * 1.2f * Mathf.Clamp01(b.force) / tough)
                return Haft.Snapped;

            // How likely the tip lodges - an axe more than a blade.
            float lodge = (depth - 0.18f) * (b.axe ? 1.6f : 0.9f);
            return Roll(dice) < Mathf.Clamp01(lodge) ? Haft.Lodged : Haft.Notched;
        }

        /// <summary>
        /// A small per-blow chance of chipping the tip on hard contact, scaled by force and heft.
        /// </summary>
        public static bool Chips(float force, float heft, System.Random dice) => Roll(dice) < 0.008f * Mathf.Clamp01(force) * (0.5f + heft);

        /// <summary>
        /// A blade's own chance of breaking on a blow - none while its integrity
        /// (<paramref name="whole"/>) is 0.35 or more, rising towards 2% (scaled by force and
        /// heft) as it wears down to nothing.
        /// </summary>
        public static bool BladeBreaks(float force, float heft, float whole, System.Random dice)
        {
            // No draw at all at 0.35 or more. At whole 0, force 1 and heft 1 the chance is 0.02 ×
            // 1.5 = 3%, and half that at 0.175.
            return whole < 0.35f && Roll(dice) < 0.02f * Mathf.Clamp01(force) * (0.5f + heft) * (0.35f - whole) / 0.35f;
        }

        /// <summary>
        /// The chance a thrust at this <paramref name="power"/> snaps the haft - a base plus
        /// power, over the wood's toughness, raised the more worn the haft is.</summary>
        public static bool LanceBreaks(float power, WoodKind wood, float whole, System.Random dice)
            => Roll(dice) < Mathf.Clamp01((0.35f + 0.6f * power) / Tough(wood)
                                          * Mathf.Lerp(1.6f, 1f, whole) * 0.55f
                                          + (1f - whole) * 0.3f);

        /// <summary>The chance a braced haft snaps - only power above 0.5 counts, over the
        /// wood's toughness, plus a share for wear.</summary>
        public static bool CouchedHaftBreaks(float power, WoodKind wood, float whole, System.Random dice)
            => Roll(dice) < Mathf.Clamp01((Mathf.Clamp01(power) - 0.5f) * 0.12f
                                          / Tough(wood)
                                          + (1f - whole) * 0.25f);

        /// <summary>How much a thrust at this <paramref name="power"/> wears the haft, over the
        /// wood's toughness.</summary>
        public static float LanceWear(float power, WoodKind wood)
            => Mathf.Clamp01(0.15f + 0.35f * power) / Tough(wood);

        /// <summary>
        /// System.Random gives [0, 1), while Unity's Random.value can return 1. Each call takes one
        /// draw.
        /// </summary>
        private static float Roll(System.Random dice)
            => dice == null ? Random.value : (float)dice.NextDouble();
    }
}
