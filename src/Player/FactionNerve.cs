using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The courage range each faction's characters start out in. Loaded as "FactionNerve" through
    /// the mod resources, or a fresh one with the defaults when none is found.
    /// </summary>
    [CreateAssetMenu(fileName = "FactionNerve", menuName = "NPC/Faction Nerve")]
    public class FactionNerve : ScriptableObject
    {
        private static FactionNerve _instance;

        /// <summary>The asset, or a fresh one with the defaults when none is found.</summary>
        public static FactionNerve Instance
        {
            get
            {
                // Tried until an asset is found; once found it is kept and never loaded again.
                if (_instance == null)
                    _instance = Modding.ModResources.Load<FactionNerve>("FactionNerve");

                // The fresh one is kept too, so later calls return the same object and do not load
                // again.
                if (_instance == null)
                    _instance = CreateInstance<FactionNerve>();

                return _instance;
            }
        }

        /// <summary>The courage range a faction starts out in (the asset holds three; every other
        /// faction gets the fallback).</summary>
        public Vector2 RangeFor(Faction faction, Vector2 fallback)
        {
            // Returned as stored. Nothing here checks that x stays below y or that either lies
            // within 0 to 1.
            switch (faction)
            {
                case Faction.Soldier:  return soldier;
                case Faction.Bandit:   return bandit;
                case Faction.Civilian: return civilian;
                default:               return fallback;
            }
        }

        [Tooltip("Courage range for soldiers. They are paid to hold their ground.")]
        public Vector2 soldier = new Vector2(0.65f, 1f);

        [Tooltip("Courage range for bandits. Mixed - some are chancers.")]
        public Vector2 bandit = new Vector2(0.45f, 0.95f);

        [Tooltip("Courage range for civilians. Mostly not fighters, but the top of the range reaches past "
                 + "nerveToFight, so the occasional one picks up a chair leg and has a go.")]
        public Vector2 civilian = new Vector2(0.05f, 0.62f);
    }
}
