using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// One way of holding a weapon - how its blows land, whether it is turned end for end,
    /// and the distance its hands are choked up from the pommel, shorter and quicker.
    /// </summary>
    [System.Serializable]
    public class WeaponGrip
    {
        /// <summary>
        /// Unity saves each field under its name, so renaming one drops the values set on the
        /// weapons that use this grip. Min and Range clamp only what is typed in the inspector, not
        /// values set from code.
        /// </summary>
        public string name = "Normal";

        /// <summary>
        /// What a cut in this grip leaves. None goes by the weapon - a sword cuts, a maul
        /// crushes. Blunt for a sword held by the blade, the hilt the head.
        /// </summary>
        [Tooltip("What a cut in this grip leaves. None goes by the weapon - a sword cuts, a maul crushes. Blunt for a sword held by the blade, the hilt the head.")]
        public WeaponType cutsAs;

        /// <summary> What a thrust in this grip leaves. None is a stab. Blunt for a maul jabbed with its head. </summary>
        [Tooltip("What a thrust in this grip leaves. None is a stab. Blunt for a maul jabbed with its head.")]
        public WeaponType thrustsAs;

        /// <summary> What the close blow leaves. None is a crushing one - a pommel, a haft. A spear for a sword held by the blade, driving what is in the hands into them. </summary>
        [Tooltip("What the close blow leaves. None is a crushing one - a pommel, a haft. A spear for a sword held by the blade, driving what is in the hands into them.")]
        public WeaponType bashesAs;

        /// <summary> Held the other way round - by the blade, the hilt out, the Mordhau grip. </summary>
        [Tooltip("Held the other way round - by the blade, the hilt out, the Mordhau grip.")]
        public bool reversed;

        /// <summary> Turned to the other face of the head - a poleaxe from the axe to the hammer. </summary>
        [Tooltip("Turned to the other face of the head - a poleaxe from the axe to the hammer.")]
        public bool otherFace;

        /// <summary>
        /// Taken in both hands, for a weapon otherwise held in one - a bastard sword gripped
        /// by the pommel too. Passed over while the off hand holds something - a shield, a
        /// torch, a second blade.
        /// </summary>
        [Tooltip("Taken in both hands, for a weapon otherwise held in one - a bastard sword gripped by the pommel too. Passed over while the off hand holds something - a shield, a torch, a second blade.")]
        public bool bothHands;

        /// <summary> How far up the haft the hands are choked, metres - the weapon slid back through them, shorter and quicker. </summary>
        [Tooltip("How far up the haft the hands are choked, metres - the weapon slid back through them, shorter and quicker.")]
        [Min(0)] public float choke;

        /// <summary>
        /// Armour pierce its cuts and thrusts have on top of the weapon's own - a sword taken
        /// by the blade, its point steered into the gaps.
        /// </summary>
        [Tooltip("Armour pierce its cuts and thrusts have on top of the weapon's own - a sword taken by the blade, its point steered into the gaps.")]
        [Range(0, 1)] public float pierce;

        /// <summary> The attack button. </summary>
        [Tooltip("The attack button.")]
        public Strike attack = Strike.Cut;

        /// <summary> The attack button with the alternate key held. None does nothing in this grip. </summary>
        [Tooltip("The attack button with the alternate key held. None does nothing in this grip.")]
        public Strike alt = Strike.Thrust;

        /// <summary> Either, when they are too close to swing at. </summary>
        [Tooltip("Either, when they are too close to swing at.")]
        public Strike close = Strike.Bash;

        /// <summary> How hard its blows land against the weapon's own damage. </summary>
        [Tooltip("How hard its blows land against the weapon's own damage.")]
        [Min(0)] public float damage = 1f;

        /// <summary> How long its windups take against the weapon's own. </summary>
        [Tooltip("How long its windups take against the weapon's own.")]
        [Min(0.1f)] public float windup = 1f;

        /// <summary> How long its strokes take against the weapon's own. </summary>
        [Tooltip("How long its strokes take against the weapon's own.")]
        [Min(0.1f)] public float stroke = 1f;
    }

    /// <summary>One blow in a combo - its side, and what it must be: a cut, a thrust, a hook, a shove out of the guard.</summary>
    [System.Serializable]
    public class ComboStep
    {
        /// <summary>
        /// With the defaults, a cut and grip -1, a new step takes a cut in any grip.
        /// </summary>
        public ComboSide side;

        /// <summary> The blow it has to be. None takes any. </summary>
        [Tooltip("The blow it has to be - a cut, a thrust, a hook, a shove out of the guard (Bash). None takes any.")]
        public Strike strike = Strike.Cut;

        /// <summary>
        /// The grip it has to be thrown in, by its place in the list - -1 any. The grip can be
        /// turned between two blows of a string without breaking it.
        /// </summary>
        [Tooltip("The grip it has to be thrown in, by its place in the list - -1 any. The grip can be turned between two blows of a string without breaking it.")]
        public int grip = -1;
    }

    /// <summary>One combo - its bonus, and the blows that make it.</summary>
    [System.Serializable]
    public class ComboRecipe
    {
        public string name = "Combo";
        /// <summary>
        /// What amount means depends on this bonus.
        /// </summary>
        public ComboBonus bonus;
        /// <summary>
        /// Starts empty, not null, so a new recipe can be read without a null check. A recipe with
        /// no steps has no blows.
        /// </summary>
        public ComboStep[] steps = System.Array.Empty<ComboStep>();

        /// <summary> How much - see what each bonus means. </summary>
        [Tooltip("How much - see what each bonus means.")]
        public float amount = 1.5f;
    }
}
