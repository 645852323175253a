using UnityEngine;
using UnityEngine.Audio;
using Modding;
using Audio;

namespace Environment
{
    /// <summary>
    /// The mod's sounds for the creatures of the farm: flies over a body, and the birds.
    /// <para>
    /// A resource asset - <c>CritterSounds.asset</c> in the mod's <c>Resources</c> folder, like every other tuning
    /// of the mod, named in one place: a line with nothing in it plays nothing and throws nothing.
    /// </para>
    /// </summary>
    [CreateAssetMenu(menuName = "Environment/Critter Sounds")]
    public class CritterSounds : ScriptableObject
    {
        static CritterSounds _loaded;
        /// <summary>
        /// This is kept apart from _loaded so a missing asset is looked for once, not on every
        /// call.
        /// </summary>
        static bool _looked;

        /// <summary>Loads the sounds whenever a level warms its sound sets.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            // Removing first keeps Warm subscribed only once if Hook runs again.
            SoundSets.LevelWarm -= Warm;
            SoundSets.LevelWarm += Warm;
        }

        /// <summary>
        /// Loading here means the first sound played in a level finds the asset already cached.
        /// </summary>
        static void Warm() => Get();

        /// <summary>The critters' sounds - null if the asset is missing, which plays silence.</summary>
        public static CritterSounds Get()
        {
            // Only the first call loads. After that a null result stays null, even if the asset
            // turns up later.
            if (!_looked) { _looked = true; _loaded = ModResources.Load<CritterSounds>(nameof(CritterSounds)); }
            return _loaded;
        }

        [Tooltip("Flies buzzing - looped over a body, a midden, a swarm.")]
        public AudioResource buzz;
        /// <summary>
        /// This applies to buzz only.
        /// </summary>
        [Range(0f, 1f)] public float buzzVolume = 0.22f;
        [Tooltip("A crow's caw, now and then while it is down.")]
        public AudioResource caw;
        [Tooltip("Wings going as birds take off.")]
        public AudioResource flap;
        [Header("Farmyard Birds")]
        [Tooltip("A hen's cluck - feeding, calling the others, telling the yard she has laid.")]
        public AudioResource cluck;
        [Tooltip("The cock crowing.")]
        public AudioResource crow;
        [Tooltip("A duck's quack.")]
        public AudioResource quack;
        [Tooltip("A goose's honk.")]
        public AudioResource honk;
        [Tooltip("A gander hissing at whoever comes at his geese.")]
        public AudioResource hiss;
        [Header("Pigs")]
        [Tooltip("A pig grunting as it roots about.")]
        public AudioResource grunt;
        [Tooltip("A pig squealing - frightened, hurt, a piglet.")]
        public AudioResource squeal;
        [Header("Sheep And Goats")]
        [Tooltip("A sheep bleating.")]
        public AudioResource sheepBleat;
        [Tooltip("A goat bleating.")]
        public AudioResource goatBleat;
        [Tooltip("A kid bleating - lambs use it too, higher.")]
        public AudioResource kidBleat;
        [Header("Cattle")]
        [Tooltip("A cow lowing - a bull deeper, a calf higher.")]
        public AudioResource moo;
    }
}
