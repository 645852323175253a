/*
 * Decides whether a weapon counts as a weapon of war, and whether a character has one drawn or
 * carries one. IsWar rejects non-weapons, practice gear and torches, then judges by the normalized
 * object name and the weapon size, caching the answer per raw name. Drawn looks only at the
 * wielded, unsheathed weapon. Carries scans the character's body and caches its answer per
 * character for one second.
 */
using System;
using System.Collections.Generic;
using static Core.Enums;
using Player;
using UnityEngine;

namespace Law
{
    public static class Arms
    {
        public static bool Rule => Modes.GameModes.Allows(Modes.Feature.Threats);
        /// <summary>
        /// Each entry is matched as a substring of the lowercased, space-free name, so any name
        /// containing one of them is never a war weapon. Ranged weapons return before this list is
        /// checked.
        /// </summary>
        private static readonly string[] NoArms =
        {
            "knife", "noz", "dagger", "baselard", "bauernwehr", "hatchet", "handaxe", "valaska", "billhook",
            "cleaver", "sickle", "scythe", "hoe", "pitchfork", "shovel", "lopata", "pickaxe", "auger", "mallet",
            "smithhammer", "sledgehammer", "kladivo", "metla", "stick", "tyc", "staff", "cudgel", "club",
            "woodenmace", "waster", "federschwert", "paddedspear", "torch", "lantern", "stone", "panak",
        };
        /// <summary>
        /// Checked only after NoArms, so "smithhammer" and "sledgehammer" are already rejected by
        /// then. A bare "hammer" is rejected, but "warhammer" or a name with "pole" goes on to the
        /// size check.
        /// </summary>
        private const string Hammer = "hammer";
        /// <summary>
        /// Keyed by the raw gameObject name, so "Axe" and "Axe(Clone)" are separate entries. The
        /// stored answer also depends on IsRanged and Size, and later weapons with the same name
        /// reuse whichever answer was stored first.
        /// </summary>
        private static readonly Dictionary<string, bool> ByName = new Dictionary<string, bool>();

        public static bool IsWar(ProceduralWeapon weapon)
        {
            // These early rejections return false without touching the cache.
            if (weapon == null || !weapon.IsWeapon || weapon.practice || weapon.weaponType == WeaponType.Torch)
            {
                return false;
            }
            var name = weapon.gameObject.name;
            if (!ByName.TryGetValue(name, out var war))
            {
                ByName[name] = war = WarByName(name, weapon);
                // The 513th insert clears the whole cache, including the entry just added, but the
                // computed answer is still returned.
                if (ByName.Count > 512)
                {
                    ByName.Clear();
                }
            }
            return war;
        }

        private static bool WarByName(string name, ProceduralWeapon weapon)
        {
            // For example, "Long Sword(Clone)" becomes "longsword" before any matching.
            var key = name.Replace("(Clone)", "").Replace(" ", "").ToLowerInvariant();
            if (weapon.IsRanged)
            {
                // A ranged weapon is a war weapon unless its name contains "stone".
                return !key.Contains("stone");
            }
            foreach (var free in NoArms)
            {
                if (key.Contains(free))
                {
                    return false;
                }
            }
            if (key.Contains(Hammer) && !key.Contains("war") && !key.Contains("pole"))
            {
                return false;
            }
            // Whatever passes every name test is a war weapon unless its size is Small.
            return weapon.Size != WeaponSize.Small;
        }

        public static bool Drawn(Character who)
        {
            var weapon = ProceduralWeapon.Wielded(who);
            return weapon != null && !weapon.IsSheathed && IsWar(weapon);
        }

        /// <summary>
        /// Per character, holds the last answer and the Time.time when it was computed.
        /// </summary>
        private static readonly Dictionary<Character, (bool, float)> Carried
            = new Dictionary<Character, (bool, float)>();

        /// <summary>
        /// Reused scratch list; OnBody fills it and it is cleared after each scan.
        /// </summary>
        private static readonly List<ProceduralWeapon> Found = new List<ProceduralWeapon>();

        /// <summary>
        /// Dead keys are gathered here first, because a dictionary can't be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<Character> Sweep = new List<Character>();

        private static float _nextSweep;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Carried.Clear();
            _nextSweep = 0f;
        }

        public static bool Carries(Character who)
        {
            if (who == null)
            {
                return false;
            }
            var now = Time.time;
            // For example, an answer computed at 10.0 is returned unchanged at 10.6, and
            // recomputed at 11.0.
            if (Carried.TryGetValue(who, out var kept) && now - kept.Item2 < 1f)
            {
                return kept.Item1;
            }
            var war = false;
            who.OnBody(false, Found);
            foreach (var weapon in Found)
            {
                if (IsWar(weapon))
                {
                    war = true;
                    break;
                }
            }
            Found.Clear();
            Carried[who] = (war, now);
            // Runs at most once every 30 seconds and removes keys that now compare equal to null,
            // so the cache doesn't keep those characters forever.
            if (now >= _nextSweep)
            {
                _nextSweep = now + 30f;
                Sweep.Clear();
                foreach (var watched in Carried.Keys)
                {
                    if (watched == null)
                    {
                        Sweep.Add(watched);
                    }
                }
                foreach (var gone in Sweep)
                {
                    Carried.Remove(gone);
                }
                Sweep.Clear();
            }
            return war;
        }
    }
}
