/*
 * Keeps a weapon's sound clips in named array fields, one per slot, and hands out a random clip
 * from a slot when asked. The string indexer maps each id in Slots and SaberSlots to its field, so
 * other code can read or write a slot by name, and its setter stores an empty array in place of
 * null. Own finds the component on a weapon and picks from a slot through Pick. Struck and Impact
 * play that pick through the audio manager at a point, and return false when no clip came back so
 * the caller can play its own sound instead.
 */
using UnityEngine;

namespace Player
{
    /// <summary>
    /// A weapon's own sounds, by slot - a gun's round going off, the slam of a magazine going in
    /// or out, a blow's swing and hit, a lightsaber's hum and clash. Any of a slot's clips is
    /// picked at random where its sound is needed. A slot left empty gives no clip, so the caller
    /// can fall back to its own default.
    /// </summary>
    public class WeaponSounds : MonoBehaviour
    {
        /// <summary>
        /// Gun and melee slot ids, in the same order as their fields; each id here has a case in
        /// both the getter and the setter of the indexer.
        /// </summary>
        public static readonly string[] Slots = new[]
        {
            "shot", "dry", "magazineOut", "magazineIn", "handle", "selector", "impact", "flyby", "vent",
            "swing", "hit",
        };

        /// <summary>
        /// Lightsaber slot ids, kept apart from Slots; the indexer reads and writes them the same
        /// way.
        /// </summary>
        public static readonly string[] SaberSlots = new[] { "on", "off", "hum", "swingLow", "swingHigh", "swingFast", "clash", "burn", "deflect", "push", "pull" };

        /// <summary>The gun-specific slots - anything else on this component is a melee one (the
        /// swing and the hit).</summary>
        public static bool ForGuns(string slot) => slot != "swing" && slot != "hit";

        /// <summary>
        /// Every slot starts as an empty array rather than null, so Pick sees a length of 0 and
        /// returns null for any slot that was never filled.
        /// </summary>
        [Tooltip("A gun going off.")] public AudioClip[] shot = System.Array.Empty<AudioClip>();
        [Tooltip("The trigger pulled with nothing in it.")] public AudioClip[] dry = System.Array.Empty<AudioClip>();
        [Tooltip("A gun's magazine coming out, going in; its handle racked; its selector turned.")] public AudioClip[] magazineOut = System.Array.Empty<AudioClip>();
        [Tooltip("A gun's magazine coming out, going in; its handle racked; its selector turned.")] public AudioClip[] magazineIn = System.Array.Empty<AudioClip>();
        [Tooltip("A gun's magazine coming out, going in; its handle racked; its selector turned.")] public AudioClip[] handle = System.Array.Empty<AudioClip>();
        [Tooltip("A gun's magazine coming out, going in; its handle racked; its selector turned.")] public AudioClip[] selector = System.Array.Empty<AudioClip>();
        [Tooltip("A gun's round striking whatever it strikes.")] public AudioClip[] impact = System.Array.Empty<AudioClip>();
        [Tooltip("A gun's round passing close by the listener - in place of a bullet's crack.")] public AudioClip[] flyby = System.Array.Empty<AudioClip>();
        [Tooltip("A gun overheating (Firearms.GunHeat): the hiss as it locks and vents.")] public AudioClip[] vent = System.Array.Empty<AudioClip>();

        /// <summary>
        /// Swing and hit are the only ids ForGuns rejects, so it returns true for every other id,
        /// saber ones included.
        /// </summary>
        [Tooltip("The air a blow moves.")] public AudioClip[] swing = System.Array.Empty<AudioClip>();
        [Tooltip("A blow landing, on anything.")] public AudioClip[] hit = System.Array.Empty<AudioClip>();

        [Header("A lightsaber's (Lightsaber, SaberForce)")]
        [Tooltip("The blade running out, going back in.")] public AudioClip[] on = System.Array.Empty<AudioClip>(), off = System.Array.Empty<AudioClip>();
        [Tooltip("The held hum, looped (the first clip).")] public AudioClip[] hum = System.Array.Empty<AudioClip>();
        [Tooltip("SmoothSwing's two swing loops (the first clip of each), faded in by how fast the blade turns.")] public AudioClip[] swingLow = System.Array.Empty<AudioClip>(), swingHigh = System.Array.Empty<AudioClip>();
        [Tooltip("A heavy or quick blow's swing, in place of 'swing' for those.")] public AudioClip[] swingFast = System.Array.Empty<AudioClip>();
        [Tooltip("The lit blade meeting steel, wood or stone; going through a body; batting a round back.")] public AudioClip[] clash = System.Array.Empty<AudioClip>(), burn = System.Array.Empty<AudioClip>(), deflect = System.Array.Empty<AudioClip>();
        [Tooltip("The free hand's force push and pull.")] public AudioClip[] push = System.Array.Empty<AudioClip>(), pull = System.Array.Empty<AudioClip>();

        /// <summary>
        /// Audible range handed to the audio manager for a blow's own hit sound in Struck.
        /// </summary>
        private const float HitRange = 16f;

        /// <summary>
        /// Audible range for a round's impact in Impact, reaching well past a melee hit at 40
        /// against 16.
        /// </summary>
        private const float ImpactRange = 40f;

        /// <summary>A slot's clips by its id - one place for reading a build's sounds back out.</summary>
        public AudioClip[] this[string slot]
        {
            // An id with no case here gives null rather than an empty array, and Pick returns null
            // for that too.
            get => slot switch
            {
                "shot" => shot,
                "dry" => dry,
                "magazineOut" => magazineOut,
                "magazineIn" => magazineIn,
                "handle" => handle,
                "selector" => selector,
                "impact" => impact,
                "flyby" => flyby,
                "vent" => vent,
                "swing" => swing,
                "hit" => hit,
                "on" => on,

                "off" => off,

                "hum" => hum,

                "swingLow" => swingLow,

                "swingHigh" => swingHigh,

                "swingFast" => swingFast,

                "clash" => clash,

                "burn" => burn,

                "deflect" => deflect,

                "push" => push,

                "pull" => pull,
                _ => null,
            };
            set
            {
                // A null value is stored as an empty array, so the fields keep their never-null
                // starting state.
                value ??= System.Array.Empty<AudioClip>();
                // An id with no matching case falls through every branch, and the value is dropped
                // without any error.
                switch (slot)
                {
                    case "shot": shot = value; break;
                    case "dry": dry = value; break;
                    case "magazineOut": magazineOut = value; break;
                    case "magazineIn": magazineIn = value; break;
                    case "handle": handle = value; break;
                    case "selector": selector = value; break;
                    case "impact": impact = value; break;
                    case "flyby": flyby = value; break;
                    case "vent": vent = value; break;
                    case "swing": swing = value; break;
                    case "hit": hit = value; break;
                    case "on": on = value; break;
                    case "off": off = value; break;
                    case "hum": hum = value; break;
                    case "swingLow": swingLow = value; break;
                    case "swingHigh": swingHigh = value; break;
                    case "swingFast": swingFast = value; break;
                    case "clash": clash = value; break;
                    case "burn": burn = value; break;
                    case "deflect": deflect = value; break;
                    case "push": push = value; break;
                    case "pull": pull = value; break;
                }
            }
        }

        /// <summary>
        /// Returns null for a null or empty array, or when the chosen entry is missing: the pattern
        /// test catches a plain null and the Unity equality check catches a destroyed clip.
        /// Random.Range on ints excludes its upper bound, so three clips give index 0, 1 or 2.
        /// </summary>
        public static AudioClip Pick(AudioClip[] clips)
            => clips == null || clips.Length == 0 ? null : clips[Random.Range(0, clips.Length)] is { } clip && clip != null ? clip : null;

        /// <summary>
        /// Null when the weapon is null, carries no WeaponSounds component, or the slot gives no
        /// clip.
        /// </summary>
        public static AudioClip Own(Component weapon, string slot)
            => weapon != null && weapon.TryGetComponent(out WeaponSounds own) ? Pick(own[slot]) : null;

        /// <summary>
        /// A blow landing, with the weapon's own hit sound - false where it has none, so the
        /// caller can play its default instead.
        /// </summary>
        public static bool Struck(Component weapon, Vector2 at, float volume)
        {
            var clip = Own(weapon, "hit");
            // No clip means nothing plays, and the caller is told so it can use its default.
            if (clip == null) return false;
            // The caller's volume and HitRange go to the audio manager on the combat bus.
            Audio.AudioManager.SpawnSound(clip, at, true, HitRange, volume, true, 0.95f, 1.05f, 1f, false, true, null, 1f, Audio.AudioBus.Combat, false, false);
            return true;
        }

        /// <summary>A round striking something - the gun's own impact sound, where it has one,
        /// and nothing where it doesn't.</summary>
        public static bool Impact(WeaponSounds own, Vector2 at)
        {
            // Takes the component itself instead of looking it up on a weapon, so it reads the
            // impact field directly; a null component gives no clip.
            var clip = own != null ? Pick(own.impact) : null;
            if (clip == null) return false;
            // Always plays at full volume over ImpactRange, on the combat bus.
            Audio.AudioManager.SpawnSound(clip, at, true, ImpactRange, 1f, true, 0.94f, 1.06f, 1f, false, true, null, 1f, Audio.AudioBus.Combat, false, false);
            // True tells the caller the gun's own impact sound has played.
            return true;
        }
    }
}
