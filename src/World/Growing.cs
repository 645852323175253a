using UnityEngine;

namespace World
{
    //Whether things change while the world is open - new trees, new saplings, herds arriving. Follows the game mode's growth feature unless forced.
    public static class Growing
    {
        /// <summary>
        /// Forced overrides the mode for everything. Trees and Herds follow On unless their own
        /// override is set.
        /// </summary>
        public static bool On => Forced ?? Modes.GameModes.Allows(Modes.Feature.Growth);
        public static bool Trees => ForcedTrees ?? On;
        public static bool Herds => ForcedHerds ?? On;
        public static bool? Forced, ForcedTrees, ForcedHerds;

        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Forced = default;
            ForcedTrees = default;
            ForcedHerds = default;
        }
    }
}
