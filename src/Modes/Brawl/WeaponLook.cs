using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>How a weapon was asked to hang: which weapon it is, its hilt and its tint.</summary>
    public sealed class WeaponLook : MonoBehaviour
    {
        /// <summary>The weapon these parts are hung as, or -1 while that has not reached us yet.</summary>
        public int Weapon = -1;

        /// <summary>The hilt asked for, part by part.</summary>
        public string[] Hilt;

        /// <summary>The tint, as three bytes.</summary>
        public byte[] Tints;

        /// <summary>What changes how a pickup hangs, as one word.</summary>
        public string Key => Weapon + ":" + Hilts.Text(Hilt) + ":"
            + (Tints != null && Tints.Length >= 3
                ? Tints[0] + "." + Tints[1] + "." + Tints[2] : "");

        /// <summary>Marks every one of a body's procedural weapons that is this weapon with how it
        /// should hang.</summary>
        public static void Mark(GameObject body, int weapon, string[] hilt, byte[] tints)
        {
            // A weapon number with no id marks nothing, and neither does a missing body.
            string id = BrawlKit.WeaponId(weapon);
            if (body == null || id == null) return;
            foreach (var w in body.GetComponentsInChildren<ProceduralWeapon>(true))
            {
                // The look is kept on the pickup when the weapon hangs from one, which is the same
                // object Of looks on.
                GameObject thing = RootOf(w);
                if (Saving.Content.ThingId(thing) != id) continue;
                if (!thing.TryGetComponent(out WeaponLook look)) look = thing.AddComponent<WeaponLook>();
                look.Weapon = weapon;
                // The hilt array is copied, so later changes to the caller's array leave the mark
                // alone. No hilt gives four empty parts.
                look.Hilt = hilt != null ? (string[])hilt.Clone() : new string[4];
                // Only the first three tint bytes are kept. Null or short tints give three zeros.
                look.Tints = tints != null && tints.Length >= 3
                    ? new[] { tints[0], tints[1], tints[2] } : new byte[3];
            }
        }

        /// <summary>The look a weapon was marked with, found on its pickup when it hangs from one.</summary>
        public static WeaponLook Of(Component part)
        {
            if (part == null) return null;
            return RootOf(part).GetComponent<WeaponLook>();
        }

        static GameObject RootOf(Component part)
        {
            var pickup = part.GetComponentInParent<WeaponPickup>(true);
            return pickup != null ? pickup.gameObject : part.gameObject;
        }

        /// <summary>What a body is holding and, up to a count, the other marked weapons on it, one
        /// of each kind.</summary>
        public static (WeaponLook held, List<WeaponLook> slung) Held(Character body, int most)
        {
            var slung = new List<WeaponLook>();
            if (body == null) return (null, slung);
            CharacterInventory inv = CharacterInventory.Of(body);
            WeaponLook held = inv != null && inv.CurrentWeaponHeld != null
                ? Of(inv.CurrentWeaponHeld) : null;
            foreach (var look in body.GetComponentsInChildren<WeaponLook>(true))
            {
                // Looks whose weapon is still -1 have not been told what they are, so they are
                // never listed.
                if (look == null || look == held || look.Weapon < 0) continue;
                // Once most looks are gathered the loop stops. A most of zero or less always gives
                // an empty list.
                if (slung.Count >= most) break;
                // A second copy of the weapon in hand is not shown as slung, and only the first
                // look of each weapon is kept.
                if (held != null && held.Weapon == look.Weapon) continue;
                if (!slung.Exists(o => o.Weapon == look.Weapon)) slung.Add(look);
            }
            return (held, slung);
        }
    }
}
