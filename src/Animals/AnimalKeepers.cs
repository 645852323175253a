using System;

namespace Animals
{
    /// <summary>
    /// Whether an animal is its keeper's - the asking side.
    ///
    /// The flock does not import the game that keeps them, so the game installs an
    /// answer to the question; a flock that was never given one has no keeper.
    ///
    /// The same shape carries egg-keeping: a flock whose story owns its eggs must
    /// be told to leave the hatch alone.
    /// </summary>
    public static class AnimalKeepers
    {
        /// <summary>Whether the character is the keeper of this herd.</summary>
        public static Func<UnityEngine.Component, Player.Character, bool> Knows;

        /// <summary>Whether a flock's eggs are told rather than rolled - its story owns them.</summary>
        public static Func<UnityEngine.Component, bool> KeepsEggs;

        /// <summary>
        /// This is false whenever no answer is installed or either argument is null, so the
        /// installed delegate never sees null.
        /// </summary>
        public static bool Known(UnityEngine.Component herd, Player.Character body)
            => Knows != null && herd != null && body != null && Knows(herd, body);

        /// <summary>Whether a flock's eggs are owed to its story rather than rolled.</summary>
        public static bool EggsKept(UnityEngine.Component flock)
            => KeepsEggs != null && flock != null && KeepsEggs(flock);

        /// <summary>
        /// This uninstalls both answers at start-up, so a previous play session's delegates are not
        /// kept.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Knows = null;
            KeepsEggs = null;
        }
    }
}
