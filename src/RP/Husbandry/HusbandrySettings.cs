using System;
using RP.Skills;

namespace RP.Husbandry
{
    /// <summary>
    /// The tunables of the husbandry simulation, handed in by the host. The food/drink test is a
    /// delegate because what counts as food and drink lives in the item data.
    /// </summary>
    public sealed class HusbandrySettings
    {
        /// <summary>
        /// These are plain fields with no defaults, so each stays null until the host assigns it;
        /// only WorldSeed has a fallback.
        /// </summary>
        public SkillBook Skills;
        public SkillRules SkillRules;

        /// <summary>True if the item is something beasts eat or drink.</summary>
        public Func<string, bool> IsFoodOrDrink;

        public IDropBook Drops;

        /// <summary>The price of an item.</summary>
        public Func<string, int> PriceOf;

        /// <summary>The world seed; 1438 unless the host passes its own.</summary>
        public ulong WorldSeed = 1438;
    }
}
