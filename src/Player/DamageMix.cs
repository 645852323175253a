using System;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// What kind of harm a swing is, split into the three kinds of damage armour answers
    /// differently: a sword-blow is mostly CUT with a little blunt or a thrust, a pike is
    /// mostly STAB, an arrow is all stab.
    /// </summary>
    [Serializable]
    public struct DamageMix
    {
        [Range(0, 1)] public float cut;
        [Range(0, 1)] public float stab;
        [Range(0, 1)] public float blunt;

        [Tooltip("How well its edge and point beat armour, 0 not at all to 1 as well as anything can. " +
                 "The harder the armour, the less it counts - through padding and mail, a good point; through plate, barely.")]
        [Range(0, 1)] public float pierce;

        public DamageMix(float cut, float stab, float blunt, float pierce = 0f)
        { this.cut = cut; this.stab = stab; this.blunt = blunt; this.pierce = pierce; }

        /// <summary>
        /// Not held to 1. Each share runs 0 to 1 on its own, so the total runs 0 to 3.
        /// </summary>
        public float Total => cut + stab + blunt;

        /// <summary>Summing to one, so an amount spent against each kind of armour adds up to the amount spent at all.</summary>
        public DamageMix Normalized
        {
            get
            {
                float t = Total;
                // E.g. 0.5/0.5/0.5 becomes a third each. An empty mix counts as all blunt, and
                // pierce is kept as it was.
                return t > 1e-4f ? new DamageMix(cut / t, stab / t, blunt / t, pierce) : new DamageMix(0, 0, 1, pierce);
            }
        }

        /// <summary>The same split with its pierce set.</summary>
        public DamageMix WithPierce(float value) => new DamageMix(cut, stab, blunt, Mathf.Clamp01(value));

        /// <summary>What a weapon of this kind is made of, for a wound worked out at its impact.</summary>
        public static DamageMix Of(WoundKind kind)
        {
            switch (kind)
            {
                // Each preset already sums to 1 with no pierce. Any other kind, Blunt and Burn
                // among them, is all blunt.
                case WoundKind.Cut: return new DamageMix(0.85f, 0.05f, 0.1f);
                case WoundKind.Stab: return new DamageMix(0.05f, 0.9f, 0.05f);
                case WoundKind.Arrow: return new DamageMix(0, 1, 0);
                default: return new DamageMix(0, 0, 1);
            }
        }
    }
}
