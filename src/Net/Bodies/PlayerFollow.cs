/*
 * Applies the discrete parts of a pose to a body: whether each weapon is drawn, the melee grip and
 * the visor. The visor is cached across calls and looked up again when it is missing or no longer
 * under the body.
 */
using Player;
using Net.Wire;
using UnityEngine;

namespace Net.Bodies
{
    // Applies one pose to a body: the weapons and the visor.
    public sealed class PlayerFollow
    {
        private Visor _visor;

        public void Apply(Character body, in PlayerPose p)
        {
            if (body == null) return;

            ProceduralWeapon main = ProceduralWeapon.Wielded(body);
            if (main != null)
            {
                Drawn(main, in p);
                // The grip changes only between swings and only to an index the weapon has.
                if (main is MeleeWeapon melee && melee.Grip != p.Grip && !melee.IsAttacking && p.Grip < melee.GripCount)
                    melee.SwitchGrip(p.Grip);
            }
            ProceduralWeapon off = CharacterInventory.Of(body)?.OffHandHeld?.Weapon;
            // A weapon held in both hands is handled once, as the main weapon.
            if (off != null && !ReferenceEquals(off, main))
                Drawn(off, in p);

            if (_visor == null || !_visor.transform.IsChildOf(body.transform))
                _visor = Visor.Movable(body, true);
            if (_visor != null) _visor.Sync(p.Visor, true);
        }

        // A weapon follows the drawn bit unless its own swing is on it.
        private static void Drawn(ProceduralWeapon weapon, in PlayerPose p)
        {
            if (weapon.IsAttacking) return;

            if (p.Drawn)
            {
                // A sheathed weapon that wants hands is left for its own draw.
                if (weapon.IsSheathed) { if (!weapon.WantsHands) weapon.Draw(false); }
                else weapon.KeepDrawn();
            }
            else if (!weapon.IsSheathed && !p.Block && !p.AttackHeld && !(weapon.WantsHands && !weapon.IsDrawn))
            {
                // A melee weapon winding up or committed to a strike is not sheathed.
                if (weapon is MeleeWeapon melee && (melee.IsWindingUp || melee.Committed)) return;
                weapon.Sheathe();
            }
        }
    }
}
